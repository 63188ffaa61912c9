// Stand-in for UnityEngine, written for this plug-in: AsyncGPUReadback.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>Reads buffers and textures back at once; the callback runs before Request returns.</summary>
    public class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            return new AsyncGPUReadbackRequest(src != null && src.m_data != null ? (byte[])src.m_data.Clone() : null);
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = null;
            Color[] px = src != null ? src.ReadablePixels() : null;
            if (px != null) data = Texture2D.EncodeRaw(px, dstFormat);
            AsyncGPUReadbackRequest req = new AsyncGPUReadbackRequest(data);
            if (callback != null) callback(req);
            return req;
        }
    }
}
