// Stand-in for UnityEngine, written for this plug-in: CharacterJoint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterJoint : Joint
    {
    }
}
