// Stand-in for UnityEngine, written for this plug-in: RenderTexture.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
    }
}
