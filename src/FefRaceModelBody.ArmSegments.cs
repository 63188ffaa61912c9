/*
 * Moves each forearm's twist onto a separate helper transform and refits arm gear meshes against
 * the arm bone segments. ApplyForearmTwist sets up its per-arm data once through FaSetup, guarded
 * by m_faTried, and m_faWasOn records whether helpers need resetting when the feature is switched
 * off. DropForearmTwist tears that state down so the next apply sets up again. The Ga helpers
 * describe vertices relative to a bone segment and skin meshes through the current pose. ArmRefit
 * replays queued arm fits from stored vertices, and GaAxialBands shortens narrow arm islands along
 * the segment axis. The static GaWhy holds the reason the last GaCollect call returned null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        private void ApplyForearmTwist()
        {
            // The feature needs both the global RaceModel.ForearmTwist switch and a live m_inst;
            // either missing takes the off path.
            bool on = RaceModel.ForearmTwist && m_inst != null;   // companion to the body
            if (!on)
            {
                // Off: undo the helper rotation.
                if (m_faWasOn && m_fa != null)
                    foreach (var a in m_fa)
                        if (a.Helper != null) a.Helper.localRotation = Quaternion.identity;
                // Clearing the flag makes later off frames skip the reset loop, so helpers are
                // only reset once per switch-off.
                m_faWasOn = false;
                return;
            }
            // Setup runs at most once until DropForearmTwist clears m_faTried, even if it produced
            // no arms.
            if (!m_faTried) FaSetup();
            if (m_fa == null || m_fa.Count == 0) return;
            m_faWasOn = true;

            // These hold the worst value across all arms for this call, not a sum.
            float before = 0f, after = 0f, hand = 0f, skin = 0f;
            foreach (FaArm a in m_fa)
            {
                if (a.Fore == null || a.Hand == null) continue;
                Vector3 v = a.Hand.localPosition;        // wrist offset, bone frame (fixed)
                // A hand sitting on the forearm's origin gives no axis direction, so that arm is
                // skipped rather than normalising a zero vector.
                if (v.sqrMagnitude < 1e-10f) continue;
                v.Normalize();
                Vector3 hp = a.Hand.position;
                Quaternion hr = a.Hand.rotation;
                Quaternion forePre = a.Fore.rotation;
                // Rotation relative to the bind rotation Qb, so the split below measures only the
                // change from bind.
                Quaternion pre = Quaternion.Inverse(a.Qb) * a.Fore.localRotation;
                // Split the arm's bind->pose change into the canonical swing and the
                // twist about the forearm's own axis; the twist goes onto the helper.
                Quaternion twist = FaTwistOf(pre, v, out float before_i);
                // Removing the twist from the canonical rotation leaves the swing the forearm bone
                // itself keeps.
                Quaternion swing = FaCanon(pre) * Quaternion.Inverse(twist);
                a.Fore.localRotation = a.Qb * swing;
                if (a.Helper != null) a.Helper.localRotation = twist;
                // Restore the wrist's world pose.
                a.Hand.SetPositionAndRotation(hp, hr);
                // Re-measures twist about the same axis on the new forearm rotation; before_i and
                // after_i feed the diagnostic fields only.
                FaTwistOf(Quaternion.Inverse(a.Qb) * a.Fore.localRotation, v, out float after_i);
                before = Mathf.Max(before, Mathf.Abs(before_i));
                after = Mathf.Max(after, Mathf.Abs(after_i));
                // Angle between the saved hand rotation and the restored one.
                hand = Mathf.Max(hand, Quaternion.Angle(hr, a.Hand.rotation));
                // Compares the forearm's world rotation before the change with forearm times
                // helper after it, i.e. how far the helper-driven frame drifted from the original.
                if (a.Helper != null) skin = Mathf.Max(skin, Quaternion.Angle(forePre,
                    a.Fore.rotation * a.Helper.localRotation));
            }
            FaTwistBeforeDeg = before;
            FaTwistAfterDeg = after;
            FaHandErrDeg = hand;
            FaSkinErrDeg = skin;
            // Counts calls that reached the per-arm loop, so the stats fields can be read
            // alongside a frame count.
            FaFrames++;
        }

        private void DropForearmTwist()
        {
            if (m_fa != null)
                foreach (var a in m_fa)
                    if (a.Helper != null) Destroy(a.Helper.gameObject);
            // Resetting m_faTried makes the next ApplyForearmTwist call FaSetup again.
            m_fa = null; m_faTried = false; m_faWasOn = false;
        }

        /// <summary>
        /// a[0] is not read. "X mode name" sets the mode override, with "-" clearing it. "X on" or
        /// "X 1" enables the twist, any other second word disables it, and a lone word only reports
        /// the state.
        /// </summary>
        public static string ForearmTwistCommand(string[] a)
        {
            if (a.Length > 2 && a[1].Equals("mode", StringComparison.OrdinalIgnoreCase))
            {
                // "-" is stored as an empty string, which the reply below shows as "none".
                RaceModel.ForearmModeOverride = a[2] == "-" ? "" : a[2].ToLowerInvariant();
                return "ok fatwist mode override " +
                    (RaceModel.ForearmModeOverride == "" ? "none" : RaceModel.ForearmModeOverride)
                    + " (applies to bodies built from now on)";
            }
            if (a.Length > 1)
                RaceModel.ForearmTwist = a[1].Equals("on", StringComparison.OrdinalIgnoreCase)
                    || a[1] == "1";
            return "ok fatwist " + (RaceModel.ForearmTwist ? "ON" : "off")
                + (string.IsNullOrEmpty(RaceModel.ForearmTwistProblem) ? ""
                   : " (" + RaceModel.ForearmTwistProblem + ")");
        }

        /// <summary>
        /// Returns the angle of rad around axis, both first carried through bp, in [0, 2π). u and w
        /// form a frame perpendicular to the axis, so a radial along u gives 0 and one along w
        /// gives π/2. A raw -π/2 is returned as 3π/2.
        /// </summary>
        internal static float GaAngle(Matrix4x4 bp, Vector3 axis, Vector3 rad)
        {
            Vector3 A = bp.MultiplyVector(axis).normalized;
            Vector3 R = bp.MultiplyVector(rad);
            // World up is swapped for forward when the axis is nearly vertical, so the cross
            // product never collapses to zero.
            Vector3 t = Mathf.Abs(A.y) < 0.9f ? Vector3.up : Vector3.forward;
            Vector3 u = Vector3.Cross(A, t).normalized;
            Vector3 w = Vector3.Cross(A, u);
            float a = Mathf.Atan2(Vector3.Dot(R, w), Vector3.Dot(R, u));
            return a < 0f ? a + 2f * Mathf.PI : a;
        }

        // Vertices skinned mostly to one segment: {axial 0..1, angle, radial}.
        private static List<Vector3> GaCollect(Vector3[] V, BoneWeight[] W, string[] boneNames,
            Matrix4x4 bpSeg, Dictionary<string, Vector3> head, int si, out GaAxis ax)
        {
            // GaWhy is static and shared, so it is cleared on every call and only a failing call
            // leaves text in it.
            GaWhy = "";
            ax = null;
            Vector3 H, B;
            if (!head.TryGetValue(GaSegs[si], out H) || !head.TryGetValue(GaTail[si], out B))
            { GaWhy = "bone missing (" + head.Count + " bones)"; return null; }
            Vector3 A = B - H;
            float L = A.magnitude;
            if (L < 1e-4f) { GaWhy = "zero length"; return null; }
            A /= L;
            // ax is filled before the vertex scan, so it is set even when the call still returns
            // null for too few vertices.
            ax = new GaAxis { H = H, A = A, L = L };
            var pts = new List<Vector3>();
            for (int i = 0; i < V.Length; i++)
            {
                BoneWeight bw = W[i];
                // The dominant bone is the one with the largest weight; on ties the lower slot
                // wins because only strictly greater weights replace it.
                int b = bw.boneIndex0;
                float wt = bw.weight0;
                if (bw.weight1 > wt) { b = bw.boneIndex1; wt = bw.weight1; }
                if (bw.weight2 > wt) { b = bw.boneIndex2; wt = bw.weight2; }
                if (bw.weight3 > wt) { b = bw.boneIndex3; wt = bw.weight3; }
                if (b >= boneNames.Length || boneNames[b] != GaSegs[si]) continue;
                Vector3 d = V[i] - H;
                // s is the axial fraction from head (0) to tail (1); with L = 0.3, a vertex 0.15
                // along the axis gives s = 0.5.
                float s = Vector3.Dot(d, A) / L;
                // A small margin past either end keeps vertices that bulge slightly beyond the
                // joints.
                if (s < -0.05f || s >= 1.05f) continue;
                Vector3 rad = d - A * (s * L);
                float rho = rad.magnitude;
                // Vertices on the axis have no meaningful angle, so they are dropped.
                if (rho < 1e-5f) continue;
                pts.Add(new Vector3(s, GaAngle(bpSeg, A, rad), rho));
            }
            if (pts.Count < GaNA) { GaWhy = "segment has " + pts.Count + " vertices"; return null; }
            return pts;
        }

        // Median radius over all angles.
        private static float GaAllMed(List<Vector3> pts)
        {
            var rh = new List<float>();
            foreach (Vector3 p in pts) rh.Add(p.z);
            rh.Sort();
            // For an even count this picks the upper middle value, e.g. index 2 of 4. The list
            // must be non-empty.
            return rh[rh.Count / 2];
        }

        // Median radius in one axial third of [0.1, 0.9]; falls back to all points
        // when the third holds too few.
        private static float GaThirdMedian(List<Vector3> pts, int k)
        {
            var rh = new List<float>();
            foreach (Vector3 p in pts)
                if (p.x >= 0.1f && p.x < 0.9f && Mathf.Min(2, (int)((p.x - 0.1f) / 0.8f * 3f)) == k)
                    rh.Add(p.z);
            if (rh.Count < 4)
            {
                rh.Clear();
                foreach (Vector3 p in pts) rh.Add(p.z);   // never judge on an empty bin
            }
            rh.Sort();
            return rh[rh.Count / 2];
        }

        // Bind-relative head position (mesh space): parent-chain independent.
        private static Dictionary<string, Vector3> GaHeads(SkinnedMeshRenderer r, Mesh m)
        {
            var d = new Dictionary<string, Vector3>();
            Matrix4x4[] bp = m.bindposes;
            Transform[] bones = r.bones;
            // Without a one-to-one bindpose per bone the heads cannot be matched, so an empty map
            // is returned.
            if (bones == null || bp == null || bp.Length != bones.Length) return d;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && !d.ContainsKey(bones[i].name))
                    d[bones[i].name] = bp[i].inverse.GetColumn(3);
            return d;
        }

        // World head positions of the bones in the current pose.
        private static Dictionary<string, Vector3> GaWorldHeads(SkinnedMeshRenderer r)
        {
            var d = new Dictionary<string, Vector3>();
            foreach (Transform t in r.bones)
                if (t != null && !d.ContainsKey(t.name)) d[t.name] = t.position;
            return d;
        }

        // The mesh as the skinner currently puts it: LBS through the CURRENT bone
        // poses.
        private static Vector3[] GaSkinWorld(SkinnedMeshRenderer r, Mesh m,
            Vector3[] V, BoneWeight[] W)
        {
            Transform[] bones = r.bones;
            Matrix4x4[] bp = m.bindposes;
            // localToWorld × bindpose maps a bind-space mesh vertex to its current world position.
            // bindposes must be at least as long as bones.
            Matrix4x4[] bone = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                bone[i] = bones[i] != null ? bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
            var outW = new Vector3[V.Length];
            for (int i = 0; i < V.Length; i++)
            {
                BoneWeight bw = W[i];
                Vector3 sum = Vector3.zero;
                float tot = 0f;
                if (bw.weight0 > 0f && bw.boneIndex0 < bone.Length)
                { sum += bw.weight0 * bone[bw.boneIndex0].MultiplyPoint3x4(V[i]); tot += bw.weight0; }
                if (bw.weight1 > 0f && bw.boneIndex1 < bone.Length)
                { sum += bw.weight1 * bone[bw.boneIndex1].MultiplyPoint3x4(V[i]); tot += bw.weight1; }
                if (bw.weight2 > 0f && bw.boneIndex2 < bone.Length)
                { sum += bw.weight2 * bone[bw.boneIndex2].MultiplyPoint3x4(V[i]); tot += bw.weight2; }
                if (bw.weight3 > 0f && bw.boneIndex3 < bone.Length)
                { sum += bw.weight3 * bone[bw.boneIndex3].MultiplyPoint3x4(V[i]); tot += bw.weight3; }
                // Weights are renormalised over the valid slots; a vertex with no usable weight
                // keeps its unskinned position.
                outW[i] = tot > 0f ? sum / tot : V[i];
            }
            return outW;
        }

        private static string[] GaNames(SkinnedMeshRenderer r)
        {
            Transform[] bones = r.bones;
            var n = new string[bones.Length];
            // Index-aligned with BoneWeight bone indices; null bones become "?" so they never
            // match a real segment name.
            for (int i = 0; i < n.Length; i++) n[i] = bones[i] != null ? bones[i].name : "?";
            return n;
        }

        private void ArmRefit()
        {
            if (!RaceModel.GearArms || m_armPending.Count == 0) return;
            // m_armRefit stays true for the whole replay and is cleared in the finally block even
            // if the loop throws.
            m_armRefit = true;
            try
            {
                foreach (var ent in m_armPending)
                {
                    object[] p = ent.Value;
                    var clone = (Mesh)p[0];
                    try
                    {
                        // Restoring the stored vertices first makes each ArmFit start from the
                        // same input instead of stacking on an earlier fit.
                        clone.vertices = (Vector3[])p[1];
                        FefFitTrace.Snap(clone, "armreset");
                        string log = ArmFit(ent.Key, clone, (Matrix4x4[])p[2], (Transform[])p[3]);
                        RaceModel.LastArmFit = log;
                        RaceModel.ArmFitLog.Add(log);
                        Jotunn.Logger.LogInfo("RaceModel " + log);
                    }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("RaceModel armrefit " + ent.Key.name
                            + " failed: " + e.Message);
                    }
                }
            }
            finally { m_armRefit = false; m_armPending.Clear(); }
        }

        /// <summary>
        /// Finds mesh islands and compresses narrow ones on the arm segments toward their own mean
        /// position along the axis. It edits v (mesh space) and pw (world) in place and returns a
        /// log line.
        /// </summary>
        private static string GaAxialBands(Mesh clone, Vector3[] v, Vector3[] pw,
            Matrix4x4[] PM, int[] dom, GaAxis[] axes,
            Func<int, float> pwl, Dictionary<string, Vector3> vh, List<string> rows)
        {
            int[] tri = clone.triangles;
            int n = v.Length;
            int[] par = new int[n];
            for (int i = 0; i < n; i++) par[i] = i;
            Func<int, int> find = null;
            // Union-find with path halving; each root maps to itself.
            find = (int x) => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
            var bins = new Dictionary<long, int>();
            for (int i = 0; i < n; i++)
            {
                // Positions are quantised to 1/2000 of a unit and hashed, so split seam vertices
                // at the same spot fall into one island.
                long key = Mathf.RoundToInt(v[i].x * 2000f) * 73856093L
                    ^ Mathf.RoundToInt(v[i].y * 2000f) * 19349663L
                    ^ Mathf.RoundToInt(v[i].z * 2000f) * 83492791L;
                int o;
                if (bins.TryGetValue(key, out o)) par[find(i)] = find(o); else bins[key] = i;
            }
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                int a = find(tri[t]), b = find(tri[t + 1]), c = find(tri[t + 2]);
                // b is already a root, so pointing it at a joins the first two corners; c is then
                // joined by its root.
                par[b] = a; par[find(c)] = find(a);
            }
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                List<int> gl;
                if (!groups.TryGetValue(r, out gl)) groups[r] = gl = new List<int>();
                gl.Add(i);
            }
            int bandIslands = 0, bandVerts = 0, nWide = 0;
            var brows = new List<string>();
            var bmem = new List<int>[4];
            var bsum = new float[4];
            var bmn = new float[] { 9f, 9f, 9f, 9f };
            var bmx = new float[] { -9f, -9f, -9f, -9f };
            foreach (KeyValuePair<int, List<int>> g in groups)
            {
                List<int> idx = g.Value;
                // Islands of fewer than three vertices are ignored.
                if (idx.Count < 3) continue;
                var cnt = new int[4];
                int pop = 0;
                foreach (int i in idx)
                    if (dom[i] >= 0) { cnt[dom[i]]++; pop++; }
                if (pop == 0) continue;
                int bd = 1;
                for (int k = 0; k < 4; k++) if (cnt[k] > cnt[bd]) bd = k;
                // Only odd segment indices are treated here, and the island must be at least 80%
                // skinned to its dominant segment. Vertices with dom = -1 count toward neither.
                if (bd % 2 == 0 || cnt[bd] < 0.8f * pop) continue;   // arm islands only
                GaAxis ax = axes[bd];
                if (ax == null) continue;
                float mn = 9f, mx = -9f;
                foreach (int i in idx)
                {
                    // The span uses the current world positions pw projected onto the segment
                    // axis, in units of segment length.
                    float s = Vector3.Dot(pw[i] - ax.H, ax.A) / ax.L;
                    mn = Mathf.Min(mn, s); mx = Mathf.Max(mx, s);
                }
                if (mx - mn > RaceModel.GaBandSpan) { nWide++; continue; }   // whole arm
                if (bmem[bd] == null) bmem[bd] = new List<int>();
                // All qualifying islands of one segment are merged into one member list and share
                // one mean.
                bmem[bd].AddRange(idx);
                foreach (int i in idx)
                {
                    float s = Vector3.Dot(pw[i] - ax.H, ax.A) / ax.L;
                    bsum[bd] += s;
                    bmn[bd] = Mathf.Min(bmn[bd], s); bmx[bd] = Mathf.Max(bmx[bd], s);
                }
            }
            // Only segments 1 and 3 are processed, and each needs at least eight member vertices.
            for (int bd = 1; bd < 4; bd += 2)
            {
                if (bmem[bd] == null || bmem[bd].Count < 8) continue;
                GaAxis ax = axes[bd];
                float pl = pwl(bd);
                Vector3 hh, tt2;
                if (pl <= 0f || !vh.TryGetValue(GaSegs[bd], out hh)
                    || !vh.TryGetValue(GaTail[bd], out tt2)) continue;
                float vL = RaceModel.GaVanillaForeM;
                // k is the vanilla forearm length over this piece's length, clamped to
                // [GaAxialMin, 1]. A piece already no longer than vanilla gives k = 1.
                float k = Mathf.Clamp(vL / pl, RaceModel.GaAxialMin, 1f);
                // Scales above 0.97 count as no change and are only logged.
                if (k > 0.97f) { brows.Add(GaSegs[bd] + " k " + k.ToString("0.00") + " none"); continue; }
                float ax0 = bsum[bd] / bmem[bd].Count;
                foreach (int i in bmem[bd])
                {
                    float s = Vector3.Dot(pw[i] - ax.H, ax.A) / ax.L;
                    // The new fraction is ax0 + (s − ax0)·k. With ax0 = 0.5, s = 0.7 and k = 0.8
                    // it becomes 0.66, a move of −0.04·L along A.
                    Vector3 dd = ax.A * ((ax0 + (s - ax0) * k - s) * ax.L);
                    // PM[i] maps the vertex from mesh to world, so its inverse turns the world
                    // shift into the matching mesh-space shift.
                    v[i] += PM[i].inverse.MultiplyVector(dd);   // preimage = mesh displacement
                    // pw is kept in step so later users of pw see the moved positions.
                    pw[i] += dd;
                }
                bandIslands++; bandVerts += bmem[bd].Count;
                brows.Add(GaSegs[bd] + " n" + bmem[bd].Count + " t " + bmn[bd].ToString("0.00")
                    + ".." + bmx[bd].ToString("0.00") + " ("
                    + ((bmx[bd] - bmn[bd]) * ax.L * 100f).ToString("0.0") + " cm)"
                    + " -> x" + k.ToString("0.00") + " vanillaL " + (vL * 100f).ToString("0.0")
                    + " pieceL " + (pl * 100f).ToString("0.0"));
            }
            // This row is always added, so the returned summary always includes the ": " list.
            brows.Add("wide islands skipped " + nWide);
            return "axial bands " + bandIslands + " (" + bandVerts + " verts"
                + (brows.Count > 0 ? ": " + string.Join(", ", brows.ToArray()) : "") + ")";
        }
    }
}
