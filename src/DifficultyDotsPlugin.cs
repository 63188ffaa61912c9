/*
 * Three value structs hold measurement results and print them in invariant-culture text, and
 * HelmetIslands turns each readable mesh under a GameObject into diagnostic text lines. Dump maps
 * every mesh's vertices into the space of a given transform. It then calls Label twice, once
 * unwelded and once welded, to group vertices into connected islands. For each pass it reports
 * per-island counts and bounds, then adds a face-height histogram and uv-grid height spans.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    public struct HeadSeatStat
    {
        public bool Ok; public float CrownY; public float H; public float HalfW; public float HalfD; public float Cx; public float Cz; public int N;
        public float BoneY; public float BoneZ; public float Cu; public float Fz;
        /// <summary>
        /// Prints only the crown, size, mid and count fields; BoneY, BoneZ, Cu and Fz are left out
        /// of the text.
        /// </summary>
        public override string ToString()
        {
            if (!Ok) return "not measured";
            return "crown y " + CrownY.ToString("0.000", CultureInfo.InvariantCulture)
                + " H " + H.ToString("0.000", CultureInfo.InvariantCulture) + " halfW " + HalfW.ToString("0.000", CultureInfo.InvariantCulture)
                + " halfD " + HalfD.ToString("0.000", CultureInfo.InvariantCulture) + " mid x/z " + Cx.ToString("0.000", CultureInfo.InvariantCulture)
                + "/" + Cz.ToString("0.000", CultureInfo.InvariantCulture) + " n" + N;
        }
    }

    public struct HeadRow
    {
        public Vector3 Mm;
        public float Scale, Pitch;
        /// <summary>
        /// Scale 1 is the neutral value, so a zeroed HeadRow with Scale 0 is not None.
        /// </summary>
        public static HeadRow None { get { return new HeadRow { Mm = Vector3.zero, Scale = 1F }; } }

        /// <summary>
        /// Uses a 0.0001 tolerance on Scale and Pitch, so values that are close to neutral after
        /// arithmetic still count as None; Mm must match exactly.
        /// </summary>
        public bool IsNone { get { return Mm == Vector3.zero && Mathf.Abs(Scale - 1F) < 0.0001F && Mathf.Abs(Pitch) < 0.0001F; } }
        public override string ToString()
        {
            return "mm " + Mm.ToString("F0") + " scale " + Scale.ToString("0.00", CultureInfo.InvariantCulture)
                + " pitch " + Pitch.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
    public struct SkullStat
    {
        public bool Ok; public float Cx, Cz, CrownY, HalfW, HalfD, Hs, YLo; public int N, Band;
        /// <summary>
        /// Prints N and Band together as "n&lt;N&gt;/&lt;Band&gt;".
        /// </summary>
        public override string ToString()
        {
            if (!Ok) return "no skull";
            return "crown y " + CrownY.ToString("0.000", CultureInfo.InvariantCulture)
                + " Hs " + Hs.ToString("0.000", CultureInfo.InvariantCulture) + " halfW " + HalfW.ToString("0.000", CultureInfo.InvariantCulture)
                + " halfD " + HalfD.ToString("0.000", CultureInfo.InvariantCulture) + " mid x/z " + Cx.ToString("0.000", CultureInfo.InvariantCulture)
                + "/" + Cz.ToString("0.000", CultureInfo.InvariantCulture) + " n" + N + "/" + Band;
        }
    }

    public static class HelmetIslands
    {
        /// <summary>
        /// Three decimals with a dot separator, whatever the machine's culture is.
        /// </summary>
        static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        /* Connected-component label over a mesh's index buffer; weld also
           reunites triangles split across a uv seam, one radius deep */
        public static int[] Label(Mesh mesh, Vector3[] pv, bool weld, out int count)
        {
            // par is a union-find forest over vertex indices, and each vertex starts as its own
            // root.
            int nv = pv.Length;
            int[] par = new int[nv];
            for (int v = 0; v < nv; v++) par[v] = v;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] t = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Joins a with b and then a with c, so all three corners of a triangle end up
                    // under one root; a is found again because the first join may have moved it.
                    int a = Find(par, t[i]), b = Find(par, t[i + 1]), c = Find(par, t[i + 2]);
                    if (a != b) par[a] = b;
                    a = Find(par, t[i]); c = Find(par, t[i + 2]);
                    if (a != c) par[a] = c;
                }
            }
            if (weld)
            {
                Dictionary<long, int> where = new Dictionary<long, int>();
                for (int v = 0; v < nv; v++)
                {
                    // Rounds each position to a step of 1/2000 of a unit and mixes the axes with
                    // prime multipliers and xor; vertices that share a key are joined to the first
                    // vertex stored under that key.
                    long key = (long)Mathf.RoundToInt(pv[v].x * 2000F) * 73856093L
                        ^ (long)Mathf.RoundToInt(pv[v].y * 2000F) * 19349663L
                        ^ (long)Mathf.RoundToInt(pv[v].z * 2000F) * 83492791L;
                    int o;
                    if (where.TryGetValue(key, out o)) { int a = Find(par, v), b = Find(par, o); if (a != b) par[a] = b; }
                    else where[key] = v;
                }
            }
            // Roots are renumbered densely in order of each root's first vertex, so labels run
            // from 0 to count-1; an empty vertex array gives count 0.
            Dictionary<int, int> label = new Dictionary<int, int>();
            int[] idx = new int[nv];
            for (int v = 0; v < nv; v++)
            {
                int r = Find(par, v), id;
                if (!label.TryGetValue(r, out id)) { id = label.Count; label[r] = id; }
                idx[v] = id;
            }
            count = label.Count;
            return idx;
        }
        /// <summary>
        /// Path halving: each step points a node at its grandparent, which keeps later lookups
        /// short.
        /// </summary>
        static int Find(int[] p, int a) { while (p[a] != a) { p[a] = p[p[a]]; a = p[a]; } return a; }
        public static List<string> Dump(GameObject inst, Transform visual)
        {
            List<string> r = new List<string>();
            // The true argument includes inactive children.
            foreach (MeshFilter filter in inst.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                Mesh m = filter.sharedMesh;
                if (!m.isReadable) { r.Add("flapdump: " + m.name + " not readable"); continue; }
                // Maps mesh-local points into the local space of visual, so all meshes share one
                // frame for bounds and welding.
                Matrix4x4 fix = visual.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Vector3[] pv = m.vertices;
                Vector2[] uv = m.uv;
                Vector3[] wp = new Vector3[pv.Length];
                // Starts the bounds at plus and minus 1e9 so the first vertex replaces them.
                Vector3 lo = Vector3.one * 1e9F, hi = -lo;
                for (int v = 0; v < pv.Length; v++)
                {
                    wp[v] = fix.MultiplyPoint3x4(pv[v]);
                    lo = Vector3.Min(lo, wp[v]);
                    hi = Vector3.Max(hi, wp[v]);
                }
                float H = hi.y - lo.y;
                r.Add("flapdump mesh " + m.name + " obj " + filter.name + " verts " + pv.Length + " tris " + m.triangles.Length / 3
                    + " submeshes " + m.subMeshCount + " uv " + uv.Length + " H " + F(H)
                    + " bbox x " + F(lo.x) + ".." + F(hi.x) + " z " + F(lo.z) + ".." + F(hi.z));
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 follows only the index buffer; pass 1 also welds by position, so the
                    // two island counts show how much uv or normal seams split the mesh.
                    int nIsl; int[] idx = Label(m, wp, pass == 1, out nIsl);
                    int[] cnt = new int[nIsl]; int[] tris = new int[nIsl];
                    Vector3[] lo2 = new Vector3[nIsl], hi2 = new Vector3[nIsl]; Vector2[] uMean = new Vector2[nIsl];
                    for (int q = 0; q < nIsl; q++) { lo2[q] = Vector3.one * 1e9F; hi2[q] = -lo2[q]; }
                    for (int v = 0; v < pv.Length; v++)
                    {
                        int q = idx[v]; cnt[q]++;
                        lo2[q] = Vector3.Min(lo2[q], wp[v]); hi2[q] = Vector3.Max(hi2[q], wp[v]);
                        // uv is summed only for vertices that have one; the mean divides by cnt,
                        // which is at least 1 for every label because each label comes from a
                        // vertex.
                        if (v < uv.Length) uMean[q] += uv[v];
                    }
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        int[] t = m.GetTriangles(s);
                        // Counts a triangle under the island of its first corner; all three
                        // corners share that island after Label.
                        for (int i = 0; i + 2 < t.Length; i += 3) tris[idx[t[i]]]++;
                    }
                    r.Add("flapdump " + (pass == 1 ? "welded" : "shared") + " islands " + nIsl);
                    // Lists at most 40 islands. Island heights are given as fractions of the whole
                    // mesh height, where 0 is the lowest point and 1 the highest.
                    for (int q = 0; q < nIsl && q < 40; q++)
                        r.Add("  isl" + q + " v" + cnt[q] + " t" + tris[q] + " y " + F((lo2[q].y - lo.y) / H) + ".." + F((hi2[q].y - lo.y) / H)
                            + " x " + F(lo2[q].x) + ".." + F(hi2[q].x) + " z " + F(lo2[q].z) + ".." + F(hi2[q].z)
                            + " uv " + F(uMean[q].x / cnt[q]) + "," + F(uMean[q].y / cnt[q]));
                }
                /* Height histogram over faces, and the height span of
                   a face cloud at a 6x6 grid of uv cells. */
                int[] hist = new int[20];
                // banLo starts at 9 and banHi at -9, outside the 0..1 height range, so any face
                // written to a cell replaces them.
                int[] cell = new int[36]; float[] banLo = new float[36], banHi = new float[36];
                for (int q = 0; q < 36; q++) { banLo[q] = 9F; banHi[q] = -9F; }
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    int[] t = m.GetTriangles(s);
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        float y = ((wp[t[i]].y + wp[t[i + 1]].y + wp[t[i + 2]].y) / 3F - lo.y) / H;
                        // Each bin covers 5% of the height; for example, a centroid at 0.53 gives
                        // 10.6, which falls in bin 10. The clamp puts the top face, where y is 1,
                        // into bin 19.
                        hist[Mathf.Clamp((int)(y * 20F), 0, 19)]++;
                        // The uv grid is built only when every vertex has a uv.
                        if (uv.Length == pv.Length)
                        {
                            Vector2 u = (uv[t[i]] + uv[t[i + 1]] + uv[t[i + 2]]) / 3F;
                            // The row comes from uv y and the column from uv x; for example, uv
                            // (0.25, 0.9) gives row 5 and column 1, which is cell 31.
                            int c = Mathf.Clamp((int)(u.y * 6F), 0, 5) * 6 + Mathf.Clamp((int)(u.x * 6F), 0, 5);
                            cell[c]++; banLo[c] = Mathf.Min(banLo[c], y); banHi[c] = Mathf.Max(banHi[c], y);
                        }
                    }
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder("flapdump tri-height hist (bin 0 = lowest 5%): ");
                for (int q = 0; q < 20; q++) sb.Append(hist[q]).Append(q < 19 ? " " : "");
                r.Add(sb.ToString());
                for (int v5 = 0; v5 < 6; v5++)
                {
                    sb = new System.Text.StringBuilder("flapdump uvgrid v" + v5 + ":");
                    for (int u = 0; u < 6; u++)
                    {
                        int c = v5 * 6 + u;
                        // An empty cell prints only its count of 0, with no height span.
                        sb.Append(" [").Append(cell[c]).Append(cell[c] > 0 ? " y" + F(banLo[c]) + ".." + F(banHi[c]) : "").Append("]");
                    }
                    r.Add(sb.ToString());
                }
            }
            return r;
        }
    }
}
