// Stand-in for UnityEngine, written for this plug-in: Graphics.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Blits copy pixels between textures; drawing draws nothing.</summary>
    public class Graphics : Object
    {
        /// <summary>Copies (resampled) the source pixels into dest.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            Color[] src = source != null ? source.ReadablePixels() : null;
            Color[] r = Texture.Resample(src, source != null ? source.width : 0, source != null ? source.height : 0, dest.width, dest.height);
            Array.Copy(r, dest.ReadablePixels(), r.Length);
            RenderTexture.active = dest;
        }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
        }

        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face)
        {
            RenderTexture.active = rt;
        }
    }
}
