/*
 * Fits a circlet ring to a measured head surface and maps gear prefabs to model ids. WrapPts is
 * the entry point for a ring given as points. It may find the face midline, mirrors the ring, and
 * hands race skulls to FollowPts. Otherwise it moves each point along its ray to the surface
 * reach, and both paths write a summary into LastWrap. FrontFitRow and FrontFitPts resize a ring
 * so its front sits FrontFitGap from the forehead reading of ForeheadZ, and publish the result in
 * the static FrontFit fields. Every surface query sets GearBody.UseFull for its duration and
 * clears it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefGearModels
    {
        /// <summary>
        /// In metres (20 mm). It serves as the height half-band of a skull reading, the step of the
        /// height scan, the base of the 6 mm lowering step, the cap above the smoothed outline in
        /// FollowPts, and the shortest reach WrapPts accepts.
        /// </summary>
        public const float FollowCap = 0.02f;
        /// <summary>
        /// The largest move in metres (75 mm) a front fit may make away from the ring's own front.
        /// A larger move leaves the ring as it was.
        /// </summary>
        public const float FrontFitLimit = 0.075f;
        /// <summary>
        /// Added to the forehead reading, so the ring front ends 8 mm behind it.
        /// </summary>
        public const float FrontFitGap = -0.008f;
        /// <summary>
        /// Written by each FrontFitRow or FrontFitPts call: whether it resized, the starting front,
        /// the last forehead reading (NaN if none) and the resulting front.
        /// </summary>
        public static bool FrontFitApplied;
        public static float FrontFitRowFront, FrontFitForehead, FrontFitRingFront;
        /// <summary>
        /// Set by ForeheadZ when its reading was dropped as a snout. It is not reset when ForeheadZ
        /// returns early for a missing body or surface.
        /// </summary>
        public static bool SnoutRefused;

        private static bool s_init, s_drop, s_show;

        public const int HwOff = 0, HwOn = 1, HwOpen = 2;

        /// <summary>
        /// Band passed to Reach for the per-ray wrap readings and the diagnostic surface
        /// comparison.
        /// </summary>
        public const float WrapBand = 0.012f;
        /// <summary>
        /// A wrap reading more than 1.25 times its 5-wide neighbourhood median is clamped to that
        /// median.
        /// </summary>
        public const float WrapSpike = 1.25f;

        // per-direction skull reach: ring points lowered until the skull is reached, then a local min/max window (radius 5)
        // with an absolute cap, smoothing and per-pair evening; the closing point is a copy of the first. Returns the hit
        // count, 0 with LastWrap set when the pass must refuse.
        public static int FollowPts(GearBody b, Matrix4x4 head, Vector3 hc,
            List<Vector3> pts, float mid, float midCost)
        {
            // The last point repeats the first, so only n points are distinct. Angles are measured
            // in the xz plane around hc.
            int n = pts.Count - 1;
            float[] ang = new float[n], hit = new float[n];
            float minY = 1e9f, maxY = -1e9f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = pts[i] - hc;
                ang[i] = Mathf.Atan2(d.z, d.x);
                minY = Mathf.Min(minY, pts[i].y);
                maxY = Mathf.Max(maxY, pts[i].y);
            }
            // band points around the ring heights
            var band = new List<Vector3>();
            b.UseFull = true;
            // The band covers 140 mm below the lowest ring point to 22 mm above the highest.
            // UseFull is cleared in finally so a throw cannot leave it set.
            try { b.BandPoints(head, minY - 0.14f, maxY + 0.022f, hc, 0.45f, band); }
            finally { b.UseFull = false; }
            // This refusal comes before any point is changed.
            if (band.Count < 40) { LastWrap = "follow refused: " + band.Count + " band points"; return 0; }
            // Half the angular spacing of ring points plus 4 degrees. For 48 points that is 3.75 +
            // 4 = 7.75 degrees on each side.
            float win = 2f * Mathf.PI / n * 0.5f + 4f * Mathf.Deg2Rad;
            int hits0 = 0;
            var vals = new List<float>();
            // skull reach at a (direction, height) site: the 97th percentile radius of the band points near it
            float Rat(float a0, float bw)
            {
                vals.Clear();
                for (int j = 0; j < band.Count; j++)
                {
                    Vector3 q = band[j];
                    // Only band points within 20 mm of the asked height count.
                    if (Mathf.Abs(q.y - bw) > FollowCap) continue;
                    float dx = q.x - hc.x, dz = q.z - hc.z;
                    float da = Mathf.Atan2(dz, dx) - a0;
                    // Wraps the angle difference into -pi..pi, so sites near the ±180 degree seam
                    // still match.
                    da = Mathf.Atan2(Mathf.Sin(da), Mathf.Cos(da));
                    if (Mathf.Abs(da) > win) continue;
                    vals.Add(Mathf.Sqrt(dx * dx + dz * dz));
                }
                if (vals.Count < 3) return float.NaN;
                vals.Sort();
                // The index is rounded to the nearest value. With 11 values, 10 * 0.97 + 0.5 =
                // 10.2 gives index 10, the largest. With 3 values it gives index 2.
                return vals[Mathf.Clamp((int)((vals.Count - 1) * 0.97f + 0.5f), 0, vals.Count - 1)];
            }
            float maxBw = 0f;
            var rs = new List<float>();
            // Scans heights from 100 mm below the lowest ring point up to the highest. At each
            // height it takes the median of 24 evenly spaced directions, but only when at least 12
            // of them read. maxBw keeps the largest such median.
            for (float bw = minY - 0.1f; bw <= maxY; bw += FollowCap)
            {
                rs.Clear();
                for (int k = 0; k < 24; k++)
                {
                    float v = Rat(k * Mathf.PI * 2f / 24, bw);
                    if (!float.IsNaN(v)) rs.Add(v);
                }
                if (rs.Count >= 12) { rs.Sort(); maxBw = Mathf.Max(maxBw, rs[rs.Count / 2]); }
            }
            // ring points drop until the skull there reaches three quarters of its widest reading, then are smoothed
            int lowered = 0;
            float maxLow = 0f;
            if (CircletLower && maxBw > 0.04f)
            {
                float[] lo = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float y = pts[i].y, rIg = Rat(ang[i], y);
                    // Each step goes down 6 mm, stopping once the reading reaches 75% of maxBw or
                    // the point has dropped 100 mm.
                    while ((float.IsNaN(rIg) || rIg < 0.75f * maxBw) && pts[i].y - y < 0.1f)
                    { y -= FollowCap * 0.3f; rIg = Rat(ang[i], y); }   // 6 mm steps
                    lo[i] = y;
                }
                // Two passes of a 1/4, 1/2, 1/4 smoothing around the ring. Each result is clamped
                // so no point ends higher than its original height.
                for (int s = 0; s < 2; s++)
                {
                    var prev = (float[])lo.Clone();
                    for (int i = 0; i < n; i++)   // only ever down
                        lo[i] = Mathf.Min(pts[i].y, 0.25f * prev[(i - 1 + n) % n] + 0.5f * prev[i] + 0.25f * prev[(i + 1) % n]);
                }
                for (int i = 0; i < n; i++)
                {
                    // A point counts as lowered only when it dropped more than 1 mm.
                    if (lo[i] < pts[i].y - 1e-3f) lowered++;
                    maxLow = Mathf.Max(maxLow, pts[i].y - lo[i]);
                    var pt = pts[i]; pt.y = lo[i]; pts[i] = pt;
                }
            }
            // From here the lowered heights stay in pts even if the pass refuses below. WrapPts
            // then continues with them.
            for (int i = 0; i < n; i++) { hit[i] = Rat(ang[i], pts[i].y); if (!float.IsNaN(hit[i])) hits0++; }
            // Integer three quarters: with 48 directions at least 36 must read.
            if (hits0 < n * 3 / 4) { LastWrap = "follow refused: " + hits0 + "/" + n + " directions hit the head"; return 0; }
            // Each pass fills a gap from its one or two known neighbours, and fills within a pass
            // feed later indices. Passes stop once nothing changes. After the 3/4 check at least
            // one reading exists, so every gap is filled.
            for (int s = 0; s < n; s++)
            {
                bool filled = false;
                for (int i = 0; i < n; i++) if (float.IsNaN(hit[i]))
                {
                    float pr = hit[(i - 1 + n) % n], nx = hit[(i + 1) % n];
                    if (float.IsNaN(pr) && float.IsNaN(nx)) continue;
                    hit[i] = float.IsNaN(pr) ? nx : float.IsNaN(nx) ? pr : 0.5f * (pr + nx);
                    filled = true;
                }
                if (!filled) break;
            }
            var med = new float[n]; var smo = new float[n]; var rr = new float[n];
            // 11-wide window minimum around the ring. The following 11-wide maximum of these
            // minima gives an outline that drops narrow outward bumps.
            for (int i = 0; i < n; i++)
            {
                float m = float.MaxValue;
                for (int k = -5; k <= 5; k++) m = Mathf.Min(m, hit[(i + k + n) % n]);
                med[i] = m;
            }
            for (int i = 0; i < n; i++)
            {
                float m = 0f;
                for (int k = -5; k <= 5; k++) m = Mathf.Max(m, med[(i + k + n) % n]);
                smo[i] = m;
            }
            int capped = 0;
            for (int i = 0; i < n; i++)
            {
                // A reading may stand at most 20 mm above that outline. For example, a hit of 0.13
                // over an outline of 0.10 becomes 0.12 and counts as capped.
                rr[i] = Mathf.Min(hit[i], smo[i] + FollowCap);
                if (rr[i] < hit[i]) capped++;
            }
            var smo2 = new float[n];
            for (int i = 0; i < n; i++) smo2[i] = 0.25f * rr[(i - 1 + n) % n] + 0.5f * rr[i] + 0.25f * rr[(i + 1) % n];
            int pairsEven = 0;
            // j = (n/2 - i) mod n is the mirror partner. With 48 points, 0 pairs with 24, while 12
            // and 36 are their own partners and are skipped. Both partners take the smaller
            // radius. Pairs more than 3 mm apart are counted.
            for (int i = 0; i < n; i++) { int j = (n / 2 - i + n) % n; if (j <= i) continue; float e = Mathf.Min(smo2[i], smo2[j]); if (Mathf.Abs(smo2[i] - smo2[j]) > 3e-3f) pairsEven++; smo2[i] = e; smo2[j] = e; }
            float rMin = 1e9f, rMax = 0f;
            for (int i = 0; i < n; i++)
            {
                float rad = smo2[i] + WrapGap;
                // Heights from the lowering are kept. Only the horizontal radius is replaced,
                // along the point's original angle.
                pts[i] = new Vector3(hc.x + Mathf.Cos(ang[i]) * rad, pts[i].y, hc.z + Mathf.Sin(ang[i]) * rad);
                rMin = Mathf.Min(rMin, rad); rMax = Mathf.Max(rMax, rad);
            }
            // Closes the loop with an exact copy of the first point.
            pts[n] = pts[0];
            LastWrap = "follow " + hits0 + "/" + n + " hit, " + capped + " capped by the opening, " +
                lowered + " lowered (max " + Mm1(maxLow) + " mm, skull reach " + Mm1(maxBw) + "), " + pairsEven + " pairs evened, face middle " + Mm1(mid) + " mm (misfit " + Mm1(midCost) + "), radius " + Mm1(rMin) + ".." + Mm1(rMax) +
                " mm, front " + Mm1(smo2[12 % n]) + " back " + Mm1(smo2[36 % n]) + " side " + Mm1(smo2[0]);
            return hits0;
        }
        /// <summary>
        /// v == v is false only for NaN. Otherwise metres become whole millimetres with invariant
        /// formatting, e.g. 0.0234 gives "23".
        /// </summary>
        private static string Mm1(float v) { return v == v ? (v * 1000f).ToString("F0", CultureInfo.InvariantCulture) : "nan"; }

        // circlet-diag: ring and skull readings logged for one ring
        public static void CircletDiag(GearBody b, Matrix4x4 head, Vector3 hc, List<Vector3> pts, string tag)
        {
            // The diagnostic reads fixed indices up to 36, so rings with fewer than 40 points are
            // skipped.
            if (!CircletDiagOn || b == null || !b.HasSurf || pts == null || pts.Count < 40) return;
            var sb = new StringBuilder("circdiag " + tag + " " + (b.RacePrefab ?? "vanilla") + ": hc " + hc.ToString("F3"));
            b.UseFull = true;
            try
            {
                float minY = 1e9f, maxY = -1e9f;
                foreach (var q in pts) { if (q.y < minY) minY = q.y; if (q.y > maxY) maxY = q.y; }
                sb.Append(" ring y " + Mm1(minY) + ".." + Mm1(maxY) + " front " + Mm1(pts[12].z) + "@" + Mm1(pts[12].y) +
                    " back " + Mm1(pts[36].z) + "@" + Mm1(pts[36].y) + " side " + Mm1(pts[0].x) + "/" + Mm1(pts[24].x) + "@" + Mm1(pts[0].y));
                // Forward reach at 15 heights, from 60 mm below hc's height to 360 mm above it in
                // 30 mm steps. The back reading is negated so it prints as a z coordinate.
                sb.Append(" | front z(y):"); for (int dy = -60; dy <= 360; dy += 30) sb.Append(' ').Append(dy).Append('=').Append(Mm1(b.Reach(head, new Vector3(0, dy / 1000f - 0.01f, 0), Vector3.forward, 0.016f, 0.97f, float.MaxValue)));
                sb.Append(" | back z(y):"); for (int dy = -60; dy <= 360; dy += 30) sb.Append(' ').Append(dy).Append('=').Append(Mm1(-b.Reach(head, new Vector3(0, dy / 1000f - 0.01f, 0), Vector3.back, 0.016f, 0.97f, float.MaxValue)));
                sb.Append(" | half-width x(y) at ring z:"); for (int dy = -60; dy <= 360; dy += 30) sb.Append(' ').Append(dy).Append('=').Append(Mm1(b.Reach(head, new Vector3(0, dy / 1000f - 0.01f, hc.z), Vector3.right, 0.016f, 0.97f, float.MaxValue)));
                sb.Append(" | ring point vs surface (dir from hc, mm: ring r / surface r):");
                // Every sixth ring point compares its distance from hc with the surface reach
                // along the same direction.
                for (int i = 0; i < 48; i += 6) { var d = pts[i] - hc; float rr = d.magnitude, sr = b.Reach(head, hc, d.normalized, WrapBand, 0.97f, 0.4f); sb.Append(' ').Append(i).Append('=').Append(Mm1(rr)).Append('/').Append(Mm1(sr)); }
            }
            finally { b.UseFull = false; }
            Jotunn.Logger.LogInfo(sb.ToString());
        }

        // short signature of the circlet settings in effect for a prefab
        public static string CircletSig(string prefab)
        {
            CircletRow row;
            string src;
            // Fields appear in a fixed order: the row (or none), snout drop in mm, front fit flag,
            // then the wrap fields only when wrapping. Those are midline mode and gap, for example
            // a 4 mm gap as "4.0", then lift in mm and the follow level fo0/fo1/fo2.
            return (CircletRowFor(prefab, out row) ? row.ToString() : "none") + " sn" + (SnoutDrop * 1000f).ToString("0") + (CircletFrontFit ? " ff1" : " ff0") +
                (CircletWrap ? (WrapMid ? " wm" : " ws") + (WrapGap * 1000f).ToString("0.0") + " l" + (WrapLiftFor(prefab, out src) * 1000f).ToString("0") + (CircletFollow ? (CircletLower ? " fo2" : " fo1") : " fo0") : "");
        }

        // forehead z at a height, with a profile kept in LastProfile; a snout reaching further than SnoutDrop past the reading 50 mm up refuses
        public static bool ForeheadZ(GearBody b, Matrix4x4 head, float yFront, out float z)
        {
            z = float.NaN;
            if (b == null || !b.HasSurf) return false;
            b.UseFull = true;
            try
            {
                // The forward reach is taken 10 mm below the asked height, matching the profile
                // readings below.
                z = b.Reach(head, new Vector3(0, yFront - 0.01f, 0), Vector3.forward, 0.016f, 0.97f, float.MaxValue);
                var sb = new StringBuilder("profile z(mm)@dy:");
                float up50 = float.NaN;
                // The profile is read from 40 mm below to 100 mm above. The 50 mm reading is kept
                // for the snout test.
                foreach (int dy in new int[] { -40, -20, 0, 20, 40, 50, 60, 80, 100 })
                {
                    float v = b.Reach(head, new Vector3(0, yFront + dy / 1000f - 0.01f, 0), Vector3.forward, 0.016f, 0.97f, float.MaxValue);
                    sb.Append(' ').Append(dy).Append('=').Append(float.IsNaN(v) ? "nan" : (v * 1000f).ToString("F0"));
                    if (dy == 50) up50 = v;
                }
                LastProfile = sb.ToString();
                SnoutRefused = false;
                // For example, z = 0.12, a 50 mm-up reading of 0.09 and SnoutDrop = 0.02 differ by
                // 0.03, which is over the limit, so the reading is refused. A NaN reading on
                // either side skips the test.
                if (SnoutDrop > 0f && !float.IsNaN(z) && !float.IsNaN(up50) && z - up50 > SnoutDrop) { SnoutRefused = true; z = float.NaN; }
            }
            finally { b.UseFull = false; }
            return !float.IsNaN(z);
        }

        // wrap: pulls the ring points onto the measured head surface, returns the directions that hit
        public static int WrapPts(GearBody b, Matrix4x4 head, Vector3 hc, List<Vector3> pts)
        {
            // Set first, so every early return below leaves this text.
            LastWrap = "wrap off";
            if (!CircletWrap || b == null || !b.HasSurf || pts == null || pts.Count < 20) return 0;
            int n = pts.Count - 1;
            var raw = new float[n]; var dir = new Vector3[n]; var rad = new float[n];
            int hits = 0;
            bool even = n % 2 == 0;
            // midCost stays -1 when no midline search ran. The summary then prints it as -1000.
            float mid = 0f, midCost = -1f;
            // face midline first: the sideways shift that makes the forward profile most symmetric
            if (even && WrapMid)
            {
                // Forward reach at 61 sideways offsets, 3 mm apart (±90 mm), on two rows. The rows
                // sit at the height of point n/4 and 30 mm below it.
                var f = new float[2, 61];
                float y0 = pts[n / 4].y;
                b.UseFull = true;
                try
                {
                    for (int s = 0; s < 2; s++) for (int t = -30; t <= 30; t++)
                        f[s, t + 30] = b.Reach(head, new Vector3(hc.x + t * 0.003f, y0 - 0.03f * s, hc.z), Vector3.forward, 0.008f, 0.97f, 0.3f);
                }
                finally { b.UseFull = false; }
                float best = float.MaxValue; int bestT = 0;
                // For each candidate centre U (±42 mm), samples at U-m and U+m for m = 2..16 are
                // compared, and the indices stay within 0..60. The mean squared difference needs
                // at least 16 usable pairs out of 30.
                for (int U = -14; U <= 14; U++)
                {
                    float J = 0; int suml = 0;
                    for (int s = 0; s < 2; s++) for (int m = 2; m <= 16; m++)
                    {
                        float la = f[s, U - m + 30], rb = f[s, U + m + 30];
                        if (float.IsNaN(la) || float.IsNaN(rb)) continue;
                        J += (la - rb) * (la - rb); suml++;
                    }
                    if (suml < 16) continue;
                    // The tiny U² term prefers the smaller shift when costs tie.
                    float cost = J / suml + 1e-7f * U * U;   // tie -> U=0
                    if (cost < best) { best = cost; bestT = U; }
                }
                if (best < float.MaxValue)
                {
                    mid = bestT * 0.003f; midCost = Mathf.Sqrt(best);
                    // race skulls: an unsure or edge-of-range middle keeps the head center
                    if (CircletFollow && b.RacePrefab != null && (midCost > 0.008f || Mathf.Abs(bestT) >= 14)) mid = 0f;
                    // hc is a value copy, so the shift only affects this call and the FollowPts
                    // call it passes to.
                    hc.x += mid;
                }
            }
            // mirror symmetry: keeps the seam an exact copy of the first point, so the close below stays free
            if (even) for (int i = 0; i < n; i++) { int j = (n / 2 - i + n) % n; if (j < i) continue;
                var a = pts[i] - hc; var bb = pts[j] - hc;
                var h = new Vector3(0.5f * (a.x - bb.x), 0.5f * (a.y + bb.y), 0.5f * (a.z + bb.z));
                pts[i] = hc + h;
                pts[j] = hc + new Vector3(-h.x, h.y, h.z); }
            // A follow result of 0 means FollowPts refused, and the plain per-ray wrap below runs
            // instead, overwriting LastWrap.
            if (CircletFollow && b.RacePrefab != null) { int fo = FollowPts(b, head, hc, pts, mid, midCost); if (fo > 0) return fo; }   // race skulls only
            b.UseFull = true;
            try
            {
                for (int i = 0; i < n; i++)   // per-direction reach along each ring ray
                {
                    var d = pts[i] - hc; rad[i] = d.magnitude; dir[i] = d.normalized;
                    float r = b.Reach(head, hc, dir[i], WrapBand, 0.97f, 0.3f);
                    // Reaches under 20 mm are treated as misses.
                    raw[i] = float.IsNaN(r) || r < FollowCap ? float.NaN : r;
                    if (!float.IsNaN(raw[i])) hits++;
                }
            }
            finally { b.UseFull = false; }
            if (hits < n * 3 / 4) { LastWrap = "wrap refused: " + hits + "/" + n + " directions hit the head"; return 0; }
            // A single in-place pass: a gap takes the mean of two known neighbours, or the one
            // known neighbour. Failing that it keeps its current distance. A gap filled here can
            // serve as the left neighbour of the next one.
            for (int i = 0; i < n; i++) if (float.IsNaN(raw[i])) { float p = raw[(i + n - 1) % n], q = raw[(i + 1) % n]; raw[i] = !float.IsNaN(p) && !float.IsNaN(q) ? 0.5f * (p + q) : !float.IsNaN(p) ? p : !float.IsNaN(q) ? q : rad[i]; }
            // spike caps: a point standing past its 5-wide median by WrapSpike, then past its 13-wide median by 1.3, clamps to that median
            var cl = new float[n];
            int pulled = 0;
            for (int i = 0; i < n; i++)
            {
                var win5 = new List<float> { raw[(i + n - 2) % n], raw[(i + n - 1) % n], raw[i], raw[(i + 1) % n], raw[(i + 2) % n] };
                win5.Sort();
                // Only outward spikes are clamped. For example, a reading of 0.12 among neighbours
                // with median 0.09 exceeds 0.1125 and becomes 0.09. Dips are left as they are.
                cl[i] = raw[i] > win5[2] * WrapSpike ? win5[2] : raw[i];
                if (cl[i] != raw[i]) pulled++;
            }
            // The 13-wide pass reads a snapshot, so clamps made in this pass do not shift other
            // windows.
            var prevCl = (float[])cl.Clone();
            for (int i = 0; i < n; i++)
            {
                var win13 = new List<float>();
                for (int k = -6; k <= 6; k++) win13.Add(prevCl[(i + k + n) % n]);
                win13.Sort();
                if (prevCl[i] > win13[6] * 1.3f) { cl[i] = win13[6]; pulled++; }
            }
            int pairsEven = 0;
            if (even)
                for (int i = 0; i < n; i++) { int j = (n / 2 - i + n) % n; if (j <= i) continue; float e = Mathf.Min(cl[i], cl[j]); if (Mathf.Abs(cl[i] - cl[j]) > 0.003f) pairsEven++; cl[i] = e; cl[j] = e; }
            float rMin = float.MaxValue, rMax = 0f;
            for (int i = 0; i < n; i++)
            {
                // A 1/4, 1/2, 1/4 smoothing plus WrapGap. The point moves along its full 3D ray
                // from hc, so its height scales with the radius too.
                float r = 0.25f * cl[(i + n - 1) % n] + 0.5f * cl[i] + 0.25f * cl[(i + 1) % n] + WrapGap;
                pts[i] = hc + dir[i] * r;
                rMin = Mathf.Min(rMin, r); rMax = Mathf.Max(rMax, r);
            }
            pts[n] = pts[0];   // the seam point is copied, the loop closes by construction
            // The front, back and side figures are clamped readings before smoothing and WrapGap.
            LastWrap = "wrap " + hits + "/" + n + " hit, " + pulled + " pulled in, " + pairsEven + " pairs evened, face middle " + (mid * 1000f).ToString("F0") + " mm (misfit " + (midCost * 1000f).ToString("F1") + "), radius " + (rMin * 1000f).ToString("F0") + ".." + (rMax * 1000f).ToString("F0") + " mm, front " + (cl[12 % n] * 1000f).ToString("F0") + " back " + (cl[36 % n] * 1000f).ToString("F0") + " side " + (cl[0] * 1000f).ToString("F0");
            return hits;
        }

        // circlet row for a prefab: live rows override the table
        public static bool CircletRowFor(string prefab, out FairyRace.CircletRow row)
        {
            // A null prefab gives false with a default row. A live entry wins over the table
            // entry.
            row = default(FairyRace.CircletRow);
            if (prefab == null) return false;
            if (CircletLive.TryGetValue(prefab, out row)) return true;
            return CircletTable.TryGetValue(prefab, out row);
        }

        private static FairyRace.GearMat BootLeather(Color c) { return new FairyRace.GearMat(c, 0f, 0.3f, 0f, "bootleather"); }

        public static float WrapLiftFor(string prefab, out string source)
        {
            // The dev override ignores the prefab. Otherwise a null prefab looks up the "none"
            // row. Table values are millimetres, so 50 returns 0.05. Unlisted prefabs get 0.
            if (WrapLiftDev) { source = "dev"; return WrapLift; }
            int mm;
            if (WrapLiftRows.TryGetValue(prefab ?? "none", out mm)) { source = "table"; return mm / 1000f; }
            source = "default"; return 0f;
        }

        static Dictionary<string, int> BuildWrapLiftRows()
        {
            var d = new Dictionary<string, int>();
            // Each comma-separated entry is "Name sex". The name "none" maps to "none" for both
            // sexes, and Orc uses its own prefab names. Other names map to FEF_Race_Name_M for "m"
            // and _F for anything else. For example, "Goliath m" becomes FEF_Race_Goliath_M and
            // "Orc f" becomes FEF_Race_OrcFemale. Entries are assigned, not added, so later calls
            // overwrite earlier ones.
            Action<int, string> add = (mm, list) => { foreach (var e in list.Split(',')) { var t = e.Trim().Split(' '); string g = t[0], s = t.Length > 1 ? t[1] : "";
                d[g == "none" ? "none" : g == "Orc" ? (s == "m" ? "FEF_Race_OrcMale" : "FEF_Race_OrcFemale") : "FEF_Race_" + g + (s == "m" ? "_M" : "_F")] = mm; } };
            add(25, "none m, none f, Aesborn m, Aesborn f, DeepGnome f, DragonbornBronze m, DragonbornGold m, DragonbornGreen m, DragonbornGreen f, Drow m, Fairy f, Goblin m, HalfElf m, Halfling m, HighElf f, MoonbloodFang f, MoonbloodSwift m, MoonbloodSwift f, ShadowElf f, SturdyHalfling f, Triton f, Tuskfolk f, Witchblood f, WoodElf m, DragonbornWhite f, Minotaur f");
            add(50, "Bugbear f, DeepGnome m, DragonbornBrass f, DragonbornCopper m, DragonbornCopper f, DragonbornGold f, Drow f, Duergar m, Duergar f, Dwarf f, Firbolg m, Goblin f, Goliath f, HighElf m, Mindwarden m, MoonbloodHide m, Orc f, Runeforged f, Satyr f, SeasonElf f, ShadowElf m, Skyfolk f, SturdyHalfling m, Windkin f, Witchblood m, WoodElf f, WoodlandGnome f, Tiefling f, DragonbornBlack m, DragonbornBlack f, DragonbornWhite m, Firbolg f, HighlandDwarf f, Tidekin m, Tiefling m, Dwarf m");
            add(75, "Serpentblood m, Serpentblood f");
            add(100, "Catfolk f, Goliath m, HalfElf f, HalfOrc m, HalfOrc f, Kobold m, Kobold f, Owlkin f, Runeforged m, SeasonElf m, MoonbloodHide f, Tidekin f");
            add(150, "Bugbear m, Owlkin m");
            add(250, "Harefolk f");
            add(-25, "DragonbornBlue m");
            add(-50, "DragonbornBlue f");
            add(-100, "Emberkin m, Stonekin f");
            // These later rows override earlier values. Runeforged m and SeasonElf m end at 75
            // instead of 100, Runeforged f at 25, Serpentblood f at 60, and DragonbornBronze f at
            // 50.
            add(75, "Runeforged m, SeasonElf m");
            add(25, "Runeforged f");
            add(60, "Serpentblood f");
            add(50, "DragonbornBronze f, DragonbornRed f");
            return d;
        }

        // row variant: the ring keeps its back and is resized so its front sits the gap under the forehead
        public static void FrontFitRow(GearBody b, Matrix4x4 head, ref CircletRow circ, ref Vector3 hc)
        {
            FrontFitApplied = false; FrontFitForehead = float.NaN;
            float ph = circ.Pitch * Mathf.Deg2Rad;
            float cph = Mathf.Cos(ph), sph = Mathf.Sin(ph);
            // Rz is in millimetres, and the ring's depth along z is shortened by the cosine of its
            // pitch.
            float rz = circ.Rz / 1000f;
            float backWorld = hc.z - rz * cph, frontWorld = hc.z + rz * cph;
            FrontFitRowFront = FrontFitRingFront = frontWorld;
            // Rings pitched past 60 degrees are left unchanged.
            if (!CircletFrontFit || cph < 0.5f) return;
            float r = rz, cz = hc.z;
            // Two rounds, because the forehead is read at the ring front's height, which moves
            // with the new radius whenever the ring is pitched.
            for (int it = 0; it < 2; it++)
            {
                float fz;
                if (!ForeheadZ(b, head, hc.y - r * sph, out fz)) return;
                FrontFitForehead = fz;
                float frontRow = fz + FrontFitGap;
                // Each round is compared against the row's original front, not the previous
                // round's.
                if (Mathf.Abs(frontRow - frontWorld) > FrontFitLimit) return;   // too far from the row's own front: the row stays
                // The back stays fixed and the front moves to frontRow. For example, at pitch 0,
                // hc.z = 0 and Rz = 100 mm, a forehead at 0.12 gives frontRow 0.112, r = 0.106 and
                // centre 0.006.
                r = (frontRow - backWorld) / (2f * cph);
                cz = backWorld + r * cph;
                // Any return inside the loop leaves circ and hc untouched. A radius under 70 mm is
                // refused.
                if (r < 0.07f) return;
            }
            circ.Rz = r * 1000f;
            hc.z = cz;
            FrontFitApplied = true; FrontFitRingFront = cz + r * cph;
        }

        // points variant: the ring is scaled about its back so its front sits the gap under the forehead, same hold rule
        public static void FrontFitPts(GearBody b, Matrix4x4 head, List<Vector3> pts)
        {
            FrontFitApplied = false; FrontFitForehead = float.NaN;
            if (pts == null || pts.Count < 20) return;
            float back = float.MaxValue, foreF = float.MinValue;
            foreach (var q in pts) { if (q.z < back) back = q.z; if (q.z > foreF) foreF = q.z; }
            FrontFitRowFront = FrontFitRingFront = foreF;
            // Rings shallower than 50 mm front to back are left unchanged.
            if (!CircletFrontFit || foreF - back < 0.05f) return;
            float fz;
            if (!ForeheadZ(b, head, pts[12].y, out fz)) return;   // ring forward midline
            FrontFitForehead = fz;
            float frontRow = fz + FrontFitGap, s = (frontRow - back) / (foreF - back);
            // Scale factors outside 0.6..1.5 are refused. For example, back -0.09, front 0.09 and
            // a forehead at 0.10 give s = 0.182 / 0.18 ≈ 1.01.
            if (Mathf.Abs(frontRow - foreF) > FrontFitLimit || s < 0.6f || s > 1.5f) return;
            // Every point, including the closing copy, is scaled about the back in z only, so the
            // loop stays closed.
            for (int i = 0; i < pts.Count; i++) { var q = pts[i]; q.z = back + (q.z - back) * s; pts[i] = q; }
            FrontFitApplied = true; FrontFitRingFront = frontRow;
        }

        // the model id from a prefab: shell/loader bases ("FEF_SRD_X", "FEF_ARM_X") and the classic hand-authored ids (BootsStriding, CloakElvenkind, RingFeatherFalling, BagOfHolding)
        public static string IdFor(string prefab)
        {
            if (prefab == null) return null;
            // After a prefix is stripped, the rest is matched against the classic names and then
            // against Slots.
            if (prefab.StartsWith("FEF_SRD_")) prefab = prefab.Substring(8);
            else if (prefab.StartsWith("FEF_ARM_")) prefab = prefab.Substring("FEF_ARM_".Length);
            switch (prefab)
            {
                case "FEF_BootsOfStriding": return "BootsStriding";
                case "FEF_CloakOfElvenkind": return "CloakElvenkind";
                case "FEF_RingOfFeatherFalling": return "RingFeatherFalling";
                case "FEF_BagOfHolding": return "BagOfHolding";
                default:
                    Init();
                    // Slots is only read after Init, and ids not found there return null.
                    return Slots.ContainsKey(prefab) ? prefab : null;
            }
        }

        public static bool Has(string id)
        {
            // Init runs before the null check, so even a null id triggers it.
            Init();
            return id != null && Slots.ContainsKey(id);
        }

        public static ItemDrop.ItemData.HelmetHairType HideHair(string id)
        {
            // Armory helms decide through FefArmoryModels first. Three listed ids hide hair as a
            // hat, and every other id keeps the default.
            if (FefArmoryModels.IsHelm(id)) return FefArmoryModels.HelmHair(id);
            if (id == "HelmBrilliance" || id == "HatDisguise" || id == "HelmTelepathy") return ItemDrop.ItemData.HelmetHairType.HiddenHat;
            return ItemDrop.ItemData.HelmetHairType.Default;
        }
    }
}
