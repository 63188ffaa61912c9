using System;
using System.Threading;
using UnityEngine;

namespace FairyRace
{
    /// Notice-board parchment, painted in code: banded, creased parchment with a darkened
    /// rim, an inset seam line and metal brackets with rivets in the corners. Generation can
    /// start early on a worker thread; the texture and sprite are built on first use.
    public static class FefBoardArt
    {
        public const int W = 1280, H = 896, Border = 60;
        static byte[] s_rgba;
        static volatile bool s_ready, s_failed;
        static int s_started;
        static Texture2D s_tex;
        static Sprite s_sprite;

        public static void Prewarm()
        {
            // Only the first caller starts generation; the Texture getter uses the same flag, so
            // the parchment is painted at most once whichever runs first.
            if (Interlocked.Exchange(ref s_started, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { s_rgba = Generate(W, H, 7177); s_ready = true; }
                catch (Exception e) { s_failed = true; Debug.LogWarning("[FEF board] " + e.Message); }
            });
        }

        public static Texture2D Texture
        {
            get
            {
                if (s_tex != null) return s_tex;
                if (s_failed) return null;
                // If Prewarm never ran, the parchment is painted here on the calling thread;
                // otherwise this waits for the worker.
                if (Interlocked.CompareExchange(ref s_started, 1, 0) == 0)
                {
                    try { s_rgba = Generate(W, H, 7177); s_ready = true; }
                    catch (Exception e) { s_failed = true; Debug.LogWarning("[FEF board] " + e.Message); return null; }
                }
                // The worker gets four seconds; past that, or on failure, the board is marked
                // failed and every later call returns null at once.
                var until = DateTime.UtcNow.AddSeconds(4);
                while (!s_ready && !s_failed && DateTime.UtcNow < until) Thread.Sleep(5);
                if (!s_ready || s_rgba == null) { s_failed = true; return null; }
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "fef_board" };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 2;
                // Generate writes the top row first, while Unity texture data starts at the bottom
                // row, so the rows are reversed: row 0 goes to row 895.
                var flip = new byte[s_rgba.Length];
                int stride = W * 4;
                for (int y = 0; y < H; y++)
                    Buffer.BlockCopy(s_rgba, y * stride, flip, (H - 1 - y) * stride, stride);
                // The texture is created and uploaded only here, because Unity objects must be
                // made on the main thread, not the worker.
                tex.SetPixelData(flip, 0);
                tex.Apply(true, false);
                s_tex = tex;
                // The raw buffer (1280 x 896 x 4, about 4.6 MB) is dropped once uploaded; the
                // texture is the only copy kept.
                s_rgba = null;
                return tex;
            }
        }
        /// <summary>
        /// A new RectOffset on each call, so a caller changing it cannot alter the shared border.
        /// </summary>
        public static RectOffset GuiBorder { get { return new RectOffset(Border, Border, Border, Border); } }

        public static Sprite Sprite
        {
            get
            {
                if (s_sprite != null) return s_sprite;
                var tex = Texture;
                if (tex == null) return null;
                // The 60 px border is given as the sprite border so that nine-slice scaling keeps
                // the rim, brackets and rivets at their size.
                s_sprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, new Vector4(Border, Border, Border, Border));
                s_sprite.name = "fef_board";
                return s_sprite;
            }
        }

        // ---- value noise and fractal sums ----
        struct Knot { public double X, Y, Rx, Ry; } // knots of one band; Y absolute, Rx/Ry radii

        /// <summary>
        /// Integer hash of the lattice point and seed; multiplication overflow wraps, which the
        /// mixing relies on.
        /// </summary>
        static int Hash(int x, int y, int s) { int h = x * 374761393 + y * 668265263 + s * 1442695041; h = (h ^ (h >> 13)) * 1274126177; return h ^ (h >> 16); }
        /// <summary>
        /// Keeps the low 24 bits, giving a value in [0, 1].
        /// </summary>
        static double Rnd(int x, int y, int s) { return (Hash(x, y, s) & 0xFFFFFF) / (double)0xFFFFFF; }
        static double Noise(double x, double y, int s)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            // Smoothstep weights, so the noise has no creases at the lattice lines.
            double u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
            double a = Rnd(x0, y0, s), b = Rnd(x0 + 1, y0, s), c = Rnd(x0, y0 + 1, s), d = Rnd(x0 + 1, y0 + 1, s);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }
        static double Fbm(double x, double y, int s, int oct)
        {
            double sum = 0, amp = 0.5, norm = 0;
            for (int i = 0; i < oct; i++)
            {
                // Each octave takes another seed and a frequency of 2.03 rather than 2, so lattice
                // lines of the octaves do not line up.
                sum += Noise(x, y, s + i * 31) * amp; norm += amp; amp *= 0.5; x *= 2.03; y *= 2.03;
            }
            // Divided by the sum of the amplitudes, the result stays in [0, 1] for any octave
            // count.
            return sum / norm;
        }
        static double Smooth(double a, double b, double x)
        {
            // Clamped ramp from a to b; a must differ from b.
            double t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
            return t * t * (3 - 2 * t);
        }

        // Paints the parchment as RGBA rows, top row first.
        public static byte[] Generate(int w, int h, int seed)
        {
            var px = new byte[w * h * 4];
            var rnd = new System.Random(seed);

            // Bands: 150-239 px apart, slightly uneven, each with its own tint, crease and knots.
            var seam = new System.Collections.Generic.List<int> { 0 };
            int q = 0;
            // A band is added only while its end leaves at least 110 px before the bottom, so the
            // last band, which runs to h, is never thinner than that.
            while (true) { int gap = 150 + rnd.Next(90); if (q + gap > h - 110) break; q += gap; seam.Add(q); }
            seam.Add(h);
            int nb = seam.Count - 1;
            var offset = new double[nb]; var notch = new int[nb]; var knots = new Knot[nb][];
            for (int b = 0; b < nb; b++)
            {
                offset[b] = (rnd.NextDouble() - 0.5) * 0.12;
                // 55% of bands get a crease, placed at least 220 px from either side edge.
                notch[b] = rnd.NextDouble() < 0.55 ? 220 + rnd.Next(w - 440) : -1;
                // Zero to two knots per band.
                int kc = rnd.Next(3);
                knots[b] = new Knot[kc];
                for (int k = 0; k < kc; k++)
                    knots[b][k] = new Knot
                    {
                        X = 120 + rnd.NextDouble() * (w - 240),
                        Y = seam[b] + 30 + rnd.NextDouble() * Math.Max(1, seam[b + 1] - seam[b] - Border),
                        Rx = 22 + rnd.NextDouble() * 22, Ry = 8 + rnd.NextDouble() * 7
                    };
            }

            int i = 0;
            for (int y = 0; y < h; y++)
            {
                // Bands are few, so a linear search for the band holding this row is enough.
                int b = 0; while (b < nb - 1 && y >= seam[b + 1]) b++;
                int bh = seam[b], be = seam[b + 1];
                // Band-relative row, so each band's noise starts fresh at its seam.
                double ys = y - bh;
                int seed2 = seed + b * 101;
                for (int x = 0; x < w; x++)
                {
                    // --- relief (positive = raised) ---
                    double relief = (Fbm(x / 380.0, ys / 70.0, seed2, 3) - 0.5) * 46
                                  + (Fbm(x / 1100.0, ys / 300.0, seed2 + 7, 2) - 0.5) * 60; // rolling patches
                    double shadow = 0; // darkening around each knot
                    foreach (var k in knots[b])
                    {
                        double ex = (x - k.X) / (k.Rx * 2.6), ey = (y - k.Y) / (k.Ry * 2.6); // elongated across the sheet
                        double bump = Math.Exp(-(ex * ex + ey * ey) * 1.3);
                        // a ridge that rises on one side of the knot and sinks on the other
                        relief += bump * 26 * Math.Sign(y - k.Y + 0.01) * (1 - Math.Exp(-Math.Abs(y - k.Y) / 3.0));
                        double ex2 = (x - k.X) / k.Rx, ey2 = (y - k.Y) / k.Ry; // the knot itself
                        double re = Math.Sqrt(ex2 * ex2 + ey2 * ey2);
                        // The knot itself is fully dark inside 0.55 of its radii and fades out by
                        // 1.05; a 22% halo reaches 1.5.
                        shadow = Math.Max(shadow, 1 - Smooth(0.55, 1.05, re));
                        shadow = Math.Max(shadow, 0.22 * (1 - Smooth(1.0, 1.5, re)));
                    }
                    // soft repeated channels across the width
                    double fold = (relief + ys) / 10.5;
                    // Fractional part of the fold, so the channel repeats every 10.5 units of
                    // relief plus row.
                    double fr = fold - Math.Floor(fold);
                    double channel = Smooth(0.62, 0.9, fr) * (1 - Smooth(0.9, 1.0, fr));
                    double grain = Fbm(x / 90.0, ys / 2.2, seed2 + 3, 3);
                    double warp = Fbm(x / 260.0, y / 120.0, seed + 55, 3);
                    double micro = Rnd(x, y, seed + 77) - 0.5;

                    // --- colour: warm parchment, darker in the channels ---
                    double t = 0.56 + offset[b] + (warp - 0.5) * 0.36 + (grain - 0.5) * 0.34
                               - channel * 0.26 + micro * 0.06;
                    // shadow around the knots
                    t -= shadow * 0.42;
                    // dark seams between the bands
                    double ab = ys, bl = be - 1 - y;
                    if (b > 0) t -= 0.55 * (1 - Smooth(0, 3, ab)) + 0.10 * (1 - Smooth(3, 9, ab));
                    // The subtracted negative term lightens a thin strip 2-6 px above the lower
                    // seam.
                    if (b < nb - 1) t -= 0.55 * (1 - Smooth(0, 2, bl)) - 0.08 * (Smooth(2, 3, bl) * (1 - Smooth(3, 6, bl)));
                    // a thin light line just below the upper seam
                    if (b > 0 && ab >= 3 && ab < 5) t += 0.07;
                    // a short vertical crease in some bands, with a light line beside it
                    if (notch[b] >= 0)
                    {
                        double nd = Math.Abs(x - notch[b]);
                        t -= 0.5 * (1 - Smooth(0, 2, nd));
                        if (x - notch[b] >= 2 && x - notch[b] < 4) t += 0.06;
                    }
                    // edge vignette — the border is thick, so a generous fall, plus a ragged rim
                    int edge = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y));
                    double rag = Fbm(x / 40.0, y / 40.0, seed + 9, 3);
                    // Darkening rises near the edge; the ragged noise changes the fall-off length
                    // between 14 and 40 px.
                    t *= 1 - 0.55 * Math.Exp(-edge / (14 + rag * 26));
                    t *= 0.8 + 0.2 * Smooth(0, 260, edge);
                    // a dark line inset from the edge, with a light line inside it
                    double tear = edge - 15;
                    if (tear >= -1.5 && tear <= 1.5) t *= 0.35;        // the line itself, shadowed
                    else if (tear > 1.5 && tear <= 3) t += 0.12;       // a light line inside it
                    else if (tear >= -3 && tear < -1.5) t *= 0.85;
                    // Capped at 1.15, a little above the palette's light end, so highlights can
                    // exceed it.
                    t = Math.Max(0, Math.Min(1.15, t));

                    // Each channel runs from a dark brown at t = 0 to parchment at t = 1; t = 0.5
                    // gives about (94, 64, 46).
                    double r = 42 + (146 - 42) * t, g = 27 + (102 - 27) * t, bl2 = 18 + (74 - 18) * t;

                    // ragged transparent rim
                    double A = 255;
                    // Only the outer 4 px fade out, and the noise moves that cut by up to 1.5 px.
                    if (edge < 4) A = 255 * Smooth(-0.5, 4, edge + (rag - 0.5) * 3);
                    // Brackets are painted last, over the parchment colour and alpha.
                    Bracket(x, y, w, h, ref r, ref g, ref bl2, ref A);
                    px[i++] = Byte(r); px[i++] = Byte(g); px[i++] = Byte(bl2); px[i++] = Byte(A);
                }
            }
            return px;
        }
        static byte Byte(double c) { return (byte)Math.Max(0, Math.Min(255, Math.Round(c))); }

        // Metal corner brackets with rivets, and a drop shadow just outside them.
        static void Bracket(int x, int y, int w, int h, ref double r, ref double g, ref double b, ref double a)
        {
            // Mirrored distances, so one L-shaped bracket layout fills all four corners.
            int dx = x < w / 2 ? x : w - 1 - x, dy = y < h / 2 ? y : h - 1 - y;
            // Brackets sit 5 px in from the edge; each arm is 11 px wide and 52 px long.
            int x2 = dx - 5, y2 = dy - 5;
            bool rim = x2 >= 0 && y2 >= 0 && ((y2 < 11 && x2 < 52) || (x2 < 11 && y2 < 52));
            double fade = 0;
            if (!rim)
            {
                int r2 = x2 - 2, c = y2 - 2;
                // The shadow is the same L moved 2 px further in, shown only where the metal is
                // not.
                if (r2 >= 0 && c >= 0 && ((c < 11 && r2 < 52) || (r2 < 11 && c < 52))) fade = 0.45;
                if (fade > 0) { r *= 1 - fade; g *= 1 - fade; b *= 1 - fade; }
                return;
            }
            // distance to the lit inner edge is min(x2, y2); corner edge region is y2<11 && x2<11
            int depth;
            if (y2 < 11 && x2 < 11) depth = Math.Min(x2, y2);
            else if (y2 < 11) depth = Math.Min(y2, 10 - y2);
            else depth = Math.Min(x2, 10 - x2);
            // Depth is capped by the distance to the outer corner edges, so the dark cut and
            // highlight follow both outer sides.
            depth = Math.Min(depth, Math.Min(x2, y2));
            // tarnished metal
            double tarnish = Noise(x / 3.0, y / 3.0, 999) * 0.5 + Noise(x / 9.0, y / 9.0, 998) * 0.5;
            double v = 62 + (tarnish - 0.5) * 26;
            if (depth == 0) v *= 0.55;                 // the outer edge cuts dark
            else if (depth == 1) v += 22;              // highlight just inside it
            double ar = v * 0.98, ag = v * 0.95, ab = v * 0.92;
            // rivets near the corner and at both arm ends
            foreach (var (cx, cy) in new[] { (5.5, 5.5), (39.0, 5.5), (5.5, 39.0) })
            {
                double u = x2 - cx, vv = y2 - cy, d = Math.Sqrt(u * u + vv * vv);
                if (d < 3.6)
                {
                    // Light falls off from a point up-left of the rivet centre, so rivets look
                    // domed and lit from that side.
                    double rr = Math.Max(0, 1 - Math.Sqrt((u + 1.2) * (u + 1.2) + (vv + 1.2) * (vv + 1.2)) / 2.4);
                    double seen = 92 + rr * 90;
                    if (d > 2.8) seen = 40;            // the dark ring around the rivet
                    ar = seen; ag = seen * 0.97; ab = seen * 0.93;
                }
            }
            // Metal is fully opaque, even where the rim fade would have cleared it.
            r = ar; g = ag; b = ab; a = 255;
        }
    }
}
