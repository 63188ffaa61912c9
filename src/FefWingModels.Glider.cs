using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The glider membrane: a skin stretched from the arm to the flank, both faces, rebuilt each
    // frame from the bones.
    public static partial class FefWingModels
    {
        const int GlRows = 8, GlCols = 6;

        // The cells of the GlRows x GlCols grid, both faces, three vertices per triangle; the
        // triangles run 0..n-1, so GliderSheet fills the vertices in this same order.
        public static void Glider(Mesh mesh, bool mirrored)
        {
            var uv = new List<Vector2>();
            for (int face = 0; face < 2; face++)
                for (int row = 0; row < GlRows - 1; row++)
                    for (int col = 0; col < GlCols - 1; col++)
                    {
                        Vector2 u00 = new Vector2(col / (float)(GlCols - 1), row / (float)(GlRows - 1));
                        Vector2 u11 = new Vector2((col + 1) / (float)(GlCols - 1), (row + 1) / (float)(GlRows - 1));
                        Vector2 u10 = new Vector2(u00.x, u11.y), u01 = new Vector2(u11.x, u00.y);
                        if ((face == 0) != mirrored) uv.AddRange(new[] { u00, u10, u11, u00, u11, u01 });
                        else uv.AddRange(new[] { u00, u11, u10, u00, u01, u11 });
                    }
            var v = new List<Vector3>(new Vector3[uv.Count]);
            var tris = new int[uv.Count];
            for (int i = 0; i < tris.Length; i++) tris[i] = i;
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
        }

        // A point along a three-point chain, t 0..1 over its two segments.
        static Vector3 Chain(Vector3[] pts, float t)
        {
            float at = t * 2f;
            int seg = Mathf.Min(1, (int)at);
            return Vector3.Lerp(pts[seg], pts[seg + 1], at - seg);
        }

        /// <summary>
        /// Stretches the membrane between the body and arm chains (world space) into dyn, in t's
        /// space; bunched behind the body while the arm hangs, spread and billowed when it is
        /// raised and open. Returns how spread it is, 0 folded .. 1 spread.
        /// </summary>
        public static float GliderSheet(Mesh dyn, Transform t, bool mirrored, Vector3[] body, Vector3[] arm,
            Vector3 side, Vector3 back, Vector3 up, float s, float open, Vector3[,] grid, List<Vector3> verts)
        {
            int rows = grid.GetLength(0), cols = grid.GetLength(1);
            Vector3 upper = arm[1] - arm[0];
            // The arm counts as folded when the upper arm points down: a dot of 0.3 or less is
            // fully spread, 0.9 or more fully folded.
            float folded = Mathf.Clamp01(((upper.sqrMagnitude > 1e-06f ? Vector3.Dot(upper.normalized, -up) : 1f) - 0.3f) / 0.6f);
            for (int row = 0; row < rows; row++)
            {
                float v = row / (float)(rows - 1);
                for (int col = 0; col < cols; col++)
                {
                    float u = col / (float)(cols - 1);
                    float belly = Mathf.Sin(u * Mathf.PI);
                    // The middle columns lag back along the chain, curving the trailing edge.
                    float along = v * (1f - 0.2f * belly * v * v * (1f - folded));
                    Vector3 w = Vector3.Lerp(Chain(body, along), Chain(arm, along), u);
                    w += (back * 0.065f + side * 0.02f - up * 0.015f) * belly * folded * s * (0.4f + 0.6f * v);
                    w += up * belly * 0.04f * s * (1f - folded) * (0.5f + 0.5f * open);
                    grid[row, col] = t.InverseTransformPoint(w);
                }
            }
            verts.Clear();
            for (int face = 0; face < 2; face++)
                for (int row = 0; row < rows - 1; row++)
                    for (int col = 0; col < cols - 1; col++)
                    {
                        Vector3 p00 = grid[row, col], p10 = grid[row + 1, col], p11 = grid[row + 1, col + 1], p01 = grid[row, col + 1];
                        if ((face == 0) != mirrored) { verts.Add(p00); verts.Add(p10); verts.Add(p11); verts.Add(p00); verts.Add(p11); verts.Add(p01); }
                        else { verts.Add(p00); verts.Add(p11); verts.Add(p10); verts.Add(p00); verts.Add(p01); verts.Add(p11); }
                    }
            dyn.SetVertices(verts);
            dyn.RecalculateNormals();
            dyn.RecalculateBounds();
            return 1f - folded;
        }
    }
}
