/*
 * Produces fit diagnostics for worn gear on a race body. GfTriBuild turns one bone's body
 * triangles into a 6-band by 8-sector clearance grid: GfTriSamples samples the triangles,
 * GfFillInterp fills the empty cells, and the grid is then rescaled into the armour's units.
 * GearFitVanillaProbe runs FitWornPiece against the vanilla body by setting the static
 * RaceModel.GfBodyOverride and RaceModel.GearFit, and it restores both in a finally block.
 * GfDiagFlush and GfTriBuild append text to the shared RaceModel.GfRayLog list. GearProbe gathers
 * the stamp, helmet and chest reports into one string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Reads bones, gf, gv, unitScale and dg.B in parallel by bone index, so each must be at
        /// least as long as bones; gv alone may be null. Lines are appended to RaceModel.GfRayLog,
        /// which is never cleared here.
        /// </summary>
        private void GfDiagFlush(GfDiag dg, string piece, Transform[] bones, GfBone[] gf, GfBone[] gv, float[] unitScale)
        {
            // One summary record for the piece, then one record per bone with diagnostics.
            List<string> dL = RaceModel.GfRayLog;
            // The shared prefix is "gfdiag", then race (or "?"), an underscore, F when m_model is
            // 1 and M otherwise, then the piece name. It lets each bone line be matched to its
            // summary line.
            string dH = "gfdiag " + (m_race ?? "?") + "_" + (m_model == 1 ? "F" : "M") + " " + piece;
            // NoGrid and FacPath are ordered by weight, largest first, and cut to eight entries
            // each, printed with no decimals in the invariant culture; an empty map prints "none".
            dL.Add(dH + " | vertices " + dg.Verts
                + ": fitted weight under 0.5 on " + dg.VLow + ", 0.5..0.99 on " + dg.VPart + ", full on " + dg.VFull
                + " | weight on bones with no grid: " + (dg.NoGrid.Count == 0 ? "none"
                    : string.Join(", ", dg.NoGrid.OrderByDescending(x => x.Value).Take(8).Select(x => x.Key + " " + x.Value.ToString("0", CultureInfo.InvariantCulture))))
                + " | weight through the grid-factor path (no vanilla grid): " + (dg.FacPath.Count == 0 ? "none"
                    : string.Join(", ", dg.FacPath.OrderByDescending(x => x.Value).Take(8).Select(x => x.Key + " " + x.Value.ToString("0", CultureInfo.InvariantCulture))))
                + " | local " + RaceModel.GfRayLocal + " window " + RaceModel.GfRayWindowCm + " other " + RaceModel.GfRayOtherCm);
            // Bones with no diagnostic record or a null transform produce no line, so the per-bone
            // count can be lower than bones.Length.
            for (int bI = 0; bI < bones.Length; bI++)
            {
                GfDiagBone dB = dg.B[bI];
                if (dB == null || bones[bI] == null) continue;
                GfBone dbG = gf[bI];
                GfBone dbV = gv != null ? gv[bI] : null;
                // dFs turns grid units into centimetres: a unitScale of 0.01 gives 1, so a cell
                // value of 2.5 prints as 2.5 cm.
                float dFs = 100f * unitScale[bI];
                // Cell counts of the race grid, and of the vanilla grid where there is one.
                string dC = (dbG != null && dbG.P != null && dbG.P.CN != null)
                    ? "race cells measured " + dbG.P.Meas + " filled " + dbG.P.Filled
                    : "race cells ?";
                if (dbV != null && dbV.P != null && dbV.P.CN != null)
                    dC += ", vanilla cells measured " + dbV.P.Meas + " filled " + dbV.P.Filled;
                // The three race cells (at least 3 samples) with the widest spread between their
                // 10th percentile and their maximum (cm).
                string dD = "";
                if (dbG != null && dbG.P != null && dbG.P.CN != null)
                {
                    List<KeyValuePair<float, string>> dC2 = new List<KeyValuePair<float, string>>();
                    // The 6 by 8 loops match the band-by-sector layout that GfTriSamples fills and
                    // GfTriBuild reads.
                    for (int dI2 = 0; dI2 < 6; dI2++)
                    for (int dJ2 = 0; dJ2 < 8; dJ2++)
                    {
                        // Cells with fewer than 3 samples are skipped, the same minimum GfTriBuild
                        // needs before it gives a cell a grid value.
                        if (dbG.P.CN[dI2, dJ2] < 3) continue;
                        // Spread is max minus p10, in cm; for example CMax 0.04, CP10 0.01 and dFs
                        // 100 give 3 cm.
                        float dR = (dbG.P.CMax[dI2, dJ2] - dbG.P.CP10[dI2, dJ2]) * dFs;
                        // The label "t<band>a<sector>" names the cell by its band index and
                        // angular sector index.
                        dC2.Add(new KeyValuePair<float, string>(dR, "t" + dI2 + "a" + dJ2 + " n" + dbG.P.CN[dI2, dJ2]
                            + " p10 " + (dbG.P.CP10[dI2, dJ2] * dFs).ToString("0.0", CultureInfo.InvariantCulture)
                            + " grid " + (dbG.BodyR[dI2, dJ2] * dFs).ToString("0.0", CultureInfo.InvariantCulture)
                            + " max " + (dbG.P.CMax[dI2, dJ2] * dFs).ToString("0.0", CultureInfo.InvariantCulture)));
                    }
                    // Sorted by spread, largest first, and cut to three; dD stays empty when no
                    // cell reached 3 samples.
                    dD = string.Join("; ", dC2.OrderByDescending(x => x.Key).Take(3).Select(x => x.Value));
                }
                // Parts of the other group's body outside the fitted vertex, most frequent first,
                // with their count and depth percentiles.
                string dX = dB.OthPoke.Count == 0 ? "none"
                    : string.Join(", ", dB.OthPoke.OrderByDescending(x => x.Value.Count).Select(x => x.Key + " n" + x.Value.Count + " depth " + GfP(x.Value)));
                dL.Add(dH + " " + bones[bI].name
                    + " | samples " + dB.N + " (dominant " + dB.Dom + ", of those outside the bone's length range " + dB.TOut + ") ray " + dB.Ray + " floor " + dB.Floor
                    + " carry " + dB.Carry + " windowed " + dB.Local
                    + " | " + dC
                    + " | cm p5/p50/p95: vanilla clearance " + GfP(dB.Cv) + ", target " + GfP(dB.Dd)
                    + ", grid minus real surface race " + GfP(dB.GridErrRace) + " (window empty " + dB.WinEmptyRace + ") vanilla " + GfP(dB.GridErrVan) + " (window empty " + dB.WinEmptyVan + "), "
                    + "true clearance vanilla " + GfP(dB.TrueVan) + " race after fit " + GfP(dB.TrueRace) + ", race minus vanilla " + GfP(dB.AddErr)
                    + " (n " + dB.AddErr.Count + ", inside the race surface " + dB.TrueRace.Count(x => x < 0) + ", inside on vanilla " + dB.TrueVan.Count(x => x < 0) + ")"
                    + " | other-group body outside the fitted vertex: " + dX
                    + " | widest race cells: " + dD);
            }
        }

        // Runs the worn-piece fit on a copy of every attached skinned mesh (hair and beard aside)
        // against the vanilla body renderer and collects each piece's fit factor range.
        // Returns how many pieces it measured.
        public int GearFitVanillaProbe(List<KeyValuePair<string, Vector2>> fac, List<string> lines)
        {
            // A missing m_vis counts as having no vanilla renderer, so the method writes one line
            // and returns 0.
            SkinnedMeshRenderer gmR = m_vis != null ? m_vis.m_bodyModel : null;
            if (gmR == null) { lines.Add("no vanilla body renderer"); return 0; }
            // The rest state takes the vanilla body's bones, so every piece is fitted against that
            // body's skeleton.
            RestState grest = new RestState { Bones = gmR.bones };
            int n = 0;
            // These statics redirect FitWornPiece to the vanilla body. The outer finally clears
            // the override and puts GearFit back to its earlier value, even if a fit throws.
            RaceModel.GfBodyOverride = gmR;
            bool gprev = RaceModel.GearFit;
            RaceModel.GearFit = true;
            try
            {
                // Passing true includes inactive children, so pieces that are hidden still get
                // measured.
                foreach (SkinnedMeshRenderer gr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // The vanilla body renderer is itself a skinned child and is skipped so it is
                    // never fitted against itself.
                    if (gr == null || gr == gmR || gr.sharedMesh == null) continue;
                    string gname = gr.name.ToLowerInvariant();
                    // The check runs on the lower-cased name, so "Hair" and "BEARD" are skipped
                    // too.
                    if (gname.Contains("hair") || gname.Contains("beard")) continue;
                    Mesh gmesh = gr.sharedMesh;
                    Transform[] gbones = gr.bones;
                    Matrix4x4[] gbp = gmesh.bindposes;
                    // Pieces whose bindpose count differs from their bone count are skipped
                    // without a log line.
                    if (gbones == null || gbp.Length != gbones.Length) continue;
                    // The fit writes into this copy, so the shared mesh stays as it was; the inner
                    // finally destroys the copy.
                    Mesh gfit = UnityEngine.Object.Instantiate(gmesh);
                    try
                    {
                        // FitWornPiece leaves its report in RaceModel.LastGear and LastGearFac, so
                        // both are read right after the call, before the next piece is fitted.
                        bool gfm = FitWornPiece(grest, gr, gmesh, gfit, gbp);
                        lines.AddRange(RaceModel.LastGear);
                        // The continue still runs the inner finally, so the copy is destroyed. A
                        // piece with no factors is not counted in n.
                        if (RaceModel.LastGearFac.Count == 0) { lines.Add("piece " + gr.name + ": not measured (cloth, unreadable or no bone cells)"); continue; }
                        n++;
                        // The range joins every cell: the lowest x and the highest y. For example,
                        // (0.9, 1.1) and (0.95, 1.3) give 0.9 .. 1.3.
                        float gmin = float.MaxValue, gmax = float.MinValue;
                        foreach (KeyValuePair<string, Vector2> gkv in RaceModel.LastGearFac)
                        { gmin = Mathf.Min(gmin, gkv.Value.x); gmax = Mathf.Max(gmax, gkv.Value.y); }
                        fac.Add(new KeyValuePair<string, Vector2>(gr.name, new Vector2(gmin, gmax)));
                        lines.Add("piece " + gr.name + ": fit factor over every cell " + gmin.ToString("0.000") + " .. " + gmax.ToString("0.000") + " (vertices moved: " + gfm + ")");
                    }
                    finally { UnityEngine.Object.Destroy(gfit); }
                }
            }
            finally { RaceModel.GfBodyOverride = null; RaceModel.GearFit = gprev; }
            return n;
        }

        /// <summary>
        /// The matrix l2w times the inverse bindpose maps bind space into world space. The 1e-7
        /// floor keeps later divisions by this value finite; a uniform scale of 0.01 on a unit axis
        /// gives 0.01.
        /// </summary>
        private static float GfWorldPerLocal(Matrix4x4 l2w, Matrix4x4 bp, Vector3 axis)
        {
            // world distance per unit of bone-local motion along an axis; the inverse bindpose
            // carries the bone's model scale too, so this is not simply the bone's lossyScale.
            return Mathf.Max(1e-7f, (l2w * bp.inverse).MultiplyVector(axis).magnitude);
        }
        private static bool GfTriSamples(GfBone g, Matrix4x4 bp, Matrix4x4 l2w, Vector3[] verts, int[] tris,
            string[] grpOf, string grp, out List<float>[,] cells, out List<float> all, out float f,
            out float directP50Cm, out float directP90Cm, out float circCm)
        {
            // The group's triangles as a clearance field around the bone, rest pose: per cell the
            // sampled distances. Direct stats: world perpendicular clearance percentiles and, at mid
            // height, the widest clearance by angle (empty bins inherit arc neighbours).
            cells = new List<float>[6, 8];
            all = new List<float>();
            directP50Cm = directP90Cm = circCm = 0f;
            f = GfWorldPerLocal(l2w, bp, g.Axis);
            // With null arrays it returns false, but f has already been set for the caller.
            if (tris == null || verts == null) return false;
            // gDirm is 5 mm in bone-local units; with f = 0.01 it is 0.5 local units.
            float gDirm = 0.005f / f;
            Matrix4x4 gToW = l2w * bp.inverse;
            Vector3 gEnd0 = gToW.MultiplyPoint3x4(Vector3.zero);
            Vector3 gAxW = gToW.MultiplyVector(g.Axis).normalized;
            float gLenW = g.Len * f;
            List<float> gVals = new List<float>();
            // Forty-eight bins of 7.5 degrees for the mid-height ring; 0 marks a bin as empty.
            float[] gAng = new float[48];
            Vector3 gE1W = gToW.MultiplyVector(g.E1).normalized, gE2W = gToW.MultiplyVector(g.E2).normalized;
            Matrix4x4 gInvBp = bp.inverse;
            // The tI + 2 bound ignores a trailing incomplete triangle.
            for (int tI = 0; tI + 2 < tris.Length; tI += 3)
            {
                int va = tris[tI], vb = tris[tI + 1], vc = tris[tI + 2];
                // A triangle is sampled when any corner belongs to the group; the filter below
                // then drops sub-points that lie nearer a corner from another group.
                bool na = grpOf[va] == grp, nb = grpOf[vb] == grp, nc = grpOf[vc] == grp;
                if (!na && !nb && !nc) continue;
                // Corners are moved into bone space with the bindpose, which is the space GfCell
                // works in.
                Vector3 pa = bp.MultiplyPoint3x4(verts[va]), pb = bp.MultiplyPoint3x4(verts[vb]), pc = bp.MultiplyPoint3x4(verts[vc]);
                // even-subdivide the triangle so no grid cell is missed when the triangle crosses it
                float longest = Mathf.Max((pa - pb).magnitude, (pb - pc).magnitude, (pc - pa).magnitude);
                // The step count is ceil(longest / gDirm), clamped to 1..60. For example, an edge
                // of 2 with gDirm 0.5 gives 4, which is (4+1)(4+2)/2 = 15 sub-points.
                int subs = Mathf.Clamp(Mathf.CeilToInt(longest / gDirm), 1, 60);
                for (int i1 = 0; i1 <= subs; i1++)
                for (int j1 = 0; j1 <= subs - i1; j1++)
                {
                    // The weights i1, j1 and k1 always add up to subs, so gp lies on the triangle.
                    int k1 = subs - i1 - j1;
                    // keep a sub-point only where its nearest triangle corner belongs to the group
                    if (!(i1 >= j1 && i1 >= k1 ? na : (j1 >= k1 ? nb : nc))) continue;
                    Vector3 gp = (pa * i1 + pb * j1 + pc * k1) / subs;
                    GfCell(g, gp, out float th, out float ga, out float dd);
                    // Points outside the bone's 0..1 length range are dropped from the grid.
                    if (th < 0f || th >= 1f) continue;
                    // The band is th times 6, clamped to 5. The sector maps ga from -π..π onto
                    // 0..8, so ga = 0 gives sector 4.
                    int ib = Mathf.Min((int)(th * 6), 5);
                    int ig = Mathf.Min((int)((ga / (2f * Mathf.PI) + 0.5f) * 8), 7);
                    if (cells[ib, ig] == null) cells[ib, ig] = new List<float>();
                    cells[ib, ig].Add(dd);
                    all.Add(dd);
                    // The point goes back to mesh space through the inverse bindpose, then into
                    // world space through l2w.
                    Vector3 gUW = l2w.MultiplyPoint3x4(gInvBp.MultiplyPoint3x4(gp));
                    Vector3 gRW = gUW - gEnd0;
                    float gCoW = Vector3.Dot(gRW, gAxW);
                    Vector3 gPrW = gRW - gCoW * gAxW;
                    float gPdW = gPrW.magnitude;
                    // gThN spans -0.25 to 1.25 of the bone's world length, scaled onto 0..1. A
                    // point at half the length gives (0.5+0.25)/1.5 = 0.5.
                    float gThN = (gCoW / Mathf.Max(1e-6f, gLenW) + 0.25f) / 1.5f;
                    if (gThN < 0f || gThN >= 1f) continue;
                    gVals.Add(gPdW);
                    // The band 0.4..0.6 is 0.35..0.65 of the bone's length. Each angular bin keeps
                    // its largest clearance.
                    if (gThN > 0.4f && gThN < 0.6f)
                    {
                        float gA = Mathf.Atan2(Vector3.Dot(gPrW, gE2W), Vector3.Dot(gPrW, gE1W));
                        int gB2 = Mathf.Min(47, (int)((gA / (2f * Mathf.PI) + 0.5f) * 48));
                        if (gPdW > gAng[gB2]) gAng[gB2] = gPdW;
                    }
                }
            }
            // The direct statistics stay 0 when no sample fell inside the widened length range.
            if (gVals.Count > 0)
            {
                directP50Cm = Pct(gVals, 0.5f) * 100f;
                directP90Cm = Pct(gVals, 0.9f) * 100f;
            }
            // fill empty angular bins from the nearest non-empty neighbours around the ring
            for (int gBinB = 0; gBinB < 48; gBinB++)
            {
                if (gAng[gBinB] > 0f) continue;
                float gSum = 0f; int gCnt = 0;
                // The search widens from 1 to 3 bins on each side and stops at the first distance
                // with any hit, then averages those hits. Bins filled earlier in this loop count
                // as hits for later bins, and a bin with nothing within 3 stays 0.
                for (int gSubW = 1; gSubW <= 3; gSubW++)
                {
                    float gL = gAng[(gBinB - gSubW + 48) % 48];
                    float gR = gAng[(gBinB + gSubW) % 48];
                    if (gL > 0f) { gSum += gL; gCnt++; }
                    if (gR > 0f) { gSum += gR; gCnt++; }
                    if (gCnt > 0) break;
                }
                gAng[gBinB] = gCnt > 0 ? (gSum / gCnt) : 0f;
            }
            // The perimeter is a closed polyline through the 48 ring points. With every radius
            // equal to r it is 48·2r·sin(π/48), about 6.28r.
            float gPerim = 0f;
            for (int pI0 = 0; pI0 < 48; pI0++)
            {
                float gA0 = pI0 * 2f * Mathf.PI / 48;
                float gA1 = (pI0 + 1) * 2f * Mathf.PI / 48;
                Vector2 gP0 = new Vector2(Mathf.Cos(gA0), Mathf.Sin(gA0)) * gAng[pI0];
                Vector2 gP1 = new Vector2(Mathf.Cos(gA1), Mathf.Sin(gA1)) * gAng[(pI0 + 1) % 48];
                gPerim += (gP1 - gP0).magnitude;
            }
            circCm = gPerim * 100f; // perimeter of the mid-height clearance ring
            // It succeeds on any grid sample, even when the direct statistics stayed 0.
            return all.Count > 0;
        }
        // Fills NaN cells: inside a band from the nearest filled cells around the ring, then whole
        // empty bands from the nearest filled bands above and below.
        private static void GfFillInterp(float[,] g)
        {
            // The layout is 6 bands along the bone by 8 sectors around it; the first pass works
            // within each band.
            int gT = 6, gS = 8;
            bool[] gF = new bool[gT];
            for (int t = 0; t < gT; t++)
            {
                List<int> ok = new List<int>();
                for (int s = 0; s < gS; s++) if (!float.IsNaN(g[t, s])) ok.Add(s);
                // A band with no value is only marked as unfilled here; the second pass handles
                // it.
                if (ok.Count == 0) continue;
                gF[t] = true;
                // Results go into e, so interpolation reads only the original values and never
                // ones filled in this pass.
                float[] e = new float[gS];
                for (int s = 0; s < gS; s++)
                {
                    if (!float.IsNaN(g[t, s])) { e[s] = g[t, s]; continue; }
                    int lo = -1, hi = -1, dlo = 0, dhi = 0;
                    // Because at least one sector is filled, both searches always find one within
                    // gS steps, wrapping around.
                    for (int step = 1; step <= gS; step++)
                    {
                        int a = ((s - step) % gS + gS) % gS;
                        if (!float.IsNaN(g[t, a])) { lo = a; dlo = step; break; }
                    }
                    for (int step = 1; step <= gS; step++)
                    {
                        int a = (s + step) % gS;
                        if (!float.IsNaN(g[t, a])) { hi = a; dhi = step; break; }
                    }
                    // With sectors 2 and 5 filled, sector 3 has dlo 1 and dhi 2, giving a lerp at
                    // 1/3. With only one filled sector, lo equals hi and its value is copied.
                    e[s] = Mathf.Lerp(g[t, lo], g[t, hi], dlo / (float)(dlo + dhi));
                }
                for (int s = 0; s < gS; s++) g[t, s] = e[s];
            }
            // For example, band 2 between filled bands 0 and 4 blends at 0.5. A band with filled
            // bands on one side only copies its neighbour, and with no filled band at all the grid
            // stays NaN.
            for (int t = 0; t < gT; t++)
            {
                if (gF[t]) continue;
                int lo = -1, hi = -1;
                for (int a = t - 1; a >= 0; a--) if (gF[a]) { lo = a; break; }
                for (int a = t + 1; a < gT; a++) if (gF[a]) { hi = a; break; }
                for (int s = 0; s < gS; s++)
                {
                    if (lo >= 0 && hi >= 0) g[t, s] = Mathf.Lerp(g[lo, s], g[hi, s], (t - lo) / (float)(hi - lo));
                    else if (lo >= 0) g[t, s] = g[lo, s];
                    else if (hi >= 0) g[t, s] = g[hi, s];
                }
            }
        }

        /// <summary>
        /// It returns false and leaves g untouched when sampling fails or yields fewer than 20
        /// samples. Otherwise it replaces BodyR, replaces BodyRHi when hi is true, and multiplies
        /// g.Len, so each call scales Len again.
        /// </summary>
        private static bool GfTriBuild(string who, string bone, GfBone g, Matrix4x4 bp, Matrix4x4 l2w, Vector3[] verts, int[] tris,
            string[] grpOf, string grp, float fArm, float boneLossy, bool hi)
        {
            // Build one bone's body-clearance grid from triangle samples (90th percentile per cell,
            // optionally a 98th-percentile layer), log its statistics and rescale it into the
            // armour's local units.
            if (!GfTriSamples(g, bp, l2w, verts, tris, grpOf, grp, out var cells, out var all,
                out float fArmK, out float dirP50, out float dirP90, out float dirCirc) || all.Count < 20) return false;
            // Cells with fewer than 3 samples hold NaN until GfFillInterp fills them.
            float[,] e90 = new float[6, 8];
            List<float> perc = new List<float>(), e90V = new List<float>();
            int gHit = 0;
            for (int tI = 0; tI < 6; tI++)
                for (int sI = 0; sI < 8; sI++)
                {
                    List<float> gCell = cells[tI, sI];
                    bool gOK = gCell != null && gCell.Count >= 3;
                    e90[tI, sI] = gOK ? Pct(gCell, 0.9f) : float.NaN;
                    if (gOK) { gHit++; perc.Add(Pct(gCell, 0.5f)); e90V.Add(e90[tI, sI]); }
                }
            // BodyR gets a clone, so the fill does not change e90, which keeps only measured
            // values.
            g.BodyR = (float[,])e90.Clone();
            GfFillInterp(g.BodyR);
            if (hi)
            {
                g.BodyRHi = new float[6, 8];
                for (int tI = 0; tI < 6; tI++)
                    for (int sI = 0; sI < 8; sI++)
                    {
                        List<float> gCell = cells[tI, sI];
                        g.BodyRHi[tI, sI] = (gCell != null && gCell.Count >= 3) ? Pct(gCell, 0.98f) : float.NaN;
                    }
                GfFillInterp(g.BodyRHi);
            }
            List<float> filled = new List<float>();
            for (int tA = g.BodyR.GetLowerBound(0); tA <= g.BodyR.GetUpperBound(0); tA++)
                for (int sA = g.BodyR.GetLowerBound(1); sA <= g.BodyR.GetUpperBound(1); sA++)
                { float gv = g.BodyR[tA, sA]; filled.Add(gv); }
            // kFit is body world-per-local divided by armour world-per-local. For example, 0.01
            // over 0.02 gives 0.5, which halves grid values into armour units. mAll converts
            // body-local values to cm.
            float mAll = fArmK * 100f, kFit = fArmK / Mathf.Max(1e-7f, fArm);
            // The percentage uses integer division, so 30 hit cells print as 62%.
            RaceModel.GfRayLog.Add("gftri " + who + " " + bone + ": hit cells " + gHit + "/" + 48
                + " (" + (100 * gHit / 48) + "%), grid cell-p50 median " + (Pct(perc, 0.5f) * mAll).ToString("0.00")
                + " cm, grid p90 median hit " + (Pct(e90V, 0.5f) * mAll).ToString("0.00")
                + " filled " + (Pct(filled, 0.5f) * mAll).ToString("0.00")
                + " cm, direct world p50 " + dirP50.ToString("0.00") + " p90 " + dirP90.ToString("0.00")
                + " cm, ring perimeter at mid height " + dirCirc.ToString("0.0")
                + " cm, samples " + all.Count
                + ", world m per local " + fArmK.ToString("0.00000") + " (bone lossyScale " + boneLossy.ToString("0.00000")
                + ", bindpose scale " + bp.lossyScale.x.ToString("0.0000") + "/" + bp.lossyScale.y.ToString("0.0000") + "/" + bp.lossyScale.z.ToString("0.0000")
                + "), armour m per local " + fArm.ToString("0.00000") + ", unit factor " + kFit.ToString("0.0000"));
            // The rescale runs after the log line, so the logged values stay in body units.
            g.Len *= kFit;
            for (int tO = 0; tO < 6; tO++)
                for (int sO = 0; sO < 8; sO++)
                {
                    g.BodyR[tO, sO] *= kFit;
                    if (hi) g.BodyRHi[tO, sO] *= kFit;
                }
            return true;
        }
        /// <summary>
        /// Always formats with one decimal in the invariant culture.
        /// </summary>
        private static string PF(float x) { return x.ToString("0.0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// k defaults to 100, so each component is printed multiplied by 100.
        /// </summary>
        private static string PV(Vector3 v, float k = 100f) { return "(" + PF(v.x * k) + "," + PF(v.y * k) + "," + PF(v.z * k) + ")"; }
        /// <summary>
        /// Each call to Pct gets a fresh copy of the list rather than the caller's list. An empty
        /// list prints "-".
        /// </summary>
        private static string PP(List<float> l)
        { return l.Count == 0 ? "-" : PF(Pct(new List<float>(l), 0.05f)) + "/" + PF(Pct(new List<float>(l), 0.5f)) + "/" + PF(Pct(new List<float>(l), 0.95f)); }

        // Bake the mesh at the pose the renderer is drawing (its current bone transforms), return
        // vertices and normals in world space. The sharedMesh rest pose stays untouched.
        private static void ProbeBake(SkinnedMeshRenderer r, out Vector3[] v, out Vector3[] n)
        {
            // The temporary mesh receives the bake and is destroyed at the end.
            Mesh m = new Mesh();
            bool was = r.updateWhenOffscreen;
            r.updateWhenOffscreen = true; // without this a renderer that drew nothing last frame has a stale bake
            // BakeMesh is called with useScale set to true.
            r.BakeMesh(m, true);
            r.updateWhenOffscreen = was;
            Transform t = r.transform;
            v = m.vertices;
            n = m.normals;
            for (int k = 0; k < v.Length; k++)
            {
                // The baked mesh is in the renderer's local space; the transform moves it to world
                // space. Normals are bounded by their own length, which is zero when the mesh has
                // none.
                v[k] = t.TransformPoint(v[k]);
                if (k < n.Length) n[k] = t.TransformDirection(n[k]).normalized;
            }
            UnityEngine.Object.Destroy(m);
        }

        public string GearProbe()
        {
            // Each probe runs in its own try, so one failure still leaves the other reports. The
            // stamp keeps only the message, the other two the full exception.
            StringBuilder sb = new StringBuilder();
            try { ProbeStamp(sb); } catch (Exception e) { sb.AppendLine("stamp failed: " + e.Message); }
            try { ProbeHelmet(sb); } catch (Exception e) { sb.AppendLine("helmet probe failed: " + e); }
            try { ProbeChest(sb); } catch (Exception e) { sb.AppendLine("chest probe failed: " + e); }
            return sb.ToString();
        }

        // Reports the shipped bundle's source and recorded hash next to the SHA-1 of the embedded
        // resource, then the race, model and renderers of the attached instance.
        private void ProbeStamp(StringBuilder sb)
        {
            string got = "?";
            long len = 0;
            // When OpenShipped returns null, the hash stays "?" and the length stays 0.
            using (Stream r = FefBundles.OpenShipped("fefraces"))
                if (r != null)
                    using (SHA1 sh = SHA1.Create()) { len = r.Length; got = BitConverter.ToString(sh.ComputeHash(r)).Replace("-", "").ToLowerInvariant().Substring(0, GaNA); }
            sb.AppendLine("stamp: fefraces source " + (FefBundles.Source("fefraces") ?? "?")
                + " hash field " + (FefBundles.Hash("fefraces") ?? "-") + "; embedded resource sha1_12 " + got + " bytes " + len
                + "; race " + (m_race ?? "none") + " model " + m_model + " instance " + (m_inst != null ? m_inst.name : "none"));
            // Lists every skinned renderer of the race instance, inactive ones included. "enabled"
            // requires the component enabled and its object active in the hierarchy.
            if (m_inst != null)
                foreach (SkinnedMeshRenderer r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    sb.AppendLine("  race renderer " + r.name + " mesh " + (r.sharedMesh != null ? r.sharedMesh.name + " " + r.sharedMesh.vertexCount + " vertices" : "none") + " enabled " + (r.enabled && r.gameObject.activeInHierarchy));
        }
    }
}
