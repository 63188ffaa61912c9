// Stand-in for UnityEngine, written for this plug-in: Cubemap.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Six square faces of pixels, indexed by CubemapFace.</summary>
    public class Cubemap : Texture
    {
        private readonly Color[][] m_faces = new Color[6][];
        private readonly bool m_mipChain;
        private bool m_readable = true;
        public TextureFormat format;

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            m_width = width;
            m_height = width;
            this.format = format;
            m_mipChain = mipChain;
            for (int i = 0; i < 6; i++) m_faces[i] = new Color[width * width];
        }

        public override bool isReadable
        {
            get { return m_readable; }
        }

        public override int mipmapCount
        {
            get { return m_mipChain ? MipCount(m_width, m_height) : 1; }
        }

        public Color[] GetPixels(CubemapFace face)
        {
            return GetPixels(face, 0);
        }

        /// <summary>A face at a mip level (levels past 0 are box-filtered from level 0).</summary>
        public Color[] GetPixels(CubemapFace face, int miplevel)
        {
            Color[] px = m_faces[(int)face];
            int size = m_width;
            for (int m = 0; m < miplevel && size > 1; m++)
            {
                int half = size / 2;
                Color[] next = new Color[half * half];
                for (int y = 0; y < half; y++)
                {
                    for (int x = 0; x < half; x++)
                    {
                        next[y * half + x] = (px[2 * y * size + 2 * x] + px[2 * y * size + 2 * x + 1] + px[(2 * y + 1) * size + 2 * x] + px[(2 * y + 1) * size + 2 * x + 1]) * 0.25f;
                    }
                }
                px = next;
                size = half;
            }
            return (Color[])px.Clone();
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            SetPixels(colors, face, 0);
        }

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            // Mip levels past 0 are silently ignored, where Unity writes that level; nor is
            // isReadable checked, which Unity does before writing.
            if (miplevel != 0 || colors == null) return;
            Array.Copy(colors, m_faces[(int)face], Math.Min(colors.Length, m_faces[(int)face].Length));
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes here; nothing is uploaded and updateMipmaps has no
            // effect, since GetPixels derives every mip from level 0.
            if (makeNoLongerReadable) m_readable = false;
        }
    }
}
