/*
 * Draws the vanilla body mesh's UV layout to disk and subdivides shell meshes. DumpBodyUv colours
 * each submesh-0 triangle by a body region, taken from the first bone slot of its first vertex,
 * draws its edges into a 1024-pixel PNG per valid UV channel, then writes a text list of uv0
 * triangles. SubdivideShell first compacts the mesh to the vertices its triangles use, then splits
 * every triangle into four per level. It shares edge midpoints through a per-level cache and
 * blends each vertex attribute, skin weights through MixWeights. IsCape is a name-prefix test on a
 * renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using static FairyRace.RaceModel;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Dump the vanilla body's UV layout: one PNG per present UV channel with
        // every triangle's edges drawn in its body region's colour, plus a text
        // list of the uv0 triangles tagged with their region.
        public string DumpBodyUv(string dir)
        {
            // Only the seven named regions get their own colour; "hand", "foot", "other" and any
            // other value fall to grey.
            Color32 RegionColor(string region)
            {
                switch (region)
                {
                    case "chest":
                        return new Color32(255, 80, 80, 255);
                    case "waist":
                        return new Color32(255, 180, 0, 255);
                    case "thigh":
                        return new Color32(80, 255, 80, 255);
                    case "shin":
                        return new Color32(0, 160, 255, 255);
                    case "upper arm":
                        return new Color32(255, 0, 255, 255);
                    case "forearm":
                        return new Color32(0, 255, 255, 255);
                    case "head":
                        return new Color32(255, 255, 255, 255);
                    default:
                        return new Color32(160, 160, 160, 255);
                }
            }
            // Returns before any file is written, so nothing lands in the directory.
            if (m_body == null || m_body.sharedMesh == null)
            {
                return "no vanilla body";
            }
            Mesh mesh = m_body.sharedMesh;
            BoneWeight[] weights = mesh.boneWeights;
            Transform[] bones = m_body.bones;
            // Only submesh 0 is drawn and listed; triangles in other submeshes are ignored.
            int[] tris = mesh.GetTriangles(0);
            List<KeyValuePair<string, Vector2[]>> channels = new List<KeyValuePair<string, Vector2[]>>();
            channels.Add(new KeyValuePair<string, Vector2[]>("uv", mesh.uv));
            channels.Add(new KeyValuePair<string, Vector2[]>("uv2", mesh.uv2));
            channels.Add(new KeyValuePair<string, Vector2[]>("uv3", mesh.uv3));
            channels.Add(new KeyValuePair<string, Vector2[]>("uv4", mesh.uv4));
            string report = "";
            foreach (KeyValuePair<string, Vector2[]> channel in channels)
            {
                // A channel that is missing or whose length differs from the vertex count gets no
                // PNG and is reported as "none".
                if (channel.Value == null || channel.Value.Length != mesh.vertexCount)
                {
                    report = report + channel.Key + " none; ";
                }
                else
                {
                    Vector2[] uv = channel.Value;
                    report = report + channel.Key + " ok; ";
                    int N = 1024;
                    Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
                    Color32[] px = new Color32[N * N];
                    // Plots 65 evenly spaced points from one end to the other rather than a
                    // continuous line, so an edge longer than about 65 pixels shows gaps.
                    void Line(Vector2 from, Vector2 to, Color32 color)
                    {
                        int steps = 64;
                        for (int s = 0; s <= steps; s++)
                        {
                            Vector2 p = Vector2.Lerp(from, to, (float)s / (float)steps);
                            // Only the fractional part is used, so UVs outside 0..1 wrap: u = 1.25
                            // maps to 0.25 * 1024 = 256, and u = -0.25 maps to 0.75 * 1024 = 768;
                            // the clamp catches float rounding at the edges.
                            int x = Mathf.Clamp((int)((p.x - Mathf.Floor(p.x)) * N), 0, N - 1);
                            int y = Mathf.Clamp((int)((p.y - Mathf.Floor(p.y)) * N), 0, N - 1);
                            // SetPixels32 fills rows from the bottom, so v = 0 ends up at the
                            // bottom of the PNG, as in UV space.
                            px[y * N + x] = color;
                        }
                    }
                    // The whole canvas starts as opaque black so only drawn edges stand out.
                    for (int k = 0; k < px.Length; k++)
                    {
                        px[k] = new Color32(0, 0, 0, 255);
                    }
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int i0 = tris[t];
                        int i1 = tris[t + 1];
                        int i2 = tris[t + 2];
                        // A missing or short weight array gives -1, which the next check turns
                        // into "other".
                        int bi = weights != null && weights.Length > i0 ? weights[i0].boneIndex0 : -1;
                        string region;
                        if (bi < 0 || bi >= bones.Length || bones[bi] == null)
                        {
                            region = "other";
                        }
                        else
                        {
                            string boneName = bones[bi].name;
                            // When GfRegion gives null, the bone name is matched by substring:
                            // "Hand" wins over "Foot" or "Toe", and anything else is "other".
                            region = RaceModel.GfRegion(boneName) ?? (boneName.Contains("Hand") ? "hand" : (boneName.Contains("Foot") || boneName.Contains("Toe")) ? "foot" : "other");
                        }
                        Color32 color = RegionColor(region);
                        Line(uv[i0], uv[i1], color);
                        Line(uv[i1], uv[i2], color);
                        Line(uv[i2], uv[i0], color);
                    }
                    tex.SetPixels32(px);
                    tex.Apply(false);
                    Directory.CreateDirectory(dir);
                    // The channel key is part of the name, e.g. shelltex_bodyuv.png and
                    // shelltex_bodyuv2.png.
                    File.WriteAllBytes(Path.Combine(dir, "shelltex_body" + channel.Key + ".png"), ImageConversion.EncodeToPNG(tex));
                    // Each texture is destroyed once it is encoded, so one 1024x1024 texture
                    // exists at a time.
                    UnityEngine.Object.Destroy(tex);
                }
            }
            StringBuilder sb = new StringBuilder();
            Vector2[] uv0 = mesh.uv;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                // Same region lookup as the drawing loop, except that an unmatched bone keeps its
                // own name rather than becoming hand, foot or other.
                int bi = weights != null && weights.Length > i0 ? weights[i0].boneIndex0 : -1;
                string region;
                if (bi < 0 || bi >= bones.Length || bones[bi] == null)
                {
                    region = "other";
                }
                else
                {
                    region = RaceModel.GfRegion(bones[bi].name) ?? bones[bi].name;
                }
                // Spaces become underscores so each line splits into seven whitespace-separated
                // fields: region, then u and v for each of the three corners with four decimals.
                sb.Append(region.Replace(' ', '_')).Append(' ')
                    .Append(uv0[i0].x.ToString("0.0000")).Append(' ').Append(uv0[i0].y.ToString("0.0000")).Append(' ')
                    .Append(uv0[i1].x.ToString("0.0000")).Append(' ').Append(uv0[i1].y.ToString("0.0000")).Append(' ')
                    .Append(uv0[i2].x.ToString("0.0000")).Append(' ').Append(uv0[i2].y.ToString("0.0000")).AppendLine();
            }
            File.WriteAllText(Path.Combine(dir, "shelltex_bodytris.txt"), sb.ToString());
            // The report lists each of the four channels in order, e.g. "uv ok; uv2 none; uv3
            // none; uv4 none; ".
            return "body uv of " + mesh.name + " (" + mesh.vertexCount.ToString() + " verts): " + report;
        }

        /// <summary>
        /// Rewrites m in place. Only submesh-0 triangles, positions, normals, uv0 and bone weights
        /// survive. Each optional array is carried only when its length matches the vertex count.
        /// levels = 0 still compacts the mesh and merges it into one submesh. When bind is given
        /// with one entry per vertex, it is rebuilt in step with the new vertices; otherwise it is
        /// emptied.
        /// </summary>
        internal static void SubdivideShell(Mesh m, int levels, List<KeyValuePair<int, float>[]> bind = null)
        {
            Vector3[] v = m.vertices;
            Vector3[] n2 = m.normals;
            Vector2[] u = m.uv;
            BoneWeight[] w2 = m.boneWeights;
            int[] tri = m.GetTriangles(0);
            bool hasN = n2 != null && n2.Length == v.Length;
            bool hasUv = u != null && u.Length == v.Length;
            bool hasW = w2 != null && w2.Length == v.Length;
            List<Vector3> pos = new List<Vector3>();
            List<Vector3> nrm = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<BoneWeight> wts = new List<BoneWeight>();
            // Maps each source vertex to its compacted index in first-use order; vertices no
            // triangle uses are dropped, and a vertex shared by several triangles is stored once.
            Dictionary<int, int> idx = new Dictionary<int, int>();
            List<int> index = new List<int>(tri.Length);
            bool hasB = bind != null && bind.Count == v.Length;
            List<KeyValuePair<int, float>[]> nb = new List<KeyValuePair<int, float>[]>();
            foreach (int src in tri)
            {
                int id;
                if (!idx.TryGetValue(src, out id))
                {
                    id = pos.Count;
                    idx[src] = id;
                    pos.Add(v[src]);
                    if (hasB)
                    {
                        nb.Add(bind[src]);
                    }
                    if (hasN)
                    {
                        nrm.Add(n2[src]);
                    }
                    if (hasUv)
                    {
                        uvs.Add(u[src]);
                    }
                    if (hasW)
                    {
                        wts.Add(w2[src]);
                    }
                }
                index.Add(id);
            }
            // Every level multiplies the triangle count by four: 100 triangles at levels = 2
            // become 400, then 1600.
            for (int step = 0; step < levels; step++)
            {
                // The cache is rebuilt per level so an edge shared by two triangles gets a single
                // midpoint, which keeps neighbours welded.
                Dictionary<long, int> mid = new Dictionary<long, int>();
                Func<int, int, int> MidOf = (int a, int x) =>
                {
                    // The smaller index goes in the high part, so (a, x) and (x, a) give the same
                    // key.
                    long a2 = ((a < x) ? ((((long)a) << GfNS) | ((uint)x)) : ((((long)x) << GfNS) | ((uint)a)));
                    int m2;
                    if (!mid.TryGetValue(a2, out m2))
                    {
                        m2 = pos.Count;
                        mid[a2] = m2;
                        // Positions and UVs are plain averages; the normal is the renormalised sum
                        // of the two ends.
                        pos.Add((pos[a] + pos[x]) * 0.5f);
                        if (hasB)
                        {
                            nb.Add(MixBind(nb[a], nb[x]));
                        }
                        if (hasN)
                        {
                            nrm.Add((nrm[a] + nrm[x]).normalized);
                        }
                        if (hasUv)
                        {
                            uvs.Add((uvs[a] + uvs[x]) * 0.5f);
                        }
                        if (hasW)
                        {
                            wts.Add(MixWeights(wts[a], wts[x]));
                        }
                    }
                    return m2;
                };
                List<int> nidx = new List<int>(index.Count * 4);
                for (int tpos = 0; tpos + 2 < index.Count; tpos = tpos + 3)
                {
                    int a = index[tpos];
                    int x = index[tpos + 1];
                    int y = index[tpos + 2];
                    int ab = MidOf(a, x);
                    int bc = MidOf(x, y);
                    int ca = MidOf(y, a);
                    // Three corner triangles (a, ab, ca), (ab, x, bc), (ca, bc, y) plus the centre
                    // (ab, bc, ca), all wound the same way as the parent.
                    nidx.AddRange(new int[] { a, ab, ca, ab, x, bc, ca, bc, y, ab, bc, ca });
                }
                index = nidx;
            }
            // The caller's list is refilled in place, so the caller's reference now holds one
            // entry per new vertex.
            if (hasB)
            {
                bind.Clear();
                bind.AddRange(nb);
            }
            else if (bind != null)
            {
                bind.Clear();
            }
            // Old attributes, including extra UV channels, tangents and colours, are discarded.
            // Vertices are set before triangles so the new indices are in range when SetTriangles
            // runs.
            m.Clear(false);
            m.SetVertices(pos);
            if (hasN)
            {
                m.SetNormals(nrm);
            }
            if (hasUv)
            {
                m.SetUVs(0, uvs);
            }
            if (hasW)
            {
                m.boneWeights = wts.ToArray();
            }
            // Everything is written back as one submesh, whatever the source had.
            m.subMeshCount = 1;
            m.SetTriangles(index, 0);
            m.RecalculateBounds();
        }

        // Average two skin weights (half each), keep the four strongest bones and renormalise.
        private static BoneWeight MixWeights(BoneWeight a, BoneWeight b)
        {
            // Each input contributes half of each positive weight, and a bone present in both is
            // summed: a = bone 3 at 1.0 with b = bone 3 at 0.5 and bone 7 at 0.5 gives bone 3 at
            // 0.75 and bone 7 at 0.25.
            Dictionary<int, float> acc = new Dictionary<int, float>();
            void Add(int bi, float w)
            {
                if (w <= 0f)
                {
                    return;
                }
                float prev;
                acc[bi] = (acc.TryGetValue(bi, out prev) ? prev : 0f) + w * 0.5f;
            }
            Add(a.boneIndex0, a.weight0);
            Add(a.boneIndex1, a.weight1);
            Add(a.boneIndex2, a.weight2);
            Add(a.boneIndex3, a.weight3);
            Add(b.boneIndex0, b.weight0);
            Add(b.boneIndex1, b.weight1);
            Add(b.boneIndex2, b.weight2);
            Add(b.boneIndex3, b.weight3);
            // At most eight bones can enter; only the four heaviest are kept.
            List<KeyValuePair<int, float>> top = acc.OrderByDescending(kv => kv.Value).Take(4).ToList();
            float total = 0f;
            foreach (KeyValuePair<int, float> kv in top)
            {
                total += kv.Value;
            }
            // If both inputs have no positive weight, the list is empty and the result stays all
            // zero; the guard only prevents dividing by zero.
            if (total <= 0f)
            {
                total = 1f;
            }
            BoneWeight result = default(BoneWeight);
            // The remaining weights are scaled to sum to 1 and stored from heaviest to lightest,
            // so slot 0 holds the dominant bone.
            for (int i = 0; i < top.Count; i++)
            {
                float w = top[i].Value / total;
                int bi = top[i].Key;
                if (i == 0)
                {
                    result.boneIndex0 = bi;
                    result.weight0 = w;
                }
                else if (i == 1)
                {
                    result.boneIndex1 = bi;
                    result.weight1 = w;
                }
                else if (i == 2)
                {
                    result.boneIndex2 = bi;
                    result.weight2 = w;
                }
                else
                {
                    result.boneIndex3 = bi;
                    result.weight3 = w;
                }
            }
            return result;
        }

        /// <summary>
        /// Null gives false; otherwise the renderer's name must start with "cape", ignoring case.
        /// </summary>
        internal static bool IsCape(SkinnedMeshRenderer r)
        {
            return r != null && ((UnityEngine.Object)r).name.StartsWith("cape", StringComparison.OrdinalIgnoreCase);
        }
    }
}
