/*
 * sets up and runs a timed navigation course for one hired companion. It clears any earlier
 * companions and course, then finds a build height a fixed margin above the highest ground and
 * water over the whole site. It spawns a companion set to passive close follow, measures three of
 * its jumps, and builds six obstacle legs sized from that jump: a window over a gap, a notched
 * beam, a maze with swinging gates, alternating drawbridges, a slab-covered stone lattice and a
 * 25-cell maze. The shared leg runner then drives and scores the legs, and a last step removes
 * everything again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FairyRace;

namespace FairyRace
{
    public static class FefSelfTest153
    {
        /// <summary>
        /// forwards each check to the shared FefSelfTest151.E with its condition and the message to
        /// report when it fails.
        /// </summary>
        static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

        /// <summary>
        /// passes on each item from Steps unchanged, so the caller's coroutine runner advances the
        /// whole sequence one step or one frame at a time.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var _ in Steps(player, Step, Log)) yield return _;
        }

        /// <summary>
        /// every piece of the course is one box between two corners given through P; the returned
        /// GameObject is kept where a gate or bridge must later be switched on and off.
        /// </summary>
        internal static GameObject Dem(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);

        // the height over the launch after dx metres of a leap that just clears the gap.
        static float HeightAt(float gap, float dx, ref JumpParams jp)
        {
            // f is the flight time back to launch height, and air is the forward speed that
            // carries the leap over the gap plus 1.15 m of margins in that time. wall is the time
            // to reach dx + 0.3 m, and the return is the ballistic height then. If f were 0.6 s
            // with gap 2.5, air is 3.65 / 0.6 = 6.08 m/s and dx 1.25 gives wall 0.255 s; with vy 6
            // and grav 20 that is 1.53 - 0.65 = 0.88 m.
            float f = FefCompanionNav.FlightTime(jp.vy, jp.grav, 0f), air = (gap + 0.25f + 0.6f + 0.3f) / f, wall = (dx + 0.3f) / air;
            return jp.vy * wall - 0.5f * jp.grav * wall * wall;
        }

        /// <summary>
        /// the vertical launch speed and gravity, filled from the calibrated jump in the build
        /// step.
        /// </summary>
        struct JumpParams
        {
            public float vy;
            public float grav;
        }

        /// <summary>
        /// the steps share h, Y0, reach and legs, so they must run in this order: site and spawn,
        /// settings, calibration, build, the legs, cleanup.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling h = null;
            // world corner of the site; every box and point is placed relative to it through P.
            var O = new Vector3(-21f, 0f, 60f);
            // starts at 0 and is only set in the site step; P captures the variable, so every
            // later box sits on the final height.
            var Y0 = 0f;
            // a fallback until the build step reads the calibrated reach.
            float reach = 3f;
            var legs = new List<FefSelfTest151.Leg>();

            Vector3 P(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);

            yield return Step("v153 start", () => Log(
                "  the shifting labyrinths: a window in a wall over a gap, a notched beam, swinging walls, drawbridges, a lattice under slabs, a 75 m maze"), 0.3f);

            yield return Step("v153 clean slate, the site, a companion", () =>
            {
                foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // scans a 4 m grid from x -12 to 320 and z -6 to 82, which covers every leg's pads
                // out to the far labyrinth exit at x 317.
                var top = -10000f;
                for (var x = -12f; x <= 320f; x += 4f)
                    for (var z = -6f; z <= 82f; z += 4f)
                    {
                        var gx = O.x + x; var gz = O.z + z;
                        var g = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0f, gz));
                        // takes the world generator's height too when it is there, so the higher
                        // of the two counts; an exception here keeps the zone height.
                        try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(gx, gz)); } catch { }
                        top = Mathf.Max(top, g);
                    }
                // 12 m over the higher of ground and water, rounded up to a whole metre; a top of
                // 47.3 over water at 30 gives ceil(59.3) = 60.
                Y0 = Mathf.Ceil(Mathf.Max(top, ZoneSystem.instance.m_waterLevel) + 12f);
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                // one material from the three named pieces; if that throws, the material is left
                // null.
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(new[] {
                    "stone_floor_2x2", "stone_wall_1x1", "wood_floor" })); } catch { FefSelfTest145.s_mat = null; }
                // his safe place, clear of the work.
                Dem(P(-8f, -1f, -8f), P(0f, 0f, 0f));
                // the new box's collider has to be in place before the player is set down on it.
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, P(-6f, 0f, -6f));
                Log($"  site at {FefSelfTest145.V(P(0f, 0f, 0f))}, {(Y0 - top).ToString("0")} m over the highest ground");
                var spawned = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                // the spawn command's reply must say "joins you", or the run stops here.
                E(spawned.Contains("joins you"), "spawn failed: " + spawned);
            }, 2f);

            yield return Step("v153 the companion: passive, close follow", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                // passive so nothing draws it off the course, and a 1 to 3 m follow band so it
                // stays close.
                var s = h.Settings; s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
                h.SaveSettings(s);
                // the job is edited on a copy and written back through SaveJob.
                var jj = h.Job.Copy(); jj.Job = HireJob.Follow; h.SaveJob(jj);
                h.TeleportTo(P(-3f, 0f, -3f));
            }, 1f);

            // his jump, calibrated: three jumps, each measured from the ground up and back down.
            for (var c = 0; c < 3; c++)
            {
                var vy0 = 0f; var from = 0f; var top = 0f; bool up = false, down = false, jumped = false;
                // waits up to 2 s for it to land before the jump; the step still fails if it is
                // not standing by then.
                var t0 = Time.time + 2f;
                while (h != null && !h.Hum.IsOnGround() && Time.time < t0) yield return null;
                yield return Step($"v153 calibration jump {c + 1}", () =>
                {
                    E(h != null && h.Hum.IsOnGround(), "it isn't standing to jump");
                    h.Ai.StopMoving();
                    from = h.transform.position.y;
                    top = from;
                    h.Hum.Jump(false);
                    jumped = true;
                }, 0.02f);
                var t1 = Time.time + 3f;
                // samples each frame for up to 3 s: the first frame off the ground marks up and
                // records the vertical speed, top keeps the highest point, and the first grounded
                // frame after that marks down.
                while (jumped && Time.time < t1 && !down && h != null)
                {
                    var y = h.transform.position.y;
                    if (!up && !h.Hum.IsOnGround()) { up = true; vy0 = h.Hum.GetVelocity().y; }
                    if (up)
                    {
                        top = Mathf.Max(top, y);
                        if (h.Hum.IsOnGround()) down = true;
                    }
                    yield return null;
                }
                yield return Step($"v153 calibration jump {c + 1}: measured", () =>
                {
                    Log($"  up at {vy0.ToString("0.00")} m/s, {(top - from).ToString("0.00")} m high"
                        + (down ? "" : " (didn't come down?)"));
                    // only a jump seen to leave the ground and land again is taught to the
                    // navigator.
                    if (jumped && up && down) FefCompanionNav.LearnJump(vy0, top - from, h.Hum.m_jumpForce);
                }, 0.5f);
            }

            yield return Step("v153 build the labyrinths", () =>
            {
                var built0 = FefSelfTest145.s_built.Count;
                var hum = h.Hum;
                // read after the calibration, so the gaps below scale with the learned jump.
                reach = FefCompanionNav.JumpReach(hum);
                JumpParams jp;
                jp.vy = FefCompanionNav.JumpVy(hum);
                jp.grav = FefCompanionNav.Gravity;
                var capsule = hum.m_collider;
                var scale = Mathf.Max(0.3f, h.transform.lossyScale.y);
                // body height is the collider height times the vertical scale, 1.85 m without a
                // collider, clamped to 1 to 2.2 m; 1.8 m at scale 1 stays 1.8.
                var tall = Mathf.Clamp(capsule != null ? capsule.height * scale : 1.85f, 1f, 2.2f);
                Log($"  its jump: up at {jp.vy.ToString("0.00")} m/s against {jp.grav.ToString("0.0")} m/s2 - {(jp.vy * jp.vy / (2f * jp.grav)).ToString("0.00")} m high, {(2f * jp.vy / jp.grav).ToString("0.00")} s in the air; reach {reach.ToString("0.00")} m; body {tall.ToString("0.00")} m tall");

                // ---- (a) the window: a gap in a wall over the middle of a gap --------------
                var gap = Mathf.Clamp(Mathf.Round(reach * 0.65f * 4f) / 4f, 1.75f, 3.5f);
                // the gap is 0.65 of reach, rounded to a quarter metre and clamped to 1.75 to 3.5
                // m, so reach 4 gives round(10.4) / 4 = 2.5. The wall stands over the middle of
                // the gap.
                var xd = 12f + gap * 0.5f;
                var midH = HeightAt(gap, gap * 0.5f, ref jp);
                // the sill sits 0.15 m under the leap's height at mid-gap, and the window top a
                // body height plus 0.35 m over it, so a just-clearing leap passes through.
                var sillTop = midH - 0.15f;
                var winTop = midH + tall + 0.35f;
                var midz = 17.25f; var seamF = 0.7f;
                Dem(P(0f, -1f, 10f), P(12f, 0f, 24f));
                Dem(P(12f + gap, -1f, 10f), P(24f + gap, 0f, 24f));
                // four boxes frame the window: the wall under the sill, the wall over the top, and
                // two side pieces leaving a 1.4 m opening centred on midz.
                Dem(P(xd - 0.15f, -4f, 10f), P(xd + 0.15f, sillTop, 24f));
                Dem(P(xd - 0.15f, winTop, 10f), P(xd + 0.15f, 7f, 24f));
                Dem(P(xd - 0.15f, sillTop, 10f), P(xd + 0.15f, winTop, midz - seamF));
                Dem(P(xd - 0.15f, sillTop, midz + seamF), P(xd + 0.15f, winTop, 24f));
                // a U-shaped detour along z 24 to 32 that crosses the gap the long way.
                Dem(P(4f, -0.5f, 24f), P(6f, 0f, 32f));
                Dem(P(4f, -0.5f, 30f), P(20f + gap, 0f, 32f));
                Dem(P(18f + gap, -0.5f, 24f), P(20f + gap, 0f, 32f));
                Log($"  A) the window: a {gap.ToString("0.00")} m gap, a window {(2f * seamF).ToString("0.0")} x {(winTop - sillTop).ToString("0.00")} m from {sillTop.ToString("0.00")} m up in the wall over its middle");
                // the best way is the straight 18 + gap metres from start to goal; the leg must
                // pass the window zone, must keep out of the detour zone and needs at least one
                // leap.
                var wug = new FefSelfTest151.Leg { Name = "A) the window - through the wall over the gap in one leap (not the long way round)",
                    Start = P(3f, 0f, midz), Goal = P(21f + gap, 0f, midz),
                    Best = 18f + gap, MaxRatio = 1.45f, Floor = Y0, Timeout = 50f, Teleport = true, MinLeaps = 1 };
                wug.Must.Add(new FefSelfTest151.Zone("the window", P(xd - 1f, -1f, midz - 1f), P(xd + 1f, 4f, midz + 1f)));
                wug.Never.Add(new FefSelfTest151.Zone("the long way round", P(3f, -1f, 29f), P(21f + gap, 3f, 33f)));
                legs.Add(wug);

                // ---- (b) the notched beam: leap from under the one notch --------------------
                var beamY = tall + 0.25f;
                Dem(P(50f, -1f, 8f), P(62f, 0f, 26f));
                Dem(P(62f + gap, -1f, 8f), P(74f + gap, 0f, 26f));
                // a beam a body height plus 0.25 m up over the launch lip, broken only between z
                // 20.65 and 21.85: a 1.2 m notch centred on 21.25.
                Dem(P(59.5f, beamY, 8f), P(62.3f, beamY + 0.4f, 20.65f));
                Dem(P(59.5f, beamY, 21.85f), P(62.3f, beamY + 0.4f, 26f));
                Dem(P(54f, -0.5f, 26f), P(56f, 0f, 33.6f));
                Dem(P(54f, -0.5f, 32f), P(70f + gap, 0f, 33.6f));
                Dem(P(68f + gap, -0.5f, 26f), P(70f + gap, 0f, 33.6f));
                var bg = P(53f, 0f, 15f);
                var band = P(71f + gap, 0f, 15f);
                Log($"  B) the notched beam: {beamY.ToString("0.00")} m up over the lip, a 1.2 m notch at z {21.25f.ToString("0.00")}");
                // the best way runs from the start to under the notch, over the gap on z 21.25,
                // then on to the goal.
                var bug = new FefSelfTest151.Leg { Name = "B) the notched beam - leap from under the one notch (not under the beam, not the far bridge)",
                    Start = bg, Goal = band, Best = FefSelfTest151.Poly(new[] { bg, P(60.5f, 0f, 21.25f), P(63f + gap, 0f, 21.25f), band }),
                    MaxRatio = 1.4f, Floor = Y0, Timeout = 50f, Teleport = true, MinLeaps = 1 };
                bug.Must.Add(new FefSelfTest151.Zone("the notch", P(61f, -1f, 20.45f), P(62f + gap, 4f, 22.05f)));
                bug.Never.Add(new FefSelfTest151.Zone("the far bridge", P(53f, -1f, 31f), P(71f + gap, 3f, 34f)));
                legs.Add(bug);

                // ---- (c) the shifting labyrinth: four walls swing at 3 s, then every 6 s ----
                var mz = new FefSelfTest152.Maze(9);
                // a fixed seed gives the same 9-cell maze every run.
                var rng = new System.Random(1531);
                mz.Carve(rng, 0, 4);
                // path length in cells from the entry cell (0, 4) to the exit (8, 4) with every
                // east wall standing.
                var base0 = mz.Bfs(0, 4, out _)[8, 4];
                var way2 = new List<(int, int, int)>();
                // each standing east wall is opened in turn, the path is measured again and the
                // wall is put back, recording how many cells that opening saves.
                for (var col = 1; col < 9; col++)
                    for (var row = 0; row < 9; row++)
                        if (mz.East[col - 1, row])
                        {
                            mz.East[col - 1, row] = false;
                            way2.Add((col, row, base0 - mz.Bfs(0, 4, out _)[8, 4]));
                            mz.East[col - 1, row] = true;
                        }
                // the four walls that save the most become the swinging gates.
                var gates = way2.OrderByDescending(x => x.Item3).Take(4).ToList();
                // opens two gates together, measures the path and restores both, so the maze
                // itself is left unchanged.
                int Pick(int a, int b2) { mz.East[gates[a].Item1 - 1, gates[a].Item2] = false; mz.East[gates[b2].Item1 - 1, gates[b2].Item2] = false;
                    var r = mz.Bfs(0, 4, out _)[8, 4]; mz.East[gates[a].Item1 - 1, gates[a].Item2] = true; mz.East[gates[b2].Item1 - 1, gates[b2].Item2] = true; return r; }
                // phase 0 opens gates 0 and 2 and phase 1 opens gates 1 and 3, matching Shift.
                var ph0 = Pick(0, 2);
                var ph1c = Pick(1, 3);
                var gateP = new HashSet<(int, int)>(gates.Select(x => (x.Item1, x.Item2)));
                Dem(P(100f, -1f, 0f), P(127f, 0f, 27f));
                Dem(P(94f, -1f, 10.5f), P(100f, 0f, 16.5f));
                Dem(P(127f, -1f, 10.5f), P(133f, 0f, 16.5f));
                var wrs = mz.Build(P, 100f, 0f, 0f, 3f, 2.5f, 4, 4, gateP);
                // each gate is a 0.3 m thick, 2.5 m tall box along the west edge of its cell, 3 m
                // long.
                var gateGo = gates.Select(x => Dem(P(100f + x.Item1 * 3f - 0.15f, 0f, x.Item2 * 3f - 0.15f), P(100f + x.Item1 * 3f + 0.15f, 2.5f, x.Item2 * 3f + 3f + 0.15f))).ToList();
                var phase = -1;
                var swings = 0;
                void Shift(int ph)
                {
                    // a gate box is shown when its index parity differs from the phase, so phase 0
                    // removes gates 0 and 2.
                    for (var i = 0; i < gateGo.Count; i++) if (gateGo[i] != null) gateGo[i].SetActive(i % 2 != ph);
                    Physics.SyncTransforms();
                    phase = ph;
                }
                Shift(0);
                var wug2 = new FefSelfTest151.Leg { Name = "C) the shifting labyrinth - four walls swing at 3 s, then every 6 s",
                    Start = P(97f, 0f, 13.5f), Goal = P(130f, 0f, 13.5f),
                    Best = 9f + (ph0 - 1) * 3f, MaxRatio = 2f, Floor = Y0, Timeout = 150f, Teleport = true };
                wug2.Tick = (t, hc) =>
                {
                    // phase 0 until 3 s, then phase 1 for 3 to 9 s, phase 0 for 9 to 15 s, and so
                    // on; t = 10 gives (int)(7 / 6) = 1, odd, so phase 0.
                    var want = t < 3f ? 0 : ((int)((t - 3f) / 6f) % 2 == 0 ? 1 : 0);
                    if (want == phase) return;
                    var px = hc.transform.position;
                    // a swing is put off while the companion stands within 1.6 m across the ground
                    // of any gate that would close; the next tick tries again.
                    for (var i = 0; i < gateGo.Count; i++)
                        if (i % 2 != want)
                        {
                            var bnd = new Bounds(gateGo[i].transform.position, gateGo[i].transform.localScale);
                            bnd.Expand(new Vector3(1.6f, 0f, 1.6f));
                            if (bnd.Contains(new Vector3(px.x, bnd.center.y, px.z))) return;   // his own box could not shut on him
                        }
                    Shift(want);
                    swings++;
                };
                // leaves the gates in phase 0 after the leg.
                wug2.Done = () => { Log($"  the walls swung {swings} times"); Shift(0); };
                Log($"  C) the shifting labyrinth: {wrs} wall runs, gates cut the way by "
                    + string.Join(", ", gates.Select(x => $"{x.Item3} cells")) + $"; {base0} cells with all shut, {ph0} in one swing, {ph1c} in the other");
                legs.Add(wug2);

                // ---- (d) the drawbridges: one is up at a time, and they swap -----------------
                Dem(P(139f, -1f, 0f), P(149f, 0f, 34f));
                Dem(P(159f, -1f, 0f), P(169f, 0f, 34f));
                // two 2 m wide bridges across the x 149 to 159 gap, south at z 6 to 8 and north at
                // z 26 to 28; only one is shown at a time.
                var south = Dem(P(149f, -0.4f, 6f), P(159f, 0f, 8f));
                var north = Dem(P(149f, -0.4f, 26f), P(159f, 0f, 28f));
                // true means the south bridge is the one shown.
                var southUp = true;
                var swaps = 0;
                // first swap at 2 s into the leg, later ones 7 s after the last.
                var nextAt = 2f;
                void Raise()
                {
                    south.SetActive(southUp);
                    north.SetActive(!southUp);
                    Physics.SyncTransforms();
                }
                Raise();
                var dStart = P(142f, 0f, 17f);
                var dGoal = P(166f, 0f, 17f);
                var dug = new FefSelfTest151.Leg { Name = "D) the drawbridges - one draws up as it heads for it, the other comes down",
                    Start = dStart, Goal = dGoal, Best = FefSelfTest151.Poly(new[] { dStart, P(149f, 0f, 7f), P(159f, 0f, 7f), dGoal }),
                    MaxRatio = 2.2f, Floor = Y0, Timeout = 90f, Teleport = true };
                dug.Tick = (t, hc) =>
                {
                    // removes the shown bridge and brings in the other, unless the companion is
                    // within 1.5 m across or 4 m up of the shown one.
                    if (t < nextAt) return;
                    var open = southUp ? south : north;
                    var b = new Bounds(open.transform.position, open.transform.localScale);
                    b.Expand(new Vector3(1.5f, 4f, 1.5f));
                    if (b.Contains(hc.transform.position)) return;   // not while he is on it
                    southUp = !southUp;
                    Raise();
                    swaps++;
                    nextAt = t + 7f;
                };
                // ends with the south bridge back.
                dug.Done = () => { Log($"  the bridges swapped {swaps} times"); southUp = true; Raise(); };
                legs.Add(dug);

                // ---- (e) the beam lattice: stones with slabs overhead that bar some leaps ----
                var lgap = Mathf.Clamp(Mathf.Round(reach * 0.6f * 2f) / 2f, 1.5f, 3.5f);
                // each stone is 2 m square; lgap is 0.6 of reach rounded to a half metre and
                // clamped to 1.5 to 3.5 m, so reach 4 gives 2.5 and a pitch of 4.5 m.
                var pitch = 2f + lgap;
                var stone = new bool[6, 6];
                var slab = new int[6, 6];
                var steps = -1;
                var seed = 1535;
                // tries up to 60 seeds from 1535 and stops at the first lattice with a long enough
                // way; seed is incremented once more on leaving, so seed - 1 is the one used.
                for (var tries = 0; tries < 60 && steps < 0; tries++, seed++)
                {
                    var lr = new System.Random(seed);
                    for (var x = 0; x < 6; x++)
                        for (var z = 0; z < 6; z++)
                        {
                            // the entry stone (0, 2) and exit stone (5, 3) are always there and
                            // never under a slab.
                            var end = x == 0 && z == 2 || x == 5 && z == 3;
                            stone[x, z] = end || lr.NextDouble() > 0.25;
                            var roll = lr.NextDouble();
                            // slab kinds: 0 none (40%), 1 full cover (20%), 2 strips along the z
                            // edges (20%), 3 strips along the x edges (20%).
                            slab[x, z] = end ? 0 : roll < 0.4 ? 0 : roll < 0.6 ? 1 : roll < 0.8 ? 2 : 3;
                        }
                    var dist = new int[6, 6];
                    for (var x = 0; x < 6; x++)
                        for (var z = 0; z < 6; z++)
                            dist[x, z] = -1;
                    var open = new Queue<(int, int)>();
                    open.Enqueue((0, 2));
                    dist[0, 2] = 0;
                    while (open.Count > 0)
                    {
                        var (cx, cy) = open.Dequeue();
                        foreach (var (nx, ny, alongX) in new[] { (cx + 1, cy, true), (cx - 1, cy, true), (cx, cy + 1, false), (cx, cy - 1, false) })
                        {
                            if (nx >= 0 && ny >= 0 && nx < 6 && ny < 6 && stone[nx, ny] && dist[nx, ny] < 0)
                            {
                                // a leap is barred when either stone has a full slab, or has the
                                // edge strips across the leap's direction: kind 3 for leaps along
                                // x, kind 2 along z.
                                var blocks = alongX ? 3 : 2;
                                if (slab[cx, cy] != 1 && slab[cx, cy] != blocks && slab[nx, ny] != 1 && slab[nx, ny] != blocks)
                                {
                                    dist[nx, ny] = dist[cx, cy] + 1;
                                    open.Enqueue((nx, ny));
                                }
                            }
                        }
                    }
                    steps = dist[5, 3];
                    // a way of fewer than 7 stone-to-stone leaps is rejected, so the search goes
                    // on.
                    if (steps >= 0 && steps < 7) steps = -1;
                }
                E(steps >= 0, "no beam lattice with a way through");
                var slabY = tall + 0.25f;
                var stones = 0;
                var slabs = 0;
                for (var x = 0; x < 6; x++)
                    for (var z = 0; z < 6; z++)
                    {
                        if (!stone[x, z]) continue;
                        // stones are laid out on the pitch grid from x 181.25 and z 0.25.
                        var sx = 181.25f + x * pitch;
                        var sz = 0.25f + z * pitch;
                        Dem(P(sx, -0.6f, sz), P(sx + 2f, 0f, sz + 2f));
                        stones++;
                        if (slab[x, z] == 1)
                        {
                            Dem(P(sx - 0.2f, slabY, sz - 0.2f), P(sx + 2.2f, slabY + 0.3f, sz + 2.2f));
                            slabs++;
                        }
                        else if (slab[x, z] == 2)
                        {
                            Dem(P(sx - 0.2f, slabY, sz - 0.2f), P(sx + 2.2f, slabY + 0.3f, sz + 0.5f));
                            Dem(P(sx - 0.2f, slabY, sz + 1.5f), P(sx + 2.2f, slabY + 0.3f, sz + 2.2f));
                            slabs++;
                        }
                        else if (slab[x, z] == 3)
                        {
                            Dem(P(sx - 0.2f, slabY, sz - 0.2f), P(sx + 0.5f, slabY + 0.3f, sz + 2.2f));
                            Dem(P(sx + 1.5f, slabY, sz - 0.2f), P(sx + 2.2f, slabY + 0.3f, sz + 2.2f));
                            slabs++;
                        }
                    }
                // the start pad lies one gap west of stone (0, 2), and the goal pad one gap east
                // of stone (5, 3).
                Dem(P(181.25f - lgap - 5f, -1f, 0.25f + 2f * pitch - 1f), P(181.25f - lgap, 0f, 0.25f + 2f * pitch + 3f));
                var farX = 181.25f + 5f * pitch + 2f + lgap;
                Dem(P(farX, -1f, 0.25f + 3f * pitch - 1f), P(farX + 5f, 0f, 0.25f + 3f * pitch + 3f));
                var eStart = P(181.25f - lgap - 2.5f, 0f, 0.25f + 2f * pitch + 1f);
                var eGoal = P(farX + 2.5f, 0f, 0.25f + 3f * pitch + 1f);
                // two end leaps of gap plus 3.5 m plus a pitch per lattice step; 8 steps at pitch
                // 4.5 with gap 2.5 give 12 + 36 = 48 m.
                var best = 2f * (lgap + 3.5f) + steps * pitch;
                Log($"  E) the beam lattice: {stones} stones, {slabs} under slabs {slabY.ToString("0.00")} m up ({lgap.ToString("0.0")} m gaps), the fewest leaps {steps + 2} ({best.ToString("0")} m, seed {seed - 1})");
                legs.Add(new FefSelfTest151.Leg { Name = "E) the beam lattice - leaps only where the slabs overhead let it",
                    Start = eStart, Goal = eGoal, Best = best, MaxRatio = 1.5f, Floor = Y0 - 0.3f,
                    Timeout = 150f, Teleport = true, MinLeaps = steps + 2, MaxDrop = 2.2f });

                // ---- (f) the great labyrinth II: 25x25 cells, to its middle and out again ----
                var b0 = 236f;
                var lm = new FefSelfTest152.Maze(25);
                var lrng = new System.Random(1536);
                // a fixed seed for the 25-cell maze, carved from the entry row 12.
                lm.Carve(lrng, 0, 12); lm.Loops(lrng, 12);
                // cells from the entry (0, 12) to the middle (12, 12), and from there to the exit
                // (24, 12).
                int lmf = lm.Bfs(0, 12, out _)[12, 12];
                int lmb = lm.Bfs(12, 12, out _)[24, 12];
                Dem(P(b0, -1f, 0f), P(b0 + 75f, 0f, 75f));
                Dem(P(b0 - 6f, -1f, 34.5f), P(b0, 0f, 40.5f));
                Dem(P(b0 + 75f, -1f, 34.5f), P(b0 + 75f + 6f, 0f, 40.5f));
                var labWalls = lm.Build(P, b0, 0f, 0f, 3f, 2.5f, 12, 12, null);
                // 4.5 m in from the pad and 4.5 m out to it, plus 3 m per cell step each way; 60
                // and 50 cells give 4.5 + 177 + 147 + 4.5 = 333 m.
                var labDist = 4.5f + (lmf - 1) * 3f + (lmb - 1) * 3f + 4.5f;
                var labMid = P(b0 + 36f + 1.5f, 0f, 37.5f);
                Log($"  F) the great labyrinth II: 25 x 25 cells, {labWalls} wall runs, {lmf} cells to the middle and {lmb} on out ({labDist.ToString("0")} m)");
                // the leg first goes to the middle, then moves on to the far pad, with up to 150 m
                // allowed for that move.
                var labL = new FefSelfTest151.Leg { Name = "F) the great labyrinth II - 75 m across: to you in its middle, then out",
                    Start = P(b0 - 3f, 0f, 37.5f), Goal = labMid, Moves = new[] { P(b0 + 75f + 3f, 0f, 37.5f) },
                    MoveMax = 150f, Best = labDist, MaxRatio = 1.8f, Floor = Y0, Timeout = 360f, Teleport = true };
                legs.Add(labL);
                Physics.SyncTransforms();
                // the box count is taken against the count before this step, so only this course's
                // boxes are counted.
                Log($"  {FefSelfTest145.s_built.Count - built0} boxes, {legs.Count} legs, {legs.Sum(x => x.Best).ToString("0")} m of best ways");
            }, 2f);

            var score = new FefSelfTest151.Score();
            // positions in the runner's reports are shown relative to the site corner and build
            // height.
            foreach (var o in FefSelfTest151.RunLegs("v153", player, () => h, legs,
                v => $"({(v.x - O.x).ToString("0.0")}, {(v.y - Y0).ToString("0.0")}, {(v.z - O.z).ToString("0.0")})", Step, Log, score))
                yield return o;

            yield return Step("v153 score and cleanup", () =>
            {
                Log($"  shifting labyrinths: {score.Passed} of {score.Ran} legs solved the best way; walked {score.Walked.ToString("0")} m, {score.Time.ToString("0")} s on the legs it finished");
                // dismisses every companion, empties the saved roster and removes the course
                // before the player is moved off the site.
                foreach (var q in FefHire.Mine(player).ToList()) q.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                var safe = new Vector3(-11f, 0f, -10f);
                // the safe point's height is taken from SafeY, since the course under the player
                // is gone.
                safe.y = FefSelfTest145.SafeY(safe);
                player.TeleportTo(safe, Quaternion.identity, true);
            }, 2f);
        }
    }
}
