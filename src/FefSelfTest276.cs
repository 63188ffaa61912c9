using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // One storey up from the maze8 site: three stacked labyrinths joined by stairs,
    // and a maze of narrow (1.2 m) corridors next to them. Legs: up two floors on the
    // stacked labyrinths, and back down again; west to east through the narrow
    // labyrinth. Before the walk, each stair's jump and each leg's plan are probed
    // with the planner.
    public static class FefSelfTest276
    {
        static void E(bool ok, string what) { FefSelfTest151.E(ok, what); } // throws = runner fails

        internal static GameObject Box(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }

        [FefScope("maze8", "v276", new string[] { },
            Doc = "the stacked labyrinths: three storeys up and down, a maze of 1.2 m corridors (filter: leg letters)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            foreach (object b in Steps(player, Step, Log, filter))
                yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            FefHireling h = null;   // the one companion all cases reuse
            var O = new Vector3(-21f, 0f, 60f);
            float Y0 = 0f;          // every case's floor, the same height here
            // At and Loc read Y0 when they are called, not when they are made, so they see the
            // height set in the site step; nothing may call them before that step has run.
            Func<float, float, float, Vector3> At = (x, y, z) => new Vector3(O.x + x, Y0 + y, O.z + z);
            Func<Vector3, string> Loc = p => "(" + (p.x - O.x).ToString("0.0") + ", " +
                (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")"; // local, for the log
            List<FefSelfTest151.Leg> legs = new List<FefSelfTest151.Leg>();

            string only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant(); // "A".."C", or all

            yield return Step("v276 start", delegate {
                Log("  the stacked labyrinths: three storeys up and back down, a maze of narrow corridors"
                    + (only != null ? " (legs " + only + ")" : ""));
            }, 0.3f);

            yield return Step("v276 clean slate, the site, a companion", delegate {
                // ToList takes a snapshot, so no Quit runs while Mine is still being enumerated.
                foreach (FefHireling r in FefHire.Mine(player).ToList()) r.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // One bar for the whole site: the highest ground anywhere under it, plus
                // a generous headroom. The footprint: X -12..64 / Z -12..36, probed on a
                // 4 m grid, ground and world generator alike, then the water level.
                float top = -10000f;
                // 20 columns by 13 rows, 260 probes in all.
                for (float dx = -12f; dx <= 64f; dx += 4f)
                    for (float dz = -12f; dz <= 36f; dz += 4f)
                    {
                        float x = O.x + dx, z = O.z + dz;
                        float g = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
                        // Where the world generator is missing or throws, the ground height alone
                        // counts.
                        try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(x, z)); } catch { }
                        top = Mathf.Max(top, g);
                    }
                // Whole metres, at least 16 m over ground and water. For example, ground at 31.2
                // and water at 30 give ceil(47.2) = 48.
                Y0 = Mathf.Ceil(Mathf.Max(top, ZoneSystem.instance.m_waterLevel) + 16f);
                int cleared = FefSelfTest151.ClearTrees(new Vector3(O.x + 26f, Y0, O.z + 12f), new Vector3(45f, 30f, 30f));
                Log("  left in the way from before: " +
                    FefSelfTest151.ClearLeftovers(new Vector3(O.x + 26f, Y0 + 5f, O.z + 12f), new Vector3(45f, 16f, 30f)));
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid"); // every later call
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; } // no prefab -> the helpers' default chain
                // The stretch of floor where the player and the companion wait.
                Box(At(-8f, -1f, -8f), At(0f, 0f, 0f));
                // Brings the new boxes into the physics scene before PutPlayer and the later
                // probes query it.
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, At(-6f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(At(0f, 0f, 0f)) + ", " + (Y0 - top).ToString("0") + " m over the highest ground, cleared " + cleared);
                // Every case reuses this one companion.
                string rCmd = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                E(rCmd.Contains("joins you"), "spawn failed: " + rCmd);
            }, 2f);

            yield return Step("v276 the companion: passive, close follow", delegate {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                HireSettings s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false;
                s.TravelMin = 1f; s.TravelMax = 3f; h.SaveSettings(s);
                JobConfig j = h.Job.Copy(); j.Job = HireJob.Follow; h.SaveJob(j); // hold the player's shoulder
                h.TeleportTo(At(-3f, 0f, -3f));
                Log("  planner reach " + FefCompanionNav.JumpReach(h.Hum).ToString("0.00") +
                    " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 1f);

            yield return Step("v276 build the stacked labyrinths", delegate {
                int boxes0 = FefSelfTest145.s_built.Count;
                FefSelfTest152.Maze[] ms = new FefSelfTest152.Maze[3];
                for (int k = 0; k < 3; k++) ms[k] = new FefSelfTest152.Maze(9); // ground 0, middle 1, top 2
                // The stairs: (column, row, the floor they climb from).
                var stairs = new[] { (6, 7, 0), (1, 1, 0), (2, 5, 1), (5, 3, 1) };
                // Holes in a floor: (column, row, floor).
                var holes = new[] { (4, 6, 1), (6, 6, 2) };
                foreach (var sr in stairs)
                {
                    // A stair's five 1.2 m steps fill cells col and col+1, so col+1 on the lower
                    // floor is off and col stays as the stair's foot. The column must stay at 6 or
                    // less, and the floor at 0 or 1.
                    ms[sr.Item3].Off[sr.Item1 + 1, sr.Item2] = true;       // the column, floor-to-floor
                    ms[sr.Item3 + 1].Off[sr.Item1, sr.Item2] = true;       // its roof gets no floor,
                    ms[sr.Item3 + 1].Off[sr.Item1 + 1, sr.Item2] = true;   // or the walk jumps the gap
                }
                foreach (var hl in holes)
                    ms[hl.Item3].Off[hl.Item1, hl.Item2] = true;           // a hole in that floor
                // All three floors draw from this one generator in this order. Reordering or
                // adding a call changes every floor after it, and the check below may then fail
                // for the new seed.
                var rng = new System.Random(2763);
                ms[0].Carve(rng, 0, 4);
                ms[0].Loops(rng, 2);
                ms[1].Carve(rng, 4, 4);
                ms[1].Loops(rng, 2);
                ms[2].Carve(rng, 8, 4);
                ms[2].Loops(rng, 2);
                // The walls by the stairs and the holes are opened, so their mouths
                // can be walked into.
                foreach (var sr in stairs)
                {
                    // The walls are opened after Carve, so carving cannot close them again.
                    ms[sr.Item3].East[sr.Item1, sr.Item2] = false;
                    ms[sr.Item3 + 1].East[sr.Item1, sr.Item2] = false;      // the roof's hole gets the mouth, too
                    ms[sr.Item3 + 1].East[sr.Item1 + 1, sr.Item2] = false;
                }
                foreach (var hl in holes)
                    ms[hl.Item3].East[hl.Item1 - 1, hl.Item2] = false;  // the mouth at the hole's flank
                int NN = 9 * 9;
                float[] dist = new float[3 * NN];
                bool[] done = new bool[3 * NN];
                for (int i = 0; i < dist.Length; i++)
                    dist[i] = float.MaxValue;
                // The index is floor*81 + row*9 + col. The search starts at column 0, row 4, on
                // the bottom floor, in line with the approach floor.
                dist[0 * NN + 4 * 9 + 0] = 0f;
                // A stair rises 4.5 m over a 6 m run, so it costs 7.5 m.
                float stair = Mathf.Sqrt(4.5f * 4.5f + 6f * 6f);
                // A plain Dijkstra over 243 cells. It stops early once no unfinished cell is
                // reachable.
                for (int it = 0; it < dist.Length; it++)
                {
                    int bi = -1;
                    float bd = float.MaxValue;
                    for (int k = 0; k < dist.Length; k++)
                        if (!done[k] && dist[k] < bd) { bd = dist[k]; bi = k; }
                    if (bi < 0)
                        break;
                    done[bi] = true;
                    int fl = bi / NN;
                    int rem = bi % NN;
                    int cx = rem % 9;
                    int cz = rem / 9;
                    FefSelfTest152.Maze m = ms[fl];
                    // Its distance is kept, but an off cell leads nowhere.
                    if (m.Off[cx, cz])
                        continue; // the cell has no floor
                    // The open walls and the stairs up.
                    foreach (var nb in m.Next(cx, cz))
                    {
                        int j = fl * NN + nb.Item2 * 9 + nb.Item1;
                        // Each cell is 3 m across, so one step costs 3 m.
                        if (bd + 3f < dist[j])
                            dist[j] = bd + 3f;
                    }
                    foreach (var sr in stairs)
                        if (sr.Item3 == fl && sr.Item1 == cx && sr.Item2 == cz)
                        {
                            // The stair lands two cells east, on the floor above. Column + 2 must
                            // stay within 0..8, or the index wraps into the next row.
                            int j = (fl + 1) * NN + cz * 9 + cx + 2; // the eastern port's cell
                            if (bd + stair < dist[j])
                                dist[j] = bd + stair;
                        }
                }
                // Column 8, row 4 on the top floor, by the landing. MaxValue means the search
                // never reached it.
                float RIGHT = dist[2 * NN + 4 * 9 + 9 - 1];
                E(RIGHT < float.MaxValue, "the three-storey labyrinth has no way through (seed)");
                // 4.5 m from the start to cell 0's centre (x -3 to 1.5), and 4.5 m from cell 8's
                // centre to the goal (25.5 to 30).
                RIGHT += 9f;
                Func<int, string> StairCells = lvl => string.Join(" or ", stairs.Where(sr => sr.Item3 == lvl)
                    .Select(sr => "(" + sr.Item1 + ", " + sr.Item2 + ") " +
                        (dist[lvl * NN + sr.Item2 * 9 + sr.Item1] < float.MaxValue
                            ? dist[lvl * NN + sr.Item2 * 9 + sr.Item1].ToString("0") + " m in"
                            : "unreached")).ToArray());
                int walls = 0;
                // Floor 0 is one slab; the upper floors are laid run by run, leaving
                // out the cells that are off.
                for (int k = 0; k < 3; k++)
                {
                    // The floor's height: 0, 4.5 and 9 m.
                    float floorZ = k * 4.5f;
                    if (k == 0)
                        Box(At(0f, -1f, 0f), At(27f, 0f, 27f));
                    else
                        for (int r = 0; r < 9; r++)
                        {
                            int c = 0;
                            while (c < 9)
                            {
                                if (ms[k].Off[c, r])
                                {
                                    c++;
                                    continue;
                                }
                                int s = c;
                                while (c < 9 && !ms[k].Off[c, r])
                                    c++;
                                // Each run of cells that are on becomes one 0.3 m slab, reaching
                                // from column s to just before c.
                                Box(At(0f + s * 3f, floorZ - 0.3f, r * 3f), At(0f + c * 3f, floorZ, r * 3f + 3f));
                            }
                        }
                    walls += ms[k].Build(At, 0f, 0f, floorZ, 3f, 2.5f, k == 0 ? 4 : -1, k == 2 ? 4 : -1);
                }
                // The approach floor west of the bottom floor's door.
                Box(At(-6f, -1f, 10.5f), At(0f, 0f, 16.5f));
                // The landing east of the top floor's door.
                Box(At(27f, 8f, 10.5f), At(33f, 9f, 16.5f));
                // Each stair: five steps of 1.2 m, each 0.9 m higher than the last.
                foreach (var sr in stairs)
                    for (int k = 1; k <= 5; k++)
                        Box(At(0f + sr.Item1 * 3f + (k - 1) * 1.2f, sr.Item3 * 4.5f, sr.Item2 * 3f + 0.15f),
                            At(0f + sr.Item1 * 3f + k * 1.2f, sr.Item3 * 4.5f + 0.9f * k, sr.Item2 * 3f + 3f - 0.15f));
                // Brings the built boxes into the physics scene before the jump probes below.
                Physics.SyncTransforms();
                // The planner's verdict on the jump from step 3 to step 4 of each stair.
                foreach (var sr in stairs)
                {
                    // Step 3 ends and step 4 begins 3.6 m into the stair. The probe goes from 0.45
                    // m either side of that edge, from step 3's top (2.7 m) to step 4's top (3.6
                    // m).
                    float x = 0f + sr.Item1 * 3f + 3.6f;
                    float z = sr.Item2 * 3f + 1.5f;
                    Log("    stair (" + sr.Item1 + ", " + sr.Item2 + ") from floor " + sr.Item3 +
                        ", step 3 to 4: " + FefCompanionNav.ProbeJumpUp(h, At(x - 0.45f, sr.Item3 * 4.5f + 2.7f, z),
                        At(x + 0.45f, sr.Item3 * 4.5f + 3.6f, z)));
                }

                Vector3 start = At(-3f, 0f, 13.5f);      // on the approach floor west of the maze
                Vector3 goal = At(30f, 9f, 13.5f);       // on the landing east of the top floor
                Log("  A) the three-storey labyrinth: three " + 9 + " x " + 9 + " floors " + 4.5f.ToString("0.0") +
                    " m apart, " + walls + " wall runs; stairs up from the bottom " + StairCells(0) +
                    ", from the middle " + StairCells(1) + "; the best way " + RIGHT.ToString("0") + " m");

                var legA = new FefSelfTest151.Leg { Name = "A) the three-storey labyrinth - up two floors to you", Start = start, Goal = goal, Best = RIGHT, MaxRatio = 1.45f, Floor = Y0, Timeout = 200f, MaxDrop = 2f };
                var legB = new FefSelfTest151.Leg { Name = "B) ...and back down to the bottom floor's door", Start = goal, Goal = start, Best = RIGHT, MaxRatio = 1.45f, Floor = Y0, Timeout = 200f, MaxDrop = 3.5f };
                foreach (var hl in holes)
                {
                    // A floor hole's footprint, down to the floor below: neither leg
                    // may pass through it.
                    var hz = new FefSelfTest151.Zone("the hole in floor " + hl.Item3 + " at (" + hl.Item1 + ", " + hl.Item2 + ")",
                        At(0f + hl.Item1 * 3f + 0.2f, hl.Item3 * 4.5f - 4f, hl.Item2 * 3f + 0.2f),
                        At(0f + hl.Item1 * 3f + 3f - 0.2f, hl.Item3 * 4.5f + 0.5f, hl.Item2 * 3f + 3f - 0.2f));
                    legA.Never.Add(hz);
                    legB.Never.Add(hz);
                }
                legs.Add(legA);
                legs.Add(legB);

                // C) the maze of narrow corridors: 11 x 11 cells of 1.5 m, 1.2 m corridors,
                // built like the big maze.
                var nm = new FefSelfTest152.Maze(11);
                // This generator is separate from the stacked floors' one, so this maze does not
                // depend on how many draws those floors took.
                var rngN = new System.Random(2762);
                nm.Carve(rngN, 0, 5);
                nm.Loops(rngN, 4);
                (int, int)[,] CAST;
                // Row 5's centre is 5 * 1.5 + 0.75 = 8.25 m, the z of leg C's start and goal.
                int mouth = nm.Bfs(0, 5, out CAST)[10, 5];
                // Bfs's value at (10, 5) must be above zero, or the leg has no target.
                E(mouth > 0, "the narrow labyrinth has no way through (seed)");
                Box(At(34f, -1f, 0f), At(50.5f, 0f, 16.5f));      // the narrow labyrinth's floor
                Box(At(29f, -1f, 6.5f), At(34f, 0f, 10f));        // the approach from the west
                Box(At(50.5f, -1f, 6.5f), At(55.5f, 0f, 10f));    // the way out to the east
                int built = nm.Build(At, 34f, 0f, 0f, 1.5f, 2.5f, 5, 5);
                Physics.SyncTransforms();
                // For example, mouth = 15 gives 3.9 + 21 + 0.9 + 3 = 28.8 m.
                float cross = 3.9f + (mouth - 1) * 1.5f + 0.9f + 3f; // the approaches, the cells and the way out
                Log("  C) the narrow labyrinth: " + 11 + " x " + 11 + " cells of " + 1.5f.ToString("0.0") +
                    " m (corridors " + 1.2f.ToString("0.0") + " m), " + built + " wall runs, " + mouth + " cells on the shortest way (" + cross.ToString("0") + " m)");
                legs.Add(new FefSelfTest151.Leg
                {
                    Name = "C) the narrow labyrinth - 1.2 m corridors, tight turns",
                    Start = At(31f, 0f, 8.25f), Goal = At(53.5f, 0f, 8.25f),
                    Best = cross, MaxRatio = 1.5f, Floor = Y0, Timeout = 150f, MaxDrop = 1f,
                    Teleport = true
                });

                // A leg stays only if its first letter appears in the upper-cased filter, so "ac"
                // keeps A and C. A filter without A, B or C drops every leg, but the site is still
                // built.
                if (only != null)
                    legs.RemoveAll(lg => only.IndexOf(lg.Name[0]) < 0);

                // The planner's view of every leg before the walk.
                foreach (var lg in legs)
                    Log("    plan " + lg.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, lg.Start, lg.Goal));
                Log("  " + (FefSelfTest145.s_built.Count - boxes0) + " boxes, " + legs.Count + " legs, " +
                    legs.Sum(lg => lg.Best).ToString("0") + " m of best ways");
            }, 2f);

            FefSelfTest151.Score score = new FefSelfTest151.Score();   // the summary line at the end
            // h is read through a lambda at the moment RunLegs needs it, so the companion set in
            // the earlier step is seen whenever that step's delegate ran. legs is the same list
            // the build step filled.
            foreach (object o in FefSelfTest151.RunLegs("v276", player, () => h, legs, Loc, Step, Log, score))
                yield return o;

            yield return Step("v276 score and cleanup", delegate {
                Log("  stacked labyrinths: " + score.Passed + " of " + score.Ran + " legs solved the best way; walked " + score.Walked.ToString("0") + " m, " +
                    score.Time.ToString("0") + " s on the legs it finished");
                foreach (FefHireling c in FefHire.Mine(player).ToList())
                    c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                Vector3 eg = new Vector3(-11f, 0f, -10f);
                // SafeY gives the ground height under the exit point after the course has been
                // cleared.
                eg.y = FefSelfTest145.SafeY(eg);
                player.TeleportTo(eg, Quaternion.identity, true);
            }, 2f);
        }
    }
}
