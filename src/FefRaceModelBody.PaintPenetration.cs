/*
 * Builds text diagnostics on how the race body and its paint overlay mesh, the renderer named
 * FEF_Skin, fit together. Each report is written to a file under the BepInEx root and also
 * returned as one line with " || " between rows. FitTracePaintRough works in mesh space: it groups
 * vertices by PrRegion, reads the per-triangle build maps m_dbgState and m_dbgWhy left by an
 * earlier equip, and counts stretched paint edges. FitTracePen bakes meshes to world space with
 * PenSkinWorld, then measures either the signed distance of other clothing meshes to the body or
 * the UV density and anisotropy of the paint. Both summarise sorted samples through PenPct.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns a "FAIL ..." string instead of a report when the race body or a readable
        /// FEF_Skin under the player is missing, or when the paint lacks one bone weight per
        /// vertex. The optional third argument labels the report and its file name and defaults to
        /// "t".
        /// </summary>
        public string FitTracePaintRough(string[] a, Player p)
        {
            string label = a.Length > 2 ? a[2] : "t";
            System.Globalization.CultureInfo cu = System.Globalization.CultureInfo.InvariantCulture;
            SkinnedMeshRenderer body = RaceBodyRenderer();
            // The paint is searched under the player, inactive children included, and must have a
            // readable mesh.
            SkinnedMeshRenderer skin = p.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(
                x => x.name == "FEF_Skin" && x.sharedMesh != null && x.sharedMesh.isReadable);
            if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable)
            {
                return "FAIL no readable race body";
            }
            if (skin == null)
            {
                return "FAIL no readable FEF_Skin";
            }
            Mesh bm = body.sharedMesh;
            Vector3[] bv = bm.vertices;
            int[] bt = bm.triangles;
            BoneWeight[] bw = bm.boneWeights;
            Matrix4x4[] bb = bm.bindposes;
            Transform[] bb2 = body.bones;
            // Scale of the first bone that has both a transform and a bindpose, taken as the
            // length of its bone-times-bindpose matrix applied to the up axis, and used to turn
            // mesh units into world units. With a bone scale of 0.01, a median edge of 0.02 mesh
            // units prints as 0.02 * 0.01 * 100 = 0.02 cm. The 1e-6 floor keeps it above zero, and
            // it stays 1 when no bone qualifies.
            float unit = 1f;
            for (int i = 0; i < bb2.Length; i++)
            {
                if (bb2[i] != null && i < bb.Length)
                {
                    const float FPad = 1e-6f;
                    Matrix4x4 scl = bb2[i].localToWorldMatrix * bb[i];
                    Vector3 col = scl.MultiplyVector(Vector3.up);
                    unit = Mathf.Max(FPad, col.magnitude);
                    break;
                }
            }
            Mesh m = skin.sharedMesh;
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            BoneWeight[] bw2 = m.boneWeights;
            // Every later region lookup indexes bw2 by vertex, so a weight array of any other
            // length stops the report here.
            if (bw2.Length != v.Length)
            {
                return "FAIL paint has no bone weights";
            }
            // The envelope pass count shown is PaintSmoothPasses when positive, otherwise 8 when
            // the PaintSmooth switch is on for the current fit key, otherwise 0.
            StringBuilder sb = new StringBuilder(
                "paintrough " + label + " " + FitKeyNow +
                ": envelope " + (RaceModel.PaintSmoothPasses > 0 ? RaceModel.PaintSmoothPasses : (RaceModel.FitFor(FitSw.PaintSmooth, FitKeyNow) ? 8 : 0)) +
                " passes; race verts " + bv.Length + " tris " + (bt.Length / 3) + "; paint verts " + v.Length + " tris " +
                (t.Length / 3) + "; unit " + unit.ToString("0.000", cu) + "\n");
            // Fixed report order of regions; any name PrRegion returns outside this list is never
            // printed in any section.
            string[] regs = { "chest", "collar", "shoulder", "neck", "arm", "hips", "leg", "other" };
            // Roughness per vertex from PrRough with 3 passes, computed the same way for paint and
            // body so the two columns compare.
            float[] prb = PrRough(v, t, unit, 3);
            float[] brb = PrRough(bv, bt, unit, 3);
            sb.Append("1 ROUGH BASE (cm from own 3-pass smoothed position; paint | race body)\n");
            foreach (string rg in regs)
            {
                List<float> pe = new List<float>();
                List<float> be2 = new List<float>();
                // The paint weights are resolved against the race body's bone array bb2, as are
                // the body's own weights in the next loop.
                for (int i = 0; i < v.Length; i++)
                {
                    if (PrRegion(bw2[i], bb2) == rg)
                    {
                        pe.Add(prb[i]);
                    }
                }
                for (int i = 0; i < bv.Length; i++)
                {
                    if (PrRegion(bw[i], bb2) == rg)
                    {
                        be2.Add(brb[i]);
                    }
                }
                // Regions with no vertex in either mesh are skipped; when only one side is empty
                // that side prints "-".
                if (pe.Count == 0 && be2.Count == 0)
                {
                    continue;
                }
                // Sorting is required: PenPct reads by rank and the max is taken as the last
                // element.
                pe.Sort(); be2.Sort();
                Func<List<float>, string> fmt = l => l.Count == 0 ? "-" : "n " + l.Count +
                    " p50 " + PenPct(l, 0.5f).ToString("0.00", cu) + " p90 " + PenPct(l, 0.9f).ToString("0.00", cu) +
                    " max " + l[l.Count - 1].ToString("0.0", cu) + " over1cm " + l.Count(x => x > 1f);
                sb.Append("  ").Append(rg).Append(": paint ").Append(fmt(pe)).Append(" | body ").Append(fmt(be2)).Append('\n');
            }
            sb.Append(
                "2 BUILD STATE of race triangles by region (state 0 not placed, 1 bare, 2 painted, 3 filled; " +
                "bare by reason; needs fittrace on before the equip)\n");
            // The maps are only read when they were filled for this race mesh, with one m_dbgRtri
            // entry per triangle index, so a mesh with 300 indices needs a length of 300.
            if (m_dbgState == null || m_dbgRtri == null || m_dbgRtri.Length != bt.Length)
            {
                sb.Append("  no triangle map (fittrace on was not set at the equip)\n");
            }
            else
            {
                // Names for reason codes 0 to 6; codes of 7 and above are clamped into slot 7,
                // which is counted but never printed.
                string[] why = { "-", "seam", "texel", "stretched", "shard", "foot", "tail" };
                foreach (string rg in regs)
                {
                    int[] cntl = new int[4];
                    int[] wyl = new int[8];
                    int tri = 0;
                    for (int x = 0; x < bt.Length / 3; x++)
                    {
                        // A triangle takes the region of its first vertex.
                        if (PrRegion(bw[bt[x * 3]], bb2) != rg)
                        {
                            continue;
                        }
                        tri++;
                        // The state value indexes cntl directly, so it must lie in 0 to 3.
                        cntl[m_dbgState[x]]++;
                        // Reasons are tallied only for bare triangles, state 1.
                        if (m_dbgState[x] == 1)
                        {
                            wyl[Mathf.Min(m_dbgWhy[x], 7)]++;
                        }
                    }
                    if (tri == 0)
                    {
                        continue;
                    }
                    sb.Append("  ").Append(rg).Append(": tris ").Append(tri).Append(" notplaced ").Append(cntl[0])
                        .Append(" bare ").Append(cntl[1]).Append(" painted ").Append(cntl[2]).Append(" filled ").Append(cntl[3]).Append(" | bare by reason");
                    for (int x = 0; x < 7; x++)
                    {
                        if (wyl[x] > 0)
                        {
                            sb.Append(' ').Append(why[x]).Append('=').Append(wyl[x]);
                        }
                    }
                    sb.Append('\n');
                }
            }
            sb.Append("  build counters: ").Append(RaceModel.LastSpeckle).Append("\n  placement: ")
                .Append(RaceModel.LastPlace).Append('\n');
            List<float> bel = new List<float>();
            // Collects every race body edge length in mesh space, once per triangle, so an edge
            // shared by two triangles is sampled twice.
            for (int tr = 0; tr + 2 < bt.Length; tr += 3)
            {
                for (int c = 0; c < 3; c++)
                {
                    bel.Add((bv[bt[tr + c]] - bv[bt[tr + (c + 1) % 3]]).magnitude);
                }
            }
            bel.Sort();
            // Median by the upper middle element: with 6 lengths it takes index 3.
            float medbe = bel[bel.Count / 2];
            sb.Append("3 STRETCHED PAINT EDGES (longer than 3x the race body median edge " +
                (medbe * unit * 100f).ToString("0.00", cu) + " cm), per region of the edge's first vertex\n");
            Dictionary<string, int[]> sce = new Dictionary<string, int[]>();
            // Paint edge lengths are raw paint mesh-space distances compared directly with the
            // race median; an edge of 7 times the median counts in both over3x and over6x.
            for (int tr = 0; tr + 2 < t.Length; tr += 3)
            {
                for (int c = 0; c < 3; c++)
                {
                    int va = t[tr + c];
                    int vb = t[tr + (c + 1) % 3];
                    // Each edge goes to the region of its first vertex in triangle winding order.
                    string rg2 = PrRegion(bw2[va], bb2);
                    if (!sce.TryGetValue(rg2, out int[] rec))
                    {
                        // rec holds the total edges, the edges over 3x and the edges over 6x.
                        sce[rg2] = rec = new int[3];
                    }
                    float d = (v[va] - v[vb]).magnitude;
                    rec[0]++;
                    if (d > 3f * medbe)
                    {
                        rec[1]++;
                    }
                    if (d > 6f * medbe)
                    {
                        rec[2]++;
                    }
                }
            }
            foreach (string rg in regs)
            {
                if (sce.TryGetValue(rg, out int[] rec))
                {
                    sb.Append("  ").Append(rg).Append(": edges ").Append(rec[0]).Append(" over3x ").Append(rec[1])
                        .Append(" over6x ").Append(rec[2]).Append('\n');
                }
            }
            // A failed write is ignored, so the report is still returned.
            try
            {
                File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-paintrough-" + label + ".txt"),
                    sb.ToString());
            }
            catch (Exception) { /* diagnostic */ }
            // Newlines become " || " so the whole report fits on one line.
            return sb.ToString().Replace("\n", " || ");
        }
        // Bakes the skinned vertices to world space on the CPU.
        private static Vector3[] PenSkinWorld(SkinnedMeshRenderer r, Mesh m)
        {
            Vector3[] v = m.vertices;
            BoneWeight[] bw = m.boneWeights;
            Transform[] bb = r.bones;
            Matrix4x4[] bp = m.bindposes;
            // One skinning matrix per bone, bone transform times bindpose; a missing bone falls
            // back to the renderer's own transform.
            Matrix4x4[] mtx = new Matrix4x4[bb.Length];
            for (int b = 0; b < bb.Length; b++)
            {
                mtx[b] = bb[b] != null ? bb[b].localToWorldMatrix * bp[b] : r.transform.localToWorldMatrix;
            }
            Vector3[] w = new Vector3[v.Length];
            // Linear blend skinning: each influence with positive weight adds its transformed
            // point scaled by its weight, so weights 0.75 and 0.25 give three quarters of the
            // first bone's result plus one quarter of the second's. Weights are used as stored,
            // without renormalising.
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight q = bw[i];
                Vector3 p = Vector3.zero;
                if (q.weight0 > 0f) { p += mtx[q.boneIndex0].MultiplyPoint3x4(v[i]) * q.weight0; }
                if (q.weight1 > 0f) { p += mtx[q.boneIndex1].MultiplyPoint3x4(v[i]) * q.weight1; }
                if (q.weight2 > 0f) { p += mtx[q.boneIndex2].MultiplyPoint3x4(v[i]) * q.weight2; }
                if (q.weight3 > 0f) { p += mtx[q.boneIndex3].MultiplyPoint3x4(v[i]) * q.weight3; }
                w[i] = p;
            }
            return w;
        }
        /// <summary>
        /// Percentile of an ascending list, with the rank rounded down: for 11 items and f 0.9 it
        /// returns index 9, and f 1 returns the last item. An empty list gives NaN.
        /// </summary>
        private static float PenPct(List<float> s, float f)
        {
            return s.Count == 0 ? float.NaN : s[Mathf.Clamp((int)(f * (s.Count - 1)), 0, s.Count - 1)];
        }
        /// <summary>
        /// a[1] selects the mode and must exist: "pen" measures every other readable skinned mesh
        /// on the player against the race body, and any other value measures the paint on the drawn
        /// instance m_inst. a[2] labels the file, and a[3], when given, keeps only renderers whose
        /// name or mesh name contains it, ignoring case.
        /// </summary>
        public string FitTracePen(string[] a, Player p)
        {
            System.Globalization.CultureInfo cu = System.Globalization.CultureInfo.InvariantCulture;
            string mode = a[1];
            string label = a.Length > 2 ? a[2] : "t";
            string only = a.Length > 3 ? a[3] : "";
            SkinnedMeshRenderer body = RaceBodyRenderer();
            if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable)
            {
                return "FAIL no readable race body";
            }
            StringBuilder sb = new StringBuilder(
                "body " + body.name + " verts " + body.sharedMesh.vertexCount + " model " + FitKeyNow + "\n");
            if (mode == "pen")
            {
                // Signed distance of each paint vertex to the race body, in cm along the body's vertex
                // normal, plus a per paint bone family read. Negative is paint inside the body.
                Vector3[] rv = PenSkinWorld(body, body.sharedMesh);
                int[] rt = body.sharedMesh.triangles;
                // Vertex normals are sums of unnormalised face cross products, so larger faces
                // weigh more; a vertex with zero summed area gets up as its normal.
                Vector3[] rn = new Vector3[rv.Length];
                for (int i = 0; i < rt.Length; i += 3)
                {
                    Vector3 g = Vector3.Cross(rv[rt[i + 1]] - rv[rt[i]], rv[rt[i + 2]] - rv[rt[i]]);
                    rn[rt[i]] += g; rn[rt[i + 1]] += g; rn[rt[i + 2]] += g;
                }
                for (int i = 0; i < rn.Length; i++)
                {
                    rn[i] = rn[i].sqrMagnitude > 0f ? rn[i].normalized : Vector3.up;
                }
                foreach (SkinnedMeshRenderer cr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Every renderer is listed, including those skipped below, so a filtered mesh
                    // can be told apart from one that is absent.
                    sb.Append("  [renderer ").Append(cr.name).Append(" mesh ").Append(cr.sharedMesh != null ? cr.sharedMesh.name : "-")
                        .Append(" readable ").Append(cr.sharedMesh != null && cr.sharedMesh.isReadable)
                        .Append(" active ").Append(cr.gameObject.activeInHierarchy)
                        .Append(" enabled ").Append(cr.enabled).Append("]\n");
                    // Skips the race body itself, meshes that can't be read, and wing pieces.
                    if (cr == body || cr.sharedMesh == null || !cr.sharedMesh.isReadable || RaceModel.IsWingPiece(cr.name))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(only) && cr.sharedMesh.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0 &&
                        cr.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    Mesh cm = cr.sharedMesh;
                    BoneWeight[] cbw = cm.boneWeights;
                    // PenSkinWorld needs one bone weight per vertex.
                    if (cbw == null || cbw.Length != cm.vertexCount)
                    {
                        continue;
                    }
                    Vector3[] cv = PenSkinWorld(cr, cm);
                    Dictionary<string, List<float>> fam = new Dictionary<string, List<float>>();
                    List<float> all = new List<float>();
                    for (int i = 0; i < cv.Length; i++)
                    {
                        // Vertices are grouped by the name of their first bone influence; an index
                        // outside the bone array or a missing bone gives "?".
                        int bi = cbw[i].boneIndex0;
                        string bn = bi >= 0 && bi < cr.bones.Length && cr.bones[bi] != null ? cr.bones[bi].name : "?";
                        // Finds the nearest race vertex by brute force over all of them, so the
                        // cost is paint vertices times body vertices.
                        float bd = float.MaxValue;
                        int idx = -1;
                        for (int j = 0; j < rv.Length; j++)
                        {
                            Vector3 d = rv[j] - cv[i];
                            float q = d.sqrMagnitude;
                            if (q < bd)
                            {
                                bd = q;
                                idx = j;
                            }
                        }
                        // Negative = inside the body, positive = outside.
                        float pen = Vector3.Dot(cv[i] - rv[idx], rn[idx]) * 100f;
                        // The offset from the nearest vertex is projected onto that vertex's
                        // normal and multiplied by 100, so a point 1 world unit per hundred along
                        // the normal reads 1.
                        all.Add(pen);
                        if (!fam.TryGetValue(bn, out List<float> l))
                        {
                            fam[bn] = l = new List<float>();
                        }
                        l.Add(pen);
                    }
                    all.Sort();
                    // Below 0 counts as inside, below -0.6 as behind the 0.6 cm paint named in the
                    // report, and below -2 as deep.
                    int inside = all.Count(x => x < 0f), clipping = all.Count(x => x < -0.6f),
                        deep = all.Count(x => x < -2f);
                    sb.Append("== ").Append(cr.name).Append(" mesh ").Append(cm.name).Append(" verts ").Append(cv.Length)
                        .Append(" | signed cm to body surface p5 ").Append(PenPct(all, 0.05f).ToString("0.0", cu))
                        .Append(" p50 ").Append(PenPct(all, 0.5f).ToString("0.0", cu))
                        .Append(" p95 ").Append(PenPct(all, 0.95f).ToString("0.0", cu))
                        .Append(" | inside ").Append(inside).Append(" (").Append((100f * inside / all.Count).ToString("0", cu))
                        .Append("%), behind the 0.6 cm paint ").Append(clipping)
                        .Append(", deeper than 2 cm ").Append(deep).Append('\n');
                    // Only the eight bone families with the most vertices are listed.
                    foreach (KeyValuePair<string, List<float>> kv in fam.OrderByDescending(x => x.Value.Count).Take(8))
                    {
                        kv.Value.Sort();
                        sb.Append("    ").Append(kv.Key).Append(" n ").Append(kv.Value.Count)
                            .Append(" p5 ").Append(PenPct(kv.Value, 0.05f).ToString("0.0", cu))
                            .Append(" p50 ").Append(PenPct(kv.Value, 0.5f).ToString("0.0", cu))
                            .Append(" p95 ").Append(PenPct(kv.Value, 0.95f).ToString("0.0", cu))
                            .Append(" in-body ").Append(kv.Value.Count(x => x < 0f)).Append('\n');
                    }
                }
            }
            else
            {
                // This mode reads the paint on m_inst, the drawn instance, not on the player.
                SkinnedMeshRenderer sk = m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(x => x.name == "FEF_Skin" && x.sharedMesh != null && x.sharedMesh.isReadable);
                if (sk == null)
                {
                    return "FAIL no readable FEF_Skin (no paint on this body)";
                }
                Mesh m = sk.sharedMesh;
                Vector3[] v = PenSkinWorld(sk, m);
                Vector2[] uv = m.uv;
                int[] t = m.triangles;
                BoneWeight[] bw = m.boneWeights;
                int n = v.Length;
                // UVs and weights are indexed per vertex below, so both must match the vertex
                // count.
                if (uv == null || uv.Length != n || bw == null || bw.Length != n)
                {
                    return "FAIL FEF_Skin uv/weights missing";
                }
                HashSet<long> ed = new HashSet<long>();
                List<float> all = new List<float>();
                List<KeyValuePair<float, string>> rows = new List<KeyValuePair<float, string>>();
                Dictionary<string, List<float>> byrg = new Dictionary<string, List<float>>();
                float maxspan = 0f;
                int spanbig = 0;
                for (int tr = 0; tr + 2 < t.Length; tr += 3)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int va = t[tr + c];
                        int vb = t[tr + (c + 1) % 3];
                        // Packs the smaller index into the high 32 bits and the larger into the
                        // low 32 bits, so edges 5-3 and 3-5 both give (3 << 32) | 5 and each
                        // shared edge is measured only once.
                        long key = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                        if (!ed.Add(key))
                        {
                            continue;
                        }
                        float len3 = (v[va] - v[vb]).magnitude;
                        // Edges shorter than 1e-4 world units are skipped, which keeps the rate
                        // from dividing by near zero.
                        if (len3 < 1e-4f)
                        {
                            continue;
                        }
                        float s5 = (uv[va] - uv[vb]).magnitude;
                        // UV distance per world unit: an edge of 0.02 spanning 0.01 in UV gives
                        // 0.5.
                        float rate = s5 / len3;
                        all.Add(rate);
                        string rg = PrRegion(bw[va], sk.bones);
                        if (!byrg.TryGetValue(rg, out List<float> rl))
                        {
                            byrg[rg] = rl = new List<float>();
                        }
                        rl.Add(rate);
                        rows.Add(new KeyValuePair<float, string>(rate, rg));
                        // Edges spanning more than 0.15 of UV space are counted, and the largest
                        // such span is kept.
                        if (s5 > 0.15f)
                        {
                            spanbig++;
                            maxspan = Mathf.Max(maxspan, s5);
                        }
                    }
                }
                List<float> ana = new List<float>();
                Dictionary<string, int[]> anr = new Dictionary<string, int[]>();
                // For each triangle the surface-to-UV map is expressed in a 2D frame on the
                // triangle, with e1 along p0 to p1 and nn perpendicular to it in the plane, so p1
                // sits at (u2, 0) and p2 at (x3, y3).
                for (int tr = 0; tr + 2 < t.Length; tr += 3)
                {
                    Vector3 p0 = v[t[tr]], p1 = v[t[tr + 1]], p2 = v[t[tr + 2]];
                    Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
                    float area2 = cross.magnitude;
                    if (area2 < 1e-9f)
                    {
                        continue;
                    }
                    Vector3 e1 = (p1 - p0).normalized;
                    Vector3 nn = Vector3.Cross(cross.normalized, e1);
                    float u2 = (p1 - p0).magnitude, x3 = Vector3.Dot(p2 - p0, e1), y3 = Vector3.Dot(p2 - p0, nn);
                    // Near-degenerate frames are skipped, since u2 and y3 are divisors below.
                    if (Mathf.Abs(y3) < 1e-7f || u2 < 1e-7f)
                    {
                        continue;
                    }
                    Vector2 d1 = uv[t[tr + 1]] - uv[t[tr]], d2 = uv[t[tr + 2]] - uv[t[tr]];
                    // xu and xv are the UV rates of change along e1 and nn; xv subtracts the part
                    // of d2 already explained by moving x3 along e1.
                    Vector2 xu = d1 / u2, xv = (d2 - xu * x3) / y3;
                    // E, F and G form the metric of the map, and K/2 ± root are its eigenvalues,
                    // the squared singular values. For xu (2, 0) and xv (0, 0.5): E 4, G 0.25, F
                    // 0, K 4.25, Delta 1, root 1.875, so sMax 2, sMin 0.5 and the ratio is 4. The
                    // 1e-12 floors keep sMin above zero.
                    float E = xu.sqrMagnitude, G = xv.sqrMagnitude, F = Vector2.Dot(xu, xv);
                    float K = E + G, Delta = E * G - F * F;
                    float root = Mathf.Sqrt(Mathf.Max(0f, K * K / 4f - Delta));
                    float sMax = Mathf.Sqrt(Mathf.Max(1e-12f, K / 2f + root));
                    float sMin = Mathf.Sqrt(Mathf.Max(1e-12f, K / 2f - root));
                    float ratio = sMax / sMin;
                    ana.Add(ratio);
                    // The region comes from the triangle's first vertex; ar counts triangles,
                    // those over 4:1 and those over 10:1.
                    string rg = PrRegion(bw[t[tr]], sk.bones);
                    if (!anr.TryGetValue(rg, out int[] ar))
                    {
                        anr[rg] = ar = new int[3];
                    }
                    ar[0]++;
                    if (ratio > 4f)
                    {
                        ar[1]++;
                    }
                    if (ratio > 10f)
                    {
                        ar[2]++;
                    }
                }
                ana.Sort();
                sb.Append("anisotropy (singular value ratio) tris ").Append(ana.Count)
                    .Append(" p50 ").Append(PenPct(ana, 0.5f).ToString("0.0", cu))
                    .Append(" p90 ").Append(PenPct(ana, 0.9f).ToString("0.0", cu))
                    .Append(" over 4:1 ").Append(ana.Count(x => x > 4f)).Append(" (")
                    .Append((100f * ana.Count(x => x > 4f) / Mathf.Max(1, ana.Count)).ToString("0", cu)).Append("%)")
                    .Append(" over 10:1 ").Append(ana.Count(x => x > 10f)).Append('\n');
                // Only the eight regions with the most measured triangles are listed.
                foreach (KeyValuePair<string, int[]> kv in anr.OrderByDescending(x => x.Value[0]).Take(8))
                {
                    sb.Append("    aniso ").Append(kv.Key).Append(" tris ").Append(kv.Value[0])
                        .Append(" over 4:1 ").Append(kv.Value[1]).Append(" (")
                        .Append((100f * kv.Value[1] / kv.Value[0]).ToString("0", cu)).Append("%)")
                        .Append(" over 10:1 ").Append(kv.Value[2]).Append('\n');
                }
                // The global median rate is the baseline for every stretch count, including the
                // per-region counts below.
                all.Sort();
                float med = PenPct(all, 0.5f);
                sb.Append("== FEF_Skin verts ").Append(n).Append(" tris ").Append(t.Length / 3).Append(" edges ").Append(all.Count)
                    .Append(" | uv per metre p50 ").Append(med.ToString("0.00", cu)).Append(" p95 ")
                    .Append(PenPct(all, 0.95f).ToString("0.00", cu)).Append(" p99 ").Append(PenPct(all, 0.99f).ToString("0.00", cu))
                    .Append(" max ").Append(PenPct(all, 1f).ToString("0.00", cu))
                    .Append(" | edges over 3x median ").Append(all.Count(x => x > 3f * med))
                    .Append(", uv span over 0.15: ").Append(spanbig).Append(" (max ").Append(maxspan.ToString("0.00", cu)).Append(")\n");
                // Up to twelve regions with the most edges are listed, each judged against the
                // global median rather than its own.
                foreach (KeyValuePair<string, List<float>> kv in byrg.OrderByDescending(x => x.Value.Count).Take(12))
                {
                    kv.Value.Sort();
                    int stretch = kv.Value.Count(x => x > 3f * med);
                    sb.Append("    ").Append(kv.Key).Append(" edges ").Append(kv.Value.Count)
                        .Append(" rate p50 ").Append(PenPct(kv.Value, 0.5f).ToString("0.00", cu))
                        .Append(" p95 ").Append(PenPct(kv.Value, 0.95f).ToString("0.00", cu))
                        .Append(" over 3x median ").Append(stretch).Append(" (")
                        .Append((100f * stretch / kv.Value.Count).ToString("0", cu)).Append("%)\n");
                }
                // Appends the last build's placement, speckle and skin summaries kept on
                // RaceModel.
                sb.Append("LastPlace: ").Append(RaceModel.LastPlace).Append("\nLastSpeckle: ")
                    .Append(RaceModel.LastSpeckle)
                    .Append("\nLastSkin: ").Append(RaceModel.LastSkin).Append('\n');
            }
            string r = sb.ToString();
            try
            {
                // The mode is part of the file name, so the two modes don't overwrite each other's
                // report under the same label.
                File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-pen-" + mode + "-" + label + ".txt"), r);
            }
            catch (Exception) { /* diagnostic */ }
            return r.Replace("\n", " || ");
        }
        /// <summary>
        /// Exposes the drawn instance m_inst, the object the paint mode of FitTracePen inspects.
        /// </summary>
        public GameObject DrawnInst()
        {
            return m_inst;
        }
        public SkinnedMeshRenderer DrawnVanilla()
        {
            return m_body;
        }
    }
}
