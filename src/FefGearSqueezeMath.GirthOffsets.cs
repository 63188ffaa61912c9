/*
 * Builds per-vertex displacement offsets that refit a van part's mesh to the race body, working
 * from bone-pair girth measurements. TrunkPair measures trunk rings on both skeletons and turns
 * them into a GirthPair holding a centre shift D and scales S, Sl, Sd; PairOffset turns one pair
 * into a single vertex's displacement. GirthOffsets2 blends those per-bone offsets by skin weight,
 * then runs a rigid-cluster pass and a unit pass per welded island, then any enabled fitting
 * passes, all writing into the same off array in order. Static state (SurfW, SurfRace/SurfVan,
 * s_rigidLog, s_asmIsl) is shared with the other passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // Geometry behind the gear squeeze: match a van part's volume to the race body by
    // measuring girth per bone pair and per island, never by whole-mesh bounding boxes.
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>
        /// Measures the trunk ring of race and van and builds their GirthPair, or returns null when
        /// either ring radius is not positive; log is set on both paths.
        /// </summary>
        internal static GirthPair TrunkPair(Vector3[] rV, string[] rSeg, Vector3[] vV, string[] vSeg,
            GirthBone rt, GirthBone vt, out string log)
        {
            var ci = CultureInfo.InvariantCulture;
            // Formats a length times 100 with one decimal, matching the "cm" labels in the log.
            Func<float, string> C = m => (m * 100f).ToString("0.0", ci);
            // Each skeleton gets a basis perpendicular to its own trunk axis, but the pair keeps
            // only the race basis, so later lateral and depth splits use race directions.
            Vector3 U1, W1; PlaneBasis(rt.Axis, out U1, out W1);
            Vector3 U2, W2; PlaneBasis(vt.Axis, out U2, out W2);
            var rr = RingOf(rV, rSeg, "TRUNK", rt, U1, W1);
            var rv = RingOf(vV, vSeg, "TRUNK", vt, U2, W2);
            // The fallback log is written before the null check so a failed pair still reports
            // both vertex counts.
            log = "TRUNK n/a (race n" + rr.N + " van n" + rv.N + ")\n";
            if (rr.R <= 0f || rv.R <= 0f) return null;
            var p = new GirthPair { Race = rr, Van = rv, Axis = rt.Axis, U = U1, W = W1, VanCentre = rv.Centre };
            Vector3 gd = rr.Centre - rv.Centre;
            // Only the part of the centre gap perpendicular to the race trunk axis is kept, so the
            // part slides sideways but never along the trunk.
            p.D = gd - rt.Axis * Vector3.Dot(gd, rt.Axis);
            // Uniform scale is the ring radius ratio, e.g. race R 0.12 over van R 0.10 gives 1.2
            // when that lies inside [GirthMin, GirthSMax].
            p.S = Mathf.Clamp(rr.R / rv.R, GirthMin, GirthSMax);
            p.Aniso = GirthAniso;
            // Lateral and depth ratios fall back to S when anisotropy is off or the van width is
            // below 1e-4, which avoids dividing by a near-zero width.
            p.Sl = p.Aniso && rv.Wl > 1e-4f ? Mathf.Clamp(rr.Wl / rv.Wl, GirthMin, GirthSMax) : p.S;
            p.Sd = p.Aniso && rv.Wd > 1e-4f ? Mathf.Clamp(rr.Wd / rv.Wd, GirthMin, GirthSMax) : p.S;
            // Each scale is pulled toward 1 by GirthMix: with S 1.2 and a mix of 0.5 the result is
            // 1.1, a mix of 0 means no scaling.
            p.S = 1f + GirthMix * (p.S - 1f); p.Sl = 1f + GirthMix * (p.Sl - 1f); p.Sd = 1f + GirthMix * (p.Sd - 1f);
            p.D *= GirthDMix;
            // co and cv are the ring centres' distances from the bone head across the axis; they
            // feed only the log.
            Vector3 co = rr.Centre - rt.Head; co -= rt.Axis * Vector3.Dot(co, rt.Axis);
            Vector3 cv = rv.Centre - vt.Head; cv -= vt.Axis * Vector3.Dot(cv, vt.Axis);
            log = "TRUNK S " + p.S.ToString("0.00", ci) + " (lat " + p.Sl.ToString("0.00", ci) + " dep "
                + p.Sd.ToString("0.00", ci) + ") | race n" + rr.N + " slab " + rr.Lo.ToString("0.00", ci) + "-"
                + rr.Hi.ToString("0.00", ci) + " centreOff " + C(co.magnitude) + " R " + C(rr.R) + " Wl "
                + C(rr.Wl) + " Wd " + C(rr.Wd) + " | van n" + rv.N + " slab " + rv.Lo.ToString("0.00", ci) + "-"
                + rv.Hi.ToString("0.00", ci) + " centreOff " + C(cv.magnitude) + " R " + C(rv.R) + " Wl "
                + C(rv.Wl) + " Wd " + C(rv.Wd) + " | D " + C(p.D.magnitude) + " cm | trunk length race "
                + C(rt.Len) + " van " + C(vt.Len) + "\n";
            return p;
        }

        /// <summary>
        /// Scales the part of a coordinate inside ±half by s and shifts the rest by a constant.
        /// With half 0.05 and s 1.2, a=0.03 gives 0.036 and a=0.08 gives 0.09, so both branches
        /// agree at |a|=half.
        /// </summary>
        internal static float RingOffAx(float a, float half, float s)
        { return Mathf.Abs(a) <= half ? a * s : a + Mathf.Sign(a) * half * (s - 1f); }

        /// <summary>
        /// Returns the displacement (not the new position) for point g under pair p, and reports
        /// the scale it used as sIso.
        /// </summary>
        internal static Vector3 PairOffset(GirthPair p, Vector3 g, out float sIso)
        {
            // Only the offset across the axis is scaled; the axial part of g is dropped so scaling
            // never stretches along the bone.
            Vector3 oc = g - p.VanCentre; oc -= p.Axis * Vector3.Dot(oc, p.Axis);
            Vector3 outp;
            if (p.Off)
            {
                if (p.Aniso)
                {
                    float a = Vector3.Dot(oc, p.U), b = Vector3.Dot(oc, p.W);
                    // U and W are the race basis from TrunkPair; each component is scaled out to
                    // OffL or OffD and shifted beyond that.
                    outp = p.U * RingOffAx(a, p.OffL, p.Sl) + p.W * RingOffAx(b, p.OffD, p.Sd);
                    // The geometric mean stands in for one isotropic scale when lateral and depth
                    // differ.
                    sIso = Mathf.Sqrt(p.Sl * p.Sd);
                }
                else
                {
                    float m = oc.magnitude;
                    // Inside OffR the offset scales by S; beyond it the point gains a fixed push
                    // of OffR·(S-1) along oc, e.g. OffR 0.05, S 1.2 adds 1 cm at any larger
                    // distance. The m<1e-6 guard stops a divide by zero.
                    outp = (m <= p.OffR || m < 1e-6f) ? oc * p.S : oc * (1f + p.OffR * (p.S - 1f) / m);
                    sIso = p.S;
                }
                // Subtracting oc turns the scaled position into a displacement, added to the
                // pair's centre shift.
                return p.D + outp - oc;
            }
            if (p.Aniso)
            {
                float l = Vector3.Dot(oc, p.U), dp = Vector3.Dot(oc, p.W);
                outp = p.U * (l * p.Sl) + p.W * (dp * p.Sd);
                sIso = Mathf.Sqrt(p.Sl * p.Sd);
            }
            else
            {
                outp = oc * p.S; sIso = p.S;
            }
            return p.D + outp - oc;
        }

        // The general emitter: weighted sum of per-bone (D_k + S_k·oc_k) over the skin weights,
        // followed by the per-island passes.
        internal static Vector3[] GirthOffsets2(Vector3[] G, int[] tris, BoneWeight[] W, string[] boneNames,
            Dictionary<string, GirthPair> pairs, out string log)
        {
            // Stores the skin weights in shared static state for passes run later in this call.
            SurfW = W;
            var off = new Vector3[G.Length];
            var sIso = new float[G.Length];
            var ax = new Vector3[G.Length];
            var ci = CultureInfo.InvariantCulture;
            // Per vertex, each of the four bone slots adds its offset scaled by weight and
            // BoneFactor. Slots with no pair or factor 0 add weight but no offset, so they pull
            // the blend toward staying put.
            for (int v = 0; v < G.Length; v++)
            {
                BoneWeight b = W[v];
                Vector3 acc = Vector3.zero, axs = Vector3.zero;
                float tot = 0f, sacc = 0f;
                void Add(int bn, float bp)
                {
                    // Zero weights are skipped entirely, so unused slots do not count toward tot.
                    if (bp <= 0f) return;
                    tot = tot + bp;
                    if (bn < 0 || bn >= boneNames.Length) { sacc = sacc + bp; return; }   // rigid scale
                    if (!pairs.TryGetValue(boneNames[bn], out GirthPair p)) { sacc = sacc + bp; return; }
                    float f = BoneFactor(boneNames[bn]);
                    if (f <= 0f) { sacc = sacc + bp; axs = axs + bp * p.Axis; return; }    // factor 0: rigid
                    // Example: weight 0.75 on a paired bone with f 1, offset (0.01,0,0), sV 1.2,
                    // plus 0.25 on an unpaired bone gives offset (0.0075,0,0) and sIso
                    // 0.75·1.2+0.25 = 1.15.
                    float sV; acc = acc + bp * f * PairOffset(p, G[v], out sV);
                    sacc = sacc + bp * (1f + f * (sV - 1f));
                    axs = axs + bp * p.Axis;
                }
                Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1);
                Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
                // A vertex with no positive weight keeps a zero offset, a scale of 1 and a zero
                // axis. ax stays an unnormalized weighted sum for the island pass to average.
                if (tot > 0f) { off[v] = acc / tot; sIso[v] = sacc / tot; ax[v] = axs; }
                else sIso[v] = 1f;
            }
            // UNIT: per-island similitude. Each connected little mesh is measured in isolation,
            // fitted about its own centre and moved as one piece. A component with
            // diag ≤ GirthUnitCm counts as a UNIT; big islands are left to the per-vertex
            // offsets above.
            int nIslU = 0, vUnit = 0, nBig = 0;
            var isb = new StringBuilder(); s_rigidLog = 0;
            string[] dom = new string[G.Length];
            // Labels each vertex with its heaviest bone; strict > keeps the earlier slot on ties,
            // and an out-of-range index gives "".
            for (int v = 0; v < G.Length; v++)
            {
                BoneWeight b = W[v];
                int a = b.boneIndex0; float w = b.weight0;
                if (b.weight1 > w) { w = b.weight1; a = b.boneIndex1; }
                if (b.weight2 > w) { w = b.weight2; a = b.boneIndex2; }
                if (b.weight3 > w) { w = b.weight3; a = b.boneIndex3; }
                dom[v] = (a >= 0 && a < boneNames.Length) ? boneNames[a] : "";
            }

            // The unit pass, PlaceRigid and all later fitting passes run only when GirthUnit is on
            // with a positive size threshold; otherwise only the skin-blended offsets are
            // returned.
            if (GirthUnit && GirthUnitCm > 0f)
            {
                // Welded seams, not raw verts.
                var comps = WeldIslands(G, tris);
                foreach (int[] isle in comps)
                {
                    // Rigid cluster placement first; islands it fully handled are skipped.
                    bool waistConfig = GirthWaist && (GirthShoulder || GirthBracer);
                    // PlaceRigid runs only for waist plus shoulder or bracer configs. It may write
                    // offsets and still return false, in which case the island falls through to
                    // the unit test below.
                    bool prc = waistConfig && PlaceRigid(G, tris, isle, dom, pairs, off, sIso, isb);
                    if (prc) continue;
                    // Sentinel extremes so the first vertex sets the box.
                    Vector3 gmin = new Vector3(1e9f, 1e9f, 1e9f), gmax = -gmin, gc = Vector3.zero, mv = Vector3.zero;
                    float sS = 0f; Vector3 ax2 = Vector3.zero;
                    foreach (int v in isle) { gmin = Vector3.Min(gmin, G[v]); gmax = Vector3.Max(gmax, G[v]);
                        gc += G[v]; mv += off[v]; sS += sIso[v]; ax2 += ax[v]; }
                    gc /= isle.Length; mv /= isle.Length; sS /= isle.Length;
                    float diag = (gmax - gmin).magnitude * 100f;
                    // The summed bone axes are averaged by direction; an island with no axis
                    // weight uses world up.
                    ax2 = ax2.sqrMagnitude > 1e-8f ? ax2.normalized : Vector3.up;
                    // Islands under 6 vertices are never treated as units and keep their
                    // per-vertex offsets.
                    if (isle.Length >= 6 && diag <= GirthUnitCm)
                    {
                        nIslU++; vUnit += isle.Length;
                        // anisotropic unit: across the mean bone axis by the mean scale,
                        // along it damped by GirthUnitAxial
                        foreach (int v in isle)
                        {
                            Vector3 d = G[v] - gc;
                            float dx = Vector3.Dot(d, ax2);
                            // Each vertex moves by the island's mean offset and is scaled about
                            // the centroid: across the axis by sS-1, along it by
                            // (sS-1)·GirthUnitAxial. With sS 1.1 and axial 0.5, a point 2 cm
                            // across and 2 cm along moves 0.2 cm out and 0.1 cm along.
                            off[v] = mv + (sS - 1f) * (d - ax2 * dx) + (sS - 1f) * GirthUnitAxial * dx * ax2;
                        }
                        // Log lines are capped at ProfBins units and 6 big islands so large meshes
                        // do not flood the log.
                        if (nIslU <= ProfBins) isb.Append("    unit island n" + isle.Length + " diag " + diag.ToString("0.0", ci) + " cm scale " + sS.ToString("0.00", ci) + " move " + (mv.magnitude * 100f).ToString("0.0", ci) + " cm\n");
                    }
                    else
                    {
                        nBig++; if (nBig <= 6) isb.Append("    big island n" + isle.Length + " diag " + diag.ToString("0.0", ci) + " cm (per-vertex)\n");
                    }
                }

                // These passes run in this fixed order, each reading and overwriting the same off
                // array; all but the measure block need GirthRadial2 and both surfaces.
                if (GirthPlateAffine && GirthRadial2 && SurfRace != null && SurfVan != null) isb.Append(PlateAffine(G, comps, off, dom));
                if (GirthStripRigid && GirthRadial2 && SurfRace != null && SurfVan != null) isb.Append(StripRigid(G, comps, off, dom));
                // s_asmIsl is shared static state, emptied each call before AssemblyFit so no
                // islands carry over from an earlier mesh.
                s_asmIsl.Clear();
                if ((GirthAssembly || GirthMeasure || GirthArmFit) && GirthRadial2 && SurfRace != null && SurfVan != null)
                    isb.Append(AssemblyFit(G, comps, off, dom, GirthAssembly));
                if ((GirthArmFit || GirthMeasure) && GirthRadial2 && SurfRace != null && SurfVan != null)
                    isb.Append(ArmPieces(G, comps, off, dom, pairs, GirthArmFit, GirthMeasure));
                if ((GirthStrapFit || GirthMeasure) && GirthRadial2 && SurfRace != null && SurfVan != null)
                    isb.Append(StrapFit(G, comps, off, dom, GirthStrapFit));
                if ((GirthBeltFit || GirthMeasure) && GirthRadial2 && SurfRace != null && SurfVan != null)
                    isb.Append(BeltFit(G, tris, comps, off, dom, GirthBeltFit));
                if (GirthShoulderLift && GirthRadial2 && SurfRace != null && SurfVan != null)
                    isb.Append(ShoulderLift(G, tris, comps, off, dom));
                if (GirthMeasure && SurfRace != null && SurfVan != null)
                {
                    if (GirthShoulderMeasure) isb.Append(ShoulderMeasure(G, tris, comps, off, dom, pairs));
                    isb.Append(StripTxt(G, comps.ToArray(), off, dom));
                    isb.Append(SpreadTxt(G, comps.ToArray(), off, dom));
                    // At most 40 islands of 6 or more vertices are measured.
                    int nm = 0;
                    foreach (int[] isle in comps)
                    {
                        if (isle.Length < 6) continue;
                        if (nm++ >= 40) break;
                        var samp = new List<int>(isle);
                        // dominant bone for the log
                        var cnt = new Dictionary<string, int>();
                        // Counts vertices per dominant bone to name the island's main bone in the
                        // log.
                        foreach (int v in isle) { cnt.TryGetValue(dom[v], out int c0); cnt[dom[v]] = c0 + 1; }
                        string dom0 = ""; int dc = -1;
                        foreach (var kv in cnt) if (kv.Value > dc) { dc = kv.Value; dom0 = kv.Key; }
                        // Clearance is sampled on at most 40 vertices, before (null offsets) and
                        // after offsets against the race surface, and unmoved against the van
                        // surface.
                        var pick = Sample(samp, 40);
                        isb.Append("    MEASURE island n" + isle.Length + " diag " + diagOf(G, isle).ToString("0.0", ci)
                            + " cm dom " + dom0 + " (" + dc + ") | clearance cm race before "
                            + ClearTxt(SurfRace, G, pick, null, Vector3.zero) + " after "
                            + ClearTxt(SurfRace, G, pick, off, Vector3.zero) + " | vanilla "
                            + ClearTxt(SurfVan, G, pick, null, Vector3.zero) + "\n");
                    }
                }
            }
            // The cast makes the StringBuilder join the string through its ToString.
            log = (GirthRadial || GirthMeasure ? RadialProfLog(pairs) : "")
                + "islands: unit " + nIslU + " (" + vUnit + " verts), per-vertex " + nBig + "\n" + (object)isb;
            return off;
        }

        // Rigid placement by domain: welded clusters of shoulder- or forearm-weighted verts are
        // moved as one piece each. True when the island got placed and is small enough to skip
        // the unit pass.
        private static bool PlaceRigid(Vector3[] G, int[] tris, int[] isle, string[] dom,
            Dictionary<string, GirthPair> pairs, Vector3[] off, float[] sIso, StringBuilder sb)
        {
            // A vertex belongs to a cluster only if its dominant bone is in the shoulder set with
            // GirthShoulder on, or in the forearm set with GirthBracer on.
            bool Cls(string cw) { return (GirthShoulder && GirthShoulderBones.Contains(cw)) || (GirthBracer && GirthForeBones.Contains(cw)); }
            var ci = CultureInfo.InvariantCulture;
            // Weld first: split-plane parts ship one mesh per half, so clusters are joined
            // across welded seams instead of per fragment.
            var isleSet = new HashSet<int>(isle);
            // Maps each vertex to the first island vertex with the same WeldKey, so vertices
            // duplicated across seams share one union-find node.
            var rep = new Dictionary<int, int>();
            {
                var rk = new Dictionary<long, int>();
                foreach (int v in isle)
                {
                    long m = WeldKey(G[v]);
                    if (!rk.TryGetValue(m, out int r0)) { rk[m] = v; r0 = v; }
                    rep[v] = r0;
                }
            }
            var par = new Dictionary<int, int>();
            foreach (int v in isle) par[v] = v;
            bool clear = GirthClear && SurfRace != null && SurfVan != null;
            // Union-find with path halving; all keys are island vertices seeded just above.
            int Find(int x) { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; }
            void Uni(int a, int bb)
            {
                if (!Cls(dom[a]) || !Cls(dom[bb])) return;
                // Cluster vertices join only with the same dominant bone, except in clearance
                // mode, where any two shoulder bones may merge.
                if (dom[a] != dom[bb] && !(clear && GirthShoulderBones.Contains(dom[a]) && GirthShoulderBones.Contains(dom[bb]))) return;
                int ra = Find(rep[a]), rb = Find(rep[bb]);
                if (ra != rb) par[ra] = rb;
            }
            // Linking a-b and b-c is enough to join all three corners; triangles whose first
            // corner is outside the island are skipped.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b2 = tris[t + 1], c = tris[t + 2];
                if (!isleSet.Contains(a)) continue;
                Uni(a, b2); Uni(b2, c);
            }
            var g2 = new Dictionary<int, List<int>>();
            foreach (int v in isle)
            {
                if (!Cls(dom[v])) continue;
                int r = Find(rep[v]);
                if (!g2.TryGetValue(r, out var l)) { l = new List<int>(); g2[r] = l; }
                l.Add(v);
            }
            int vRig = 0; bool scaledOne = false;
            var spared = new List<int>();            // plate verts for the perimeter strap
            foreach (var kv in g2)
            {
                var mp = kv.Value;
                // Clusters under 6 vertices are left untouched.
                if (mp.Count < 6) continue;
                string dc = dom[mp[0]];
                // A merged shoulder cluster is named by its most frequent bone rather than its
                // first vertex's bone.
                if (clear && GirthShoulderBones.Contains(dc))
                {
                    var dcn = new Dictionary<string, int>();
                    foreach (int v in mp)
                    {
                        dcn.TryGetValue(dom[v], out int c0);
                        dcn[dom[v]] = c0 + 1;
                    }
                    int dm = -1;
                    foreach (var keyValuePair in dcn)
                        if (keyValuePair.Value > dm)
                        {
                            dm = keyValuePair.Value;
                            dc = keyValuePair.Key;
                        }
                }
                Vector3 mc = Vector3.zero; Vector3 mn = new Vector3(1e9f, 1e9f, 1e9f), mx2 = -mn;
                foreach (int v in mp) { mc += G[v]; mn = Vector3.Min(mn, G[v]); mx2 = Vector3.Max(mx2, G[v]); }
                mc /= mp.Count; Vector3 ex = mx2 - mn; float diag = ex.magnitude * 100f;
                // nipple is true for clusters whose bone is in the forearm set.
                bool nipple = GirthForeBones.Contains(dc);
                bool hasPair = pairs.TryGetValue(dc, out GirthPair gp);
                if (!hasPair && clear && !nipple && pairs.TryGetValue(dc.Replace("Shoulder", "Arm"), out gp))
                    hasPair = true;   // shoulder clusters fall back to their arm's pair
                bool radial = GirthRadial && !nipple;
                if (radial && !hasPair && pairs.TryGetValue(dc.Replace("Shoulder", "Arm"), out gp))
                    hasPair = true;
                string extra;
                // When no pair was found yet, the lookup here tries the Arm name and overwrites
                // gp. The last RadialPlace2 argument is true for non-shoulder bones; scaledOne
                // schedules island smoothing.
                if (GirthRadial2 && !nipple && (hasPair || pairs.TryGetValue(dc.Replace("Shoulder", "Arm"), out gp))
                    && gp.Chain != null && SurfRace != null && SurfVan != null)
                {
                    extra = RadialPlace2(G, mp, gp.Chain, off, !dc.Contains("Shoulder"));
                    vRig += mp.Count;
                    scaledOne = true;
                }
                else if (radial && hasPair)
                {
                    extra = RadialPlace(G, mp, gp, dc.Contains("Shoulder"), off);
                    vRig += mp.Count;
                }
                else if (!hasPair && (!clear || nipple)) extra = "no pair";
                else if (!nipple && diag > (clear ? GirthClearMaxCm : GirthClusterCm)) extra = "too big, left";
                else if (nipple)
                {
                    // bracer sleeve: scale about the pair axis by the race/van ring ratio at
                    // this station, grow only
                    float tv = Vector3.Dot(mc - gp.VHead, gp.Axis) / Mathf.Max(gp.VLen, 1e-4f);
                    // The station tv is the centroid's position along the van bone as a fraction
                    // of VLen. A zero van profile falls back to the van ring radius, and if that
                    // is also tiny, to the pair scale.
                    float rVan = ProfAt(gp.VProf, tv), rRace = ProfAt(gp.RProf, tv);
                    if (rVan <= 1e-4f) rVan = gp.Van.R;
                    // Clamping to at least 1 means the sleeve only grows: race 4.4 cm over van 4.0
                    // cm gives 1.1, but race smaller than van gives 1.
                    float s = rVan > 1e-4f && rRace > 1e-4f ? Mathf.Clamp(rRace / rVan, 1f, GirthSMax) : Mathf.Clamp(gp.S, 1f, GirthSMax);
                    s = 1f + GirthBracerMix * (s - 1f);
                    foreach (int v in mp)
                    {
                        Vector3 oc = G[v] - gp.VanCentre; oc -= gp.Axis * Vector3.Dot(oc, gp.Axis);
                        // The whole sleeve gets the centre shift plus radial growth about the van
                        // axis.
                        off[v] = gp.D + (s - 1f) * oc;
                    }
                    vRig += mp.Count;
                    extra = "bracer station " + tv.ToString("0.00", ci) + " r van "
                        + (rVan * 100f).ToString("0.0", ci) + " race " + (rRace * 100f).ToString("0.0", ci)
                        + " scale " + s.ToString("0.00", ci);
                }
                else
                {
                    // PLATE piece: moved as one rigid piece about its own centroid
                    Vector3 plMove; bool cleared = false;
                    // The plate's own size factor, grow-only and capped at GirthPlateS, with 1
                    // when no pair is known.
                    float sz = Mathf.Clamp(hasPair ? gp.S : 1f, 1f, GirthPlateS);
                    if (clear)
                    {
                        Vector3 vcc = Vector3.zero;
                        var pp = Sample(mp, 40);
                        var vgP = new List<float>();
                        // Samples at most 40 vertices for signed distance to the van shell,
                        // summing the surface normals.
                        foreach (int v in pp) { vgP.Add(SurfVan.Signed(G[v], out Vector3 pn)); vcc += pn; }
                        // The target gap is the Fall quantile of those distances, clamped to 0.2–6
                        // cm.
                        float ty = Mathf.Clamp(Q(vgP, Fall), 0.002f, 0.06f);         // van shell to grip (q25)
                        // The summed normal is used only if it averages over 0.2 per sample, i.e.
                        // the normals roughly agree; otherwise the plate is pushed along world up.
                        Vector3 vt = vcc.magnitude > 0.2f * pp.Count ? vcc.normalized : Vector3.up;
                        float sc = 1f;
                        Vector3 bd = Vector3.zero, bctr = Vector3.zero, bax = Vector3.up;
                        // With the defaults (sc 1, zero bd) Scale yields no offset, so an unpaired
                        // plate is only shifted.
                        Vector3 Scale(int v) { Vector3 oc = G[v] - bctr; oc -= bax * Vector3.Dot(oc, bax); return bd + (sc - 1f) * oc; }
                        if (hasPair)
                        {
                            // across-bone scale by the race/van ring ratio at this station
                            float tv = Vector3.Dot(mc - gp.VHead, gp.Axis) / Mathf.Max(gp.VLen, 1e-4f);
                            float rVan = ProfAt(gp.VProf, tv), rRace = ProfAt(gp.RProf, tv);
                            if (rVan <= 1e-4f) rVan = gp.Van.R;
                            sc = rVan > 1e-4f && rRace > 1e-4f ? Mathf.Clamp(rRace / rVan, 1f, GirthSMax) : Mathf.Clamp(gp.S, 1f, GirthSMax);
                            sc = 1f + GirthClearMix * (sc - 1f);
                            bd = gp.D; bctr = gp.VanCentre; bax = gp.Axis;
                            // With a pair the across-bone scale replaces the rigid size factor.
                            sz = 1f;
                        }
                        var moved = new List<Vector3>();
                        foreach (int v in pp) moved.Add(G[v] + Scale(v));
                        // ClearShift picks the move along vt applied after scaling, from the
                        // sampled moved positions and the target gap.
                        float shift = ClearShift(moved, vt, ty, 0.45f);
                        plMove = vt * shift;
                        // Clearance offsets are final here; cleared skips the rigid size step
                        // below.
                        foreach (int v in mp) off[v] = Scale(v) + plMove;
                        extra = "plate clearance: target " + (ty * 100f).ToString("0.0", ci)
                            + " cm (van q25), across-bone scale " + sc.ToString("0.00", ci)
                            + ", then moved " + (shift * 100f).ToString("0.0", ci) + " cm along van normal ("
                            + vt.x.ToString("0.00", ci) + "," + vt.y.ToString("0.00", ci) + "," + vt.z.ToString("0.00", ci) + ")";
                        cleared = true;
                    }
                    else
                    {
                        Vector3 pcen = mc - gp.VanCentre; pcen -= gp.Axis * Vector3.Dot(pcen, gp.Axis);
                        // Outward push is the ring radius gain mixed by GirthPlateMix and capped
                        // at (GirthSMax-1)·van R: race 0.12, van 0.10, mix 0.5 gives 1 cm.
                        float sh = GirthPlateMix * Mathf.Clamp(gp.Race.R - gp.Van.R, 0f, (GirthSMax - 1f) * gp.Van.R);
                        plMove = gp.D;
                        // Plates within 0.3 van radii of the axis get no push, since their outward
                        // direction is poorly defined there.
                        if (pcen.magnitude > 0.3f * gp.Van.R) plMove += pcen.normalized * sh;
                        extra = "plate move " + (plMove.magnitude * 100f).ToString("0.0", ci) + " cm (ring out " + (sh * 100f).ToString("0.0", ci) + ") size " + sz.ToString("0.00", ci);
                    }
                    // Rigid move plus a uniform scale about the plate's own centroid.
                    if (!cleared)
                        foreach (int v in mp)
                            off[v] = plMove + (sz - 1f) * (G[v] - mc);
                    vRig += mp.Count;
                    // Plate vertices are gathered for the strap pass that follows the loop.
                    spared.AddRange(mp);
                }
                if (GirthMeasure && SurfRace != null && SurfVan != null && !nipple)
                    extra = extra + " || " + MeasureTxt(G, mp, off, dom, mc, hasPair ? gp : null);
                // s_rigidLog is reset once per GirthOffsets2 call, so these caps count across all
                // islands, not per island.
                if (s_rigidLog++ < 40) sb.Append("    cluster " + dc + " n" + mp.Count + " diag " + diag.ToString("0.0", ci) + " cm: " + extra + "\n");
            }
            // In clearance mode the spared plate vertices are passed to Strap once all clusters
            // are placed.
            if (clear && spared.Count > 0) Strap(G, tris, isle, rep, spared, off);
            // Smoothing runs only if at least one cluster went through RadialPlace2.
            if (scaledOne)
            {
                string st = SmoothIsland(G, tris, isle, rep, off, out float _, out float _);
                if (s_rigidLog++ < 60) sb.Append("    island n" + isle.Length + " " + st + "\n");
            }
            // The island is skipped by the unit pass only if some cluster was placed and it is
            // under 6 vertices or within GirthUnitCm.
            return vRig > 0 && (isle.Length < 6 || diagOf(G, isle) <= GirthUnitCm);
        }

        /// <summary>
        /// Bounding-box diagonal of the island's vertices, times 100 as in the logs.
        /// </summary>
        static float diagOf(Vector3[] G, int[] isle)
        {
            Vector3 mn = new Vector3(1e9f, 1e9f, 1e9f), mx = -mn;
            foreach (int v in isle) { mn = Vector3.Min(mn, G[v]); mx = Vector3.Max(mx, G[v]); }
            return (mx - mn).magnitude * 100f;
        }
    }
}
