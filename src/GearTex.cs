/*
 * Builds procedural greyscale textures on demand and caches each one by name. Get checks the cache
 * first, then the Custom factories, then three built-in generators. Unknown keys and failed builds
 * resolve to Unity's white texture, which is cached as well, so the build is not retried. The
 * generators share one noise stack: Hash gives a value per lattice point, Value smooths it
 * bilinearly, and Tile blends four shifted samples so the pattern wraps across 0..1. New supplies
 * the repeat-wrapped, mipmapped RGBA32 textures they fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Procedural gear texture bank: deterministic, seamlessly tiling
    /// value-noise textures (leather grain, weave, fur); mods can add any key
    /// via Custom. Each texture is built once and cached.</summary>
    public static class GearTex
    {
        static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();
        public static readonly Dictionary<string, Func<Texture2D>> Custom = new Dictionary<string, Func<Texture2D>>();
        public static Texture2D Get(string key)
        {
            // A null key is answered without touching the cache or calling FefSurface.Init.
            if (key == null) return Texture2D.whiteTexture;
            FefSurface.Init();
            if (s_tex.TryGetValue(key, out var t) && t != null) return t;
            try
            {
                // A Custom entry takes precedence over a built-in name such as "leather".
                if (Custom.TryGetValue(key, out var f)) t = f();
                else
                    switch (key)
                    {
                        case "leather": t = Noise(64, 0.86f, 1f, 3f, 11); break;
                        case "weave": t = Weave(64); break;
                        case "fur": t = Fur(64); break;
                        default: t = Texture2D.whiteTexture; break;
                    }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Gear texture " + key + ": " + e.Message);
                t = Texture2D.whiteTexture;
            }
            s_tex[key] = t;
            return t;
        }
        public static Texture2D New(int w, int h, string name)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "fef_gear_" + name };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 2;
            return t;
        }
        public static float Hash(int x, int y, int seed)
        {
            int h = x * 374761393 + y * 668265263 + seed * 2147483647;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by 0xffffff, giving a value in 0..1.
            return (uint)((h ^ (int)((uint)h >> 16)) & 0xffffff) / (float)0xffffff;
        }
        public static float Value(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            // The smoothstep fade 3f²−2f³ gives zero slope at lattice points, so the interpolation
            // shows no grid creases.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        public static float Tile(float u, float v, float freq, int seed)
        {
            float x = u * freq, y = v * freq;
            float a = Value(x, y, seed), b = Value(x - freq, y, seed), c = Value(x, y - freq, seed), d = Value(x - freq, y - freq, seed);
            // At u=0 this gives Value(0,y) blended with Value(0,y−freq), and at u=1 it gives the
            // same pair through b and d, so the left and right edges match; v matches the top and
            // bottom edges the same way.
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }
        static Texture2D Noise(int n, float lo, float hi, float freq, int seed)
        {
            var t = New(n, n, "noise" + seed);
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = y / (float)n;
                    // The three octaves weighted 0.6, 0.3 and 0.1 sum to 1, which keeps val in
                    // 0..1; for leather (lo 0.86) the bytes span about 219 to 255.
                    float val = 0.6f * Tile(u, v, freq, seed) + 0.3f * Tile(u, v, freq * 3f, seed + 1) + 0.1f * Tile(u, v, freq * 9f, seed + 2);
                    byte b = (byte)(255 * Mathf.Lerp(lo, hi, val));
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
        static Texture2D Weave(int n)
        {
            var t = New(n, n, "weave");
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // (x/2 + y/2) % 2 picks alternating 2×2-pixel cells; the sine term alternates
                    // near 0 and 1 between neighbouring rows or columns, so x=0,y=1 gives
                    // 0.95−0.08≈0.87.
                    float w = ((x / 2 + y / 2) % 2 == 0) ? 0.95f - 0.08f * Mathf.Abs(Mathf.Sin(y * 1.57f)) : 0.88f - 0.08f * Mathf.Abs(Mathf.Sin(x * 1.57f));
                    w *= 0.94f + 0.06f * Tile(x / (float)n, y / (float)n, 4f, 5);
                    byte b = (byte)(255 * w);
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
        static Texture2D Fur(int n)
        {
            var t = New(n, n, "fur");
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = y / (float)n;
                    // u*4%1 repeats the coarse layer four times across the width, and each copy
                    // tiles seamlessly; the frequency-16 layer adds fine variation on top.
                    float val = Tile(u * 4f % 1f, v, 3f, 9) * 0.5f + Tile(u, v, 16f, 10) * 0.5f;
                    byte b = (byte)(255 * Mathf.Lerp(0.62f, 1f, val));
                    px[y * n + x] = new Color32(b, b, b, 255);
                }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }
    }
}
