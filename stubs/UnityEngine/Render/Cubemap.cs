// Stand-in for UnityEngine, written for this plug-in: Cubemap.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Cubemap : Texture
    {
    }
}
