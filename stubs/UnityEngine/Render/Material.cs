// Stand-in for UnityEngine, written for this plug-in: Material.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
    }
}
