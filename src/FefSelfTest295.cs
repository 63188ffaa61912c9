/*
 * Builds a raised obstacle course high above the terrain and walks companions through it as a
 * chain of timed steps. The steps run in this order: clear old companions and course, pick a
 * height above all ground and water, spawn one companion, build legs A to F, walk A to E, then
 * spawn two more companions for the crowd leg F, and finally score and tear everything down. The
 * step lambdas share locals captured from Steps, such as the site height Y0, the companion h, the
 * leg list and the score, so the steps must run in the order given. Legs D and E carry Tick
 * callbacks that move doors and blocks while their leg is being walked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // v295: companions walk harder labyrinths built high over the ground. Every leg
    // starts with a teleport, lost time shows up as a ratio over the best way, and a
    // detour through a forbidden zone fails the leg.
    // A) the riser ledges: a 1.2 m ledge over a 6 m void, seven 0.5 m risers, one of
    //    them at the turn.
    // B) the run-up steps: five sections, a 0.15 m step 1 m in front of each lip,
    //    four 1.6 m gaps.
    // C) two 6 m water channels 1.5 m below the floor: swim the first, take the bridge
    //    over the second.
    // D) three doors that slam shut 0.8 s after they open.
    // E) three blocks that shut the corridor for 3 s out of every 6.
    // F) three companions at once in a maze of 1.3 m corridors.
    public static class FefSelfTest295
    {
        private static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        [FefScope("maze10", "v295", new string[] { },
             Doc = "harder walking labyrinths: riser ledges, run-up steps, swim or go round, slamming doors, sliding blocks, a crowd of three (filter: leg letters)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Hands the items of Steps to the caller one at a time, so no step runs until the
            // caller advances the enumerator.
            foreach (object item in Steps(player, Step, Log, filter))
                yield return item;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // O is the site origin in world XZ. At turns local course coordinates into world ones,
            // offsetting x and z by O and y by Y0.
            var O = new Vector3(-21f, 0f, 60f);
            // Y0 starts at zero and gets its real value in the second step. At captures the
            // variable, not its value, so every At call made after that step uses the raised
            // height.
            float Y0 = 0f;
            Vector3 At(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);

            var legs = new List<FefSelfTest151.Leg>();
            // Stays null until the third step sets it. The build step's probes and both RunLegs
            // calls read it afterwards through the closure.
            FefHireling h = null;
            FefSelfTest151.Leg crowdLeg = null;
            // A value of -1 means the companion cap was never raised. The cleanup step restores
            // the cap only when this holds a saved value.
            int capWas = -1;
            var score = new FefSelfTest151.Score();
            // A null or empty filter keeps every leg. Otherwise the filter is upper-cased so that
            // later it can be matched against the first letter of each leg name.
            var only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant();

            yield return Step("v295 start", () =>
            {
                Log("  harder labyrinths: riser ledges, run-up steps, swim or go round, slamming doors, sliding blocks, a crowd" + (only != null ? " (legs " + only + ")" : ""));
            }, 0.3f);

            yield return Step("v295 clean slate, the site, a companion", () =>
            {
                // Quits every existing companion and saves an empty roster, so no companion from
                // earlier runs is carried into this test.
                foreach (var s in FefHire.Mine(player).ToList()) s.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();

                // Flat, and 16 m over the highest ground of the whole site.
                float high = -10000f;
                // Samples the ground every 4 m over local x -12 to 248 and z -14 to 46, which is
                // 66 by 16 points. This covers the whole course, out to the exit platform at x
                // 240.4.
                for (float dx = -12f; dx <= 250f; dx += 4f)
                    for (float dz = -14f; dz <= 46f; dz += 4f)
                    {
                        float gx = O.x + dx, gz = O.z + dz;
                        float g2 = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0f, gz));
                        // Raises the sample to the world generator's height when a generator
                        // exists. An exception is swallowed, which leaves the zone ground height
                        // standing.
                        try { if (WorldGenerator.instance != null) g2 = Mathf.Max(g2, WorldGenerator.instance.GetHeight(gx, gz)); } catch { }
                        high = Mathf.Max(high, g2);
                    }
                // Puts the site floor 16 m above the highest sample or the water level, whichever
                // is higher, rounded up to a whole metre. For example, a highest ground of 37.2
                // and a water level of 30 give ceil(53.2) = 54.
                Y0 = Mathf.Ceil(Mathf.Max(high, ZoneSystem.instance.m_waterLevel) + 16f);
                // Both clearing calls are centred at local x 120, the middle of the course, and
                // sized to take in all six legs.
                int trees = FefSelfTest151.ClearTrees(new Vector3(O.x + 120f, Y0, O.z + 16f), new Vector3(140f, 40f, 34f));
                Log("  left in the way from before: " + FefSelfTest151.ClearLeftovers(new Vector3(O.x + 120f, Y0 + 4f, O.z + 16f), new Vector3(140f, 22f, 34f)));

                // A plinth under the start.
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                // A failed template lookup sets the shared material to null instead of aborting
                // the step.
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; }
                // This plinth spans local x -12 to -4 and z -8 to 0, with its top at the floor
                // height. The player is put on it at (-10, 0, -6).
                Box(At(-12f, -1f, -8f), At(-4f, 0f, 0f));
                // Syncs the transforms so that the new box collider exists before the player is
                // placed on it.
                Physics.SyncTransforms();

                FefSelfTest145.PutPlayer(player, At(-10f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(At(0f, 0f, 0f)) + ", " + (Y0 - high).ToString("0") + " m over the highest ground, cleared " + trees);

                // Quits any companion again right before the spawn. The next step takes the first
                // entry of FefHire.Mine as the companion it works with.
                foreach (var s in FefHire.Mine(player).ToList()) s.Quit("selftest");
                var msg = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                // The spawn counts as a success only when the command's reply contains "joins
                // you".
                E(msg.Contains("joins you"), "spawn failed: " + msg);
            }, 2f);
            yield return Step("v295 the companion: passive, close follow", () =>
            {
                // The companion found here is stored in h for the build probes and the walks that
                // follow.
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                Follow(h);
                // Teleports the companion onto the start floor, which the build step lays at local
                // x -4 to 0.
                h.TeleportTo(At(-7f, 0f, -3f));
                Log("  planner reach " + FefCompanionNav.JumpReach(h.Hum).ToString("0.00") + " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 1f);
            yield return Step("v295 build the harder labyrinths", () =>
            {
                // Records the box count before building, so the summary at the end of this step
                // can report how many boxes the six legs added.
                int before = FefSelfTest145.s_built.Count;
                Box(At(-4f, -1f, 0f), At(0f, 0f, 4f));   // the start floor

                // A) The riser ledges. A 1.2 m ledge over a 6 m void, 0.5 m risers,
                //    one of them at the turn north.
                for (int i = 0; i < 5; i++)
                    Box(At(5f * i, 0.5f * i - 0.3f, 1.4f), At(5f * i + 5f, 0.5f * i, 2.6f));
                // On the east run of the ledge, the tops are 0, 0.5, 1.0, 1.5 and 2.0, which gives
                // four risers because the first top is level with the start floor. On this north
                // run, the tops are 2.5, 3.0 and 3.5, which gives three more risers. The
                // 2.0-to-2.5 riser sits at the corner, and every piece is 1.2 m wide and 0.3 m
                // thick.
                for (int i = 0; i < 3; i++)
                    Box(At(23.8f, 2.5f + 0.5f * i - 0.3f, 2.6f + 4f * i), At(25f, 2.5f + 0.5f * i, 6.6f + 4f * i));
                // The end platform's top at 3.5 is level with the last north riser, so no step is
                // needed to reach the goal.
                Box(At(22f, 2.5f, 14.6f), At(27f, 3.5f, 18.6f));   // the end platform
                // This catch floor lies 6 m below the course, so a companion that falls off lands
                // on it and does not drop to the terrain.
                Box(At(-6f, -7f, -4f), At(30f, -6f, 22f));         // the void
                Physics.SyncTransforms();
                Vector3 aStart = At(-2f, 0f, 2f);
                Vector3 aGoal = At(24.5f, 3.5f, 16.6f);
                // The best way runs from the start, along the east ledge to the corner at x 24.4,
                // then north to the goal on the end platform.
                float aBest = FefSelfTest151.Poly(aStart, At(24.4f, 2f, 2f), aGoal);
                // Both probes only write their results to the log. They change nothing the leg
                // depends on.
                Log("    riser 2 (0.5 to 1.0 m): " + FefCompanionNav.ProbeJumpUp(h, At(9.5f, 0.5f, 2f), At(10.5f, 1f, 2f)));
                Log("    the corner riser (2.0 to 2.5 m, turning north): " + FefCompanionNav.ProbeJumpUp(h, At(24.4f, 2f, 1.9f), At(24.4f, 2.5f, 3.2f)));
                Log("  A) the riser ledges: 1.2 m wide over a 6 m void, seven 0.5 m risers, one at the corner; the best way " + aBest.ToString("0") + " m");
                legs.Add(new FefSelfTest151.Leg
                {
                    Name = "A) the riser ledges - a 1.2 m ledge over the void, 0.5 m risers, one at the turn",
                    Start = aStart, Goal = aGoal, Best = aBest, MaxRatio = 1.35f, Floor = Y0,
                    Timeout = 90f, MaxDrop = 1.5f, Teleport = true, ArriveDy = 0.6f,
                });

                // B) The run-up steps. Five sections, a 0.15 m step 1 m in front of
                //    each lip, gaps 1.6 m, over a void.
                Box(At(36f, -1f, 0f), At(40f, 0f, 4f));
                // Each section is 6 m long and starts 7.6 m after the previous one, which leaves a
                // 1.6 m gap. The sections start at x 40, 47.6, 55.2, 62.8 and 70.4.
                float sx = 40f;
                for (int i = 0; i < 5; i++)
                {
                    // Each section sits 0.15 m higher than the one before, giving tops of 0, 0.15,
                    // 0.3, 0.45 and 0.6. A step on the lip of a section is therefore level with
                    // the top of the next section.
                    float h2 = 0.15f * i;
                    if (i < 4)
                    {   // section, step (0.15 m) at its lip
                        // The flat part of each of the first four sections covers 5 m. Its last
                        // metre, from sx+5 to sx+6, is the 0.15 m step.
                        Box(At(sx, h2 - 0.3f, 1.2f), At(sx + 6f - 1f, h2, 2.8f));
                        Box(At(sx + 6f - 1f, h2 + 0.15f - 0.3f, 1.2f), At(sx + 6f, h2 + 0.15f, 2.8f));
                    }
                    else
                        Box(At(sx, h2 - 0.3f, 1.2f), At(sx + 6f, h2, 2.8f));   // the last section
                    sx += 1.6f + 6f;
                }
                // This value is written out by hand and must match the loop above. Changing the
                // number of sections, their lengths or the gap without changing it moves the goal
                // platform away from the last section.
                float b0 = 70.4f;                                 // 40 + 4*7.6: the last section
                // The goal platform starts at x 76.4, where the last section ends, and its top is
                // level with that section at 0.6.
                Box(At(b0 + 6f, -0.4f, 0f), At(b0 + 6f + 4f, 0.6f, 4f));       // the goal platform
                Box(At(34f, -7f, -4f), At(84f, -6f, 8f));                      // the void
                Physics.SyncTransforms();
                Vector3 bStart = At(38f, 0f, 2f);
                Vector3 bGoal = At(b0 + 6f + 2f, 0.6f, 2f);
                // The course is a straight line along x, so the best way is the XZ distance from x
                // 38 to x 78.4, which is 40.4 m.
                float bBest = Utils.DistanceXZ(bStart, bGoal);
                // Probes the first lip, from the section top at x 45.7 across the gap to x 47.9 on
                // the next section.
                Log("    the first lip: " + FefCompanionNav.ProbeLeap(h, At(45.7f, 0.15f, 2f), At(47.9f, 0.15f, 2f)));
                Log("    leaps from the first step: " + FefCompanionNav.ProbeLeapsFrom(h, At(45.9f, 0.15f, 2f), At(49f, 0.15f, 2f)));
                Log("  B) the run-up steps: five 1.6 m sections, a 0.15 m step 1 m before each lip, four 1.6 m gaps; " + bBest.ToString("0") + " m");
                // MinLeaps is set to 4, which matches the four gaps between the five sections.
                legs.Add(new FefSelfTest151.Leg
                {
                    Name = "B) the run-up steps - a small step just before each of four lips",
                    Start = bStart, Goal = bGoal, Best = bBest, MaxRatio = 1.3f, Floor = Y0,
                    Timeout = 70f, MaxDrop = 2f, Teleport = true, MinLeaps = 4, ArriveDy = 0.6f,
                });

                // C) The flooded labyrinth. Banks 6 m deep, two 6 m channels between
                //    them, each filled with a copy of a loaded water volume 1.5 m under
                //    the floor, each with a ramp out. A bridge of two bricks crosses
                //    the second channel.
                WaterVolume mold = null;
                // Uses the first loaded water volume that has a BoxCollider as the template for
                // the channels. It also takes the highest top of any water volume whose bounds
                // overlap the channel area, local x 88 to 128 and z -10 to 42.
                float seaY = -10000f;
                foreach (var W in WaterVolume.Instances.ToList())
                {
                    if (W == null) continue;
                    var wc = W.GetComponent<Collider>();
                    if (wc == null) continue;
                    if (mold == null && wc is BoxCollider) mold = W;
                    var B = wc.bounds;
                    if (B.max.x < O.x + 88f || B.min.x > O.x + 128f || B.max.z < O.z - 10f || B.min.z > O.z + 42f) continue;
                    seaY = Mathf.Max(seaY, B.max.y);
                }
                // Builds leg C only when a template exists and the nearby water's surface lies
                // more than 7 m under the floor. That puts it below the 6 m deep banks.
                if (!(mold != null && seaY < Y0 - 7f))
                    Log("  C) the flooded labyrinth: SKIPPED - " + (mold == null ? "no water tile loaded to copy" : "the sea's too near"));
                else
                {
                    // Three solid banks, 6 m deep, are built at x 88 to 98, 104 to 112 and 118 to
                    // 128. They leave two 6 m channels, at x 98 to 104 and x 112 to 118.
                    Box(At(88f, -6f, -10f), At(98f, 0f, 42f));
                    Box(At(104f, -6f, -10f), At(112f, 0f, 42f));
                    Box(At(118f, -6f, -10f), At(128f, 0f, 42f));
                    foreach (var cx in new float[] { 98f, 112f })
                    {
                        Box(At(cx, -6f, -10f), At(cx + 6f, -5f, 40f));          // the channel bed
                        // The south end wall stands 0.5 m above the floor, which blocks that end
                        // of the channel. The north end at z 40 to 42 is flush with the floor and
                        // can be walked over, which is the dry way round.
                        Box(At(cx, -6f, -10.3f), At(cx + 6f, 0.5f, -10f));      // the end walls
                        Box(At(cx, -6f, 40f), At(cx + 6f, 0f, 42f));
                        // The ramp climbs from 3.5 m down up to the floor on the east side of each
                        // channel at z 15, so a swimmer can climb out.
                        FefSelfTest145.Ramp(At(cx + 1f, -3.5f, 15f), At(cx + 6f, 0f, 15f), 1.6f, 0.4f);
                        // Fills the channel between the bed and the floor with water whose surface
                        // is 1.5 m below the floor.
                        FefSelfTest145.Pond(mold, At(cx, -5.5f, -10f), At(cx + 6f, -0.5f, 40f), Y0 - 1.5f);
                    }
                    // The bridge is 2 m wide at z 23 to 25 and spans the second channel, from bank
                    // edge to bank edge, level with the floor.
                    Box(At(112f, -0.4f, 23f), At(118f, 0f, 25f));   // the bridge over the second channel
                    Physics.SyncTransforms();
                    Vector3 cStart = At(94f, 0f, 15f), cGoal = At(124f, 0f, 15f);
                    // The route goes straight across the first channel, then angles to the bridge,
                    // crosses it, and angles back to the goal. Its straight segments measure 10,
                    // about 12.0, 6 and about 10.8 m.
                    float around = FefSelfTest151.Poly(cStart, At(104f, 0f, 15f), At(112f, 0f, 24f), At(118f, 0f, 24f), cGoal);
                    Log("  C) the flooded labyrinth: two 6 m channels 1.5 m down; the first's dry way round 54 m, the second's bridge 9 m along; the best way " + around.ToString("0") + " m");
                    var legC = new FefSelfTest151.Leg
                    {
                        Name = "C) the flooded labyrinth - swim the first channel, take the bridge over the second",
                        Start = cStart, Goal = cGoal, Best = around, MaxRatio = 1.45f, Floor = Y0 - 5.5f,
                        Timeout = 100f, MaxDrop = 2.5f, Teleport = true, MustSwim = true,
                    };
                    // The bridge must be crossed; the second channel's water and the
                    // far end of the first channel must not be used.
                    legC.Must.Add(new FefSelfTest151.Zone("the bridge", At(112.3f, -0.5f, 22.5f), At(117.7f, 3f, 25.5f)));
                    // Forbids swimming the second channel, so that channel can only be crossed on
                    // the bridge.
                    legC.Never.Add(new FefSelfTest151.Zone("channel 2's water", At(112.3f, -5f, -10f), At(117.7f, -0.9f, 40f)));
                    // Forbids the walkable north end of the first channel, so that channel can
                    // only be crossed by swimming.
                    legC.Never.Add(new FefSelfTest151.Zone("the dry way round", At(98f, -0.5f, 38f), At(104f, 3f, 42f)));
                    legs.Add(legC);
                }

                // D) The slamming doors: a 30 m corridor at x 138-168 between two 3 m
                //    walls, with door walls at x 145, 153 and 161.
                Box(At(134f, -1f, -1f), At(138f, 0f, 4f));      // platform in
                // The corridor runs from x 138 to 168 between walls 0.3 m thick, which leaves 2.4
                // m between them. Each door wall is put in that gap, between z 0.3 and 2.7.
                Box(At(138f, -1f, 0f), At(168f, 0f, 3f));       // corridor floor
                Box(At(168f, -1f, -1f), At(172f, 0f, 4f));      // platform out
                Box(At(138f, 0f, 0f), At(168f, 3f, 0.3f));      // back wall
                Box(At(138f, 0f, 2.7f), At(168f, 3f, 3f));      // front wall
                int dmade = 0;
                foreach (float wx in new[] { 145f, 153f, 161f })
                    if (FefSelfTest151.DoorWall(O, Y0, wx, 0.3f, 2.7f, 1.5f, Log)) dmade++;
                Physics.SyncTransforms();
                // Leg D is added only when all three door walls were placed, matching MinDoors =
                // 3.
                if (dmade < 3)
                    Log("  D) the slamming doors: SKIPPED - only " + dmade + " door pieces (no wood_door?)");
                else
                {
                    // The door list is filled on the first tick and not before, since the doors
                    // are looked up only after the leg has started.
                    List<Door> ds = null;
                    // Maps each door to the tick time at which it was first seen open.
                    var openAt = new Dictionary<Door, float>();
                    int slams = 0;
                    var legD = new FefSelfTest151.Leg
                    {
                        Name = "D) the slamming doors - three doors that slam shut 0.8 s after they open",
                        Start = At(135.5f, 0f, 1.5f), Goal = At(170f, 0f, 1.5f),
                        Best = 34.5f,
                        MaxRatio = 1.4f, Floor = Y0, Timeout = 90f, MaxDrop = 1f, Teleport = true, MinDoors = 3,
                    };
                    // On each tick, a closed door, meaning state 0, is forgotten. A door seen open
                    // for the first time gets its opening time stored. A door open for at least
                    // 0.8 s is shut unless the companion's x is within 1 m of it. A door that
                    // reports it cannot be interacted with is left open and checked again on the
                    // next tick. An exception from that check is ignored, and the door is shut
                    // anyway.
                    legD.Tick = (t, hc) =>
                    {
                        if (ds == null)
                            ds = FefSelfTest145.DoorsAt()
                                .Where(d => d != null && d.transform.position.x > O.x + 140f && d.transform.position.x < O.x + 166f)
                                .ToList();
                        foreach (var d in ds)
                        {
                            if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                            if (FefCompanionNav.DoorState(d) == 0)
                            {
                                openAt.Remove(d);
                                continue;
                            }
                            if (!openAt.TryGetValue(d, out var t0)) { openAt[d] = t;  continue; }
                            if (t - t0 < 0.8f) continue;
                            if (Mathf.Abs(hc.transform.position.x - d.transform.position.x) < 1f) continue;  // in the doorway
                            try { if (!d.CanInteract()) continue; } catch { }
                            d.m_nview.InvokeRPC("UseDoor", new object[] { false });
                            // Forgets the opening time after a slam, so the next opening of this
                            // door gets a fresh 0.8 s.
                            openAt.Remove(d);
                            slams++;
                        }
                    };
                    legD.Done = () => Log("  the doors slammed " + slams + " times");
                    legs.Add(legD);
                    Log("  D) the slamming doors: a 30 m corridor, three doors that slam 0.8 s after opening");
                }

                {
                    // E) The sliding blocks: a 30 m corridor at x 180-210, three 1 m
                    //    blocks in niches at x 186, 194 and 202 that slide across it.
                    float[] bx = { 186f, 194f, 202f };
                    Box(At(176f, -1f, -2f), At(180f, 0f, 4f));         // platform in
                    // The corridor is 2 m clear, from z 0 to 2, between the back wall and the
                    // front wall. The front wall breaks at each niche between wx-0.6 and wx+0.6.
                    Box(At(180f, -1f, -0.3f), At(210f, 0f, 2.3f));     // corridor floor
                    Box(At(210f, -1f, -2f), At(214f, 0f, 4f));         // platform out
                    foreach (float wx2 in bx)
                        Box(At(wx2 - 0.8f, -1f, 2.3f), At(wx2 + 0.8f, 0f, 4.4f));        // the niche floor
                    Box(At(180f, 0f, -0.3f), At(210f, 3f, 0f));        // back wall
                    float cx0 = 180f;
                    // Builds the front wall in pieces from cx0 up to each niche, then the niche's
                    // two sides and its back. After each niche, cx0 moves to that niche's far
                    // edge.
                    foreach (float wx2 in bx)
                    {
                        Box(At(cx0, 0f, 2f), At(wx2 - 0.6f, 3f, 2.3f));                  // front wall up to the niche
                        Box(At(wx2 - 0.8f, 0f, 2.3f), At(wx2 - 0.6f, 3f, 4.4f));
                        Box(At(wx2 + 0.6f, 0f, 2.3f), At(wx2 + 0.8f, 3f, 4.4f));
                        Box(At(wx2 - 0.8f, 0f, 4.2f), At(wx2 + 0.8f, 3f, 4.4f));         // the niche's back
                        cx0 = wx2 + 0.6f;
                    }
                    Box(At(cx0, 0f, 2f), At(210f, 3f, 2.3f));
                    // Each block is 1 m wide, 3 m tall and 2 m deep. It starts parked in its niche
                    // with its centre at z 3.15. At the shut position, with the centre at z 1, it
                    // fills the corridor's clear 2 m.
                    var blocks = bx.Select(b => Box(At(b - 0.5f, 0f, 2.15f), At(b + 0.5f, 3f, 4.15f))).ToArray();
                    float[] pos = new float[3];
                    int shuts = 0, held = 0;
                    var wasShut = new bool[3];
                    var holding = new bool[3];
                    Physics.SyncTransforms();
                    var legE = new FefSelfTest151.Leg
                    {
                        Name = "E) the sliding blocks - three blocks shut the corridor 3 s in every 6",
                        Start = At(178f, 0f, 1f), Goal = At(212f, 0f, 1f), Best = 34f,
                        MaxRatio = 1.5f, Floor = Y0, Timeout = 120f, MaxDrop = 1.6f, Teleport = true,
                    };
                    // Block i wants to be shut while (t + 2i) mod 6 < 3. For example, block 0 is
                    // shut for t mod 6 in [0, 3). Block 1 is shut for t mod 6 in [4, 6) or [0, 1).
                    // Block 2 is shut for t mod 6 in [2, 5).
                    legE.Tick = (t, hc) =>
                    {
                        bool dirty = false;
                        var hp = hc.transform.position;
                        for (int i = 0; i < 3; i++)
                        {
                            // Shut for 3 s in each 6 s cycle, rippled by 2 s. Held open
                            // while the companion is under it.
                            bool wantClose = ((t + 2f * i) % 6f) < 3f;
                            // A block that is still moving, or not yet fully shut, stays open
                            // while the companion's x is within 1.1 m of its centre. A block that
                            // is already fully shut does not reopen. The held count goes up only
                            // when a new hold starts.
                            if (wantClose && pos[i] < 1f && Mathf.Abs(hp.x - (O.x + bx[i])) < 1.1f)
                            {
                                wantClose = false;
                                if (!holding[i]) { holding[i] = true; held++; }
                            }
                            else if (!wantClose || pos[i] >= 1f) holding[i] = false;
                            float target = wantClose ? 1f : 0f;
                            // The step per tick is Time.deltaTime / 0.6, so a full move from open
                            // to shut takes 0.6 s of summed frame time.
                            float np = Mathf.MoveTowards(pos[i], target, Time.deltaTime / 0.6f);
                            if (np != pos[i])
                            {
                                pos[i] = np;
                                dirty = true;
                                blocks[i].transform.position = At(bx[i], 1.5f, Mathf.Lerp(3.15f, 1f, np));
                            }
                            // Counts a shut only when the block first reaches fully shut, not on
                            // every tick that it stays shut.
                            bool sh = np >= 1f;
                            if (sh && !wasShut[i]) shuts++;
                            wasShut[i] = sh;
                        }
                        // Syncs transforms once per tick, and only when some block moved, so that
                        // physics sees the new positions.
                        if (dirty) Physics.SyncTransforms();
                    };
                    legE.Done = () =>
                    {
                        Log("  the blocks shut " + shuts + " times, held open for it " + held + " times");
                        // Leave them open.
                        for (int i = 0; i < 3; i++) { pos[i] = 0f; blocks[i].transform.position = At(bx[i], 1.5f, 3.15f); }
                        Physics.SyncTransforms();
                    };
                    legs.Add(legE);
                    Log("  E) the sliding blocks: a 30 m corridor 2 m wide, blocks at x " + string.Join(", ", bx.Select(b => b.ToString("0"))) + " shut 3 s in 6, 2 s apart");
                }

                // F) The crowd: a 9 x 9 maze (seed 2951) of 1.6 m cells at x 220-234.4,
                //    three companions set out at once.
                {
                    // The fixed seed makes the carving and the added loops give the same maze
                    // every run. Cell 4 on the entry and exit sides lines up with the platforms,
                    // whose centres are at z 4 × 1.6 + 0.8 = 7.2.
                    var m = new FefSelfTest152.Maze(9);
                    {
                        var rng = new System.Random(2951);
                        m.Carve(rng, 0, 4);
                        m.Loops(rng, 3);
                        // The value read at cell [8, 4] is taken as the number of cells on the
                        // shortest way. The check requires it to be at least one.
                        int got = m.Bfs(0, 4, out var parents)[8, 4];
                        E(got > 0, "the crowd's labyrinth has no way through (seed)");
                        Box(At(220f, -1f, 0f), At(234.4f, 0f, 14.4f));               // the maze floor
                        Box(At(214f, -1f, 4.4f), At(220f, 0f, 10f));                 // the entrance platform
                        Box(At(234.4f, -1f, 4.4f), At(240.4f, 0f, 10f));            // the exit platform
                        int walls = m.Build(At, 220f, 0f, 0f, 1.6f, 2.5f, 4, 4, null);
                        Physics.SyncTransforms();
                        // The run is 4.3 m from the start to the first cell's centre, then 1.6 m
                        // for each further cell, then 0.8 m to the exit edge, then 3.5 m to the
                        // goal. For example, 15 cells give 4.3 + 22.4 + 0.8 + 3.5 = 31.0 m.
                        float crowdRun = (4.3f + (got - 1) * 1.6f + 0.8f) + 3.5f;    // along the shortest way
                        Log("  F) the crowd: 9 x 9 cells of " + 1.6f.ToString("0.0") + " m (corridors " + 1.3f.ToString("0.0") + " m), " + walls + " wall runs, " + got + " cells on the shortest way (" + crowdRun.ToString("0") + " m); three companions");
                        crowdLeg = new FefSelfTest151.Leg
                        {
                            Name = "F) the crowd - three companions at once through 1.3 m corridors",
                            Start = At(216.5f, 0f, 7.2f), Goal = At(237.9f, 0f, 7.2f), Best = crowdRun,
                            MaxRatio = 1.6f, Floor = Y0, Timeout = 150f, MaxDrop = 1.6f, Teleport = true,
                            Crowd = () => FefHire.Mine(player).ToList(),
                        };
                        // Every leg is built whatever the filter says. The filter only drops the
                        // legs whose name's first letter is missing from it. For example, "ad"
                        // becomes "AD" and keeps only A and D.
                        if (only != null)
                        {
                            legs.RemoveAll(lg => only.IndexOf(lg.Name[0]) < 0);
                            if (only.IndexOf('F') < 0) crowdLeg = null;
                        }
                        // Logs the planner's result for each kept leg. The first two characters of
                        // each name, such as "A)", label the line.
                        foreach (var lg in legs) Log("    plan " + lg.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, lg.Start, lg.Goal));
                        if (crowdLeg != null) Log("    plan F) " + FefCompanionNav.ProbePlan(h, crowdLeg.Start, crowdLeg.Goal));
                        Log("  " + (FefSelfTest145.s_built.Count - before) + " boxes, " + (legs.Count + (crowdLeg != null ? 1 : 0)) + " legs, " + (legs.Sum(x => x.Best) + (crowdLeg != null ? crowdLeg.Best : 0f)).ToString("0") + " m of best ways");
                    }
                }
            }, 2f);

            // A)-E), the walk.
            foreach (object item in FefSelfTest151.RunLegs("v295", player, () => h, legs, p => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")", Step, Log, score))
                yield return item;

            // F), three of them.
            if (crowdLeg != null)
            {
                yield return Step("v295 F) two more companions", () =>
                {
                    // Raises the companion cap to 3 when it is lower, and saves the old value in
                    // capWas for cleanup.
                    if (FefHire.MaxPerPlayer != null && FefHire.MaxPerPlayer.Value < 3)
                    { capWas = FefHire.MaxPerPlayer.Value; FefHire.MaxPerPlayer.Value = 3; }
                    foreach (var a in new[] { "male Dwarf Fighter", "female Human Fighter" })
                    {
                        var m3 = FefSelfTest151.Fef("companion spawn " + a, Log);
                        E(m3.Contains("joins you"), "spawn failed: " + m3);
                    }
                }, 2f);
                yield return Step("v295 F) all three: passive, close follow", () =>
                {
                    var crowd = FefHire.Mine(player).ToList();
                    // Requires at least three companions: h plus the two spawned in the step
                    // before.
                    E(crowd.Count >= 3, "only " + crowd.Count + " companions");
                    foreach (var x in crowd) Follow(x);
                    Log("  the crowd: " + string.Join(", ", crowd.Select(c => c.Name + " (" + c.Race + ")")));
                }, 1f);
                // Runs the crowd leg on its own. Its Crowd callback supplies all the companions,
                // and the score continues from legs A to E.
                foreach (object item in FefSelfTest151.RunLegs("v295", player, () => h, new List<FefSelfTest151.Leg> { crowdLeg }, p => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")", Step, Log, score))
                    yield return item;
            }

            yield return Step("v295 score and cleanup", () =>
            {
                Log("  harder labyrinths: " + score.Passed + " of " + score.Ran + " legs solved the best way; walked " + score.Walked.ToString("0") + " m, " + score.Time.ToString("0") + " s on the legs it finished");
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // Restores the cap only if this run raised it.
                if (capWas >= 0 && FefHire.MaxPerPlayer != null) FefHire.MaxPerPlayer.Value = capWas;
                FefSelfTest145.ClearCourse();
                // The return point is a fixed world position and does not depend on the site
                // origin. SafeY supplies its height.
                var back = new Vector3(-11f, 0f, -10f);
                back.y = FefSelfTest145.SafeY(back);
                player.TeleportTo(back, Quaternion.identity, true);
            }, 2f);
        }

        /// <summary>
        /// Makes the companion passive, keeps it from staying put, sets its follow distance to
        /// between 1 and 3 m, and switches its job to Follow. The settings and a copy of the job
        /// are saved back through their own calls.
        /// </summary>
        private static void Follow(FefHireling h)
        {
            var s = h.Settings;
            s.Aggro = HireAggro.Passive;
            s.Stay = false;
            s.TravelMin = 1f;
            s.TravelMax = 3f;
            h.SaveSettings(s);
            var j = h.Job.Copy();
            j.Job = HireJob.Follow;
            h.SaveJob(j);
        }

        /// <summary>
        /// Returns the created GameObject. Leg E keeps the ones it gets so it can move its blocks.
        /// </summary>
        internal static GameObject Box(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);
    }
}
