using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A flight route through open air for a flying companion: an A* search over a grid of
    /// one-metre cells around the start, each cell tested once for room for her body. The search
    /// runs in slices (Step) so a long plan spreads over frames.
    /// </summary>
    public class FefFlyPlanner
    {
        /// <summary>Her body: radius and height, and the layers that block her.</summary>
        public float R = 0.38f;
        public float H = 1.85f;
        public int Mask;

        public const float Cell = 1f;
        /// <summary>The search box: this many cells each way across, and up and down.</summary>
        private const int HalfW = 64, HalfH = 24;
        private const float GoalRadius = 1.5f;

        public Vector3 Start;
        public Vector3 Goal;
        public bool Running;
        public bool Found;
        public string Note = "";
        public int Expanded;
        public int Samples;
        public int Frames;
        /// <summary>The place reached that is nearest the goal, and how much nearer it is than the start.</summary>
        public Vector3 BestPos;
        public float BestProgress;

        private readonly Dictionary<int, int> m_parent = new Dictionary<int, int>();
        private readonly Dictionary<int, float> m_cost = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> m_free = new Dictionary<int, bool>();
        private readonly HashSet<int> m_closed = new HashSet<int>();
        private readonly PriorityQueue<int, float> m_open = new PriorityQueue<int, float>();
        private Vector3 m_origin;
        private int m_startKey, m_bestKey, m_goalKey = -1;
        private float m_bestDist;

        /// <summary>Starts a new search from one point to another; Running says whether it could start.</summary>
        public void Begin(Vector3 from, Vector3 to)
        {
            Stop();
            m_parent.Clear(); m_cost.Clear(); m_free.Clear(); m_closed.Clear(); m_open.Clear();
            Start = from; Goal = to;
            Found = false; Note = ""; Expanded = Samples = Frames = 0;
            m_origin = from;
            m_goalKey = -1;
            BestPos = from; BestProgress = 0f;
            m_bestDist = Vector3.Distance(from, to);
            if (m_bestDist <= GoalRadius) { Found = true; Note = "already there"; return; }
            // The start cell, or the nearest free one next to it.
            int start = -1;
            for (int dy = 0; dy <= 1 && start < 0; dy++)
                for (int dx = -1; dx <= 1 && start < 0; dx++)
                    for (int dz = -1; dz <= 1 && start < 0; dz++)
                    {
                        int k = Key(dx, dy, dz);
                        if (Free(k)) start = k;
                    }
            if (start < 0) { Note = "no room to start"; return; }
            m_startKey = m_bestKey = start;
            m_cost[start] = 0f;
            m_open.Enqueue(start, Vector3.Distance(Pos(start), Goal));
            Running = true;
        }

        /// <summary>Ends a search where it is; what it found so far can still be extracted.</summary>
        public void Stop()
        {
            Running = false;
        }

        /// <summary>
        /// Expands up to maxSteps places, or until the Stopwatch timestamp deadline passes (0 = no
        /// deadline). True once the search is over.
        /// </summary>
        public bool Step(int maxSteps, long deadline)
        {
            if (!Running) return true;
            Frames++;
            for (int i = 0; i < maxSteps; i++)
            {
                if (deadline != 0L && (i & 31) == 31 && Stopwatch.GetTimestamp() > deadline) return false;
                if (!m_open.TryDequeue(out int k, out _))
                {
                    Note = "no open air left to search";
                    Running = false;
                    return true;
                }
                if (!m_closed.Add(k)) continue;
                Expanded++;
                Vector3 p = Pos(k);
                float d = Vector3.Distance(p, Goal);
                if (d < m_bestDist) { m_bestDist = d; m_bestKey = k; BestPos = p; BestProgress = Vector3.Distance(Start, Goal) - d; }
                if (d <= GoalRadius)
                {
                    m_goalKey = k;
                    Found = true;
                    Note = "found";
                    Running = false;
                    return true;
                }
                Unpack(k, out int x, out int y, out int z);
                float g = m_cost[k];
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (dx == 0 && dy == 0 && dz == 0) continue;
                            int nx = x + dx, ny = y + dy, nz = z + dz;
                            if (nx < -HalfW || nx > HalfW || nz < -HalfW || nz > HalfW || ny < -HalfH || ny > HalfH) continue;
                            int n = Key(nx, ny, nz);
                            if (m_closed.Contains(n) || !Free(n)) continue;
                            float ng = g + Cell * Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                            if (m_cost.TryGetValue(n, out float old) && old <= ng) continue;
                            m_cost[n] = ng;
                            m_parent[n] = k;
                            m_open.Enqueue(n, ng + Vector3.Distance(Pos(n), Goal));
                        }
            }
            return false;
        }

        /// <summary>The route from the start to the goal (or to the nearest place reached), start left out.</summary>
        public void Extract(List<Vector3> route)
        {
            route.Clear();
            List<Vector3> pts = Chain();
            if (pts.Count == 0) return;
            if (Found) pts.Add(Goal);
            Smooth(pts, route);
        }

        /// <summary>
        /// For a search run from the far end: the route turned round so it begins at start and
        /// ends at end.
        /// </summary>
        public void ExtractReversed(List<Vector3> route, Vector3 start, Vector3 end)
        {
            route.Clear();
            List<Vector3> pts = Chain();
            pts.Reverse();
            pts.Insert(0, start);
            // The places behind her new position are dropped.
            while (pts.Count > 1 && Vector3.Distance(pts[1], start) < Cell) pts.RemoveAt(1);
            pts.Add(end);
            Smooth(pts, route);
        }

        /// <summary>The cell centres from the start to the goal (or best) cell, with Start in front.</summary>
        private List<Vector3> Chain()
        {
            List<Vector3> pts = new List<Vector3>();
            int k = Found && m_goalKey >= 0 ? m_goalKey : m_bestKey;
            if (!m_cost.ContainsKey(k))
            {
                // Begun within reach of the goal: nothing searched, the goal alone is the route.
                if (Found) pts.Add(Start);
                return pts;
            }
            while (k != m_startKey)
            {
                pts.Add(Pos(k));
                if (!m_parent.TryGetValue(k, out k)) break;
            }
            pts.Add(Start);
            pts.Reverse();
            return pts;
        }

        /// <summary>Keeps only the points needed to fly straight legs between them; the first point is left out.</summary>
        private void Smooth(List<Vector3> pts, List<Vector3> route)
        {
            int from = 0;
            while (from < pts.Count - 1)
            {
                int to = pts.Count - 1;
                while (to > from + 1 && !Clear(pts[from], pts[to])) to--;
                route.Add(pts[to]);
                from = to;
            }
        }

        private bool Clear(Vector3 a, Vector3 b)
        {
            Samples++;
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return true;
            float half = Mathf.Max(0f, H * 0.5f - R);
            return !Physics.CapsuleCast(a - Vector3.up * half, a + Vector3.up * half, R * 0.9f, d / len, len, Mask, QueryTriggerInteraction.Ignore);
        }

        private bool Free(int k)
        {
            if (m_free.TryGetValue(k, out bool f)) return f;
            Samples++;
            Vector3 c = Pos(k);
            float half = Mathf.Max(0f, H * 0.5f - R);
            f = !Physics.CheckCapsule(c - Vector3.up * half, c + Vector3.up * half, R, Mask, QueryTriggerInteraction.Ignore);
            m_free[k] = f;
            return f;
        }

        private Vector3 Pos(int k)
        {
            Unpack(k, out int x, out int y, out int z);
            return m_origin + new Vector3(x, y, z) * Cell;
        }

        private static int Key(int x, int y, int z)
        {
            return ((x + HalfW) * (2 * HalfW + 1) + (z + HalfW)) * (2 * HalfH + 1) + (y + HalfH);
        }

        private static void Unpack(int k, out int x, out int y, out int z)
        {
            y = k % (2 * HalfH + 1) - HalfH;
            k /= 2 * HalfH + 1;
            z = k % (2 * HalfW + 1) - HalfW;
            x = k / (2 * HalfW + 1) - HalfW;
        }
    }
}
