/*
 * Builds three procedural wing meshes into a GearMesh and paints textures laid out to match their
 * UVs. Bird collects layered feathers as FeatherAt entries, then emits each one through Place and
 * Feather, which sample FPoint and HalfW on fixed grids. Dragon stretches two-skinned Coons
 * patches between finger curves (DFinger, DSide, DEdge) and adds bone tubes and claws. Gossamer
 * lays out one membrane grid with vein tubes. The painters read back the same conventions:
 * FeatherUV's eight atlas columns, DUV/DUVInv for the dragon hand plane, and (chord, span) for the
 * gossamer. Albedo, Normal and GlowAlbedo cache their textures in s_tex, and Exit and Seat probe a
 * GearBody's surface points along a ray.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefWingModels
    {
        /// <summary>
        /// Bird, Dragon and Gossamer each increment this once per call, so it counts the wing
        /// meshes built; nothing here resets it.
        /// </summary>
        public static int Built = 0;
        public const int Cols = 8;
        /// <summary>
        /// Bitmask over Bird's five feather layers: bit i keeps layer i (0 remiges, 1 their
        /// coverts, 2 greater coverts, 3 small coverts, 4 the three wrist feathers). 31 sets bits 0
        /// to 4, so every layer is drawn.
        /// </summary>
        internal static int DebugLayers = 31;
        /// <summary>
        /// Margin on each side of an atlas column, as a fraction of the column width; FeatherUV,
        /// FeatherAtlas and FeatherHeight all use it, so vane UVs stay 0.07 clear of column
        /// borders. The same value also serves as the rachis Gaussian width and as a few lengths.
        /// </summary>
        const float Pad = 0.07f;
        /// <summary>
        /// Smoothstep: 0 at or below e0, 1 at or above e1, with a cubic ease between; for example
        /// Sm(0,1,0.5) = 0.5 and Sm(0,1,0.25) = 0.15625. e0 must differ from e1.
        /// </summary>
        static float Sm(float e0, float e1, float x) { var a = Mathf.Clamp01((x - e0) / (e1 - e0)); return a * a * (3f - 2f * a); }
        /// <summary>
        /// Exact, case-sensitive match against the three kinds this class builds.
        /// </summary>
        public static bool IsWing(string kind) { return kind == "birdwing" || kind == "dragonwing" || kind == "gossamer"; }

        /// <summary>
        /// Probes the body's surface points along a ray from q in direction d (d must be unit
        /// length for s to be a distance). A point counts if its projection s lies within ±win and
        /// it is no farther than r from the ray line. Returns the largest such s, the farthest
        /// counted surface along d. Returns NaN when the body is null, when HasSurf is false, or
        /// when fewer than three points count, so one stray point cannot set the result.
        /// </summary>
        public static float Exit(GearBody b, Vector3 q, Vector3 d, float r, float win)
        {
            if (b == null || !b.HasSurf) return float.NaN;
            float stop = float.NegativeInfinity; int hit = 0; float rr = r * r;
            foreach (var p in b.Surf) {
                Vector3 e = p - q; float s = Vector3.Dot(e, d);
                if (s < -win || s > win) continue;
                // Squared distance from the ray line: e minus its component along d, compared with
                // r squared so no square root is needed.
                if ((e - d * s).sqrMagnitude > rr) continue;
                hit++; if (s > stop) stop = s;
            }
            return hit < 3 ? float.NaN : stop;
        }
        /// <summary>
        /// Turns the probe depth behind the root into a seat offset; the probe runs along -Z with
        /// radius 0.024 and window ±0.14. A gap g, the depth clamped to 0.008..0.022, is
        /// subtracted, and the result is clamped to -0.06..0.04. Depth 0.03 gives g 0.022 and
        /// offset 0.008. Depth 0.01 gives offset 0. Depth -0.1 gives -0.108, clamped to -0.06. A
        /// failed probe leaves depth NaN and returns 0.
        /// </summary>
        public static float Seat(GearBody b, Vector3 root, out float depth)
        {
            depth = Exit(b, root, Vector3.back, 0.024f, 0.14f);
            if (float.IsNaN(depth)) return 0f;
            float g = Mathf.Clamp(depth, 0.008f, 0.022f);
            return Mathf.Clamp(depth - g, -0.06f, 0.04f);
        }

        /// <summary>
        /// Maps feather coordinates into the atlas. pos in 0..1 picks one of eight columns by
        /// rounding pos*7, and s in -1..1 spans that column between the Pad margins. t in 0..1
        /// fills 0.02..0.98 of a half-height band: the lower band for remiges, the upper for
        /// coverts. Example: pos 0.3 gives column 2, and s 0 gives u = (2 + 0.07 + 0.43)/8 =
        /// 0.3125; t 1 on a remex gives v = 0.49. FeatherAtlas and FeatherHeight invert exactly
        /// this mapping.
        /// </summary>
        public static Vector2 FeatherUV(float s, float t, float pos, bool covert)
        {
            float u = (Mathf.Clamp(Mathf.RoundToInt(pos * (Cols - 1)), 0, Cols - 1) + Pad + (1f - 2f * Pad) * (Mathf.Clamp(s, -1f, 1f) * 0.5f + 0.5f)) / Cols;
            float v = (0.02f + 0.96f * Mathf.Clamp01(t)) * 0.5f + (covert ? 0.5f : 0f);
            return new Vector2(u, v);
        }

        /// <summary>
        /// The one white material that every part of every wing is added with; m.Sub(M) returns its
        /// submesh index.
        /// </summary>
        static readonly GearMat M = new GearMat(Color.white, 0f, 0.25f, 0f, null);
        /// <summary>
        /// Grid samples for a full remex. s runs across the vane, with extra columns at ±Pad so
        /// FPoint's rachis ridge (a Gaussian of width Pad) is resolved. t runs along the feather,
        /// crowded toward the tip where HalfW rounds off. CS/CT do the same more coarsely for
        /// coverts, and SS/ST for the smallest coverts.
        /// </summary>
        static readonly float[] FS = { -1f, -0.5f, -0.07f, 0f, 0.07f, 0.5f, 1f };
        static readonly float[] FT = { 0f, 0.07f, 0.2f, 0.38f, 0.56f, 0.7f, 0.8f, 0.88f, 0.94f, 0.98f, 1f };
        static readonly float[] CS = { -1f, -0.45f, -0.07f, 0f, 0.07f, 0.45f, 1f };
        static readonly float[] CT = { 0f, 0.16f, 0.45f, 0.72f, 0.92f, 1f };
        static readonly float[] SS = { -1f, -0.35f, 0f, 0.35f, 1f };
        static readonly float[] ST = { 0f, 0.25f, 0.6f, 0.88f, 1f };

        /// <summary>
        /// Shape parameters of one feather, all read by HalfW and FPoint. Len and Width are in mesh
        /// units; Lead is the share of half-width given to the outer vane (s &lt; 0), and Emarg is
        /// a notch depth on that vane. Camber, Thick, Curve and Bend are fractions of width or
        /// length, Pos selects the atlas column, and Round sets remex tip fullness. Covert and
        /// Small choose the profile and the grid.
        /// </summary>
        struct FStyle
        {
            public float Len, Width, Lead, Emarg, Camber, Thick, Curve, Bend, Pos, Round;
            public bool Covert, Small;
        }

        /// <summary>
        /// Half-width of a vane at t, as a fraction of Width: a root ramp times a tip rounding. The
        /// ramp is a square root from t 0.01 to 0.16 for coverts and a smoothstep from t 0.03 to
        /// 0.2 otherwise. The rounding is an ellipse beyond t 0.4 for coverts; for remiges it is a
        /// power curve beyond t 0.5, with exponent 0.62 at Round 0 down to 0.30 at Round 1. Example
        /// remex, Lead 0.4, t 0.5: outer 0.4 plus stump 0.0175 = 0.4175. At t 1 both terms are 0.
        /// </summary>
        static float HalfW(in FStyle st, float t, bool outer)
        {
            float rt = st.Covert ? Mathf.Sqrt(Mathf.Clamp01((t - 0.01f) / (0.15f))) : Sm(0f, 1f, Mathf.Clamp01((t - 0.03f) / (0.17f)));
            float round;
            if (st.Covert) { float p = Mathf.Max(0f, t - 0.4f) / 0.6f; round = Mathf.Sqrt(Mathf.Max(0f, 1f - p * p)); }
            else { float p = Mathf.Max(0f, t - 0.5f) / 0.5f; round = Mathf.Pow(Mathf.Max(0f, 1f - p * p), Mathf.Lerp(0.62f, 0.30f, st.Round)) * (1f - 0.15f * p * (1f - st.Round)); }
            float w = rt * round;
            if (outer)
            {
                w *= st.Lead;
                // Narrows only the outer vane, fading in between t 0.45 and 0.68, so Emarg 0.4
                // leaves 60% of the width past that point.
                if (st.Emarg > 0f) w *= 1f - st.Emarg * Sm(0.45f, 0.68f, t);
            }
            else w *= 1f - st.Lead;
            // a quill stump so the feather has presence at the rachis
            return w + 0.035f * (1f - t);
        }

        /// <summary>
        /// Surface point of one skin in the feather's local frame. y runs along the quill to Len,
        /// and x goes across by s times the half-width plus a sideways Curve that grows with t². z
        /// carries the camber (deepest at s 0, reduced where the vane is narrow), the Bend droop,
        /// half the thickness and the rachis ridge. The top skin is pushed toward -z and the bottom
        /// toward +z, with the full ridge on top and 35% of it below, so the two skins never cross.
        /// </summary>
        static Vector3 FPoint(in FStyle st, float s, float t, bool top)
        {
            float hw = HalfW(st, t, s < 0f);
            float x = s * st.Width * hw + st.Curve * st.Len * t * t;
            float y = t * st.Len;
            float y2 = Mathf.Abs(s);
            float z = -st.Camber * st.Width * (1f - s * s) * Mathf.Min(1f, hw * 3f) + st.Bend * st.Len * t * t;
            float th = st.Thick * st.Width * Mathf.Pow(Mathf.Max(0f, 1f - y2), 0.55f) * (1f - 0.55f * t);
            float shaft = st.Thick * st.Width * (st.Covert ? 0.7f : 1.5f) * Mathf.Exp(-(s / Pad) * (s / Pad)) * (1f - 0.75f * t) * Mathf.Min(1f, hw * 4f);
            float zz = top ? z - th * 0.5f - shaft : z + th * 0.5f + shaft * 0.35f;
            return new Vector3(x, y, zz);
        }

        // One feather: two offset grids (top skin + bottom skin), cols x rows.
        static void Feather(GearMesh m, int sub, in FStyle st)
        {
            // Both skins use the same grid, and each vertex normal comes from central differences
            // over ±0.02 in s and t. t is capped at 0.985 for these differences because the vane
            // width reaches 0 at t 1, where the across-vane tangent collapses. The normal is
            // flipped to point toward -z on the top skin and +z on the bottom, with a fixed ±Z
            // fallback when it is near zero. The quad winding reverses between skins to agree with
            // those normals.
            float[] ss = st.Small ? SS : st.Covert ? CS : FS;
            float[] ts = st.Small ? ST : st.Covert ? CT : FT;
            int nS = ss.Length, nT = ts.Length;
            for (int side = 0; side < 2; side++)
            {
                bool top = side == 0;
                int baseV = m.V.Count;
                for (int r = 0; r < nT; r++)
                    for (int c = 0; c < nS; c++)
                    {
                        float s = ss[c], t = ts[r];
                        var p = FPoint(st, s, t, top);
                        float ds = 0.02f, dt = 0.02f;
                        float s0 = Mathf.Max(-1f, s - ds), s1 = Mathf.Min(1f, s + ds), t0 = Mathf.Max(0f, t - dt), t1 = Mathf.Min(0.985f, t + dt);
                        if (t1 <= t0) t0 = t1 - dt;
                        var Tt = FPoint(st, s1, Mathf.Min(t, 0.985f), top) - FPoint(st, s0, Mathf.Min(t, 0.985f), top);
                        var Ts = FPoint(st, s, t1, top) - FPoint(st, s, t0, top);
                        var nrm = Vector3.Cross(Ts, Tt);
                        if (top ? nrm.z > 0f : nrm.z < 0f) nrm = -nrm;
                        if (nrm.sqrMagnitude < 1e-14f) nrm = top ? Vector3.back : Vector3.forward;
                        m.Vert(p, nrm, FeatherUV(s, t, st.Pos, st.Covert));
                    }
                for (int r = 0; r + 1 < nT; r++)
                    for (int c = 0; c + 1 < nS; c++)
                    {
                        // Vertex (r, c) of this skin sits at baseV + r*nS + c, so v10 is one row
                        // further along t and v01 one column further across s.
                        int v00 = baseV + r * nS + c, v10 = v00 + nS, v11 = v10 + 1, v01 = v00 + 1;
                        if (top) m.Quad(sub, v00, v10, v11, v01);
                        else m.Quad(sub, v00, v01, v11, v10);
                    }
            }
        }

        /// <summary>
        /// Placement from the feather's local frame: the feather first rolls about its own quill
        /// (+Y), then turns about Z by theta - 90, which sends +Y to the direction at angle theta
        /// from +X. Theta 90 leaves the quill pointing straight up. Quaternion products apply right
        /// to left, which sets this order.
        /// </summary>
        static Matrix4x4 Place(Vector3 at, float theta, float roll)
        {
            return Matrix4x4.TRS(at, Quaternion.Euler(0f, 0f, theta - 90f) * Quaternion.Euler(0f, -roll, 0f), Vector3.one);
        }

        // point at fraction a of the polyline's length, with the direction of the segment it lies on
        static Vector3 Along(IList<Vector3> pts, float a, out Vector3 dir)
        {
            // Walks cumulative segment lengths, with a clamped to 0..1. The final segment absorbs
            // any leftover length, so the result never runs past the end, and a zero-length
            // segment reports direction up. Example: points (0,0), (0,1), (1,1) with a 0.75 give
            // want 1.5, which lands 0.5 along the second segment at (0.5,1) with direction +X. A
            // single point returns itself with direction up.
            float total = 0f;
            for (int i = 0; i + 1 < pts.Count; i++) total += (pts[i + 1] - pts[i]).magnitude;
            float want = Mathf.Clamp01(a) * total;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                float seg = (pts[i + 1] - pts[i]).magnitude;
                if (want <= seg || i + 2 == pts.Count)
                {
                    dir = seg > 1e-6f ? (pts[i + 1] - pts[i]) / seg : Vector3.up;
                    return pts[i] + dir * Mathf.Min(want, seg);
                }
                want -= seg;
            }
            dir = Vector3.up;
            return pts[pts.Count - 1];
        }

        /// <summary>
        /// Rotates dir 90 degrees counterclockwise in the XY plane and normalizes it; (0,1,0) gives
        /// (-1,0,0). Covert offsets use it to step toward the leading side.
        /// </summary>
        static Vector3 Lead(Vector3 dir) { return new Vector3(-dir.y, dir.x, 0f).normalized; }

        /// <summary>
        /// Builds a folded-to-open bird wing in the XY plane with the shoulder at the origin. open
        /// (0..1) is eased by Sm into dep, which blends anchor points, feather angles, lengths and
        /// layer spacing. n sets the flight feathers: nP primaries = round(0.48n) clamped to 4..12,
        /// at least three secondaries, plus three base feathers; for example n 20 gives nP 10, nS
        /// 10 and 23 remiges. Feathers are collected in five layers, the arm bone and shoulder are
        /// meshed, and the feathers are emitted last, each at its own z.
        /// </summary>
        public static void Bird(GearMesh m, float len, float wid, int n, float open)
        {
            Built++;
            // len is floored at 0.05, and a width of 0.01 or less falls back to 9% of the length.
            float L = Mathf.Max(0.05f, len), wd = wid > 0.01f ? wid : 0.09f * L;
            float dep = Sm(0f, 1f, Mathf.Clamp01(open));
            int sub = m.Sub(M);
            var root = Vector3.zero;
            // anchors: secondaries from the shoulder to the wrist, primaries from the wrist to the tip
            var P0 = Vector3.Lerp(new Vector3(0.02f, 0.16f, 0f), new Vector3(-0.05f, 0.36f, 0f), dep) * L;   // base, near-vertical when folded
            var P1 = Vector3.Lerp(new Vector3(0.01f, 0.31f, 0f), new Vector3(-0.09f, 0.74f, 0f), dep) * L;
            var P2 = Vector3.Lerp(new Vector3(0.03f, 0.42f, 0f), new Vector3(-0.04f, 1.00f, 0f), dep) * L;   // tip
            // Folding shortens every remex and wrist feather to 82% of its length; fully open
            // keeps 100%.
            float z = Mathf.Lerp(0.82f, 1f, dep);
            int nP = Mathf.Clamp(Mathf.RoundToInt(n * 0.48f), 4, 12);
            int nS = Mathf.Max(3, n - nP), nM = 3;
            var feathers = new List<FeatherAt>();
            float roll = Mathf.Lerp(2f, 11f, dep);
            // remiges: nested, each smaller shifted toward the tip and out; base feathers most canted in
            int total = nM + nS + nP;
            for (int i = 0; i < total; i++)
            {
                FStyle st = default(FStyle);
                Vector3 at; float th;
                // th blends from an open angle at dep 1 to a near-vertical folded angle of about
                // 84 to 92 degrees at dep 0. Every feather angle below uses the same Lerp(open,
                // folded, 1 - dep) pattern.
                if (i < nM)
                {
                    // The three base feathers sit at 30%, 50% and 70% of the way from the shoulder
                    // to P0 (a is 0, 1/3, 2/3).
                    float a = (float)i / nM;
                    at = Vector3.Lerp(root, P0, 0.3f + 0.6f * a);
                    th = Mathf.Lerp(Mathf.Lerp(-14f, -6f, a), 84f + a * 1.5f, 1f - dep);
                    st.Len = L * Mathf.Lerp(0.36f, 0.43f, a); st.Width = wd * 1.25f; st.Lead = 0.44f; st.Round = 0.9f; st.Pos = 0.04f + 0.08f * a;
                }
                else if (i < nM + nS)
                {
                    float a = (float)(i - nM) / Mathf.Max(1, nS - 1);
                    // Secondaries spread from P0 to 96% of the way to P1.
                    at = Vector3.Lerp(P0, P1, a * 0.96f);
                    th = Mathf.Lerp(Mathf.Lerp(-2f, 12f, a * a), 86.5f + a * 2f, 1f - dep);
                    st.Len = L * Mathf.Lerp(0.46f, 0.50f, a); st.Width = wd * Mathf.Lerp(1.2f, 1.08f, a); st.Lead = Mathf.Lerp(0.42f, 0.36f, a); st.Round = 0.75f; st.Pos = 0.16f + 0.32f * a;
                }
                else
                {
                    int j = i - nM - nS;
                    float a = (float)j / Mathf.Max(1, nP - 1);
                    // Primaries spread from the wrist P1 to 98% of the way to the tip P2.
                    at = Along(new[] { P1, P2 }, a * 0.98f, out _);
                    th = Mathf.Lerp(Mathf.Lerp(24f, 74f, Mathf.Pow(a, 0.9f)), 89f + a * 3f, 1f - dep);
                    // Primary lengths rise from 0.54L to 0.75L at the second-to-last feather,
                    // where the Pow argument reaches 1; the outermost is fixed at 0.68L. Example
                    // nP 4: j 0 gives 0.54, j 1 about 0.66, j 2 0.75, j 3 0.68. The last three
                    // primaries also get an emarginated outer vane.
                    float s = j == nP - 1 ? 0.68f : Mathf.Lerp(0.54f, 0.75f, Mathf.Pow(a * (nP - 1) / Mathf.Max(1, nP - 2), 0.8f));
                    st.Len = L * s; st.Width = wd * Mathf.Lerp(1.05f, 0.78f, a); st.Lead = Mathf.Lerp(0.33f, 0.2f, a); st.Emarg = j >= nP - 3 ? 0.4f : 0f;
                    st.Curve = -0.05f * a; st.Pos = 0.52f + 0.48f * a;
                }
                // Applied after every branch, so the fold shortening reaches all remiges. Camber
                // deepens and the tips bend toward -z as the wing opens.
                st.Len *= z;
                st.Camber = Mathf.Lerp(0.010f, 0.028f, dep); st.Thick = 0.016f; st.Bend = -0.025f * dep;
                feathers.Add(new FeatherAt { At = at, Theta = th, Roll = roll, St = st, Layer = 0 });
            }
            // coverts over every remex
            int total2 = nM + nS + nP;
            for (int i = 0; i < total2; i++)
            {
                // One covert per remex, in the same order, so feathers[i] is the i-th remex here.
                // Each covert is 30% (primaries) or 36% of its remex's length. It is shifted
                // 0.012L back toward the root along the remex, 0.01L to the leading side, and
                // turned 2 degrees further.
                var rem = feathers[i];
                var dir = new Vector3(Mathf.Cos(rem.Theta * Mathf.Deg2Rad), Mathf.Sin(rem.Theta * Mathf.Deg2Rad), 0f);
                FStyle st = default(FStyle);
                st.Covert = true;
                st.Len = rem.St.Len * (i >= nM + nS ? 0.30f : 0.36f); st.Width = rem.St.Width * 0.92f; st.Lead = 0.42f;
                st.Camber = Mathf.Lerp(0.012f, 0.030f, dep); st.Thick = 0.020f; st.Pos = rem.St.Pos;
                var at = rem.At - dir * (0.012f * L) + new Vector3(-dir.y, dir.x, 0f) * (0.01f * L);
                feathers.Add(new FeatherAt { At = at, Theta = rem.Theta + 2f, Roll = roll, St = st, Layer = 1 });
            }
            // greater coverts along the arm, from the shoulder to the wrist
            var arm = new[] { root, P0, P1, P2 };
            // Greater coverts follow the shoulder–P0–P1 path from 6% to 98% of its length, offset
            // 0.018L to the leading side. nC is at least 8, so nC - 1 is never zero.
            int nC = nM + nS + 2;
            for (int i = 0; i < nC; i++)
            {
                float a = (float)i / (nC - 1);
                var at = Along(new[] { root, P0, P1 }, 0.06f + 0.92f * a, out var dir);
                at += Lead(dir) * 0.018f * L;
                FStyle st = default(FStyle);
                st.Covert = true; st.Len = L * Mathf.Lerp(0.20f, 0.17f, a); st.Width = wd * 0.82f; st.Lead = 0.45f;
                st.Camber = Mathf.Lerp(0.015f, 0.035f, dep); st.Thick = 0.022f; st.Pos = 0.05f + 0.45f * a;
                float th = Mathf.Lerp(Mathf.Lerp(-4f, 14f, a), 86f, 1f - dep);
                feathers.Add(new FeatherAt { At = at, Theta = th, Roll = roll, St = st, Layer = 2 });
            }
            // Small coverts run the whole arm including the hand, three more than the remiges.
            // Each takes its angle from the arm segment beneath it: 62 degrees clockwise of it
            // when open, 6 degrees when folded.
            int nT = nM + nS + nP + 3;
            for (int i = 0; i < nT; i++)
            {
                float a = (float)i / (nT - 1);
                var at = Along(arm, 0.03f + 0.94f * a, out var dir);
                at += Lead(dir) * 0.004f * L;
                FStyle st = default(FStyle);
                st.Covert = true; st.Small = true;
                st.Len = L * Mathf.Lerp(0.12f, 0.08f, a); st.Width = wd * Mathf.Lerp(0.6f, 0.42f, a); st.Lead = 0.46f;
                st.Camber = 0.035f; st.Thick = 0.026f; st.Pos = 0.03f + 0.6f * a;
                float th = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                th = Mathf.Lerp(th - 62f, th - 6f, 1f - dep);
                feathers.Add(new FeatherAt { At = at, Theta = th, Roll = roll, St = st, Layer = 3 });
            }
            // bastard wing: a tight three-feather sling at the wrist
            for (int i = 0; i < 3; i++)
            {
                FStyle st = default(FStyle);
                st.Covert = false; st.Len = L * (0.1f + 0.03f * i) * z; st.Width = wd * 0.50f; st.Lead = 0.30f;
                st.Camber = 0.02f; st.Thick = 0.02f; st.Pos = 0.5f;
                // The three wrist feathers step back and down from P1 by a few thousandths of L.
                // Before fold scaling they grow from 0.10L to 0.16L, and none of them is rolled.
                var at = P1 + new Vector3(-0.012f - 0.003f * i, -0.012f * i, 0f) * L;
                float th = Mathf.Lerp(93f + 3f * i, 90.5f, 1f - dep);
                feathers.Add(new FeatherAt { At = at, Theta = th, Roll = 0f, St = st, Layer = 4 });
            }

            // per-layer z spacing: feathers within a layer and the gaps between layers
            float fC = Mathf.Lerp(0.0019f, 0.00045f, dep) * L, fL = Mathf.Lerp(0.0013f, 0.00040f, dep) * L, fI = Mathf.Lerp(0.0035f, 0.0160f, dep) * L;
            float[] zPlane = new float[5];
            zPlane[0] = 0f;
            zPlane[1] = -(total - 1) * fC - fI;
            zPlane[2] = zPlane[1] - (total - 1) * fL - fI * 0.8f;
            zPlane[3] = zPlane[2] - (nC - 1) * fL - fI * 0.7f;
            zPlane[4] = zPlane[3] - (nT - 1) * fL * 0.5f - fI;
            int[] counts = new int[5];
            // slots holds each layer's feather count in the order the feathers were added; counts
            // tallies the slots used as the final loop runs.
            int[] slots = { total, total, nC, nT, 3 };
            // The arm bone and shoulder sit at 60% of the greater-covert plane's depth, in among
            // the layers.
            float zB = zPlane[2] * 0.6f;
            // the arm bone along the leading edge
            int tip = m.V.Count;
            var arc = new List<Vector3>();
            // Thirteen samples along the whole arm at depth zB, with the first pulled 0.02L
            // downward at the shoulder.
            for (int i = 0; i <= 12; i++) { arc.Add(Along(arm, i / 12f, out _) + new Vector3(0f, 0f, zB)); }
            arc[0] += Vector3.down * 0.02f * L;
            m.Path(arc, u => L * Mathf.Lerp(0.036f, 0.012f, u), M, 12, true, 0.7f);
            // a compact bundle at the shoulder
            m.Ellipsoid(new Vector3(0.006f * L, 0.012f * L, zB * 0.5f), Vector3.right * 0.045f * L, Vector3.up * 0.060f * L, Vector3.forward * Mathf.Max(0.025f * L, -zB * 0.55f + 0.010f * L), M, 14);
            for (int k = tip; k < m.V.Count; k++)
            {
                var q = m.UV[k];
                // Squeezes the tube's u into the middle of atlas column 0 (u 0.040 to 0.094) and
                // its v into 0.62..0.92 of the covert half. The bone thus shares the feather
                // texture without crossing a column edge.
                m.UV[k] = new Vector2((Pad + (1f - 2f * Pad) * Mathf.Repeat(q.x, 1f) * 0.5f + 0.25f) / Cols, 0.62f + 0.30f * q.y);
            }
            foreach (var f in feathers)
            {
                // The slot counter advances before the DebugLayers check, so hiding a layer does
                // not move the remaining feathers in z.
                int slot = counts[f.Layer]++;
                if ((DebugLayers & (1 << f.Layer)) == 0) continue;
                float z2;
                // In layers 0 to 3 the last slot lies on the layer's plane and earlier slots sit
                // deeper. For the remiges, the outermost primary therefore ends at z 0 with the
                // base feathers beneath it. Layer 4 runs the other way: its first feather is on
                // its plane and later ones go deeper.
                if (f.Layer == 0) z2 = -(total - 1 - slot) * fC;
                else if (f.Layer == 4) z2 = zPlane[4] - slot * fL;
                else z2 = zPlane[f.Layer] - (slots[f.Layer] - 1 - slot) * fL;
                // Feather builds each grid in local coordinates. The placement, with its z offset,
                // is pushed just before and popped just after, one pair per feather.
                m.Push(Place(f.At + new Vector3(0f, 0f, z2), f.Theta, f.Roll));
                Feather(m, sub, f.St);
                m.Pop();
            }
        }

        // Dragon wing hand plane: four fingers radiating from the wrist, the last membrane
        // panel closed along the arm to the body.
        static readonly float[] DAng = { 9f, 41f, 75f, 110f };
        /// <summary>
        /// DAng gives each finger's angle in degrees from +Y toward +X, and DLen its length in
        /// hand-plane units. DWrist, DElbow and DBody are fixed hand-plane points, which every
        /// dragon builder scales by L.
        /// </summary>
        static readonly float[] DLen = { 0.68f, 0.71f, 0.59f, 0.47f };
        static readonly Vector2 DWrist = new Vector2(-0.10f, 0.68f), DElbow = new Vector2(-0.06f, 0.34f), DBody = new Vector2(0.27f, -0.04f);

        /// <summary>
        /// Point at fraction a along finger k. It runs straight from the wrist along (sin, cos) of
        /// the finger's angle, bowed to the clockwise side by 0.035·len·sin(πa) + 0.05·len·a². The
        /// tip therefore ends 0.05·len off the straight line, and at a 0 every finger returns
        /// DWrist.
        /// </summary>
        static Vector2 DFinger(int k, float a)
        {
            float ang = DAng[k] * Mathf.Deg2Rad;
            var d = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
            var e = new Vector2(d.y, -d.x);
            float len = DLen[k];
            return DWrist + d * (len * a) + e * (0.035f * len * Mathf.Sin(a * Mathf.PI) + 0.05f * len * a * a);
        }
        /// <summary>
        /// DUV maps hand-plane x -0.26..0.58 to u 0.12..0.99 and y -0.12..1.40 to v 0..1, clamped.
        /// DUVInv undoes it without clamping, so DragonSkin can turn a texel back into a hand-plane
        /// point.
        /// </summary>
        static Vector2 DUV(Vector2 p) { return new Vector2(0.12f + 0.87f * Mathf.Clamp01((p.x + 0.26f) / 0.84f), Mathf.Clamp01((p.y + 0.12f) / 1.52f)); }
        static Vector2 DUVInv(Vector2 uv) { return new Vector2((uv.x - 0.12f) / 0.87f * 0.84f - 0.26f, uv.y * 1.52f - 0.12f); }
        /// <summary>
        /// Trailing edge of panel k, from finger k's tip (b 0) to the next finger's tip, or DBody
        /// for the last panel (b 1). It sags toward the wrist by up to 20% of the distance at
        /// mid-span, which scallops the edge.
        /// </summary>
        static Vector2 DEdge(int k, float b)
        {
            var f = DFinger(k, 1f);
            var n = k + 1 < DAng.Length ? DFinger(k + 1, 1f) : DBody;
            var p = Vector2.Lerp(f, n, b);
            var to = DWrist - p;
            return p + to * (0.20f * Mathf.Sin(b * Mathf.PI));
        }
        /// <summary>
        /// Far side of panel k: the next finger, or for the last panel the polyline
        /// wrist–elbow–origin–body walked by arc length. Thus a 0 is the wrist and a 1 is DBody,
        /// with the last segment absorbing any leftover.
        /// </summary>
        static Vector2 DSide(int k, float a)
        {
            if (k + 1 < DAng.Length) return DFinger(k + 1, a);
            Vector2[] chain = { DWrist, DElbow, Vector2.zero, DBody };
            float total = 0f;
            for (int i = 0; i < 3; i++) total += (chain[i + 1] - chain[i]).magnitude;
            float want = a * total;
            for (int i = 0; i < 3; i++)
            {
                float seg = (chain[i + 1] - chain[i]).magnitude;
                if (want <= seg || i == 2) return chain[i] + (chain[i + 1] - chain[i]) * Mathf.Clamp01(want / seg);
                want -= seg;
            }
            return DBody;
        }

        /// <summary>
        /// Builds four membrane panels, each a two-skinned patch between finger k and DSide(k) from
        /// the wrist out to the scalloped edge, with a trailing cord. It then adds the arm tube,
        /// wrist and shoulder lumps, finger bones with claws, and a thumb. len is floored at 0.1
        /// and scales the hand plane. Bone and claw UVs are squeezed into the u &lt; 0.105 band
        /// that DragonSkin paints as bone; membrane UVs are DUV of the hand-plane position.
        /// </summary>
        public static void Dragon(GearMesh m, float len)
        {
            Built++;
            float L = Mathf.Max(0.1f, len);
            int sub = m.Sub(M);
            float th = 0.0045f * L;
            int seg = 12, ring = 9;
            for (int k = 0; k < DAng.Length; k++)
            {
                // Coons patch on the panel: A runs from the wrist (0) to the trailing edge (1),
                // and B from finger k (0) to the side (1). Adding the ruled surfaces in B and in A
                // and subtracting the bilinear blend of their corners keeps all four boundaries
                // exact. The skins lie ±half a thickness apart; the thickness is full at the
                // bones, 55% mid-panel, and 40% less at the edge. Both skins sag toward -z in a
                // billow that peaks mid-panel.
                Vector3 Xoo(float A, float B, float side)
                {
                    var p = DFinger(k, A);
                    var side0 = DSide(k, A);
                    var edge = DEdge(k, B);
                    var fing1 = DFinger(k, 1f);
                    var side1 = DSide(k, 1f);
                    var dir = (1f - B) * p + B * side0 + (1f - A) * DWrist + A * edge
                            - ((1f - A) * DWrist + A * ((1f - B) * fing1 + B * side1));
                    float thick = th * (0.55f + 0.45f * (1f - Mathf.Sin(B * Mathf.PI))) * (1f - 0.4f * A);
                    float bulge = -0.035f * Mathf.Sin(B * Mathf.PI) * Mathf.Sin(Mathf.Clamp01(A * 1.15f) * Mathf.PI * 0.9f);
                    return new Vector3(dir.x * L, dir.y * L, bulge * L + side * thick * 0.5f);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    int baseV = m.V.Count;
                    // Each skin is a 13 by 10 vertex grid; vertex (i, j) is baseV + i·(ring+1) +
                    // j, matching the quad indices below.
                    for (int i = 0; i <= seg; i++)
                        for (int j = 0; j <= ring; j++)
                        {
                            float a = (float)i / seg, b = (float)j / ring;
                            float h = 0.01f;
                            var pos = Xoo(a, b, side);
                            var da = Xoo(Mathf.Min(1f, a + h), b, side) - Xoo(Mathf.Max(0f, a - h), b, side);
                            var db = Xoo(a, Mathf.Min(1f, b + h), side) - Xoo(a, Mathf.Max(0f, b - h), side);
                            // The wrist row (a 0, the only row below 0.02) collapses onto DWrist
                            // in the plane, so its A-difference is taken forward over 0..0.04.
                            if (a < 0.02f) da = Xoo(0.04f, b, side) - Xoo(0f, b, side);
                            var nrm = Vector3.Cross(da, db);
                            // Points the normal toward -z on the -1 skin and +z on the +1 skin; a
                            // near-zero normal falls back to (0, 0, side).
                            if ((side < 0) != (nrm.z < 0f)) nrm = -nrm;
                            var uv = DUV(new Vector2(pos.x / L, pos.y / L));
                            m.Vert(pos, nrm.sqrMagnitude > 1e-14f ? nrm : new Vector3(0f, 0f, side), uv);
                        }
                    for (int i = 0; i < seg; i++)
                        for (int j = 0; j < ring; j++)
                        {
                            int v00 = baseV + i * (ring + 1) + j, v10 = v00 + ring + 1, v11 = v10 + 1, v01 = v00 + 1;
                            // The +z skin reverses the winding so both skins face outward.
                            if (side < 0) m.Quad(sub, v00, v10, v11, v01);
                            else m.Quad(sub, v00, v01, v11, v10);
                        }
                }
                // a raised cord along the membrane's trailing edge
                var side0v = new List<Vector3>();
                for (int i = 0; i <= ring * 2; i++)
                {
                    float b = (float)i / (ring * 2);
                    var e = DEdge(k, b);
                    // The cord follows DEdge in the plane but takes its z from the membrane
                    // midline (side 0) at A 1, so it sits on the billowed edge.
                    side0v.Add(new Vector3(e.x * L, e.y * L, Xoo(1f, b, 0f).z));
                }
                int v0 = m.V.Count;
                m.Path(side0v, u => th * 0.62f, M, 6, false, 1f);
                // Path's UVs are replaced with DUV of each vertex position, so the cord samples
                // the membrane texture beneath it.
                for (int i = v0; i < m.V.Count; i++) { var p = m.V[i]; m.UV[i] = DUV(new Vector2(p.x / L, p.y / L)); }
            }
            // under-arm: brachium and forearm under the membrane
            float ar = 0.030f * L;
            // Arm centreline in 17 samples. The first half runs from just below the origin to the
            // elbow, the second from the elbow to the wrist, dipping up to 0.004L toward -z in the
            // middle. Xos scales a hand-plane point and an optional z by L.
            var cen = new List<Vector3>();
            for (int i = 0; i <= 16; i++)
            {
                float t = i / 16f;
                var q = t < 0.5f ? Vector2.Lerp(new Vector2(0f, -0.03f), DElbow, t * 2f) : Vector2.Lerp(DElbow, DWrist, t * 2f - 1f);
                cen.Add(Xos(q, -0.004f * Mathf.Sin(t * Mathf.PI)));
            }
            // The arm tapers from 1.25ar to 0.85ar, with knuckle swellings at the elbow (u 0.5)
            // and at the wrist end.
            SkinColsArm(cen, ar * 1.25f, ar * 0.85f, new[] { 0.5f, 1f }, 12);
            int v1 = m.V.Count;
            m.Ellipsoid(Xos(DWrist), Vector3.right * ar * 1.15f, Vector3.up * ar * 1.3f, Vector3.forward * ar * 1f, M, 12);
            m.Ellipsoid(Xos(new Vector2(0f, -0.01f), 0.004f), Vector3.right * ar * 1.35f, Vector3.up * ar * 1.7f, Vector3.forward * ar * 1.2f, M, 14);
            // The wrist and shoulder lumps map into the bone band at v 0.30..0.60.
            for (int i = v1; i < m.V.Count; i++) { var uv = m.UV[i]; m.UV[i] = new Vector2(0.01f + 0.08f * Mathf.Repeat(uv.x, 1f), 0.30f + 0.30f * Mathf.Clamp01(uv.y)); }
            // finger bones with a hooked claw at each tip, and a short thumb with a claw at the wrist
            for (int k = 0; k < DAng.Length; k++)
            {
                var c0 = new List<Vector3>();
                // Each finger bone follows its curve in 19 samples at z 0, tapering from 0.68ar to
                // 0.14ar with knuckles at 42% and 74%. The claw starts 0.004L back from the tip,
                // aimed along the last 5% of the finger, and hooks toward -z and the finger's
                // clockwise side.
                for (int i = 0; i <= 18; i++) c0.Add(Xos(DFinger(k, i / 18f), 0f));
                SkinColsArm(c0, ar * 0.68f, ar * 0.14f, new[] { 0.42f, 0.74f }, 9);
                var tipFinger = Xos(DFinger(k, 1f), 0f);
                var tipDir = (tipFinger - Xos(DFinger(k, 0.95f), 0f)).normalized;
                ClawAt(tipFinger - tipDir * 0.004f * L, tipDir, (Vector3.back * 0.6f + new Vector3(tipDir.y, -tipDir.x, 0f) * 0.4f).normalized, 0.035f * L, ar * 0.24f);
            }
            // The thumb leaves just beside the wrist, up and outward. Its three-point shaft
            // reaches Pad·L (0.07L), and a larger claw placed at 0.066L hooks mainly toward +z.
            var t0 = Xos(DWrist + new Vector2(-0.015f, 0.01f), 0f);
            var td = new Vector3(-0.75f, 0.55f, -0.20f).normalized;
            var cen2 = new List<Vector3> { t0, t0 + td * 0.035f * L, t0 + td * Pad * L };
            SkinColsArm(cen2, ar * 0.6f, ar * 0.42f, new[] { 0.5f }, 9);
            ClawAt(t0 + td * 0.066f * L, td, new Vector3(0.2f, -0.3f, 0.9f).normalized, 0.075f * L, ar * 0.42f);

            // A hooked claw: a tapered tube along dir, curving toward hook.
            void ClawAt(Vector3 at, Vector3 dir, Vector3 hook, float l, float r)
            {
                // Nine points along dir, with a quadratic pull toward hook that reaches 0.45·l at
                // the end. The radius falls to 7% of r at the tip. UVs land at v 0.93..0.99 in the
                // bone band, above the 0.92 line DragonSkin paints as claw.
                var pts = new List<Vector3>();
                for (int i = 0; i <= 8; i++) { float t = i / 8f; pts.Add(at + dir * (l * t) + hook * (l * 0.45f * t * t)); }
                int v0 = m.V.Count;
                m.Path(pts, u => r * (1f - u * 0.93f), M, 8, true, 0.8f);
                for (int i = v0; i < m.V.Count; i++) { var uv = m.UV[i]; m.UV[i] = new Vector2(0.01f + 0.08f * Mathf.Repeat(uv.x, 1f), 0.93f + 0.06f * Mathf.Clamp01(uv.y)); }
            }
            // Hand-plane 2D -> body space.
            Vector3 Xos(Vector2 p, float z = 0f) { return new Vector3(p.x * L, p.y * L, z * L); }
            // skinned tube along a bone path, swelling at the knuckles
            void SkinColsArm(List<Vector3> path, float r0, float r1, float[] knuckles, int segs = 10)
            {
                // Radius is linear from r0 to r1 in path fraction u, multiplied at each knuckle by
                // up to 1.38 in a Gaussian of width 0.045. With r0 = r1 = 1, a knuckle reaches
                // 1.38 and is about 1.14 at 0.045 away. UVs are squeezed into the bone band at u
                // 0.01..0.09 and v 0.04..0.88, below the claw rows.
                int v0 = m.V.Count;
                m.Path(path, u =>
                {
                    float taper = Mathf.Lerp(r0, r1, u);
                    foreach (var k in knuckles) taper *= 1f + 0.38f * Mathf.Exp(-((u - k) / 0.045f) * ((u - k) / 0.045f));
                    return taper;
                }, M, segs, true, 1f);
                for (int i = v0; i < m.V.Count; i++)
                {
                    var uv = m.UV[i];
                    m.UV[i] = new Vector2(0.01f + 0.08f * Mathf.Repeat(uv.x, 1f), 0.04f + 0.84f * Mathf.Clamp01(uv.y));
                }
            }
        }

        // The gossamer: a cambered membrane lobe with raised vein tubes on its skin.
        // t runs along the span (+Y), c across the chord.
        static readonly float[] s_foreVeins = { 0.16f, 0.34f, 0.52f, 0.70f, 0.86f };
        /// <summary>
        /// Full-span chord positions (0 leading, 1 trailing) of the fore and hind chord veins;
        /// VeinU pulls them toward the leading edge near the root.
        /// </summary>
        static readonly float[] s_hindVeins = { 0.2f, 0.42f, 0.64f, 0.84f };
        /// <summary>
        /// Surface point at span fraction t and chord fraction c. x blends between a slightly
        /// negative leading edge and a trailing edge that swells with t; both edges meet at x 0 at
        /// t 0 and t 1, closing the lobe at root and tip. z is a chordwise camber that fades toward
        /// the tip, minus a spanwise dip. Hind lobes are broader and fill out sooner near the root.
        /// Example fore, t 0.5: the trailing edge is about 0.92·wid.
        /// </summary>
        public static Vector3 GossamerPoint(float len, float wid, bool hind, float t, float c)
        {
            float L = len, W = wid;
            float t0, t1;
            if (hind) { t0 = -W * 0.18f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.9f)); t1 = W * 1.05f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.62f)); }
            else { t0 = -W * 0.14f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 1.3f)); t1 = W * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)) * (1f - 0.1f * t); }
            float x = Mathf.Lerp(t0, t1, c);
            float z = Mathf.Sin(Mathf.PI * c) * W * 0.06f * (1f - t) - 0.012f * W * Mathf.Sin(Mathf.PI * t);
            return new Vector3(x, t * L, z);
        }
        // chord position of a vein, spreading and curving along the span
        public static float VeinU(bool hind, int i, float v)
        {
            // At span v the base position is scaled by 0.35 + 0.65√v, so each vein starts at 35%
            // of its chord position at the root and fans out to 100% at v 1.
            float bx = (hind ? s_hindVeins : s_foreVeins)[i] * (0.35f + 0.65f * Mathf.Sqrt(Mathf.Max(0f, v)));
            // curve the chord position along its length
            float wob = bx; for (int j = 0; j < 6; j++) wob = bx - 0.035f * Mathf.Sin(v * 2.6f + wob * 1.5f) * v;
            return wob;
        }
        public static int VeinCount(bool hind) { return (hind ? s_hindVeins : s_foreVeins).Length; }

        /// <summary>
        /// The membrane is a single 35 by 15 skin with normals forced toward -z, and its UV is
        /// (chord, span), the frame GossamerPaint draws in. The leading-edge vein, chord veins and
        /// pterostigma are then added as raised shapes on the -z face, with UVs in the same frame.
        /// </summary>
        public static void Gossamer(GearMesh m, float len, float wid, bool hind)
        {
            Built++;
            int sub = m.Sub(M);
            int s = 34, u = 14;
            int vm = m.V.Count;
            for (int i = 0; i <= s; i++)
            {
                for (int j = 0; j <= u; j++)
                {
                    float t = (float)i / s, c = (float)j / u;
                    // Remaps the row fraction to 1 - 0.35(1-t)² - 0.65(1-t). This keeps 0 and 1
                    // fixed but packs rows toward the tip: t 0.5 becomes 0.5875.
                    t = 1f - (1f - t) * (1f - t) * 0.35f - (1f - t) * 0.65f;
                    var p = GossamerPoint(len, wid, hind, t, c);
                    // Central differences of 0.01 along the span and 0.02 across the chord,
                    // clamped to the lobe, give the tangents for the normal.
                    var da = GossamerPoint(len, wid, hind, Mathf.Min(1f, t + 0.01f), c) - GossamerPoint(len, wid, hind, Mathf.Max(0f, t - 0.01f), c);
                    var db = GossamerPoint(len, wid, hind, t, Mathf.Min(1f, c + 0.02f)) - GossamerPoint(len, wid, hind, t, Mathf.Max(0f, c - 0.02f));
                    var n = Vector3.Cross(da, db);
                    if (n.z > 0f) n = -n;
                    if (n.sqrMagnitude < 1e-14f) n = Vector3.back;
                    m.Vert(p, n, new Vector2(c, t));
                }
            }
            for (int i = 0; i < s; i++)
                for (int j = 0; j < u; j++)
                {
                    int v00 = vm + i * (u + 1) + j, v10 = v00 + u + 1, v11 = v10 + 1, v01 = v00 + 1;
                    m.Quad(sub, v00, v10, v11, v01);
                }
            // leading-edge vein, then the chord veins
            float rB = Mathf.Max(0.0012f, wid * 0.012f);
            // The leading-edge vein runs at chord fraction 0.012 to 97% of the span, at 1.4 times
            // the base radius. Chord veins thin by 0.08·rB per index and stop at 93%.
            Vein(m, len, wid, hind, t => 0.012f, rB * 1.4f, 0.97f);
            for (int i = 0; i < VeinCount(hind); i++) { int ii = i; Vein(m, len, wid, hind, t => VeinU(hind, ii, t), rB * (0.9f - 0.08f * i), 0.93f); }
            // the pterostigma near the tip of the leading edge
            {
                // The pterostigma sits at span 0.76 (fore) or 0.80 (hind) and chord 0.055, as an
                // ellipsoid aligned with the leading edge there. All its vertices get the single
                // UV (chord, span) of its centre, the middle of the ellipse GossamerPaint tints.
                float stU = hind ? 0.80f : 0.76f, stV = 0.055f;
                var c = GossamerPoint(len, wid, hind, stU, stV);
                var vb = (GossamerPoint(len, wid, hind, stU + 0.02f, stV) - GossamerPoint(len, wid, hind, stU - 0.02f, stV)).normalized;
                int v0 = m.V.Count;
                m.Ellipsoid(c + Vector3.back * rB * 0.2f, Vector3.Cross(vb, Vector3.forward).normalized * wid * (hind ? 0.035f : 0.045f),
                    vb * len * (hind ? 0.035f : 0.048f), Vector3.back * rB * 0.7f, M, 10);
                for (int i = v0; i < m.V.Count; i++) m.UV[i] = new Vector2(stV, stU);
            }
        }

        // veins run along the lobe (along the cord) as raised tubes on its skin
        static void Vein(GearMesh m, float len, float wid, bool hind, Func<float, float> u, float r, float upTo)
        {
            // Samples the vein at 19 points from span 0.015 to upTo, at chord u(v) clamped to
            // 0..1. The points are lifted 0.3r toward -z so the tube rides on the skin, and the
            // radius tapers to 45% at the end.
            var path = new List<Vector3>();
            for (int i = 0; i <= 18; i++)
            {
                float v = 0.015f + (upTo - 0.015f) * i / 18f;
                path.Add(GossamerPoint(len, wid, hind, v, Mathf.Clamp01(u(v))) + Vector3.back * r * 0.3f);
            }
            int v0 = m.V.Count;
            m.Path(path, t => r * (1f - 0.55f * t), M, 5, true, 1f);
            for (int i = v0; i < m.V.Count; i++)
            {
                // Treats the tube's UV y as progress along the path, converts it back to span v,
                // and sets the UV to (u(v), v), so the tube samples the painted vein line under
                // it.
                float v = 0.015f + (upTo - 0.015f) * Mathf.Clamp01(m.UV[i].y);
                m.UV[i] = new Vector2(Mathf.Clamp01(u(v)), v);
            }
        }

        /// <summary>
        /// Paints the 512×512 feather atlas. Each texel is mapped back to its column, across-vane s
        /// and along t as FeatherUV laid them out: the lower half holds remiges and the upper half
        /// coverts. Column k is tinted from a (column 0) to b (column 7) and shaded by
        /// FeatherShade. It is then blended up to 55% toward a lightened tint where the rachis term
        /// is strong. Alpha is always 1.
        /// </summary>
        public static UnityEngine.Color[] FeatherAtlas(Color a, Color b, int seed, out int W, out int H)
        {
            W = 512; H = 512;
            var px = new Color[W * H];
            for (int row = 0; row < H; row++)
            {
                for (int c = 0; c < W; c++)
                {
                    float u = (c + 0.5f) / W, v = (row + 0.5f) / H;
                    int col = Mathf.Clamp((int)(u * Cols), 0, Cols - 1);
                    float s = Mathf.Clamp((u * Cols - col - Pad) / (1f - 2f * Pad) * 2f - 1f, -1f, 1f);
                    bool top = v >= 0.5f;
                    float t = Mathf.Clamp01(((top ? v - 0.5f : v) * 2f - 0.02f) / 0.96f);
                    var baseCol = Color.Lerp(a, b, (float)col / (Cols - 1));
                    float p1;
                    float shade = FeatherShade(s, t, top, col, seed, out p1);
                    // Lightened tint: 1.25·base + 0.2 per channel (1.2 and 0.18 for blue), capped
                    // at 1.
                    var picol = new Color(Mathf.Min(1f, baseCol.r * 1.25f + 0.2f), Mathf.Min(1f, baseCol.g * 1.25f + 0.2f), Mathf.Min(1f, baseCol.b * 1.2f + 0.18f));
                    baseCol = Color.Lerp(baseCol * shade, picol, p1 * 0.55f);
                    baseCol.a = 1f;
                    px[row * W + c] = baseCol;
                }
            }
            return px;
        }

        /// <summary>
        /// Barb phase grows along t (120 per unit for remiges, 60 for coverts) and falls with |s|,
        /// so lines of constant phase slant outward from the quill; a noise term keeps them uneven.
        /// Cosines of this phase produce the stripes.
        /// </summary>
        static float Barbs(float s, float t, bool covert) { return t * (covert ? 60f : 120f) - Mathf.Abs(s) * (covert ? 9f : 14f) + GearTex.Value(s * 3f + 7f, t * 9f, 21) * 1.6f; }

        // colour of the feather skin at (s across-vane, t along): brighter near the quill, darker
        // toward the tip and edges, with faint barb striping
        static float FeatherShade(float s, float t, bool covert, int col, int seed, out float rachis)
        {
            // Multiplies brightness factors: barb filaments (±5%), two-scale noise keyed by column
            // and seed, rare darker barbs, darker edges, and a brighter quill base. Coverts add a
            // slight mid-length dip and brighter tips; remiges add bands between t 0.15 and 0.8
            // and tips darkened to 52%. rachis returns a Gaussian of width 0.06 across s that
            // fades 55% toward the tip; FeatherAtlas uses it for the pale quill.
            float a = Mathf.Abs(s);
            rachis = Mathf.Exp(-(s / 0.06f) * (s / 0.06f)) * (1f - 0.55f * t);
            float th = Barbs(s, t, covert);
            float filament = 0.95f + 0.05f * Mathf.Cos(th * Mathf.PI * 2f);
            float noise = GearTex.Value(s * 6f + col * 17.3f, t * 22f, seed) * 0.5f + GearTex.Value(s * 23f + col * 5.1f, t * 80f, seed + 3) * 0.5f;
            float bb = filament * (0.9f + 0.18f * noise);
            // occasional darker barbs
            if (GearTex.Value(th * 1f + col * 3.7f, (s < 0f ? 11f : 0f) + col, seed + 9) > 0.88f && a > 0.25f) bb *= 0.9f;
            bb *= 1f - 0.12f * Sm(0.8f, 1f, a);                      // edges darken
            bb *= 1f + 0.12f * (1f - Sm(0.02f, 0.14f, t));           // light at the quill
            if (covert)
            {
                bb *= 0.96f + 0.06f * Sm(0.86f, 0.98f, t);
                bb *= 1f - 0.08f * Mathf.Exp(-((t - 0.55f) / 0.25f) * ((t - 0.55f) / 0.25f)) * (1f - a);
            }
            else
            {
                // remiges show faint bands across the vane
                float band = Sm(0.55f, 1f, Mathf.Cos(t * Mathf.PI * 9f - a * 1.2f)) * Sm(0.15f, 0.3f, t) * (1f - Sm(0.7f, 0.8f, t));
                bb *= 1f - 0.11f * band;
                bb *= Mathf.Lerp(1f, 0.52f, Sm(0.8f, 0.97f, t));     // darker tip
            }
            return bb;
        }

        // coarse visible shape of one feather at UV (u,v): rachis ridge, barb rods within,
        // and a rise toward the middle of the vane
        public static float FeatherHeight(float u, float v)
        {
            // Height made of three terms. A rachis ridge, a Gaussian of width Pad, stands 0.9 at
            // the base and lower toward the tip. Barb rods from the cosine of the barb phase add
            // Pad-scale relief off the ridge, and a 0.12 dome peaks at the vane centre. It uses
            // FeatherAtlas's texel-to-(s, t) mapping, and Normal differentiates it into the
            // feather normal map.
            int col = Mathf.Clamp((int)(u * Cols), 0, Cols - 1);
            float s = Mathf.Clamp((u * Cols - col - Pad) / (1f - 2f * Pad) * 2f - 1f, -1f, 1f);
            bool top = v >= 0.5f;
            float t = Mathf.Clamp01(((top ? v - 0.5f : v) * 2f - 0.02f) / 0.96f);
            float rachis = Mathf.Exp(-(s / Pad) * (s / Pad)) * (1f - 0.6f * t);
            float rod = 0.5f + 0.5f * Mathf.Cos(Barbs(s, t, top) * Mathf.PI * 2f);
            return rachis * 0.9f + rod * Pad * (1f - rachis) + (1f - Mathf.Abs(s)) * 0.12f;
        }

        /// <summary>
        /// One pending feather of Bird: position, angle and roll for Place, its shape, and the
        /// layer index used for z stacking and DebugLayers.
        /// </summary>
        struct FeatherAt { public Vector3 At; public float Theta, Roll; public FStyle St; public int Layer; }

        /// <summary>
        /// Shared by Albedo, Normal and GlowAlbedo. Keys carry the kind, a role suffix and, where
        /// used, hex colours and alpha, so the three never collide.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Texture2D> s_tex = new System.Collections.Generic.Dictionary<string, Texture2D>();

        // =========================================================================== DRAGON WING TEXTURE
        /// <summary>
        /// The dragon wing's painted field: a bone band at u &lt; 0.105 (claw tips above v = 0.92),
        /// and the membrane over the rest, mapped back onto the hand plane.
        /// </summary>
        public static UnityEngine.Color[] DragonSkin(UnityEngine.Color a, UnityEngine.Color b, int seed, out int W, out int H)
        {
            // Painted in the UV frame Dragon builds: u below 0.105 is the bone band (claws above v
            // 0.92), and the rest is membrane. Each membrane texel is mapped back to a hand-plane
            // point with DUVInv and shaded by DragonMembrane. Membrane colour shifts from a toward
            // the a–b midpoint near bones and mixes up to 55% toward a darkened b on veins. Alpha
            // is always 1.
            W = 256; H = 512;
            var px = new UnityEngine.Color[W * H];
            for (int row = 0; row < H; row++)
            {
                for (int c = 0; c < W; c++)
                {
                    float u = (c + 0.5f) / W, v = (row + 0.5f) / H;
                    UnityEngine.Color col;
                    if (u < 0.105f)
                    {
                        // the bone band; claws at the top
                        if (v > 0.92f) { float wst = 0.75f + 0.25f * (v - 0.92f) / 0.08f; col = UnityEngine.Color.Lerp(new UnityEngine.Color(0.09f, 0.075f, 0.06f), new UnityEngine.Color(0.55f, 0.5f, 0.42f), Mathf.Pow((v - 0.92f) / 0.08f, 2f)) * wst; }
                        else
                        {
                            float grain = 0.9f + 0.1f * Mathf.Cos(v * 170f + GearTex.Value(u * 40f, v * 30f, seed) * 2f);
                            float knuckles = 1f + 0.12f * Mathf.Cos(Mathf.Repeat(u / 0.08f, 1f) * 3.1415927f * 2f);
                            col = b * (grain * knuckles * (0.9f + 0.15f * GearTex.Value(u * 90f, v * 160f, seed + 1)));
                        }
                    }
                    else
                    {
                        var d = DUVInv(new Vector2(u, v));
                        float mem = DragonMembrane(d, seed, out var venek, out var edgek);
                        col = UnityEngine.Color.Lerp(a, b, edgek * 0.5f) * mem;
                        col = UnityEngine.Color.Lerp(col, b * 0.7f, venek * 0.55f);
                    }
                    col.a = 1f;
                    px[row * W + c] = col;
                }
            }
            return px;
        }

        /// <summary>
        /// Brute-force nearest point on five bone curves: the four fingers plus the last panel's
        /// side chain, each sampled at 11 points. p is projected onto every one of the 10 segments
        /// per curve, and the closest projection is kept. dist starts at 9, beyond any hand-plane
        /// distance. frac is the fraction along the winning curve, and along adds 3.1 per curve
        /// index, so each bone's vein stripes get their own phase.
        /// </summary>
        static void DNearest(Vector2 p, out float dist, out float along, out float frac)
        {
            dist = 9f; along = 0f; frac = 0f;
            for (int k = 0; k <= DAng.Length; k++)
                for (int i = 0; i < 10; i++)
                {
                    Vector2 A = k < DAng.Length ? DFinger(k, i / 10f) : DSide(DAng.Length - 1, i / 10f);
                    Vector2 B = k < DAng.Length ? DFinger(k, (i + 1) / 10f) : DSide(DAng.Length - 1, (i + 1) / 10f);
                    float af = i / 10f, bf = (i + 1) / 10f;
                    var d = B - A; float l2 = d.x * d.x + d.y * d.y;
                    float t = l2 > 1e-8f ? Mathf.Clamp01(((p.x - A.x) * d.x + (p.y - A.y) * d.y) / l2) : 0f;
                    var c = A + d * t;
                    float dd = Mathf.Sqrt((p.x - c.x) * (p.x - c.x) + (p.y - c.y) * (p.y - c.y));
                    if (dd < dist)
                    {
                        dist = dd;
                        var f = Mathf.Lerp(af, bf, t);
                        frac = f; along = f + k * 3.1f;
                    }
                }
        }

        // membrane shading from the distance to the nearest bone: veins running off the bones,
        // a fainter fine vein net, plus cell noise so the skin is never flat
        static float DragonMembrane(Vector2 p, int seed, out float vein, out float near)
        {
            // near is 1 at a bone and fades to 0 by distance 0.06; inward mutes veins on the first
            // 8% and last 12% of each bone. Main veins are sawtooth stripes of along·9 - d·7,
            // slanting away from the bone. Their width narrows from 0.07 at the bone to 0.025 at
            // distance 0.2, and they vanish by 0.30. A net at about 2.5 times that frequency shows
            // at half strength between 0.03 and 0.40. The return brightens from 0.86 toward 1.02
            // away from bones, plus two noise terms.
            float d, along, frac;
            DNearest(p, out d, out along, out frac);
            near = 1f - Sm(0f, 0.06f, d);
            float inward = Sm(0f, 0.08f, frac) * (1f - Sm(0.88f, 0.99f, frac));
            // main veins
            float vein0 = Mathf.Abs(Mathf.Repeat(along * 9f - d * 7f + GearTex.Value(p.x * 6f, p.y * 6f, seed + 5) * 0.7f, 1f) - 0.5f);
            float fade = Mathf.Lerp(Pad, 0.025f, Mathf.Clamp01(d / 0.20f));
            vein = (1f - Sm(fade * 0.5f, fade, vein0)) * (1f - Sm(0.12f, 0.30f, d)) * inward;
            // faint fine veins
            float vein1 = Mathf.Abs(Mathf.Repeat(along * 23f - d * 19f + GearTex.Value(p.x * 9f, p.y * 9f, seed) * 1.5f, 1f) - 0.5f);
            vein = Mathf.Max(vein, 0.5f * (1f - Sm(0.012f, 0.03f, vein1)) * Sm(0.03f, 0.08f, d) * (1f - Sm(0.25f, 0.40f, d)) * inward);
            float cell = GearTex.Value(p.x * 40f + p.y * 12f, p.y * 40f - p.x * 9f, seed + 2);
            return 0.86f + 0.16f * Sm(0.02f, 0.2f, d) + 0.08f * (cell - 0.5f) + 0.05f * (GearTex.Value(p.x * 120f, p.y * 120f, seed + 4) - 0.5f);
        }

        // Bone grain in the bone band (u < 0.105, claws above v = 0.92), veins and cells on the membrane.
        public static float DragonHeight(float u, float v)
        {
            // Bone band: fine rings along v for claws, and below them grain along v with the same
            // 0.08 knuckle period in u that DragonSkin uses. Membrane height combines vein
            // strength (0.8), bone nearness (0.4) and cell noise, with fixed seeds.
            if (u < 0.105f)
            {
                if (v > 0.92f) return 0.5f + 0.2f * Mathf.Cos(v * 400f);
                return 0.5f + 0.25f * Mathf.Cos(v * 170f) * 0.6f + 0.2f * Mathf.Cos(Mathf.Repeat(u / 0.08f, 1f) * Mathf.PI * 2f);
            }
            float venek, edgek;
            DragonMembrane(DUVInv(new Vector2(u, v)), 7, out venek, out edgek);
            var d2 = DUVInv(new Vector2(u, v));
            return venek * 0.8f + edgek * 0.4f + 0.15f * GearTex.Value(d2.x * 40f + d2.y * 12f, d2.y * 40f - d2.x * 9f, 9);
        }

        // Gossamer paint: translucent iridescent film with opaque veins, cross-veins, rim and
        // pterostigma, plus the matching emission mask.
        public static void GossamerPaint(bool hind, int seed, out UnityEngine.Color[] albedo, out UnityEngine.Color[] mask, out int W, out int H)
        {
            // Paints the gossamer in its (chord u, span v) frame: a 256×512 albedo with alpha and
            // a grey emission mask. System.Random seeded with seed places the cross-veins, so one
            // seed always gives the same layout. Per texel, a line strength from chord veins,
            // forks, cross-veins, leading edge, rim and root pulls the iridescent film toward vein
            // colour and raises alpha. The pterostigma ellipse is then tinted.
            W = 256; H = 512;
            albedo = new UnityEngine.Color[W * H];
            mask = new UnityEngine.Color[W * H];
            var rnd = new System.Random(seed);
            int nV = VeinCount(hind);
            // cross-veins for each cell between the chord veins, at random spacing along the span
            var cross = new List<float>[nV + 1];
            // One list per cell between chord veins: nV + 1 cells, the first before vein 0 and the
            // last past the final vein. Spans start at 0.07 to 0.11 and step 0.035 to 0.075 until
            // 0.97.
            for (int k = 0; k < cross.Length; k++)
            {
                cross[k] = new List<float>();
                float cv = Pad + (float)rnd.NextDouble() * 0.04f;
                while (cv < 0.97f) { cross[k].Add(cv); cv += 0.035f + (float)rnd.NextDouble() * 0.04f; }
            }
            float stU = hind ? 0.80f : 0.76f, stV = 0.055f, stR = hind ? 0.04f : 0.055f;
            for (int row = 0; row < H; row++)
            {
                for (int c = 0; c < W; c++)
                {
                    float u = (c + 0.5f) / W, v = (row + 0.5f) / H;
                    float vein = 0f;
                    int cell = 0;
                    for (int i = 0; i < nV; i++)
                    {
                        float vu = VeinU(hind, i, v);
                        vein = Mathf.Max(vein, Mathf.Clamp01(1f - Mathf.Abs(u - vu) / 0.008f));
                        // cell ends as the number of veins left of u, which selects the cross-vein
                        // list used below.
                        if (u > vu) cell = i + 1;
                        if (v > 0.55f && i + 1 < nV)
                        {
                            // Beyond span 0.55, each vein pair gains a fork line at 80% strength.
                            // It starts on vein i, drifts to their midpoint at v 1, and fades in
                            // over v 0.55..0.62.
                            float fork = Mathf.Lerp(vu, VeinU(hind, i + 1, v), 0.5f * Sm(0.55f, 1f, v));
                            vein = Mathf.Max(vein, 0.8f * Mathf.Clamp01(1f - Mathf.Abs(u - fork) / 0.0055f) * Sm(0.55f, 0.62f, v));
                        }
                    }
                    foreach (float x in cross[cell])
                        vein = Mathf.Max(vein, 0.7f * Mathf.Clamp01(1f - Mathf.Abs(v - x - 0.003f * Mathf.Sin(u * 18f + x * 9f)) / 0.0035f));
                    float lead = Mathf.Clamp01(1f - u / 0.035f);
                    // rim marks the last 0.022 of the chord and the last 0.012 of the span; root
                    // marks the first 0.06 of the span and lead the first 0.035 of the chord.
                    float rim = Mathf.Max(Mathf.Clamp01(1f - (1f - u) / 0.022f), Mathf.Clamp01(1f - (1f - v) / 0.012f));
                    float root = Mathf.Clamp01(1f - v / 0.06f);
                    float line = Mathf.Max(vein, Mathf.Max(lead, Mathf.Max(rim * 0.9f, root)));
                    float sheen = Mathf.Sin(u * 5f + v * 7f + seed) * 0.5f + 0.5f;
                    var film = UnityEngine.Color.Lerp(UnityEngine.Color.Lerp(new UnityEngine.Color(0.82f, 1f, 0.97f), new UnityEngine.Color(1f, 0.9f, 0.98f), sheen), new UnityEngine.Color(0.9f, 0.88f, 1f), 0.5f * Mathf.Sin(u * 13f - v * 5f + seed * 0.3f) * 0.5f + 0.25f);
                    var veinCol = new UnityEngine.Color(0.9f, 0.97f, 0.92f);
                    var col = UnityEngine.Color.Lerp(film, veinCol, line);
                    float clear = 0.26f + 0.12f * v + 0.05f * Mathf.PerlinNoise(u * 9f + seed, v * 9f);
                    // Film alpha is 0.26 at the root, rising about 0.12 toward the tip, plus
                    // Perlin variation; any line lifts it toward 0.85.
                    col.a = Mathf.Lerp(clear, 0.85f, line);
                    // Ellipse centred at (chord 0.055, span stU) with radii 0.04 and stR. stig is
                    // 1 where sd is below 0.7 and fades to 0 at 1; this is the spot the mesh's
                    // pterostigma UV points to.
                    float sd = Mathf.Pow((u - stV) / 0.04f, 2f) + Mathf.Pow((v - stU) / stR, 2f);
                    float stig = 1f - Sm(0.7f, 1f, sd);
                    if (stig > 0f) col = UnityEngine.Color.Lerp(col, new UnityEngine.Color(0.62f, 0.72f, 0.7f, 0.95f), stig);
                    albedo[row * W + c] = col;
                    // Glow starts from a 0.06 floor and adds line, rim and pterostigma terms,
                    // reaching 1.51 where all three overlap.
                    float glow = 0.06f + 0.55f * line + 0.4f * rim + 0.5f * stig;
                    mask[row * W + c] = new UnityEngine.Color(glow, glow, glow, 1f);
                }
            }
        }

        // Normal map by central differences of the height function (tangent space)
        public static UnityEngine.Color[] NormalFrom(System.Func<float, float, float> height, int W, int H, float strength)
        {
            // Samples the height at every texel centre first, then takes central differences, with
            // edge texels reused as their own neighbours. The normal is (left - right, down - up)
            // times strength with z 1, normalized and packed from -1..1 into 0..1, so a flat
            // height gives (0.5, 0.5, 1).
            var h = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    h[y * W + x] = height((x + 0.5f) / W, (y + 0.5f) / H);
            var px = new UnityEngine.Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float hl = h[y * W + Math.Max(0, x - 1)], hr = h[y * W + Math.Min(W - 1, x + 1)];
                    float hd = h[Math.Max(0, y - 1) * W + x], hu = h[Math.Min(H - 1, y + 1) * W + x];
                    var n = new UnityEngine.Vector3((hl - hr) * strength, (hd - hu) * strength, 1f).normalized;
                    px[y * W + x] = new UnityEngine.Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                }
            return px;
        }

        /// <summary>
        /// Key from RGB only (alpha ignored), each channel clamped and truncated to two hex digits:
        /// Color(1, 0.5, 0) gives FF7F00. Colours that truncate to the same bytes share a cache
        /// entry.
        /// </summary>
        static string Key(UnityEngine.Color c) { return ((int)(Mathf.Clamp01(c.r) * 255)).ToString("X2") + ((int)(Mathf.Clamp01(c.g) * 255)).ToString("X2") + ((int)(Mathf.Clamp01(c.b) * 255)).ToString("X2"); }

        public static UnityEngine.Texture2D Albedo(string kind, UnityEngine.Color a, UnityEngine.Color b)
        {
            string key = kind + "|" + Key(a) + "|" + Key(b);
            // The null check also catches textures Unity has destroyed, which compare equal to
            // null, so they get rebuilt.
            if (s_tex.TryGetValue(key, out var t) && t != null) return t;
            int w, h;
            // Only "dragonwing" gets the dragon skin; every other kind, gossamer included, gets
            // the feather atlas.
            var px = kind == "dragonwing" ? DragonSkin(a, b, 5, out w, out h) : FeatherAtlas(a, b, 3, out w, out h);
            t = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, true) { name = "fef_wing_" + kind, wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear, anisoLevel = 4 };
            t.SetPixels(px); t.Apply(true);
            s_tex[key] = t; return t;
        }

        public static UnityEngine.Texture2D Normal(string kind)
        {
            string key = kind + "|n";
            if (s_tex.TryGetValue(key, out var t) && t != null) return t;
            bool dragon = kind == "dragonwing";
            // Sizes match what DragonSkin and FeatherAtlas paint: 256 by 512 and 512 by 512.
            int w = dragon ? 256 : 512, h = 512;
            var px = dragon
                ? NormalFrom(DragonHeight, w, h, 3f)
                : NormalFrom(FeatherHeight, w, h, 4f);
            // Created as linear data because the texels encode directions, not colours.
            t = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, true, linear: true) { name = "fef_wing_" + kind + "_n", wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear, anisoLevel = 4 };
            t.SetPixels(px); t.Apply(true);
            s_tex[key] = t; return t;
        }

        // Translucent albedo and its luminance emission mask.
        public static void GlowAlbedo(string kind, UnityEngine.Color a, UnityEngine.Color b, float alpha, out UnityEngine.Texture2D albedo, out UnityEngine.Texture2D mask)
        {
            // Albedo and mask are cached under this key and the same key plus "|m", and both must
            // be present and alive for the early return. alpha enters the key at two decimals, so
            // 0.501 and 0.499 both become "0.50".
            string key = kind + "|glow|" + Key(a) + "|" + Key(b) + "|" + alpha.ToString("0.00");
            if (s_tex.TryGetValue(key, out albedo) && albedo != null && s_tex.TryGetValue(key + "|m", out mask) && mask != null) return;
            bool dragon = kind == "dragonwing";
            int w, h;
            var px = dragon ? DragonSkin(a, b, 5, out w, out h) : FeatherAtlas(a, b, 3, out w, out h);
            var lum = new UnityEngine.Color[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // Luminance with weights 0.3, 0.59 and 0.11 becomes the grey mask. Alpha scales
                // from half of alpha at black to full alpha at luminance 0.83 and above.
                float l = px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f;
                lum[i] = new UnityEngine.Color(l, l, l, 1f);
                px[i].a = alpha * Mathf.Clamp01(0.5f + l * 0.6f);
            }
            albedo = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, true) { name = "fef_wing_glow_" + kind, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            albedo.SetPixels(px); albedo.Apply(true);
            mask = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, true) { name = "fef_wing_glowmask_" + kind, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            mask.SetPixels(lum); mask.Apply(true);
            s_tex[key] = albedo; s_tex[key + "|m"] = mask;
        }
    }
}
