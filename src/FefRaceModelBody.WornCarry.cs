using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns a log line only; the mesh is changed in place and every early return leaves it
        /// untouched.
        /// </summary>
        private string CarryWornVertices(RestState st, Mesh clone, Transform[] bones)
        {
            FitCtx();
            // Vertices and bone weights can only be read from a readable mesh.
            if (!clone.isReadable) return "vertices not carried (mesh not readable)";
            BoneWeight[] weights = clone.boneWeights;
            Vector3[] src = clone.vertices, output = (Vector3[])src.Clone();
            // Each vertex needs exactly one BoneWeight, because weights are indexed by vertex
            // below.
            if (weights == null || weights.Length != src.Length) return "vertices not carried (no weights)";
            Vector3[] offs = new Vector3[bones.Length];
            bool[] ok = new bool[bones.Length];
            for (int bIx = 0; bIx < bones.Length; bIx++)
            {
                Vector3 o;
                // A bone with no result here keeps ok false and adds no shift, so its vertices
                // stay put.
                if (DeltaOrAncestor(st, bones[bIx], out o)) { offs[bIx] = o; ok[bIx] = true; }
            }
            // Diagnostic: which bone each vertex is actually weighted to, and how large those
            // deltas are. A spike such as "hood 70cm" names the bone whose vertices this is about.
            try
            {
                var weighted = new int[bones.Length];
                // Only boneIndex0 is checked against the bone count, so an out-of-range index is
                // just not counted instead of throwing.
                for (int vi = 0; vi < src.Length; vi++) if (weights[vi].boneIndex0 < bones.Length) weighted[weights[vi].boneIndex0]++;
                var sb = new System.Text.StringBuilder();
                for (int bIx = 0; bIx < bones.Length; bIx++)
                {
                    if (weighted[bIx] == 0 || bones[bIx] == null) continue;
                    string par = bones[bIx].parent != null ? bones[bIx].parent.name : "-";
                    sb.Append(bones[bIx].name).Append("(par ").Append(par).Append(") v=").Append(weighted[bIx]);
                    // ANC marks a bone that has an offset but no entry of its own in st.Delta.
                    sb.Append(ok[bIx] ? " d=" + (offs[bIx].magnitude * 100f).ToString("0.0") + "cm" + (st.Delta.ContainsKey(bones[bIx].name) ? "" : " ANC") : " NODELTA");
                    sb.Append("; ");
                }
                int verticesAtRiskEnd = 0, maxReferencedBone = 0, verticesWithNoInfluence = 0;
                for (int vi = 0; vi < src.Length; vi++)
                {
                    BoneWeight w = weights[vi];
                    int high = Mathf.Max(Mathf.Max(w.boneIndex0, w.boneIndex1), Mathf.Max(w.boneIndex2, w.boneIndex3));
                    maxReferencedBone = Mathf.Max(maxReferencedBone, high);
                    if (w.boneIndex0 >= bones.Length || (w.weight1 > 0f && w.boneIndex1 >= bones.Length)
                        || (w.weight2 > 0f && w.boneIndex2 >= bones.Length) || (w.weight3 > 0f && w.boneIndex3 >= bones.Length)) verticesAtRiskEnd++;
                    if (w.weight0 <= 0f) verticesWithNoInfluence++;
                }
                Jotunn.Logger.LogInfo("RaceModel carry bones [" + clone.name + "] (" + src.Length + " verts, " + bones.Length + " bones, readable source " + clone.name.Contains("_rd")
                    + ", max bone index " + maxReferencedBone + ", verts with an out-of-range weighted index " + verticesAtRiskEnd + ", verts with weight0 0 " + verticesWithNoInfluence + "): " + sb);
            }
            catch (Exception) { }
            // Boots stand on the ground: a foot placed deeper than the race/vanilla ratio makes the
            // boots fight the legs. Done before the carry, on vanilla geometry and vanilla bones, and
            // the verts lifted are kept out of the 1:1 carry below.
            bool[] bootV = new bool[src.Length];
            var note = "";
            // Only meshes named FEF_Shell...: every vertex of those is reshaped, so the boot offsets
            // are carried here.
            if (clone.name.StartsWith("FEF_Shell")
                && st.RestPos.TryGetValue("Head", out Vector3 vHd) && st.RestPos.TryGetValue("Hips", out Vector3 vHp))
            {
                Vector3 vDir = vHd - vHp, vup = vDir.normalized;
                float vTop = float.MaxValue;
                // vTop is the lowest vertex along the body axis and serves as the ground for both
                // ankle heights.
                for (int vi = 0; vi < src.Length; vi++) vTop = Mathf.Min(vTop, Vector3.Dot(src[vi], vup));
                int lifted = 0;
                foreach (string pfx in new[] { "Left", "Right" })
                {
                    if (!st.RestPos.TryGetValue(pfx + "Foot", out Vector3 vF) || !st.Delta.TryGetValue(pfx + "Foot", out Vector3 vD)) continue;
                    Vector3 vEnd = vF + vD;
                    float vFootBottom = Vector3.Dot(vF, vup) - vTop;      // vanilla ankle above the lowest vertex
                    float vFootTop = Vector3.Dot(vEnd, vup) - vTop;       // race ankle above the lowest vertex
                    if (vFootBottom <= 1e-6f) continue;
                    // Example: a vanilla ankle 0.10 above the ground and a race ankle 0.06 above
                    // it give 0.6. The clamp keeps extreme rigs within 0.4 to 1.5.
                    float sFoot = Mathf.Clamp(vFootTop / vFootBottom, 0.4f, 1.5f);
                    int vc = 0;
                    for (int vi = 0; vi < src.Length; vi++)
                    {
                        Transform vb = weights[vi].boneIndex0 < bones.Length ? bones[weights[vi].boneIndex0] : null;
                        if (vb == null || !vb.name.StartsWith(pfx)) continue;
                        if (!(vb.name.Contains("Foot") || vb.name.Contains("Toe"))) continue;
                        // Moved uniformly toward the race ankle and scaled about it.
                        output[vi] = vEnd + (src[vi] - vF) * sFoot;
                        bootV[vi] = true;
                        vc++;
                    }
                    if (vc > 0) { lifted += vc; note += (note.Length > 0 ? ", " : "") + pfx.ToLower() + " boot " + vc + " verts x" + sFoot.ToString("0.00"); }
                }
                if (lifted > 0) note = "; " + note + " (ankle over ground, race/vanilla)";
            }
            Vector3[] shift = new Vector3[src.Length];
            for (int vi = 0; vi < src.Length; vi++)
            {
                if (bootV[vi]) continue;
                BoneWeight w = weights[vi];
                Vector3 sum = Vector3.zero;
                // Weights on bones without an offset are dropped, not renormalised. Example: 0.6
                // on a bone moved (0, 0.1, 0) plus 0.4 on a bone with no offset gives a shift of
                // (0, 0.06, 0).
                if (w.weight0 > 0f && w.boneIndex0 < ok.Length && ok[w.boneIndex0]) sum += offs[w.boneIndex0] * w.weight0;
                if (w.weight1 > 0f && w.boneIndex1 < ok.Length && ok[w.boneIndex1]) sum += offs[w.boneIndex1] * w.weight1;
                if (w.weight2 > 0f && w.boneIndex2 < ok.Length && ok[w.boneIndex2]) sum += offs[w.boneIndex2] * w.weight2;
                if (w.weight3 > 0f && w.boneIndex3 < ok.Length && ok[w.boneIndex3]) sum += offs[w.boneIndex3] * w.weight3;
                shift[vi] = sum;
            }
            // The skirt hang: hip, spine and thigh vertices below the hips are pulled up by how much
            // shorter the race's thighs are than vanilla's.
            string noteSkirt = "";
            if (SkirtThighScale
                && st.RestPos.TryGetValue("Head", out Vector3 h0) && st.RestPos.TryGetValue("Hips", out Vector3 h1))
            {
                Vector3 dir = h0 - h1, up = dir.normalized;
                // each thigh's length, race next to vanilla
                float vSum = 0f; float vSumR = 0f; int cv = 0;
                foreach (string p in new[] { "Left", "Right" })
                {
                    if (!st.RestPos.TryGetValue(p + "UpLeg", out Vector3 u) || !st.RestPos.TryGetValue(p + "Leg", out Vector3 l)
                        || !st.Delta.TryGetValue(p + "UpLeg", out Vector3 du) || !st.Delta.TryGetValue(p + "Leg", out Vector3 dl)) continue;
                    float vLen = (l - u).magnitude, rLen = (l + dl - (u + du)).magnitude;
                    if (vLen <= 1e-6f) continue;
                    vSum += rLen / vLen; vSumR += vLen; cv++;
                }
                if (cv > 0)
                {
                    // The mean race/vanilla thigh ratio is clamped to at most 1, so the skirt is
                    // only ever pulled up, never lengthened.
                    float s = Mathf.Clamp(vSum / cv, 0.5f, 1f);
                    // the mean vanilla thigh length caps how far below the hips a vertex counts
                    float capAll = vSumR / cv;
                    int skc = 0;
                    // Ratios within half a percent of 1 leave the skirt alone.
                    if (s < 0.995f) for (int ly = 0; ly < src.Length; ly++)
                        {
                            if (bootV[ly]) continue;
                            Transform b = weights[ly].boneIndex0 < bones.Length ? bones[weights[ly].boneIndex0] : null;
                            if (b == null) continue;
                            string bn = b.name;
                            if (!(bn == "Hips" || bn.StartsWith("Spine") || bn.EndsWith("UpLeg"))) continue;
                            // h is positive only for vertices below the hips along the body axis.
                            float h = Vector3.Dot(h1 - src[ly], up);
                            if (h <= 0f) continue;
                            // Example: s 0.8 and capAll 0.4 lift a vertex 0.5 below the hips by
                            // 0.08, and one 0.2 below by 0.04.
                            shift[ly] += up * ((1f - s) * Mathf.Min(h, capAll));
                            skc++;
                        }
                    LastSkirtScale = s;
                    if (skc > 0) noteSkirt = "; skirt hang below the hips x" + s.ToString("0.00") + " on " + skc + " verts (race/vanilla thigh)";
                }
                // else: no thigh pair to compare; leave the carry as it is
            }

            string noteC = "";
            // The collar runs after the carry and the skirt so it sees their shifts, and before
            // the weld so collar shifts are averaged too. A failure here is reported and the rest
            // still runs.
            try { noteC = CollarCarry(st, clone, bones, weights, src, shift, bootV); }
            catch (Exception cex) { noteC = "; collar failed: " + cex.Message; }

            // Seam weld: where the source mesh had split a vertex, the carry can open vertices that
            // were one point on vanilla; geometric duplicates get their averaged shift so the cloth
            // stays closed.
            string seamSuffix = "";
            if (SeamWeld)
            {
                var grid = new Dictionary<Vector3Int, List<int>>();
                // Positions are rounded to 1e-5 units. Only vertices that round to the same cell
                // are grouped.
                const float cell = 100000f;                 // 0.01 mm grid
                int welded = 0;
                for (int vi = 0; vi < src.Length; vi++)
                {
                    if (bootV[vi]) continue;
                    var c = new Vector3Int(Mathf.RoundToInt(src[vi].x * cell), Mathf.RoundToInt(src[vi].y * cell), Mathf.RoundToInt(src[vi].z * cell));
                    if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(2);
                    l.Add(vi);
                }
                foreach (var l in grid.Values)
                {
                    if (l.Count < 2) continue;
                    Vector3 s = Vector3.zero;
                    foreach (int vi in l) s += shift[vi];
                    s /= l.Count;
                    // only weld what actually differs, so nothing that already agrees is moved
                    bool differ = false;
                    // A spread under 1e-7 units counts as already agreeing.
                    foreach (int vi in l) { Vector3 d = shift[vi] - s; if (d.sqrMagnitude > 1e-14f) { differ = true; break; } }
                    if (!differ) continue;
                    foreach (int vi in l) shift[vi] = s;
                    welded += l.Count;
                }
                if (welded > 0) seamSuffix = "; seam weld " + welded + " duplicate vertices";
            }

            int moved = 0; float largest = 0f;
            for (int vi = 0; vi < src.Length; vi++)
            {
                Vector3 off = shift[vi];
                // output already holds a copy of src, so unshifted vertices need no write.
                if (bootV[vi] || off == Vector3.zero) continue;
                output[vi] = src[vi] + off; moved++; largest = Mathf.Max(largest, off.magnitude);
            }
            // Post-carry stretch relax: a vertex carried with a different bone than its neighbour
            // opens a seam; the clamp eases overstretched edges back.
            if (RaceModel.CarryClamp && FefStretchClamp.On && moved > 0)
                try
                {
                    int rlx = FefStretchClamp.Relax(src, output, clone.triangles,
                        "carry", null, null);
                    seamSuffix += "; carry clamp eased " + rlx + " (" + FefStretchClamp.Last + ")";
                } catch (Exception cex2) { seamSuffix += "; carry clamp failed: " + cex2.Message; }
            // Bounds must be recalculated after the new vertices are assigned, or culling uses the
            // old extent.
            clone.vertices = output;
            clone.RecalculateBounds();
            FefFitTrace.Snap(clone, "carry");
            return moved + "/" + src.Length + " vertices carried with their bones, largest " + (largest * 10000f).ToString("0.00") + " cm" + note + noteSkirt + noteC + seamSuffix;
        }

        /// <summary>Puts the vanilla model back and releases the race's meshes and hands.</summary>
        private void DropRest()
        {
            DropShell(m_rest);
            DropRigid(false);
            m_headVan = null; m_headRace = null;
            if (m_rest != null)
                foreach (var kv in m_rest.Worn)
                {
                    // The original shared mesh goes back on the renderer before the clone is
                    // destroyed, so the renderer never points at a destroyed mesh.
                    if (kv.Key != null) kv.Key.sharedMesh = kv.Value.Key;
                    if (kv.Value.Value != null) Destroy(kv.Value.Value);
                }
            if (m_rest != null) foreach (var m in m_rest.Meshes) if (m != null) Destroy(m);
            // With m_rest null, a second call finds no worn meshes to restore or destroy.
            m_rest = null;
            DropHands();
        }

        /// <summary>
        /// Spine and neck vertices that rise above the collar cap (the Neck's height above Spine2 plus
        /// a share of the Neck-Head length) are scaled down toward Spine2 along the body axis, and
        /// optionally drawn in toward the neck. Works on the carried positions; adds to the shifts.
        /// </summary>
        private string CollarCarry(RestState st, Mesh clone, Transform[] bones, BoneWeight[] bw, Vector3[] v, Vector3[] sh, bool[] bootV)
        {
            RaceModel.LastCollar = "";
            if (!RaceModel.CollarFit) return "";
            Transform neck = null, head = null, hips = null, spine2 = null;
            for (int bIx = 0; bIx < bones.Length; bIx++)
            {
                Transform t = bones[bIx];
                if (t == null) continue;
                if (t.name == "Neck") neck = t;
                else if (t.name == "Head") head = t;
                else if (t.name == "Hips") hips = t;
                else if (t.name == "Spine2") spine2 = t;
            }
            Matrix4x4[] binds = clone.bindposes;
            // skin is indexed by bone and bindpose together, so both arrays must be the same
            // length.
            if (neck == null || head == null || hips == null || spine2 == null || binds.Length != bones.Length) return "; collar: bones missing";
            Vector3 up = (head.position - hips.position).normalized;
            Vector3 basePt = spine2.position;
            float neckH = Vector3.Dot(neck.position - basePt, up);
            float neckLen = (head.position - neck.position).magnitude;
            float cap = neckH + RaceModel.CollarCap * neckLen;
            var skin = new Matrix4x4[bones.Length];
            for (int bIx = 0; bIx < bones.Length; bIx++)
                skin[bIx] = bones[bIx] != null ? bones[bIx].localToWorldMatrix * binds[bIx] : Matrix4x4.identity;
            float[] height = new float[v.Length];
            bool[] inCollar = new bool[v.Length];
            float tallest = 0f; int count = 0;
            for (int vi = 0; vi < v.Length; vi++)
            {
                if (bootV[vi]) continue;
                BoneWeight w = bw[vi];
                Transform b = w.boneIndex0 < bones.Length ? bones[w.boneIndex0] : null;
                if (b == null) continue;
                string bn = b.name;
                if (!(bn == "Spine" || bn == "Spine1" || bn == "Spine2" || bn == "Neck")) continue;
                // Heights are measured on the positions after the carry and skirt shifts.
                Vector3 local = v[vi] + sh[vi];
                Vector3 world = Vector3.zero; float wSum = 0f;
                if (w.weight0 > 0f) { world += skin[w.boneIndex0].MultiplyPoint3x4(local) * w.weight0; wSum += w.weight0; }
                if (w.weight1 > 0f) { world += skin[w.boneIndex1].MultiplyPoint3x4(local) * w.weight1; wSum += w.weight1; }
                if (w.weight2 > 0f) { world += skin[w.boneIndex2].MultiplyPoint3x4(local) * w.weight2; wSum += w.weight2; }
                if (w.weight3 > 0f) { world += skin[w.boneIndex3].MultiplyPoint3x4(local) * w.weight3; wSum += w.weight3; }
                // Dividing by wSum makes weights that don't add up to 1 still give a proper
                // position.
                if (wSum <= 0f) continue;
                float ht = Vector3.Dot(world / wSum - basePt, up);
                if (ht <= 0f) continue;
                height[vi] = ht; inCollar[vi] = true; count++;
                tallest = Mathf.Max(tallest, ht);
            }
            RaceModel.LastCollar = "collar: cap " + (cap * 100f).ToString("0.0") + " cm above Spine2 (Neck at " + (neckH * 100f).ToString("0.0") + ", Neck-Head " + (neckLen * 100f).ToString("0.0") + "), tallest of " + count + " verts " + (tallest * 100f).ToString("0.0");
            // No change when nothing rises above the cap, or when the cap is not above Spine2.
            if (count == 0 || tallest <= cap || cap <= 0f) return "; " + RaceModel.LastCollar + ", no change";
            // Example: a cap of 0.12 and a tallest vertex of 0.20 give 0.6. CollarMinS is the
            // floor.
            float scale = Mathf.Clamp(cap / tallest, RaceModel.CollarMinS, 1f);
            int scaled = 0;
            Vector3 neckPos = neck.position;
            for (int vi = 0; vi < v.Length; vi++)
            {
                if (!inCollar[vi]) continue;
                // A vertex at height h ends at h*scale, so the tallest one lands on the cap:
                // 0.20*0.6 = 0.12.
                Vector3 move = -up * (height[vi] * (1f - scale));
                if (RaceModel.CollarRadial > 0f)
                {
                    Vector3 onAxis = basePt + up * height[vi];
                    // This is the sideways offset of the body axis from the neck at this height,
                    // with its component along up removed. The pull grows toward the top in
                    // proportion to height/tallest.
                    Vector3 radial = onAxis - neckPos - up * Vector3.Dot(onAxis - neckPos, up);
                    move += radial * (-(1f - scale) * RaceModel.CollarRadial * Mathf.Clamp01(height[vi] / tallest));
                }
                // move is in world space. The inverse skin of boneIndex0 turns it into mesh space,
                // the space sh is kept in.
                sh[vi] += skin[bw[vi].boneIndex0].inverse.MultiplyVector(move);
                scaled++;
            }
            RaceModel.LastCollar = RaceModel.LastCollar + "; scaled x" + scale.ToString("0.00") + " on " + scaled + " verts";
            return "; " + RaceModel.LastCollar;
        }

        private static int GfHLat { get { return RaceModel.GfHeadLat; } }
        private static int GfHLon { get { return RaceModel.GfHeadLon; } }

        /// <summary>
        /// Collects the vertices weighted to the Head or below it, in the Head's bind space.
        /// <para>
        /// <paramref name="spacingCm"/> &gt; 0 densifies each triangle of the head faces (barycentric
        /// grid, at most 16 segments per edge), so the surface is measured rather than just its
        /// vertices. <paramref name="ok"/> is true only when a Neck bone was found too.</para>
        /// </summary>
        private static void GfHeadPoints(SkinnedMeshRenderer r, List<Vector3> pts, out Matrix4x4 headBind, out Matrix4x4 neckBind, out bool ok, Mesh useMesh = null, float spacingCm = 0f)
        {
            headBind = neckBind = Matrix4x4.identity; ok = false;
            Mesh msh = useMesh != null ? useMesh : (r != null ? r.sharedMesh : null);
            if (msh == null || !msh.isReadable) return;
            Transform[] bn = r.bones; Matrix4x4[] binds = msh.bindposes;
            if (bn == null || binds.Length != bn.Length) return;
            int iHead = -1, iNeck = -1; Transform head = null;
            for (int i = 0; i < bn.Length; i++)
            {
                if (bn[i] == null) continue;
                if (bn[i].name == "Head") { iHead = i; head = bn[i]; }
                else if (bn[i].name == "Neck") iNeck = i;
            }
            if (iHead < 0) return;
            var under = new HashSet<int>();
            for (int i = 0; i < bn.Length; i++) if (bn[i] != null && RaceModel.UnderOrIs(bn[i], head)) under.Add(i);
            Vector3[] v = msh.vertices; BoneWeight[] w = msh.boneWeights;
            if (w.Length != v.Length) return;
            for (int i = 0; i < v.Length; i++)
                if (under.Contains(w[i].boneIndex0)) pts.Add(binds[iHead].MultiplyPoint3x4(v[i]));
            if (spacingCm > 0f && head != null)
            {
                // The spacing is turned from centimetres into bind units. Example: 2 cm with a
                // head lossyScale.x of 0.5 gives a step of 0.04.
                float step = spacingCm / (100f * Mathf.Max(1e-6f, head.lossyScale.x));
                int[] tri = msh.triangles;
                for (int ti = 0; ti + 2 < tri.Length; ti += 3)
                {
                    int a = tri[ti], bi = tri[ti + 1], c = tri[ti + 2];
                    if (!under.Contains(w[a].boneIndex0) || !under.Contains(w[bi].boneIndex0) || !under.Contains(w[c].boneIndex0)) continue;
                    Vector3 A = binds[iHead].MultiplyPoint3x4(v[a]), B = binds[iHead].MultiplyPoint3x4(v[bi]), C = binds[iHead].MultiplyPoint3x4(v[c]);
                    float longest = Mathf.Max(new[] { (A - B).magnitude, (B - C).magnitude, (C - A).magnitude });
                    // With 16 segments a triangle adds 17*18/2 - 3 = 150 points. Triangles of one
                    // segment add none.
                    int segs = Mathf.Min(16, Mathf.CeilToInt(longest / step));
                    if (segs <= 1) continue;
                    for (int s0 = 0; s0 <= segs; s0++)
                        for (int s1 = 0; s1 <= segs - s0; s1++)
                        {
                            int s2 = segs - s0 - s1;
                            // interior only; the corners are already in the discrete points
                            if (s0 == segs || s1 == segs || s2 == segs) continue;
                            pts.Add((A * s0 + B * s1 + C * s2) / segs);
                        }
                }
            }
            headBind = binds[iHead];
            if (iNeck >= 0) neckBind = binds[iNeck];
            // headBind is filled even when ok is false for lack of a Neck.
            ok = iNeck >= 0;
        }

        /// <summary>
        /// A map of the head's distance from its upper centre per direction around the axis: per cell a
        /// percentile (<see cref="RaceModel.GfHeadPct"/>) of the distances, empty cells filled from their
        /// neighbours and, where that fails, with the median of the measured cells.
        /// </summary>
        private static GfHead GfHeadMap(List<Vector3> pts, Vector3 axis)
        {
            // Fewer than 30 points give no map.
            if (pts.Count < 30) return null;
            var h = new GfHead { Axis = axis, N = pts.Count };
            GfFrame(axis, out h.E1, out h.E2);
            var proj = new List<float>(pts.Count);
            foreach (Vector3 p in pts) proj.Add(Vector3.Dot(p, axis));
            // proj is copied so its order keeps matching pts for the centre loop below. The 98th
            // percentile keeps a few stray vertices from setting the top.
            h.H = Pct(new List<float>(proj), 0.98f);                  // top of the vertices
            if (h.H < 1e-6f) return null;
            // The centre is taken from the vertices above half the head's height, so the lower part
            // of the mesh does not pull it down.
            Vector3 c = Vector3.zero; int upper = 0;
            for (int i = 0; i < pts.Count; i++)
                if (proj[i] > 0.5f * h.H) { c += pts[i]; upper++; }
            h.Upper = upper;
            if (upper < 10) return null;
            h.C = c / upper;                                          // the upper skull's centre
            var cell = new List<float>[GfHLat, GfHLon];
            foreach (Vector3 p in pts)
            {
                Vector3 d = p - h.C;
                float dist = d.magnitude; if (dist < 1e-7f) continue;
                GfHeadCell(h, d / dist, out float fl, out float fo);
                // The direction straight opposite the axis gives fl equal to GfHLat, so it is
                // clamped into the last row.
                int lat = Mathf.Clamp((int)fl, 0, GfHLat - 1);
                // The double modulo wraps negative indices, for example -1 into GfHLon - 1.
                int lon = ((int)fo % GfHLon + GfHLon) % GfHLon;
                if (cell[lat, lon] == null) cell[lat, lon] = new List<float>();
                cell[lat, lon].Add(dist);
            }
            for (int lat = 0; lat < GfHLat; lat++)
                for (int lon = 0; lon < GfHLon; lon++)
                {
                    // A cell with fewer than 3 distances is treated as a hole.
                    bool enough = cell[lat, lon] != null && cell[lat, lon].Count >= 3;
                    h.R[lat, lon] = enough ? Pct(cell[lat, lon], RaceModel.GfHeadPct) : float.NaN;
                    if (enough) h.Measured++;
                }
            // Holes: a direction that hits too few vertices (the hood opening, under the chin) leaves a
            // cell empty; it takes the mean of its measured neighbours, pass by pass.
            var known = new List<float>();
            foreach (float v in h.R) if (!float.IsNaN(v)) known.Add(v);
            if (known.Count == 0) return null;
            // Each pass reads the copy, so holes fill one ring of cells per pass. GfHLat + GfHLon
            // passes bound the spread.
            for (int pass = 0; pass < GfHLat + GfHLon; pass++)
            {
                var copy = (float[,])h.R.Clone();
                bool any = false;
                for (int lat = 0; lat < GfHLat; lat++)
                    for (int lon = 0; lon < GfHLon; lon++)
                    {
                        if (!float.IsNaN(h.R[lat, lon])) continue;
                        float s = 0; int n = 0;
                        // Latitude neighbours stop at the poles, while longitude neighbours wrap.
                        var nb = new[] { (-1, 0), (1, 0), (0, -1), (0, 1) };
                        foreach (var (dl, dn) in nb)
                        {
                            int l2 = lat + dl, l3 = ((lon + dn) % GfHLon + GfHLon) % GfHLon;
                            if (l2 < 0 || l2 >= GfHLat || float.IsNaN(copy[l2, l3])) continue;
                            s += copy[l2, l3]; n++;
                        }
                        if (n > 0) h.R[lat, lon] = s / n; else any = true;
                    }
                if (!any) break;
            }
            // Remaining holes take the median of the measured cells.
            float mean = Pct(known, 0.5f);
            for (int lat = 0; lat < GfHLat; lat++)
                for (int lon = 0; lon < GfHLon; lon++)
                    if (float.IsNaN(h.R[lat, lon])) h.R[lat, lon] = mean;
            return h;
        }

        private static void GfHeadCell(GfHead h, Vector3 dir, out float fl, out float fo)
        {
            float ang = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dir, h.Axis), -1f, 1f));
            float az = Mathf.Atan2(Vector3.Dot(dir, h.E2), Vector3.Dot(dir, h.E1));
            fl = ang / Mathf.PI * GfHLat;                             // 0..GfHLat from the axis to its opposite
            // Atan2 gives -π..π, so this maps to 0..GfHLon. Example: az 0 with GfHLon 16 gives 8.
            fo = (az / (2f * Mathf.PI) + 0.5f) * GfHLon;              // wraps all the way round
        }

        private static float GfHeadSample(GfHead h, Vector3 dir)
        {
            GfHeadCell(h, dir, out float fl, out float fo);
            // The 0.5 shift puts sample points on cell centres, so a direction through a centre
            // returns that cell exactly. Latitude is clamped at both ends.
            float fla = Mathf.Clamp(fl - 0.5f, 0f, GfHLat - 1f);
            float flon = fo - 0.5f;
            int l0 = Mathf.FloorToInt(fla), l1 = Mathf.Min(l0 + 1, GfHLat - 1);
            float fl2 = fla - l0;
            int o0 = Mathf.FloorToInt(flon), o1 = o0 + 1; float fo2 = flon - o0;
            // Longitude wraps for the interpolation. Example: flon -0.3 gives o0 = last column, o1
            // = 0 and fo2 = 0.7.
            o0 = ((o0 % GfHLon) + GfHLon) % GfHLon; o1 = ((o1 % GfHLon) + GfHLon) % GfHLon;
            return Mathf.Lerp(Mathf.Lerp(h.R[l0, o0], h.R[l0, o1], fo2), Mathf.Lerp(h.R[l1, o0], h.R[l1, o1], fo2), fl2);
        }
    }
}
