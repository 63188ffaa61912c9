using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The pathing gauntlet. Five puzzles are built on a level floor high over the ground. Each one has several ways to the player and one best way.
    ///
    ///  - the fork: leap the gap in the south walkway, or take the long north way round. The straight line between them is a trap: its gap is too wide to leap.
    ///  - the tower: five steps up to a block's top (jumps), or a long ramp round the side. Beside the steps is a decoy ledge that stops short of the top.
    ///  - the hall: a wall with a closed door in it. The way round the wall's end is long.
    ///  - the labyrinth: a leap, a door and a step up, all in one. The other ways are the long south way, a courtyard to fall into, and a broken walkway.
    ///  - the balcony: the companion starts on a 6 m deck and comes down by a 3.5 m ledge in two short drops. It must not take the switchbacks, and it
    ///    must not jump straight off the cliff.
    ///
    /// Each puzzle checks what the companion did: how far it walked, whether it arrived, which zones it went through, its leaps, jumps and doors,
    /// and its biggest drop. The site starts at x = -21, as in the router tests before this one.
    /// </summary>
    public static class FefSelfTest150
    {
        /// <summary>
        /// A failed check throws with the given text.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        static string Fef(string line, Action<string> Log)
        {
            // Each reply is logged under the command, indented.
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var o in Steps(player, Step, Log)) yield return o;
        }

        // ---- geometry ----

        internal static GameObject dei(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);

        sealed class Zone
        {
            public string Name;
            public Bounds B;
            /// <summary>
            /// The corners may be given in either order. The box's size is their absolute
            /// difference.
            /// </summary>
            public Zone(string n, Vector3 a, Vector3 b) { Name = n; B = new Bounds((a + b) * 0.5f, Vector3.Max(a, b) - Vector3.Min(a, b)); }
        }

        sealed class Puzzle
        {
            public string Name;
            public Vector3 Start, Goal;
            public float Best, Floor;
            public int MinLeaps, MinDoors, MinJumps;
            /// <summary>
            /// This is the default limit on walked distance over Best. Some puzzles loosen it and
            /// one tightens it.
            /// </summary>
            public float MaxRatio = 1.30f;
            public float Timeout = 60f;
            public List<Zone> Must = new List<Zone>();
            public List<Zone> Never = new List<Zone>();
            /// <summary>
            /// The balcony's 4.2 m limit allows the 2.5 m drop from deck to ledge and the 3.5 m
            /// drop from ledge to ground, but not the 6 m drop straight off the deck.
            /// </summary>
            public float MaxDrop = 99f;                                          // 99 = no limit on a single drop (puzzle 5 sets one)
        }

        // A door piece centred on (x, zc) with its foot on y, turned to close a wall that runs along z. db is its solid bounds.
        static GameObject Door(float x, float y, float zc, Action<string> Log, out Bounds db)
        {
            db = default(Bounds);
            var p = FefSelfTest145.Piece(new[] { "wood_door", "wood_gate" }, new Vector3(x, y, zc), Quaternion.identity, Log);
            if (p == null) return null;
            Physics.SyncTransforms();
            db = FefSelfTest145.Solid(p);
            // The wall runs along z, so the door must be thin in x. A door that is wider in x than
            // in z is turned a quarter turn.
            if (db.size.x > db.size.z)                                              // facing the wrong way: turn it across the wall's line
            {
                p.transform.rotation = Quaternion.Euler(0f, 90f, 0f); Physics.SyncTransforms();
                db = FefSelfTest145.Solid(p);
            }
            // Turning moves the bounds, so the piece is re-centred on (x, zc) and its foot is set
            // 0.02 m over y so it doesn't sit inside the floor.
            p.transform.position += new Vector3(x - db.center.x, y - db.min.y + 0.02f, zc - db.center.z);
            Physics.SyncTransforms(); db = FefSelfTest145.Solid(p);
            return p;
        }

        // ---------------------------------------------------------------- the test ---

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Vector3 O = new Vector3(-21f, 0f, 60f);               // a clear patch off to the side
            float Y0 = 0f; FefHireling h = null;
            float reach = 3f;
            var puzzles = new List<Puzzle>();

            // a point in the site, measured up from the level floor
            Vector3 P(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);

            yield return Step("v150 start", () => Log("  the pathing gauntlet: four puzzles, several ways each, one best"), 0.3f);

            yield return Step("v150 clean slate, the site, a companion", () =>
            {
                // All hired companions quit and the roster is emptied, so the only companion is
                // the one spawned below.
                foreach (var w in FefHire.Mine(player).ToList()) w.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // a level floor: 10 m over the highest ground (or water) on the site, rounded up
                float g = -10000f;
                for (float x = -2f; x <= 94f; x += 4f)
                    for (float z = -4f; z <= 128f; z += 4f)
                        g = Mathf.Max(g, ZoneSystem.instance.GetGroundHeight(new Vector3(O.x + x, 0f, O.z + z)));
                // Water counts as ground here, so the floor stays above a lake. For example, a
                // highest ground of 32.4 m gives Ceil(42.4) = 43.
                Y0 = Mathf.Ceil(Mathf.Max(g, ZoneSystem.instance.m_waterLevel) + 10f);
                // clear the trees and rocks on the site
                var center = new Vector3(O.x + 46f, Y0, O.z + 62f);
                var seen = new HashSet<ZNetView>();
                // The half-extents 50 x 16 x 68 around the centre cover x from -4 to 96 and z from
                // -6 to 130 relative to O. That spans the whole height scan above.
                foreach (var c in Physics.OverlapBox(center, new Vector3(50f, 16f, 68f), Quaternion.identity))
                {
                    if (c == null) continue;
                    var z = c.GetComponentInParent<ZNetView>();
                    // One tree or rock has many colliders, so each network object is gathered only
                    // once. Only trees, destructibles and mine rocks are collected, never the
                    // player or built pieces.
                    if (z == null || !z.IsValid() || seen.Contains(z)) continue;
                    if (c.GetComponentInParent<TreeBase>() != null || c.GetComponentInParent<Destructible>() != null
                        || c.GetComponentInParent<MineRock5>() != null || c.GetComponentInParent<MineRock>() != null)
                        seen.Add(z);
                }
                // Ownership is claimed before each destroy.
                foreach (var z in seen) { z.ClaimOwnership(); z.Destroy(); }
                // The material lookup is allowed to throw. A null material is then used for the
                // boxes.
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try { FefSelfTest145.s_mat = FairyRace.FefRealmBuild.MainMaterial(FairyRace.FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "stone_wall_1x1", "wood_floor" })); }
                catch { FefSelfTest145.s_mat = null; }
                // The hall's floor goes down first so that the player, placed at (80, 0, 15) just
                // after, has something to stand on.
                dei(P(46f, -1f, 0f), P(86f, 0f, 30f));                                 // the hall's floor
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, P(80f, 0f, 15f));
                Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (Y0 - g).ToString("0") + " m over the ground, cleared " + seen.Count);
                // a companion
                var t = Fef("companion spawn male Human Fighter", Log);
                E(t.Contains("joins you"), "spawn failed: " + t);
            }, 2f);

            // ---- settings and reach ----

            yield return Step("v150 the companion: passive, close follow", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                // A passive companion doesn't wander off to fight. A follow distance of 1 to 3 m
                // makes it head for the player as soon as it is placed.
                var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
                h.SaveSettings(s);
                // The gap widths are derived from this reach, so the courses scale with what the
                // planner says it can leap.
                reach = FefCompanionNav.JumpReach(h.Hum);
                Log("  planner reach " + reach.ToString("0.00") + " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 0.5f);

            // ---- the gauntlet ----

            yield return Step("v150 build the puzzles", () =>
            {
                // For example, a reach of 3 m gives 3 * 0.6 = 1.8 m, and 1.8 * 4 = 7.2, which
                // rounds to 7, so the gap is 1.75 m. The broken gaps would then be 3.6 m.
                float gapRun = Mathf.Round(reach * 0.60f * 4f) / 4f;                        // a gap it can leap, to the nearest quarter metre
                float gapFar = reach + 0.6f;                                                // a gap too wide to leap
                // (1) the fork: from the west pad to the east pad. The straight walkway between them is the trap (its gap is too wide),
                //     the south walkway has a gap it can leap (the best way), the north walkway goes round without a gap (the long way).
                //   (a) the two pads and the straight walkway, broken
                dei(P( 0f, -1f, 12f), P( 6f, 0f, 18f)); dei(P(34f, -1f, 12f), P(40f, 0f, 18f)); dei(P(6f, -0.5f, 14.4f), P(18f, 0f, 15.6f)); dei(P(18f+gapFar, -0.5f, 14.4f), P(34f, 0f, 15.6f));
                //   (b) the south walkway with its leapable gap
                dei(P(2f, -0.5f, 9.2f), P(4f, 0f, 12f)); dei(P(2f, -0.5f, 8f), P(20f, 0f, 9.2f)); dei(P(20f+gapRun, -0.5f, 8f), P(38f, 0f, 9.2f)); dei(P(36f, -0.5f, 9.2f), P(38f, 0f, 12f));
                //   (c) the long north walkway
                dei(P(2f, -0.5f, 18f), P(4f, 0f, 28f)); dei(P(2f, -0.5f, 27f), P(38f, 0f, 28.2f)); dei(P(36f, -0.5f, 18f), P(38f, 0f, 28f));
                puzzles.Add(new Puzzle
                {
                    Name = "1) the fork - leap the south gap (best), not the long north way, not the straight trap",
                    Start = P(3f, 0f, 15f), Goal = P(37f, 0f, 15f), Best = 47f, Floor = Y0, Timeout = 60f, MinLeaps = 1
                });
                // Must zones cover a stretch of the best way. Never zones cover the other ways.
                puzzles[puzzles.Count - 1].Must.Add(new Zone("the south walkway", P(10f, -1f, 7.5f), P(30f, 3f, 9.7f)));
                puzzles[puzzles.Count - 1].Never.Add(new Zone("the north walkway", P(0f, -1f, 25f), P(40f, 3f, 30f)));
                puzzles[puzzles.Count - 1].Never.Add(new Zone("the straight trap", P(8f, -1f, 13.9f), P(32f, 3f, 16.1f)));

                // (2) the tower: a block 4.5 m high with five steps of 0.9 m up its west side (the best way), a long ramp round the east side,
                //     and beside the steps a decoy ramp to a ledge that stops short of the top
                dei(P(0f, -1f, 36f), P(40f, 0f, 76f));
                dei(P(24f, 0f, 42f), P(32f, 4.5f, 60f));                                    // the tower
                // Step k runs from x = 24 - 2*(6-k) to the tower's west face at a height of 0.9*k.
                // Step 1 is 10 m long and 0.9 m high, and step 5 is 2 m long and 4.5 m high, so
                // each rise is 0.9 m and the last one meets the 4.5 m top.
                for (int k = 1; k <= 5; k++) dei(P(24f-2f*(6-k), 0f, 54f), P(24f, 0.9f*k, 58f));
                FefSelfTest145.Ramp(P(36.5f, 0f, 41f), P(36.5f, 4.5f, 58.5f), 1.6f, 0.4f);  // the long ramp
                dei(P(32f, 4.1f, 57.5f), P(37.5f, 4.5f, 61f));                              // from the ramp's top onto the tower
                // the decoy: a ramp up to a ledge along the tower's south face, 1.6 m under the top
                FefSelfTest145.Ramp(P(12f, 0f, 40.6f), P(24f, 2.9f, 40.6f), 1.4f, 0.4f);
                dei(P(24f, 2.5f, 39.8f), P(32f, 2.9f, 42f));
                puzzles.Add(new Puzzle
                {
                    Name = "2) the tower - the five ledges (best), not the long ramp round the side, not the decoy ledge",
                    Start = P(10f, 0f, 56f), Goal = P(28f, 4.5f, 56f), Best = 19f, MaxRatio = 1.40f, Floor = Y0, Timeout = 50f, MinJumps = 4
                });
                puzzles[puzzles.Count - 1].Must.Add(new Zone("the ledges", P(15f, 0f, 53f), P(24f, 6f, 59f)));
                puzzles[puzzles.Count - 1].Never.Add(new Zone("the long ramp", P(34f, -1f, 40f), P(39f, 6f, 56f)));
                puzzles[puzzles.Count - 1].Never.Add(new Zone("the decoy ledge", P(11f, 1.2f, 39f), P(32f, 5f, 42.2f)));

                // (3) the hall: a wall across the floor with a closed door in it; the way round the wall's north end is long
                Bounds db;
                var door = Door(O.x + 64.2f, Y0, O.z + 15f, Log, out db);
                if (door != null)
                {
                    float dx = O.x + 64.05f, px = O.x + 64.35f;                              // the wall either side of the door
                    // The wall halves stop 0.03 m short of the door's bounds so no box overlaps
                    // the door's solid.
                    dei(new Vector3(dx, Y0, O.z + 0f), new Vector3(px, Y0 + 3f, db.min.z - 0.03f)); dei(new Vector3(dx, Y0, db.max.z + 0.03f), new Vector3(px, Y0 + 3f, O.z + 27f));
                    // The strip over the door is added only when the door is shorter than the 3 m
                    // wall.
                    if (db.max.y + 0.03f < Y0 + 3f) dei(new Vector3(dx, db.max.y + 0.03f, db.min.z - 0.03f), new Vector3(px, Y0 + 3f, db.max.z + 0.03f));   // the strip over the door
                    puzzles.Add(new Puzzle
                    {
                        Name = "3) the hall - through the closed door (best), not round the open end",
                        Start = P(48f, 0f, 15f), Goal = P(80f, 0f, 15f), Best = 32f, MaxRatio = 1.25f, Floor = Y0, Timeout = 45f, MinDoors = 1
                    });
                    puzzles[puzzles.Count - 1].Must.Add(new Zone("the doorway", P(62.5f, -1f, 13.5f), P(66f, 3f, 16.5f)));
                    puzzles[puzzles.Count - 1].Never.Add(new Zone("the open end", P(58f, -1f, 25f), P(70f, 3f, 30f)));
                }
                else Log("  (3) skipped: no door piece");

                // (4) the labyrinth, all together: a leap, a door and a step up to the goal; the long south way round, a courtyard to fall into, and a broken north walkway
                float ox = 46f, oz = 36f;                                                    // east of the tower
                dei(P(ox+0f, -1f, oz+18f), P(ox+6f, 0f, oz+26f)); dei(P(ox+36f, -1f, oz+18f), P(ox+44f, 1.8f, oz+28f));   // the start pad and the raised goal
                dei(P(ox+6f, -0.5f, oz+21.4f), P(ox+10f, 0f, oz+22.6f)); dei(P(ox+10f+gapRun, -0.5f, oz+21.4f), P(ox+16f, 0f, oz+22.6f));   // the first leap
                dei(P(ox+16f, -1f, oz+16f), P(ox+26f, 0f, oz+28f));                    // the floor round the door
                var hall = Door(O.x + ox + 24.2f, Y0, O.z + oz + 22f, Log, out db);
                if (hall != null)
                {
                    float dx = O.x + ox + 24.05f, px = O.x + ox + 24.35f;                    // the wall either side of the door, and over it
                    dei(new Vector3(dx, Y0, O.z + oz + 16f), new Vector3(px, Y0 + 3f, db.min.z - 0.03f)); dei(new Vector3(dx, Y0, db.max.z + 0.03f), new Vector3(px, Y0 + 3f, O.z + oz + 28f));
                    if (db.max.y + 0.03f < Y0 + 3f) dei(new Vector3(dx, db.max.y + 0.03f, db.min.z - 0.03f), new Vector3(px, Y0 + 3f, db.max.z + 0.03f));
                }
                dei(P(ox+26f, -0.5f, oz+21f), P(ox+33f, 0f, oz+23f));                  // on from the door ...
                dei(P(ox+33f, -1f, oz+20f), P(ox+36f, 0.9f, oz+24f));                  // ... to a step up to the goal
                dei(P(ox+2f, -0.5f, oz+9.2f), P(ox+4f, 0f, oz+18f)); dei(P(ox+2f, -0.5f, oz+8f), P(ox+42f, 0f, oz+9.2f)); FefSelfTest145.Ramp(P(ox+41f, 0f, oz+9.2f), P(ox+41f, 1.8f, oz+18f), 1.4f, 0.4f);  // the long way round, up a ramp at the east end
                dei(P(ox+2f, -0.5f, oz+26f), P(ox+4f, 0f, oz+31.2f)); dei(P(ox+2f, -0.5f, oz+30f), P(ox+30f, 0f, oz+31.2f));                         // a walkway north and east to the courtyard
                dei(P(ox+30f, -4f, oz+28f), P(ox+44f, -3f, oz+40f)); dei(P(ox+30f, -4f, oz+39.6f), P(ox+44f, 1.8f, oz+40f)); dei(P(ox+43.6f, -4f, oz+28f), P(ox+44f, 1.8f, oz+40f)); dei(P(ox+30f, -4f, oz+31.2f), P(ox+30.4f, 1.8f, oz+40f));   // the courtyard, 3 m down, and its walls
                dei(P(ox+4f, -0.5f, oz+13f), P(ox+26f, 0f, oz+14.2f));                  // the broken north walkway ...
                dei(P(ox+26f+gapFar, -0.5f, oz+13f), P(ox+36f, 0f, oz+14.2f));          // ... and its far end, past a gap too wide to leap
                dei(P(ox+33f, -1f, oz+14.2f), P(ox+36f, 0f, oz+20f));                   // the ground under the step
                if (hall != null)
                {
                    puzzles.Add(new Puzzle
                    {
                        Name = "4) the labyrinth - leap, door, ledges (best), not the long south way, not the courtyard or the broken walkway",
                        Start = P(ox+3f, 0f, oz+22f), Goal = P(ox+40f, 1.8f, oz+22f), Best = 37f, MaxRatio = 1.3f, Floor = Y0, Timeout = 75f, MinLeaps = 1, MinDoors = 1
                    });
                    puzzles[puzzles.Count - 1].Must.Add(new Zone("the island's door", P(ox+22.5f, -1f, oz+20f), P(ox+26f, 3f, oz+24f)));
                    puzzles[puzzles.Count - 1].Never.Add(new Zone("the long south way", P(ox+8f, -1f, oz+7.5f), P(ox+40f, 3f, oz+9.7f)));
                    puzzles[puzzles.Count - 1].Never.Add(new Zone("the courtyard", P(ox+30f, -4f, oz+28.2f), P(ox+44f, -1.5f, oz+40f)));
                    puzzles[puzzles.Count - 1].Never.Add(new Zone("the broken walkway", P(ox+10f, -1f, oz+12.5f), P(ox+30f, 3f, oz+14.7f)));
                }
                else Log("  (4) skipped: no door piece");

                // (5) the balcony: the companion starts on a deck 6 m up and comes down to the ground. The best way is two short drops by a
                //     ledge 3.5 m up beside the deck. The switchbacks at the west end are the long way, and straight off the deck's edge is the cliff.
                float bx = 0f, bz = 84f;
                // The deck is a solid 7 m block from -1 m to 6 m, so its top is 6 m over the
                // ground.
                dei(P(bx+0f, -1f, bz+0f), P(bx+40f, 6f, bz+12f));                                  // the deck
                dei(P(bx+0f, -1f, bz+12f), P(bx+40f, 0f, bz+40f));                    // the ground below it
                dei(P(bx+29f, -1f, bz+12f), P(bx+35f, 3.5f, bz+15f));                 // the balcony ledge
                FefSelfTest145.Ramp(P(bx+14f, 6f, bz+13f), P(bx+2f, 3f, bz+13f), 1.4f, 0.4f);    // the switchbacks: down to the west ...
                dei(P(bx+0f, 2.6f, bz+12f), P(bx+2f, 3f, bz+17f));                                 // ... a landing ...
                FefSelfTest145.Ramp(P(bx+2f, 3f, bz+16f), P(bx+14f, 0f, bz+16f), 1.4f, 0.4f);    // ... and back down to the east
                // This pad joins the deck to the top of the west ramp.
                dei(P(bx+14f, 5.6f, bz+12f), P(bx+16f, 6f, bz+14f));                                   // the switchbacks' top, off the deck
                puzzles.Add(new Puzzle
                {
                    Name = "5) the balcony - two short drops (best), not the long switchbacks, not off the 6 m cliff",
                    Start = P(bx+36f, 6f, bz+6f), Goal = P(bx+36f, 0f, bz+30f), Best = 27f, MaxRatio = 1.35f, Floor = Y0, Timeout = 45f, MaxDrop = 4.2f
                });
                puzzles[puzzles.Count - 1].Must.Add(new Zone("the balcony", P(bx+29f, 3f, bz+12f), P(bx+35f, 6f, bz+15.2f)));
                puzzles[puzzles.Count - 1].Never.Add(new Zone("the switchbacks", P(bx+0f, 0.5f, bz+12f), P(bx+16f, 7f, bz+17.5f)));

                Physics.SyncTransforms();
                Log("  " + FefSelfTest145.s_built.Count + " boxes, " + FefSelfTest145.s_pieces.Count + " doors, " + puzzles.Count + " puzzles (leapable gaps " + gapRun.ToString("0.00") + " m, broken ones " + gapFar.ToString("0.00") + " m)");
            }, 1.5f);

            // ---- run each puzzle ----

            int passed = 0;
            foreach (var pz in puzzles)
            {
                // These are declared inside the loop because the step lambdas capture them. Each
                // puzzle gets fresh counters.
                int catch0 = 0;
                float t0 = 0f, walked = 0f, minY = 0f, took = 0f;
                float airTop = 0f, maxDrop = 0f; bool inAir = false;
                Vector3 last = Vector3.zero;
                bool arrived = false, blinked = false;
                var hitMust = new HashSet<string>();
                var hitNever = new HashSet<string>();

                yield return Step("v150 " + pz.Name + ": go", () =>
                {
                    // The player goes to the goal before the companion is moved, so the
                    // companion's first plan already aims there.
                    FefSelfTest145.PutPlayer(player, pz.Goal);
                    h.Nav.ResetCounters();
                    h.Nav.Clear();
                    h.TeleportTo(pz.Start);
                    catch0 = h.StuckCatchUps;
                    t0 = Time.time;
                    walked = 0f;
                    last = h.transform.position;
                    minY = last.y;
                    Log("  you at " + FefSelfTest145.V(pz.Goal) + ", it at " + FefSelfTest145.V(pz.Start) + ", best way " + pz.Best.ToString("0") + " m");
                }, 0.5f);

                // watch it walk: distance, lowest point, drops, zones, arrival
                float until = Time.time + pz.Timeout;
                // One position sample is taken per frame. The loop ends on arrival, on timeout, or
                // if the companion is gone.
                while (Time.time < until && !arrived && h != null)
                {
                    var p = h.transform.position;
                    float d = Vector3.Distance(p, last);
                    // A step of more than 4 m between two samples is taken as a teleport, and that
                    // distance is left out of the walked total so it cannot inflate the ratio
                    // check.
                    if (d > 4f) blinked = true;                                     // moved too far in a frame: a teleport
                    else walked += d;
                    last = p;
                    minY = Mathf.Min(minY, p.y);
                    if (!h.Hum.IsOnGround() && !h.Hum.IsSwimming())
                    {
                        // A drop is measured from the highest point of one airborne stretch to
                        // where it lands, so a leap that rises before falling is counted from its
                        // peak. Swimming counts as being on the ground.
                        if (!inAir) { inAir = true; airTop = p.y; }
                        else airTop = Mathf.Max(airTop, p.y);
                    }
                    else if (inAir)
                    {
                        inAir = false;
                        // Only the largest single drop is kept. An airborne stretch still open
                        // when the loop ends is never counted.
                        maxDrop = Mathf.Max(maxDrop, airTop - p.y);
                    }
                    // Zones are tested against the companion's position each frame. The sets
                    // ignore repeat visits.
                    foreach (var z in pz.Must) if (z.B.Contains(p)) hitMust.Add(z.Name);
                    foreach (var z in pz.Never) if (z.B.Contains(p)) hitNever.Add(z.Name);
                    // The time taken is measured from the moment of the start teleport.
                    if (FefSelfTest145.Arrived(h, player)) { arrived = true; took = Time.time - t0; }
                    yield return null;
                }

                yield return Step("v150 " + pz.Name + ": result", () =>
                {
                    var n = h.Nav;
                    Log("  " + (arrived ? "arrived in " + took.ToString("0.0") + " s" : "NOT there after " + pz.Timeout.ToString("0") + " s (at " + FefSelfTest145.V(h.transform.position) + ")")
                        + ", walked " + walked.ToString("0.0") + " m = " + (walked / pz.Best).ToString("0.00") + "x the best way, lowest " + (minY - pz.Floor).ToString("0.0") + " m vs its floor");
                    Log("  went through: " + (hitMust.Count > 0 ? string.Join(", ", hitMust) : "(none of the best way's checkpoints)") + (hitNever.Count > 0 ? "; ALSO: " + string.Join(", ", hitNever) : ""));
                    Log("  plans " + n.Plans + ", no-route " + n.Fails + ", shortcuts over the navmesh " + n.Shortcuts + " (navmesh kept " + n.NavKept + "), leaps " + n.Leaps
                        + ", jumps " + n.Jumps + ", doors " + n.DoorsOpened + ", falls " + n.Falls + ", teleports " + n.Teleports + " (catch-ups " + (h.StuckCatchUps - catch0)
                        + "), kinds " + n.Kinds() + ", last: " + n.LastNote);
                    Log("  first route: " + (n.FirstRoute.Length > 0 ? n.FirstRoute : "(navmesh)"));
                    // catch0 is read after the start teleport and the nav counters are reset
                    // before it, so the test's own placement never counts as a teleport. Any later
                    // catch-up, nav teleport or 4 m blink fails the puzzle.
                    E(!blinked && h.StuckCatchUps == catch0 && n.Teleports == 0, "it was teleported");
                    // Every puzzle's Floor is Y0. The courtyard floor is 3 m down and the ground
                    // around the site lies at least 10 m down, so landing on either trips this
                    // check, while walking at floor level does not.
                    E(minY > pz.Floor - 1.2f, "it fell (" + (minY - pz.Floor).ToString("0.0") + " m below its floor)");
                    E(arrived, "it didn't get to you");
                    foreach (var z in pz.Must) E(hitMust.Contains(z.Name), "it didn't take the best way (" + z.Name + ")");
                    E(hitNever.Count == 0, "it went into " + string.Join(", ", hitNever));
                    // For example, the fork allows 47 * 1.30 = 61.1 m, and the tower allows 19 *
                    // 1.40 = 26.6 m.
                    E(walked <= pz.Best * pz.MaxRatio, "it walked " + walked.ToString("0.0") + " m - more than " + pz.MaxRatio.ToString("0.00") + "x the best way");
                    if (pz.MinLeaps > 0) E(n.Leaps >= pz.MinLeaps, "no leap?");
                    if (pz.MinDoors > 0) E(n.DoorsOpened >= pz.MinDoors, "no door opened?");
                    Log("  biggest drop " + maxDrop.ToString("0.0") + " m");
                    E(maxDrop <= pz.MaxDrop, "it dropped " + maxDrop.ToString("0.0") + " m in one go (most allowed " + pz.MaxDrop.ToString("0.0") + ")");
                    if (pz.MinJumps > 0) E(n.Jumps >= pz.MinJumps, "only " + n.Jumps + " jumps up the ledges?");
                    // This is reached only when no check above threw.
                    passed++;
                }, 0.3f);
            }

            yield return Step("v150 score and cleanup", () =>
            {
                Log("  gauntlet: " + passed + " of " + puzzles.Count + " puzzles solved the best way");
                foreach (var w in FefHire.Mine(player).ToList()) w.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                var home = new Vector3(-11f, 0f, -10f);
                home.y = ZoneSystem.instance.GetGroundHeight(home) + 0.5f;
                player.TeleportTo(home, Quaternion.identity, true);
            }, 2f);
        }
    }
}
