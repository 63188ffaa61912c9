using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The meshes, textures and materials of race look parts, built from the LookPart numbers:
    /// tubes that taper and curl (horns, tails, tusks, spikes), flat leaves (ears, fins,
    /// feathers) and bird wings. Parts are built in their own frame, root at the origin, running
    /// along +y.
    /// </summary>
    public static class LookMesh
    {
        /// <summary>A growing mesh: vertices, uvs and triangles.</summary>
        public class B
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void Clear() { V.Clear(); U.Clear(); T.Clear(); }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(V);
                m.SetUVs(0, U);
                m.SetTriangles(T, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }

            /// <summary>Rings of n + 1 points each, joined side by side (the seam column doubled for the uvs).</summary>
            public void Grid(int rings, int n)
            {
                int baseV = V.Count - (rings + 1) * (n + 1);
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < n; j++)
                    {
                        int a = baseV + i * (n + 1) + j, b = a + 1, c = a + n + 1, d = c + 1;
                        T.Add(a); T.Add(c); T.Add(b);
                        T.Add(b); T.Add(c); T.Add(d);
                    }
            }
        }

        /// <summary>How light the scene is now (the ambient intensity, at least 0.2); tints follow it.</summary>
        public static float SceneLight { get { return Mathf.Max(0.2f, RenderSettings.ambientIntensity); } }

        /// <summary>The half width of a flat part of this shape at t (0 root .. 1 tip), 0..1.</summary>
        public static float EarWidth(string shape, float t)
        {
            t = Mathf.Clamp01(t);
            switch (shape)
            {
                case "round": return Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(2f * t - 1f, 2f)));
                case "feather": return Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.6f)) * (1f - 0.3f * t);
                case "flame": return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * t)), 0.8f) * (1f - t * t * 0.5f) * (1f + 0.15f * Mathf.Sin(t * 19f));
                case "hind":
                case "lunahind": return Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)) * (1f - 0.5f * t);
                default: return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Lerp(0.1f, 1f, t))), 0.7f) * (1f - 0.6f * t);
            }
        }

        /// <summary>
        /// A tube through rings along +y, Len long, from Rad to R1 (a point when 0), each ring
        /// bent by Curl/rings (plus bend.x) degrees about x and twisted by bend.y; Flat squashes
        /// the tip. tip is the last ring's centre.
        /// </summary>
        public static void BuildTail(B b, LookPart p, Func<int, Vector2> bend, out Vector3 tip)
        {
            int rings = FefRaceParts.TailRings, n = 10;
            float r1 = p.R1 > 0f ? p.R1 : p.Rad * 0.15f;
            Vector3 c = Vector3.zero;
            Quaternion q = Quaternion.identity;
            float step = p.Len / rings;
            for (int i = 0; i <= rings; i++)
            {
                float a = (float)i / rings;
                Vector2 bd = bend != null ? bend(i) : new Vector2(p.Curl / rings, p.Twist / rings);
                if (i > 0)
                {
                    q = q * Quaternion.Euler(bd.x, bd.y, 0f);
                    c += q * Vector3.up * step;
                }
                float r = Mathf.Lerp(p.Rad, r1, a) * (p.End == "round" && i == rings ? 0.3f : 1f);
                float flat = Mathf.Lerp(1f, p.Flat, a);
                for (int j = 0; j <= n; j++)
                {
                    float ang = 2f * Mathf.PI * j / n;
                    b.V.Add(c + q * new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r * flat));
                    b.U.Add(new Vector2((float)j / n, a));
                }
            }
            b.Grid(rings, n);
            tip = c;
        }

        /// <summary>A flat leaf along +y, Wid wide with the shape's width profile, Thick through, curled back by Curl.</summary>
        static void Leaf(B b, LookPart p, out Vector3 tip)
        {
            int rings = 12;
            Vector3 c = Vector3.zero;
            Quaternion q = Quaternion.identity;
            for (int i = 0; i <= rings; i++)
            {
                float t = (float)i / rings;
                if (i > 0) { q = q * Quaternion.Euler(-p.Curl / rings, p.Twist / rings, 0f); c += q * Vector3.up * (p.Len / rings); }
                float w = Mathf.Max(0.0008f, EarWidth(p.Shape, t) * p.Wid * 0.5f), th = Mathf.Max(0.0005f, p.Thick * 0.5f * (1f - 0.7f * t));
                Vector3[] ring = { new Vector3(-w, 0f, 0f), new Vector3(0f, 0f, th), new Vector3(w, 0f, 0f), new Vector3(0f, 0f, -th), new Vector3(-w, 0f, 0f) };
                for (int j = 0; j < ring.Length; j++) { b.V.Add(c + q * ring[j]); b.U.Add(new Vector2(j / 4f, t)); }
            }
            b.Grid(rings, 4);
            tip = c;
        }

        /// <summary>
        /// A bird wing sheet: Len long and Wid deep, its feathered trailing edge fanned; fold 0
        /// spreads it out along +y, 1 folds it back along -z against the body.
        /// </summary>
        public static void BirdWing(B b, LookPart p, float fold)
        {
            int rings = 14, n = 6;
            fold = Mathf.Clamp01(fold);
            for (int i = 0; i <= rings; i++)
            {
                float t = (float)i / rings;
                // The span bends back as it folds: the outer half turns up to 150 degrees.
                float ang = Mathf.Lerp(0f, 150f, fold) * Mathf.SmoothStep(0f, 1f, t) * Mathf.Deg2Rad;
                Vector3 spine = new Vector3(0f, Mathf.Cos(ang), -Mathf.Sin(ang)) * (p.Len * t);
                float depth = p.Wid * (0.35f + 0.65f * Mathf.Sin(Mathf.PI * Mathf.Lerp(0.15f, 0.9f, t))) * (1f - 0.35f * fold);
                for (int j = 0; j <= n; j++)
                {
                    float s = (float)j / n;
                    // Primaries reach past the sheet's edge: every other column a little longer.
                    float d = depth * s * (j == n ? 1f + 0.12f * Mathf.Sin(t * 40f) : 1f);
                    b.V.Add(spine + new Vector3(0f, -d * 0.35f, -d) + Vector3.right * (p.Thick * (1f - s) * 0.5f));
                    b.U.Add(new Vector2(s, t));
                }
            }
            b.Grid(rings, n);
        }

        /// <summary>The mesh of a look part in its own frame; tip is where its end lies.</summary>
        public static Mesh BuildPartMesh(LookPart p, int idx, out Vector3 tip)
        {
            var b = new B();
            string kind = p.Kind ?? "";
            switch (kind)
            {
                case "ear":
                case "fin":
                case "feather":
                case "cloak":
                case "flame":
                    Leaf(b, p, out tip);
                    break;
                case "birdwing":
                case "wing":
                    BirdWing(b, p, 0f);
                    tip = new Vector3(0f, p.Len, 0f);
                    break;
                default:
                    BuildTail(b, p, null, out tip);
                    break;
            }
            return b.ToMesh("RaceLook_" + kind + "_" + idx);
        }

        /// <summary>
        /// A 64 × 64 texture from colour a (root, v = 0) to b (tip, v = 1) with the part's pattern:
        /// fur streaks, ripple bands, soft clouds or plain. seed varies the pattern.
        /// </summary>
        public static Texture2D Tex(string tex, Color a, Color b, int seed)
        {
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "RaceLook_" + (tex ?? "plain"), wrapMode = TextureWrapMode.Repeat };
            var px = new Color32[S * S];
            float off = (seed * 0.6180339f) % 1f * 10f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float u = (float)x / S, v = (float)y / S, k = 0f;
                    switch (tex)
                    {
                        case "fur": k = 0.18f * (Mathf.PerlinNoise(u * 40f + off, v * 4f) - 0.5f); break;
                        case "ripple": k = 0.15f * Mathf.Sin((v * 12f + Mathf.PerlinNoise(u * 3f + off, v * 3f)) * Mathf.PI); break;
                        case "clouds": k = 0.25f * (Mathf.PerlinNoise(u * 5f + off, v * 5f + off) - 0.5f); break;
                    }
                    Color c = Color.Lerp(a, b, v);
                    px[y * S + x] = new Color(Mathf.Clamp01(c.r + k), Mathf.Clamp01(c.g + k), Mathf.Clamp01(c.b + k), c.a);
                }
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        /// <summary>A glowing part's texture and its alpha mask (alpha scaled by alpha, fading to the tip).</summary>
        public static void GlowTex(string tex, Color a, Color b, int seed, float alpha, out Texture2D albedo, out Texture2D mask)
        {
            albedo = Tex(tex, a, b, seed);
            mask = Mask(64, (u, v) => alpha * Mathf.Clamp01(1f - v * v) * (0.75f + 0.25f * Mathf.PerlinNoise(u * 6f + seed, v * 6f)));
        }

        /// <summary>A gossamer (moth or fairy) wing: pale veined film; hind wings are rounder and fainter.</summary>
        public static void GossamerTex(bool hind, int seed, out Texture2D albedo, out Texture2D mask)
        {
            albedo = Tex("ripple", new Color(0.92f, 0.96f, 1f), new Color(0.78f, 0.88f, 1f), seed);
            mask = Mask(64, (u, v) =>
            {
                float vein = Mathf.Abs(Mathf.Sin((u * (hind ? 5f : 7f) + v * 2f) * Mathf.PI));
                return Mathf.Lerp(hind ? 0.25f : 0.35f, 0.9f, Mathf.Pow(1f - vein, 8f));
            });
        }

        static Texture2D Mask(int S, Func<float, float, float> a)
        {
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "RaceLook_mask" };
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    byte g = (byte)(255f * Mathf.Clamp01(a((float)x / S, (float)y / S)));
                    px[y * S + x] = new Color32(g, g, g, g);
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        static Shader LookShader()
        {
            return Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
        }

        /// <summary>A lit material drawing albedo, glowing with glow where it is not black.</summary>
        public static Material NewMaterial(Texture2D albedo, Color glow)
        {
            var m = new Material(LookShader()) { name = "RaceLookPart", mainTexture = albedo };
            if (glow.maxColorComponent > 0.01f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", glow);
            }
            return m;
        }

        /// <summary>A see-through glowing material: the texture shows through the mask's alpha.</summary>
        public static Material NewGlowMaterial(Texture2D albedo, Texture2D mask)
        {
            var m = new Material(LookShader()) { name = "RaceLookGlow", mainTexture = albedo };
            if (m.HasProperty("_MaskTex")) m.SetTexture("_MaskTex", mask);
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", Color.white * 0.6f); }
            m.renderQueue = 3000;
            return m;
        }

        public static void SetNormalMap(Material m, Texture2D normal)
        {
            if (m == null || normal == null || !m.HasProperty("_BumpMap")) return;
            m.SetTexture("_BumpMap", normal);
            m.EnableKeyword("_NORMALMAP");
        }
    }
}
