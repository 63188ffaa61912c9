/*
 * Builds a text report on how the FEF_Skin paint mesh sits against the race body mesh and writes
 * it to a file named after the label, returning only its first line. FitTracePaintCause reads both
 * meshes, turns the chest texture into a pixel array, and fills one StringBuilder section by
 * section: open paint edges, paint triangle quality per region, race vertices near the paint, and
 * drawn race triangles from the saved debug arrays. PrRegion supplies the region names used in
 * sections A to C. PrRough separately welds a mesh and measures, per vertex, how far smoothing
 * moves it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Diagnostic of the chest paint against the race body: open edges of the paint, triangle
        /// quality per region, which bones the race vertices near the paint follow, and the drawn
        /// race triangles by paint state. Writes `fef-paintcause-label.txt` in the BepInEx folder,
        /// first line returned.
        ///
        /// @param a Command arguments, the third one is the label.
        /// @param p Player wearing the paint.
        /// @return One-line result.
        /// </summary>
        public string FitTracePaintCause(string[] a, Player p)
        {
            // With fewer than three arguments the label defaults to "t", which also names the
            // output file.
            string label = a.Length > 2 ? a[2] : "t";
            CultureInfo iv = CultureInfo.InvariantCulture;
            #region body mesh
            SkinnedMeshRenderer body = RaceBodyRenderer();
            // Only a skin renderer named FEF_Skin with a readable mesh qualifies; the first one
            // found in the player's hierarchy, inactive children included, is used.
            SkinnedMeshRenderer skin = ((Component)p).GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(x => ((UnityEngine.Object)x).name == "FEF_Skin" &&
                                     x.sharedMesh != null && x.sharedMesh.isReadable);
            // Counter helper shared by sections B and C: a missing key counts as 0, so the first
            // call stores 1.
            void Inc(Dictionary<string, int> d, string gd)
            {
                d.TryGetValue(gd, out var gn); d[gd] = gn + 1;
            }
            if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable)
                return "FAIL no readable race body";
            if (skin == null) return "FAIL no readable FEF_Skin";
            Mesh bm = body.sharedMesh;
            Vector3[] bv = bm.vertices;
            BoneWeight[] bw = bm.boneWeights;
            Matrix4x4[] bpose = bm.bindposes;
            Transform[] bones = body.bones;
            // Unit is the world length of one mesh unit, taken from the first bone that is
            // non-null and has a bind pose: bone-to-world times bind pose maps mesh up to world,
            // and its length is the scale. It is floored at 1e-6 so later divisions by cm stay
            // finite.
            float unit = 1f;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && i < bpose.Length)
                {
                    const float fw = 1e-06f;
                    Matrix4x4 pmw = bones[i].localToWorldMatrix * bpose[i];
                    Vector3 up = pmw.MultiplyVector(Vector3.up);
                    unit = Mathf.Max(fw, up.magnitude);
                    break;
                }
            // Centimetres per mesh unit, assuming metre world units; with unit 1, cm is 100 and
            // every cm-based threshold below is 100 times smaller in mesh units.
            float cm = unit * 100f;
            Mesh sm = skin.sharedMesh;
            Vector3[] sv0 = sm.vertices;
            Vector3[] sn = sm.normals;
            Vector2[] suv = sm.uv;
            int[] st = sm.triangles;
            BoneWeight[] sw = sm.boneWeights;
            // Normals and weights are indexed by paint vertex below, so a length mismatch stops
            // the diagnostic before any lookup can go out of range.
            if (sw.Length != sv0.Length || sn.Length != sv0.Length) return "FAIL paint arrays";
            #endregion
            #region chest texture
            Texture2D pt = ((Renderer)skin).sharedMaterial.GetTexture(RaceModel.s_chestTex) as Texture2D;
            if (pt == null) return "FAIL no chest texture";
            // Blitting into a temporary linear ARGB32 render target and reading it back makes the
            // pixels available even when the texture itself is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(
                ((Texture)pt).width, ((Texture)pt).height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            Graphics.Blit(pt, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D read = new Texture2D(((Texture)pt).width, ((Texture)pt).height,
                TextureFormat.RGBA32, false, true);
            read.ReadPixels(new Rect(0f, 0f, ((Texture)pt).width, ((Texture)pt).height), 0, 0);
            read.Apply();
            // The previous active render target is restored before the temporary one is released,
            // so other rendering keeps its target.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = read.GetPixels32();
            int W = ((Texture)read).width;
            int H = ((Texture)read).height;
            // Only the copied Color32 array and the width and height are used after this point, so
            // the readback texture can be destroyed here.
            UnityEngine.Object.Destroy(read);
            // Maps a UV to the row-major index of its nearest texel, clamping UVs outside 0..1 to
            // the edge texels so px is never indexed out of range.
            Func<Vector2, int> texel = uv =>
            {
                int x = Mathf.Clamp(Mathf.RoundToInt(uv.x * (W - 1)), 0, W - 1);
                int z = Mathf.Clamp(Mathf.RoundToInt(uv.y * (H - 1)), 0, H - 1);
                return z * W + x;
            };
            #endregion
            string[] regions = { "chest", "collar", "shoulder", "neck", "arm", "hips", "leg", "other" };
            // The envelope figure is PaintSmoothPasses when positive; otherwise it is 8 when the
            // PaintSmooth switch is on for the current fit key, else 0.
            var sb = new StringBuilder(
                "paintcause " + label + " " + FitKeyNow + ": envelope " +
                (RaceModel.PaintSmoothPasses > 0 ? RaceModel.PaintSmoothPasses
                                                 : (RaceModel.FitFor(FitSw.PaintSmooth, FitKeyNow) ? 8 : 0)) +
                " pull " + RaceModel.PaintPull +
                "; paint verts " + sv0.Length + " tris " + (st.Length / 3) +
                "; chest texture " + W + "x" + H +
                "; unit cm " + cm.ToString("0.00", iv) + "\n");
            #region A open edges of the paint
            // Weld grid scale in cells per mesh unit: cm / 0.05, so with cm 100 a cell is 0.0005
            // mesh units, i.e. 0.05 cm. Positions that round to the same cell share an id.
            float wr = 1f / Mathf.Max(1e-07f, 0.05f / cm); // 0.05 cm
            // Welded id per paint vertex. Ids are handed out in order of first appearance, so
            // split UV or normal seams collapse to one id and are not counted as open edges.
            int[] s4 = new int[sv0.Length];
            var key = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < sv0.Length; i++)
            {
                var q = new Vector3Int(Mathf.RoundToInt(sv0[i].x * wr),
                                       Mathf.RoundToInt(sv0[i].y * wr),
                                       Mathf.RoundToInt(sv0[i].z * wr));
                if (!key.TryGetValue(q, out int id)) { id = key.Count; key[q] = id; }
                s4[i] = id;
            }
            var count = new Dictionary<long, int>();
            var regionOf = new Dictionary<long, string>();
            int paintTris = st.Length / 3;
            for (int t = 0; t < paintTris; t++)
                for (int c = 0; c < 3; c++)
                {
                    int a2 = st[t * 3 + c];
                    int b2 = st[t * 3 + (c + 1) % 3];
                    int ca = s4[a2];
                    int cb = s4[b2];
                    // An edge whose two ends welded together has no length and is skipped.
                    if (ca == cb) continue;
                    // The smaller id goes in the high bits, so both directions of an edge give the
                    // same key and one edge is counted once per triangle that uses it.
                    long ek = ca < cb ? ((long)ca << GfNS) | (uint)cb : ((long)cb << GfNS) | (uint)ca;
                    count.TryGetValue(ek, out int n0);
                    count[ek] = n0 + 1;
                    // The region is overwritten on every visit, so it ends up as the region of the
                    // starting vertex from the last triangle seen using this edge.
                    regionOf[ek] = PrRegion(sw[a2], bones);
                }
            var openBy = new Dictionary<string, int>();
            // An edge used by exactly one triangle is an open border. Edges shared by three or
            // more triangles are not reported.
            foreach (KeyValuePair<long, int> e in count)
                if (e.Value == 1)
                {
                    openBy.TryGetValue(regionOf[e.Key], out int n0);
                    openBy[regionOf[e.Key]] = n0 + 1;
                }
            sb.Append("A OPEN EDGES (one triangle only; 0.05 cm weld) by region:");
            foreach (string r in regions)
                if (openBy.TryGetValue(r, out int n0)) sb.Append(' ').Append(r).Append('=').Append(n0);
            sb.Append('\n');
            #endregion
            #region B/C triangle quality, by region of the triangle's first vertex
            var bad = new Dictionary<string, int>();
            var dark = new Dictionary<string, int>();
            var corner = new Dictionary<string, int>();
            var uvTiny = new Dictionary<string, int>();
            var uvTinier = new Dictionary<string, int>();
            var tris = new Dictionary<string, int>();
            var dens = new Dictionary<string, List<float>>();
            var area = new Dictionary<string, List<float>>();
            int tcount = st.Length / 3;
            for (int t = 0; t < tcount; t++)
            {
                int a0 = st[t * 3], b0 = st[t * 3 + 1], c0 = st[t * 3 + 2];
                string r = PrRegion(sw[a0], bones);
                Inc(tris, r);
                // Geometric normal from the winding order, compared below with the sum of the
                // three stored normals. A negative dot product means the winding faces away from
                // the normals.
                Vector3 gn = Vector3.Cross(sv0[b0] - sv0[a0], sv0[c0] - sv0[a0]);
                Vector3 nn = sn[a0] + sn[b0] + sn[c0];
                if (Vector3.Dot(gn, nn) < 0f) Inc(bad, r);
                // The chest texture is sampled once, at the UV centroid. A maximum RGB channel
                // under 60 of 255 counts the triangle as dark.
                Vector2 fc = (suv[a0] + suv[b0] + suv[c0]) / 3f;
                Color32 cc = px[texel(fc)];
                if (Mathf.Max((int)cc.r, Mathf.Max((int)cc.g, (int)cc.b)) < 60) Inc(dark, r);
                Vector2 u0 = suv[a0];
                // All three corners rounding to the same texel means the triangle cannot show any
                // texture detail.
                if (texel(u0) == texel(suv[b0]) && texel(suv[b0]) == texel(suv[c0])) Inc(corner, r);
                // UV area in texels: half the absolute UV cross product times W*H. A triangle with
                // UV legs of one texel each way gives 0.5 and is counted in both of the next two
                // tallies.
                float cu = Mathf.Abs((suv[b0].x - u0.x) * (suv[c0].y - u0.y) -
                                     (suv[c0].x - u0.x) * (suv[b0].y - u0.y)) * 0.5f * W * H;
                if (cu < 1f) Inc(uvTiny, r);
                // The under-4 tally includes every triangle already counted as under 1.
                if (cu < 4f) Inc(uvTinier, r);
                // Mesh area in cm²: half the cross product length in mesh units², scaled by cm
                // squared.
                float ca2 = gn.magnitude * 0.5f * cm * cm;
                // Triangles of 1e-6 cm² or less are kept out of the texel density list, so a
                // near-zero area cannot blow the ratio up.
                if (ca2 > 1e-06f)
                {
                    if (!dens.TryGetValue(r, out var dd)) dens[r] = dd = new List<float>();
                    dd.Add(cu / ca2);
                }
                // Every triangle adds to area, so each region present in tris also has an area
                // list; the lookup area[r] below depends on that.
                if (!area.TryGetValue(r, out var aa2)) area[r] = aa2 = new List<float>();
                aa2.Add(cu);
            }
            sb.Append("B/C per region: tris | backfacing | dark centre | corners in ONE texel | " +
                      "UV area under 1 texel | under 4 texels | median texels per triangle | " +
                      "median texels per cm2\n");
            foreach (string r in regions) if (tris.TryGetValue(r, out int tn))
            {
                int G(Dictionary<string, int> d) => d.TryGetValue(r, out int v) ? v : 0;
                var ar = area[r]; ar.Sort();
                // The median is the element at Count/2 after sorting, so with an even count it is
                // the upper of the two middle values.
                float medP = ar[ar.Count / 2];
                float medT = 0f;
                // When no triangle in the region passed the area threshold, the density median
                // prints as 0.
                if (dens.TryGetValue(r, out var dl)) { dl.Sort(); medT = dl[dl.Count / 2]; }
                sb.Append("  ").Append(r).Append(": ").Append(tn).Append(" | ").Append(G(bad)).Append(" | ")
                  .Append(G(dark)).Append(" | ").Append(G(corner)).Append(" | ").Append(G(uvTiny)).Append(" | ")
                  .Append(G(uvTinier)).Append(" | ").Append(medP.ToString("0.0", iv)).Append(" | ")
                  .Append(medT.ToString("0.00", iv)).Append('\n');
            }
            #endregion
            #region D which bone the race vertices near the paint follow
            // A grid cell is 3 cm wide. Because the search radius is also 3 cm, the 27 cells
            // around a point contain every paint vertex within range.
            float cell = 3f / cm;
            var grid = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < sv0.Length; i++)
            {
                Vector3Int q = new Vector3Int(Mathf.FloorToInt(sv0[i].x / cell),
                                              Mathf.FloorToInt(sv0[i].y / cell),
                                              Mathf.FloorToInt(sv0[i].z / cell));
                if (!grid.TryGetValue(q, out var l)) grid[q] = l = new List<int>();
                l.Add(i);
            }
            var rv = new Dictionary<string, int[]>(); // near, above paint surface, above by 0.5 cm
            var top = new Dictionary<string, float>();
            for (int i = 0; i < bv.Length; i++)
            {
                Vector3Int q = new Vector3Int(Mathf.FloorToInt(bv[i].x / cell),
                                              Mathf.FloorToInt(bv[i].y / cell),
                                              Mathf.FloorToInt(bv[i].z / cell));
                int near = -1;
                // The search starts at (3 cm)², so only paint vertices strictly within 3 cm can
                // become nearest, and near stays -1 otherwise.
                float best = 3f / cm * (3f / cm);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dyy = -1; dyy <= 1; dyy++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (grid.TryGetValue(new Vector3Int(q.x + dx, q.y + dyy, q.z + dz), out var l2))
                                foreach (int j in l2)
                                {
                                    float d = (sv0[j] - bv[i]).sqrMagnitude;
                                    if (d < best) { best = d; near = j; }
                                }
                if (near < 0) continue;
                string dom = PcDom(bw[i], bones);
                // Signed distance in cm from the nearest paint vertex along its unit normal. A
                // positive value means the race vertex lies on the normal side, above the painted
                // surface.
                float dy = Vector3.Dot(bv[i] - sv0[near], sn[near].normalized) * cm;
                // Each new bone key gets counters for near, above, and above by 0.5 cm. Its
                // maximum starts at -99 so the first distance replaces it.
                if (!rv.TryGetValue(dom, out var rv0)) { rv[dom] = rv0 = new int[3]; top[dom] = -99f; }
                rv0[0]++;
                if (dy > 0f) rv0[1]++;
                if (dy > 0.5f) rv0[2]++;
                if (dy > top[dom]) top[dom] = dy;
            }
            sb.Append("D race vertices within 3 cm of the paint, by dominant bone: near | above paint " +
                      "surface | above by 0.5 cm | max above (cm)\n");
            // Bones with the most race vertices above the paint are listed first.
            foreach (KeyValuePair<string, int[]> e in rv.OrderByDescending(x => x.Value[1]))
                sb.Append("  ").Append(e.Key).Append(": ").Append(e.Value[0]).Append(" | ")
                  .Append(e.Value[1]).Append(" | ").Append(e.Value[2]).Append(" | ")
                  .Append(top[e.Key].ToString("0.00", iv)).Append('\n');
            #endregion
            #region E drawn triangles of this shape, by bone of the first vertex, paint state, placement
            // Section E needs the debug state and triangle arrays; when either is null, a note is
            // written instead.
            if (m_dbgState != null && m_dbgRtri != null)
            {
                var ours = new HashSet<long>();
                int[] rt2 = bm.triangles;
                // Set of the current race mesh's triangles, so debug triangles that are no longer
                // in this mesh are skipped below.
                for (int i = 0; i + 2 < rt2.Length; i += 3) ours.Add(HKey(rt2[i], rt2[i + 1], rt2[i + 2]));
                var cnt = new Dictionary<string, int[]>();
                string[] why = { "placed", "head/neck weight", "weight on absent bone",
                                 "mapped weight low", "ray miss", "no vanilla tri", "stand-off" };
                for (int i = 0; i < m_dbgRtri.Length / 3; i++)
                {
                    // These indices are used directly on bv and bw, so they must refer to the
                    // current race mesh's vertices.
                    int t0 = m_dbgRtri[i * 3], t1 = m_dbgRtri[i * 3 + 1], t2 = m_dbgRtri[i * 3 + 2];
                    if (!ours.Contains(HKey(t0, t1, t2))) continue;
                    string dom = PcDom(bw[t0], bones);
                    // The triangle centroid stands in for the whole triangle in the same 3 cm
                    // nearest-paint search as section D.
                    Vector3 c3 = (bv[t0] + bv[t1] + bv[t2]) / 3f;
                    Vector3Int q = new Vector3Int(Mathf.FloorToInt(c3.x / cell),
                                                  Mathf.FloorToInt(c3.y / cell),
                                                  Mathf.FloorToInt(c3.z / cell));
                    int near = -1;
                    float best = 3f / cm * (3f / cm);
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dyy = -1; dyy <= 1; dyy++)
                            for (int dz = -1; dz <= 1; dz++)
                                if (grid.TryGetValue(new Vector3Int(q.x + dx, q.y + dyy, q.z + dz), out var l2))
                                    foreach (int j in l2)
                                    {
                                        float d = (sv0[j] - c3).sqrMagnitude;
                                        if (d < best) { best = d; near = j; }
                                    }
                    // With no paint within 3 cm the distance is -99, so a painted triangle far
                    // from the paint is labelled painted below.
                    float dy = near < 0 ? -99f : Vector3.Dot(c3 - sv0[near], sn[near].normalized) * cm;
                    // Labels combine the bone with the paint state. States under 2 are bare and
                    // show a reason from why; a missing or out-of-range reason index is clamped
                    // into 0..6, and a missing entry reads as placed. Other states are painted,
                    // and count as ABOVE when the centroid is more than 0.3 cm above the nearest
                    // paint vertex.
                    string lab = dom +
                        (m_dbgState[i] < 2 ? " bare/" + why[Mathf.Clamp(m_dbgWhy.Length > i ? m_dbgWhy[i] : 0, 0, 6)] +
                            (near < 0 ? " (no paint within 3 cm)" : " (paint near)")
                                            : (dy > 0.3f ? " painted ABOVE" : " painted below"));
                    if (!cnt.TryGetValue(lab, out int[] n0)) cnt[lab] = n0 = new int[1];
                    n0[0]++;
                }
                sb.Append("E drawn race triangles by dominant bone of the first vertex, paint state and " +
                          "position (count)\n");
                foreach (KeyValuePair<string, int[]> e in cnt.OrderByDescending(x => x.Value[0])
                    .Where(x =>
                    {
                        // The bone name is recovered by cutting at the last " bare/" or " painted
                        // " marker, then only spine, shoulder, arm, neck and hips bones are
                        // listed, at most 80 labels, most frequent first.
                        int cut = x.Key.LastIndexOf(" bare/", StringComparison.Ordinal);
                        if (cut < 0) cut = x.Key.LastIndexOf(" painted ", StringComparison.Ordinal);
                        string bn = cut < 0 ? x.Key : x.Key.Substring(0, cut);
                        return bn.StartsWith("Spine") || bn.EndsWith("Shoulder") ||
                               bn.EndsWith("Arm") || bn == "Neck" || bn == "Hips" || x.Value[0] < 0;
                    })
                    .Take(80))
                    sb.Append("  ").Append(e.Key).Append(": ").Append(e.Value[0]).Append('\n');
            }
            else sb.Append("E no triangle map (fittrace on was not set at the equip)\n");
            #endregion
            // A failed write is ignored, and the summary line is still returned.
            try
            {
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-paintcause-" + label + ".txt"),
                    sb.ToString());
            }
            catch (Exception) { }
            // The return value is the header line built when the StringBuilder was created.
            return sb.ToString().Split('\n')[0];
        }

        /// <summary>
        /// Named group of a paint vertex, by its dominant bone. The spine is split between the chest
        /// and the collar depending on whether the neck or head carries more than 5% of its weight.
        ///
        /// @param w Bone weight.
        /// @param bones Renderer bone list.
        /// @return Region name.
        /// </summary>
        private static string PrRegion(BoneWeight w, Transform[] bones)
        {
            // Picks the bone with the largest weight; the comparisons are strict, so a tie goes to
            // the earlier slot. For example, with weights 0.3, 0.2, 0.4, 0 the third slot wins.
            int idx = w.boneIndex0;
            if (w.weight1 > w.weight0)
            {
                idx = w.boneIndex1;
            }

            if (w.weight2 > w.weight1 && w.weight2 > w.weight0)
            {
                idx = w.boneIndex2;
            }

            if (w.weight3 > w.weight2 && w.weight3 > w.weight1 && w.weight3 > w.weight0)
            {
                idx = w.boneIndex3;
            }

            // A bone index outside the list or pointing at a null transform yields "?", which
            // falls through to "other".
            string n = idx >= 0 && idx < bones.Length && bones[idx] != null
                ? ((UnityEngine.Object)bones[idx]).name
                : "?";

            if (n.StartsWith("Spine"))
            {
                // Largest single weight held by a bone named exactly Neck or Head among the four
                // slots. Above 0.05 the spine vertex is classed as collar, so the chest band next
                // to the neck is reported separately.
                float nk = 0f;
                foreach (KeyValuePair<int, float> b in new[]
                {
                    new KeyValuePair<int, float>(w.boneIndex0, w.weight0),
                    new KeyValuePair<int, float>(w.boneIndex1, w.weight1),
                    new KeyValuePair<int, float>(w.boneIndex2, w.weight2),
                    new KeyValuePair<int, float>(w.boneIndex3, w.weight3)
                })
                {
                    if (b.Key >= 0 && b.Key < bones.Length && bones[b.Key] != null && (((UnityEngine.Object)bones[b.Key]).name == "Neck" || ((UnityEngine.Object)bones[b.Key]).name == "Head") && b.Value > nk) nk = b.Value;
                }

                return nk > 0.05f ? "collar" : "chest";
            }
            // The tests run in order and the first match wins. Neck and Head match only exact
            // names, while the others match by suffix or substring.
            return n.EndsWith("Shoulder") ? "shoulder"
                : n == "Neck" || n == "Head" ? "neck"
                : n.EndsWith("Arm") || n.EndsWith("ForeArm") ? "arm"
                : n == "Hips" ? "hips"
                : n.EndsWith("Leg") || n.EndsWith("Foot") || n.Contains("Toe") ? "leg"
                : "other";
        }

        /// <summary>
        /// Roughness of a mesh: how far each vertex lies from its place after a few passes of
        /// laplacian smoothing over the welded mesh.
        /// </summary>
        /// <param name="v">Vertices.</param>
        /// <param name="tr">Triangles.</param>
        /// <param name="unit">World units per mesh unit.</param>
        /// <param name="passes">Passes.</param>
        /// <returns>Roughness in cm per vertex.</returns>
        private static float[] PrRough(Vector3[] v, int[] tr, float unit, int passes)
        {
            int k = v.Length;
            // Weld grid scale: cells are 0.0002 world units, i.e. 0.02 cm for metre units,
            // converted into mesh units through unit.
            float wor = 1f / Mathf.Max(1e-07f, 0.0002f / unit);
            #region weld
            var map = new Dictionary<Vector3Int, int>();
            int[] bel = new int[k];
            for (int i = 0; i < k; i++)
            {
                var q = new Vector3Int(Mathf.RoundToInt(v[i].x * wor), Mathf.RoundToInt(v[i].y * wor), Mathf.RoundToInt(v[i].z * wor));
                // The first vertex in each cell becomes the representative, and every vertex in
                // that cell points to it through bel.
                if (!map.TryGetValue(q, out int b)) { map[q] = i; b = i; }
                bel[i] = b;
            }
            var near = new HashSet<int>[k];
            // Only representatives get neighbour sets, and edges are recorded between
            // representatives, so seam duplicates share one neighbourhood.
            for (int i = 0; i < k; i++) if (bel[i] == i) near[i] = new HashSet<int>();
            for (int t = 0; t + 2 < tr.Length; t += 3)
                for (int c = 0; c < 3; c++)
                {
                    int a = bel[tr[t + c]], b = bel[tr[t + (c + 1) % 3]];
                    if (a != b) { near[a].Add(b); near[b].Add(a); }
                }
            #endregion
            Vector3[] cur = new Vector3[k];
            // Smoothing starts from the representative positions, so duplicates begin at the same
            // point.
            for (int i = 0; i < k; i++) cur[i] = v[bel[i]];
            for (int pass = 0; pass < passes; pass++)
            {
                var nx = new Vector3[k];
                for (int i = 0; i < k; i++)
                {
                    if (bel[i] != i) continue;
                    // A representative with no neighbours keeps its position instead of dividing
                    // by zero.
                    if (near[i].Count == 0) { nx[i] = cur[i]; continue; }
                    Vector3 a = Vector3.zero;
                    foreach (int j in near[i]) a += cur[j];
                    // Each pass moves a representative halfway toward the average of its
                    // neighbours, using only last pass's positions, so the order of the loop does
                    // not matter.
                    nx[i] = 0.5f * cur[i] + 0.5f * a / near[i].Count;
                }
                // Duplicates copy their representative's new position, which keeps welded copies
                // together across passes.
                for (int i = 0; i < k; i++) if (bel[i] != i) nx[i] = nx[bel[i]];
                cur = nx;
            }
            var rough = new float[k];
            // Roughness is measured from each vertex's own original position in cm. With zero
            // passes it is only the small offset to its representative.
            for (int i = 0; i < k; i++) rough[i] = (v[i] - cur[i]).magnitude * unit * 100f;
            return rough;
        }
    }
}
