/*
 * Measures race and vanilla bodies in bind pose and keeps a per-mesh "trunk reach" vertex edit in
 * step with its switch. SliceMeasure skins the bind pose through TrBindWorld and TrBindSkin, welds
 * the triangles and hands both to FefSliceMath. TrunkReachSync runs each pass over the rest
 * pieces: it snapshots a mesh's vertices into m_trState before applying, restores them when the
 * switch turns off, and retries failures later. TrLandmarks computes the crotch and armpit heights
 * once per race and model key into m_trCR and m_trAR. PaintReachFrame needs those values and the
 * vanilla vertices, and TrVanLandmarks supplies the vanilla levels from a single static measure or
 * from constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {


        // One race body measured with FefSliceMath over the welded, weighted
        // bind-pose skin. Vanilla reads the game's source mesh.
        // vanillaMesh: the mesh whose bind poses and vertices stand in for the
        // renderer's own.
        internal FefSliceMath.BodyData SliceMeasure(SkinnedMeshRenderer race,
            string key, bool vanilla, float shareMean, Mesh vanillaMesh = null)
        {
            if (race == null || race.sharedMesh == null)
                return new FefSliceMath.BodyData { Key = key, Fail = "no body renderer" };
            // A supplied vanillaMesh replaces the renderer's mesh both as the geometry source and,
            // through TrBindWorld below, as the source of the bind poses.
            var m = vanillaMesh != null ? vanillaMesh : race.sharedMesh;
            if (vanilla)
            {
                var src = FefHeadSculpt.SourceOf(m);
                if (src != null) m = src;             // never measure our own bake
            }
            if (!m.isReadable)
                return new FefSliceMath.BodyData { Key = key,
                    Fail = "mesh not readable" };
            // For a race body, the stored pre-edit vertices are used when this is the mesh they
            // were taken from and the counts still match. A changed mesh falls back to its current
            // vertices, so the weights never index past the array.
            var geomV = !vanilla && m_sqMesh == m && m_sqOrig != null
                && m_sqOrig.Length == m.vertexCount ? m_sqOrig : m.vertices;
            // The mesh is passed only when vanillaMesh was given. Otherwise the bind poses come
            // from the renderer's own sharedMesh, even when m was swapped for its source.
            var bw = TrBindWorld(race, vanillaMesh != null ? m : null);
            var sq = TrBindSkin(race, m, geomV, bw);
            if (sq == null) return new FefSliceMath.BodyData { Key = key,
                Fail = "body not skinnable" };
            // Bone origins in this component's local frame, keyed by bone name. When two
            // transforms share a name, the one met first in the dictionary is kept.
            var wbones = new Dictionary<string, Vector3>();
            foreach (var kv in bw)
                if (kv.Key != null && !wbones.ContainsKey(kv.Key.name))
                    wbones[kv.Key.name] = transform.InverseTransformPoint(
                        kv.Value.MultiplyPoint3x4(Vector3.zero));
            // A vanilla mesh is measured over all its triangles, a race mesh only over those
            // DrawnFullTris returns.
            var tris = vanilla ? m.triangles : DrawnFullTris(m);
            var weld = FefSliceMath.Weld(geomV, tris);
            return FefSliceMath.MeasureBody(sq.V, weld, wbones, key, shareMean);
        }

        // The prefab name of the equipped chest item or leg item, or null.
        private string WornSetItemName()
        {
            if (m_vis == null || ObjectDB.instance == null) return null;
            var pair = new int[] { m_vis.m_chestItem, m_vis.m_legItem };
            foreach (var hash in pair)
            {
                if (hash == 0) continue;
                var item = ObjectDB.instance.GetItemPrefab(hash);
                if (item != null) return item.name;
            }
            return null;
        }

        // ----- trunk reach: bind-pose landmarks -----
        private static bool TrSame(List<Vector3> a, Vector3[] b)
        {
            if (b == null || a.Count != b.Length) return false;
            for (int i = 0; i < b.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
        private void TrunkReachSync(RestState st)
        {
            // With the switch off, the loop still runs while any state remains, so earlier edits
            // can be undone.
            bool active = RaceModel.FitFor(FitSw.TrunkReach, FitKeyArm);
            if (!active && m_trState.Count == 0) return;
            var pieces = new List<SkinnedMeshRenderer>();
            if (!SqPieces(st, pieces)) return;
            // Drop states of meshes that were destroyed.
            if (m_trState.Count > HwLon)
            {
                var dead = new List<Mesh>();
                foreach (var key in m_trState.Keys)
                    if (key == null) dead.Add(key);
                foreach (var d in dead) m_trState.Remove(d);
            }
            foreach (var pc in pieces)
            {
                Mesh mesh = pc.sharedMesh;
                if (mesh == null) continue;
                // m_trBuf is a reused list that is refilled for each piece.
                mesh.GetVertices(m_trBuf);
                m_trState.TryGetValue(mesh, out var ts);
                // The mesh still carries our result. With the switch on there is nothing to redo,
                // and with it off the snapshot is written back before moving on.
                if (ts != null && ts.Res != null && TrSame(m_trBuf, ts.Res))
                {
                    if (!active)
                    {
                        mesh.vertices = ts.Orig;
                        mesh.RecalculateBounds();
                        ts.Res = null;
                        Jotunn.Logger.LogInfo("[TRUNKREACH] " + m_race
                            + (m_model == 1 ? "_f " : "_m ") + mesh.name
                            + " restored (switch off)");
                    }
                    continue;
                }
                // With the switch off and the mesh no longer carrying our result, the stale result
                // is dropped and the mesh is left alone.
                if (!active) { if (ts != null) ts.Res = null; continue; }
                // No piece is edited until st.Frames reaches 60. A failed piece is held back until
                // its retry frame.
                if (st.Frames < 60) continue;
                if (ts != null && st.Frames < ts.Retry) continue;
                if (ts == null) { ts = new TrState(); m_trState[mesh] = ts; }
                // The current vertices become the restore snapshot. The check above has already
                // shown they are not our own result.
                ts.Orig = m_trBuf.ToArray();
                ts.Res = null;
                // An exception is only logged, so it counts as a failure like any run that leaves
                // Res null.
                try { TrunkReachApply(st, pc, mesh, ts); }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[TRUNKREACH] " + m_race + " "
                        + mesh.name + " failed: " + ex.Message);
                }
                // A failed piece waits 300 frames. For example, a failure at frame 100 is tried
                // again at frame 400.
                if (ts.Res == null) ts.Retry = st.Frames + 300;
            }
        }

        // Bind-pose world matrices of the bound bones (first bone wins), so
        // the skinned points and the bone points share one placement.
        private static Dictionary<Transform, Matrix4x4> TrBindWorld(
            SkinnedMeshRenderer race, Mesh bpMesh = null) // bpMesh: bind poses to use instead of the renderer's mesh
        {
            // Each bone's bind-time world matrix is the renderer's current root matrix times the
            // inverse bind pose. The loop stops at the shorter of the bone and bind-pose arrays.
            var bw = new Dictionary<Transform, Matrix4x4>();
            var bones = race.bones;
            var bp = (bpMesh != null ? bpMesh : race.sharedMesh).bindposes;
            var root = race.transform.localToWorldMatrix;
            for (int i = 0; i < bones.Length && i < bp.Length; i++)
                if (bones[i] != null && !bw.ContainsKey(bones[i]))
                    bw[bones[i]] = root * bp[i].inverse;
            return bw;
        }

        // The weighted bind-pose skin of every vertex, read off V, W and the
        // bones' bind world matrices, in the instance's local frame. Returns
        // null unless the body is readable and weight-skinned.
        private SqSkinned TrBindSkin(SkinnedMeshRenderer r, Mesh m,
            Vector3[] verts, Dictionary<Transform, Matrix4x4> bw)
        {
            // The bone count must equal the bind-pose count, and there must be one weight entry
            // per vertex, or there is no skin.
            if (r == null || m == null || !m.isReadable) return null;
            var bones = r.bones;
            var bp = m.bindposes;
            var verts0 = verts != null ? verts : m.vertices;
            var bw0 = m.boneWeights;
            if (bones.Length != bp.Length || bw0.Length != verts0.Length) return null;
            var sq = new SqSkinned { Tris = m.triangles, W = bw0,
                BoneNames = new string[bones.Length], M = new Matrix4x4[bones.Length],
                V = new Vector3[verts0.Length] };
            for (int bi = 0; bi < bones.Length; bi++)
            {
                sq.BoneNames[bi] = bones[bi] != null ? bones[bi].name : "?";
                Matrix4x4 rootToBone, b0;
                // A missing bone contributes an identity matrix. A bone absent from bw falls back
                // to its current live world matrix.
                if (bones[bi] == null) rootToBone = Matrix4x4.identity;
                else rootToBone = bw.TryGetValue(bones[bi], out b0)
                    ? b0 : bones[bi].localToWorldMatrix;
                // The product maps a mesh-space vertex through the bone's bind pose into its
                // bind-time world placement.
                sq.M[bi] = rootToBone * bp[bi];
            }
            var w2l = transform;
            for (int sv = 0; sv < verts0.Length; sv++)
            {
                var bwt = bw0[sv];
                Vector3 w = Vector3.zero;
                float ws = 0f;
                // Only positive weights count, and their sum normalises the blend. For example,
                // weights 0.6 and 0.2 give (0.6·p0 + 0.2·p1) / 0.8.
                if (bwt.weight0 > 0f)
                {
                    w += sq.M[bwt.boneIndex0].MultiplyPoint3x4(verts0[sv]) * bwt.weight0;
                    ws += bwt.weight0;
                }
                if (bwt.weight1 > 0f)
                {
                    w += sq.M[bwt.boneIndex1].MultiplyPoint3x4(verts0[sv]) * bwt.weight1;
                    ws += bwt.weight1;
                }
                if (bwt.weight2 > 0f)
                {
                    w += sq.M[bwt.boneIndex2].MultiplyPoint3x4(verts0[sv]) * bwt.weight2;
                    ws += bwt.weight2;
                }
                if (bwt.weight3 > 0f)
                {
                    w += sq.M[bwt.boneIndex3].MultiplyPoint3x4(verts0[sv]) * bwt.weight3;
                    ws += bwt.weight3;
                }
                // A vertex with no positive weight goes into the inverse transform unchanged.
                sq.V[sv] = w2l.InverseTransformPoint(ws > 0f ? w / ws : verts0[sv]);
            }
            return sq;
        }

        // The vanilla body's frame for the paint reach: its long axis, the
        // head-up sign, the foot level and the scale to the 192.6 frame, plus
        // the vanilla crotch/armpit levels and this race's landmarks.
        private bool PaintReachFrame(SkinnedMeshRenderer race, out int ax, out float sg,
            out float mn, out float sc, out float vC, out float vA, out float cR, out float aR)
        {
            // These defaults are what the caller sees on any early false return.
            ax = 1;
            sg = 1f;
            mn = 0f;
            sc = 1f;
            vC = vA = cR = aR = float.NaN;
            if (race == null || m_body == null || m_body.sharedMesh == null) return false;
            // The race landmarks come first, because without them the frame is useless.
            if (!TrLandmarks(race, "paintreach")) return false;
            // The vanilla vertices are read once into a static field and shared by every instance.
            if (s_trVanV == null)
            {
                var vm = m_vis != null && m_vis.m_models != null && m_vis.m_models.Length != 0
                    && m_vis.m_models[0] != null ? SqReadablePiece(m_vis.m_models[0].m_mesh) : null;
                if (vm != null && vm.isReadable) s_trVanV = vm.vertices;
            }
            if (s_trVanV == null || s_trVanV.Length == 0) return false;
            var lo = s_trVanV[0];
            var hi = s_trVanV[0];
            foreach (var p in s_trVanV)
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            var size = hi - lo;
            // The long axis is the largest extent of the bounding box. On a tie between x and
            // another axis, the choice falls to y or z.
            ax = size.x > size.y && size.x > size.z ? 0 : size.y > size.z ? 1 : 2;
            var bones = m_body.bones;
            var bp = m_body.sharedMesh.bindposes;
            Vector3? head = null, hips = null;
            for (int i = 0; i < bones.Length && i < bp.Length; i++)
            {
                if (bones[i] == null) continue;
                // The inverse bind pose maps the bone origin into mesh space.
                var o = bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
                if (bones[i].name == "Head") head = o;
                else if (bones[i].name == "Hips") hips = o;
            }
            if (!head.HasValue || !hips.HasValue) return false;
            // The sign is chosen so that the head lies at the larger value along the axis. mn is
            // then the foot level in that signed coordinate.
            sg = head.Value[ax] >= hips.Value[ax] ? 1f : -1f;
            mn = float.MaxValue;
            float mx = float.MinValue;
            foreach (var p in s_trVanV)
            {
                float s = sg * p[ax];
                mn = Mathf.Min(mn, s);
                mx = Mathf.Max(mx, s);
            }
            if (mx - mn < 1e-6f) return false;
            // Scales the vanilla height to 1.926. For example, a span of 1.8 gives sc ≈ 1.07.
            sc = 1.926f / (mx - mn);
            TrVanLandmarks(ax, sg, mn, sc, out vC, out vA);
            cR = m_trCR;
            aR = m_trAR;
            // The frame is valid only when both race landmarks are known.
            return !float.IsNaN(cR) && !float.IsNaN(aR);
        }

        // The crotch/armpit trunk landmarks of this race body from the slice
        // measure, in player-local height, plus the hips and spine2 heights.
        private bool TrComputeLandmarks(SkinnedMeshRenderer race, out float crotch,
            out float armpit, out float hipsH, out float sp2H, out string how)
        {
            crotch = armpit = hipsH = sp2H = float.NaN;
            string key = m_race + (m_model == 1 ? "_f" : "_m");
            var inv = CultureInfo.InvariantCulture;
            var mesh = race.sharedMesh;
            if (mesh == null || !mesh.isReadable)
            {
                how = "body unreadable";
                return false;
            }
            // Measures the race body without a shared mean, then Finish fills in the derived
            // fields.
            var bd = SliceMeasure(race, key, false, float.NaN);
            if (bd.Fail != "")
            {
                how = "slice measure failed: " + bd.Fail;
                return false;
            }
            FefSliceMath.Finish(bd, float.NaN);
            // Both arms present gives their mean, one present gives that arm, and neither gives
            // NaN.
            float arm = float.IsNaN(bd.ArmL) ? bd.ArmR
                : float.IsNaN(bd.ArmR) ? bd.ArmL : 0.5f * (bd.ArmL + bd.ArmR);
            // The note is set before the checks below, so a rejected body still leaves its
            // measured values behind.
            FefTrunkReachMath.LastWaistNote = key + " slice crotch "
                + FefTrunkReachMath.F1(bd.CrotchH) + " (" + bd.Kind + ") waist "
                + FefTrunkReachMath.F1(bd.WaistH) + " armpit "
                + FefTrunkReachMath.F1(arm) + " cm above feet";
            if (!bd.CrotchExact)
            {
                how = key + ": crotch " + (bd.Kind == "" ? "unknown" : bd.Kind)
                    + " (not an exact leg merge), no landmarks";
                return false;
            }
            if (float.IsNaN(arm) || bd.ArmNote.Contains("no gap"))
            {
                how = key + ": no armpit (" + bd.ArmNote.Trim() + "), no landmarks";
                return false;
            }
            // Rejects a crotch-to-armpit span under 0.3 in the slice measure's units.
            if (arm - bd.CrotchH < 0.3f)
            {
                how = key + ": crotch/armpit span " + FefTrunkReachMath.F1(arm - bd.CrotchH)
                    + " cm too small, no landmarks";
                return false;
            }
            var bw = TrBindWorld(race);
            var geomV = m_sqMesh == mesh && m_sqOrig != null
                && m_sqOrig.Length == mesh.vertexCount ? m_sqOrig : mesh.vertices;
            var sq = TrBindSkin(race, mesh, geomV, bw);
            // The bounding-box feet and the Hips bone height from a fresh bind skin are used only
            // for the log comparison. They do not feed the results.
            float feetOld = bd.Feet;
            float hipsOld = float.NaN;
            if (sq != null)
            {
                feetOld = float.MaxValue;
                for (int i = 0; i < sq.V.Length; i++)
                    feetOld = Mathf.Min(feetOld, sq.V[i].y);
            }
            foreach (var kv in bw)
                if (kv.Key != null && kv.Key.name == "Hips")
                    hipsOld = transform.InverseTransformPoint(
                        kv.Value.MultiplyPoint3x4(Vector3.zero)).y;
            hipsH = bd.Hips;
            sp2H = bd.Sp2;
            // The slice heights are relative to the feet, so the feet level is added back to get
            // player-local heights.
            crotch = bd.Feet + bd.CrotchH;
            armpit = bd.Feet + arm;
            how = key + " slice " + bd.Kind
                + " crotch " + FefTrunkReachMath.F1(bd.CrotchH)
                + " (kC " + (bd.CrotchH / bd.Hips).ToString("0.000", inv)
                + ") armpit " + FefTrunkReachMath.F1(arm)
                + " (kA " + (arm / bd.Sp2).ToString("0.000", inv)
                + ") waist " + FefTrunkReachMath.F1(bd.WaistH)
                + "; frame feet old " + FefTrunkReachMath.F1(feetOld)
                + " slice " + FefTrunkReachMath.F1(bd.Feet)
                + ", Hips height old " + FefTrunkReachMath.F1(hipsOld - feetOld)
                + " slice " + FefTrunkReachMath.F1(bd.Hips);
            return true;
        }

        /// <summary>
        /// Computes the landmarks fresh on each call, without touching the cache that TrLandmarks
        /// keeps.
        /// </summary>
        public bool TrunkLandmarksProbe(out float crotch, out float armpit,
            out float hipsH, out float sp2H, out string how)
        {
            crotch = armpit = hipsH = sp2H = float.NaN;
            how = "no race body";
            var race = RaceBodyRenderer();
            if (race == null) return false;
            return TrComputeLandmarks(race, out crotch, out armpit, out hipsH, out sp2H, out how);
        }

        // The landmarks, computed once per race and model and logged.
        private bool TrLandmarks(SkinnedMeshRenderer race, string who)
        {
            string lmKey = m_race + "|" + m_model.ToString();
            // A repeated key returns the cached outcome. The key is stored before computing, so a
            // failure is not retried until the race or model changes.
            if (m_trLmKey == lmKey) return !float.IsNaN(m_trCR);
            m_trLmKey = lmKey;
            float crotch, armpit, hipsH, sp2H;
            string how;
            bool ok = TrComputeLandmarks(race, out crotch, out armpit, out hipsH, out sp2H, out how);
            m_trCR = ok ? crotch : float.NaN;
            m_trAR = ok ? armpit : float.NaN;
            m_trLmHow = how;
            string line = "[TRUNKREACH] landmarks " + m_race + (m_model == 1 ? "_f" : "_m")
                + " crotch " + FefTrunkReachMath.F1(crotch)
                + " armpit " + FefTrunkReachMath.F1(armpit)
                + " hipsHeight " + FefTrunkReachMath.F1(hipsH)
                + " spine2Height " + FefTrunkReachMath.F1(sp2H)
                + " (" + how + "; bind pose, player-local y, cm)";
            Jotunn.Logger.LogInfo(line);
            // The log line is also appended to a text file under the BepInEx root, and any I/O
            // error is ignored.
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(
                    Paths.BepInExRootPath, "fef-trunkreach.txt"), line + "\n");
            }
            catch (Exception) { }
            return ok;
        }

        // The vanilla crotch/armpit levels in the 192.6 frame: measured once
        // off the vanilla body, else the constants.
        private void TrVanLandmarks(int ax, float sg, float mn, float sc,
            out float vC, out float vA)
        {
            // These fallback levels are kept whenever no usable vanilla measure exists.
            vC = 0.898f;
            vA = 1.455f;
            string how = "constants";
            try
            {
                if (!s_trVanTried && m_vis != null && m_vis.m_bodyModel != null
                    && m_vis.m_models != null && m_vis.m_models.Length != 0
                    && m_vis.m_models[0] != null)
                {
                    // The flag is set before measuring, so the vanilla body gets one attempt per
                    // process, even if that attempt throws.
                    s_trVanTried = true;
                    var vm = SqReadablePiece(m_vis.m_models[0].m_mesh);
                    if (vm != null && vm.isReadable)
                    {
                        var bd = SliceMeasure(m_vis.m_bodyModel, "vanilla_m", true, float.NaN, vm);
                        FefSliceMath.Finish(bd, float.NaN);
                        float arm = float.IsNaN(bd.ArmL) ? bd.ArmR
                            : float.IsNaN(bd.ArmR) ? bd.ArmL : 0.5f * (bd.ArmL + bd.ArmR);
                        // Only a clean, exact-crotch result with an armpit and a height over 1 is
                        // stored. Otherwise the constants stay.
                        if (bd.Fail == "" && bd.CrotchExact && !float.IsNaN(arm) && bd.Height > 1f)
                        {
                            s_trVanMC = bd.CrotchH;
                            s_trVanMA = arm;
                            s_trVanMH = bd.Height;
                        }
                        else
                            Jotunn.Logger.LogInfo("[TRUNKREACH] vanilla slice measure unusable ("
                                + bd.Fail + " " + bd.Kind + "), constants");
                    }
                }
                if (!float.IsNaN(s_trVanMH))
                {
                    // Rescales the measured levels so the measured height maps to 1.926. For
                    // example, a height of 1.8 gives k = 1.07.
                    float k = 1.926f / s_trVanMH;
                    vC = s_trVanMC * k;
                    vA = s_trVanMA * k;
                    how = "vanilla slice measure: crotch " + FefTrunkReachMath.F1(s_trVanMC)
                        + " armpit " + FefTrunkReachMath.F1(s_trVanMA)
                        + " of height " + FefTrunkReachMath.F1(s_trVanMH)
                        + ", scaled x" + k.ToString("0.000", CultureInfo.InvariantCulture)
                        + " to the 192.6 frame";
                }
            }
            catch (Exception ex)
            {
                how = "constants (" + ex.Message + ")";
            }
            // Logs only the first time and whenever either level moves by more than 0.0001 from
            // the last logged value.
            if (float.IsNaN(s_trVanC) || Mathf.Abs(s_trVanC - vC) > 0.0001f
                || Mathf.Abs(s_trVanA - vA) > 0.0001f)
            {
                s_trVanC = vC;
                s_trVanA = vA;
                Jotunn.Logger.LogInfo("[TRUNKREACH] landmarks vanilla crotch "
                    + FefTrunkReachMath.F1(vC) + " armpit " + FefTrunkReachMath.F1(vA)
                    + " (" + how + ")");
            }
        }
    }
}
