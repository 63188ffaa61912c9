// Stand-in for UnityEngine, written for this plug-in: Texture.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
    }
}
