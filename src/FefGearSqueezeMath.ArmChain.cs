/*
 * Fits garment vertices from the van body onto the race body. BeltFit finds torso garment islands,
 * pushes each vertex outward along the race surface normal until it reaches a target clearance,
 * then spreads and smooths those lifts across the island mesh. For the arms, BuildChain runs
 * MeasureLine on both bodies to get ten ring stations from the clavicle head to the elbow.
 * BuildMaps then records ray ranges per slice and angle around that chain. Radial2Offset uses
 * these maps, building them on first use, to move one vertex from its van ring to the matching
 * race ring, and RadialPlace2 blends those targets into the caller's offset array. SurfVan and
 * SurfRace are shared surfaces that both parts read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>
        /// Lifts the torso garment islands (dominated by a spine or hip bone, within the vertex count
        /// limits, large enough and not in <see cref="s_asmIsl"/>) outward until they clear the race
        /// body by a target taken from their clearance over the van body, capped per vertex; the lift
        /// is spread to neighbours and smoothed. Returns a log line; offsets are written only when
        /// <paramref name="apply"/> is set.
        /// </summary>
        /// <param name="dom">Per-vertex dominant bone name.</param>
        internal static string BeltFit(Vector3[] G, int[] tris, List<int[]> isl, Vector3[] off, string[] dom, bool apply)
        {
            // Rounds each coordinate to a step of 1/5000 and XORs the three products, so vertices
            // at one position land in the same bucket; different positions can collide, which the
            // distance test further down screens out.
            long Key(Vector3 cm)
            {
                return (long)(Mathf.RoundToInt(cm.x * 5000f)) * 73856093 ^ (long)(Mathf.RoundToInt(cm.y * 5000f)) * 19349663 ^
                    (long)(Mathf.RoundToInt(cm.z * 5000f)) * 83492791;
            }

            var ci2 = CultureInfo.InvariantCulture;
            string F1(float ce) { return ce.ToString("0.0", ci2); }
            var sbB = new StringBuilder();
            // Without both surfaces nothing is measured or moved, and the result is an empty
            // string rather than a log line.
            if (SurfRace == null || SurfVan == null) { return ""; }
            var belt = new bool[G.Length];
            var onIsl = new List<int>();
            // An island qualifies when its size lies within the belt limits, it is not in
            // s_asmIsl, its Dominant bone is Spine, Spine1, Spine2 or Hips, and its diagOf value
            // reaches BeltMinDiagCm; belt then marks its vertices.
            for (int i = 0; i < isl.Count; i++)
            {
                int[] vs = isl[i];
                if (vs.Length < BeltMinVerts || vs.Length > BeltMaxVerts) { continue; }
                if (s_asmIsl.Contains(i)) { continue; }
                string dom2 = Dominant(vs, dom);
                if (dom2 != "Spine" && dom2 != "Spine1" && dom2 != "Spine2" && dom2 != "Hips") { continue; }
                if (diagOf(G, vs) < BeltMinDiagCm) { continue; }
                onIsl.Add(i);
                foreach (int v in vs) { belt[v] = true; }
            }
            if (onIsl.Count == 0) { return "    BELTFIT: no island\n"; }
            // Adjacency lists exist only for belt vertices and stay null for all others, so every
            // later use of adj is guarded by belt[v].
            var adj = new List<int>[G.Length];
            { for (int v = 0; v < G.Length; v++) { if (belt[v]) { adj[v] = new List<int>(); } } }
            // Each triangle edge with two belt endpoints is linked both ways; an edge shared by
            // two triangles is added twice, which gives it extra weight in the neighbour average
            // below.
            for (int k2 = 0; k2 + 2 < tris.Length; k2 += 3)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = tris[k2 + e], b = tris[k2 + (e + 1) % 3];
                    if (belt[a] && belt[b]) { adj[a].Add(b); adj[b].Add(a); }
                }
            }
            // Vertices split at seams share a position but not an index; grouping them by Key and
            // linking them lets the lift spread and smooth across seams.
            var byPos = new Dictionary<long, List<int>>();
            for (int v = 0; v < G.Length; v++)
            {
                if (!belt[v]) { continue; }
                long key = Key(G[v]);
                List<int> cs;
                if (!byPos.TryGetValue(key, out cs)) { cs = new List<int>(); byPos[key] = cs; }
                cs.Add(v);
            }
            foreach (var cs in byPos.Values)
            {
                if (cs.Count < 2) { continue; }
                foreach (int a in cs)
                {
                    foreach (int b in cs)
                    {
                        // Only pairs closer than 1e-4 (squared 1e-8) are linked, which rejects
                        // hash collisions between distinct positions.
                        if (a == b || (G[a] - G[b]).sqrMagnitude >= 1e-8f) { continue; }
                        adj[a].Add(b);
                    }
                }
            }
            var want = new Vector3[G.Length];
            float capM = BeltCapCm / 100f;
            int nLift = 0; float worst = 0f;
            for (int v = 0; v < G.Length; v++)
            {
                if (!belt[v]) { continue; }
                // The race clearance is measured at the current offset position, while the target
                // comes from the clearance of the rest position over the van body. It is clamped
                // to the Belt min/max range in metres. For example, a vertex 1 cm over the van
                // body, with 1 cm inside that range, aims for 1 cm over the race body.
                Vector3 cu = G[v] + off[v];
                float df = SurfRace.Signed(cu, out _);
                float de = SurfVan.Signed(G[v], out Vector3 brn);
                // A vertex with no van normal is left without a lift.
                if (brn.sqrMagnitude < 1e-8f) { continue; }
                brn.Normalize();
                float targ = Mathf.Clamp(de, BeltMinCm / 100f, BeltMaxCm / 100f);
                if (df >= targ) { continue; }
                Vector3 s = cu;
                // At most eight steps, each moving by the remaining shortfall along the race
                // normal at the current point. The loop stops within 1 mm of the target, when the
                // distance is 8 or more, or when there is no normal.
                for (int it = 0; it < 8; it++)
                {
                    float d3 = SurfRace.Signed(s, out Vector3 nRace);
                    if (d3 >= 8f || d3 >= targ - 1e-3f || nRace.sqrMagnitude < 1e-8f) { break; }
                    s += nRace.normalized * (targ - d3);
                }
                var lift = s - cu;
                // Caps the lift length at BeltCapCm, converted to metres, and keeps its direction.
                if (lift.magnitude > capM) { lift = lift.normalized * capM; }
                want[v] = lift;
                nLift++;
                worst = Mathf.Max(worst, lift.magnitude);
            }
            // Three dilation passes. Each vertex takes the longest lift among its neighbours when
            // that exceeds its own, so lifts spread up to three edges out. Reading from want while
            // writing to a copy keeps each pass to one ring of growth.
            for (int it = 0; it < 3; it++)
            {
                var adv = (Vector3[])want.Clone();
                for (int v = 0; v < G.Length; v++)
                {
                    if (!belt[v]) { continue; }
                    foreach (int o in adj[v]) { if (want[o].sqrMagnitude > adv[v].sqrMagnitude) { adv[v] = want[o]; } }
                }
                want = adv;
            }
            // Each pass sets a vertex to half its own lift plus half its neighbours' mean.
            // Vertices with no neighbours keep their value.
            for (int it = 0; it < BeltSmooth; it++)
            {
                var sm = (Vector3[])want.Clone();
                for (int v = 0; v < G.Length; v++)
                {
                    if (!belt[v] || adj[v].Count == 0) { continue; }
                    var ave = Vector3.zero;
                    foreach (int o in adj[v]) { ave += want[o]; }
                    ave /= adj[v].Count;
                    sm[v] = 0.5f * want[v] + 0.5f * ave;
                }
                want = sm;
            }
            // Before/after statistics: how many belt vertices lie under the race surface (negative
            // signed distance), with the deepest, before and after adding want. The offsets change
            // only when apply is set, so a dry run reports the same figures without moving
            // anything.
            int stillRace = 0, stillNew = 0; float wRace = 0f, wNew = 0f;
            var resid = new List<float>();
            for (int v = 0; v < G.Length; v++)
            {
                if (!belt[v]) { continue; }
                float de0 = SurfRace.Signed(G[v] + off[v], out _);
                if (de0 < 0f) { stillRace++; wRace = Mathf.Max(wRace, -de0); }
                Vector3 n2 = off[v] + want[v];
                float df1 = SurfRace.Signed(G[v] + n2, out _);
                if (df1 < 0f) { stillNew++; wNew = Mathf.Max(wNew, -df1); }
                resid.Add(df1);
                if (apply) { off[v] = n2; }
            }
            resid.Sort();
            // With an even count this takes the upper of the two middle values.
            float medRes = resid.Count > 0 ? resid[resid.Count / 2] : 0f;
            sbB.Append("    BELTFIT: " + onIsl.Count + " islands (" + string.Join(",", onIsl)
                + "), " + nLift + " verts needed a lift (worst " + F1(worst * 100f) + " cm); under race body before "
                + stillRace + " worst " + F1(wRace * 100f) + " cm, after " + stillNew
                + " worst " + F1(wNew * 100f) + " cm, median clearance after " + F1(medRes * 100f) + " cm"
                + (apply ? " APPLIED" : " dry run") + "\n");
            return sbB.ToString();
        }
        /// <summary>
        /// Interpolates ring data at a fractional station s. The segment index is clamped to 0..8
        /// and the fraction to 0..1, so s = 4.33 blends stations 4 and 5 at 0.33, and any s of 9 or
        /// more yields station 9. Directions are renormalised after the lerp.
        /// </summary>
        private static void CentreAt(ArmChain ch, float s, out Vector3 cv, out Vector3 dv, out Vector3 cr, out Vector3 dr, out float rmV, out float rmR)
        {
            int s2 = Mathf.Clamp(Mathf.FloorToInt(s), 0, 8);
            float f2 = Mathf.Clamp01(s - s2);
            cv = Vector3.Lerp(ch.Cv[s2], ch.Cv[s2 + 1], f2);
            cr = Vector3.Lerp(ch.Cr[s2], ch.Cr[s2 + 1], f2);
            dv = Vector3.Lerp(ch.Dv[s2], ch.Dv[s2 + 1], f2).normalized;
            dr = Vector3.Lerp(ch.Dr[s2], ch.Dr[s2 + 1], f2).normalized;
            rmV = Mathf.Lerp(ch.Rv[s2], ch.Rv[s2 + 1], f2);
            rmR = Mathf.Lerp(ch.Rr[s2], ch.Rr[s2 + 1], f2);
        }
        /// <summary>Ray range grids of the van and race surfaces per z slice and angle sector around the chain, plus the ring frame per slice; gaps are filled from neighbours and the grids smoothed.</summary>
        internal static void BuildMaps(ArmChain ch)
        {
            ch.MapV = new float[MapS, MapA];
            ch.MapR = new float[MapS, MapA];
            ch.E1 = new Vector3[MapS];   // frame u, sampled once per z
            Vector3 e1v = Vector3.zero, prev1 = Vector3.zero;
            const float tau = Mathf.PI * 2f;
            // Slice j0 lies at station j0/3. The first slice takes its frame from PlaneBasis. Each
            // later one rotates the previous e1 by the turn between consecutive van directions and
            // re-orthogonalises it, so a sector index points the same way from slice to slice
            // without sudden twists.
            for (int j0 = 0; j0 < MapS; j0++)
            {
                CentreAt(ch, j0 / 3f, out Vector3 cvj, out Vector3 dvj, out Vector3 crj, out Vector3 drj, out float rmVj, out float rmRj);
                if (j0 == 0)
                {
                    PlaneBasis(dvj, out e1v, out _);
                }
                else
                {
                    e1v = Quaternion.FromToRotation(prev1, dvj) * e1v;
                    e1v -= dvj * Vector3.Dot(e1v, dvj); e1v.Normalize();
                }
                prev1 = dvj; ch.E1[j0] = e1v;
                var e2 = Vector3.Cross(dvj, e1v);
                // rot turns the van direction onto the race direction, so the race ray for a
                // sector starts from the race centre and points the corresponding way.
                var rot = Quaternion.FromToRotation(dvj, drj);
                for (int a0 = 0; a0 < MapA; a0++)
                {
                    float v = a0 * tau / MapA;
                    var o = e1v * Mathf.Cos(v) + e2 * Mathf.Sin(v);
                    float rv = RayExit(SurfVan, cvj, o);
                    float rr = RayExit(SurfRace, crj, rot * o);
                    // Ranges of 0.02 or less, or beyond 1.6 times the ring radius, count as gaps
                    // and are stored as -1.
                    ch.MapV[j0, a0] = rv > 0.02f && rv <= 1.6f * rmVj ? rv : -1f;
                    ch.MapR[j0, a0] = rr > 0.02f && rr <= 1.6f * rmRj ? rr : -1f;
                }
            }
            // Gaps are filled in place, grid by grid. The first step distance (up to 6 sectors)
            // that finds a valid sector on either side supplies the average. Failing that, the
            // same sector on slices up to 3 away is used. Because filled cells are written back at
            // once, later cells in the scan can draw on them. Cells with nothing nearby stay -1.
            foreach (var g in new[] { ch.MapV, ch.MapR })
            {
                for (int j0 = 0; j0 < MapS; j0++)
                {
                    for (int a0 = 0; a0 < MapA; a0++)
                    {
                        if (g[j0, a0] >= 0f) { continue; }
                        float acc = 0f; int cnt = 0;
                        for (int step = 1; step <= 6 && cnt == 0; step++)
                        {
                            for (int sgn = -1; sgn <= 1; sgn += 2)
                            {
                                // The double modulo wraps negative indices, so sector 0 stepping
                                // back by 1 reads sector MapA-1.
                                float x = g[j0, ((a0 + sgn * step) % MapA + MapA) % MapA];
                                if (x > 0f) { acc += x; cnt++; }
                            }
                        }
                        if (cnt == 0)
                        {
                            for (int dz = 1; dz <= 3 && cnt == 0; dz++)
                            {
                                for (int sgn = -1; sgn <= 1; sgn += 2)
                                {
                                    int t = j0 + sgn * dz;
                                    if (t < 0 || t >= MapS || g[t, a0] <= 0f) { continue; }
                                    acc += g[t, a0]; cnt++;
                                }
                            }
                        }
                        g[j0, a0] = cnt > 0 ? acc / cnt : -1f;
                    }
                }
                // Two passes of a three-tap angular filter followed by an axial one, weighted
                // Fall, 0.5, Fall. A cell changes only when all three taps are positive, so gaps
                // never leak into valid values. The axial filter skips the end slices. Each filter
                // reads from a fresh clone.
                for (int pass = 0; pass < 2; pass++)
                {
                    float[,] src = (float[,])g.Clone();
                    for (int j0 = 0; j0 < MapS; j0++) { for (int a0 = 0; a0 < MapA; a0++)
                    {
                        float s0 = src[j0, (a0 - 1 + MapA) % MapA], s1 = src[j0, (a0 + 1) % MapA], s2 = src[j0, a0];
                        if (s0 > 0f && s1 > 0f && s2 > 0f) { g[j0, a0] = Fall * s0 + 0.5f * s2 + Fall * s1; }
                    } }
                    src = (float[,])g.Clone();
                    for (int j0 = 1; j0 < MapS - 1; j0++) { for (int a0 = 0; a0 < MapA; a0++)
                    {
                        float s0 = src[j0 - 1, a0], s1 = src[j0 + 1, a0], s2 = src[j0, a0];
                        if (s0 > 0f && s1 > 0f && s2 > 0f) { g[j0, a0] = Fall * s0 + 0.5f * s2 + Fall * s1; }
                    } }
                }
            }
        }
        /// <summary>Bilinear lookup between two neighbouring z slices and angle sectors (the angle wraps); all four samples must be positive, otherwise -1.</summary>
        private static float MapLookup(float[,] m, int j0, float fz, float frac, int a0)
        {
            // The upper slice is clamped to the last slice and the upper sector wraps. frac blends
            // along the angle first, then fz blends between slices.
            int j1 = Mathf.Min(j0 + 1, MapS - 1);
            int a1 = (a0 + 1) % MapA;
            float p00 = m[j0, a0];
            float p10 = m[j0, a1];
            float p01 = m[j1, a0];
            float p11 = m[j1, a1];
            if (p00 <= 0f || p10 <= 0f || p01 <= 0f || p11 <= 0f) { return -1f; }
            return Mathf.Lerp(Mathf.Lerp(p00, p10, frac), Mathf.Lerp(p01, p11, frac), fz);
        }
        /// <summary>
        /// Per-station ring centre, direction and radius along the clavicle head -> arm head -> elbow
        /// bone polyline, from the vertices of the shoulder and arm segments. Returns false when too
        /// few stations qualify.
        /// </summary>
        private static bool MeasureLine(Vector3[] V, string[] seg, string side, GirthBone sh, GirthBone arm, Vector3[] C, Vector3[] D, float[] R, Vector3[] Q, Vector3[] T, int[] N, out float len, out float clavLen)
        {
            // The polyline runs from the shoulder head to the arm head, then to arm.Head +
            // Axis*Len. Ten stations are spread evenly by length at len*k/9. With l1 = 0.1 and l2
            // = 0.3, station 2 (s ≈ 0.089) is on the clavicle and station 3 (s ≈ 0.133) is on the
            // arm.
            var headShoulder = sh.Head; var headArm = arm.Head; var end = arm.Head + arm.Axis * arm.Len;
            float l1 = (headArm - headShoulder).magnitude, l2 = (end - headArm).magnitude;
            len = l1 + l2; clavLen = l1;
            // len and clavLen are already set when a degenerate segment causes a false return.
            if (l1 < 1e-3f || l2 < 1e-3f) { return false; }
            // Samples must lie within this half-width along the tangent: 7% of the line length,
            // but never under 0.02.
            float band = Mathf.Max(0.02f, 0.07f * len);
            string sName = side + "Shoulder", aName = side + "Arm";
            var ok = new bool[10];
            var off = new Vector3[10];
            int nOk = 0;
            for (int k = 0; k < 10; k++)
            {
                float s = len * k / 9f;
                bool clav = s <= l1;
                Q[k] = clav ? headShoulder + (headArm - headShoulder) * (s / l1) : headArm + (end - headArm) * ((s - l1) / l2);
                T[k] = clav ? (headArm - headShoulder) / l1 : (end - headArm) / l2;
                var offs = new List<Vector3>();
                for (int v = 0; v < V.Length; v++)
                {
                    // Only the side's Shoulder and Arm segments count. pr is the vertex's offset
                    // perpendicular to the bone at this station, and offsets past 0.6 of the line
                    // length are dropped.
                    if (seg[v] != sName && seg[v] != aName) { continue; }
                    var rel = V[v] - Q[k];
                    float al = Vector3.Dot(rel, T[k]);
                    if (Mathf.Abs(al) > band) { continue; }
                    var pr = rel - T[k] * al;
                    if (pr.magnitude > 0.6f * len) { continue; }
                    offs.Add(pr);
                }
                N[k] = offs.Count;
                // N keeps the raw sample count even when the station is rejected for having fewer
                // than six samples.
                if (offs.Count < 6) { continue; }
                var mean = Vector3.zero;
                foreach (var q in offs) { mean += q; }
                mean /= offs.Count;
                var dist = new List<float>();
                foreach (var q in offs) { dist.Add((q - mean).magnitude); }
                // Samples farther from the mean than twice the PctG 0.5 value of their distances
                // are dropped. If fewer than six remain, all samples are kept. The radius is the
                // PctG 0.5 distance around the recomputed mean.
                float med = PctG(new List<float>(dist), 0.5f);
                var kept = new List<Vector3>();
                for (int j = 0; j < offs.Count; j++)
                {
                    if (dist[j] <= 2f * med + 1e-4f) { kept.Add(offs[j]); }
                }
                if (kept.Count < 6) { kept = offs; }
                mean = Vector3.zero;
                foreach (var q in kept) { mean += q; }
                mean /= kept.Count;
                var d2 = new List<float>();
                foreach (var q in kept) { d2.Add((q - mean).magnitude); }
                off[k] = mean;
                R[k] = PctG(d2, 0.5f);
                ok[k] = true;
                nOk++;
            }
            // Needs three valid stations. Each failed station copies the offset and radius of the
            // nearest valid one; on a tie the lower index wins, because only a strictly smaller
            // gap replaces the choice.
            if (nOk < 3) { return false; }
            for (int k = 0; k < 10; k++)
            {
                if (!ok[k])
                {
                    int bi = -1, bd = 99;
                    for (int i = 0; i < 10; i++) { if (ok[i] && Math.Abs(i - k) < bd) { bd = Math.Abs(i - k); bi = i; } }
                    off[k] = off[bi]; R[k] = R[bi];
                }
                C[k] = Q[k] + off[k];
            }
            for (int k = 0; k < 10; k++)
            {
                // The direction is a central difference over ±2 stations, clamped at the ends. It
                // falls back to the bone tangent when it is tiny or turns more than about 72° (cos
                // < 0.3) from it.
                var yo = C[Mathf.Min(k + 2, 9)] - C[Mathf.Max(k - 2, 0)];
                D[k] = yo.magnitude > 1e-4f ? yo.normalized : T[k];
                if (Vector3.Dot(D[k], T[k]) < 0.3f) { D[k] = T[k]; }
            }
            return true;
        }
        /// <summary>Measured arm chain for one side (clavicle head -> arm head -> elbow) on the race and the van body; the race stations up to the arm head follow the van ones, shifted by the race-van centre offset there and scaled in radius.</summary>
        internal static ArmChain BuildChain(string side, Vector3[] rV, string[] rSeg, Dictionary<string, GirthBone> rb, Vector3[] vV, string[] vSeg, Dictionary<string, GirthBone> vb)
        {
            // Returns null when any of the four bones is missing or either body fails MeasureLine.
            if (!rb.TryGetValue(side + "Shoulder", out GirthBone rh) || !rb.TryGetValue(side + "Arm", out GirthBone ra)
                || !vb.TryGetValue(side + "Shoulder", out GirthBone vh) || !vb.TryGetValue(side + "Arm", out GirthBone va))
            {
                return null;
            }
            var ch = new ArmChain();
            var oR = new Vector3[10];
            var tR = new Vector3[10];
            var oV = new Vector3[10];
            var tV = new Vector3[10];
            var nR = new int[10];
            var nV = new int[10];
            if (!MeasureLine(rV, rSeg, side, rh, ra, ch.Cr, ch.Dr, ch.Rr, oR, tR, nR, out float lR, out float clavR))
            {
                return null;
            }
            if (!MeasureLine(vV, vSeg, side, vh, va, ch.Cv, ch.Dv, ch.Rv, oV, tV, nV, out float lV, out float clavV))
            {
                return null;
            }
            // The arm head's fractional station on the van body. With a clavicle of 0.1 and a line
            // of 0.4 it is 2.25, giving aK = 2. The clamp to 7 keeps aK+1 a valid station.
            ch.ArmStationV = 9f * clavV / lV;
            ch.ClavCm = clavV * 100f;
            int aK = Mathf.Clamp(Mathf.FloorToInt(ch.ArmStationV), 0, 7);
            // Race stations up to aK take the van centres shifted by the race-van centre
            // difference at station aK+1, use the van directions, and scale the van radius by the
            // race/van radius ratio at aK+1. Station aK+1 is never overwritten, so cd stays the
            // same on every pass.
            for (int k = 0; k <= aK; k++)
            {
                var cd = ch.Cr[aK + 1] - ch.Cv[aK + 1];
                ch.Cr[k] = ch.Cv[k] + cd;
                ch.Dr[k] = ch.Dv[k];
                ch.Rr[k] = ch.Rv[k] * (ch.Rr[aK + 1] / Mathf.Max(ch.Rv[aK + 1], 1e-4f));
            }
            // Cumulative arc length along the van centres, starting from Sv[0].
            for (int k = 1; k < 10; k++)
            {
                ch.Sv[k] = ch.Sv[k - 1] + (ch.Cv[k] - ch.Cv[k - 1]).magnitude;
            }

            var ci = CultureInfo.InvariantCulture;
            string F(float d) { return (d * 100f).ToString("0.0", ci); }
            string V3(Vector3 d) { return "(" + F(d.x) + "," + F(d.y) + "," + F(d.z) + ")"; }
            string U3(Vector3 d) { return "(" + d.x.ToString("0.00", ci) + "," + d.y.ToString("0.00", ci) + "," + d.z.ToString("0.00", ci) + ")"; }
            var sb = new StringBuilder();
            sb.Append("CHAIN " + side + " bone polyline length race " + F(lR) + " van " + F(lV)
                + " cm, clavicle race " + F(clavR) + " van " + F(clavV) + " cm; per station (0 = clavicle head, "
                + ch.ArmStationV.ToString("0.0", ci) + " = arm head, 9 = elbow): centre offset from the bone line cm | local direction | tilt to bone deg | ring radius cm | n\n");
            for (int k = 0; k < 10; k++)
            {
                // oV and oR hold the bone-line points Q, so these are the ring centres' offsets
                // from the bone. For race stations up to aK they reflect the copied van values.
                var offV = ch.Cv[k] - oV[k];
                var offR = ch.Cr[k] - oR[k];
                float tiltV = Vector3.Angle(ch.Dv[k], tV[k]), tiltR = Vector3.Angle(ch.Dr[k], tR[k]);
                sb.Append("  st" + k + " VAN off " + V3(offV) + " |" + F(offV.magnitude) + "| dir " + U3(ch.Dv[k])
                    + " tilt " + tiltV.ToString("0", ci) + " R " + F(ch.Rv[k]) + " n" + nV[k] + "   RACE off " + V3(offR) + " |" + F(offR.magnitude) + "| dir " + U3(ch.Dr[k]) + " tilt " + tiltR.ToString("0", ci) + " R " + F(ch.Rr[k]) + " n" + nR[k]
                    + "   centre shift race-van " + V3(ch.Cr[k] - ch.Cv[k]) + "\n");
            }
            ch.Log = sb.ToString();
            return ch;
        }
        internal static void ChainProject(ArmChain ch, Vector3 g, out int k, out float t, out Vector3 pt, out float uCm)
        {
            // Finds the nearest point on the van centre polyline. Only the first segment may
            // extend backward (u < 0) and only the last forward (u > 1), so points beyond the ends
            // project onto extensions.
            float best = 1e9f; k = 0; t = 0f; pt = ch.Cv[0];
            for (int i = 0; i < 9; i++)
            {
                var de = ch.Cv[i + 1] - ch.Cv[i];
                float l2 = Mathf.Max(de.sqrMagnitude, 1e-8f);
                float u = Vector3.Dot(g - ch.Cv[i], de) / l2;
                if (i > 0) { u = Mathf.Max(u, 0f); }
                if (i < 8) { u = Mathf.Min(u, 1f); }
                var p = ch.Cv[i] + de * u;
                float dd = (g - p).sqrMagnitude;
                if (dd < best) { best = dd; k = i; t = u; pt = p; }
            }
            float s = ch.Sv[k] + t * (ch.Cv[k + 1] - ch.Cv[k]).magnitude;
            // uCm is the signed arc length from the arm head in cm, negative toward the clavicle.
            // With ArmStationV = 2.25, c = Sv[2] + 0.25 × (Sv[3] − Sv[2]).
            int aK = Mathf.Clamp(Mathf.FloorToInt(ch.ArmStationV), 0, 8);
            float frac = ch.ArmStationV - aK;
            float c = ch.Sv[aK] + frac * (ch.Sv[aK + 1] - ch.Sv[aK]);
            uCm = (s - c) * 100f;
        }
        /// <summary>
        /// Offset that moves a van-body vertex onto the race arm chain: the along-bone part follows
        /// the race centre and axis; the radial distance is the race ray range plus the vertex's
        /// capped clearance over the van ray range, or, where the maps have no surface
        /// (<paramref name="fb"/>), the van radius scaled by the race-to-van ring ratio.
        /// <paramref name="u"/> is the station distance from the arm head in cm.
        /// </summary>
        internal static Vector3 Radial2Offset(ArmChain ch, Vector3 g, out float u, out bool fb)
        {
            // f is clamped for blending directions, but cR uses the raw t, so the race centre
            // extrapolates past the chain ends.
            ChainProject(ch, g, out int k, out float t, out Vector3 pt, out u);
            float f = Mathf.Clamp01(t);
            fb = false;
            Vector3 dRef = (ch.Dv[k] * (1f - f) + ch.Dv[k + 1] * f).normalized;
            Vector3 dR = (ch.Dr[k] * (1f - f) + ch.Dr[k + 1] * f).normalized;
            Vector3 cR = ch.Cr[k] + (ch.Cr[k + 1] - ch.Cr[k]) * t;
            // Splits the vertex's offset from the axis point into an along-axis part c and a
            // radial part of length r.
            Vector3 gr = g - pt;
            float c = Vector3.Dot(gr, dRef);
            Vector3 radial = gr - dRef * c;
            float r = radial.magnitude;
            Quaternion rotL = Quaternion.FromToRotation(dRef, dR);
            // Near the axis there is no usable angle, so the vertex is carried rigidly: the race
            // centre plus the along part plus the rotated radial at the same length.
            if (r < Relief)
            {
                return cR + dR * c + rotL * (r > 1e-6f ? radial / r : Vector3.zero) * r - g;
            }
            Vector3 e = radial / r;
            Vector3 dirOut = rotL * e;
            float aV = -1f, aR = -1f;
            // Maps are built lazily, and only when both surfaces exist; otherwise MapV stays null
            // and the ring-ratio fallback below applies.
            if (ch.MapV == null && SurfVan != null && SurfRace != null)
            {
                BuildMaps(ch);
            }
            if (ch.MapV != null)
            {
                // 3 map slices per station; the ring frame of the nearest slice is re-projected
                // against the vertex's own axis.
                float sMap = Mathf.Clamp((k + f) * 3f, 0f, (MapS - 1));
                // There are three slices per station and j0 is capped at MapS-2 so j0+1 is valid.
                // The nearer slice's e1 is made perpendicular to dRef, and the angle from atan2 is
                // shifted into 0..2π.
                int j0 = Mathf.Min(Mathf.FloorToInt(sMap), MapS - 2);
                float fz = sMap - j0;
                int j0q = fz < 0.5f ? j0 : j0 + 1;
                Vector3 e1 = ch.E1[j0q];
                Vector3 v = Vector3.Cross(dRef, e1);
                e1 = (e1 - dRef * Vector3.Dot(e1, dRef)).normalized;
                v = Vector3.Cross(dRef, e1);
                float ang = Mathf.Atan2(Vector3.Dot(e, v), Vector3.Dot(e, e1));
                if (ang < 0f)
                {
                    ang += Mathf.PI * 2f;
                }
                // Converts the angle to a fractional sector: a quarter turn gives af = MapA/4.
                float af = ang / (Mathf.PI * 2f) * MapA;
                int a0 = Mathf.FloorToInt(af) % MapA;
                float frac = af - Mathf.Floor(af);
                aV = MapLookup(ch.MapV, j0, fz, frac, a0);
                aR = MapLookup(ch.MapR, j0, fz, frac, a0);
            }
            // The vertex's clearance over the van range, clamped between -0.03 and
            // Radial2ClrCapCm*Relief, is added to the race range. For example, r = 0.06 and aV =
            // 0.05 add 0.01 to the race range, within the cap.
            if (aV > 0.02f && aR > 0.02f)
            {
                float dc = Mathf.Clamp(r - aV, -0.03f, Radial2ClrCapCm * Relief);
                aR += dc;
            }
            else
            {
                // The ring ratio is clamped to at least 1, so this fallback never pulls a vertex
                // inward, and to at most GirthRadialMax.
                fb = true;
                float rv = Mathf.Lerp(ch.Rv[k], ch.Rv[k + 1], f);
                float rc = Mathf.Lerp(ch.Rr[k], ch.Rr[k + 1], f);
                float scl = rv > 1e-4f ? Mathf.Clamp(rc / rv, 1f, GirthRadialMax) : 1f;
                aR = r * scl;
            }
            Vector3 offAng = dirOut * aR;
            // Returns the move from g to the target, not the target position itself.
            Vector3 offR = cR + dR * c + offAng - g;
            return offR;
        }
        /// <summary>
        /// Moves the listed vertices toward their <see cref="Radial2Offset" /> targets, blended by a
        /// smooth ramp over the station distance from the arm head (full weight when the arm
        /// dominates). Returns a log line.
        /// </summary>
        internal static string RadialPlace2(Vector3[] G, List<int> vs, ArmChain ch, Vector3[] off, bool armDom)
        {
            // All targets are computed before any offset is written, so the vertices do not affect
            // each other.
            var ci = CultureInfo.InvariantCulture;
            int n = vs.Count;
            var offAng = new Vector3[n];
            var stn = new float[n];
            int nFb = 0;
            float smin = 1e9f, smax = -1e9f;
            for (int i = 0; i < n; i++)
            {
                offAng[i] = Radial2Offset(ch, G[vs[i]], out stn[i], out bool fb);
                if (fb) { nFb++; }
                smin = Mathf.Min(smin, stn[i]); smax = Mathf.Max(smax, stn[i]);
            }
            // Ramp bounds are the Radial2Ramp factors times the clavicle length in cm, which is
            // held to at least 5. When the arm does not dominate and the stations span more than
            // half a clavicle, the start drops to the lowest station. The end stays at least 1 cm
            // past the start, keeping the divisor non-zero.
            float clav = Mathf.Max(ch.ClavCm, 5f);
            float start = Radial2RampStartCm * clav, endc = Radial2RampEndCm * clav;
            float rampStart = (!armDom && smax - smin > 0.5f * clav) ? Mathf.Min(smin, start) : start;
            float rampEnd = Mathf.Max(endc, rampStart + 1f);
            float wMin = 1f, wMax = 0f, totCh = 0f, maxCh = 0f;
            for (int i = 0; i < n; i++)
            {
                // With rampStart = -5 and rampEnd = 5, a vertex at the arm head gets
                // Smooth01(0.5).
                float a = armDom ? 1f : Smooth01((stn[i] - rampStart) / (rampEnd - rampStart));
                int vi = vs[i];
                // Weight 0 leaves the offset unchanged and weight 1 replaces it with the target.
                // Writes happen straight away, with no dry-run option.
                var finalOff = off[vi] * (1f - a) + offAng[i] * a;
                float ch2 = (finalOff - off[vi]).magnitude;
                totCh += ch2; maxCh = Mathf.Max(maxCh, ch2);
                off[vi] = finalOff;
                wMin = Mathf.Min(wMin, a); wMax = Mathf.Max(wMax, a);
            }
            return "RADIAL2 n" + n + " stations " + smin.ToString("0.0", ci) + ".." + smax.ToString("0.0", ci) + " cm from the arm head, ramp "
                + rampStart.ToString("0.0", ci) + ".." + rampEnd.ToString("0.0", ci) + " (w " + wMin.ToString("0.00", ci) + ".." + wMax.ToString("0.00", ci) + "), ray fallbacks " + nFb
                + ", mean change " + (totCh / n * 100f).ToString("0.0", ci) + " cm, max " + (maxCh * 100f).ToString("0.0", ci) + " cm";
        }
    }
}
