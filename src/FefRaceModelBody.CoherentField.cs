/*
 * Reshapes one skinned renderer's fitted vertices so the mesh stays in one piece, and provides
 * helpers that sample per-bone body radii. GfCoherentField reads the fitted positions already in
 * outV as offsets from the carried vertices. It welds coincident vertices and splits the mesh into
 * connected components. Small components move rigidly, while larger ones get smoothed offsets and
 * are pushed out of the race body; the result is written back to outV and logged by GfEdgeLog
 * before and after. GfDensify fills a bone's shared point set P, which GfLocalR and the GfSurf
 * helpers then search. These helpers fall back to the bone's 6 x 8 BodyR grid when no points lie
 * near.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static FairyRace.RaceModel;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Whole-mesh coherence for one race renderer. Vertices are welded by position and grouped into connected components.
        /// Components with few welded vertices or a small extent ride as rigid islands, scaled by the race/vanilla body radius
        /// of their winning bone. Larger (cloth) components get their displacement smoothed over the welded adjacency and are
        /// then pushed out to the race body floor, capped at <see cref="RaceModel.GfCohFloorCapCm"/>.
        /// </summary>
        private void GfCoherentField(SkinnedMeshRenderer r, Mesh orig, Vector3[] verts, Vector3[] outV, Transform[] bones, BoneWeight[] bw,
            GfBone[] gf, GfBone[] gv, Matrix4x4[] nb, Matrix4x4[] obp, Vector3[] origV, float[] unitScale)
        {
            // An empty mesh or one without a whole triangle returns at once and leaves outV
            // exactly as the caller filled it.
            int nv = verts.Length;
            int[] tris = orig.triangles;
            if (nv == 0 || tris.Length < 3) return;

            // cmPer turns mesh-unit lengths into centimetres; both the weld grid and the island
            // size test below depend on it.
            float cmPer = GfCmPerUnit(bones, bw, nb, unitScale, nv);      // world cm per mesh unit for this renderer

            // Weld index: positions quantized to a 0.2 mm grid.
            float gridPerUnit = cmPer / 0.02f;
            // With gridPerUnit = cmPer / 0.02, each grid cell is 0.02 cm wide. For example, cmPer
            // 100 gives 5000 cells per unit, so split vertices on UV or normal seams that share a
            // position round to one key.
            int[] w = new int[nv];
            var gidx = new Dictionary<(long, long, long), int>();
            int ng = 0;
            for (int v = 0; v < nv; v++)
            {
                var key = ((long)Mathf.Round(verts[v].x * gridPerUnit), (long)Mathf.Round(verts[v].y * gridPerUnit),
                    (long)Mathf.Round(verts[v].z * gridPerUnit));
                // Each new key gets the next group id, so ng is the number of distinct welded
                // positions and is at most nv.
                if (!gidx.TryGetValue(key, out int g)) gidx[key] = g = ng++;
                w[v] = g;
            }

            // Union-find over welded vertices; triangle edges join them into components.
            var par = new int[ng];
            for (int g = 0; g < ng; g++) par[g] = g;
            Func<int, int> find = null;
            // This is union-find with path halving: each step points x at its grandparent, which
            // keeps later lookups short.
            find = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
            // Adjacency lists are created only when a group lies on a non-degenerate edge, so a
            // group that never does keeps null, and the smoothing pass leaves it where it is.
            var adj = new HashSet<int>[ng];                 // welded face-adjacency for the smoothing pass
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int ga = w[tris[t]], gb = w[tris[t + 1]], gc = w[tris[t + 2]];
                int[] corners = { ga, gb, gc };
                for (int k = 0; k < 3; k++)
                {
                    int u = corners[k], v = corners[(k + 1) % 3];
                    // Edges whose two corners welded into one group are skipped; they would add a
                    // self-link and join nothing.
                    if (u == v) continue;
                    (adj[u] ?? (adj[u] = new HashSet<int>())).Add(v);
                    (adj[v] ?? (adj[v] = new HashSet<int>())).Add(u);
                    // Joining the two roots puts every welded group reachable through triangle
                    // edges into one component.
                    par[find(u)] = find(v);
                }
            }
            // Components: member vertices and welded groups per component root.
            var compOf = new Dictionary<int, List<int>>();
            var compGroups = new Dictionary<int, HashSet<int>>();
            for (int v = 0; v < nv; v++)
            {
                // Components are keyed by their union-find root. compGroups counts welded groups
                // rather than raw vertices, so duplicated seam vertices do not inflate groupCount.
                int c = find(w[v]);
                if (!compOf.TryGetValue(c, out var list)) { compOf[c] = list = new List<int>(); compGroups[c] = new HashSet<int>(); }
                list.Add(v); compGroups[c].Add(w[v]);
            }
            // Per-bone inverse matrices: bone-local back to mesh space.
            var bind = new Matrix4x4[bones.Length];
            // nb maps mesh space into bone-local space, and its inverse, bind, brings floor-pushed
            // points back.
            for (int b = 0; b < bones.Length; b++) bind[b] = nb[b].inverse;
            // The "raw" edge statistics are taken before anything in outV is changed.
            GfEdgeLog(r, orig, verts, outV, bones, bw, gf, gv, nb, unitScale, "raw", 0, 0);

            Vector3[] disp = new Vector3[nv];
            // The displacement is the fitted position minus the carried one. It is saved here
            // because outV is overwritten component by component below.
            for (int v = 0; v < nv; v++) disp[v] = outV[v] - verts[v];

            int rigidIslands = 0, rigidVerts = 0, clothComps = 0, clothVerts = 0;
            var clothGroups = new List<int>();
            var clothMembers = new List<int>();
            foreach (var comp in compOf)
            {
                List<int> members = comp.Value;
                int groupCount = compGroups[comp.Key].Count;
                // Every component was created while adding a vertex, so members[0] always exists
                // and can seed the bounding box.
                Vector3 lo = verts[members[0]];
                Vector3 hi = lo;
                Vector3 centroid = Vector3.zero;
                Vector3 origCentroid = Vector3.zero;
                Vector3 meanDisp = Vector3.zero;
                foreach (int v in members)
                {
                    Vector3 p = verts[v];
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                    centroid += p;
                    // origV is used only when it lines up with the vertices; otherwise
                    // origCentroid stays zero, and the scale test below also requires that match.
                    if (origV.Length == nv) origCentroid += origV[v];
                    meanDisp += disp[v];
                }
                centroid /= members.Count;
                origCentroid /= members.Count;
                meanDisp /= members.Count;
                // extentCm is the longest side of the bounding box in centimetres. For example, a
                // 0.03 x 0.01 x 0.02 box with cmPer 100 gives 3 cm.
                float extentCm = Mathf.Max(hi.x - lo.x, Mathf.Max(hi.y - lo.y, hi.z - lo.z)) * cmPer;

                // Failing either threshold, too few welded positions or too small an extent, is
                // enough to make the component rigid.
                if (groupCount < RaceModel.GfCohSmallVerts || extentCm < RaceModel.GfCohSmallCm)
                {
                    // Rigid island: rides the bone of the vertex nearest its centroid, scaled by the race/vanilla body radius there.
                    float scale = 1f;
                    // The island takes its bone from the first weight slot of the member nearest
                    // the centroid.
                    int nearest = members[0];
                    float bestSq = float.MaxValue;
                    foreach (int v in members)
                    {
                        float sq = (verts[v] - centroid).sqrMagnitude;
                        if (sq < bestSq) { bestSq = sq; nearest = v; }
                    }
                    int bone = bw[nearest].boneIndex0;
                    // Scaling needs a valid race grid, a vanilla grid with HasVan and aligned
                    // original vertices. Without them scale stays 1 and the island only
                    // translates.
                    if (bone < bones.Length && gf[bone] != null && gf[bone].Valid && gv != null && gv[bone] != null && gv[bone].HasVan && origV.Length == nv)
                    {
                        // The race radius is sampled at the current centroid mapped by nb, and the
                        // vanilla radius at the original centroid mapped by obp; the rad outputs
                        // are discarded.
                        GfCell(gf[bone], nb[bone].MultiplyPoint3x4(centroid), out float raceT, out float raceAng, out float rad);
                        GfCell(gv[bone], obp[bone].MultiplyPoint3x4(origCentroid), out float vanT, out float vanAng, out rad);
                        float raceR = GfSample(gf[bone].BodyR, raceT, raceAng);
                        float vanR = GfSample(gv[bone].BodyR, vanT, vanAng);
                        if (raceR > 1e-06f && vanR > 1e-06f)
                            scale = Mathf.Clamp(raceR * unitScale[bone] / (vanR * gv[bone].Unit), 0.5f, 2f);
                    }
                    // Each member's offset from the centroid is scaled uniformly and the island is
                    // moved by the mean displacement. Per-vertex displacements are dropped, so the
                    // island cannot stretch or tear.
                    foreach (int v in members) outV[v] = centroid + (verts[v] - centroid) * scale + meanDisp;
                    rigidIslands++;
                    rigidVerts += members.Count;
                }
                else
                {
                    clothComps++;
                    clothVerts += members.Count;
                    // A welded group belongs to exactly one component, so clothGroups holds no
                    // duplicates.
                    clothGroups.AddRange(compGroups[comp.Key]);
                    clothMembers.AddRange(members);
                }
            }

            if (clothGroups.Count > 0)
            {
                // Mean displacement per welded group.
                Vector3[] sum = new Vector3[ng];
                int[] cnt = new int[ng];
                foreach (int v in clothMembers)
                {
                    // Displacements are summed per welded group, so all copies of a seam vertex
                    // end up sharing one averaged offset.
                    sum[w[v]] += disp[v];
                    cnt[w[v]]++;
                }
                foreach (int g in clothGroups)
                    if (cnt[g] > 0) sum[g] /= cnt[g];

                // Laplacian smoothing over the welded adjacency.
                Vector3[] cur = sum;
                Vector3[] next = new Vector3[ng];
                // Each pass computes every next value from the previous pass's cur, so the result
                // does not depend on the order groups are visited. With zero iterations, cur keeps
                // the plain group means.
                for (int iter = 0; iter < RaceModel.GfCohIter; iter++)
                {
                    foreach (int g in clothGroups)
                    {
                        HashSet<int> nbrs = adj[g];
                        if (nbrs == null || nbrs.Count == 0)
                        {
                            next[g] = cur[g];
                        }
                        else
                        {
                            Vector3 avg = Vector3.zero;
                            foreach (int o in nbrs) avg += cur[o];
                            avg /= nbrs.Count;
                            // Each group moves a fraction lambda towards its neighbours' mean. For
                            // example, with a lambda of 0.5, cur (2,0,0) and a neighbour mean of
                            // zero give (1,0,0).
                            next[g] = cur[g] + RaceModel.GfCohLambda * (avg - cur[g]);
                        }
                    }
                    // The buffers swap so cur holds the newest values. Copying them into next
                    // keeps both buffers equal for cloth groups before the next pass.
                    Vector3[] swap = cur;
                    cur = next;
                    next = swap;
                    foreach (int g in clothGroups) next[g] = cur[g];
                }

                // Floor: push cloth vertices that sit inside the race body out along the bone's radial direction.
                int pushed = 0;
                float maxPush = 0f;
                foreach (int v in clothMembers)
                {
                    // The starting point is the carried vertex plus its group's smoothed offset,
                    // not its own fitted offset.
                    Vector3 p = verts[v] + cur[w[v]];
                    int bone = bw[v].boneIndex0;
                    if (bone < bones.Length && gf[bone] != null && gf[bone].Valid)
                    {
                        GfBone gb = gf[bone];
                        Vector3 local = nb[bone].MultiplyPoint3x4(p);
                        GfCell(gb, local, out float t01, out float ang, out float rad);
                        // Points past either end of the bone, or lying on its axis, are not
                        // pushed; a zero radial distance has no direction to push along.
                        if (t01 >= 0f && t01 < 1f && rad > 1e-06f)
                        {
                            // cmPerBone converts bone-local lengths into centimetres.
                            float cmPerBone = 100f * unitScale[bone];
                            // gap is how far the point sits inside the surface radius (BodyRHi
                            // when present, else BodyR), in cm, plus the GfRaceFloorCm margin. For
                            // example, surface 0.05, rad 0.04 and unitScale 1 give 1 cm plus that
                            // margin.
                            float gap = ((gb.BodyRHi != null ? GfSample(gb.BodyRHi, t01, ang) : GfSample(gb.BodyR, t01, ang)) - rad) * cmPerBone
                                + RaceModel.GfRaceFloorCm;
                            if (gap > 0f)
                            {
                                float push = Mathf.Min(gap, RaceModel.GfCohFloorCapCm);
                                // Subtracting the along-axis part leaves the direction from the
                                // bone axis out to the point.
                                Vector3 radial = local - Vector3.Dot(local, gb.Axis) * gb.Axis;
                                // The capped push in centimetres is converted back to bone units
                                // before the point returns to mesh space through bind.
                                Vector3 moved = local + radial.normalized * (push / cmPerBone);
                                p = bind[bone].MultiplyPoint3x4(moved);
                                pushed++;
                                maxPush = Mathf.Max(maxPush, push);
                            }
                        }
                    }
                    // Cloth vertices that are not pushed still take their smoothed position.
                    outV[v] = p;
                }
                RaceModel.GfRayLog.Add("gfcoh " + (m_race ?? "?") + " " + r.name + ": " + ng + " welded of " + nv + " vertices, "
                    + compOf.Count + " components; rigid islands " + rigidIslands + " (" + rigidVerts + " vertices), cloth components "
                    + clothComps + " (" + clothVerts + " vertices), floor pushed " + pushed + " (max " + maxPush.ToString("0.0") + " cm)");
            }
            else
            {
                RaceModel.GfRayLog.Add("gfcoh " + (m_race ?? "?") + " " + r.name + ": " + compOf.Count + " components; rigid islands "
                    + rigidIslands + " (" + rigidVerts + " vertices), no cloth component");
            }
            // The "final" stage logs the same statistics after rigid islands and cloth have been
            // written.
            GfEdgeLog(r, orig, verts, outV, bones, bw, gf, gv, nb, unitScale, "final", rigidIslands, rigidVerts);
        }

        /// <summary>
        /// Logs edge-length statistics of the carried and the fitted mesh, overall and per bone group, together with the
        /// race/vanilla body radius ratio of each group.
        /// </summary>
        private void GfEdgeLog(SkinnedMeshRenderer r, Mesh orig, Vector3[] verts, Vector3[] outV, Transform[] bones, BoneWeight[] bw,
            GfBone[] gf, GfBone[] gv, Matrix4x4[] nb, float[] unitScale, string stage, int rigid, int rigidVerts)
        {
            // This repeats the same cm-per-unit conversion used by the fitting pass.
            float cmPer = GfCmPerUnit(bones, bw, nb, unitScale, verts.Length);
            int[] tris = orig.triangles;
            var ratioByGroup = new Dictionary<string, List<float>>();
            var carried = new List<float>();
            var fitted = new List<float>();
            string[] groupOf = new string[verts.Length];
            var bodyRatio = new Dictionary<string, List<float>>();

            for (int v = 0; v < verts.Length; v++)
            {
                int bone = bw[v].boneIndex0;
                // A vertex is grouped by its first-slot bone name. A bone index out of range, a
                // missing bone or a null group all become "none".
                groupOf[v] = bone < bones.Length && bones[bone] != null ? RaceModel.GfGroup(bones[bone].name) : "none";
                if (groupOf[v] == null) groupOf[v] = "none";
                // The ratio is added once per vertex, so bones that carry more vertices weigh more
                // in a group's median.
                if (bone < bones.Length && gf[bone] != null && gf[bone].Valid && gv != null && gv[bone] != null && gv[bone].HasVan)
                {
                    var raceCells = new List<float>();
                    var vanCells = new List<float>();
                    // All 48 cells of each bone's 6 x 8 grid go into the medians.
                    for (int row = 0; row < 6; row++)
                    {
                        for (int col = 0; col < 8; col++)
                        {
                            raceCells.Add(gf[bone].BodyR[row, col]);
                            vanCells.Add(gv[bone].BodyR[row, col]);
                        }
                    }
                    // Each median is scaled by its own unit factor, Unit for vanilla and unitScale
                    // for race, before the ratio is taken. A near-zero vanilla median is skipped.
                    float vanMed = Pct(vanCells, 0.5f) * gv[bone].Unit;
                    if (vanMed > 1e-06f)
                    {
                        if (!bodyRatio.TryGetValue(groupOf[v], out var list)) bodyRatio[groupOf[v]] = list = new List<float>();
                        list.Add(Pct(raceCells, 0.5f) * unitScale[bone] / vanMed);
                    }
                }
            }

            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int u = tris[t + k];
                    int v = tris[t + (k + 1) % 3];
                    float restLen = (verts[u] - verts[v]).magnitude;
                    // Edges shorter than 0.0001 mesh units are skipped; this drops welded seam
                    // edges and avoids dividing by zero in the ratio.
                    if (restLen < 0.0001f) continue;
                    float fitLen = (outV[u] - outV[v]).magnitude;
                    carried.Add(restLen * cmPer);
                    fitted.Add(fitLen * cmPer);
                    // Each edge is filed under the group of its first corner. An edge shared by
                    // two triangles is counted twice.
                    if (!ratioByGroup.TryGetValue(groupOf[u], out var list)) ratioByGroup[groupOf[u]] = list = new List<float>();
                    // A ratio above 1 means the fitted edge is longer than the carried one.
                    list.Add(fitLen / restLen);
                }
            }

            RaceModel.GfRayLog.Add("gfedge " + stage + " " + (m_race ?? "?") + " " + r.name + " (coherent " + RaceModel.GfCoherent
                + "): edge cm p50 carried " + Pct(carried, 0.5f).ToString("0.0") + " -> fitted " + Pct(fitted, 0.5f).ToString("0.0")
                + ", rigid islands " + rigid + " (" + rigidVerts + " vertices)");
            foreach (var group in ratioByGroup.OrderBy(x => x.Key))
            {
                // Groups with no body ratio report NaN.
                float body = bodyRatio.TryGetValue(group.Key, out var bodyList) ? Pct(bodyList, 0.5f) : float.NaN;
                float p95 = Pct(group.Value, 0.95f);
                RaceModel.GfRayLog.Add("gfedge " + stage + " " + (m_race ?? "?") + " " + r.name + " group " + group.Key + ": n "
                    + group.Value.Count + " ratio p50 " + Pct(group.Value, 0.5f).ToString("0.00") + " p95 " + p95.ToString("0.00")
                    + " body radius ratio " + body.ToString("0.00") + " p95/body " + (p95 / body).ToString("0.00"));
            }
        }

        /// <summary>
        /// Point sets are kept only when ray mode is on and either diagnostics or local sampling
        /// will read them.
        /// </summary>
        private static bool GfKeepPts => RaceModel.GfRay && (RaceModel.GfRayDiag || RaceModel.GfRayLocal);

        /// <summary>Per-cell sample counts, maxima and 10th percentiles of a bone's 6 x 8 radius grid.</summary>
        private static void GfCellStats(GfBone g, List<float>[,] cells)
        {
            // The point set is created if missing, and all statistics are reset on each call.
            GfPts pts = g.P ?? (g.P = new GfPts());
            int rows = 6;
            int cols = 8;
            pts.CN = new int[rows, cols];
            pts.CMax = new float[rows, cols];
            pts.CP10 = new float[rows, cols];
            pts.Meas = 0;
            pts.Filled = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    List<float> cell = cells[row, col];
                    pts.CN[row, col] = cell != null ? cell.Count : 0;
                    // Cells with at least three samples count as measured. All others are counted
                    // as Filled and keep zero max and p10.
                    if (cell != null && cell.Count >= 3)
                    {
                        pts.Meas++;
                        pts.CMax[row, col] = cell.Max();
                        // Pct is handed a copy, so the cell's own list is left as it is.
                        pts.CP10[row, col] = Pct(new List<float>(cell), 0.1f);
                    }
                    else
                    {
                        pts.Filled++;
                    }
                }
            }
        }

        /// <summary>
        /// Largest sampled radius within a window around (t01, ang), from the bone's own points or, with <paramref name="other"/>,
        /// from other groups' points no further out than <paramref name="ownGrid"/> + <paramref name="otherMax"/>.
        /// </summary>
        private static float GfLocalR(GfBone g, float t01, float ang, float win, out int n, out string othGroup, bool other = false,
            float ownGrid = 0f, float otherMax = 0f, bool noHead = false)
        {
            n = 0;
            othGroup = null;
            GfPts pts = g.P;
            if (pts == null) return float.NaN;

            // halfT converts the centimetre window into a span along the bone. For example, win
            // 0.03 and Len 0.3 give halfT of about 0.067, so t01 0.5 searches slabs 13 to 18 of
            // 32.
            float halfT = win / (1.5f * Mathf.Max(1e-05f, g.Len));
            float best = float.NaN;
            int slabLo = Mathf.Clamp((int)((t01 - halfT) * 32f), 0, 31);
            int slabHi = Mathf.Clamp((int)((t01 + halfT) * 32f), 0, 31);
            // A window lying wholly outside [0, 1) finds nothing and returns NaN with n 0.
            if (t01 + halfT < 0f || t01 - halfT >= 1f) return float.NaN;

            for (int s = slabLo; s <= slabHi; s++)
            {
                List<Vector3> slab = other ? pts.Oth[s] : pts.Slab[s];
                if (slab == null) continue;
                for (int i = 0; i < slab.Count; i++)
                {
                    Vector3 pt = slab[i];
                    // Each point stores t along the bone in x, angle in y and radius in z, the
                    // same order GfDensify adds them.
                    if (Mathf.Abs(pt.x - t01) > halfT) continue;
                    float dAng = Mathf.Abs(pt.y - ang);
                    // The angle difference wraps around so it never exceeds pi.
                    if (dAng > Mathf.PI) dAng = 2f * Mathf.PI - dAng;
                    // A point must lie within win along the arc at its own radius and within 0.9
                    // radians of the query angle.
                    if (dAng * pt.z > win || dAng > 0.9f) continue;
                    // Points from other groups count only when their radius is at most ownGrid +
                    // otherMax, and head points are dropped when noHead is set.
                    if (other && (pt.z > ownGrid + otherMax || (noHead && pts.OthG[s][i] == "head"))) continue;
                    n++;
                    // n counts every point that passes, but only the largest radius is returned,
                    // along with that point's group when other is set.
                    if (float.IsNaN(best) || pt.z > best)
                    {
                        best = pt.z;
                        if (other) othGroup = pts.OthG[s][i];
                    }
                }
            }
            return best;
        }

        /// <summary>Adds interior sample points of the group's large triangles (bone space) to the bone's point set.</summary>
        private static void GfDensify(GfBone g, Matrix4x4 B, Vector3[] verts, int[] tris, string[] grpOf, string grp, float spacing)
        {
            // The point set is created on demand and grows across calls; nothing here clears it.
            if (tris == null || g == null) return;
            GfPts pts = g.P ?? (g.P = new GfPts());
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int ia = tris[t];
                int ib = tris[t + 1];
                int ic = tris[t + 2];
                // Only triangles whose three corners all belong to grp are sampled.
                if (grpOf[ia] != grp || grpOf[ib] != grp || grpOf[ic] != grp) continue;
                Vector3 pa = B.MultiplyPoint3x4(verts[ia]);
                Vector3 pb = B.MultiplyPoint3x4(verts[ib]);
                Vector3 pc = B.MultiplyPoint3x4(verts[ic]);
                float longest = Mathf.Max((pa - pb).magnitude, (pb - pc).magnitude, (pc - pa).magnitude);
                // The subdivision count follows the longest edge in bone space and is capped at 8.
                // Triangles no longer than spacing add nothing.
                int steps = Mathf.Min(8, Mathf.CeilToInt(longest / spacing));
                if (steps <= 1) continue;
                // Points sit on a barycentric lattice with i + j + k = steps, skipping the three
                // corners. For example, steps 3 adds 7 of the 10 lattice points, including points
                // along the edges.
                for (int i = 0; i <= steps; i++)
                {
                    for (int j = 0; j <= steps - i; j++)
                    {
                        int k = steps - i - j;
                        if (i == steps || j == steps || k == steps) continue;
                        Vector3 q = (pa * i + pb * j + pc * k) / steps;
                        GfCell(g, q, out float t01, out float ang, out float rad);
                        // Only points that fall within the bone's length span are added.
                        if (t01 >= 0f && t01 < 1f) pts.Add(t01, ang, rad);
                    }
                }
            }
        }

        /// <summary>
        /// This takes its own points within the window, then twice the window if none were found.
        /// Other groups' points replace that result when they are larger or own points are empty,
        /// capped at the own radius (or the grid radius) plus GfRayOtherCm, with head points
        /// excluded.
        /// </summary>
        private static float GfSurfOne(GfBone g, float t01, float ang, float win, float cmPer, out int n)
        {
            float r = GfLocalR(g, t01, ang, win, out n, out string othGroup, false, 0f, 0f, false);
            if (n == 0) r = GfLocalR(g, t01, ang, 2f * win, out n, out othGroup, false, 0f, 0f, false);
            if (RaceModel.GfRayOtherCm > 0f)
            {
                float otherR = GfLocalR(g, t01, ang, win, out int nOther, out othGroup, true, n > 0 ? r : GfSample(g.BodyR, t01, ang),
                    RaceModel.GfRayOtherCm / cmPer, true);
                if (nOther > 0 && (n == 0 || otherR > r))
                {
                    r = otherR;
                    n += nOther;
                }
            }
            return r;
        }

        /// <summary>
        /// Local radii are used only when both race and vanilla windows find points; otherwise both
        /// come from the grids, so the pair always shares one source.
        /// </summary>
        private static void GfSurfPair(GfBone g, float t01, float ang, GfBone gv, float vt, float va, float cmPer,
            out float raceR, out float vanR, out bool local)
        {
            local = false;
            if (RaceModel.GfRayLocal && g.P != null && gv.P != null)
            {
                float win = RaceModel.GfRayWindowCm / cmPer;
                float race = GfSurfOne(g, t01, ang, win, cmPer, out int nRace);
                float van = GfSurfOne(gv, vt, va, win, cmPer, out int nVan);
                if (nRace > 0 && nVan > 0)
                {
                    raceR = race;
                    vanR = van;
                    local = true;
                    return;
                }
            }
            raceR = GfSample(g.BodyR, t01, ang);
            vanR = GfSample(gv.BodyR, vt, va);
        }

        /// <summary>
        /// This works like GfSurfOne, except other-group points are capped relative to the grid
        /// radius and head points are allowed. fromGrid stays true whenever no point was found.
        /// </summary>
        private static float GfSurfR(GfBone g, float t01, float ang, float cmPer, out bool fromGrid)
        {
            float grid = GfSample(g.BodyR, t01, ang);
            fromGrid = true;
            if (!RaceModel.GfRayLocal || g.P == null) return grid;

            float win = RaceModel.GfRayWindowCm / cmPer;
            float r = GfLocalR(g, t01, ang, win, out int n, out string othGroup, false, 0f, 0f, false);
            if (n == 0) r = GfLocalR(g, t01, ang, 2f * win, out n, out othGroup, false, 0f, 0f, false);
            if (RaceModel.GfRayOtherCm > 0f)
            {
                float otherR = GfLocalR(g, t01, ang, win, out int nOther, out othGroup, true, grid, RaceModel.GfRayOtherCm / cmPer, false);
                if (nOther > 0 && (n == 0 || otherR > r))
                {
                    r = otherR;
                    n += nOther;
                }
            }
            if (n == 0) return grid;
            fromGrid = false;
            return r;
        }

        private static void GfDiagAdd(GfDiag dg, int bi, int k, GfBone g, GfBone gvb, float t01, float ang, float vt, float va, float vr,
            float usedR, float usedVanR, float cv, float dd, bool floor, bool carry, float rf, float cmPer, bool local)
        {
            // Each sample is counted as exactly one of carry, floor or ray, with carry checked
            // first.
            GfDiagBone db = dg.B[bi] ?? (dg.B[bi] = new GfDiagBone());
            db.N++;
            if (local) db.Local++;
            if (carry) db.Carry++;
            else if (floor) db.Floor++;
            else db.Ray++;
            // Only calls with k of 0 go on to the detailed statistics, which are counted in Dom.
            if (k != 0) return;

            db.Dom++;
            if (t01 < 0f || t01 >= 1f) db.TOut++;
            db.Cv.Add(cv);
            if (carry) return;
            db.Dd.Add(dd);

            // Diagnostics use a fixed 3 cm window, regardless of the configured one.
            float win = 3f / cmPer;
            float raceLocal = GfLocalR(g, t01, ang, win, out int nRace, out string othGroup, false, 0f, 0f, false);
            float vanLocal = GfLocalR(gvb, vt, va, win, out int nVan, out othGroup, false, 0f, 0f, false);
            if (nRace == 0) db.WinEmptyRace++;
            else db.GridErrRace.Add((GfSample(g.BodyR, t01, ang) - raceLocal) * cmPer);
            if (nVan == 0) db.WinEmptyVan++;
            else db.GridErrVan.Add((GfSample(gvb.BodyR, vt, va) - vanLocal) * cmPer);
            if (nRace > 0 && nVan > 0)
            {
                // These are rf and vr measured from the local sampled surface, in centimetres.
                // AddErr records how much the race value exceeds the vanilla one.
                float trueRace = (rf - raceLocal) * cmPer;
                float trueVan = (vr - vanLocal) * cmPer;
                db.TrueRace.Add(trueRace);
                db.TrueVan.Add(trueVan);
                db.AddErr.Add(trueRace - trueVan);
            }

            // A very large ownGrid with zero otherMax means other-group points are accepted at any
            // radius.
            float otherR = GfLocalR(g, t01, ang, win, out int nOther, out string otherGroup, true, 8.5070587e+37f, 0f, false);
            // Only other-group points that stick out past rf by under 15 cm are recorded, keyed by
            // their group.
            if (nOther > 0 && otherR > rf && (otherR - rf) * cmPer < 15f)
            {
                if (!db.OthPoke.TryGetValue(otherGroup, out var list)) db.OthPoke[otherGroup] = list = new List<float>();
                list.Add((otherR - rf) * cmPer);
            }
        }

        /// <summary>p5/p50/p95 of a list as text, "-" when empty.</summary>
        private static string GfP(List<float> l)
        {
            // An empty list prints "-". Otherwise the list is copied once and used for all three
            // percentiles, printed with invariant culture so the decimal point does not depend on
            // locale.
            if (l.Count == 0) return "-";
            var copy = new List<float>(l);
            return Pct(copy, 0.05f).ToString("0.0", CultureInfo.InvariantCulture) + "/"
                + Pct(copy, 0.5f).ToString("0.0", CultureInfo.InvariantCulture) + "/"
                + Pct(copy, 0.95f).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
