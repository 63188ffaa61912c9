/*
 * Registers six procedural gear textures with GearTex.Custom and keeps a table of height-field
 * definitions from which tiling normal maps are built on first request and cached. Init guards
 * itself and every public entry calls it, so callers need no set-up order. The painters and the
 * height fields share the same wrapped noise (TNoise, TFbm), scratch layout and edge helpers, so
 * relief and colour can line up. Normal samples a definition's height function into a grid and
 * turns neighbouring height differences into a normal map. AddBump replaces a definition and drops
 * its cached map, so the next Normal call rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// A second look for the body gear: procedural surface textures (plate, blade, stitched
    /// leather, wood grain, wrap, parchment) registered with GearTex, and a paired normal map
    /// per surface, built from a tileable height field so light picks out the relief.
    public static class FefSurface
    {
        /// <summary>
        /// Set once by Init so repeated calls from HasBump, AddBump and Normal do no further work.
        /// </summary>
        private static bool s_init;
        /// <summary>
        /// Counts normal maps actually built; a cache hit does not add to it, but a rebuild after
        /// AddBump does.
        /// </summary>
        public static int NormalsBuilt;

        public static void Init()
        {
            if (s_init) return;
            // Raised before registering, so a re-entrant call during registration returns at once.
            s_init = true;
            GearTex.Custom["plate"] = Plate;
            GearTex.Custom["blade"] = Blade;
            GearTex.Custom["leatherstitch"] = LeatherStitch;
            GearTex.Custom["woodgrain"] = WoodGrain;
            GearTex.Custom["wrap"] = Wrap;
            GearTex.Custom["parchment"] = Parchment;
            // W and H set the normal map's resolution, and Strength scales slopes before
            // normalising. The leather, mail, quilt and weave keys get height fields here but no
            // painter.
            s_bump["plate"] = new Def { W = 256, H = 128, Strength = 2.2f, Height = PlateH };
            s_bump["blade"] = new Def { W = 64, H = 256, Strength = 3.0f, Height = BladeH };
            s_bump["leatherstitch"] = new Def { W = 256, H = 64, Strength = 2.6f, Height = LeatherStitchH };
            s_bump["leather"] = new Def { W = 128, H = 128, Strength = 2.0f, Height = LeatherH };
            s_bump["woodgrain"] = new Def { W = 128, H = 256, Strength = 2.4f, Height = WoodH };
            s_bump["wrap"] = new Def { W = 64, H = 128, Strength = 3.0f, Height = WrapH };
            s_bump["parchment"] = new Def { W = 128, H = 128, Strength = 1.2f, Height = (u, v) => TFbm(u, v, 12, 12, 515, 3) * 0.7f + TNoise(u, v, 96, 96, 9) * 0.3f };
            s_bump["mail"] = new Def { W = 64, H = 64, Strength = 4.0f, Height = MailH };
            s_bump["quilt"] = new Def { W = 64, H = 64, Strength = 3.0f, Height = QuiltH };
            // At W = 64 the pixel centres give sin(π(x + 0.5)), which is +1 at x = 0 and −1 at x =
            // 1. The sampled weave is therefore a checkerboard of 0.75 and 0.25 heights.
            s_bump["weave"] = new Def { W = 64, H = 64, Strength = 1.6f, Height = (u, v) => 0.5f + 0.25f * Mathf.Sin(u * 64f * Mathf.PI) * Mathf.Sin(v * 64f * Mathf.PI) };
        }

        public static bool HasBump(string key) { Init(); return key != null && s_bump.ContainsKey(key); }
        /// <summary>
        /// Removing the cached map is what makes a redefinition take effect.
        /// </summary>
        public static void AddBump(string key, int w, int h, float strength, System.Func<float, float, float> height)
        { Init(); s_bump[key] = new Def { W = w, H = h, Strength = strength, Height = height }; s_normals.Remove(key); }

        /// The paired normal map for a surface, built once from its height field (fine enough to
        /// resolve every groove). Null for a surface that has no bump in its definition.
        public static Texture2D Normal(string key)
        {
            Init();
            if (key == null || !s_bump.TryGetValue(key, out Def d)) return null;
            // Unity's overloaded null test means a destroyed cached texture is rebuilt rather than
            // returned.
            if (s_normals.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int W = d.W, H = d.H;
            float[] h = new float[W * H];
            // Heights are taken at pixel centres, so u and v stay inside (0, 1) and never land on
            // the seam.
            for (int y = 0; y < H; ++y) for (int x = 0; x < W; ++x) h[y * W + x] = d.Height((x + 0.5f) / W, (y + 0.5f) / H);
            // The final true marks the data as linear, so normals are not gamma-converted. The
            // earlier true gives the texture mipmaps.
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true, true) { name = "fef_gear_" + key + "_n" };
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear; tex.anisoLevel = 4;
            var px = new Color[W * H];
            for (int y = 0; y < H; ++y) for (int x = 0; x < W; ++x)
            {
                // Neighbours wrap around the edges, so x = 0 reads its left neighbour from x = W −
                // 1. This matches the Repeat wrap mode and leaves no seam.
                float l = h[y * W + (x + W - 1) % W], r = h[y * W + (x + 1) % W];
                float dn = h[((y + H - 1) % H) * W + x], up = h[((y + 1) % H) * W + x];
                // The slope across two texels times Strength tilts the normal away from +z. For
                // example, l = 0.6, r = 0.4 and Strength 2 give (0.4, 0, 1), which normalises to
                // about (0.371, 0, 0.928).
                Vector3 n = new Vector3((l - r) * d.Strength, (dn - up) * d.Strength, 1f).normalized;
                // Packs each component from −1..1 into 0..1. The example above becomes roughly
                // (0.686, 0.5, 0.964).
                px[y * W + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
            }
            // Apply(true) rebuilds the mip chain from the new pixels.
            tex.SetPixels(px); tex.Apply(true);
            s_normals[key] = tex;
            ++NormalsBuilt;
            return tex;
        }

        private static float Fbm(float x, float y, int seed, int oct = 4)
        {
            float sum = 0, amp = 0.5f, f = 1;
            for (int i = 0; i < oct; ++i) { sum += GearTex.Value(x * f, y * f, seed + i * 17) * amp; amp *= 0.5f; f *= 2; }
            return sum;
        }

        // ------------------------------------------------------------------ tileable fields

        private static float TNoise(float u, float v, int px, int py, int seed)
        {
            // The unit square is split into a px by py lattice of cells, and the hash is read at
            // the four corners of the cell holding (u, v).
            float gx = u * px, gy = v * py;
            int x0 = Mathf.FloorToInt(gx), y0 = Mathf.FloorToInt(gy);
            float tx = gx - x0, ty = gy - y0;
            // Smoothstep easing removes the creases that straight bilinear blending leaves at cell
            // borders.
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            // The double modulo keeps indices in range even for negative cells. Wrapping means u =
            // 0 and u = 1 read the same corners, so the field tiles.
            int a = ((x0 % px) + px) % px, b = (a + 1) % px, c = (((y0 % py) + py) % py), d = (c + 1) % py;
            float h00 = GearTex.Hash(a, c, seed), h10 = GearTex.Hash(b, c, seed), h01 = GearTex.Hash(a, d, seed), h11 = GearTex.Hash(b, d, seed);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }

        private static float TFbm(float u, float v, int px, int py, int seed, int oct = 4)
        {
            float sum = 0, amp = 0.5f;
            // The lattice doubles each octave while the weight halves. Every octave keeps a whole
            // number of cells per tile, so the sum tiles as well.
            for (int i = 0; i < oct; ++i) { sum += TNoise(u, v, px, py, seed + i * 31) * amp; amp *= 0.5f; px *= 2; py *= 2; }
            return sum;
        }

        private struct Scratch { public float U, V, Du, Dv, Len; }
        private static Scratch[] s_scratches;
        private static Scratch[] Scratches()
        {
            if (s_scratches != null) return s_scratches;
            // The fixed seed gives the same scratch layout every run, and it is shared by the
            // plate and blade.
            var rnd = new System.Random(1717);
            s_scratches = new Scratch[46];
            for (int i = 0; i < s_scratches.Length; ++i)
            {
                float a = (float)(rnd.NextDouble() * Mathf.PI);
                s_scratches[i] = new Scratch
                {
                    U = (float)rnd.NextDouble(), V = (float)rnd.NextDouble(),
                    Du = Mathf.Cos(a), Dv = Mathf.Sin(a) * 2f, Len = 0.03f + (float)rnd.NextDouble() * 0.09f,
                };
            }
            return s_scratches;
        }

        /// Distance-weighted: 1 on a scratch's own line tapering to 0 at `width` to the side.
        private static float ScratchAt(float u, float v, float width)
        {
            float best = 0;
            foreach (Scratch s in Scratches())
            {
                // Each offset is wrapped to the nearest image in [−0.5, 0.5], so scratches carry
                // across tile edges.
                float du = u - s.U; du -= Mathf.Round(du);
                float dv = v - s.V; dv -= Mathf.Round(dv);
                float len = Mathf.Sqrt(s.Du * s.Du + s.Dv * s.Dv);
                float ux = s.Du / len, uy = s.Dv / len;
                float along = du * ux + dv * uy;
                // Points beyond either end of the segment get nothing from this scratch.
                if (Mathf.Abs(along) > s.Len) continue;
                float across = Mathf.Abs(du * (-uy) + dv * ux);
                // The weight goes negative past `width`, and the final clamp takes it to zero. For
                // example, with width 0.003 and across 0.0015, w is 0.5.
                float w = 1 - across / width;
                // The value tapers toward the ends, keeping 40% of its weight at along = Len.
                if (w > best) best = w * (1 - Mathf.Abs(along) / s.Len * 0.6f);
            }
            return Mathf.Clamp01(best);
        }

        // ------------------------------------------------------------------ textures

        private static float EdgeDist(float v) { return Mathf.Min(v, 1 - v); }

        private static Texture2D Paint(string key, int W, int H, System.Func<float, float, Color> f)
        {
            var t = GearTex.New(W, H, key);
            var px = new Color[W * H];
            for (int y = 0; y < H; ++y) for (int x = 0; x < W; ++x)
            {
                // Alpha is forced to 1 whatever the painter returns.
                Color c = f((x + 0.5f) / W, (y + 0.5f) / H); c.a = 1; px[y * W + x] = c;
            }
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        // Plate: a fine hammered grain, worn and brightened edges, scattered scratches and a
        // little rust that gathers toward the edges.

        private static float PlateH(float u, float v)
        {
            float grain = TFbm(u, v, 10, 5, 41, 3);
            // Where fine noise exceeds 0.93, a pit a quarter deep is cut into the plate.
            float band = TNoise(u, v, 64, 32, 9) > 0.93f ? -0.25f : 0f;
            return 0.5f + (grain - 0.5f) * 0.9f + band - ScratchAt(u, v, 0.0025f) * 0.35f;
        }

        private static Texture2D Plate()
        {
            return Paint("plate", 256, 128, (u, v) =>
            {
                float grain = 0.93f + 0.07f * TNoise(u, v, 4, 96, 5);
                // Edge darkening is strongest at the rim. At v = 0 the factor is 0.72, and at an
                // edge distance of 0.1 it is about 0.969.
                float wear = 1f - 0.28f * Mathf.Exp(-EdgeDist(v) * 22f) - 0.12f * Mathf.Clamp01(TFbm(u, v, 6, 3, 77, 4) * 1.6f - 0.55f);
                float scratch = 0.18f * Mathf.Exp(-EdgeDist(v) * 90f) + 0.12f * ScratchAt(u, v, 0.003f);
                float lum = grain * wear + scratch;
                var c = new Color(lum, lum, lum);
                // Rust shows only where the noise passes 0.66, and the edge term weights it toward
                // the rim.
                float rust = Mathf.Clamp01((TFbm(u, v, 16, 8, 303, 4) - 0.66f) * 5f) * (0.4f + 0.6f * Mathf.Exp(-EdgeDist(v) * 10f));
                return Color.Lerp(c, new Color(0.55f, 0.36f, 0.22f), rust * 0.55f);
            });
        }

        // Blade: a fuller down each half, bright ridges between them, long soft scratches.

        private static float Fuller(float u, float v)
        {
            // The fuller spans only v from 0.04 to 0.72. It fades in over the first 0.04 and out
            // over the last 0.08.
            if (v < 0.04f || v > 0.72f) return 0;
            float lenf = Mathf.Clamp01((0.72f - v) / 0.08f) * Mathf.Clamp01((v - 0.04f) / 0.04f);
            // This is the distance to the nearest of u = 0, 0.5 or 1. At u = 0.535 it gives a
            // depth factor of 0.5.
            float across = Mathf.Abs(u - Mathf.Round(u * 2) / 2);
            return Mathf.Clamp01(1 - across / 0.07f) * lenf;
        }

        private static float BladeH(float u, float v)
        {
            // Scaling v by 0.3 stretches scratches about 3.3 times along the blade.
            return 0.5f - Fuller(u, v) * 0.6f - ScratchAt(u, v * 0.3f, 0.004f) * 0.15f;
        }

        private static Texture2D Blade()
        {
            return Paint("blade", 64, 256, (u, v) =>
            {
                // Ridges sit at u = 0.25 and 0.75, midway between the fullers.
                float across = Mathf.Abs(Mathf.Repeat(u, 0.5f) - 0.25f);
                float ridge = 0.22f * Mathf.Clamp01(1 - across / 0.05f);
                float lum = 0.88f + 0.06f * TNoise(u, v, 2, 64, 15) - Fuller(u, v) * 0.16f + ridge + ScratchAt(u, v * 0.3f, 0.004f) * 0.15f;
                return new Color(lum, lum, lum);
            });
        }

        // Leather stitch: napped leather with oil darkening and lighter edges, and a row of
        // cream stitches running near each hem.

        private static float LeatherH(float u, float v)
        {
            float fine = TFbm(u, v, 24, 24, 211, 3);
            float pores = Mathf.Abs(TFbm(u, v, 5, 5, 99, 2) - 0.5f);
            return fine * 0.6f + Mathf.Clamp01(pores * 6f) * 0.4f;
        }

        private static float Stitch(float u, float v)
        {
            // Two stitch rows run at v = 0.12 and 0.88, each 0.035 wide on either side.
            float edge = Mathf.Min(Mathf.Abs(v - 0.12f), Mathf.Abs(v - 0.88f));
            if (edge > 0.035f) return 0;
            // This makes 90 stitches across u, each covering 60% of its period with a gap after
            // it.
            float along = Mathf.Repeat(u * 90f, 1f);
            if (along >= 0.6f) return 0;
            return Mathf.Clamp01(1 - edge / 0.035f);
        }

        private static float LeatherStitchH(float u, float v)
        {
            float edge = -0.3f * Mathf.Exp(-EdgeDist(v) * 40f);
            // Leather is repeated twice across the long strip, and it still tiles because LeatherH
            // has a period of one.
            return LeatherH(u * 2 % 1f, v) * 0.8f + edge + Stitch(u, v) * 0.45f;
        }

        private static Texture2D LeatherStitch()
        {
            return Paint("leatherstitch", 256, 64, (u, v) =>
            {
                float nap = 0.82f + 0.18f * TFbm(u, v, 32, 8, 211, 3);
                float edge = 0.1f * Mathf.Exp(-EdgeDist(v) * 30f);
                float oil = 1f - 0.18f * Mathf.Clamp01(TFbm(u, v, 6, 2, 61, 4) * 1.8f - 0.6f);
                var c = new Color(nap * oil + edge, nap * oil + edge, nap * oil + edge);
                float th = Stitch(u, v);
                return Color.Lerp(c, new Color(0.90f, 0.82f, 0.62f), th * 0.8f);
            });
        }

        // Wood grain: wavy vertical grain and a few darker knots.

        private static float Grain(float u, float v)
        {
            float wob = TFbm(u, v, 3, 2, 7, 3) * 2.5f;
            // There are seven grain lines across u, bent by low-frequency noise scaled by 2.5.
            return Mathf.Repeat(u * 7f + wob, 1f);
        }

        private static float WoodH(float u, float v)
        {
            return 0.5f + (Mathf.Abs(Grain(u, v) - 0.5f) - 0.25f) * 0.7f + (TNoise(u, v, 32, 128, 3) - 0.5f) * 0.15f;
        }

        private static Texture2D WoodGrain()
        {
            return Paint("woodgrain", 128, 256, (u, v) =>
            {
                float g = Grain(u, v);
                float lum = 0.78f + 0.2f * Mathf.Abs(g - 0.5f) * 2f + 0.06f * TNoise(u, v, 32, 128, 3);
                float kx = Mathf.Repeat(u * 2f, 1f) - 0.5f, ky = Mathf.Repeat(v * 3f, 1f) - 0.5f;
                // A 2 by 3 grid of elliptical knots is laid out, and a cell shows its knot only
                // when its hash exceeds 0.6.
                float knot = Mathf.Clamp01(1 - Mathf.Sqrt(kx * kx * 4 + ky * ky * 10) * 3f) * (GearTex.Hash(Mathf.FloorToInt(u * 2), Mathf.FloorToInt(v * 3), 5) > 0.6f ? 1f : 0f);
                lum *= 1f - knot * 0.35f;
                return new Color(lum, lum * 0.97f, lum * 0.93f);
            });
        }

        // Wrap: diagonal bands of cord with a groove between turns, and a faint noise.

        private static float WrapPhase(float u, float v) { return Mathf.Repeat(u + v * 10f, 1f); }

        private static float WrapH(float u, float v)
        {
            float p = WrapPhase(u, v);
            // Ten diagonal turns run along v. The first 6% of each turn drops 0.4 to form the
            // groove.
            return 0.5f + 0.5f * Mathf.Sin(p * Mathf.PI) - (p < 0.06f ? 0.4f : 0f);
        }

        private static Texture2D Wrap()
        {
            return Paint("wrap", 64, 128, (u, v) =>
            {
                float p = WrapPhase(u, v);
                float tw = 0.72f + 0.28f * Mathf.Sin(p * Mathf.PI);
                float v9 = (0.92f + 0.08f * TNoise(u, v, 16, 32, 8));
                var c = tw * v9;
                return new Color(c, c, c);
            });
        }

        // Parchment: cream and aged -- patchy stains and darker edges, the warm hue barely
        // present.

        private static Texture2D Parchment()
        {
            return Paint("parchment", 128, 128, (u, v) =>
            {
                float grain = 0.9f + 0.1f * TNoise(u, v, 128, 12, 21);
                float stain = 1f - 0.16f * Mathf.Clamp01(TFbm(u, v, 4, 4, 88, 4) * 2f - 0.75f);
                float edgeStain = 1f - 0.22f * Mathf.Exp(-EdgeDist(v) * 18f) - 0.12f * Mathf.Exp(-EdgeDist(u) * 18f);
                float lum = grain * stain * edgeStain;
                return new Color(lum, lum * 0.96f, lum * 0.86f);
            });
        }
        // ------------------------------------------------------------------ height fields

        /// Interlocked rings, staggered rows: height peaks along the wire of each ring.
        private static float MailH(float u, float v)
        {
            // There are eight ring columns per unit, with rows at 4/3 that density.
            float col = u * 8f, row = v * (8f * 4 / 3f);
            // Odd rows shift half a ring sideways to stagger.
            float r = Mathf.Floor(row), x = col + (r % 2) * 0.5f;
            float fx = x - Mathf.Floor(x) - 0.5f, fy = row - r - 0.5f;
            float d = Mathf.Sqrt(fx * fx + fy * fy * 1.6f);
            // Height peaks where the elliptical distance is 0.32 and is zero beyond 0.12 either
            // side of it.
            return Mathf.Clamp01(1 - Mathf.Abs(d - 0.32f) / 0.12f);
        }

        /// Diamond lozenges: low along the stitch lines, raised in between.
        private static float QuiltH(float u, float v)
        {
            float a = u * 4f, b = v * 4f;
            float d1 = Mathf.Abs(Mathf.Repeat(a + b, 1f) - 0.5f), d2 = Mathf.Abs(Mathf.Repeat(a - b, 1f) - 0.5f);
            // The square root lifts the shoulders, and height reaches 1 once the nearer diagonal
            // is 0.3125 away.
            return Mathf.Sqrt(Mathf.Clamp01(Mathf.Min(d1, d2) * 3.2f));
        }

        /// <summary>
        /// Built normal maps, keyed like s_bump. Entries are only replaced by a rebuild or removed
        /// by AddBump.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_normals = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Def> s_bump = new Dictionary<string, Def>();
        private class Def { public int W, H; public float Strength; public System.Func<float, float, float> Height; }
    }
}
