/*
 * Begin lays a square grid around the start and a goal that may be pulled closer, finds a start
 * node and seeds a binary heap. Step then runs A* in slices limited by a work budget and an
 * optional timestamp deadline, sampling cell columns the first time a search touches them. Extract
 * follows parent links back from the best node and merges straight walking runs into fewer
 * waypoints. Per-cell and per-node arrays are reused from search to search and are invalidated by
 * bumping two counters rather than by clearing them. The Bad, Avoid and Dead lists are compared
 * with Now and add costs or forbid edges, and one-way moves are tracked so that a partial route
 * can fall back to a node it could walk back from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

// Grid search the companions use to find a way to a target. The area around
// start and goal is sampled on a 0.5 m grid; every cell holds up to four
// stacked nodes (standable floor, water surface or climbable terrain), found
// by raycasting down through the column. A* over those nodes links them by
// walking, stepping, jumping up, dropping, leaping across gaps, swimming and
// climbing, and Extract turns the result into waypoints.
//
// NodePos and JumpRoom are what the companions go on and they have to agree
// with FefCompanionNav, so they live here.
namespace FairyRace
{
    public class FefNavPlanner
    {
        /// <summary>
        /// Grid side in cells for the normal and the wide search; at 0.5 m per cell that is 80 m
        /// and 160 m across.
        /// </summary>
        public const int NSmall = 160;
        public const int NWide = 320;
        /// <summary>
        /// At most L nodes are kept per cell column, so in a column with more surfaces only the
        /// highest four that qualify are kept.
        /// </summary>
        public const int L = 4;
        /// <summary>
        /// The arrays are sized once for the widest grid: NN is 102,400 cells and Nodes is 409,600,
        /// so switching N between 160 and 320 needs no new arrays. A node index is (z * N + x) * L
        /// + layer.
        /// </summary>
        public const int NMax = 320;
        public const int NN = NMax * NMax;
        public const int Nodes = NN * L;
        public const float Cell = 0.5f;

        // Node kinds.
        private const byte KFloor = 1;
        private const byte KWater = 2;
        private const byte KClimb = 3;

        // Edge kinds.
        private const byte EWalk = 0;
        private const byte EJump = 1;
        private const byte ESwim = 2;
        private const byte EDrop = 3;
        private const byte ELeap = 4;
        private const byte EClimb = 5;

        /// <summary>
        /// Grid side in use, set from Wide at each Begin; the index maths in CX, NodePos and Expand
        /// all read it, so it must not change during a search.
        /// </summary>
        public int N = NSmall;
        /// <summary>
        /// Wide is read by Begin and MaxExpand. OverGoal and OverGoalDy report a closed node that
        /// was within GoalRadius across but outside the accepted height band, and keep the smallest
        /// height difference seen.
        /// </summary>
        public bool Wide;
        public bool OverGoal;
        public float OverGoalDy;
        /// <summary>
        /// Tall widens the vertical band to 30 m above and below. HitEdge is set when an expansion
        /// or a leap scan tried to leave the grid, and Clipped when Begin pulled the goal in.
        /// NoOneWay drops every one-way edge instead of adding a cost to it.
        /// </summary>
        public bool Tall;
        public bool HitEdge;
        public bool Clipped;
        public bool NoOneWay;

        /// <summary>
        /// Body and movement limits in metres: R is the capsule radius for standing and clearance
        /// tests and H is the body height. A rise up to StepUp is walked, a rise up to JumpUp needs
        /// a jump, and falls down to DropMax are allowed.
        /// </summary>
        public float R = 0.38f;
        public float H = 1.85f;
        public float StepUp = 0.6f;
        public float JumpUp = 1f;
        public float DropMax = 4f;
        /// <summary>
        /// ClimbOut limits how far above the water bed a surface may be for leaving the water.
        /// JumpMax is the widest gap a leap may span, measured from lip to lip.
        /// </summary>
        public float ClimbOut = 0.9f;
        public float JumpMax = 3f;
        /// <summary>
        /// The goal counts as reached within GoalRadius across, from GoalUp below it to 1.6 m above
        /// it.
        /// </summary>
        public float GoalRadius = 1f;
        /// <summary>
        /// Water level used wherever no water box covers a point; at -10000, Sample's water tests
        /// fail unless Bottom is lower still.
        /// </summary>
        public float Water = -10000f;
        /// <summary>
        /// Climb allows nodes on steep terrain, which a move may enter from up to ClimbUp below.
        /// </summary>
        public bool Climb = true;
        public float ClimbUp = 1.8f;
        public float GoalUp = 1.6f;
        /// <summary>
        /// Extra cost of an edge that cannot be walked back: a fall of more than JumpUp, or a leap
        /// that lands more than a step lower.
        /// </summary>
        public float OneWayPen = 4f;
        /// <summary>
        /// Grav and JumpVy shape the jump arc, whose peak rise is JumpVy² / (2 Grav). Rbody widens
        /// JumpRoom's capsule only when it is larger than R. A JumpVy of zero or less turns off the
        /// arc checks: JumpRoom passes and LeapTo uses two sphere casts instead.
        /// </summary>
        public float Grav = 20f;
        public float Rbody = 0.4f;
        public float JumpVy;
        public float JumpFwd;

        /// <summary>
        /// Each Dead entry holds a position in x, y, z and an expiry time in w. A node counts as
        /// dead when it is within 5 m across and 2 m up or down of an entry whose w is not earlier
        /// than Now.
        /// </summary>
        public List<Vector4> Dead;
        /// <summary>
        /// True when the start node itself is dead; the tracking of the best node then ignores the
        /// start's score.
        /// </summary>
        public bool Exploring;
        /// <summary>
        /// Height and area extents of the closed nodes, reported in Note when the heap runs dry.
        /// </summary>
        public float MinYSeen;
        public float MaxYSeen;
        private float m_minX;
        private float m_maxX;
        private float m_minZ;
        private float m_maxZ;

        /// <summary>
        /// Layer mask used by every physics query in this class.
        /// </summary>
        public int Mask;
        /// <summary>
        /// Bad entries describe edges that failed before, and EdgePen matches them by their two
        /// ends. Each live Avoid entry, with its expiry in w, costs 4 for nodes within 0.9 m. Now
        /// is the clock these expiries are compared with, and the caller sets it.
        /// </summary>
        public List<FefNavBad> Bad;
        public List<Vector4> Avoid;
        public float Now;

        /// <summary>
        /// Height and kind of each node; for a water node the height is the water surface.
        /// </summary>
        public readonly float[] Y = new float[Nodes];
        public readonly byte[] K = new byte[Nodes];
        /// <summary>
        /// Height of the bed under a water node, used to test climbing out; floor and climb nodes
        /// hold their own height here.
        /// </summary>
        private readonly float[] m_bot = new float[Nodes];
        /// <summary>
        /// Horizontal offset from the cell centre where the body capsule fits, set by Standable's
        /// nudge and push-out search and by Lipped.
        /// </summary>
        private readonly float[] m_nx = new float[Nodes];
        private readonly float[] m_nz = new float[Nodes];
        /// <summary>
        /// m_door marks floor whose clearance test overlapped only passable doors; m_edgeN marks
        /// floor that has no floor within 1 m below at 0.3 m out on some side.
        /// </summary>
        private readonly bool[] m_door = new bool[Nodes];
        private readonly bool[] m_edgeN = new bool[Nodes];
        /// <summary>
        /// Node count per cell, and the stamp of the Begin that sampled the cell; a cell with any
        /// other stamp holds old data and is sampled again when needed.
        /// </summary>
        private readonly byte[] m_count = new byte[NN];
        private readonly int[] m_sampled = new int[NN];

        /// <summary>
        /// A* state for each node: cost so far, parent node, kind of the edge that reached it, and
        /// whether its path includes a one-way edge. These values only count where m_seen holds the
        /// current search number.
        /// </summary>
        private readonly float[] m_g = new float[Nodes];
        private readonly int[] m_par = new int[Nodes];
        private readonly byte[] m_edge = new byte[Nodes];
        private readonly bool[] m_oneway = new bool[Nodes];
        /// <summary>
        /// A node is open when m_seen equals m_search and closed when m_closed does, so bumping
        /// m_search resets every node at once.
        /// </summary>
        private readonly int[] m_seen = new int[Nodes];
        private readonly int[] m_closed = new int[Nodes];

        /// <summary>
        /// Min-heap of node indices keyed by f = g + HXZ, held in two parallel arrays. The same
        /// node can be pushed more than once; older copies are skipped when popped.
        /// </summary>
        private int[] m_heapN = new int[2048];
        private float[] m_heapF = new float[2048];
        private int m_heapCount;
        /// <summary>
        /// m_stamp marks sampled cells and m_search marks search state; Begin bumps both, so
        /// nothing is cleared between searches.
        /// </summary>
        private int m_stamp;
        private int m_search;
        private bool m_doorHit;

        /// <summary>
        /// Water boxes that overlap the grid, rebuilt by FindWaters at each Begin.
        /// </summary>
        private readonly List<WaterBox> m_waters = new List<WaterBox>();

        /// <summary>
        /// OX and OZ are the world x and z of the grid's low corner, aligned to the 0.5 m cells.
        /// Top and Bottom bound every column ray.
        /// </summary>
        public float OX;
        public float OZ;
        public float Top;
        public float Bottom;
        public Vector3 Start;
        public Vector3 Goal;

        /// <summary>
        /// m_best is the node Extract starts from: the goal node once found, else the non-dead
        /// closed node with the lowest Score. m_bestSafe is the same choice limited to floor nodes
        /// reached without a one-way edge.
        /// </summary>
        private int m_start = -1;
        private int m_best = -1;
        private float m_bestH;
        private float m_startH;
        private int m_bestSafe = -1;
        private float m_bestSafeH;

        /// <summary>
        /// OneWaySteps is set by Extract and Expanded counts closed nodes. Samples counts physics
        /// probes and is charged against Step's budget, and Frames counts Step calls.
        /// </summary>
        public int OneWaySteps;
        public int Expanded;
        public int Samples;
        public int Frames;
        /// <summary>
        /// Running is true from a Begin that found a start node until the search ends; Note holds
        /// the reason when the search ended without Found.
        /// </summary>
        public bool Running;
        public bool Found;
        public string Note = "";
        /// <summary>
        /// When not null, LeapAcross and LeapTo append why each leap candidate was taken or
        /// refused.
        /// </summary>
        public StringBuilder LeapLog;

        /// <summary>
        /// Index of the terrain layer, looked up once and cached; climb nodes must be on this
        /// layer.
        /// </summary>
        private static int s_terrainLayer = -1;
        /// <summary>
        /// Static query buffers shared by every planner. A column ray keeps at most 16 hits and an
        /// overlap query at most 12 colliders, and each query overwrites the results of the one
        /// before.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        private static readonly Collider[] s_cols = new Collider[12];
        /// <summary>
        /// Reused by Extract for the node chain, so its contents last only until the next Extract
        /// by any planner.
        /// </summary>
        private static readonly List<int> s_raw = new List<int>();
        /// <summary>
        /// Neighbour offsets: entries 0 to 3 are +x, -x, +z and -z, and entries 4 to 7 are the
        /// diagonals.
        /// </summary>
        private static readonly int[] DX = new int[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DZ = new int[] { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// Trial shifts for Standable, tried in order: 0.13 m and then 0.2 m along +x, -x, +z and
        /// -z.
        /// </summary>
        private static readonly float[] NudgeX = new float[] { 0.13f, -0.13f, 0f, 0f, 0.2f, -0.2f, 0f, 0f };
        private static readonly float[] NudgeZ = new float[] { 0f, 0f, 0.13f, -0.13f, 0f, 0f, 0.2f, -0.2f };
        /// <summary>
        /// Maps a collider instance ID to its Door, its FefDoor or null, so the parents of each
        /// collider are searched only once; Begin empties the map once it holds more than 4096
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, Component> s_doorOf = new Dictionary<int, Component>();

        /// <summary>
        /// Horizontal area taken from a water collider's world bounds, together with the level of
        /// its surface.
        /// </summary>
        private struct WaterBox
        {
            public float X0;
            public float X1;
            public float Z0;
            public float Z1;
            public float Level;
        }

        /// <summary>
        /// True when a closed node came within 1.5 m of Top or Bottom, the ends of the column rays.
        /// </summary>
        public bool PressedTopOrBottom
        {
            get { return MaxYSeen > Top - 1.5f || MinYSeen < Bottom + 1.5f; }
        }

        /// <summary>
        /// Limit on closed nodes per search, checked in Step.
        /// </summary>
        public int MaxExpand
        {
            get { return Wide ? 120000 : 30000; }
        }

        private static int TerrainLayer
        {
            get
            {
                if (s_terrainLayer < 0)
                {
                    s_terrainLayer = LayerMask.NameToLayer("terrain");
                }
                return s_terrainLayer;
            }
        }

        /// <summary>
        /// True when the best node was reached through a one-way edge.
        /// </summary>
        public bool RouteOneWay
        {
            get { return m_best >= 0 && m_oneway[m_best]; }
        }

        /// <summary>
        /// How far the Score fell from the start node to the best node; for example, a start score
        /// of 20 and a best score of 12 give 8. Returns 0 before any search.
        /// </summary>
        public float BestProgress
        {
            get
            {
                if (m_start >= 0 && m_best >= 0)
                {
                    return m_startH - m_bestH;
                }
                return 0f;
            }
        }

        /// <summary>
        /// Horizontal distance from the start node to the best node.
        /// </summary>
        public float BestDist
        {
            get
            {
                if (m_start >= 0 && m_best >= 0)
                {
                    return Utils.DistanceXZ(NodePos(m_start), NodePos(m_best));
                }
                return 0f;
            }
        }

        // Whether there is head room to jump from one node up onto the other.
        private bool JumpRoom(Vector3 from, Vector3 to)
        {
            if (JumpVy <= 0f)
            {
                return true;
            }
            // Peak rise of the jump from JumpVy and Grav; for example, JumpVy 8 and Grav 20 give
            // 64 / 40 = 1.6 m.
            float apex = JumpVy * JumpVy / (2f * Grav);
            float radius = Mathf.Max(R, Rbody);
            // Top of the clearance column: the body's top at the peak of the jump or 0.3 m above
            // the landing height, whichever is higher, less the capsule radius. With from.y 0,
            // to.y 0.8, a 1.6 m peak, H 1.85 and radius 0.4 this gives 3.05.
            float top = from.y + Mathf.Max(apex, to.y - from.y + 0.3f) + H - radius;
            // The column starts just above the higher of the two floors, so the ledge being jumped
            // onto does not block its own head room; in the example this is 0.8 + 0.05 + 0.4 =
            // 1.25.
            float low = Mathf.Max(from.y, to.y) + 0.05f + radius;
            Samples++;
            // The first capsule stands over the take-off spot; the Max keeps it at least 0.05 m
            // tall when top is low.
            if (Physics.CheckCapsule(new Vector3(from.x, low, from.z), new Vector3(from.x, Mathf.Max(top, low + 0.05f), from.z), radius, Mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The second capsule, over the midpoint, checks the space above the ledge lip that the
            // body passes over.
            Vector3 mid = (from + to) * 0.5f;
            return !Physics.CheckCapsule(new Vector3(mid.x, to.y + 0.2f + radius, mid.z), new Vector3(mid.x, Mathf.Max(top, to.y + 0.25f + radius), mid.z), radius, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Runs the arc check LeapTo uses, between any two points, searching for each lip within
        /// 0.5 m, and returns the outcome as text.
        /// </summary>
        public string ProbeLeap(Vector3 from, Vector3 to)
        {
            Vector3 dir = to - from;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.01f)
            {
                return "no distance";
            }
            dir /= len;
            float lipFrom = Lip(from, dir, from.y, 0f, 0.5f);
            float lipTo = len - Lip(to, -dir, to.y, 0f, 0.5f);
            // The take-off point is moved along dir to 0.3 m short of the lip, or stays put when
            // the lip is closer than that.
            float back = Mathf.Max(0f, lipFrom - 0.3f);
            Vector3 p0 = new Vector3(from.x + dir.x * back, from.y, from.z + dir.z * back);
            // Horizontal distance to cover: the distance to the landing point, plus the room
            // Overshoot finds beyond it, less the take-off shift.
            float distance = len + Overshoot(to, dir) - back;
            float time = FefCompanionNav.FlightTime(JumpVy, Grav, to.y - from.y);
            if (time <= 0.05f)
            {
                return "it can't get that high";
            }
            // A constant forward speed makes the body land after the flight time; for example, 3 m
            // in 0.6 s needs 5 m/s.
            float speed = distance / time;
            float sr = R * 0.85f;
            string head = "gap " + (lipTo - lipFrom).ToString("0.00") + " m (reach " + JumpMax.ToString("0.00") + "), " + speed.ToString("0.0") + " m/s for " + time.ToString("0.00") + " s: ";
            // Tests ten points along the arc at elevenths of the flight time; points more than 0.2
            // m below the lower floor are not tested.
            for (int s = 1; s <= 10; s++)
            {
                float t = time * s / 11f;
                Vector3 f = p0 + dir * (speed * t) + Vector3.up * (JumpVy * t - 0.5f * Grav * t * t);
                if (f.y < Mathf.Min(from.y, to.y) - 0.2f)
                {
                    continue;
                }
                // The capsule is 0.85 R and starts 0.2 m above the feet, so grazing the floor at
                // take-off or landing does not count as blocked.
                Vector3 lo = f + Vector3.up * (sr + 0.2f);
                Vector3 hi = f + Vector3.up * Mathf.Max(sr + 0.25f, H - sr);
                if (Physics.CheckCapsule(lo, hi, sr, Mask, QueryTriggerInteraction.Ignore))
                {
                    Collider[] cols = Physics.OverlapCapsule(lo, hi, sr, Mask, QueryTriggerInteraction.Ignore);
                    return head + "blocked at point " + s + " (" + (speed * t + back - lipFrom).ToString("0.00") + " m past the lip, feet " + (f.y - from.y).ToString("+0.00;-0.00") + " m) by " + (cols.Length != 0 ? cols[0].name : "?");
                }
            }
            return head + "clear all the way";
        }

        /// <summary>
        /// Lists each surface in the column from 6 m above p to 12 m below, with its height
        /// relative to p, whether it is buried in another collider, and whether the body can stand
        /// on it and with what shift.
        /// </summary>
        public string ProbeColumn(Vector3 p)
        {
            float top = p.y + 6f;
            float bottom = p.y - 12f;
            int count = Physics.RaycastNonAlloc(new Vector3(p.x, top, p.z), Vector3.down, s_hits, top - bottom, Mask, QueryTriggerInteraction.Ignore);
            List<RaycastHit> hits = new List<RaycastHit>();
            for (int i = 0; i < count; i++)
            {
                hits.Add(s_hits[i]);
            }
            // RaycastNonAlloc returns hits in no set order, so they are sorted top-down before the
            // buried test compares each hit with the one above.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hits.Count; i++)
            {
                Vector3 hp = hits[i].point;
                bool buried = i > 0 && Buried((hp + hits[i - 1].point) * 0.5f);
                float ox, oz;
                bool door;
                bool stand = Standable(hp, out ox, out oz, out door);
                sb.Append((hp.y - p.y).ToString("+0.00;-0.00"))
                  .Append(buried ? " buried" : "")
                  .Append(stand ? " stand" + (ox != 0f || oz != 0f ? "(" + ox.ToString("0.00") + "," + oz.ToString("0.00") + ")" : "") : " no")
                  .Append("; ");
            }
            return count + " hits: " + sb;
        }

        /// <summary>
        /// Reports, for a jump between two given points, whether the body can stand at each end,
        /// whether there is head room, and the rise compared with JumpUp.
        /// </summary>
        public string ProbeJumpUp(Vector3 from, Vector3 to)
        {
            float ox, oz;
            bool door;
            bool standFrom = Standable(from, out ox, out oz, out door);
            bool standTo = Standable(to, out oz, out ox, out door);
            bool room = JumpRoom(from, to);
            float rise = to.y - from.y;
            return "stand there " + (standFrom ? "yes" : "NO") + ", stand on top " + (standTo ? "yes" : "NO") + ", room to jump " + (room ? "yes" : "NO") + ", " + rise.ToString("0.00") + " m up (it can " + JumpUp.ToString("0.00") + ")";
        }

        /// <summary>
        /// Keeps dead nodes from becoming the best node and adds a cost to entering them.
        /// </summary>
        private bool InDead(int m)
        {
            if (Dead == null || Dead.Count == 0)
            {
                return false;
            }
            Vector3 pos = NodePos(m);
            for (int i = 0; i < Dead.Count; i++)
            {
                Vector4 d = Dead[i];
                if (d.w < Now)
                {
                    continue;
                }
                float dx = pos.x - d.x;
                float dz = pos.z - d.z;
                if (dx * dx + dz * dz < 25f && Mathf.Abs(pos.y - d.y) < 2f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cell index along x; flooring makes points west of OX negative, which In rejects. For
        /// example, OX 100 and x 101.3 give floor(2.6) = 2.
        /// </summary>
        private int CX(float x)
        {
            return Mathf.FloorToInt((x - OX) / Cell);
        }

        private int CZ(float z)
        {
            return Mathf.FloorToInt((z - OZ) / Cell);
        }

        /// <summary>
        /// Bounds test against the current N, not NMax.
        /// </summary>
        private bool In(int x, int z)
        {
            return x >= 0 && z >= 0 && x < N && z < N;
        }

        // Text picture of the last search, for working out why it failed.
        public string Map(int pad = 20)
        {
            // These local helpers clamp positions to the grid, unlike CX and CZ.
            int Cx(float x)
            {
                return Mathf.Clamp(Mathf.FloorToInt((x - OX) / Cell), 0, N - 1);
            }
            int Cz(float z)
            {
                return Mathf.Clamp(Mathf.FloorToInt((z - OZ) / Cell), 0, N - 1);
            }
            // A cell counts as reached when any of its nodes was closed in the last search.
            bool Reached(int cell)
            {
                for (int i = 0; i < m_count[cell]; i++)
                {
                    if (m_closed[cell * L + i] == m_search)
                    {
                        return true;
                    }
                }
                return false;
            }
            // Signed height of y above the closest-in-height closed node in the eight neighbouring
            // cells; returns float.MaxValue when no neighbour was reached.
            float NearestReachedDy(int x, int z, float y)
            {
                float best = float.MaxValue;
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + DX[dir];
                    int nz = z + DZ[dir];
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N)
                    {
                        continue;
                    }
                    int cell = nz * N + nx;
                    if (m_sampled[cell] != m_stamp)
                    {
                        continue;
                    }
                    for (int i = 0; i < m_count[cell]; i++)
                    {
                        if (m_closed[cell * L + i] != m_search)
                        {
                            continue;
                        }
                        float dy = y - Y[cell * L + i];
                        if (Mathf.Abs(dy) < Mathf.Abs(best))
                        {
                            best = dy;
                        }
                    }
                }
                return best;
            }
            // One character per height band relative to the goal. For example, +2.4 m gives '2',
            // -3.2 m gives 'c', and -0.6 m rounds to 1 and gives 'a'.
            char HeightCh(float dy)
            {
                if (dy > 9.5f)
                {
                    return '+';
                }
                if (dy < -9.5f)
                {
                    return '-';
                }
                if (Mathf.Abs(dy) < 0.5f)
                {
                    return '0';
                }
                if (dy > 0f)
                {
                    return (char)('0' + Mathf.RoundToInt(dy));
                }
                return (char)('a' + Mathf.RoundToInt(-dy) - 1);
            }

            StringBuilder sb = new StringBuilder();
            if (m_start < 0)
            {
                return "(no search)";
            }
            int sx = Cx(Start.x);
            int sz = Cz(Start.z);
            int gx = Cx(Goal.x);
            int gz = Cz(Goal.z);
            // The window covers start and goal plus pad cells on each side, clipped to the grid;
            // the default of 20 cells is 10 m.
            int x0 = Mathf.Max(0, Mathf.Min(sx, gx) - pad);
            int x1 = Mathf.Min(N - 1, Mathf.Max(sx, gx) + pad);
            int z0 = Mathf.Max(0, Mathf.Min(sz, gz) - pad);
            int z1 = Mathf.Min(N - 1, Mathf.Max(sz, gz) + pad);
            Dictionary<string, int> why = new Dictionary<string, int>();
            List<string> heights = new List<string>();

            float nearest = float.MaxValue;
            float nearestDy = 0f;
            float nearestLevel = float.MaxValue;
            Vector3 nearestAt = Vector3.zero;
            // Finds the closed node nearest the goal across, and separately the nearest one within
            // 1.6 m of the goal's height.
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    if (m_sampled[cell] != m_stamp)
                    {
                        continue;
                    }
                    for (int i = 0; i < m_count[cell]; i++)
                    {
                        int node = cell * L + i;
                        if (m_closed[node] != m_search)
                        {
                            continue;
                        }
                        Vector3 pos = NodePos(node);
                        float across = Utils.DistanceXZ(pos, Goal);
                        float dy = Y[node] - Goal.y;
                        if (across < nearest)
                        {
                            nearest = across;
                            nearestDy = dy;
                            nearestAt = pos;
                        }
                        if (Mathf.Abs(dy) < 1.6f && across < nearestLevel)
                        {
                            nearestLevel = across;
                        }
                    }
                }
            }

            // Height picture, drawn north up by running z from high to low; each cell shows its
            // first closed node, else its first node.
            for (int z = z1; z >= z0; z--)
            {
                StringBuilder row = new StringBuilder();
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    if (x == sx && z == sz)
                    {
                        row.Append('S');
                    }
                    else if (x == gx && z == gz)
                    {
                        row.Append('G');
                    }
                    else if (m_sampled[cell] != m_stamp || m_count[cell] == 0)
                    {
                        row.Append(' ');
                    }
                    else
                    {
                        int node = cell * L;
                        for (int i = 0; i < m_count[cell]; i++)
                        {
                            if (m_closed[cell * L + i] == m_search)
                            {
                                node = cell * L + i;
                                break;
                            }
                        }
                        row.Append(HeightCh(Y[node] - Goal.y));
                    }
                }
                heights.Add(row.ToString());
            }

            int reached = 0;
            int tooHigh = 0;
            int tooLow = 0;
            int missed = 0;
            int blocked = 0;
            int steep = 0;
            int rail = 0;
            int none = 0;
            List<string> rows = new List<string>();
            // Status picture: reached cells, floor not reached (graded by the height gap to the
            // nearest reached neighbour), and cells without nodes (graded by casting the column
            // again).
            for (int z = z1; z >= z0; z--)
            {
                StringBuilder row = new StringBuilder();
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * N + x;
                    char ch;
                    if (x == sx && z == sz)
                    {
                        ch = 'S';
                    }
                    else if (x == gx && z == gz)
                    {
                        ch = 'G';
                    }
                    else if (m_sampled[cell] != m_stamp)
                    {
                        ch = ' ';
                    }
                    else if (Reached(cell))
                    {
                        ch = '.';
                        reached++;
                    }
                    else if (m_count[cell] > 0)
                    {
                        float best = float.MaxValue;
                        for (int i = 0; i < m_count[cell]; i++)
                        {
                            float dy = NearestReachedDy(x, z, Y[cell * L + i]);
                            if (Mathf.Abs(dy) < Mathf.Abs(best))
                            {
                                best = dy;
                            }
                        }
                        // No neighbouring cell was reached; ',' is not counted in the summary.
                        if (best == float.MaxValue)
                        {
                            ch = ',';
                        }
                        else if (best > JumpUp)
                        {
                            // The '^' and 'v' grades use JumpUp and DropMax; a cell within both
                            // limits that was still not reached shows 'o'.
                            ch = '^';
                            tooHigh++;
                        }
                        else if (best < -DropMax)
                        {
                            ch = 'v';
                            tooLow++;
                        }
                        else
                        {
                            ch = 'o';
                            missed++;
                        }
                    }
                    else
                    {
                        // For a cell without nodes, the topmost hit that is not a door shows why
                        // nothing there was standable: too steep, too thin, or blocked.
                        float wx = OX + (x + 0.5f) * Cell;
                        float wz = OZ + (z + 0.5f) * Cell;
                        int hits = Physics.RaycastNonAlloc(new Vector3(wx, Top, wz), Vector3.down, s_hits, Top - Bottom, Mask, QueryTriggerInteraction.Ignore);
                        int top = -1;
                        float topDist = float.MaxValue;
                        for (int h = 0; h < hits; h++)
                        {
                            if (s_hits[h].distance < topDist && !PassDoor(s_hits[h].collider))
                            {
                                topDist = s_hits[h].distance;
                                top = h;
                            }
                        }
                        // Reasons are tallied only for cells next to a reached cell, so the list
                        // describes the border of the explored area.
                        bool atEdge = NearestReachedDy(x, z, 0f) != float.MaxValue;
                        if (top < 0)
                        {
                            ch = '_';
                            none++;
                        }
                        else
                        {
                            RaycastHit hit = s_hits[top];
                            Vector3 size = hit.collider != null ? hit.collider.bounds.size : Vector3.one;
                            if (hit.normal.y < 0.6f)
                            {
                                ch = '/';
                                steep++;
                                if (atEdge)
                                {
                                    Tally(why, "steep: " + Who(hit.collider));
                                }
                            }
                            else if (RailTop(hit.point, size))
                            {
                                ch = 'i';
                                rail++;
                                if (atEdge)
                                {
                                    Tally(why, "thin top: " + Who(hit.collider));
                                }
                            }
                            else
                            {
                                ch = '#';
                                blocked++;
                                if (atEdge)
                                {
                                    // Uses the same capsule as Clear, so the colliders listed are
                                    // those that overlap the standing space.
                                    Vector3 lo = hit.point + Vector3.up * (StepUp + R);
                                    Vector3 hi = hit.point + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R);
                                    int cols = Physics.OverlapCapsuleNonAlloc(lo, hi, R, s_cols, Mask, QueryTriggerInteraction.Ignore);
                                    // When the capsule overlaps nothing at this spot, the label
                                    // names the hit collider itself.
                                    if (cols == 0)
                                    {
                                        Tally(why, "no room (nudged spots too): under " + Who(hit.collider));
                                    }
                                    for (int c = 0; c < cols; c++)
                                    {
                                        if (!PassDoor(s_cols[c]))
                                        {
                                            Tally(why, "in the way: " + Who(s_cols[c]));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    row.Append(ch);
                }
                rows.Add(row.ToString());
            }

            sb.AppendLine("  " + (Found ? "found" : Note));
            sb.AppendLine("  start " + Start.ToString("0.0") + ", goal " + Goal.ToString("0.0")
                + " (" + (Goal.y - Start.y).ToString("+0.0;-0.0") + " m), heights searched "
                + (Bottom - Start.y).ToString("0") + " to +" + (Top - Start.y).ToString("0")
                + " m, grid " + (N * Cell).ToString("0") + " m, goal within " + GoalRadius.ToString("0.0")
                + " m, step " + StepUp.ToString("0.0") + ", jump up " + JumpUp.ToString("0.00")
                + ", drop " + DropMax.ToString("0") + ", body r " + R.ToString("0.00")
                + " h " + H.ToString("0.0") + (NoOneWay ? ", no one-way steps" : ""));
            sb.AppendLine("  cells: reached " + reached + "; floor not reached: too high a step up '^' " + tooHigh + ", too far down 'v' " + tooLow + ", should have been reachable 'o' " + missed + "; no floor: something in the way '#' " + blocked + ", too steep '/' " + steep + ", post/rail top 'i' " + rail + ", no surface in the heights searched '_' " + none + "; ' ' never looked at");
            sb.AppendLine("  nearest it got to the target: " + (nearest == float.MaxValue ? "nowhere" : nearest.ToString("0.0") + " m across, " + nearestDy.ToString("+0.0;-0.0") + " m up, at " + nearestAt.ToString("0.0")) + "; nearest at about the target's height: " + (nearestLevel == float.MaxValue ? "none" : nearestLevel.ToString("0.0") + " m"));
            if (why.Count > 0)
            {
                sb.AppendLine("  what stopped it at the edge of where it got (cells):");
                foreach (KeyValuePair<string, int> kv in why.OrderByDescending(k => k.Value).Take(20))
                {
                    sb.AppendLine("    " + kv.Value.ToString().PadLeft(5) + "  " + kv.Key);
                }
            }
            sb.AppendLine("  map (north up, 1 character = 0.5 m, S it, G the target):");
            foreach (string row in rows)
            {
                sb.AppendLine("  |" + row + "|");
            }
            sb.AppendLine("  heights from the target's (the floor it reached, else the top floor): 0 within 0.5 m, 1-9 that many metres up, a-i 1-9 m down, + / - more than 9.5 m:");
            foreach (string row in heights)
            {
                sb.AppendLine("  |" + row + "|");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds one to the count under key k, starting from zero for a new key.
        /// </summary>
        private static void Tally(Dictionary<string, int> d, string k)
        {
            int n;
            d.TryGetValue(k, out n);
            d[k] = n + 1;
        }

        /// <summary>
        /// Label for a collider: the name of its ZNetView object if it has one above it, else its
        /// root's name, then its layer and, when there is no ZNetView, the collider's own object
        /// name.
        /// </summary>
        private static string Who(Collider c)
        {
            if (c == null)
            {
                return "?";
            }
            ZNetView view = c.GetComponentInParent<ZNetView>();
            string name = view != null ? view.gameObject.name : c.transform.root.name;
            name = name.Replace("(Clone)", "").Trim();
            return name + " [" + LayerMask.LayerToName(c.gameObject.layer) + (view == null ? ", " + c.gameObject.name : "") + "]";
        }

        /// <summary>
        /// Splits m into layer, cell, x and z and adds the node's shift. For example, with N 160, m
        /// 12845 is cell 3211, so x is 11 and z is 20, and the x position is OX + 5.75 plus m_nx.
        /// </summary>
        public Vector3 NodePos(int m)
        {
            int cell = m / L;
            int x = cell % N;
            int z = cell / N;
            return new Vector3(OX + (x + 0.5f) * Cell + m_nx[m], Y[m], OZ + (z + 0.5f) * Cell + m_nz[m]);
        }

        /// <summary>
        /// Straight-line distance to the goal across, ignoring height; this is the A* heuristic
        /// added in Push.
        /// </summary>
        private float HXZ(int m)
        {
            Vector3 pos = NodePos(m);
            float dx = pos.x - Goal.x;
            float dz = pos.z - Goal.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Progress measure for choosing the best partial node: distance across plus the height
        /// gap, so a node right under the goal still scores its depth.
        /// </summary>
        private float Score(int m)
        {
            return HXZ(m) + Mathf.Abs(Y[m] - Goal.y);
        }

        /// <summary>
        /// Ends the search from outside, keeping any reason already recorded.
        /// </summary>
        public void Stop()
        {
            Running = false;
            if (Note.Length == 0)
            {
                Note = "ran out of time";
            }
        }

        /// <summary>
        /// Starts a new search: bumps the stamps, sizes and places the grid, finds the start node
        /// and seeds the heap. Running stays false when no start node is found.
        /// </summary>
        public void Begin(Vector3 from, Vector3 goal)
        {
            // The new stamp and search number invalidate all sampled cells and all A* state
            // without clearing the arrays.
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
            N = Wide ? NWide : NSmall;
            HitEdge = false;
            Clipped = false;
            Start = from;

            // Keep the goal inside the grid.
            Vector3 delta = goal - from;
            // The distance is taken per axis, since the grid is square. With N 160 the limit is 80
            // - 8 = 72 m, so a goal 100 m east is scaled by 0.72, and its height change is scaled
            // with it.
            float far = Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.z));
            float limit = N * Cell - 8f;
            if (far > limit)
            {
                float scale = limit / far;
                goal = from + new Vector3(delta.x * scale, delta.y * scale, delta.z * scale);
                Clipped = true;
            }
            Goal = goal;

            // The grid is centred on the midpoint and snapped to whole cells; half the grid is 40
            // m and half of 72 m is 36 m, so both ends stay about 4 m in from the border.
            Vector3 mid = (from + goal) * 0.5f;
            OX = Mathf.Floor((mid.x - N * 0.5f * Cell) / Cell) * Cell;
            OZ = Mathf.Floor((mid.z - N * 0.5f * Cell) / Cell) * Cell;
            // Vertical range of the column rays: normally from 6 m above the higher end down to
            // DropMax + 8 m below the lower end, which is 12 m with the defaults.
            Top = Mathf.Max(from.y, goal.y) + (Tall ? 30f : 6f);
            Bottom = Mathf.Min(from.y, goal.y) - (Tall ? 30f : DropMax + 8f);
            FindWaters();
            // Limits the size of the door cache, which grows with each new collider seen.
            if (s_doorOf.Count > 4096)
            {
                s_doorOf.Clear();
            }

            // Must run after the grid and the water boxes are set, because it samples cells around
            // the start.
            m_start = FindStart(from);
            if (m_start < 0)
            {
                Running = false;
                Note = "no ground under it";
                return;
            }
            // The start's state is written directly, since Relax only runs from a node being
            // expanded.
            m_seen[m_start] = m_search;
            m_g[m_start] = 0f;
            m_par[m_start] = -1;
            m_edge[m_start] = EWalk;
            m_oneway[m_start] = false;
            m_best = m_start;
            m_bestH = m_startH = Score(m_start);
            // In a dead zone the best score starts at float.MaxValue, so the first non-dead node
            // closed becomes best whatever its score.
            Exploring = InDead(m_start);
            MinYSeen = MaxYSeen = Y[m_start];
            m_minX = m_maxX = from.x;
            m_minZ = m_maxZ = from.z;
            if (Exploring)
            {
                m_bestH = float.MaxValue;
            }
            // The start node is the fallback for UseSafe until a better one-way-free floor node is
            // closed.
            m_bestSafe = m_start;
            m_bestSafeH = m_bestH;
            Push(m_start, HXZ(m_start));
            Running = true;
        }

        /// <summary>
        /// Collects the bounds and surface level of each water volume that overlaps the grid. Any
        /// exception while reading them leaves the list empty, so the Water fallback then applies
        /// everywhere.
        /// </summary>
        private void FindWaters()
        {
            m_waters.Clear();
            float x0 = OX;
            float x1 = OX + N * Cell;
            float z0 = OZ;
            float z1 = OZ + N * Cell;
            try
            {
                foreach (WaterVolume water in WaterVolume.Instances)
                {
                    if (water == null)
                    {
                        continue;
                    }
                    Collider col = water.GetComponent<Collider>();
                    if (col == null)
                    {
                        continue;
                    }
                    Bounds b = col.bounds;
                    if (b.max.x < x0 || b.min.x > x1 || b.max.z < z0 || b.min.z > z1)
                    {
                        continue;
                    }
                    m_waters.Add(new WaterBox
                    {
                        X0 = b.min.x,
                        X1 = b.max.x,
                        Z0 = b.min.z,
                        Z1 = b.max.z,
                        Level = water.transform.position.y + water.m_surfaceOffset
                    });
                }
            }
            catch
            {
                m_waters.Clear();
            }
        }

        /// <summary>
        /// Returns the highest surface among the boxes that contain the point, else the Water
        /// fallback; a point on a box's border counts as inside.
        /// </summary>
        private float WaterAt(float x, float z)
        {
            if (m_waters.Count == 0)
            {
                return Water;
            }
            float level = -10000f;
            bool any = false;
            for (int i = 0; i < m_waters.Count; i++)
            {
                WaterBox w = m_waters[i];
                if (x < w.X0 || x > w.X1 || z < w.Z0 || z > w.Z1)
                {
                    continue;
                }
                if (!any || w.Level > level)
                {
                    level = w.Level;
                }
                any = true;
            }
            if (!any)
            {
                return Water;
            }
            return level;
        }

        // Doors the companions can get through do not count as obstacles.
        public static bool PassDoor(Collider col)
        {
            if (col == null)
            {
                return false;
            }
            // The door lookup is cached per collider, including misses, which are stored as null.
            int id = col.GetInstanceID();
            Component owner;
            if (!s_doorOf.TryGetValue(id, out owner))
            {
                Door door = col.GetComponentInParent<Door>();
                if (door != null)
                {
                    owner = door;
                }
                else
                {
                    FefDoor fefDoor = col.GetComponentInParent<FefDoor>();
                    owner = fefDoor != null ? fefDoor : null;
                }
                s_doorOf[id] = owner;
            }
            if (owner == null)
            {
                return false;
            }
            // A FefDoor part passes; a game door passes when FefCompanionNav reports a non-zero
            // state for it or says it can be opened.
            if (owner is FefDoor)
            {
                return true;
            }
            Door gameDoor = owner as Door;
            return gameDoor != null && (FefCompanionNav.DoorState(gameDoor) != 0 || FefCompanionNav.Openable(gameDoor));
        }

        /// <summary>
        /// Picks the start node from rings of cells around the point, at Chebyshev radius 0, 1 and
        /// 2, stopping after the first ring that holds any candidate.
        /// </summary>
        private int FindStart(Vector3 from)
        {
            int cx = CX(from.x);
            int cz = CZ(from.z);
            int best = -1;
            float bestCost = float.MaxValue;
            for (int ring = 0; ring <= 2 && best < 0; ring++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Only the cells on the ring's border, so each ring adds only new cells.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring)
                        {
                            continue;
                        }
                        int x = cx + dx;
                        int z = cz + dz;
                        if (!In(x, z))
                        {
                            continue;
                        }
                        Ensure(x, z);
                        int cell = z * N + x;
                        for (int i = 0; i < m_count[cell]; i++)
                        {
                            int node = cell * L + i;
                            float y = Y[node];
                            // Floor and climb nodes must lie between 2.2 m below and 0.9 m above
                            // the point; water surfaces must lie between 1.5 m below and 2.6 m
                            // above it.
                            if ((K[node] == KFloor || K[node] == KClimb) && (y > from.y + 0.9f || y < from.y - 2.2f))
                            {
                                continue;
                            }
                            if (K[node] == KWater && (y > from.y + 2.6f || y < from.y - 1.5f))
                            {
                                continue;
                            }
                            // The cost combines the offset across and the height gap; for example,
                            // one cell diagonally with a 0.3 m drop costs 1.414 × 0.5 + 0.3 ≈
                            // 1.01.
                            float cost = Mathf.Sqrt(dx * dx + dz * dz) * Cell + Mathf.Abs(y - from.y);
                            if (cost < bestCost)
                            {
                                bestCost = cost;
                                best = node;
                            }
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Samples a cell only once per stamp.
        /// </summary>
        private void Ensure(int x, int z)
        {
            int cell = z * N + x;
            if (m_sampled[cell] != m_stamp)
            {
                Sample(x, z, cell);
            }
        }

        /// <summary>
        /// Turns one downward ray from Top to Bottom at the cell centre into up to L stacked nodes,
        /// from the top down.
        /// </summary>
        private void Sample(int cx, int cz, int cell)
        {
            m_sampled[cell] = m_stamp;
            Samples++;
            float wx = OX + (cx + 0.5f) * Cell;
            float wz = OZ + (cz + 0.5f) * Cell;
            float water = WaterAt(wx, wz);
            int hits = Physics.RaycastNonAlloc(new Vector3(wx, Top, wz), Vector3.down, s_hits, Top - Bottom, Mask, QueryTriggerInteraction.Ignore);

            // Sort the hits from the top down.
            for (int i = 1; i < hits; i++)
            {
                RaycastHit hit = s_hits[i];
                int j = i - 1;
                for (; j >= 0 && s_hits[j].distance > hit.distance; j--)
                {
                    s_hits[j + 1] = s_hits[j];
                }
                s_hits[j + 1] = hit;
            }

            int count = 0;
            float lastY = float.MaxValue;
            float lowest = float.MaxValue;
            bool swim = false;
            // lastY is the height of the previous accepted or buried hit, lowest is the lowest hit
            // that is not buried, and swim ends the column at a water node.
            for (int i = 0; i < hits && count < L; i++)
            {
                Vector3 hp = s_hits[i].point;
                Collider col = s_hits[i].collider;
                // Door hits are ignored, and a hit within 0.25 m below the one above it is
                // dropped.
                if (PassDoor(col) || lastY - hp.y < 0.25f)
                {
                    continue;
                }
                // If the point halfway to the hit above lies inside a collider, this surface is
                // enclosed in solid and is dropped, though it still sets lastY.
                if (i > 0 && Buried((hp + s_hits[i - 1].point) * 0.5f))
                {
                    Samples++;
                    lastY = hp.y;
                    continue;
                }
                lastY = hp.y;
                lowest = Mathf.Min(lowest, hp.y);

                // A hit more than 0.9 m below the local water level gives one water node at the
                // surface with this hit as its bed, and nothing below it in the column is sampled.
                if (hp.y < water - 0.9f && water < Top)
                {
                    int node = cell * L + count;
                    Y[node] = water;
                    K[node] = KWater;
                    m_bot[node] = hp.y;
                    m_nx[node] = m_nz[node] = 0f;
                    m_door[node] = false;
                    m_edgeN[node] = false;
                    count++;
                    swim = true;
                    break;
                }

                // Too steep to stand on (normal y under 0.6, about 53° from level). Only terrain
                // with normal y of at least 0.15 and room for the body becomes a climb node.
                if (s_hits[i].normal.y < 0.6f)
                {
                    if (Climb && s_hits[i].normal.y >= 0.15f && col != null && col.gameObject.layer == TerrainLayer && ClimbRoom(hp, s_hits[i].normal))
                    {
                        int node = cell * L + count;
                        Y[node] = hp.y;
                        K[node] = KClimb;
                        m_nx[node] = m_nz[node] = 0f;
                        m_door[node] = false;
                        m_bot[node] = hp.y;
                        m_edgeN[node] = false;
                        count++;
                    }
                    continue;
                }

                // The tops of thin posts and rails are skipped.
                if (col != null && RailTop(hp, col.bounds.size))
                {
                    continue;
                }

                float ox, oz;
                bool door;
                // Standable may shift the spot slightly; Lipped may shift it away from a drop and
                // reports whether it sits at an edge.
                if (Standable(hp, out ox, out oz, out door))
                {
                    bool edge = Lipped(hp, ref ox, ref oz);
                    int node = cell * L + count;
                    Y[node] = hp.y;
                    K[node] = KFloor;
                    m_nx[node] = ox;
                    m_nz[node] = oz;
                    m_door[node] = door;
                    m_bot[node] = hp.y;
                    m_edgeN[node] = edge;
                    count++;
                }
            }

            // Water with no surface above its level in the column still gives a swim node, if the
            // level is inside the band. Its bed is set 50 m under Bottom, so Expand's climb-out
            // test never lets a move leave it onto floor or climb nodes.
            if (!swim && count < L && water > Bottom + 0.5f && water < Top && lowest > water)
            {
                int node = cell * L + count;
                Y[node] = water;
                K[node] = KWater;
                m_bot[node] = Bottom - 50f;
                m_nx[node] = m_nz[node] = 0f;
                m_door[node] = false;
                m_edgeN[node] = false;
                count++;
            }
            m_count[cell] = (byte)count;
        }

        /// <summary>
        /// Checks for room for the body beside steep terrain, using a capsule set R + 0.05 m out
        /// along the normal and ignoring the terrain layer itself.
        /// </summary>
        private bool ClimbRoom(Vector3 hp, Vector3 n)
        {
            Samples++;
            Vector3 at = hp + n * (R + 0.05f);
            int mask = Mask & ~(1 << TerrainLayer);
            return !Physics.CheckCapsule(at + Vector3.up * R, at + Vector3.up * Mathf.Max(R + 0.05f, H - R), R, mask, QueryTriggerInteraction.Ignore);
        }

        // The top of a post or rail: too thin to stand on.
        private bool RailTop(Vector3 hp, Vector3 bs)
        {
            // Uses the collider's world bounds. Thin on both axes makes a post; thin on one axis
            // makes a rail only if floor is missing on one side across it, so a thin piece with
            // floor on both sides still counts as floor.
            bool thinX = bs.x < 0.45f;
            bool thinZ = bs.z < 0.45f;
            if (!thinX && !thinZ)
            {
                return false;
            }
            if (thinX & thinZ)
            {
                return true;
            }
            Vector3 side = thinX ? Vector3.right : Vector3.forward;
            return !Beside(hp, side) || !Beside(hp, -side);
        }

        /// <summary>
        /// Looks 0.45 m to the side for flat floor no more than 0.6 m below the hit.
        /// </summary>
        private bool Beside(Vector3 hp, Vector3 dir)
        {
            Vector3 at = hp + dir * 0.45f;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(at.x, hp.y + StepUp + 0.1f, at.z), Vector3.down, out hit, StepUp + 0.8f, Mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            return hit.point.y >= hp.y - 0.6f && hit.normal.y >= 0.6f;
        }

        /// <summary>
        /// Tests whether the body fits on the point, trying in turn the spot itself, eight fixed
        /// shifts, and a two-pass push out of overlapping simple shapes. ox and oz return the shift
        /// used, which is at most 0.3 m.
        /// </summary>
        private bool Standable(Vector3 p, out float ox, out float oz, out bool door)
        {
            ox = oz = 0f;
            door = false;
            // Only this first test lets passable doors through; the later tests treat every
            // overlap as blocking.
            if (Clear(p, out door))
            {
                return true;
            }
            Samples++;
            for (int i = 0; i < NudgeX.Length; i++)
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

            // Push the capsule out of simple shapes it overlaps.
            Vector3 at = p;
            for (int pass = 0; pass < 2; pass++)
            {
                Vector3 lo = at + Vector3.up * (StepUp + R);
                Vector3 hi = at + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R);
                int n = Physics.OverlapCapsuleNonAlloc(lo, hi, R, s_cols, Mask, QueryTriggerInteraction.Ignore);
                if (n == 0)
                {
                    break;
                }
                Vector3 push = Vector3.zero;
                Vector3 mid = (lo + hi) * 0.5f;
                for (int k = 0; k < n; k++)
                {
                    Collider col = s_cols[k];
                    // Push-out works only with shapes that give a closest point: box, sphere,
                    // capsule or convex mesh. Any other overlapping shape ends the attempt.
                    if (!(col is BoxCollider) && !(col is SphereCollider) && !(col is CapsuleCollider))
                    {
                        MeshCollider mesh = col as MeshCollider;
                        if ((object)mesh == null || !mesh.convex)
                        {
                            return false;
                        }
                    }
                    // Closest point on the collider to the spot, taken at the capsule's mid-height
                    // clamped into the collider's vertical extent.
                    Vector3 cp = col.ClosestPoint(new Vector3(at.x, Mathf.Clamp(mid.y, col.bounds.min.y, col.bounds.max.y), at.z));
                    Vector3 away = new Vector3(at.x - cp.x, 0f, at.z - cp.z);
                    float dist = away.magnitude;
                    if (dist < 0.01f)
                    {
                        return false;
                    }
                    // Each overlap pushes the spot horizontally until it is R + 0.02 m from the
                    // closest point; for example, 0.3 m away with R 0.38 gives a 0.1 m push.
                    push += away / dist * (R - dist + 0.02f);
                }
                at += push;
                Samples++;
                // A total shift of more than 0.3 m (0.09 squared) strays too far from the sampled
                // hit.
                if ((at - p).sqrMagnitude > 0.09f)
                {
                    return false;
                }
            }
            Samples++;
            // Final capsule check at the pushed spot after both passes.
            if (Physics.CheckCapsule(at + Vector3.up * (StepUp + R), at + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R), R, Mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            ox = at.x - p.x;
            oz = at.z - p.z;
            door = false;
            return true;
        }

        // Whether the node is at a drop-off; moves it back from the edge where there is room.
        private bool Lipped(Vector3 hp, ref float ox, ref float oz)
        {
            Samples++;
            float x = hp.x + ox;
            float z = hp.z + oz;
            // Probes 0.3 m out along each axis from the possibly shifted spot for floor within 1 m
            // below.
            bool east = NoFloor(x + 0.3f, z, hp.y, 1f);
            bool west = NoFloor(x - 0.3f, z, hp.y, 1f);
            bool north = NoFloor(x, z + 0.3f, hp.y, 1f);
            bool south = NoFloor(x, z - 0.3f, hp.y, 1f);
            if (!(east | west | north | south))
            {
                return false;
            }
            // Only a node not yet shifted is moved: 0.13 m away from a drop on one side of an
            // axis, not when both sides drop, and only if the capsule fits there. The node counts
            // as an edge either way.
            if (ox == 0f && oz == 0f)
            {
                float nx = east && !west ? -0.13f : west && !east ? 0.13f : 0f;
                float nz = north && !south ? -0.13f : south && !north ? 0.13f : 0f;
                if (nx != 0f || nz != 0f)
                {
                    Vector3 q = new Vector3(hp.x + nx, hp.y, hp.z + nz);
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
        /// Tests with a tiny sphere whether the point lies inside any collider that is not a
        /// passable door.
        /// </summary>
        private bool Buried(Vector3 mid)
        {
            int n = Physics.OverlapSphereNonAlloc(mid, 0.01f, s_cols, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (!PassDoor(s_cols[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a ray from 0.5 m above y, 1.5 m long, finds no floor, or finds it more than
        /// 'below' under y. With below = 1, only a miss counts, because the ray ends 1 m under y.
        /// </summary>
        private bool NoFloor(float x, float z, float y, float below = 1f)
        {
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, y + 0.5f, z), Vector3.down, out hit, 1.5f, Mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return hit.point.y < y - below;
        }

        /// <summary>
        /// The capsule runs from StepUp above the feet to head height, so anything lower than a
        /// step does not block. door is set when every overlap is a passable door.
        /// </summary>
        private bool Clear(Vector3 p, out bool door)
        {
            door = false;
            Vector3 lo = p + Vector3.up * (StepUp + R);
            Vector3 hi = p + Vector3.up * Mathf.Max(StepUp + R + 0.05f, H - R);
            if (!Physics.CheckCapsule(lo, hi, R, Mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // An empty overlap list is taken as clear.
            int n = Physics.OverlapCapsuleNonAlloc(lo, hi, R, s_cols, Mask, QueryTriggerInteraction.Ignore);
            if (n == 0)
            {
                return true;
            }
            for (int i = 0; i < n; i++)
            {
                if (!PassDoor(s_cols[i]))
                {
                    return false;
                }
            }
            door = true;
            return true;
        }

        /// <summary>
        /// Tests whether a neighbouring cell has any node within 0.7 m of height ya; this stops
        /// diagonal moves from cutting past a corner.
        /// </summary>
        private bool Passable(int x, int z, float ya)
        {
            if (!In(x, z))
            {
                return false;
            }
            Ensure(x, z);
            int cell = z * N + x;
            for (int i = 0; i < m_count[cell]; i++)
            {
                if (Mathf.Abs(Y[cell * L + i] - ya) <= 0.7f)
                {
                    return true;
                }
            }
            return false;
        }

        // Runs the search for a while; true once it has finished.
        public bool Step(int budget, long deadline = 0L)
        {
            // Returns true once the search has ended.
            if (!Running)
            {
                return true;
            }
            Frames++;
            int work = 0;
            int pops = 0;
            // The budget counts closed nodes plus the probes they caused. deadline is a Stopwatch
            // timestamp, with 0 meaning none, and is read on every eighth pop.
            while (m_heapCount > 0 && work < budget)
            {
                if (deadline != 0L && (++pops & 7) == 0 && Stopwatch.GetTimestamp() > deadline)
                {
                    break;
                }
                int node = Pop();
                // An older heap copy of a node that is already closed.
                if (m_closed[node] == m_search)
                {
                    continue;
                }
                m_closed[node] = m_search;
                Expanded++;
                work++;
                float score = Score(node);
                MinYSeen = Mathf.Min(MinYSeen, Y[node]);
                MaxYSeen = Mathf.Max(MaxYSeen, Y[node]);
                Vector3 pos = NodePos(node);
                m_minX = Mathf.Min(m_minX, pos.x);
                m_maxX = Mathf.Max(m_maxX, pos.x);
                m_minZ = Mathf.Min(m_minZ, pos.z);
                m_maxZ = Mathf.Max(m_maxZ, pos.z);
                bool dead = InDead(node);
                // A new best must improve the score by more than 0.01, so ties stay with the node
                // found first.
                if (!dead && score < m_bestH - 0.01f)
                {
                    m_bestH = score;
                    m_best = node;
                }
                // The one-way-free best only takes floor nodes reached without a one-way edge, so
                // a partial route ends where the body can walk back from.
                if (!dead && !m_oneway[node] && K[node] == KFloor && score < m_bestSafeH - 0.01f)
                {
                    m_bestSafeH = score;
                    m_bestSafe = node;
                }
                // The goal is reached within GoalRadius across and between GoalUp below and 1.6 m
                // above the goal; m_best is set to this node for Extract.
                if (HXZ(node) <= GoalRadius && Y[node] - Goal.y < 1.6f && Goal.y - Y[node] < GoalUp)
                {
                    m_best = node;
                    Found = true;
                    Running = false;
                    return true;
                }
                // Within the radius but outside the height band: keeps the smallest height gap
                // seen.
                if (HXZ(node) <= GoalRadius)
                {
                    float dy = Y[node] - Goal.y;
                    if (!OverGoal || Mathf.Abs(dy) < Mathf.Abs(OverGoalDy))
                    {
                        OverGoal = true;
                        OverGoalDy = dy;
                    }
                }
                // Reaching the limit ends the search as partial, preferring the one-way-free best
                // node.
                if (Expanded >= MaxExpand)
                {
                    Note = "searched " + Expanded + " places";
                    Running = false;
                    UseSafe();
                    return true;
                }
                // Probes made while expanding count as work, so areas that need much sampling use
                // up the budget faster.
                int before = Samples;
                Expand(node);
                work += Samples - before;
            }
            // Empty heap: every reachable node was closed without meeting the goal.
            if (m_heapCount == 0)
            {
                Running = false;
                if (Note.Length == 0)
                {
                    Note = "no way through (" + Expanded + " places, heights " + (MinYSeen - Start.y).ToString("+0.0;-0.0") + " to " + (MaxYSeen - Start.y).ToString("+0.0;-0.0") + " m, x " + (m_minX - Start.x).ToString("+0.0;-0.0") + " to " + (m_maxX - Start.x).ToString("+0.0;-0.0") + ", z " + (m_minZ - Start.z).ToString("+0.0;-0.0") + " to " + (m_maxZ - Start.z).ToString("+0.0;-0.0") + " m from it)";
                }
                UseSafe();
                return true;
            }
            return false;
        }

        // Without a full route, prefer the best place it can also come back from.
        private void UseSafe()
        {
            if (Found || m_bestSafe < 0)
            {
                return;
            }
            // Swaps only when the best node was reached one-way; a best node reached without a
            // one-way edge is kept.
            if (m_best >= 0 && m_oneway[m_best])
            {
                m_best = m_bestSafe;
                m_bestH = m_bestSafeH;
            }
        }

        /// <summary>
        /// Stops the search from outside and applies the same fallback as a search that ran out.
        /// </summary>
        public void StopSafe()
        {
            Stop();
            UseSafe();
        }

        /// <summary>
        /// Cost added to an edge from a to b for each live Bad entry it matches: start within 1 m,
        /// end within 1.2 m across and 1.5 m in height. A match with Count 2 or more forbids the
        /// edge by returning -1; otherwise each match adds 8 × Count.
        /// </summary>
        private float EdgePen(Vector3 a, Vector3 b)
        {
            if (Bad == null || Bad.Count == 0)
            {
                return 0f;
            }
            float pen = 0f;
            for (int i = 0; i < Bad.Count; i++)
            {
                FefNavBad bad = Bad[i];
                if (bad.Until < Now || Utils.DistanceXZ(a, bad.A) > 1f || Utils.DistanceXZ(b, bad.B) > 1.2f || Mathf.Abs(b.y - bad.B.y) > 1.5f)
                {
                    continue;
                }
                if (bad.Count >= 2)
                {
                    return -1f;
                }
                pen += 8f * bad.Count;
            }
            return pen;
        }

        /// <summary>
        /// Adds 4 for each live Avoid entry within 0.9 m across (0.81 squared) and 1.2 m in height;
        /// the start node never pays this.
        /// </summary>
        private float AvoidPen(int m)
        {
            if (Avoid == null || Avoid.Count == 0 || m == m_start)
            {
                return 0f;
            }
            Vector3 pos = NodePos(m);
            float pen = 0f;
            for (int i = 0; i < Avoid.Count; i++)
            {
                Vector4 a = Avoid[i];
                if (a.w < Now)
                {
                    continue;
                }
                float dx = pos.x - a.x;
                float dz = pos.z - a.z;
                if (dx * dx + dz * dz < 0.81f && Mathf.Abs(pos.y - a.y) < 1.2f)
                {
                    pen += 4f;
                }
            }
            return pen;
        }

        /// <summary>
        /// Relaxes every node in the eight neighbouring cells according to the move type. From
        /// floor nodes, it also looks further for leaps, ledge jumps and drops in directions where
        /// the neighbour offered no suitable move.
        /// </summary>
        private void Expand(int n)
        {
            int cell = n / L;
            int cx = cell % N;
            int cz = cell / N;
            float ya = Y[n];
            byte kind = K[n];
            for (int dir = 0; dir < 8; dir++)
            {
                int dx = DX[dir];
                int dz = DZ[dir];
                int x = cx + dx;
                int z = cz + dz;
                if (!In(x, z))
                {
                    HitEdge = true;
                    continue;
                }
                bool diag = dx != 0 && dz != 0;
                // A diagonal move needs both side cells to have a node near this height, so it
                // cannot cut past a wall corner.
                if (diag && (!Passable(cx + dx, cz, ya) || !Passable(cx, cz + dz, ya)))
                {
                    continue;
                }
                Ensure(x, z);
                int next = z * N + x;
                int count = m_count[next];
                // Move length across: 0.5 m straight and 0.7071 m diagonally.
                float step = diag ? 0.7071f : Cell;
                bool shallow = false;
                bool jumped = false;
                bool stepped = false;
                for (int i = 0; i < count; i++)
                {
                    int m = next * L + i;
                    float ym = Y[m];
                    byte km = K[m];
                    float dy = ym - ya;
                    float cost;
                    byte edge;
                    bool oneway;
                    // Swimming costs 4 × the distance.
                    if (kind == KWater && km == KWater)
                    {
                        cost = step * 4f;
                        edge = ESwim;
                    }
                    else if (kind == KWater)
                    {
                        // Leaving water is allowed only onto a surface no more than ClimbOut above
                        // the bed and 0.5 m above the water, and is costed as a jump.
                        if (ym - m_bot[n] > ClimbOut || ym > ya + 0.5f)
                        {
                            continue;
                        }
                        float pen = EdgePen(NodePos(n), NodePos(m));
                        if (pen < 0f)
                        {
                            continue;
                        }
                        cost = step * 2f + 1f + pen;
                        edge = EJump;
                    }
                    else if (km == KWater)
                    {
                        // Entering water is allowed from up to DropMax above the surface down to 1
                        // m below it; it costs 4 × the distance plus 4.
                        if (dy < -DropMax || dy > 1f)
                        {
                            continue;
                        }
                        cost = step * 4f + 4f;
                        edge = EDrop;
                    }
                    else if (kind == KClimb || km == KClimb)
                    {
                        // Any move to or from a climb node may rise up to ClimbUp and fall down to
                        // DropMax. For example, a straight move with dy 1 costs 0.5 + 0.5 + 2.5 =
                        // 3.5.
                        if (dy > ClimbUp || dy < -DropMax)
                        {
                            continue;
                        }
                        cost = step + 0.5f + Mathf.Max(0f, dy) * 2.5f + Mathf.Max(0f, -dy - 1.2f) * 0.5f;
                        edge = EClimb;
                        if (dy >= -1.2f)
                        {
                            shallow = true;
                        }
                        if (dy >= -StepUp - 0.05f)
                        {
                            stepped = true;
                        }
                    }
                    else
                    {
                        // Floor to floor: a rise above StepUp, up to JumpUp, is a jump that needs
                        // head room; a fall of more than 1.2 m is a drop; anything else is a walk.
                        if (dy > JumpUp || dy < -DropMax)
                        {
                            continue;
                        }
                        if (dy > StepUp)
                        {
                            float pen = EdgePen(NodePos(n), NodePos(m));
                            if (pen < 0f || !JumpRoom(NodePos(n), NodePos(m)))
                            {
                                continue;
                            }
                            // A straight jump costs 0.5 + 2.5 = 3 before penalties.
                            cost = step + 2.5f + pen;
                            edge = EJump;
                            jumped = true;
                        }
                        else if (dy < -1.2f)
                        {
                            // For example, a straight drop of 3 m costs 0.5 + 1 + 1.5 + (0.5 × 2)
                            // = 4.0; falls of more than 2.5 m cost extra.
                            cost = step + 1f - dy * 0.5f + Mathf.Max(0f, -dy - 2.5f) * 2f;
                            edge = EDrop;
                        }
                        else
                        {
                            // Walking costs 0.5 per metre of rise, and slopes above 0.7 add more.
                            // For example, straight up 0.4 m costs 0.5 + 0.2, and the slope of 0.8
                            // adds 0.1, for 0.8 in total.
                            cost = step + Mathf.Max(0f, dy) * 0.5f;
                            edge = EWalk;
                            float slope = dy / step;
                            if (slope > 0.7f)
                            {
                                cost += (slope - 0.7f) * 2f * step;
                            }
                        }
                        // shallow means a neighbour no more than 1.2 m lower was usable, so
                        // DropAcross is skipped; stepped means one no more than a step lower was
                        // usable, so LeapAcross is skipped.
                        if (dy >= -1.2f)
                        {
                            shallow = true;
                        }
                        if (dy >= -StepUp - 0.05f)
                        {
                            stepped = true;
                        }
                    }
                    // Crossing a door, landing on edge floor and entering a dead node each add a
                    // fixed cost.
                    if (m_door[m])
                    {
                        cost += 1.5f;
                    }
                    if (m_edgeN[m] && km == KFloor)
                    {
                        cost += 1.2f;
                    }
                    cost += AvoidPen(m);
                    if (Dead != null && Dead.Count > 0 && InDead(m))
                    {
                        cost += 6f;
                    }
                    // Only drops are one-way: onto floor from more than JumpUp + 0.05 above, or
                    // into water from more than JumpUp above.
                    oneway = edge == EDrop && (km == KWater ? dy < -JumpUp : -dy > JumpUp + 0.05f);
                    if (oneway)
                    {
                        if (NoOneWay)
                        {
                            continue;
                        }
                        cost += OneWayPen;
                    }
                    // Relax keeps the cheaper path when the node was already reached.
                    Relax(n, m, cost, edge, oneway);
                }
                // No usable neighbour at about this height in this direction, so the scan goes
                // further for a gap to leap.
                if (kind == KFloor && !stepped)
                {
                    LeapAcross(n, cx, cz, dx, dz, ya);
                }
                // No jump edge to the neighbour, so the scan looks one or two cells further for a
                // ledge.
                if (kind == KFloor && !jumped && !diag)
                {
                    LedgeAcross(n, cx, cz, dx, dz, ya);
                }
                // No neighbour within 1.2 m below, so the scan looks one or two cells further for
                // a drop over an edge.
                if (kind == KFloor && !shallow && !diag)
                {
                    DropAcross(n, cx, cz, dx, dz, ya);
                }
            }
        }

        // How far along dir the floor at height y goes on, between t0 and t1.
        private float Lip(Vector3 from, Vector3 dir, float y, float t0, float t1)
        {
            // Each halving moves t0 forward where floor within 0.6 m below y is found, and moves
            // t1 back otherwise. The midpoint of the final interval, which is 1/32 of the starting
            // range, is returned; over 0.5 m that is within about 8 mm.
            for (int i = 0; i < 5; i++)
            {
                float mid = (t0 + t1) * 0.5f;
                Vector3 q = from + dir * mid;
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(q.x, y + 0.5f, q.z), Vector3.down, out hit, 1.1f, Mask, QueryTriggerInteraction.Ignore) && hit.point.y > y - 0.6f)
                {
                    t0 = mid;
                }
                else
                {
                    t1 = mid;
                }
            }
            // Charged as two samples against the work budget.
            Samples += 2;
            return (t0 + t1) * 0.5f;
        }

        // Jump up onto a ledge one or two cells further on.
        private void LedgeAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            Vector3 from = NodePos(n);
            // Looks at targets two or three cells away, and only at floor nodes that rise by more
            // than a step and at most JumpUp.
            for (int k = 2; k <= 3; k++)
            {
                int x = cx + dx * k;
                int z = cz + dz * k;
                if (!In(x, z))
                {
                    return;
                }
                Ensure(x, z);
                int cell = z * N + x;
                for (int i = 0; i < m_count[cell]; i++)
                {
                    int m = cell * L + i;
                    if (K[m] != KFloor)
                    {
                        continue;
                    }
                    float dy = Y[m] - ya;
                    if (dy <= StepUp || dy > JumpUp)
                    {
                        continue;
                    }
                    Vector3 to = NodePos(m);
                    Vector3 edge = Vector3.Lerp(from, to, (k - 1f) / k);
                    Samples++;
                    RaycastHit hit;
                    if (Physics.Raycast(new Vector3(edge.x, to.y + 0.6f, edge.z), Vector3.down, out hit, 1f, Mask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.point.y - to.y) <= 0.3f
                        && !Physics.Linecast(new Vector3(from.x, to.y + 1f, from.z), new Vector3(to.x, to.y + 1f, to.z), Mask, QueryTriggerInteraction.Ignore))
                    {
                        float pen = EdgePen(from, to);
                        if (pen >= 0f && JumpRoom(from, to))
                        {
                            // Costs 0.5 per cell plus 2.5 for the jump; the first valid ledge ends
                            // the scan.
                            Relax(n, m, k * 0.5f + 2.5f + pen + AvoidPen(m), EJump, false);
                            return;
                        }
                    }
                }
            }
        }

        // Step off onto lower floor one or two cells further on.
        private void DropAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            Vector3 from = NodePos(n);
            for (int k = 2; k <= 3; k++)
            {
                int x = cx + dx * k;
                int z = cz + dz * k;
                if (!In(x, z))
                {
                    return;
                }
                Ensure(x, z);
                int cell = z * N + x;
                for (int i = 0; i < m_count[cell]; i++)
                {
                    int m = cell * L + i;
                    if (K[m] != KFloor)
                    {
                        continue;
                    }
                    float dy = Y[m] - ya;
                    // Targets lie between a step down and DropMax down.
                    if (dy >= -StepUp || dy < -DropMax)
                    {
                        continue;
                    }
                    Vector3 to = NodePos(m);
                    Vector3 edge = Vector3.Lerp(from, to, (k - 1f) / k);
                    Samples++;
                    RaycastHit hit;
                    if (!Physics.Raycast(new Vector3(edge.x, ya + 0.4f, edge.z), Vector3.down, out hit, ya - to.y + 0.8f, Mask, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(hit.point.y - to.y) > 0.3f
                        || Physics.Linecast(new Vector3(from.x, ya + 1f, from.z), new Vector3(to.x, ya + 1f, to.z), Mask, QueryTriggerInteraction.Ignore)
                        || Physics.Linecast(new Vector3(from.x, ya + 0.35f, from.z), new Vector3(to.x, ya + 0.35f, to.z), Mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    Vector3 dir = new Vector3(to.x - from.x, 0f, to.z - from.z);
                    float len = dir.magnitude;
                    float sr = R * 0.8f;
                    Samples++;
                    if (len > 0.01f && Physics.CapsuleCast(new Vector3(from.x, ya + 0.35f + sr, from.z), new Vector3(from.x, ya + Mathf.Max(0.4f + sr, H - sr), from.z), sr, dir / len, len, Mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    bool oneway = -dy > JumpUp + 0.05f;
                    // A forbidden one-way drop ends the whole direction rather than trying a
                    // farther cell.
                    if (oneway && NoOneWay)
                    {
                        return;
                    }
                    // For example, k 2 and dy -2 give 1 + 2 + 0 = 3; since a 2 m fall is one-way,
                    // the default OneWayPen brings this to 7.
                    float cost = k * 0.5f + (dy < -1.2f ? 1f - dy * 0.5f : 0.5f) + Mathf.Max(0f, -dy - 2.5f) * 2f + (oneway ? OneWayPen : 0f) + AvoidPen(m);
                    Relax(n, m, cost, EDrop, oneway);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs Begin, expands the start node once with the leap log on, and returns the log; the
        /// search is left stopped.
        /// </summary>
        public string ProbeLeapsFrom(Vector3 from, Vector3 goal)
        {
            Begin(from, goal);
            if (m_start < 0)
            {
                return "no node at the start";
            }
            LeapLog = new StringBuilder();
            Expand(m_start);
            string result = "from " + NodePos(m_start).ToString("F2") + ": " + LeapLog;
            LeapLog = null;
            Running = false;
            return result;
        }

        // Look along a direction for floor to leap across a gap to.
        private void LeapAcross(int n, int cx, int cz, int dx, int dz, float ya)
        {
            if (LeapLog != null)
            {
                LeapLog.Append("dir (" + dx + "," + dz + "): ");
            }
            // unit is the distance per cell step in this direction, and reach covers JumpMax plus
            // two cells: 8 cells straight and 7 diagonally with JumpMax 3.
            float unit = dx != 0 && dz != 0 ? 0.7071f : Cell;
            int reach = Mathf.CeilToInt(JumpMax / unit) + 2;
            int lowK = -1;
            int lowNode = -1;
            bool blocked = false;
            // The scan starts two cells out, because Expand has already handled the neighbour
            // cell.
            for (int k = 2; k <= reach && !blocked; k++)
            {
                int x = cx + dx * k;
                int z = cz + dz * k;
                if (!In(x, z))
                {
                    HitEdge = true;
                    break;
                }
                Ensure(x, z);
                int cell = z * N + x;
                for (int i = 0; i < m_count[cell]; i++)
                {
                    int m = cell * L + i;
                    if (K[m] != KFloor)
                    {
                        continue;
                    }
                    float dy = Y[m] - ya;
                    // Floor up to 2.2 m higher acts as a wall and ends the scan; floor higher than
                    // that is overhead and is ignored.
                    if (dy > StepUp + 0.05f)
                    {
                        if (!(dy < 2.2f))
                        {
                            continue;
                        }
                        if (LeapLog != null)
                        {
                            LeapLog.Append("[" + k + "] higher " + dy.ToString("0.00") + "; ");
                        }
                        blocked = true;
                        break;
                    }
                    // Floor more than 2.5 m down is ignored; floor lower than a step is kept as a
                    // fallback, and only the nearest such floor is kept.
                    if (dy < -2.5f)
                    {
                        continue;
                    }
                    if (dy < -StepUp - 0.05f)
                    {
                        if (lowK < 0)
                        {
                            lowK = k;
                            lowNode = m;
                            if (LeapLog != null)
                            {
                                LeapLog.Append("[" + k + "] low " + dy.ToString("0.00") + " kept; ");
                            }
                        }
                    }
                    else
                    {
                        // Floor within a step of this height: the nearest such cell is the only
                        // level target tried.
                        LeapTo(n, cx, cz, dx, dz, ya, k, m, unit);
                        return;
                    }
                }
            }
            // No level landing was found, so the nearest lower one is tried.
            if (lowK >= 0)
            {
                LeapTo(n, cx, cz, dx, dz, ya, lowK, lowNode, unit);
            }
        }

        /// <summary>
        /// Checks a leap from n to node m, k cells away, and adds the edge if every test passes.
        /// </summary>
        private void LeapTo(int n, int cx, int cz, int dx, int dz, float ya, int k, int m, float unit)
        {
            float dy = Y[m] - ya;
            // Rejects targets where k - 2 cells already span more than JumpMax. With JumpMax 3
            // every straight k up to 8 passes, but k 7 fails diagonally, since 5 × 0.7071 ≈ 3.54.
            if ((k - 1) * unit - unit > JumpMax)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if ((k - 1) * unit - unit > JumpMax); ");
                }
                return;
            }
            Vector3 from = NodePos(n);
            Vector3 to = NodePos(m);
            Vector3 dir = to - from;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.01f)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if (len < 0.01f); ");
                }
                return;
            }
            dir /= len;
            // The lip-to-lip gap: how far the take-off floor runs toward the target and how far
            // the landing floor runs back toward n, each searched within one unit; the gap is at
            // least 0.1 m.
            float lipFrom = Lip(from, dir, from.y, 0f, unit);
            float lipTo = len - Lip(to, -dir, to.y, 0f, unit);
            float gap = Mathf.Max(0.1f, lipTo - lipFrom);
            if (gap > JumpMax)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if (gap > JumpMax); ");
                }
                return;
            }
            // Upward leaps of more than 0.2 m are limited to three quarters of JumpMax, which is
            // 2.25 m with the default.
            if (dy > 0.2f && gap > JumpMax * 0.75f)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if (dy > 0.2f && gap > JumpMax * 0.75f); ");
                }
                return;
            }
            // Every cell in between must lack floor within a step below this height, so the leap
            // crosses a real gap.
            for (int kk = 1; kk < k; kk++)
            {
                Samples++;
                if (!NoFloor(OX + (cx + dx * kk + 0.5f) * Cell, OZ + (cz + dz * kk + 0.5f) * Cell, ya, StepUp + 0.05f))
                {
                    if (LeapLog != null)
                    {
                        LeapLog.Append("[" + k + "] no: if (!NoFloor(OX + (cx + dx * kk + 0.5f) * Cell, OZ + (cz + d; ");
                    }
                    return;
                }
            }
            if (JumpVy > 0f)
            {
                // The same arc test as ProbeLeap: take-off 0.3 m short of the lip, constant speed
                // D / T so the body lands after the flight time, and ten capsule checks along the
                // arc.
                float back = Mathf.Max(0f, lipFrom - 0.3f);
                Vector3 p0 = new Vector3(from.x + dir.x * back, from.y, from.z + dir.z * back);
                float D = len + Overshoot(to, dir) - back;
                float T = FefCompanionNav.FlightTime(JumpVy, Grav, to.y - from.y);
                if (T <= 0.05f || D <= 0f)
                {
                    if (LeapLog != null)
                    {
                        LeapLog.Append("[" + k + "] no: if (T <= 0.05f || D <= 0f); ");
                    }
                    return;
                }
                float speed = D / T;
                float sr = R * 0.85f;
                for (int s = 1; s <= 10; s++)
                {
                    float t = T * s / 11f;
                    Vector3 f = p0 + dir * (speed * t) + Vector3.up * (JumpVy * t - 0.5f * Grav * t * t);
                    if (f.y < Mathf.Min(from.y, to.y) - 0.2f)
                    {
                        continue;
                    }
                    Samples++;
                    if (Physics.CheckCapsule(f + Vector3.up * (sr + 0.2f), f + Vector3.up * Mathf.Max(sr + 0.25f, H - sr), sr, Mask, QueryTriggerInteraction.Ignore))
                    {
                        if (LeapLog != null)
                        {
                            LeapLog.Append("[" + k + "] no: if (Physics.CheckCapsule(f + Vector3.up * (sr + 0.2f), f + V; ");
                        }
                        return;
                    }
                }
            }
            else
            {
                // Without a jump speed, two sphere casts along the straight line, 0.6 m and 1.4 m
                // above the higher floor, test the way instead of an arc.
                float top = Mathf.Max(from.y, to.y);
                float sr = R * 0.8f;
                Vector3 p0 = new Vector3(from.x, top + 0.6f + sr, from.z);
                RaycastHit hit;
                if (Physics.SphereCast(p0, sr, dir, out hit, len, Mask, QueryTriggerInteraction.Ignore))
                {
                    if (LeapLog != null)
                    {
                        LeapLog.Append("[" + k + "] no: if (Physics.SphereCast(p0, sr, dir, out _, len, Mask, QueryT; ");
                    }
                    return;
                }
                if (Physics.SphereCast(p0 + Vector3.up * 0.8f, sr, dir, out hit, len, Mask, QueryTriggerInteraction.Ignore))
                {
                    if (LeapLog != null)
                    {
                        LeapLog.Append("[" + k + "] no: if (Physics.SphereCast(p0 + Vector3.up * 0.8f, sr, dir, out ; ");
                    }
                    return;
                }
            }
            float pen = EdgePen(from, to);
            if (pen < 0f)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if (pen < 0f); ");
                }
                return;
            }
            // Long leaps cost more: nothing up to 70% of JumpMax, then 15 per whole JumpMax beyond
            // that. For example, a 2.7 m gap with JumpMax 3 adds 0.2 × 15 = 3.
            float stretch = Mathf.Max(0f, gap / Mathf.Max(0.5f, JumpMax) - 0.7f) * 15f;
            // Landing more than a step lower makes the leap one-way.
            bool oneway = dy < -StepUp - 0.05f;
            if (oneway && NoOneWay)
            {
                if (LeapLog != null)
                {
                    LeapLog.Append("[" + k + "] no: if (oneway && NoOneWay); ");
                }
                return;
            }
            if (LeapLog != null)
            {
                LeapLog.Append("[" + k + "] leap to " + NodePos(m).ToString("F2") + " gap " + gap.ToString("0.00") + "; ");
            }
            // The base cost is the cell distance plus 3.
            Relax(n, m, k * unit + 3f + stretch + pen + AvoidPen(m) + (oneway ? OneWayPen : 0f), ELeap, oneway);
        }

        // How far past the landing spot the body can carry on before hitting something.
        private float Overshoot(Vector3 b, Vector3 dir)
        {
            float sr = R * 0.85f;
            Samples++;
            Vector3 lo = b + Vector3.up * (sr + 0.2f);
            Vector3 hi = b + Vector3.up * Mathf.Max(sr + 0.25f, H - sr);
            RaycastHit hit;
            // A clear 0.6 m ahead gives 0.6; otherwise the result is the distance to the hit less
            // 0.05, kept between 0.05 and 0.6.
            if (!Physics.CapsuleCast(lo, hi, sr, dir, out hit, 0.6f, Mask, QueryTriggerInteraction.Ignore))
            {
                return 0.6f;
            }
            return Mathf.Clamp(hit.distance - 0.05f, 0.05f, 0.6f);
        }

        /// <summary>
        /// A* relaxation: closed nodes are final, and an open node only takes a strictly cheaper
        /// path.
        /// </summary>
        private void Relax(int n, int m, float cost, byte e, bool oneway = false)
        {
            if (m_closed[m] == m_search)
            {
                return;
            }
            float g = m_g[n] + cost;
            if (m_seen[m] == m_search && g >= m_g[m])
            {
                return;
            }
            m_seen[m] = m_search;
            m_g[m] = g;
            m_par[m] = n;
            m_edge[m] = e;
            // The one-way flag is inherited from the parent, so it marks every node whose path
            // passed through any one-way edge.
            m_oneway[m] = oneway || m_oneway[n];
            // Pushes a new heap entry instead of updating the old one; the old entry is skipped
            // when it is popped after the node has closed.
            Push(m, g + HXZ(m));
        }

        private void Push(int n, float f)
        {
            // Both arrays double in size together when full.
            if (m_heapCount == m_heapN.Length)
            {
                Array.Resize(ref m_heapN, m_heapCount * 2);
                Array.Resize(ref m_heapF, m_heapCount * 2);
            }
            int i = m_heapCount++;
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (m_heapF[parent] <= f)
                {
                    break;
                }
                m_heapN[i] = m_heapN[parent];
                m_heapF[i] = m_heapF[parent];
                i = parent;
            }
            m_heapN[i] = n;
            m_heapF[i] = f;
        }

        /// <summary>
        /// Removes the minimum by sifting the last entry down from the root; the caller must make
        /// sure the heap is not empty.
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
                    if (child >= count)
                    {
                        break;
                    }
                    int right = child + 1;
                    int smaller = right < count && m_heapF[right] < m_heapF[child] ? right : child;
                    if (m_heapF[smaller] >= lastF)
                    {
                        break;
                    }
                    m_heapN[i] = m_heapN[smaller];
                    m_heapF[i] = m_heapF[smaller];
                    i = smaller;
                }
                m_heapN[i] = last;
                m_heapF[i] = lastF;
            }
            return top;
        }

        // Whether it can walk straight from a to b over the sampled floor.
        private bool LineWalk(Vector3 a, Vector3 b)
        {
            // Follows the line from a in 0.25 m steps. Each cell must already be sampled in this
            // search and have floor within StepUp of the height carried so far; cells are not
            // sampled here, so ground the search never touched fails.
            float y = a.y;
            float dx = b.x - a.x;
            float dz = b.z - a.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.25f));
            int startCell = CZ(a.z) * N + CX(a.x);
            int endCell = CZ(b.z) * N + CX(b.x);
            for (int s = 1; s <= steps; s++)
            {
                float t = (float)s / (float)steps;
                int x = CX(a.x + dx * t);
                int z = CZ(a.z + dz * t);
                if (!In(x, z))
                {
                    return false;
                }
                int cell = z * N + x;
                if (m_sampled[cell] != m_stamp)
                {
                    return false;
                }
                bool found = false;
                for (int i = 0; i < m_count[cell]; i++)
                {
                    int node = cell * L + i;
                    if (K[node] == KFloor && Mathf.Abs(Y[node] - y) <= StepUp)
                    {
                        // Edge floor is allowed only in the first and last cell, so a shortcut
                        // does not run along a drop in between.
                        if (m_edgeN[node] && cell != startCell && cell != endCell)
                        {
                            return false;
                        }
                        found = true;
                        y = Y[node];
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }
            // The floor followed must end within 0.35 m of b's height.
            if (Mathf.Abs(y - b.y) >= 0.35f)
            {
                return false;
            }
            // Under 0.75 m the floor walk is enough; longer lines also need a sphere cast at step
            // height that hits no collider other than a passable door.
            if (len < 0.75f)
            {
                return true;
            }
            float sr = R * 0.85f;
            float lift = StepUp + sr + 0.05f;
            Vector3 p0 = a + Vector3.up * lift;
            Vector3 d = b + Vector3.up * lift - p0;
            float dist = d.magnitude;
            if (dist < 0.01f)
            {
                return true;
            }
            RaycastHit hit;
            if (Physics.SphereCast(p0, sr, d / dist, out hit, dist, Mask, QueryTriggerInteraction.Ignore) && !PassDoor(hit.collider))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds floor in the cell under p within 0.3 m of y, sampling the cell if needed; gy
        /// returns that floor's height.
        /// </summary>
        private bool GroundAt(Vector3 p, float y, out float gy)
        {
            gy = y;
            int x = CX(p.x);
            int z = CZ(p.z);
            if (!In(x, z))
            {
                return false;
            }
            Ensure(x, z);
            int cell = z * N + x;
            for (int i = 0; i < m_count[cell]; i++)
            {
                int node = cell * L + i;
                if (K[node] == KFloor && Mathf.Abs(Y[node] - y) <= 0.3f)
                {
                    gy = Y[node];
                    return true;
                }
            }
            return false;
        }

        // Turns the best node found into waypoints; returns the number of nodes on the path.
        public int Extract(List<FefNavWp> route)
        {
            route.Clear();
            List<int> raw = s_raw;
            raw.Clear();
            int node = m_best;
            // Builds the parent chain from the best node back to the start, capped at 8000 nodes,
            // then reverses it so it runs from the start.
            while (node >= 0 && raw.Count < 8000)
            {
                raw.Add(node);
                if (node == m_start)
                {
                    break;
                }
                node = m_par[node];
            }
            raw.Reverse();
            int length = raw.Count;

            // Counts the places where the path turns one-way; since the flag is inherited from
            // parent to child, the count is 0 or 1.
            OneWaySteps = 0;
            for (int i = 1; i < raw.Count; i++)
            {
                if (m_oneway[raw[i]] && !m_oneway[raw[i - 1]])
                {
                    OneWaySteps++;
                }
            }

            // Each non-walk edge becomes a waypoint of its own kind at its landing node.
            int at = 0;
            while (at < raw.Count - 1)
            {
                if (m_edge[raw[at + 1]] != EWalk)
                {
                    route.Add(new FefNavWp(NodePos(raw[at + 1]), m_edge[raw[at + 1]]));
                    at++;
                    continue;
                }
                // A run of walk edges is shortened to the farthest node, up to 40 ahead, that
                // LineWalk reaches directly from the current node; otherwise the next node is
                // used.
                int run = at + 1;
                while (run + 1 < raw.Count && m_edge[raw[run + 1]] == EWalk)
                {
                    run++;
                }
                int to = at + 1;
                Vector3 from = NodePos(raw[at]);
                for (int i = Mathf.Min(run, at + 40); i > at + 1; i--)
                {
                    if (LineWalk(from, NodePos(raw[i])))
                    {
                        to = i;
                        break;
                    }
                }
                route.Add(new FefNavWp(NodePos(raw[to]), EWalk));
                at = to;
            }

            // Give every leap a run-up.
            for (int j = 0; j < route.Count; j++)
            {
                if (route[j].Kind != ELeap)
                {
                    continue;
                }
                // The take-off is the previous waypoint, or the start node when the leap comes
                // first.
                Vector3 takeoff = j > 0 ? route[j - 1].P : m_start >= 0 ? NodePos(m_start) : Start;
                Vector3 dir = route[j].P - takeoff;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                {
                    continue;
                }
                dir.Normalize();
                // A run-up point 2.5 m behind the take-off, else 1.5 m, needs floor near the
                // take-off height and a straight walk to the take-off; if neither distance works,
                // the leap is left without a run-up.
                Vector3 runUp = takeoff - dir * 2.5f;
                float gy;
                if (!GroundAt(runUp, takeoff.y, out gy) || !LineWalk(new Vector3(runUp.x, gy, runUp.z), takeoff))
                {
                    runUp = takeoff - dir * 1.5f;
                    if (!GroundAt(runUp, takeoff.y, out gy) || !LineWalk(new Vector3(runUp.x, gy, runUp.z), takeoff))
                    {
                        continue;
                    }
                }
                runUp.y = gy;
                // The run-up goes before the take-off waypoint; for a leap that comes first, the
                // take-off is inserted after the run-up, because no waypoint held it.
                int insertAt = j > 0 ? j - 1 : 0;
                route.Insert(insertAt, new FefNavWp(runUp, EWalk));
                if (j == 0)
                {
                    route.Insert(1, new FefNavWp(takeoff, EWalk));
                }
                // Skips past the inserted waypoints so that the same leap is not handled twice.
                j += j == 0 ? 2 : 1;
            }
            // Returns the number of nodes in the chain, not the number of waypoints.
            return length;
        }
    }
}
