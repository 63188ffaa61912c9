/*
 * Snap keeps a per-mesh history of vertex arrays, one entry per named stage, while On is true, and
 * Note attaches free-text notes to the same record. CauseDump and DumpPieces later compare the
 * earliest readable snapshot with the final vertices to find triangle edges that stretched past
 * twice or shrank below half their starting length. CauseDump groups those edges by dominant bone
 * and by seam vertices and writes fef-cause-<tag>.txt; DumpPieces credits each torn triangle to
 * the stage that deformed it most and writes fef-trace-<tag>-pieces.tsv. Overlay builds a coloured
 * skinned marker mesh over chosen triangles, and Unmark destroys markers by their shared name.
 * Snapshots have to be taken while On is set, before either dump is called.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    // Records vertex snapshots of fitted meshes per stage and reports where the fit tears them.
    public static class FefFitTrace
    {
        /// <summary>
        /// Used as both the marker mesh name and its GameObject name; Unmark finds markers only by
        /// this transform name.
        /// </summary>
        public const string MarkerName = "FEF_Marker";

        /// <summary>
        /// Gates Snap and Note; with it false nothing new is recorded, but existing records stay in
        /// Recs.
        /// </summary>
        public static bool On = false;
        /// <summary>
        /// Keyed by Mesh.GetInstanceID, so every Snap on the same mesh object appends to one
        /// record.
        /// </summary>
        public static readonly Dictionary<int, Rec> Recs = new Dictionary<int, Rec>();
        public static string Legend = "";

        /// <summary>
        /// Stage and V are parallel lists: entry i of Stage labels entry i of V, and V holds null
        /// where the mesh was unreadable at that stage.
        /// </summary>
        public sealed class Rec
        {
            public string Name;
            public Mesh Mesh;
            /// <summary>
            /// Taken from the first readable snapshot only and reused for every later stage.
            /// </summary>
            public int[] Tris;
            public List<string> Stage = new List<string>();
            public List<Vector3[]> V = new List<Vector3[]>();
            /// <summary>
            /// Notes from Note, each followed by ';', appended to the DumpPieces summary line.
            /// </summary>
            public string Clamp = "";
        }

        // Per-bone cause analysis of torn edges, written to fef-cause-<tag>.txt; returns a one-line summary per piece.
        public static string CauseDump(string tag, string filter, Player p)
        {
            // Invariant culture keeps '.' as the decimal separator in the report regardless of
            // system locale.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var summary = new StringBuilder();
            // Inactive renderers are included; with no player the array is empty and bone names
            // fall back to "b" plus the index.
            SkinnedMeshRenderer[] renderers = p != null ? p.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            foreach (var r in Recs.Values.ToList())
            {
                if (r.Mesh == null || r.Tris == null) continue;
                // Case-insensitive substring match on the mesh name; an empty filter keeps every
                // record.
                if (!string.IsNullOrEmpty(filter) && r.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Drops unreadable stages so the first and last entries both carry vertex data.
                var stages = new List<KeyValuePair<string, Vector3[]>>();
                for (int s = 0; s < r.V.Count; s++)
                {
                    if (r.V[s] != null)
                        stages.Add(new KeyValuePair<string, Vector3[]>(r.Stage[s], r.V[s]));
                }
                // At least two readable stages are needed to measure any change.
                if (stages.Count < 2) continue;

                Vector3[] first = stages[0].Value;
                // The after-fit state is the mesh's current vertices when it is still readable,
                // otherwise the last stored snapshot.
                Vector3[] last = r.Mesh.isReadable ? r.Mesh.vertices : stages[stages.Count - 1].Value;
                int n = first.Length;
                // Index-by-index comparison only works if the vertex count did not change between
                // first and last.
                if (last.Length != n) continue;

                var mesh = r.Mesh;
                // The first renderer whose shared mesh is this exact mesh supplies the bone
                // transforms used for naming.
                SkinnedMeshRenderer smr = renderers.FirstOrDefault(x => x != null && x.sharedMesh == mesh);
                Transform[] bones = smr != null ? smr.bones : null;
                BoneWeight[] bw = r.Mesh.isReadable ? r.Mesh.boneWeights : null;
                // Per-vertex bone weights are required for clustering; an unreadable mesh or
                // mismatched weight count skips the piece.
                if (bw == null || bw.Length != n) continue;

                // A vertex is attributed to its boneIndex0 influence alone, named from the
                // renderer's bone array or as "b<index>" when that lookup fails.
                Func<int, string> boneName = i =>
                {
                    int b = bw[i].boneIndex0;
                    if (bones == null || b < 0 || b >= bones.Length || bones[b] == null) return "b" + b.ToString();
                    return bones[b].name;
                };
                // Counts a vertex as multi-weighted once its second influence weighs more than
                // 0.05.
                Func<int, bool> isMultiWeighted = i => bw[i].weight1 > 0.05f;
                var ratios = new List<float>();
                // Reads from ratios, which must already be sorted; index is floor(f*(count-1)), so
                // with 101 ratios p95 reads index 95 and f=1 reads the maximum.
                Func<float, float> percentile = f =>
                {
                    if (ratios.Count <= 0) return 0f;
                    return ratios[Mathf.Clamp((int)(f * (ratios.Count - 1)), 0, ratios.Count - 1)];
                };

                // Clusters are keyed by bone name, so bones sharing a name fall into one cluster.
                var boneOf = new string[n];
                for (int v = 0; v < n; v++) boneOf[v] = boneName(v);

                var clusters = new Dictionary<string, List<int>>();
                for (int v = 0; v < n; v++)
                {
                    List<int> list;
                    if (!clusters.TryGetValue(boneOf[v], out list))
                        clusters[boneOf[v]] = list = new List<int>();
                    list.Add(v);
                }

                var meanShift = new Dictionary<string, Vector3>();
                sb.Append("== ").Append(r.Name).Append(" stages [").Append(string.Join(">", stages.Select(s => s.Key))).Append("] verts ").Append(n).Append(" tris ").Append(r.Tris.Length / 3).Append('\n');
                // Largest clusters first; meanShift is filled here for the torn-pair lines later.
                foreach (var kv in clusters.OrderByDescending(k => k.Value.Count))
                {
                    Vector3 mean = Vector3.zero;
                    foreach (int v in kv.Value) mean += last[v] - first[v];
                    mean /= kv.Value.Count;
                    meanShift[kv.Key] = mean;
                    float spread = 0f;
                    // Spread is the largest distance of any vertex's own displacement from the
                    // cluster's mean displacement, i.e. how far the cluster departs from a rigid
                    // shift.
                    foreach (int v in kv.Value) spread = Mathf.Max(spread, (last[v] - first[v] - mean).magnitude);
                    int multi = kv.Value.Count(isMultiWeighted);
                    sb.Append("  bone ").Append(kv.Key).Append(" verts ").Append(kv.Value.Count).Append(" mean shift cm (")
                        .Append((mean.x * 100f).ToString("0.0", ci)).Append(',')
                        .Append((mean.y * 100f).ToString("0.0", ci)).Append(',')
                        .Append((mean.z * 100f).ToString("0.0", ci)).Append(") within-cluster spread cm ")
                        .Append((spread * 100f).ToString("0.0", ci)).Append(" multi-weighted ").Append(multi).Append('\n');
                }

                // Vertices sharing a source position (UV/normal seams): do they drift apart after the fit?
                var coincident = new Dictionary<Vector3Int, List<int>>();
                // Quantises source positions to 1e-5 units, so 0.123456 becomes 12346 and vertices
                // within rounding share a key.
                float scale = 100000f;
                for (int v = 0; v < n; v++)
                {
                    var key = new Vector3Int(Mathf.RoundToInt(first[v].x * scale), Mathf.RoundToInt(first[v].y * scale), Mathf.RoundToInt(first[v].z * scale));
                    List<int> list;
                    if (!coincident.TryGetValue(key, out list))
                        coincident[key] = list = new List<int>(2);
                    list.Add(v);
                }
                // Each vertex in a group of two or more points to the group's first member as
                // representative; singletons keep -1.
                var groupOf = new int[n];
                for (int v = 0; v < n; v++) groupOf[v] = -1;
                int groups = 0;
                int splitGroups = 0;
                float maxSplit = 0f;
                foreach (var group in coincident.Values)
                {
                    if (group.Count < 2) continue;
                    groups++;
                    float split = 0f;
                    for (int g = 1; g < group.Count; g++)
                        split = Mathf.Max(split, (last[group[g]] - last[group[0]]).magnitude);
                    // 0.005 units is reported as 5 mm, since every length is printed as
                    // centimetres by multiplying by 100.
                    if (split > 0.005f) splitGroups++;
                    maxSplit = Mathf.Max(maxSplit, split);
                    foreach (int v in group) groupOf[v] = group[0];
                }

                int[] tris = r.Tris;
                var seen = new HashSet<long>();
                int edges = 0;
                int torn = 0;
                int diffBone = 0;
                int splitVertex = 0;
                int sameBone = 0;
                int flipped = 0;
                int triCount = tris.Length / 3;
                int tornTris = 0;
                var pairCounts = new Dictionary<string, int>();
                var pairRatios = new Dictionary<string, List<float>>();
                float longestTorn = 0f;
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // Cross products give area-scaled face normals; a triangle counts as flipped
                    // when the normal reverses, and near-degenerate source triangles are skipped.
                    Vector3 before = Vector3.Cross(first[tris[t + 1]] - first[tris[t]], first[tris[t + 2]] - first[tris[t]]);
                    Vector3 after = Vector3.Cross(last[tris[t + 1]] - last[tris[t]], last[tris[t + 2]] - last[tris[t]]);
                    if (before.sqrMagnitude > 1e-14f && Vector3.Dot(before.normalized, after.normalized) < 0f) flipped++;

                    bool triTorn = false;
                    for (int e = 0; e < 3; e++)
                    {
                        int a = tris[t + e];
                        int b = tris[t + (e + 1) % 3];
                        // Packs the smaller index into the high 32 bits so each undirected edge
                        // has one key and is measured once, even when shared by two triangles.
                        long edgeKey = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                        // Because a shared edge is measured only at its first visit, tornTris
                        // credits a torn edge to the first triangle that reaches it.
                        if (!seen.Add(edgeKey)) continue;
                        edges++;
                        float lenBefore = (first[a] - first[b]).magnitude;
                        float lenAfter = (last[a] - last[b]).magnitude;
                        // Near-zero-length source edges are counted in edges but left out of the
                        // ratio statistics.
                        if (lenBefore < 1e-06f) continue;
                        float ratio = lenAfter / lenBefore;
                        ratios.Add(ratio);
                        // Torn means more than doubled or less than halved, e.g. a 1 cm edge
                        // ending at 2.5 cm (ratio 2.5) or 0.4 cm (ratio 0.4).
                        if (ratio > 2f || ratio < 0.5f)
                        {
                            torn++;
                            triTorn = true;
                            longestTorn = Mathf.Max(longestTorn, lenAfter);
                            // An end is split when it belongs to a coincident group and ended more
                            // than 5 mm from that group's representative.
                            bool splitEnd = (groupOf[a] >= 0 && (last[a] - last[groupOf[a]]).magnitude > 0.005f)
                                || (groupOf[b] >= 0 && (last[b] - last[groupOf[b]]).magnitude > 0.005f);
                            // Classification order: different bones first, then split-vertex ends,
                            // else plain same-bone tearing, so each torn edge lands in exactly one
                            // bucket.
                            if (boneOf[a] != boneOf[b])
                            {
                                diffBone++;
                                // Names are ordered ordinally so A|B and B|A tally under the same
                                // key.
                                string pair = string.CompareOrdinal(boneOf[a], boneOf[b]) < 0 ? boneOf[a] + " | " + boneOf[b] : boneOf[b] + " | " + boneOf[a];
                                int count;
                                pairCounts.TryGetValue(pair, out count);
                                pairCounts[pair] = count + 1;
                                List<float> list;
                                if (!pairRatios.TryGetValue(pair, out list))
                                    pairRatios[pair] = list = new List<float>();
                                list.Add(ratio);
                            }
                            else if (splitEnd)
                            {
                                splitVertex++;
                            }
                            else
                            {
                                sameBone++;
                            }
                        }
                    }
                    if (triTorn) tornTris++;
                }

                // Sorting here is what makes the percentile lookups valid.
                ratios.Sort();
                sb.Append("  edges ").Append(edges)
                    .Append(" ratio p50 ").Append(percentile(0.5f).ToString("0.00", ci))
                    .Append(" p95 ").Append(percentile(0.95f).ToString("0.00", ci))
                    .Append(" max ").Append(percentile(1f).ToString("0.00", ci))
                    .Append(" | torn edges ").Append(torn).Append(" (tris ").Append(tornTris)
                    .Append("): different-bone ends ").Append(diffBone)
                    .Append(", same-bone with split-vertex end ").Append(splitVertex)
                    .Append(", same-bone no split ").Append(sameBone)
                    .Append(" | flipped triangles ").Append(flipped).Append("/").Append(triCount)
                    .Append(" | coincident groups ").Append(groups).Append(" split>5mm ").Append(splitGroups)
                    .Append(" max ").Append((maxSplit * 100f).ToString("0.0", ci))
                    .Append(" cm | longest torn edge cm ").Append((longestTorn * 100f).ToString("0.0", ci)).Append('\n');

                // Only the ten bone pairs with the most torn edges are listed.
                foreach (var pc in pairCounts.OrderByDescending(k => k.Value).Take(10))
                {
                    string[] names = pc.Key.Split(new string[] { " | " }, StringSplitOptions.None);
                    // Shift difference falls back to zero when either name has no cluster entry.
                    Vector3 shiftDiff = meanShift.ContainsKey(names[0]) && meanShift.ContainsKey(names[1]) ? meanShift[names[0]] - meanShift[names[1]] : Vector3.zero;
                    List<float> pr = pairRatios[pc.Key];
                    pr.Sort();
                    sb.Append("    torn across ").Append(pc.Key).Append(": ").Append(pc.Value)
                        .Append(" edges, ratio median ").Append(pr[pr.Count / 2].ToString("0.00", ci))
                        .Append(", mean shift difference cm ").Append((shiftDiff.magnitude * 100f).ToString("0.0", ci)).Append('\n');
                }

                summary.Append(r.Name).Append(": torn edges ").Append(torn).Append("/").Append(edges)
                    .Append(" (diff-bone ").Append(diffBone).Append(", split-vertex ").Append(splitVertex)
                    .Append(", same-bone ").Append(sameBone).Append("), flipped ").Append(flipped).Append("/").Append(triCount)
                    .Append(", split groups ").Append(splitGroups).Append("/").Append(groups).Append(" || ");
            }

            // Write failures are swallowed so the summary is still returned.
            try
            {
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-cause-" + tag + ".txt"), sb.ToString());
            }
            catch (Exception)
            {
            }
            // Empty when no record passed the filter and checks above.
            if (summary.Length <= 0) return "no traced piece (fittrace on before wearing)";
            return summary.ToString();
        }

        public static void Snap(Mesh m, string stage)
        {
            // Does nothing unless tracing is on, so meshes fitted before On was set have no
            // history.
            if (!On || m == null) return;
            Rec rec;
            if (!Recs.TryGetValue(m.GetInstanceID(), out rec))
            {
                rec = new Rec { Name = m.name, Mesh = m };
                Recs[m.GetInstanceID()] = rec;
            }
            // An unreadable mesh still gets a labelled null entry so Stage and V stay
            // index-aligned.
            if (!m.isReadable)
            {
                rec.Stage.Add(stage + "(unreadable)");
                rec.V.Add(null);
                return;
            }
            if (rec.Tris == null) rec.Tris = m.triangles;
            rec.Stage.Add(stage);
            rec.V.Add(m.vertices);
        }

        public static void Note(Mesh m, string note)
        {
            Rec rec;
            // Only meshes already recorded by Snap take notes; others are ignored.
            if (On && m != null && Recs.TryGetValue(m.GetInstanceID(), out rec))
                rec.Clamp += note + ";";
        }

        // Deviation of an edge ratio from 1, symmetric for stretch and shrink.
        public static float Dev(float r)
        {
            // Non-positive ratios map to 99 as an extreme value; otherwise shrink is inverted, so
            // 0.25 and 4 both give 4.
            if (r <= 0f) return 99f;
            return r >= 1f ? r : 1f / r;
        }

        // Per-stage movement and torn-triangle table, written to fef-trace-<tag>-pieces.tsv; returns a summary per piece.
        public static string DumpPieces(string tag, string filter)
        {
            var ci = CultureInfo.InvariantCulture;
            // One TSV row per torn triangle follows this header; centre columns are first-stage
            // positions.
            var tsv = new StringBuilder("piece\ttri\towner\tfinalMaxRatio\tfinalMinRatio\tcx\tcy\tcz\n");
            var lines = new List<string>();
            foreach (var rec in Recs.Values.ToList())
            {
                if (rec.Mesh == null) continue;
                if (!string.IsNullOrEmpty(filter) && rec.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Every stage was unreadable, so only the stage names can be reported.
                if (rec.V.Count == 0 || rec.V.All(v => v == null))
                {
                    lines.Add(rec.Name + ": stages [" + string.Join(">", rec.Stage) + "] NOT READABLE, no vertex data");
                    continue;
                }

                var stages = new List<KeyValuePair<string, Vector3[]>>();
                for (int s = 0; s < rec.V.Count; s++)
                {
                    if (rec.V[s] != null)
                        stages.Add(new KeyValuePair<string, Vector3[]>(rec.Stage[s], rec.V[s]));
                }

                var line = new StringBuilder(rec.Name + ": stages [" + string.Join(">", rec.Stage) + "]");
                // Movement is measured between consecutive readable stages; a vertex counts as
                // moved past 1e-6 units.
                for (int s = 1; s < stages.Count; s++)
                {
                    float maxMove = 0f;
                    int moved = 0;
                    int count = stages[s].Value.Length;
                    // A count change makes per-index comparison meaningless, so that stage is
                    // labelled and skipped.
                    if (stages[s - 1].Value.Length != count)
                    {
                        line.Append(" " + stages[s].Key + ": vertex count changed");
                        continue;
                    }
                    for (int v = 0; v < count; v++)
                    {
                        float d = (stages[s].Value[v] - stages[s - 1].Value[v]).magnitude;
                        if (d > 1e-06f) moved++;
                        if (d > maxMove) maxMove = d;
                    }
                    line.Append(" | " + stages[s].Key + " moved " + moved.ToString() + "/" + count.ToString() + " max " + (maxMove * 100f).ToString("0.0", ci) + " u*100");
                }

                int[] tris = rec.Tris;
                int torn = 0;
                var owners = new Dictionary<string, int>();
                // With a single readable stage first and last are the same array, every ratio is 1
                // and nothing is torn.
                if (tris != null && stages.Count >= 1)
                {
                    Vector3[] first = stages[0].Value;
                    Vector3[] last = stages[stages.Count - 1].Value;
                    if (first.Length == last.Length)
                    {
                        // The t+2 bound ignores a trailing partial triangle.
                        for (int t = 0; t + 2 < tris.Length; t += 3)
                        {
                            float maxRatio = 0f;
                            // Starts high so any measured edge lowers it; if all three edges are
                            // degenerate the triangle stays untorn.
                            float minRatio = 99f;
                            var stageDev = new float[stages.Count];
                            for (int e = 0; e < 3; e++)
                            {
                                int a = tris[t + e];
                                int b = tris[t + (e + 1) % 3];
                                float lenFirst = (first[a] - first[b]).magnitude;
                                if (lenFirst < 1e-07f) continue;
                                float ratio = (last[a] - last[b]).magnitude / lenFirst;
                                maxRatio = Mathf.Max(maxRatio, ratio);
                                minRatio = Mathf.Min(minRatio, ratio);
                                // stageDev[s] holds the worst Dev of this triangle's edges between
                                // stage s-1 and stage s.
                                for (int s = 1; s < stages.Count; s++)
                                {
                                    Vector3[] cur = stages[s].Value;
                                    Vector3[] prev = stages[s - 1].Value;
                                    float lenPrev = (prev[a] - prev[b]).magnitude;
                                    if (lenPrev < 1e-07f) continue;
                                    stageDev[s] = Mathf.Max(stageDev[s], Dev((cur[a] - cur[b]).magnitude / lenPrev));
                                }
                            }
                            if (maxRatio > 2f || minRatio < 0.5f)
                            {
                                torn++;
                                // The owner is the stage with the largest step deviation; index 0
                                // remains only if no later stage recorded any deviation, reported
                                // as "first".
                                int worst = 0;
                                for (int s = 1; s < stages.Count; s++)
                                {
                                    if (stageDev[s] > stageDev[worst]) worst = s;
                                }
                                string owner = worst == 0 ? "first" : stages[worst].Key;
                                int c;
                                owners.TryGetValue(owner, out c);
                                owners[owner] = c + 1;
                                // The centre uses first-stage positions, locating the triangle on
                                // the unfitted mesh.
                                Vector3 centre = (first[tris[t]] + first[tris[t + 1]] + first[tris[t + 2]]) / 3f;
                                tsv.Append(rec.Name).Append('\t').Append(t / 3).Append('\t').Append(owner).Append('\t')
                                    .Append(maxRatio.ToString("0.00", ci)).Append('\t')
                                    .Append(minRatio.ToString("0.00", ci)).Append('\t')
                                    .Append(centre.x.ToString("0.000", ci)).Append('\t')
                                    .Append(centre.y.ToString("0.000", ci)).Append('\t')
                                    .Append(centre.z.ToString("0.000", ci)).Append('\n');
                            }
                        }
                    }
                }
                // The total triangle count here includes untorn ones, and owners lists how torn
                // triangles split among stages.
                line.Append(" | torn " + torn.ToString() + "/" + (tris != null ? tris.Length / 3 : 0).ToString()
                    + " by " + string.Join(",", owners.Select(kv => kv.Key + "=" + kv.Value.ToString()))
                    + (rec.Clamp.Length > 0 ? " | " + rec.Clamp : ""));
                lines.Add(line.ToString());
            }
            // Unlike CauseDump, a write failure here is not caught and reaches the caller.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-trace-" + tag + "-pieces.tsv"), tsv.ToString());
            return string.Join(" || ", lines);
        }

        // Removes every marker overlay under the player.
        public static void Unmark(Player p)
        {
            if (p == null) return;
            // The matches are copied into a list before any Destroy call, and Unity's Destroy
            // takes effect at frame end.
            foreach (var t in p.GetComponentsInChildren<Transform>(true).Where(x => x != null && x.name == MarkerName).ToList())
                UnityEngine.Object.Destroy(t.gameObject);
        }

        // Builds a skinned overlay of the picked triangles, coloured per pick, riding the source renderer's bones.
        public static int Overlay(SkinnedMeshRenderer src, Mesh m, Vector3[] verts, int[] tri, List<KeyValuePair<int, Color>> pick)
        {
            // Zero means nothing was built.
            if (src == null || m == null || pick.Count == 0) return 0;
            Vector3[] normals = m.normals;
            BoneWeight[] weights = m.boneWeights;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            // Bone weights per vertex are required for skinning; normals are optional and only
            // used for the offset.
            if (weights == null || weights.Length != verts.Length) return 0;

            var positions = new List<Vector3>();
            var boneWeights = new List<BoneWeight>();
            var colors = new List<Color>();
            var indices = new List<int>();
            // Each picked triangle gets three vertices of its own, not shared, so each pick can
            // carry its own colour; the key is a triangle index into tri.
            foreach (var kv in pick)
            {
                for (int c = 0; c < 3; c++)
                {
                    int v = tri[kv.Key * 3 + c];
                    // Pushes each corner 0.003 units along its normal so the overlay sits just
                    // above the source surface.
                    positions.Add(verts[v] + (hasNormals ? normals[v] * 0.003f : Vector3.zero));
                    boneWeights.Add(weights[v]);
                    colors.Add(kv.Value);
                    indices.Add(positions.Count - 1);
                }
            }

            // 32-bit indices let the overlay exceed 65535 vertices, which is more than 21845
            // picked triangles.
            var mesh = new Mesh { name = MarkerName, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(positions);
            mesh.SetColors(colors);
            mesh.boneWeights = boneWeights.ToArray();
            // Copying the source bindposes lets the copied bone weights deform with the same bones
            // as the source.
            mesh.bindposes = m.bindposes;
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();

            // Placed as a sibling with the source's local transform and layer so it overlays the
            // same space.
            var go = new GameObject(MarkerName) { layer = src.gameObject.layer };
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            // Tries shaders in order until one is found; the picked colours are stored as vertex
            // colours.
            var mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Color"));
            mat.color = Color.white;
            smr.sharedMaterial = mat;
            smr.bones = src.bones;
            smr.rootBone = src.rootBone;
            // Source bounds plus updateWhenOffscreen keep the marker from being culled while the
            // source is visible.
            smr.localBounds = src.localBounds;
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = ShadowCastingMode.Off;
            smr.receiveShadows = false;
            // Reports how many triangles were marked.
            return pick.Count;
        }
    }
}
