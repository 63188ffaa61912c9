using System;
using System.Threading;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Generates, once, a parchment-textured board image: aged paper with a
    /// darkened ragged rim, a thin rope line near the edge and L-shaped
    /// brackets in the corners. Deterministic: the same bytes on every machine.
    /// </summary>
    public static class FefBoardArt
    {
        /// <summary>
        /// Border is also the 9-slice inset for both GuiBorder and Sprite. The whole image is 1280
        /// × 896 × 4 = 4,587,520 bytes of RGBA.
        /// </summary>
        public const int W = 1280;
        public const int H = 896;
        public const int Border = 60;

        private static byte[] s_rgba;
        /// <summary>
        /// s_ready is written only after s_rgba is assigned, and s_ready is volatile, so a thread
        /// that sees it true also sees the finished buffer. s_failed is never reset, so one failure
        /// is permanent.
        /// </summary>
        private static volatile bool s_ready, s_failed;
        private static int s_started;              // Interlocked: generation started once
        private static Texture2D s_tex;
        private static Sprite s_sprite;

        /// <summary>
        /// Kick generation off early so the texture is ready by the time it is
        /// asked for. First Texture touch generates inline regardless; prewarm
        /// only moves that cost off the request.
        /// </summary>
        public static void Prewarm()
        {
            // Exchange always sets the flag, so a second prewarm, or one after Texture has already
            // claimed generation, does nothing.
            if (Interlocked.Exchange(ref s_started, 1) == 1)
                return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The seed must match the one on the inline path so both paths produce identical
                // bytes.
                try { s_rgba = Generate(W, H, 7177); s_ready = true; }
                catch (Exception e) { s_failed = true; UnityEngine.Debug.LogWarning("[FEF board] " + e.Message); }
            });
        }

        public static Texture2D Texture
        {
            get
            {
                // s_rgba is dropped once this is set, so later calls must return here.
                if (s_tex != null) return s_tex;
                if (s_failed) return null;
                // Interlocked, so two callers can never start two generations
                if (Interlocked.CompareExchange(ref s_started, 1, 0) == 0)
                {
                    try { s_rgba = Generate(W, H, 7177); s_ready = true; }
                    catch (Exception e) { s_failed = true; UnityEngine.Debug.LogWarning("[FEF board] " + e.Message); return null; }
                }
                // generation can come from the prewarm thread; wait briefly rather
                // than racing it (and Texture2D must live on the main thread anyway)
                DateTime give = DateTime.UtcNow.AddSeconds(4);
                // Waits up to 4 seconds, polling every 5 ms. If the worker has not finished by
                // then, generation is marked failed for good.
                while (!s_ready && !s_failed && DateTime.UtcNow < give)
                    System.Threading.Thread.Sleep(5);
                if (!s_ready || s_rgba == null) { s_failed = true; return null; }
                // Mipmaps are on; Apply(true, false) rebuilds them and keeps the texture readable.
                var t = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "fef_board" };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 2;
                // flip when packing: our rows are top-down, Unity's are bottom-up
                var flipped = new byte[s_rgba.Length];
                // 1280 × 4 = 5120 bytes per row.
                int stride = W * 4;
                for (int row = 0; row < H; row++)
                    Buffer.BlockCopy(s_rgba, row * stride, flipped, (H - 1 - row) * stride, stride);
                t.SetPixelData(flipped, 0);
                t.Apply(true, false);
                s_tex = t;
                // Frees the CPU copy, about 4.5 MB; the cached texture now answers every later
                // call.
                s_rgba = null;
                return t;
            }
        }

        /// <summary>The border inset for 9-sliced paper frames.</summary>
        public static RectOffset GuiBorder { get { return new RectOffset(Border, Border, Border, Border); } }

        /// <summary>A ready 9-sliced sprite for the UI system: border pixels
        /// keep their size, the centre stretches.</summary>
        public static Sprite Sprite
        {
            get
            {
                if (s_sprite != null) return s_sprite;
                var tex = Texture;
                if (tex == null) return null;
                // The sprite uses 100 pixels per unit and the full rectangle. All four border
                // sides are equal, so the Vector4 side order does not matter.
                s_sprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect,
                    new Vector4(Border, Border, Border, Border));
                s_sprite.name = "fef_board";
                return s_sprite;
            }
        }

        // --- RGBA generation: returns tightly packed RGBA32 rows, top to bottom ---

        // integer-hash noise: stable across machines
        private static int Hash(int x, int y, int s)
        {
            // The multiplications are meant to overflow and wrap; a checked build context would
            // otherwise throw here.
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return h ^ (h >> 16);
            }
        }
        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24 − 1, giving a value in [0, 1] inclusive.
        /// </summary>
        private static double Rnd(int x, int y, int s) { return (Hash(x, y, s) & 0xFFFFFF) / 16777215.0; }

        /// <summary>
        /// Value noise: lattice corners from Rnd, blended with the 3t² − 2t³ fade, so the result
        /// stays in [0, 1].
        /// </summary>
        private static double Noise(double x, double y, int s)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double ux = fx * fx * (3 - 2 * fx), uy = fy * fy * (3 - 2 * fy);
            double a = Rnd(x0, y0, s), b = Rnd(x0 + 1, y0, s), c = Rnd(x0, y0 + 1, s), d = Rnd(x0 + 1, y0 + 1, s);
            return a + (b - a) * ux + (c - a) * uy + (a - b - c + d) * ux * uy;
        }

        /// <summary>
        /// Octave weights are 0.5, 0.25, 0.125…, and the sum is divided by their total (0.875 for 3
        /// octaves), so the result stays in [0, 1]. Each octave shifts the seed by 31.
        /// </summary>
        private static double Fbm(double x, double y, int s, int oct)
        {
            double v = 0, amp = 0.5, norm = 0;
            for (int o = 0; o < oct; o++) { v += Noise(x, y, s + o * 31) * amp; norm += amp; amp *= 0.5; x *= 2.03; y *= 2.03; }
            return v / norm;
        }

        private static double Smooth(double a, double b, double x)
        {
            double t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Every value comes from the seed. Changing the number or order of rnd draws below shifts
        /// all later draws and alters the whole image. Needs w &gt; 440 for the column placement.
        /// </summary>
        public static byte[] Generate(int w, int h, int seed)
        {
            var outp = new byte[w * h * 4];
            var rnd = new System.Random(seed);

            // ---------------------------------------------------------------
            // Lanes: horizontal bands of random height, each with its own grain
            // offset, an optional soft column and a few knots.
            // ---------------------------------------------------------------
            var bound = new System.Collections.Generic.List<int> { 0 };
            {
                int yy = 0;
                // Lane gaps are 150–239 px. A boundary is added only while yy ≤ h − 110, so the
                // last lane is at least 110 px tall. At h = 896 this gives 4 to 6 lanes.
                for (;;) { int gap = 150 + rnd.Next(90); if (yy + gap > h - 110) break; yy += gap; bound.Add(yy); }
                bound.Add(h);
            }
            int lanes = bound.Count - 1;
            var laneLift = new double[lanes];       // steady grain offset per lane
            var bumpAt = new int[lanes];            // one soft column per lane, or -1
            var laneKnots = new Knot[lanes][];
            for (int g = 0; g < lanes; g++)
            {
                laneLift[g] = (rnd.NextDouble() - 0.5) * 0.12;
                // A 55% chance of a column, placed at x in [220, w − 221].
                bumpAt[g] = rnd.NextDouble() < 0.55 ? 220 + rnd.Next(w - 440) : -1;
                int nk = rnd.Next(3);                // 0-2 knots per lane
                laneKnots[g] = new Knot[nk];
                for (int k = 0; k < nk; k++)
                    laneKnots[g][k] = new Knot
                    {
                        X = 120 + rnd.NextDouble() * (w - 240),
                        Y = bound[g] + 30 + rnd.NextDouble() * Math.Max(1, bound[g + 1] - bound[g] - Border),
                        Rx = 22 + rnd.NextDouble() * 22,
                        Ry = 8 + rnd.NextDouble() * 7
                    };
            }

            // ---------------------------------------------------------------
            // Parchment base: blend from dark umber to warm flax by grain value.
            // ---------------------------------------------------------------
            double bR = 42, bG = 27, bB = 18;       // dark end
            double mR = 146, mG = 102, mB = 74;     // light end
            int i = 0;
            for (int y = 0; y < h; y++)
            {
                // Finds the lane containing y; each lane's grain is measured from its own top
                // (dy).
                int gi = 0;
                while (gi < lanes - 1 && y >= bound[gi + 1]) gi++;
                int lo = bound[gi], hi = bound[gi + 1], dy = y - lo;
                int lane = seed + gi * 101;
                for (int x = 0; x < w; x++)
                {
                    double along = (Fbm(x / 380.0, dy / 70.0, lane, 3) - 0.5) * 46  // wavy grain lines
                                 + (Fbm(x / 1100.0, dy / 300.0, lane + 7, 2) - 0.5) * 60;
                    double knotMask = 0;
                    foreach (var k in laneKnots[gi])
                    {
                        double ex = (x - k.X) / (k.Rx * 2.6), ey = (y - k.Y) / (k.Ry * 2.6);
                        double e = Math.Exp(-(ex * ex + ey * ey) * 1.3);
                        // The +0.01 makes the sign +1 at the knot's centre row, where the (1 −
                        // exp) factor is 0 anyway.
                        along += e * 26 * Math.Sign(y - k.Y + 0.01) * (1 - Math.Exp(-Math.Abs(y - k.Y) / 3.0)); // lifted above, dropped below
                        double rx = (x - k.X) / k.Rx, ry = (y - k.Y) / k.Ry;
                        double rr = Math.Sqrt(rx * rx + ry * ry);                   // soft mask: full inside
                        // The mask is full inside 0.55 of the knot radius and fades out by 1.05. A
                        // weaker 0.22 halo reaches out to 1.5.
                        knotMask = Math.Max(knotMask, 1 - Smooth(0.55, 1.05, rr));
                        knotMask = Math.Max(knotMask, 0.22 * (1 - Smooth(1.0, 1.5, rr)));
                    }
                    // Grain lines repeat every 10.5 px, offset by the wavy "along" term. local is
                    // in [0, 1).
                    double ph = (dy + along) / 10.5;
                    double local = ph - Math.Floor(ph);
                    double ridge = Smooth(0.62, 0.9, local) * (1 - Smooth(0.9, 1.0, local));  // faint darker drift line
                    double fiber = Fbm(x / 90.0, dy / 2.2, lane + 3, 3);                     // long woven strands
                    double cloud = Fbm(x / 260.0, y / 120.0, seed + 55, 3);                  // soft mottling
                    double speck = Rnd(x, y, seed + 77) - 0.5;                               // tooth

                    // v maps 0 to the dark end and 1 to the light end. It may reach 1.15, which
                    // overshoots the light end (R = 42 + 104 × 1.15 ≈ 162).
                    var v = 0.56
                          + laneLift[gi] + (cloud - 0.5) * 0.36 + (fiber - 0.5) * 0.34
                          - ridge * 0.26 + speck * 0.06;
                    v -= knotMask * 0.42;

                    // darken the grain right at the lane lines
                    double softHeight = dy, softDepth = hi - 1 - y;
                    // Skipped for the first lane, so the image top gets no seam; the last lane
                    // likewise gets no bottom seam.
                    if (gi > 0) v -= 0.55 * (1 - Smooth(0, 3, softHeight)) + 0.10 * (1 - Smooth(3, 9, softHeight));
                    // The minus before 0.08 inside the subtraction means v rises by up to 0.08
                    // about 2–6 px above the seam.
                    if (gi < lanes - 1)
                        v -= 0.55 * (1 - Smooth(0, 2, softDepth))
                           - 0.08 * (Smooth(2, 3, softDepth) * (1 - Smooth(3, 6, softDepth)));
                    if (gi > 0 && softHeight >= 3 && softHeight < 5) v += 0.07;

                    // the lane's soft column, with a faint paler strip beside it
                    if (bumpAt[gi] >= 0)
                    {
                        double col = Math.Abs(x - bumpAt[gi]);
                        v -= 0.5 * (1 - Smooth(0, 2, col));
                        if (x - bumpAt[gi] >= 2 && x - bumpAt[gi] < 4) v += 0.06;
                    }

                    // vignette darkening toward the true rim
                    int dEdge = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y));
                    double verge  = Fbm(x / 40.0, y / 40.0, seed + 9, 3);
                    // reach modulated by local noise so the edge is shaggy,
                    // not a clean rounded rectangle
                    v *= 1 - 0.55 * Math.Exp(-dEdge / (14.0 + verge * 26.0));
                    // A further darkening of up to 20%, gone by 260 px from the edge.
                    v *= 0.8 + 0.2 * Smooth(0, 260, dEdge);

                    // rope line a few pixels in from the edge
                    double dRope = dEdge - 15;
                    // With the rope at dEdge 15, pixels at dEdge 14–16 are ×0.35, 17–18 get +0.12,
                    // and 12–13 are ×0.85.
                    if (dRope >= -1.5 && dRope <= 1.5) v *= 0.35;        // shadow side
                    else if (dRope > 1.5 && dRope <= 3.0) v += 0.12;     // catch-light side
                    else if (dRope >= -3.0 && dRope < -1.5) v *= 0.85;

                    v = Math.Max(0, Math.Min(1.15, v));

                    double R = bR + (mR - bR) * v, G = bG + (mG - bG) * v, B = bB + (mB - bB) * v;
                    double a = 255;

                    // ragged transparent edge over the outermost pixels
                    if (dEdge < 4)
                    {
                        // Alpha changes only in the outer 4 px, with the edge shifted by up to
                        // ±1.5 px of noise.
                        double wob = dEdge + (verge - 0.5) * 3.0;
                        a = 255 * Smooth(-0.5, 4.0, wob);
                    }

                    // Arms start 5 px in, so a bracket pixel always has dEdge ≥ 5. Its forced
                    // alpha of 255 therefore never overlaps the ragged edge.
                    Bracket(x, y, w, h, ref R, ref G, ref B, ref a);

                    // Byte order R, G, B, A matches TextureFormat.RGBA32.
                    outp[i++] = Byte(R);
                    outp[i++] = Byte(G);
                    outp[i++] = Byte(B);
                    outp[i++] = Byte(a);
                }
            }
            return outp;
        }

        private static byte Byte(double c) { return (byte)Math.Max(0, Math.Min(255, Math.Round(c))); }

        // L-shaped brackets in the corners: two arms per corner, a dark band
        // with a lighter catch-light line, a drop shadow and three round studs.
        private static void Bracket(int x, int y, int w, int h, ref double r, ref double g, ref double b, ref double a)
        {
            // distance from the nearest corner, inset by a few pixels
            int distX = x < w / 2 ? x : w - 1 - x;
            // Distances are mirrored about the centre, so all four corners share one shape. Arms
            // are 11 px thick and 52 px long.
            int distY = y < h / 2 ? y : h - 1 - y;
            int armX = distX - 5, armY = distY - 5;
            bool inArm = (armX >= 0 && armY >= 0 && ((armY < 11 && armX < 52) || (armX < 11 && armY < 52)));

            // drop shadow: the arm shape offset by two pixels, darkening what is there
            if (!inArm)
            {
                int sx2 = armX - 2, sy2 = armY - 2;
                // The same arm shape shifted 2 px away from the corner, darkening the underlying
                // paper to 55%.
                bool halo = (sx2 >= 0 && sy2 >= 0 && ((sy2 < 11 && sx2 < 52) || (sx2 < 11 && sy2 < 52)));
                if (halo)
                {
                    const double outer = 0.45;
                    r = r * (1 - outer); g = g * (1 - outer); b = b * (1 - outer);
                }
                return;
            }
            int band = (armY < 11 && armX < 11)
                     ? Math.Min(armX, armY)                 // corner joint
                     : (armY < 11 ? Math.Min(armY, 10 - armY)  // horizontal arm
                                  : Math.Min(armX, 10 - armX));// vertical arm
            // band 0 is the outermost pixel on the corner-facing sides; band 1 is the next one in.
            band = Math.Min(band, Math.Min(armX, armY));      // catch-light outer edge

            double f2 = Noise(x / 3.0, y / 3.0, 999) * 0.5
                      + Noise(x / 9.0, y / 9.0, 998) * 0.5;
            double band0 = 62 + (f2 - 0.5) * 26;              // per-pixel flake

            if (band == 0) band0 *= 0.55;                     // dark outer ridge
            else if (band == 1) band0 += 22;                  // catch-light
            double br = band0 * 0.98, bg2 = band0 * 0.95, bb = band0 * 0.92;

            // studs at the joint and at the two arm ends
            foreach (var c in new[] { new { X = 5.5, Y = 5.5 }, new { X = 39.0, Y = 5.5 }, new { X = 5.5, Y = 39.0 } })
            {
                // Studs sit at the joint and 39 px along each arm, with a radius of 3.6 px. Past
                // 2.8 px they become a dark ring. The highlight sits 1.2 px toward the corner.
                double dx = armX - c.X, dy = armY - c.Y;
                double dc = Math.Sqrt(dx * dx + dy * dy);
                if (dc < 3.6)
                {
                    double chip = Math.Max(0, 1 - Math.Sqrt((dx + 1.2) * (dx + 1.2) + (dy + 1.2) * (dy + 1.2)) / 2.4);
                    double val = 92 + chip * 90;
                    if (dc > 2.8) val = 40; // dark ring
                    br = val;
                    bg2 = val * 0.97;
                    bb = val * 0.93;
                }
            }

            r = br; g = bg2; b = bb;
            a = 255;
        }

        private struct Knot { public double X, Y, Rx, Ry; }
    }
}
