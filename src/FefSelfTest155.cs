using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v155, "the sky labyrinths": seven courses a companion can only get through by flying.
    ///
    ///  A) a sheer tower, 4 x 4 m and 10 m tall, with no way up but the air.
    ///  B) a labyrinth of 2.2 m zig-zag walls under a roof 4.8 m up - over every wall, under
    ///     the roof.
    ///  C) a chimney: a room with no window and no door, out up a 1.6 m shaft in its roof and
    ///     down to the ground outside.
    ///  D) a cage on stilts 12 m up, out down through the 1.8 m hole in its floor.
    ///  E) three walls with a 2.2 x 2.8 m window in each, one low, one high and one in the
    ///     middle.
    ///  F) a wall whose two windows take turns to close, swapping every five seconds.
    ///  G) a long call, 56 m over a canyon with 26 posts up to 12 m tall in it.
    /// Every leg must be flown. The companion is told to follow and not to fight, and each
    /// leg starts it at the leg's own start.
    /// </summary>
    public static class FefSelfTest155
    {
        private static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            FefHireling h = null;
            Vector3 O = new Vector3(-21f, 0f, 60f);
            float Y0 = 0f;
            var legs = new List<FefSelfTest151.Leg>();

            Vector3 At(float x, float y, float z)
            {
                return new Vector3(O.x + x, Y0 + y, O.z + z);
            }

            FefSelfTest151.Leg Lg(string name, Vector3 s, Vector3 g, float best,
                float ratio, float timeout = 45f)
            {
                // Every leg teleports the companion to its start, must be flown, and measures
                // height from the deck at Y0.
                return new FefSelfTest151.Leg { Name = name, Start = s, Goal = g, Best = best,
                    MaxRatio = ratio, Floor = Y0, Timeout = timeout, Teleport = true,
                    MustFly = true, MaxDrop = 100f };
            }

            yield return Step("v155 start", () => Log(
                "  the sky labyrinths: a sheer tower, a roofed labyrinth, a chimney, " +
                "a cage on stilts, hoops, a shifting sky, a long call"), 0.3f);

            // ---- clean slate ----
            yield return Step("v155 clean slate, the site, a flying companion", () =>
            {
                foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // This starts far below any real height so the first sample always replaces it.
                float g = -10000f;
                // The survey spans the whole site, x from -12 to 280 and z from -12 to 32 in 4 m
                // steps around O, so the deck clears every pad, post and wall built below.
                for (float dx = -12f; dx <= 280f; dx += 4f)
                    for (float dz = -12f; dz <= 32f; dz += 4f)
                    {
                        float x = O.x + dx, z = O.z + dz;
                        float gh = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
                        // The generator's height can top the zone height where terrain isn't
                        // loaded yet. Taking the larger keeps the deck above both, and a throw
                        // here is dropped so the zone height stands alone.
                        try { if (WorldGenerator.instance != null) gh = Mathf.Max(gh, WorldGenerator.instance.GetHeight(x, z)); }
                        catch { }
                        g = Mathf.Max(g, gh);
                    }
                // The deck sits 12 m over the higher of the highest ground and the water, rounded
                // up to a whole metre. With ground peaking at 37.4 m and water at 30 m, Y0 is 50.
                Y0 = Mathf.Ceil(Mathf.Max(g, ZoneSystem.instance.m_waterLevel) + 12f);
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try
                {
                    FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(
                        "stone_floor_2x2", "stone_wall_1x1", "wood_floor"));
                }
                catch
                {
                    FefSelfTest145.s_mat = null;
                }
                // This is the landing pad the player stands on, west and south of every course.
                Box(At(-8f, -1f, -8f), At(0f, 0f, 0f));
                // Transforms are synced before the player is placed so the new collider is already
                // there to stand on.
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, At(-6f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(At(0f, 0f, 0f)) + ", " +
                    (Y0 - g).ToString("0") + " m over the highest ground");
                string r = FefSelfTest151.Fef("companion spawn female Skyfolk Fighter", Log);
                // Only a reply holding "joins you" counts as a spawn. One other race is tried
                // before the step fails.
                if (!r.Contains("joins you"))
                    r = FefSelfTest151.Fef("companion spawn female Fairy Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2f);

            yield return Step("v155 the companion: passive, close follow, can fly", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                HireSettings s = h.Settings;
                // A passive companion won't break off to fight, so every leg measures only the
                // flight.
                s.Aggro = HireAggro.Passive;
                s.Stay = false;
                // A 1 to 3 m travel band keeps the companion close behind the player through tight
                // gaps.
                s.TravelMin = 1f;
                s.TravelMax = 3f;
                h.SaveSettings(s);
                JobConfig j = h.Job.Copy();
                j.Job = HireJob.Follow;
                h.SaveJob(j);
                h.TeleportTo(At(-3f, 0f, -3f));
                Log("  " + h.Name + ": " + h.Race + " " + h.Class + " level " +
                    h.Level + ", can fly: " + FefCompanionFlight.CanFly(h));
                // Every leg is must-fly, so a companion that can't fly would fail all seven. The
                // step stops here instead.
                E(FefCompanionFlight.CanFly(h), "this companion can't fly");
            }, 1f);

            yield return Step("v155 build the sky labyrinths", () =>
            {
                // This count is taken first so the log can report how many boxes this step added.
                int n0 = FefSelfTest145.s_built.Count;
                // A) the sheer tower: a 20 x 12 m pad with a 4 x 4 m tower, 10 m tall, on it.
                Box(At(0f, -1f, 0f), At(20f, 0f, 12f));
                Box(At(14f, 0f, 4f), At(18f, 10f, 8f));
                legs.Add(Lg("A) the sheer tower - up to you 10 m up, no way but the air",
                    At(3f, 0f, 6f), At(16f, 10f, 6f), 17f, 1.6f));
                Log("  A) the sheer tower: 4 x 4 m, 10 m high");

                // B) the roofed zig-zag labyrinth: 2.2 m walls with their gaps at alternating
                // ends, inside a shut hall whose roof is 4.8 m up.
                Box(At(26f, -1f, 0f), At(62f, 0f, 12f));                        // the pad
                Box(At(26f, 0f, -0.3f), At(62f, 4.8f, 0f));                     // back wall floor-to-roof
                Box(At(26f, 0f, 12f), At(62f, 4.8f, 12.3f));                    // front wall
                Box(At(25.7f, 0f, -0.3f), At(26f, 4.8f, 12.3f));                // west wall
                Box(At(62f, 0f, -0.3f), At(62.3f, 4.8f, 12.3f));                // east wall
                Box(At(25.7f, 4.8f, -0.3f), At(62.3f, 5.1f, 12.3f));            // the roof, 4.8 m up
                int lab = 0;
                // Walls stand every 4 m from x 31 to 55, seven in all. Even walls leave their gap
                // at z 0 to 2 and odd ones at z 10 to 12, so walking means zig-zagging, while
                // flying clears the 2.6 m between the wall tops and the roof.
                for (float x = 31f; x < 59f; x += 4f)
                {
                    if (lab % 2 == 0) Box(At(x - 0.15f, 0f, 2f), At(x + 0.15f, 2.2f, 12f));
                    else Box(At(x - 0.15f, 0f, 0f), At(x + 0.15f, 2.2f, 10f));
                    lab++;
                }
                var leg = Lg("B) the roofed labyrinth - over the zig-zag walls, under the roof",
                    At(28f, 0f, 6f), At(60f, 0f, 6f), 36f, 1.5f);
                // The zone starts at 2.3 m, just over the 2.2 m walls, so only passing above the
                // walls counts.
                leg.Must.Add(new FefSelfTest151.Zone("over the walls", At(34f, 2.3f, 1f), At(54f, 4.8f, 11f)));
                legs.Add(leg);
                Log("  B) the roofed labyrinth: " + lab + " walls " + 2.2f.ToString("0.0") +
                    " m high, the roof " + 4.8f.ToString("0.0") + " m up - a " +
                    2.6f.ToString("0.0") + " m letterbox over them");

                // C) the chimney: a shut 6 x 6 m room with no window and no door, a 1.6 m
                // shaft rising 5 m out of the middle of its roof.
                Box(At(70f, -1f, 0f), At(92f, 0f, 14f));
                Box(At(73.7f, 0f, 1.7f), At(80.3f, 3f, 2f));                    // the walls
                Box(At(73.7f, 0f, 8f), At(80.3f, 3f, 8.3f));
                Box(At(73.7f, 0f, 2f), At(74f, 3f, 8f));
                Box(At(80f, 0f, 2f), At(80.3f, 3f, 8f));
                // The roof is four slabs around a 1.6 x 1.6 m hole, x 76.45 to 78.05 and z 4.45 to
                // 6.05. The shaft walls then stand 0.3 m thick around that hole.
                Box(At(73.7f, 3f, 1.7f), At(76.45f, 3.3f, 8.3f));               // the roof, over the room
                Box(At(78.05f, 3f, 1.7f), At(80.3f, 3.3f, 8.3f));
                Box(At(76.45f, 3f, 1.7f), At(78.05f, 3.3f, 4.45f));
                Box(At(76.45f, 3f, 6.05f), At(78.05f, 3.3f, 8.3f));
                // the shaft's walls, around the hole in the roof
                Box(At(76.149994f, 3f, 4.1499996f), At(78.350006f, 8f, 4.45f));
                Box(At(76.149994f, 3f, 6.05f), At(78.350006f, 8f, 6.3500004f));
                Box(At(76.149994f, 3f, 4.45f), At(76.45f, 8f, 6.05f));
                Box(At(78.05f, 3f, 4.45f), At(78.350006f, 8f, 6.05f));
                var ch = Lg("C) the chimney - up the shaft out of the shut room, down to you outside",
                    At(75.5f, 0f, 3.5f), At(88f, 0f, 5f), 30f, 1.6f);
                // The zone is the shaft's inside from the roof up to its top at 8 m, so the leg
                // needs the companion to rise through it.
                ch.Must.Add(new FefSelfTest151.Zone("the chimney", At(76.45f, 3f, 4.45f), At(78.05f, 8f, 6.05f)));
                legs.Add(ch);
                Log("  C) the chimney: a 6 x 6 m room, the shaft " + 1.6f.ToString("0.0") +
                    " m across and " + 5f.ToString("0") + " m tall");

                // D) the cage on stilts: a shut 6 x 6 m cage on four 0.4 m legs, its floor
                // 12 m up with a 1.8 m hole in it, the roof 2.9 m over the floor - the only
                // way out is down through the hole.
                Box(At(98f, -1f, 0f), At(122f, 0f, 14f));                       // the pad
                foreach (var c in new[] {
                    new { x = 104f, z = 4f }, new { x = 109.6f, z = 4f },
                    new { x = 104f, z = 9.6f }, new { x = 109.6f, z = 9.6f } })
                    Box(At(c.x, 0f, c.z), At(c.x + 0.4f, 11.7f, c.z + 0.4f));    // the legs
                Box(At(104f, 11.7f, 4f), At(106.35f, 12f, 10f));                // floor slat, west of the hole
                Box(At(108.15f, 11.7f, 4f), At(110f, 12f, 10f));                // floor slat, east
                // These two slats close the floor north and south of the hole, leaving 1.8 x 1.8 m
                // open at x 106.35 to 108.15 and z 6.35 to 8.15.
                Box(At(106.35f, 11.7f, 4f), At(108.15f, 12f, 6.35f));
                Box(At(106.35f, 11.7f, 8.15f), At(108.15f, 12f, 10f));
                Box(At(104f, 12f, 4f), At(110f, 14.9f, 4.3f));                  // the walls
                Box(At(104f, 12f, 9.7f), At(110f, 14.9f, 10f));
                Box(At(104f, 12f, 4f), At(104.3f, 14.9f, 10f));
                Box(At(109.7f, 12f, 4f), At(110f, 14.9f, 10f));
                Box(At(104f, 14.9f, 4f), At(110f, 15.2f, 10f));                 // the roof
                var cg = Lg("D) the cage on stilts - down through the hole in its floor to you",
                    At(105.5f, 12f, 5.5f), At(118f, 0f, 7f), 20f, 1.8f);
                // The zone reaches from 10.5 to 12.5 m, covering both sides of the 0.3 m floor, so
                // the passage through the hole is caught.
                cg.Must.Add(new FefSelfTest151.Zone("the hole", At(106.35f, 10.5f, 6.35f), At(108.15f, 12.5f, 8.15f)));
                legs.Add(cg);
                Log("  D) the cage on stilts: " + 12f.ToString("0") + " m up, a " + 1.8f.ToString("0.0") +
                    " m hole in its floor, roofed " + 2.9f.ToString("0.0") + " m over it");

                // E) the hoops: three 0.4 m walls, 30 m tall, a 2.2 x 2.8 m window in each -
                // low, high and in the middle.
                Box(At(128f, -1f, 4f), At(172f, 0f, 16f));                      // the pad
                // Here z is the window's centre and s its sill height. Each window spans z +/-1.1
                // m and rises 2.8 m from s.
                var hoops = new[] { new { x = 140f, z = 6.25f, s = 1f },
                                    new { x = 150f, z = 13.25f, s = 7f },
                                    new { x = 160f, z = 9.75f, s = 3.5f } };
                var leg2 = Lg("E) the hoops - one window in each of three walls: low, high, middle",
                    At(132f, 0f, 10f), At(168f, 0f, 10f), 42f, 1.5f);
                foreach (var c in hoops)
                {
                    // Each wall is four boxes: below the sill, above the lintel, and either side
                    // of the window. It reaches from 6 m below the deck to 24 m above it and from
                    // z -6 to 26, so nothing goes around it.
                    Box(At(c.x - 0.2f, -6f, -6f), At(c.x + 0.2f, c.s, 26f));
                    Box(At(c.x - 0.2f, c.s + 2.8f, -6f), At(c.x + 0.2f, 24f, 26f));
                    Box(At(c.x - 0.2f, c.s, -6f), At(c.x + 0.2f, c.s + 2.8f, c.z - 1.1f));
                    Box(At(c.x - 0.2f, c.s, c.z + 1.1f), At(c.x + 0.2f, c.s + 2.8f, 26f));
                    // each window must be flown through
                    leg2.Must.Add(new FefSelfTest151.Zone("the window at x " + c.x.ToString("0"),
                        At(c.x - 1f, c.s, c.z - 1.1f), At(c.x + 1f, c.s + 2.8f, c.z + 1.1f)));
                }
                legs.Add(leg2);
                Log("  E) the hoops: walls " + 30f.ToString("0") + " m tall, windows " +
                    2.2f.ToString("0.0") + " x " + 2.8f.ToString("0.0") + " m at " +
                    string.Join(", ", hoops.Select(w => w.s.ToString("0.0") + " m up")));

                // F) the shifting sky: two windows in one wall, one shut at a time, the shut
                // one swapping to the other side every five seconds - south open first.
                Box(At(178f, -1f, 4f), At(202f, 0f, 16f));
                // The wall has windows at z 5.15 to 7.35 and 12.65 to 14.85, 1 to 3.8 m up. The
                // shutters stand 0.05 m west of it, on the start side.
                Box(At(189.8f, -6f, -6f), At(190.2f, 1f, 26f));
                Box(At(189.8f, 3.8f, -6f), At(190.2f, 24f, 26f));
                Box(At(189.8f, 1f, -6f), At(190.2f, 3.8f, 5.15f));
                Box(At(189.8f, 1f, 7.35f), At(190.2f, 3.8f, 12.65f));
                Box(At(189.8f, 1f, 14.85f), At(190.2f, 3.8f, 26f));
                GameObject south = Box(At(189.4f, 1f, 5.15f), At(189.75f, 3.8f, 7.35f));    // the shutters, just in
                GameObject north = Box(At(189.4f, 1f, 12.65f), At(189.75f, 3.8f, 14.85f));  // front of the windows
                // With southShut false, the north shutter goes up first and the south window is
                // open.
                bool southShut = false;
                int swaps = 0;
                // The first swap comes at 2.5 s and the rest every 5 s, at 7.5, 12.5 and so on.
                // Each tick makes at most one swap.
                float next = 2.5f;
                Action setShut = () =>
                {
                    south.SetActive(southShut);
                    north.SetActive(!southShut);
                    // Collider toggles are synced at once so the open or shut window counts for
                    // the next physics query.
                    Physics.SyncTransforms();
                };
                setShut();
                var leg3 = Lg("F) the shifting sky - two windows, one shut at a time, swapping every 5 s",
                    At(182f, 0f, 10f), At(198f, 0f, 10f), 17f, 2.2f);
                leg3.Tick = (t, hc) =>
                {
                    if (t >= next)
                    {
                        southShut = !southShut;
                        swaps++;
                        next += 5f;
                        setShut();
                    }
                };
                leg3.Done = () =>
                {
                    Log("  the shutters swapped " + swaps + " times");
                    // both shutters back, whichever was shut last
                    south.SetActive(true);
                    north.SetActive(true);
                    Physics.SyncTransforms();
                };
                legs.Add(leg3);
                Log("  F) the shifting sky: windows at z " + 6.25f.ToString("0.00") + " and " +
                    (6.25f + 7.5f).ToString("0.00") + ", the north one shut first, swapping at 2.5 s " +
                    "and every 5 s");

                // G) the long call: a starting pad and an exit pad, 26 posts up to 12 m tall
                // scattered in the canyon between them.
                Box(At(208f, -1f, 4f), At(214f, 0f, 16f));                      // the starting pad
                Box(At(262f, -1f, 4f), At(268f, 0f, 16f));                      // the exit pad
                // A fixed seed gives the same 26 posts on every run, so scores compare across
                // runs. Each post is 1 x 1 m, x in 218 to 258, z in 4 to 16, top 3 to 12 m, and
                // reaches 8 m under the deck.
                var rngP = new System.Random(1551);                             // seeded: the same field every run
                int posts = 0;
                for (int k = 0; k < 26; k++)
                {
                    float px = 218f + (float)rngP.NextDouble() * 40f;
                    float side = 4f + (float)rngP.NextDouble() * 12f;
                    float ph = 3f + (float)rngP.NextDouble() * 9f;
                    Box(At(px, -8f, side), At(px + 1f, ph, side + 1f));
                    posts++;
                }
                legs.Add(Lg("G) the long sky call - 56 m over the canyon, through the posts",
                    At(210f, 0f, 10f), At(266f, 0f, 10f), 56f, 1.3f, 60f));
                Log("  G) the long sky call: " + posts + " posts up to 12 m tall in 48 m of canyon");

                Physics.SyncTransforms();
                Log("  " + (FefSelfTest145.s_built.Count - n0) + " boxes, " +
                    legs.Count + " legs, " + legs.Sum(x => x.Best).ToString("0") + " m of best ways");
            }, 2f);

            var score = new FefSelfTest151.Score();
            Func<FefHireling> get = () => h;
            // Positions are logged relative to O and the deck height, in the same frame as the At
            // offsets.
            Func<Vector3, string> P = p => "(" + (p.x - O.x).ToString("0.0") + ", " +
                (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";
            foreach (var x in FefSelfTest151.RunLegs("v155", player, get, legs, P, Step, Log, score))
                yield return x;

            yield return Step("v155 score and cleanup", () =>
            {
                Log("  sky labyrinths: " + score.Passed + " of " + score.Ran +
                    " legs flown the best way; flew " + score.Walked.ToString("0") + " m, " +
                    score.Time.ToString("0") + " s on the legs it finished");
                foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                Vector3 back = new Vector3(-11f, 0f, -10f);
                // The return point's height comes from SafeY, not the deck, since the course is
                // cleared.
                back.y = FefSelfTest145.SafeY(back);
                player.TeleportTo(back, Quaternion.identity, true);
            }, 2f);
        }

        internal static GameObject Box(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }
    }
}
