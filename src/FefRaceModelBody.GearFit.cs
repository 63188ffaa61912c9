#if VALHEIM
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace {
    public partial class FefRaceModelBody : MonoBehaviour {
        bool FitWornPiece(RestState st, SkinnedMeshRenderer r, Mesh orig, Mesh clone, Matrix4x4[] nb) {
            FitCtx();
            RaceModel.LastGear.Clear();
            RaceModel.LastGearFac.Clear();
            bool shellGear = r.name == "FEF_Shell";
            if ((!(RaceModel.GearFit || RaceModel.FitFor(FitSw.GearFitRadial, FitKeyArm) || RaceModel.GfRay || RaceModel.GfAnchor) && !shellGear)
                || (m_inst == null && RaceModel.GfBodyOverride == null))
                return false;
            if (r.GetComponent<Cloth>() != null) {
                RaceModel.LastGear.Add("gearfit " + r.name + ": has Unity Cloth, NOT fitted (reported)");
                Jotunn.Logger.LogInfo(RaceModel.LastGear[0]);
                return false;
            }
            if (!orig.isReadable) {
                RaceModel.LastGear.Add("gearfit " + r.name + ": mesh not readable, NOT fitted");
                Jotunn.Logger.LogInfo(RaceModel.LastGear[0]);
                return false;
            }
            var vb = RaceModel.GfBodyOverride;
            if (vb == null) {
                foreach (var s in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    if (s.sharedMesh != null && s.name != "FEF_Skin" && s.name != "FEF_Lining"
                        && !RaceModel.IsWingPiece(s.name)
                        && (vb == null || s.sharedMesh.vertexCount > vb.sharedMesh.vertexCount))
                        vb = s;
                }
            }
            if (vb == null)
                return false;
            var gfBones = r.bones;
            var verts = clone.vertices;
            var bw = orig.boneWeights;
            if (bw.Length != verts.Length)
                return false;
            bool ou = vb.updateWhenOffscreen;
            vb.updateWhenOffscreen = true;
            Mesh tmp = new Mesh();
            vb.BakeMesh(tmp, true);
            vb.updateWhenOffscreen = ou;
            var bv = new List<Vector3>(); tmp.GetVertices(bv);
            UnityEngine.Object.Destroy(tmp);
            var vbw = vb.sharedMesh.boneWeights;
            var vbBones = vb.bones;
            if (vbw.Length != bv.Count)
                return false;
            Vector3[] vbRaw = null;
            Matrix4x4[] vbBind = null;
            var vbIndex = new Dictionary<string, int>();
            if (!RaceModel.GfLegacy && vb.sharedMesh.isReadable
                && vb.sharedMesh.bindposes.Length == vbBones.Length) {
                vbRaw = vb.sharedMesh.vertices;
                vbBind = vb.sharedMesh.bindposes;
                for (int i = 0; i < vbBones.Length; i++)
                    if (vbBones[i] != null && !vbIndex.ContainsKey(vbBones[i].name))
                        vbIndex[vbBones[i].name] = i;
            }
            var body = new Vector3[bv.Count];
            var group = new string[bv.Count];
            for (int i = 0; i < bv.Count; i++) {
                body[i] = vb.transform.TransformPoint(bv[i]);
                var t = vbw[i].boneIndex0 < vbBones.Length ? vbBones[vbw[i].boneIndex0] : null;
                group[i] = t != null ? RaceModel.GfGroup(t.name) : "torso";
            }
            if (RaceModel.GfTailSkip) {
                int skipped = 0;
                var self = new Dictionary<int, Vector3[]>();
                for (int i = 0; i < bv.Count; i++) {
                    var b = vbw[i].boneIndex0;
                    if (b >= vbBones.Length || vbBones[b] == null)
                        continue;
                    string bn = vbBones[b].name;
                    bool isThigh = bn.EndsWith("UpLeg", StringComparison.Ordinal);
                    bool isShin = !isThigh && bn.EndsWith("Leg", StringComparison.Ordinal);
                    if (!isThigh && !isShin)
                        continue;
                    if (!self.TryGetValue(b, out var seg)) {
                        string child = isThigh ? bn.Substring(0, bn.Length - 5) + "Leg" : bn;
                        if (isShin)
                            child = bn.Substring(0, bn.Length - 3) + "Foot";
                        var t = Array.Find(vbBones, x => x != null && x.name == child);
                        seg = t != null ? new[] { vbBones[b].position, t.position } : null;
                        self[b] = seg;
                    }
                    if (seg == null)
                        continue;
                    var d = seg[1] - seg[0];
                    float len = d.magnitude;
                    if (len < 0.0001f)
                        continue;
                    float s = Mathf.Clamp01(Vector3.Dot(body[i] - seg[0], d) / (len * len));
                    var dev = body[i] - (seg[0] + d * s);
                    if (dev.magnitude > RaceModel.GfTailFrac * len) {
                        group[i] = "tail";
                        skipped++;
                    }
                }
                RaceModel.GfRayLog.Add("gftailskip " + (m_race ?? "?") + " " + r.name + ": "
                    + skipped + "/" + bv.Count + " race vertices left out of the leg groups"
                    + " (farther than " + RaceModel.GfTailFrac
                    + " x bone length from the bone segment)");
            }
            var gf = new GfBone[gfBones.Length];
            int[] raceTris = null;
            for (int bi = 0; bi < gfBones.Length; bi++) {
                var bt = gfBones[bi];
                if (bt == null) continue;
                if (!RaceModel.GfAxis.TryGetValue(bt.name, out string child)) continue;
                Transform childT = child != null ? Array.Find(st.Bones, x => x != null && x.name == child) : null;
                float blen;
                Vector3 baxis;
                int ai = -1;
                bool haveBind = vbRaw != null && vbIndex.TryGetValue(bt.name, out ai);
                if (haveBind && child != null && vbIndex.TryGetValue(child, out int ci)) {
                    var v = vbBind[ai].MultiplyPoint3x4(vbBind[ci].inverse.MultiplyPoint3x4(Vector3.zero));
                    blen = v.magnitude; baxis = v / Mathf.Max(1e-6f, blen);
                } else if (haveBind && child == null && bt.parent != null && vbIndex.TryGetValue(bt.parent.name, out int pi)) {
                    var v = -(vbBind[ai].MultiplyPoint3x4(vbBind[pi].inverse.MultiplyPoint3x4(Vector3.zero)));
                    blen = v.magnitude * 0.9f; baxis = v.normalized;
                } else if (childT != null) {
                    var v = bt.InverseTransformPoint(childT.position);
                    blen = v.magnitude; baxis = v / Mathf.Max(1e-6f, blen);
                } else if (bt.parent != null) {
                    var v = bt.InverseTransformPoint(bt.position + (bt.position - bt.parent.position));
                    blen = v.magnitude * 0.9f; baxis = v.normalized;
                } else continue;
                if (blen < 1e-4f) continue;
                var grid = new GfBone { Axis = baxis, Len = blen, Valid = true };
                GfFrame(baxis, out grid.E1, out grid.E2);
                Vector3 cFrom, cTo;
                if (child != null
                    && st.RestPos.TryGetValue(bt.name, out cFrom)
                    && st.RestPos.TryGetValue(child, out cTo)
                    && st.Delta.TryGetValue(bt.name, out Vector3 ff0)
                    && st.Delta.TryGetValue(child, out Vector3 ft0)) {
                    float orig0 = (cTo - cFrom).magnitude;
                    float race0 = (cTo + ft0 - cFrom - ff0).magnitude;
                    if (orig0 > 1e-5f) grid.Along = Mathf.Clamp(race0 / orig0, 0.4f, 2.5f);
                }
                string bGroup = RaceModel.GfGroup(bt.name);
                var cells = new List<float>[6, 8];
                var segAll = new List<float>();
                for (int i = 0; i < body.Length; i++) {
                    if (group[i] != bGroup && !GfKeepPts) continue;
                    var p = haveBind ? vbBind[ai].MultiplyPoint3x4(vbRaw[i]) : bt.InverseTransformPoint(body[i]);
                    GfCell(grid, p, out float su, out float sv, out float sr);
                    if (group[i] != bGroup) {
                        if (su >= 0 && su < 1) (grid.P ?? (grid.P = new GfPts())).AddOth(su, sv, sr, group[i]);
                        continue;
                    }
                    if (su < 0 || su >= 1) continue;
                    int gu = Mathf.Min((int)(su * 6f), 5);
                    int gs = Mathf.Min((int)((sv / (2f * Mathf.PI) + 0.5f) * 8f), 7);
                    (cells[gu, gs] ?? (cells[gu, gs] = new List<float>())).Add(sr);
                    segAll.Add(sr);
                    if (GfKeepPts) (grid.P ?? (grid.P = new GfPts())).Add(su, sv, sr);
                }
                if (segAll.Count < 20)
                    continue;
                if (!haveBind) {
                    for (int cu = 0; cu < 6; cu++)
                        for (int cs = 0; cs < 8; cs++)
                            grid.BodyR[cu, cs] = cells[cu, cs] != null && cells[cu, cs].Count >= 3
                                ? Pct(cells[cu, cs], 0.9f) : float.NaN;
                    GfFill(grid.BodyR, Pct(segAll, 0.9f));
                    grid.BodyRHi = (float[,])grid.BodyR.Clone();
                }
                else {
                    if (raceTris == null) raceTris = vb.sharedMesh.triangles;
                    if (!GfTriBuild("race", bt.name, grid, vbBind[ai],
                        vb.transform.localToWorldMatrix,
                        vbRaw, raceTris, group,
                        bGroup, GfWorldPerLocal(r.transform.localToWorldMatrix, nb[bi], grid.Axis),
                        Mathf.Max(1e-4f, bt.lossyScale.x), true))
                        continue;
                    if (GfKeepPts) {
                        GfCellStats(grid, cells);
                        GfDensify(grid, vbBind[ai], vbRaw, raceTris, group, bGroup, 1.5f / (100f * Mathf.Max(1e-4f, bt.lossyScale.x)));
                    }
                }
                gf[bi] = grid;
            }
            var cvCells = new List<float>[gfBones.Length][,];
            var cvAll = new List<float>[gfBones.Length];
            var unitScale = new float[gfBones.Length];
            for (int i = 0; i < gfBones.Length; i++)
                unitScale[i] = gfBones[i] != null ? Mathf.Max(1e-4f, gfBones[i].lossyScale.x) : 1f;
            for (int vi = 0; vi < verts.Length; vi++) {
                int b0 = bw[vi].boneIndex0;
                if (b0 >= gfBones.Length || gf[b0] == null) continue;
                GfCell(gf[b0], nb[b0].MultiplyPoint3x4(verts[vi]), out float cu, out float cs, out float cr);
                if (cu < 0 || cu >= 1) continue;
                if (cvCells[b0] == null) {
                    cvCells[b0] = new List<float>[6, 8];
                    cvAll[b0] = new List<float>();
                }
                int gu = Mathf.Min((int)(cu * 6f), 5);
                int gs = Mathf.Min((int)((cs / (2f * Mathf.PI) + 0.5f) * 8f), 7);
                (cvCells[b0][gu, gs] ?? (cvCells[b0][gu, gs] = new List<float>())).Add(cr);
                cvAll[b0].Add(cr);
            }
            Matrix4x4[] origBp = orig.bindposes;
            var gv = RaceModel.GfLegacy ? null
                : GfVanillaGrids(RaceModel.GfBodyOverride ?? m_body, gfBones, origBp,
                    r.transform.localToWorldMatrix);
            if (gv != null) {
                var vanCells = new List<float>[gfBones.Length][,];
                var vanAll = new List<float>[gfBones.Length];
                for (int vi = 0; vi < verts.Length; vi++) {
                    int b0 = bw[vi].boneIndex0;
                    if (b0 >= gfBones.Length || gv[b0] == null) continue;
                    GfCell(gv[b0], origBp[b0].MultiplyPoint3x4(verts[vi]), out float cu, out float cs, out float cr);
                    if (cu < 0 || cu >= 1) continue;
                    if (vanCells[b0] == null) {
                        vanCells[b0] = new List<float>[6, 8];
                        vanAll[b0] = new List<float>();
                    }
                    int gu = Mathf.Min((int)(cu * 6f), 5);
                    int gs = Mathf.Min((int)((cs / (2f * Mathf.PI) + 0.5f) * 8f), 7);
                    (vanCells[b0][gu, gs] ?? (vanCells[b0][gu, gs] = new List<float>())).Add(cr);
                    vanAll[b0].Add(cr);
                }
                for (int bi = 0; bi < gfBones.Length; bi++) {
                    var vg = gv[bi];
                    if (vg == null || vanAll[bi] == null || vanAll[bi].Count < 10) {
                        gv[bi] = null;
                        continue;
                    }
                    vg.Gap = new float[6, 8];
                    for (int cu = 0; cu < 6; cu++)
                        for (int cs = 0; cs < 8; cs++) {
                            var cl = vanCells[bi][cu, cs];
                            vg.Gap[cu, cs] = cl != null && cl.Count >= 3 ? Pct(cl, 0.5f) - vg.BodyR[cu, cs] : float.NaN;
                        }
                    var radii = new List<float>();
                    for (int cu = 0; cu < 6; cu++)
                        for (int cs = 0; cs < 8; cs++)
                            radii.Add(vg.BodyR[cu, cs]);
                    GfFill(vg.Gap, Pct(vanAll[bi], 0.5f) - Pct(radii, 0.5f));
                    vg.HasVan = true;
                }
            } else {
                Jotunn.Logger.LogInfo("RaceModel gearfit " + r.name + ": vanilla body mesh not readable, clearance falls back to the constant "
                    + RaceModel.GearGapCm + " cm");
            }
            var groupClr = new Dictionary<string, List<float>>();
            var groupClrShip = new Dictionary<string, List<float>>();
            for (int bi = 0; bi < gfBones.Length; bi++) {
                var grid = gf[bi];
                if (grid == null || cvAll[bi] == null || cvAll[bi].Count < 10) {
                    if (grid != null) grid.Valid = false;
                    continue;
                }
                var van = gv != null && gv[bi] != null && gv[bi].HasVan ? gv[bi] : null;
                float gap = RaceModel.GearGapCm / 100f / unitScale[bi];
                float own = Pct(cvAll[bi], 0.5f);
                var radii = new List<float>();
                var gaps = new List<float>();
                for (int cu = 0; cu < 6; cu++)
                    for (int cs = 0; cs < 8; cs++) {
                        radii.Add(grid.BodyR[cu, cs]);
                        if (van != null) gaps.Add(van.Gap[cu, cs]);
                    }
                float segFac = van != null
                    ? Mathf.Clamp((Pct(radii, 0.5f) + Pct(gaps, 0.5f)) / Mathf.Max(1e-5f, own), 0.4f, 2.5f)
                    : Mathf.Clamp((Pct(radii, 0.5f) + gap) / Mathf.Max(1e-5f, own), 0.4f, 2.5f);
                for (int cu = 0; cu < 6; cu++)
                    for (int cs = 0; cs < 8; cs++) {
                        var cl = cvCells[bi][cu, cs];
                        float add = van != null ? van.Gap[cu, cs] : gap;
                        grid.Fac[cu, cs] = cl != null && cl.Count >= 3
                            ? Mathf.Clamp((grid.BodyR[cu, cs] + add) / Mathf.Max(1e-5f, Pct(cl, 0.5f)), 0.4f, 2.5f)
                            : float.NaN;
                    }
                GfFill(grid.Fac, segFac);
                grid.SegFac = segFac;
                if (van != null) {
                    grid.HasVan = true;
                    grid.Gap = van.Gap;
                    if (RaceModel.GfBodyOverride != null) {
                        float rLo = float.MaxValue, rHi = float.MinValue;
                        int empty = 0;
                        for (int cu = 0; cu < 6; cu++)
                            for (int cs = 0; cs < 8; cs++) {
                                float ratio = grid.BodyR[cu, cs] / Mathf.Max(1e-6f, van.BodyR[cu, cs]);
                                rLo = Mathf.Min(rLo, ratio);
                                rHi = Mathf.Max(rHi, ratio);
                                var cl = cvCells[bi][cu, cs];
                                if (cl == null || cl.Count < 3) empty++;
                            }
                        RaceModel.LastGear.Add("gfdiag " + r.name + " " + gfBones[bi].name
                            + ": body radius posed/bind " + rLo.ToString("0.000") + ".." + rHi.ToString("0.000")
                            + ", axis dot " + Vector3.Dot(grid.Axis, van.Axis).ToString("0.000")
                            + ", len ratio " + (grid.Len / van.Len).ToString("0.000")
                            + ", armour cells empty " + empty);
                    }
                }
                float fMin = float.MaxValue, fMax = float.MinValue;
                foreach (float f in grid.Fac) {
                    fMin = Mathf.Min(fMin, f);
                    fMax = Mathf.Max(fMax, f);
                }
                RaceModel.LastGearFac.Add(new KeyValuePair<string, Vector2>(gfBones[bi].name, new Vector2(fMin, fMax)));
            }
            var cvv = new Vector3[verts.Length];
            int moved = 0;
            float maxMove = 0f;
            var origV = orig.vertices;
            int raySamples = 0, carVerts = 0;
            float tmin = 99f, tmax = -99f;
            bool rayOn = RaceModel.GfRay || RaceModel.GfAnchor;
            float[] cv = null;
            GfAnchorPlan plan = null;
            if (RaceModel.GfAnchor && !shellGear && gv != null
                && origV.Length == verts.Length) {
                cv = GfAnchorCv0(verts, origV, gfBones, bw, gf, gv, nb,
                    origBp, unitScale);
                plan = GfAnchorLayout(verts, origV, clone.triangles, cv,
                    RaceModel.GfAnchorHangCm, RaceModel.GfAnchorThickCm);
                cv = plan.CvAdj;
            }
            GfDiag diag = !rayOn || !RaceModel.GfRayDiag || shellGear ? null
                : new GfDiag { B = new GfDiagBone[gfBones.Length] };
            var bpInv = new Matrix4x4[gfBones.Length];
            for (int i = 0; i < gfBones.Length; i++)
                bpInv[i] = nb[i].inverse;
            for (int vi = 0; vi < verts.Length; vi++) {
                var bwt = bw[vi];
                var p = verts[vi];
                var result = Vector3.zero;
                float covered = 0f; // bone-weight coverage
                int[] ids = { bwt.boneIndex0, bwt.boneIndex1, bwt.boneIndex2, bwt.boneIndex3 };
                float[] wts = { bwt.weight0, bwt.weight1, bwt.weight2, bwt.weight3 };
                for (int k = 0; k < 4; k++) {
                    int bone = ids[k];
                    if (wts[k] <= 0f || bone >= gfBones.Length) continue;
                    if (gf[bone] == null || !gf[bone].Valid) {
                        if (diag != null && gfBones[bone] != null) { diag.NoGrid.TryGetValue(gfBones[bone].name, out float nw); diag.NoGrid[gfBones[bone].name] = nw + wts[k]; }
                        continue;
                    }
                    if (shellGear) {
                        string sr = RaceModel.GfRegion(gfBones[bone].name);
                        if (sr != "thigh" && sr != "shin" && sr != "waist" && sr != "chest")
                            continue;
                    }
                    var grid = gf[bone];
                    var lp = nb[bone].MultiplyPoint3x4(p);
                    GfCell(grid, lp, out float u, out float v, out float rad);
                    float d = GfSample(grid.Fac, u, v);
                    if (rayOn && !shellGear && gv != null && gv[bone] != null && gv[bone].HasVan
                        && grid.HasVan && rad > 1e-6f && origV.Length == verts.Length) {
                        float umM = 100f * unitScale[bone];
                        var q = gv[bone];
                        var lv = origBp[bone].MultiplyPoint3x4(origV[vi]);
                        GfCell(q, lv, out float tu, out float tv, out float tr);
                        GfSurfPair(grid, u, v, q, tu, tv, umM,
                            out float bo, out float bk, out bool pathsOut);
                        bool anchored = !pathsOut;
                        float ray = (tr - bk) * umM;
                        if (cv != null && !float.IsNaN(cv[vi]))
                            ray = cv[vi];
                        raySamples++;
                        bool isCarry = ray > RaceModel.GfRayCarryCm;
                        bool floored = false;
                        float want = 0f;
                        if (!isCarry && RaceModel.GfShoulderCarry
                            && ray < 0f && gfBones[bone].name.EndsWith("Shoulder")) {
                            isCarry = true;
                            RaceModel.GfShoulderCarried++;
                        }
                        if (isCarry) {
                            d = 1f;
                            carVerts++;
                        } else {
                            float floorCm = !anchored
                                ? RaceModel.GfRaceFloorCm
                                : grid.BodyRHi != null
                                    ? (GfSample(grid.BodyRHi, u, v) - bo) * umM + RaceModel.GfRaceFloorCm
                                    : 0f;
                            want = Mathf.Max(ray, floorCm);
                            floored = floorCm > ray;
                            tmin = Mathf.Min(tmin, want);
                            tmax = Mathf.Max(tmax, want);
                            d = (bo + want / umM) / rad;
                        }
                        if (diag != null) {
                            covered += wts[k];
                            GfDiagAdd(diag, bone, k, grid, q, u, v, tu, tv, tr, bo, bk,
                                ray, want, floored, isCarry, rad * d, umM, pathsOut);
                        }
                        var full = lp - Vector3.Dot(lp, grid.Axis) * grid.Axis;
                        var pt = lp + full * (d - 1f);
                        result += wts[k] * (bpInv[bone].MultiplyPoint3x4(pt) - p);
                        if (k == 0) {
                            string grp = RaceModel.GfRegion(gfBones[bone].name);
                            if (grp != null && u >= 0 && u < 1) {
                                if (!groupClr.TryGetValue(grp, out var gl0)) gl0 = groupClr[grp] = new List<float>();
                                gl0.Add((rad - bo) * umM);
                                if (!groupClrShip.TryGetValue(grp, out var gl1)) gl1 = groupClrShip[grp] = new List<float>();
                                gl1.Add((rad * d - bo) * umM);
                            }
                        }
                    } else {
                        if (diag != null) {
                            diag.FacPath.TryGetValue(gfBones[bone].name, out float fw);
                            diag.FacPath[gfBones[bone].name] = fw + wts[k];
                        }
                        if (rad > 1e-6f) {
                            float cm = 100f * unitScale[bone];
                            float bodyR = GfSample(grid.BodyR, u, v);
                            string reg = RaceModel.GfRegion(gfBones[bone].name);
                            float capCm = reg == "thigh" || reg == "shin" || reg == "waist"
                                ? RaceModel.GearCapLegCm : RaceModel.GearCapCm;
                            float clr = (rad * d - bodyR) * cm;
                            float minCm = RaceModel.GearMinCm;
                            float softCm = 2f;
                            if (grid.HasVan && gv != null && gv[bone] != null) {
                                var vg = gv[bone];
                                var vlp = origBp[bone].MultiplyPoint3x4(p);
                                GfCell(vg, vlp, out float vu, out float vv, out float vr);
                                float vanClr = (vr - GfSample(vg.BodyR, vu, vv)) * cm;
                                minCm = Mathf.Min(minCm, vanClr);
                                softCm = Mathf.Max(softCm, vanClr);
                                capCm = Mathf.Max(capCm, vanClr);
                            }
                            if (!RaceModel.GfLegacy && RaceModel.GfBodyOverride == null
                                && grid.BodyRHi != null) {
                                float hiClr = (GfSample(grid.BodyRHi, u, v) - bodyR) * cm;
                                minCm = Mathf.Max(minCm, hiClr + RaceModel.GfRaceFloorCm);
                                capCm = Mathf.Max(capCm, minCm);
                                softCm = Mathf.Max(softCm, minCm);
                            }
                            if (clr < minCm)
                                clr = minCm;
                            else if (clr > softCm)
                                clr = Mathf.Min(capCm, softCm + 0.3f * (clr - softCm));
                            d = (bodyR + clr / cm) / rad;
                        }
                        var full = lp - Vector3.Dot(lp, grid.Axis) * grid.Axis;
                        var pt = lp + full * (d - 1f)
                            + grid.Axis * (Vector3.Dot(lp, grid.Axis) * (grid.Along - 1f));
                        result += wts[k] * (bpInv[bone].MultiplyPoint3x4(pt) - p);
                        if (k == 0) {
                            string grp = RaceModel.GfRegion(gfBones[bone].name);
                            if (grp != null && u >= 0 && u < 1) {
                                float umd = 100f * unitScale[bone], rcv = GfSample(grid.BodyR, u, v);
                                if (!groupClr.TryGetValue(grp, out var gl0)) gl0 = groupClr[grp] = new List<float>();
                                gl0.Add((rad - rcv) * umd);
                                if (!groupClrShip.TryGetValue(grp, out var gl3)) gl3 = groupClrShip[grp] = new List<float>();
                                gl3.Add((rad * d - rcv) * umd);
                            }
                        }
                    }
                }
                cvv[vi] = p + result;
                if (result.sqrMagnitude > 0) { moved++; maxMove = Mathf.Max(maxMove, result.magnitude); }
                if (diag != null) {
                    diag.Verts++;
                    if (covered < 0.5f) diag.VLow++;
                    else if (covered < 0.99f) diag.VPart++;
                    else diag.VFull++;
                }
            }
            if (plan != null) {
                RaceModel.LastAnchorScaleMismatch = 0;
                var gdLog = new List<string>();
                var gdMap = new Dictionary<List<int>, int>();
                for (int gi = 0; gi < plan.GroupVerts.Length; gi++)
                    gdMap[plan.GroupVerts[gi]] = gi;
                var ringBone = new Dictionary<int, int>();
                var fineRay = RaceModel.GfRingFine && vb.sharedMesh.isReadable
                    ? GfAnchorFineRay(gfBones, gf, unitScale, body,
                        raceTris ?? (raceTris = vb.sharedMesh.triangles), group)
                    : null;
                float chain = GfAnchorMove(plan, verts, clone.triangles, cvv,
                    vs => GfAnchorBoneDisp(vs, gdMap[vs], verts, origV, gfBones,
                        bw, gf, gv, nb, origBp, bpInv, unitScale, gdLog),
                    vs => { var o = GfAnchorRing(vs, gdMap[vs], verts, origV, gfBones,
                        bw, gf, gv, nb, origBp, bpInv, unitScale, gdLog, out int bIn, fineRay);
                        if (o != null) ringBone[gdMap[vs]] = bIn; return o; });
                GfAnchorBodyNoInward(plan, verts, cvv, gfBones, bw, gf, nb, unitScale, gdLog);
                RaceModel.LastAnchorWeldTris = GfAnchorWeld(plan, verts, clone.triangles, cvv, bw);
                if (vb.sharedMesh.isReadable)
                    GfAnchorRingCheck(plan, ringBone, cvv, gfBones, nb, gf, body,
                        raceTris ?? (raceTris = vb.sharedMesh.triangles), group, gdLog);
                else {
                    RaceModel.LastAnchorRingGroups = ringBone.Count;
                    RaceModel.LastAnchorRingInside = RaceModel.LastAnchorRingFloat = 0;
                    gdLog.Add("  ring check skipped: race mesh not readable");
                }
                foreach (var g in gdLog) {
                    string m = (g.StartsWith("GFANCHOR") ? g + " (" + r.name + ")"
                        : "gfanchor group " + r.name + g);
                    RaceModel.GfRayLog.Add(m);
                    Jotunn.Logger.LogInfo("RaceModel " + m);
                }
                RaceModel.LastAnchorIslandEdgeDev = chain;
                RaceModel.LastAnchorRigidGroups = plan.Rigid.Count(x => x);
                RaceModel.LastAnchorBodyVerts = plan.BodyVerts;
                RaceModel.LastAnchorHangVerts = plan.HangVerts;
                RaceModel.LastAnchor = "gfanchor " + (m_race ?? "?") + " " + r.name
                    + ": " + plan.Text
                    + "; rigid group edge deviation " + chain.ToString("0.0000")
                    + "; scale mismatches " + RaceModel.LastAnchorScaleMismatch
                    + "; welded body triangles " + RaceModel.LastAnchorWeldTris
                    + "; encircling groups " + RaceModel.LastAnchorRingGroups
                    + ", ring inside " + RaceModel.LastAnchorRingInside
                    + ", ring float " + RaceModel.LastAnchorRingFloat;
                RaceModel.GfRayLog.Add(RaceModel.LastAnchor);
                Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastAnchor);
                GfEdgeLog(r, orig, verts, cvv, gfBones, bw, gf, gv, nb, unitScale,
                    "anchor", plan.Rigid.Count(x => x), plan.HangVerts);
            } else if (RaceModel.GfRay && !shellGear && gv != null) {
                try {
                    if (RaceModel.GfCoherent)
                        GfCoherentField(r, orig, verts, cvv, gfBones, bw, gf, gv, nb, origBp,
                            origV, unitScale);
                    else
                        GfEdgeLog(r, orig, verts, cvv, gfBones, bw, gf, gv, nb,
                            unitScale, "raw", 0, 0);
                } catch (Exception ex) {
                    RaceModel.GfRayLog.Add("gfcoh " + r.name + " failed: " + ex.Message);
                }
            }
            if (rayOn && !shellGear) {
                var summary = "gfray " + (m_race ?? "?") + " " + r.name + ": " + raySamples
                    + " bone-vertex samples, " + carVerts
                    + " carry-only (vanilla clearance over " + RaceModel.GfRayCarryCm
                    + " cm), targets " + tmin.ToString("0.0") + ".." + tmax.ToString("0.0")
                    + " cm; " + moved + " vertices moved";
                RaceModel.GfRayLog.Add(summary);
            }
            if (diag != null) {
                try {
                    GfDiagFlush(diag, r.name, gfBones, gf, gv, unitScale);
                } catch (Exception ex) {
                    RaceModel.GfRayLog.Add("gfdiag " + r.name + " failed: " + ex.Message);
                }
            }
            clone.vertices = cvv;
            clone.RecalculateBounds();
            FefFitTrace.Snap(clone, "gearfit");
            foreach (var key in groupClr.Keys.OrderBy(x => x)) {
                var b4 = groupClr[key];
                var af = groupClrShip[key];
                var gm = "gearfit " + r.name + " " + key + " (n " + b4.Count + "): armour-to-body gap cm p5/p50/p95 before "
                    + Pct(new List<float>(b4), 0.05f).ToString("0.0") + "/" + Pct(new List<float>(b4), 0.5f).ToString("0.0") + "/" + Pct(new List<float>(b4), 0.95f).ToString("0.0")
                    + " after " + Pct(new List<float>(af), 0.05f).ToString("0.0") + "/" + Pct(new List<float>(af), 0.5f).ToString("0.0") + "/" + Pct(new List<float>(af), 0.95f).ToString("0.0");
                RaceModel.LastGear.Add(gm); Jotunn.Logger.LogInfo("RaceModel " + gm);
            }
            string fitted = "RaceModel gearfit " + r.name + ": " + moved + "/" + verts.Length
                + " vertices moved, largest move " + (maxMove * 100f).ToString("0.0") + " bone-local cm";
            Jotunn.Logger.LogInfo(fitted);
            return moved > 0;
        }
    }
}
#endif
