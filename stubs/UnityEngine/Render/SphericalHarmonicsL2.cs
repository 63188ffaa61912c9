// Stand-in for UnityEngine, written for this plug-in: SphericalHarmonicsL2.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>Nine second-order coefficients per color channel; Evaluate sums them with the real basis.</summary>
    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// Unlike Unity, where each copy holds its own coefficients, copies made after the first
        /// set here share one array, so a write through one shows in both.
        /// </summary>
        private float[] m_c;

        public float this[int rgb, int coefficient]
        {
            get { return m_c != null ? m_c[rgb * 9 + coefficient] : 0f; }
            set
            {
                if (m_c == null) m_c = new float[27];
                m_c[rgb * 9 + coefficient] = value;
            }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                Vector3 d = directions[i].normalized;
                float x = d.x, y = d.y, z = d.z;
                float[] b =
                {
                    0.282095f, 0.488603f * y, 0.488603f * z, 0.488603f * x,
                    1.092548f * x * y, 1.092548f * y * z, 0.315392f * (3f * z * z - 1f), 1.092548f * x * z, 0.546274f * (x * x - y * y),
                };
                float[] c = new float[3];
                for (int ch = 0; ch < 3; ch++)
                {
                    for (int k = 0; k < 9; k++) c[ch] += this[ch, k] * b[k];
                }
                results[i] = new Color(c[0], c[1], c[2], 1f);
            }
        }
    }
}
