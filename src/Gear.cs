/*
 * Builds Unity materials for gear descriptions and the grayscale procedural textures they use,
 * caching both in static dictionaries that nothing here ever empties. GearMaterials.Make picks a
 * template, checks its cache, and may hand translucent colours to the Translucent hook. Otherwise
 * it clones a template or a built-in shader and sets texture, normal map, gloss, colour, emission
 * and cutoff, each only if the shader has that property. Textures come from GearTex.Get, which
 * serves a cached texture, a Custom factory or a built-in generator. The generators share Tile, a
 * value noise that wraps at texture edges, built on Value and Hash.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class GearMaterials
    {
        /// <summary>
        /// Keyed by template instance ID (or "std"), g.Key and alpha to two decimals; gears
        /// matching on these three share one material even if their other fields differ.
        /// </summary>
        private static readonly Dictionary<string, Material> s_cache = new Dictionary<string, Material>();

        public static Material Template;
        /// <summary>
        /// Optional hook for colours with alpha below 0.99; a null result falls through to the
        /// opaque path.
        /// </summary>
        public static Func<GearMat, Material> Translucent;

        public static Material Make(Material template, GearMat g)
        {
            template = template ?? Template;
            string key = (template != null ? template.GetInstanceID().ToString() : "std") + "|" + g.Key + "|" + g.C.a.ToString("F2");
            // Unity reports a destroyed material as null, so a destroyed entry is rebuilt and
            // overwritten rather than returned.
            if (s_cache.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }
            if (g.C.a < 0.99f && Translucent != null)
            {
                Material t = Translucent(g);
                if (t != null)
                {
                    s_cache[key] = t;
                    return t;
                }
            }
            Material m = template != null
                ? new Material(template)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Sprites/Default"));
            // The suffix is the cache size before this insert, so names count up as new materials
            // are created.
            m.name = "fef_gear_" + s_cache.Count;

            Texture2D tex = g.Tex != null ? GearTex.Get(g.Tex) : Texture2D.whiteTexture;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // clear detail maps the template may carry
            foreach (string prop in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap",
                                            "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap" })
            {
                if (m.HasProperty(prop))
                {
                    m.SetTexture(prop, null);
                }
            }
            // A normal map is added only when the gear has a texture that FefSurface reports as
            // bumped; _NORMALMAP must be enabled for the shader to sample it.
            if (g.Tex != null && m.HasProperty("_BumpMap") && FefSurface.HasBump(g.Tex))
            {
                Texture2D nrm = FefSurface.Normal(g.Tex);
                if (nrm != null)
                {
                    m.SetTexture("_BumpMap", nrm);
                    m.EnableKeyword("_NORMALMAP");
                    if (m.HasProperty("_BumpScale"))
                    {
                        m.SetFloat("_BumpScale", 1f);
                    }
                }
            }
            if (g.Plain)
            {
                m.DisableKeyword("_METALLICGLOSSMAP");
                m.DisableKeyword("_SPECGLOSSMAP");
            }
            if (g.Plain)
            {
                // Plain gear passes its raw Smooth to _MetalGloss, but the later gloss writes use
                // a reduced value, e.g. 0.8 becomes 0.32 with a texture (÷2.5) or 0.2 without
                // (÷4).
                float sm = g.Smooth / (g.Tex != null ? 2.5f : 4f);
                if (m.HasProperty("_MetalGloss"))
                {
                    m.SetFloat("_MetalGloss", g.Smooth);
                }
                if (m.HasProperty("_UseGlossmap"))
                {
                    m.SetFloat("_UseGlossmap", 0f);
                }
                g.Smooth = sm;
            }

            if (g.Plain)
            {
                // Strips every texture except _MainTex, including any normal map set above.
                foreach (string prop in m.GetTexturePropertyNames())
                {
                    if (prop != "_MainTex" && m.GetTexture(prop) != null)
                    {
                        m.SetTexture(prop, null);
                    }
                }
            }

            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", g.C);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", g.Metal);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", g.Smooth);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", g.Smooth);
            }
            if (m.HasProperty("_GlossMapScale"))
            {
                m.SetFloat("_GlossMapScale", g.Smooth);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                if (g.Glow > 0f)
                {
                    m.EnableKeyword("_EMISSION");
                    // Emission scales the whole colour by Glow, e.g. Glow 2 doubles each channel
                    // of C.
                    m.SetColor("_EmissionColor", g.C * g.Glow);
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else
                {
                    m.SetColor("_EmissionColor", Color.black);
                    m.DisableKeyword("_EMISSION");
                }
            }
            if (g.Cutout && m.HasProperty("_Cutoff"))
            {
                m.SetFloat("_Cutoff", 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
            }
            s_cache[key] = m;
            return m;
        }
    }

    public static class GearTex
    {
        private static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Factories registered here take precedence over the built-in names in Get.
        /// </summary>
        public static readonly Dictionary<string, Func<Texture2D>> Custom = new Dictionary<string, Func<Texture2D>>();

        public static Texture2D Get(string key)
        {
            // A null key returns white without touching the cache.
            if (key == null)
            {
                return Texture2D.whiteTexture;
            }
            FefSurface.Init();
            if (s_tex.TryGetValue(key, out Texture2D t) && t != null)
            {
                return t;
            }
            try
            {
                if (Custom.TryGetValue(key, out Func<Texture2D> custom))
                {
                    t = custom();
                }
                else
                {
                    switch (key)
                    {
                        case "leather": t = Noise(64, 0.86f, 1.0f, 3f, 11); break;
                        case "weave": t = Weave(64); break;
                        case "linen": t = Noise(64, 0.90f, 1.0f, 6f, 23); break;
                        case "stone": t = StoneTex(128); break;
                        case "watergrad": t = WaterGrad(); break;
                        case "fur": t = Fur(64); break;
                        default: t = Texture2D.whiteTexture; break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failing generator is logged and white is cached, so that key is not retried.
                Jotunn.Logger.LogWarning("Gear texture " + key + ": " + e.Message);
                t = Texture2D.whiteTexture;
            }
            // Unknown keys also cache white, so later calls skip the switch.
            s_tex[key] = t;
            return t;
        }

        public static Texture2D New(int w, int h, string name)
        {
            // RGBA32 with mipmaps and Repeat wrap so the tiling patterns repeat across UVs.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "fef_gear_" + name };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear; t.anisoLevel = 2;
            return t;
        }

        // deterministic tiling value noise
        public static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // Arithmetic wraps inside unchecked, so the mixing never throws on overflow.
                int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                // The low 24 bits over 16777215 give a value in 0 to 1.
                return (float)(uint)((h ^ (int)((uint)h >> 16)) & 0xffffff) / 16777215f;
            }
        }

        /// <summary>
        /// Samples Hash at the four integer corners around (x, y) and blends them with smoothstep
        /// weights; e.g. x = 2.5 gives fx = 0.5, which smoothstep keeps at 0.5, while 2.1 gives
        /// about 0.028.
        /// </summary>
        public static float Value(float x, float y, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed), c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// Blends four samples shifted by one period so the result wraps: at u = 1 the x - freq
        /// sample reads Value(0, y), which equals the u = 0 value, so left and right edges match,
        /// and the same holds for v.
        /// </summary>
        public static float Tile(float u, float v, float freq, int seed)
        {
            float x = u * freq, y = v * freq;
            float v00 = Value(x, y, seed), v10 = Value(x - freq, y, seed), v01 = Value(x, y - freq, seed), v11 = Value(x - freq, y - freq, seed);
            return Mathf.Lerp(Mathf.Lerp(v00, v10, u), Mathf.Lerp(v01, v11, u), v);
        }

        private static Texture2D Noise(int n, float lo, float hi, float freq, int seed)
        {
            Texture2D t = New(n, n, "noise" + seed);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    // Three octaves at freq, 3×freq and 9×freq with weights summing to 1 keep val
                    // in 0 to 1; for leather, val 0.5 maps to 0.93 and byte 237.
                    float val = 0.6f * Tile(u, v, freq, seed) + 0.3f * Tile(u, v, freq * 3f, seed + 1) + 0.1f * Tile(u, v, freq * 9f, seed + 2);
                    byte b = (byte)(255f * Mathf.Lerp(lo, hi, val));
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            }
            // Apply(true) uploads the pixels and rebuilds mipmaps.
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        private static Texture2D StoneTex(int n)
        {
            Texture2D t = New(n, n, "stone");
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (float)x / n, v = (float)y / n;
                    float val = 0.5f * Tile(u, v, 3f, 31) + 0.28f * Tile(u, v, 9f, 32) + 0.22f * Tile(u, v, 27f, 33);
                    // The range runs past 1 so bright areas saturate after the clamp, e.g. val 1
                    // gives 1.05, stored as 255.
                    float b = Mathf.Lerp(0.50f, 1.05f, val);
                    // Flecks hash raw pixel coordinates rather than u, v: about 2.5% of pixels
                    // darken to 55% and about 1.5% brighten by 25%, capped at 1.
                    float fleck = Hash(x, y, 77);
                    if (fleck < 0.025f)
                    {
                        b *= 0.55f;
                    }
                    else if (fleck > 0.985f)
                    {
                        b = Mathf.Min(1f, b * 1.25f);
                    }
                    byte c = (byte)(255f * Mathf.Clamp01(b));
                    px[y * n + x] = new Color32(c, c, c, 255);
                }
            }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        private static Texture2D WaterGrad()
        {
            Texture2D t = New(4, 128, "watergrad");
            // Clamp stops the deep end bleeding into the shallow end when sampled at the edges.
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[4 * 128];
            Color deep = new Color(0.020f, 0.340f, 0.620f), sea = new Color(0.100f, 0.720f, 0.860f), shallow = new Color(0.550f, 0.990f, 0.900f);
            for (int y = 0; y < 128; y++)
            {
                float u = y / 127f;
                // Rows 0 to 63 go from deep towards sea and rows 64 to 127 from sea to shallow,
                // with u = 0.5 as the midpoint.
                Color c = u < 0.5f ? Color.Lerp(deep, sea, u / 0.5f) : Color.Lerp(sea, shallow, (u - 0.5f) / 0.5f);
                for (int x = 0; x < 4; x++)
                {
                    px[y * 4 + x] = c;
                }
            }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        private static Texture2D Weave(int n)
        {
            Texture2D t = New(n, n, "weave");
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Cells of 2×2 pixels alternate like a checkerboard to form over and under
                    // threads.
                    bool a = ((x / 2) + (y / 2)) % 2 == 0;
                    // Sin(k × 1.57) is close to 0 on even and 1 on odd rows or columns, giving a
                    // ridge; e.g. x = 0, y = 1 lies in an a cell and gets 0.95 − 0.08 ≈ 0.87.
                    float v = a ? 0.95f - 0.08f * Mathf.Abs(Mathf.Sin(y * 1.57f)) : 0.88f - 0.08f * Mathf.Abs(Mathf.Sin(x * 1.57f));
                    // Low-frequency noise varies brightness by at most 6% across the tile.
                    v *= 0.94f + 0.06f * Tile(x / (float)n, y / (float)n, 4f, 5);
                    byte b = (byte)(255f * v);
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        private static Texture2D Fur(int n)
        {
            Texture2D t = New(n, n, "fur");
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = y / (float)n;
                    // The first term's u × 4 % 1 repeats a coarse pattern four times across the
                    // width, and the 16-frequency term adds fine strands; col stays in 0 to 1 and
                    // maps to 0.62 to 1.
                    float col = Tile(u * 4 % 1f, v, 3f, 9) * 0.5f + Tile(u, v, 16f, 10) * 0.5f;
                    byte b = (byte)(255f * Mathf.Lerp(0.62f, 1.0f, col));
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
    }
}
