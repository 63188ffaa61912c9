/*
 * Builds four flying courses for a hired companion at a surveyed height above the ground, runs
 * each as a timed leg through the shared leg runner, then scores them and clears everything away.
 * Run only forwards the Steps sequence. Steps goes in order: clean slate, site survey and spawn,
 * companion setup, course building, then one leg at a time, each followed by a check that the
 * companion's middle never entered solid geometry. Tower lays out seeded 7 x 7 maze floors with
 * slabs, sealed sides and a roof hatch, and finds the shortest way up; Chimney raises a sealed
 * shaft of alternating half-floors. Y0, the companion h, the leg list and the clip records are
 * locals shared by the step lambdas, so the steps must run in order, and the two-flyer leg's
 * second companion is spawned only after the other legs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Harder sky labyrinths for a flying companion: a five-storey sealed
    /// tower, a 60 m chimney, a tower with moving shutters, and two flyers
    /// at once.
    /// </summary>
    public static class FefSelfTest296
    {
        /// <summary>
        /// Cell size in metres: a 7-cell floor is 21 m across, so tower A covers site x 0..21 and
        /// the shutter tower x 60..81.
        /// </summary>
        private const float C = 3f;
        /// <summary>
        /// Slabs are 0.3 m thick with their tops at multiples of this, so floor f stands at f * 4.5
        /// and its storey ends under the next slab at (f + 1) * 4.5 - 0.3.
        /// </summary>
        private const float UY = 4.5f;  // a storey
        /// <summary>
        /// Height of the maze walls; the sealed outer sides of a tower start here and run up to the
        /// next slab.
        /// </summary>
        private const float WallH = 2.5f;
        /// <summary>
        /// Cells per side on every maze floor, so Tower's path graph has 49 nodes per floor.
        /// </summary>
        private const int N = 7;

        /// <summary>
        /// Every check in this file reports through this helper with its failure message.
        /// </summary>
        private static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        /// <summary>
        /// Per-leg record: how many ticks found the companion's middle inside geometry, and where
        /// and when the first one was.
        /// </summary>
        class Extra { public int Clips; public string ClipAt; }

        [FefScope("flymaze4", "v296", Doc = "a flying companion: a five-storey sealed tower, a 60 m chimney, moving shutters, two flyers at once (filter: leg letters)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Passes each step object on so the caller sees exactly the sequence Steps yields.
            foreach (object b in Steps(player, Step, Log, filter))
                yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Only x and z of the origin are used; course heights come from Y0.
            Vector3 O = new Vector3(-21f, 0f, 60f);
            // Set by the survey step; Q and P read it each time they are called, so no position
            // may be taken before that step has run.
            float Y0 = 0f;
            FefHireling h = null;
            var legs = new List<FefSelfTest151.Leg>();
            var extra = new Dictionary<FefSelfTest151.Leg, Extra>();
            // The two-flyer leg is kept out of legs because it runs last, after a second companion
            // is spawned.
            FefSelfTest151.Leg crowdLeg = null;
            // Upper-cased leg letters, e.g. "ac" keeps legs A and C; null keeps all.
            string only = string.IsNullOrEmpty(filter) ? null : filter.ToUpperInvariant();

            // Site to world: Q(1.5, 0, 10.5) is the centre of tower A's entrance cell at course
            // height.
            Vector3 Q(float x, float y, float z) { return new Vector3(O.x + x, Y0 + y, O.z + z); }
            // The inverse for logs, printing a world point in site coordinates with one decimal.
            string P(Vector3 p) { return "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")"; }
            GameObject Box(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }

            yield return Step("v296 start", () =>
            {
                Log("  harder sky labyrinths: a five-storey sealed tower, a 60 m chimney, moving shutters, two flyers at once" + (only != null ? " (legs " + only + ")" : ""));
            }, 0.3f);

            yield return Step("v296 clean slate, the site, a flying companion", () =>
            {
                // The manual's own clean-slate routine, so anything left over
                // is gone.
                foreach (var c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                // The saved roster is emptied as well as the live companions being dismissed.
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();

                // Our own ground survey over the whole site.
                float hi = -10000f;
                // Samples every 4 m over x -16..112 and z -8..28, 330 points, covering the start
                // platform, both towers, both chimneys and their landings.
                for (float dx = -16f; dx <= 112f; dx += 4f)
                    for (float dz = -8f; dz <= 30f; dz += 4f)
                    {
                        float gx = O.x + dx, gz = O.z + dz;
                        float gh = ZoneSystem.instance.GetGroundHeight(new Vector3(gx, 0f, gz));
                        // Takes the higher of the loaded ground and the world generator's height;
                        // if the generator throws, the first value stands.
                        try { if (WorldGenerator.instance != null) gh = Mathf.Max(gh, WorldGenerator.instance.GetHeight(gx, gz)); }
                        catch { }
                        hi = Mathf.Max(hi, gh);
                    }
                // Courses sit 16 m above the highest sample or the water, rounded up: ground 35.2
                // with water at 30 gives Y0 = 52.
                Y0 = Mathf.Ceil(Mathf.Max(hi, ZoneSystem.instance.m_waterLevel) + 16f);

                int cleared = FefSelfTest151.ClearTrees(new Vector3(O.x + 48f, Y0, O.z + 11f), new Vector3(70f, 70f, 24f));
                Log("  left in the way from before: "
                    + FefSelfTest151.ClearLeftovers(new Vector3(O.x + 48f, Y0 + 30f, O.z + 11f), new Vector3(70f, 34f, 24f)));
                // The shared layer and material are set before the first box is built; if the
                // material lookup throws, it is left null.
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; }

                // A 6 x 6 m start platform; transforms are synced so the player is placed on a
                // collider physics already knows.
                Box(Q(-16f, -1f, 24f), Q(-10f, 0f, 30f));
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, Q(-13f, 0f, 27f));
                Log("  site at " + FefSelfTest145.V(Q(0f, 0f, 0f))
                    + ", " + (Y0 - hi).ToString("0") + " m over the highest ground, cleared " + cleared);

                string msg = SpawnFlyer(Log);
                // A spawn counts as done only when the reply contains "joins you".
                E(msg.Contains("joins you"), "spawn failed: " + msg);
            }, 2f);

            yield return Step("v296 the companion: passive, close follow, can fly", () =>
            {
                // After the clean slate the first companion listed is taken as the flyer just
                // spawned.
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                Ready(h, Log);
                h.TeleportTo(Q(-12f, 0f, 25f));
                E(FefCompanionFlight.CanFly(h), "this companion can't fly: " + FefCompanionFlight.WhyGrounded(h));
            }, 1f);

            yield return Step("v296 build the harder sky labyrinths", () =>
            {
                int before = FefSelfTest145.s_built.Count;

                // A: five storeys of 7 x 7, four sealed slabs, a hatch over
                // the far corner.
                var aH = new (int i, int j, int f)[]
                    { (6, 6, 1), (0, 6, 2), (6, 0, 3), (0, 0, 4) };
                float awBest;
                // Tower A at site x 0: the four holes go up through a different corner on each
                // floor, so each floor has to be crossed to its next hole, and the hatch is over
                // cell (6, 6).
                int atri = Tower(Q, Box, 0f, 5, aH, 6, 6, 2961, Log, out awBest);
                // Landing east of the tower with its top at 18 m, 4.5 m below the 22.5 m roof; leg
                // A ends on it.
                Box(Q(21f, 17f, 16f), Q(27f, 18f, 22f));
                // Cell (0, 3) on the ground floor, the node Tower's search starts from.
                var aAtt = Q(1.5f, 0f, 10.5f);
                var aGoal = Q(24f, 18f, 19f);
                // The search counts 3 m per cell step and 0.5 m per hole; one storey, 4.5 m, is
                // added on top.
                awBest += 1f * UY;
                Log("  A) the five-storey tower: 5 floors of 7 x 7, " + atri
                    + " wall runs, holes " + string.Join(", ", aH.Select(x0 => "(" + x0.i + ", " + x0.j + ") into floor " + x0.f))
                    + ", the hatch over (6, 6); the best way " + awBest.ToString("0") + " m");
                var a = new FefSelfTest151.Leg
                {
                    Name = "A) the five-storey sealed tower - up every floor, out of the hatch, down to you",
                    Start = aAtt, Goal = aGoal,
                    Best = awBest, MaxRatio = 1.5f, Floor = Y0,
                    Timeout = 300f, MaxDrop = 100f, Teleport = true, MustFly = true,
                };
                // Zones for floors 1 to 4, each the storey's inside inset 0.2 m from the sides and
                // ending 0.5 m under the next slab.
                for (int f = 1; f < 5; f++)
                    a.Must.Add(new FefSelfTest151.Zone("inside floor " + f, Q(0.2f, f * UY + 0.1f, 0.2f), Q(N * C - 0.2f, (f + 1) * UY - 0.5f, N * C - 0.2f)));
                // Spans from 1 m under to 1 m over the roof, above cell (6, 6).
                a.Must.Add(new FefSelfTest151.Zone("the hatch", Q(18f, 21.5f, 18f), Q(21f, 23.5f, 21f)));
                legs.Add(a);
                extra[a] = new Extra();
                // Synced first so the flight probe below sees the new boxes; it plans from the
                // first cell to floor 4, whose slab top is at 18 m.
                Physics.SyncTransforms();
                Log("    fly plan from the first cell to the top floor: "
                    + FefCompanionFlight.ProbePlan(h, Q(1.5f, 1.1f, 10.5f), Q(1.5f, 19.1f, 1.5f)));

                // B: a tall chimney - a sealed shaft with a half-floor slab
                // every 3 m, each leaving a 1.4 m gap on alternating sides.
                var tB = Chimney(Q, Box, 40f, 60f);
                var bAtt = tB.att;
                var bGoal = tB.goal;
                int bRuns = tB.runs;
                // 2.6 m per half-floor plus 6 m: the 60 m chimney has 19 half-floors, giving 55.4
                // m.
                float bBest = bRuns * 2.6f + 6f;
                Log("  B) the tall chimney: 60 m high, " + bRuns.ToString() + " half-floors 3 m apart (1.4 m to rise through)");
                var b = new FefSelfTest151.Leg
                {
                    Name = "B) the tall chimney - from its sealed foot, zig-zag up 60 m, out of the top",
                    Start = bAtt, Goal = bGoal,
                    Best = bBest, MaxRatio = 1.6f, Floor = Y0,
                    Timeout = 300f, MaxDrop = 100f, Teleport = true, MustFly = true,
                };
                // Both zones fill the shaft's 4 x 4 m inside, between 29 and 32 m and between 56
                // and 59 m.
                b.Must.Add(new FefSelfTest151.Zone("past the first window (30 m up)", Q(40f, 29f, 8f), Q(44f, 32f, 12f)));
                b.Must.Add(new FefSelfTest151.Zone("past the second (57 m up)", Q(40f, 56f, 8f), Q(44f, 59f, 12f)));
                legs.Add(b);
                extra[b] = new Extra();

                // C: two holes a slab, one shut at a time, swapping every 6 s.
                var cH = new (int i, int j, int f)[]
                    { (6, 6, 1), (6, 0, 1), (0, 0, 2), (0, 6, 2) };
                // One shutter box per hole, filling that hole in the slab.
                var sh = new GameObject[cH.Length];
                float cwBest;
                // Shutter tower at site x 60: three floors, two holes into each of floors 1 and 2,
                // hatch over the middle cell (3, 3).
                int ctri = Tower(Q, Box, 60f, 3, cH, 3, 3, 2963, Log, out cwBest);
                // Landing west of the tower with its top at 9 m; leg C ends on it.
                Box(Q(54f, 8f, 8f), Q(60f, 9f, 13f));
                var cAtt = Q(61.5f, 0f, 10.5f);
                var cGoal = Q(57f, 9f, 10.5f);
                cwBest += 14.5f;
                // Each shutter is the 0.3 m piece of slab that would sit in hole (i, j) under
                // floor f.
                for (int i = 0; i < cH.Length; i++)
                    sh[i] = Box(Q(60f + cH[i].i * C, cH[i].f * UY - 0.3f, cH[i].j * C), Q(60f + cH[i].i * C + C, cH[i].f * UY, cH[i].j * C + C));
                // Even-indexed shutters start present, closing the first hole of each slab and
                // leaving the second open.
                for (int i = 0; i < sh.Length; i++)
                    sh[i].SetActive((i % 2) == 0);
                // Shared with Tick and Done: phase changes, frames a shutter was held back, and
                // the last phase seen.
                int swaps = 0, held = 0, last = 0;
                Log("  C) the shutters: 3 floors of 7 x 7, " + ctri + " wall runs, two holes a slab (one shut, swapping every 6 s), the hatch over (3, 3); the best way (all open) " + cwBest.ToString("0") + " m");
                var c = new FefSelfTest151.Leg
                {
                    Name = "C) the shutters - two holes a slab, one shut at a time, swapping every 6 s",
                    Start = cAtt, Goal = cGoal,
                    Best = cwBest, MaxRatio = 1.8f, Floor = Y0,
                    Timeout = 240f, MaxDrop = 100f, Teleport = true, MustFly = true,
                };
                for (int f = 1; f < 3; f++)
                    c.Must.Add(new FefSelfTest151.Zone("inside floor " + f, Q(60.2f, f * UY + 0.1f, 0.2f), Q(80.8f, (f + 1) * UY - 0.5f, 20.8f)));
                c.Tick = (tt, hc) =>
                {
                    // The phase flips 3 s after the start and every 6 s after that: t 0 gives 0, t
                    // 3 gives 1, t 9 gives 0 again.
                    int o = ((int)((tt + 3f) / 6f)) % 2;
                    if (o != last) { last = o; swaps++; }
                    bool shut = false;
                    Vector3 me = hc.transform.position;
                    for (int i = 0; i < cH.Length; i++)
                    {
                        // Shutters whose index parity equals o should be present; any already in
                        // that state are skipped, so only changing ones are touched.
                        bool open = (i % 2) == o;
                        if (open == sh[i].activeSelf) continue;
                        // Centre of hole i in world space, and the height of its slab's top.
                        float cx = O.x + 60f + cH[i].i * C + C / 2f, cz = O.z + cH[i].j * C + C / 2f, cy = Y0 + cH[i].f * UY;
                        // A shutter about to appear is held back while the companion is within 2.2
                        // m of the hole centre in x and z and from 2.4 m below to 0.6 m above the
                        // slab top; each such frame adds one to held.
                        if (open && Mathf.Abs(me.x - cx) < 2.2f && Mathf.Abs(me.z - cz) < 2.2f
                            && me.y > cy - 1.5f - 0.9f && me.y < cy + 0.6f)
                        {
                            held++;
                            continue;
                        }
                        sh[i].SetActive(open);
                        shut = true;
                    }
                    // Physics is synced only on frames where some shutter changed.
                    if (shut) Physics.SyncTransforms();
                };
                // Restores the starting shutters, even indices present, and syncs.
                c.Done = () =>
                {
                    Log("  the shutters swapped " + swaps.ToString() + " times, held open for it " + held.ToString() + " times");
                    for (int i = 0; i < cH.Length; i++)
                        sh[i].SetActive((i % 2) == 0);
                    Physics.SyncTransforms();
                };
                legs.Add(c);
                extra[c] = new Extra();

                // D: two at once, up a 27 m chimney.
                var tD = Chimney(Q, Box, 90f, 27f);
                var dAtt = tD.att;
                var dGoal = tD.goal;
                int dRuns = tD.runs;
                // The 27 m chimney has 8 half-floors, so 8 * 2.6 + 6 = 26.8 m.
                float dBest = dRuns * 2.6f + 6f;
                Log("  D) two flyers: a 27 m chimney, " + dRuns.ToString() + " half-floors");
                // Crowd lists the player's companions when it is called, which by then includes
                // the second flyer.
                crowdLeg = new FefSelfTest151.Leg
                {
                    Name = "D) two flyers at once - up a 27 m chimney with 1.4 m gaps, both out and down to you",
                    Start = dAtt, Goal = dGoal,
                    Best = dBest, MaxRatio = 1.7f, Floor = Y0,
                    Timeout = 200f, MaxDrop = 100f, Teleport = true, MustFly = true,
                    Crowd = () => FefHire.Mine(player).ToList(),
                };
                extra[crowdLeg] = new Extra();
                Physics.SyncTransforms();

                if (only != null)
                {
                    // Legs are kept by the first letter of their name, so filter "BD" keeps B here
                    // and D below.
                    legs.RemoveAll(x => only.IndexOf(x.Name[0]) < 0);
                    if (only.IndexOf('D') < 0) crowdLeg = null;
                }

                // Wraps every remaining leg's tick, crowd leg included, calling any earlier tick
                // first, so leg C's shutters change before that frame's clip test.
                foreach (var leg in legs.Concat(crowdLeg != null ? new[] { crowdLeg } : new FefSelfTest151.Leg[0]))
                {
                    var ex = extra[leg];
                    var prev = leg.Tick;
                    leg.Tick = (t, hc) =>
                    {
                        if (prev != null) prev(t, hc);
                        // Half the scaled collider height, or 0.9 m without one: a 1.8 m collider
                        // at scale 1 puts the probe 0.9 m above the transform.
                        float r = hc.Hum.m_collider != null ? hc.Hum.m_collider.height * hc.transform.lossyScale.y * 0.5f : 0.9f;
                        Vector3 mid = hc.transform.position + Vector3.up * r;
                        // A 0.12 m sphere at that point overlapping anything in the nav mask,
                        // triggers ignored, counts as one clip frame.
                        if (Physics.CheckSphere(mid, 0.12f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                        {
                            // Only the first clip's position and time are kept.
                            if (ex.Clips++ == 0) ex.ClipAt = P(mid) + " at " + t.ToString("0.0") + " s";
                        }
                    };
                }
                Log("  " + (FefSelfTest145.s_built.Count - before).ToString() + " boxes, " + (legs.Count + (crowdLeg != null ? 1 : 0)).ToString() + " legs");
            }, 2f);

            // One score for all legs, read at cleanup.
            var score = new FefSelfTest151.Score();

            IEnumerable<object> RunLeg(FefSelfTest151.Leg lg)
            {
                var ex = extra[lg];
                // Each leg runs alone through the shared runner; the companion is read through a
                // lambda, so it is the current h when asked.
                foreach (object o in FefSelfTest151.RunLegs("v296", player, () => h, new List<FefSelfTest151.Leg> { lg }, P,
                    Step, Log, score))
                    yield return o;
                // The step name carries the leg's letter and bracket, e.g. "A)".
                yield return Step("v296 " + lg.Name.Substring(0, 2) + " never through anything", () =>
                {
                    // Flight counters of the companion h.
                    var fs = h.Nav.Fly;
                    Log("  inside something " + ex.Clips.ToString() + " frames" + (ex.Clips > 0 ? " (first " + ex.ClipAt + ")" : "")
                        + "; took off " + fs.Takeoffs.ToString() + ", plans " + fs.Plans.ToString() + ", straight lines " + fs.Directs.ToString()
                        + ", " + fs.AirTime.ToString("0.0") + " s in the air");
                    // Any clip frame fails this step, whatever the leg's own result was.
                    E(ex.Clips == 0, "its middle went inside something " + ex.Clips.ToString() + " frames (first " + ex.ClipAt + ")");
                }, 0.3f);
            }

            foreach (var leg in legs)
            {
                foreach (object o in RunLeg(leg))
                    yield return o;
            }
            if (crowdLeg != null)
            {
                // Spawned only now, so legs A to C run with one flyer.
                yield return Step("v296 D) a second flyer", () =>
                {
                    string msg = SpawnFlyer(Log);
                    E(msg.Contains("joins you"), "spawn failed: " + msg);
                }, 2f);
                yield return Step("v296 D) both: passive, close follow, can fly", () =>
                {
                    var list = FefHire.Mine(player).ToList();
                    E(list.Count >= 2, "only " + list.Count.ToString() + " companions");
                    foreach (var c in list)
                    {
                        Ready(c, Log);
                        E(FefCompanionFlight.CanFly(c), c.Name + " can't fly: " + FefCompanionFlight.WhyGrounded(c));
                    }
                }, 1f);
                foreach (object o in RunLeg(crowdLeg))
                    yield return o;
            }

            yield return Step("v296 score and cleanup", () =>
            {
                Log("  harder sky labyrinths: " + score.Passed.ToString() + " of " + score.Ran.ToString()
                    + " legs right; " + score.Walked.ToString("0") + " m over the ground, "
                    + score.Time.ToString("0") + " s on the legs it finished");
                // The same clean slate as at the start, then the player goes to a fixed point at
                // the height SafeY gives.
                foreach (var c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                var rec = new Vector3(-11f, 0f, -10f);
                rec.y = FefSelfTest145.SafeY(rec);
                player.TeleportTo(rec, Quaternion.identity, true);
            }, 2f);
        }

        private static string SpawnFlyer(Action<string> Log)
        {
            // Tries a Skyfolk fighter, then a Fairy fighter if the reply lacks "joins you"; the
            // last reply is returned either way.
            string msg = FefSelfTest151.Fef("companion spawn female Skyfolk Fighter", Log);
            if (!msg.Contains("joins you"))
                msg = FefSelfTest151.Fef("companion spawn female Fairy Fighter", Log);
            return msg;
        }

        private static void Ready(FefHireling h, Action<string> Log)
        {
            // Passive, not staying put, following within 1 to 3 m; settings and a copied job are
            // saved back through the companion.
            HireSettings s = h.Settings;
            s.Aggro = HireAggro.Passive;
            s.Stay = false;
            s.TravelMin = 1f;
            s.TravelMax = 3f;
            h.SaveSettings(s);
            JobConfig job = h.Job.Copy();
            job.Job = HireJob.Follow;
            h.SaveJob(job);
            FefSelfTest280.Lighten(h, Log);
            // A null WhyGrounded is logged as "wings".
            Log("  " + h.Name + ": " + h.Race + " " + h.Class + " level " + h.Level.ToString()
                + ", can fly: " + FefCompanionFlight.CanFly(h).ToString() + " (" + (FefCompanionFlight.WhyGrounded(h) ?? "wings") + ")");
        }

        // F floors of 7 x 7 cells with sealed sides and ceilings. Returns the
        // number of wall runs, and the shortest way up in metres in `best`.
        private static int Tower(Func<float, float, float, Vector3> W, Func<Vector3, Vector3, GameObject> Box,
            float XB, int F, (int i, int j, int f)[] holes, int hi, int hj, int seed, Action<string> Log, out float best)
        {
            // One N x N maze per floor; a hole marked Off on floor f is a gap in the slab under
            // floor f, joining it to floor f - 1.
            var mazes = new FefSelfTest152.Maze[F];
            for (int f = 0; f < F; f++) mazes[f] = new FefSelfTest152.Maze(N);
            foreach (var h in holes) mazes[h.f].Off[h.i, h.j] = true;
            // Seeded, so the same seed builds the same tower.
            var rng = new System.Random(seed);
            for (int f = 0; f < F; f++)
            {
                // Every floor is carved and given loops from the one generator, so each floor's
                // layout depends on those before it.
                mazes[f].Carve(rng, f == 0 ? 0 : 3, 3);
                mazes[f].Loops(rng, 2);
            }
            // Every hole cell stays open to its neighbour on the floor.
            foreach (var h in holes) { if (h.i > 0) mazes[h.f].East[h.i - 1, h.j] = false; else mazes[h.f].East[h.i, h.j] = false; }

            // Shortest way from the entrance to the hatch through the per-floor graphs.
            const int cells = N * N;
            // Node index is f * 49 + y * 7 + x, so five floors give 245 nodes.
            var dist = new float[F * cells];
            var done = new bool[F * cells];
            for (int i = 0; i < dist.Length; i++) dist[i] = float.MaxValue;
            // Floor 0, x 0, y 3: the entrance cell at site (1.5, 10.5).
            dist[3 * N] = 0f;
            // Plain Dijkstra, scanning all nodes for the nearest unfinished one each round and
            // stopping once only unreachable nodes are left.
            for (int k = 0; k < dist.Length; k++)
            {
                int u = -1;
                float bu = float.MaxValue;
                for (int x0 = 0; x0 < dist.Length; x0++)
                    if (!done[x0] && dist[x0] < bu) { bu = dist[x0]; u = x0; }
                if (u < 0) break;
                done[u] = true;
                int f = u / cells, k0 = u % cells, x = k0 % N, y = k0 / N;
                FefSelfTest152.Maze m = mazes[f];
                // Relaxes from bu, the distance of the node just finished.
                void Relax(int to, float step) { if (bu + step < dist[to]) dist[to] = bu + step; }
                // East[x, y] is the wall between x and x + 1 and North[x, y] between y and y + 1;
                // each cell step costs 3 m.
                if (x + 1 < N && !m.East[x, y]) Relax(f * cells + y * N + x + 1, C);
                if (x > 0 && !m.East[x - 1, y]) Relax(f * cells + y * N + x - 1, C);
                if (y + 1 < N && !m.North[x, y]) Relax(f * cells + (y + 1) * N + x, C);
                if (y > 0 && !m.North[x, y - 1]) Relax(f * cells + (y - 1) * N + x, C);
                // Up when the cell above has a hole in its slab, down when this cell's slab has
                // one, 0.5 m each way.
                if (f + 1 < F && mazes[f + 1].Off[x,  y]) Relax(u + cells, 0.5f);
                if (f > 0 && m.Off[x,  y]) Relax(u - cells, 0.5f);
            }
            // Distance to the hatch cell (hi, hj) on the top floor; float.MaxValue means
            // unreachable, which the next check rejects.
            best = dist[(F - 1) * cells + hj * N + hi];
            E(best < float.MaxValue, "the tower at x " + XB.ToString("0") + " has no way up (seed)");

            // Floor 0 stands on a solid slab; every floor above it is slabbed
            // row by row, leaving out its hole cells.
            int blocks = 0;
            for (int f = 0; f < F; f++)
            {
                float top = f * UY;
                if (f == 0) Box(W(XB, -1f, 0f), W(XB + N * C, 0f, N * C));
                else
                    for (int j = 0; j < N; j++)
                        for (int i = 0; i < N; i++)
                            if (!mazes[f].Off[i, j])
                            {
                                // Joins a row's run of solid cells into one box: with a hole at i
                                // = 6 the row is one box from 0 to 18 m, and the loop's increment
                                // then steps over the hole.
                                int i0 = i;
                                while (i < N && !mazes[f].Off[i, j]) i++;
                                Box(W(XB + i0 * C, top - 0.3f, j * C), W(XB + i * C, top, j * C + C));
                            }
                // Adds what the maze's Build returns, which the log calls wall runs.
                blocks += mazes[f].Build(W, XB, 0f, top, C, WallH);
                // Sealed sides up to the next slab.
                float c = top + UY - 0.3f;
                // Four 0.3 m thick sides centred on the outline: south, north, west, east.
                Box(W(XB - 0.15f, top + WallH, -0.15f), W(XB + N * C + 0.15f, c, 0.15f));
                Box(W(XB - 0.15f, top + WallH, N * C - 0.15f), W(XB + N * C + 0.15f, c, N * C + 0.15f));
                Box(W(XB - 0.15f, top + WallH, -0.15f), W(XB + 0.15f, c, N * C + 0.15f));
                Box(W(XB + N * C - 0.15f, top + WallH, -0.15f), W(XB + N * C + 0.15f, c, N * C + 0.15f));
            }
            // The roof, with the hatch left open.
            float gy = F * UY;
            // The roof sits one storey above the top floor, 22.5 m for five floors.
            for (int j = 0; j < N; j++)
            {
                if (j != hj) Box(W(XB, gy - 0.3f, j * C), W(XB + N * C, gy, j * C + C));
                else
                {
                    // In the hatch row only the cells either side of hi are covered; with hi = 6
                    // just one box from 0 to 18 m is built.
                    if (hi > 0) Box(W(XB, gy - 0.3f, j * C), W(XB + hi * C, gy, j * C + C));
                    if (hi < N - 1) Box(W(XB + (hi + 1) * C, gy - 0.3f, j * C), W(XB + N * C, gy, j * C + C));
                }
            }
            return blocks;
        }

        // A sealed 4 m shaft with a half-floor slab every 3 m, each leaving a
        // 1.4 m gap on alternating sides, and a landing outside the top.
        // Returns the two ends and the number of half-floors.
        private static (Vector3 att, Vector3 goal, int runs) Chimney(Func<float, float, float, Vector3> W, Func<Vector3, Vector3, GameObject> Box,
            float x0, float top)
        {
            // S is both the shaft's inside width in x and the height of the first half-floor.
            const float S = 4f;
            float x1 = x0 + S;
            // Foot slab, then four walls from 0 to top around the 4 x 4 m inside at x0..x0 + 4, z
            // 8..12; the top stays open.
            Box(W(x0 - 0.3f, -1f, 7.7f), W(x1 + 0.3f, 0f, 12.3f));
            Box(W(x0 - 0.3f, 0f, 7.7f), W(x1 + 0.3f, top, 8f));
            Box(W(x0 - 0.3f, 0f, 12f), W(x1 + 0.3f, top, 12.3f));
            Box(W(x1, 0f, 8f), W(x1 + 0.3f, top, 12f));
            Box(W(x0 - 0.3f, 0f, 8f), W(x0, top, 12f));
            int k = 0;
            // Half-floors at 4, 7, 10 m and on while below top - 1.5: 19 for 60 m (last at 58), 8
            // for 27 m (last at 25).
            for (float y = S; y < top - 1.5f; y += 3.0f)
            {
                // Even half-floors leave the 1.4 m gap on the east side, odd ones on the west, so
                // the way up zig-zags.
                if (k % 2 == 0) Box(W(x0, y - 0.3f, 8f), W(x1 - 1.4f, y, 12f));
                else Box(W(x0 + 1.4f, y - 0.3f, 8f), W(x1, y, 12f));
                k++;
            }
            // Landing just east of the shaft, its top level with the top of the walls.
            Box(W(x1 + 0.3f, top - 1f, 7f), W(x1 + 6f, top, 13f));
            // Start 1 m in from the west wall at the foot; goal 3 m out on the landing.
            return (W(x0 + 1f, 0f, 10f), W(x1 + 3f, top, 10f), k);
        }
    }
}
