/*
 * Plans a route for a body over a square grid of half-metre cells centred between a start and a
 * goal, sampling the world only as the search reaches each cell, using downward raycasts and
 * capsule checks. Each cell holds up to three stacked layers, and each layer is a node tagged as
 * floor, water surface or climbable slope. An incremental A* search over these nodes runs inside
 * Step under a per-frame work budget. Callers set the body and jump parameters, call Begin, call
 * Step until it returns true (or call Stop or StopSafe), then call Extract to turn the parent
 * chain into compressed waypoints. The large per-node arrays are reused, and two stamp counters
 * mark which entries belong to the current search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VelneTia
{
    public class FefNavPlanner
    {
        /// <summary>
        /// Grid side in cells for a normal search; NWide is used when Wide is set, so the grid
        /// spans 80 m or 160 m at 0.5 m per cell.
        /// </summary>
        public const int NSmall = 160;
        public const int NWide = 320;
        /// <summary>
        /// Maximum layers per cell; a node index is cell * L + layer and a cell index is z * N + x.
        /// </summary>
        public const int L = 3;
        public const int NMax = 320;
        /// <summary>
        /// NN is NMax squared (320 * 320) and Nodes is NN * L, so the arrays fit the wide grid; a
        /// small search uses only the first N * N cells of them.
        /// </summary>
        public const int NN = 102400;
        public const int Nodes = 307200;
        public const float Cell = 0.5f;

        /// <summary>
        /// Current grid side, set from Wide in Begin; every index conversion divides by it, so it
        /// must not change while a search or its results are in use.
        /// </summary>
        public int N = FefNavPlanner.NSmall;
        /// <summary>
        /// Body radius and height, then the vertical limits for a plain step, a jump up, a drop and
        /// climbing out of water (measured from the water's bed), and the horizontal reach of a
        /// leap; Water is the level WaterAt returns where no water volume covers a point.
        /// </summary>
        public float R = 0.38f, H = 1.85f, StepUp = 0.6f, JumpUp = 1f, DropMax = 4f, ClimbOut = 0.9f, JumpMax = 3f, GoalRadius = 1f, Water = -10000f;
        public bool Climb = true;
        /// <summary>
        /// ClimbUp caps the rise of any edge touching a slope node, GoalUp is how far below the
        /// goal a node may sit and still count as arrived, OneWayPen is the extra cost of an edge
        /// that cannot be walked back, and Grav is used for jump arcs.
        /// </summary>
        public float ClimbUp = 1.8f, GoalUp = 1.6f, OneWayPen = 4f, Grav = 20f;
        public float Rbody = 0.4f;

        /// <summary>
        /// Per-node height and kind, readable by callers: kind 1 is standable floor, 2 a water
        /// surface to swim, 3 a climbable steep terrain face.
        /// </summary>
        public readonly float[] Y = new float[Nodes];
        public readonly byte[] K = new byte[Nodes];
        /// <summary>
        /// Floor height under a node: the hit itself for floor and slope nodes, the bed for water
        /// nodes, or Bottom - 50 where no bed was hit; the climb-out rule in Expand compares
        /// against it.
        /// </summary>
        private readonly float[] m_bot = new float[Nodes];
        /// <summary>
        /// Horizontal offset added to a node's position when the cell centre had no room for the
        /// body but a spot 0.13 m aside did.
        /// </summary>
        private readonly float[] m_nx = new float[Nodes];
        private readonly float[] m_nz = new float[Nodes];
        /// <summary>
        /// m_door marks floor nodes whose clearance was blocked only by passable doors; m_edgeN
        /// marks floor nodes with missing floor 0.3 m to some side.
        /// </summary>
        private readonly bool[] m_door = new bool[Nodes];
        private readonly bool[] m_edgeN = new bool[Nodes];
        /// <summary>
        /// Layer count and sampling stamp per cell; a cell's layers are valid only while m_sampled
        /// equals m_stamp.
        /// </summary>
        private readonly byte[] m_count = new byte[NN];
        private readonly int[] m_sampled = new int[NN];
        /// <summary>
        /// A* state per node: cost so far, parent node, kind of edge that reached it, and whether
        /// any edge on its path is one-way. These are meaningful only where m_seen equals m_search.
        /// </summary>
        private readonly float[] m_g = new float[Nodes];
        private readonly int[] m_par = new int[Nodes];
        private readonly byte[] m_edge = new byte[Nodes];
        private readonly bool[] m_oneway = new bool[Nodes];
        private readonly int[] m_seen = new int[Nodes];
        /// <summary>
        /// A node has been expanded in the current search when this equals m_search.
        /// </summary>
        private readonly int[] m_closed = new int[Nodes];
        /// <summary>
        /// Binary min-heap of node indices and their f values in parallel arrays; it doubles when
        /// full and may hold several entries for one node.
        /// </summary>
        private int[] m_heapN = new int[2048];
        private float[] m_heapF = new float[2048];
        private readonly List<WaterBox> m_waters = new List<WaterBox>();

        /// <summary>
        /// Neighbour offsets: the first four are straight moves and the last four diagonals.
        /// </summary>
        private static readonly int[] DX = new[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DZ = new[] { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// Four trial offsets of 0.13 m along +x, -x, +z and -z, tried by Standable when the cell
        /// centre is blocked.
        /// </summary>
        private static readonly float[] NudgeX = new[] { 0.13f, -0.13f, 0f, 0f };
        private static readonly float[] NudgeZ = new[] { 0f, 0f, 0.13f, -0.13f };
        /// <summary>
        /// Shared cache from collider instance ID to its door component, or null when it has none;
        /// Begin empties it once it holds more than 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, Component> s_doorOf = new Dictionary<int, Component>();
        private static int s_terrainLayer = -1;
        /// <summary>
        /// Layer index looked up by name on first use and kept; a negative value means not yet
        /// looked up.
        /// </summary>
        private static int TerrainLayer { get { return s_terrainLayer < 0 ? s_terrainLayer = LayerMask.NameToLayer("terrain") : s_terrainLayer; } }
        /// <summary>
        /// Scratch buffers shared by every planner instance for non-allocating physics queries: a
        /// raycast keeps at most 16 hits and an overlap at most 12 colliders.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        private static readonly Collider[] s_cols = new Collider[12];
        /// <summary>
        /// Reused list holding the node chain while Extract builds a route.
        /// </summary>
        private static readonly List<int> s_raw = new List<int>();

        /// <summary>
        /// Horizontal bounds and surface height of one water volume overlapping the grid.
        /// </summary>
        private struct WaterBox { public float X0, X1, Z0, Z1, Level; }

        public bool Wide;
        public int Mask;
        public bool OverGoal;
        public float OverGoalDy;
        public bool Tall;
        /// <summary>
        /// Dead and Avoid entries are (x, y, z, expiry) with expiry compared against Now; Dead
        /// marks 5 m zones left out of best-node tracking and costed +6 per entered node, Avoid
        /// marks 0.9 m spots costed +4 each.
        /// </summary>
        public List<Vector4> Dead;
        /// <summary>
        /// Edges to penalise or forbid, matched by their endpoints in EdgePen.
        /// </summary>
        public List<FefNavBad> Bad;
        public List<Vector4> Avoid;
        public float Now;
        /// <summary>
        /// Set when the start lies in a Dead zone; Begin then starts best tracking from infinity so
        /// any node outside the zones beats the start.
        /// </summary>
        public bool Exploring;
        /// <summary>
        /// HitEdge is set when expansion or a leap scan runs off the grid; Clipped when Begin
        /// pulled the goal closer to fit the grid.
        /// </summary>
        public bool HitEdge;
        public bool Clipped;
        /// <summary>
        /// Height range of expanded nodes, and (below) their horizontal extent, reported in the
        /// failure note.
        /// </summary>
        public float MinYSeen, MaxYSeen;
        private float m_minX, m_maxX, m_minZ, m_maxZ;
        /// <summary>
        /// When set, edges that cannot be walked back are not generated at all rather than
        /// penalised.
        /// </summary>
        public bool NoOneWay;
        /// <summary>
        /// JumpVy is the upward takeoff speed; at zero or below, JumpRoom assumes room and
        /// LeapAcross uses two straight sphere casts instead of sampling an arc.
        /// </summary>
        public float JumpVy, JumpFwd;

        /// <summary>
        /// World position of the grid corner, aligned to the cell size; Top and Bottom bound every
        /// sampling ray.
        /// </summary>
        public float OX, OZ;
        public float Top, Bottom;
        public Vector3 Start, Goal;
        /// <summary>
        /// Number of places on the extracted chain where it switches from two-way to one-way edges.
        /// </summary>
        public int OneWaySteps;
        /// <summary>
        /// True when the chosen end node was reached over at least one edge that cannot be walked
        /// back.
        /// </summary>
        public bool RouteOneWay { get { return m_best >= 0 && m_oneway[m_best]; } }
        /// <summary>
        /// How much the goal score fell from the start to the best node; a start score of 30 and
        /// best score of 12 give 18.
        /// </summary>
        public float BestProgress { get { return (m_start >= 0 && m_best >= 0) ? m_startH - m_bestH : 0f; } }
        public float BestDist { get { return (m_start >= 0 && m_best >= 0) ? Utils.DistanceXZ(NodePos(m_start), NodePos(m_best)) : 0f; } }
        public int Expanded, Samples, Frames;
        /// <summary>
        /// Expansion cap after which Step ends the search and keeps the best node so far.
        /// </summary>
        public int MaxExpand { get { return Wide ? 120000 : 30000; } }

        private int m_heapCount;
        private float m_bestH, m_startH;
        private int m_start = -1;
        private bool m_doorHit;
        private int m_best = -1, m_bestSafe = -1;
        private float m_bestSafeH;
        /// <summary>
        /// Generation counters advanced by Begin: m_stamp invalidates sampled cells and m_search
        /// invalidates node search state, so the large arrays never need clearing.
        /// </summary>
        private int m_stamp, m_search;
        public string Note = "";

        public bool Running;
        public bool Found;
        /// <summary>
        /// True when expanded nodes came within 1.5 m of the sampled band's top or bottom, a sign
        /// the band may have cut off ground.
        /// </summary>
        public bool PressedTopOrBottom { get { return MaxYSeen > Top - 1.5f || MinYSeen < Bottom + 1.5f; } }

        /// <summary>
        /// Checks headroom for a jump from one node up to another. The peak rise is JumpVy² / (2 ·
        /// Grav), so 8 m/s under 20 m/s² gives 1.6 m, and the body must clear the greater of that
        /// and the rise plus 0.3 m. One capsule stands at the takeoff from just above the higher
        /// floor to that height; the other stands at the horizontal midpoint above the landing
        /// height.
        /// </summary>
        private bool JumpRoom(Vector3 from, Vector3 to)
        {
            if (JumpVy <= 0f) return true;
            float apex = JumpVy * JumpVy / (2f * Grav);
            float radius = Mathf.Max(R, Rbody);
            float high = from.y + Mathf.Max(apex, to.y - from.y + 0.3f) + H - radius;
            float low = Mathf.Max(from.y, to.y) + 0.05f + radius;
            Samples++;
            if (Physics.CheckCapsule(new Vector3(from.x, low, from.z), new Vector3(from.x, Mathf.Max(high, low + 0.05f), from.z), radius, Mask, QueryTriggerInteraction.Ignore)) return false;
            Vector3 mid = (from + to) * 0.5f;
            return !Physics.CheckCapsule(new Vector3(mid.x, to.y + 0.2f + radius, mid.z), new Vector3(mid.x, Mathf.Max(high, to.y + 0.25f + radius), mid.z), radius, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Builds a readable report on a leap between two points, using the same run-up and
        /// ten-point arc sampling as LeapAcross and naming the first collider the arc would touch.
        /// </summary>
        public string ProbeLeap(Vector3 from, Vector3 to)
        {
            Vector3 dir = to - from;
            dir.y = 0f;
            float dist = dir.magnitude;
            if (dist < 0.01f) return "no distance";
            dir /= dist;
            // Each lip is bisected within 0.5 m of its end along the line; the distance between
            // them is the reported gap.
            float lipFrom = Lip(from, dir, from.y, 0f, 0.5f);
            float lipTo = dist - Lip(to, -dir, to.y, 0f, 0.5f);
            // The launch point moves forward to 0.3 m short of the takeoff lip, and the span to
            // cover runs from there to 0.6 m past the target point.
            float runUp = Mathf.Max(0f, lipFrom - 0.3f);
            Vector3 launch = new Vector3(from.x + dir.x * runUp, from.y, from.z + dir.z * runUp);
            float span = dist + 0.6f - runUp;
            // Flight time comes from FefCompanionNav for this rise; 0.05 s or less is read as the
            // height being out of reach.
            float flight = FefCompanionNav.FlightTime(JumpVy, Grav, to.y - from.y);
            if (flight <= 0.05f) return "it can't get that high";
            float speed = span / flight;
            float r = R * 0.85f;
            string head = "gap " + (lipTo - lipFrom).ToString("0.00") + " m (reach " + JumpMax.ToString("0.00") + "), " + speed.ToString("0.0") + " m/s for " + flight.ToString("0.00") + " s: ";
            for (int i = 1; i <= 10; i++)
            {
                // Samples the arc at elevenths of the flight time, leaving out both ends; points
                // more than 0.2 m below the lower floor are skipped.
                float t = flight * i / 11f;
                Vector3 p = launch + dir * (speed * t) + Vector3.up * (JumpVy * t - 0.5f * Grav * t * t);
                if (p.y < Mathf.Min(from.y, to.y) - 0.2f) continue;
                Vector3 lower = p + Vector3.up * (r + 0.2f);
                Vector3 upper = p + Vector3.up * Mathf.Max(r + 0.25f, H - r);
                if (Physics.CheckCapsule(lower, upper, r, Mask, QueryTriggerInteraction.Ignore))
                {
                    // Only for naming: the overlap repeats the failed capsule test to find which
                    // collider it touched.
                    Collider[] cols = Physics.OverlapCapsule(lower, upper, r, Mask, QueryTriggerInteraction.Ignore);
                    return head + "blocked at point " + i + " (" + (speed * t + runUp - lipFrom).ToString("0.00") + " m past the lip, feet " + (p.y - from.y).ToString("+0.00;-0.00") + " m) by " + (cols.Length != 0 ? cols[0].name : "?");
                }
            }
            return head + "clear all the way";
        }

        /// <summary>
        /// Reports whether the body fits at both points, whether JumpRoom finds headroom, and the
        /// rise compared with JumpUp.
        /// </summary>
        public string ProbeJumpUp(Vector3 from, Vector3 to)
        {
            float ox, oz;
            bool door;
            bool standFrom = Standable(from, out ox, out oz, out door);
            bool standTo = Standable(to, out oz, out ox, out door);
            bool room = JumpRoom(from, to);
            float up = to.y - from.y;
            return "stand there " + (standFrom ? "yes" : "NO") + ", stand on top " + (standTo ? "yes" : "NO") + ", room to jump " + (room ? "yes" : "NO") + ", " + up.ToString("0.00") + " m up (it can " + JumpUp.ToString("0.00") + ")";
        }

        /// <summary>
        /// True when the node lies within 5 m horizontally (25 squared) and 2 m vertically of any
        /// Dead entry whose expiry is not before Now.
        /// </summary>
        private bool InDead(int m)
        {
            if (Dead == null || Dead.Count == 0) return false;
            Vector3 p = NodePos(m);
            for (int i = 0; i < Dead.Count; i++)
            {
                Vector4 d = Dead[i];
                if (d.w < Now) continue;
                float dx = p.x - d.x, dz = p.z - d.z;
                if (dx * dx + dz * dz < 25f && Mathf.Abs(p.y - d.y) < 2f) return true;
            }
            return false;
        }

        /// <summary>
        /// World-to-cell conversion relative to the grid corner; results outside 0 to N - 1 are
        /// possible and In rejects them.
        /// </summary>
        private int CX(float x) { return Mathf.FloorToInt((x - OX) / Cell); }
        private int CZ(float z) { return Mathf.FloorToInt((z - OZ) / Cell); }
        private bool In(int x, int z) { return x >= 0 && z >= 0 && x < N && z < N; }

        /// <summary>
        /// Builds a text report of the last search: a summary, the most frequent blockers along the
        /// edge of the explored area, and two maps of the rectangle around start and goal padded by
        /// pad cells, one classifying cells and one giving heights relative to the goal. It casts
        /// extra rays and overlaps for unreached cells.
        /// </summary>
        public string Map(int pad = 20)
        {
            int Cx(float px) { return Mathf.Clamp(Mathf.FloorToInt((px - OX) / Cell), 0, N - 1); }
            int Cz(float pz) { return Mathf.Clamp(Mathf.FloorToInt((pz - OZ) / Cell), 0, N - 1); }
            // A cell counts as reached when any of its layers was expanded in the current search.
            bool Reached(int rc)
            {
                for (int rk = 0; rk < m_count[rc]; rk++) if (m_closed[rc * L + rk] == m_search) return true;
                return false;
            }
            // Signed height difference from qy to the closest expanded layer among the eight
            // neighbour cells (not the cell itself); float.MaxValue when none was reached.
            float NearestReachedDy(int qx, int qz, float qy)
            {
                float bestDy = float.MaxValue;
                for (int dir = 0; dir < 8; dir++)
                {
                    int ax = qx + DX[dir], az = qz + DZ[dir];
                    if (ax < 0 || az < 0 || ax >= N || az >= N) continue;
                    int ac = az * N + ax;
                    if (m_sampled[ac] != m_stamp) continue;
                    for (int ak = 0; ak < m_count[ac]; ak++)
                    {
                        if (m_closed[ac * L + ak] != m_search) continue;
                        float ady = qy - Y[ac * L + ak];
                        if (Mathf.Abs(ady) < Mathf.Abs(bestDy)) bestDy = ady;
                    }
                }
                return bestDy;
            }
            // Encodes a height difference as one character: 2.6 rounds to '3', -3.4 rounds to 3
            // and becomes 'c', anything within 0.5 m is '0', beyond ±9.5 m is '+' or '-'.
            char HeightCh(float hdy)
            {
                if (hdy > 9.5f) return '+';
                if (hdy < -9.5f) return '-';
                if (Mathf.Abs(hdy) < 0.5f) return '0';
                if (hdy > 0f) return (char)('0' + Mathf.RoundToInt(hdy));
                return (char)('a' + Mathf.RoundToInt(-hdy) - 1);
            }

            var sb = new System.Text.StringBuilder();
            // Without a start node there is no search state to draw.
            if (m_start < 0) return "(no search)";
            int sx = Cx(Start.x), sz = Cz(Start.z);
            int gx = Cx(Goal.x), gz = Cz(Goal.z);
            int x0 = Mathf.Max(0, Mathf.Min(sx, gx) - pad);
            int x1 = Mathf.Min(N - 1, Mathf.Max(sx, gx) + pad);
            int z0 = Mathf.Max(0, Mathf.Min(sz, gz) - pad);
            int z1 = Mathf.Min(N - 1, Mathf.Max(sz, gz) + pad);
            // Cause texts mapped to how many edge cells showed them.
            var causes = new Dictionary<string, int>();
            var heights = new List<string>();
            float nearest = float.MaxValue, nearestDy = 0f, nearestLevel = float.MaxValue;
            Vector3 nearestAt = Vector3.zero;
            // First pass finds the expanded node closest to the goal horizontally, and the closest
            // one lying within 1.6 m of the goal's height.
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    if (m_sampled[cell] != m_stamp) continue;
                    for (int k = 0; k < m_count[cell]; k++)
                    {
                        int node = cell * L + k;
                        if (m_closed[node] != m_search) continue;
                        Vector3 p = NodePos(node);
                        float across = Utils.DistanceXZ(p, Goal);
                        float up = Y[node] - Goal.y;
                        if (across < nearest) { nearest = across; nearestDy = up; nearestAt = p; }
                        if (Mathf.Abs(up) < 1.6f && across < nearestLevel) nearestLevel = across;
                    }
                }
            }
            // Rows run from the largest z down so that north is at the top; each cell shows its
            // first expanded layer, else its first layer.
            for (int z = z1; z >= z0; z--)
            {
                var line = new System.Text.StringBuilder();
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    if (x == sx && z == sz) line.Append('S');
                    else if (x == gx && z == gz) line.Append('G');
                    else if (m_sampled[cell] != m_stamp || m_count[cell] == 0) line.Append(' ');
                    else
                    {
                        // Defaults to the first layer when no layer of the cell was expanded.
                        int node = cell * L;
                        for (int k = 0; k < m_count[cell]; k++)
                        {
                            if (m_closed[cell * L + k] == m_search) { node = cell * L + k; break; }
                        }
                        line.Append(HeightCh(Y[node] - Goal.y));
                    }
                }
                heights.Add(line.ToString());
            }
            // Second pass classifies each cell, counting each class for the summary line.
            int reached = 0, tooHigh = 0, tooLow = 0, reachable = 0, blocked = 0, steep = 0, thin = 0, none = 0;
            var rows = new List<string>();
            for (int z = z1; z >= z0; z--)
            {
                var line = new System.Text.StringBuilder();
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    char ch;
                    if (x == sx && z == sz) ch = 'S';
                    else if (x == gx && z == gz) ch = 'G';
                    else if (m_sampled[cell] != m_stamp) ch = ' ';
                    else if (Reached(cell)) { ch = '.'; reached++; }
                    else if (m_count[cell] > 0)
                    {
                        // Sampled floor that was not expanded is judged against the nearest
                        // expanded neighbour layer: more than JumpUp below the cell gives '^',
                        // more than DropMax above gives 'v', otherwise 'o'.
                        float dy = float.MaxValue;
                        for (int k = 0; k < m_count[cell]; k++)
                        {
                            float d = NearestReachedDy(x, z, Y[cell * L + k]);
                            if (Mathf.Abs(d) < Mathf.Abs(dy)) dy = d;
                        }
                        // ',' marks floor with no reached neighbour, which is left out of every
                        // count.
                        if (dy == float.MaxValue) ch = ',';
                        else if (dy > JumpUp) { ch = '^'; tooHigh++; }
                        else if (dy < -DropMax) { ch = 'v'; tooLow++; }
                        else { ch = 'o'; reachable++; }
                    }
                    else
                    {
                        // Cells with no layers are cast again from the centre to say why: the
                        // closest non-door hit decides steep, rail top or blocked.
                        float wx = OX + (x + 0.5f) * Cell;
                        float wz = OZ + (z + 0.5f) * Cell;
                        int hits = Physics.RaycastNonAlloc(new Vector3(wx, Top, wz), Vector3.down, s_hits, Top - Bottom, Mask, QueryTriggerInteraction.Ignore);
                        int first = -1;
                        float firstDist = float.MaxValue;
                        for (int k = 0; k < hits; k++)
                        {
                            if (s_hits[k].distance < firstDist && !PassDoor(s_hits[k].collider)) { firstDist = s_hits[k].distance; first = k; }
                        }
                        // A cell is at the edge when any neighbour was reached; only such cells
                        // feed the cause tally.
                        bool atEdge = NearestReachedDy(x, z, 0f) != float.MaxValue;
                        if (first < 0) { ch = '_'; none++; }
                        else
                        {
                            RaycastHit hit = s_hits[first];
                            Vector3 size = hit.collider != null ? hit.collider.bounds.size : Vector3.one;
                            // Same steepness limit as Sample: normal y below 0.6.
                            if (hit.normal.y < 0.6f)
                            {
                                ch = '/'; steep++;
                                if (atEdge) Tally(causes, "steep: " + Who(hit.collider));
                            }
                            else if (RailTop(hit.point, size))
                            {
                                ch = 'i'; thin++;
                                if (atEdge) Tally(causes, "thin top: " + Who(hit.collider));
                            }
                            else
                            {
                                ch = '#'; blocked++;
                                if (atEdge)
                                {
                                    // For blocked edge cells the clearance capsule of Clear is
                                    // overlapped to name every non-door collider in it; an empty
                                    // overlap is tallied under the surface's owner instead.
                                    Vector3 lower = hit.point + Vector3.up * (StepUp + R);
                                    Vector3 upper = hit.point + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R);
                                    int count = Physics.OverlapCapsuleNonAlloc(lower, upper, R, s_cols, Mask, QueryTriggerInteraction.Ignore);
                                    if (count == 0) Tally(causes, "no room (nudged spots too): under " + Who(hit.collider));
                                    for (int k = 0; k < count; k++)
                                    {
                                        if (!PassDoor(s_cols[k])) Tally(causes, "in the way: " + Who(s_cols[k]));
                                    }
                                }
                            }
                        }
                    }
                    line.Append(ch);
                }
                rows.Add(line.ToString());
            }
            sb.AppendLine("  " + (Found ? "found" : Note));
            sb.AppendLine("  start " + Start.ToString("0.0") + ", goal " + Goal.ToString("0.0") + " (" + (Goal.y - Start.y).ToString("+0.0;-0.0") + " m), heights searched " + (Bottom - Start.y).ToString("0") + " to +" + (Top - Start.y).ToString("0") + " m, grid " + (N * Cell).ToString("0") + " m, goal within " + GoalRadius.ToString("0.0") + " m, step " + StepUp.ToString("0.0") + ", jump up " + JumpUp.ToString("0.00") + ", drop " + DropMax.ToString("0") + ", body r " + R.ToString("0.00") + " h " + H.ToString("0.0") + (NoOneWay ? ", no one-way steps" : ""));
            sb.AppendLine("  cells: reached " + reached + "; floor not reached: too high a step up '^' " + tooHigh + ", too far down 'v' " + tooLow + ", should have been reachable 'o' " + reachable + "; no floor: something in the way '#' " + blocked + ", too steep '/' " + steep + ", post/rail top 'i' " + thin + ", no surface in the heights searched '_' " + none + "; ' ' never looked at");
            sb.AppendLine("  nearest it got to the target: " + (nearest == float.MaxValue ? "nowhere" : nearest.ToString("0.0") + " m across, " + nearestDy.ToString("+0.0;-0.0") + " m up, at " + nearestAt.ToString("0.0")) + "; nearest at about the target's height: " + (nearestLevel == float.MaxValue ? "none" : nearestLevel.ToString("0.0") + " m"));
            if (causes.Count > 0)
            {
                sb.AppendLine("  what stopped it at the edge of where it got (cells):");
                foreach (var cause in causes.OrderByDescending(kv => kv.Value).Take(20))
                    sb.AppendLine("    " + cause.Value.ToString().PadLeft(5) + "  " + cause.Key);
            }
            sb.AppendLine("  map (north up, 1 character = 0.5 m, S it, G the target):");
            foreach (string row in rows) sb.AppendLine("  |" + row + "|");
            sb.AppendLine("  heights from the target's (the floor it reached, else the top floor): 0 within 0.5 m, 1-9 that many metres up, a-i 1-9 m down, + / - more than 9.5 m:");
            foreach (string row in heights) sb.AppendLine("  |" + row + "|");
            return sb.ToString();
        }

        /// <summary>
        /// Adds one to the count for key; a missing key reads as 0.
        /// </summary>
        private static void Tally(Dictionary<string, int> counts, string key)
        {
            int n;
            counts.TryGetValue(key, out n);
            counts[key] = n + 1;
        }

        /// <summary>
        /// Labels a collider by its networked parent's object name, or its root's, without the
        /// clone suffix, plus its layer, and the collider's own object name when no networked
        /// parent exists.
        /// </summary>
        private static string Who(Collider c)
        {
            if (c == null) return "?";
            ZNetView view = c.GetComponentInParent<ZNetView>();
            string name = view != null ? view.gameObject.name : c.transform.root.name;
            name = name.Replace("(Clone)", "").Trim();
            return name + " [" + LayerMask.LayerToName(c.gameObject.layer) + (view == null ? ", " + c.gameObject.name : "") + "]";
        }

        /// <summary>
        /// Reverses the index layout: node 12345 with N = 160 is cell 4115, x 115, z 25, placed at
        /// the cell centre plus any nudge, at the layer's height.
        /// </summary>
        public Vector3 NodePos(int m)
        {
            int cell = m / L;
            int x = cell % N;
            int z = cell / N;
            return new Vector3(OX + (x + 0.5f) * Cell + m_nx[m], Y[m], OZ + (z + 0.5f) * Cell + m_nz[m]);
        }

        /// <summary>
        /// Horizontal distance to the goal, used as the A* heuristic in every Push.
        /// </summary>
        private float HXZ(int m)
        {
            Vector3 p = NodePos(m);
            float dx = p.x - Goal.x, dz = p.z - Goal.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Horizontal plus vertical distance to the goal, used only to rank best partial results.
        /// </summary>
        private float Score(int m) { return HXZ(m) + Mathf.Abs(Y[m] - Goal.y); }

        /// <summary>
        /// Ends the search without changing the best node; an existing note is kept, otherwise the
        /// time-out is recorded.
        /// </summary>
        public void Stop()
        {
            Running = false;
            if (Note.Length == 0) Note = "ran out of time";
        }

        /// <summary>
        /// Resets state and seeds a new search. Both stamps advance first so earlier samples and
        /// node states are stale. The goal is pulled toward the start so neither axis spans more
        /// than the grid minus 8 m: with N = 160 the limit is 72 m, so a delta of (100, 5, 20)
        /// scales by 0.72 to (72, 3.6, 14.4) and Clipped is set.
        /// </summary>
        public void Begin(Vector3 from, Vector3 goal)
        {
            m_stamp++;
            m_search++;
            m_heapCount = 0;
            Expanded = Samples = Frames = 0;
            Found = false;
            m_best = -1;
            m_start = -1;
            Note = "";
            OverGoal = false;
            OverGoalDy = 0f;
            // N must be set here before any index or origin is computed.
            N = Wide ? NWide : NSmall;
            HitEdge = false;
            Clipped = false;
            Start = from;
            Vector3 delta = goal - from;
            float reach = Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.z));
            float limit = N * Cell - 8f;
            if (reach > limit)
            {
                float f = limit / reach;
                goal = from + new Vector3(delta.x * f, delta.y * f, delta.z * f);
                Clipped = true;
            }
            Goal = goal;
            Vector3 mid = (from + goal) * 0.5f;
            // Centres the grid on the midpoint, snapped down to a cell multiple: mid.x 100.3 with
            // N = 160 gives (100.3 - 40) / 0.5 = 120.6, floored to 120, so OX = 60 and the grid
            // spans 60 to 140.
            OX = Mathf.Floor((mid.x - N * 0.5f * Cell) / Cell) * Cell;
            OZ = Mathf.Floor((mid.z - N * 0.5f * Cell) / Cell) * Cell;
            // The band is 6 m above the higher end and DropMax + 8 m below the lower one, or 30 m
            // both ways when Tall is set; every sampling ray spans exactly this band.
            Top = Mathf.Max(from.y, goal.y) + (Tall ? 30f : 6f);
            Bottom = Mathf.Min(from.y, goal.y) - (Tall ? 30f : DropMax + 8f);
            // Water is gathered after OX and OZ are fixed, since only volumes overlapping the grid
            // are kept, and before the start cell is sampled.
            FindWaters();
            // The door cache is capped between searches so it cannot grow without bound.
            if (s_doorOf.Count > 4096) s_doorOf.Clear();
            m_start = FindStart(from);
            if (m_start < 0)
            {
                Running = false;
                Note = "no ground under it";
                return;
            }
            m_seen[m_start] = m_search;
            m_g[m_start] = 0f;
            m_par[m_start] = -1;
            m_edge[m_start] = 0;
            m_oneway[m_start] = false;
            m_best = m_start;
            m_bestH = m_startH = Score(m_start);
            // A start inside a Dead zone switches best tracking to exploring mode below.
            Exploring = InDead(m_start);
            MinYSeen = MaxYSeen = Y[m_start];
            m_minX = m_maxX = from.x;
            m_minZ = m_maxZ = from.z;
            if (Exploring) m_bestH = float.MaxValue;
            m_bestSafe = m_start;
            m_bestSafeH = m_bestH;
            // The start enters the heap with f equal to its heuristic, since its cost is zero.
            Push(m_start, HXZ(m_start));
            Running = true;
        }

        /// <summary>
        /// Collects the bounds of water volumes whose colliders overlap the grid; the level is the
        /// volume's height plus its surface offset. Any exception while enumerating leaves the list
        /// empty, so the search runs as if no water existed.
        /// </summary>
        private void FindWaters()
        {
            m_waters.Clear();
            float minX = OX, maxX = OX + N * Cell;
            float minZ = OZ, maxZ = OZ + N * Cell;
            try
            {
                foreach (WaterVolume volume in WaterVolume.Instances)
                {
                    if (volume == null) continue;
                    Collider col = volume.GetComponent<Collider>();
                    if (col == null) continue;
                    Bounds b = col.bounds;
                    if (b.max.x < minX || b.min.x > maxX || b.max.z < minZ || b.min.z > maxZ) continue;
                    m_waters.Add(new WaterBox { X0 = b.min.x, X1 = b.max.x, Z0 = b.min.z, Z1 = b.max.z, Level = volume.transform.position.y + volume.m_surfaceOffset });
                }
            }
            catch
            {
                m_waters.Clear();
            }
        }

        /// <summary>
        /// Highest level among boxes covering the point, or Water when none does; two overlapping
        /// boxes at 3 and 5 give 5.
        /// </summary>
        private float WaterAt(float x, float z)
        {
            if (m_waters.Count == 0) return Water;
            float level = -10000f;
            bool any = false;
            for (int i = 0; i < m_waters.Count; i++)
            {
                WaterBox w = m_waters[i];
                if (x < w.X0 || x > w.X1 || z < w.Z0 || z > w.Z1) continue;
                if (!any || w.Level > level) level = w.Level;
                any = true;
            }
            return any ? level : Water;
        }

        /// <summary>
        /// Says whether a collider can be ignored because it belongs to a door. The owning door is
        /// looked up once per collider and cached, a null included. A FefDoor owner always passes;
        /// a Door passes when FefCompanionNav reports a nonzero state or says it can be opened.
        /// </summary>
        public static bool PassDoor(Collider col)
        {
            if (col == null) return false;
            int id = col.GetInstanceID();
            Component owner;
            if (!s_doorOf.TryGetValue(id, out owner))
            {
                Door door = col.GetComponentInParent<Door>();
                if (door != null) owner = door;
                else
                {
                    FefDoor fefDoor = col.GetComponentInParent<FefDoor>();
                    owner = fefDoor != null ? fefDoor : null;
                }
                s_doorOf[id] = owner;
            }
            if (owner == null) return false;
            if (owner is FefDoor) return true;
            Door d = owner as Door;
            // State and openability are read on every call, not cached, so a door that changes is
            // judged afresh.
            return d != null && (FefCompanionNav.DoorState(d) != 0 || FefCompanionNav.Openable(d));
        }

        /// <summary>
        /// Searches square rings of radius 0, 1 and 2 cells around the start cell, sampling them,
        /// and stops after the first ring that yields any acceptable layer. Cost is the horizontal
        /// offset in metres plus the height difference, so in ring 1 a diagonal floor 0.2 m down
        /// (0.707 + 0.2) beats a straight one 0.8 m down (0.5 + 0.8).
        /// </summary>
        private int FindStart(Vector3 from)
        {
            int cx = CX(from.x), cz = CZ(from.z);
            int best = -1;
            float bestCost = float.MaxValue;
            // Only the outline of each ring is visited, by skipping offsets whose larger component
            // is below the ring radius.
            for (int ring = 0; ring <= 2 && best < 0; ring++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring) continue;
                        int x = cx + dx, z = cz + dz;
                        if (!In(x, z)) continue;
                        Ensure(x, z);
                        int cell = z * N + x;
                        for (int k = 0; k < m_count[cell]; k++)
                        {
                            int node = cell * L + k;
                            float y = Y[node];
                            // Floor and slope layers must lie between 2.2 m below and 0.9 m above
                            // the start height; water layers between 1.5 m below and 2.6 m above.
                            if ((K[node] == 1 || K[node] == 3) && (y > from.y + 0.9f || y < from.y - 2.2f)) continue;
                            if (K[node] == 2 && (y > from.y + 2.6f || y < from.y - 1.5f)) continue;
                            float cost = Mathf.Sqrt(dx * dx + dz * dz) * Cell + Mathf.Abs(y - from.y);
                            if (cost < bestCost) { bestCost = cost; best = node; }
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Samples a cell at most once per stamp; every reader of layer data calls this or checks
        /// the stamp first.
        /// </summary>
        private void Ensure(int x, int z)
        {
            int cell = z * N + x;
            if (m_sampled[cell] != m_stamp) Sample(x, z, cell);
        }

        /// <summary>
        /// Fills a cell's layers from one downward ray through its centre spanning Top to Bottom.
        /// Hits are taken top down, skipping door colliders and any hit less than 0.25 m below the
        /// last one considered; at most L layers are kept.
        /// </summary>
        private void Sample(int cx, int cz, int cell)
        {
            m_sampled[cell] = m_stamp;
            Samples++;
            float x = OX + (cx + 0.5f) * Cell;
            float z = OZ + (cz + 0.5f) * Cell;
            float water = WaterAt(x, z);
            int hits = Physics.RaycastNonAlloc(new Vector3(x, Top, z), Vector3.down, s_hits, Top - Bottom, Mask, QueryTriggerInteraction.Ignore);
            // Insertion sort by distance, since the non-allocating raycast does not return hits in
            // order.
            for (int i = 1; i < hits; i++)
            {
                RaycastHit hit = s_hits[i];
                int j = i - 1;
                for (; j >= 0 && s_hits[j].distance > hit.distance; j--) s_hits[j + 1] = s_hits[j];
                s_hits[j + 1] = hit;
            }
            int count = 0;
            float lastY = float.MaxValue;
            float lowest = float.MaxValue;
            bool swim = false;
            for (int i = 0; i < hits && count < L; i++)
            {
                Vector3 p = s_hits[i].point;
                Collider col = s_hits[i].collider;
                // lastY moves for every hit past this test, including ones rejected below as
                // unstandable, so a rejected surface still hides anything within 0.25 m under it.
                if (PassDoor(col) || lastY - p.y < 0.25f) continue;
                lastY = p.y;
                lowest = Mathf.Min(lowest, p.y);
                // A surface more than 0.9 m below the water level becomes a single swim node at
                // the water level, with that surface as its bed, and nothing lower is sampled.
                if (p.y < water - 0.9f && water < Top)
                {
                    int node = cell * L + count;
                    Y[node] = water;
                    K[node] = 2;
                    m_bot[node] = p.y;
                    m_nx[node] = m_nz[node] = 0f;
                    m_door[node] = false;
                    m_edgeN[node] = false;
                    count++;
                    swim = true;
                    break;
                }
                // Surfaces steeper than normal y 0.6 (about 53 degrees) are kept only as climb
                // nodes, and only on the terrain layer, no steeper than normal y 0.15, with room
                // for the body off the face.
                if (s_hits[i].normal.y < 0.6f)
                {
                    if (Climb && s_hits[i].normal.y >= 0.15f && col != null && col.gameObject.layer == TerrainLayer && ClimbRoom(p, s_hits[i].normal))
                    {
                        int node = cell * L + count;
                        Y[node] = p.y;
                        K[node] = 3;
                        m_nx[node] = m_nz[node] = 0f;
                        m_door[node] = false;
                        m_bot[node] = p.y;
                        m_edgeN[node] = false;
                        count++;
                    }
                }
                else
                {
                    // Flat tops of thin posts or rails are skipped; a spot where the body fits
                    // becomes a floor node, and Lipped may add a nudge away from a nearby drop.
                    if (col != null && RailTop(p, col.bounds.size)) continue;
                    float ox, oz;
                    bool door;
                    if (Standable(p, out ox, out oz, out door))
                    {
                        // Lipped receives the nudge Standable chose and may set one only if
                        // Standable did not.
                        bool lipped = Lipped(p, ref ox, ref oz);
                        int node = cell * L + count;
                        Y[node] = p.y;
                        K[node] = 1;
                        m_nx[node] = ox;
                        m_nz[node] = oz;
                        m_door[node] = door;
                        m_bot[node] = p.y;
                        m_edgeN[node] = lipped;
                        count++;
                    }
                }
            }
            // Water with no accepted hit at or below its level gets a swim node; its bed is put 50
            // m under Bottom, so with ClimbOut at 0.9 no exit edge starts from it.
            if (!swim && count < L && water > Bottom + 0.5f && water < Top && lowest > water)
            {
                int node = cell * L + count;
                Y[node] = water;
                K[node] = 2;
                m_bot[node] = Bottom - 50f;
                m_nx[node] = m_nz[node] = 0f;
                m_door[node] = false;
                m_edgeN[node] = false;
                count++;
            }
            m_count[cell] = (byte)count;
        }

        /// <summary>
        /// Checks a body capsule set R + 0.05 m out along the face normal, with the terrain layer
        /// left out of the mask so the face does not block its own test.
        /// </summary>
        private bool ClimbRoom(Vector3 hitPoint, Vector3 normal)
        {
            Samples++;
            Vector3 p = hitPoint + normal * (R + 0.05f);
            int mask = Mask & ~(1 << TerrainLayer);
            return !Physics.CheckCapsule(p + Vector3.up * R, p + Vector3.up * Mathf.Max(R + 0.05f, H - R), R, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Treats a hit on a collider thinner than 0.45 m in x or z as a rail or post top. Thin in
        /// both is rejected outright; thin in one is rejected unless flat floor continues 0.45 m
        /// away on both sides across the thin axis.
        /// </summary>
        private bool RailTop(Vector3 hitPoint, Vector3 size)
        {
            bool thinX = size.x < 0.45f;
            bool thinZ = size.z < 0.45f;
            if (!thinX && !thinZ) return false;
            if (thinX && thinZ) return true;
            Vector3 side = thinX ? Vector3.right : Vector3.forward;
            return !Beside(hitPoint, side) || !Beside(hitPoint, -side);
        }

        /// <summary>
        /// Looks for floor 0.45 m to one side with a ray from StepUp + 0.1 above the hit down to
        /// 0.7 m below it; it counts only if no more than 0.6 m lower and with normal y of at least
        /// 0.6.
        /// </summary>
        private bool Beside(Vector3 hitPoint, Vector3 dir)
        {
            Vector3 p = hitPoint + dir * 0.45f;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(p.x, hitPoint.y + StepUp + 0.1f, p.z), Vector3.down, out hit, StepUp + 0.8f, Mask, QueryTriggerInteraction.Ignore)) return false;
            return hit.point.y >= hitPoint.y - 0.6f && hit.normal.y >= 0.6f;
        }

        /// <summary>
        /// Tries the body at the exact point first, where passable doors may be overlapped;
        /// otherwise tries the four 0.13 m nudges, which must overlap nothing in the mask, doors
        /// included, and reports the first that fits.
        /// </summary>
        private bool Standable(Vector3 p, out float ox, out float oz, out bool door)
        {
            ox = oz = 0f;
            door = false;
            if (Clear(p, out door)) return true;
            Samples++;
            for (int i = 0; i < 4; i++)
            {
                Vector3 q = new Vector3(p.x + NudgeX[i], p.y, p.z + NudgeZ[i]);
                if (!Physics.CheckCapsule(q + Vector3.up * (StepUp + R), q + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R), R, Mask, QueryTriggerInteraction.Ignore))
                {
                    ox = NudgeX[i];
                    oz = NudgeZ[i];
                    door = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes for floor 0.3 m to each side of the standing spot. When any side lacks floor the
        /// node counts as near an edge and true is returned whether or not a shift is found.
        /// </summary>
        private bool Lipped(Vector3 hitPoint, ref float ox, ref float oz)
        {
            Samples++;
            float x = hitPoint.x + ox;
            float z = hitPoint.z + oz;
            bool east = NoFloor(x + 0.3f, z, hitPoint.y);
            bool west = NoFloor(x - 0.3f, z, hitPoint.y);
            bool north = NoFloor(x, z + 0.3f, hitPoint.y);
            bool south = NoFloor(x, z - 0.3f, hitPoint.y);
            if (!(east | west | north | south)) return false;
            if (ox == 0f && oz == 0f)
            {
                // Shifts 0.13 m away from an open side only when the opposite side on that axis
                // has floor; open on both or neither gives no shift on that axis.
                float nx = east && !west ? -0.13f : west && !east ? 0.13f : 0f;
                float nz = north && !south ? -0.13f : south && !north ? 0.13f : 0f;
                if (nx != 0f || nz != 0f)
                {
                    Vector3 q = new Vector3(hitPoint.x + nx, hitPoint.y, hitPoint.z + nz);
                    if (!Physics.CheckCapsule(q + Vector3.up * (StepUp + R), q + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R), R, Mask, QueryTriggerInteraction.Ignore))
                    {
                        ox = nx;
                        oz = nz;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when a ray from 0.5 m above y finds nothing within 1.5 m, that is above y - 1.
        /// </summary>
        private bool NoFloor(float x, float z, float y)
        {
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, y + 0.5f, z), Vector3.down, out hit, 1.5f, Mask, QueryTriggerInteraction.Ignore)) return true;
            return hit.point.y < y - 1f;
        }

        /// <summary>
        /// Tests the body capsule from StepUp + R above the point up to H - R, so obstacles lower
        /// than a step do not count. An overlap made up only of passable doors still counts as
        /// clear and sets door.
        /// </summary>
        private bool Clear(Vector3 p, out bool door)
        {
            door = false;
            Vector3 lower = p + Vector3.up * (StepUp + R);
            Vector3 upper = p + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R);
            if (!Physics.CheckCapsule(lower, upper, R, Mask, QueryTriggerInteraction.Ignore)) return true;
            int count = Physics.OverlapCapsuleNonAlloc(lower, upper, R, s_cols, Mask, QueryTriggerInteraction.Ignore);
            if (count == 0) return true;
            for (int i = 0; i < count; i++)
            {
                if (!PassDoor(s_cols[i])) return false;
            }
            door = true;
            return true;
        }

        /// <summary>
        /// True when the cell has any layer within 0.7 m of height y; Expand uses it to stop
        /// diagonal moves cutting past a corner.
        /// </summary>
        private bool Passable(int x, int z, float y)
        {
            if (!In(x, z)) return false;
            Ensure(x, z);
            int cell = z * N + x;
            for (int k = 0; k < m_count[cell]; k++)
            {
                if (Mathf.Abs(Y[cell * L + k] - y) <= 0.7f) return true;
            }
            return false;
        }

        /// <summary>A bounded run over a single frame. Returns true when the search has finished.</summary>
        public bool Step(int budget, long deadline = 0)
        {
            if (!Running) return true;
            Frames++;
            // work counts expansions plus every physics sample they caused, so budget bounds both.
            int work = 0; int tick = 0;
            while (m_heapCount > 0 && work < budget)
            {
                // deadline is a Stopwatch timestamp checked on every eighth pop; 0 disables it.
                if (deadline != 0 && ((++tick & 7) == 0) && System.Diagnostics.Stopwatch.GetTimestamp() > deadline) break;
                int n = Pop();
                // Later heap copies of an already expanded node are dropped here.
                if (m_closed[n] == m_search) continue;
                m_closed[n] = m_search; Expanded++; work++;
                float h = Score(n);
                MinYSeen = Mathf.Min(MinYSeen, Y[n]); MaxYSeen = Mathf.Max(MaxYSeen, Y[n]);
                {
                    var wp = NodePos(n);
                    m_minX = Mathf.Min(m_minX, wp.x); m_maxX = Mathf.Max(m_maxX, wp.x);
                    m_minZ = Mathf.Min(m_minZ, wp.z); m_maxZ = Mathf.Max(m_maxZ, wp.z);
                }
                bool deadHere = InDead(n);
                // Best tracking ignores dead-zone nodes and needs a gain over 0.01; the safe best
                // also needs a floor node reached only over two-way edges, and UseSafe falls back
                // to it.
                if (!deadHere && h < m_bestH - 0.01f) { m_bestH = h; m_best = n; }
                if (!deadHere && !m_oneway[n] && K[n] == 1 && h < m_bestSafeH - 0.01f) { m_bestSafeH = h; m_bestSafe = n; }
                // Arrival means within GoalRadius across, less than 1.6 m above the goal and less
                // than GoalUp below it.
                if (HXZ(n) <= GoalRadius && Y[n] - Goal.y < 1.6f && Goal.y - Y[n] < GoalUp) { m_best = n; Found = true; Running = false; return true; }
                // A node within the radius but outside the height window only records the closest
                // vertical offset in OverGoalDy.
                if (HXZ(n) <= GoalRadius) { float gdy = Y[n] - Goal.y; if (!OverGoal || Mathf.Abs(gdy) < Mathf.Abs(OverGoalDy)) { OverGoal = true; OverGoalDy = gdy; } }
                if (Expanded >= MaxExpand)
                {
                    Note = "searched " + Expanded + " places";
                    Running = false; UseSafe(); return true;
                }
                // Samples taken while expanding are charged to the budget as well.
                int samplesBefore = Samples;
                Expand(n);
                work += Samples - samplesBefore;
            }
            // An empty heap means every reachable node was expanded; the note reports the explored
            // heights and extents relative to the start.
            if (m_heapCount == 0)
            {
                Running = false;
                if (Note.Length == 0) Note = "no way through (" + Expanded + " places, heights " + (MinYSeen - Start.y).ToString("+0.0;-0.0") + " to " + (MaxYSeen - Start.y).ToString("+0.0;-0.0") + " m, x " + (m_minX - Start.x).ToString("+0.0;-0.0") + " to " + (m_maxX - Start.x).ToString("+0.0;-0.0") + ", z " + (m_minZ - Start.z).ToString("+0.0;-0.0") + " to " + (m_maxZ - Start.z).ToString("+0.0;-0.0") + " m from it)";
                UseSafe(); return true;
            }
            return false;
        }

        /// <summary>
        /// After a failed search, swaps a best node reached over a one-way edge for the best
        /// two-way floor node, when one exists.
        /// </summary>
        private void UseSafe()
        {
            if (Found || m_bestSafe < 0) return;
            if (m_best >= 0 && m_oneway[m_best])
            {
                m_best = m_bestSafe;
                m_bestH = m_bestSafeH;
            }
        }

        /// <summary>
        /// Stops and applies the same fallback as a failed search.
        /// </summary>
        public void StopSafe()
        {
            Stop();
            UseSafe();
        }

        /// <summary>
        /// Matches Bad entries not yet expired whose A lies within 1 m of the edge start and whose
        /// B lies within 1.2 m across and 1.5 m vertically of its end.
        /// </summary>
        private float EdgePen(Vector3 from, Vector3 to)
        {
            if (Bad == null || Bad.Count == 0) return 0f;
            float pen = 0f;
            for (int i = 0; i < Bad.Count; i++)
            {
                FefNavBad bad = Bad[i];
                if (bad.Until < Now || Utils.DistanceXZ(from, bad.A) > 1f || Utils.DistanceXZ(to, bad.B) > 1.2f || Mathf.Abs(to.y - bad.B.y) > 1.5f) continue;
                // A match with Count 2 or more returns -1, which callers read as a forbidden edge;
                // otherwise each match adds 8 per count.
                if (bad.Count >= 2) return -1f;
                pen += 8f * bad.Count;
            }
            return pen;
        }

        /// <summary>
        /// Adds 4 for each unexpired Avoid spot within 0.9 m across (0.81 squared) and 1.2 m
        /// vertically of the node; the start node is never penalised.
        /// </summary>
        private float AvoidPen(int m)
        {
            if (Avoid == null || Avoid.Count == 0 || m == m_start) return 0f;
            Vector3 p = NodePos(m);
            float pen = 0f;
            for (int i = 0; i < Avoid.Count; i++)
            {
                Vector4 a = Avoid[i];
                if (a.w < Now) continue;
                float dx = p.x - a.x, dz = p.z - a.z;
                if (dx * dx + dz * dz < 0.81f && Mathf.Abs(p.y - a.y) < 1.2f) pen += 4f;
            }
            return pen;
        }

        /// <summary>
        /// Generates edges from node n to the layers of its eight neighbour cells, picking rules by
        /// the kinds of both ends, then tries longer leap, ledge and drop edges from floor nodes.
        /// Neighbour cells are sampled here on demand, so most of a search's physics work happens
        /// inside this method.
        /// </summary>
        private void Expand(int n)
        {
            int cell = n / L;
            int cx = cell % N;
            int cz = cell / N;
            float y = Y[n];
            byte kind = K[n];
            for (int dir = 0; dir < 8; dir++)
            {
                int dx = DX[dir], dz = DZ[dir];
                int x = cx + dx, z = cz + dz;
                // Stepping off the grid only sets HitEdge; the node is still expanded in the other
                // directions.
                if (!In(x, z)) { HitEdge = true; continue; }
                bool diagonal = dx != 0 && dz != 0;
                // A diagonal needs both straight neighbours it passes to have a layer within 0.7 m
                // of the current height.
                if (diagonal && (!Passable(cx + dx, cz, y) || !Passable(cx, cz + dz, y))) continue;
                Ensure(x, z);
                int next = z * N + x;
                int count = m_count[next];
                // Move length in metres: half a cell straight, about 0.707 m diagonal.
                float stepLen = diagonal ? 0.7071f : 0.5f;
                bool walked = false;
                bool jumped = false;
                for (int k = 0; k < count; k++)
                {
                    int m = next * L + k;
                    float ty = Y[m];
                    byte tk = K[m];
                    float dy = ty - y;
                    float cost;
                    byte edge;
                    // Swimming costs four times distance, so routes stay on land when land is
                    // reasonably close.
                    if (kind == 2 && tk == 2)
                    {
                        cost = stepLen * 4f;
                        edge = 2;
                    }
                    else if (kind == 2)
                    {
                        // Leaving water needs the floor within ClimbOut above the bed under n and
                        // no more than 0.5 m above the surface.
                        if (ty - m_bot[n] > ClimbOut || ty > y + 0.5f) continue;
                        float pen = EdgePen(NodePos(n), NodePos(m));
                        if (pen < 0f) continue;
                        cost = stepLen * 2f + 1f + pen;
                        edge = 1;
                    }
                    else if (tk == 2)
                    {
                        // Entering water from up to DropMax above or 1 m below costs four times
                        // distance plus 4.
                        if (dy < -DropMax || dy > 1f) continue;
                        cost = stepLen * 4f + 4f;
                        edge = 3;
                    }
                    else if (kind == 3 || tk == 3)
                    {
                        // Any edge touching a slope node may rise up to ClimbUp; dy = 1 on a
                        // straight step costs 0.5 + 0.5 + 2.5 = 3.5.
                        if (dy > ClimbUp || dy < -DropMax) continue;
                        cost = stepLen + 0.5f + Mathf.Max(0f, dy) * 2.5f + Mathf.Max(0f, -dy - 1.2f) * 0.5f;
                        edge = 5;
                        if (dy >= -1.2f) walked = true;
                    }
                    else
                    {
                        // Floor to floor: a rise over StepUp needs a jump, a fall over 1.2 m is a
                        // drop, anything else is a walk.
                        if (dy > JumpUp || dy < -DropMax) continue;
                        if (dy > StepUp)
                        {
                            float pen = EdgePen(NodePos(n), NodePos(m));
                            // A jump up must not be forbidden by Bad and must have headroom for
                            // the arc.
                            if (pen < 0f || !JumpRoom(NodePos(n), NodePos(m))) continue;
                            cost = stepLen + 2.5f + pen;
                            edge = 1;
                            jumped = true;
                        }
                        else if (dy < -1.2f)
                        {
                            // A straight drop of 3 m costs 0.5 + 1 + 1.5 + 1 = 4.0, and with
                            // JumpUp at 1 it is also one-way, adding OneWayPen.
                            cost = stepLen + 1f - dy * 0.5f + Mathf.Max(0f, -dy - 2.5f) * 2f;
                            edge = 3;
                        }
                        else
                        {
                            // Walking dy = 0.5 over 0.5 m gives slope 1, so cost is 0.5 + 0.25 +
                            // (1 - 0.7) * 2 * 0.5 = 1.05.
                            cost = stepLen + Mathf.Max(0f, dy) * 0.5f;
                            edge = 0;
                            float slope = dy / stepLen;
                            if (slope > 0.7f) cost += (slope - 0.7f) * 2f * stepLen;
                        }
                        // walked records that a layer in this direction was taken at no more than
                        // a 1.2 m fall, which suppresses the leap and drop searches below.
                        if (dy >= -1.2f) walked = true;
                    }
                    // Door, edge-of-floor, avoid and dead-zone costs stack on top of the move
                    // cost.
                    if (m_door[m]) cost += 1.5f;
                    if (m_edgeN[m] && tk == 1) cost += 1.2f;
                    cost += AvoidPen(m);
                    if (Dead != null && Dead.Count > 0 && InDead(m)) cost += 6f;
                    // A drop or water entry deeper than JumpUp is one-way, as no floor rule climbs
                    // back up that far.
                    bool oneway = edge == 3 && (tk == 2 ? dy < -JumpUp : -dy > JumpUp + 0.05f);
                    if (oneway)
                    {
                        if (NoOneWay) continue;
                        cost += OneWayPen;
                    }
                    Relax(n, m, cost, edge, oneway);
                }
                // Longer edges are tried only when no ordinary edge covers the move: leaps when
                // nothing walkable was taken, ledges when no direct jump was, and drops when
                // nothing walkable was and the move is straight.
                if (kind == 1 && !walked) LeapAcross(n, cx, cz, dx, dz, y);
                if (kind == 1 && !jumped && !diagonal) LedgeAcross(n, cx, cz, dx, dz, y);
                if (kind == 1 && !walked && !diagonal) DropAcross(n, cx, cz, dx, dz, y);
            }
        }

        /// <summary>
        /// Bisects five times for where floor near height y ends along dir between t0 and t1: a
        /// point counts as floor when a ray from 0.5 m above y hits within 1.1 m and above y - 0.6.
        /// Over 0.5 m the result lands within about 0.016 m.
        /// </summary>
        private float Lip(Vector3 from, Vector3 dir, float y, float t0, float t1)
        {
            for (int i = 0; i < 5; i++)
            {
                float t = (t0 + t1) * 0.5f;
                Vector3 p = from + dir * t;
                RaycastHit hit;
                // Floor found moves the lower bound out; no floor pulls the upper bound in.
                if (Physics.Raycast(new Vector3(p.x, y + 0.5f, p.z), Vector3.down, out hit, 1.1f, Mask, QueryTriggerInteraction.Ignore) && hit.point.y > y - 0.6f) t0 = t;
                else t1 = t;
            }
            Samples += 2;
            return (t0 + t1) * 0.5f;
        }

        /// <summary>
        /// Looks 2 and then 3 cells straight ahead for floor higher by more than StepUp and at most
        /// JumpUp, so a jump can clear lower ground before a ledge. Only the nearest match is
        /// linked, at s * 0.5 + 2.5 plus penalties.
        /// </summary>
        private void LedgeAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            Vector3 from = NodePos(n);
            for (int s = 2; s <= 3; s++)
            {
                int x = cx + dx * s, z = cz + dz * s;
                if (!In(x, z)) return;
                Ensure(x, z);
                int cell = z * N + x;
                for (int k = 0; k < m_count[cell]; k++)
                {
                    int m = cell * L + k;
                    if (K[m] != 1) continue;
                    float dy = Y[m] - ya;
                    if (dy <= StepUp || dy > JumpUp) continue;
                    Vector3 to = NodePos(m);
                    // The point one cell short of the target must already have floor within 0.3 m
                    // of the target height, so the ledge's edge lies before it.
                    Vector3 edgePoint = Vector3.Lerp(from, to, (s - 1f) / s);
                    Samples++;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(edgePoint.x, to.y + 0.6f, edgePoint.z), Vector3.down, out hit, 1f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hit.point.y - to.y) > 0.3f) continue;
                    if (Physics.Linecast(new Vector3(from.x, to.y + 1f, from.z), new Vector3(to.x, to.y + 1f, to.z), Mask, QueryTriggerInteraction.Ignore)) continue;
                    float pen = EdgePen(from, to);
                    if (pen < 0f || !JumpRoom(from, to)) continue;
                    Relax(n, m, s * 0.5f + 2.5f + pen + AvoidPen(m), 1, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Looks 2 and then 3 cells straight ahead for floor lower by at least StepUp and at most
        /// DropMax, linking the nearest match only.
        /// </summary>
        private void DropAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            Vector3 from = NodePos(n);
            for (int s = 2; s <= 3; s++)
            {
                int x = cx + dx * s, z = cz + dz * s;
                if (!In(x, z)) return;
                Ensure(x, z);
                int cell = z * N + x;
                for (int k = 0; k < m_count[cell]; k++)
                {
                    int m = cell * L + k;
                    if (K[m] != 1) continue;
                    float dy = Y[m] - ya;
                    if (dy >= -StepUp || dy < -DropMax) continue;
                    Vector3 to = NodePos(m);
                    Vector3 edgePoint = Vector3.Lerp(from, to, (s - 1f) / s);
                    Samples++;
                    RaycastHit hit;
                    // The ray runs from 0.4 m above the takeoff down to 0.8 m below the target,
                    // and must land within 0.3 m of the target height one cell short of it.
                    if (!Physics.Raycast(new Vector3(edgePoint.x, ya + 0.4f, edgePoint.z), Vector3.down, out hit, ya - to.y + 0.8f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(hit.point.y - to.y) > 0.3f) continue;
                    if (Physics.Linecast(new Vector3(from.x, ya + 1f, from.z), new Vector3(to.x, ya + 1f, to.z), Mask, QueryTriggerInteraction.Ignore)) continue;
                    // A one-way drop with NoOneWay set ends the search in this direction instead
                    // of trying farther cells.
                    bool oneway = -dy > JumpUp + 0.05f;
                    if (oneway && NoOneWay) return;
                    // Cost mirrors the plain drop rule plus s * 0.5 travel; falls of 1.2 m or less
                    // pay a flat 0.5.
                    float cost = s * 0.5f + (dy < -1.2f ? 1f - dy * 0.5f : 0.5f) + Mathf.Max(0f, -dy - 2.5f) * 2f + (oneway ? OneWayPen : 0f) + AvoidPen(m);
                    Relax(n, m, cost, 3, oneway);
                    return;
                }
            }
        }

        /// <summary>
        /// Scans cells from 2 up to ceil(JumpMax / stepLen) + 2 away, straight or diagonal, for the
        /// first floor that can be leapt to over a gap; with JumpMax 3 straight, that is up to 8
        /// cells. The first candidate decides: any failed check returns without trying farther
        /// cells.
        /// </summary>
        private void LeapAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            float stepLen = dx != 0 && dz != 0 ? 0.7071f : 0.5f;
            int maxSteps = Mathf.CeilToInt(JumpMax / stepLen) + 2;
            for (int s = 2; s <= maxSteps; s++)
            {
                int x = cx + dx * s, z = cz + dz * s;
                if (!In(x, z)) { HitEdge = true; return; }
                Ensure(x, z);
                int cell = z * N + x;
                for (int k = 0; k < m_count[cell]; k++)
                {
                    int m = cell * L + k;
                    if (K[m] != 1) continue;
                    float dy = Y[m] - ya;
                    // A floor more than StepUp + 0.05 higher but under 2.2 m ends the scan as a
                    // wall; higher floors are overhead and passed under.
                    if (dy > StepUp + 0.05f)
                    {
                        if (dy < 2.2f) return;
                        continue;
                    }
                    // Floors more than 2.5 m below are skipped.
                    if (dy < -2.5f) continue;
                    // The left side equals (s - 2) * stepLen.
                    if ((s - 1) * stepLen - stepLen > JumpMax) return;
                    Vector3 from = NodePos(n);
                    Vector3 to = NodePos(m);
                    Vector3 dir = to - from;
                    dir.y = 0f;
                    float dist = dir.magnitude;
                    if (dist < 0.01f) return;
                    dir /= dist;
                    // Lips are measured within one move length of each end; their separation is
                    // the gap, at least 0.1 m.
                    float lipFrom = Lip(from, dir, from.y, 0f, stepLen);
                    float lipTo = dist - Lip(to, -dir, to.y, 0f, stepLen);
                    float gap = Mathf.Max(0.1f, lipTo - lipFrom);
                    if (gap > JumpMax) return;
                    // Rising leaps are held to 75% of the reach: with JumpMax 3, a gap over 2.25 m
                    // fails when the rise exceeds 0.2 m.
                    if (dy > 0.2f && gap > JumpMax * 0.75f) return;
                    // Every cell in between must lack floor near the takeoff height, otherwise
                    // this is walkable ground and not a gap.
                    for (int u = 1; u < s; u++)
                    {
                        Samples++;
                        if (!NoFloor(OX + (cx + dx * u + 0.5f) * Cell, OZ + (cz + dz * u + 0.5f) * Cell, ya)) return;
                    }
                    // With a jump speed set, horizontal speed is chosen so the body covers the
                    // span in the flight time for this rise, and each of ten arc points must fit a
                    // capsule slimmed to 0.85 R.
                    if (JumpVy > 0f)
                    {
                        float runUp = Mathf.Max(0f, lipFrom - 0.3f);
                        Vector3 launch = new Vector3(from.x + dir.x * runUp, from.y, from.z + dir.z * runUp);
                        float span = dist + 0.6f - runUp;
                        float flight = FefCompanionNav.FlightTime(JumpVy, Grav, to.y - from.y);
                        if (flight <= 0.05f || span <= 0f) return;
                        float speed = span / flight;
                        float r = R * 0.85f;
                        for (int i = 1; i <= 10; i++)
                        {
                            float t = flight * i / 11f;
                            Vector3 p = launch + dir * (speed * t) + Vector3.up * (JumpVy * t - 0.5f * Grav * t * t);
                            if (p.y < Mathf.Min(from.y, to.y) - 0.2f) continue;
                            Samples++;
                            if (Physics.CheckCapsule(p + Vector3.up * (r + 0.2f), p + Vector3.up * Mathf.Max(r + 0.25f, H - r), r, Mask, QueryTriggerInteraction.Ignore)) return;
                        }
                    }
                    else
                    {
                        // Without a jump speed, two sphere casts along the leap, at 0.6 m and 1.4
                        // m above the higher floor, stand in for the arc check.
                        float high = Mathf.Max(from.y, to.y);
                        float r = R * 0.8f;
                        Vector3 origin = new Vector3(from.x, high + 0.6f + r, from.z);
                        RaycastHit hit;
                        if (Physics.SphereCast(origin, r, dir, out hit, dist, Mask, QueryTriggerInteraction.Ignore)) return;
                        if (Physics.SphereCast(origin + Vector3.up * 0.8f, r, dir, out hit, dist, Mask, QueryTriggerInteraction.Ignore)) return;
                    }
                    float pen = EdgePen(from, to);
                    if (pen < 0f) return;
                    // Gaps beyond 70% of reach are charged extra: a 3 m gap with JumpMax 3 adds (1
                    // - 0.7) * 15 = 4.5, while a 2 m gap adds nothing.
                    float farPen = Mathf.Max(0f, gap / Mathf.Max(0.5f, JumpMax) - 0.7f) * 15f;
                    // Landing more than StepUp + 0.05 below the takeoff makes the leap one-way.
                    bool oneway = dy < -StepUp - 0.05f;
                    if (oneway && NoOneWay) return;
                    Relax(n, m, s * stepLen + 3f + farPen + pen + AvoidPen(m) + (oneway ? OneWayPen : 0f), 4, oneway);
                    return;
                }
            }
        }

        /// <summary>
        /// A* relaxation: closed targets and costs no better than the known one are ignored; an
        /// improvement records parent and edge kind and pushes a new heap entry instead of updating
        /// the old one.
        /// </summary>
        private void Relax(int n, int m, float cost, byte edge, bool oneway = false)
        {
            if (m_closed[m] == m_search) return;
            float g = m_g[n] + cost;
            if (m_seen[m] == m_search && g >= m_g[m]) return;
            m_seen[m] = m_search;
            m_g[m] = g;
            m_par[m] = n;
            m_edge[m] = edge;
            // The one-way flag is inherited, so every node after a one-way edge on a path stays
            // one-way.
            m_oneway[m] = oneway || m_oneway[n];
            Push(m, g + HXZ(m));
        }

        private void Push(int n, float f)
        {
            // Full arrays double in size; both grow together so indices stay paired.
            if (m_heapCount == m_heapN.Length)
            {
                Array.Resize(ref m_heapN, m_heapCount * 2);
                Array.Resize(ref m_heapF, m_heapCount * 2);
            }
            int i = m_heapCount++;
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                // Sift-up stops at a parent whose f is not larger, so equal keys keep their
                // insertion relation.
                if (m_heapF[parent] <= f) break;
                m_heapN[i] = m_heapN[parent];
                m_heapF[i] = m_heapF[parent];
                i = parent;
            }
            m_heapN[i] = n;
            m_heapF[i] = f;
        }

        /// <summary>
        /// Removes the smallest entry; the heap must not be empty, which Step checks. The last
        /// entry sinks from the root toward the smaller child.
        /// </summary>
        private int Pop()
        {
            int top = m_heapN[0];
            int count = --m_heapCount;
            if (count > 0)
            {
                int last = m_heapN[count];
                float lastF = m_heapF[count];
                int i = 0;
                while (true)
                {
                    int child = i * 2 + 1;
                    if (child >= count) break;
                    int right = child + 1;
                    int min = right < count && m_heapF[right] < m_heapF[child] ? right : child;
                    if (m_heapF[min] >= lastF) break;
                    m_heapN[i] = m_heapN[min];
                    m_heapF[i] = m_heapF[min];
                    i = min;
                }
                m_heapN[i] = last;
                m_heapF[i] = lastF;
            }
            return top;
        }

        /// <summary>
        /// Decides whether a straight walk can replace several grid steps. Every 0.25 m the cell
        /// must be sampled in this search and hold floor within StepUp of the running height, which
        /// then follows that floor.
        /// </summary>
        private bool LineWalk(Vector3 from, Vector3 to)
        {
            float y = from.y;
            float dx = to.x - from.x, dz = to.z - from.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.25f));
            // End cells are exempt from the edge-of-floor rule.
            int fromCell = CZ(from.z) * N + CX(from.x);
            int toCell = CZ(to.z) * N + CX(to.x);
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                int x = CX(from.x + dx * t), z = CZ(from.z + dz * t);
                if (!In(x, z)) return false;
                int cell = z * N + x;
                // An unsampled cell rejects the line rather than triggering new sampling.
                if (m_sampled[cell] != m_stamp) return false;
                bool ground = false;
                for (int k = 0; k < m_count[cell]; k++)
                {
                    int m = cell * L + k;
                    if (K[m] == 1 && Mathf.Abs(Y[m] - y) <= StepUp)
                    {
                        if (m_edgeN[m] && cell != fromCell && cell != toCell) return false;
                        ground = true;
                        y = Y[m];
                        break;
                    }
                }
                if (!ground) return false;
            }
            // The followed floor must end within 0.35 m of the target height.
            if (Mathf.Abs(y - to.y) >= 0.35f) return false;
            // Lines under 0.75 m skip the body check.
            if (len < 0.75f) return true;
            float r = R * 0.85f;
            // The sphere is lifted just above step height so low steps do not block it; a hit on a
            // passable door is ignored.
            float lift = StepUp + r + 0.05f;
            Vector3 origin = from + Vector3.up * lift;
            Vector3 ray = to + Vector3.up * lift - origin;
            float rayLen = ray.magnitude;
            if (rayLen < 0.01f) return true;
            RaycastHit hit;
            if (Physics.SphereCast(origin, r, ray / rayLen, out hit, rayLen, Mask, QueryTriggerInteraction.Ignore) && !PassDoor(hit.collider)) return false;
            return true;
        }

        /// <summary>
        /// Finds a floor layer within 0.3 m of height y at a point, sampling the cell if needed;
        /// groundY keeps y on failure.
        /// </summary>
        private bool GroundAt(Vector3 p, float y, out float groundY)
        {
            groundY = y;
            int x = CX(p.x), z = CZ(p.z);
            if (!In(x, z)) return false;
            Ensure(x, z);
            int cell = z * N + x;
            for (int k = 0; k < m_count[cell]; k++)
            {
                int m = cell * L + k;
                if (K[m] == 1 && Mathf.Abs(Y[m] - y) <= 0.3f)
                {
                    groundY = Y[m];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts the parent chain from the best node back to the start into waypoints and
        /// returns the chain's node count. Each non-walking edge becomes its own waypoint carrying
        /// its edge kind; runs of walking edges are shortened to the farthest node, up to 40 ahead,
        /// that LineWalk reaches directly. Leaps then get a run-up inserted before their takeoff.
        /// </summary>
        public int Extract(List<FefNavWp> route)
        {
            route.Clear();
            List<int> raw = s_raw;
            raw.Clear();
            int node = m_best;
            // With no best node the route stays empty; the chain is capped at 8000 nodes.
            while (node >= 0 && raw.Count < 8000)
            {
                raw.Add(node);
                if (node == m_start) break;
                node = m_par[node];
            }
            raw.Reverse();
            int nodes = raw.Count;
            OneWaySteps = 0;
            // Counts each place where the one-way flag turns on; as it is inherited, it turns off
            // nowhere along a chain.
            for (int i = 1; i < raw.Count; i++)
            {
                if (m_oneway[raw[i]] && !m_oneway[raw[i - 1]]) OneWaySteps++;
            }
            int at = 0;
            while (at < raw.Count - 1)
            {
                // The edge kind stored on a node describes the edge into it, so it is read from
                // the next node.
                if (m_edge[raw[at + 1]] != 0)
                {
                    route.Add(new FefNavWp(NodePos(raw[at + 1]), m_edge[raw[at + 1]]));
                    at++;
                }
                else
                {
                    // runEnd is the last node of the run of walking edges.
                    int runEnd = at + 1;
                    while (runEnd + 1 < raw.Count && m_edge[raw[runEnd + 1]] == 0) runEnd++;
                    int reach = at + 1;
                    Vector3 from = NodePos(raw[at]);
                    // Tries the farthest node first; if no straight line works, the next node is
                    // taken, so each step advances by at least one.
                    for (int i = Mathf.Min(runEnd, at + 40); i > at + 1; i--)
                    {
                        if (LineWalk(from, NodePos(raw[i]))) { reach = i; break; }
                    }
                    route.Add(new FefNavWp(NodePos(raw[reach]), 0));
                    at = reach;
                }
            }
            // Adds a run-up before each leap: the takeoff is the previous waypoint, or the start
            // node when the leap comes first.
            for (int j = 0; j < route.Count; j++)
            {
                if (route[j].Kind != 4) continue;
                Vector3 takeoff = j > 0 ? route[j - 1].P : m_start >= 0 ? NodePos(m_start) : Start;
                Vector3 dir = route[j].P - takeoff;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) continue;
                dir.Normalize();
                // The run-up sits 2.5 m back along the leap direction, or 1.5 m if that spot lacks
                // floor within 0.3 m of the takeoff height or a straight walk to it.
                Vector3 runUp = takeoff - dir * 2.5f;
                float groundY;
                if (!GroundAt(runUp, takeoff.y, out groundY) || !LineWalk(new Vector3(runUp.x, groundY, runUp.z), takeoff))
                {
                    runUp = takeoff - dir * 1.5f;
                    if (!GroundAt(runUp, takeoff.y, out groundY) || !LineWalk(new Vector3(runUp.x, groundY, runUp.z), takeoff)) continue;
                }
                runUp.y = groundY;
                // The run-up goes before the takeoff waypoint; at j = 0 the takeoff has no
                // waypoint, so it is inserted after the run-up.
                int insertAt = j > 0 ? j - 1 : 0;
                route.Insert(insertAt, new FefNavWp(runUp, 0));
                if (j == 0) route.Insert(1, new FefNavWp(takeoff, 0));
                // Skips past the moved leap: a leap at 3 with its takeoff at 2 gets the run-up at
                // 2, moves to 4, and j becomes 4 before the loop adds one.
                j += j == 0 ? 2 : 1;
            }
            return nodes;
        }
    }
}
