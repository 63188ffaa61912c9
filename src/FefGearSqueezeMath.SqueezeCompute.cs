/*
 * Moves body-mesh vertices X (faces F, bone names WN and weights WW) inward so that the skin stays
 * under the surface of mesh A, with mesh VV setting how deep the squeeze may go. Bone segments and
 * median per-bone radii come first. Rays cast outward from each weighted bone axis then give a
 * target radius, and the weighted targets form a direct push field D. D is spread over the weld
 * graph from contact groups with a distance falloff and Laplacian smoothing, and is never allowed
 * below the direct push along its own direction. Chain settling evens out the shrink along bone
 * chains, followed by an optional centimetre cap, a cloth pull pass, a head restore and a stretch
 * relax. The method writes the shared statics ClothDbg, ClampInfo and SqDiag, and reads ClothMoved
 * and ClothStat into the summary string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    // Pure mesh math for FEFGear checked-clothing squeeze. No game calls.

    internal static partial class FefGearSqueezeMath
    {
        /// <summary>
        /// Returns the untouched X, the squeezed positions X3, and the per-vertex far and tail
        /// flags with move statistics in centimetres; WN[v] and WW[v] must be parallel arrays for
        /// each vertex.
        /// </summary>
        public static FefSqueezeResult Compute(Vector3[] X, int[] F,
            string[][] WN, float[][] WW, Dictionary<string, BoneInfo> bones,
            Vector3[] A, int[] AF, Vector3[] VV, int[] VF, bool[] cloth = null)
        {
            var sw = Stopwatch.StartNew();
            int N = X.Length;

            // ---- BVH, weld, exemption ----
            var AB = new FefSqBvh(A, AF);
            // AB is queried for the limiting surface ahead of each ray and VB for the floor that
            // the squeeze may not cut below.
            var VB = new FefSqBvh(VV, VF);
            // wid maps each vertex to a weld group; gnb and gwt are that group's neighbours and
            // edge weights, and every later Lap and GraphDist call walks them.
            int[] wid; int[][] gnb; float[][] gwt; Weld(X, F, out wid, out gnb, out gwt);
            int G = gnb.Length;
            var segH = new Dictionary<string, Vector3>();
            var segT = new Dictionary<string, Vector3>();
            // Only bones with a usable segment enter segH and segT, so any bone missing here is
            // ignored by every later per-bone test.
            foreach (string bp in Pb) if (TrySeg(bones, bp, out Vector3 sh, out Vector3 stl)) { segH[bp] = sh; segT[bp] = stl; }
            // The bone whose segment lies nearest a point; null without segments.
            string VRC(Vector3 q)
            {
                string near = null; float bd = float.MaxValue;
                foreach (var kv in segH)
                {
                    Vector3 s = segT[kv.Key] - kv.Value;
                    // Projection parameter clamped to the segment; the 1e-12 floor keeps a
                    // zero-length segment from dividing by zero.
                    float t = Mathf.Clamp01(Vector3.Dot(q - kv.Value, s) / Mathf.Max(1e-12f, s.sqrMagnitude));
                    float d = (q - kv.Value - s * t).sqrMagnitude;
                    if (d < bd) { bd = d; near = kv.Key; }
                }
                return near;
            }
            var exFrac = new float[N];
            // exFrac sums the weight of bones whose name contains any Exc entry; it later becomes
            // cs = 1 - clamp01(2*exFrac), so an exFrac of 0.25 halves the squeeze and 0.5 or more
            // removes it.
            for (int v = 0; v < N; v++) for (int ii = 0; ii < WN[v].Length; ii++) { string nm = WN[v][ii]; if (Exc.Any(e => nm.Contains(e))) exFrac[v] += WW[v][ii]; }
            bool[] octl = new bool[N];
            if (segH.ContainsKey("Hips"))
            {
                var bv = new List<int>();
                // Only vertices with more than 0.3 Hips weight take part, and at least 9 are
                // needed before a median is trusted.
                for (int v = 0; v < N; v++) { float hw = 0f; for (int ii = 0; ii < WN[v].Length; ii++) if (WN[v][ii] == "Hips") hw += WW[v][ii]; if (hw > 0.3f) bv.Add(v); }
                if (bv.Count > 8)
                {
                    Vector3 hh = segH["Hips"]; Vector3 hd = (segT["Hips"] - hh).normalized;
                    // Radial distance from the unbounded hips axis line; the projection is not
                    // clamped to the segment.
                    var rs = new List<float>(); foreach (int v in bv) { Vector3 u = X[v] - hh; rs.Add((u - hd * Vector3.Dot(u, hd)).magnitude); }
                    double med = Median(new List<float>(rs));
                    // With a median of 0.12, any Hips vertex farther than 0.264 from the axis is
                    // flagged as an outlier.
                    for (int k = 0; k < bv.Count; k++) if (rs[k] > 2.2 * med) octl[bv[k]] = true;
                }
            }
            var baseR = new Dictionary<string, double>();
            foreach (string b in segH.Keys)
            {
                Vector3 H = segH[b], T = segT[b]; float L = (T - H).magnitude; Vector3 d = (T - H) / L;
                var bd = new List<float>();
                for (int v = 0; v < N; v++)
                {
                    float bw = 0f; for (int ii = 0; ii < WN[v].Length; ii++) if (WN[v][ii] == b) bw += WW[v][ii];
                    if (bw < 0.4f) continue;
                    // Unlike the hips test, this distance is measured to the clamped segment, so
                    // vertices beyond either end are measured to the end point.
                    Vector3 u = X[v] - H; float t = Mathf.Clamp01(Vector3.Dot(u, d) / L);
                    bd.Add((u - t * (T - H)).magnitude);
                }
                // baseR is the median distance of vertices with at least 0.4 weight on the bone,
                // and it is kept only when 8 or more samples exist.
                if (bd.Count >= 8) baseR[b] = Median(bd);
            }

            // ---- demand: closest body point per weighted key; radius relative to body anchor radius ----
            Vector3[] lapX = Lap(X, wid, gnb, 10, 0.5f);
            bool[] far = new bool[N];
            var need = new float[N];
            var needN = new float[N];
            var per = new List<SqPer>[N];
            // tail and octl are the same array, so every tail flag set below also excludes that
            // vertex from chain settling, which skips octl vertices.
            var tail = octl;                              // hip outliers count as tail; radius test and far add to it
            var cov = new bool[N];
            {
                for (int v = 0; v < N; v++) per[v] = new List<SqPer>();
                var dTail = new float[N]; var dTot = new float[N];
                for (int v = 0; v < N; v++)
                {
                    for (int ii = 0; ii < WN[v].Length; ii++)
                    {
                        // Influences on bones without a segment, or lighter than Wmin, count
                        // toward neither the tail share nor coverage.
                        string bn = WN[v][ii]; float bw = WW[v][ii]; if (!segH.ContainsKey(bn) || bw < Wmin) continue;
                        dTot[v] += bw;
                        Vector3 H = segH[bn], T = segT[bn]; float L = (T - H).magnitude; Vector3 d = (T - H) / L;
                        float t = Mathf.Clamp01(Vector3.Dot(X[v] - H, d) / L);
                        Vector3 P = H + t * (T - H);
                        // An influence more than 2.2 base radii from its axis goes into the tail
                        // share and is left out of needN, so it cannot lower coverage.
                        if (baseR.TryGetValue(bn, out double r0) && (X[v] - P).magnitude > 2.2 * r0) { dTail[v] += bw; if (TailFrac <= 0f) tail[v] = true; continue; }
                        Vector3 w = X[v] - P; float r = w.magnitude;
                        // needN counts every in-range influence, while need counts only those that
                        // end up with a usable target; a vertex on the axis, a ray that misses
                        // within 5, or a hit on a non-chain mesh therefore lowers the coverage
                        // ratio.
                        needN[v] += bw; if (r < 1e-4f) continue;
                        Vector3 dr = w / r;
                        float hit = AB.Cast(P, dr, 5f); if (hit < 0) continue;
                        if (ChainRule && !Compat(VRC(P + dr * hit), bn)) continue; // penetrating a non-chain mesh doesn't count
                        float tgt = hit - Margin;
                        float vhit = VB.Cast(P, dr, 5f); if (vhit >= 0) tgt = Mathf.Max(tgt, vhit - FloorRelax); // never go thinner than garment floor: fillet resists inversion
                        float rs = UpperDom(bn) ? ReachUpper : Reach;
                        if (RobeMode) rs = RobeReach;
                        // If the vertex sits more than rs outside its target along this ray, the
                        // whole vertex is marked far.
                        if (r - tgt > rs) { far[v] = true; continue; } // distant piece -> full wrap
                        float rs0 = Mathf.Max(Vector3.Dot(lapX[v] - P, dr), 0.5f * r); // smoothed arm so sponge spikes can't halve its weight
                        per[v].Add(new SqPer { w = bw, a = P, dr = dr, r = r, rs = rs0, tgt = tgt });
                        need[v] += bw;
                    }
                }
                for (int v = 0; v < N; v++)
                {
                    // For example, need 0.6 against needN 0.8 gives 0.75, which is then compared
                    // with CovThr.
                    cov[v] = need[v] / Mathf.Max(needN[v], 1e-9f) >= CovThr;
                    if (TailFrac > 0f && dTail[v] > 0f && dTail[v] >= TailFrac * dTot[v] && !(TorsoTailFree && IsTorsoDom(WN[v], WW[v]))) tail[v] = true;
                    tail[v] = tail[v] || far[v];
                }
            }

            // neck/head protection
            var nfroze = new bool[N];
            if (NeckFreeze)
            {
                for (int v = 0; v < N; v++)
                {
                    int i1 = -1, i2 = -1;
                    // Keeps the indices of the heaviest (i1) and second-heaviest (i2) influence in
                    // a single pass.
                    for (int ii = 0; ii < WN[v].Length; ii++) { if (i1 < 0 || WW[v][ii] > WW[v][i1]) { i2 = i1; i1 = ii; } else if (i2 < 0 || WW[v][ii] > WW[v][i2]) i2 = ii; }
                    // A vertex whose top influence is Neck or Head, or whose second influence with
                    // positive weight is one of them, is frozen and loses coverage; cs later drops
                    // it to zero.
                    if ((i1 >= 0 && (WN[v][i1] == "Neck" || WN[v][i1] == "Head")) || (i2 >= 0 && WW[v][i2] > 0 && (WN[v][i2] == "Neck" || WN[v][i2] == "Head"))) { nfroze[v] = true; cov[v] = false; }
                }
            }

            // ---- push field ----
            var D = new Vector3[N];
            for (int v = 0; v < N; v++)
            {
                if (!cov[v]) continue;
                Vector3 acc = Vector3.zero; float tw = 0f;
                foreach (var e in per[v])
                {
                    Vector3 Pn = X[v];
                    // Influences already at or inside their target add zero displacement but still
                    // add weight to tw, which dilutes the other influences' pushes.
                    if (e.r > e.tgt)
                    {
                        float thr = Mathf.Min(1f, (e.tgt - Relief) / Mathf.Max(e.rs, 1e-4f));
                        // The new radius is the lower of the scaled radius r*thr and tgt, floored
                        // at tgt - SinkMax so the squeeze never sinks more than SinkMax below the
                        // target.
                        float rm = Mathf.Max(Mathf.Min(e.r * thr, e.tgt), e.tgt - SinkMax);
                        Pn = e.a + e.dr * rm;
                    }
                    acc += e.w * (Pn - X[v]); tw += e.w;
                }
                D[v] = acc / Mathf.Max(tw, 1e-9f);
            }

            // ---- contact-driven envelope; laps start at contact only ----
            var anyGW = new bool[G];
            var grpStart = new Dictionary<int, int>(); // welded rep -> a start corner
            // grpStart keeps the first covered vertex seen for each contact group, and this vertex
            // supplies D to groups that inherit from it.
            for (int v = 0; v < N; v++) if (cov[v]) { anyGW[wid[v]] = true; if (!grpStart.ContainsKey(wid[v])) grpStart[wid[v]] = v; }
            var cs = new float[N];
            for (int v = 0; v < N; v++) cs[v] = (!tail[v] && !nfroze[v]) ? 1f - Mathf.Clamp01(2f * exFrac[v]) : 0f;
            if (ChainRule)
            {
                var rg = new string[G];
                // rg holds the heaviest bone of the last vertex written into each group, or "?"
                // when that vertex has no weights.
                for (int v = 0; v < N; v++) { int b1 = -1; for (int ii = 0; ii < WN[v].Length; ii++) if (b1 < 0 || WW[v][ii] > WW[v][b1]) b1 = ii; rg[wid[v]] = b1 < 0 ? "?" : WN[v][b1]; }
                for (int g = 0; g < G; g++)
                {
                    var nb = new List<int>(); var nw = new List<float>();
                    // Prunes weld edges between groups whose dominant bones fail Compat; gnb and
                    // gwt are replaced in place, so all later smoothing and distances respect bone
                    // chains.
                    for (int k = 0; k < gnb[g].Length; k++) if (Compat(rg[g], rg[gnb[g][k]])) { nb.Add(gnb[g][k]); nw.Add(gwt[g][k]); }
                    gnb[g] = nb.ToArray(); gwt[g] = nw.ToArray();
                }
            }
            var lst = new List<int>();
            for (int g = 0; g < G; g++) if (anyGW[g]) lst.Add(g);
            float fall = RobeMode ? 0.12f : Fall; // distance where coverage reaches 0
            // Graph distance from the contact groups; a dgr of 1e8 or more marks a group as
            // unreached, and pred is looked up in grpStart, so only entries that name a contact
            // group take effect.
            GraphDist(lst, gnb, gwt, fall, out float[] dgr, out int[] pred);
            var seedG = new Vector3[N];
            for (int v = 0; v < N; v++)
            {
                int g = wid[v]; float c = 0f;
                // Contact groups get 1, and a group at a quarter of fall gets 0.75; unreached
                // groups get 0.
                if (dgr[g] < 1e8f) c = anyGW[g] ? 1f : Mathf.Max(0f, 1f - dgr[g] / fall);
                seedG[v] = new Vector3(c, 0f, 0f);
            }
            var smG = Lap(seedG, wid, gnb, 3, 0.5f);
            var pen = new float[N];
            for (int v = 0; v < N; v++) pen[v] = smG[v].x * cs[v];
            // groups not tied to contact inherit (in world space) the smoothed field from nearest tied group
            Vector3[] fillD = (Vector3[])D.Clone();
            // Uncovered vertices that still get some penetration copy the direct push of their
            // source group's start vertex.
            for (int v = 0; v < N; v++) if (!cov[v] && pen[v] > 0f && pred[wid[v]] >= 0 && grpStart.TryGetValue(pred[wid[v]], out int s0)) fillD[v] = fillD[s0];
            // ---- damped compose: D*cover + lap^3(D*pen - D), clamped to |D| along D ----
            var dn = new Vector3[N]; var dm = new float[N]; var dok = new bool[N]; var dhat = new Vector3[N];
            for (int v = 0; v < N; v++)
            {
                // dn is the direct push, scaled by cs and kept only on covered vertices; dm and
                // dhat are its length and direction for the clamp below.
                if (cov[v] && cs[v] > 0f) dn[v] = D[v] * cs[v];
                dm[v] = dn[v].magnitude; dok[v] = dm[v] > 1e-9f; if (dok[v]) dhat[v] = dn[v] / dm[v];
            }
            Vector3[] m = new Vector3[N];
            for (int v = 0; v < N; v++) m[v] = fillD[v] * pen[v];
            for (int k = 0; k < 3; k++)
            {
                m = Lap(m, wid, gnb, 10, 0.5f); // heavier for body: cloth direction noise makes r_hat wobble, can't amplify into folds
                // After each smoothing round the field is rescaled by cs, and it is replaced by dn
                // whenever its projection on dhat falls short of dm. A covered vertex therefore
                // never travels less far along its own push than the direct push, and the repeated
                // cs factor compounds over the three rounds.
                for (int v = 0; v < N; v++) { m[v] *= cs[v]; if (dok[v] && Vector3.Dot(m[v], dhat[v]) < dm[v]) m[v] = dn[v]; }
            }

            // ---- alpha=1, one pass, clamp ----
            var X3 = new Vector3[N];
            for (int v = 0; v < N; v++) X3[v] = X[v] + m[v];

            // chain-settle: stays aligned with final body positions
            var X3r = (Vector3[])X3.Clone();
            foreach (string[] ch in Chains)
            {
                // A chain is settled only when every bone in it has a segment.
                if (!ch.All(segH.ContainsKey)) continue;
                var arc = new Dictionary<string, float>(); float tot = 0f;
                foreach (string nm in ch) { arc[nm] = tot; tot += (segT[nm] - segH[nm]).magnitude; }
                var bv = new List<int>(); var barc = new List<float>(); var bpt = new List<Vector3>(); var braw = new List<float>();
                for (int v = 0; v < N; v++)
                {
                    if (WN[v].Length == 0 || octl[v]) continue;
                    int i1 = 0; for (int ii = 1; ii < WN[v].Length; ii++) if (WW[v][ii] > WW[v][i1]) i1 = ii;
                    string b = WN[v][i1]; float bw = WW[v][i1];
                    // Only vertices whose heaviest bone is in this chain with at least 0.5 weight
                    // take part.
                    if (!ch.Contains(b) || bw < 0.5f) continue;
                    Vector3 H = segH[b], T = segT[b]; float L = (T - H).magnitude; Vector3 d = (T - H) / L;
                    float t = Mathf.Clamp01(Vector3.Dot(X[v] - H, d) / L);
                    Vector3 P = H + t * (T - H);
                    // Arc length is stored in centimetres, so each integer bin is 1 cm along the
                    // chain; braw is the radius before the squeeze.
                    bv.Add(v); barc.Add((arc[b] + t * L) * 100f); bpt.Add(P); braw.Add((X[v] - P).magnitude);
                }
                if (bv.Count < 20) continue;
                int nb2 = (int)barc.Max() + 2;
                var bins = new int[bv.Count]; var raw = new float[bv.Count]; var off = new float[bv.Count];
                for (int k = 0; k < bv.Count; k++)
                {
                    bins[k] = Mathf.Clamp((int)barc[k], 0, nb2 - 1);
                    off[k] = (X3[bv[k]] - bpt[k]).magnitude;
                    // raw is how far the squeeze has already pulled this vertex toward the axis
                    // point.
                    raw[k] = braw[k] - off[k];
                }
                var mf = new double[nb2]; var good = new bool[nb2];
                var bnsL = new List<float>[nb2];
                for (int k = 0; k < nb2; k++) bnsL[k] = new List<float>();
                for (int k = 0; k < bv.Count; k++) bnsL[bins[k]].Add(raw[k]);
                // A bin needs at least 4 samples; its median shrink is kept in centimetres.
                for (int k = 0; k < nb2; k++) if (bnsL[k].Count >= 4) { mf[k] = Median(bnsL[k]) * 100.0; good[k] = true; }
                if (good.Count(gd => gd) < 2) continue;
                int[] gl = Enumerable.Range(0, nb2).Where(k => good[k]).ToArray();
                for (int k = 0; k < nb2; k++)
                {
                    if (good[k]) continue;
                    if (k < gl[0]) mf[k] = mf[gl[0]];
                    else if (k > gl[gl.Length - 1]) mf[k] = mf[gl[gl.Length - 1]];
                    else { int lo = gl.Last(x => x < k), hi = gl.First(x => x > k); mf[k] = mf[lo] + (mf[hi] - mf[lo]) * (k - lo) / (double)(hi - lo); }
                }
                for (int k = 0; k < nb2; k++) mf[k] = Math.Max(mf[k], 0.0);
                const double sl = Slope;
                var cap = (double[])mf.Clone();
                // cap is the upper envelope of cones of slope Slope centred on every bin; with
                // Slope 0.5, a bin next to a 2 cm bin gets a cap of at least 1.5 cm. The double
                // loop costs nb2 squared.
                for (int p = 0; p < nb2; p++) for (int q = 0; q < nb2; q++) cap[q] = Math.Max(cap[q], Math.Max(mf[p] - sl * Math.Abs(q - p), 0.0));
                for (int k = 0; k < bv.Count; k++)
                {
                    int v = bv[k];
                    // maxAdd is the extra shrink, in metres, that lifts a bin toward its envelope;
                    // it is scaled by cs and set to zero for barely penetrating vertices when
                    // TaperNear is on.
                    float maxAdd = (float)Math.Max(cap[bins[k]] - mf[bins[k]], 0.0) / 100f * cs[v] * (TaperNear && pen[v] <= 0.05f ? 0f : 1f);
                    if (maxAdd <= 1e-5f) continue;
                    Vector3 Pt = X3[v] - bpt[k];
                    float rr = Mathf.Max(Pt.magnitude, 1e-6f); Pt /= rr;
                    float radCap = 0.5f * braw[k];                         // never move above the chain at all
                    float vh = VB.Cast(bpt[k], Pt, 5f);
                    if (vh >= 0f) radCap = Mathf.Max(radCap, vh);          // except through this garment's own surface
                    // The result never exceeds off and never goes below radCap; with off 0.08,
                    // maxAdd 0.02 and braw 0.1, radCap is 0.05 and cr becomes 0.06.
                    float cr = Mathf.Max(off[k] - maxAdd, Mathf.Min(radCap, off[k]));
                    X3r[v] = bpt[k] + Pt * cr;
                }
            }

            if (CapCm > 0f)
            {
                float[] outv = CapVanilla ? FefSqVerdict.OutsideVanilla(X, VV, VF) : null;
                for (int v = 0; v < N; v++)
                {
                    Vector3 mv = X3r[v] - X[v]; float cm = mv.magnitude * 100f;
                    float cx = CapCm;
                    // Torso-dominant vertices that sit outside VV by outv may move at least that
                    // far, even past CapCm.
                    if (outv != null && outv[v] > 0f && IsTorsoDom(WN[v], WW[v])) cx = Mathf.Max(cx, outv[v] * 100f);
                    // A 3 cm move under a 2 cm cap is scaled by 2/3 along its own direction.
                    if (cm > cx) X3r[v] = X[v] + mv * (cx / cm);
                }
            }

            Vector3[] X3m = (Vector3[])X3r.Clone(); // squeezed, before cloth pull
            // Any difference this pass leaves against X3m is what the head restore below undoes.
            ClothPullPass(X, X3r, F, wid, gnb, WN, WW, segH, segT, AB, cloth, VRC);

            if (HeadRestore)
            {
                int nr = 0;
                for (int v = 0; v < N; v++)
                {
                    float hw = 0f;
                    for (int ii = 0; ii < WN[v].Length; ii++) { string hn = WN[v][ii]; if (hn == "Head" || hn == "Jaw" || hn == "Neck") hw += WW[v][ii]; }
                    // Vertices with at least HeadRestoreW combined Head, Jaw and Neck weight
                    // revert to their pre-pull positions.
                    if (hw >= HeadRestoreW && (X3r[v] - X3m[v]).sqrMagnitude > 0f) { X3r[v] = X3m[v]; nr++; }
                }
                ClothDbg = ClothDbg + " headrestore " + nr;
            }

            // far and tail are passed to the relax step, and its last report is copied into
            // ClampInfo.
            FefStretchClamp.Relax(X, X3r, F, "squeeze", far, tail);
            ClampInfo = FefStretchClamp.Last;

            SqDiag = DiagRemain(X, X3r, X3m, WN, WW, segH, segT, AB, far, tail, nfroze, cov, pen);

            var res = new FefSqueezeResult { X = X, X3 = X3r, F = F, Far = far, Tail = tail };
            float sum = 0f;
            for (int v = 0; v < N; v++)
            {
                float mm = (X3r[v] - X[v]).magnitude * 100f;
                if (mm > res.MaxMoveCm) res.MaxMoveCm = mm;
                // Only moves above 1e-4 cm count toward Moved and the mean.
                if (mm > 1e-4f) { res.Moved++; sum += mm; }
            }
            res.MeanMoveCm = res.Moved > 0 ? sum / res.Moved : 0f;
            res.Ms = sw.ElapsedMilliseconds;
            // Invariant culture keeps the decimal point independent of the system locale.
            res.Info = $"{N} body verts, {res.Moved} moved, max {res.MaxMoveCm.ToString("0.0", CultureInfo.InvariantCulture)} cm, far {far.Count(f => f)}, tail {tail.Count(f => f)}, cloth pulled {ClothMoved} ({ClothStat}), {res.Ms} ms; " + SqDiag;
            return res;
        }

        /// <summary>
        /// Eight unit directions 45 degrees apart in the horizontal XZ plane.
        /// </summary>
        static Vector3[] BuildDirs8()
        {
            var d = new Vector3[8];
            for (int a = 0; a < 8; a++) d[a] = new Vector3(Mathf.Cos(a * Mathf.PI / 4f), 0f, Mathf.Sin(a * Mathf.PI / 4f));
            return d;
        }
        // "wraps": body within gapCm of the cloth with open space in >=1 of 8 horizontal dirs.
        // Only vertices in vanilla's test population call this. Hoods pass (free space above),
        // pants at girth/hip fail (all 8 dirs blocked because body large there).
        static bool ClothExposed(FefSqBvh ta, Vector3 p, float gapCm)
        {
            Vector3 cp;
            // gapCm is converted to metres for the nearest-point search.
            if (!ta.Nearest(p, gapCm / 100f, out cp)) return false; // not even near the body
            // A single ray from p in any of the eight directions that finds no hit within 3 counts
            // as open space.
            for (int a = 0; a < 8; a++) if (ta.Cast(p, ClothDirs8[a], 3f) < 0f) return true;
            return false;
        }
        // Multi-source BFS ring distance over a cloth neighbor graph: ring 0 from source, capped at max.
        // Unreached verts get 99 so k=1.0 by the time ClothPullPass reads it.
        static int[] ClothRings(int[][] nbr, bool[] src, int max)
        {
            int n = nbr.Length; var ring = new int[n];
            var queue = new List<int>();
            for (int v = 0; v < n; v++) { ring[v] = src[v] ? 0 : 99; if (src[v]) queue.Add(v); }
            for (int lvl = 1; lvl <= max && queue.Count > 0; lvl++)
            {
                var next = new List<int>();
                // A vertex is enqueued only when it improves on its current ring, so each vertex
                // is visited once. With max 2, a source's neighbour gets 1, the next ring gets 2,
                // and everything beyond keeps 99.
                foreach (int u in queue) foreach (int v in nbr[u]) if (ring[v] > lvl) { ring[v] = lvl; next.Add(v); }
                queue = next;
            }
            return ring;
        }
    }
}
