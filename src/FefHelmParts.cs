/*
 * Builds a curved cheek guard into a GearMesh, sized by k and mirrored in x by sd. The local
 * Surface maps (s, t, off) to a point. Two sheets at ±th/2 are meshed from an 11×10 grid of that
 * surface, and a side wall joins them along a walk around the edge. The walk is then closed along
 * the top and drawn as a rim tube with Path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Procedural helmet parts. Cheek guard only.
    /// </summary>
    public static class FefHelmParts
    {
        // sd = flank side (+1 or -1); the guard is mirrored across it.
        /// <param name="rim">If set, trim the guard's edge with this mat; otherwise steel.</param>
        public static void CheekGuard(GearMesh m, Vector3 top, int sd, float k,
            GearMat steel, GearMat gold, GearMat? rim = null, float rimR = 0.0019f)
        {
            // For k = 1: height 0.07, thickness 0.009 and bend radius 0.095.
            float H = 0.07f * k, th = 0.009f * k, R = 0.095f * k;
            // Faces tilt inward at this slope as they go down.
            float lean = Mathf.Tan(10f * Mathf.Deg2Rad);
            // Point on the guard surface: s across (-1..1), t down (0..1), off through the thickness.
            Vector3 Surface(float s, float t, float off)
            {
                // ax stays 0 down to t = .38 and reaches 1 at t = 1, so the width rx stays .046k
                // on the upper part and tapers to 0 at the bottom tip.
                float ax = Mathf.Max(0f, (t - .38f) / .62f);
                float rx = .046f * k * Mathf.Sqrt(Mathf.Max(0f, 1f - ax * ax * ax * ax));
                float px = s * rx;
                // A parabola standing in for a circle of radius R: at px = .046 (k = 1) the bow is
                // about 0.0111.
                float bow = px * px / (2f * R);
                return top + new Vector3(sd * (off + .012f * k * t * t + .004f * k) - sd * (bow + H * t * lean),
                                         -H * t, px);
            }
            int mat = m.Sub(steel);
            for (int side = 0; side < 2; side++)
            {
                float off = side == 0 ? th * .5f : -th * .5f;
                int[,] g = new int[11, 10];
                for (int i = 0; i <= 10; i++) for (int j = 0; j <= 9; j++)
                {
                    float s = -1f + 2f * i / 10f, t = j / 9f;
                    Vector3 pos = Surface(s, t, off);
                    // Tangents come from central differences, clamped at the grid edges.
                    Vector3 tanS = Surface(Mathf.Min(1f, s + .05f), t, off) - Surface(Mathf.Max(-1f, s - .05f), t, off);
                    Vector3 n = Vector3.Cross(Surface(s, Mathf.Min(1f, t + .05f), off)
                                              - Surface(s, Mathf.Max(0f, t - .05f), off), tanS).normalized;
                    n *= side == 0 ? 1f : -1f;
                    // The front sheet's normal is forced toward +sd·x and the back sheet's toward
                    // −sd·x.
                    if (Vector3.Dot(n, new Vector3(sd, 0f, 0f)) * (side == 0 ? 1f : -1f) < 0f) n = -n;
                    g[i, j] = m.Vert(pos, n, new Vector2((s + 1f) * .5f, t));
                }
                for (int i = 0; i < 10; i++) for (int j = 0; j < 9; j++)
                {
                    // The winding depends on both the sheet and sd, so faces stay outward when the
                    // guard is mirrored.
                    if ((side == 0) == (sd > 0)) m.Quad(mat, g[i, j], g[i + 1, j], g[i + 1, j + 1], g[i, j + 1]);
                    else m.Quad(mat, g[i, j], g[i, j + 1], g[i + 1, j + 1], g[i + 1, j]);
                }
            }
            // Edge walk: down the s = -1 edge, then back up the s = +1 edge.
            var gpts = new List<Vector3>();
            var gst = new List<Vector2>();
            // Thirty-three samples: the first half runs down s = -1, and from u = .5 it runs back
            // up s = +1 from t = 1 to t = 0.
            for (int i = 0; i <= 32; i++)
            {
                float u = i / 32f;
                float s = u < .5f ? -1f : 1f;
                float t = u < .5f ? u * 2f : (1f - u) * 2f;
                gpts.Add(Surface(s, t, 0f)); gst.Add(new Vector2(s, t));
            }
            Vector3 gctr = Surface(0f, .5f, 0f);
            int gfirst = -1;
            for (int idx = 0; idx < gst.Count; idx++)
            {
                Vector2 st = gst[idx];
                Vector3 a = Surface(st.x, st.y, th * .5f), b = Surface(st.x, st.y, -th * .5f);
                Vector3 n = Vector3.Cross(gpts[Mathf.Min(idx + 1, gst.Count - 1)]
                                          - gpts[Mathf.Max(idx - 1, 0)], a - b).normalized;
                // Points the wall normal away from the guard's middle.
                if (Vector3.Dot(n, gpts[idx] - gctr) < 0f) n = -n;
                int va = m.Vert(a, n, new Vector2(0f, 0f));
                // The wall quads use va + 1 for this vertex, which relies on Vert returning
                // consecutive indices.
                m.Vert(b, n, new Vector2(1f, 0f));
                if (gfirst >= 0)
                {
                    m.Quad(mat, gfirst, va, va + 1, gfirst + 1);
                    // Both windings are emitted, so the wall shows from either side.
                    m.Quad(mat, gfirst, gfirst + 1, va + 1, va);
                }
                gfirst = va;
            }
            // Rim: the edge walk, closed along the top edge.
            for (int fi = 1; fi <= 6; fi++) gpts.Add(Surface(1f - 2f * fi / 6f, 0f, 0f));
            m.Path(gpts, _ => rimR * k, rim.GetValueOrDefault(steel), 6, true);
        }
    }
}
