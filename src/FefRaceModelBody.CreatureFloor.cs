/*
 * Fits the race body onto a non-player creature rig and keeps it looking grounded. RaceRenderer
 * picks the race mesh, HideCreatureRenderers hides the creature's own meshes, NameBind maps race
 * bones onto the rig by name, and RepairCreatureItems restores missing drop prefabs.
 * EnsureFootVerts and EnsureHandVerts cache the foot and hand vertices once. On each call,
 * SkinBegin starts a bone-matrix generation and SkinnedY skins single vertices on the CPU.
 * CreatureFootFloor then moves the hips, and CreatureHandFloor bends the elbow and shoulder. Both
 * measure against the rest sole height stored in m_fRestV. SkinBegin must run before any batch of
 * SkinnedY calls.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns how many entries of m_coverHid are true. drawnTris adds up index count / 3 over
        /// every submesh of RaceBodyRenderer(), which is a triangle count if the topology is
        /// triangles. For example, submeshes with 300 and 90 indices give 100 + 30 = 130.
        /// </summary>
        public int CoverProbe(out int drawnTris, out string info)
        {
            info = RaceModel.LastCover;
            drawnTris = 0;
            SkinnedMeshRenderer r = RaceBodyRenderer();
            if (r != null && r.sharedMesh != null)
            {
                for (int i = 0; i < r.sharedMesh.subMeshCount; i++)
                    drawnTris += (int)r.sharedMesh.GetIndexCount(i) / 3;
            }
            int n = 0;
            if (m_coverHid != null)
                foreach (bool h in m_coverHid)
                    if (h) n++;
            return n;
        }

        /// <summary>
        /// True while a race instance exists.
        /// </summary>
        public bool Shown { get { return m_inst != null; } }

        /// <summary>
        /// Chooses the skinned renderer under m_inst, including inactive ones, that has the most
        /// vertices. It skips FEF_Skin, FEF_Shell, FEF_Lining, wing pieces and renderers with no
        /// mesh. Returns null when there is no instance or no candidate.
        /// </summary>
        public SkinnedMeshRenderer RaceRenderer()
        {
            if (m_inst == null)
                return null;
            // The cache holds for fewer than 30 frames while the instance and mesh are unchanged.
            // A renderer cached on frame 100 is reused through frame 129 and rescanned on frame
            // 130.
            if (m_rrCache != null && m_rrInst == m_inst && m_rrCache.sharedMesh != null
                && Time.frameCount - m_rrFrame < 30)
                return m_rrCache;
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer raceR in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (raceR.sharedMesh == null || raceR.name == "FEF_Skin" || raceR.name == "FEF_Shell"
                    || raceR.name == "FEF_Lining" || RaceModel.IsWingPiece(raceR.name))
                    continue;
                // Strictly greater, so on a vertex-count tie the first renderer found wins.
                if (best == null || raceR.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                    best = raceR;
            }
            m_rrCache = best;
            m_rrInst = m_inst;
            m_rrFrame = Time.frameCount;
            return best;
        }

        /// <summary>
        /// The creature's own body is the non-FEF_ skinned renderer under m_vis with the most
        /// bones. Unlike RaceRenderer, it has no frame expiry and is only searched again once its
        /// mesh is gone. It is null if nothing qualifies.
        /// </summary>
        private SkinnedMeshRenderer CreatureBody()
        {
            if (m_vis == null) return null;
            if (m_cbCache != null && m_cbCache.sharedMesh != null) return m_cbCache;
            m_cbCache = m_vis.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && !r.name.StartsWith("FEF_"))
                .OrderByDescending(r => r.bones.Length).FirstOrDefault();
            return m_cbCache;
        }

        /// <summary>
        /// Fills arr[i] with this object's transform named like sb[i]; arr must be at least
        /// sb.Length long. If names repeat, the first transform in hierarchy order is used. A null
        /// source bone maps to null. A bone with no match at index np or above becomes null without
        /// complaint. A missing bone below np is collected, reported through RaceModel.Problem
        /// (listing at most GaNA names) and logged, and the method returns false; in that case arr
        /// is left partly filled.
        /// </summary>
        private bool NameBind(Transform[] sb, Transform[] arr, int np)
        {
            Dictionary<string, Transform> cb = new Dictionary<string, Transform>();
            foreach (Transform tr in GetComponentsInChildren<Transform>(true))
                if (!cb.ContainsKey(tr.name)) cb[tr.name] = tr;
            List<string> miss = new List<string>();
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] == null) { arr[i] = null; continue; }
                if (cb.TryGetValue(sb[i].name, out Transform ct)) arr[i] = ct;
                else if (i >= np) arr[i] = null;
                else miss.Add(sb[i].name);
            }
            if (miss.Count > 0)
            {
                RaceModel.Problem = "creature rig lacks " + miss.Count + " of the race body's bones: "
                    + string.Join(",", miss.Take(GaNA).ToArray());
                Jotunn.Logger.LogWarning("RaceModel creature " + name + ": " + RaceModel.Problem);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs only for creatures (no Player) that have VisEquipment. Any inventory item without a
        /// drop prefab gets the first ObjectDB prefab whose ItemDrop shares its m_name. If at least
        /// one item was fixed, the visuals are set up again.
        /// </summary>
        private void RepairCreatureItems()
        {
            if (m_player != null || m_vis == null) return;
            // Pre-increment means calls 1, 21, 41 and so on pass, so the first call checks at once
            // and later calls check every 20th time.
            if (++m_itemCheck % 20 != 1) return;
            Humanoid hum = GetComponent<Humanoid>();
            ObjectDB odb = ObjectDB.instance;
            if (hum == null || odb == null || hum.GetInventory() == null) return;
            List<string> fixd = new List<string>();
            foreach (ItemDrop.ItemData it in hum.GetInventory().GetAllItems())
            {
                if (it == null || it.m_dropPrefab != null) continue;
                GameObject match = null;
                foreach (GameObject go in odb.m_items)
                {
                    ItemDrop comp = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (comp != null && comp.m_itemData.m_shared.m_name == it.m_shared.m_name)
                    {
                        match = go;
                        break;
                    }
                }
                if (match == null) continue;
                it.m_dropPrefab = match;
                fixd.Add(match.name);
            }
            if (fixd.Count == 0) return;
            ItemRepair = "drop prefab restored for " + string.Join(",", fixd.ToArray());
            Jotunn.Logger.LogInfo("RaceModel creature " + name + ": " + ItemRepair);
            hum.SetupVisEquipment(m_vis, false);
        }

        /// <summary>
        /// Diagnostic text. bind stays the zero vector if RestPos has no "Hips" key. FootRaise
        /// values are metres, so they are multiplied by 100 to show centimetres.
        /// </summary>
        public string HipsInfo()
        {
            RestState rs = m_rest;
            if (rs == null || rs.Hips < 0)
                return "no rest table / no Hips";
            rs.RestPos.TryGetValue("Hips", out Vector3 bind);
            return "race rest: game Hips bind pos " + bind.ToString("F4")
                + ", table hips offset " + rs.HipsOffset.ToString("F4")
                + ", hips scale " + rs.HipsScale.ToString("0.0000")
                + ", lift " + rs.Lift.ToString("0.0000")
                + ", foot floor rule " + (CreatureFootRule ? "on" : "off")
                + " (raise now " + (FootRaise * 100f).ToString("0.0")
                + " cm, max " + (FootRaiseMax * 100f).ToString("0.0") + " cm)";
        }

        /// <summary>
        /// Built only once: m_fBuilt is set before the work, so the result belongs to the first
        /// renderer passed in. A vertex counts as foot if the name of its first bone ends in "Foot"
        /// or contains "Toe". It is left if that name starts with "Left", otherwise right.
        /// Mesh-space positions, four bone indices and four weights are kept in parallel arrays.
        /// </summary>
        private void EnsureFootVerts(SkinnedMeshRenderer smr)
        {
            if (m_fBuilt)
                return;
            m_fBuilt = true;
            Transform[] sb = smr.bones;
            Matrix4x4 rootXf = smr.transform.localToWorldMatrix;
            Mesh sm = smr.sharedMesh;
            Vector3[] src = sm.vertices;
            BoneWeight[] sw = sm.boneWeights;

            List<Vector3> vList = new List<Vector3>();
            List<int[]> bList = new List<int[]>();
            List<float[]> wList = new List<float[]>();
            List<bool> lList = new List<bool>();
            // Track the lowest rest-pose y per side. m_fRestV[0] and [1] keep that vertex and are
            // the sole reference for the floor rules. A side with no vertices leaves its slot
            // unchanged.
            float minLy = float.MaxValue, minRy = float.MaxValue;
            for (int i = 0; i < src.Length; i++)
            {
                int b0 = sw[i].boneIndex0;
                string nm = b0 >= 0 && b0 < sb.Length && sb[b0] != null ? sb[b0].name : "";
                if (!nm.EndsWith("Foot") && !nm.Contains("Toe"))
                    continue;
                vList.Add(src[i]);
                bList.Add(new int[] { sw[i].boneIndex0, sw[i].boneIndex1, sw[i].boneIndex2, sw[i].boneIndex3 });
                wList.Add(new float[] { sw[i].weight0, sw[i].weight1, sw[i].weight2, sw[i].weight3 });
                bool left = nm.StartsWith("Left");
                lList.Add(left);
                if (left)
                {
                    if (src[i].y < minLy) { minLy = src[i].y; m_fRestV[0] = src[i]; }
                }
                else if (src[i].y < minRy) { minRy = src[i].y; m_fRestV[1] = src[i]; }
            }
            m_fVert = vList.ToArray();
            m_fBone = bList.ToArray();
            m_fW = wList.ToArray();
            m_fLeft = lList.ToArray();
            // Sole heights are logged after placing the rest-pose vertices with the renderer's
            // current transform. The floor code uses this same world height.
            Jotunn.Logger.LogInfo("RaceModel creature " + name + ": foot floor rule on " + m_fVert.Length
                + " foot vertices, rest soles L " + rootXf.MultiplyPoint3x4(m_fRestV[0]).y.ToString("0.000")
                + " R " + rootXf.MultiplyPoint3x4(m_fRestV[1]).y.ToString("0.000"));
        }

        /// <summary>
        /// FootRaise and FootLower reset on each call. The current pose's foot vertices are
        /// skinned, and the lowest world y per side is compared with that side's rest sole height
        /// plus the margin. need is the largest shortfall of the two sides. For example, with a
        /// rest sole at 10.00, margin 0, lowest L 9.96 and R 10.02, need = max(0.04, -0.02) = 0.04
        /// and the hips go up 4 cm.
        /// </summary>
        private void CreatureFootFloor(Transform hips)
        {
            FootRaise = 0f;
            FootLower = 0f;
            if (!CreatureFootRule || m_rest == null)
                return;
            SkinnedMeshRenderer smr = RaceRenderer();
            if (smr == null || smr.sharedMesh == null)
                return;
            Matrix4x4 rootXf = smr.transform.localToWorldMatrix;
            EnsureFootVerts(smr);
            if (m_fVert.Length == 0)
                return;
            SkinBegin(smr);
            float lowL = float.MaxValue, lowR = float.MaxValue;
            for (int i = 0; i < m_fVert.Length; i++)
            {
                float ly = SkinnedY(m_fVert[i], m_fBone[i], m_fW[i]);
                if (m_fLeft[i])
                {
                    if (ly < lowL) lowL = ly;
                }
                else if (ly < lowR) lowR = ly;
            }
            // A negative Lift lets the feet sit that far below the rest soles. A positive Lift is
            // ignored here.
            float margin = Mathf.Min(0f, m_rest.Lift);
            float need = float.MinValue;
            if (lowL < float.MaxValue)
                need = Mathf.Max(need, rootXf.MultiplyPoint3x4(m_fRestV[0]).y + margin - lowL);
            if (lowR < float.MaxValue)
                need = Mathf.Max(need, rootXf.MultiplyPoint3x4(m_fRestV[1]).y + margin - lowR);
            // need stays float.MinValue if neither side produced a lowest y, and then nothing is
            // moved.
            if (need == float.MinValue)
                return;
            // Feet at or above the target are pulled down, but only while grounded, not swimming
            // and with CreatureFootLower on. The drop is capped at 0.25 m: a need of -0.4 lowers
            // the hips by 0.25.
            if (need <= 0f)
            {
                Character cln = GetComponent<Character>();
                if (cln == null || !cln.IsOnGround() || cln.IsSwimming() || !CreatureFootLower)
                    return;
                float dlt = Mathf.Min(-need, 0.25f);
                hips.position -= Vector3.up * dlt;
                FootLower = dlt;
                FootLowerMax = Mathf.Max(FootLowerMax, dlt);
                return;
            }
            hips.position += Vector3.up * need;
            FootRaise = need;
            FootRaiseMax = Mathf.Max(FootRaiseMax, need);
        }

        /// <summary>
        /// Raises the separate visual child once so the rest soles sit on the root's ground line.
        /// m_soleLiftDone is set only after a race renderer exists, so earlier calls try again
        /// later. For example, a root at y 0 and a lower sole at -0.08 give liftCm 8, which raises
        /// the Animator's transform 8 cm. Values are clamped to -15..30 cm, and anything within
        /// ±0.05 cm is ignored.
        /// </summary>
        private void ApplySoleLift()
        {
            if (m_soleLiftDone || m_inst == null)
                return;
            SkinnedMeshRenderer smr = RaceRenderer();
            if (smr == null || smr.sharedMesh == null)
                return;
            m_soleLiftDone = true;
            EnsureFootVerts(smr);
            if (m_fVert == null || m_fVert.Length == 0)
            {
                SoleLift = "no foot vertices";
                return;
            }
            Matrix4x4 rootXf = smr.transform.localToWorldMatrix;
            float sole = Mathf.Min(rootXf.MultiplyPoint3x4(m_fRestV[0]).y, rootXf.MultiplyPoint3x4(m_fRestV[1]).y);
            float liftCm = (transform.position.y - sole) * 100f;
            liftCm = Mathf.Clamp(liftCm, -15f, 30f);
            if (Mathf.Abs(liftCm) <= 0.05f)
            {
                SoleLift = "rest soles on the ground line";
                return;
            }
            Animator anim = GetComponentInChildren<Animator>(true);
            // Moving the root itself would move the whole character, so the lift needs an Animator
            // on a separate child.
            if (anim == null || anim.transform == transform)
            {
                SoleLift = "no separate visual to lift";
                return;
            }
            anim.transform.position += Vector3.up * (liftCm / 100f);
            SoleLift = "visual " + anim.transform.name + " raised " + liftCm.ToString("0.0") + " cm";
            Jotunn.Logger.LogInfo("RaceModel creature " + name + ": " + SoleLift);
        }

        /// <summary>
        /// Hides every skinned renderer under this object except FEF_ pieces and anything inside
        /// the race instance.
        /// </summary>
        private void HideCreatureRenderers()
        {
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r.name.StartsWith("FEF_"))
                    continue;
                if (m_inst != null && r.transform.IsChildOf(m_inst.transform))
                    continue;
                HideOne(r);
            }
        }

        /// <summary>
        /// Built once, like EnsureFootVerts. A vertex belongs to a hand if the name of its first
        /// bone contains "Hand"; slot 0 is "Left", slot 1 everything else. The arm, forearm and
        /// hand bones of each side are found by exact name and can be null.
        /// </summary>
        private void EnsureHandVerts(SkinnedMeshRenderer smr)
        {
            if (m_hBuilt)
                return;
            m_hBuilt = true;
            Transform[] sb = smr.bones;
            Mesh sm = smr.sharedMesh;
            Vector3[] src = sm.vertices;
            BoneWeight[] sw = sm.boneWeights;
            List<Vector3>[] vl = new List<Vector3>[] { new List<Vector3>(), new List<Vector3>() };
            List<int[]>[] bl = new List<int[]>[] { new List<int[]>(), new List<int[]>() };
            List<float[]>[] wl = new List<float[]>[] { new List<float[]>(), new List<float[]>() };
            for (int i = 0; i < src.Length; i++)
            {
                int b0 = sw[i].boneIndex0;
                string nm = b0 >= 0 && b0 < sb.Length && sb[b0] != null ? sb[b0].name : "";
                if (!nm.Contains("Hand"))
                    continue;
                int s = nm.StartsWith("Left") ? 0 : 1;
                vl[s].Add(src[i]);
                bl[s].Add(new int[] { sw[i].boneIndex0, sw[i].boneIndex1, sw[i].boneIndex2, sw[i].boneIndex3 });
                wl[s].Add(new float[] { sw[i].weight0, sw[i].weight1, sw[i].weight2, sw[i].weight3 });
            }
            for (int s = 0; s < 2; s++)
            {
                m_hVert[s] = vl[s].ToArray();
                m_hBone[s] = bl[s].ToArray();
                m_hW[s] = wl[s].ToArray();
                string side = s == 0 ? "Left" : "Right";
                m_hArm[s] = sb.FirstOrDefault(b => b != null && b.name == side + "Arm");
                m_hFore[s] = sb.FirstOrDefault(b => b != null && b.name == side + "ForeArm");
                m_hHand[s] = sb.FirstOrDefault(b => b != null && b.name == side + "Hand");
            }
            Jotunn.Logger.LogInfo("RaceModel creature " + name + ": hand floor rule on "
                + m_hVert[0].Length + " left / " + m_hVert[1].Length + " right hand vertices, arm bones "
                + (m_hArm[0] != null && m_hFore[0] != null && m_hHand[0] != null
                    && m_hArm[1] != null && m_hFore[1] != null && m_hHand[1] != null ? "found" : "MISSING"));
        }

        /// <summary>
        /// Lowest current world y among side s's hand vertices, or float.MaxValue if it has none.
        /// SkinBegin runs each time because CreatureHandFloor rotates the arm between calls, and a
        /// new generation forces the bone rows to be recomputed.
        /// </summary>
        private float LowestHandY(SkinnedMeshRenderer smr, int s)
        {
            SkinBegin(smr);
            float low = float.MaxValue;
            Vector3[] vs = m_hVert[s];
            int[][] bs = m_hBone[s];
            float[][] ws = m_hW[s];
            for (int i = 0; i < vs.Length; i++)
            {
                float ly = SkinnedY(vs[i], bs[i], ws[i]);
                if (ly < low)
                    low = ly;
            }
            return low;
        }

        /// <summary>
        /// For each side it measures how far the skinned hand dips below the floor, which is the
        /// lower rest sole height. It then searches a bend amount that lifts the hand clear: elbow
        /// first, then shoulder. HandBefore, HandAfter and the added angles are kept for HandInfo.
        /// </summary>
        private void CreatureHandFloor()
        {
            for (int s = 0; s < 2; s++)
                HandBefore[s] = HandAfter[s] = HandElbowAdd[s] = HandShoulderAdd[s] = 0f;
            HandBeforeMax = 0f;
            HandAfterMax = 0f;
            SkinnedMeshRenderer smr = RaceRenderer();
            if (smr == null || smr.sharedMesh == null)
                return;
            EnsureHandVerts(smr);
            EnsureFootVerts(smr);
            Matrix4x4 rootXf = smr.transform.localToWorldMatrix;
            float floor = Mathf.Min(rootXf.MultiplyPoint3x4(m_fRestV[0]).y, rootXf.MultiplyPoint3x4(m_fRestV[1]).y);
            for (int s = 0; s < 2; s++)
            {
                Transform arm = m_hArm[s];
                Transform fore = m_hFore[s];
                Transform hand = m_hHand[s];
                if (arm == null || fore == null || hand == null || m_hVert[s].Length == 0)
                    continue;
                // An unchanged localRotation means nothing else set the bone since the last write,
                // so the pre-bend rotation is restored. Without this the bend would pile up frame
                // after frame.
                if (m_hHave[s] && arm.localRotation == m_hArmWrote[s])
                    arm.localRotation = m_hArmPre[s];
                if (m_hHave[s] && fore.localRotation == m_hForeWrote[s])
                    fore.localRotation = m_hForePre[s];
                m_hArmPre[s] = arm.localRotation;
                m_hForePre[s] = fore.localRotation;
                m_hHave[s] = false;
                float low = LowestHandY(smr, s);
                // Centimetres below the floor, clamped at 0: a floor of 0.00 and a lowest y of
                // -0.035 give 3.5.
                HandBefore[s] = Mathf.Max(0f, (floor - low) * 100f);
                HandAfter[s] = HandBefore[s];
                if (!CreatureHandRule || low >= floor)
                    continue;
                // inward is the root's horizontal forward. restAngle is the current elbow bend.
                // The elbow has ElbowMaxFlexDeg minus that bend left to use. The shoulder has
                // ShoulderMaxFlexDeg minus the upper arm's angle from straight down, clamped to
                // 0..90. An axis of near-zero length turns its joint off.
                Vector3 inward = transform.forward;
                inward.y = 0f;
                inward.Normalize();
                Vector3 upper = fore.position - arm.position;
                Vector3 lower = hand.position - fore.position;
                upper.Normalize();
                lower.Normalize();
                float restAngle = Vector3.Angle(upper, lower);
                float elbowAvail = Mathf.Max(0f, ElbowMaxFlexDeg - restAngle);
                // Below 8° the upper and lower arm are almost parallel and their cross product is
                // unstable, so the elbow axis is taken against the inward direction instead.
                Vector3 axE = restAngle < 8f ? Vector3.Cross(lower, inward) : Vector3.Cross(upper, lower);
                axE = axE.sqrMagnitude > 1e-6f ? axE.normalized : Vector3.zero;
                Vector3 axS = Vector3.Cross(upper, inward);
                axS = axS.sqrMagnitude > 1e-6f ? axS.normalized : Vector3.zero;
                float armAngle = Vector3.Angle(upper, Vector3.down);
                float shAvail = axS == Vector3.zero ? 0f : Mathf.Clamp(ShoulderMaxFlexDeg - armAngle, 0f, 90f);
                if (axE == Vector3.zero)
                    elbowAvail = 0f;
                Quaternion armRot0 = arm.rotation;
                Quaternion foreRot0 = fore.rotation;
                float eAdd = 0f, sAdd = 0f;
                // t in 0..1 bends the elbow by t·elbowAvail. Above 1 the elbow stays full and the
                // shoulder adds (t−1)·shAvail. Each trial starts again from the saved world
                // rotations so trials don't stack. The shoulder turns first and the elbow axis is
                // rotated with it.
                System.Func<float, float> Apply = t =>
                {
                    eAdd = Mathf.Min(t, 1f) * elbowAvail;
                    sAdd = Mathf.Max(0f, t - 1f) * shAvail;
                    arm.rotation = armRot0;
                    fore.rotation = foreRot0;
                    Quaternion shRot = Quaternion.AngleAxis(sAdd, axS == Vector3.zero ? Vector3.up : axS);
                    arm.rotation = shRot * armRot0;
                    Vector3 axRot = shRot * (axE == Vector3.zero ? Vector3.up : axE);
                    fore.rotation = Quaternion.AngleAxis(eAdd, axRot) * fore.rotation;
                    return LowestHandY(smr, s);
                };
                // Coarse steps of 0.1 up to t = 2 find the first clearing value. If none clears,
                // the full t = 2 is applied. Otherwise seven halvings between the last failure and
                // the first success narrow the gap from 0.1 to about 0.0008, and the clearing end
                // is applied.
                float high = 2f, clear = -1f, fail = 0f;
                for (int k = 1; k <= 20; k++)
                {
                    float tv = k * 0.1f;
                    if (Apply(tv) >= floor) { clear = tv; break; }
                    fail = tv;
                }
                if (clear < 0f)
                    Apply(high);
                else
                {
                    for (int k = 0; k < 7; k++)
                    {
                        float tm = 0.5f * (fail + clear);
                        if (Apply(tm) >= floor) clear = tm; else fail = tm;
                    }
                    Apply(clear);
                }
                // These written rotations are what the next call compares against to detect
                // untouched bones.
                m_hArmWrote[s] = arm.localRotation;
                m_hForeWrote[s] = fore.localRotation;
                m_hHave[s] = true;
                HandAfter[s] = Mathf.Max(0f, (floor - LowestHandY(smr, s)) * 100f);
                HandElbowAdd[s] = eAdd;
                HandShoulderAdd[s] = sAdd;
            }
            HandBeforeMax = Mathf.Max(HandBefore[0], HandBefore[1]);
            HandAfterMax = Mathf.Max(HandAfter[0], HandAfter[1]);
        }

        /// <summary>
        /// Diagnostic text. Distances are in centimetres and added angles in degrees.
        /// </summary>
        public string HandInfo()
        {
            return "hand floor rule " + (CreatureHandRule ? "on" : "off")
                + ": below floor before L " + HandBefore[0].ToString("0.0") + " R " + HandBefore[1].ToString("0.0")
                + " cm, after L " + HandAfter[0].ToString("0.0") + " R " + HandAfter[1].ToString("0.0")
                + " cm; added elbow L " + HandElbowAdd[0].ToString("0") + " R " + HandElbowAdd[1].ToString("0")
                + " deg, shoulder L " + HandShoulderAdd[0].ToString("0") + " R " + HandShoulderAdd[1].ToString("0") + " deg";
        }

        /// <summary>
        /// Bones and bindposes are reloaded when the renderer or mesh changes, or after 30 frames.
        /// The row cache has min(bones, bindposes) entries. Each call starts a new generation, so
        /// inside one generation every bone matrix is worked out at most once, lazily, by SkinnedY.
        /// </summary>
        private void SkinBegin(SkinnedMeshRenderer smr)
        {
            if (m_skSmr != smr || m_skMesh != smr.sharedMesh || m_skBones == null
                || Time.frameCount - m_skFrame >= 30)
            {
                m_skSmr = smr;
                m_skMesh = smr.sharedMesh;
                m_skBones = smr.bones;
                m_skBind = smr.sharedMesh.bindposes;
                m_skFrame = Time.frameCount;
                int count = Mathf.Min(m_skBones.Length, m_skBind.Length);
                if (m_skRow == null || m_skRow.Length != count)
                {
                    m_skRow = new Vector4[count];
                    m_skStamp = new int[count];
                }
            }
            m_skGen++;
        }

        /// <summary>
        /// Linear blend skinning of the y coordinate only. For each influence with positive weight,
        /// the y row of bone.localToWorld × bindpose is dotted with (v, 1) and the result is
        /// weighted. For example, weights 0.75 and 0.25 with row results 1.2 and 1.0 give 0.9 +
        /// 0.25 = 1.15. Out-of-range indices are skipped. A null bone is stored as NaN and adds
        /// nothing.
        /// </summary>
        private float SkinnedY(Vector3 v, int[] bs, float[] ws)
        {
            float y = 0f;
            Vector4[] rows = m_skRow;
            int[] stamp = m_skStamp;
            for (int k = 0; k < 4; k++)
            {
                float w = ws[k];
                if (w <= 0f)
                    continue;
                int b = bs[k];
                if (b < 0 || b >= rows.Length)
                    continue;
                if (stamp[b] != m_skGen)
                {
                    stamp[b] = m_skGen;
                    Transform bone = m_skBones[b];
                    if (bone == null)
                        rows[b] = new Vector4(0f, 0f, 0f, float.NaN);
                    else
                    {
                        Matrix4x4 m = bone.localToWorldMatrix * m_skBind[b];
                        rows[b] = new Vector4(m.m10, m.m11, m.m12, m.m13);
                    }
                }
                Vector4 row = rows[b];
                if (!float.IsNaN(row.w))
                    y += w * (row.x * v.x + row.y * v.y + row.z * v.z + row.w);
            }
            return y;
        }

        /// <summary>
        /// Rebuilds every FefGearWear under m_vis, inactive ones included. A failing piece is
        /// logged and the rest still rebuild.
        /// </summary>
        private void RebuildWornGear()
        {
            if (m_vis == null)
                return;
            foreach (FefGearWear gw in m_vis.GetComponentsInChildren<FefGearWear>(true))
            {
                try
                {
                    gw.Build();
                }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning("RaceModel gear rebuild failed: " + e.Message);
                }
            }
        }

        public string Race { get { return m_race; } }

        /// <summary>
        /// A missing Player is what marks this body as a creature for RepairCreatureItems.
        /// VisEquipment is taken from this object, or else from the first child that has one.
        /// </summary>
        private void Awake()
        {
            m_player = GetComponent<Player>();
            m_vis = GetComponent<VisEquipment>() ?? GetComponentInChildren<VisEquipment>(true);
        }

        /// <summary>
        /// Drop runs when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Drop();
        }
    }
}
