/*
 * Builds five flight courses high over the terrain and runs a flying companion through them as one
 * coroutine of timed steps, each handed to Step and yielded in turn. The early steps clear old
 * companions and course boxes, lift the site 16 m above the highest ground and water, spawn and
 * configure a flying companion, then build every course and record it as a Leg. Legs A to C and E
 * go through RunLeg, which hands them to FefSelfTest151.RunLegs and then checks the per-leg clip
 * counter that each leg's Tick callback fills in. D is watched frame by frame in this method
 * instead. The step closures share h, Y0, legs, extra and the D positions, so the clean-slate step
 * must run before the build step, and the build step before any leg.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Sky labyrinths for a flying companion: a four-storey sealed tower, a 27 m chimney it
/// climbs half-floor by half-floor, a window wall, a sealed box it can't get into and has
/// to give up on, and a balcony it only gets into by going round. The filter picks legs by
/// their letters.
/// </summary>
public static class FefSelfTest287
{
    /// <summary>
    /// Passes each check, with its failure text, on to FefSelfTest151.E, so every check here is
    /// handled the same way as in that test.
    /// </summary>
    private static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

    /// <summary>
    /// A solid box between two corners, made the way the course's own boxes are.
    /// </summary>
    internal static GameObject Slab(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);

    /// <summary>
    /// Per-leg record filled by that leg's Tick callback: how many calls found the companion's
    /// middle inside solid geometry, and a description of the first one.
    /// </summary>
    private class Extra
    {
        /// <summary>
        /// ClipAt is written only once, because Clips++ == 0 compares the count from before the
        /// increment.
        /// </summary>
        public int Clips; public string ClipAt;
    }

    /// <summary>
    /// A flying companion: a four-storey sealed tower with a hatch, a 27 m chimney, a wall of
    /// glass, a sealed box it can't get into and a balcony open only at the back.
    /// </summary>
    [FefScope("flymaze3", "v287", new string[] { }, Doc =
        "a flying companion: a four-storey sealed tower, a 27 m chimney, a window wall, nowhere to land, a hidden balcony (filter: leg letters)")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // Null until the companion step finds it; later steps and the () => h getter read whatever
        // it holds by then.
        var h = (FefHireling)null;
        var O = new Vector3(-21f, 0f, 60f);    // far off anything else this session has built
        // Stays 0 until the clean-slate step sets it from the terrain scan; At and V read it when
        // they are called, so nothing built before that step gets the right height.
        var Y0 = 0f;
        var legs = new List<FefSelfTest151.Leg>();
        var extra = new Dictionary<FefSelfTest151.Leg, Extra>();
        // A null filter means run every leg; otherwise it is uppercased, so "ad" selects A and D.
        var only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant();
        // D is not in the legs list, so it gets its own flag: true when there is no filter or the
        // filter contains D.
        var runD = only == null || only.IndexOf('D') >= 0;
        var dLedge = Vector3.zero;
        var dCage = Vector3.zero;

        // Site coordinates: x and z are offsets from O and y is metres above Y0, read at call
        // time.
        Vector3 At(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
        // Prints a world point in site coordinates, so a point 3 m east of O and 18 m above Y0
        // reads "(3.0, 18.0, 0.0)".
        string V(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";

        // Only logs the run's title, plus the chosen letters when a filter is set.
        yield return Step("v287 start", () =>
        {
            Log("  harder sky labyrinths: a four-storey sealed tower, a 27 m chimney, a window wall, nowhere to land, a hidden balcony"
                + (only != null ? " (legs " + only + ")" : ""));
        }, 0.3f);

        yield return Step("v287 clean slate, the site, a flying companion", () =>
        {
            // Old companions quit and the saved roster is emptied, so the later lookup with
            // FirstOrDefault finds only the one spawned below.
            foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // Starts far below any terrain, so the first sample always replaces it.
            var be = -10000f;
            // 4 m grid over site x -12..214 and z -24..40, the footprint of all five courses.
            for (float x = -12f; x <= 214f; x += 4f)
                for (float z = -24f; z <= 40f; z += 4f)
                {
                    float fg = O.x + x, fh = O.z + z;
                    float g = ZoneSystem.instance.GetGroundHeight(new Vector3(fg, 0f, fh));
                    // Takes the higher of the zone ground and the world generator height when the
                    // generator exists; if that call throws, the zone height alone counts.
                    try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(fg, fh)); } catch { }
                    be = Mathf.Max(be, g);
                }
            // Example: highest ground 37.2 and water at 30 gives Ceil(53.2) = 54, so every course
            // floats at least 16 m over anything under it.
            Y0 = Mathf.Ceil(Mathf.Max(be, ZoneSystem.instance.m_waterLevel) + 16f);
            int c = FefSelfTest151.ClearTrees(new Vector3(O.x + 100f, Y0, O.z + 8f), new Vector3(240f, 60f, 70f));
            Log("  left in the way from before: " + FefSelfTest151.ClearLeftovers(new Vector3(O.x + 100f, Y0 + 10f, O.z + 8f), new Vector3(240f, 40f, 70f)));
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            // If the template lookup throws, the material is left null.
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
            catch { FefSelfTest145.s_mat = null; }
            // The player's start pad; its top is at Y0, the same height the player is placed at
            // next.
            var start = Slab(At(-14f, -1f, 20f), At(-8f, 0f, 26f));
            // Makes the new collider visible to physics before the player is set down on it.
            Physics.SyncTransforms();
            FefSelfTest145.PutPlayer(player, At(-11f, 0f, 23f));
            Log("  site at " + FefSelfTest145.V(At(0, 0, 0))
                + ", " + (Y0 - be).ToString("0") + " m over the highest ground, cleared " + c);
            foreach (var old in FefHire.Mine(player).ToList()) old.Quit("selftest");
            var spawned = FefSelfTest151.Fef("companion spawn female Skyfolk Fighter", Log);
            // If the first spawn's reply lacks "joins you", a second race is tried; the check
            // after it fails unless one of the two replies has that text.
            if (!spawned.Contains("joins you")) spawned = FefSelfTest151.Fef("companion spawn female Fairy Fighter", Log);
            E(spawned.Contains("joins you"), "spawn failed: " + spawned);
        }, 2f);

        yield return Step("v287 the companion: passive, close follow, can fly", () =>
        {
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            var st = h.Settings;
            // Passive, not staying put, following at 1 to 3 m. The changed settings object is
            // saved back, and the job is copied, changed to Follow and saved the same way.
            st.Aggro = HireAggro.Passive; st.Stay = false; st.TravelMin = 1f; st.TravelMax = 3f;
            h.SaveSettings(st);
            var j = h.Job.Copy();
            j.Job = HireJob.Follow;
            h.SaveJob(j);
            h.TeleportTo(At(-10f, 0f, 21f));
            FefSelfTest280.Lighten(h, Log);
            Log("  " + h.Name + ": " + h.Race + " " + h.Class + " level " + h.Level
                + ", can fly: " + FefCompanionFlight.CanFly(h) + " (" + (FefCompanionFlight.WhyGrounded(h) ?? "wings") + ")");
            // Every leg needs flight, so the run stops here when the companion is grounded, after
            // the reason has been logged.
            E(FefCompanionFlight.CanFly(h), "this companion can't fly: " + FefCompanionFlight.WhyGrounded(h));
        }, 1f);

        yield return Step("v287 build the harder sky labyrinths", () =>
        {
            int before = FefSelfTest145.s_built.Count;

            // Each tuple (x, y, f) is a hole at cell (x, y) in floor f that opens onto floor f -
            // 1: (6,6) in floor 1, (0,6) in floor 2 and (6,0) in floor 3, so the climb crosses
            // each storey to a different corner.
            var cut = new[] { (6, 6, 1), (0, 6, 2), (6, 0, 3) };    // the floors' holes
            var m = new FefSelfTest152.Maze[4];
            for (int f = 0; f < 4; f++) m[f] = new FefSelfTest152.Maze(7);
            // The holes are marked in the Off grids before any carving.
            foreach (var (x, y, f) in cut) m[f].Off[x, y] = true;
            // Fixed seed, so the tower is the same on every run; that is why the failure at the
            // check below blames the seed.
            var rnd = new System.Random(2871);
            // Carve starts differ per floor: the ground floor at (0, 3), where the leg starts, the
            // middle floors at the centre, and the top floor at (0, 0), under the roof's hatch.
            m[0].Carve(rnd, 0, 3); m[0].Loops(rnd, 2);
            m[1].Carve(rnd, 3, 3); m[1].Loops(rnd, 2);
            m[2].Carve(rnd, 3, 3); m[2].Loops(rnd, 2);
            m[3].Carve(rnd, 0, 0); m[3].Loops(rnd, 2);
            // open a wall beside each hole
            foreach (var (x, y, f) in cut)
            {
                // East[x, y] is the wall between x and x + 1, so a hole in the east column opens
                // its west wall and one in column 0 opens its east wall. For example, (6,6) clears
                // East[5,6] and (0,6) clears East[0,6].
                if (x > 0) m[f].East[x - 1, y] = false; else m[f].East[x, y] = false;
            }

            // dijkstra the tower: floor f is nodes 49f + 7y + x, and a hole joins a cell to
            // the one on the floor above it
            const int F = 49;
            // 196 nodes over four floors; floor 2, cell (0, 6) is node 98 + 42 = 140.
            var dist = new float[4 * F]; var seen = new bool[4 * F];
            for (int i = 0; i < dist.Length; i++) dist[i] = float.MaxValue;
            // Node 21 is cell (0, 3) of the ground floor, the cell that holds the leg's start
            // point at site (1.5, 10.5).
            dist[3 * 7 + 0] = 0f;                               // start at (0, 3) of the ground floor
            // Plain Dijkstra with a linear search for the nearest unvisited node; it ends once no
            // reachable unvisited node is left.
            for (; ; )
            {
                int best = -1; float bd = float.MaxValue;
                // Declared inside the loop so that it reads bd, the distance of the node just
                // taken.
                void Relax(int v, float w)
                {
                    if (bd + w < dist[v]) dist[v] = bd + w;
                }
                // A node whose distance is still float.MaxValue is never chosen, because the
                // comparison is strict.
                for (int i = 0; i < dist.Length; i++) if (!seen[i] && dist[i] < bd) { bd = dist[i]; best = i; }
                if (best < 0) break;
                seen[best] = true;
                int f0 = best / F, cell = best % F, x = cell % 7, y = cell / 7;
                var mz = m[f0];
                // Moving one cell costs 3 m, the cell size; North[x, y] is the wall between rows y
                // and y + 1.
                if (x + 1 < 7 && !mz.East[x, y]) Relax(f0 * F + y * 7 + x + 1, 3f);
                if (x > 0 && !mz.East[x - 1, y]) Relax(f0 * F + y * 7 + x - 1, 3f);
                if (y + 1 < 7 && !mz.North[x, y]) Relax(f0 * F + (y + 1) * 7 + x, 3f);
                if (y > 0 && !mz.North[x, y - 1]) Relax(f0 * F + (y - 1) * 7 + x, 3f);
                // Going up a floor needs a hole in the floor above at the same cell. Each floor
                // change costs only 0.5, whichever way it goes.
                if (f0 + 1 < 4 && m[f0 + 1].Off[x, y]) Relax(best + F, 0.5f);
                if (f0 > 0 && mz.Off[x, y]) Relax(best - F, 0.5f);
            }
            // Node 147 is cell (0, 0) of the top floor, right under the hatch; the 4.5 m added
            // below is the climb from that floor to the roof.
            float best4 = dist[3 * F];
            E(best4 < float.MaxValue, "the four-storey tower has no way up (seed)");
            best4 += 4.5f;                                      // up through the hatch

            // build them: the ground floor solid, the floors above cut round their holes,
            // the maze walls 2.5 m tall and a shell round each floor up to the next
            int parts = 0;
            for (int f = 0; f < 4; f++)
            {
                // Floors sit at 0, 4.5, 9 and 13.5 m, each slab 0.3 m thick under its walking
                // surface.
                float flyer = f * 4.5f;
                // The ground floor is one solid 21 x 21 m slab.
                if (f == 0)
                    Slab(At(0, -1f, 0), At(21f, 0f, 21f));
                else
                    for (int y = 0; y < 7; y++)
                    {
                        int x = 0;
                        // Merges runs of solid cells into one slab per run. In row 6 of floor 1,
                        // cells 0 to 5 become one slab from x = 0 to 18, and hole cell 6 stays
                        // open.
                        while (x < 7)
                        {
                            if (m[f].Off[x, y]) { x++; continue; }
                            int s = x;
                            while (x < 7 && !m[f].Off[x, y]) x++;
                            Slab(At(s * 3f, flyer - 0.3f, y * 3f), At(x * 3f, flyer, y * 3f + 3f));
                        }
                    }
                // Adds whatever count the maze's Build returns; the log calls these wall runs.
                parts += m[f].Build(At, 0f, 0f, flyer, 3f, 2.5f);
                // For the ground floor this is 4.2, the underside of floor 1; for the top floor it
                // is 17.7, the underside of the roof.
                float top = (f + 1) * 4.5f - 0.3f;              // under the next floor
                // Four 0.3 m slabs around the 21 m square close the gap between the 2.5 m wall
                // tops and the next floor, so floors connect only through the holes.
                Slab(At(-0.15f, flyer + 2.5f, -0.15f), At(21.15f, top, 0.15f));
                Slab(At(-0.15f, flyer + 2.5f, 20.85f), At(21.15f, top, 21.15f));
                Slab(At(-0.15f, flyer + 2.5f, -0.15f), At(0.15f, top, 21.15f));
                Slab(At(20.85f, flyer + 2.5f, -0.15f), At(21.15f, top, 21.15f));
            }
            // The roof sits 4 x 4.5 m up, where a fifth floor would be.
            float top2 = 18f;                                  // the roof
            // the roof, open over the corner cell for the hatch
            for (int y = 0; y < 7; y++)
                if (y != 0) Slab(At(0, top2 - 0.3f, y * 3f), At(21, top2, y * 3f + 3f));
                else Slab(At(3, top2 - 0.3f, y * 3f), At(21, top2, y * 3f + 3f));
            // A ledge west of the tower whose top is 4.5 m below the roof, so the companion must
            // come out of the hatch and drop outside to reach the goal.
            Slab(At(-6, 12.5f, -1), At(0, 13.5f, 5));    // the landing outside, where you wait
            Physics.SyncTransforms();
            Vector3 start = At(1.5f, 0f, 10.5f), goal = At(-3f, 13.5f, 2f);
            Log("  A) the four-storey tower: " + 4 + " floors of " + 7 + " x " + 7 + ", " + parts
                + " wall runs, holes " + string.Join(", ", cut.Select(x => "(" + x.Item1 + ", " + x.Item2 + ") into floor " + x.Item3))
                + ", the hatch over (" + 0 + ", " + 0 + "); the best way " + best4.ToString("0") + " m over the ground");
            var A = new FefSelfTest151.Leg
            {
                Name = "A) the four-storey sealed tower - up every floor and out of the hatch to you",
                Start = start, Goal = goal, Best = best4,
                MaxRatio = 1.5f, Floor = Y0, Timeout = 240f, MaxDrop = 100f, Teleport = true, MustFly = true,
            };
            // One zone for each of floors 1 to 3, inset 0.2 m from the shell and ending 0.5 m
            // under the next floor.
            for (int f = 1; f < 4; f++)             // inside floor f, below the next floor's fill
                A.Must.Add(new FefSelfTest151.Zone("inside floor " + f, At(0.2f, f * 4.5f + 0.1f, 0.2f), At(20.8f, (f + 1) * 4.5f - 0.5f, 20.8f)));
            // Spans 1 m below and above the roof over the hatch cell.
            A.Must.Add(new FefSelfTest151.Zone("the hatch", At(0, top2 - 1f, 0f), At(3, top2 + 1f, 3f)));
            legs.Add(A); extra[A] = new Extra();

            // --- B, a chimney as tall as its building ---

            Slab(At(39.70f, -1f, 7.70f), At(44.30f, 0f, 12.30f));     // the foot of the inside, sealed
            Slab(At(39.70f, 0f, 7.70f), At(44.30f, 27f, 8.00f));      // a skin all round
            Slab(At(39.70f, 0f, 12.00f), At(44.30f, 27f, 12.30f));
            Slab(At(44.00f, 0f, 8.00f), At(44.30f, 27f, 12.00f));
            Slab(At(39.70f, 0f, 8.00f), At(40.00f, 27f, 12.00f));
            int chh = 0;
            {
                // Half-floors at 4, 7, ... 25 m, eight in all, so chh ends at 8. Even ones cover x
                // 40..42.6 and odd ones x 41.4..44, each leaving a 1.4 m gap on alternate sides.
                for (float floorY = 4f; floorY < 25.5f; floorY += 3f, chh++)
                    if (chh % 2 == 0) Slab(At(40f, floorY - 0.3f, 8f), At(42.6f, floorY, 12f));
                    else Slab(At(41.4f, floorY - 0.3f, 8f), At(44f, floorY, 12f));
                // The exit landing is against the east skin, with its top at the chimney's 27 m
                // rim.
                Slab(At(44.30f, 26f, 7f), At(50f, 27f, 13f));            // the landing beside its top
            }
            var bFoot = At(41f, 0f, 10f);
            var bTop = At(47f, 27f, 10f);
            // With 8 half-floors: 8 x 2.6 + 6 = 26.8 m.
            float bBest = chh * 2.6f + 6f;
            Log("  B) the chimney: " + 27f.ToString("0") + " m high, "
                + chh + " half-floors 3 m apart (1.4 m to rise through)");
            var B = new FefSelfTest151.Leg
            {
                Name = "B) the chimney - from its sealed foot, zig-zag up 27 m, out of the top",
                Start = bFoot, Goal = bTop, Best = bBest,
                MaxRatio = 1.6f, Floor = Y0, Timeout = 150f, MaxDrop = 100f, Teleport = true, MustFly = true,
            };
            B.Must.Add(new FefSelfTest151.Zone("halfway up the chimney", At(40f, 12f, 8f), At(44f, 15f, 12f)));
            // The probes below must see the chimney's slabs.
            Physics.SyncTransforms();
            // probed plans from its foot: over the first half-floor, the second, and 20 m up
            Vector3 up = At(41f, 1.1f, 10f);
            Log("    fly plan over the first half-floor: " + FefCompanionFlight.ProbePlan(h, up, At(43.3f, 5.3f, 10f)));
            Log("    fly plan over the second: " + FefCompanionFlight.ProbePlan(h, up, At(40.7f, 8.3f, 10f)));
            Log("    fly plan to 20 m up inside: " + FefCompanionFlight.ProbePlan(h, up, At(42f, 20.3f, 10f)));
            legs.Add(B); extra[B] = new Extra();

            // --- C, a wall with one window off the line ---

            Slab(At(60f, -1f, 8f), At(66f, 0f, 14f));              // the near pad
            Slab(At(104f, -1f, 8f), At(110f, 0f, 14f));            // the far pad
            Slab(At(84.75f, -12f, -20f), At(85.25f, 26f, 21.5f));   // the wall from the south up
            Slab(At(84.75f, -12f, 24.5f), At(85.25f, 26f, 36f));    // and from the north down
            Slab(At(84.75f, -12f, 21.5f), At(85.25f, 1f, 24.5f));   // under the sill
            Slab(At(84.75f, 4f, 21.5f), At(85.25f, 26f, 24.5f));    // over the head
            var south = At(63f, 0f, 11f);
            var north = At(107f, 0f, 11f);
            // Through the window's centre: 22 m east and 12 m north, about 25.1 m each way, so
            // about 50.1 m against 44 m straight across.
            float best2 = Vector3.Distance(south, At(85f, 0f, 23f)) + Vector3.Distance(At(85f, 0f, 23f), north);
            Log("  C) the window wall: " + Utils.DistanceXZ(south, north).ToString("0")
                + " m across, the window 12 m off the line; the best way " + best2.ToString("0") + " m");
            var C = new FefSelfTest151.Leg
            {
                Name = "C) the window wall - 44 m across, through the one window 12 m off the line",
                Start = south, Goal = north, Best = best2,
                MaxRatio = 1.35f, Floor = Y0, Timeout = 90f, MaxDrop = 100f, Teleport = true, MustFly = true,
            };
            // The zone reaches a metre either side of the wall and a little past the window's
            // edges.
            C.Must.Add(new FefSelfTest151.Zone("the window", At(84f, 0.8f, 21.3f), At(86f, 4.2f, 24.7f)));
            legs.Add(C); extra[C] = new Extra();

            // --- D, nowhere to land: you sealed in a box it can't get into, and its 4 x 4 m
            // ledge to come back down on ---

            Slab(At(125f, -1f, 8f), At(129f, 0f, 12f));            // its ledge
            Slab(At(149.7f, -0.30f, 8.20f), At(153.3f, 0f, 11.8f));   // the box's floor
            Slab(At(149.7f, 3.00f, 8.20f), At(153.3f, 3.3f, 11.8f));   // its ceiling
            Slab(At(149.7f, 0f, 8.20f), At(150f, 3f, 11.8f));          // its four walls
            Slab(At(153f, 0f, 8.20f), At(153.3f, 3f, 11.8f));
            Slab(At(150f, 0f, 8.20f), At(153f, 3f, 8.5f));
            Slab(At(150f, 0f, 11.5f), At(153f, 3f, 11.8f));
            // Kept outside the build step so the D steps and the watch loop can read them.
            dLedge = At(127f, 0f, 10f);                          // it, on its ledge
            dCage = At(151.5f, 0f, 10f);                         // you, in the box
            Log("  D) nowhere to land: the sealed box " + Utils.DistanceXZ(dLedge, dCage).ToString("0")
                + " m from its 4 x 4 m ledge, " + (Y0 - ZoneSystem.instance.GetGroundHeight(dLedge)).ToString("0") + " m over the ground");

            // --- E, a balcony it can't reach, only enter, by going round ---

            Slab(At(170f, -1f, 8f), At(176f, 0f, 14f));               // where it starts
            // Walled on the west, south and north and roofed over, so the only way in is the open
            // east side, facing away from the start.
            Slab(At(195.7f, -0.5f, 7.7f), At(200f, 0f, 14.3f));      // the balcony's floor
            Slab(At(195.7f, 0f, 7.7f), At(196f, 3f, 14.3f));         // its west wall, facing you
            Slab(At(196f, 0f, 7.7f), At(200f, 3f, 8f));              // the south side
            Slab(At(196f, 0f, 14f), At(200f, 3f, 14.3f));            // the north side, the east left open
            Slab(At(195.7f, 3f, 7.7f), At(200f, 3.3f, 14.3f));       // the roof
            var balC = At(173f, 0f, 11f);                          // where it starts
            var balG = At(198.5f, 0f, 11f);                        // inside, under the roof
            // Start to the balcony's northwest corner (about 23.4 m), 4 m along its north side,
            // then in to the goal (about 4.9 m): about 32.4 m.
            float best3 = Vector3.Distance(balC, At(196f, 0f, 15.5f)) + 4f + Vector3.Distance(At(200.5f, 0f, 15.5f), balG);
            var Bal = new FefSelfTest151.Leg
            {
                Name = "E) the hidden balcony - round the back and in under its roof",
                Start = balC, Goal = balG, Best = best3,
                MaxRatio = 1.45f, Floor = Y0, Timeout = 60f, MaxDrop = 100f, Teleport = true, MustFly = true,
            };
            // The box just east of the open side, which the companion has to pass through to get
            // in.
            Bal.Must.Add(new FefSelfTest151.Zone("past the balcony's open side", At(200f, -0.5f, 7f), At(204f, 4f, 15f)));
            legs.Add(Bal); extra[Bal] = new Extra();
            Log("  E) the hidden balcony: walled on the side facing you, open at the back; the best way " + best3.ToString("0") + " m");

            // everything is in now
            Physics.SyncTransforms();

            // only the legs asked for
            if (only != null) legs.RemoveAll(x => only.IndexOf(x.Name[0]) < 0);
            foreach (var lg in legs)
            {
                var ex = extra[lg];
                // The middle is half the collider height times the world scale above the feet, or
                // 0.9 m without a collider. Each call whose 0.12 m sphere there overlaps the
                // navigation mask, ignoring triggers, counts as one clip.
                lg.Tick = (t, hc) =>
                {
                    float r = hc.Hum.m_collider != null ? hc.Hum.m_collider.height * hc.transform.lossyScale.y * 0.5f : 0.9f;
                    var g = hc.transform.position + Vector3.up * r;      // the middle of it
                    if (Physics.CheckSphere(g, 0.12f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                        if (ex.Clips++ == 0) ex.ClipAt = V(g) + " at " + t.ToString("0.0") + " s";
                };
            }
            // Counts only the boxes this step added to the course list.
            Log("  " + (FefSelfTest145.s_built.Count - before) + " boxes, " + legs.Count + " legs" + (runD ? " and D" : ""));
        }, 2f);

        // Shared by RunLegs and the D step, which raises Ran and Passed itself.
        var score = new FefSelfTest151.Score();

        // one leg, then whether its middle ever went inside something
        IEnumerable<object> RunLeg(FefSelfTest151.Leg lg)
        {
            var ex = extra[lg];
            // The getter is passed so RunLegs always reads the current h.
            foreach (var s in FefSelfTest151.RunLegs("v287", player, () => h, new List<FefSelfTest151.Leg> { lg }, V, Step, Log, score)) yield return s;
            // Substring(0, 2) gives the leg's tag, such as "A)".
            yield return Step("v287 " + lg.Name.Substring(0, 2) + " never through anything", () =>
            {
                var fl = h.Nav.Fly;
                Log("  inside something " + ex.Clips + " frames" + (ex.Clips > 0 ? " (first " + ex.ClipAt + ")" : "")
                    + "; took off " + fl.Takeoffs + ", plans " + fl.Plans + ", straight lines " + fl.Directs
                    + ", " + fl.AirTime.ToString("0.0") + " s in the air");
                E(ex.Clips == 0, "its middle went inside something " + ex.Clips + " frames (first " + ex.ClipAt + ")");
            }, 0.3f);
        }

        // Letters below 'D' are A, B and C, so the order is A, B, C, then D, then E.
        foreach (var lg in legs.Where(x => x.Name[0] < 'D'))
            foreach (var s in RunLeg(lg)) yield return s;

        // the box, on its own: go, watch it give up and come down on its ledge
        if (runD)
        {
            // State the watch loop fills in and the check step reads; a time of -1 means it has
            // not happened yet.
            var t0 = 0f; var minY = 0f; float lo = 0; var maxDrop = 0f; var gaveAt = -1f; var landedAt = -1f;
            bool down = false; int clips = 0; string clipAt = "";
            yield return Step("v287 D) nowhere to land: go", () =>
            {
                FefSelfTest145.PutPlayer(player, dCage);
                // Navigation and flight counters are reset, so the logged counts cover only this
                // leg.
                h.Nav.ResetCounters(); h.Nav.Clear(); h.Nav.Fly.ResetCounters();
                h.TeleportTo(dLedge);
                t0 = Time.time; minY = dLedge.y;
                Log("  you shut in the box at " + V(dCage) + ", it on its ledge at " + V(dLedge));
            }, 0.5f);

            // The watch lasts at most 100 s.
            var stD = 100f;
            {
                float end = Time.time + stD;
                while (Time.time < end && landedAt < 0f)
                {
                    // Stops watching if the companion or its view is gone.
                    if (h == null || h.View == null || !h.View.IsValid()) break;
                    var p = h.transform.position;
                    var fl = h.Nav.Fly;
                    float r = h.Hum.m_collider != null ? h.Hum.m_collider.height * h.transform.lossyScale.y * 0.5f : 0.9f;
                    // The same middle-of-body clip test as the legs' Tick, here once per frame
                    // from the feet position p.
                    if (Physics.CheckSphere(p + Vector3.up * r, 0.12f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                        if (clips++ == 0) { clipAt = V(p) + " at " + (Time.time - t0).ToString("0.0") + " s"; }
                    minY = Mathf.Min(minY, p.y);
                    // While airborne and not swimming, lo keeps the highest point of this spell.
                    // On touching down the drop lo - p.y is recorded; peaking at 5 and landing at
                    // 1.5 records 3.5, exactly the limit checked below.
                    if (!h.Hum.IsOnGround() && !h.Hum.IsSwimming())
                    {
                        if (!down) { down = true; lo = p.y; }
                        else lo = Mathf.Max(lo, p.y);
                    }
                    else if (down) { down = false; maxDrop = Mathf.Max(maxDrop, lo - p.y); }
                    // Records the first frame on which the flight's give-up count is above zero.
                    if (gaveAt < 0f && fl.GaveUps > 0) gaveAt = Time.time - t0;
                    // Only a landing after giving up counts, which ends the loop.
                    if (gaveAt >= 0f && !fl.Flying && h.Hum.IsOnGround()) landedAt = Time.time - t0;
                    yield return null;
                }
            }
            yield return Step("v287 D) nowhere to land: it gives up and comes down on its ledge, not out of the sky", () =>
            {
                // Ran is raised before the checks, so a failed D still counts as run.
                score.Ran++;
                var stt = h.Nav; var fl = stt.Fly;
                var p = h.transform.position;
                Log("  " + (gaveAt >= 0f ? "gave up at " + gaveAt.ToString("0.0") + " s" : "never gave up")
                    + ", " + (landedAt >= 0f ? "down at " + landedAt.ToString("0.0") + " s" : "not down")
                    + " at " + V(p) + "; lowest " + (minY - Y0).ToString("0.0")
                    + " m vs the ledge, biggest drop " + maxDrop.ToString("0.0") + " m, inside something " + clips + " frames");
                Log("  flight: took off " + fl.Takeoffs + ", landed " + fl.Landings + ", "
                    + fl.AirTime.ToString("0.0") + " s in the air, plans " + fl.Plans
                    + " (straight lines " + fl.Directs + "), re-plans " + fl.Replans
                    + ", gave up " + fl.GaveUps + ", went back over a floor " + fl.Retreats
                    + (fl.Flying ? "; STILL IN THE AIR" : ""));
                // When any check below throws, the catch logs the navigation trace and rethrows,
                // so the failure still ends the step.
                try
                {
                    E(fl.Takeoffs > 0, "it never took to the air");
                    E(gaveAt >= 0f, "it never gave up on a way in that isn't there");
                    E(landedAt >= 0f, "it never came down after giving up");
                    // The ledge top is at Y0, so this allows at most 1.2 m below it.
                    E(minY > Y0 - 1.2f, "it came down out of the sky (" + (minY - Y0).ToString("0.0") + " m under the ledge)");
                    // 3.2 m is a little more than the 2.83 m half-diagonal of the 4 x 4 m ledge.
                    E(Utils.DistanceXZ(p, dLedge) < 3.2f && Mathf.Abs(p.y - dLedge.y) < 0.6f, "it isn't on its ledge (" + V(p) + ")");
                    E(maxDrop <= 3.5f, "it dropped " + maxDrop.ToString("0.0") + " m in one go");
                    E(clips == 0, "its middle went inside something " + clips + " frames (first " + clipAt + ")");
                }
                catch
                {
                    // Trace times are shown from t0, shifted back by 0.5 s.
                    for (int i = 0; i < stt.Trace.Count; i++)
                        Log("    " + (stt.TraceAt[i] - t0 - 0.5f).ToString("0.0").PadLeft(6) + " s  " + V(stt.TracePos[i]) + "  " + stt.Trace[i]);
                    throw;
                }
                // Reached only when none of the checks threw.
                score.Passed++;
            }, 0.3f);
        }

        // Only E is left after D.
        foreach (var lg in legs.Where(x => x.Name[0] > 'D'))
            foreach (var s in RunLeg(lg)) yield return s;

        yield return Step("v287 score and cleanup", () =>
        {
            Log("  harder sky labyrinths: " + score.Passed + " of " + score.Ran + " legs right; "
                + score.Walked.ToString("0") + " m over the ground, " + score.Time.ToString("0") + " s on the legs it finished");
            foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // A fixed world point, not a site point, with its height taken from SafeY before the
            // player is teleported there.
            var back = new Vector3(-11f, 0f, -10f);
            back.y = FefSelfTest145.SafeY(back);
            player.TeleportTo(back, Quaternion.identity, true);
        }, 2f);
    }
}
