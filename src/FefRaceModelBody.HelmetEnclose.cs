using BepInEx;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>Measured helmet enclosure. Derived from the helmet mesh and the race skin: the
        /// front moves the places (cv.z / cr.z), the rear and the rim width change only scales.
        /// Implausible readings fall back and leave the places alone.
        /// Returns true when a place or scale changed.</summary>
        private bool HelmetEncloseCore(Transform vHead, Matrix4x4 bv, SkinnedMeshRenderer race,
            Matrix4x4 mr, ref Vector3 cv, ref Vector3 cr, ref Vector3 sc3, float rowZ)
        {
            LastEnclose = "enclose: ";
            var helmet = m_vis != null ? m_vis.m_helmetItemInstance : null;
            if (helmet == null || !HeadEnclose)
            {
                LastEnclose += "off/no helmet";
                return false;
            }
            // Helmet mesh in the head's frame (bv applied after the head transform).
            var hTris = new List<Vector3>();
            foreach (var mf in helmet.GetComponentsInChildren<MeshFilter>(false))
            {
                var mr0 = mf.GetComponent<MeshRenderer>();
                // Disabled renderers are left out, and vertices cannot be read from script on a
                // non-readable mesh.
                if (mr0 == null || !mr0.enabled || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var lm = bv * vHead.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var v = mf.sharedMesh.vertices;
                var t = mf.sharedMesh.triangles;
                // Trailing indices that do not form a whole triangle are skipped, so hTris always
                // holds a multiple of three points.
                for (int i = 0; i + 2 < t.Length; i += 3)
                    for (int j = 0; j < 3; j++) hTris.Add(lm.MultiplyPoint3x4(v[t[i + j]]));
            }
            int nTri = hTris.Count / 3;
            // Also guarantees hTris[0] exists for the bounds below.
            if (nTri < 10) { LastEnclose += "no helmet mesh"; return false; }
            Vector3 hMin = hTris[0], hMax = hTris[0];
            foreach (var p in hTris) { hMin = Vector3.Min(hMin, p); hMax = Vector3.Max(hMax, p); }
            float xc = 0.5f * (hMin.x + hMax.x);
            float hw = 0f;
            foreach (var p in hTris) hw = Mathf.Max(hw, Mathf.Abs(p.x - xc));
            // rim: lowest slab reaching the full width (hat brim; slab bottom + 2cm)
            float yRim = hMin.y;
            for (float yb = hMin.y; yb < hMax.y; yb += 0.005f)
            {
                float maxA = 0f; int n = 0;
                foreach (var p in hTris)
                    if (p.y >= yb && p.y < yb + 0.005f) { n++; maxA = Mathf.Max(maxA, Mathf.Abs(p.x - xc)); }
                // First 5 mm slab from the bottom with at least 12 points reaching 85% of the full
                // half-width. Example: hw 0.12 needs maxA at least 0.102. If no slab qualifies,
                // yRim stays at the helmet bottom.
                if (n >= 12 && maxA >= 0.85f * hw) { yRim = yb + 0.02f; break; }
            }
            // mid: halfway between the rim and the top of the helmet
            float yMid = yRim + 0.5f * (hMax.y - yRim);
            float zc = 0.5f * (hMin.z + hMax.z);
            // skin reading: centre line from the upper half of the skin
            var skin = MeasSkin(race, mr, null, RaceModel.SkinMaskUse >= 2 ? RaceModel.SkinMask(race, "race") : null);
            if (skin.Count < 50) { LastEnclose += "no skin submesh"; return false; }
            var ys = skin.Where(p => p.y > skin.Min(q => q.y) + 0.5f * (skin.Max(q => q.y) - skin.Min(q => q.y))).Select(p => p.x).ToList();
            float scx = MPct(ys, 0.5f);
            float sy3 = sc3.y;
            float cry = cr.y, cvy = cv.y;
            // Maps a helmet-frame height into the race frame. Example: cvy 0.10, cry 1.60, sy3
            // 1.2, yv 0.15 gives 1.66.
            Func<float, float> yr = yv => cry + sy3 * (yv - cvy);
            bool changed = false;
            string log = "";
            // FRONT: helmet outer shell distance measured from the helmet's own rim height; skin
            // frontmost surface measured from the same rim height in the race frame.
            ShellDir(hTris, nTri, new Vector3(xc, yRim, zc), Vector3.forward, out var t1, out var a1);
            float s = !float.IsNaN(t1) && a1 >= 0f ? zc + a1 : float.NaN;
            float hT = float.NaN;
            float yrF = yr(yRim);
            var ySlice = skin.Where(p => Mathf.Abs(p.y - yrF) <= 0.02f).ToList();
            if (ySlice.Count >= 10)
            {
                float hwy = MPct(ySlice.Select(p => Mathf.Abs(p.x - scx)).ToList(), 0.9f);
                // Only points within half of the 90th-percentile half-width count, keeping the
                // central face strip. With fewer than 5, the whole slice is used.
                var zsf = ySlice.Where(p => Mathf.Abs(p.x - scx) < 0.5f * hwy).Select(p => p.z).ToList();
                if (zsf.Count < 5) zsf = ySlice.Select(p => p.z).ToList();
                hT = MPct(zsf, 0.95f);   // 95th: the most forward skin to present to the outer shell
            }
            log = $"{log}(skin n at rim {ySlice.Count}, rim y race {P(yrF)}) front: helmet rim v {P(s)} (cv.z {P(cv.z)}), skin front r {P(hT)} (cr.z {P(cr.z - rowZ)}) ";
            if (float.IsNaN(s) || float.IsNaN(hT))
            {
                LastEnclose += log + "front not measured";
                // Every rejection path sets this flag and returns false.
                s_encFallback = true;
                return false;
            }
            // Head depth at the rim must be plausible; otherwise reject and keep the vanilla place.
            float hzMin = MPct(ySlice.Where(p => Mathf.Abs(p.x - scx) < 0.5f * MPct(ySlice.Select(q => Mathf.Abs(q.x - scx)).ToList(), 0.9f)).Select(p => p.z).ToList(), 0.02f);
            // hzMin is the 2nd percentile of z, the back of the head. Example: hT 0.10 and hzMin
            // 0.00 give a depth of 0.10, which is rejected.
            if (hT - hzMin < 0.12f)
            {
                LastEnclose += log + $"head depth at the rim {P(hT - hzMin)} is implausible (rim height not on the head)";
                s_encFallback = true;
                return false;
            }
            // Kept so the front-gap check at the end can restore both places.
            float vOld = cv.z, rOld = cr.z;
            // AnchorTol is a dead band: small differences leave the place unchanged.
            if (Mathf.Abs(cv.z - s) > AnchorTol)  { cv.z = s;                 log += $"cv.z->{P(cv.z)} "; }
            // cr.z carries the rowZ offset, so the skin front is compared without it and stored
            // with it.
            if (Mathf.Abs(cr.z - rowZ - hT) > AnchorTol) { cr.z = hT + rowZ;         log += $"cr.z->{P(cr.z)} "; }
            // REAR: skin rear at the helmet's mid height (race frame) against the helmet's inner
            // back surface; scale-only.
            float ym = yr(yMid);
            var midSlice = skin.Where(p => Mathf.Abs(p.y - ym) <= 0.01f).ToList();
            if (midSlice.Count >= 10)
            {
                var dxs = midSlice.Select(p => Mathf.Abs(p.x - scx)).ToList();
                float hwm = MPct(dxs, 0.9f);
                var zsr = midSlice.Where(p => Mathf.Abs(p.x - scx) < 0.5f * hwm).Select(p => p.z).ToList();
                if (zsr.Count < 5) zsr = midSlice.Select(p => p.z).ToList();
                float skinRear = MPct(zsr, 0.02f);
                ShellDir(hTris, nTri, new Vector3(xc, yMid, zc), Vector3.back, out var t2, out _);
                if (!float.IsNaN(t2) && t2 < 100000000f)
                {
                    float hzMidR = zc - t2;
                    float cand = hzMidR - cv.z;
                    float tRear = skinRear - EncloseMargin;
                    // The inner rear must lie more than 2 cm behind cv.z before the depth scale is
                    // touched.
                    if (cand < -0.02f)
                    {
                        // cand and the target offset are both negative, so the ratio is positive.
                        // Example: tRear - (cr.z - rowZ) = -0.12, cand = -0.10 gives 1.2, kept within
                        // 0.6..1.6 times the current depth scale.
                        float sc = Mathf.Clamp((tRear - (cr.z - rowZ)) / cand, 0.6f * sc3.z, 1.6f * sc3.z);
                        log += $"depth {P(sc3.z)}->{P(sc)} (skin rear {P(skinRear)}, helmet rear inner v {P(hzMidR)}) ";
                        sc3.z = sc; changed = true;
                    }
                }
                else log += $"no rear ray ";
            }
            else
            {
                LastEnclose += log + $"skin at mid n={midSlice.Count}: the race and vanilla frames do not agree (vanilla reference not measured)";
                s_encFallback = true;
                return false;
            }
            // WIDTH: rim band half-width from the race skin vs the helmet's inner surface at the rim
            float yrRim = yr(yRim);
            float zR = BinMedianMax(skin, yrRim, 0.015f, scx);
            ShellDir(hTris, nTri, new Vector3(xc, yRim, zc), Vector3.right, out var wrL, out _);
            float wL = wrL;
            ShellDir(hTris, nTri, new Vector3(xc, yRim, zc), Vector3.left, out var wrR, out _);
            float wR = wrR;
            if (!float.IsNaN(zR) && !float.IsNaN(wL) && !float.IsNaN(wR))
            {
                float hwInner = 0.5f * (wL + wR);
                float sc = (zR + EncloseMargin) / hwInner;
                // Width only grows, and at most to twice the current scale. Example: zR 0.09,
                // margin 0.01, hwInner 0.08 gives 1.25.
                if (sc > sc3.x)
                { log += $"width {P(sc3.x)}->{P(sc)} (skin rim half width {P(zR)}, helmet inner v {P(hwInner)}) "; sc3.x = Mathf.Min(sc, 2f * sc3.x); changed = true; }
                else log += $"width ok (skin {P(zR)} helmet inner {P(hwInner * sc3.x)}) ";
            }
            else log += $"no rim width (skin {P(zR)} in {P(wL)}/{P(wR)}) ";
            // Seated rim front in the race frame after the new depth scale: cr.z - rowZ + sc3.z *
            // (s - cv.z). When cv.z was just set to s this is cr.z - rowZ. Only the places are
            // restored on revert; sc3 keeps any scale set above.
            float shF = cr.z - rowZ + sc3.z * (s - cv.z);
            { float urDslot = shF - hT; log += $"| seated rim front {P(shF)} gap {P(urDslot)} "; if (Mathf.Abs(urDslot) > FrontMaxGap) { cv.z = vOld; cr.z = rOld; LastEnclose += log + $"REVERTED (front gap over {P(FrontMaxGap)})"; s_encFallback = true; return false; } }
            LastEnclose += log;
            // True when a scale changed or a place moved beyond float tolerance.
            return changed || !Mathf.Approximately(cv.z, vOld) || !Mathf.Approximately(cr.z, rOld);
        }

        /// <summary>Measurement-only: prints the helmet-vs-skin readings in both frames (RACE is the
        /// race model, VANILLA the vanilla body, same query geometry) so the scales can be tuned
        /// from numbers.</summary>
        private void HelmetMeasure(string prefab, Transform visual, SkinnedMeshRenderer vanilla, Matrix4x4 mv,
            SkinnedMeshRenderer race, Matrix4x4 mr, Transform rHead, Matrix4x4 br, Vector3 sc3, Vector3 cv, Vector3 cr)
        {
            var helmet = m_vis != null ? m_vis.m_helmetItemInstance : null;
            if (helmet == null) return;
            // Helmet tips in the race head's frame (br applied after the head transform), also
            // mapped back through the inverse of the last measured seat for the vanilla reading.
            var hTris = new List<Vector3>();                                   // helmet tips, race head frame
            // The inverse of the last seat maps race-head points back into the vanilla frame.
            Matrix4x4 f = s_lastSeatA.inverse;                                 // reference-frame mapping
            var hTrisV = new List<Vector3>();
            foreach (var mf in helmet.GetComponentsInChildren<MeshFilter>(false))
            {
                var mr0 = mf.GetComponent<MeshRenderer>();
                if (mr0 == null || !mr0.enabled || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var lm = br * rHead.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var v = mf.sharedMesh.vertices;
                var t = mf.sharedMesh.triangles;
                for (int i = 0; i + 2 < t.Length; i += 3)
                    for (int j = 0; j < 3; j++)
                    {
                        var tip = lm.MultiplyPoint3x4(v[t[i + j]]);
                        hTris.Add(tip);
                        hTrisV.Add(f.MultiplyPoint3x4(tip));
                    }
            }
            var sb = new StringBuilder();
            var skin = MeasSkin(race, mr, sb, RaceModel.SkinMaskUse >= 2 ? RaceModel.SkinMask(race, "race") : null);
            var measR = MeasFrame("RACE", skin, hTris);
            // Smaller vanilla meshes skip the measurement, and the previous s_vanillaMeas is
            // logged again.
            if (vanilla.sharedMesh != null && vanilla.sharedMesh.vertexCount > 3000)
                s_vanillaMeas = MeasFrame("VANILLA", MeasSkin(vanilla, mv, null, null), hTrisV);
            Jotunn.Logger.LogInfo($"RaceModel hmeas {prefab} inputs: scale w/d/y {P(sc3.x)}/{P(sc3.z)}/{P(sc3.y)} cv {cv:F3} cr {cr:F3} skin submeshes {sb} \n  {MeasIslands(race, mr)}\n  {measR}\n  {s_vanillaMeas}");
        }

        /// <summary>Bind-pose space of the named skin bone -> visual space, through the smr's
        /// bindpose for that bone.</summary>
        private static Matrix4x4 BoneToVisual(SkinnedMeshRenderer smr, Transform visual, string bone, out bool found)
        {
            found = false;
            var bones = smr.bones;
            var poses = smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
            // Bones and bindposes must pair one to one. Otherwise the result is identity with
            // found false.
            if (bones == null || poses == null || poses.Length != bones.Length) return Matrix4x4.identity;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == bone)
                {
                    found = true;
                    // The first bone with the matching name wins: bind pose to mesh, then to
                    // world, then to visual space.
                    return visual.worldToLocalMatrix * smr.transform.localToWorldMatrix * poses[i].inverse;
                }
            return Matrix4x4.identity;
        }
    }
}
