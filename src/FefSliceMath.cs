using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Plane-cut measuring of a body mesh: cuts a triangle mesh with a plane into loops (closed
    /// rings and open chains), and from horizontal cuts 5 mm apart finds a body's landmarks: where
    /// the legs merge (the crotch), where each arm leaves the trunk (the armpits) and the waist,
    /// plus the girth of every limb at stations along its bones. Pure mesh math, no game calls.
    /// </summary>
    public static class FefSliceMath
    {
        /// <summary>The height step of the horizontal cuts, in metres.</summary>
        public const float Step = 0.005f;

        /// <summary>The bones measured at stations (a quarter, half and three quarters along each).</summary>
        public static readonly string[] StationNames =
        {
            "Hips", "Spine", "Spine1", "Spine2", "Neck",
            "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg",
            "LeftArm", "LeftForeArm", "RightArm", "RightForeArm"
        };

        static readonly Dictionary<string, string> s_child = new Dictionary<string, string>
        {
            { "Hips", "Spine" }, { "Spine", "Spine1" }, { "Spine1", "Spine2" }, { "Spine2", "Neck" }, { "Neck", "Head" },
            { "LeftUpLeg", "LeftLeg" }, { "LeftLeg", "LeftFoot" }, { "RightUpLeg", "RightLeg" }, { "RightLeg", "RightFoot" },
            { "LeftArm", "LeftForeArm" }, { "LeftForeArm", "LeftHand" }, { "RightArm", "RightForeArm" }, { "RightForeArm", "RightHand" }
        };

        /// <summary>One cut curve in a plane: a closed ring or an open chain.</summary>
        public sealed class Loop
        {
            public Vector3[] P;
            public Vector2[] Q;
            public bool Open;
            public float Perimeter, Area, Width, Depth;
            /// <summary>The smallest closed loop around this one, or -1.</summary>
            public int Parent = -1;
            public Vector3 O, U, V;

            public Vector2 To2(Vector3 p)
            {
                Vector3 d = p - O;
                return new Vector2(Vector3.Dot(d, U), Vector3.Dot(d, V));
            }

            /// <summary>Even-odd point in polygon; an open chain contains nothing.</summary>
            public bool Contains(Vector2 q)
            {
                if (Open || Q == null || Q.Length < 3) return false;
                bool inside = false;
                for (int i = 0, j = Q.Length - 1; i < Q.Length; j = i++)
                    if ((Q[i].y > q.y) != (Q[j].y > q.y)
                        && q.x < (Q[j].x - Q[i].x) * (q.y - Q[i].y) / (Q[j].y - Q[i].y) + Q[i].x)
                        inside = !inside;
                return inside;
            }

            public Vector2 Centre()
            {
                Vector2 c = Vector2.zero;
                foreach (Vector2 q in Q) c += q;
                return Q.Length > 0 ? c / Q.Length : c;
            }
        }

        /// <summary>The cut across one bone at a fraction along it.</summary>
        public sealed class Station
        {
            public string Bone;
            public float T;
            public float Per = float.NaN, Req = float.NaN, Off = float.NaN, Width = float.NaN, Depth = float.NaN;
            public int LoopCount, OpenCount, Nested;
            public bool Merged;
            public string Flag = "";
            public Loop L;
        }

        /// <summary>One body's landmarks, heights in metres above its feet.</summary>
        public sealed class BodyData
        {
            public string Key = "";
            /// <summary>Empty when the measure worked.</summary>
            public string Fail = "";
            public string Kind = "";
            public bool CrotchExact, Gapless, HasInner;
            public float CrotchH = float.NaN, FinalCrotch = float.NaN, Share = float.NaN, AreaRatio = float.NaN;
            public float Height = float.NaN, Feet = float.NaN, Hips = float.NaN, Sp2 = float.NaN;
            public float UpLeg = float.NaN, Knee = float.NaN, Thigh = float.NaN;
            public float ArmL = float.NaN, ArmR = float.NaN, WaistH = float.NaN, WaistPer = float.NaN;
            public float Hem = float.NaN, Bound = float.NaN, BoundR = float.NaN;
            public int OpenLoops, OpenSlices, Slices;
            public readonly List<int> OpenAt = new List<int>();
            public string ArmNote = "", BoundNote = "";
            public readonly List<Station> Stations = new List<Station>();
            public readonly List<Loop> DrawLandmarks = new List<Loop>();
        }

        /// <summary>
        /// Cuts the mesh with the plane through point with the given normal. right fixes the 2D
        /// frame (x along it). use, when given, limits the cut to the triangles marked true. Open
        /// chains come first, then closed rings; each closed ring knows its parent ring.
        /// </summary>
        public static List<Loop> Slice(Vector3[] V, int[] T, Vector3 point, Vector3 normal, Vector3 right, bool[] use)
        {
            var tris = new List<int>();
            for (int t = 0; t + 2 < T.Length; t += 3)
                if (use == null || use[t / 3]) tris.Add(t);
            return Cut(V, T, tris, point, normal, right);
        }

        static long EdgeKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        static List<Loop> Cut(Vector3[] V, int[] T, List<int> tris, Vector3 point, Vector3 normal, Vector3 right)
        {
            normal = normal.normalized;
            Vector3 u = right - normal * Vector3.Dot(right, normal);
            if (u.sqrMagnitude < 1e-12f) u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right);
            u.Normalize();
            Vector3 w = Vector3.Cross(normal, u);
            var pos = new Dictionary<long, Vector3>();
            var adj = new Dictionary<long, List<long>>();
            var cross = new long[2];
            foreach (int t in tris)
            {
                int n = 0;
                for (int k = 0; k < 3 && n < 2; k++)
                {
                    int a = T[t + k], b = T[t + (k + 1) % 3];
                    float sa = Vector3.Dot(V[a] - point, normal), sb = Vector3.Dot(V[b] - point, normal);
                    // A corner on the plane counts as above it, so every crossing is an edge with
                    // one corner strictly below.
                    if ((sa < 0f) == (sb < 0f)) continue;
                    long e = EdgeKey(a, b);
                    if (!pos.ContainsKey(e)) pos[e] = V[a] + (V[b] - V[a]) * (sa / (sa - sb));
                    cross[n++] = e;
                }
                if (n < 2 || cross[0] == cross[1]) continue;
                for (int k = 0; k < 2; k++)
                {
                    if (!adj.TryGetValue(cross[k], out List<long> l)) adj[cross[k]] = l = new List<long>(2);
                    l.Add(cross[1 - k]);
                }
            }
            var used = new HashSet<long>();
            var open = new List<Loop>();
            var closed = new List<Loop>();
            // Chains from their free ends first, then what is left are rings.
            foreach (bool ends in new[] { true, false })
                foreach (var kv in adj)
                {
                    if (used.Contains(kv.Key) || (ends && kv.Value.Count != 1)) continue;
                    var pts = new List<Vector3>();
                    long cur = kv.Key, prev = long.MinValue;
                    bool ring = false;
                    while (true)
                    {
                        used.Add(cur);
                        pts.Add(pos[cur]);
                        long next = long.MinValue;
                        foreach (long o in adj[cur])
                        {
                            if (o == prev) continue;
                            if (!used.Contains(o)) { next = o; break; }
                            if (!ends && o == kv.Key && pts.Count > 2) ring = true;
                        }
                        if (next == long.MinValue) break;
                        prev = cur;
                        cur = next;
                    }
                    if (pts.Count < 2) continue;
                    Loop L = Make(pts, !ring, point, u, w);
                    (ring ? closed : open).Add(L);
                }
            var all = new List<Loop>(open);
            int first = all.Count;
            all.AddRange(closed);
            for (int i = first; i < all.Count; i++)
            {
                float best = float.MaxValue;
                for (int j = first; j < all.Count; j++)
                    if (j != i && all[j].Area > all[i].Area && all[j].Area < best && all[j].Contains(all[i].Q[0]))
                    {
                        best = all[j].Area;
                        all[i].Parent = j;
                    }
            }
            return all;
        }

        static Loop Make(List<Vector3> pts, bool open, Vector3 o, Vector3 u, Vector3 w)
        {
            var L = new Loop { P = pts.ToArray(), Open = open, O = o, U = u, V = w, Q = new Vector2[pts.Count] };
            for (int i = 0; i < pts.Count; i++) L.Q[i] = L.To2(pts[i]);
            float per = 0f, area = 0f;
            Vector2 lo = L.Q[0], hi = L.Q[0];
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                lo = Vector2.Min(lo, L.Q[i]);
                hi = Vector2.Max(hi, L.Q[i]);
                if (i + 1 < n || !open)
                {
                    Vector2 a = L.Q[i], b = L.Q[(i + 1) % n];
                    per += (b - a).magnitude;
                    area += a.x * b.y - b.x * a.y;
                }
            }
            L.Perimeter = per;
            L.Area = open ? 0f : Mathf.Abs(area) * 0.5f;
            L.Width = hi.x - lo.x;
            L.Depth = hi.y - lo.y;
            return L;
        }

        /// <summary>
        /// Horizontal cuts every Step metres above y0: cut k is at Y(k). Triangles are bucketed by
        /// height and each cut is made once.
        /// </summary>
        public sealed class HSlicer
        {
            readonly Vector3[] m_v;
            readonly int[] m_t;
            readonly float m_y0;
            readonly Dictionary<int, List<int>> m_bucket = new Dictionary<int, List<int>>();
            readonly Dictionary<int, List<Loop>> m_done = new Dictionary<int, List<Loop>>();

            public HSlicer(Vector3[] v, int[] t, float y0)
            {
                m_v = v;
                m_t = t;
                m_y0 = y0;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    float lo = Mathf.Min(v[t[i]].y, Mathf.Min(v[t[i + 1]].y, v[t[i + 2]].y));
                    float hi = Mathf.Max(v[t[i]].y, Mathf.Max(v[t[i + 1]].y, v[t[i + 2]].y));
                    for (int k = Mathf.FloorToInt((lo - y0) / Step); k <= Mathf.CeilToInt((hi - y0) / Step); k++)
                    {
                        if (!m_bucket.TryGetValue(k, out List<int> b)) m_bucket[k] = b = new List<int>();
                        b.Add(i);
                    }
                }
            }

            public float Y(int k) => m_y0 + k * Step;

            public List<Loop> At(int k)
            {
                if (m_done.TryGetValue(k, out List<Loop> hit)) return hit;
                List<Loop> ls = m_bucket.TryGetValue(k, out List<int> b)
                    ? Cut(m_v, m_t, b, new Vector3(0f, Y(k), 0f), Vector3.up, Vector3.right) : new List<Loop>();
                m_done[k] = ls;
                return ls;
            }
        }

        /// <summary>
        /// The first k from lo up to hi where ok holds, sampling every step and then stepping back
        /// to the first; int.MinValue when none does.
        /// </summary>
        public static int FirstUp(Func<int, bool> ok, int lo, int hi, int step)
        {
            step = Math.Max(1, step);
            for (int k = lo; k <= hi; k += step)
            {
                if (!ok(k)) continue;
                for (int j = Math.Max(lo, k - step + 1); j < k; j++) if (ok(j)) return j;
                return k;
            }
            return int.MinValue;
        }

        /// <summary>The smallest closed loop around p (projected into the cut), or -1.</summary>
        public static int Innermost(List<Loop> ls, Vector3 p)
        {
            int best = -1;
            for (int i = 0; i < ls.Count; i++)
                if (!ls[i].Open && ls[i].Contains(ls[i].To2(p)) && (best < 0 || ls[i].Area < ls[best].Area)) best = i;
            return best;
        }

        /// <summary>
        /// The trunk ring at the spine: the largest closed loop around spine that holds none of the
        /// other points (an arm that has joined the trunk), else the next one in; -1 when no loop
        /// holds the spine.
        /// </summary>
        public static int SpineLoop(List<Loop> ls, Vector3 spine, List<Vector3> others = null)
        {
            var around = new List<int>();
            for (int i = 0; i < ls.Count; i++)
                if (!ls[i].Open && ls[i].Contains(ls[i].To2(spine))) around.Add(i);
            around.Sort((a, b) => ls[b].Area.CompareTo(ls[a].Area));
            foreach (int i in around)
            {
                bool swallowed = false;
                if (others != null)
                    foreach (Vector3 o in others)
                        if (ls[i].Contains(ls[i].To2(o))) { swallowed = true; break; }
                if (!swallowed) return i;
            }
            return around.Count > 0 ? around[around.Count - 1] : -1;
        }

        /// <summary>
        /// The cut across the bone a..b at fraction t: the ring around the bone. When that ring also
        /// holds where another bone (axes, named by names) crosses the cut, the station is MERGED
        /// and has no size.
        /// </summary>
        public static Station StationAt(Vector3[] V, int[] T, string bone, float t, Vector3 a, Vector3 b, Vector3[][] axes, string[] names)
        {
            var st = new Station { Bone = bone, T = t };
            Vector3 dir = b - a;
            if (dir.sqrMagnitude < 1e-10f) { st.Flag = "zero-length bone"; return st; }
            Vector3 n = dir.normalized;
            Vector3 p = a + dir * t;
            Vector3 right = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward);
            List<Loop> ls = Slice(V, T, p, n, right, null);
            st.LoopCount = ls.Count;
            foreach (Loop l in ls) { if (l.Open) st.OpenCount++; else if (l.Parent >= 0) st.Nested++; }
            int i = Innermost(ls, p);
            if (i < 0)
            {
                st.Flag = "no ring around the bone";
                return st;
            }
            Loop L = ls[i];
            st.L = L;
            if (axes != null)
                for (int k = 0; k < axes.Length; k++)
                {
                    Vector3 a2 = axes[k][0], b2 = axes[k][1];
                    float da = Vector3.Dot(a2 - p, n), db = Vector3.Dot(b2 - p, n);
                    if ((da < 0f) == (db < 0f) || Mathf.Abs(da - db) < 1e-9f) continue;
                    Vector3 x = a2 + (b2 - a2) * (da / (da - db));
                    if (L.Contains(L.To2(x)))
                    {
                        st.Merged = true;
                        st.Flag += (st.Flag == "" ? "" : " ") + "MERGED with " + (names != null && k < names.Length ? names[k] : "axis " + k);
                    }
                }
            if (st.Merged) return st;
            st.Per = L.Perimeter;
            st.Req = Mathf.Sqrt(L.Area / Mathf.PI);
            st.Off = L.Centre().magnitude;
            st.Width = L.Width;
            st.Depth = L.Depth;
            return st;
        }

        /// <summary>
        /// The triangle list with every vertex replaced by the first vertex at the same place
        /// (within a millionth of the mesh size), so seams split for UVs cut as one surface.
        /// </summary>
        public static int[] Weld(Vector3[] V, int[] T)
        {
            Vector3 lo = V.Length > 0 ? V[0] : Vector3.zero, hi = lo;
            foreach (Vector3 v in V) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            float q = 1f / Mathf.Max(1e-9f, (hi - lo).magnitude * 1e-6f);
            var first = new Dictionary<(long, long, long), int>();
            var map = new int[V.Length];
            for (int i = 0; i < V.Length; i++)
            {
                var k = ((long)Mathf.Round(V[i].x * q), (long)Mathf.Round(V[i].y * q), (long)Mathf.Round(V[i].z * q));
                if (!first.TryGetValue(k, out int f)) first[k] = f = i;
                map[i] = f;
            }
            var o = new int[T.Length];
            for (int i = 0; i < T.Length; i++) o[i] = map[T[i]];
            return o;
        }

        /// <summary>Mean, min, max and standard deviation; all NaN for an empty list.</summary>
        public static void Stats(List<float> l, out float mean, out float min, out float max, out float sd)
        {
            mean = min = max = sd = float.NaN;
            if (l == null || l.Count == 0) return;
            double s = 0, ss = 0;
            min = float.MaxValue;
            max = float.MinValue;
            foreach (float x in l) { s += x; ss += (double)x * x; min = Mathf.Min(min, x); max = Mathf.Max(max, x); }
            mean = (float)(s / l.Count);
            sd = (float)Math.Sqrt(Math.Max(0.0, ss / l.Count - (s / l.Count) * (s / l.Count)));
        }

        /// <summary>
        /// Settles the crotch: the exact one where it was found, else UpLeg less the hip-joint share
        /// of the thigh (share NaN: half).
        /// </summary>
        public static void Finish(BodyData d, float share)
        {
            if (d == null) return;
            d.Share = float.IsNaN(share) ? 0.5f : share;
            d.FinalCrotch = d.CrotchExact ? d.CrotchH : d.UpLeg - d.Share * d.Thigh;
        }

        // The point at height y on the chain of joints (clamped to its ends), or null when the
        // chain does not reach that height.
        static Vector3? OnChain(List<Vector3> chain, float y)
        {
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                Vector3 a = chain[i], b = chain[i + 1];
                if ((y - a.y) * (y - b.y) > 0f) continue;
                float f = Mathf.Abs(b.y - a.y) < 1e-6f ? 0f : (y - a.y) / (b.y - a.y);
                Vector3 p = Vector3.Lerp(a, b, f);
                p.y = y;
                return p;
            }
            return null;
        }

        static Vector3 OnChainClamped(List<Vector3> chain, float y)
        {
            Vector3? p = OnChain(chain, y);
            if (p.HasValue) return p.Value;
            Vector3 e = Mathf.Abs(y - chain[0].y) < Mathf.Abs(y - chain[chain.Count - 1].y) ? chain[0] : chain[chain.Count - 1];
            e.y = y;
            return e;
        }

        /// <summary>
        /// Measures one body from its bind-pose skin V (y up, metres) cut by T, with its bones'
        /// origins in the same frame.
        /// </summary>
        public static BodyData MeasureBody(Vector3[] V, int[] T, Dictionary<string, Vector3> bones, string key, float shareMean)
        {
            var d = new BodyData { Key = key };
            foreach (string need in new[] { "Hips", "Spine2", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot" })
                if (!bones.ContainsKey(need)) { d.Fail = "no bone " + need; return d; }
            if (V.Length == 0 || T.Length < 3) { d.Fail = "empty body"; return d; }
            float feet = float.MaxValue, top = float.MinValue;
            foreach (Vector3 v in V) { feet = Mathf.Min(feet, v.y); top = Mathf.Max(top, v.y); }
            Vector3 B(string n) => bones[n];
            d.Feet = feet;
            d.Height = top - feet;
            d.Hips = B("Hips").y - feet;
            d.Sp2 = B("Spine2").y - feet;
            d.UpLeg = 0.5f * (B("LeftUpLeg").y + B("RightUpLeg").y) - feet;
            d.Knee = 0.5f * (B("LeftLeg").y + B("RightLeg").y) - feet;
            d.Thigh = 0.5f * ((B("LeftUpLeg") - B("LeftLeg")).magnitude + (B("RightUpLeg") - B("RightLeg")).magnitude);
            var hs = new HSlicer(V, T, feet);
            int K(float h) => Mathf.RoundToInt(h / Step);
            var legL = new List<Vector3> { B("LeftFoot"), B("LeftLeg"), B("LeftUpLeg") };
            var legR = new List<Vector3> { B("RightFoot"), B("RightLeg"), B("RightUpLeg") };
            var spine = new List<Vector3> { B("Hips") };
            foreach (string n in new[] { "Spine", "Spine1", "Spine2", "Neck" }) if (bones.ContainsKey(n)) spine.Add(B(n));
            List<Vector3> Arm(string s)
            {
                var c = new List<Vector3>();
                foreach (string n in new[] { s + "Arm", s + "ForeArm", s + "Hand" }) if (bones.ContainsKey(n)) c.Add(B(n));
                return c;
            }
            List<Vector3> armL = Arm("Left"), armR = Arm("Right");

            // The open loops over every cut from the feet to the top of the head.
            for (int k = 0; k <= K(d.Height); k++)
            {
                int open = 0;
                foreach (Loop l in hs.At(k)) if (l.Open) open++;
                d.Slices++;
                if (open == 0) continue;
                d.OpenLoops += open;
                d.OpenSlices++;
                if (d.OpenAt.Count < 20) d.OpenAt.Add(Mathf.RoundToInt(k * Step * 100f));
            }

            // ---- the crotch: where the two legs' rings become one ----
            int kKnee = K(d.Knee), kTop = K(d.Hips) + 10;
            Vector3 LegAt(List<Vector3> leg, int k) => OnChainClamped(leg, hs.Y(k));
            List<Loop> knee = hs.At(kKnee);
            int iL = Innermost(knee, LegAt(legL, kKnee)), iR = Innermost(knee, LegAt(legR, kKnee));
            if (iL < 0 || iR < 0)
                d.Kind = "NOLEGLOOPS";
            else if (iL == iR)
            {
                // One ring holds both legs already at the knee: a robe or skirt down to its hem.
                d.Kind = "HEM";
                d.Gapless = true;
                int k = kKnee;
                while (k > 0)
                {
                    List<Loop> ls = hs.At(k - 1);
                    int a = Innermost(ls, LegAt(legL, k - 1));
                    if (a < 0 || a != Innermost(ls, LegAt(legR, k - 1))) break;
                    k--;
                }
                d.Hem = k * Step;
            }
            else
            {
                int outer = SpineLoop(knee, LegAt(legL, kKnee));
                d.Gapless = outer >= 0 && knee[outer].Contains(knee[outer].To2(LegAt(legR, kKnee)));
                d.HasInner = d.Gapless;
                bool Merged(int k)
                {
                    List<Loop> ls = hs.At(k);
                    int a = Innermost(ls, LegAt(legL, k));
                    return a >= 0 && a == Innermost(ls, LegAt(legR, k));
                }
                int m = FirstUp(Merged, kKnee, kTop, 3);
                if (m == int.MinValue)
                    d.Kind = "NOMERGE";
                else
                {
                    d.Kind = d.Gapless ? "INNER" : "EXACT";
                    d.CrotchExact = true;
                    d.CrotchH = m * Step;
                    List<Loop> at = hs.At(m), below = hs.At(m - 1);
                    int j = Innermost(at, LegAt(legL, m));
                    int bl = Innermost(below, LegAt(legL, m - 1)), br = Innermost(below, LegAt(legR, m - 1));
                    if (j >= 0 && bl >= 0 && br >= 0 && bl != br)
                    {
                        d.AreaRatio = at[j].Area / Mathf.Max(1e-9f, below[bl].Area + below[br].Area);
                        d.Bound = (m - 1) * Step;
                        d.BoundR = 0.5f * (Mathf.Sqrt(below[bl].Area / Mathf.PI) + Mathf.Sqrt(below[br].Area / Mathf.PI));
                        d.DrawLandmarks.Add(below[bl]);
                        d.DrawLandmarks.Add(below[br]);
                    }
                    else d.BoundNote = " no separate leg rings just under the merge";
                    if (j >= 0) d.DrawLandmarks.Add(at[j]);
                }
            }

            // ---- the armpits: the first cut above the Hips whose trunk ring holds the shoulder ----
            int kHips = K(d.Hips);
            foreach (string side in new[] { "Left", "Right" })
            {
                if (!bones.TryGetValue(side + "Arm", out Vector3 joint)) { d.ArmNote += " " + side + " no arm bone"; continue; }
                int kJoint = K(joint.y - feet);
                bool Holds(int k)
                {
                    List<Loop> ls = hs.At(k);
                    int i = SpineLoop(ls, OnChainClamped(spine, hs.Y(k)));
                    return i >= 0 && ls[i].Contains(ls[i].To2(new Vector3(joint.x, hs.Y(k), joint.z)));
                }
                if (Holds(kHips)) { d.ArmNote += " " + side + " no gap under the arm"; continue; }
                int a = FirstUp(Holds, kHips, kJoint + 10, 2);
                if (a == int.MinValue) { d.ArmNote += " " + side + " arm never joins the trunk"; continue; }
                if (side == "Left") d.ArmL = a * Step; else d.ArmR = a * Step;
                List<Loop> al = hs.At(a);
                int ti = SpineLoop(al, OnChainClamped(spine, hs.Y(a)));
                if (ti >= 0) d.DrawLandmarks.Add(al[ti]);
            }

            // ---- the waist: the thinnest trunk ring between the Hips and Spine2 ----
            float best = float.MaxValue;
            for (int k = kHips; k <= K(d.Sp2); k++)
            {
                List<Loop> ls = hs.At(k);
                float y = hs.Y(k);
                var arms = new List<Vector3>();
                Vector3? pa = armL.Count > 1 ? OnChain(armL, y) : null, pb = armR.Count > 1 ? OnChain(armR, y) : null;
                if (pa.HasValue) arms.Add(pa.Value);
                if (pb.HasValue) arms.Add(pb.Value);
                int i = SpineLoop(ls, OnChainClamped(spine, y), arms);
                if (i < 0 || ls[i].Perimeter >= best) continue;
                best = ls[i].Perimeter;
                d.WaistH = k * Step;
                d.WaistPer = best;
            }
            if (!float.IsNaN(d.WaistH))
            {
                List<Loop> wl = hs.At(K(d.WaistH));
                int wi = SpineLoop(wl, OnChainClamped(spine, d.Feet + d.WaistH));
                if (wi >= 0) d.DrawLandmarks.Add(wl[wi]);
            }

            // ---- stations: every measured bone a quarter, half and three quarters along ----
            var segs = new List<Vector3[]>();
            var segNames = new List<string>();
            foreach (string n in StationNames)
                if (bones.ContainsKey(n) && bones.ContainsKey(s_child[n]))
                {
                    segs.Add(new[] { B(n), B(s_child[n]) });
                    segNames.Add(n);
                }
            for (int s = 0; s < segs.Count; s++)
            {
                var others = new List<Vector3[]>();
                var otherNames = new List<string>();
                for (int o = 0; o < segs.Count; o++)
                {
                    // The bone's own chain neighbours meet it at a joint; only other limbs count.
                    if (o == s || segs[o][0] == segs[s][1] || segs[o][1] == segs[s][0]) continue;
                    others.Add(segs[o]);
                    otherNames.Add(segNames[o]);
                }
                foreach (float t in new[] { 0.25f, 0.5f, 0.75f })
                    d.Stations.Add(StationAt(V, T, segNames[s], t, segs[s][0], segs[s][1], others.ToArray(), otherNames.ToArray()));
            }
            Finish(d, shareMean);
            return d;
        }
    }
}
