/*
 * Builds a skinned skin shell from the race body's own triangles and textures it with the vanilla
 * body's UVs wherever the armour texture paints. Each race vertex is carried onto the vanilla mesh
 * through matching bones and limb frames, and is then snapped to a vanilla triangle through a
 * spatial grid, giving it a UV and an island. Each triangle is then given a state: not placed,
 * bare, painted or filled. That state is refined by seam re-queries, stretch checks, a majority
 * vote, island drop and fill, crack fill, and foot and tail rules. The surviving triangles are
 * written through the ShellBuild helper into a new mesh, which is cut again against the texture,
 * audited to files and shown by a new renderer that shares the race skeleton. The helper's grid,
 * union-find and query scratch fields must all be filled before its Place, RadialHit and AddVertex
 * calls, so the steps run in a fixed order.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Builds the skin shell: the race body's own triangles, textured with the
        // vanilla body's UVs wherever the armour texture paints skin.
        private bool BuildSkinShell(Material mat,
            KeyValuePair<Vector2Int, byte[]> ac,
            KeyValuePair<Vector2Int, byte[]> al, string texNames)
        {
            // The ShellBuild instance carries every array and scratch value that its helper
            // methods read: FindRoot, Place, RadialHit, Covered queries, AddVertex and Audit. Each
            // field must therefore be assigned before the first helper call that uses it. ac and
            // al are passed on unchanged to every Covered test together with th.
            ShellBuild st = new ShellBuild();
            st.ac = ac;
            st.al = al;
            FitCtx();
            SkinnedMeshRenderer r = RaceBodyRenderer();
            Mesh dm = m_body.sharedMesh;
            // Nothing has been changed yet when this check fails, so returning false leaves the
            // old shell untouched. The race mesh must be readable because its vertex, weight and
            // triangle arrays are read below.
            if (r == null || r.sharedMesh == null || !r.sharedMesh.isReadable) return false;
            // The elapsed time is reported at the end in the LastSkin summary.
            Stopwatch sw = Stopwatch.StartNew();
            Mesh rm = r.sharedMesh;
            // Unity returns a fresh array from Mesh.vertices, so the in-place subtraction below
            // changes only this copy and not the race mesh.
            st.rv = rm.vertices;
            Vector3[] rv = st.rv;
            Vector3[] pull0;
            // Removes the per-vertex offset recorded in PullApplied for this mesh, so placement
            // works on the unpulled shape. The offset is skipped when its length does not match
            // the vertex count.
            if (RaceModel.PullApplied.TryGetValue(rm, out pull0) && pull0.Length == rv.Length)
                for (int i = 0; i < rv.Length; i++) rv[i] -= pull0[i];
            st.rn = rm.normals;
            st.rbw = rm.boneWeights;
            st.rbp = rm.bindposes;
            st.rbones = r.bones;
            st.rtri = rm.triangles;
            // vv and vuv are the vanilla body's bind-pose positions and UVs. Every landing point
            // and UV below is looked up in them.
            st.vv = dm.vertices;
            st.vuv = dm.uv;
            Vector3[] rn = st.rn;
            BoneWeight[] rbw = st.rbw;
            Matrix4x4[] rbp = st.rbp;
            Transform[] rbones = st.rbones;
            int[] rtri = st.rtri;
            Vector3[] vv = st.vv;
            Vector2[] vuv = st.vuv;
            BoneWeight[] vbw = dm.boneWeights;
            Matrix4x4[] vbp = dm.bindposes;
            Transform[] vbones = m_body.bones;
            // Only submesh 0 of the vanilla body is used for islands, the grid and UV lookup.
            st.vtri = dm.GetTriangles(0);
            int[] vtri = st.vtri;
            // Every race and vanilla vertex needs bone weights, and every vanilla vertex needs a
            // UV. If any of these arrays is missing or of a different length, no shell is built.
            if (rbw == null || rbw.Length != rv.Length || vbw == null
                || vbw.Length != vv.Length || vuv == null || vuv.Length != vv.Length)
                return false;
            // Without per-vertex normals, both the welded normals and the paint envelope are
            // skipped later.
            st.hasN = rn != null && rn.Length == rv.Length;
            // th is the threshold handed to every Covered test on the armour texture.
            st.th = RaceModel.ShellAlpha;

            // race bone name to its index, vanilla bone name to its index
            st.nR = rbones.Length;
            int nR = st.nR;
            int nB = vbones.Length;
            // Maps each vanilla bone name to its index. Null bones are skipped, and when two bones
            // share a name the later index wins.
            var vb = new Dictionary<string, int>();
            for (int j = 0; j < nB; j++)
                if (vbones[j] != null) vb[vbones[j].name] = j;
            st.rIdx = new Dictionary<string, int>();
            var rIdx = st.rIdx;
            for (int j = 0; j < nR; j++)
                if (rbones[j] != null) rIdx[rbones[j].name] = j;
            // A race bone counts as head when it is this vanilla Head transform or lies anywhere
            // below it, since IsChildOf also returns true for the transform itself.
            Transform rHead = vb.TryGetValue("Head", out int headIdx) ? vbones[headIdx] : null;

            // frame matching: a race vertex bound to a limb follows it by its rigid
            // frame relative to the limb's child joint
            int[] rSrc = new int[nR];
            int[] rGrp = new int[nR];
            st.isHead = new bool[nR];
            bool[] isHead = st.isHead;
            bool[] frameOK = new bool[nR];
            // The fn axes are the race limb frame and the fi axes the vanilla one. sA and sI are
            // the matching limb lengths that are used to rescale positions along the limb.
            Vector3[] fnA = new Vector3[nR], fnB = new Vector3[nR], fnC = new Vector3[nR];
            float[] sA = new float[nR];
            Vector3[] fiA = new Vector3[nR], fiB = new Vector3[nR], fiC = new Vector3[nR];
            float[] sI = new float[nR];
            // Inverse vanilla bind poses take a point from a vanilla bone's space back into
            // vanilla mesh space.
            Matrix4x4[] vinv = new Matrix4x4[nB];
            for (int j = 0; j < nB; j++) vinv[j] = vbp[j].inverse;
            for (int j = 0; j < nR; j++)
            {
                rSrc[j] = -1;
                // Bones without a bind pose keep rSrc at -1, so any weight on them counts as
                // missing.
                if (rbones[j] == null || j >= rbp.Length) continue;
                string nm = rbones[j].name;
                // && binds tighter than ||, so the test reads: (a Head exists and the bone is
                // under it) or the bone is Neck, or (a lift is set and the bone is a foot or toe),
                // or (full chest coverage is on and the bone is a hand).
                isHead[j] = rHead != null && rbones[j].IsChildOf(rHead)
                    || nm == "Neck" || m_shellLiftCm >= 0f && (nm.EndsWith("Foot") || nm.Contains("Toe"))
                    || m_shellFullC && nm.Contains("Hand");
                int vj;
                // A race bone with no same-named vanilla bone is left unmapped, and any vertex
                // weight on it adds to wMissing.
                if (!vb.TryGetValue(nm, out vj)) continue;
                rSrc[j] = vj;
                rGrp[j] = SkGroup(nm);
                int rch;
                // A frame needs the child joint named by SkChild to exist in both skeletons, and
                // the child needs a race bind pose. Otherwise the bone is still mapped, but it
                // moves rigidly without frame matching.
                string nc = SkChild(nm);
                if (nc == null || !rIdx.TryGetValue(nc, out rch)
                    || !vb.TryGetValue(nc, out int vch) || rch >= rbp.Length) continue;
                // The inverse of the child's bind pose applied to the origin gives the child joint
                // in mesh space, and the parent's bind pose then expresses it in the parent bone's
                // space. o is the limb vector in the race skeleton and p the same vector in the
                // vanilla skeleton.
                Vector3 o = rbp[j].MultiplyPoint3x4(rbp[rch].inverse.MultiplyPoint3x4(Vector3.zero));
                Vector3 p = vbp[vj].MultiplyPoint3x4(vinv[vch].MultiplyPoint3x4(Vector3.zero));
                // A near-zero limb vector has no usable direction, so frameOK stays false for that
                // bone.
                if (o.magnitude < 1e-5f || p.magnitude < 1e-5f) continue;
                // SkFrame turns the limb vector into three axes. Below, A is read as the direction
                // along the limb, and B and C span the plane across it, where the angle around the
                // limb is measured.
                SkFrame(o, out fnA[j], out fnB[j], out fnC[j]);
                SkFrame(p, out fiA[j], out fiB[j], out fiC[j]);
                sA[j] = o.magnitude;
                sI[j] = p.magnitude;
                frameOK[j] = true;
            }
            // group weights per vanilla vertex
            float[] vG = new float[vv.Length * 5];
            for (int i = 0; i < vv.Length; i++)
            {
                BoneWeight bw = vbw[i];
                int[] bi = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                for (int k = 0; k < 4; k++)
                {
                    if (wt[k] <= 0f || bi[k] >= nB || vbones[bi[k]] == null) continue;
                    vG[i * 5 + SkGroup(vbones[bi[k]].name)] += wt[k];
                }
            }

            // vanilla islands (union-find over the vanilla triangles)
            st.uf = new int[vv.Length];
            for (int i = 0; i < st.uf.Length; i++) st.uf[i] = i;
            for (int t = 0; t + 2 < vtri.Length; t += 3)
            {
                int a = st.FindRoot(vtri[t]);
                int b = st.FindRoot(vtri[t + 1]);
                int c = st.FindRoot(vtri[t + 2]);
                // b is already a root, so linking it to a merges the two sets. c's root is looked
                // up again because the link to b may have changed it.
                st.uf[b] = a;
                st.uf[st.FindRoot(c)] = a;
            }
            // spatial grid over the painted vanilla surface
            int tn = vtri.Length / 3;
            st.tIsl = new int[tn];
            st.tG = new float[tn * 5];
            st.bmin = vv[0];
            Vector3 bmax = vv[0];
            foreach (Vector3 p in vv) { st.bmin = Vector3.Min(st.bmin, p); bmax = Vector3.Max(bmax, p); }
            // The cell edge is the largest bounding-box extent divided by 48, with a floor of 1e-6
            // so a flat mesh never gives zero. Example: an extent of 1.92 makes 0.04 cells, and
            // the +1 in each count keeps the maximum coordinate inside, giving 49 cells on that
            // axis.
            st.cell = Mathf.Max(1e-6f, Mathf.Max(bmax.x - st.bmin.x,
                Mathf.Max(bmax.y - st.bmin.y, bmax.z - st.bmin.z)) / 48f);
            st.gx = Mathf.CeilToInt((bmax.x - st.bmin.x) / st.cell) + 1;
            st.gy = Mathf.CeilToInt((bmax.y - st.bmin.y) / st.cell) + 1;
            st.gz = Mathf.CeilToInt((bmax.z - st.bmin.z) / st.cell) + 1;
            // Cells are indexed as (x * gy + y) * gz + z and stay null until a triangle lands in
            // them.
            st.cells = new List<int>[st.gx * st.gy * st.gz];
            for (int t = 0; t < tn; t++)
            {
                int a = vtri[t * 3], b = vtri[t * 3 + 1], c = vtri[t * 3 + 2];
                st.tIsl[t] = st.FindRoot(a);
                for (int k = 0; k < 5; k++)
                    st.tG[t * 5 + k] = (vG[a * 5 + k] + vG[b * 5 + k] + vG[c * 5 + k]) / 3f;
                // triangles with no area carry no normal and are left out of the grid
                if (Vector3.Cross(vv[b] - vv[a], vv[c] - vv[a]).sqrMagnitude < 1e-16f) continue;
                Vector3 lo = Vector3.Min(vv[a], Vector3.Min(vv[b], vv[c]));
                Vector3 hiP = Vector3.Max(vv[a], Vector3.Max(vv[b], vv[c]));
                // A triangle goes into every cell its bounding box overlaps, so a query only has
                // to look at the cells around a point to see every triangle that may reach it.
                for (int ax = st.CellX(lo.x); ax <= st.CellX(hiP.x); ax++)
                    for (int ay = st.CellY(lo.y); ay <= st.CellY(hiP.y); ay++)
                        for (int az = st.CellZ(lo.z); az <= st.CellZ(hiP.z); az++)
                        {
                            int gi = (ax * st.gy + ay) * st.gz + az;
                            if (st.cells[gi] == null) st.cells[gi] = new List<int>();
                            st.cells[gi].Add(t);
                        }
            }
            // Query scratch is reset before the first query. qG is written for each vertex before
            // Place and RadialHit run. After a successful Place, qCp and qBt are read back as the
            // landing point and the vanilla triangle it landed on.
            st.stamp = new int[tn];
            st.stampNo = 0;
            st.qG = new float[5];
            st.qCp = Vector3.zero;
            st.qBt = -1;

            // The why codes record each vertex's placement result: 1 head or neck weight, 2 weight
            // on a bone absent from vanilla, 3 mapped weight under 0.5, 5 no vanilla triangle
            // found, 6 stand-off. They index the placeWhy table in the audit.
            byte[] why = new byte[rv.Length];
            st.baseOk = new bool[rv.Length];
            // Per race vertex: place is the point on the vanilla body, puv and pisl are its UV and
            // island, rGw its group weights, hitP and hitBt the landing point and triangle, occ
            // the radial reach ratio and domBone its heaviest mapped bone.
            Vector3[] place = new Vector3[rv.Length];
            st.ok = new bool[rv.Length];
            bool[] ok = st.ok;
            Vector2[] puv = new Vector2[rv.Length];
            int[] pisl = new int[rv.Length];
            float[] rGw = new float[rv.Length * 5];
            int nOk = 0;
            Vector3[] hitP = new Vector3[rv.Length];
            int[] hitBt = new int[rv.Length];
            float[] occ = new float[rv.Length];
            int[] domBone = new int[rv.Length];

            // paint reach: race vertices re-read at their share height between crotch and armpit
            bool reach = false;
            int reachAxis = 1;
            int reachMoved = 0;
            float reachSign = 1f, reachOff = 0f, reachScale = 1f;
            float vanCrotch = float.NaN, vanArmpit = float.NaN, raceCrotch = float.NaN, raceArmpit = float.NaN;
            float reachUp = 0f, reachDown = 0f;
            float[] shareH = null;
            // Paint reach runs only when both the global switch and the TrunkReach fit for this
            // body and armour are on. Any exception while finding the landmarks is logged and
            // leaves reach off, so placement still proceeds without it.
            if (RaceModel.PaintReach && RaceModel.FitFor(FitSw.TrunkReach, FitKeyArm))
            {
                try
                {
                    if (PaintReachFrame(r, out reachAxis, out reachSign, out reachOff, out reachScale,
                        out vanCrotch, out vanArmpit, out raceCrotch, out raceArmpit))
                    {
                        // shareH takes each vertex's y after TrBindSkin. It is used only when the
                        // skinned result has one position per race vertex.
                        SqSkinned sk = TrBindSkin(r, rm, rv, TrBindWorld(r, null));
                        if (sk != null && sk.V.Length == rv.Length)
                        {
                            shareH = new float[rv.Length];
                            for (int i = 0; i < shareH.Length; i++) shareH[i] = sk.V[i].y;
                            reach = true;
                        }
                    }
                }
                catch (Exception pe)
                {
                    Jotunn.Logger.LogWarning("[PAINTREACH] landmarks failed: " + pe.Message);
                    reach = false;
                }
            }
            // Records whether paint reach ran for this build. The note at the end reads the same
            // flag.
            FefTrunkReachMath.PaintLast = reach;

            // place every race vertex on the vanilla body
            for (int vi = 0; vi < rv.Length; vi++)
            {
                // Each race vertex is first mapped bone by bone into vanilla mesh space. Its
                // weights are renormalised over the mapped bones only, and it is then snapped to
                // the vanilla surface.
                BoneWeight bw = rbw[vi];
                int[] bi = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                Vector3 sum = Vector3.zero, sumAxis = Vector3.zero;
                float wSum = 0f, wHead = 0f, wMissing = 0f, wMax = 0f;
                domBone[vi] = -1;
                for (int k = 0; k < 4; k++)
                {
                    int bj = bi[k];
                    // Zero weights and bone indices past the race bone count are ignored.
                    if (wt[k] <= 0f || bj >= nR) continue;
                    // The else means a head bone without a vanilla match counts only as head
                    // weight and not as missing weight.
                    if (isHead[bj]) wHead += wt[k];
                    else if (rSrc[bj] < 0) wMissing += wt[k];
                    // Unmapped bones add nothing to the position sums, so wSum can end below 1 and
                    // is divided out later.
                    if (rSrc[bj] < 0) continue;
                    rGw[vi * 5 + rGrp[bj]] += wt[k];
                    // The strict comparison makes the first of two equal weights the dominant
                    // bone.
                    if (wt[k] > wMax)
                    {
                        wMax = wt[k];
                        domBone[vi] = bj;
                    }
                    // lp is the vertex in the race bone's space. la becomes the point on the limb
                    // axis at the same height along the limb.
                    Vector3 lp = rbp[bj].MultiplyPoint3x4(rv[vi]);
                    Vector3 la = lp;
                    // The vertex is split into a distance along the limb and a radial offset with
                    // an angle measured in the B–C plane. It is then rebuilt in the vanilla frame
                    // with the distance scaled by the limb ratio and the radius kept. Example:
                    // race limb 0.30, vanilla limb 0.36 and a vertex 0.15 along → 0.18 along, with
                    // the same radius and angle.
                    if (frameOK[bj])
                    {
                        float along = Vector3.Dot(lp, fnA[bj]);
                        Vector3 radial = lp - fnA[bj] * along;
                        float ang = Mathf.Atan2(Vector3.Dot(radial, fnC[bj]), Vector3.Dot(radial, fnB[bj]));
                        la = fiA[bj] * (along / sA[bj] * sI[bj]);
                        lp = la + (fiB[bj] * Mathf.Cos(ang) + fiC[bj] * Mathf.Sin(ang)) * radial.magnitude;
                    }
                    // The rebuilt point and its axis point are mapped into vanilla mesh space
                    // through the matched vanilla bone and accumulated by weight.
                    sum += wt[k] * vinv[rSrc[bj]].MultiplyPoint3x4(lp);
                    sumAxis += wt[k] * vinv[rSrc[bj]].MultiplyPoint3x4(la);
                    wSum += wt[k];
                }
                // Fill vertices use the looser ShellPlaceNeck limit when ShellPlaceFill is on. All
                // other vertices use ShellSkinNeck.
                float neckMax = RaceModel.ShellPlaceFill && st.IsFillVert(vi) ? RaceModel.ShellPlaceNeck : RaceModel.ShellSkinNeck;
                pisl[vi] = -1;
                // The tests are checked in this order and the first one that fails gives the code.
                // Example: 0.6 head weight with a 0.5 limit gives why 1, even if mapped weight is
                // also low.
                if (wHead > neckMax || wMissing > 0.3f || wSum < 0.5f)
                {
                    why[vi] = (byte)(wHead > neckMax ? 1 : wMissing > 0.3f ? 2 : 3);
                    continue;
                }
                // Dividing by wSum renormalises over the mapped bones. For example, with 0.8 of
                // the weight mapped, each contribution is scaled by 1/0.8.
                place[vi] = sum / wSum;
                // The normalised group weights of this vertex become the query profile that Place
                // and RadialHit compare against each triangle's tG.
                for (int g = 0; g < 5; g++) st.qG[g] = rGw[vi * 5 + g] / wSum;
                Vector3 lift = Vector3.zero;
                if (reach)
                {
                    float share;
                    // PaintTarget gives a target height and a share of the move. The share then
                    // shrinks by the fraction of weight in group slots 3 and 4, so a vertex
                    // weighted fully there is not moved.
                    float target = FefTrunkReachMath.PaintTarget(shareH[vi], vanCrotch, vanArmpit, raceCrotch, raceArmpit, 0.1f, out share);
                    share *= 1f - Mathf.Clamp01((rGw[vi * 5 + 3] + rGw[vi * 5 + 4]) / wSum);
                    if (share > 0f && !float.IsNaN(target))
                    {
                        // Height is measured in the landmark frame: sign, offset, then scale. The
                        // move is capped at ±0.25 in that frame and converted back by sign and
                        // scale along one mesh axis. Example: target 0.60, height 0.50, share 0.5
                        // → d = 0.05, and with scale 2 the vertex moves 0.025 along the axis.
                        float h = (reachSign * place[vi][reachAxis] - reachOff) * reachScale;
                        float d = Mathf.Clamp((target - h) * share, -0.25f, 0.25f);
                        if (Mathf.Abs(d) > 0.0001f)
                        {
                            lift[reachAxis] = reachSign * d / reachScale;
                            place[vi] += lift;
                            reachMoved++;
                            reachUp = Mathf.Max(reachUp, d);
                            reachDown = Mathf.Min(reachDown, d);
                        }
                    }
                }
                // A ray is cast from the limb-axis point, raised by the same lift, through the
                // placed point. occ is the distance to the point divided by the distance to the
                // hit, so 0.06 over 0.04 gives 1.5, meaning the race surface stands half again
                // beyond the vanilla surface. The vertex is then moved onto the hit.
                if (RaceModel.ShellSkinRadial)
                {
                    Vector3 axis = sumAxis / wSum + lift;
                    Vector3 dir = place[vi] - axis;
                    float len = dir.magnitude;
                    Vector3 hit;
                    if (len > 1e-6f && st.RadialHit(axis, dir / len, len, out hit))
                    {
                        occ[vi] = len / Mathf.Max(1e-6f, (hit - axis).magnitude);
                        place[vi] = hit;
                    }
                    else if (len > 1e-6f && RaceModel.ShellSkinMiss) continue;
                }
                // Passing -1 leaves the island free. The seam step below passes an island to
                // restrict the search. baseOk is stricter than ok: it needs the head weight to
                // stay within ShellSkinNeck, even for fill vertices placed under the looser limit.
                if (st.Place(place[vi], true, -1, out puv[vi], out pisl[vi]))
                {
                    ok[vi] = true;
                    nOk++;
                    hitP[vi] = st.qCp;
                    hitBt[vi] = st.qBt;
                    st.baseOk[vi] = wHead <= RaceModel.ShellSkinNeck;
                }
                else why[vi] = 5;
            }

            // arm stand-off: vertices pushed far past their bone's typical reach are left out
            int nStand = 0;
            bool armStand = m_shellLiftCm >= 0f && RaceModel.ArmShellStand > 0f;
            SkinnedMeshRenderer hr = RaceBodyRenderer();
            string raceName = hr != null ? hr.name + "/" + (hr.sharedMesh != null ? hr.sharedMesh.name : "") : "";
            bool hardRace = raceName.IndexOf("Shellfolk", StringComparison.OrdinalIgnoreCase) >= 0
                || raceName.IndexOf("Stonekin", StringComparison.OrdinalIgnoreCase) >= 0;
            Jotunn.Logger.LogInfo("RaceModel hardpart race " + raceName + " rule " + hardRace);
            FitCtx();
            bool hardStand = !armStand && RaceModel.HardPartRule && hardRace && RaceModel.HardPartStand > 0f;
            float standMul = armStand ? RaceModel.ArmShellStand : RaceModel.HardPartStand;
            bool sectors = RaceModel.ArmShellSector || hardStand;
            if (armStand || hardStand)
            {
                // Only vertices placed by a radial hit have occ > 0, so only those feed the
                // per-bone statistics.
                var byBone = new List<float>[nR];
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    if (!ok[vi] || domBone[vi] < 0 || occ[vi] <= 0f) continue;
                    if (byBone[domBone[vi]] == null) byBone[domBone[vi]] = new List<float>();
                    byBone[domBone[vi]].Add(occ[vi]);
                }
                float[] typical = new float[nR];
                // The typical reach is the 35th percentile of at least 20 sorted ratios, for
                // example index 35 of 100 values. Bones with fewer samples keep 0 and are never
                // culled.
                for (int j = 0; j < nR; j++)
                {
                    if (byBone[j] == null || byBone[j].Count < 20) continue;
                    byBone[j].Sort();
                    typical[j] = byBone[j][byBone[j].Count * 35 / 100];
                }
                // The plain 35th percentiles are copied before the sector step may lower them, so
                // the log can show both values.
                float[] p35 = (float[])typical.Clone();
                // Each placed vertex on a framed bone is put into one of eight sectors around the
                // limb. The atan2 angle in −π..π is shifted to 0..2π and scaled to 0..8, so angle
                // 0 falls in sector 4. The clamp folds an angle of exactly π into sector 7.
                var bySector = new List<float>[nR * 8];
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    if (!ok[vi] || domBone[vi] < 0 || occ[vi] <= 0f || !frameOK[domBone[vi]]) continue;
                    int bj = domBone[vi];
                    Vector3 lp = rbp[bj].MultiplyPoint3x4(rv[vi]);
                    Vector3 radial = lp - fnA[bj] * Vector3.Dot(lp, fnA[bj]);
                    int sec = Mathf.Clamp((int)((Mathf.Atan2(Vector3.Dot(radial, fnC[bj]), Vector3.Dot(radial, fnB[bj])) + Mathf.PI)
                        / (2f * Mathf.PI) * 8f), 0, 7);
                    if (bySector[bj * 8 + sec] == null) bySector[bj * 8 + sec] = new List<float>();
                    bySector[bj * 8 + sec].Add(occ[vi]);
                }
                // With sectors on, a bone's typical value may drop to the lowest quarter of its
                // sector medians. This needs at least four sectors with eight samples each, and
                // with 8 medians it takes the third lowest. A thin side of the limb therefore sets
                // the bar for all sides.
                for (int j = 0; j < nR; j++)
                {
                    if (!sectors) break;
                    if (typical[j] <= 0f) continue;
                    var meds = new List<float>();
                    for (int s = 0; s < 8; s++)
                    {
                        List<float> sl = bySector[j * 8 + s];
                        if (sl == null || sl.Count < 8) continue;
                        sl.Sort();
                        meds.Add(sl[sl.Count / 2]);
                    }
                    if (meds.Count < 4) continue;
                    meds.Sort();
                    float q = meds[meds.Count / 4];
                    if (q > 0f && q < typical[j]) typical[j] = q;
                }
                // This block only logs the reach spread of well-sampled bones (200 or more). Those
                // lists were sorted during the typical step, so the percentile indices read real
                // percentiles.
                for (int j = 0; j < nR; j++)
                {
                    if (byBone[j] == null || byBone[j].Count < 200 || rbones[j] == null) continue;
                    List<float> bl = byBone[j];
                    var secText = new StringBuilder();
                    int o13 = 0, o15 = 0, o18 = 0, o22 = 0;
                    foreach (float pen in bl)
                    {
                        if (pen > 1.3f) o13++;
                        if (pen > 1.5f) o15++;
                        if (pen > 1.8f) o18++;
                        if (pen > 2.2f) o22++;
                    }
                    for (int s = 0; s < 8; s++)
                    {
                        List<float> sl = bySector[j * 8 + s];
                        if (sl != null && sl.Count >= 8)
                        {
                            sl.Sort();
                            secText.Append(" " + sl[sl.Count / 2].ToString("0.00") + "(" + sl.Count + ")");
                        }
                        else secText.Append(" -");
                    }
                    Jotunn.Logger.LogInfo("RaceModel armstand spread " + rbones[j].name + " n" + bl.Count
                        + " p10 " + bl[bl.Count / 10].ToString("0.00")
                        + " p35 " + bl[bl.Count * 35 / 100].ToString("0.00")
                        + " p50 " + bl[bl.Count / 2].ToString("0.00")
                        + " p75 " + bl[bl.Count * 3 / 4].ToString("0.00")
                        + " p90 " + bl[bl.Count * 9 / 10].ToString("0.00")
                        + " max " + bl[bl.Count - 1].ToString("0.00")
                        + " over1.3/1.5/1.8/2.2 " + o13 + "/" + o15 + "/" + o18 + "/" + o22
                        + " chain " + frameOK[j] + " sectors" + secText);
                }
                var typText = new StringBuilder();
                for (int j = 0; j < nR; j++)
                {
                    if (p35[j] > 0f && rbones[j] != null && byBone[j].Count >= 200)
                        typText.Append(" " + rbones[j].name + " n" + byBone[j].Count + " p35 " + p35[j].ToString("0.00")
                            + " used " + typical[j].ToString("0.00") + " chain " + frameOK[j]);
                }
                Jotunn.Logger.LogInfo("RaceModel armstand typical:" + typText);
                // The island of each vertex is kept before culling, so HardSmooth can still see
                // where culled vertices had landed.
                int[] pislPre = (int[])pisl.Clone();
                // Example: typical 1.1 and multiplier 1.4 cut every vertex on that bone above
                // 1.54. Culled vertices become unplaced with why 6 and are moved from nOk to
                // nStand.
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    if (ok[vi] && domBone[vi] >= 0 && typical[domBone[vi]] > 0f && occ[vi] > standMul * typical[domBone[vi]])
                    {
                        ok[vi] = false;
                        pisl[vi] = -1;
                        nOk--;
                        nStand++;
                        why[vi] = 6;
                    }
                }
                if (hardStand && RaceModel.HardSmoothRounds > 0)
                {
                    // hUnit is metres per mesh unit, taken from the first bone with a bind pose.
                    // The value passed as the weld scale quantises positions in 0.2 mm steps, for
                    // example 50 cells per mesh unit when hUnit is 0.01. HardSmooth may change nOk
                    // and nStand through ref, and a failure is only logged.
                    float hUnit = 1f;
                    for (int j = 0; j < nR; j++)
                    {
                        if (rbones[j] == null || j >= rbp.Length) continue;
                        hUnit = Mathf.Max(1e-6f, (rbones[j].localToWorldMatrix * rbp[j]).MultiplyVector(Vector3.up).magnitude);
                        break;
                    }
                    try
                    {
                        RaceModel.LastHardSmooth = HardSmooth(rv, rtri, ok, pisl, pislPre, why, 1f / Mathf.Max(1e-7f, 0.0002f / hUnit),
                            RaceModel.HardSmoothRounds, RaceModel.HardSmoothMin, ref nOk, ref nStand);
                        Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastHardSmooth);
                    }
                    catch (Exception hse)
                    {
                        Jotunn.Logger.LogWarning("RaceModel hard smooth failed: " + hse.Message);
                    }
                }
            }
            RaceModel.LastStand = nStand;
            FefTrunkReachMath.PaintMoved = reachMoved;
            FefTrunkReachMath.PaintMaxUp = reachUp;
            FefTrunkReachMath.PaintMaxDown = reachDown;
            FefTrunkReachMath.PaintNote = !reach
                ? "paintreach off (" + (RaceModel.PaintReach ? "TrunkReach off for this body+armour or no landmarks" : "switch off") + ")"
                : "paintreach on: " + reachMoved + " of " + rv.Length + " race verts re-read at their share height (max up "
                    + FefTrunkReachMath.F1(reachUp) + " cm, max down " + FefTrunkReachMath.F1(reachDown) + " cm); race crotch "
                    + FefTrunkReachMath.F1(raceCrotch) + " armpit " + FefTrunkReachMath.F1(raceArmpit) + ", vanilla "
                    + FefTrunkReachMath.F1(vanCrotch) + " / " + FefTrunkReachMath.F1(vanArmpit);
            Jotunn.Logger.LogInfo("[PAINTREACH] " + m_race + (m_model == 1 ? "_f " : "_m ") + FefTrunkReachMath.PaintNote);
            // Diagnostics only. Unplaced vertices are counted by why code, capped at index 7, and
            // bones with at least 200 placed vertices are listed.
            if (armStand || hardStand)
            {
                int[] whyN = new int[8];
                for (int vi = 0; vi < rv.Length; vi++)
                    if (!ok[vi]) whyN[Mathf.Min(why[vi], 7)]++;
                var painted = new StringBuilder();
                var perBone = new Dictionary<int, int>();
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    if (!ok[vi] || domBone[vi] < 0) continue;
                    int nb;
                    perBone.TryGetValue(domBone[vi], out nb);
                    perBone[domBone[vi]] = nb + 1;
                }
                foreach (KeyValuePair<int, int> kv in perBone)
                    if (kv.Value >= 200 && rbones[kv.Key] != null)
                        painted.Append(" " + rbones[kv.Key].name + " n" + kv.Value);
                Jotunn.Logger.LogInfo("RaceModel armstand: sector " + RaceModel.ArmShellSector + " stand " + nStand
                    + " notPlaced why1.." + whyN[1] + "/" + whyN[2] + "/" + whyN[3] + "/" + whyN[5]
                    + " standoff(6) " + whyN[6] + " | painted bones:" + painted);
            }

            // metres per race mesh unit
            float unit = 1f;
            for (int j = 0; j < nR; j++)
            {
                if (rbones[j] == null || j >= rbp.Length) continue;
                unit = Mathf.Max(1e-6f, (rbones[j].localToWorldMatrix * rbp[j]).MultiplyVector(Vector3.up).magnitude);
                break;
            }
            // The lift is converted from centimetres to mesh units, and a set lift overrides
            // ShellSkinCm. Example: 0.5 cm with unit 0.01 gives 0.5 mesh units.
            st.off = (m_shellLiftCm >= 0f ? m_shellLiftCm : RaceModel.ShellSkinCm) / 100f / unit;
            st.pos = new List<Vector3>();
            st.nrm = new List<Vector3>();
            st.uvs = new List<Vector2>();
            st.wts = new List<BoneWeight>();
            List<int> tris = new List<int>();
            // shared maps a race vertex to its single output vertex for triangles whose UVs all
            // come from one island, so those triangles stay welded in the shell.
            var shared = new Dictionary<int, int>();
            st.sfSrc = new List<int>();
            // welded normals: vertices on one spot share one normal
            st.ln = rn;
            if (st.hasN)
            {
                st.ln = new Vector3[rv.Length];
                var nsum = new Dictionary<Vector3Int, Vector3>();
                float wq = 1f / Mathf.Max(1e-7f, 0.0002f / unit);
                Vector3Int Key(Vector3 kp)
                {
                    return new Vector3Int(Mathf.RoundToInt(kp.x * wq), Mathf.RoundToInt(kp.y * wq), Mathf.RoundToInt(kp.z * wq));
                }
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    Vector3Int key = Key(rv[vi]);
                    Vector3 ns;
                    nsum.TryGetValue(key, out ns);
                    nsum[key] = ns + rn[vi];
                }
                for (int vi = 0; vi < rv.Length; vi++)
                {
                    Vector3 nw = nsum[Key(rv[vi])];
                    st.ln[vi] = nw.sqrMagnitude > 1e-8f ? nw.normalized : rn[vi];
                }
            }
            st.envPos = null;
            st.envN = null;
            Vector3[] pull = null;
            // An explicit PaintSmoothPasses wins. Otherwise 8 passes run when the PaintSmooth fit
            // is on for this body. If the envelope fails, envPos stays null, which also turns
            // tiling off below.
            int smoothPasses = RaceModel.PaintSmoothPasses > 0 ? RaceModel.PaintSmoothPasses
                : RaceModel.FitFor(FitSw.PaintSmooth, FitKeyNow) ? 8 : 0;
            if (smoothPasses > 0 && st.hasN)
            {
                try
                {
                    PaintEnvelope(rv, st.ln, rtri, rbw, rbones, smoothPasses, unit, out st.envPos, out st.envN, out pull);
                }
                catch (Exception ee)
                {
                    st.envPos = null;
                    st.envN = null;
                    pull = null;
                    Jotunn.Logger.LogWarning("RaceModel paint envelope failed: " + ee.Message);
                }
            }

            // triangle states: 0 not placed, 1 bare, 2 painted, 3 filled from a neighbour
            int nSeam = 0, nSeamLost = 0;
            Vector2[] cuv = new Vector2[3];
            int[] cvi = new int[3];
            int nTri = rtri.Length / 3;
            byte[] state = new byte[nTri];
            Vector2[] tuv = new Vector2[nTri * 3];
            bool[] oneIsl = new bool[nTri];
            Vector2[] flatUv = new Vector2[nTri];
            bool[] flat = new bool[nTri];
            byte[] bare = new byte[nTri];
            string[] note = new string[nTri];
            for (int t = 0; t < nTri; t++)
            {
                int b0 = t * 3;
                cvi[0] = rtri[b0];
                cvi[1] = rtri[b0 + 1];
                cvi[2] = rtri[b0 + 2];
                // A triangle with any unplaced corner keeps state 0 and is not looked up in the
                // texture here.
                if (!ok[cvi[0]] || !ok[cvi[1]] || !ok[cvi[2]]) continue;
                bool same = pisl[cvi[0]] == pisl[cvi[1]] && pisl[cvi[1]] == pisl[cvi[2]];
                for (int k = 0; k < 3; k++) cuv[k] = puv[cvi[k]];
                // For a triangle across vanilla islands, the target is the island that corners 1
                // and 2 share, or else corner 0's island. The other corners are placed again
                // inside that island. For islands (A,B,B) only corner 0 moves to B, and for
                // (A,A,B) or (A,B,C) the target is A.
                if (!same)
                {
                    nSeam++;
                    int seamTo = pisl[cvi[1]] == pisl[cvi[2]] ? pisl[cvi[1]] : pisl[cvi[0]];
                    bool lost = false;
                    for (int k = 0; k < 3 && !lost; k++)
                        if (pisl[cvi[k]] != seamTo && !st.Place(place[cvi[k]], false, seamTo, out cuv[k], out int seamIsl))
                            lost = true;
                    // If any re-query fails the triangle stays state 0 with bare 1, so it gets no
                    // UVs and its paint share stays unknown.
                    if (lost)
                    {
                        nSeamLost++;
                        bare[t] = 1;
                        continue;
                    }
                }
                Vector2 mid = (cuv[0] + cuv[1] + cuv[2]) / 3f;
                oneIsl[t] = same;
                for (int k = 0; k < 3; k++) tuv[b0 + k] = cuv[k];
                state[t] = 1;
                // The centroid is tested first and then each corner. The first UV that lies on
                // painted texture marks the triangle painted and becomes its single flat UV for
                // any later fill.
                foreach (Vector2 uv in new[] { mid, cuv[0], cuv[1], cuv[2] })
                {
                    if (Covered(st.ac, st.al, uv, st.th))
                    {
                        state[t] = 2;
                        flatUv[t] = uv;
                        break;
                    }
                }
                // The full-coverage switches paint a triangle regardless of texture. The ternary
                // binds after ||, so Hips or any Leg bone follows the legs switch and every other
                // bone the chest switch. Only corner 0's dominant bone decides.
                if (state[t] == 1 && (m_shellFullC || m_shellFullL) && domBone[cvi[0]] >= 0)
                {
                    string bn = rbones[domBone[cvi[0]]].name;
                    if (bn == "Hips" || bn.Contains("Leg") ? m_shellFullL : m_shellFullC)
                    {
                        state[t] = 2;
                        flatUv[t] = mid;
                    }
                }
            }
            // share of each triangle the vanilla texture paints
            float[] vshare = new float[nTri];
            for (int t = 0; t < nTri; t++)
            {
                vshare[t] = -1f;
                int b0 = t * 3;
                if (state[t] != 0)
                    vshare[t] = RaceModel.VanillaPaintShare(tuv[b0], tuv[b0 + 1], tuv[b0 + 2], st.CoveredUv);
                else if (bare[t] != 1)
                {
                    int nIn = 0, nCov = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        if (!ok[rtri[b0 + k]]) continue;
                        nIn++;
                        if (Covered(st.ac, st.al, puv[rtri[b0 + k]], st.th)) nCov++;
                    }
                    if (nIn > 0) vshare[t] = (float)nCov / nIn;
                }
            }

            // stretched texture: retry across a cut inside one island, else keep or leave bare
            int nStretch = 0;
            RaceModel.LastStretchKeep = 0;
            // Stretch is the UV edge length divided by the race edge length. Each triangle keeps
            // its largest and smallest ratio, and the median of the largest over body triangles,
            // with more than 16 samples, is the reference. A painted triangle is flagged above lim
            // times the median or below median / (2 · lim), which with lim 2.5 means 2.5× and
            // 0.2×.
            if (RaceModel.ShellSkinStretch > 1f)
            {
                float[] sMax = new float[nTri], sMin = new float[nTri];
                var sList = new List<float>();
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] == 0) continue;
                    int b0 = t * 3;
                    float sHi = 0f, sLo = float.MaxValue;
                    for (int k = 0; k < 3; k++)
                    {
                        float len = (rv[rtri[b0 + k]] - rv[rtri[b0 + (k + 1) % 3]]).magnitude;
                        if (len < 1e-9f) continue;
                        float s = (tuv[b0 + k] - tuv[b0 + (k + 1) % 3]).magnitude / len;
                        sHi = Mathf.Max(sHi, s);
                        sLo = Mathf.Min(sLo, s);
                    }
                    sMax[t] = sHi;
                    sMin[t] = sLo;
                    if (sHi > 0f && st.IsBodyTri(t)) sList.Add(sHi);
                }
                if (sList.Count > 16)
                {
                    sList.Sort();
                    float med = sList[sList.Count / 2];
                    float lim = RaceModel.ShellSkinStretch;
                    for (int t = 0; t < nTri; t++)
                    {
                        if (state[t] != 2) continue;
                        if (!(sMax[t] > med * lim || sMin[t] < med / (2f * lim))) continue;
                        // A triangle in one island may still straddle a UV cut inside that island.
                        // A cut is assumed when an edge's UV length over its landing distance
                        // passes the limit. The centroid is then placed again in corner 0's island
                        // and all three corners take UVs from that one landing triangle.
                        if (oneIsl[t] && sMax[t] > med * lim)
                        {
                            int b0 = t * 3;
                            bool cut = false;
                            for (int k = 0; k < 3; k++)
                            {
                                float len = (hitP[rtri[b0 + k]] - hitP[rtri[b0 + (k + 1) % 3]]).magnitude;
                                if (len > 1e-7f && (tuv[b0 + k] - tuv[b0 + (k + 1) % 3]).magnitude / len > med * lim) cut = true;
                            }
                            if (cut && st.Place((place[rtri[b0]] + place[rtri[b0 + 1]] + place[rtri[b0 + 2]]) / 3f, false,
                                pisl[rtri[b0]], out Vector2 cutUv, out int cutIsl) && st.qBt >= 0)
                            {
                                // The barycentric coordinates come from the normal equations of
                                // the triangle's two edges, so points off its plane are projected
                                // onto it. den is the Gram determinant and is near zero for a
                                // sliver. Example: dp = 0.25·e1 + 0.5·e2 gives bu 0.25 and bw2
                                // 0.5, with 0.25 weight on p0.
                                Vector3 p0 = vv[vtri[st.qBt * 3]];
                                Vector3 e1 = vv[vtri[st.qBt * 3 + 1]] - p0;
                                Vector3 e2 = vv[vtri[st.qBt * 3 + 2]] - p0;
                                float d11 = Vector3.Dot(e1, e1);
                                float d12 = Vector3.Dot(e1, e2);
                                float d22 = Vector3.Dot(e2, e2);
                                float den = d11 * d22 - d12 * d12;
                                if (den > 1e-14f)
                                {
                                    Vector2[] nuv = new Vector2[3];
                                    for (int k = 0; k < 3; k++)
                                    {
                                        Vector3 dp = place[rtri[b0 + k]] - p0;
                                        float a1 = Vector3.Dot(dp, e1);
                                        float a2 = Vector3.Dot(dp, e2);
                                        float bu = (d22 * a1 - d12 * a2) / den;
                                        float bw2 = (d11 * a2 - d12 * a1) / den;
                                        nuv[k] = vuv[vtri[st.qBt * 3]] * (1f - bu - bw2) + vuv[vtri[st.qBt * 3 + 1]] * bu
                                            + vuv[vtri[st.qBt * 3 + 2]] * bw2;
                                    }
                                    float nHi = 0f, nLo = float.MaxValue;
                                    for (int k = 0; k < 3; k++)
                                    {
                                        float len = (rv[rtri[b0 + k]] - rv[rtri[b0 + (k + 1) % 3]]).magnitude;
                                        if (len < 1e-9f) continue;
                                        float s = (nuv[k] - nuv[(k + 1) % 3]).magnitude / len;
                                        nHi = Mathf.Max(nHi, s);
                                        nLo = Mathf.Min(nLo, s);
                                    }
                                    // The new UVs are accepted only if they pass both stretch
                                    // limits. The triangle then stays painted, but its corners no
                                    // longer share output vertices.
                                    if (nHi <= med * lim && nLo >= med / (2f * lim))
                                    {
                                        for (int k = 0; k < 3; k++) tuv[b0 + k] = nuv[k];
                                        oneIsl[t] = false;
                                        note[t] = ": texture taken across a cut inside one island";
                                        continue;
                                    }
                                }
                            }
                        }
                        // With ShellStretchKeep on, a flagged triangle stays painted when vanilla
                        // paints at least half of it and it is under the keep cap. Otherwise it
                        // turns bare with code 3, and its note records how far its edges went past
                        // the median.
                        if (RaceModel.ShellStretchKeep && vshare[t] >= 0.5f && sMax[t] <= med * RaceModel.ShellStretchKeepCap)
                        {
                            RaceModel.LastStretchKeep++;
                            float x = Mathf.Max(sMax[t] / med, 1f);
                            note[t] = x > 8f ? " [kept stretch over 8x median]"
                                : x > 4f ? " [kept stretch 4x to 8x median]"
                                : sMax[t] > med * lim ? " [kept stretch 2.5x to 4x median]"
                                : " [kept: edge squeezed only]";
                        }
                        else
                        {
                            state[t] = 1;
                            bare[t] = 3;
                            nStretch++;
                            float hx = sMax[t] / med, lx = sMin[t] / med;
                            note[t] = (hx > lim ? hx > 8f ? " (texture stretched over 8x the body median)"
                                    : hx > 4f ? " (texture stretched 4x to 8x the body median)"
                                    : " (texture stretched 2.5x to 4x the body median)" : "")
                                + (lx < 1f / (2f * lim) ? lx < 0.05f ? " (an edge squeezed under 0.05x)"
                                    : lx < 0.1f ? " (an edge squeezed 0.05x to 0.1x)"
                                    : " (an edge squeezed 0.1x to 0.2x)" : "");
                        }
                    }
                }
            }
            int nShard = 0, nRing = 0, nCrack = 0, nFilledNot = 0;
            int[] pre = new int[nTri];
            // pre stores state·10 + bare before vote and fill, so the per-triangle dump can show
            // the change. For example, 13 is bare because of stretch.
            for (int t = 0; t < nTri; t++) pre[t] = state[t] * 10 + bare[t];

            // triangle neighbours across welded edges
            float weldQ = 1f / Mathf.Max(1e-7f, 0.0002f / unit);
            var weld = new Dictionary<Vector3Int, int>();
            int[] wid = new int[rv.Length];
            for (int vi = 0; vi < rv.Length; vi++)
            {
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(rv[vi].x * weldQ), Mathf.RoundToInt(rv[vi].y * weldQ), Mathf.RoundToInt(rv[vi].z * weldQ));
                int id;
                if (!weld.TryGetValue(key, out id))
                {
                    id = weld.Count;
                    weld[key] = id;
                }
                wid[vi] = id;
            }
            int[] nbr = new int[nTri * 3];
            for (int i = 0; i < nbr.Length; i++) nbr[i] = -1;
            var openEdge = new Dictionary<long, int>();
            float[] area = new float[nTri];
            for (int t = 0; t < nTri; t++)
            {
                area[t] = 0.5f * Vector3.Cross(rv[rtri[t * 3 + 1]] - rv[rtri[t * 3]], rv[rtri[t * 3 + 2]] - rv[rtri[t * 3]]).magnitude;
                for (int k = 0; k < 3; k++)
                {
                    int w0 = wid[rtri[t * 3 + k]];
                    int w1 = wid[rtri[t * 3 + (k + 1) % 3]];
                    // Edges that collapse into one weld cell have no neighbour.
                    if (w0 == w1) continue;
                    long ek = w0 < w1 ? (long)w0 << 32 | (uint)w1 : (long)w1 << 32 | (uint)w0;
                    int e;
                    // The first triangle on an edge stores its edge slot, and the second one links
                    // both ways. The entry is then set to -1, so a third triangle on the same edge
                    // stays unlinked.
                    if (openEdge.TryGetValue(ek, out e))
                    {
                        if (e >= 0)
                        {
                            nbr[t * 3 + k] = e / 3;
                            nbr[e] = t;
                            openEdge[ek] = -1;
                        }
                    }
                    else openEdge[ek] = t * 3 + k;
                }
            }
            // The painted body area is the reference for the island size cut (GripBin times this
            // area) in both island passes.
            float paintedArea = 0f;
            for (int t = 0; t < nTri; t++)
                if (state[t] == 2 && st.IsBodyTri(t)) paintedArea += area[t];

            // majority vote: a triangle outvoted by two neighbours takes their state
            for (int pass = 0; pass < RaceModel.ShellSkinVote; pass++)
            {
                var flips = new List<int>();
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] == 0) continue;
                    int other = 0, donor = -1;
                    for (int k = 0; k < 3; k++)
                    {
                        int o = nbr[t * 3 + k];
                        if (o >= 0 && state[o] != 0 && state[o] != state[t])
                        {
                            other++;
                            if (state[o] == 2) donor = o;
                        }
                    }
                    // A bare triangle pushes its donor and then itself as a pair of non-negative
                    // entries. A painted one pushes −1 − t, so triangle 0 encodes as −1 and the
                    // sign alone tells the two kinds apart.
                    if (other >= 2) flips.Add(state[t] == 1 ? donor : -1 - t);
                    if (other >= 2 && state[t] == 1) flips.Add(t);
                }
                if (flips.Count == 0) break;
                for (int f = 0; f < flips.Count; f++)
                {
                    if (flips[f] < 0)
                    {
                        int ft = -1 - flips[f];
                        state[ft] = 1;
                        bare[ft] = 4;
                        nShard++;
                    }
                    else
                    {
                        int donor = flips[f];
                        // A non-negative entry is a donor, so its target is the next entry and the
                        // index skips over it.
                        int ft = flips[++f];
                        state[ft] = 2;
                        flat[ft] = true;
                        flatUv[ft] = flatUv[donor];
                        nRing++;
                    }
                }
            }

            // islands: small painted ones are dropped, bare ones ringed by paint are filled
            int[] seen = new int[nTri];
            var stack = new Stack<int>();
            var isl = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                byte want = pass == 0 ? (byte)2 : (byte)1;
                for (int t = 0; t < nTri; t++) seen[t] = 0;
                for (int t0 = 0; t0 < nTri; t0++)
                {
                    if (state[t0] != want || seen[t0] != 0) continue;
                    isl.Clear();
                    stack.Push(t0);
                    seen[t0] = 1;
                    float islArea = 0f;
                    bool open = false, rim = false;
                    while (stack.Count > 0)
                    {
                        int t = stack.Pop();
                        isl.Add(t);
                        islArea += area[t];
                        for (int k = 0; k < 3; k++)
                        {
                            int o = nbr[t * 3 + k];
                            if (o < 0) continue;
                            if (state[o] == want)
                            {
                                if (seen[o] == 0)
                                {
                                    seen[o] = 1;
                                    stack.Push(o);
                                }
                            }
                            else if (state[o] == 0) open = true;
                            else if (state[o] >= 2) rim = true;
                        }
                    }
                    if (pass == 0)
                    {
                        // Painted components under GripBin of the painted area are dropped as
                        // shards. With ShellShardKeep on, a triangle that vanilla mostly paints is
                        // spared.
                        if (islArea < GripBin * paintedArea)
                        {
                            foreach (int t in isl)
                            {
                                if (RaceModel.ShellShardKeep && vshare[t] >= 0.5f) continue;
                                state[t] = 1;
                                bare[t] = 4;
                                nShard++;
                            }
                        }
                    }
                    else if (open || !rim)
                    {
                        foreach (int t in isl)
                            note[t] += open ? " [island open: touches a triangle that was never placed]" : " [island has no painted rim]";
                    }
                    else
                    {
                        // Large ringed bare components are filled only when drop-fill is on, every
                        // member was dropped as stretch or shard, and the farthest corner stands
                        // off its landing point by no more than the longest vanilla thigh.
                        // Otherwise they are kept bare as a separate limb or a mixed region.
                        if (islArea >= GripBin * paintedArea)
                        {
                            bool drop = RaceModel.ShellSkinDropFill;
                            float standOff = 0f;
                            if (drop)
                            {
                                foreach (int t in isl)
                                {
                                    if (bare[t] != 3 && bare[t] != 4)
                                    {
                                        drop = false;
                                        break;
                                    }
                                    for (int k = 0; k < 3; k++)
                                    {
                                        int v = rtri[t * 3 + k];
                                        standOff = Mathf.Max(standOff, (place[v] - hitP[v]).magnitude);
                                    }
                                }
                            }
                            float thigh = 0f;
                            for (int j = 0; j < nR; j++)
                                if (frameOK[j] && rbones[j] != null && rbones[j].name.Contains("UpLeg"))
                                    thigh = Mathf.Max(thigh, sI[j]);
                            if (drop && thigh > 0f && standOff > thigh)
                            {
                                drop = false;
                                foreach (int t in isl)
                                    note[t] = ": own limb, stands " + (standOff * 10000f).ToString("0") + " cm off the vanilla body (over one thigh length)";
                            }
                            if (!drop)
                            {
                                foreach (int t in isl)
                                    note[t] = note[t] + " [island kept bare: mixed or own limb, " + isl.Count + " triangles]";
                                continue;
                            }
                        }
                        // The fill starts from members that touch paint, copies the flat UV of the
                        // touching neighbour, and spreads breadth-first through the rest of this
                        // bare component.
                        var queue = new Queue<int>();
                        foreach (int t in isl)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                int o = nbr[t * 3 + k];
                                if (o >= 0 && state[o] == 2 && state[t] == 1)
                                {
                                    state[t] = 3;
                                    flat[t] = true;
                                    flatUv[t] = flatUv[o];
                                    queue.Enqueue(t);
                                }
                            }
                        }
                        while (queue.Count > 0)
                        {
                            int t = queue.Dequeue();
                            for (int k = 0; k < 3; k++)
                            {
                                int o = nbr[t * 3 + k];
                                if (o >= 0 && state[o] == 1)
                                {
                                    state[o] = 3;
                                    flat[o] = true;
                                    flatUv[o] = flatUv[t];
                                    queue.Enqueue(o);
                                }
                            }
                        }
                        nRing += isl.Count;
                    }
                }
            }
            // dropped regions (stretch or shard) ringed by paint are filled unless they stand off as own limb
            if (RaceModel.ShellSkinDropFill)
            {
                float thigh = 0f;
                for (int j = 0; j < nR; j++)
                    if (frameOK[j] && rbones[j] != null && rbones[j].name.Contains("UpLeg"))
                        thigh = Mathf.Max(thigh, sI[j]);
                float[] bareOff = new float[nTri];
                for (int t = 0; t < nTri; t++) seen[t] = 0;
                for (int t0 = 0; t0 < nTri; t0++)
                {
                    if (state[t0] != 1 || seen[t0] != 0) continue;
                    isl.Clear();
                    stack.Push(t0);
                    seen[t0] = 1;
                    float islOff = 0f;
                    while (stack.Count > 0)
                    {
                        int t = stack.Pop();
                        isl.Add(t);
                        for (int k = 0; k < 3; k++)
                        {
                            int v = rtri[t * 3 + k];
                            islOff = Mathf.Max(islOff, (place[v] - hitP[v]).magnitude);
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            int o = nbr[t * 3 + k];
                            if (o >= 0 && state[o] == 1 && seen[o] == 0)
                            {
                                seen[o] = 1;
                                stack.Push(o);
                            }
                        }
                    }
                    foreach (int t in isl) bareOff[t] = islOff;
                }
                for (int t = 0; t < nTri; t++) seen[t] = 0;
                for (int t0 = 0; t0 < nTri; t0++)
                {
                    // && binds before ||, so a triangle is skipped when it is not bare, when its
                    // bare code is neither 3 nor 4, or when it was already seen.
                    if (state[t0] != 1 || bare[t0] != 3 && bare[t0] != 4 || seen[t0] != 0) continue;
                    isl.Clear();
                    stack.Push(t0);
                    seen[t0] = 1;
                    bool open = false, rim = false;
                    float islOff = 0f;
                    while (stack.Count > 0)
                    {
                        int t = stack.Pop();
                        isl.Add(t);
                        islOff = Mathf.Max(islOff, bareOff[t]);
                        for (int k = 0; k < 3; k++)
                        {
                            int o = nbr[t * 3 + k];
                            if (o < 0) continue;
                            if (state[o] == 1 && (bare[o] == 3 || bare[o] == 4))
                            {
                                if (seen[o] == 0)
                                {
                                    seen[o] = 1;
                                    stack.Push(o);
                                }
                                continue;
                            }
                            if (state[o] == 0) open = true;
                            else if (state[o] >= 2) rim = true;
                        }
                    }
                    // With no thigh frame (thigh 0) nothing is filled. The stand-off note is
                    // written only when the offset is over the thigh.
                    if (open || !rim || thigh <= 0f || islOff > thigh)
                    {
                        if (islOff > thigh)
                            foreach (int t in isl)
                                note[t] = note[t] + " [own limb: its bare region stands " + (islOff * 10000f).ToString("0") + " cm off the vanilla body]";
                        continue;
                    }
                    // Marking members 2 keeps the fill inside this component, even where it
                    // borders other bare triangles.
                    foreach (int t in isl) seen[t] = 2;
                    var queue = new Queue<int>();
                    foreach (int t in isl)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int o = nbr[t * 3 + k];
                            if (o >= 0 && state[o] == 2 && state[t] == 1)
                            {
                                state[t] = 3;
                                flat[t] = true;
                                flatUv[t] = flatUv[o];
                                queue.Enqueue(t);
                            }
                        }
                    }
                    while (queue.Count > 0)
                    {
                        int t = queue.Dequeue();
                        for (int k = 0; k < 3; k++)
                        {
                            int o = nbr[t * 3 + k];
                            if (o >= 0 && state[o] == 1 && seen[o] == 2)
                            {
                                state[o] = 3;
                                flat[o] = true;
                                flatUv[o] = flatUv[t];
                                queue.Enqueue(o);
                            }
                        }
                    }
                    nRing += isl.Count;
                }
            }
            // cracks: a bare triangle with two painted neighbours is filled
            for (int pass = 0; pass < 2; pass++)
            {
                var cracks = new List<int>();
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] >= 2) continue;
                    int nPaint = 0, donor = -1;
                    for (int k = 0; k < 3; k++)
                    {
                        int o = nbr[t * 3 + k];
                        if (o >= 0 && state[o] >= 2)
                        {
                            nPaint++;
                            donor = o;
                        }
                    }
                    if (nPaint >= 2)
                    {
                        cracks.Add(t);
                        cracks.Add(donor);
                    }
                }
                for (int c = 0; c < cracks.Count; c += 2)
                {
                    if (state[cracks[c]] == 0) nFilledNot++;
                    state[cracks[c]] = 3;
                    flat[cracks[c]] = true;
                    flatUv[cracks[c]] = flatUv[cracks[c + 1]];
                }
                nCrack += cracks.Count / 2;
            }
            // PaintGrow continues growth on the same state arrays. It is told whether ac holds
            // data.
            PaintGrow(nTri, state, bare, flat, flatUv, note, nbr, rtri, rbw, rbones, st.ac.Value != null, rv, rbp, rIdx);
            if (RaceModel.PaintSmoothPasses > 0 || RaceModel.FitFor(FitSw.PaintSmooth, FitKeyNow))
            {
                // When the envelope is in use, paint spreads from painted envelope triangles into
                // envelope triangles left bare only because their texel was unpainted (code 0).
                // Triangles dropped for other reasons stay bare.
                var queue = new Queue<int>();
                for (int t = 0; t < nTri; t++)
                    if (state[t] >= 2 && st.IsEnvelopeTri(t)) queue.Enqueue(t);
                int filled = 0;
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    for (int k = 0; k < 3; k++)
                    {
                        int o = nbr[t * 3 + k];
                        if (o >= 0 && state[o] == 1 && bare[o] == 0 && st.IsEnvelopeTri(o))
                        {
                            state[o] = 3;
                            flat[o] = true;
                            flatUv[o] = flatUv[t];
                            filled++;
                            queue.Enqueue(o);
                        }
                    }
                }
                Jotunn.Logger.LogInfo("RaceModel paint envelope filled " + filled + " torso triangles left bare for an unpainted texel");
            }

            // legs and feet
            int legBareNot = 0, legBarePlaced = 0, legPainted = 0, openNot = 0, openPlaced = 0;
            // Leg counts are diagnostic only. A triangle counts as leg when corner 0's first bone
            // name ends in "Leg", and its open edges are counted by whether it was ever placed.
            for (int t = 0; t < nTri; t++)
            {
                int lb = rbw[rtri[t * 3]].boneIndex0;
                string bn = lb < rbones.Length && rbones[lb] != null ? rbones[lb].name : "";
                if (!bn.EndsWith("Leg")) continue;
                if (state[t] >= 2)
                {
                    legPainted++;
                    continue;
                }
                if (state[t] == 0) legBareNot++;
                else legBarePlaced++;
                for (int k = 0; k < 3; k++)
                {
                    if (nbr[t * 3 + k] >= 0) continue;
                    if (state[t] == 0) openNot++;
                    else openPlaced++;
                }
            }
            string legNote = ", legs: " + legPainted + " painted, " + legBarePlaced + " bare placed, " + legBareNot
                + " bare not placed (" + nFilledNot + " not-placed filled; open edges on bare: " + openPlaced
                + " placed, " + openNot + " not placed)";
            // A foot triangle needs all three corners' first bone on this side and named Foot or
            // Toe. Bare foot triangles, unplaced ones included, are indexed by their corners' 0.2
            // mm spots. Paint then floods from painted foot triangles through shared spots, so a
            // bare piece touching paint at one corner is filled.
            for (int side = 0; side < 2; side++)
            {
                string sideName = side == 0 ? "Left" : "Right";
                float paintA = 0f, allA = 0f;
                var paintedT = new List<int>();
                var bareT = new List<int>();
                for (int t = 0; t < nTri; t++)
                {
                    bool foot = true;
                    for (int k = 0; k < 3 && foot; k++)
                    {
                        int fb = rbw[rtri[t * 3 + k]].boneIndex0;
                        string bn = fb < rbones.Length && rbones[fb] != null ? rbones[fb].name : "";
                        foot = bn.StartsWith(sideName) && (bn.EndsWith("Foot") || bn.Contains("Toe"));
                    }
                    if (!foot) continue;
                    float fa = 0.5f * Vector3.Cross(rv[rtri[t * 3 + 1]] - rv[rtri[t * 3]], rv[rtri[t * 3 + 2]] - rv[rtri[t * 3]]).magnitude;
                    allA += fa;
                    if (state[t] >= 2)
                    {
                        paintA += fa;
                        paintedT.Add(t);
                    }
                    else bareT.Add(t);
                }
                // A side with no foot area reports 100 % painted.
                float footShare = allA > 0f ? paintA / allA : 1f;
                int footFilled = 0;
                if (paintA > 0f && bareT.Count > 0)
                {
                    float fq = 1f / Mathf.Max(1e-7f, 0.0002f / unit);
                    var byKey = new Dictionary<Vector3Int, List<int>>();
                    foreach (int t in bareT)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            Vector3Int key = st.FootKey(rtri[t * 3 + k], fq);
                            List<int> kl;
                            if (!byKey.TryGetValue(key, out kl))
                            {
                                kl = new List<int>();
                                byKey[key] = kl;
                            }
                            kl.Add(t);
                        }
                    }
                    var queue = new Queue<int>(paintedT);
                    while (queue.Count > 0)
                    {
                        int t = queue.Dequeue();
                        for (int k = 0; k < 3; k++)
                        {
                            List<int> kl;
                            if (!byKey.TryGetValue(st.FootKey(rtri[t * 3 + k], fq), out kl)) continue;
                            foreach (int o in kl)
                            {
                                if (state[o] >= 2) continue;
                                state[o] = 3;
                                flat[o] = true;
                                flatUv[o] = flatUv[t];
                                footFilled++;
                                queue.Enqueue(o);
                            }
                        }
                    }
                }
                int unpainted = 0;
                var footLists = new[] { paintedT, bareT };
                // With ShellFootUnpaint on, painted or filled foot triangles whose known vanilla
                // share is under half go back to bare with code 5. A share of −1 is unknown and is
                // left painted.
                if (RaceModel.ShellFootUnpaint)
                {
                    foreach (List<int> fl in footLists)
                    {
                        foreach (int t in fl)
                        {
                            if (state[t] >= 2 && vshare[t] >= 0f && vshare[t] < 0.5f)
                            {
                                state[t] = 1;
                                flat[t] = false;
                                bare[t] = 5;
                                note[t] = " [foot kept bare: the vanilla texture paints under half of it]";
                                unpainted++;
                            }
                        }
                    }
                }
                int vpNone = 0, vpLow = 0, vpHigh = 0, nPaintedF = 0, nFilledF = 0;
                float footArea = 0f;
                foreach (List<int> fl in footLists)
                {
                    foreach (int t in fl)
                    {
                        if (vshare[t] < 0f) vpNone++;
                        else if (vshare[t] < 0.5f) vpLow++;
                        else vpHigh++;
                        if (state[t] == 2) nPaintedF++;
                        else if (state[t] == 3) nFilledF++;
                        if (state[t] >= 2)
                            footArea += 0.5f * Vector3.Cross(rv[rtri[t * 3 + 1]] - rv[rtri[t * 3]], rv[rtri[t * 3 + 2]] - rv[rtri[t * 3]]).magnitude;
                    }
                }
                legNote = legNote + " {FOOTDIAG " + sideName + " unpaintOn=" + RaceModel.ShellFootUnpaint
                    + " tris=" + (paintedT.Count + bareT.Count) + " vp-1=" + vpNone + " vp<.5=" + vpLow + " vp>=.5=" + vpHigh
                    + " rule-returned-bare=" + unpainted + " painted(state2)=" + nPaintedF + " filled(state3)=" + nFilledF
                    + " paintedAreaCm2=" + (footArea * 10000f / (unit * unit)).ToString("0") + "}";
                legNote = legNote + ", " + sideName.ToLowerInvariant() + " foot " + (100f * footShare).ToString("0") + " % painted"
                    + (footFilled > 0 ? " (" + footFilled + " triangles filled)" : "")
                    + (unpainted > 0 ? " (" + unpainted + " left bare, vanilla paints under half)" : "");
            }

            // tail guard: the body's own tail stays skin
            bool[] tail = new bool[nTri];
            string tailNote = "";
            // The tail is measured on the unsqueezed positions when the squeeze array belongs to
            // this mesh and matches its vertex count.
            st.rvT = RaceModel.ShellTailRest && m_sqMesh == rm && m_sqOrig != null && m_sqOrig.Length == rv.Length ? m_sqOrig : rv;
            if (st.rvT != rv) tailNote += ", tail measured on the unsqueezed body";
            if (RaceModel.ShellTailBare)
            {
                try
                {
                    Vector3? hips = st.BonePos("Hips");
                    Vector3? neck = st.BonePos("Neck");
                    Vector3? lUp = st.BonePos("LeftUpLeg");
                    Vector3? rUp = st.BonePos("RightUpLeg");
                    Vector3? lFoot = st.BonePos("LeftFoot");
                    Vector3? lToe = st.BonePos("LeftToeBase");
                    Vector3? rFoot = st.BonePos("RightFoot");
                    Vector3? rToe = st.BonePos("RightToeBase");
                    // All eight landmark bones must resolve, or the guard turns itself off and
                    // leaves paint as it is.
                    if (!hips.HasValue || !neck.HasValue || !lUp.HasValue || !rUp.HasValue
                        || !lFoot.HasValue || !lToe.HasValue || !rFoot.HasValue || !rToe.HasValue)
                    {
                        tailNote = ", tail guard: bones missing, off";
                    }
                    else
                    {
                        Vector3[] rvT = st.rvT;
                        // The frame is built so that up runs hips to neck, side runs from the
                        // right thigh to the left one and is made square to up, and forward is
                        // side × up. Forward is flipped if it points against the toes. A parent
                        // Player's forward, flattened to the up plane and at least 0.2 long,
                        // replaces it.
                        Vector3 up = (neck.Value - hips.Value).normalized;
                        Vector3 sideAx = lUp.Value - rUp.Value;
                        sideAx = (sideAx - up * Vector3.Dot(sideAx, up)).normalized;
                        Vector3 fwd = Vector3.Cross(sideAx, up).normalized;
                        if (!(Vector3.Dot(fwd, lToe.Value - lFoot.Value + (rToe.Value - rFoot.Value)) >= 0f)) fwd = -fwd;
                        Player player = r.GetComponentInParent<Player>();
                        if (player != null)
                        {
                            Vector3 pf = r.transform.InverseTransformDirection(player.transform.forward);
                            pf -= up * Vector3.Dot(pf, up);
                            if (pf.magnitude > 0.2f)
                            {
                                pf.Normalize();
                                tailNote = ", tail frame: player forward " + (Vector3.Dot(pf, fwd) >= 0f ? "agrees" : "DISAGREES") + " with the toes";
                                fwd = pf;
                            }
                        }
                        int nv = rvT.Length;
                        float[] hUp = new float[nv], hSide = new float[nv], hBack = new float[nv];
                        float upLo = float.MaxValue, upHi = float.MinValue;
                        for (int v = 0; v < nv; v++)
                        {
                            // Heights, side offsets and distances behind are measured from the
                            // hips and converted to metres. ks is the body height in metres
                            // divided by 2.088 and scales the side bands.
                            Vector3 d = rvT[v] - hips.Value;
                            hUp[v] = Vector3.Dot(d, up) * unit;
                            hSide[v] = Vector3.Dot(d, sideAx) * unit;
                            hBack[v] = -Vector3.Dot(d, fwd) * unit;
                            upLo = Mathf.Min(upLo, Vector3.Dot(rvT[v], up));
                            upHi = Mathf.Max(upHi, Vector3.Dot(rvT[v], up));
                        }
                        float ks = (upHi - upLo) * unit / 2.088f;
                        // The hip plane is the farthest-back vertex within 5 cm of hip height
                        // whose side offset lies between 0.12·ks and 0.22·ks, outside the middle
                        // where a tail would sit.
                        float plane = float.MinValue;
                        for (int v = 0; v < nv; v++)
                            if (Mathf.Abs(hUp[v]) < 0.05f && Mathf.Abs(hSide[v]) > 0.12f * ks && Mathf.Abs(hSide[v]) < 0.22f * ks)
                                plane = Mathf.Max(plane, hBack[v]);
                        // A flag file in the BepInEx root turns on a log of 10 cm height slices
                        // with the farthest-back point in the middle, side and wide bands.
                        if (File.Exists(Path.Combine(Paths.BepInExRootPath, "fef-tail-diag.on")))
                        {
                            var diag = new StringBuilder("TAILDIAG " + (r.sharedMesh != null ? r.sharedMesh.name : "?") + " ks "
                                + ks.ToString("0.00") + " unit " + unit.ToString("0.0000") + " hipsH0 slices(dh: mid/side/wide rear max m):");
                            for (int s = -7; s < 6; s++)
                            {
                                float s0 = s * 0.1f;
                                float s1 = s0 + 0.1f;
                                float dMid = -9f, dSide = -9f, dWide = -9f;
                                for (int v = 0; v < nv; v++)
                                {
                                    if (hUp[v] < s0 || hUp[v] >= s1) continue;
                                    float ax = Mathf.Abs(hSide[v]);
                                    if (ax < 0.06f) dMid = Mathf.Max(dMid, hBack[v]);
                                    if (ax > 0.12f * ks && ax < 0.22f * ks) dSide = Mathf.Max(dSide, hBack[v]);
                                    if (ax > 0.3f * ks) dWide = Mathf.Max(dWide, hBack[v]);
                                }
                                diag.Append(" [" + s0.ToString("+0.0;-0.0") + ": " + dMid.ToString("0.00") + "/" + dSide.ToString("0.00") + "/" + dWide.ToString("0.00") + "]");
                            }
                            Jotunn.Logger.LogInfo(diag.ToString());
                        }
                        // If the lower back, 25 to 45 cm above the hips, gives a plane 0.12·ks
                        // behind it that is nearer than the hip plane, that plane is used instead.
                        float lowBack = float.MinValue;
                        for (int v = 0; v < nv; v++)
                            if (hUp[v] >= 0.25f && hUp[v] <= 0.45f && Mathf.Abs(hSide[v]) < 0.22f * ks)
                                lowBack = Mathf.Max(lowBack, hBack[v]);
                        float hipBand = plane;
                        if (lowBack > float.MinValue && (plane == float.MinValue || lowBack + 0.12f * ks < plane))
                            plane = lowBack + 0.12f * ks;
                        tailNote = tailNote + ", tail planes: hip band " + (hipBand > float.MinValue ? hipBand.ToString("0.000") : "none")
                            + ", lower back " + (lowBack > float.MinValue ? (lowBack + 0.12f * ks).ToString("0.000") : "none");
                        bool found = false;
                        if (plane > float.MinValue)
                        {
                            // The plane is pushed 3 cm back. A tail exists only if some vertex
                            // below 15 cm above the hips, and not excluded by TailSkip, lies more
                            // than 10 cm beyond it. For example, with a plane at 0.10 a vertex is
                            // needed past 0.23.
                            plane += 0.03f;
                            for (int v = 0; v < nv && !found; v++)
                                if (hBack[v] > plane + 0.1f && hUp[v] < 0.15f && !st.TailSkip(v)) found = true;
                        }
                        if (!found)
                        {
                            float bMax = float.MinValue, bMin = float.MaxValue;
                            int band = 0;
                            for (int v = 0; v < nv; v++)
                            {
                                bMax = Mathf.Max(bMax, hBack[v]);
                                bMin = Mathf.Min(bMin, hBack[v]);
                                if (Mathf.Abs(hUp[v]) < 0.05f && Mathf.Abs(hSide[v]) > 0.12f * ks && Mathf.Abs(hSide[v]) < 0.22f * ks) band++;
                            }
                            tailNote = tailNote + ", tail guard: no tail (plane " + (plane > float.MinValue ? plane.ToString("0.000") : "none")
                                + "; behind extent " + bMin.ToString("0.00") + ".." + bMax.ToString("0.00") + " m, band verts " + band
                                + ", ks " + ks.ToString("0.00") + ", up dot " + Vector3.Dot(up, Vector3.up).ToString("0.00") + ")";
                        }
                        else
                        {
                            int nTail = 0;
                            float tailA = 0f, tookA = 0f;
                            float qd = 1f / Mathf.Max(1e-7f, 0.0002f / unit);
                            int grown = 0;
                            bool[] mask = new bool[nTri];
                            // Any triangle with a corner behind the plane and under 50 cm above
                            // the hips seeds the tail mask.
                            for (int t = 0; t < nTri; t++)
                            {
                                for (int k = 0; k < 3; k++)
                                {
                                    int v = rtri[t * 3 + k];
                                    if (hBack[v] > plane && hUp[v] < 0.5f && !st.TailSkip(v))
                                    {
                                        mask[t] = true;
                                        break;
                                    }
                                }
                            }
                            bool[] grow = new bool[nTri];
                            Array.Copy(mask, grow, nTri);
                            // Three dilation steps add triangles that share a 0.2 mm spot with the
                            // mask and whose corners are all low and not skipped, so the tail's
                            // root joins the mask.
                            for (int step = 0; step < 3; step++)
                            {
                                var keys = new HashSet<Vector3Int>();
                                for (int t = 0; t < nTri; t++)
                                    if (grow[t])
                                        for (int k = 0; k < 3; k++) keys.Add(st.TailKey(rtri[t * 3 + k], qd));
                                var add = new List<int>();
                                for (int t = 0; t < nTri; t++)
                                {
                                    if (grow[t]) continue;
                                    bool touch = false, low = true;
                                    for (int k = 0; k < 3; k++)
                                    {
                                        int v = rtri[t * 3 + k];
                                        if (keys.Contains(st.TailKey(v, qd))) touch = true;
                                        if (hUp[v] >= 0.5f || st.TailSkip(v)) low = false;
                                    }
                                    if (touch && low) add.Add(t);
                                }
                                foreach (int t in add) grow[t] = true;
                                grown += add.Count;
                            }
                            for (int t = 0; t < nTri; t++) mask[t] = grow[t];
                            tailNote = tailNote + ", root dilation +" + grown + " triangles";
                            // Tail triangles are forced bare with code 6 and lose any flat UV.
                            // Areas are converted from mesh units² to cm² for the note.
                            for (int t = 0; t < nTri; t++)
                            {
                                if (!mask[t]) continue;
                                tail[t] = true;
                                nTail++;
                                float ta = 0.5f * Vector3.Cross(rvT[rtri[t * 3 + 1]] - rvT[rtri[t * 3]], rvT[rtri[t * 3 + 2]] - rvT[rtri[t * 3]]).magnitude;
                                tailA += ta;
                                if (state[t] >= 2)
                                {
                                    tookA += ta;
                                    flat[t] = false;
                                }
                                state[t] = 1;
                                bare[t] = 6;
                                note[t] = " [tail: the body's own limb stays skin]";
                            }
                            tailNote = tailNote + ", tail guard: plane " + plane.ToString("0.000") + " m behind the hips, " + nTail
                                + " tail triangles (" + (tailA * unit * unit * 10000f).ToString("0") + " cm2), "
                                + (tookA * unit * unit * 10000f).ToString("0") + " cm2 of paint taken off";
                        }
                    }
                }
                catch (Exception te)
                {
                    tailNote = ", tail guard failed: " + te.Message;
                }
            }

            // m_hardVert flags the vertices cut as stand-off in the hard-part rule. m_hideSig is
            // cleared whenever such a set exists now, or when the set appears or disappears.
            bool[] prevHard = m_hardVert;
            if (hardStand)
            {
                m_hardVert = new bool[rv.Length];
                for (int vi = 0; vi < rv.Length; vi++) m_hardVert[vi] = why[vi] == 6;
            }
            else m_hardVert = null;
            if ((prevHard == null) != (m_hardVert == null) || m_hardVert != null) m_hideSig = "";
            if (hardStand && RaceModel.HardSmoothRounds > 0)
            {
                int forced = HardTriForce(rtri, why, state, flat, bare);
                Jotunn.Logger.LogInfo("RaceModel hard smooth: " + forced + " painted triangles with a hard corner returned to the body (crack fill, growth)");
            }

            // mail window tiling
            MailWin mail = default(MailWin);
            // Tiling needs the envelope positions and PaintTile on, plus a mail window found on
            // the chest texture.
            bool tile = st.envPos != null && RaceModel.PaintTile;
            if (tile)
            {
                mail = FindMailWindow(mat.HasProperty(RaceModel.s_chestTex) ? mat.GetTexture(RaceModel.s_chestTex) : null);
                tile = mail.Ok;
                Jotunn.Logger.LogInfo("RaceModel paint tile: " + RaceModel.LastTile);
            }
            Vector2[] tileUv = new Vector2[3];
            bool[] drawn = new bool[nTri];
            bool[] waistTile = new bool[nTri];
            bool[] waistCut = new bool[nTri];
            string waistNote = "";
            if (tile && RaceModel.ShellWaist)
            {
                try
                {
                    RaceModel.WaistTris(rv, rtri, nTri, rbp, rIdx, unit, r, tail, out waistTile, out waistCut);
                    waistNote = RaceModel.LastWaist;
                }
                catch (Exception we)
                {
                    waistNote = "waist failed: " + we.Message;
                }
            }
            bool[] tileFill = new bool[nTri];
            // Tile fill first marks the vertices of painted or fully tileable triangles as near. A
            // bare triangle that is not fully tileable is then tiled if all its corners are near
            // and at least one is tileable.
            if (tile && RaceModel.PaintTileAll && RaceModel.PaintTileFill)
            {
                bool[] near = new bool[rv.Length];
                for (int t = 0; t < nTri; t++)
                {
                    int b0 = t * 3;
                    if (state[t] >= 2 || st.Tileable(rtri[b0]) && st.Tileable(rtri[b0 + 1]) && st.Tileable(rtri[b0 + 2]))
                    {
                        near[rtri[b0]] = true;
                        near[rtri[b0 + 1]] = true;
                        near[rtri[b0 + 2]] = true;
                    }
                }
                int nFill = 0;
                for (int t = 0; t < nTri; t++)
                {
                    int b0 = t * 3;
                    if (state[t] >= 2) continue;
                    if (st.Tileable(rtri[b0]) && st.Tileable(rtri[b0 + 1]) && st.Tileable(rtri[b0 + 2])) continue;
                    if (!near[rtri[b0]] || !near[rtri[b0 + 1]] || !near[rtri[b0 + 2]]) continue;
                    if (st.Tileable(rtri[b0]) || st.Tileable(rtri[b0 + 1]) || st.Tileable(rtri[b0 + 2]))
                    {
                        tileFill[t] = true;
                        nFill++;
                    }
                }
                Jotunn.Logger.LogInfo("RaceModel paint tile fill: " + nFill + " island triangles tiled");
            }
            // Waist-cut triangles are never emitted. A triangle is tiled when all its corners are
            // tileable and it is painted (or TileAll is on), or when tile fill or the waist marks
            // it. Only tiled or painted and filled triangles are drawn.
            for (int t = 0; t < nTri; t++)
            {
                int b0 = t * 3;
                if (waistCut[t]) continue;
                bool tiled = tile && (st.Tileable(rtri[b0]) && st.Tileable(rtri[b0 + 1]) && st.Tileable(rtri[b0 + 2])
                    && (state[t] >= 2 || RaceModel.PaintTileAll) || tileFill[t] || waistTile[t]);
                if (!tiled && state[t] < 2) continue;
                drawn[t] = true;
                // Tile UVs come from envelope positions and the summed corner normals, with the
                // mesh-to-centimetre scale and the tile size in centimetres.
                if (tiled)
                    PaintTileUv(mail, st.envPos[rtri[b0]], st.envPos[rtri[b0 + 1]], st.envPos[rtri[b0 + 2]],
                        st.envN[rtri[b0]] + st.envN[rtri[b0 + 1]] + st.envN[rtri[b0 + 2]], unit * 100f, RaceModel.PaintTileCm, tileUv);
                for (int k = 0; k < 3; k++)
                {
                    int v = rtri[b0 + k];
                    // The UV source, in order: tile UVs, then one flat UV for all three corners,
                    // then a shared vertex per race vertex for one-island triangles, where the
                    // first UV written wins, and otherwise a separate vertex per corner.
                    if (tiled) tris.Add(st.AddVertex(v, tileUv[k]));
                    else if (flat[t]) tris.Add(st.AddVertex(v, flatUv[t]));
                    else if (oneIsl[t])
                    {
                        int idx;
                        if (!shared.TryGetValue(v, out idx))
                        {
                            idx = st.AddVertex(v, tuv[b0 + k]);
                            shared[v] = idx;
                        }
                        tris.Add(idx);
                    }
                    else tris.Add(st.AddVertex(v, tuv[b0 + k]));
                }
            }
            // Any earlier hide data is dropped. A new one is built from the drawn set only when
            // the envelope exists and PaintHideBody is on.
            PaintHideDrop();
            if (st.envPos != null && RaceModel.PaintHideBody)
            {
                try
                {
                    PaintHideBuild(rtri, drawn, rv.Length);
                }
                catch (Exception he)
                {
                    Jotunn.Logger.LogWarning("RaceModel paint hide failed: " + he.Message);
                }
            }
            try
            {
                // Statistics only, on the landing points of painted and filled triangles. Each is
                // counted by whether its corners hit one vanilla triangle, touching triangles or
                // triangles apart, and whether any landing edge exceeds four times the median
                // landing edge.
                int nP = 0, one = 0, touching = 0, apart = 0, crossing = 0, jump = 0;
                var gaps = new List<float>();
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] < 2) continue;
                    for (int k = 0; k < 3; k++)
                        gaps.Add((hitP[rtri[t * 3 + k]] - hitP[rtri[t * 3 + (k + 1) % 3]]).magnitude);
                }
                gaps.Sort();
                float medGap = gaps.Count > 0 ? Mathf.Max(1e-6f, gaps[gaps.Count / 2]) : 1f;
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] < 2) continue;
                    nP++;
                    int v0 = rtri[t * 3], v1 = rtri[t * 3 + 1], v2 = rtri[t * 3 + 2];
                    if (pisl[v0] != pisl[v1] || pisl[v1] != pisl[v2]) crossing++;
                    int h0 = hitBt[v0], h1 = hitBt[v1], h2 = hitBt[v2];
                    if (h0 == h1 && h1 == h2) one++;
                    else if (st.Touching(h0, h1) && st.Touching(h1, h2) && st.Touching(h0, h2)) touching++;
                    else apart++;
                    float e01 = (hitP[v0] - hitP[v1]).magnitude;
                    float e12 = (hitP[v1] - hitP[v2]).magnitude;
                    float e20 = (hitP[v2] - hitP[v0]).magnitude;
                    if (Mathf.Max(e01, Mathf.Max(e12, e20)) > 4f * medGap) jump++;
                }
                RaceModel.LastPlace = "placement of " + nP + " painted triangles: one vanilla triangle " + one
                    + ", touching vanilla triangles " + touching + ", apart in one island " + apart
                    + ", crossing islands before the seam re-query " + crossing + ", landing jump over 4x median " + jump
                    + " (median landing gap " + medGap.ToString("0.0000") + ")";
            }
            catch (Exception pce)
            {
                RaceModel.LastPlace = "placement count failed: " + pce.Message;
            }
            RaceModel.LastSpeckle = RaceModel.LastStand + " stand-off vertices left out, " + nStretch + " stretched triangles left bare, "
                + nShard + " shard triangles dropped, " + nRing + " ringed triangles filled, " + nCrack + " crack triangles filled"
                + legNote + tailNote;
            // When no triangle is drawn, no mesh or renderer is made and false is returned with a
            // note of how many vertices were placed.
            if (tris.Count == 0)
            {
                RaceModel.LastSkin = "RaceModel skin shell: textures " + texNames + " touch no race body triangle ("
                    + nOk + "/" + rv.Length + " vertices placed)";
                Jotunn.Logger.LogInfo(RaceModel.LastSkin);
                return false;
            }

            // the shell mesh
            m_shellMesh = new Mesh { name = "FEF_Skin" };
            st.aud = new Dictionary<string, float[]>();
            // 32-bit indices allow more than 65535 shell vertices. The race bind poses make the
            // shell skin on the race skeleton.
            m_shellMesh.indexFormat = IndexFormat.UInt32;
            m_shellMesh.SetVertices(st.pos);
            m_shellMesh.SetNormals(st.nrm);
            m_shellMesh.SetUVs(0, st.uvs);
            m_shellMesh.boneWeights = st.wts.ToArray();
            m_shellMesh.bindposes = rbp;
            m_shellMesh.SetTriangles(tris, 0);
            // The follow seeds are taken from the source list built during AddVertex, and
            // subdivision updates them along with the mesh. A failed subdivision is only logged.
            List<KeyValuePair<int, float>[]> follow = ShellFollowSeed(st.sfSrc);
            if (RaceModel.ShellSkinSubdiv > 0)
            {
                try
                {
                    SubdivideShell(m_shellMesh, RaceModel.ShellSkinSubdiv, follow);
                }
                catch (Exception se)
                {
                    Jotunn.Logger.LogWarning("RaceModel skin shell subdivide failed: " + se.Message);
                }
            }
            // Unless a full-coverage switch is on, the possibly subdivided mesh is tested again. A
            // piece is kept only if all three corners and its centroid lie on painted texels, and
            // each cut piece is audited with its area and painted share.
            if (!m_shellFullC && !m_shellFullL)
            {
                Vector2[] muv = m_shellMesh.uv;
                int[] mtri = m_shellMesh.GetTriangles(0);
                var keep = new List<int>(mtri.Length);
                Vector3[] mv = m_shellMesh.vertices;
                BoneWeight[] mbw = m_shellMesh.boneWeights;
                for (int t = 0; t + 2 < mtri.Length; t += 3)
                {
                    Vector2 u0 = muv[mtri[t]];
                    Vector2 u1 = muv[mtri[t + 1]];
                    Vector2 u2 = muv[mtri[t + 2]];
                    if (Covered(st.ac, st.al, u0, st.th) && Covered(st.ac, st.al, u1, st.th) && Covered(st.ac, st.al, u2, st.th)
                        && Covered(st.ac, st.al, (u0 + u1 + u2) / 3f, st.th))
                    {
                        keep.Add(mtri[t]);
                        keep.Add(mtri[t + 1]);
                        keep.Add(mtri[t + 2]);
                    }
                    else
                    {
                        st.Audit(st.BoneKey(mbw[mtri[t]].boneIndex0) + "\tcut after painting: a corner or the centre of the drawn piece is on an unpainted texel",
                            0.5f * Vector3.Cross(mv[mtri[t + 1]] - mv[mtri[t]], mv[mtri[t + 2]] - mv[mtri[t]]).magnitude,
                            RaceModel.VanillaPaintShare(u0, u1, u2, st.PaintedUv));
                    }
                }
                if (keep.Count > 0) m_shellMesh.SetTriangles(keep, 0);
                tris = keep;
            }

            // audit files
            try
            {
                // bareWhy is indexed by bare code. A bare triangle with code 0 shows entry 2,
                // texel unpainted, and an unplaced one with code 0 shows entry 0.
                string[] bareWhy = { "bare: not placed on the vanilla body", "bare: lost across a texture seam", "bare: texel unpainted",
                    "bare: dropped as stretched", "bare: dropped as a shard", "bare: foot, vanilla paints under half", "bare: tail, the body's own limb" };
                for (int t = 0; t < nTri; t++)
                {
                    float ta = 0.5f * Vector3.Cross(rv[rtri[t * 3 + 1]] - rv[rtri[t * 3]], rv[rtri[t * 3 + 2]] - rv[rtri[t * 3]]).magnitude;
                    string key = tail[t] ? "tail" : st.BoneKey(rbw[rtri[t * 3]].boneIndex0);
                    string what;
                    if (state[t] == 2) what = flat[t] ? "painted: flat spot" : "painted" + note[t];
                    else if (state[t] == 3) what = "filled from a neighbour";
                    else what = bareWhy[state[t] == 1 && bare[t] == 0 ? 2 : bare[t]]
                        + (state[t] == 1 && note[t] != null ? note[t] : "")
                        + (state[t] == 1 && !oneIsl[t] ? ", triangle across a texture seam" : "");
                    // Audit rows gather area and paint share under the key of corner 0's first
                    // bone, or tail, plus a category. The totals are written as one appended line
                    // per key.
                    st.Audit(key + "\t" + what, ta, vshare[t]);
                }
                string meshName = r.sharedMesh != null ? r.sharedMesh.name : "?";
                var auditText = new StringBuilder();
                string stampText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Areas are stored in mesh units² and converted to cm² with unit² · 10000.
                float cm2 = unit * unit * 10000f;
                foreach (KeyValuePair<string, float[]> kv in st.aud)
                {
                    auditText.Append(stampText).Append('\t').Append(meshName).Append('\t').Append(texNames).Append('\t')
                        .Append(kv.Key).Append('\t').Append((int)kv.Value[0]).Append('\t')
                        .Append((kv.Value[1] * cm2).ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
                        .Append(RaceModel.ShellAuditTail(kv.Value[2] * cm2, kv.Value[3] * cm2)).Append('\n');
                }
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-shell-audit.tsv"), auditText.ToString());
                // The column header file is rewritten on every build, while the data files are
                // appended.
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-shell-audit-columns.txt"), string.Join("\t", RaceModel.ShellAuditColumns) + "\n");
                var notPlaced = new SortedDictionary<string, float[]>();
                string[] placeWhy = { "placed", "head/neck weight", "weight on bone absent from vanilla", "mapped weight under 0.5",
                    "radius ray miss", "no vanilla triangle with limb overlap", "stand-off" };
                for (int t = 0; t < nTri; t++)
                {
                    if (state[t] != 0) continue;
                    int w = 0;
                    // An unplaced triangle is filed under the highest why code among its corners.
                    // Corners with 0, 3 and 5 give "no vanilla triangle with limb overlap".
                    for (int k = 0; k < 3; k++) w = Mathf.Max(w, why[rtri[t * 3 + k]]);
                    float ta = 0.5f * Vector3.Cross(rv[rtri[t * 3 + 1]] - rv[rtri[t * 3]], rv[rtri[t * 3 + 2]] - rv[rtri[t * 3]]).magnitude;
                    string key = (tail[t] ? "tail" : st.BoneKey(rbw[rtri[t * 3]].boneIndex0)) + "\t" + placeWhy[w];
                    float[] row;
                    if (!notPlaced.TryGetValue(key, out row)) notPlaced[key] = row = new float[2];
                    row[0]++;
                    row[1] += ta;
                }
                var placeText = new StringBuilder();
                foreach (KeyValuePair<string, float[]> kv in notPlaced)
                {
                    placeText.Append(stampText).Append('\t').Append(meshName).Append('\t').Append(texNames).Append('\t')
                        .Append(kv.Key).Append('\t').Append((int)kv.Value[0]).Append('\t')
                        .Append((kv.Value[1] * cm2).ToString("0.0", CultureInfo.InvariantCulture)).Append('\n');
                }
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-shell-place.tsv"), placeText.ToString());
                // With TrisMap on, snapshots of the triangle and vertex data are kept on the
                // component. Arrays that change later are cloned.
                if (RaceModel.TrisMap)
                {
                    m_dbgRtri = rtri;
                    m_dbgState = (byte[])state.Clone();
                    m_dbgWhy = (byte[])bare.Clone();
                    m_dbgPre = (int[])pre.Clone();
                    m_dbgVWhy = (byte[])why.Clone();
                    m_dbgRv = rv;
                    m_dbgTail = (bool[])tail.Clone();
                    m_dbgStr = (string[])note.Clone();
                    m_dbgMesh = meshName;
                }
                RaceModel.AuditFeet(meshName, texNames, unit, rv, rtri, rbw, rbones, vv, vbw, vbones, vbp, state, vshare);
                // A flag file in the BepInEx root turns on a per-triangle dump: the centroid in
                // cm, the mean reach ratio, and the offset and landing point scaled by 10000.
                if (File.Exists(Path.Combine(Paths.BepInExRootPath, "fef-shell-tris.on")))
                {
                    var triText = new StringBuilder();
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    float cm = unit * 100f;
                    for (int t = 0; t < nTri; t++)
                    {
                        int v0 = rtri[t * 3], v1 = rtri[t * 3 + 1], v2 = rtri[t * 3 + 2];
                        Vector3 c = (rv[v0] + rv[v1] + rv[v2]) / 3f;
                        triText.Append(meshName).Append('\t').Append(texNames).Append('\t')
                            .Append(tail[t] ? "tail" : st.BoneKey(rbw[v0].boneIndex0)).Append('\t')
                            .Append((int)state[t]).Append('\t').Append((int)bare[t]).Append('\t').Append(note[t] ?? "").Append('\t')
                            .Append((c.x * cm).ToString("0.0", inv)).Append('\t')
                            .Append((c.y * cm).ToString("0.0", inv)).Append('\t')
                            .Append((c.z * cm).ToString("0.0", inv));
                        Vector3 hit = (hitP[v0] + hitP[v1] + hitP[v2]) / 3f;
                        Vector3 at = (place[v0] + place[v1] + place[v2]) / 3f;
                        triText.Append('\t').Append(((occ[v0] + occ[v1] + occ[v2]) / 3f).ToString("0.00", inv)).Append('\t')
                            .Append(((at - hit).magnitude * 10000f).ToString("0.0", inv)).Append('\t')
                            .Append((hit.x * 10000f).ToString("0.0", inv)).Append('\t')
                            .Append((hit.y * 10000f).ToString("0.0", inv)).Append('\t')
                            .Append((hit.z * 10000f).ToString("0.0", inv)).Append('\t')
                            .Append(oneIsl[t] ? 1 : 0).Append('\t')
                            .Append((ok[v0] ? 1 : 0) + (ok[v1] ? 1 : 0) + (ok[v2] ? 1 : 0)).Append('\t')
                            .Append(domBone[v0] >= 0 && rbones[domBone[v0]] != null ? rbones[domBone[v0]].name : "-").Append('\t')
                            .Append(domBone[v0] < 0 || !frameOK[domBone[v0]] ? 0 : 1).Append('\t')
                            .Append(pre[t]).Append('\n');
                    }
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-shell-tris.tsv"), triText.ToString());
                }
            }
            catch (Exception ae)
            {
                Jotunn.Logger.LogWarning("RaceModel skin shell audit failed: " + ae.Message);
            }
            // Normal smoothing and waist hiding run after all triangle cuts, and each failure is
            // only logged. Bind poses, bounds and tangents are then set again on the final mesh.
            if (PaintSmooth)
            {
                try
                {
                    SmoothPaintNormals(m_shellMesh);
                }
                catch (Exception ne)
                {
                    Jotunn.Logger.LogWarning("RaceModel skin shell smooth normals failed: " + ne.Message);
                }
            }
            try
            {
                ShellWaistHideApply(m_shellMesh, rbones, rbp, unit, rv, rbw, follow);
            }
            catch (Exception whe)
            {
                Jotunn.Logger.LogWarning("RaceModel waist hide failed: " + whe.Message);
            }
            m_shellMesh.bindposes = rbp;
            m_shellMesh.RecalculateBounds();
            m_shellMesh.RecalculateTangents();
            if (tile)
            {
                try
                {
                    RaceModel.LastWaist = waistNote + (RaceModel.ShellWaist ? "ON" : "OFF") + " " + r.sharedMesh.name + ": "
                        + RaceModel.WaistBoundary(m_shellMesh, rv, rbp, rIdx, unit, r);
                    Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastWaist);
                }
                catch (Exception wbe)
                {
                    RaceModel.LastWaist = "waist boundary failed: " + wbe.Message;
                }
            }

            // the shell renderer sits beside the race body and shares its skeleton
            GameObject go = new GameObject("FEF_Skin");
            go.layer = r.gameObject.layer;
            go.transform.SetParent(r.transform.parent, false);
            go.transform.localPosition = r.transform.localPosition;
            go.transform.localRotation = r.transform.localRotation;
            go.transform.localScale = r.transform.localScale;
            m_shell = go.AddComponent<SkinnedMeshRenderer>();
            m_shell.sharedMesh = m_shellMesh;
            // The pull is applied to the race renderer, and the follow data is captured against
            // the pulled positions.
            PullApply(r, pull, rv);
            ShellFollowCapture(r, m_shellMesh, follow, PullAt(rv, pull));
            Material fixMat = null;
            // A mail-fix texture gets its own material copy. The previous owned copy is destroyed
            // first, and m_shellMat only ever holds a copy made here, never the material passed
            // in.
            if (tile && RaceModel.PaintMailFix && mat.HasProperty(RaceModel.s_chestTex))
            {
                Texture2D fixTex = MailFixTex(mat.GetTexture(RaceModel.s_chestTex), mail);
                if (fixTex != null)
                {
                    fixMat = new Material(mat);
                    fixMat.SetTexture(RaceModel.s_chestTex, fixTex);
                }
            }
            if (m_shellMat != null)
            {
                Destroy(m_shellMat);
                m_shellMat = null;
            }
            m_shellMat = fixMat;
            m_shell.sharedMaterials = new Material[] { fixMat ?? mat };
            m_shell.bones = r.bones;
            m_shell.rootBone = r.rootBone;
            m_shell.localBounds = r.localBounds;
            m_shell.updateWhenOffscreen = true;
            m_shell.shadowCastingMode = r.shadowCastingMode;
            m_shell.receiveShadows = r.receiveShadows;
            RaceModel.LastSkin = "RaceModel skin shell: " + (tris.Count / 3) + " triangles on the race body's own surface under " + texNames
                + "; " + nOk + "/" + rv.Length + " race vertices placed on the vanilla body, " + nSeam + " seam triangles ("
                + nSeamLost + " lost), " + RaceModel.LastSpeckle + ", lift " + RaceModel.ShellSkinCm + " cm ("
                + sw.ElapsedMilliseconds + " ms)";
            RaceModel.LastShell = RaceModel.LastSkin;
            Jotunn.Logger.LogInfo(RaceModel.LastSkin);
            return true;
        }
    }
}
