/*
 * Builds a navigation course for one hired companion on floating boxes high above the terrain and
 * checks that it follows the player along the intended route on each section. Steps yields named
 * Step calls in a fixed order: clear the site and spawn a companion, set it to passive close
 * following, build every section while recording one Leg per section, then pass the legs to
 * RunLegs and finally clean up. RunLegs shares per-leg state between a setup step, a per-frame
 * watch loop and a result step whose rule checks throw through E. Labyrinth supplies the maze
 * walls and the length of its shortest path, and the walk flag keeps the legs from running so the
 * course stands for walking by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VelneTia
{
    /// <summary>
    /// Round 151 (hireling navigation).
    /// The grand maze: an 11x11 labyrinth (3 m cells) with dead ends, a few loops
    /// and one shortest way.  After it come a high wire (a 1 m beam, then stepping
    /// stones) and two moats (one with its bridge broken).  Then a spiral tower, a
    /// skywalk with a gap to leap and a descent past a courtyard trap.  Then a close
    /// of stone posts 0.4 m apart, an airlock (two doors, one long way round) and
    /// two low tunnels (the tall one is 2.4 m).  Last comes the underpass: walk
    /// under the bridge, up the ramp, back over it.  A twelfth leg walks the
    /// companion all the way home, and a thirteenth calls it from the labyrinth's door.
    /// </summary>
    public static class FefSelfTest151
    {
        /// <summary>
        /// Cells per side of the square labyrinth; the wall arrays are sized from it, and the
        /// loop-making pass draws indices 0..9, which is one less than this.
        /// </summary>
        const int MN = 11;
        const int MazeDoor = 5;    // y index of the west doorway
        /// <summary>
        /// With 3 m cells the door row's centre lies at z = 5 * 3 + 1.5 = 16.5 m, which is why the
        /// labyrinth leg starts and ends at z 16.5.
        /// </summary>
        const float MC = 3f;       // cell size, 3 m

        /// <summary>
        /// Throws a plain Exception carrying the message when the condition is false; every rule
        /// check in this file goes through it, so a broken rule ends the current step's action at
        /// that point.
        /// </summary>
        internal static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Runs one admin command line through FefAdmin.RunForTest, echoes the command and its
        /// reply into the log with each reply line indented four spaces, and returns the trimmed
        /// reply so the caller can test it, as the spawn step does for "joins you".
        /// </summary>
        internal static string Fef(string line, Action<string> Log)
        {
            string R = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + R.Replace("\n", "\n    "));
            return R;
        }

        /// <summary>
        /// Runs the full course: builds it and scores every leg, by forwarding each yielded value
        /// of Steps with walk set to false.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object W in Steps(player, Step, Log, false)) yield return W;
        }

        /// <summary>
        /// Same course with walk set to true: it is built and left standing with minute-by-minute
        /// position logs, and no legs are scored.
        /// </summary>
        public static IEnumerator RunWalk(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object W in Steps(player, Step, Log, true)) yield return W;
        }

        /// <summary>
        /// Carves a maze by recursive backtracking from the west door cell, knocks out up to five
        /// more interior walls to make loops, writes the walls into vx (west faces) and hz (south
        /// faces), and returns the breadth-first count of cells on the shortest path from the west
        /// door cell to the east door cell, counting both ends.
        /// </summary>
        static int Labyrinth(int seed, bool[,] vx, bool[,] hz)
        {
            // vx[x,y]: wall on the west face of cell (x,y)  (x in 0..MN, y in 0..MN-1)
            // hz[y,x]: wall on the south face of cell (x,y) (y in 0..MN, x in 0..MN-1)
            bool[,] v = new bool[MN, MN];   // v[x,y]: wall on the east face of cell (x,y)
            bool[,] h = new bool[MN, MN];   // h[x,y]: wall on the north face of cell (x,y)
            // Every face starts walled; the carving and the loop pass only ever remove walls,
            // never add them.
            for (int x = 0; x < MN; x++) for (int y = 0; y < MN; y++) { v[x, y] = true; h[x, y] = true; }
            // The caller passes a fixed seed, so the same runtime's Random yields the same layout
            // on each run.
            var R = new System.Random(seed);
            // recursive backtracker from the door cell (0, MazeDoor)
            var done = new bool[MN, MN];
            // The stack holds the carving path from the door cell to the current head; when the
            // head has no unvisited neighbour it is popped, which backtracks, and the loop ends
            // once every reachable cell, here the whole grid, has been visited and popped.
            var stack = new Stack<(int, int)>();
            stack.Push((0, MazeDoor)); done[0, MazeDoor] = true;
            var opts = new List<int>();
            while (stack.Count > 0)
            {
                var (x, y) = stack.Peek();
                opts.Clear();
                // Option codes: 0 east (x + 1), 1 west (x - 1), 2 north (y + 1), 3 south (y - 1);
                // only unvisited neighbours inside the grid are offered.
                if (x + 1 < MN && !done[x + 1, y]) opts.Add(0);
                if (x > 0 && !done[x - 1, y]) opts.Add(1);
                if (y + 1 < MN && !done[x, y + 1]) opts.Add(2);
                if (y > 0 && !done[x, y - 1]) opts.Add(3);
                if (opts.Count == 0) { stack.Pop(); continue; }
                int d = opts[R.Next(opts.Count)];
                int nx = x, ny = y;
                // Each shared wall is stored once, on the lower-index cell: going west clears the
                // east face of x - 1, going south clears the north face of y - 1.
                if (d == 0) { v[x, y] = false; nx = x + 1; }
                else if (d == 1) { v[x - 1, y] = false; nx = x - 1; }
                else if (d == 2) { h[x, y] = false; ny = y + 1; }
                else { h[x, y - 1] = false; ny = y - 1; }
                // Marking a cell done as soon as it is pushed means no cell is entered twice, so
                // before the loop pass the open faces form a tree with exactly one route between
                // any two cells.
                done[nx, ny] = true; stack.Push((nx, ny));
            }
            // knock five random internal walls down for loops
            for (int k = 0, guard = 0; k < 5 && guard < 200; guard++)
            {
                // Indices 0..9 only ever pick the east face of a cell with x up to 9 or the north
                // face of a cell with y up to 9, so the removed wall is always interior and never
                // part of the border; k counts only walls that were still standing, and the
                // 200-draw guard ends the loop even if few walls remain.
                int x = R.Next(10), y = R.Next(10);
                // A coin flip chooses between an east-face wall and a north-face wall of the drawn
                // cell.
                if (R.Next(2) == 0) { if (v[x, y]) { v[x, y] = false; k++; } }
                else { if (h[x, y]) { h[x, y] = false; k++; } }
            }
            // Opens the east face of cell (10, 5), the exit that mirrors the west doorway set
            // below.
            v[MN - 1, MazeDoor] = false;  // the way out, east
            for (int y = 0; y < MN; y++)
            {
                // The west border is solid in every row except the door row.
                vx[0, y] = y != MazeDoor;
                // The west face of cell x is the east face of cell x - 1; for example vx[11, 5]
                // takes v[10, 5], which was just opened as the exit, so the east border has one
                // gap.
                for (int x = 1; x <= MN; x++) vx[x, y] = v[x - 1, y];
            }
            for (int x = 0; x < MN; x++)
            {
                // The south border is always closed; hz[y, x] is the north face of cell (x, y -
                // 1), so the top border hz[11, x] comes from h[x, 10], which neither pass ever
                // clears.
                hz[0, x] = true;
                for (int y = 1; y <= MN; y++) hz[y, x] = h[x, y - 1];
            }
            // shortest way cell to cell, by BFS
            var dd = new int[MN, MN];
            // -1 marks a cell the search has not reached yet.
            for (int x = 0; x < MN; x++) for (int y = 0; y < MN; y++) dd[x, y] = -1;
            var q = new Queue<(int, int)>();
            // Starting at 1 makes the result a count of cells including both door cells: a
            // straight corridor along row 5 would give 11.
            q.Enqueue((0, MazeDoor)); dd[0, MazeDoor] = 1;
            while (q.Count > 0)
            {
                var (x, y) = q.Dequeue();
                // Each step moves only through an open face, read with the same east/north
                // encoding used while carving, and the first time a cell is reached is its
                // shortest distance.
                int dn = dd[x, y] + 1;
                if (x + 1 < MN && !v[x, y] && dd[x + 1, y] < 0) { dd[x + 1, y] = dn; q.Enqueue((x + 1, y)); }
                if (x > 0 && !v[x - 1, y] && dd[x - 1, y] < 0) { dd[x - 1, y] = dn; q.Enqueue((x - 1, y)); }
                if (y + 1 < MN && !h[x, y] && dd[x, y + 1] < 0) { dd[x, y + 1] = dn; q.Enqueue((x, y + 1)); }
                if (y > 0 && !h[x, y - 1] && dd[x, y - 1] < 0) { dd[x, y - 1] = dn; q.Enqueue((x, y - 1)); }
            }
            // The loops can make this shorter than the carved tree route; the caller turns it into
            // metres.
            return dd[MN - 1, MazeDoor];
        }

        /// <summary>
        /// Builds one solid box between two opposite corners by handing them to FefSelfTest145.Box.
        /// </summary>
        internal static GameObject Box(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);

        // ------------------------------------------------------------ walking

        internal static float Poly(params Vector3[] p)
        {
            // Sums the straight 3D distances between consecutive points; fewer than two points
            // give 0. Example: (0,0,0), (3,0,0), (3,0,4) gives 3 + 4 = 7 m.
            float d = 0f; for (int i = 1; i < p.Length; i++) d += Vector3.Distance(p[i - 1], p[i]); return d;
        }

        /// <summary>
        /// Returns the horizontal distance from p to the nearest point of the polyline, ignoring
        /// height; a line of fewer than two points leaves it at float.MaxValue.
        /// </summary>
        internal static float SegDist(Vector3 p, Vector3[] line)
        {
            float d = float.MaxValue;
            Vector2 q = new Vector2(p.x, p.z);
            for (int i = 1; i < line.Length; i++)
            {
                Vector2 a = new Vector2(line[i - 1].x, line[i - 1].z);
                Vector2 ab = new Vector2(line[i].x, line[i].z) - a;
                // Projects p onto each segment with t clamped to 0..1, falling back to the
                // segment's first point when it has no length. Example: p at (1, 1), segment (0,
                // 0) to (4, 0): t = 0.25, nearest point (1, 0), distance 1.
                float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude);
                d = Mathf.Min(d, Vector2.Distance(q, a + ab * t));
            }
            return d;
        }

        /// Takes the trees, destructibles and rocks out of a box so the course stands clear.
        internal static int ClearTrees(Vector3 centre, Vector3 half)
        {
            // A set, so an object with several colliders in the box is collected and destroyed
            // only once; the return value counts objects, not colliders.
            var done = new HashSet<ZNetView>();
            foreach (var col in Physics.OverlapBox(centre, half, Quaternion.identity))
            {
                if (col == null) continue;
                var nv = col.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || done.Contains(nv)) continue;
                // Only objects with a tree, destructible or rock component above the collider are
                // taken; other networked objects in the box stay.
                if (col.GetComponentInParent<TreeBase>() == null && col.GetComponentInParent<Destructible>() == null &&
                    col.GetComponentInParent<MineRock5>() == null && col.GetComponentInParent<MineRock>() == null) continue;
                done.Add(nv);
            }
            // Ownership is claimed before each Destroy, and destruction waits until the scan is
            // finished.
            foreach (var nv in done) { nv.ClaimOwnership(); nv.Destroy(); }
            return done.Count;
        }

        /// Takes every networked object but players out of a box and names what it took.
        internal static string ClearLeftovers(Vector3 centre, Vector3 half)
        {
            var done = new HashSet<ZNetView>();
            foreach (var col in Physics.OverlapBox(centre, half, Quaternion.identity))
            {
                // Any collider belonging to a player is skipped, so the player is never among the
                // objects removed.
                if (col == null || col.GetComponentInParent<Player>() != null) continue;
                var nv = col.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                done.Add(nv);
            }
            // ToList builds the name list now, before the loop below destroys the objects whose
            // names it reads; duplicates are folded into one entry such as "name x3".
            var names = done.GroupBy(nv => Utils.GetPrefabName(nv.gameObject))
                .Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "")).ToList();
            foreach (var nv in done) { nv.ClaimOwnership(); nv.Destroy(); }
            // An empty box reports "none" instead of an empty string.
            return done.Count == 0 ? "none" : string.Join(", ", names);
        }

        /// <summary>
        /// Builds a 0.3 m thick, 3 m high wall across the course at local x, running from z0 to z1,
        /// with a door piece centred at zDoor; returns whether a door piece was placed.
        /// </summary>
        internal static bool DoorWall(Vector3 O, float Y0, float x, float z0, float z1, float zDoor, Action<string> Log)
        {
            float px0 = O.x + x - 0.15f, px1 = O.x + x + 0.15f;
            var door = FefSelfTest145.Piece(new[] { "wood_door", "wood_gate" },
                new Vector3(O.x + x, Y0, O.z + zDoor), Quaternion.identity, Log);
            Bounds db;
            // When no piece is placed, the gap is sized from fixed bounds 0.3 by 2.2 by 1.4 m
            // centred on the doorway, so the wall keeps a 1.4 m opening.
            if (door != null)
            {
                // door frames point either way: make it span the gap, then line it up so it CLOSES it
                Physics.SyncTransforms();
                db = FefSelfTest145.Solid(door);
                // A wall running along z needs the door to span along z; if its solid bounds are
                // wider in x, a 90 degree turn about y fixes that.
                if (db.size.x > db.size.z)
                {
                    door.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                    // Transforms are synced before each bounds read so the colliders report the
                    // rotated and moved pose, not the old one.
                    Physics.SyncTransforms();
                    db = FefSelfTest145.Solid(door);
                }
                // Moves the door's solid centre onto (x, zDoor) and its bottom 2 cm above the
                // deck.
                door.transform.position += new Vector3(O.x + x - db.center.x, Y0 - db.min.y + 0.02f, O.z + zDoor - db.center.z);
                Physics.SyncTransforms();
                db = FefSelfTest145.Solid(door);
                var dnv = door.GetComponent<ZNetView>();
                var dzdo = dnv != null ? dnv.GetZDO() : null;
                // Copies the final pose into the networked record so it matches the moved
                // transform.
                if (dzdo != null) { dzdo.SetPosition(door.transform.position); dzdo.SetRotation(door.transform.rotation); }
                FefSelfTest145.s_pieceAt.Add(db.center);
            }
            else db = new Bounds(new Vector3(O.x + x, Y0 + 1.1f, O.z + zDoor), new Vector3(0.3f, 2.2f, 1.4f));
            // the wall either side of the door, and above it
            FefSelfTest145.Box(new Vector3(px0, Y0, O.z + z0), new Vector3(px1, Y0 + 3f, db.min.z - 0.03f));
            // The wall on each side stops 3 cm short of the door's bounds. With the fixed 1.4 m
            // gap at zDoor 17 the walls run z0 to 16.27 and 17.73 to z1.
            FefSelfTest145.Box(new Vector3(px0, Y0, db.max.z + 0.03f), new Vector3(px1, Y0 + 3f, O.z + z1));
            // A lintel is added only when the door top plus 3 cm is below 3 m; the fixed 2.2 m gap
            // gives a lintel from 2.23 to 3 m.
            if (db.max.y + 0.03f < Y0 + 3f) FefSelfTest145.Box(new Vector3(px0, db.max.y + 0.03f, db.min.z - 0.03f), new Vector3(px1, Y0 + 3f, db.max.z + 0.03f));
            return door != null;
        }

        // ------------------------------------------------------------ section legs

        internal class Zone
        {
            public string Name;
            public Bounds B;
            /// <summary>
            /// Corners may be given in any order: Min and Max rebuild the centre and size. Example:
            /// (4, 0, 2) and (0, 3, 6) give centre (2, 1.5, 4), size (4, 3, 4).
            /// </summary>
            public Zone(string n, Vector3 a, Vector3 b) { Name = n; B = new Bounds((a + b) * 0.5f, Vector3.Max(a, b) - Vector3.Min(a, b)); }
        }

        /// <summary>
        /// One scored section: RunLegs puts the player at Goal, lets the companion follow from
        /// Start or from where it stands, and checks the result against every rule set here.
        /// </summary>
        internal class Leg
        {
            public string Name;
            public Vector3 Start, Goal;
            /// <summary>
            /// Length in metres of the intended route; the walked distance is compared with Best *
            /// MaxRatio.
            /// </summary>
            public float Best;
            /// <summary>
            /// Timeout is seconds before the leg is judged not arrived; Floor is the height the
            /// fall and lowest-point checks are measured from.
            /// </summary>
            public float MaxRatio = 1.3f, Timeout = 60f, Floor;
            /// <summary>
            /// Largest allowed height lost in one airborne spell, from its peak to the landing.
            /// </summary>
            public float MaxDrop = 2.5f;
            /// <summary>
            /// Every Must zone has to be entered at least once; entering any Never zone fails the
            /// leg.
            /// </summary>
            public List<Zone> Must = new List<Zone>(), Never = new List<Zone>();
            /// <summary>
            /// MinLeaps is the least count of leaps the navigator must report; MinDoors is capped
            /// at the doors actually shut when the leg starts.
            /// </summary>
            public int MinLeaps, MinDoors;
            public bool MustSwim;
            /// <summary>
            /// Forces the companion to be set down at Start even when it already stands near it.
            /// </summary>
            public bool Teleport;
            public bool MustFly;
            /// <summary>
            /// Height tolerance passed to the arrival test.
            /// </summary>
            public float ArriveDy = 1.5f;
            public Vector3[] Moves;            // the player is carried on to the next one as the companion gets there
            /// <summary>
            /// Seconds after which the player is carried on to the next stop even if the companion
            /// has not caught up.
            /// </summary>
            public float MoveMax = 45f;
            /// <summary>
            /// Called each frame with seconds since the leg started; a throw disables it for the
            /// rest of the leg.
            /// </summary>
            public Action<float, FefHireling> Tick;
            /// <summary>
            /// Called once at the start of the result step, with any exception ignored.
            /// </summary>
            public Action Done;
            public bool NeedWide;
            /// <summary>
            /// Zero means any grapple fails the leg; a positive value is the least count required.
            /// </summary>
            public int MinGrapples;
            public Func<List<FefHireling>> Crowd;   // extra hirelings on the course; the leg's time is the FIRST one there
        }

        /// <summary>
        /// Passed and Ran count legs; Walked sums metres over every leg run, and Time sums arrival
        /// times of legs that got as far as the arrival check.
        /// </summary>
        internal class Score { public int Passed, Ran; public float Walked, Time; }

        /// Walks the legs in turn.  Before each the companion is set down at the leg's
        /// start if the leg asks for it, the last leg failed, or it stands more than 8 m
        /// (or 2.5 m in height) off it; then it follows you to the goal and is scored.
        internal static IEnumerable<object> RunLegs(string tag, Player player, Func<FefHireling> H,
            List<Leg> legs, Func<Vector3, string> L, FefSelfTest120.StepFn Step, Action<string> Log, Score sc)
        {
            // Set false at the start of each result step and true only after every check passes,
            // so a failed leg makes the next one start with the companion set down at its start.
            bool prevOk = true;
            // Lists the current route step and up to four steps from it, each as a kind name and
            // position; kinds past the eighth name are shown as "climb", and an empty or finished
            // route gives "(no route)".
            string RouteNow(FefNavState s)
            {
                if (s.Route.Count == 0 || s.Wp >= s.Route.Count) return "(no route)";
                var next = new List<string>();
                for (int i = s.Wp; i < s.Route.Count && i < s.Wp + 4; i++)
                    next.Add((new[] { "walk", "jump up", "swim", "drop", "leap", "door", "navmesh", "climb" })[Mathf.Min(7, (int)s.Route[i].Kind)] + " " + L(s.Route[i].P));
                return "step " + s.Wp + " of " + s.Route.Count + ": " + string.Join(", ", next);
            }
            foreach (var lg in legs)
            {
                // Locals for one leg, shared by the setup step, the frame loop and the result step
                // through their closures.
                FefHireling h = null;
                bool reset = false;
                List<FefHireling> crowd = null;
                var crowdCatch = new List<int>();
                var crowdAt = new List<float>();
                int catch0 = 0, mi = 0, minDoors = 0;
                float t0 = 0f, movedAt = 0f, walked = 0f, minY = 0f, took = 0f, peak = 0f, maxDrop = 0f, firstAt = -1f;
                Vector3 last = Vector3.zero;
                var hitMust = new HashSet<string>();
                var hitNever = new HashSet<string>();
                bool blinked = false, onAir = false, swam = false;
                bool arrived = false, gone = false;
                yield return Step(tag + " " + lg.Name + ": go", () =>
                {
                    h = H();
                    E(h != null && h.View != null && h.View.IsValid(), "no companion");
                    // Clears trees and rocks in a box of half-size 60 by 30 by 40 m centred
                    // between start and goal before each leg.
                    ClearTrees((lg.Start + lg.Goal) * 0.5f, new Vector3(60f, 30f, 40f));
                    Vector3 wasAt = h.transform.position;
                    // Example: a companion 10 m from the start, or 3 m above it, is set down at
                    // the start; within 8 m across and 2.5 m in height it carries on from where it
                    // stands.
                    reset = lg.Teleport || !prevOk || Utils.DistanceXZ(wasAt, lg.Start) > 8f || Mathf.Abs(wasAt.y - lg.Start.y) > 2.5f;
                    // The player stands at the goal, so following the player is what walks the
                    // companion there.
                    FefSelfTest145.PutPlayer(player, lg.Goal);
                    // Counters and the current plan are cleared so the result step reports only
                    // this leg.
                    h.Nav.ResetCounters(); h.Nav.Clear(); h.Nav.Fly.ResetCounters();
                    if (reset) h.TeleportTo(lg.Start);
                    crowd = lg.Crowd != null ? lg.Crowd().Where(c => c != null && c != h && c.View != null && c.View.IsValid()).ToList() : null;
                    if (crowd != null) for (int i = 0; i < crowd.Count; i++)
                    {
                        var c = crowd[i];
                        c.Nav.ResetCounters(); c.Nav.Clear(); c.Nav.Fly.ResetCounters();
                        // Extra hirelings stand 1.2 m from the start, the offset turned 90 degrees
                        // each: east, south, west, north, then repeating.
                        c.TeleportTo(lg.Start + Quaternion.Euler(0f, 90f * i, 0f) * new Vector3(1.2f, 0f, 0f));
                        // Baselines so catch-ups and arrival are judged per hireling for this leg
                        // only; -1 means not there yet.
                        crowdCatch.Add(c.StuckCatchUps); crowdAt.Add(-1f);
                    }
                    catch0 = h.StuckCatchUps;
                    t0 = Time.time; movedAt = t0; walked = 0f;
                    last = h.transform.position;
                    minY = last.y;
                    // Caps the required openings at the doors shut now: with MinDoors 2 and one
                    // door already open, one opening is enough.
                    minDoors = lg.MinDoors > 0 ? Mathf.Min(lg.MinDoors, FefSelfTest145.DoorsAt().Count(d => FefCompanionNav.DoorState(d) == 0)) : 0;
                    Log("  you at " + L(lg.Goal) + ", it at " + L(last) + (reset ? " (set down at the start)" : " (carrying on)") +
                        ", best way " + lg.Best.ToString("0") + " m" + (lg.Moves != null ? ", then you walk on " + lg.Moves.Length + " times" : "") +
                        (lg.MinDoors > 0 ? "; " + DoorStates() : ""));
                }, 0.5f);
                // The timeout counts from after the setup step.
                float limit = Time.time + lg.Timeout;
                while (Time.time < limit && !arrived)
                {
                    // A companion that is null or loses its network view ends the loop; the result
                    // step fails on that first.
                    if (h == null || h.View == null || !h.View.IsValid()) { gone = true; break; }
                    // A failing Tick is logged once and dropped so it cannot fail the leg every
                    // frame.
                    if (lg.Tick != null) { try { lg.Tick(Time.time - t0, h); } catch (Exception ex) { Log("  (the leg's moving parts: " + ex.Message + ")"); lg.Tick = null; } }
                    Vector3 now = h.transform.position;
                    float hop = Vector3.Distance(now, last);
                    // A jump of more than 4 m in one frame counts as a teleport and adds nothing;
                    // on the ground or swimming the full 3D step is added, in the air only the
                    // horizontal part, so falling height is not counted as walking.
                    if (hop > 4f) blinked = true; else if (h.Hum.IsOnGround() || h.Hum.IsSwimming()) walked += hop; else walked += Utils.DistanceXZ(now, last);
                    last = now;
                    minY = Mathf.Min(minY, now.y);
                    bool sw = h.Hum.IsSwimming();
                    if (sw) swam = true;
                    // An airborne spell tracks its highest point; on landing on ground, not water,
                    // peak minus landing height becomes a drop candidate, so a 1 m hop that lands
                    // 3 m lower counts as 4 m.
                    if (!h.Hum.IsOnGround() && !sw)
                    {
                        if (!onAir) { onAir = true; peak = now.y; } else peak = Mathf.Max(peak, now.y);
                    }
                    else if (onAir) { onAir = false; if (!sw) maxDrop = Mathf.Max(maxDrop, peak - now.y); }
                    // Zones are tested against the companion's position each frame; one frame
                    // inside is enough to count.
                    foreach (var zn in lg.Must) if (zn.B.Contains(now)) hitMust.Add(zn.Name);
                    foreach (var zn in lg.Never) if (zn.B.Contains(now)) hitNever.Add(zn.Name);
                    // Checks run in order: while player stops remain the companion's arrival only
                    // advances the player; then with a crowd the leg ends once the main companion
                    // and all extras have arrived; otherwise the main companion's arrival ends it,
                    // but on a flying leg only once it is no longer airborne.
                    if (lg.Moves != null && mi < lg.Moves.Length)
                    {
                        if (FefSelfTest145.Arrived(h, player) || Time.time - movedAt > lg.MoveMax)
                        {
                            FefSelfTest145.PutPlayer(player, lg.Moves[mi++]);
                            movedAt = Time.time;
                        }
                    }
                    else if (crowd != null)
                    {
                        if (firstAt < 0f && FefSelfTest145.Arrived(h, player, lg.ArriveDy)) firstAt = Time.time - t0;
                        for (int i = 0; i < crowd.Count; i++) if (crowdAt[i] < 0f && crowd[i] != null && crowd[i].View != null && crowd[i].View.IsValid() && FefSelfTest145.Arrived(crowd[i], player, lg.ArriveDy)) crowdAt[i] = Time.time - t0;
                        // The leg's time is the main companion's own arrival time, recorded in
                        // firstAt, and the leg waits until every extra hireling has arrived too.
                        if (firstAt >= 0f) { if (crowdAt.All(a => a >= 0f)) { arrived = true; took = firstAt; } }
                    }
                    else if (FefSelfTest145.Arrived(h, player, lg.ArriveDy)) { if (!lg.MustFly || !h.Nav.Fly.Flying) { arrived = true; took = Time.time - t0; } }
                    // One sample per frame.
                    yield return null;
                }
                yield return Step(tag + " " + lg.Name + ": result", () =>
                {
                    // Ran counts the leg before any check, so failed legs are counted too.
                    sc.Ran++;
                    prevOk = false;
                    if (lg.Done != null) { try { lg.Done(); } catch { } }
                    E(!gone, "the companion went (unloaded? " + L(last) + ")");
                    FefNavState st = h.Nav;
                    // The ratio divides by at least 1 m, so a leg with Best 0 still logs a number.
                    Log("  " + (arrived ? "arrived in " + took.ToString("0.0") + " s" : "NOT there after " + lg.Timeout.ToString("0") + " s (at " + L(h.transform.position) + ")") +
                        ", walked " + walked.ToString("0.0") + " m = " + (walked / Mathf.Max(1f, lg.Best)).ToString("0.00") +
                        "x the best way, lowest " + (minY - lg.Floor).ToString("0.0") + " m vs its floor, biggest drop " + maxDrop.ToString("0.0") + " m");
                    Log("  went through: " + (hitMust.Count > 0 ? string.Join(", ", hitMust) : "(none of the best way's checkpoints)") +
                        (hitNever.Count > 0 ? "; ALSO: " + string.Join(", ", hitNever) : ""));
                    Log("  plans " + st.Plans + ", no-route " + st.Fails + ", re-plans " + st.Replans + ", shortcuts over the navmesh " + st.Shortcuts + " (kept " + st.NavKept + "), navmesh turned down " + st.NavRejects + ", leaps " + st.Leaps + " (run-ups set " + st.SpeedSets + ", steered in the air " + st.AirSteers + "), jumps " + st.Jumps + ", dead ends " + st.DeadEnds.Count + " (explored " + st.Explores + "), wide plans " + st.Widened + ", tall plans " + st.Talled + ", lined up " + st.LineUps + ", the way changed " + st.RouteChanged + ", doors " + st.DoorsOpened + ", falls " + st.Falls + (swam ? ", swam" : "") + ", teleports " + st.Teleports + " (catch-ups " + (h.StuckCatchUps - catch0) + "), grapples " + st.Grapples);
                    FefFlyState fs0 = st.Fly;
                    // Flight figures are logged only when the companion took off or the leg
                    // required flight.
                    if (fs0.Takeoffs > 0 || lg.MustFly) Log("  flight: took off " + fs0.Takeoffs + ", landed " + fs0.Landings + ", " + fs0.AirTime.ToString("0.0") + " s in the air, highest " + (fs0.HighestY == float.MinValue ? "-" : (fs0.HighestY - lg.Floor).ToString("0.0") + " m") + ", plans " + fs0.Plans + " (straight lines " + fs0.Directs + "), re-plans " + fs0.Replans + ", bumps " + fs0.Bumps + " (waited " + fs0.Waits + "), gave up " + fs0.GaveUps + (fs0.Flying ? "; STILL IN THE AIR" : ""));
                    Log("  kinds " + st.Kinds() + "; first route: " + (st.FirstRoute.Length > 0 ? st.FirstRoute : "(navmesh)") + "; last: " + st.LastNote + (lg.MinDoors > 0 ? "; " + DoorStates() : ""));
                    // Walked is added before the checks, so it includes failed legs.
                    sc.Walked += walked;
                    if (crowd != null) for (int i = 0; i < crowd.Count; i++)
                    {
                        var c = crowd[i];
                        bool cOk = c != null && c.View != null && c.View.IsValid();
                        Log("  crowd " + (i + 2) + ": " + (!cOk ? "gone" : (crowdAt[i] >= 0f ? "there in " + crowdAt[i].ToString("0.0") + " s" : "NOT there (at " + L(c.transform.position) + ")") +
                            ", plans " + c.Nav.Plans + ", re-plans " + c.Nav.Replans + ", the way changed " + c.Nav.RouteChanged + ", jumps " + c.Nav.Jumps + ", falls " + c.Nav.Falls + ", teleports " + c.Nav.Teleports + " (catch-ups " + (c.StuckCatchUps - crowdCatch[i]) + "); last: " + c.Nav.LastNote));
                    }
                    if (crowd != null) Log("  the first one there in " + (firstAt >= 0f ? firstAt.ToString("0.0") + " s" : "-"));
                    try
                    {
                        // Checks run in this order and the first broken one throws: stops not all
                        // reached, teleports, crowd, grapples, falls, arrival, then route zones,
                        // ratio, drop, leaps, doors, swimming, wide planning and flight.
                        if (lg.Moves != null && mi < lg.Moves.Length) E(false, "you only got " + mi + " of " + lg.Moves.Length + " stops on - it kept falling behind");
                        // A teleport shows up as a frame jump over 4 m, a new catch-up, or the
                        // navigator's own teleport count.
                        E(!blinked && h.StuckCatchUps == catch0 && st.Teleports == 0, "it was teleported");
                        if (crowd != null) for (int i = 0; i < crowd.Count; i++)
                        {
                            var c = crowd[i];
                            E(c != null && c.View != null && c.View.IsValid(), "crowd " + (i + 2) + " went");
                            E(c.StuckCatchUps == crowdCatch[i] && c.Nav.Teleports == 0, "crowd " + (i + 2) + " was teleported");
                            E(crowdAt[i] >= 0f, "crowd " + (i + 2) + " didn't get to you");
                        }
                        E(lg.MinGrapples > 0 ? st.Grapples >= lg.MinGrapples : st.Grapples == 0, lg.MinGrapples > 0 ? "it never threw the grappling hook" : "it grappled where it should have walked");
                        // Example: Floor Y0 and a lowest point of Y0 - 1.3 fails; Y0 - 1.1 passes.
                        E(minY > lg.Floor - 1.2f, "it fell (" + (minY - lg.Floor).ToString("0.0") + " m below its floor)");
                        E(arrived, "it didn't get to you");
                        // Time is added here, once arrival is confirmed but before the route and
                        // ratio checks, so a leg that arrives and then fails a later check still
                        // adds its time.
                        sc.Time += took;
                        foreach (var zn in lg.Must) E(hitMust.Contains(zn.Name), "it didn't take the best way (" + zn.Name + ")");
                        E(hitNever.Count == 0, "it went into " + string.Join(", ", hitNever));
                        // Example: Best 40 m with MaxRatio 1.3 allows up to 52 m walked.
                        E(walked <= lg.Best * lg.MaxRatio, "it walked " + walked.ToString("0.0") + " m - more than " + lg.MaxRatio.ToString("0.00") + "x the best way (" + lg.Best.ToString("0") + " m)");
                        E(maxDrop <= lg.MaxDrop, "it dropped " + maxDrop.ToString("0.0") + " m in one go (most allowed " + lg.MaxDrop.ToString("0.0") + ")");
                        if (lg.MinLeaps > 0) E(st.Leaps >= lg.MinLeaps, "only " + st.Leaps + " leaps (" + lg.MinLeaps + " gaps)");
                        if (minDoors > 0) E(st.DoorsOpened >= minDoors, "only " + st.DoorsOpened + " doors opened (" + minDoors + " shut in the way)");
                        // Passes if swimming was seen during the leg or any planned route used the
                        // swim kind.
                        if (lg.MustSwim) E(swam || (st.KindMask & (1 << (int)HelmsmanRoute.Kind.Swim)) != 0, "it got across without swimming?");
                        // Passes if a wide-grid navmesh kind was used or at least one wide plan
                        // was made.
                        if (lg.NeedWide && (st.KindMask & (1 << (int)HelmsmanRoute.Kind.NavmeshWide)) == 0) E(st.Widened >= 1, "it never planned on the wide grid?");
                        if (lg.MustFly) { E(st.Fly.Takeoffs > 0, "it never took to the air"); E(st.Fly.GaveUps == 0, "it gave up flying " + st.Fly.GaveUps + " times"); }
                    }
                    catch { Log("    route now: " + RouteNow(st) + "; mode " + st.Mode); for (int i = 0; i < st.Trace.Count; i++) Log("    " + (st.TraceAt[i] - t0).ToString("0.0").PadLeft(6) + " s  " + L(st.TracePos[i]) + "  " + st.Trace[i]); if (crowd != null) for (int i = 0; i < crowd.Count; i++) if (crowd[i] != null && !(crowdAt[i] >= 0f)) { var ns = crowd[i].Nav; Log("    crowd " + (i + 2) + ": route now: " + RouteNow(ns) + "; mode " + ns.Mode); for (int j = 0; j < ns.Trace.Count; j++) Log("    " + (ns.TraceAt[j] - t0).ToString("0.0").PadLeft(6) + " s  " + L(ns.TracePos[j]) + "  " + ns.Trace[j]); } throw; }
                    // Reached only when no check threw; the catch above dumps the route and trace
                    // and rethrows, so failed legs never count as passed.
                    sc.Passed++; prevOk = true;
                }, 0.3f);
            }
        }

        /// <summary>
        /// Lists every door piece as shut, open or without a network view, marking ones that cannot
        /// be opened; "none" when no doors exist.
        /// </summary>
        static string DoorStates()
        {
            var L = new List<string>();
            foreach (var d in FefSelfTest145.DoorsAt())
                L.Add((d.m_nview != null && d.m_nview.IsValid() ? (FefCompanionNav.DoorState(d) == 0 ? "shut" : "open") : "no net view") + (FefCompanionNav.Openable(d) ? "" : " (can't open)"));
            return "doors: " + (L.Count > 0 ? string.Join(", ", L) : "none");
        }

        // ------------------------------------------------------------ the course

        /// Clears the site, builds the course and walks it leg by leg; with walk it only
        /// builds it for you to walk yourself, logging where the companion is every minute.
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, bool walk)
        {
            // World origin of the course; every position is built relative to it with F, and Y0 is
            // set by the first step.
            Vector3 O = new Vector3(-21f, 0f, 60f);
            float Y0 = 0f;
            FefHireling h = null;
            // Default jump reach and gaps, replaced once the companion is measured; X3..X7 are
            // section start offsets set while building.
            float reach = 3f, gLeap = 2f, gBad = 3.6f, X3 = 0, X4 = 0, X5 = 0, X6 = 0, X7 = 0;
            var legs = new List<Leg>();
            // Course-local to world: x and z from O, height from the deck level Y0.
            Vector3 F(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
            // World to course-local text, used in every position the log prints.
            string L0(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";
            yield return Step("v151 start", () => Log("  the grand maze: ~250 m, thirteen legs" + (walk ? " - built to walk yourself (mazewalk)" : "")), 0.3f);

            yield return Step("v151 clean slate, the site, a companion", () =>
            {
                // Every companion the player already has quits and the roster is emptied, so the
                // spawn below gives the only companion.
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // put the floor 12 m over the highest ground (or the sea) the course crosses
                float ground = -10000f;
                // Samples terrain height every 4 m over local x -12..272 and z -4..38, taking the
                // higher of the zone height and the generator height where the generator is
                // available.
                for (float px = -12f; px <= 272f; px += 4f) for (float pz = -4f; pz <= 38f; pz += 4f)
                {
                    float gx = O.x + px, gz = O.z + pz;
                    float gh = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0f, gz));
                    try { if (WorldGenerator.instance != null) gh = Mathf.Max(gh, WorldGenerator.instance.GetHeight(gx, gz)); } catch { }
                    ground = Mathf.Max(ground, gh);
                }
                // Example: highest ground 37.3 m, sea level 30 m gives Y0 = ceil(49.3) = 50, so
                // the decks are at least 12 m over anything below.
                Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 12f);
                // Half-size 145 by 25 by 25 m around local x 130 spans local x -15..275, covering
                // the whole course.
                int cleared = ClearTrees(new Vector3(O.x + 130f, Y0, O.z + 17f), new Vector3(145f, 25f, 25f));
                // Leftovers are cleared only in a band from Y0 - 7 to Y0 + 11 m, around the deck
                // height.
                Log("  left in the way from before: " + ClearLeftovers(new Vector3(O.x + 130f, Y0 + 2f, O.z + 17f), new Vector3(145f, 9f, 25f)));
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                // A failing material lookup leaves the material null rather than stopping the
                // step.
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); } catch { FefSelfTest145.s_mat = null; }
                // a pad at the labyrinth's door for you to stand on
                Box(F(-7f, -1f, 13.5f), F(0f, 0f, 19.5f));
                // Transforms are synced so the new pad is solid before the player is placed on it.
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, F(-5f, 0f, 16.5f));
                Log("  site at " + FefSelfTest145.V(F(0f, 0f, 0f)) + ", " + (Y0 - ground).ToString("0") + " m over the highest ground, cleared " + cleared);
                // The reply must contain "joins you" or the step fails.
                string R = Fef("companion spawn male Human Fighter", Log);
                E(R.Contains("joins you"), "spawn failed: " + R);
            }, 2f);

            yield return Step("v151 the companion: passive, close follow", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                var cfg = h.Settings;
                // Passive so it does not fight; Stay off and a 1..3 m travel range keep it close
                // behind.
                cfg.Aggro = HireAggro.Passive; cfg.Stay = false; cfg.TravelMin = 1f; cfg.TravelMax = 3f;
                h.SaveSettings(cfg);
                // The job is copied, changed to Follow and saved back, not edited in place.
                var j = h.Job.Copy(); j.Job = HireJob.Follow; h.SaveJob(j);
                // The measured jump reach sets the gap widths built below.
                reach = FefCompanionNav.JumpReach(h.Hum);
                Log("  planner reach " + reach.ToString("0.00") + " m (measured jump " + FefCompanionNav.MeasuredJump.ToString("0.00") +
                    "), ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 0.5f);

            yield return Step("v151 build the grand maze", () =>
            {
                // Leapable gap: 60% of reach, rounded to 0.25 m, kept within 1.25..3.5 m. Example:
                // reach 3 m gives 1.8, rounded to 1.75 m.
                gLeap = Mathf.Clamp(Mathf.Round(reach * 0.6f * 4) / 4f, 1.25f, 3.5f);
                // The broken bridge gap is wider than reach by 0.6 m, capped at 6.6 m; reach 3 m
                // gives 3.6 m.
                gBad = Mathf.Min(reach + 0.6f, 6.6f);
                // The high wire's length grows with the gap, so later sections shift east: gap
                // 1.75 puts the moats at 73, the tower at 115, the skywalk at 129, the posts at
                // 175 and the underpass at 219.
                X3 = 66f + 4f * gLeap;  // the moats
                X4 = X3 + 42f;          // the spiral tower
                X5 = X4 + 14f;          // skywalk, descent
                X6 = X5 + 46f;          // post close, airlock, two tunnels
                X7 = X6 + 44f;          // the underpass
                // The built-box count before building, so the final log reports only this course's
                // boxes.
                int boxesBefore = FefSelfTest145.s_built.Count;

                // ---------------------------------------------- 1. the labyrinth
                var vx = new bool[MN + 1, MN];
                // hz is indexed [y, x], the other way round from vx.
                var hz = new bool[MN + 1, MN];
                int best = Labyrinth(151, vx, hz);
                // A 1 m thick floor under the whole 33 by 33 m labyrinth.
                Box(F(0f, -1f, 0f), F(33f, 0f, 33f));
                // A 6 m pad past the east exit where the labyrinth leg ends.
                Box(F(33f, -1f, 13.5f), F(39f, 0f, 19.5f));
                int runs = 0;
                // Consecutive walled faces on one grid line are merged into one box, 0.3 m thick
                // and 2.5 m high. Example: vx[3, 2..4] walled gives one box from z 5.85 to 15.15.
                for (int x = 0; x <= MN; x++) for (int y = 0; y < MN;)
                {
                    if (!vx[x, y]) { y++; continue; }
                    int y0 = y; while (y < MN && vx[x, y]) y++;
                    Box(F(x * MC - 0.15f, 0f, y0 * MC - 0.15f), F(x * MC + 0.15f, 2.5f, y * MC + 0.15f)); runs++;
                }
                for (int y = 0; y <= MN; y++) for (int x = 0; x < MN;)
                {
                    if (!hz[y, x]) { x++; continue; }
                    int x0 = x; while (x < MN && hz[y, x]) x++;
                    Box(F(x0 * MC - 0.15f, 0f, y * MC - 0.15f), F(x * MC + 0.15f, 2.5f, y * MC + 0.15f)); runs++;
                }
                // The start is 4.5 m west of the first cell's centre and the goal 4.5 m east of
                // the last, plus 3 m between centres: best 11 gives 9 + 30 = 39 m, the straight
                // line from -3 to 36.
                float lab = 9f + (best - 1) * MC;
                Log("  labyrinth: " + MN + " x " + MN + " cells of " + MC.ToString("0") + " m, " + runs + " wall runs, the shortest way " + best + " cells (" + lab.ToString("0") + " m)");
                // Teleport is set so the first leg always starts at the west door.
                legs.Add(new Leg { Name = "1) the labyrinth - dead ends, a few loops, one shortest way",
                    Start = F(-3f, 0f, 16.5f), Goal = F(36f, 0f, 16.5f), Best = lab, MaxRatio = 1.35f, Floor = Y0, Timeout = 90f, Teleport = true });

                // ---------------------------------------------- 2. the high wire
                float L = gLeap;
                // The beam's top is at deck level, 0.5 m thick, on nothing.
                Box(F(39f, -0.5f, 16f), F(51f, 0f, 17f));                 // the beam, 1 m wide, 12 m long
                Box(F(51f, -1f, 14.5f), F(54f, 0f, 18.5f));
                // The first stone sits 0.3 m higher than the others; every gap between landing,
                // stones and far pad is L wide, the third one in z.
                Box(F(54f + L, -0.5f, 15.5f), F(56f + L, 0.3f, 17.5f));   // stepping stones
                Box(F(56f + 2f * L, -0.5f, 15.5f), F(58f + 2f * L, 0f, 17.5f));
                Box(F(56f + 2f * L, -0.5f, 17.5f + L), F(58f + 2f * L, 0f, 19.5f + L));
                Box(F(58f + 3f * L, -0.5f, 17.5f + L), F(60f + 3f * L, 0f, 19.5f + L));
                // The far pad runs to X3, 6 m past the last gap.
                Box(F(60f + 4f * L, -1f, 14.5f + L), F(X3, 0f, 22.5f + L));
                Vector3 beamEnd = F(X3 - 3f, 0f, 18.5f + L);
                // Best runs through each stone's centre, so a route that cuts corners comes in
                // under it.
                legs.Add(new Leg { Name = "2) the high wire - a 1 m beam, then four stepping stones (" + L.ToString("0.00") + " m gaps)",
                    Start = legs[0].Goal, Goal = beamEnd, Floor = Y0, Timeout = 60f, MinLeaps = 3,
                    Best = Poly(legs[0].Goal, F(55f + L, 0f, 16.5f), F(57f + 2f * L, 0f, 16.5f), F(57f + 2f * L, 0f, 18.5f + L), F(59f + 3f * L, 0f, 18.5f + L), beamEnd),
                    MaxRatio = 1.3f,
                    Must = { new Zone("the beam", F(40f, -0.5f, 15.8f), F(50f, 2f, 17.2f)) } });

                // ---------------------------------------------- 3. two moats
                WaterVolume water = null; float realW = -10000f;
                // The first water volume with a box collider is kept as a template for the ponds;
                // the highest water surface overlapping the moat footprint is recorded separately.
                foreach (var w in WaterVolume.Instances.ToList())
                {
                    if (w == null) continue;
                    var c = w.GetComponent<Collider>(); if (c == null) continue;
                    if (water == null && c is BoxCollider) water = w;
                    var b = c.bounds;
                    if (b.max.x < O.x + X3 || b.min.x > O.x + X3 + 42f || b.max.z < O.z || b.min.z > O.z + 34f) continue;
                    realW = Mathf.Max(realW, b.max.y);
                }
                // Real water is used only if a template exists and nearby water stays over 4 m
                // below the decks; otherwise the moats are dry ditches.
                bool realMoat = water != null && realW < Y0 - 4f;
                // Wet moats have a floor 5 m down, dry ones 1.5 m.
                float floor = realMoat ? -5f : -1.5f;
                // Islands and banks are 6 m deep so the moats have solid sides down to their
                // floors.
                Box(F(X3, -6f, 0f), F(X3 + 8f, 0f, 34f));                                  // island A
                Box(F(X3 + 8f, floor - 1f, 0f), F(X3 + 16f, floor, 34f));                   // moat A
                Box(F(X3 + 16f, -6f, 0f), F(X3 + 24f, 0f, 34f));                            // island B
                Box(F(X3 + 24f, floor - 1f, 0f), F(X3 + 34f, floor, 34f));                  // moat B
                Box(F(X3 + 34f, -6f, 0f), F(X3 + 42f, 0f, 34f));                            // far bank
                // a wall across each end of each moat
                foreach (var (x0, x1) in new[] { (X3 + 8f, X3 + 16f), (X3 + 24f, X3 + 34f) })
                {
                    // Each moat is capped at both ends by a wall reaching 0.5 m above the deck, so
                    // there is no way round its ends.
                    Box(F(x0, -6f, -0.3f), F(x1, 0.5f, 0f));
                    Box(F(x0, -6f, 34f), F(x1, 0.5f, 34.3f));
                }
                // The whole bridge crosses moat A at z 26..27.6, away from the straight line.
                Box(F(X3 + 8f, -0.4f, 26f), F(X3 + 16f, 0f, 27.6f));                        // the far bridge, whole
                // the broken bridge: a stub at each end
                float p = Mathf.Max(0.4f, (8f - gBad) * 0.5f);
                Box(F(X3 + 8f, -0.4f, 17.2f), F(X3 + 8f + p, 0f, 18.8f));
                Box(F(X3 + 16f - p, -0.4f, 17.2f), F(X3 + 16f, 0f, 18.8f));
                // a ramp out of each moat
                FefSelfTest145.Ramp(F(X3 + 9f, -3.5f, 4f), F(X3 + 16f, 0f, 4f), 1.6f, 0.4f);
                FefSelfTest145.Ramp(F(X3 + 27f, -3.5f, 6f), F(X3 + 34f, 0f, 6f), 1.6f, 0.4f);
                if (realMoat)
                {
                    // The water surface sits 1.5 m below the decks, over moat floors 5 m down.
                    FefSelfTest145.Pond(water, F(X3 + 8f, -5.5f, 0f), F(X3 + 16f, -0.5f, 34f), Y0 - 1.5f);
                    FefSelfTest145.Pond(water, F(X3 + 24f, -5.5f, 0f), F(X3 + 34f, -0.5f, 34f), Y0 - 1.5f);
                }
                Log("  moats: " + (realMoat ? "water 1.5 m under the decks, 3.5 m deep" : "DRY - " + (water == null ? "no water tile loaded to copy" : "the sea's too near") + " (ditches instead, no swim asked for)") + "; broken bridge " + (8f - 2f * p).ToString("0.00") + " m gap");

                Vector3 afterMoats = F(X3 + 20f, 0f, 18f);
                // Moat A counts as entered anywhere more than 0.7 m below the deck, so a swim or a
                // drop into it fails this leg.
                legs.Add(new Leg { Name = "3) the first moat - the far bridge (best), not the broken one, not a swim",
                    Start = beamEnd, Goal = afterMoats, Floor = Y0, Timeout = 50f, MaxRatio = 1.35f,
                    Best = Poly(beamEnd, F(X3 + 7f, 0f, 26.8f), F(X3 + 17f, 0f, 26.8f), afterMoats),
                    Must = { new Zone("the far bridge", F(X3 + 9f, -0.5f, 25.5f), F(X3 + 15f, 3f, 28.1f)) },
                    Never = { new Zone("the broken bridge", F(X3 + 8.2f, -0.5f, 16.8f), F(X3 + 15.8f, 3f, 19.2f)), new Zone("moat A", F(X3 + 8.2f, floor - 1f, 0f), F(X3 + 15.8f, -0.7f, 34f)) } });

                Vector3 afterMoat2 = F(X3 + 38f, 0f, 18f);
                // Floor is lowered to the moat bottom so going down into moat B is not scored as a
                // fall.
                legs.Add(new Leg { Name = "4) the second moat - no bridge: " + (realMoat ? "swim it and climb out at the one beach" : "down the ditch and up its one ramp"),
                    Start = afterMoats, Goal = afterMoat2, Floor = Y0 + floor - 0.5f, Timeout = 60f, MaxRatio = 1.5f, MustSwim = realMoat,
                    Best = Poly(afterMoats, F(X3 + 24f, 0f, 7f), F(X3 + 34f, 0f, 6f), afterMoat2),
                    Must = { new Zone("the beach", F(X3 + 27f, -4f, 5f), F(X3 + 34f, 1.5f, 7f)) } });

                // ---------------------------------------------- 4. the spiral tower
                Box(F(X4, -1f, 0f), F(X4 + 20f, 0f, 34f));
                // An 8 by 8 m core rising to +8; the ramps circle it 1 m out.
                Box(F(X4 + 6f, -1f, 13f), F(X4 + 14f, 8f, 21f));
                // Corners of the ramp loop, as x and z; each ramp runs from one corner to the
                // next.
                var loop = new[] { new Vector2(X4 + 5f, 12f), new Vector2(X4 + 15f, 12f), new Vector2(X4 + 15f, 22f), new Vector2(X4 + 5f, 22f) };
                // Eight ramps each rise 1 m over a 10 m side, two laps, ending back at the first
                // corner at +8.
                for (int i = 0; i < 8; i++)
                {
                    var a0 = loop[i % 4]; var b0 = loop[(i + 1) % 4];
                    FefSelfTest145.Ramp(F(a0.x, i, a0.y), F(b0.x, i + 1, b0.y), 1.6f, 0.4f);
                    // A 2 by 2 m landing at each ramp's top corner joins it to the next ramp.
                    Box(F(b0.x - 1f, i + 1 - 0.4f, b0.y - 1f), F(b0.x + 1f, i + 1, b0.y + 1f));
                }
                // A pad at the first corner at +8 bridges the ramp end onto the core's top.
                Box(F(X4 + 4f, 7.6f, 11f), F(X4 + 7f, 8f, 14f));
                Vector3 top = F(X4 + 10f, 8f, 17f);
                // The 80 m is the eight 10 m ramp sides.
                legs.Add(new Leg { Name = "5) the spiral tower - two laps of ramps to the top, 8 m up",
                    Start = afterMoat2, Goal = top, Floor = Y0, Timeout = 110f, MaxRatio = 1.3f,
                    Best = Poly(afterMoat2, F(X4 + 5f, 0f, 12f)) + 80f + Poly(F(X4 + 5f, 8f, 12f), top),
                    Must = { new Zone("the second lap", F(X4 + 6f, 5.5f, 21f), F(X4 + 14f, 8.5f, 23.2f)) } });

                // ---------------------------------------------- 5. the skywalk
                Box(F(X5, 7.6f, 16.2f), F(X5 + 8f, 8f, 17.8f));            // 1.6 m walkway at +8
                // The walkway breaks for L metres at 8 m past its start, then runs on to the
                // landing.
                Box(F(X5 + 8f + L, 7.6f, 16.2f), F(X5 + 20f, 8f, 17.8f));
                // the landing at the far end
                Box(F(X5 + 20f, 7f, 12f), F(X5 + 28f, 8f, 22f));
                // The skywalk's goal, in the middle of the landing.
                Vector3 ty = F(X5 + 24f, 8f, 17f);
                legs.Add(new Leg { Name = "6) the skywalk - a 1.6 m walkway 8 m up, a " + L.ToString("0.00") + " m gap to leap",
                    Start = top, Goal = ty, Floor = Y0 + 8f, Timeout = 40f, MinLeaps = 1,
                    Best = Poly(top, ty),
                    Must = { new Zone("past the gap", F(X5 + 8.5f + L, 7.5f, 16f), F(X5 + 19f, 10f, 18f)) } });

                // ---------------------------------------------- 6. the descent
                for (int i = 1; i <= 4; i++)
                    Box(F(X5 + 26f + 2f * i, -1f, 14f), F(X5 + 28f + 2f * i, 8f - 1.6f * i, 20f));   // 1.6 m steps, 2 m tread
                // A courtyard 3 m below the landing, north of it.
                Box(F(X5 + 20f, 4f, 22f), F(X5 + 28f, 5f, 30f));                                     // courtyard floor 3 m down
                // A walkway south from the landing at +8 to the long ramp's top.
                Box(F(X5 + 22f, 7.6f, 2f), F(X5 + 24f, 8f, 12f));
                // The long ramp descends 8 m over 20 m back west to the ground.
                FefSelfTest145.Ramp(F(X5 + 23f, 8f, 3f), F(X5 + 3f, 0f, 3f), 1.6f, 0.4f);           // long ramp back
                // the ground at the long ramp's foot
                Box(F(X5, -1f, 0f), F(X5 + 28f, 0f, 6f));
                // One ground slab from here east past the underpass, so the later sections stand
                // on it.
                Box(F(X5 + 28f, -1f, 0f), F(X7 + 30f, 0f, 34f));                                     // east bank, open all the way
                Vector3 bottom = F(X5 + 42f, 0f, 17f);
                // MaxDrop 3.5 m allows each 1.6 m step and would also allow the 3 m courtyard
                // drop, so the courtyard is caught by its Never zone instead.
                legs.Add(new Leg { Name = "7) the descent - the steps (best), not the courtyard trap, not the long ramp",
                    Start = ty, Goal = bottom, Floor = Y0, Timeout = 40f, MaxRatio = 1.4f, MaxDrop = 3.5f,
                    Best = Poly(ty, F(X5 + 37f, 0f, 17f), bottom),
                    Must = { new Zone("the steps", F(X5 + 28f, 0.5f, 14f), F(X5 + 36f, 8f, 20f)) },
                    Never = { new Zone("the courtyard", F(X5 + 20f, 4.5f, 22.2f), F(X5 + 28f, 7.5f, 30f)), new Zone("the long ramp", F(X5 + 2f, -0.5f, 1.5f), F(X5 + 21f, 9f, 4.5f)) } });

                // ---------------------------------------------- 7. the close of stone posts
                Box(F(X6, 0f, 0f), F(X6 + 10f, 2.5f, 4f));
                // Walls along both sides of the post close so it cannot be walked round.
                Box(F(X6, 0f, 29.6f), F(X6 + 10f, 2.5f, 34f));
                // The winding way: in at z 26, south to 8, north to 20, then out east.
                Vector3[] seam = new[] { F(X6 - 1f, 0f, 26f), F(X6 + 3f, 0f, 26f), F(X6 + 3f, 0f, 8f),
                                         F(X6 + 7f, 0f, 8f), F(X6 + 7f, 0f, 20f), F(X6 + 11f, 0f, 20f) };
                int posts = 0;
                // Posts 0.4 m square on a 0.8 m grid leave 0.4 m between them, too narrow to pass.
                for (float px = 0.5f; px < 9.6f; px += 0.8f)
                    for (float pz = 4.5f; pz < 29.6f; pz += 0.8f)
                    {
                        var at = F(X6 + px, 0f, pz);
                        // Posts whose centre is within 0.95 m horizontally of the winding way are
                        // left out, clearing a corridor about 1.5 m wide along it.
                        if (SegDist(at, seam) < 0.95f) continue;       // keep the winding way clear
                        Box(at + new Vector3(-0.2f, 0f, -0.2f), at + new Vector3(0.2f, 2.5f, 0.2f));
                        posts++;
                    }
                Vector3 forest = F(X6 + 13f, 0f, 17f);
                // Best follows the seam corners from the previous goal to the exit.
                var forestPath = new List<Vector3> { bottom }; forestPath.AddRange(seam); forestPath.Add(forest);
                legs.Add(new Leg { Name = "8) the post forest - " + posts + " posts 0.4 m apart, one winding way through",
                    Start = bottom, Goal = forest, Floor = Y0, Timeout = 60f, MaxRatio = 1.35f, Best = Poly(forestPath.ToArray()),
                    Must = { new Zone("the way through", F(X6 + 3.5f, -0.5f, 7f), F(X6 + 6.5f, 3f, 9f)) } });

                // ---------------------------------------------- 8. the airlock (two doors)
                bool dA = DoorWall(O, Y0, X6 + 16f, 0f, 32f, 17f, Log);
                // Wall A spans z 0..32, leaving a way round at its north end; wall B spans only z
                // 12..22.
                bool dB = DoorWall(O, Y0, X6 + 24f, 12f, 22f, 17f, Log);
                // Side walls at z 12 and 22 close the chamber between the two doors.
                Box(F(X6 + 16f, 0f, 11.85f), F(X6 + 24f, 3f, 12.15f));
                Box(F(X6 + 16f, 0f, 21.85f), F(X6 + 24f, 3f, 22.15f));
                // The goal just past the second door.
                Vector3 afterAir = F(X6 + 27f, 0f, 17f);
                // MinDoors counts only the doors actually placed.
                legs.Add(new Leg { Name = "9) the airlock - " + (dA && dB ? "two closed doors" : "two doorways (no door piece)") + " (best), not the long way round the end",
                    Start = forest, Goal = afterAir, Floor = Y0, Timeout = 45f, MinDoors = (dA ? 1 : 0) + (dB ? 1 : 0), Best = Poly(forest, afterAir),
                    Must = { new Zone("the airlock", F(X6 + 17f, -0.5f, 13f), F(X6 + 23f, 3f, 21f)) },
                    Never = { new Zone("the way round", F(X6 + 14f, -0.5f, 31f), F(X6 + 18f, 3f, 34f)) } });

                // ---------------------------------------------- 9. the two low tunnels
                Box(F(X6 + 30f, 0f, 2f), F(X6 + 38f, 3f, 8f));
                // Three solid blocks leave open gaps at z 8..10 and 16..18, and free ground at z
                // 0..2 and 32..34 at the ends.
                Box(F(X6 + 30f, 0f, 10f), F(X6 + 38f, 3f, 16f));
                Box(F(X6 + 30f, 0f, 18f), F(X6 + 38f, 3f, 32f));
                // Roofs make the z 8..10 gap a tunnel 2.4 m high and the z 16..18 gap one 1.4 m
                // high.
                Box(F(X6 + 30f, 2.4f, 8f), F(X6 + 38f, 3f, 10f));                                   // the 2.4 m tunnel: taller
                Box(F(X6 + 30f, 1.4f, 16f), F(X6 + 38f, 3f, 18f));                                  // the 1.4 m tunnel: a crawl
                Vector3 afterTun = F(X6 + 41f, 0f, 17f);
                // The crawl's Never zone is only 1.3 m high, below its roof, so only passing
                // inside it counts.
                legs.Add(new Leg { Name = "10) the low tunnels - the 2.4 m one (best), not the 1.4 m crawl, not round the ends",
                    Start = afterAir, Goal = afterTun, Floor = Y0, Timeout = 45f, MaxRatio = 1.3f,
                    Best = Poly(afterAir, F(X6 + 30f, 0f, 9f), F(X6 + 38f, 0f, 9f), afterTun),
                    Must = { new Zone("the tall tunnel", F(X6 + 31f, -0.5f, 8.2f), F(X6 + 37f, 2.2f, 9.8f)) },
                    Never = { new Zone("the crawl", F(X6 + 30.5f, -0.5f, 16f), F(X6 + 37.5f, 1.3f, 18f)),
                              new Zone("round the south end", F(X6 + 30f, -0.5f, 0f), F(X6 + 38f, 3f, 2f)), new Zone("round the north end", F(X6 + 30f, -0.5f, 32f), F(X6 + 38f, 3f, 34f)) } });

                // ---------------------------------------------- 10. the underpass
                Box(F(X7 + 12f, 2.6f, 2f), F(X7 + 14f, 3f, 33f));                                   // the bridge
                // A spur from the bridge east to the platform at +3.
                Box(F(X7 + 14f, 2.6f, 16f), F(X7 + 22f, 3f, 18f));
                // The goal platform, 3 m high, reached only from the spur.
                Box(F(X7 + 22f, -1f, 13f), F(X7 + 28f, 3f, 21f));
                // The only way up: a ramp from the ground at the north end to the bridge's north
                // end.
                FefSelfTest145.Ramp(F(X7 + 26f, 0f, 32f), F(X7 + 14f, 3f, 32f), 1.6f, 0.4f);       // up, out
                // The decoy rises only 1.5 m and stops short of the platform's south edge.
                FefSelfTest145.Ramp(F(X7 + 25f, 0f, 4f), F(X7 + 25f, 1.5f, 12.9f), 1.4f, 0.4f);    // a dead end
                // Goal on top of the platform.
                Vector3 under = F(X7 + 25f, 3f, 17f);
                // Best goes north past the bridge, up the ramp, south along the bridge and east
                // along the spur.
                legs.Add(new Leg { Name = "11) the underpass - under the bridge, up the ramp, back over it (not the decoy ramp)",
                    Start = afterTun, Goal = under, Floor = Y0, Timeout = 90f, MaxRatio = 1.3f,
                    Best = Poly(afterTun, F(X7 + 27f, 0f, 32f), F(X7 + 13f, 3f, 32f), F(X7 + 13f, 3f, 17f), under),
                    Must = { new Zone("the ramp", F(X7 + 15f, 0.5f, 31f), F(X7 + 25f, 4.5f, 33f)), new Zone("over the bridge", F(X7 + 12f, 2.5f, 18.5f), F(X7 + 14f, 5f, 30f)) },
                    Never = { new Zone("the decoy ramp", F(X7 + 24f, 0.6f, 5f), F(X7 + 26f, 3f, 12.9f)) } });

                // ---------------------------------------------- 11. the way home (one long go)
                Vector3 park = F(X7 + 5f, 0f, 25f);
                // The way back: off the platform, to the park spot, then west through the tall
                // tunnel, the airlock and the forest.
                var homePath = new List<Vector3> { under, F(X7 + 22f, 0f, 22f), park, afterTun, F(X6 + 38f, 0f, 9f), F(X6 + 30f, 0f, 9f), afterAir, forest };
                // The forest's seam is walked in reverse order.
                for (int i = seam.Length - 1; i >= 0; i--) homePath.Add(seam[i]);
                homePath.Add(bottom);
                // Start and Goal are the same point; the player then moves through each stop in
                // Moves, so the arrival that ends the leg is at the last stop.
                legs.Add(new Leg { Name = "12) follow me home - back through the tunnels, the airlock and the post forest",
                    Start = under, Goal = under, Floor = Y0, Timeout = 220f, MaxRatio = 1.5f, MaxDrop = 4.2f,
                    Moves = new[] { park, afterAir, forest, bottom },   // you walk on to each in turn
                    MinDoors = (dA ? 1 : 0) + (dB ? 1 : 0), Best = Poly(homePath.ToArray()),
                    Must = { new Zone("the airlock", F(X6 + 17f, -0.5f, 13f), F(X6 + 23f, 3f, 21f)),
                             new Zone("the forest's way through", F(X6 + 3.5f, -0.5f, 7f), F(X6 + 6.5f, 3f, 9f)) },
                    Never = { new Zone("the crawl", F(X6 + 30.5f, -0.5f, 16f), F(X6 + 37.5f, 1.3f, 18f)) } });

                // ---------------------------------------------- 12. the long call (stretch)
                Vector3 far = F(X3 + 4f, 0f, 18f);   // on the near side of the first moat
                // Teleport puts the companion back at the labyrinth's door; Best adds the first
                // two legs and the step from the beam's end to the goal.
                legs.Add(new Leg { Name = "13) the long call (stretch) - from the labyrinth's door over the high wire to you, ~" +
                        Utils.DistanceXZ(legs[0].Start, far).ToString("0") + " m in one go",
                    Start = legs[0].Start, Goal = far, Floor = Y0, Timeout = 240f, MaxRatio = 1.6f, Teleport = true, MinLeaps = 3,
                    Best = legs[0].Best + legs[1].Best + Poly(beamEnd, far),
                    Must = { new Zone("the beam", F(40f, -0.5f, 15.8f), F(50f, 2f, 17.2f)) } });

                // Syncs once after building so every collider is in place before the legs start.
                Physics.SyncTransforms();
                // The course ends at the east bank's far end, plus 7 m west of the origin for the
                // door pad.
                float bigX = X7 + 30f + 7f;
                // The sum takes the first twelve legs, leaving out the thirteenth, which repeats
                // the first two.
                Log("  " + (FefSelfTest145.s_built.Count - boxesBefore) + " boxes, " + FefSelfTest145.s_pieces.Count + " doors, " + legs.Count + " legs; the course is " + bigX.ToString("0") +
                    " m long, " + legs.Take(12).Sum(x => x.Best).ToString("0") + " m of best ways (leapable gaps " + gLeap.ToString("0.00") + " m, broken ones " + gBad.ToString("0.00") + " m)");
            }, 2f);

            // In walk mode the course is left for the player to walk, and the legs list passed
            // below is empty.
            if (walk)
            {
                yield return Step("mazewalk: you at the labyrinth's door, the companion with you", () =>
                {
                    FefSelfTest145.PutPlayer(player, F(-5f, 0f, 16.5f));
                    // The companion is set down 2.5 m beside the player with its plan cleared.
                    h.Nav.ResetCounters(); h.Nav.Clear(); h.TeleportTo(F(-5.5f, 0f, 14.5f));
                    Log("  the course stands for 30 minutes - walk it east and the companion follows; where it is goes in the log every minute");
                    Log("  sections start at x 0 (labyrinth), 39 (high wire), " + X3.ToString("0") + " (moats), " + X4.ToString("0") + " (tower), " + X5.ToString("0") + " (skywalk, descent), " + X6.ToString("0") + " (posts, airlock, tunnels), " + X7.ToString("0") + " (underpass)");
                }, 1f);
                // Thirty steps, each given 60 as its last argument, log where the player and
                // companion are and what the navigator last did.
                for (int i = 1; i <= 30; i++)
                {
                    yield return Step("mazewalk: minute " + i, () =>
                    {
                        // Trees are cleared around the player each minute as well.
                        ClearTrees(player.transform.position, new Vector3(60f, 30f, 60f));
                        if (h == null || h.View == null || !h.View.IsValid()) { Log("  the companion's gone"); return; }
                        var st = h.Nav;
                        Vector3 cp = h.transform.position;
                        Log("  you at " + L0(player.transform.position) + ", it at " + L0(cp) + " (" + Vector3.Distance(cp, player.transform.position).ToString("0") + " m off); mode " + st.Mode +
                            ", plans " + st.Plans + ", leaps " + st.Leaps + ", doors " + st.DoorsOpened + ", falls " + st.Falls + ", teleports " + st.Teleports + ", kinds " + st.Kinds() + ", last: " + st.LastNote);
                    }, 60f);
                }
            }
            var sc = new Score();
            // Walk mode passes an empty list, so RunLegs yields nothing.
            foreach (object W in RunLegs("v151", player, () => h, walk ? new List<Leg>() : legs, L0, Step, Log, sc)) yield return W;

            yield return Step("v151 score and cleanup", () =>
            {
                // The score line is written only when legs were run.
                if (!walk) Log("  grand maze: " + sc.Passed + " of " + sc.Ran + " legs solved the best way; walked " + sc.Walked.ToString("0") + " m, " + sc.Time.ToString("0") + " s on the legs it finished");
                // Every companion quits and the roster is emptied again, then the course boxes are
                // removed.
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // The player is sent to a fixed spot near the origin at a height from SafeY, since
                // the decks it stood on are now gone.
                Vector3 pk = new Vector3(-11f, 0f, -10f); pk.y = FefSelfTest145.SafeY(pk);
                player.TeleportTo(pk, Quaternion.identity, true);
            }, 2f);
        }
    }
}
