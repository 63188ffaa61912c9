/*
 * Fits the race body mesh around the worn chest and leg gear. SqueezeSync gathers the worn item
 * meshes and builds a cache key from them and the fit switches. It then either reuses a shared
 * FefSqueezeResult or has SqCompute skin the race body, the vanilla body and the pieces into one
 * frame for FefGearSqueezeMath. SqCompute turns the solved displacements into bind-space offsets
 * for each body vertex. When lift, push-out or girth fitting is on, it does the same for each
 * piece vertex. The fields m_sqMesh, m_sqOrig, m_sqApplied and m_sqKey carry the captured pristine
 * state between calls, and SqueezeProbe, SqueezeResult and LiftProbe read that state for
 * diagnostics.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Probe of the squeeze state for the hold monitor.
        public bool SqueezeProbe(out bool applied, out int changed,
            out int farChanged, out int farCount, out float resultMaxCm,
            out float liveDevCm, out string why)
        {
            // applied and why are copied from the stored state before any check, so a failed probe
            // still reports the last apply state; why is replaced only on the two early returns.
            applied = m_sqApplied;
            changed = farChanged = farCount = 0;
            resultMaxCm = liveDevCm = 0f;
            why = m_sqWhy;
            SkinnedMeshRenderer smr = RaceBodyRenderer();
            if (smr == null || smr.sharedMesh == null) { why = "no race body"; return false; }
            Mesh mesh = smr.sharedMesh;
            // A different mesh on the renderer means m_sqOrig belongs to an older mesh, so
            // SqCapture re-bases it on the current one before the vertices are compared.
            if (m_sqMesh != mesh) SqCapture(mesh);
            Vector3[] live = mesh.vertices;
            // Pristine and live arrays are compared index by index, so a length mismatch would
            // make every count meaningless and the probe gives up.
            if (live.Length != m_sqOrig.Length) { why = "vertex count changed"; return false; }
            FefSqueezeResult res = SqueezeResult();
            // Far is only available while a result is applied; without one, farCount and
            // farChanged stay 0.
            bool[] far = res != null ? res.Far : null;
            for (int i = 0; i < live.Length; i++)
            {
                // Any nonzero difference counts as moved, with no tolerance, so a vertex squeezed
                // by a tenth of a millimetre still counts in changed.
                bool moved = (live[i] - m_sqOrig[i]).sqrMagnitude > 0f;
                if (moved) changed++;
                if (far != null && far[i])
                {
                    farCount++;
                    if (moved) farChanged++;
                }
            }
            if (res != null)
            {
                // Both figures come from the cached solve, not from the live mesh: MaxMoveCm is
                // the solver's largest move and CheckDevCm is the reskin check that SqCompute
                // stored.
                resultMaxCm = res.MaxMoveCm;
                liveDevCm = res.CheckDevCm;
            }
            return true;
        }

        public FefSqueezeResult SqueezeResult()
        {
            FefSqueezeResult res;
            // The lookup uses the key of the last apply, so a result computed under another key is
            // never returned, and nothing applied yields null even if the cache holds entries.
            return m_sqApplied && RaceModel.SqueezeCache.TryGetValue(m_sqKey, out res) ? res : null;
        }

        // Squeeze piece list: the chest/legs item MESHES (inline
        // SkinnedMeshRenderers), never cloth, never unsupported. Returns
        // false when the worn equipment does not match the per-slot
        // snapshot set (world-RT swap still in flight) so the caller
        // retries later.
        private bool SqPieces(FefRaceModelBody.RestState st, List<SkinnedMeshRenderer> pieces)
        {
            List<GameObject> inst = new List<GameObject>();
            // With no visual component there is nothing to compare, which counts as a match with
            // an empty list.
            if (m_vis == null) return true;
            if (m_vis.m_chestItemInstances != null) inst.AddRange(m_vis.m_chestItemInstances);
            if (m_vis.m_legItemInstances != null) inst.AddRange(m_vis.m_legItemInstances);
            foreach (GameObject go in inst)
            {
                if (go == null) continue;
                // Passing true includes inactive children, so hidden renderers are still checked
                // against the snapshot.
                foreach (SkinnedMeshRenderer pr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // The shell, cloth pieces and pieces that BakedPiece reports are never part of
                    // the solve.
                    if (pr == null || pr.sharedMesh == null || pr.name == "FEF_Shell" || IsClothPiece(pr) || BakedPiece(pr))
                        continue;
                    KeyValuePair<Mesh, Mesh> w;
                    // A piece counts only if the snapshot knows its renderer and still holds the
                    // same mesh as Value. Any other state aborts the whole scan, and pieces
                    // already added stay in the list, so the caller must ignore the list on false.
                    if (!st.Worn.TryGetValue(pr, out w) || w.Value == null || pr.sharedMesh != w.Value)
                        return false; // swap in flight: hands penetrating compression field (build 436 feedback)
                    pieces.Add(pr);
                }
            }
            return true;
        }

        // Squeeze readable source piece (red-arms trap): a
        // non-readable piece mesh (video bodies stripped at load, e.g.
        // Helmet*out_troll) skinned with its OWN bind poses instead of
        // the race body reskin matrices. Every offset assumed that, so
        // the pull, the anchor floor and the bone cap all worked in a
        // wrong world frame and lifted the arms. Bind-pose reskin is
        // exact for troll too: FEF_Shell keeps chest/leg shape under the
        // same bone distribution at 0.05 m.
        private Mesh SqReadablePiece(Mesh m)
        {
            // Null meshes, readable meshes and a switched-off SqueezeReadable all pass through
            // unchanged.
            if (m == null || m.isReadable || !RaceModel.SqueezeReadable) return m;
            Mesh cached;
            // A cached copy that was destroyed compares equal to null and is rebuilt below.
            if (s_sqReadable.TryGetValue(m, out cached) && cached != null) return cached;
            // Once the cache holds more than GaNA entries, every copy is destroyed and the cache
            // starts over; a piece whose copy was dropped simply gets a new copy on its next use.
            if (s_sqReadable.Count > GaNA)
            {
                foreach (KeyValuePair<Mesh, Mesh> kv in s_sqReadable)
                    if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                s_sqReadable.Clear();
            }
            // The log records RaceModel.LastReadable next to the mesh name on both success and
            // failure.
            Mesh copy = RaceModel.ReadableCopyOf(m);
            Jotunn.Logger.LogInfo("RaceModel squeeze readable copy of " + m.name + ": " + RaceModel.LastReadable);
            if (copy == null) return m; // bail path reports the unsupported piece
            // Copies are keyed by the source mesh, so every renderer sharing one non-readable mesh
            // reuses a single copy.
            s_sqReadable[m] = copy;
            return copy;
        }

        private FefSqueezeResult SqCompute(SkinnedMeshRenderer race, List<SkinnedMeshRenderer> pieces, out string why, Vector3[] robeV = null, int[] robeF = null)
        {
            why = "";
            // The race body is skinned over the triangles that DrawnFullTris returns; a null
            // result stops the whole solve with a reason for the caller to log.
            SqSkinned rs = SqSkin(race, m_sqMesh, DrawnFullTris(m_sqMesh), null);
            if (rs == null) { why = "race body not readable"; return null; }
            SkinnedMeshRenderer bodyR = m_vis != null ? m_vis.m_bodyModel : null;
            SqSkinned vn = null;
            if (bodyR != null && bodyR.sharedMesh != null)
                vn = SqSkin(bodyR, FefHeadSculpt.SourceOf(bodyR.sharedMesh) ?? bodyR.sharedMesh, null, null);
            if (vn == null) { why = "vanilla body not readable"; return null; }
            List<Vector3> ov = new List<Vector3>();
            List<int> otri = new List<int>();
            foreach (SkinnedMeshRenderer sr in pieces)
            {
                // A single unreadable piece fails the solve, because the solver takes all gear as
                // one combined surface.
                SqSkinned ps = SqSkin(sr, SqReadablePiece(sr.sharedMesh), null, null);
                if (ps == null) { why = "piece " + sr.name + " not readable"; return null; }
                // Pieces are concatenated into one vertex list, so each piece's triangle indices
                // are shifted by the vertices already in it. For example, with a 300-vertex first
                // piece, index 0 of the second piece becomes 300.
                int off = ov.Count;
                ov.AddRange(ps.V);
                foreach (int ti in ps.Tris) otri.Add(ti + off);
            }
            if (robeV != null && robeF != null) // robeshrink: ride the robe surface in this solve too
            {
                // The robe surface is appended after all pieces, with the same index shift.
                int off = ov.Count;
                ov.AddRange(robeV);
                foreach (int ti in robeF) otri.Add(ti + off);
            }
            int n = rs.V.Length;
            string[][] nm = new string[n][];
            float[][] ww = new float[n][];
            // For each race vertex, bone names and weights are kept only for influences with
            // weight above zero, so a vertex skinned to one bone gets one-entry arrays.
            for (int i = 0; i < n; i++)
            {
                BoneWeight bw = rs.W[i];
                List<string> nl = new List<string>();
                List<float> wl = new List<float>();
                Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1);
                Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                nm[i] = nl.ToArray(); ww[i] = wl.ToArray(); continue;
                // A C# local function may be declared after the continue and still be called above
                // it; it appends to the nl and wl of the current iteration.
                void Add(int bi, float w) { if (w > 0f) { nl.Add(rs.BoneNames[bi]); wl.Add(w); } }
            }
            // dev cloth pull: the skip piece set leaves the pulled free
            // geometry, the other pieces use the squeezed metal as their
            // pull target (no more 4 cm metal-render gap)
            string skipCloth = FefGearSqueezeMath.ClothSkipOn
                ? pieces.Select(p => ((p.sharedMesh != null ? p.sharedMesh.name : "") + "/" + p.name))
                        .FirstOrDefault(pieceName => FefGearSqueezeMath.ClothSkipPieces.Any(s => pieceName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0))
                : null;
            // Cloth pull is dropped for the whole solve as soon as any piece's mesh/renderer name
            // contains one of ClothSkipPieces, compared case-insensitively; only the first match
            // is logged.
            if (skipCloth != null) Jotunn.Logger.LogInfo("RaceModel gearsqueeze cloth pull skipped: " + skipCloth);
            // robeshrink solves on the robe's own floor caps (review rule)
            bool robeSolve = robeV != null && robeF != null;
            // The shared solver settings are saved here so the robe overrides below can be undone.
            float sqCap = FefGearSqueezeMath.CapCm, sqSink = FefGearSqueezeMath.SinkMax, sqRelax = FefGearSqueezeMath.FloorRelax;
            FefSqueezeResult res;
            try
            {
                // Robe mode overwrites static FefGearSqueezeMath settings. The finally block puts
                // the saved values back even when Compute throws, so later solves for any body run
                // with the normal settings.
                if (robeSolve)
                {
                    FefGearSqueezeMath.RobeMode = true;
                    FefGearSqueezeMath.CapCm = FefGearSqueezeMath.RobeCapCm;
                    FefGearSqueezeMath.SinkMax = FefGearSqueezeMath.RobeSink;
                    FefGearSqueezeMath.FloorRelax = FefGearSqueezeMath.RobeRelax;
                }
                // The cloth mask is passed only when cloth pull is on and no skip piece matched;
                // otherwise the solver gets null.
                res = FefGearSqueezeMath.Compute(rs.V, rs.Tris, nm, ww, SqBones(rs), ov.ToArray(), otri.ToArray(), vn.V, vn.Tris,
                    FefGearSqueezeMath.ClothPull && skipCloth == null ? SqClothMask(race, rs) : null);
            }
            finally
            {
                FefGearSqueezeMath.RobeMode = false;
                FefGearSqueezeMath.CapCm = sqCap;
                FefGearSqueezeMath.SinkMax = sqSink;
                FefGearSqueezeMath.FloorRelax = sqRelax;
            }
            // X3 minus X is a displacement in this transform's local frame. Below, it is turned
            // into a bind-space offset per vertex so that, once written into the mesh, it moves
            // with the skeleton.
            Transform T = transform;
            Vector3[] db = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = res.X3[i] - res.X[i];
                // Displacements shorter than 1e-7 m leave a zero offset.
                if (d.sqrMagnitude < 1e-14f) continue;
                Vector3 dl = T.TransformVector(d);
                BoneWeight bw = rs.W[i];
                Vector3 cx = Vector3.zero, cy = Vector3.zero, cz = Vector3.zero; float tot = 0f;
                // Blends the images of the three unit axes under each bone matrix by weight,
                // giving the averaged linear part C of this vertex's skinning.
                void Acc(int bi, float w) { if (w <= 0f) return; Matrix4x4 bm = rs.M[bi]; cx += w * bm.MultiplyVector(Vector3.right); cy += w * bm.MultiplyVector(Vector3.up); cz += w * bm.MultiplyVector(Vector3.forward); tot += w; }
                Acc(bw.boneIndex0, bw.weight0); Acc(bw.boneIndex1, bw.weight1);
                Acc(bw.boneIndex2, bw.weight2); Acc(bw.boneIndex3, bw.weight3);
                if (tot <= 0f) continue;
                cx /= tot; cy /= tot; cz /= tot;
                float det = Vector3.Dot(cx, Vector3.Cross(cy, cz));
                // A blend whose determinant is below 1e-12 cannot be inverted reliably, so the
                // vertex keeps a zero offset.
                if (Mathf.Abs(det) < 1e-12f) continue;
                // Solves C·db = dl by Cramer's rule: det is the triple product of C's columns, and
                // each component replaces one column with dl. For example, if C is the identity,
                // db equals dl.
                db[i] = new Vector3(Vector3.Dot(dl, Vector3.Cross(cy, cz)) / det,
                                    Vector3.Dot(cx, Vector3.Cross(dl, cz)) / det,
                                    Vector3.Dot(cx, Vector3.Cross(cy, dl)) / det);
            }
            res.DBind = db;
            // Push-out is looked up with FitKeyNow, while girth and ring fit use FitKeyArm; ring
            // fit only counts in GirthMode 2.
            bool sqFit = RaceModel.FitFor(FitSw.PushOut, FitKeyNow);
            bool sqRing = FefGearSqueezeMath.GirthMode == 2 && RaceModel.RingFitOn(FitKeyArm);
            bool girthOnAny = sqRing || RaceModel.FitFor(FitSw.Girth, FitKeyArm);
            Dictionary<string, float> bakeNorm = null;
            Dictionary<string, FefGearSqueezeMath.GirthPair> ringPairs = null;
            if (girthOnAny)
            {
                // Girth tables are cached per fit key (the race when there is no key) and girth
                // mode, so one measurement serves every later solve with the same pair.
                string gk = (FitKeyNow ?? m_race) + "|" + FefGearSqueezeMath.GirthMode;
                if (FefGearSqueezeMath.GirthMode == 2)
                {
                    // forearm + wrist, ring floor cache per race|mode
                    ringPairs = GirthPairsCached(race, rs, vn);
                    if (sqRing) ringPairs = RingSurfPairsCached(race, rs, vn, ringPairs);
                    // In ring mode bakeNorm is an empty table that only marks girth as on;
                    // ringPairs carries the data.
                    bakeNorm = new Dictionary<string, float>();
                }
                else
                {
                Dictionary<string, float> g;
                if (!s_girthCache.TryGetValue(gk, out g))
                {
                    GirthDiag("EQUIP");
                    Dictionary<string, FefGearSqueezeMath.GirthBone> gb;
                    // Girth is measured on the pristine captured vertices when their count matches
                    // the race body, and otherwise on the currently skinned shape.
                    SqSkinned gsrc = (m_sqOrig != null && m_sqOrig.Length == rs.V.Length) ? SqSkin(race, m_sqMesh, rs.Tris, m_sqOrig) : null; // pristine
                    string gl2;
                    g = GirthFor(gsrc ?? rs, vn, out gb, out gl2);
                    // The table and its log line are cached together, so the lookup of s_girthLog
                    // below always finds gk.
                    s_girthCache[gk] = g; s_girthLog[gk] = gl2;
                }
                bakeNorm = g;
                string gline = s_girthLog[gk];
                Jotunn.Logger.LogInfo("RaceModel girth " + m_race + (m_model == 1 ? "_f" : "_m") + ": " + gline);
                // The append is best effort: any IO exception is swallowed so the log file never
                // stops the solve.
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "fef-girth.txt"), m_race + (m_model == 1 ? "_f " : "_m ") + "applied: " + gline + "\n"); } catch (Exception) { }
                }
            }
            if (FefGearSqueezeMath.GearLift || sqFit || girthOnAny)
            {
                Dictionary<string, FefGearSqueezeMath.BoneInfo> binfo = SqBones(rs);
                int liftN = 0; float liftMax = 0f;
                foreach (SkinnedMeshRenderer pr in pieces) // fresh readables, lifts/pushouts add onto this frame (build 536)
                {
                    // Pieces are skinned again from their current meshes rather than the readable
                    // copies, so a piece that cannot be read here is skipped without failing the
                    // solve.
                    SqSkinned ps = SqSkin(pr, pr.sharedMesh, null, null);
                    if (ps == null) continue;
                    string[] bonesP = new string[ps.V.Length];
                    // Each piece vertex takes its single heaviest bone; ties keep the earlier
                    // influence slot, and an all-zero weight or an out-of-range index gives null.
                    for (int k = 0; k < bonesP.Length; k++)
                    {
                        BoneWeight bw = ps.W[k];
                        int bi = bw.boneIndex0; float bwt = bw.weight0;
                        if (bw.weight1 > bwt) { bwt = bw.weight1; bi = bw.boneIndex1; }
                        if (bw.weight2 > bwt) { bwt = bw.weight2; bi = bw.boneIndex2; }
                        if (bw.weight3 > bwt) { bwt = bw.weight3; bi = bw.boneIndex3; }
                        bonesP[k] = bwt > 0f && bi < ps.BoneNames.Length ? ps.BoneNames[bi] : null;
                    }
                    Vector3[] off;
                    int cnt; float max;
                    if (sqFit) // dev A/B sweep: interior push-out, runs with or without gearlift
                    {
                        // Push-out replaces both lift and girth for this piece, and its per-island
                        // report is appended to fef-pushout-islands.txt.
                        off = FefGearSqueezeMath.PushRigid(ps.V, ps.Tris, bonesP, res.X3, res.F, binfo, out cnt, out max, out string pout,
                            out List<FefGearSqueezeMath.PushIsland> pouts,
                            pr.sharedMesh.name + "/" + pr.name);
                        try { System.IO.File.AppendAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "fef-pushout-islands.txt"), m_race + (m_model == 1 ? "_f " : "_m ") + pout); } catch (Exception) { }
                    }
                    else
                    {
                        Vector3[] ps2 = ps.V;
                        if (bakeNorm != null)
                        {
                            // returns smoothed chart values; a ring step only
                            // switches bones, never rewrites the bake table
                            // (build 582 fairness: mutating it re-cached the
                            // next frame's victims against an unsolved bone)
                            if (ringPairs != null)
                            {
                                // With ring fit on, pairs are fitted to this piece alone; the
                                // shared ringPairs table is only read.
                                Dictionary<string, FefGearSqueezeMath.GirthPair> ringNow = sqRing
                                    ? RingFitFor(ps, vn, ringPairs, pr.sharedMesh.name + "/" + pr.name)
                                    : ringPairs;
                                Vector3[] offG = FefGearSqueezeMath.GirthOffsets2(ps.V, ps.Tris, ps.W, ps.BoneNames, ringNow,
                                    out string gInfoG);
                                try { System.IO.File.AppendAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "fef-girth.txt"),
                                    m_race + (m_model == 1 ? "_f " : "_m ") + "PIECE " + pr.sharedMesh.name + "/" + pr.name + " " + gInfoG); } catch (Exception) { }
                                // The girth-shifted vertices become the base shape the lift is
                                // solved from.
                                ps2 = new Vector3[ps.V.Length];
                                for (int k = 0; k < ps2.Length; k++) ps2[k] = ps.V[k] + offG[k];
                            }
                            else
                            {
                                Vector3[] offG = FefGearSqueezeMath.GirthOffsets(ps.V, ps.W, ps.BoneNames, GirthBones(ps), bakeNorm);
                                ps2 = new Vector3[ps.V.Length];
                                for (int k = 0; k < ps2.Length; k++) ps2[k] = ps.V[k] + offG[k];
                            }
                        }
                        // Without gear lift the offset array is zero and cnt is 0, which skips the
                        // piece unless girth is on.
                        if (FefGearSqueezeMath.GearLift) off = FefGearSqueezeMath.LiftOffsets(ps2, ps.Tris, bonesP, res.X3, res.F, binfo, out cnt, out max);
                        else { off = new Vector3[ps.V.Length]; cnt = 0; max = 0f; }
                        if (bakeNorm != null)
                        {
                            // Forcing cnt to at least 1 keeps a piece moved only by girth from
                            // being skipped. The final offset is the lift plus the girth shift,
                            // e.g. a 0.5 cm lift and a 0.3 cm girth shift along the same direction
                            // give 0.8 cm.
                            cnt = Math.Max(cnt, 1);
                            // additive: girth gets the gearlift chain too (rulebook girth+gearlift)
                            for (int k = 0; k < off.Length; k++) off[k] += ps2[k] - ps.V[k];
                        }
                    }
                    if (cnt == 0) continue;
                    Vector3[] fresh = new Vector3[off.Length];
                    for (int k = 0; k < fresh.Length; k++) fresh[k] = ps.V[k] + off[k];
                    if (!sqFit && bakeNorm == null)
                        FefStretchClamp.Relax(ps.V, fresh, ps.Tris, "gearlift"); // balance already capped, would smooth it back out
                    // peek counts the piece vertices that received a nonzero bind offset, and it
                    // feeds liftN.
                    int peek = 0;
                    Vector3[] bind = new Vector3[off.Length];
                    // This is the same Cramer conversion as for the body, but it uses the piece's
                    // own bone matrices ps.M.
                    for (int k = 0; k < bind.Length; k++)
                    {
                        Vector3 d = fresh[k] - ps.V[k];
                        if (d.sqrMagnitude < 1e-14f) continue;
                        Vector3 dl = T.TransformVector(d);
                        BoneWeight bw = ps.W[k];
                        Vector3 cx = Vector3.zero, cy = Vector3.zero, cz = Vector3.zero; float tot = 0f;
                        void Acc2(int bi, float w) { if (w <= 0f) return; Matrix4x4 m = ps.M[bi]; cx += w * m.MultiplyVector(Vector3.right); cy += w * m.MultiplyVector(Vector3.up); cz += w * m.MultiplyVector(Vector3.forward); tot += w; }
                        Acc2(bw.boneIndex0, bw.weight0); Acc2(bw.boneIndex1, bw.weight1);
                        Acc2(bw.boneIndex2, bw.weight2); Acc2(bw.boneIndex3, bw.weight3);
                        if (tot <= 0f) continue;
                        cx /= tot; cy /= tot; cz /= tot;
                        float det = Vector3.Dot(cx, Vector3.Cross(cy, cz));
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        bind[k] = new Vector3(Vector3.Dot(dl, Vector3.Cross(cy, cz)) / det,
                                              Vector3.Dot(cx, Vector3.Cross(dl, cz)) / det,
                                              Vector3.Dot(cx, Vector3.Cross(cy, dl)) / det);
                        peek++;
                    }
                    // Stored under the mesh/renderer name, the same key that SqueezeSync uses to
                    // look it up.
                    res.GearLiftBind[pr.sharedMesh.name + "/" + pr.name] = bind;
                    liftN += peek;
                    if (max > liftMax) liftMax = max;
                }
                res.LiftInfo = "gear lift " + liftN + " verts, max " + liftMax.ToString("0.0", CultureInfo.InvariantCulture) + " cm";
            }
            // Keep-clear header: measured on the evaluated mesh result.
            // Verts the squeeze clamp left near the physics field (thigh
            // pop review). Read beside the dev line and the lift block.
            Vector3[] ckVn = m_sqOrig;
            // Each vertex is skinned again as pristine plus offset, and its distance in cm from
            // the solved position is measured; e.g. 0.003 m off reads as 0.3 cm. The largest
            // distance is stored.
            float ckMax = 0f;
            if (ckVn != null && ckVn.Length == n)
            {
                for (int k = 0; k < n; k++)
                {
                    BoneWeight bw = rs.W[k];
                    Vector3 w = ckVn[k] + res.DBind[k];
                    Vector3 acc = Vector3.zero; float tot = 0f;
                    if (bw.weight0 > 0f) { acc += rs.M[bw.boneIndex0].MultiplyPoint3x4(w) * bw.weight0; tot += bw.weight0; }
                    if (bw.weight1 > 0f) { acc += rs.M[bw.boneIndex1].MultiplyPoint3x4(w) * bw.weight1; tot += bw.weight1; }
                    if (bw.weight2 > 0f) { acc += rs.M[bw.boneIndex2].MultiplyPoint3x4(w) * bw.weight2; tot += bw.weight2; }
                    if (bw.weight3 > 0f) { acc += rs.M[bw.boneIndex3].MultiplyPoint3x4(w) * bw.weight3; tot += bw.weight3; }
                    if (tot <= 0f) continue;
                    // The skinned point is taken back into this transform's frame, the frame of
                    // X3, before the distance is measured.
                    float dmax2 = (T.InverseTransformPoint(acc / tot) - res.X3[k]).magnitude * 100f;
                    if (dmax2 > ckMax) ckMax = dmax2;
                }
            }
            // Stays 0 when the captured pristine array is missing or has another length.
            res.CheckDevCm = ckMax;
            return res;
        }

        // Squeeze apply, called after snapshot restore + dev arm fit +
        // gear fit each Apply() (FitLog 12 order: restore, arm fit, then
        // squeeze on top). Same gate as the abduction gear fit. The body
        // renderer's own side decides the mesh/deltas.
        private void SqueezeSync(FefRaceModelBody.RestState st)
        {
            SkinnedMeshRenderer smr = RaceBodyRenderer();
            if (smr == null || smr.sharedMesh == null) return;
            Mesh mesh = smr.sharedMesh;
            bool robeGear = false;
            Vector3[] robeV = null;
            int[] robeF = null;
            string robePath = "";
            // Robe shrink only runs on the race's own readable rest mesh, and only when a robe
            // surface is found.
            if (RaceModel.RobeShrinkForKey(FitKeyNow) && IsRaceRestMesh(mesh.name) && mesh.isReadable &&
                RobeSurface(out robeV, out robeF, out robePath))
            {
                List<SkinnedMeshRenderer> rp = new List<SkinnedMeshRenderer>();
                // Robe mode needs the gear check to pass with no chest or leg mesh piece worn;
                // when a mesh piece is worn, the normal squeeze handles the body.
                robeGear = SqPieces(st, rp) && rp.Count == 0; // same gate, robe shell only
            }
            bool gearOn = (RaceModel.GearSqueeze || robeGear) && IsRaceRestMesh(mesh.name) && mesh.isReadable;
            bool raceMesh = true;
            // Video body arrives readable: capture the ORIGINAL race mesh and
            // fit on top (FitLog 12 order, FefGearSqueezeMath contract).
            if (m_sqMesh != null && m_sqMesh != mesh && m_sqApplied && m_sqOrig != null &&
                mesh.isReadable && mesh.vertexCount == m_sqOrig.Length && mesh.name.StartsWith(m_sqMesh.name, StringComparison.Ordinal))
            {
                // Mesh swap in mesh channels while the squeeze is on the
                // machine (vis alt-mesh swaps, build 525): put the
                // pristine vertices back on BOTH meshes and let the next
                // read-copy adopt the current vertices.
                try { m_sqMesh.vertices = m_sqOrig; mesh.vertices = m_sqOrig;
                    Jotunn.Logger.LogInfo("RaceModel gearsqueeze: mesh swap " + m_sqMesh.name + " -> " + mesh.name + " while squeezed, pristine vertices put back on both"); }
                catch (Exception) { }
            }
            // Any change of renderer mesh drops the captured state. The old mesh first gets its
            // pristine vertices back if it was squeezed, so the next capture starts clean from the
            // new mesh.
            if (m_sqMesh != null && m_sqMesh != mesh)
            {
                if (m_sqApplied && m_sqOrig != null)
                {
                    // Any exception from the write is ignored, and the state is reset regardless.
                    try { m_sqMesh.vertices = m_sqOrig; } catch (Exception) { }
                }
                m_sqMesh = null; m_sqOrig = null; m_sqApplied = false; m_sqKey = "";
            }
            if (gearOn)
            {
                // The pristine state is captured before the near check; robe mode passes without
                // that check.
                SqCapture(mesh);
                raceMesh = robeGear || SqNear(smr);
                gearOn = raceMesh; // body still far: the next check frame retries
            }
            // SqSet rules: a worn set item can itself flip a race (caelum
            // ex, RaceModel.SqSetRules). Only the worn item's name is
            // available here, culture/faction context is the clone boot
            // side's honest gap (FEF_SqSetRules.md). Robe-shrink rules
            // also land here via the <setItem>-robeshrink compositing.
            string sqSetMatch = null;
            // Set rules can only switch the ordinary squeeze off; robe mode and a forced squeeze
            // bypass them.
            if (gearOn && !robeGear && RaceModel.SqueezeForce == null && RaceModel.SqSetOff(FitKeyNow, WornSetItemName(), out sqSetMatch)) gearOn = false;
            if (sqSetMatch != null) RaceModel.SqSetLast = "sqset rule " + sqSetMatch + " (squeeze off)";
            else RaceModel.SqSetLast = "no sqset rule";
            if (!gearOn)
            {
                // When the squeeze is off, any applied squeeze is undone first. The reason is then
                // picked in this order: set rule, body not near (with SqVerdictText), no own body
                // mesh, toggle off.
                if (m_sqApplied) SqRestore();
                m_sqWhy = sqSetMatch != null ? "sqset: " + sqSetMatch + " off" :
                          RaceModel.GearSqueeze ? (raceMesh ? "no own body mesh" : "thick body, not squeezed (" + SqVerdictText() + ")") : "toggle off";
                return;
            }
            SqCapture(mesh);
            List<SkinnedMeshRenderer> pieces = new List<SkinnedMeshRenderer>();
            // A swap still in flight returns with the current state untouched, and the next call
            // retries.
            if (!SqPieces(st, pieces)) return;
            if (pieces.Count == 0 && !robeGear) { if (m_sqApplied) SqRestore(); m_sqWhy = "no chest/legs mesh piece worn"; return; }
            // Key parts are race, model, piece mesh names sorted so wear order does not matter,
            // robe path, and one flag per fit switch; e.g. two pieces with push-out give
            // race|model|A,B|po. Renderer names are not part of the key.
            string key = m_race + "|" + m_model + "|"
                + string.Join(",", pieces.Select(p => p.sharedMesh.name).OrderBy(x => x))
                + (robeGear ? "|robe" + robePath : "")
                + (RaceModel.FitFor(FitSw.PushOut, FitKeyNow) ? "|po" : "")
                + (RaceModel.FitFor(FitSw.Girth, FitKeyArm) ? "|gi" : "")
                + (RaceModel.RingFitOn(FitKeyArm) ? "|rf" : "");
            // The same key is already on the mesh, so there is nothing to redo.
            if (m_sqApplied && key == m_sqKey) return;
            // Restoring before the new apply means offsets are always added to pristine vertices
            // and never stacked.
            if (m_sqApplied) SqRestore();
            FefSqueezeResult res;
            // SqueezeCache is static, so a result computed for one body is reused by any body that
            // produces the same key.
            if (!RaceModel.SqueezeCache.TryGetValue(key, out res))
            {
                string why;
                res = SqCompute(smr, pieces, out why, robeGear ? robeV : null, robeGear ? robeF : null);
                if (res == null)
                {
                    m_sqWhy = why;
                    Jotunn.Logger.LogWarning("RaceModel gearsqueeze " + m_race + ": " + why);
                    return;
                }
                if (robeGear) Jotunn.Logger.LogInfo("RaceModel robeshrink " + m_race + (m_model == 1 ? "_f" : "_m") + ": robe surface " + robeV.Length + " verts, largest shrink " + res.MaxMoveCm.ToString("0.0") + " cm, mean " + res.MeanMoveCm.ToString("0.00") + " cm");
                RaceModel.SqueezeCache[key] = res;
                Jotunn.Logger.LogInfo("RaceModel gearsqueeze " + m_race + (m_model == 1 ? "_f" : "_m") + " computed (" + pieces.Count + " pieces): " + res.Info);
            }
            // Offsets are indexed like the captured vertices, so a cached result with another
            // vertex count is refused.
            if (res.DBind.Length != m_sqOrig.Length) { m_sqWhy = "cached offsets for another mesh"; return; }
            // An explicit SqueezeSmooth above 0 wins; otherwise the fit switch gives 10, and
            // without it there is no smoothing.
            int sm = RaceModel.SqueezeSmooth > 0 ? RaceModel.SqueezeSmooth
                   : RaceModel.FitFor(FitSw.SqueezeSmooth, FitKeyNow) ? 10 : 0;
            Vector3[] dbind = res.DBind;
            if (sm > 0)
            {
                // Only dbind takes the smoothed field, and on failure it falls back to res.DBind
                // so the apply still goes ahead.
                try { dbind = FefGearSqueezeMath.SmoothField(m_sqOrig, mesh.triangles, res.DBind, sm); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel gearsqueeze smooth failed: " + e.Message); dbind = res.DBind; }
            }
            // New vertices are always pristine plus offset, so repeated applies do not accumulate.
            Vector3[] verts = new Vector3[m_sqOrig.Length];
            for (int i = 0; i < verts.Length; i++) verts[i] = m_sqOrig[i] + dbind[i];
            foreach (SkinnedMeshRenderer pr in pieces)
            {
                Vector3[] bind;
                // A piece mesh in m_liftDone is not lifted again, so a recompute does not add its
                // offsets twice.
                if (!res.GearLiftBind.TryGetValue(pr.sharedMesh.name + "/" + pr.name, out bind) || m_liftDone.Contains(pr.sharedMesh)) continue;
                Mesh pm = pr.sharedMesh;
                Vector3[] live = pm.vertices;
                if (live.Length != bind.Length) continue;
                // The pre-lift vertices are kept for LiftProbe's comparison.
                m_liftOrig[pm] = (Vector3[])live.Clone();
                // Bind offsets are added straight onto the mesh-space vertices.
                for (int k = 0; k < live.Length; k++) live[k] += bind[k];
                pm.vertices = live;
                m_liftDone.Add(pm);
                FefFitTrace.Snap(pm, "gearlift");
                if (FefGearSqueezeMath.LiftSurvivesRefit)
                {
                    // Mesh keys only: the NPC muscle refit reads
                    // mesh.vertices, renderer pairs on other meshes
                    // were dead geometry (github push 9, 30 min soak).
                    foreach (KeyValuePair<SkinnedMeshRenderer, object[]> kv in m_armPending)
                    {
                        // Pending arm refit entries hold a mesh in slot 0 and a vertex array in
                        // slot 1. When the mesh is the lifted one, the lift is added to that array
                        // so the refit keeps it.
                        Mesh am = kv.Value != null ? kv.Value[0] as Mesh : null;
                        Vector3[] ov = kv.Value != null ? kv.Value[1] as Vector3[] : null;
                        if (am != pm || ov == null || ov.Length != bind.Length) continue;
                        for (int k = 0; k < ov.Length; k++) ov[k] += bind[k];
                    }
                }
                Jotunn.Logger.LogInfo("RaceModel gearlift applied to " + pm.name + ": " + res.LiftInfo);
            }
            // The body mesh is written after the pieces, and only then is the state marked applied
            // under the new key.
            mesh.vertices = verts;
            m_sqApplied = true;
            m_sqKey = key;
            m_sqFar = res.Far;
            m_sqWhy = "applied";
            RaceModel.LastSqueeze = m_race + ": " + res.Info;
        }

        // dev dump: gear lift actually written to the pieces (v7 refit probe)
        public void LiftProbe(out int meshes, out int moved, out float maxCm)
        {
            // Compares each lifted mesh with its saved pre-lift vertices, skipping destroyed
            // meshes and meshes whose vertex count changed.
            meshes = 0; moved = 0; maxCm = 0f;
            foreach (KeyValuePair<Mesh, Vector3[]> kv in m_liftOrig)
            {
                if (kv.Key == null || kv.Key.vertexCount != kv.Value.Length) continue;
                meshes++;
                Vector3[] live = kv.Key.vertices;
                for (int k = 0; k < live.Length; k++)
                {
                    float cm = (live[k] - kv.Value[k]).magnitude * 100f;
                    // Only moves above 0.01 cm count, so tiny float differences do not; e.g. a 0.5
                    // mm lift reads as 0.05 cm and counts.
                    if (cm > 0.01f) { moved++; if (cm > maxCm) maxCm = cm; }
                }
            }
        }
    }
}
