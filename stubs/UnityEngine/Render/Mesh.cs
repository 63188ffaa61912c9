// Stand-in for UnityEngine, written for this plug-in: Mesh.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
    }
}
