/*
 * Builds a floating test course above the terrain and drives one hired companion through up to
 * seven legs, checking when it flies and when it must walk. Steps yields a fixed chain of named
 * steps: clear the roster and place the site, spawn and set up a flyer, and build the three-storey
 * maze tower, open gap, crawlway and hill. Then, for each leg, an optional body or armour change,
 * the leg itself through FefSelfTest151.RunLegs, and a check of clip frames and flight counters.
 * The step closures share h, current, y0, legs and extra, so the steps must run in the order
 * yielded. A final step prints the score, dismisses the companions and clears the course.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest280
{
    // A flying companion through stacked sky labyrinths: a sealed tower (three
    // maze floors where every floor above the first is reached through a
    // hatch, and it must come up through them flying), an open sky, a
    // crawlway with a roof no flier rises under, and a hill it walks up in
    // armour too heavy to fly in, or as a Human Fighter that has no wings.
    [FefScope("flymaze2", "v280", new string[] { }, Doc = "a flying companion through maze8's sealed three storeys, an open sky, and where it must walk (filter: leg letters)")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // Forwards to Steps with its default tag and flyer descriptor.
        foreach (var b in Steps(player, Step, Log, filter)) yield return b;
    }

    static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

    private class Extra
    {
        /// <summary>
        /// Set for legs that must end with no takeoff and zero air time.
        /// </summary>
        public bool NoTakeoff;
        /// <summary>
        /// Set for the open-sky leg; the check afterwards demands zero plans and at least one
        /// straight line.
        /// </summary>
        public bool NoPlan;
        /// <summary>
        /// Roster descriptor to spawn before this leg; it is compared with current so an unchanged
        /// body is not respawned.
        /// </summary>
        public string Spawn;
        /// <summary>
        /// Hand over and equip a chest piece of 12+ weight before the leg, and unequip it after.
        /// </summary>
        public bool Armour;
        /// <summary>
        /// The equipped chest piece, kept so the after-leg step can unequip that exact item.
        /// </summary>
        public ItemDrop.ItemData Worn;
        /// <summary>
        /// Frames in which the sphere at the companion's mid-height overlapped the nav mask,
        /// counted by the leg's Tick.
        /// </summary>
        public int Clips;
        /// <summary>
        /// Position (via P2) and time of the first overlapping frame only.
        /// </summary>
        public string ClipAt;
    }

    // A heavy body down to what a companion wears to fly: chest, leg and
    // head pieces of 12 weight or more come off.
    internal static void Lighten(FefHireling h, Action<string> Log)
    {
        // With no companion or no humanoid body there is nothing to unequip.
        if (h == null || h.Hum == null) return;
        var took = new List<string>();
        // Iterates a ToList snapshot, so unequipping inside the loop does not touch the sequence
        // being walked.
        foreach (var it in h.Hum.GetInventory().GetEquippedItems().ToList())
        {
            var t = it.m_shared.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs
               && t != ItemDrop.ItemData.ItemType.Helmet) continue;
            // Pieces under 12 weight stay on; weapons, shields and other slots are never
            // considered.
            if (it.m_shared.m_weight < 12f) continue;
            h.Hum.UnequipItem(it, false);
            took.Add(Localization.instance.Localize(it.m_shared.m_name));
        }
        if (took.Count > 0)
        {
            // Saving is wrapped so a failing save cannot abort the step.
            try { h.Pack?.Save(); } catch { }
            Log("  took off its heavy armour so it can fly: " + string.Join(", ", took));
        }
    }

    internal static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter,
                                              string tag = "v280", string flyer = "female Skyfolk Fighter")
    {
        // go builds one box between two opposite corners through FefSelfTest145.Box.
        GameObject go(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }

        var o = new Vector3(-21f, 0f, 60f);
        // Stays 0 until the site step sets it, so every point P returns depends on that step
        // having run first.
        float y0 = 0f;
        FefHireling h = null;
        var legs = new List<FefSelfTest151.Leg>();
        var extra = new Dictionary<FefSelfTest151.Leg, Extra>();
        // Upper-cased once, so filter "ac" keeps the legs whose names start with A or C.
        string only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant();
        // Descriptor of the body now spawned; a leg's Spawn is compared against it.
        string current = "";
        FefSelfTest151.Score score = null;

        // Site coordinates, relative to the corner and the deck height.
        Vector3 P(float x, float y, float z) { return new Vector3(o.x + x, y0 + y, o.z + z); }
        // The inverse of P, e.g. o + (30, y0 + 9, 13.5) prints as "(30.0, 9.0, 13.5)".
        string P2(Vector3 p) { return "(" + (p.x - o.x).ToString("0.0") + ", " + (p.y - y0).ToString("0.0") + ", " + (p.z - o.z).ToString("0.0") + ")"; }

        // a fresh roster with just this companion in it
        void Spawn(string what)
        {
            // Dismisses every current companion and saves an empty roster, so the spawn leaves
            // exactly one.
            foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            string a = FefSelfTest151.Fef("companion spawn " + what, Log);
            // If a Skyfolk spawn did not reply "joins you", it retries once with "Fairy" in place
            // of "Skyfolk".
            if (!a.Contains("joins you") && what.Contains("Skyfolk")) a = FefSelfTest151.Fef("companion spawn " + what.Replace("Skyfolk", "Fairy"), Log);
            E(a.Contains("joins you"), "spawn failed: " + a);
        }

        yield return Step(tag + " start", () =>
            Log("  the stacked sky labyrinths: a sealed three-storey tower up and back, an open sky, a crawlway, a hill three ways"
                + (only != null ? " (legs " + only + ")" : "")), 0.3f);

        // The site sits 16 m over the highest ground (or the water) around it.
        yield return Step(tag + " clean slate, the site, a flying companion", () =>
        {
            foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // Samples a 4 m grid from x -12 to 150 and z -12 to 36 around the corner, covering
            // every structure built later.
            float hi = -1e4f;
            for (float dx = -12f; dx <= 150f; dx += 4f) for (float dz = -12f; dz <= 36f; dz += 4f)
            {
                float x = o.x + dx, z = o.z + dz;
                float g = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
                // Takes the larger of the zone ground height and the world generator height; an
                // exception here is ignored.
                try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(x, z)); } catch { }
                hi = Mathf.Max(hi, g);
            }
            // E.g. highest ground 33.4 and water 30 give ceil(49.4) = 50.
            y0 = Mathf.Ceil(Mathf.Max(hi, ZoneSystem.instance.m_waterLevel) + 16f);
            int n = FefSelfTest151.ClearTrees(new Vector3(o.x + 70f, y0, o.z + 12f), new Vector3(170f, 40f, 40f));
            Log("  left in the way from before: " + FefSelfTest151.ClearLeftovers(new Vector3(o.x + 70f, y0 + 8f, o.z + 12f), new Vector3(170f, 24f, 40f)));
            // Boxes from FefSelfTest145 use this layer; the material falls back to null if the
            // template lookup throws.
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
            catch { FefSelfTest145.s_mat = null; }
            // An 8 x 8 m deck at the corner where the player stands.
            go(P(-8f, -1f, -8f), P(0f, 0f, 0f));
            // Syncs transforms so the new colliders are seen by physics queries before the player
            // is placed.
            Physics.SyncTransforms();
            FefSelfTest145.PutPlayer(player, P(-6f, 0f, -6f));
            Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (y0 - hi).ToString("0") + " m over the highest ground, cleared " + n);
            Spawn(flyer);
        }, 2f);

        yield return Step(tag + " the companion: passive, close follow, can fly", () =>
        {
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            // Passive, following, with travel distances held to 1-3 m.
            var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
            h.SaveSettings(s);
            var j = h.Job.Copy(); j.Job = HireJob.Follow; h.SaveJob(j);
            h.TeleportTo(P(-3f, 0f, -3f));
            // Strips heavy armour first, so the CanFly check below is about the body, not its
            // gear.
            Lighten(h, Log);
            var cap = h.Hum.m_collider;
            Log("  " + h.Name + ": " + h.Race + " " + h.Class + " level " + h.Level + ", body " + (cap != null
                ? (cap.radius * h.transform.lossyScale.y).ToString("0.00") + " x " + (cap.height * h.transform.lossyScale.y).ToString("0.00") + " m" : "?")
                + ", can fly: " + FefCompanionFlight.CanFly(h) + " (" + (FefCompanionFlight.WhyGrounded(h) ?? "wings") + ")");
            // The whole course rests on a flyer; the run stops here if this one is grounded.
            E(FefCompanionFlight.CanFly(h), "this companion can't fly: " + FefCompanionFlight.WhyGrounded(h));
            current = flyer;
        }, 1f);

        // ================================================== the stacked labyrinths
        // Three storeys, each a 9 x 9 maze of 3 m cells, 4.5 m apart. A hole
        // opens the floor above it; a chute opens a cell of its own floor.
        yield return Step(tag + " build the stacked sky labyrinths", () =>
        {
            int before = FefSelfTest145.s_built.Count;
            // (x, z, floor): each hole is two cells wide, x and x + 1, and joins that floor to the
            // one above.
            var holes = new (int, int, int)[]
            {
                (6, 7, 0), (1, 1, 0), (2, 5, 1), (5, 3, 1),
            };
            // (x, z, floor): a single open cell in that floor's own slab.
            var chutes = new (int, int, int)[] { (4, 6, 1), (6, 6, 2) };
            var maze = new FefSelfTest152.Maze[3];
            for (int f = 0; f < 3; f++) maze[f] = new FefSelfTest152.Maze(9);
            // Off is set before carving; the upper floor loses both cells of the hole from its
            // slab.
            foreach (var (x, z, f) in holes) { maze[f].Off[x + 1, z] = true; maze[f + 1].Off[x, z] = true; maze[f + 1].Off[x + 1, z] = true; }
            foreach (var (x, z, f) in chutes) maze[f].Off[x, z] = true;
            // A fixed seed, so the maze layout and best distance repeat on every run.
            var rng = new System.Random(2763);
            maze[0].Carve(rng, 0, 4); maze[0].Loops(rng, 2);
            maze[1].Carve(rng, 4, 4); maze[1].Loops(rng, 2);
            maze[2].Carve(rng, 8, 4); maze[2].Loops(rng, 2);
            // After carving, the wall between the two hole cells is opened on both floors.
            foreach (var (x, z, f) in holes) { maze[f].East[x, z] = false; maze[f + 1].East[x, z] = false; maze[f + 1].East[x + 1, z] = false; }
            // Opens the wall between a chute and its west neighbour.
            foreach (var (x, z, f) in chutes) maze[f].East[x - 1, z] = false;

            // the best way over the ground by dijkstra over the three storeys
            int rows = 9 * 9;
            var dist = new float[3 * rows];
            var done = new bool[3 * rows];
            for (int k = 0; k < dist.Length; k++) dist[k] = float.MaxValue;
            // Index 36 is floor 0, x 0, z 4: the first cell, the leg's start at P(1.5, 0, 13.5).
            dist[36] = 0f;
            for (int iter = 0; iter < dist.Length; iter++)
            {
                float d = float.MaxValue; int u = -1;
                void Relax(int to, float cost) { if (d + cost < dist[to]) dist[to] = d + cost; }
                // Picks the nearest unfinished node by linear scan; u stays -1 once the rest are
                // unreachable.
                for (int i = 0; i < dist.Length; i++) if (!done[i] && dist[i] < d) { d = dist[i]; u = i; }
                if (u < 0) break;
                done[u] = true;
                // E.g. u = 206: floor 2, cell 44, so x 8, z 4.
                int f = u / rows; int cellIndex = u % rows; int x = cellIndex % 9; int z = cellIndex / 9;
                var v = maze[f];
                if (x + 1 < 9 && !v.East[x, z]) Relax(f * rows + z * 9 + x + 1, 3f);
                if (x > 0 && !v.East[x - 1, z]) Relax(f * rows + z * 9 + x - 1, 3f);
                if (z + 1 < 9 && !v.North[x, z]) Relax(f * rows + (z + 1) * 9 + x, 3f);
                if (z > 0 && !v.North[x, z - 1]) Relax(f * rows + (z - 1) * 9 + x, 3f);
                // Climbing is allowed where the floor above has an open cell; dropping where this
                // floor's cell is open, at 0.5 each way against 3 per cell step.
                if (f + 1 < 3 && maze[f + 1].Off[x, z]) Relax(u + rows, 0.5f);
                if (f > 0 && v.Off[x, z]) Relax(u - rows, 0.5f);
            }
            // the cell the top floor ends in, under the hatch
            float best = dist[2 * rows + 36 + 8];
            E(best < float.MaxValue, "the sealed tower has no way up (seed)");
            // Adds one storey height for the rise out through the hatch.
            best += 4.5f;

            // the ground floor is one slab; an upper floor is laid in runs
            // with its open cells left out. Maze walls 2.5 m high on each,
            // and an outer wall from there up to the next slab.
            int boxes = 0;
            for (int f = 0; f < 3; f++)
            {
                // Floor f lies f * 4.5 m above the deck.
                float b = f * 4.5f;
                if (f == 0) go(P(0, -1f, 0), P(27, 0f, 27));
                else for (int z = 0; z < 9; z++)
                {
                    for (int x = 0; x < 9;)
                    {
                        // Open cells are skipped and each unbroken run of closed cells along x
                        // becomes one 0.3 m slab.
                        if (maze[f].Off[x, z]) { x++; continue; }
                        int x0 = x;
                        while (x < 9 && !maze[f].Off[x, z]) x++;
                        go(P(0f + x0 * 3, b - 0.3f, z * 3), P(0f + x * 3, b, z * 3 + 3));
                    }
                }
                boxes += maze[f].Build(P, 0f, 0f, b, 3f, 2.5f);
                // The outer walls fill from the top of the 2.5 m maze walls to the underside of
                // the next slab, boxing the storey in on all four sides.
                float top = (f + 1) * 4.5f - 0.3f;
                go(P(-0.15f, b + 2.5f, -0.15f), P(27.15f, top, 0.15f));
                go(P(-0.15f, b + 2.5f, 26.85f), P(27.15f, top, 27.15f));
                go(P(-0.15f, b + 2.5f, -0.15f), P(0.15f, top, 27.15f));
                go(P(26.85f, b + 2.5f, -0.15f), P(27.15f, top, 27.15f));
            }
            // The roof: the middle row stops 3 m short of the east wall, and
            // that gap is the hatch.
            float roof = 13.5f;
            // Row z 4 stops at x 24, leaving a 3 x 3 m gap over cell (8, 4).
            for (int z = 0; z < 9; z++) if (z != 4) go(P(0, roof - 0.3f, z * 3), P(27, roof, z * 3 + 3));
                else go(P(0, roof - 0.3f, z * 3), P(24, roof, z * 3 + 3));
            // The ledge top at 9 m, just east of the tower, is where leg A ends and leg B starts.
            go(P(27, 8f, 10.5f), P(33, 9f, 16.5f));                    // a ledge outside the tower

            // in each hole cell, five 1.2 m steps rising 0.9 m each
            foreach (var (x, z, f) in holes) for (int j = 1; j <= 5; j++) go(P(0f + x * 3 + (j - 1) * 1.2f, f * 4.5f, z * 3 + 0.15f), P(0f + x * 3 + j * 1.2f, f * 4.5f + 0.9f * j, z * 3 + 3 - 0.15f));
            // The stairs above fill each hole: five 1.2 m treads over both 3 m cells, the last
            // reaching 4.5 m, level with the next floor.
            Physics.SyncTransforms();
            var tower = P(1.5f, 0, 13.5f);
            var top2 = P(30f, 9f, 13.5f);
            Log("  A, B) the sealed tower: three " + 9 + " x " + 9 + " floors " + 4.5f.ToString("0.0") + " m apart, " + boxes + " wall runs, the hatch over ("
                + 8 + ", " + 4 + ") of the top floor; the best way " + best.ToString("0") + " m over the ground");

            // Each leg is given these zones as must-visit areas, in climbing order for A and the
            // reverse for B.
            var zone0 = new FefSelfTest151.Zone("inside the middle floor", P(0.2f, 4.6f, 0.2f), P(26.8f, 8.5f, 26.8f));
            var zone1 = new FefSelfTest151.Zone("inside the top floor", P(0.2f, 9.1f, 0.2f), P(26.8f, 13f, 26.8f));
            var zone2 = new FefSelfTest151.Zone("the hatch", P(24f, 12.5f, 12f), P(27f, 14.5f, 15f));
            // Best is the maze distance just found; A also carries Teleport and MustFly.
            var up = new FefSelfTest151.Leg { Name = "A) the sealed tower - up through the slabs' holes and out of the hatch to you", Start = tower, Goal = top2, Best = best, MaxRatio = 1.5f, Floor = y0, Timeout = 180f, MaxDrop = 100f, Teleport = true, MustFly = true };
            up.Must.Add(zone0); up.Must.Add(zone1); up.Must.Add(zone2);
            var down = new FefSelfTest151.Leg { Name = "B) ...and back in through the hatch, down to the first cell", Start = top2, Goal = tower, Best = best, MaxRatio = 1.5f, Floor = y0, Timeout = 180f, MaxDrop = 100f, MustFly = true };
            down.Must.Add(zone2); down.Must.Add(zone1); down.Must.Add(zone0);
            legs.Add(up); extra[up] = new Extra();
            legs.Add(down); extra[down] = new Extra();

            // an open sky: one strip 46 m off across the void, 6 m up.
            go(P(72, 14f, 9), P(80, 15f, 18));
            // From top2 at (30, 9) to (76, 15): 46 m across and 6 m up.
            var across = P(76f, 15f, 13.5f);
            var oleg = new FefSelfTest151.Leg { Name = "C) the open sky - 46 m across the void, 6 m up, one straight line", Start = top2, Goal = across, Best = 46f, MaxRatio = 1.25f, Floor = y0, Timeout = 40f, MaxDrop = 100f, Teleport = true, MustFly = true };
            // NoPlan: the after-leg check expects a straight line with no planning.
            legs.Add(oleg); extra[oleg] = new Extra { NoPlan = true };
            Log("  C) the open sky: " + (Utils.DistanceXZ(top2, across)).ToString("0") + " m across, " + (across.y - top2.y).ToString("0") + " m up");

            // the crawlway: the roof is 2.1 m up, no room to rise, so it walks
            go(P(90, -1f, 0), P(122, 0f, 6));
            // Two walls 3 m apart and a roof at 2.1-2.4 m over x 96 to 116; the leg runs 16 m
            // inside, from x 98 to 114.
            go(P(96, 0f, 1.2f), P(116, 2.1f, 1.5f));
            go(P(96, 0f, 4.5f), P(116, 2.1f, 4.8f));
            go(P(96, 2.1f, 1.2f), P(116, 2.4f, 4.8f));
            // MaxDrop is 1 and NoTakeoff is set, so any flight fails this leg.
            var crawl = new FefSelfTest151.Leg { Name = "D) the crawlway - no room to rise in a 2.1 m tunnel: it walks", Start = P(98, 0f, 3f), Goal = P(114, 0f, 3f), Best = 16f, MaxRatio = 1.3f, Floor = y0, Timeout = 40f, MaxDrop = 1f, Teleport = true };
            legs.Add(crawl); extra[crawl] = new Extra { NoTakeoff = true };
            Log("  D) the crawlway: 20 m long, the roof " + (2.1f).ToString("0.0") + " m up");

            // The hill: four 0.9 m steps. Unarmoured it flies up; in heavy
            // armour, or as a Human Fighter, it can't fly and walks up.
            go(P(126, -1f, 0), P(146, 0f, 8));
            // Each step starts 1.5 m further east and reaches 0.9 m higher, so step 4 begins at x
            // 136 and stands 3.6 m high.
            for (int k = 1; k <= 4; k++) go(P(130 + k * 1.5f, 0f, 1), P(146, 0.9f * k, 7));
            var hillA = P(128f, 0f, 4f); var hillB = P(141f, 3.6f, 4f);
            FefSelfTest151.Leg Hill(string name, bool fly)
            {
                // Flying legs get ratio 1.6 and drop 100; walking legs get 1.4 and 1.5.
                return new FefSelfTest151.Leg { Name = name, Start = hillA, Goal = hillB, Best = 13f, MaxRatio = fly ? 1.6f : 1.4f, Floor = y0, Timeout = 40f, MaxDrop = fly ? 100f : 1.5f, Teleport = true, MustFly = fly };
            }
            var hill = Hill("E) the hill, unarmoured - it flies up", true);
            var hillH = Hill("F) the hill in heavy armour - it can't fly, it walks up", false);
            var hillW = Hill("G) the hill, a Human Fighter - no wings, it walks up", false);
            legs.Add(hill); extra[hill] = new Extra();
            legs.Add(hillH); extra[hillH] = new Extra { NoTakeoff = true, Armour = true };
            legs.Add(hillW); extra[hillW] = new Extra { NoTakeoff = true, Spawn = "male Human Fighter" };
            Log("  E-G) the hill: four 0.9 m steps, 3.6 m up");
            Physics.SyncTransforms();
            // Removes legs whose first letter is not in the filter; their extra entries stay
            // unused.
            if (only != null) legs.RemoveAll(x => only.IndexOf(x.Name[0]) < 0);

            foreach (var leg in legs)
            {
                var ex = extra[leg];
                leg.Tick = (t, hc) =>
                {
                    // Half the scaled collider height, or 0.9 m when there is no collider.
                    float half = hc.Hum.m_collider != null ? hc.Hum.m_collider.height * hc.transform.lossyScale.y * .5f : .9f;
                    var c = hc.transform.position + Vector3.up * half;
                    if (Physics.CheckSphere(c, .12f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                    {
                        // The post-increment records only the first overlapping frame's place and
                        // time.
                        if (ex.Clips++ == 0) ex.ClipAt = P2(c) + " at " + t.ToString("0.0") + " s";
                    }
                };
            }
            // Counts the boxes added since this step began.
            Log("  " + (FefSelfTest145.s_built.Count - before) + " boxes, " + legs.Count + " legs, " + legs.Sum(x => x.Best).ToString("0") + " m of best ways");
        }, 2f);

        // One score shared by every leg run below.
        score = new FefSelfTest151.Score();
        foreach (var leg in legs)
        {
            var ex = extra[leg];
            // Only legs that change the body or its armour get this extra setup step.
            if (ex.Spawn != null || ex.Armour)
            {
                yield return Step(tag + " " + leg.Name.Substring(0, 2) + " the companion for it", () =>
                {
                    // Respawns and resets settings only when the wanted body differs from the
                    // current one.
                    if (ex.Spawn != null && current != ex.Spawn)
                    {
                        // a different body for this leg
                        Spawn(ex.Spawn);
                        current = ex.Spawn;
                        h = FefHire.Mine(player).FirstOrDefault();
                        E(h != null, "no companion");
                        var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
                        h.SaveSettings(s);
                        var j = h.Job.Copy(); j.Job = HireJob.Follow; h.SaveJob(j);
                    }
                    if (ex.Armour)
                    {
                        var inv = h.Hum.GetInventory();
                        // The first of these prefabs whose item weighs 12 or more.
                        string armour = (new[] { "ArmorIronChest", "ArmorCarapaceChest", "ArmorFlametalChest", "ArmorPaddedCuirass", "ArmorBronzeChest" })
                            .FirstOrDefault(n => { var p = ObjectDB.instance.GetItemPrefab(n)?.GetComponent<ItemDrop>(); return p?.m_itemData.m_shared.m_weight >= 12f; });
                        E(armour != null, "no chest piece of " + 12f + "+ weight in this game");
                        var it = inv.AddItem(armour, 1, 1, 0, 0L, "", false, false);
                        E(it != null, "couldn't hand over a heavy chest piece");
                        ex.Worn = it;
                        h.Hum.EquipItem(it, false);
                        E(h.Hum.IsItemEquiped(it), "it didn't put the chest piece on");
                        Log("  " + Localization.instance.Localize(it.m_shared.m_name) + " on (" + it.m_shared.m_weight.ToString("0") + " weight)");
                    }
                    Log("  " + h.Race + " " + h.Class + ": " + (FefCompanionFlight.WhyGrounded(h) ?? "can fly"));
                    // With the armour on, or with the new body, the companion must now be
                    // grounded.
                    E(!FefCompanionFlight.CanFly(h), "it can still fly");
                }, 1.5f);
            }
            // Runs one leg at a time with () => h, so a companion respawned above is the one used.
            foreach (var b in FefSelfTest151.RunLegs(tag, player, () => h, new List<FefSelfTest151.Leg> { leg }, P2, Step, Log, score)) yield return b;
            yield return Step(tag + " " + leg.Name.Substring(0, 2) + " never through anything" + (ex.NoTakeoff ? ", never in the air" : "") + (ex.NoPlan ? ", no planning" : ""), () =>
            {
                // Reads the takeoff, plan and straight-line counters and the air time from the
                // navigator's flight record.
                var n = h.Nav.Fly;
                Log("  inside something " + ex.Clips + " frames" + (ex.Clips > 0 ? " (first " + ex.ClipAt + ")" : "") + "; took off " + n.Takeoffs + ", plans " + n.Plans + ", straight lines " + n.Directs + ", " + n.AirTime.ToString("0.0") + " s in the air");
                E(ex.Clips == 0, "its middle went inside something " + ex.Clips + " frames (first " + ex.ClipAt + ")");
                // A walking leg fails on any takeoff or any time in the air.
                if (ex.NoTakeoff) E(n.Takeoffs == 0 && n.AirTime == 0f, "it took to the air " + n.Takeoffs + " times");
                // When the open-sky leg did plan, the navigator's trace is printed before the
                // check below fails.
                if (ex.NoPlan && n.Plans > 0) for (int k = 0; k < h.Nav.Trace.Count; k++) Log("    " + P2(h.Nav.TracePos[k]) + "  " + h.Nav.Trace[k]);
                if (ex.NoPlan) E(n.Plans == 0 && n.Directs >= 1, "it planned " + n.Plans + " times in an open sky");
                if (ex.Armour)
                {
                    // Takes the armour off so the next leg starts unarmoured, then requires flight
                    // to be back.
                    if (ex.Worn != null) h.Hum.UnequipItem(ex.Worn, false);   // for the next leg
                    E(FefCompanionFlight.CanFly(h), "armour off, it still can't fly: " + FefCompanionFlight.WhyGrounded(h));
                }
            }, .3f);
        }
        yield return Step(tag + " score and cleanup", () =>
        {
            Log("  stacked sky labyrinths: " + score.Passed + " of " + score.Ran + " legs the best way; " + score.Walked.ToString("0") + " m over the ground, " + score.Time.ToString("0") + " s on the legs it finished");
            foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // The player's height at that spot comes from FefSelfTest145.SafeY before the
            // teleport.
            var safe = new Vector3(-11f, 0f, -10f); safe.y = FefSelfTest145.SafeY(safe);
            player.TeleportTo(safe, Quaternion.identity, true);
        }, 2f);
    }
}
