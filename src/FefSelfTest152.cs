/*
 * Runs a scripted self-test that builds four mazes high above the terrain, sends a hired companion
 * along five routes through them and logs how close it came to the shortest way. Steps yields its
 * stages in a fixed order: clear old companions and course pieces, pick a height and spawn a
 * companion, set it to follow, build every maze and record one Leg per route, hand the legs to
 * FefSelfTest151.RunLegs, then score and tidy up. The stages share captured locals, with Y0 and
 * reach set early and read later, so their order cannot change. Maze holds a wall grid that is
 * carved, searched and then turned into boxes, and each route's best length is computed from the
 * same grid that gets built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

// ===================== v152 self-test: deep labyrinths ================

public static class FefSelfTest152
{
    /// <summary>
    /// Forwards every check in this test to FefSelfTest151.E, so failures are reported the same way
    /// as in that test.
    /// </summary>
    static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

    /// <summary>
    /// Wraps Steps in the non-generic IEnumerator the caller expects, passing each yielded object
    /// through unchanged.
    /// </summary>
    public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object x in Steps(player, Step, Log)) yield return x;
    }

    /// <summary>
    /// Local functions and lambdas below capture h, Y0, reach and legs, so a value set in one Step
    /// is what later Steps and RunLegs read.
    /// </summary>
    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        FefHireling h = null;
        // Site origin in world space; all geometry is given relative to it and mapped back by P,
        // which adds O in x and z and the site height Y0 in y.
        var O = new Vector3(-21f, 0f, 60f);
        float Y0 = 0f, reach = 3f;
        var legs = new List<FefSelfTest151.Leg>();
        // P reads Y0 when it is called, not when it is declared, so it must not be used before the
        // clean-slate step has set Y0.
        Vector3 P(float x, float y, float z) => new(O.x + x, Y0 + y, O.z + z);
        // The inverse of P for logging, giving a world point as site-relative metres with one
        // decimal.
        string S(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " +
            (p.z - O.z).ToString("0.0") + ")";
        yield return Step("v152 start", () => Log("  the deep labyrinths: a 51 m maze, a two-storey maze (up and down), a leap lattice, a maze of doors"), 0.3f);

        yield return Step("v152 clean slate, the site, a companion", () =>
        {
            foreach (FefHireling q in FefHire.Mine(player).ToList()) q.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // Samples the ground on a 4 m grid over the whole site span (x -12..200, z -6..58) and
            // keeps the highest value seen.
            float ground = -10000f;
            for (float x = -12f; x <= 200f; x += 4f)
                for (float z = -6f; z <= 58f; z += 4f)
                {
                    float wx = O.x + x, wz = O.z + z;
                    float g = ZoneSystem.instance.GetGroundHeight(new Vector3(wx, 0, wz));
                    // The world generator's height is added only when it is available, and any
                    // exception from it is ignored, leaving the ZoneSystem value.
                    try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(wx, wz)); } catch { }
                    ground = Mathf.Max(ground, g);
                }
            // The course floats at least 12 m above both the highest sampled ground and the water,
            // rounded up to a whole metre; for example, ground 30.4 gives Y0 = 43.
            Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 12f);
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
            catch { FefSelfTest145.s_mat = null; }
            // The box spans x -7..0 and z 22.5..28.5, meeting the entry side of maze A at the row
            // it opens on.
            FefSelfTest145.Box(P(-7f, -1f, 22.5f), P(0f, 0f, 28.5f)); // a step to the start
            // Pushes the new collider into the physics scene before the player is placed on it.
            Physics.SyncTransforms();
            FefSelfTest145.PutPlayer(player, P(-5f, 0f, 25.5f));
            Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (Y0 - ground).ToString("0") + " m over the highest ground");
            string r = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
            // The spawn command only counts as a success when its reply contains "joins you".
            E(r.Contains("joins you"), "spawn failed: " + r);
        }, 2f);

        yield return Step("v152 the companion: passive, close follow", () =>
        {
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            // The companion is made passive and kept moving, with a 1-3 m follow distance, so it
            // trails the player closely through the mazes.
            var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f; h.SaveSettings(s);
            var jc = h.Job.Copy(); jc.Job = HireJob.Follow; h.SaveJob(jc);
            // The companion's jump reach sizes the gaps of the leap lattice further down.
            reach = FefCompanionNav.JumpReach(h.Hum);
            Log("  planner reach " + reach.ToString("0.00") + " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
        }, 0.5f);

        yield return Step("v152 build the labyrinths", () =>
        {
            // The number of boxes before building, so the summary at the end counts only the boxes
            // this step added.
            int built0 = FefSelfTest145.s_built.Count;

            // ---- A) the 51 m labyrinth: a 17x17 maze with eight loops ----
            const int N = 17, EntryJ = 8; const float C = 3f;
            // 17 cells of 3 m give a 51 m square; the maze opens west and east at row EntryJ = 8.
            var A = new Maze(N);
            var rngA = new System.Random(1521);
            A.Carve(rngA, 0, EntryJ);
            A.Loops(rngA, 8);
            // Number of cells on the shortest way from the west entry cell to the east exit cell,
            // with the start counted as 1.
            int bestCells = A.Bfs(0, EntryJ, out _)[N - 1, EntryJ];
            // ---- the floor and the exit runway ----
            FefSelfTest145.Box(P(0f, -1f, 0f), P(N * C, 0, N * C));
            // Exit runway, 6 m long and 6 m wide, centred on row 8 (z 22.5..28.5) just past the
            // east wall.
            FefSelfTest145.Box(P(N * C, -1f, EntryJ * C - C / 2f), P(N * C + 6f, 0, EntryJ * C + C + C / 2f));
            int runs = A.Build(P, 0, 0, 0f, C, 2.5f, EntryJ, EntryJ, null);
            // Cell centres are 3 m apart, and start and goal each lie 4.5 m beyond the nearest
            // row-8 cell centre (3 m outside the wall plus half a cell); 40 cells gives 9 + 39*3 =
            // 126 m.
            float bestA = 9f + (bestCells - 1) * C;
            Log("  A) the great labyrinth: " + N + " x " + N + " cells, " + runs
                + " wall runs, the shortest way " + bestCells + " cells (" + bestA.ToString("0") + " m)");
            legs.Add(new FefSelfTest151.Leg
            {
                Name = "A) the great labyrinth - 51 m across, wider than the planner sees",
                Start = P(-3f, 0, C * EntryJ + C / 2f), Goal = P(N * C + 3f, 0, C * EntryJ + C / 2f),
                Best = bestA, MaxRatio = 1.40f, Floor = Y0, Timeout = 200f, Teleport = true
            });

            // ---- B) the two-storey labyrinth: a 9x9 maze per floor, joined by stairs at two cells ----
            const int n = 9, mid = n / 2;
            const float bx = 66f;
            // Each stair climbs eastwards from bottom cell (bi, bj) over cell bi+1 and lands on
            // top cell (bi+2, bj).
            var bridges = new (int, int)[] { (5, 1), (1, 6) };
            var bottom = new Maze(n); var top = new Maze(n);
            // Marked before carving so neither maze routes through them: the bottom cell under the
            // stair's upper half, and the two top cells left open as the stairwell.
            foreach (var (bi, bj) in bridges) { bottom.Off[bi + 1, bj] = true; top.Off[bi, bj] = true; top.Off[bi + 1, bj] = true; }
            var rngB = new System.Random(1522);
            // Both floors draw from the same generator, so the top maze's layout depends on how
            // many numbers the bottom maze consumed.
            bottom.Carve(rngB, 0, mid); bottom.Loops(rngB, 3);
            top.Carve(rngB, n - 1, mid); top.Loops(rngB, 3);
            // Clears the walls inside each stair's footprint so Build raises no wall across the
            // stair run on either storey.
            foreach (var (bi, bj) in bridges) { bottom.East[bi, bj] = false; top.East[bi, bj] = false; top.East[bi + 1, bj] = false; }
            // the shortest bottom->top way, by uniform-cost search over the walls and the two stairs
            int floorCells = n * n;
            // Nodes are numbered floor offset (0 bottom, floorCells top) + j*n + i; the search
            // starts at bottom cell (0, mid).
            var dist = new float[2 * floorCells]; var done = new bool[2 * floorCells];
            for (int k = 0; k < dist.Length; k++) dist[k] = float.MaxValue;
            dist[mid * n] = 0f;
            // Dijkstra by linear scan: each pass settles the cheapest unsettled node and stops
            // early once nothing reachable is left.
            for (int pass = 0; pass < dist.Length; pass++)
            {
                int best = -1; float bd = float.MaxValue;
                for (int k = 0; k < dist.Length; k++) if (!done[k] && dist[k] < bd) { bd = dist[k]; best = k; }
                if (best < 0) break;
                done[best] = true;
                bool up = best >= floorCells; int c = best % floorCells, ci = c % n, cj = c / n;
                Maze mz = up ? top : bottom;
                // Off cells are never expanded; on the bottom floor, moves into a stair's (bi+1,
                // bj) cell are not taken.
                if (!mz.Off[ci, cj])
                    foreach (var (ni, nj) in mz.Next(ci, cj))
                        if (up || !bridges.Any(t => t.Item1 + 1 == ni && t.Item2 == nj))
                        {
                            int to = (up ? floorCells : 0) + nj * n + ni;
                            float w2 = dist[best] + C;
                            if (w2 < dist[to]) dist[to] = w2;
                        }
                if (!up)
                    foreach (var (bi, bj) in bridges)
                        if (bi == ci && bj == cj)
                        {
                            // The stair edge goes from bottom (bi, bj) to top (bi+2, bj) and costs
                            // sqrt(6² + 4.5²) = 7.5 m.
                            int to = floorCells + bj * n + bi + 2; float up2 = Mathf.Sqrt(6f * 6f + 4.5f * 4.5f); // the stair: 6 m along, 4.5 m up
                            if (dist[best] + up2 < dist[to]) dist[to] = dist[best] + up2;
                        }
            }
            // The goal is the top floor's east cell in row mid, the one facing the upper door.
            float gotTop = dist[floorCells + mid * n + (n - 1)];
            E(gotTop < float.MaxValue, "the two-storey labyrinth has no way through (seed)");
            // Both runways add 4.5 m from cell centre to the start or goal point.
            float best2 = gotTop + 9f; // + the two entry/exit runways
            // build: bottom floor, the lower-storey walls, the upper floor, upper walls
            FefSelfTest145.Box(P(bx, -1f, 0f), P(bx + n * C, 0, n * C));                                        // the bottom floor
            FefSelfTest145.Box(P(bx - 6f, -1f, mid * C - C / 2f), P(bx, 0, mid * C + C + C / 2f));              // entry runway off the bottom floor
            // West door at row 4 (= mid); the east boundary is passed -1, which matches no row, so
            // it stays closed on the lower storey.
            int rB = bottom.Build(P, bx, 0, 0f, C, 2.5f, 4, -1, null);                                          // the lower storey's walls
            // Each row of the upper floor is laid as merged 0.3 m slabs (4.2 to 4.5 m) over the
            // runs of cells that are not Off.
            for (int j = 0; j < n; j++)   // the upper floor, open over the stairwells
            {
                for (int i2 = 0; i2 < n; i2++)
                {
                    if (top.Off[i2, j]) continue;
                    // Leaves i2 on the next Off cell or at n, and the outer loop's increment then
                    // steps past that Off cell.
                    int s2 = i2; for (; i2 < n && !top.Off[i2, j]; i2++) { }
                    FefSelfTest145.Box(P(bx + s2 * C, 4.2f, j * C), P(bx + i2 * C, 4.5f, j * C + C));
                }
            }
            rB += top.Build(P, bx, 0, 4.5f, C, 2.5f, -1, 4, null);                                              // the upper storey's walls (door at the far end)
            FefSelfTest145.Box(P(bx + n * C, 3.5f, mid * C - C / 2f), P(bx + n * C + 6f, 4.5f, mid * C + C + C / 2f)); // the exit deck past the upper door
            // Step s rises to 0.9*s m, so the fifth reaches 4.5 m at (bi+2)*C, the edge of the
            // landing cell; the 0.15 m margins keep the treads clear of the 0.3 m walls.
            foreach (var (bi, bj) in bridges)
                for (int s = 1; s <= 5; s++)   // the stair: 5 steps of 1.2 m by 0.9 m
                    FefSelfTest145.Box(P(bx + bi * C + (s - 1) * 1.2f, 0f, bj * C + 0.15f),
                        P(bx + bi * C + s * 1.2f, 0.9f * s, bj * C + C - 0.15f));
            Physics.SyncTransforms();
            // ---- per-step probe: are the 0.9 m treads within the companion's jump reach ----
            foreach (var (bi, bj) in bridges)
                for (int s = 1; s <= 4; s++)
                    foreach (float off in new[] { 0f, -0.5f, 0.5f })
                    {
                        // Each probe jumps from 0.45 m before the riser of step s+1 to 0.45 m past
                        // it, along the stair's centre line and 0.5 m to either side.
                        float cx = bx + bi * C + s * 1.2f, cz = bj * C + C / 2f + off;
                        Log("    stair (" + bi + ", " + bj + ") step " + s + " to " + (s + 1) + (off == 0f ? " mid" : off < 0f ? " -0.5" : " +0.5")
                            + ": " + FefCompanionNav.ProbeJumpUp(h, P(cx - 0.45f, 0.9f * s, cz), P(cx + 0.45f, 0.9f * (s + 1), cz)));
                    }
            var startB = P(bx - 3f, 0f, n * C / 2f);              // on the entry runway
            var exitB = P(bx + n * C + 3f, 4.5f, n * C / 2f);     // on the exit deck past the upper door
            Log("  B) the two-storey labyrinth: two " + n + " x " + n + " floors " + 4.5f.ToString("0.0") + " m apart, " + rB
                + " wall runs, stairs at " + string.Join(", ", bridges.Select(b => "(" + b.Item1 + ", " + b.Item2 + ")")) + ", the best way " + best2.ToString("0") + " m");
            legs.Add(new FefSelfTest151.Leg
            {
                Name = "B) the two-storey labyrinth - up through the floor to you", Start = startB, Goal = exitB,
                Best = best2, MaxRatio = 1.45f, Floor = Y0, Timeout = 150f, MaxDrop = 2f
            });
            // The same route in reverse, with a larger MaxDrop allowed on the way down.
            legs.Add(new FefSelfTest151.Leg
            {
                Name = "C) ...and back down to the bottom floor's door", Start = exitB, Goal = startB,
                Best = best2, MaxRatio = 1.45f, Floor = Y0, Timeout = 150f, MaxDrop = 3.5f
            });

            // ---- D) the leap lattice: 2 m stones, gaps of 60% of the jump reach ----
            float L = Mathf.Clamp(Mathf.Round(reach * 0.60f * 4f) / 4f, 1.25f, 3.50f);
            float itvl = 2f + L;
            var cells = new bool[6, 6];
            for (int a = 0; a < 6; a++) for (int b = 0; b < 6; b++) cells[a, b] = true;
            // Depth-first flood over the stones still present, true when the exit stone (5, 3) can
            // be reached from the entry stone (0, 2).
            bool Connected()
            {
                var seen = new bool[6, 6];
                var st = new Stack<(int, int)>(); st.Push((0, 2)); seen[0, 2] = true;
                while (st.Count > 0)
                {
                    var (a, b) = st.Pop();
                    if (a == 5 && b == 3) return true;
                    foreach (var (na, nb) in new[] { (a + 1, b), (a - 1, b), (a, b + 1), (a, b - 1) })
                        if (na >= 0 && nb >= 0 && na < 6 && nb < 6 && cells[na, nb] && !seen[na, nb]) { seen[na, nb] = true; st.Push((na, nb)); }
                }
                return false;
            }
            var rngD = new System.Random(1524);
            {
                var cand = new List<(int, int)>();
                // Every stone but entry and exit is shuffled (Fisher-Yates) and tried for removal;
                // a removal is kept only if the lattice stays connected, with at most 12 taken
                // away.
                for (int a = 0; a < 6; a++) for (int b = 0; b < 6; b++) if ((a, b) != (0, 2) && (a, b) != (5, 3)) cand.Add((a, b));
                for (int a = cand.Count - 1; a > 0; a--) { int b = rngD.Next(a + 1); (cand[a], cand[b]) = (cand[b], cand[a]); }
                int removed = 0;
                foreach (var (a, b) in cand)
                {
                    if (removed >= 12) break; cells[a, b] = false;
                    if (Connected()) removed++; else cells[a, b] = true;
                }
            }
            // Breadth-first move counts from the entry stone (0 at start, -1 unreached); bestD is
            // the fewest stone-to-stone leaps.
            var dD = new int[6, 6]; for (int a = 0; a < 6; a++) for (int b = 0; b < 6; b++) dD[a, b] = -1;
            {
                var q = new Queue<(int, int)>(); q.Enqueue((0, 2)); dD[0, 2] = 0;
                while (q.Count > 0)
                {
                    var (a, b) = q.Dequeue();
                    foreach (var (na, nb) in new[] { (a + 1, b), (a - 1, b), (a, b + 1), (a, b - 1) })
                        if (na >= 0 && nb >= 0 && na < 6 && nb < 6 && cells[na, nb] && dD[na, nb] < 0) { dD[na, nb] = dD[a, b] + 1; q.Enqueue((na, nb)); }
                }
            }
            int bestD = dD[5, 3];
            int stones = 0;
            for (int a = 0; a < 6; a++)
                for (int b = 0; b < 6; b++)
                    if (cells[a, b])
                    {
                        // Inner stones get a top at -0.3, 0 or +0.3 m, while entry and exit stay
                        // level with the runways; these draws come after the shuffle, so
                        // reordering them changes the course.
                        float dip = (a == 0 && b == 2) || (a == 5 && b == 3) ? 0f : (rngD.Next(3) - 1) * 0.30f;
                        FefSelfTest145.Box(P(107f + a * itvl, -0.6f, b * itvl), P(107f + a * itvl + 2f, dip, b * itvl + 2f));
                        stones++;
                    }
            // A 4 m wide runway centred on row 2, ending a gap of L before the first stone.
            FefSelfTest145.Box(P(107f - L - 5f, -1f, 2f * itvl - 1f), P(107f - L, 0, 2f * itvl + 3f)); // a level runway before the first stone
            float bridgeA = 107f + 5f * itvl + L + 2f; // a runway after the last stone
            FefSelfTest145.Box(P(bridgeA, -1f, 3f * itvl - 1f), P(bridgeA + 5f, 0, 3f * itvl + 3f));
            var startD = P(107f - L - 2.5f, 0f, 2f * itvl + 1f);
            var exitD = P(bridgeA + 2.5f, 0f, 3f * itvl + 1f);
            // Each runway start or goal sits L + 3.5 m (2.5 + L + 1) from its stone's centre; for
            // L = 1.75, itvl = 3.75 and bestD = 8, that is 2*5.25 + 8*3.75 = 40.5 m over 10 leaps.
            float bestDe = 2f * (L + 3.5f) + bestD * itvl;
            Log("  D) the leap lattice: " + stones + " stones of " + 6 * 6 + " (" + L.ToString("0.00") + " m gaps), the fewest leaps " + (bestD + 2) + " (" + bestDe.ToString("0") + " m)");
            legs.Add(new FefSelfTest151.Leg
            {
                Name = "D) the leap lattice - a maze of " + L.ToString("0.00") + " m leaps between 2 m stones",
                Start = startD, Goal = exitD, Best = bestDe, MaxRatio = 1.45f, Floor = Y0 - 0.3f, Timeout = 120f,
                Teleport = true, MinLeaps = bestD + 2, MaxDrop = 2.2f
            });

            // ---- E) the door labyrinth: a 9x9 maze with doors in four of its walls ----
            const float edge = 3f;          // the cell size
            // Starts 15 m past a full sixth stone interval, well clear of the lattice's exit
            // runway.
            float D3 = 107f + 6f * itvl + L + 15f;
            var E3 = new Maze(n);
            var rngE = new System.Random(1525);
            // A perfect maze with no extra loops, so every opened wall creates the only shortcut
            // it offers.
            E3.Carve(rngE, 0, mid);
            var cellsE = new List<(int, int, int)>();
            int base3 = E3.Bfs(0, mid, out _)[n - 1, mid];
            // For each standing inner east wall, it measures how many cells opening that wall
            // alone would cut from the shortest way, then puts the wall back.
            for (int i = 1; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (E3.East[i - 1, j])
                    {
                        E3.East[i - 1, j] = false;
                        int without = E3.Bfs(0, mid, out _)[n - 1, mid];
                        E3.East[i - 1, j] = true;
                        cellsE.Add((i, j, base3 - without));
                    }
            // the three walls whose opening shortens the way most, plus one more at random
            var doors = cellsE.OrderByDescending(c => c.Item3).Take(3).ToList();
            var trap = cellsE.Where(c => !doors.Contains(c)).ToList();
            if (trap.Count > 0) doors.Add(trap[rngE.Next(trap.Count)]);
            var doorCells = new HashSet<(int, int)>();
            // Door walls are opened in the grid so the search can pass them, and passed as skip so
            // Build leaves a gap for each one.
            foreach (var (i, j, _) in doors) { E3.East[i - 1, j] = false; doorCells.Add((i, j)); } // dig the doorways, then build walls without them
            var ways = E3.Bfs(0, mid, out var prevE);
            int pathPass = ways[n - 1, mid], metDoors = 0;
            // Walks the predecessor chain back from the exit to the start (whose predecessor is
            // -1) and counts east-west moves that cross a door line, keyed by the eastern cell.
            for (var c = (n - 1, mid); prevE[c.Item1, c.Item2].Item1 >= 0; c = prevE[c.Item1, c.Item2])
            {
                var p = prevE[c.Item1, c.Item2];
                if (p.Item2 == c.Item2 && doorCells.Contains((Mathf.Max(p.Item1, c.Item1), c.Item2))) metDoors++;
            }
            FefSelfTest145.Box(P(D3, -1f, 0f), P(D3 + n * edge, 0, n * edge));
            // Entry and exit runways are 6 m (two cells) long and centred on row mid.
            FefSelfTest145.Box(P(D3 - 2f * edge, -1f, mid * edge - edge / 2f), P(D3, 0, mid * edge + edge + edge / 2f));
            FefSelfTest145.Box(P(D3 + n * edge, -1f, mid * edge - edge / 2f), P(D3 + n * edge + 2f * edge, 0, mid * edge + edge + edge / 2f));
            int run = E3.Build(P, D3, 0, 0f, edge, 2.5f, mid, mid, doorCells);
            int real = 0;
            foreach (var (i, j, _) in doors)
                if (FefSelfTest151.DoorWall(O, Y0, D3 + i * edge, j * edge - 0.15f, j * edge + edge + 0.15f, j * edge + edge / 2f, Log)) real++;
            // As in A, the start and goal each lie 4.5 m outside the end cell centres, and the
            // cells on the way are 3 m apart.
            float bestE = 9f + (pathPass - 1) * edge;
            Log("  E) the door labyrinth: " + run + " wall runs, " + doors.Count + " doors (" + real + " real) that cut the way by "
                + string.Join(", ", doors.Select(dr => dr.Item3 + " cells")) + "; " + base3 + " cells without them, " + pathPass + " with (" + metDoors + " doors on the way, "
                + (9f + (pathPass - 1) * edge).ToString("0") + " m)");
            legs.Add(new FefSelfTest151.Leg
            {
                Name = "E) the door labyrinth - " + metDoors + " closed doors on the shortest way",
                Start = P(D3 - edge, 0, edge * mid + edge / 2f), Goal = P(D3 + n * edge + edge, 0, edge * mid + edge / 2f),
                Best = bestE, MaxRatio = 1.40f, Floor = Y0, Timeout = 120f, Teleport = true,
                MinDoors = real == doors.Count ? metDoors : 0     // only when every planned door was built
            });

            Physics.SyncTransforms();
            // Logs the planner's result for every leg, tagged with the first two characters of its
            // name, for example "A)".
            foreach (var leg in legs) Log("    plan " + leg.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, leg.Start, leg.Goal));
            Log("  " + (FefSelfTest145.s_built.Count - built0) + " boxes, " + FefSelfTest145.s_pieces.Count + " doors, " + legs.Count + " legs, "
                + legs.Sum(x => x.Best).ToString("0") + " m of best ways");
        }, 2f);

        // RunLegs fills this score; the companion goes in as a lambda so it is read when each leg
        // runs.
        var score = new FefSelfTest151.Score();
        foreach (object x in FefSelfTest151.RunLegs("v152", player, () => h, legs, S, Step, Log, score)) yield return x;

        yield return Step("v152 score and cleanup", () =>
        {
            Log("  deep labyrinths: " + score.Passed + " of " + score.Ran + " legs solved the best way; walked " + score.Walked.ToString("0")
                + " m, " + score.Time.ToString("0") + " s on the legs it finished");
            foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // Home height comes from SafeY before the teleport.
            Vector3 home = new(-11f, 0, -10f); home.y = FefSelfTest145.SafeY(home);
            player.TeleportTo(home, Quaternion.identity, true);
        }, 2f);

    }

    // ---- a square grid maze: East[i, j] is the wall east of cell (i, j), North[i, j] the wall north of it ----
    internal class Maze
    {
        /// <summary>
        /// East[i, j] is the wall between (i, j) and (i+1, j), and North[i, j] the one between (i,
        /// j) and (i, j+1); entries for i or j = N-1 are never read.
        /// </summary>
        public readonly int N;
        public readonly bool[,] East;
        public readonly bool[,] North;
        /// <summary>
        /// Off cells are treated as outside the maze: never carved into, never passed by Next, and
        /// never given loop openings.
        /// </summary>
        public readonly bool[,] Off;

        /// <summary>
        /// Starts with every wall standing and no cell off.
        /// </summary>
        public Maze(int n)
        {
            N = n;
            East = new bool[n, n];
            North = new bool[n, n];
            Off = new bool[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) { East[i, j] = true; North[i, j] = true; }
        }

        // a perfect maze by depth-first carving from (si, sj), around the cells that are off
        public void Carve(System.Random rng, int si, int sj)
        {
            // Recursive backtracker: codes 0-3 mean east, west, north and south. Each move knocks
            // down one wall into an unseen cell, so the reachable cells form a tree; cells cut off
            // by Off cells keep all their walls.
            var seen = new bool[N, N];
            var stack = new Stack<(int, int)>();
            stack.Push((si, sj)); seen[si, sj] = true;
            var dirs = new List<int>();
            while (stack.Count > 0)
            {
                var (i, j) = stack.Peek();
                dirs.Clear();
                if (i + 1 < N && !seen[i + 1, j] && !Off[i + 1, j]) dirs.Add(0);
                if (i > 0 && !seen[i - 1, j] && !Off[i - 1, j]) dirs.Add(1);
                if (j + 1 < N && !seen[i, j + 1] && !Off[i, j + 1]) dirs.Add(2);
                if (j > 0 && !seen[i, j - 1] && !Off[i, j - 1]) dirs.Add(3);
                if (dirs.Count == 0) { stack.Pop(); continue; }
                int d = dirs[rng.Next(dirs.Count)];
                int ni = i, nj = j;
                if (d == 0) { East[i, j] = false; ni++; }
                else if (d == 1) { East[i - 1, j] = false; ni--; }
                else if (d == 2) { North[i, j] = false; nj++; }
                else { North[i, j - 1] = false; nj--; }
                seen[ni, nj] = true;
                stack.Push((ni, nj));
            }
        }

        // opens n more walls at random, for loops
        public void Loops(System.Random rng, int n)
        {
            // Picks i and j in 0..N-2, so walls on the last row (east) and last column (north) are
            // never chosen; after 400 tries it stops, even if fewer than n walls have opened.
            for (int opened = 0, tries = 0; opened < n && tries < 400; tries++)
            {
                int i = rng.Next(N - 1), j = rng.Next(N - 1);
                if (rng.Next(2) == 0)
                {
                    if (East[i, j] && !Off[i, j] && !Off[i + 1, j]) { East[i, j] = false; opened++; }
                }
                else if (North[i, j] && !Off[i, j] && !Off[i, j + 1]) { North[i, j] = false; opened++; }
            }
        }

        /// <summary>
        /// Yields the neighbours reachable through open walls, skipping Off cells; it does not
        /// check whether (i, j) itself is off.
        /// </summary>
        public IEnumerable<(int, int)> Next(int i, int j)
        {
            if (i + 1 < N && !East[i, j] && !Off[i + 1, j]) yield return (i + 1, j);
            if (i > 0 && !East[i - 1, j] && !Off[i - 1, j]) yield return (i - 1, j);
            if (j + 1 < N && !North[i, j] && !Off[i, j + 1]) yield return (i, j + 1);
            if (j > 0 && !North[i, j - 1] && !Off[i, j - 1]) yield return (i, j - 1);
        }

        // the cell count of the shortest way to each cell (the start counts 1, -1 unreached)
        public int[,] Bfs(int si, int sj, out (int, int)[,] prev)
        {
            // A neighbour of the start gets 2; prev holds (-1, -1) for the start and for unreached
            // cells.
            var steps = new int[N, N];
            prev = new (int, int)[N, N];
            for (int i = 0; i < N; i++)
                for (int j = 0; j < N; j++) { steps[i, j] = -1; prev[i, j] = (-1, -1); }
            var queue = new Queue<(int, int)>();
            queue.Enqueue((si, sj));
            steps[si, sj] = 1;
            while (queue.Count > 0)
            {
                var (i, j) = queue.Dequeue();
                foreach (var (ni, nj) in Next(i, j))
                    if (steps[ni, nj] < 0)
                    {
                        steps[ni, nj] = steps[i, j] + 1;
                        prev[ni, nj] = (i, j);
                        queue.Enqueue((ni, nj));
                    }
            }
            return steps;
        }

        // builds the walls as boxes, merging straight runs; returns the number of runs
        public int Build(Func<float, float, float, Vector3> W, float x0, float z0, float y0, float cell, float h, int westDoor = -1, int eastDoor = -1, HashSet<(int, int)> skip = null)
        {
            // Skip keys (k, j) remove a segment of the vertical line x = k, which matches how door
            // cells (i, j) name the wall west of cell i.
            bool Standing(int k, int j) => V(k, j, westDoor, eastDoor) && (skip == null || !skip.Contains((k, j)));
            int runs = 0;
            // Merges consecutive standing segments on each line into one box; a line with walls at
            // rows 0-3 and 5 makes two boxes.
            for (int k = 0; k <= N; k++)
            {
                int j = 0;
                while (j < N)
                {
                    if (!Standing(k, j)) { j++; continue; }
                    int from = j;
                    for (; j < N && Standing(k, j); j++) { }
                    FefSelfTest145.Box(W(x0 + k * cell - 0.15f, y0, z0 + from * cell - 0.15f), W(x0 + k * cell + 0.15f, y0 + h, z0 + j * cell + 0.15f));
                    runs++;
                }
            }
            // Horizontal lines follow the same merging, with no doors or skips, so the north and
            // south borders are always solid.
            for (int k = 0; k <= N; k++)
            {
                int i = 0;
                while (i < N)
                {
                    if (!Hz(k, i)) { i++; continue; }
                    int from = i;
                    for (; i < N && Hz(k, i); i++) { }
                    FefSelfTest145.Box(W(x0 + from * cell - 0.15f, y0, z0 + k * cell - 0.15f), W(x0 + i * cell + 0.15f, y0 + h, z0 + k * cell + 0.15f));
                    runs++;
                }
            }
            return runs;
        }

        // is there a wall on the line x = k beside row j
        public bool V(int k, int j, int westDoor, int eastDoor)
        {
            // The west and east borders stand everywhere but in their door row; -1 leaves them
            // fully closed.
            if (k == 0) return j != westDoor;
            if (k == N) return j != eastDoor;
            return East[k - 1, j];
        }

        // is there a wall on the line z = k beside column i
        bool Hz(int k, int i) => k == 0 || k == N || North[i, k - 1];
    }

}
