/*
 * Loads every fef_part_ prefab from the fefparts asset bundle and checks each readable mesh under
 * it for internal consistency. Normals, uv and tangents are compared to the vertex count, with an
 * empty array allowed. The bounds are recomputed from the vertices and compared to the stored
 * bounds within 0.001, and triangle indices are checked against the vertex count. Problems from
 * all meshes are collected and reported together, so one bad mesh does not hide another.
 * Non-readable meshes are counted and skipped, and the step fails if none could be checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v407 (2026-12-03): the third build-to-game path copies vertices
    /// in place (CopySerialized: the source mesh's buffer into the
    /// prefab's existing mesh, lengths never changing). A delivery that
    /// misses its path would leave the old shape wearing the new
    /// stage's UVs. Every FEF_Part_ mesh the builder can overwrite must
    /// be internally consistent: per-vertex arrays the length of the
    /// vertex buffer, no triangle index past it, and the shipped bounds
    /// at the vertices' actual bounds.
    /// </summary>
    public static class FefSelfTest407
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("meshoverwrite", "v407", Doc =
            "FEF_Part_ meshes overwritten in place by the builder (CopySerialized) " +
            "ship fresh vertices: per-vertex arrays match the vertex count and the " +
            "bounds match the vertices")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            yield return Step("meshoverwrite: every FEF_Part_ mesh in fefparts is " +
                "self-consistent (arrays = vertex count, bounds = vertices)", () =>
                {
                    var bundle = FefBundles.Get("fefparts");
                    // Error is read only to build the failure message; a null result shows as "no
                    // error".
                    E(bundle != null, "fefparts bundle not loaded: " + (FefBundles.Error("fefparts") ?? "no error"));
                    int seen = 0;
                    int skippedReadable = 0;
                    List<string> problems = new List<string>();
                    foreach (string path in bundle.GetAllAssetNames())
                    {
                        // Bundle asset names come back as lower-case paths, which is why the match
                        // uses lower-case fef_part_.
                        if (!path.Contains("fef_part_") || !path.EndsWith(".prefab")) continue;
                        GameObject prefab = bundle.LoadAsset<GameObject>(path);
                        if (prefab == null) continue;
                        // Passing true includes inactive children, so hidden parts are checked
                        // too.
                        foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                        {
                            Mesh m = mf.sharedMesh;
                            if (m == null) { problems.Add(prefab.name + ": no mesh"); continue; }
                            // The CPU-side arrays of a non-readable mesh are not available, so
                            // such meshes are counted rather than checked.
                            if (!m.isReadable) { skippedReadable++; continue; }
                            Vector3[] v = m.vertices;
                            int n = v.Length;
                            if (n == 0) { problems.Add(prefab.name + ": 0 vertices"); continue; }
                            // An empty array means the channel is absent, which is allowed; only a
                            // non-empty array of the wrong length is a problem. For example, 120
                            // vertices with 96 uvs is reported as "uv 96 vs 120".
                            if (m.normals.Length != 0 && m.normals.Length != n)
                                problems.Add(prefab.name + ": normals " + m.normals.Length + " vs " + n);
                            if (m.uv.Length != 0 && m.uv.Length != n)
                                problems.Add(prefab.name + ": uv " + m.uv.Length + " vs " + n);
                            if (m.tangents.Length != 0 && m.tangents.Length != n)
                                problems.Add(prefab.name + ": tangents " + m.tangents.Length + " vs " + n);
                            // The box starts as a zero-size point at the first vertex and grows to
                            // hold the rest. n is at least 1 here because of the zero check above.
                            Bounds bb = new Bounds(v[0], Vector3.zero);
                            for (int i = 1; i < n; i++) bb.Encapsulate(v[i]);
                            // Center and size are each compared by the length of their difference
                            // vector, against a 0.001 tolerance.
                            if ((bb.center - m.bounds.center).magnitude > 0.001f ||
                                (bb.size - m.bounds.size).magnitude > 0.001f)
                                problems.Add(prefab.name + ": bounds " + m.bounds + " vs vertices " + bb);
                            // Only the first out-of-range index of a mesh is reported, and then
                            // the scan of that mesh stops.
                            foreach (int t in m.triangles)
                                if (t >= n) { problems.Add(prefab.name + ": triangle index " + t + " >= " + n); break; }
                            // seen counts every readable mesh that has vertices, whether or not it
                            // added problems.
                            seen++;
                            Log("meshoverwrite: " + prefab.name + " " + n + " vertices ok");
                        }
                    }
                    E(seen > 0, "no readable FEF_Part_ mesh checked (skipped " + skippedReadable + ")");
                    // All collected problems go into one message, separated by semicolons.
                    E(problems.Count == 0, string.Join("; ", problems));
                }, 0.1f);
        }
    }
}
