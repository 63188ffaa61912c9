// Stand-in for UnityEngine, written for this plug-in: ReflectionProbe.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ReflectionProbe : Behaviour
    {
    }
}
