// Stand-in for UnityEngine, written for this plug-in: Texture.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>Base of the textures: size, sampling settings and, where a texture has them, its pixels (rows bottom-up).</summary>
    public class Texture : Object
    {
        protected int m_width;
        protected int m_height;
        internal Color[] m_pixels;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public virtual int mipmapCount
        {
            get { return 1; }
        }

        public virtual bool isReadable
        {
            get { return false; }
        }

        public virtual GraphicsFormat graphicsFormat
        {
            get { return GraphicsFormat.R8G8B8A8_SRGB; }
        }

        /// <summary>The pixels that a blit or a readback copies out; null when the texture holds none.</summary>
        internal virtual Color[] ReadablePixels()
        {
            return m_pixels;
        }

        /// <summary>Full mip chain length for a size.</summary>
        internal static int MipCount(int w, int h)
        {
            int n = 1;
            int s = Math.Max(w, h);
            while (s > 1)
            {
                s >>= 1;
                n++;
            }
            return n;
        }

        /// <summary>Bilinear sample at uv (0..1) with clamped or repeated edges.</summary>
        internal static Color Sample(Color[] px, int w, int h, float u, float v, bool repeat)
        {
            if (px == null || w <= 0 || h <= 0) return new Color(0f, 0f, 0f, 0f);
            float x = u * w - 0.5f;
            float y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            Color c00 = px[Wrap(y0, h, repeat) * w + Wrap(x0, w, repeat)];
            Color c10 = px[Wrap(y0, h, repeat) * w + Wrap(x0 + 1, w, repeat)];
            Color c01 = px[Wrap(y0 + 1, h, repeat) * w + Wrap(x0, w, repeat)];
            Color c11 = px[Wrap(y0 + 1, h, repeat) * w + Wrap(x0 + 1, w, repeat)];
            return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
        }

        internal static int Wrap(int i, int n, bool repeat)
        {
            if (repeat)
            {
                i %= n;
                return i < 0 ? i + n : i;
            }
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        /// <summary>Resamples pixels to another size (a copy when the size is the same).</summary>
        internal static Color[] Resample(Color[] src, int sw, int sh, int dw, int dh)
        {
            Color[] r = new Color[dw * dh];
            if (src == null) return r;
            if (sw == dw && sh == dh)
            {
                Array.Copy(src, r, r.Length);
                return r;
            }
            for (int y = 0; y < dh; y++)
            {
                for (int x = 0; x < dw; x++)
                {
                    r[y * dw + x] = Sample(src, sw, sh, (x + 0.5f) / dw, (y + 0.5f) / dh, false);
                }
            }
            return r;
        }
    }
}
