/*
 * Reshapes a worn torso piece so that its top edge and hem follow the race body's crotch-to-armpit
 * span. It also carries wing bones from a prefab copy onto the live skeleton and reports how their
 * rest pose and depth match a wing table. TrunkReachApply finds the mesh axis that tracks skinned
 * height and puts vanilla vertices on a height scale set by the vanilla body. It gets per-vertex
 * moves from FefTrunkReachMath, maps them back through blended bind matrices into the clone, then
 * re-skins the clone to measure the result and publishes it in static fields. On the wing side,
 * WingBone builds and records wing bones, WingsBuilt then loads the table and fold fix, and
 * WingFrameChoose picks, once while m_fpDone stays set, the prefab frame that best matches the
 * table rest rows. WingCarry, WingRestAngles and the residual query all depend on that frame, and
 * DropWings destroys the created wing bones and clears the shared maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        private void TrunkReachApply(RestState st, SkinnedMeshRenderer p, Mesh clone,
            TrState ts)
        {
            // The label joins m_race, "_f " when m_model is 1 and "_m " otherwise, and the clone
            // name; it prefixes every log line below.
            string name = m_race + (m_model == 1 ? "_f " : "_m ") + clone.name;
            var ci = CultureInfo.InvariantCulture;

            // 1. Landmarks (crotch and armpit) on the carried race body.
            var body = RaceBodyRenderer();
            if (body == null || body.sharedMesh == null)
            {
                Jotunn.Logger.LogInfo("[TRUNKREACH] " + name + ": no race body");
                return;
            }
            KeyValuePair<Mesh, Mesh> worn;
            // The worn map pairs this renderer with its vanilla mesh as Key; without that rest
            // mesh there is nothing to line up against, so the piece is left unchanged.
            if (!st.Worn.TryGetValue(p, out worn) || worn.Key == null)
                return;
            if (!TrLandmarks(body, name))
            {
                // The flag keeps the missing-landmark message to a single log line instead of one
                // per piece.
                if (!m_trNoEntryLogged)
                {
                    m_trNoEntryLogged = true;
                    Jotunn.Logger.LogInfo("[TRUNKREACH] " + name +
                        ": no landmarks, piece left alone (" + m_trLmHow + ")");
                }
                return;
            }

            // 2. Vanilla rest mesh of the worn piece; vanilla vertex i is
            //    worn vertex i.
            Mesh vanM = SqReadablePiece(worn.Key);
            // Counts must match because vertex i of the vanilla mesh, the clone and the skinned
            // result are treated as the same point in every step below.
            if (vanM == null || !vanM.isReadable || vanM.vertexCount != clone.vertexCount)
            {
                Jotunn.Logger.LogInfo("[TRUNKREACH] " + name + ": vanilla rest mesh unusable");
                return;
            }
            var van = vanM.vertices;
            int n = van.Length;

            // 3. Which mesh axis it scales along, and which end is up.
            //    Checked against the skinned height: the axis has to follow
            //    the model's own height, not merely be tall.
            var bindW = TrBindWorld(body, null);
            // cs supplies skinned rest positions V, bone weights W and per-bone matrices M, all
            // used below; null means the piece cannot be skinned.
            var cs = TrBindSkin(p, clone, null, bindW);
            if (cs == null)
            {
                Jotunn.Logger.LogInfo("[TRUNKREACH] " + name + ": piece not skinnable");
                return;
            }
            // Bone parents and the Spine2 bone are kept in fields so step 5 can test whether a
            // weighted bone hangs directly under Spine2.
            m_trParent = Array.ConvertAll(p.bones, b => b != null ? b.parent : null);
            m_trChest = Array.Find(p.bones, b => b != null && b.name == "Spine2");
            int axis = 1;
            float dir = 1f, best = 0f;
            // For each mesh axis, the Pearson correlation between that coordinate and skinned
            // height is computed. For example, if mesh z rises with height at r = 0.98 while y
            // falls at r = -0.40, the result is axis 2 and dir +1. A mesh whose y falls with
            // height at r = -0.97 gives dir -1.
            for (int a = 0; a < 3; a++)
            {
                double sa = 0, sr = 0, saa = 0, srr = 0, sar = 0;
                for (int i = 0; i < n; i++)
                {
                    double x = van[i][a], y = cs.V[i].y;
                    sa += x; sr += y; saa += x * x; srr += y * y; sar += x * y;
                }
                double num = sar - sa * sr / n, da = saa - sa * sa / n, dr = srr - sr * sr / n;
                // Near-zero variance on either side gives r = 0, so a flat axis can never win.
                float rr = da > 1e-18 && dr > 1e-18 ? (float)(num / Math.Sqrt(da * dr)) : 0f;
                if (Mathf.Abs(rr) > Mathf.Abs(best)) { best = rr; axis = a; dir = rr < 0f ? -1f : 1f; }
            }
            // The best axis must track height with |r| of at least 0.9, or the piece is skipped.
            if (Mathf.Abs(best) < 0.9f)
            {
                Jotunn.Logger.LogInfo("[TRUNKREACH] " + name +
                    ": no mesh axis follows the skinned height (best corr " +
                    best.ToString("0.000", ci) + ")");
                return;
            }

            // 4. Vanilla body's own mesh gives canonical landmarks on the
            //    engine's height scale. Vanilla skin is never touched.
            if (s_trVanV == null)
            {
                Mesh bodyV = m_vis != null && m_vis.m_models != null && m_vis.m_models.Length > 0
                    && m_vis.m_models[0] != null ? SqReadablePiece(m_vis.m_models[0].m_mesh) : null;
                if (bodyV != null && bodyV.isReadable) s_trVanV = bodyV.vertices;
                else Jotunn.Logger.LogInfo("[TRUNKREACH] vanilla body mesh not readable");
            }
            if (s_trVanV == null) return;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < s_trVanV.Length; i++)
            {
                float t = dir * s_trVanV[i][axis];
                lo = Mathf.Min(lo, t); hi = Mathf.Max(hi, t);
            }
            // The vanilla body's span along the chosen axis is stretched to 1.926; for example, lo
            // 0 and hi 0.963 give a scale of 2. A span under 1e-6 leaves the scale at 1.
            float scale = hi - lo > 1e-6f ? 1.926f / (hi - lo) : 1f;
            // vC and vA are landmark heights on this same scale; vShare below uses them as the
            // ends of the vanilla span.
            TrVanLandmarks(axis, dir, lo, scale, out float vC, out float vA);

            // 5. Per vertex: vanilla height on that scale, skinned rest
            //    height, and its share of weight on the racer's bones.
            var t5 = new float[n];
            // With lo 0 and scale 2, a vanilla coordinate of 0.5 becomes height 1.0 on the shared
            // scale.
            for (int i = 0; i < n; i++) t5[i] = (dir * van[i][axis] - lo) * scale;
            var rest = new float[n];
            var wt = new float[n];
            for (int i = 0; i < n; i++)
            {
                rest[i] = cs.V[i].y;
                var w = cs.W[i];
                // wt[i] is the share of the vertex's weight on bones whose parent is Spine2. For
                // example, 0.6 on such a bone and 0.4 elsewhere gives 0.6; a zero total leaves 0.
                float agree = 0f, tot = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                if (tot > 0f)
                {
                    Func<int, bool> racers = j =>
                        j >= 0 && j < m_trParent.Length && m_trParent[j] == m_trChest;
                    if (racers(w.boneIndex0)) agree += w.weight0;
                    if (racers(w.boneIndex1)) agree += w.weight1;
                    if (racers(w.boneIndex2)) agree += w.weight2;
                    if (racers(w.boneIndex3)) agree += w.weight3;
                    wt[i] = agree / tot;
                }
            }

            // 6. The move itself is worked out in FefTrunkReachMath.
            float[] mv = FefTrunkReachMath.Moves(t5, rest, wt, vC, vA,
                m_trCR, m_trAR, 0.1f, 0.25f,
                out int moved, out float maxMove);

            // 7. Map each move back through the blended bone matrices into
            //    the mesh's own space.
            var v5 = (Vector3[])ts.Orig.Clone();
            int applied = 0;
            for (int i = 0; i < n; i++)
            {
                // Moves below 1e-4 are skipped.
                if (Mathf.Abs(mv[i]) < 1e-4f) continue;
                var w = cs.W[i];
                float tot = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                if (tot <= 0f) continue;
                // A is the weight-normalised blend of bind matrices the skinning used; for weights
                // 0.3 and 0.3, each bone contributes half. Its inverse turns a world-space move
                // back into mesh space.
                var A = Matrix4x4.zero; A.m33 = 1f;
                Bind(w.boneIndex0, w.weight0);
                Bind(w.boneIndex1, w.weight1);
                Bind(w.boneIndex2, w.weight2);
                Bind(w.boneIndex3, w.weight3);
                void Bind(int b, float wt1)
                {
                    if (wt1 <= 0f || b < 0 || b >= cs.M.Length) return;
                    // Each weight is divided by the vertex's own total. cs.M[b] is the bone's bind
                    // world times its bind pose, the matrix TrBindSkin skinned the piece with.
                    Matrix4x4 m = cs.M[b];
                    for (int e = 0; e < 16; e++) A[e] += m[e] * (wt1 / tot);
                }
                // A near-singular blend cannot be inverted, so that vertex keeps its original
                // position.
                if (Mathf.Abs(A.determinant) < 1e-12f) continue;
                // TransformVector gives a world vector along the model's up of length mv[i],
                // including the transform's scale. MultiplyVector then maps it back, ignoring
                // translation, so only the displacement is carried.
                var up = transform.TransformVector(Vector3.up * mv[i]);
                v5[i] += A.inverse.MultiplyVector(up);
                applied++;
            }
            clone.vertices = v5;
            clone.RecalculateBounds();
            // ts.Res holds the moved vertices alongside ts.Orig.
            ts.Res = v5;

            // Measured back out of the re-skinned piece.
            var skin = TrBindSkin(p, clone, null, bindW);
            float tBefore = float.MinValue, tAfter = float.MinValue;
            float bBefore = float.MaxValue, bAfter = float.MaxValue;
            float vHiE = float.MinValue, vLoE = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Only vertices with less than half their weight under Spine2 count toward the top
                // edge, the hem and the vanilla range.
                if (wt[i] >= 0.5f) continue;
                tBefore = Mathf.Max(tBefore, rest[i]);
                bBefore = Mathf.Min(bBefore, rest[i]);
                vHiE = Mathf.Max(vHiE, t5[i]);
                vLoE = Mathf.Min(vLoE, t5[i]);
                // If re-skinning fails, the after values stay at float.MinValue and
                // float.MaxValue.
                if (skin != null)
                {
                    tAfter = Mathf.Max(tAfter, skin.V[i].y);
                    bAfter = Mathf.Min(bAfter, skin.V[i].y);
                }
            }
            // A share places an edge on the race crotch-to-armpit span. For example, crotch 90,
            // armpit 130 and edge 120 give 0.750; a span under 1e-6 prints n/a.
            float span = m_trAR - m_trCR;
            Func<float, string> spanShare = e => span >= 1e-6f
                ? ((e - m_trCR) / span).ToString("0.000", ci)
                : "n/a";
            float vspan = vA - vC;
            Func<float, string> vShare = e => vspan >= 1e-6f
                ? ((e - vC) / vspan).ToString("0.000", ci)
                : "n/a";
            string line =
                "[TRUNKREACH] " + name + " moved " + moved.ToString() + " of " + n.ToString() +
                " verts, max " + FefTrunkReachMath.F1(maxMove) + " cm (applied " + applied.ToString() +
                "), top edge before/after " + FefTrunkReachMath.F1(tBefore) + "/" + FefTrunkReachMath.F1(tAfter) + " cm (share " +
                spanShare(tBefore) + "/" + spanShare(tAfter) +
                "), hem before/after " + FefTrunkReachMath.F1(bBefore) + "/" + FefTrunkReachMath.F1(bAfter) + " cm (share " +
                spanShare(bBefore) + "/" + spanShare(bAfter) +
                "); vanilla top/hem " + FefTrunkReachMath.F1(vHiE) + "/" + FefTrunkReachMath.F1(vLoE) +
                " cm (share " + vShare(vHiE) + "/" + vShare(vLoE) +
                "); race crotch " + FefTrunkReachMath.F1(m_trCR) + " armpit " + FefTrunkReachMath.F1(m_trAR) +
                " cm; " + FefTrunkReachMath.LastWaistNote;
            Jotunn.Logger.LogInfo(line);
            FefTrunkReachMath.Last = line;
            FefTrunkReachMath.LastCrotchR = m_trCR;
            FefTrunkReachMath.LastArmpitR = m_trAR;
            FefTrunkReachMath.LastPiece = clone.name;
            // ByPiece keeps the latest measurement per piece name as top after, hem after, top
            // before, hem before.
            FefTrunkReachMath.ByPiece[clone.name] = new Vector4(tAfter, bAfter, tBefore, bBefore);
            FefTrunkReachMath.LastTopBefore = tBefore;
            FefTrunkReachMath.LastTopAfter = tAfter;
            FefTrunkReachMath.LastHemBefore = bBefore;
            FefTrunkReachMath.LastHemAfter = bAfter;
            // Any exception from the file write is caught and dropped, so the mesh change already
            // made still stands.
            try
            {
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-trunkreach.txt"), line + "\n");
            }
            catch (Exception)
            {
            }
        }

        public string RefreshFoldFix()
        {
            // Without a wing table there is nothing to apply the pitch to.
            if (m_wt == null) return "no wing table";
            bool ok = RaceModel.FoldFixFor(m_wingPrefab, out float pitch, out float fwd);
            // With no row for the prefab, pitch and forward are set to 0, so m_foldFwd does not
            // keep an older value.
            if (!ok) { pitch = 0f; fwd = 0f; }
            RaceModel.ApplyFoldPitch(m_wt, pitch);
            m_foldFwd = fwd;
            // fwd is multiplied by 100 and printed as cm.
            return (m_wingPrefab ?? "?") + " fold pitch " + pitch.ToString("0.0") + " deg, root forward " +
                   (fwd * 100f).ToString("0.0") + " cm" + (ok ? "" : " (no row)");
        }
        /// <summary>
        /// The result gives w's components on F's right, up and forward, with right and forward
        /// negated; w = F * Vector3.forward yields (0, 0, -1). This ordering matches table rows
        /// once their y and z are swapped.
        /// </summary>
        private static Vector3 FrameDir(Quaternion F, Vector3 w)
        {
            return new Vector3(-Vector3.Dot(w, F * Vector3.right), Vector3.Dot(w, F * Vector3.up),
                               -Vector3.Dot(w, F * Vector3.forward));
        }
        /// <summary>
        /// i must be 0, 1 or 2, selecting the left upper-to-fore, fore-to-hand or hand-to-Prim4
        /// segment of the carried prefab copy.
        /// </summary>
        private bool PrefabRestDir(int i, out Vector3 w)
        {
            w = Vector3.zero;
            string[] par = { "WingL_Upper", "WingL_Fore", "WingL_Hand" };
            string[] kid = { "WingL_Fore", "WingL_Hand", "WingL_Prim4" };
            if (!m_wingCopy.TryGetValue(par[i], out Transform a) ||
                !m_wingCopy.TryGetValue(kid[i], out Transform b)) return false;
            // The parent's world rotation applied to the child's local offset gives the segment's
            // world direction, free of position and parent scale.
            w = (a.rotation * b.localPosition).normalized;
            return true;
        }
        private void WingFrameChoose()
        {
            // m_fpDone is set before any early return, so the choice is attempted once even when
            // bones or the table are missing. In that case m_fpResid stays -1.
            if (m_fpDone) return;
            m_fpDone = true;
            m_fpResid = -1f;
            if (m_wt == null || !m_wingCopy.TryGetValue("WingL_Upper", out Transform upL) ||
                !m_wingCopy.TryGetValue("WingR_Upper", out Transform upR) || upL.parent == null) return;
            Transform spine = upL.parent;
            Transform hips = null;
            // The first transform named Hips under the root, inactive ones included, is used.
            foreach (Transform t in spine.root.GetComponentsInChildren<Transform>(true))
                if (t.name == "Hips") { hips = t; break; }
            m_fpHips = hips;
            var frames = new List<KeyValuePair<string, Quaternion>>();
            frames.Add(new KeyValuePair<string, Quaternion>("world+z",
                Quaternion.LookRotation(Vector3.forward, Vector3.up)));
            frames.Add(new KeyValuePair<string, Quaternion>("world-z",
                Quaternion.LookRotation(Vector3.back, Vector3.up)));
            // The body frames use hips-to-spine as up and left-to-right upper wing as side. Both
            // forward signs are tried so that the table decides which way is forward.
            if (hips != null)
            {
                Vector3 up = (spine.position - hips.position).normalized;
                Vector3 side = (upR.position - upL.position).normalized;
                // upFlat is up with its side component removed, so side, upFlat and their cross
                // product fwd are mutually perpendicular.
                Vector3 upFlat = (up - Vector3.Dot(up, side) * side).normalized;
                Vector3 fwd = Vector3.Cross(side, upFlat);
                frames.Add(new KeyValuePair<string, Quaternion>("recipe+", Quaternion.LookRotation(fwd, upFlat)));
                frames.Add(new KeyValuePair<string, Quaternion>("recipe-", Quaternion.LookRotation(-fwd, upFlat)));
            }
            float bestResid = 1e9f;
            foreach (var fr in frames)
            {
                float sum = 0f;
                int cnt = 0;
                for (int i = 0; i < 3; i++)
                {
                    // Each usable segment adds the angle between its carried direction and table
                    // rest row [0]. The row's y and z are swapped because the table stores
                    // outward, back, up.
                    if (!PrefabRestDir(i, out Vector3 w) || m_wt.Rest[i] == null) continue;
                    Vector3 got = FrameDir(fr.Value, w);
                    Vector3 row = m_wt.Rest[i][0];
                    sum += Vector3.Angle(got, new Vector3(row.x, row.z, row.y));
                    cnt++;
                }
                // Frames with no usable segment are skipped. If every frame is skipped, bestResid
                // stays 1e9 and m_fpResid keeps -1.
                if (cnt == 0) continue;
                sum /= cnt;
                if (sum < bestResid) { bestResid = sum; m_fp = fr.Value; m_fpKind = fr.Key; }
            }
            if (bestResid < 1e8f) m_fpResid = bestResid;
            Jotunn.Logger.LogInfo("RaceModel wings: prefab rest frame " + m_fpKind +
                                  ", carried rest vs table rest rows " + m_fpResid.ToString("0.0") + " deg");
        }
        private bool WingCarry(Vector3 R, Vector3 U, Vector3 B, out Quaternion M)
        {
            M = Quaternion.identity;
            // M is the rotation that takes the chosen prefab frame onto the live frame, whose
            // forward is -B and up is U. If the live and prefab frames coincide, M is identity.
            if (!WingCarryRest) return false;
            WingFrameChoose();
            // The carry is refused when no frame was chosen or the mean residual exceeds 8
            // degrees.
            if (m_fpResid < 0f || m_fpResid > 8f) return false;
            M = Quaternion.LookRotation(-B, U) * Quaternion.Inverse(m_fp);
            return true;
        }
        public float WingCarriedRestResidual()
        {
            // The result is the chosen frame's mean residual in degrees, or -1 when none was
            // chosen.
            WingFrameChoose();
            return m_fpResid;
        }
        public string WingCarryKind { get { return m_fpKind; } }
        public float WingRestAngles(Vector3 R, Vector3 U, Vector3 B, out string text)
        {
            text = "n/a";
            if (!m_wingCopy.TryGetValue("WingL_Upper", out Transform upper) || upper.parent == null ||
                m_wSpine == null || m_wt == null) return -1f;
            WingFrameChoose();
            if (m_fpResid < 0f) return -1f;
            Transform pSp = upper.parent;
            if (!m_wingRestLocal.TryGetValue(WingBoneNamed("WingL_Upper"), out Quaternion locR))
                return -1f;
            Quaternion car = Quaternion.LookRotation(-B, U);
            Quaternion f = m_fp;
            // Each rotation is expressed inside its own body frame, prefab through m_fp and live
            // through car, so a turn of the whole body cancels out of the angle.
            float spineDev = Quaternion.Angle(Quaternion.Inverse(f) * pSp.rotation,
                Quaternion.Inverse(car) * m_wSpine.rotation);
            // The live upper rest is the live spine rotation times the stored prefab local rest,
            // compared with the prefab upper's world rotation.
            float uppDev = Quaternion.Angle(Quaternion.Inverse(f) * upper.rotation,
                Quaternion.Inverse(car) * (m_wSpine.rotation * locR));
            float axDev = Vector3.Angle(Quaternion.Inverse(f) * (pSp.rotation * Vector3.up),
                Quaternion.Inverse(car) * (m_wSpine.rotation * Vector3.up));
            string bodyUpNote = "";
            // The hips note gives the prefab's hips-to-parent direction against world vertical.
            if (m_fpHips != null)
                bodyUpNote = "; prefab hips->Spine2 vs prefab vertical " +
                    Vector3.Angle((pSp.position - m_fpHips.position).normalized, Vector3.up)
                        .ToString("0.0");
            Transform pl = m_player != null ? m_player.transform : transform;
            text = "frame " + m_fpKind + " (carried prefab rest vs table rows " +
                m_fpResid.ToString("0.0") + "); live up (hips->Spine2) vs transform up " +
                Vector3.Angle(U, pl.up).ToString("0.0") + bodyUpNote +
                "; Spine2 rest rotation live vs prefab, each in its own body frame " +
                spineDev.ToString("0.0") + "; Spine2 bone Y axis live vs prefab " +
                axDev.ToString("0.0") + "; Upper rest rotation live vs prefab " +
                uppDev.ToString("0.0");
            // The return is the upper rest deviation in degrees, or -1 when bones, table or frame
            // are missing.
            return uppDev;
        }
        public string WingDepthDiag(Vector3 R, Vector3 U, Vector3 B)
        {
            // Both renderers are baked so the comparison uses their current skinned shapes.
            if (m_body == null || m_wingPiece == null || m_wSpine == null) return "n/a";
            Mesh bm = new Mesh(), wm = new Mesh();
            m_body.BakeMesh(bm);
            m_wingPiece.BakeMesh(wm);
            var bv = bm.vertices; var wv = wm.vertices;
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            Vector3 pv = m_wSpine.position;
            var bt = ((Renderer)m_body).transform; var wt = ((Renderer)m_wingPiece).transform;
            var brx = new float[bv.Length]; var bry = new float[bv.Length];
            var brz = new float[bv.Length];
            for (int i = 0; i < bv.Length; i++)
            {
                // Positions are taken relative to the wing spine, along -R, U and B.
                Vector3 d = bt.TransformPoint(bv[i]) - pv;
                brx[i] = Vector3.Dot(d, -R); bry[i] = Vector3.Dot(d, U); brz[i] = Vector3.Dot(d, B);
            }
            var wrx = new float[wv.Length]; var wry = new float[wv.Length];
            var wrz = new float[wv.Length];
            for (int i = 0; i < wv.Length; i++)
            {
                Vector3 d = wt.TransformPoint(wv[i]) - pv;
                wrx[i] = Vector3.Dot(d, -R); wry[i] = Vector3.Dot(d, U); wrz[i] = Vector3.Dot(d, B);
            }
            // The bands start at heights -0.70, -0.50, -0.30, -0.10 and 0.10, each 0.20 tall,
            // giving five in all.
            for (float hb = -0.70f; hb < 0.15f; hb += 0.20f)
            {
                // rear is the largest B value of body vertices within 0.25 of the midline in this
                // band, or -9 if there are none.
                float rear = -9f;
                for (int i = 0; i < bv.Length; i++)
                    if (Mathf.Abs(brx[i]) < 0.25f && bry[i] >= hb && bry[i] < hb + 0.20f &&
                        brz[i] > rear) rear = brz[i];
                int n = 0, buried = 0;
                float back = 9f, fore = -9f;
                for (int i = 0; i < wv.Length; i++)
                {
                    // Only wing vertices with -R coordinate strictly between 0 and 0.5 are
                    // counted.
                    if (wrx[i] <= 0f || wrx[i] >= 0.5f) continue;
                    if (wry[i] < hb || wry[i] >= hb + 0.20f) continue;
                    n++;
                    // A wing vertex counts as buried when it lies less far along B than the body's
                    // rear in that band.
                    if (wrz[i] < rear) buried++;
                    if (wrz[i] < back) back = wrz[i];
                    if (wrz[i] > fore) fore = wrz[i];
                }
                sb.Append("[up ").Append(hb.ToString("0.0", ci))
                    .Append(" body rear ").Append(rear.ToString("0.000", ci))
                    .Append(" wing n ").Append(n)
                    .Append(" buried ").Append(buried)
                    .Append(" back ").Append(back.ToString("0.000", ci))
                    .Append("..").Append(fore.ToString("0.000", ci)).Append("] ");
            }
            // If there are no wing vertices, lowest prints as 9.
            float lowest = 9f;
            for (int i = 0; i < wv.Length; i++)
                if (wry[i] < lowest) lowest = wry[i];
            sb.Append("wing lowest up ").Append(lowest.ToString("0.00", ci))
              .Append(" bounds ").Append(((Renderer)m_wingPiece).bounds.size.ToString("F2"));
            // The baked meshes are temporary and are destroyed before returning.
            Destroy(bm);
            Destroy(wm);
            return sb.ToString();
        }
        public void SetWingTable(RaceModel.WingTable t) { m_wt = t; }
        public int WingBoneCount { get { return m_wingOwn.Count; } }
        public float WingBlend { get { return m_wingW; } }
        public RaceModel.WingTable WingTableNow { get { return m_wt; } }
        public string WingRestDiag(Vector3 R, Vector3 U, Vector3 B)
        {
            var sb = new StringBuilder();
            string[] par = { "WingL_Upper", "WingL_Fore", "WingL_Hand" };
            string[] kid = { "WingL_Fore", "WingL_Hand", "WingL_Prim4" };
            Quaternion acc = Quaternion.identity;
            for (int i = 0; i < 3; i++)
            {
                Transform b = WingBoneNamed(par[i]);
                Transform e = WingBoneNamed(kid[i]);
                if (b == null || e == null || b.parent == null ||
                    !m_wingRestLocal.TryGetValue(b, out Quaternion rl)) continue;
                // The rotation chain starts from the live parent of Upper and multiplies stored
                // rest locals, giving a rest-pose direction whatever the wing bones' current
                // animation.
                acc = (i == 0 ? b.parent.rotation : acc) * rl;
                Vector3 live = (acc * e.localPosition).normalized;
                // g is in -R, U, B order and the table row is printed as x, z, y, so the columns
                // line up.
                Vector3 g = new Vector3(Vector3.Dot(live, -R), Vector3.Dot(live, U),
                                        Vector3.Dot(live, B));
                Vector3 tb = m_wt != null && m_wt.Rest[i] != null ? m_wt.Rest[i][0] :
                    Vector3.zero;
                sb.Append(par[i]).Append(" restdir game ")
                  .Append(g.x.ToString("0.000")).Append(' ')
                  .Append(g.y.ToString("0.000")).Append(' ')
                  .Append(g.z.ToString("0.000")).Append(" table ")
                  .Append(tb.x.ToString("0.000")).Append(' ')
                  .Append(tb.z.ToString("0.000")).Append(' ')
                  .Append(tb.y.ToString("0.000")).Append("; ");
            }
            return sb.ToString();
        }
        public Transform WingSpine { get { return m_wSpine; } }
        public Transform WingBoneNamed(string n)
        {
            Transform t;
            return m_wingOwn.TryGetValue(n, out t) ? t : null;
        }
        private static Dictionary<string, Transform> WingByName(Transform[] bones)
        {
            var d = new Dictionary<string, Transform>();
            // Null entries are skipped, and a later bone with a repeated name replaces the earlier
            // one.
            foreach (Transform t in bones)
                if (t != null) d[t.name] = t;
            return d;
        }
        private Transform WingBone(Transform copy, Dictionary<string, Transform> byName)
        {
            Transform hit;
            // A live bone already holding the copy's name is reused as it is.
            if (byName.TryGetValue(copy.name, out hit) && hit != null) return hit;
            Transform par = null;
            // A parent not yet in the map is built first by recursion, so the chain is created
            // from the top down.
            if (copy.parent != null && !byName.TryGetValue(copy.parent.name, out par))
                par = WingBone(copy.parent, byName);
            // A copy without a parent, or one whose parent resolves to null, is placed under the
            // body's root bone.
            if (par == null) par = m_body.rootBone;
            // An existing child with the same name is reused; otherwise a new object is created,
            // and its local transform is copied from the prefab.
            Transform t2 = par.Find(copy.name) ?? new GameObject(copy.name).transform;
            t2.SetParent(par, false);
            t2.localPosition = copy.localPosition;
            t2.localRotation = copy.localRotation;
            t2.localScale = copy.localScale;
            // Recording the new bone lets later children and repeat lookups find it without
            // creating it again.
            byName[copy.name] = t2;
            FairyWingRegister(copy, t2);
            MedusaSnakeRegister(copy, t2);
            // Only wing bones are recorded for rest rotation, frame choice and later removal.
            if (RaceModel.IsWingBone(copy.name))
            {
                m_wingOwn[copy.name] = t2;
                m_wingRestLocal[t2] = copy.localRotation;
                m_wingCopy[copy.name] = copy;
            }
            return t2;
        }
        private void WingsBuilt(string prefab)
        {
            m_wt = null;
            m_wingW = 0f;
            m_wingLogged = false;
            m_wLeft = m_wRight = m_wSpine = m_wHips = m_wLegL = m_wLegR = null;
            // With no wing bones, the body is left without a table.
            if (m_wingOwn.Count == 0) return;
            m_wt = RaceModel.WingsFor(prefab);
            RaceModel.ApplyDihedral(prefab, m_wt);
            m_wingPrefab = prefab;
            // The dihedral and fold fix are applied before the null check; RefreshFoldFix returns
            // early when the table is missing.
            RefreshFoldFix();
            if (m_wt == null)
            {
                RaceModel.Problem = "wings: " + prefab + " has wing bones but no wing table " +
                                    "(line 4 of its rest table); rebuild through race_integrate";
                Jotunn.Logger.LogWarning("RaceModel " + RaceModel.Problem);
                return;
            }
            Jotunn.Logger.LogInfo("RaceModel wings: " + m_wingOwn.Count + " wing bones, table of " +
                                  prefab + " (flap " + m_wt.Hz + " Hz, blend " + m_wt.Blend + " s)");
        }
        private void DropWings()
        {
            // DestroyImmediate removes the recorded wing bones at once, before the maps below are
            // cleared.
            foreach (var kv in m_wingOwn)
                if (kv.Value != null) DestroyImmediate(kv.Value.gameObject);
            DropFairyWings();
            DropMedusaSnakes();
            m_wingOwn.Clear();
            m_wingRestLocal.Clear();
            m_wingCopy.Clear();
            m_wt = null;
            m_wingW = 0f;
            m_wingPiece = null;
            m_wingFold = null;
        }

        public static Quaternion WingAbs(RaceModel.WingTable t, int k, float w,
            Vector3 outward, Vector3 back, Vector3 up)
        {
            // cv turns table vectors stored as outward, back, up into world space.
            Func<Vector3, Vector3> cv = v => v.x * outward + v.y * back + v.z * up;
            // parRest undoes the rest orientation of joint k, built from its forward row 0 and up
            // row 1.
            Quaternion parRest = Quaternion.Inverse(Quaternion.LookRotation(cv(t.Rest[k][0]), cv(t.Rest[k][1])));
            Quaternion a = Quaternion.LookRotation(cv(t.Folded[k][0]), cv(t.Folded[k][1])) * parRest;
            Quaternion b = Quaternion.LookRotation(cv(t.Spread[k][0]), cv(t.Spread[k][1])) * parRest;
            // The result is a rotation from rest to the blended pose. w = 0 gives the folded pose,
            // w = 1 the spread pose, and 0.5 lies halfway along the arc.
            return Quaternion.Slerp(a, b, w);
        }
    }
}
