// Stand-in for UnityEngine, written for this plug-in: RenderTexture.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>Keeps its settings and a pixel plane that blits write and ReadPixels reads; cameras draw nothing into it.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTextureFormat format;
        public RenderTextureReadWrite readWrite;
        public int antiAliasing = 1;
        public bool useMipMap;
        public TextureDimension dimension;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// The depth argument is dropped here, unlike Unity, which keeps it as the depth buffer's
        /// bit count.
        /// </summary>
        private RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width;
            m_height = height;
            this.format = format;
            this.readWrite = readWrite;
        }

        public override GraphicsFormat graphicsFormat
        {
            get
            {
                if (format == RenderTextureFormat.ARGBHalf) return GraphicsFormat.R16G16B16A16_SFloat;
                // Default read-write counts as sRGB here, while Unity follows the project's color
                // space.
                return readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        public override int mipmapCount
        {
            get { return useMipMap ? MipCount(m_width, m_height) : 1; }
        }

        public bool Create()
        {
            ReadablePixels();
            return true;
        }

        public void Release()
        {
            m_pixels = null;
        }

        /// <summary>The pixel plane, made (cleared) on first use and remade when the size changed.</summary>
        internal override Color[] ReadablePixels()
        {
            if (m_pixels == null || m_pixels.Length != m_width * m_height) m_pixels = new Color[m_width * m_height];
            return m_pixels;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Every call builds a new texture here, while Unity hands back a pooled texture with
            // matching settings when it has one.
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.name = "TempBuffer " + width + "x" + height;
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            temp.Release();
        }
    }
}
