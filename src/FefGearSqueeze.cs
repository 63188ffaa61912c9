/*
 * Measures how points sit against a body mesh given as a vertex array VV and index triples VF.
 * Each public method first bins every triangle into a hash grid of Cell-sized cubes by its
 * bounding box. Then, for each query point, it scans the 5 by 5 by 5 block of cells around that
 * point and keeps the nearest closest point on any candidate triangle. OutsideVanilla returns one
 * signed distance per point, and T6 reduces the same search to a percentage of mapped points. Both
 * methods rebuild the grid on every call and keep nothing between calls.
 */
using System.Collections.Generic;
using UnityEngine;

// Fit verdict against the vanilla body mesh: signed distances of squeezed vertices, and the share of
// mapped vertices left outside the body.
namespace FairyRace
{
    public sealed class FefSqVerdictResult
    {
        public bool Near;
        public float T6;
        public int N;
        /// <summary>
        /// Why starts as an empty string, not null.
        /// </summary>
        public string Why = "";
    }

    internal static class FefSqVerdict
    {
        /// <summary>
        /// Cell is the grid cube edge in mesh units, and T6 also uses it as its outside tolerance.
        /// Ring 2 scans cells cx-2..cx+2 on each axis. Any triangle that passes within 2*Cell =
        /// 0.12 of the point overlaps one of those cells, so distances up to 0.12 are exact. A
        /// result above 0.12 may not be the true nearest.
        /// </summary>
        private const float Cell = 0.06f;
        private const int Ring = 2;

        // closest point on triangle abc to p
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
                return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
                return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
                return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
                return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
                return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        private static long Key(int x, int y, int z)
        {
            // Shifts each cell coordinate by 4096 and packs it into its own 20-bit field at bit
            // 40, 20 or 0. The fields stay apart only while each shifted value is in 0..1048575.
            // Example: Key(-1, 0, 2) packs 4095, 4096 and 4098.
            return (long)(x + 4096) << 40 | (long)(y + 4096) << 20 | (long)(z + 4096);
        }

        // signed distance of each point to the vanilla mesh (+ outside, - inside); 0.12 when no triangle is near
        public static float[] OutsideVanilla(Vector3[] X, Vector3[] VV, int[] VF)
        {
            // A triangle is added to every cell its axis-aligned bounding box touches, so a large
            // triangle appears in many lists.
            var grid = new Dictionary<long, List<int>>();
            // Integer division drops any trailing indices that do not form a full triple.
            int triCount = VF.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                Vector3 ta = VV[VF[3 * t]];
                Vector3 tb = VV[VF[3 * t + 1]];
                Vector3 tc = VV[VF[3 * t + 2]];
                Vector3 lo = Vector3.Min(ta, Vector3.Min(tb, tc));
                Vector3 hi = Vector3.Max(ta, Vector3.Max(tb, tc));
                // FloorToInt sends negative coordinates to the lower cell. Example: x = -0.01
                // gives -0.167, which floors to -1, not 0.
                int x0 = Mathf.FloorToInt(lo.x / Cell), x1 = Mathf.FloorToInt(hi.x / Cell);
                int y0 = Mathf.FloorToInt(lo.y / Cell), y1 = Mathf.FloorToInt(hi.y / Cell);
                int z0 = Mathf.FloorToInt(lo.z / Cell), z1 = Mathf.FloorToInt(hi.z / Cell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = Key(x, y, z);
                            List<int> list;
                            if (!grid.TryGetValue(key, out list))
                            {
                                list = new List<int>();
                                grid[key] = list;
                            }
                            list.Add(t);
                        }
            }

            float[] result = new float[X.Length];
            for (int i = 0; i < X.Length; i++)
            {
                Vector3 pt = X[i];
                int cx = Mathf.FloorToInt(pt.x / Cell);
                int cy = Mathf.FloorToInt(pt.y / Cell);
                int cz = Mathf.FloorToInt(pt.z / Cell);
                float best = float.MaxValue;
                bool outside = true;
                // A fresh set for each point, because one triangle can sit in several of the
                // scanned cells and should be measured once per point.
                var seen = new HashSet<int>();
                for (int x = cx - Ring; x <= cx + Ring; x++)
                    for (int y = cy - Ring; y <= cy + Ring; y++)
                        for (int z = cz - Ring; z <= cz + Ring; z++)
                        {
                            List<int> tris;
                            if (!grid.TryGetValue(Key(x, y, z), out tris))
                                continue;
                            foreach (int t in tris)
                            {
                                if (!seen.Add(t))
                                    continue;
                                Vector3 ta = VV[VF[3 * t]];
                                Vector3 tb = VV[VF[3 * t + 1]];
                                Vector3 tc = VV[VF[3 * t + 2]];
                                Vector3 q = Closest(pt, ta, tb, tc);
                                float d = (pt - q).magnitude;
                                // Only a strictly smaller distance replaces the best, so on a tie
                                // the first triangle met keeps its sign.
                                if (d < best)
                                {
                                    best = d;
                                    // The sign comes from the unnormalized face normal, so it
                                    // follows the winding order of VF. A point lying exactly on
                                    // the surface gives a dot product of 0 and counts as inside.
                                    outside = Vector3.Dot(pt - q, Vector3.Cross(tb - ta, tc - ta)) > 0f;
                                }
                            }
                        }
                // Examples: nearest at 0.03 on the normal side gives 0.03, on the other side gives
                // -0.03, and no triangle in the block gives 0.12, the search reach.
                result[i] = best == float.MaxValue ? 0.12f : (outside ? best : -best);
            }
            return result;
        }

        // percent of mapped points (dom != null) that lie outside the vanilla mesh by more than a cell, or find no triangle
        public static float T6(Vector3[] X, string[] dom, Vector3[] VV, int[] VF, out int n)
        {
            var grid = new Dictionary<long, List<int>>();
            int triCount = VF.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                Vector3 ta = VV[VF[3 * t]];
                Vector3 tb = VV[VF[3 * t + 1]];
                Vector3 tc = VV[VF[3 * t + 2]];
                Vector3 lo = Vector3.Min(ta, Vector3.Min(tb, tc));
                Vector3 hi = Vector3.Max(ta, Vector3.Max(tb, tc));
                int x0 = Mathf.FloorToInt(lo.x / Cell), x1 = Mathf.FloorToInt(hi.x / Cell);
                int y0 = Mathf.FloorToInt(lo.y / Cell), y1 = Mathf.FloorToInt(hi.y / Cell);
                int z0 = Mathf.FloorToInt(lo.z / Cell), z1 = Mathf.FloorToInt(hi.z / Cell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = Key(x, y, z);
                            List<int> list;
                            if (!grid.TryGetValue(key, out list))
                            {
                                list = new List<int>();
                                grid[key] = list;
                            }
                            list.Add(t);
                        }
            }

            // Points whose dom entry is null are skipped and do not count toward n, so dom must be
            // at least as long as X.
            int mapped = 0;
            int outsideCount = 0;
            for (int i = 0; i < X.Length; i++)
            {
                if (dom[i] == null)
                    continue;
                mapped++;
                Vector3 pt = X[i];
                int cx = Mathf.FloorToInt(pt.x / Cell);
                int cy = Mathf.FloorToInt(pt.y / Cell);
                int cz = Mathf.FloorToInt(pt.z / Cell);
                float best = float.MaxValue;
                bool outside = true;
                var seen = new HashSet<int>();
                for (int x = cx - Ring; x <= cx + Ring; x++)
                    for (int y = cy - Ring; y <= cy + Ring; y++)
                        for (int z = cz - Ring; z <= cz + Ring; z++)
                        {
                            List<int> tris;
                            if (!grid.TryGetValue(Key(x, y, z), out tris))
                                continue;
                            foreach (int t in tris)
                            {
                                if (!seen.Add(t))
                                    continue;
                                Vector3 ta = VV[VF[3 * t]];
                                Vector3 tb = VV[VF[3 * t + 1]];
                                Vector3 tc = VV[VF[3 * t + 2]];
                                Vector3 q = Closest(pt, ta, tb, tc);
                                float d = (pt - q).magnitude;
                                if (d < best)
                                {
                                    best = d;
                                    outside = Vector3.Dot(pt - q, Vector3.Cross(tb - ta, tc - ta)) > 0f;
                                }
                            }
                        }
                // Inside points always pass, however deep. Outside points count only beyond one
                // Cell. Example: 0.05 outside passes, 0.07 outside counts, and a point with no
                // triangle in its block counts.
                if (best == float.MaxValue || (outside && best > Cell))
                    outsideCount++;
            }
            n = mapped;
            // With no mapped points, n is 0 and the result is the worst score, 100. Example: 3
            // outside of 40 mapped gives 7.5.
            if (mapped <= 0)
                return 100f;
            return 100f * outsideCount / mapped;
        }
    }
}
