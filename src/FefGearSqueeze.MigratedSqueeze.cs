using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>
        /// Self-test for PushRigid on a known scene: a body tube of radius 0.06 along Y, with a
        /// ring, a plate and a strap inside it, all on one bone that runs up Y from the origin. It
        /// returns "ok ..." or "FAIL" followed by each failed check.
        /// </summary>
        public static string PushRigidSelfCheck()
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // body: open tube of radius 0.06 along Y
            for (int ring = 0; ring < 2; ring++)
                for (int k = 0; k < MapA; k++)
                {
                    float a = k * 2f * Mathf.PI / MapA;
                    verts.Add(new Vector3(Mathf.Cos(a) * 0.06f, ring == 0 ? -0.4f : 0.6f, Mathf.Sin(a) * 0.06f));
                }
            for (int k = 0; k < MapA; k++)
            {
                int k2 = (k + 1) % MapA;
                // Each quad between vertex k of the lower ring and vertex k of the upper ring
                // (index MapA + k) becomes two triangles, and k2 wraps the last quad back to
                // vertex 0.
                tris.AddRange(new[] { k, k2, MapA + k, k2, MapA + k2, MapA + k });
            }
            // ring: a band of radius 0.05, inside the body
            var cyl = new List<Vector3>();
            var cylTris = new List<int>();
            for (int ring = 0; ring < 2; ring++)
                for (int k = 0; k < MapA; k++)
                {
                    float a = k * 2f * Mathf.PI / MapA;
                    cyl.Add(new Vector3(Mathf.Cos(a) * 0.05f, Wmin + 0.05f * ring, Mathf.Sin(a) * 0.05f));
                }
            for (int k = 0; k < MapA; k++)
            {
                int k2 = (k + 1) % MapA;
                cylTris.AddRange(new[] { k, k2, MapA + k, k2, MapA + k2, MapA + k });
            }
            // The plate and strap are appended to the ring's arrays, so their triangle indices
            // start at this offset.
            int cylOff = cyl.Count;
            // plate: 5x5 grid at x=0.04
            for (int j = 0; j < 5; j++)
                for (int i = 0; i < 5; i++)
                    cyl.Add(new Vector3(0.04f, 0.2f + Relief * j, Relief * (i - 2)));
            for (int j = 0; j < 4; j++)
                for (int i = 0; i < 4; i++)
                {
                    int q = cylOff + j * 5 + i;
                    // Grid rows are 5 vertices long, so q + 5 is the vertex above q and q + 6 is
                    // the one above and to the right.
                    cylTris.AddRange(new[] { q, q + 1, q + 5, q + 1, q + 6, q + 5 });
                }
            // strap along Y
            int strapOff = cyl.Count;
            for (int i = 0; i < 16; i++) { cyl.Add(new Vector3(0.05f, Fall + 0.02f * i, -0.01f)); cyl.Add(new Vector3(0.05f, Fall + 0.02f * i, Relief)); }
            for (int i = 0; i < 15; i++)
            {
                // The strap stores two vertices per row, so the row stride is 2.
                int q = strapOff + 2 * i;
                cylTris.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 });
            }
            var sSeg = new string[cyl.Count];
            for (int i = 0; i < sSeg.Length; i++) sSeg[i] = "LeftForeArm";
            var bones = new Dictionary<string, BoneInfo> { { "LeftForeArm", new BoneInfo { Head = Vector3.zero, Axis = Vector3.up } } };
            int islands; float move; string rep;
            var isl = new List<PushIsland>();
            var mv = PushRigid(cyl.ToArray(), cylTris.ToArray(), sSeg, verts.ToArray(), tris.ToArray(), bones, out islands, out move, out rep, out isl, "selfcheck");
            int rig = 0; float spread = 0f; string bad = "";
            foreach (var isl2 in isl)
            {
                // Only Ring, Plate and Strap islands must move as rigid bodies. None and Cloth
                // islands may deform.
                if (isl2.Cls == PushClass.None || isl2.Cls == PushClass.Cloth) continue;
                rig++;
                // shape spread: pairwise distance ratios must stay equal through the move
                var v = isl2.Verts; float l0 = -1f;
                for (int a = 0; a < v.Length; a++)
                    for (int b = a + 1; b < v.Length; b++)
                    {
                        float l1 = (cyl[v[a]] - cyl[v[b]]).magnitude;
                        // Coincident vertex pairs would divide by almost zero.
                        if (l1 < 1e-4f) continue;
                        float l2 = (cyl[v[a]] + mv[v[a]] - cyl[v[b]] - mv[v[b]]).magnitude;
                        float r = l2 / l1;
                        // The island's first pair ratio is the reference. A rigid move or a
                        // uniform scale gives every pair the same ratio, so spread is the largest
                        // deviation from it.
                        if (l0 < 0f) { l0 = r; } else { spread = Mathf.Max(spread, Mathf.Abs(r - l0)); }
                    }
            }
            // 9 is only a starting value above any radius in this scene.
            float minR = 9f; foreach (var isl3 in isl)
            {
                if (isl3.Cls != PushClass.Ring) continue;
                // The bone is the Y axis through the origin, so the XZ length is the distance from
                // the axis.
                foreach (int v in isl3.Verts) { var p = cyl[v] + mv[v]; minR = Mathf.Min(minR, new Vector2(p.x, p.z).magnitude); }
            }
            int nRing = isl.Count(x => x.Cls == PushClass.Ring), nPlate = isl.Count(x => x.Cls == PushClass.Plate), nStrap = isl.Count(x => x.Cls == PushClass.Strap);
            if (nRing != 1 || nPlate != 1 || nStrap != 1) bad += " classes ring/plate/strap " + nRing + "/" + nPlate + "/" + nStrap + " (want 1/1/1);";
            if (spread > 0.002f) bad += " shape spread " + spread.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ";";
            // The body has radius 0.06. The small tolerance allows for float error once the ring
            // has been pushed out onto the body.
            if (minR < 0.0599f) bad += " ring radius " + minR.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + " still inside the body;";
            return bad != "" ? "FAIL" + bad : "ok islands " + isl.Count + " rigid " + rig + " spread " + spread.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture) + " ring r " + minR.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Weighted mean of the station ratios: one number for the part.
        public static float RingFitScale(IList<float> ratios, IList<float> weights)
        {
            double num = 0.0, den = 0.0;
            for (int i = 0; i < ratios.Count; i++)
            {
                float w = weights != null && i < weights.Count ? weights[i] : 1f;
                // Negated comparisons also reject NaN. A missing or short weights list counts each
                // ratio with weight 1.
                if (!(ratios[i] > 1e-4f) || !(w > 0f) || float.IsNaN(ratios[i]) || float.IsInfinity(ratios[i])) continue;
                // geometric mean: symmetric around 1, so neither direction has an advantage
                num += w * Math.Log(ratios[i]); den += w;
            }
            // Example: ratios 0.8 and 1.25 with equal weights give exp((ln 0.8 + ln 1.25) / 2) =
            // 1.0. If no ratio is usable the result is the neutral 1.
            return den > 0.0 ? (float)Math.Exp(num / den) : 1f;
        }

        // The headline clamp: cap how far a station strays from its
        // segment scale, so a bad station cannot blow a part up.
        public static float RingFitApplied(float s, float ratio, float adj, out bool clamped)
        {
            clamped = false;
            // Without a usable segment scale (zero, negative or NaN) the ratio passes through
            // unclamped.
            if (!(s > 1e-4f)) return ratio;
            // The clamp acts on the ratio relative to s. Example: s 1.2, ratio 1.5, adj 0.1 gives
            // rel 1.25, capped to 1.1, so the result is 1.32.
            float rel = ratio / s, lo = 1f - adj, hi = 1f + adj;
            if (rel < lo) { rel = lo; clamped = true; }
            else if (rel > hi) { rel = hi; clamped = true; }
            return s * rel;
        }

        // Ratio a pair contributes at station t (0 head .. 1 end):
        // race profile radius over vanilla profile radius.
        internal static float RingFitStation(GirthPair p, float t)
        {
            float vr = ProfAt(p.VProf, t), rr = ProfAt(p.RProf, t);
            // A profile with a hole at t falls back to the pair's whole radii.
            if (vr <= 1e-4f || rr <= 1e-4f) { vr = p.Van != null ? p.Van.R : 0f; rr = p.Race != null ? p.Race.R : 0f; }
            // Zero means this station has no ratio. Callers treat zero as unmeasured.
            return vr > 1e-4f && rr > 1e-4f ? rr / vr : 0f;
        }

        // A leak announced by name: a star note starting with "leak",
        // except the "leak(ext" notes.
        internal static bool RingFitLeaky(GirthPair p)
        {
            return p != null && p.StarNote != null && p.StarNote.StartsWith("leak") && !p.StarNote.StartsWith("leak(ext");
        }

        // A station leaks when the pair announces a leak, or, where both
        // profiles read at t, when the leak profile flags its bin.
        internal static bool RingFitStationLeak(GirthPair p, float t)
        {
            float vr = ProfAt(p.VProf, t), rr = ProfAt(p.RProf, t);
            // Maps t back to a StarProfile bin. The clamp puts values of t outside the bin range
            // onto the end bins.
            if (vr > 1e-4f && rr > 1e-4f) return RingFitLeaky(p) || (p.LeakProf != null && p.LeakProf[Mathf.Clamp(Mathf.FloorToInt((t + Wmin) / Wmin), 0, ProfBins - 1)]);
            return RingFitLeaky(p);
        }

        // Mirror partner by name: LeftShoulder <-> RightShoulder.
        private static string RingFitMirror(string n)
        {
            // Names with neither prefix have no partner, and the mirror guard skips them.
            if (n.StartsWith("Left")) return "Right" + n.Substring(4);
            if (n.StartsWith("Right")) return "Left" + n.Substring(5);
            return null;
        }

        // The mirror guard: when a side and its mirror partner disagree
        // by more than the configured factor (and neither leaks whole),
        // the side takes the thinner side's ratios. Clones are made per
        // pair object, so a pair shared by several members stays shared.
        internal static Dictionary<string, GirthPair> RingFitGuard(Dictionary<string, GirthPair> pairs)
        {
            // Clones are keyed by pair object, so members that shared a pair still share one clone
            // afterwards.
            var map = new Dictionary<GirthPair, GirthPair>();
            var res = new Dictionary<string, GirthPair>();
            foreach (var kv in pairs)
            {
                GirthPair c;
                if (!map.TryGetValue(kv.Value, out c)) { c = kv.Value.Clone(); map[kv.Value] = c; }
                res[kv.Key] = c;
            }
            foreach (var kv in pairs)
            {
                string mk = RingFitMirror(kv.Key);
                GirthPair other;
                // Both names may point at the same pair object. That pair cannot disagree with
                // itself.
                if (mk == null || !pairs.TryGetValue(mk, out other) || other == kv.Value) continue;
                var ours = kv.Value; var theirs = other;
                float big = Mathf.Max(ours.S, theirs.S), small = Mathf.Min(ours.S, theirs.S);
                // The guard reads the original pairs and writes only to the clones, so the order
                // of the dictionary does not change the outcome. Example: S 1.3 against 1.1
                // differs by 0.18, and the guard fires when RingFitSideDiff is below that.
                if (ours.AllLeak || theirs.AllLeak || !(small > 1e-4f) || big / small - 1f <= RingFitSideDiff) continue;
                // The thinner side is trusted, per axis.
                var c = res[kv.Key];
                // Each axis takes its own minimum, so Sl and Sd can come from different sides.
                c.S = Mathf.Min(ours.S, theirs.S);
                c.Sl = Mathf.Min(ours.Sl, theirs.Sl);
                c.Sd = Mathf.Min(ours.Sd, theirs.Sd);
            }
            return res;
        }

        // sq ringfit: one measured scale per detected part, from the
        // stations of all vanilla segments belonging to the part.
        internal static Dictionary<string, GirthPair> RingFitPairs(Vector3[] G, string[] seg, Dictionary<string, GirthPair> input, GirthBone trunk, string piece, out float S, out string log)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            var ratios = new List<float>(); var weights = new List<float>();
            var grpR = new List<float>[] { new List<float>(), new List<float>(), new List<float>() };
            var grpW = new List<float>[] { new List<float>(), new List<float>(), new List<float>() };
            // Guard first, so every station and member below reads the mirror-checked ratios.
            var pairs = RingFitGuard(input);
            var used = new List<int>();
            var groupLeak = new int[3]; // leaking stations per member group (trunk / arms / legs)
            for (int ci0 = 0; ci0 < RingFitChains.Length; ci0++)
            {
                var ch = RingFitChains[ci0];
                bool isTrunk = ch[0] == "TRUNK";
                var cnt = new int[ch.Length];
                // Counts come first, so a segment with fewer than RingFitMinVerts vertices gives
                // no stations at all.
                for (int v = 0; v < G.Length; v++) { int g = Array.IndexOf(ch, seg[v]); if (g >= 0) cnt[g]++; }
                var stations = new List<float>();
                for (int v = 0; v < G.Length; v++)
                {
                    int g = Array.IndexOf(ch, seg[v]);
                    if (g < 0 || cnt[g] < RingFitMinVerts) continue;
                    float t;
                    if (isTrunk)
                    {
                        // A trunk without a usable length puts every vertex at mid-trunk.
                        if (trunk == null || trunk.Len < 1e-4f) t = 0.5f;
                        else t = Vector3.Dot(G[v] - trunk.Head, trunk.Axis) / trunk.Len;
                    }
                    else
                    {
                        GirthPair gp; if (!pairs.TryGetValue(ch[g], out gp) || gp.VLen < 1e-4f) continue;
                        // VAxis is used only when it is roughly unit length.
                        Vector3 ax = gp.VAxis.sqrMagnitude > 0.5f ? gp.VAxis : gp.Axis;
                        t = Vector3.Dot(G[v] - gp.VHead, ax) / gp.VLen;
                    }
                    if (t < 0f || t > 1f) continue;
                    // The integer part is the segment's index in the chain and the fraction is the
                    // position along it. Example: segment 1 at t 0.3 gives 1.3, so sorting orders
                    // stations along the whole chain.
                    stations.Add(g + t);
                }
                if (stations.Count < RingFitMinVerts) continue;
                used.Add(ci0);
                stations.Sort();
                // The 2nd and 98th percentiles trim stray vertices. Example: 101 stations give
                // indices 2 and 98.
                float lo = stations[(int)(0.02f * (stations.Count - 1))], hi = stations[(int)(0.98f * (stations.Count - 1) + 0.5f)];
                sb.Append("  chain " + ch[0] + " verts " + stations.Count + " span " + lo.ToString("0.00", ci) + "-" + hi.ToString("0.00", ci) + " stations:");
                for (int k = 0; k < 5; k++)
                {
                    float st = lo + (hi - lo) * k / 4f;
                    int gi = Mathf.Clamp((int)Mathf.Floor(st), 0, ch.Length - 1);
                    // Keeping t within 0.1..0.9 reads a boundary station such as 2.0 inside
                    // segment 2. The chain end clamps to the last segment at 0.9.
                    float t = Mathf.Clamp(st - gi, 0.1f, 0.9f);
                    float segR = 0f, baseR = 0f;
                    GirthPair segp; // the vanilla pair under this station
                    // Trunk stations always read the Spine pair at mid-bone, whatever their
                    // position.
                    if (pairs.TryGetValue(isTrunk ? "Spine" : ch[gi], out segp)) { baseR = segp.S; segR = isTrunk ? RingFitStation(segp, 0.5f) : RingFitStation(segp, t); }
                    // Outlier cap: a station outside the band around its
                    // segment ratio falls back to the segment ratio.
                    bool capped = false;
                    if (baseR > 1e-4f && (segR < baseR * RingFitStationLo || segR > baseR * RingFitStationHi))
                    {
                        segR = baseR; capped = true;
                    }
                    // The last station is the open tip and gets the open weight.
                    float w = k == 4 ? RingFitOpenWeight : 1f;
                    if (segR <= 0f) { sb.Append(" -"); continue; }
                    // A leaking station is counted for its group, not measured.
                    if ((segp != null && (RingFitStationLeak(segp, isTrunk ? 0.5f : t) || (capped && RingFitLeaky(segp))))) { groupLeak[(ci0 == 0 ? 0 : ci0 <= 2 ? 1 : 2)]++; sb.Append(" " + segR.ToString("0.00", ci) + "L"); continue; }
                    ratios.Add(segR); weights.Add(w);
                    int gr = ci0 == 0 ? 0 : ci0 <= 2 ? 1 : 2;
                    grpR[gr].Add(segR); grpW[gr].Add(w);
                    sb.Append(" " + segR.ToString("0.00", ci) + (capped ? "~" : "") + (k == 4 ? "*" : ""));
                }
                sb.Append("\n");
            }
            // Overall S covers every measured station across groups. Members are clamped against
            // their group scale, not against S.
            S = RingFitScale(ratios, weights);
            var res = new Dictionary<GirthPair, GirthPair>();
            // Members of chains that were not used, and of a trunk chain with no measured
            // stations, keep their input pairs.
            var outMap = new Dictionary<string, GirthPair>(input);
            sb.Insert(0, "RINGFIT " + piece + " S " + S.ToString("0.000", ci) + " (" + ratios.Count + " stations, adjust +-" + RingFitAdjust.ToString("0.00", ci) + "; ~ = fell back to the segment ratio, * = opening)\n");
            // One scale per member group: trunk, arms, legs.
            var grpS = new float[] { RingFitScale(grpR[0], grpW[0]), RingFitScale(grpR[1], grpW[1]), RingFitScale(grpR[2], grpW[2]) };
            bool haveTrunk = grpR[0].Count > 0;
            string[] gnames = { "trunk", "arms", "legs" };
            // A group whose detected stations all leak follows the trunk
            // scale, or stays neutral without one.
            for (int g = 0; g < 3; g++) if (grpR[g].Count == 0 && groupLeak[g] > 0) sb.Append("  group " + gnames[g] + (g == 0 || !haveTrunk ? " neutral" : " follows trunk S " + grpS[0].ToString("0.00", ci)) + " (all stations leak)\n");
            for (int g = 0; g < 3; g++) if (grpR[g].Count > 0) sb.Append(g == 0 ? (haveTrunk ? "  group trunk S " + grpS[0].ToString("0.00", ci) + "\n" : "  group trunk not covered\n") : "  group " + gnames[g] + " S " + grpS[g].ToString("0.00", ci) + "\n");
            foreach (int ci0 in used)
            {
                if (ci0 == 0 && !haveTrunk) continue;
                int g = ci0 == 0 ? 0 : ci0 <= 2 ? 1 : 2;
                // Escalation needs leaking stations and no measured ones. A group with neither
                // gets scale 1 from RingFitScale and is clamped as usual.
                bool escalate = grpR[g].Count == 0 && groupLeak[g] > 0;
                float gs = grpS[g];
                foreach (string m in RingFitMembers[ci0])
                {
                    GirthPair p;
                    if (!pairs.TryGetValue(m, out p)) continue;
                    if (escalate)
                    {
                        GirthPair e;
                        // Clones are keyed by pair, so a pair shared by several members, or
                        // reached from several chains, is set up once. The first chain to reach it
                        // decides its values.
                        if (!res.TryGetValue(p, out e))
                        {
                            e = p.Clone(); res[p] = e;
                            // The whole segment takes the trunk scale (or
                            // stays neutral) on every axis, without offset.
                            float es = g != 0 && haveTrunk ? grpS[0] : 1f;
                            e.S = es; e.Sl = es; e.Sd = es; e.D = Vector3.zero;
                            // The octant keeps the vanilla radii.
                            e.Off = true; e.OffR = p.Van.R; e.OffL = p.Van.Wl; e.OffD = p.Van.Wd;
                        }
                        outMap[m] = e; continue;
                    }
                    GirthPair o;
                    if (!res.TryGetValue(p, out o))
                    {
                        o = p.Clone(); res[p] = o;
                        // The octant keeps the vanilla radii.
                        o.Off = true; o.OffR = p.Van.R; o.OffL = p.Van.Wl; o.OffD = p.Van.Wd;
                        bool cl, cw, cd;
                        // Per axis: the pair's own ratios, clamped around the
                        // group scale. A pair whose stations all leak takes
                        // its clean mirror partner's ratios, else the group scale.
                        float s0 = p.S, sl0 = p.Sl, sd0 = p.Sd; string announced = "";
                        if (p.AllLeak)
                        {
                            string mk = RingFitMirror(m);
                            GirthPair pt;
                            // The mirror partner's ratios come from the guarded pairs and are then
                            // clamped around this group's scale.
                            if (mk != null && pairs.TryGetValue(mk, out pt) && pt != p && !pt.AllLeak) { s0 = pt.S; sl0 = pt.Sl; sd0 = pt.Sd; announced = " (all stations leak: " + mk + " ratio)"; }
                            else { s0 = gs; sl0 = gs; sd0 = gs; announced = " (all stations leak: group scale)"; }
                        }
                        o.S = RingFitApplied(gs, s0, RingFitAdjust, out cl);
                        o.Sl = RingFitApplied(gs, sl0, RingFitAdjust, out cw);
                        o.Sd = RingFitApplied(gs, sd0, RingFitAdjust, out cd);
                        // An isotropic pair uses its overall scale on every axis and shares that
                        // axis's clamp flag.
                        if (!p.Aniso) { o.Sl = o.S; o.Sd = o.S; cw = cd = cl; }
                        sb.Append("  seg " + m + " ratio " + p.S.ToString("0.00", ci) + (p.Aniso ? " (lat " + p.Sl.ToString("0.00", ci) + " dep " + p.Sd.ToString("0.00", ci) + ")" : "") + " applied " + o.S.ToString("0.00", ci) + (p.Aniso ? " (lat " + o.Sl.ToString("0.00", ci) + " dep " + o.Sd.ToString("0.00", ci) + ")" : "") + (cl || cw || cd ? " CLAMPED" : "") + (p.StarRR > 0f ? " | R race " + (p.StarRR * 100f).ToString("0.0", ci) + " van " + (p.StarVR * 100f).ToString("0.0", ci) + " cm ratio " + (p.StarRR / p.StarVR).ToString("0.00", ci) + (p.StarNote != "" ? " " + p.StarNote : "") : "") + announced + "\n");
                    }
                    outMap[m] = o;
                }
            }
            log = sb.ToString();
            return outMap;
        }

        // Radius of the mesh's cross-section in the plane through p0
        // normal to the axis: rays from the axis hit the nearest edge of
        // the triangles cut by the plane. Without a leak the radius is
        // the perimeter of the hit polygon over 2 pi; a ray that misses,
        // or hits far beyond the median, flags the slice as leaking.
        public static StarResult StarRadius(Vector3[] V, int[] tris, Vector3 p0, Vector3 axis)
        {
            Vector3 u, w; PlaneBasis(axis, out u, out w);
            var plane = new float[V.Length];
            for (int i = 0; i < V.Length; i++) plane[i] = Vector3.Dot(V[i] - p0, axis);
            var starts = new List<Vector2>(); var dirs = new List<Vector2>();
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                float d0 = plane[i0], d1 = plane[i1], d2 = plane[i2];
                // A triangle entirely on one side of the plane is not cut. A vertex exactly on the
                // plane counts as the positive side.
                if (d0 >= 0f && d1 >= 0f && d2 >= 0f || d0 < 0f && d1 < 0f && d2 < 0f) continue;
                Vector2 q0 = default(Vector2), q1 = default(Vector2); int cnt = 0;
                for (int e = 0; e < 3 && cnt < 2; e++)
                {
                    int a = e == 0 ? i0 : e == 1 ? i1 : i2, b = e == 0 ? i1 : e == 1 ? i2 : i0;
                    float e0 = plane[a], e1 = plane[b];
                    if (e0 < 0f == e1 < 0f) continue;
                    // Fraction along the edge where the plane is crossed. Example: distances 0.02
                    // and -0.06 give k = 0.25.
                    float k = e0 / (e0 - e1);
                    Vector3 h = V[a] + k * (V[b] - V[a]) - p0;
                    Vector2 p = new Vector2(Vector3.Dot(h, u), Vector3.Dot(h, w));
                    if (cnt == 0) q0 = p; else q1 = p; cnt++;
                }
                // Only triangles cut along two edges give a segment of the cross-section.
                if (cnt == 2) { starts.Add(q0); dirs.Add(q1 - q0); }
            }
            int R = StarRays;
            var d = new float[R]; var pt = new Vector2[R]; int gapped = 0;
            for (int k = 0; k < R; k++)
            {
                float a = 2f * Mathf.PI * k / R;
                Vector2 ray = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float best = float.MaxValue;
                for (int s = 0; s < starts.Count; s++)
                {
                    Vector2 dv = dirs[s];
                    // 2D cross product. A ray parallel to a segment cannot hit it.
                    float den = ray.x * dv.y - ray.y * dv.x;
                    if (Mathf.Abs(den) < 1e-12f) continue;
                    Vector2 sp = starts[s];
                    // These solve ray * rt = sp + ss * dv.
                    float rt = (sp.x * dv.y - sp.y * dv.x) / den; // metres along the ray
                    float ss = (sp.x * ray.y - sp.y * ray.x) / den; // fraction along segment
                    // The lower bound on rt drops hits at the axis itself.
                    if (rt > 1e-5f && ss >= 0f && ss <= 1f && rt < best) best = rt;
                }
                // A missed ray is stored as -1 and counted as a gap.
                if (best == float.MaxValue) { d[k] = -1f; gapped++; }
                else { d[k] = best; pt[k] = ray * best; }
            }
            var res = new StarResult { Rays = R - gapped };
            var vals = d.Where(h => h > 0f).OrderBy(h => h).ToList();
            // With no hits at all, the result returns before any radius is set.
            if (vals.Count == 0) return res;
            // With an even count this is the upper median.
            float med = vals[vals.Count / 2]; int far = 0, mid = 0;
            foreach (float x in vals) { if (x > StarLeakFar * med) far++; if (x > StarLeakMid * med) mid++; }
            // One gap or one very far ray is enough to flag a leak. Moderately far rays flag it
            // only when they exceed StarLeakShare of all rays.
            res.Leak = gapped > 0 || far > 0 || mid > R * StarLeakShare;
            if (!res.Leak)
            {
                float peri = 0f;
                // This path runs only without gaps, so every pt[k] is a real hit. For a circle of
                // radius r this gives slightly less than r, by the chord factor of the ray
                // polygon.
                for (int k = 0; k < R; k++) peri += (pt[(k + 1) % R] - pt[k]).magnitude;
                res.R = peri / (2f * Mathf.PI);
            }
            else
            {
                // Leaking: the median of the rays within the mid factor,
                // else the plain median.
                var low = vals.Where(h => h <= StarLeakMid * med).ToList();
                res.R = low.Count > 0 ? low[low.Count / 2] : med;
            }
            return res;
        }

        // Bone-segment radius: the mean of the radii measured at two
        // cross-sections (half and three quarters along the bone). The
        // bone leaks when either section leaks, all-leaks when both do.
        internal static float StarBoneR(Vector3[] V, int[] tris, GirthBone gb, out bool leak, out bool allLeak)
        {
            leak = false;
            int n = 0;
            allLeak = false;
            float sum = 0f; int m = 0;
            foreach (float f in new[] { 0.5f, 0.75f })
            {
                var s = StarRadius(V, tris, gb.Head + gb.Axis * (gb.Len * f), gb.Axis);
                // Only sections that produced a radius enter the mean. Zero is returned when
                // neither did.
                if (s.R > 0f) { sum += s.R; m++; }
                if (s.Leak) { leak = true; n++; }
            }
            allLeak = n == 2;
            return m > 0 ? sum / m : 0f;
        }

        // A cross-section per bin along the bone: the radius of each
        // station, with its leak flag.
        internal static float[] StarProfile(Vector3[] V, int[] tris, GirthBone gb, out bool[] lk)
        {
            var prof = new float[ProfBins];
            lk = new bool[ProfBins];
            // Bin b sits at b * 0.1 - 0.05 along the bone, kept within 0.05 .. 0.95.
            for (int b = 0; b < ProfBins; b++)
            {
                float t = Mathf.Clamp(b * Wmin - Wmin + 0.05f, 0.05f, 0.95f);
                var s = StarRadius(V, tris, gb.Head + gb.Axis * (gb.Len * t), gb.Axis);
                prof[b] = s.R; lk[b] = s.Leak;
            }
            return prof;
        }

    }
}
