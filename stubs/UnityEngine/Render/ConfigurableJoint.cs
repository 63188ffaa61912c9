// Stand-in for UnityEngine, written for this plug-in: ConfigurableJoint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ConfigurableJoint : Joint
    {
    }
}
