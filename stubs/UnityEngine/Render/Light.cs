// Stand-in for UnityEngine, written for this plug-in: Light.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Light : Behaviour
    {
    }
}
