/*
 * Answers signed-distance queries against a GirthSurface by searching its triangle grid outward
 * from the query point's cell, one cubic shell at a time. The search stops as soon as the nearest
 * hit is provably final. The sign comes from the stored normal of the winning triangle. The nested
 * PushIsland, StarResult and PushClass types hold squeeze data and carry no logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // The gear-squeeze pure-math engine: surface distance queries, push islands and result holders.
    internal static partial class FefGearSqueezeMath
    {
        public sealed partial class GirthSurface
        {
            // signed distance from p to the surface (+ along the nearest triangle's normal); 9 when no triangle is found
            public float Signed(Vector3 p, out Vector3 nrm)
            {
                nrm = Vector3.up;
                // 1e9 and bestTri -1 mark "nothing found yet". nrm stays Vector3.up when the
                // search finds nothing.
                float bestSq = 1e9f;
                int bestTri = -1;
                Vector3 bestPt = Vector3.zero;
                int cx = Cx(p.x);
                int cy = Cx(p.y);
                int cz = Cx(p.z);
                // Ring 0 is the point's own cell, and ring k is the shell of cells at Chebyshev
                // distance k. At most ProfBins + 1 rings are searched.
                for (int ring = 0; ring <= ProfBins; ring++)
                {
                    for (int x = cx - ring; x <= cx + ring; x++)
                        for (int y = cy - ring; y <= cy + ring; y++)
                            for (int z = cz - ring; z <= cz + ring; z++)
                            {
                                // only the shell of this ring; inner cells were searched already
                                if (Math.Max(Math.Abs(x - cx), Math.Max(Math.Abs(y - cy), Math.Abs(z - cz))) != ring)
                                    continue;
                                List<int> tris;
                                if (!grid.TryGetValue(Key(x, y, z), out tris))
                                    continue;
                                // There is no seen set here, so a triangle in several cells is
                                // measured again. The repeat cannot change the result, because
                                // only a strictly smaller distance replaces the best.
                                foreach (int t in tris)
                                {
                                    Vector3 q = Closest(p, V[T[3 * t]], V[T[3 * t + 1]], V[T[3 * t + 2]]);
                                    float dSq = (p - q).sqrMagnitude;
                                    if (dSq < bestSq)
                                    {
                                        bestSq = dSq;
                                        bestTri = t;
                                        bestPt = q;
                                    }
                                }
                            }
                    // The point lies inside its own cell, so any cell in ring+1 or beyond is at
                    // least ring*cell away. Once the best hit is that close, no later ring can
                    // beat it. Example with cell 0.05: at ring 2, a best of 0.08 stops the search,
                    // while 0.12 goes on to ring 3. At ring 0, only a distance of 0 stops it.
                    if (bestTri >= 0 && Mathf.Sqrt(bestSq) <= ring * cell)
                        break;
                }
                if (bestTri < 0)
                    return 9f;
                float dist = Mathf.Sqrt(bestSq);
                nrm = N[bestTri];
                // Points within 1e-5 of the surface stay positive whichever side they are on.
                if (dist > 1e-5f && Vector3.Dot(p - bestPt, N[bestTri]) < 0f)
                    dist = -dist;
                return dist;
            }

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
        }

        /// <summary>
        /// Factor and Need start at 1 and Dom and Top start empty. Verts, Hits and Feet stay null
        /// until assigned.
        /// </summary>
        public sealed class PushIsland
        {
            public int[] Verts;
            public PushClass Cls;
            public Vector3 Center;
            public Vector3 Move;
            public bool Capped;
            public Dictionary<int, float> Hits;
            public Dictionary<int, Vector3> Feet;
            public float Factor = 1f;
            public string Dom = "";
            public string Top = "";
            public float Need = 1f;
        }

        public sealed class StarResult
        {
            public float R;
            public bool Leak;
            public int Rays;
        }

        public enum PushClass
        {
            None = 0,
            // An island left unclassed is pushed vertex by vertex, so it may deform.
            Auto = None,
            Ring = 1,
            Strap = 2,
            Plate = 3,
            Cloth = 4,
        }
    }
}
