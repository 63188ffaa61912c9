// Stand-in for UnityEngine, written for this plug-in: Texture2D.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
    }
}
