/*
 * Builds five walking courses for a hired companion on a level platform lifted clear of the
 * ground, runs them as legs through the shared leg runner, and reports the score. Run only passes
 * on what Steps yields. Steps yields one Step per stage: clearing the site and spawning a single
 * companion, setting him to passive close follow, building every course while logging planner
 * probes, running the legs, and tidying up. The stages share locals through closures: Y0 is set in
 * the first stage and read by P and At from then on, h is set in the second, and legs is filled in
 * the build stage and read by RunLegs. P reads Y0 when it is called, so no point is worth making
 * through it before the height scan has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using FairyRace;

namespace FairyRace
{
    // Harder walking labyrinths for the companion (v286), built on a level
    // slab raised above the highest ground of a cleared site:
    //
    //   A/B - four storeys of 7 x 7 labyrinth, 4.5 m apart and joined by
    //         stairs, walked up to the top floor and back down to the door.
    //   C - one 15 x 15 floor with no loops, so every wrong turn is a dead end.
    //   D - twelve narrow ledges round a shaft, each 0.9 m above the last,
    //       with a leap at every corner.
    //   E - a 9 x 9 labyrinth with 1.0 m corridors.
    //
    // The filter keeps only the legs whose letters it holds.
    public static class PelmezoSelfTest286
    {
        /// <summary>
        /// Every check in this test comes through here and is passed unchanged to
        /// PelmezoSelfTest151.E, along with the message to use when the condition is false.
        /// </summary>
        static void E(bool ok, string what)
        {
            PelmezoSelfTest151.E(ok, what);
        }

        /// <summary>
        /// The scope attribute registers this test under "maze9" and "v286" with its help text; Run
        /// yields exactly what Steps yields, in the same order.
        /// </summary>
        [PelmezoScope("maze9", "v286", new string[0], Doc = "harder walking labyrinths: four storeys up and down, all dead ends, a ledge shaft, 1.0 m corridors (filter: leg letters)")]
        public static IEnumerator Run(Player player, PelmezoSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            foreach (object step in Steps(player, Step, Log, filter))
            {
                yield return step;
            }
        }

        /// <summary>
        /// Each yielded object is either a Step for one stage or a step passed through from
        /// RunLegs. The lambdas capture h, Y0, legs and score as variables, so each one sees
        /// whatever an earlier stage stored there.
        /// </summary>
        static IEnumerable<object> Steps(Player player, PelmezoSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // Stays null until the second stage picks the companion. The build stage's probes use
            // it, and RunLegs gets it through a lambda, so it reads the value current at that
            // time.
            PelmezoHireling h = null;
            // World x and z of the site origin; the height scan and every P point are offsets from
            // it.
            Vector3 O = new Vector3(-21f, 0f, 60f);
            // Height of the top of the site slab; zero until the first stage computes it.
            float Y0 = 0f;
            List<PelmezoSelfTest151.Leg> legs = new List<PelmezoSelfTest151.Leg>();
            PelmezoSelfTest151.Score score = null;
            // The filter is upper-cased, so "ad" and "AD" both keep legs A and D; a null or empty
            // filter keeps every leg.
            string only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant();
            Func<Vector3, Vector3, GameObject> Box = (a, b2) => PelmezoSelfTest145.Box(a, b2);
            // Site coordinates: x and z from O, y from the top of the slab.
            Func<float, float, float, Vector3> P = (px, py, pz) =>
                new Vector3(O.x + px, Y0 + py, O.z + pz);
            // Formats a world point in site coordinates with one decimal, e.g. P(3, 4.5, 10.5)
            // prints as "(3.0, 4.5, 10.5)"; like P, it reads Y0 at call time.
            Func<Vector3, string> At = p => "(" + (p.x - O.x).ToString("0.0") + ", " +
                (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";

            yield return Step("v286 start", () => Log(
                "  harder labyrinths: four storeys up and back down, all dead ends, a ledge shaft, 1.0 m corridors" +
                (only != null ? " (legs " + only + ")" : "")), 0.3f);

            // Nothing of an earlier run left, and a site raised over the
            // highest ground it covers.
            yield return Step("v286 clean slate, the site, a companion", () =>
            {
                // Quits every companion of the player and saves an empty roster before anything
                // else, so none from an earlier run is left to be counted or followed.
                foreach (PelmezoHireling x in PelmezoHire.Mine(player).ToList())
                {
                    x.Quit("selftest");
                }
                PelmezoHire.SaveRoster(player, new List<PelmezoHire.RosterEntry>());
                PelmezoSelfTest145.ClearCourse();

                // Starts far below any real height, so the first sample always replaces it.
                float h0 = -10000f;
                // Samples every 4 m from site x -12 to 128 and z -12 to 44 (x 130 is not reached,
                // z 44 is), an area a little wider than the five courses built later.
                for (float x = -12f; x <= 130f; x += 4f)
                {
                    for (float z = -12f; z <= 44f; z += 4f)
                    {
                        float wx = O.x + x, wz = O.z + z;
                        // Each sample keeps the higher of the zone ground height and the world
                        // generator height; if the generator is missing or throws, the zone height
                        // alone counts.
                        float g = ZoneSystem.instance.GetGroundHeight(
                            new Vector3(wx, 0f, wz));
                        try
                        {
                            if (WorldGenerator.instance != null)
                            {
                                g = Mathf.Max(g, WorldGenerator.instance.GetHeight(wx, wz));
                            }
                        }
                        catch
                        {
                        }
                        h0 = Mathf.Max(h0, g);
                    }
                }
                // Above the water and the ground.
                const float lift = 16f;
                // Worked example: a highest sample of 37.3 and a water level of 30 give Y0 =
                // ceil(53.3) = 54, a whole metre at least 16 m above both.
                Y0 = Mathf.Ceil(Mathf.Max(h0, ZoneSystem.instance.m_waterLevel) + lift);

                // Trees and whatever an earlier build left standing in the
                // site would block a step.
                int cleared = PelmezoSelfTest151.ClearTrees(
                    new Vector3(O.x + 60f, Y0, O.z + 16f), new Vector3(150f, 40f, 60f));
                // The leftovers count is only logged; both clearing boxes here are centred over
                // site x 60, z 16, the middle of the sampled area.
                Log("  left in the way from before: " + PelmezoSelfTest151.ClearLeftovers(
                    new Vector3(O.x + 60f, Y0 + 8f, O.z + 16f), new Vector3(150f, 22f, 60f)));

                // The layer and the material are set here, before the first Box of the run. If
                // looking up the templates or their material throws, the material is left null and
                // the stage goes on.
                PelmezoSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try
                {
                    PelmezoSelfTest145.s_mat = PelmezoRealmBuild.MainMaterial(
                        PelmezoRealmBuild.Tpl(new[]
                        {
                            "stone_floor_2x2", "stone_wall_1x1", "wood_floor"
                        }));
                }
                catch
                {
                    PelmezoSelfTest145.s_mat = null;
                }
                // A slab for the player to stand on.
                Box(P(-8f, -1f, -8f), P(0f, 0f, 0f));
                // Pushes the new slab's transform into the physics scene at once, so physics
                // queries already see the collider the player is put on.
                Physics.SyncTransforms();
                // The player's slab spans site x and z from -8 to 0; he stands 2 m in from its
                // outer corner.
                PelmezoSelfTest145.PutPlayer(player, P(-6f, 0f, -6f));
                // Y0 - h0 is the clearance over the highest sampled ground, at least the 16 m
                // lift.
                Log("  site at " + PelmezoSelfTest145.V(P(0f, 0f, 0f)) +
                    ", " + (Y0 - h0).ToString("0") + " m over the highest ground, cleared " +
                    cleared);

                // And a companion of his own, standing where he is.
                foreach (PelmezoHireling x in PelmezoHire.Mine(player).ToList())
                {
                    // A second sweep right before the spawn, so the companion spawned next is the
                    // only one and the next stage's FirstOrDefault picks him.
                    x.Quit("selftest");
                }
                // Only a reply containing "joins you" counts as success; any other reply becomes
                // the failure message.
                string hire = PelmezoSelfTest151.Pelmezo("companion spawn male Human Fighter", Log);
                E(hire.Contains("joins you"), "spawn failed: " + hire);
            }, 2f);

            yield return Step("v286 the companion: passive, close follow", () =>
            {
                // Relies on the single spawn above; with no companion the check stops the stage
                // before any setting is touched.
                h = PelmezoHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                HireSettings s = h.Settings;
                s.Aggro = HireAggro.Passive;
                s.Stay = false;
                // Close, so his own path is as close to the two-leg route as it
                // will let itself be.
                s.TravelMin = 1f;
                // The settings object is changed and written back with SaveSettings; the job is
                // changed on the value Copy returns and written back with SaveJob.
                s.TravelMax = 3f;
                h.SaveSettings(s);
                JobConfig c = h.Job.Copy();
                c.Job = HireJob.Follow;
                h.SaveJob(c);
                // Put on the player's slab, 3 m in from each edge, next to the player at (-6, -6).
                h.TeleportTo(P(-3f, 0f, -3f));
                // Logs the planner's jump reach and ledge height for this companion, which give
                // context to the stair, ledge and leap probes logged below.
                Log("  planner reach " + PelmezoCompanionNav.JumpReach(h.Hum).ToString("0.00") +
                    " m, ledge " + PelmezoCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 1f);

            yield return Step("v286 build the harder labyrinths", () =>
            {
                // The box count is taken before building, so the stage's last log reports only the
                // boxes this stage made.
                int made0 = PelmezoSelfTest145.s_built.Count;

                // ===== The four-storey labyrinth. =====
                // Stair cells as (column, row, lower floor): a stair takes its
                // cell and the next one east on its lower floor, and both cells
                // above them on the floor it leads to.
                (int, int, int)[] stairs = new[]
                {
                    (4, 5, 0), (0, 1, 1), (3, 3, 2)
                };
                // Off marks cells a floor does not use; the upper-floor slabs and the search below
                // both skip them.
                PelmezoSelfTest152.Maze[] fl = new PelmezoSelfTest152.Maze[4];
                for (int k = 0; k < 4; k++)
                {
                    fl[k] = new PelmezoSelfTest152.Maze(7);
                }
                // Worked example for (4, 5, 0): on floor 0, cell (5, 5) is taken off while (4, 5)
                // stays as the stair's foot; on floor 1, cells (4, 5) and (5, 5) are taken off,
                // leaving a hole the stair rises through. The marks are made before carving, so
                // the carver already sees them.
                foreach ((int, int, int) t in stairs)
                {
                    fl[t.Item3].Off[t.Item1 + 1, t.Item2] = true;
                    fl[t.Item3 + 1].Off[t.Item1, t.Item2] = true;
                    fl[t.Item3 + 1].Off[t.Item1 + 1, t.Item2] = true;
                }
                // One Random seeded 2861 feeds all four floors in this order, so reordering or
                // adding a Carve or Loops call changes every later floor; a seed with no way
                // through stops the test at the check below.
                System.Random mr = new System.Random(2861);
                fl[0].Carve(mr, 0, 3);
                fl[0].Loops(mr, 2);
                fl[1].Carve(mr, 6, 5);
                fl[1].Loops(mr, 2);
                fl[2].Carve(mr, 2, 1);
                fl[2].Loops(mr, 2);
                fl[3].Carve(mr, 5, 3);
                fl[3].Loops(mr, 2);
                // After carving, the east walls along each stair are cleared: on the lower floor
                // between the foot cell and the cell it covers, and on the upper floor between the
                // two covered cells and on into the cell two columns east, which is where the
                // search lands a stair.
                foreach ((int, int, int) t in stairs)
                {
                    fl[t.Item3].East[t.Item1, t.Item2] = false;
                    fl[t.Item3 + 1].East[t.Item1, t.Item2] = false;
                    fl[t.Item3 + 1].East[t.Item1 + 1, t.Item2] = false;
                }
                // The shortest way from the bottom door to the far door on the
                // top floor, over the cells of all four floors.
                int nodes = 7 * 7;
                // Dijkstra over all 4 x 49 cells, with node index floor * 49 + row * 7 + column;
                // it starts at floor 0, column 0, row 3, the bottom door cell.
                float[] d = new float[4 * nodes];
                bool[] done = new bool[4 * nodes];
                for (int n = 0; n < d.Length; n++)
                {
                    d[n] = float.MaxValue;
                }
                d[0 * nodes + 3 * 7 + 0] = 0f;
                // A stair is 6 m along and 4.5 m up.
                float stair = Mathf.Sqrt(6f * 6f + 4.5f * 4.5f);
                // A stair costs sqrt(36 + 20.25) = 7.5 m, against 3 m per step between
                // neighbouring cells. Each round is a plain scan for the nearest unfinished node;
                // once only unreached nodes at MaxValue are left, none beats bv and the loop
                // stops.
                for (int n = 0; n < d.Length; n++)
                {
                    int best = -1;
                    float bv = float.MaxValue;
                    for (int i = 0; i < d.Length; i++)
                    {
                        if (!done[i] && d[i] < bv)
                        {
                            bv = d[i];
                            best = i;
                        }
                    }
                    if (best < 0)
                    {
                        break;
                    }
                    done[best] = true;
                    int k = best / nodes, cell = best % nodes,
                        x = cell % 7, y = cell / 7;
                    PelmezoSelfTest152.Maze m = fl[k];
                    // Off cells are finished but never pass a distance on, so no path crosses them
                    // on foot.
                    if (m.Off[x, y])
                    {
                        continue;
                    }
                    // Each cell that Next gives for (x, y) on this floor costs one 3 m cell.
                    foreach ((int, int) nb in m.Next(x, y))
                    {
                        int t = k * nodes + nb.Item2 * 7 + nb.Item1;
                        if (bv + 3f < d[t])
                        {
                            d[t] = bv + 3f;
                        }
                    }
                    // Stairs only lead upwards, from the foot cell on floor k to the cell two
                    // columns east on floor k + 1; e.g. stair (3, 3, 2) links floor 2 cell (3, 3)
                    // to floor 3 cell (5, 3). Leg B walks the same stairs down and is given the
                    // same best length.
                    foreach ((int, int, int) t in stairs)
                    {
                        if (t.Item3 != k || t.Item1 != x || t.Item2 != y)
                        {
                            continue;
                        }
                        int up = (k + 1) * nodes + y * 7 + x + 2;
                        if (bv + stair < d[up])
                        {
                            d[up] = bv + stair;
                        }
                    }
                }
                // Index 3 * 49 + 27 is floor 3, row 3, column 6: the far door cell.
                float jz = d[3 * nodes + 21 + 7 - 1];
                E(jz < float.MaxValue, "the four-storey labyrinth has no way through (seed)");
                // The 9 m are the two landing stretches. far0 at site x -3 is 4.5 m from the
                // centre of cell (0, 3) at x 1.5, and far1 at x 24 is 4.5 m from the centre of
                // cell (6, 3) at x 19.5.
                jz += 9f;
                int built = 0;
                for (int k = 0; k < 4; k++)
                {
                    // Floor k stands k * 4.5 m over the slab, so the top floor is at 13.5 m, the
                    // height of far1 and of the top landing.
                    float fz = k * 4.5f;
                    if (k == 0)
                    {
                        // The ground floor is one slab.
                        Box(P(0f, -1f, 0f), P(21f, 0f, 21f));
                    }
                    else
                    {
                        // An upper floor is a slab under each run of the cells
                        // it uses.
                        for (int j = 0; j < 7; j++)
                        {
                            // Worked example: on floor 1, row 5, where stair (4, 5, 0) took cells
                            // 4 and 5, the runs are columns 0 to 3 and column 6. That gives slabs
                            // from x 0 to 12 and from 18 to 21, with a hole for the stair.
                            int x = 0;
                            while (x < 7)
                            {
                                if (fl[k].Off[x, j])
                                {
                                    x++;
                                    continue;
                                }
                                int a = x;
                                while (x < 7 && !fl[k].Off[x, j])
                                {
                                    x++;
                                }
                                Box(P(0f + a * 3f, fz - 0.3f, j * 3f),
                                    P(0f + x * 3f, fz, j * 3f + 3f));
                            }
                        }
                    }
                    // Build's wall-run counts are summed into built. A door row of 3 is passed
                    // only for floor 0 (third-last argument) and for floor 3 (second-last); every
                    // other case passes -1.
                    built += fl[k].Build(P,
                        0f, 0f, fz, 3f, 2.5f,
                        (k == 0 ? 3 : -1), (k == 3 ? 3 : -1), null);
                }
                // A landing outside the bottom door and one outside the far
                // door on the top floor.
                Box(P(-6f, -1f, 7.5f), P(0f, 0f, 13.5f));
                // The top landing runs from 12.5 to 13.5 m, flush with the top floor.
                Box(P(21f, 12.5f, 7.5f), P(27f, 13.5f, 13.5f));
                // The stair treads: five of 1.2 m, each 0.9 m above the last.
                const int grip = 5;
                // Worked example for stair (3, 3, 2): treads span x 9 to 15 and z 9.15 to 11.85,
                // with tops at 9.9, 10.8, 11.7, 12.6 and 13.5 m, the last equal to floor 3's
                // height. Each tread is a solid block from the lower floor up to its top, kept
                // 0.15 m inside the row on each side.
                foreach ((int, int, int) t in stairs)
                {
                    int x = t.Item1, y = t.Item2, k = t.Item3;
                    for (int i = 1; i <= grip; i++)
                    {
                        Box(P(0f + x * 3f + (i - 1) * 1.2f, k * 4.5f, y * 3f + 0.15f),
                            P(0f + x * 3f + i * 1.2f, k * 4.5f + 0.9f * i, y * 3f + 3f - 0.15f));
                    }
                }
                // Syncs so the probes below see the treads, slabs and walls just made.
                Physics.SyncTransforms();
                // What each stair has beside it, and how the planner reads the
                // step from its fourth tread to its fifth.
                foreach ((int, int, int) t in stairs)
                {
                    int sx = t.Item1, sy = t.Item2, sk = t.Item3;
                    // For cell (ci, cj) on the stair's lower floor, reports "S" when North of the
                    // row below is set and "N" when its own North is set; row 0 skips S and row 6
                    // skips N.
                    string Walls(int ci, int cj)
                    {
                        return (cj > 0 && fl[sk].North[ci, cj - 1] ? "S" : "") +
                            (cj < 6 && fl[sk].North[ci, cj] ? "N" : "");
                    }
                    // The jump-up probe's two points sit at the fourth and fifth tread heights,
                    // 3.6 and 4.5 m over the lower floor, 0.45 m either side of x + 4.2 on the
                    // row's centre line.
                    Log("    stair (" + sx + ", " + sy + ") on floor " +
                        sk + ": walls by its cells " + Walls(sx, sy) + "/" + Walls(sx + 1, sy) +
                        "; step 4 to 5: " +
                        PelmezoCompanionNav.ProbeJumpUp(h, P(0f + sx * 3f +
                        4.2f - 0.45f, sk * 4.5f + 3.6f, sy * 3f + 1.5f),
                        P(0f + sx * 3f + 4.2f + 0.45f, sk * 4.5f + 4.5f,
                        sy * 3f + 1.5f)));
                }
                // Probes the column over each of the first three treads of stair (3, 3, 2), at
                // each tread's centre and top, 0.6 m into row 3; e.g. step 1 is at (9.6, 9.9,
                // 9.6).
                for (int i = 1; i <= 3; i++)
                {
                    Log("    stair (3, 3) step " + i + " column: " +
                        PelmezoCompanionNav.ProbeColumn(h,
                        P(9f + (i - 0.5f) * 1.2f, 9f + 0.9f * i, 9.6f)));
                }
                // The routes down from the top stair, and the plan from its
                // second tread.
                Log("    route from where it stuck (step 2's south side): " +
                    PelmezoCompanionNav.ProbeRoute(h, P(10.7f, 10.8f, 9.6f),
                    P(-3f, 0f, 10.5f), 6));
                // Both route probes aim at far0, the bottom landing: the first starts on tread 2
                // at 10.8 m, the second on tread 3 at 11.7 m.
                Log("    route from step 3's south side: " +
                    PelmezoCompanionNav.ProbeRoute(h, P(12f, 11.7f, 9.6f),
                    P(-3f, 0f, 10.5f), 6));
                // Plans from tread 2's top down to the centre of cell (2, 3) on floor 2, the cell
                // just west of the stair's foot, at 9 m.
                Log("    plan down from step 2: " + PelmezoCompanionNav.ProbePlan(h,
                    P(10.8f, 10.8f, 10.5f),
                    P(7.5f, 9f, 10.5f)));
                // far0 and far1 are the centres of the bottom and top landings.
                Vector3 far0 = P(-3f, 0f, 10.5f),
                    far1 = P(24f, 13.5f, 10.5f);
                Log("  A) the four-storey labyrinth: " + 4 + " floors of " + 7 +
                    " x " + 7 + ", " + (4.5f).ToString("0.0") + " m apart, " + built +
                    " wall runs; the best way " + jz.ToString("0") + " m");
                // Leg A starts at far0 with Teleport set. Leg B has no Teleport, starts at far1
                // (A's goal) and allows a 3.5 m drop against A's 2 m.
                PelmezoSelfTest151.Leg legA = new PelmezoSelfTest151.Leg
                {
                    Name = "A) the four-storey labyrinth - up three floors to you",
                    Start = far0, Goal = far1, Best = jz,
                    MaxRatio = 1.45f, Floor = Y0,
                    Timeout = 240f, MaxDrop = 2f, Teleport = true
                };
                PelmezoSelfTest151.Leg legB = new PelmezoSelfTest151.Leg
                {
                    Name = "B) ...and back down to the bottom floor's door",
                    Start = far1, Goal = far0, Best = jz,
                    MaxRatio = 1.45f, Floor = Y0,
                    Timeout = 240f, MaxDrop = 3.5f
                };
                // Both ways have to pass over each upper floor.
                for (int k = 1; k < 4; k++)
                {
                    // One zone per upper floor, covering its 21 m square inset by 0.2 m, from 0.1
                    // m under the floor to 1.5 m over it; the same zone object goes into both
                    // legs' Must lists.
                    PelmezoSelfTest151.Zone above = new PelmezoSelfTest151.Zone(
                        "on floor " + k, P(0.2f, k * 4.5f - 0.1f, 0.2f),
                        P(20.8f, k * 4.5f + 1.5f, 20.8f));
                    legA.Must.Add(above);
                    legB.Must.Add(above);
                }
                legs.Add(legA);
                legs.Add(legB);

                // ===== The dead-end labyrinth. =====
                // One floor, no loops, at its own site east of the first.
                PelmezoSelfTest152.Maze grid = new PelmezoSelfTest152.Maze(15);
                // The 15 x 15 maze has 2.4 m cells, so its floor runs from site x 30 to 66 and z 0
                // to 36; row 7's centre at z 18 is the line of both doors and landings.
                int lg;
                {
                    System.Random r = new System.Random(2862);
                    grid.Carve(r, 0, 7);
                    int target;
                    float dist;
                    (int, int)[,] prev;
                    // Bfs from cell (0, 7), read at the far door cell (14, 7), gives the number of
                    // cells on the way, both ends included; zero or less fails the check.
                    target = grid.Bfs(0, 7, out prev)[14, 7];
                    // No loops: the one way is the maze, every wrong turn is a
                    // dead end.
                    E(target > 0, "the dead-end labyrinth has no way through (seed)");
                    // Its floor and a landing outside each door.
                    Box(P(30f, -1f, 0f), P(66f, 0f, 36f));
                    Box(P(25f, -1f, 15.800001f), P(30f, 0f, 20.2f));
                    Box(P(66f, -1f, 15.800001f), P(71f, 0f, 20.2f));
                    // Build at x offset 30 with door row 7 at both ends; its wall-run count is
                    // only logged.
                    lg = grid.Build(P,
                        30f, 0f, 0f, 2.4f, 2.5f, 7, 7, null);
                    // The best way: the cells on the only way through, and
                    // the landings at both ends.
                    dist = 4.2f + (target - 1) * 2.4f + 1.2f + 3f;
                    // Worked example for dist: the start at x 27 is 4.2 m from cell 0's centre at
                    // 31.2, and cell 14's centre at 64.8 is 1.2 + 3 = 4.2 m from the goal at 69. A
                    // 40-cell way gives 4.2 + 39 * 2.4 + 4.2 = 102 m.
                    Log("  C) the dead-end labyrinth: " + 15 + " x " + 15 +
                        " cells of " + (2.4f).ToString("0.0") + " m, no loops, " + lg +
                        " wall runs, " + target + " cells on the only way (" +
                        dist.ToString("0") + " m)");
                    legs.Add(new PelmezoSelfTest151.Leg
                    {
                        Name = "C) the dead-end labyrinth - no loops, every wrong turn a long dead end",
                        Start = P(27f, 0f, 18.000001f),
                        Goal = P(69f, 0f, 18.000001f),
                        Best = dist, MaxRatio = 1.4f, Floor = Y0,
                        Timeout = 150f, MaxDrop = 1.6f, Teleport = true
                    });
                }

                // ===== The ledge shaft. =====
                float top = 10.9f;
                // The shaft's inside is 8 m square, x 76 to 84 and z 4 to 12, with 0.3 m walls
                // rising 3.2 m over the top ledge height.
                float wallTop = top + 3.2f;
                // Its floor, four walls round it and a doorway high in the
                // west one.
                Box(P(75.7f, -1f, 3.7f), P(84.3f, 0f, 12.3f));
                Box(P(75.7f, 0f, 3.7f), P(84.3f, wallTop, 4f));
                Box(P(75.7f, 0f, 12f), P(84.3f, wallTop, 12.3f));
                Box(P(84f, 0f, 4f), P(84.3f, wallTop, 12f));
                // The west wall is solid up to 10.9 m; the pieces above it leave a doorway from z
                // 7.2 to 9.2, 10.9 to 13.5 m high.
                Box(P(75.7f, 0f, 4f), P(76f, top, 12f));
                Box(P(75.7f, top, 4f), P(76f, wallTop, 7.2f));
                Box(P(75.7f, top, 9.2f), P(76f, wallTop, 12f));
                Box(P(75.7f, top + 2.6f, 7.2f), P(76f, wallTop, 9.2f));
                // Twelve ledges round the walls - south, east, north, west -
                // each rising 0.5 m in six treads and the next one 0.4 m
                // higher across a 1 m gap. The route is the shaft's middle,
                // then each ledge's first and last point.
                List<Vector3> pts = new List<Vector3> { P(80f, 0f, 8f) };
                // y0 = 0.9 n + 0.5: ledge 0 rises from 0.5 to 1.0 m and ledge 11 from 10.4 to 10.9
                // m, the doorway's sill.
                for (int n = 0; n < 12; n++)
                {
                    float y0 = n * 0.9f + 0.5f;
                    float y1 = y0 + 0.5f;
                    float x0, x1, z0, z1;
                    int side = n % 4;
                    // Each ledge is 1.2 m wide and 5.8 m long, and the ranges leave a 1 m gap at
                    // each corner; e.g. the south ledge ends at x 81.8 and the east one starts at
                    // 82.8.
                    switch (side)
                    {
                        case 0:
                            x0 = 76f;
                            x1 = 81.8f;
                            z0 = 4f;
                            z1 = 5.2f;
                            break;
                        case 1:
                            x0 = 82.8f;
                            x1 = 84f;
                            z0 = 4f;
                            z1 = 9.8f;
                            break;
                        case 2:
                            x0 = 78.2f;
                            x1 = 84f;
                            z0 = 10.8f;
                            z1 = 12f;
                            break;
                        default:
                            x0 = 76f;
                            x1 = 77.2f;
                            z0 = 6.2f;
                            z1 = 12f;
                            break;
                    }
                    float cx = (x0 + x1) / 2f;
                    float cz = (z0 + z1) / 2f;
                    // The first five treads each take 0.13 of the length (0.754 m) and the sixth
                    // takes the last 0.35 (2.03 m). Tops rise 0.1 m per tread from y0 to y1, and
                    // each tread is 0.3 m thick.
                    for (int i = 0; i < 6; i++)
                    {
                        float f0 = 0.65f * i / 5f;
                        float f1 = i + 1 < 6 ? 0.65f * (i + 1) / 5f : 1f;
                        float ty = y0 + (y1 - y0) * i / 5f;
                        // Sides 0 and 1 climb towards +x and +z; sides 2 and 3 are laid from x1
                        // and z1 backwards, so they climb towards -x and -z and the climb carries
                        // on round the shaft.
                        switch (side)
                        {
                            case 0:
                                Box(P(x0 + (x1 - x0) * f0, ty - 0.3f, z0),
                                    P(x0 + (x1 - x0) * f1, ty, z1));
                                break;
                            case 1:
                                Box(P(x0, ty - 0.3f, z0 + (z1 - z0) * f0),
                                    P(x1, ty, z0 + (z1 - z0) * f1));
                                break;
                            case 2:
                                Box(P(x1 - (x1 - x0) * f1, ty - 0.3f, z0),
                                    P(x1 - (x1 - x0) * f0, ty, z1));
                                break;
                            default:
                                Box(P(x0, ty - 0.3f, z1 - (z1 - z0) * f1),
                                    P(x1, ty, z1 - (z1 - z0) * f0));
                                break;
                        }
                    }
                    Vector3 pa, pz;
                    // A ledge's route starts 0.6 m in from its low end at y0 and ends 0.3 m short
                    // of its high end at y1, on its centre line. pts holds the shaft's middle
                    // first, then ledge n's start and end at indices 2n + 1 and 2n + 2.
                    switch (side)
                    {
                        case 0:
                            pa = P(x0 + 0.6f, y0, cz);
                            pz = P(x1 - 0.3f, y1, cz);
                            break;
                        case 1:
                            pa = P(cx, y0, z0 + 0.6f);
                            pz = P(cx, y1, z1 - 0.3f);
                            break;
                        case 2:
                            pa = P(x1 - 0.6f, y0, cz);
                            pz = P(x0 + 0.3f, y1, cz);
                            break;
                        default:
                            pa = P(cx, y0, z1 - 0.6f);
                            pz = P(cx, y1, z0 + 0.3f);
                            break;
                    }
                    // The last ledge ends at the doorway.
                    if (n == 11)
                    {
                        // Ledge 11 is a west ledge; its end moves to z 8.2, the middle of the
                        // doorway, on its centre line x 76.6.
                        pz = P(76.6f, y1, 8.2f);
                    }
                    pts.Add(pa);
                    pts.Add(pz);
                }
                // A landing outside the doorway.
                Box(P(70f, top - 1f, 5.5f), P(75.7f, top, 10.5f));
                // The door point is the centre of the landing outside, which spans x 70 to 75.7
                // with its top at the 10.9 m sill.
                Vector3 door = P(73f, top, 8.2f);
                pts.Add(door);
                Physics.SyncTransforms();
                // Leg D's best length is Poly over the route from the shaft's middle through every
                // ledge to the door.
                float dist1 = PelmezoSelfTest151.Poly(pts.ToArray());
                // pts[2] and pts[3] are ledge 0's end and ledge 1's start; pts[12] and pts[13] are
                // the same pair for ledges 5 and 6.
                Log("    corner 1 (south ledge to east ledge): " +
                    PelmezoCompanionNav.ProbeLeap(h, pts[2], pts[3]));
                Log("    corner 6 (north ledge to west ledge): " +
                    PelmezoCompanionNav.ProbeLeap(h, pts[12], pts[13]));
                Log("    plan from the first ledge's foot to the second's: " +
                    PelmezoCompanionNav.ProbePlan(h, pts[1], pts[3]));
                Log("    plan round corner 1: " + PelmezoCompanionNav.ProbePlan(h,
                    pts[2], pts[3]));
                // The leaps probe starts just short of ledge 0's high end, at its top height of
                // 1.0 m.
                Log("    leaps from the first ledge's end: " +
                    PelmezoCompanionNav.ProbeLeapsFrom(h, P(81.75f, 1f, 4.75f), pts[3]));
                Log("  D) the ledge shaft: " + 12 + " ledges " + (1.2f).ToString("0.0") +
                    " m wide, " + (0.9f).ToString("0.0") + " m up each (0.5 m up along it in " +
                    "0.1 m steps, 0.4 m up across a " +
                    (1f).ToString("0.0") + " m gap), " + top.ToString("0.0") +
                    " m to the top door; the best way " + dist1.ToString("0") + " m");
                // MinLeaps of 10 is set against the 11 gaps between the 12 ledges.
                legs.Add(new PelmezoSelfTest151.Leg
                {
                    Name = "D) the ledge shaft - twelve narrow ledges round and up, a leap at every corner",
                    Start = pts[0], Goal = door, Best = dist1,
                    MaxRatio = 1.35f, Floor = Y0,
                    Timeout = 150f, MaxDrop = 1.5f, Teleport = true, MinLeaps = 10
                });

                // ===== The tight labyrinth. =====
                // Nine by nine cells of 1.3 m, so 1.0 m corridors.
                PelmezoSelfTest152.Maze tight = new PelmezoSelfTest152.Maze(9);
                {
                    // The same seed check as C, but Loops(r, 3) after Carve can open more than one
                    // way, and Bfs gives the length of the shortest.
                    System.Random r = new System.Random(2863);
                    tight.Carve(r, 0, 4);
                    tight.Loops(r, 3);
                    int cells = tight.Bfs(0, 4, out _)[8, 4];
                    E(cells > 0, "the tight labyrinth has no way through (seed)");
                    // Its floor and a landing outside each door.
                    Box(P(96f, -1f, 0f), P(107.7f, 0f, 11.7f));
                    Box(P(91f, -1f, 4.2f), P(96f, 0f, 7.5f));
                    Box(P(107.7f, -1f, 4.2f), P(112.7f, 0f, 7.5f));
                    int runs = tight.Build(P,
                        96f, 0f, 0f, 1.3f, 2.5f, 4, 4, null);
                    Physics.SyncTransforms();
                    // Worked example: the start at x 93 is 3.65 m from cell 0's centre at 96.65,
                    // and cell 8's centre at 107.05 is 0.65 + 3 m from the goal at 110.7. A
                    // 20-cell way gives 3.65 + 19 * 1.3 + 3.65 = 32 m.
                    float dist2 = 3.65f + (cells - 1) * 1.3f + 0.65f + 3f;
                    // How the planner reads standing in and around the door.
                    foreach (float dx in new[] { -0.6f, 0f, 0.4f, 0.65f, 1f })
                    {
                        // The offsets along row 4 are 0.6 m out on the landing, on the maze edge,
                        // 0.4 m in, at cell 0's centre and 1 m in; each probe uses the same point
                        // as start and end.
                        Vector3 at = P(96f + dx, 0f, 5.85f);
                        Log("    stand at the door " + dx.ToString("+0.00;-0.00") + " m: " +
                            PelmezoCompanionNav.ProbeJumpUp(h, at, at));
                    }
                    Log("  E) the tight labyrinth: " + 9 + " x " + 9 +
                        " cells of " + (1.3f).ToString("0.0") + " m (corridors " +
                        (1.3f - 0.3f).ToString("0.0") + " m), " + runs + " wall runs, " +
                        cells + " cells on the shortest way (" + dist2.ToString("0") + " m)");
                    legs.Add(new PelmezoSelfTest151.Leg
                    {
                        Name = "E) the tight labyrinth - 1.0 m corridors",
                        Start = P(93f, 0f, 5.85f),
                        Goal = P(110.7f, 0f, 5.85f),
                        Best = dist2, MaxRatio = 1.5f, Floor = Y0,
                        Timeout = 150f, MaxDrop = 1.6f, Teleport = true
                    });
                }

                // The filter drops legs only after every course is built, so all five courses
                // stand whatever letters are given; a leg stays when its name's first letter is in
                // the filter.
                if (only != null)
                {
                    legs.RemoveAll(leg => only.IndexOf(leg.Name[0]) < 0);
                }
                foreach (PelmezoSelfTest151.Leg leg in legs)
                {
                    // Substring(0, 2) logs just the leg's letter and bracket, e.g. "A)".
                    Log("    plan " + leg.Name.Substring(0, 2) + " " +
                        PelmezoCompanionNav.ProbePlan(h, leg.Start, leg.Goal));
                }
                // The box count covers only this stage, counted from made0; the metres are the sum
                // of Best over the legs that remain.
                Log("  " + (PelmezoSelfTest145.s_built.Count - made0) + " boxes, " + legs.Count +
                    " legs, " + legs.Sum(l => l.Best).ToString("0") + " m of best ways");
            }, 2f);

            // A fresh Score is handed to RunLegs, whose own steps are passed through here; the
            // last stage reads Passed, Ran, Walked and Time from it.
            score = new PelmezoSelfTest151.Score();
            foreach (object step in PelmezoSelfTest151.RunLegs("v286", player, () => h, legs, At,
                Step, Log, score))
            {
                yield return step;
            }

            yield return Step("v286 score and cleanup", () =>
            {
                Log("  harder labyrinths: " + score.Passed + " of " + score.Ran +
                    " legs solved the best way; walked " + score.Walked.ToString("0") +
                    " m, " + score.Time.ToString("0") + " s on the legs it finished");
                foreach (PelmezoHireling x in PelmezoHire.Mine(player).ToList())
                {
                    x.Quit("selftest");
                }
                PelmezoHire.SaveRoster(player, new List<PelmezoHire.RosterEntry>());
                PelmezoSelfTest145.ClearCourse();
                // The player goes back to world x -11, z -10, not a site point, at the height
                // SafeY gives for it, once the course is cleared.
                Vector3 t = new Vector3(-11f, 0f, -10f);
                t.y = PelmezoSelfTest145.SafeY(t);
                player.TeleportTo(t, Quaternion.identity, true);
            }, 2f);
        }
    }
}
