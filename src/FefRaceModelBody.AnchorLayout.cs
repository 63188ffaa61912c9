using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns the box centre. With no points the side is 0 and the centre is zero.
        /// </summary>
        static Vector3 GfBoxSide(IEnumerable<Vector3> pts, out float side)
        {
            // mx starts at -MaxValue, so the first point sets both bounds.
            Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
            bool any = false;
            foreach (Vector3 p in pts)
            {
                mn = Vector3.Min(mn, p);
                mx = Vector3.Max(mx, p);
                any = true;
            }
            if (!any)
            {
                side = 0f;
                return Vector3.zero;
            }
            // the enclosing cube: largest extent over all three axes, not the diagonal
            side = Mathf.Max(mx.x - mn.x, Mathf.Max(mx.y - mn.y, mx.z - mn.z));
            return (mn + mx) * 0.5f;
        }

        /// <summary>
        /// Per vertex: how far (in cm) the vanilla vertex sits outside the vanilla bone surface, measured at the
        /// race cell of the dominant bone. NaN where the bone has no usable race and vanilla surface.
        /// </summary>
        static float[] GfAnchorCv0(Vector3[] verts, Vector3[] origV, Transform[] bones, BoneWeight[] bw,
            GfBone[] gf, GfBone[] gv, Matrix4x4[] nb, Matrix4x4[] obp, float[] unitScale)
        {
            var cv0 = new float[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // Stays NaN for vertices whose dominant bone lacks a usable race or vanilla
                // surface, or when the vanilla array length differs.
                cv0[i] = float.NaN;
                int b = bw[i].boneIndex0;
                if (b >= bones.Length || gf[b] == null || !gf[b].Valid || gv == null || gv[b] == null
                    || !gv[b].HasVan || !gf[b].HasVan || origV.Length != verts.Length) continue;
                var G = gf[b];
                GfCell(G, nb[b].MultiplyPoint3x4(verts[i]), out float aR, out float fR, out float rR);
                // A zero race radius gives no surface to measure against.
                if (rR <= 1e-6f) continue;
                // Bone units to cm: unitScale 0.01 gives 1 cm per bone unit.
                float unitCm = 100f * unitScale[b];
                GfCell(gv[b], obp[b].MultiplyPoint3x4(origV[i]), out float aV, out float fV, out float rV);
                GfSurfPair(G, aR, fR, gv[b], aV, fV, unitCm, out _, out float r0V, out _);
                cv0[i] = (rV - r0V) * unitCm;
            }
            return cv0;
        }

        /// <summary>
        /// Anchor classification by the body: connected components large enough form the body; everything else
        /// hangs. Hanging window groups are collected into chains, and a chain is RIGID when its enclosing-cube
        /// side is at most <see cref="RaceModel.GfAnchorRigidFrac"/> of the whole body's.
        /// </summary>
        internal static GfAnchorPlan GfAnchorLayout(Vector3[] verts, Vector3[] origV, int[] tris, float[] cv0,
            float hangCm, float thickCm)
        {
            int n = verts.Length;
            var R = new GfAnchorPlan();
            R.Hang = new bool[n];
            R.Group = new int[n];
            R.CvAdj = new float[n];
            GfBoxSide(verts, out float bodySide);                  // the body's enclosing-cube side
            GfBoxSide(origV.Length == n ? origV : verts, out float bodySideRest);
            // The weld step is 1e-4 of the body's cube side, so a body 2 units across welds at
            // 0.0002 units (welD 5000). Vertices rounding to the same cell form one window, which
            // joins seam duplicates that share no triangle. The 1e-9 floor keeps a zero-size body
            // from dividing by zero.
            float welD = 1f / Mathf.Max(1e-9f, bodySide * 1e-4f);
            var winIdx = new int[n];
            var winDict = new Dictionary<(long, long, long), int>();
            int nWin = 0;
            for (int i = 0; i < n; i++)
            {
                var key = ((long)Mathf.Round(verts[i].x * welD),
                           (long)Mathf.Round(verts[i].y * welD),
                           (long)Mathf.Round(verts[i].z * welD));
                if (!winDict.TryGetValue(key, out int w)) winDict[key] = w = nWin++;
                winIdx[i] = w;
            }
            int[] par = new int[nWin];
            for (int w = 0; w < nWin; w++) par[w] = w;
            int RootOf(int x)
            {
                // Path halving keeps the union-find trees shallow.
                while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; }
                return x;
            }
            // A trailing index count that is not a multiple of three is ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int w0 = winIdx[tris[t + k]], w1 = winIdx[tris[t + (k + 1) % 3]];
                    if (w0 != w1) par[RootOf(w0)] = RootOf(w1);
                }
            // group members (window index per vertex) and group boxes
            var memb = new Dictionary<int, HashSet<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = RootOf(winIdx[i]);
                if (!memb.TryGetValue(r, out var s)) memb[r] = s = new HashSet<int>();
                s.Add(winIdx[i]);
            }
            var gMin = new Dictionary<int, Vector3>();
            var gMax = new Dictionary<int, Vector3>();
            // Group boxes use the vanilla positions whenever they match the mesh in length, else
            // the current ones.
            Vector3[] source = origV.Length == n ? origV : verts;
            for (int i = 0; i < n; i++)
            {
                int r = RootOf(winIdx[i]);
                gMin[r] = gMin.TryGetValue(r, out var cur) ? Vector3.Min(cur, source[i]) : source[i];
                gMax[r] = gMax.TryGetValue(r, out var cx) ? Vector3.Max(cx, source[i]) : source[i];
            }
            // components the body must stay inside: at least GfAnchorBodyMin windows AND a cube-side of at least
            // GfAnchorBodyFrac of the body's
            var bodyComps = new HashSet<int>();
            foreach (var kv in memb)
            {
                var d = gMax[kv.Key] - gMin[kv.Key];
                float side = Mathf.Max(d.x, Mathf.Max(d.y, d.z));
                // The count is of windows, not vertices, so seam duplicates count once.
                if (kv.Value.Count >= RaceModel.GfAnchorBodyMin && side >= RaceModel.GfAnchorBodyFrac * bodySideRest)
                    bodyComps.Add(kv.Key);
            }
            R.Comps = memb.Count;
            R.BodyComps = bodyComps.Count;
            // hanging = window not in a body component OR (cv0 known AND cv0 > hangCm)
            for (int i = 0; i < n; i++)
                R.Hang[i] = !bodyComps.Contains(RootOf(winIdx[i])) || (!float.IsNaN(cv0[i]) && cv0[i] > hangCm);
            // a whole window group hangs or none of it: any hanging vertex of a window makes the whole window hang
            var hangWin = new bool[nWin];
            for (int i = 0; i < n; i++)
                if (R.Hang[i]) hangWin[winIdx[i]] = true;
            // Hanging is per window, so seam duplicates in one window always agree.
            for (int i = 0; i < n; i++) R.Hang[i] = hangWin[winIdx[i]];
            // the chains are contiguous adjacency runs of hanging windows
            var gpar = new int[nWin];
            for (int w = 0; w < nWin; w++) gpar[w] = w;
            int GroupRootOf(int x)
            {
                while (gpar[x] != x) { gpar[x] = gpar[gpar[x]]; x = gpar[x]; }
                return x;
            }
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int w0 = winIdx[tris[t + k]], w1 = winIdx[tris[t + (k + 1) % 3]];
                    // Chains join only across edges whose two windows both hang, so one body
                    // component may hold several separate chains.
                    if (w0 != w1 && hangWin[w0] && hangWin[w1])
                        gpar[GroupRootOf(w0)] = GroupRootOf(w1);
                }
            var chainOf = new Dictionary<int, int>();
            var chains = new List<List<int>>();
            for (int i = 0; i < n; i++)
            {
                // Body vertices get group -1; hanging vertices get a chain index in first-seen
                // vertex order.
                if (!R.Hang[i]) { R.Group[i] = -1; continue; }
                int r = GroupRootOf(winIdx[i]);
                if (!chainOf.TryGetValue(r, out int g))
                { chainOf[r] = g = chains.Count; chains.Add(new List<int>()); }
                R.Group[i] = g;
                chains[g].Add(i);
                R.HangVerts++;
            }
            R.GroupVerts = chains.ToArray();
            // shared rule: RIGID = the group's enclosing-cube (largest-extent) side <= GfAnchorRigidFrac of the body's
            R.Rigid = new bool[chains.Count];
            R.Ring = new bool[chains.Count];
            R.SideFrac = new float[chains.Count];
            int nRigid = 0;
            for (int g = 0; g < chains.Count; g++)
            {
                GfBoxSide(chains[g].Select(i => verts[i]), out float side);
                // The chain side is taken from the current vertices but compared against the rest
                // body side.
                R.Rigid[g] = side <= RaceModel.GfAnchorRigidFrac * bodySideRest;
                if (R.Rigid[g]) nRigid++;
                // SideFrac is 0 when the rest body has no size.
                R.SideFrac[g] = bodySideRest > 1e-9f ? side / bodySideRest : 0f;
            }
            var bodyVs = new List<int>();
            for (int i = 0; i < n; i++) if (!R.Hang[i]) bodyVs.Add(i);
            R.BodyVerts = bodyVs.Count;
            float layerRest = RaceModel.GfAnchorLayerFrac * bodySide;
            float r2Rest = layerRest * layerRest;
            // Hanging vertices and vertices without cv0 keep this value: cv0 capped at hangCm, or
            // NaN.
            for (int i = 0; i < n; i++) R.CvAdj[i] = float.IsNaN(cv0[i]) ? float.NaN : Mathf.Min(cv0[i], hangCm);
            foreach (int i in bodyVs)
            {
                if (float.IsNaN(cv0[i])) continue;
                float c0 = cv0[i];
                foreach (int j in bodyVs)
                {
                    if (!float.IsNaN(cv0[j]) && cv0[j] < c0)
                        if ((verts[j] - verts[i]).sqrMagnitude <= r2Rest) c0 = cv0[j];
                }
                // Caps how far a body vertex may sit outside the lowest cv0 within layerRest
                // (itself included) at thickCm. With cv0 3, a neighbour at 0.5 and thickCm 1, the
                // result is 1.5. This pass compares every body vertex with every other, so its
                // cost grows with the square of the body vertex count.
                R.CvAdj[i] = c0 + Mathf.Min(cv0[i] - c0, thickCm);
            }
            R.Text = $"components {R.Comps} (mail body {R.BodyComps}), mail body vertices {R.BodyVerts}, " +
                     $"hanging/rigid vertices {R.HangVerts} in {chains.Count} groups ({nRigid} rigid, {chains.Count - nRigid} big)";
            return R;
        }

        /// <summary>
        /// The group's anchor displacement from its dominant bone: compares the race and vanilla bone surfaces at
        /// the group's point (along fraction x*1.5 - 0.25, clamped to the joint). When the race surface is not
        /// outside the vanilla one the group stays put (zero move); otherwise the point is placed the vanilla
        /// radial offset past the race surface and the move is returned in mesh space. Null when no usable bone.
        /// </summary>
        static Vector3? GfAnchorBoneDisp(List<int> vs, int gi, Vector3[] verts, Vector3[] origV,
            Transform[] bones, BoneWeight[] bw, GfBone[] gf, GfBone[] gv, Matrix4x4[] nb, Matrix4x4[] obp,
            Matrix4x4[] bpInv, float[] unitScale, List<string> log)
        {
            var wb = new Dictionary<int, float>();
            var cen = Vector3.zero;
            foreach (int i in vs)
            {
                cen += verts[i];
                var w = bw[i];
                int[] bi = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                for (int k = 0; k < 4; k++)
                    if (ws[k] > 0f && bi[k] < bones.Length)
                        wb[bi[k]] = (wb.TryGetValue(bi[k], out var c) ? c : 0f) + ws[k];
            }
            cen /= vs.Count;
            int b = -1;
            float bwv = 0f;
            // Dominance is the summed skin weight over all group vertices, counting only bones
            // with both race and vanilla surfaces.
            foreach (var kv in wb)                             // the group's dominant surface-bearing bone
                if (kv.Value > bwv && gf[kv.Key] != null && gf[kv.Key].Valid && gf[kv.Key].HasVan && gv != null && gv[kv.Key] != null && gv[kv.Key].HasVan)
                    { bwv = kv.Value; b = kv.Key; }
            if (b < 0)
            {
                log.Add($"  group {gi} ({vs.Count} verts): no usable dominant bone, mail-spot fallback");
                return null;
            }
            // the group vertex closest to its centre: a point inside the group
            int rep = vs[0];
            float best = float.MaxValue;
            foreach (int i in vs) { var d = verts[i] - cen; float q = d.sqrMagnitude; if (q < best) { best = q; rep = i; } }
            var G = gf[b];
            var P = nb[b].MultiplyPoint3x4(verts[rep]);
            GfCell(G, P, out float aR, out float fR, out float rR);      // the group's race cell: along / face angle / radius
            float unitCm = 100f * unitScale[b];
            var V = gv[b];
            var Pv = obp[b].MultiplyPoint3x4(origV[rep]);
            GfCell(V, Pv, out float aV, out float fV, out float rV);     // the same point's vanilla cell on the vanilla surface
            // An aV of 0.5 stays 0.5, 0 gives -0.25 (clamped to 0) and 0.9 gives 1.1 (clamped to
            // 1).
            float widthFrac = aV * 1.5f - 0.25f;                // the group's along fraction (vanilla), before clamping
            float a = Mathf.Clamp01(widthFrac);
            // Maps the clamped fraction back onto the vanilla along scale: a 0 gives 1/6 and a 1
            // gives 5/6, so aFar equals aV only when aV lies between those two.
            float aFar = (a + 0.25f) / 1.5f;
            GfSurfPair(G, aFar, fV, V, aV, fV, unitCm, out float rIn, out float r0V, out _);
            float deltaCm = rV - r0V;                           // the vanilla outward placement at the group point
            // Compared in bone units; no move is made when the race surface is at or inside the
            // vanilla one.
            if (rIn <= r0V)                                     // the group compacts toward the bone: no pull point
            {
                log.Add($"  group {gi} ({vs.Count} verts): kept vanilla (race surface inside: race " +
                        $"{rIn * unitCm:0.0} cm <= vanilla {r0V * unitCm:0.0} cm at the group's position), no move");
                return Vector3.zero;
            }
            float along = a * G.Len;                            // the along coordinate from the clamped fraction
            var outV = Mathf.Cos(fV) * G.E1 + Mathf.Sin(fV) * G.E2;
            // The radius never drops below the representative's current race radius rR, so the
            // anchor never pulls a group toward the axis.
            var target = G.Axis * along + outV * Mathf.Max(rIn + deltaCm, rR);
            var dir = target - P;
            float diff = dir.magnitude;
            // rest-space target -> mesh space through the inverse bindpose, as a move of the representative vertex
            var skinned = bpInv[b].MultiplyPoint3x4(target) - verts[rep];
            float wantedC = diff * unitCm;
            float gotC = (bones[b].localToWorldMatrix * nb[b]).MultiplyVector(skinned).magnitude * 100f;
            // Moves whose world length differs from the surface displacement by more than 10% are
            // counted and rescaled to the wanted length; a near-zero world move is left unscaled.
            if (wantedC > 1e-3f && Mathf.Abs(gotC - wantedC) > 0.1f * wantedC)
            {
                RaceModel.LastAnchorScaleMismatch++;
                log.Add($"GFANCHOR SCALE MISMATCH group {gi}: surface displacement {wantedC:0.00} cm, applied world " +
                        $"move {gotC:0.00} cm (mesh-unit move {skinned.magnitude:0.0000}), rescaled x{(gotC > 1e-6f ? wantedC / gotC : 0f):0.0}");
                if (gotC > 1e-6f) skinned *= wantedC / gotC;
            }
            log.Add($"  group {gi} ({vs.Count} verts): dominant bone {bones[b].name}, along fraction (vanilla) " +
                    $"{widthFrac:0.00}, placed fraction {a:0.00}{(widthFrac != a ? " (clamped to the joint)" : "")}, radial offset " +
                    $"{deltaCm * unitCm:0.0} cm (race surface {rIn * unitCm:0.0}, vanilla {r0V * unitCm:0.0}), move " +
                    $"{(bones[b].localToWorldMatrix * nb[b]).MultiplyVector(skinned).magnitude * 100f:0.0} world cm");
            return skinned;
        }

        /// <summary>
        /// The body-lock rule, enlarge-only: a body vertex may only move away from its dominant bone's axis relative
        /// to its vanilla position; an inward radial move component is removed.
        /// </summary>
        static void GfAnchorBodyNoInward(GfAnchorPlan P, Vector3[] verts, Vector3[] outV, Transform[] bones,
            BoneWeight[] bw, GfBone[] gf, Matrix4x4[] nb, float[] unitScale, List<string> log)
        {
            int clipped = 0;
            int n = verts.Length;
            float worst = 0f;
            for (int i = 0; i < n; i++)
            {
                if (P.Hang[i]) continue;
                int b = bw[i].boneIndex0;
                if (b < 0 || b >= bones.Length || gf[b] == null || !gf[b].Valid) continue;
                var g = gf[b];
                var P0 = nb[b].MultiplyPoint3x4(verts[i]);
                var P1 = nb[b].MultiplyPoint3x4(outV[i]);
                // The radial direction is taken about the bone axis through the bone-space origin.
                var rad0 = P0 - Vector3.Dot(P0, g.Axis) * g.Axis;            // the vanilla vertex's radial direction
                float m = rad0.magnitude;
                // A vertex lying on the axis has no radial direction and is left unchanged.
                if (m < 1e-6f) continue;
                var u = rad0 / m;
                // Only the radial component is removed further on; axial and tangential moves stay
                // as they are.
                float pen = Vector3.Dot(P1 - P0, u);                        // negative = moved toward the axis
                if (pen >= 0f) continue;
                // Adding back the inward part puts the vertex on the vanilla radius line while
                // keeping its other motion.
                outV[i] = Matrix4x4Inverse(nb[b]).MultiplyPoint3x4(P1 - u * pen);   // pull back to at least vanilla radius
                clipped++;
                // Worst inward move in cm, for the log.
                worst = Mathf.Max(worst, -pen * 100f * unitScale[b]);
            }
            log.Add($"  enlarge-only: {clipped} mail-body vertices had an inward radial move removed (worst " +
                    $"{worst:0.0} cm), kept at least at vanilla radius");
        }

        private static UnityEngine.Matrix4x4 Matrix4x4Inverse(UnityEngine.Matrix4x4 m)
            => m.inverse;

        /// <summary>Angular coverage of the angles <paramref name="ang"/>: 2*pi minus the largest gap between
        /// neighbouring angles (wrapping around). 0 with fewer than 3 angles.</summary>
        internal static float GfRingCover(List<float> ang)
        {
            // With fewer than three angles no coverage is reported.
            if (ang == null || ang.Count < 3) return 0f;
            // Sorts the caller's list in place.
            ang.Sort();
            // The wrap gap runs from the last angle back round to the first. Angles 0, pi/2 and pi
            // give gaps pi/2, pi/2 and pi, so the coverage is pi.
            float gapMax = ang[0] + 2f * Mathf.PI - ang[ang.Count - 1];
            for (int k = 1; k < ang.Count; k++) gapMax = Mathf.Max(gapMax, ang[k] - ang[k - 1]);
            return 2f * Mathf.PI - gapMax;
        }
    }
}
