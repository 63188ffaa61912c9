/*
 * Works out which parts of the race body's head to hide under a worn helmet, and cuts low hanging
 * islands ("flaps") off the helmet mesh. HeadHideSync runs HelmetFlapSync first. It then compares
 * a signature of the helmet and the tuning values, plus the helmet-to-Head matrix, against what
 * was last built, and calls BuildHeadMask only when HeadHideNeedsBuild asks for a rebuild.
 * BuildHeadMask gathers the helmet's triangles in the visual root's space, finds a smoothed lower
 * rim and casts rays from a helmet centre through each head vertex. HeadMaskDiag then picks the
 * head triangles to hide and also writes the diagnostic report. The triangle keys reach m_headTri
 * through m_headTriPending.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Demotes every triangle whose state is 2 or more and that has at least one corner with
        /// vWhy equal to 6. Each such triangle gets state 1, loses its tConst flag and has its tWhy
        /// set to 7. Returns how many were changed. tc is Length / 3, so trailing indices that
        /// don't make a full triangle are ignored.
        /// </summary>
        internal static int HardTriForce(int[] rtri, byte[] vWhy, byte[] tState, bool[] tConst,
            byte[] tWhy)
        {
            int tc = rtri.Length / 3, nf = 0;
            for (int t = 0; t < tc; t++)
            {
                if (tState[t] < 2) continue;
                bool tagged = false;
                for (int k = 0; k < 3; k++) if (vWhy[rtri[t * 3 + k]] == 6) tagged = true;
                if (!tagged) continue;
                tState[t] = 1;
                tConst[t] = false;
                tWhy[t] = 7;
                nf++;
            }
            return nf;
        }

        /// <summary>
        /// Angle bin of p around c in the XZ plane: Atan2 gives -π..π, shifting by π and scaling
        /// maps it onto 0..NB. For NB 24, a point straight along +z gives Atan2 0, so (π / 2π) * 24
        /// = 12. A point along +x gives π/2, so 18. The clamp keeps the Atan2 = π case, which would
        /// give NB, inside the last bin.
        /// </summary>
        private static int BinOf(Vector3 p, Vector3 c, int NB)
        {
            return Mathf.Clamp((int)((Mathf.Atan2(p.x - c.x, p.z - c.z) + Mathf.PI) / (2f * Mathf.PI) * NB),
                0, NB - 1);
        }

        /// <summary>
        /// Picks the head triangles to hide by adding their WebKey to tris, and returns a text
        /// report of how those picks compare with the vertex mask. mask is the vertex rule's
        /// result. tMinA and tMaxA are each vertex's near and far shell hits, with -1 in tMaxA
        /// meaning no usable ray. rimB is the smoothed rim per angle bin, and rimMargin is added on
        /// top of it.
        /// </summary>
        private string HeadMaskDiag(string prefab, SkinnedMeshRenderer race, Mesh mesh, bool[] mask,
            Vector3[] pos, float[] tMinA, float[] tMaxA, bool[] isHead,
            List<Vector3> tv, int nT, Vector3 c, float[] rimB, float rimMargin, float diag,
            int NB, Vector3 bmin, Vector3 bmax, HashSet<long> tris)
        {
            var sb = new StringBuilder();
            var mats = race.sharedMaterials;
            // GD is the loose outer tolerance used for single corners and centroids, and DD (1.5%
            // of diag) is the tighter one that all three corners must meet for the strict rule. IN
            // is the inner tolerance that BuildHeadMask also uses.
            float GD = GripBin * diag, DD = 0.015f * diag, IN = RaceModel.HeadHideIn * diag;
            sb.Append("hdiag ").Append(prefab).Append(" helmet y ").Append(RaceModel.P3F(bmin.y))
              .Append("..").Append(RaceModel.P3F(bmax.y)).Append(" diag ").Append(RaceModel.P3F(diag));
            SkullStat S = RaceModel.LastSkullKr;
            // Rim bins left at float.MaxValue had no helmet vertex and are dropped. The median is
            // taken at Count / 2, and the crown-relative heights are given in units of S.Hs.
            var rimAll = rimB.Where(y => y < float.MaxValue).OrderBy(y => y).ToList();
            if (S.Ok && rimAll.Count > 0)
                sb.Append(" | crown ").Append(RaceModel.P3F(S.CrownY)).Append(" Hs ")
                  .Append(RaceModel.P3F(S.Hs))
                  .Append(" rim(median) below crown ")
                  .Append(RaceModel.P3F((S.CrownY - rimAll[rimAll.Count / 2]) / S.Hs))
                  .Append(" Hs, rim(lowest bin) ")
                  .Append(RaceModel.P3F((S.CrownY - rimAll[0]) / S.Hs))
                  .Append(" Hs, helmet top above crown ")
                  .Append(RaceModel.P3F((bmax.y - S.CrownY) / S.Hs)).Append(" Hs");
            sb.Append('\n');
            // A horizontal slab of ±6% of diag around the centre's height. It compares how wide
            // the helmet is here with how wide the head is in the same slab, further down.
            float dlo = c.y - 0.06f * diag, dhi = c.y + 0.06f * diag;
            var dome = new List<float>();
            foreach (var w in tv)
                if (w.y >= dlo && w.y <= dhi) dome.Add(Mathf.Abs(w.x - c.x));
            dome.Sort();
            if (dome.Count > 5)
                sb.Append("  dome slice y ").Append(RaceModel.P3F(dlo)).Append("..")
                  .Append(RaceModel.P3F(dhi))
                  .Append(" helmet |x-c| p50/90/98 ")
                  .Append(RaceModel.P3F(RaceModel.PctF(dome, .5f))).Append('/')
                  .Append(RaceModel.P3F(RaceModel.PctF(dome, .9f))).Append('/')
                  .Append(RaceModel.P3F(RaceModel.PctF(dome, .98f))).Append('\n');
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tr = mesh.GetTriangles(s);
                string mn = (s < mats.Length && mats[s] != null) ? mats[s].name : "?";
                int ch = 0, outC = 0, belowC = 0, longE = 0, poke = 0, gain = 0, newGain = 0, lost = 0;
                int k1 = 0, k2 = 0, k3 = 0, tuft = 0;
                var hy = new List<float>();
                // Distinct vertices of this submesh only, so a vertex shared by several triangles
                // is sampled once.
                foreach (int v in new HashSet<int>(tr))
                    if (isHead[v] && pos[v].y >= dlo && pos[v].y <= dhi)
                        hy.Add(Mathf.Abs(pos[v].x - c.x));
                int ht = 0;
                for (int t = 0; t + 2 < tr.Length; t += 3)
                {
                    int a = tr[t], b = tr[t + 1], cc2 = tr[t + 2];
                    int hmem = (isHead[a] ? 1 : 0) + (isHead[b] ? 1 : 0) + (isHead[cc2] ? 1 : 0);
                    if (hmem == 0) continue;
                    ht++;
                    // cen means the vertex mask already covers all three corners.
                    bool cen = mask[a] && mask[b] && mask[cc2];
                    int gr = 0;
                    bool trigger3 = hmem == 3;
                    foreach (int v in new[] {a, b, cc2})
                    {
                        // gr counts corners that sit above the rim and within the loose band
                        // around their own shell hits. trigger3 stays true only if all three
                        // corners are head vertices with a ray hit, sit above the rim, and fit the
                        // tighter band that ends at DD.
                        if (!isHead[v] || tMaxA[v] < 0f) { trigger3 = false; continue; }
                        float m = (pos[v] - c).magnitude;
                        bool brow = pos[v].y >= rimB[BinOf(pos[v], c, NB)] + rimMargin;
                        if (brow && m >= tMinA[v] - IN && m <= tMaxA[v] + GD) gr++;
                        if (!brow || m < tMinA[v] - IN || m > tMaxA[v] + DD) trigger3 = false;
                    }
                    // Triangles touched by neither rule need no further work and are not counted
                    // in any category.
                    if (!cen && gr == 0 && !trigger3) continue;
                    Vector3 ctr = (pos[a] + pos[b] + pos[cc2]) / 3f;
                    Vector3 d = ctr - c;
                    float cm = d.magnitude;
                    float tNear = float.MaxValue, tFar = -1f;
                    // A second ray, through the triangle's centroid, checks that the centre of the
                    // face lies in the shell too. If the centroid sits on c, the ray is skipped
                    // and tFar stays -1, so brridge is false.
                    if (cm > 1e-5f) RaceModel.ShellRay(tv, nT, c, d / cm, out tNear, out tFar);
                    bool brridge = tFar >= 0 && cm >= tNear - IN && cm <= tFar + GD
                        && ctr.y >= rimB[BinOf(ctr, c, NB)] + rimMargin;
                    float long3 = Mathf.Max((pos[a] - pos[b]).magnitude,
                        Mathf.Max((pos[b] - pos[cc2]).magnitude, (pos[a] - pos[cc2]).magnitude));
                    // The strict rule hides a triangle only if all corners pass, the centroid
                    // passes, and no edge reaches 12% of the helmet diagonal. This stops long
                    // faces that span out from under the helmet.
                    bool strictGain = trigger3 && brridge && long3 < 0.12f * diag;
                    // These counters only break down why triangles the vertex mask would hide fall
                    // short of the strict rule. lost counts those the strict rule drops.
                    if (cen)
                    {
                        ch++;
                        if (tFar < 0f || cm > tFar + GD) outC++;
                        if (ctr.y < rimB[BinOf(ctr, c, NB)] + rimMargin) belowC++;
                        bool cout = false;
                        foreach (int v in new[] {a, b, cc2})
                            if (tMaxA[v] >= 0f && (pos[v] - c).magnitude > tMaxA[v] + GD) cout = true;
                        if (cout) poke++;
                        if (long3 >= 0.12f * diag) longE++;
                        if (!strictGain) lost++;
                    }
                    if (strictGain)
                    {
                        gain++;
                        if (!cen) newGain++;
                        tris.Add(WebKey(a, b, cc2));
                    }
                    else if (gr > 0 && long3 < 0.05f * diag
                             && ctr.y >= rimB[BinOf(ctr, c, NB)] + rimMargin)
                    {
                        // A small face (longest edge under 5% of diag) with at least one
                        // qualifying corner and its centroid above the rim is hidden as well.
                        tris.Add(WebKey(a, b, cc2));
                        tuft++;
                    }
                    // Counted by how many corners qualified. Hidden tufts land here too, because
                    // this test doesn't exclude them.
                    if (!cen && !strictGain && gr > 0)
                    {
                        if (gr == 1) k1++;
                        else if (gr == 2) k2++;
                        else k3++;
                    }
                }
                // Submeshes with no head triangles are left out of the report.
                if (ht == 0) continue;
                hy.Sort();
                sb.Append("  sub ").Append(s).Append(' ').Append(mn).Append(" head tris ")
                  .Append(ht).Append(": hidden now ").Append(ch)
                  .Append(" (centroid outside shell ").Append(outC).Append(", centroid below rim ")
                  .Append(belowC).Append(", a corner outside ").Append(poke).Append(", long edge ")
                  .Append(longE).Append(") strict rule hides ").Append(gain)
                  .Append(" (gain ").Append(newGain).Append(", loses ").Append(lost)
                  .Append(") poke-through left ").Append(k1 + k2 + k3)
                  .Append(" tufts hidden ").Append(tuft)
                  .Append(" [1c ").Append(k1).Append(" 2c ").Append(k2).Append(" 3c ").Append(k3)
                  .Append(']');
                if (hy.Count > 5)
                    sb.Append(" | head |x-c| in dome slice p50/90/98 ")
                      .Append(RaceModel.P3F(RaceModel.PctF(hy, .5f))).Append('/')
                      .Append(RaceModel.P3F(RaceModel.PctF(hy, .9f))).Append('/')
                      .Append(RaceModel.P3F(RaceModel.PctF(hy, .98f)));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each readable helmet mesh with a copy that drops whole islands whose top is
        /// below a cut height. It remembers the original mesh per MeshFilter so it can restore it.
        /// Work is skipped while the instance, cut and nose setting are unchanged.
        /// </summary>
        private void HelmetFlapSync(GameObject inst)
        {
            string prefab = Prefab;
            float cut;
            // HeadFlapTry, when zero or more, overrides the per-prefab HelmetFlapCut table.
            // Without either, cut is 0, which restores the original meshes.
            if (RaceModel.HeadFlapTry >= 0f) cut = RaceModel.HeadFlapTry;
            else if (prefab != null && RaceModel.HelmetFlapCut.TryGetValue(prefab, out float c0))
                cut = c0;
            else cut = 0f;
            string sig = inst.GetInstanceID() + "|" + cut.ToString("0.000", CultureInfo.InvariantCulture)
                       + "|" + RaceModel.HeadNoseTry;
            if (sig == m_flapSig) return;
            // A different helmet instance invalidates every stored original and copy, so the
            // copies are destroyed before new ones are made.
            if (!m_flapSig.StartsWith(inst.GetInstanceID() + "|"))
            {
                m_flapOrig.Clear();
                foreach (var kv in m_flapCopy)
                    if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                m_flapCopy.Clear();
            }
            m_flapSig = sig;
            Transform visRoot = (m_vis != null && m_vis.m_visual != null) ? m_vis.m_visual.transform
                                                                          : transform;
            int droppedTris = 0, totalTris = 0;
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // The original is captured only on first sight. Later passes find the stored copy
                // on mf.sharedMesh but still cut from the original. Unreadable meshes are skipped
                // because their vertices can't be read.
                if (!m_flapOrig.TryGetValue(mf, out Mesh orig))
                {
                    if (!mf.sharedMesh.isReadable) continue;
                    orig = mf.sharedMesh;
                    m_flapOrig[mf] = orig;
                }
                // Each pass makes a fresh copy, so the previous one is destroyed to avoid leaking
                // meshes.
                if (m_flapCopy.TryGetValue(mf, out Mesh was) && was != null)
                {
                    UnityEngine.Object.Destroy(was);
                    m_flapCopy.Remove(mf);
                }
                if (cut <= 0f) { mf.sharedMesh = orig; continue; }
                // Vertices are measured in the visual root's space, so "height" is taken along
                // that root's up axis.
                Matrix4x4 fRel = visRoot.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var vs0 = orig.vertices;
                var pos = new Vector3[vs0.Length];
                Vector3 fb0 = Vector3.one * 1e9f, fb1 = -fb0;
                for (int i = 0; i < vs0.Length; i++)
                {
                    pos[i] = fRel.MultiplyPoint3x4(vs0[i]);
                    fb0 = Vector3.Min(fb0, pos[i]);
                    fb1 = Vector3.Max(fb1, pos[i]);
                }
                // A mesh with no height can't be normalised and is left as it is.
                float H = fb1.y - fb0.y;
                if (H < 1e-5f) continue;
                Mesh was2 = UnityEngine.Object.Instantiate(orig);
                was2.name = orig.name + " (FEF flaps)";
                // HeadNoseTry of 0 or more overrides the table: 1 means nose, anything else means
                // no nose. Otherwise every prefab keeps the nose unless it is listed in
                // HelmetFlapNoNose.
                bool nose = RaceModel.HeadNoseTry >= 0 ? RaceModel.HeadNoseTry == 1
                        : (prefab == null || !RaceModel.HelmetFlapNoNose.Contains(prefab));
                // Each vertex gets an island label in cmp, with NC islands in all. mx[i] becomes
                // island i's highest point as a fraction of this mesh's height, 0 at the bottom
                // and 1 at the top.
                int[] cmp = HelmetIslands.Label(orig, pos, false, out int NC);
                float[] mx = new float[NC];
                for (int i = 0; i < NC; i++) mx[i] = -1e9f;
                for (int i = 0; i < pos.Length; i++)
                    mx[cmp[i]] = Mathf.Max(mx[cmp[i]], (pos[i].y - fb0.y) / H);
                // Without the nose the bar is raised by 0.07. With cut 0.30 and no nose, thr is
                // 0.37: an island peaking at 0.35 is dropped, and one peaking at 0.90 is kept
                // whole.
                float thr = cut + (nose ? 0f : 0.07f);
                for (int s = 0; s < orig.subMeshCount; s++)
                {
                    int[] tr = orig.GetTriangles(s);
                    var keep = new List<int>(tr.Length);
                    for (int t = 0; t + 2 < tr.Length; t += 3)
                    {
                        totalTris++;
                        // A triangle is judged by the island of its first corner.
                        if (mx[cmp[tr[t]]] >= thr) { keep.Add(tr[t]); keep.Add(tr[t + 1]); keep.Add(tr[t + 2]); }
                        else droppedTris++;
                    }
                    // Bounds are skipped per submesh and recalculated once after all of them.
                    was2.SetTriangles(keep, s, false);
                }
                was2.RecalculateBounds();
                mf.sharedMesh = was2;
                m_flapCopy[mf] = was2;
            }
            LastFlap = "helmet flaps cut " + cut.ToString("0.00", CultureInfo.InvariantCulture)
                     + " for " + prefab + ": dropped " + droppedTris + " of " + totalTris + " triangles";
            Jotunn.Logger.LogInfo("RaceModel " + LastFlap);
        }

        public string HeadHideStat =>
            "scans " + m_hhCalls + ", builds " + m_hhBuilds
            + ", old signature would have rebuilt " + m_hhOldRebuilds
            + ", largest move under tolerance since last build "
            + m_hhMaxMm.ToString("0.000", CultureInfo.InvariantCulture) + " mm "
            + m_hhMaxDeg.ToString("0.000", CultureInfo.InvariantCulture) + " deg";

        public int HeadHideCount => m_headHideBy.Count;
        /// <summary>
        /// Adds the stored triangle-key count to the number of true entries in every stored mask.
        /// The triangle keys count only while at least one mask is stored.
        /// </summary>
        public int HeadHideVerts
        {
            get
            {
                int n = (m_headHideBy.Count > 0 && m_headTri != null) ? m_headTri.Count : 0;
                foreach (var mask in m_headHideBy.Values)
                    foreach (bool b in mask) if (b) n++;
                return n;
            }
        }

        /// <summary>
        /// Runs the flap cut, then decides whether the head-hide data must be rebuilt for the
        /// current helmet. It keeps counters that HeadHideStat reports.
        /// </summary>
        private void HeadHideSync()
        {
            var helmet = m_vis != null ? m_vis.m_helmetItemInstance : null;
            if (helmet != null)
            {
                // A failed flap cut is logged and does not stop the head hide below.
                try { HelmetFlapSync(helmet); }
                catch (Exception ex) { Jotunn.Logger.LogWarning("RaceModel helmet flaps failed: " + ex.Message); }
            }
            // With hiding off or nothing worn, stored masks are dropped and m_hideSig is set to
            // "~". m_headHideSig is emptied, so it can't equal a fresh signature, which always
            // contains '|'.
            if (!RaceModel.HeadHide || helmet == null || m_inst == null)
            {
                if (m_headHideBy.Count > 0)
                {
                    m_headHideBy.Clear();
                    m_hideSig = "~";
                    LastHeadHide = "head hide off";
                }
                m_headHideSig = "";
                return;
            }
            var race = RaceBodyRenderer();
            if (race == null || race.sharedMesh == null || !race.sharedMesh.isReadable) return;
            var rHead = race.bones.FirstOrDefault(t => t != null && t.name == "Head");
            if (rHead == null) return;
            // rel is where the helmet sits relative to the race body's Head bone.
            var rel = rHead.worldToLocalMatrix * helmet.transform.localToWorldMatrix;
            string sig = helmet.GetInstanceID() + "|"
                + RaceModel.HeadHideIn.ToString("0.000", CultureInfo.InvariantCulture) + "|"
                + RaceModel.HeadHideOut.ToString("0.000", CultureInfo.InvariantCulture) + "|"
                + RaceModel.HeadHideCy.ToString("0.00", CultureInfo.InvariantCulture);
            // osig adds all 16 matrix entries rounded to thousandths. It exists only to count how
            // often a signature that matched the matrix exactly would have rebuilt. For example,
            // an entry moving from 0.1234 to 0.1236 changes 123 to 124.
            string osig = string.Join(",", Enumerable.Range(0, 16)
                .Select(i => Mathf.RoundToInt(rel[i] * 1000f).ToString())) + "|" + sig;
            m_hhCalls++;
            if (osig != m_hhOldSig) { m_hhOldSig = osig; m_hhOldRebuilds++; }
            // When no rebuild is needed, the skipped move is folded into the
            // largest-move-under-tolerance figures. A build resets these.
            if (!RaceModel.HeadHideNeedsBuild(m_headHideSig, m_headHideRel, sig, rel,
                    out float dmm, out float ddeg))
            {
                m_hhMaxMm = Mathf.Max(m_hhMaxMm, dmm);
                m_hhMaxDeg = Mathf.Max(m_hhMaxDeg, ddeg);
                return;
            }
            m_hhBuilds++;
            m_hhMaxMm = 0f; m_hhMaxDeg = 0f;
            m_headHideSig = sig;
            m_headHideRel = rel;

            var mask = BuildHeadMask(race, rHead, helmet, out string txt);
            m_headHideBy.Clear();
            // BuildHeadMask leaves its triangle keys in m_headTriPending, so this line must follow
            // the call.
            m_headTri = m_headTriPending;
            if (mask != null) m_headHideBy[helmet] = mask;
            m_hideSig = "~";
            LastHeadHide = txt;
            Jotunn.Logger.LogInfo("RaceModel " + txt + " [matrix moved "
                + dmm.ToString("0.00", CultureInfo.InvariantCulture) + " mm, "
                + ddeg.ToString("0.00", CultureInfo.InvariantCulture) + " deg]");
        }

        /// <summary>
        /// Returns an all-false vertex mask when the triangle rule found faces to hide (their keys
        /// go to m_headTriPending). It returns null when there are none or the inputs are unusable.
        /// txt always gets a status line.
        /// </summary>
        private bool[] BuildHeadMask(SkinnedMeshRenderer race, Transform rHead, GameObject inst, out string txt)
        {
            txt = "head hide: none";
            var raceMesh = race.sharedMesh;
            Transform visRoot = m_vis != null && m_vis.m_visual != null ? m_vis.m_visual.transform : transform;
            // Helmet geometry goes through the Head bone's local space and then through
            // headToVisual. Without a Head bind there is no way to place it.
            Matrix4x4 headToVisual = BoneToVisual(race, visRoot, "Head", out bool headBound);
            if (!headBound) { txt = "head hide: no Head bind"; return null; }
            Matrix4x4 raceToVisual = visRoot.worldToLocalMatrix * race.transform.localToWorldMatrix;
            var bw = raceMesh.boneWeights;
            var raceVerts = raceMesh.vertices;
            if (bw.Length != raceVerts.Length) { txt = "head hide: weights"; return null; }

            var tv = new List<Vector3>();
            int skippedRO = 0;
            // Only active children with an enabled MeshRenderer count. The triangles are kept as a
            // flat list of corner positions, three per triangle.
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(false))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null) continue;
                if (!mf.sharedMesh.isReadable) { skippedRO++; continue; }
                Matrix4x4 h2v = headToVisual * rHead.worldToLocalMatrix
                    * mf.transform.localToWorldMatrix;
                var hv = mf.sharedMesh.vertices;
                var ht = mf.sharedMesh.triangles;
                for (int k = 0; k + 2 < ht.Length; k += 3)
                {
                    tv.Add(h2v.MultiplyPoint3x4(hv[ht[k]]));
                    tv.Add(h2v.MultiplyPoint3x4(hv[ht[k + 1]]));
                    tv.Add(h2v.MultiplyPoint3x4(hv[ht[k + 2]]));
                }
            }
            // Fewer than nine points means fewer than three helmet triangles, too little to act as
            // a shell.
            if (tv.Count < 9)
            {
                txt = "head hide: helmet mesh unreadable (" + skippedRO + " skipped)";
                return null;
            }

            Vector3 bmin = tv[0], bmax = tv[0];
            foreach (var w in tv) { bmin = Vector3.Min(bmin, w); bmax = Vector3.Max(bmax, w); }
            float diag = (bmax - bmin).magnitude;
            // The centre is the box middle in x and z, with y lerped by HeadHideCy. With y from
            // 1.50 to 1.80 and HeadHideCy 0.4, ctr.y is 1.62.
            Vector3 ctr = new Vector3(0.5f * (bmin.x + bmax.x),
                Mathf.Lerp(bmin.y, bmax.y, RaceModel.HeadHideCy),
                0.5f * (bmin.z + bmax.z));
            float IN = RaceModel.HeadHideIn * diag, OUT = RaceModel.HeadHideOut * diag;

            // Indices of bones under the Head bone. A race vertex counts as head when its
            // boneIndex0 is one of them.
            var protect = new HashSet<int>();
            var rBones = race.bones;
            for (int i = 0; i < rBones.Length; i++)
                if (rBones[i] != null && RaceModel.UnderHeadBone(rBones[i])) protect.Add(i);

            const int NB = 24;
            var rim = new float[NB];
            for (int i = 0; i < NB; i++) rim[i] = float.MaxValue;
            float hr = 0f;
            // hr is the helmet's widest horizontal reach from the centre. Only points beyond 60%
            // of it feed the rim, so inner parts of the dome don't set rim heights.
            foreach (var w in tv)
                hr = Mathf.Max(hr, new Vector2(w.x - ctr.x, w.z - ctr.z).magnitude);
            foreach (var w in tv)
            {
                var q = new Vector2(w.x - ctr.x, w.z - ctr.z);
                if (q.magnitude < 0.6f * hr) continue;
                int b = Mathf.Clamp((int)((Mathf.Atan2(q.x, q.y) + Mathf.PI)
                    / (2f * Mathf.PI) * NB), 0, NB - 1);
                if (w.y < rim[b]) rim[b] = w.y;
            }
            // Only reported in txt.
            float rimLowGuard = float.MaxValue;
            for (int b = 0; b < NB; b++) rimLowGuard = Mathf.Min(rimLowGuard, rim[b]);
            var work = new float[NB];
            var nb = new List<float>();
            // Each bin takes the median of the finite bins in a nine-bin window that wraps around,
            // and is then lifted to its own value if that is higher. For example, own 1.45 with
            // neighbour median 1.62 gives 1.62, so a single low dip is flattened. An empty bin
            // takes the neighbours' median.
            for (int b = 0; b < NB; b++)
            {
                nb.Clear();
                for (int k = -4; k <= 4; k++)
                {
                    float v = rim[(b + k + NB) % NB];
                    if (v < float.MaxValue) nb.Add(v);
                }
                if (nb.Count == 0) { work[b] = float.MaxValue; continue; }
                nb.Sort();
                float med = nb[nb.Count / 2];
                work[b] = rim[b] < float.MaxValue ? Mathf.Max(med, rim[b]) : med;
            }
            // A vertex must be above the smoothed rim by this much to be hidden.
            float wobble = 0.012f * diag;

            int NT = tv.Count / 3, cast = 0, held = 0;
            var visMask = new bool[raceVerts.Length];
            int checkedN = 0, hits = 0;
            var visPos = new Vector3[raceVerts.Length];
            var debt = new float[raceVerts.Length];
            var dirt = new float[raceVerts.Length];
            var isHead = new bool[raceVerts.Length];
            for (int v = 0; v < raceVerts.Length; v++)
            {
                // -1 marks "no shell hit". Non-head vertices, and vertices sitting on the centre,
                // keep it, and HeadMaskDiag reads that as ineligible.
                dirt[v] = -1f;
                if (!protect.Contains(bw[v].boneIndex0)) continue;
                isHead[v] = true;
                checkedN++;
                Vector3 P = raceToVisual.MultiplyPoint3x4(raceVerts[v]);
                visPos[v] = P;
                Vector3 d = P - ctr;
                float dist = d.magnitude;
                if (dist < 1e-5f) continue;
                d /= dist;
                float tNear, tFar;
                RaceModel.ShellRay(tv, NT, ctr, d, out tNear, out tFar);
                debt[v] = tNear;
                dirt[v] = tFar;
                if (tFar < 0f) continue;
                hits++;
                // On the shell means the distance from the centre lies between the near hit minus
                // IN and the far hit plus OUT.
                if (dist < tNear - IN || dist > tFar + OUT) continue;
                int ang = Mathf.Clamp((int)((Mathf.Atan2(P.x - ctr.x, P.z - ctr.z) + Mathf.PI)
                    / (2f * Mathf.PI) * NB), 0, NB - 1);
                // Shell vertices within the rim band are kept visible and counted as held.
                if (P.y < work[ang] + wobble) { held++; continue; }
                visMask[v] = true;
                cast++;
            }

            txt = "head hide: " + cast + " of " + checkedN + " head vertices on the shell ("
                + hits + " rays hit, " + held + " in the shell but below the rim kept, rim y "
                + work.Where(y => y < float.MaxValue).Min().ToString("0.000", CultureInfo.InvariantCulture)
                + ".." + work.Where(y => y < float.MaxValue).Max().ToString("0.000", CultureInfo.InvariantCulture)
                + ", guard low " + rimLowGuard.ToString("0.000", CultureInfo.InvariantCulture) + "), helmet tris "
                + NT + ", diag " + diag.ToString("0.000", CultureInfo.InvariantCulture)
                + ", centre " + ctr.ToString("F3")
                + (skippedRO > 0 ? ", " + skippedRO + " meshes unreadable" : "");

            var triOut = new HashSet<long>();
            // Cleared first so a later failure here leaves no triangle set from an earlier build.
            m_headTriPending = null;
            // A throw inside HeadMaskDiag is logged as a warning, and any keys it added before
            // throwing still count.
            try
            {
                string dg = HeadMaskDiag(m_inst != null ? m_inst.name : "?", race, raceMesh,
                    visMask, visPos, debt, dirt, isHead, tv, NT, ctr, work, wobble,
                    diag, NB, bmin, bmax, triOut);
                RaceModel.LastHdiag = dg;
                Jotunn.Logger.LogInfo("RaceModel " + dg);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("RaceModel hdiag failed: " + ex.Message); }
            // The triangle keys carry the hiding, so the returned mask is all false.
            if (triOut.Count > 0)
            {
                m_headTriPending = triOut;
                txt += ", triangle rule hides " + triOut.Count;
                return new bool[raceVerts.Length];
            }
            return null;
        }
    }
}
