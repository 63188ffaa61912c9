using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v1.7.3 - the long ways out: a companion close to its destination may still have to walk far,
    /// because the direct way is out of jump reach.
    ///
    /// Three legs:
    /// A - two pads 18 m apart, joined by piers with a gap out of jump reach; the only way is a loop 65 m out and back.
    /// B - a 22 m gorge with a broken bridge at x 60 and the one whole bridge 70 m along.
    /// C - two pads 20 m apart with a 10 m ridge between them, ramped up one side and down the other.
    ///
    /// Each leg must pass its required zone and stay out of its forbidden one. The last step teleports the player
    /// back to the ground.</summary>
    public static class FefSelfTest173
    {
        private static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log))
                yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling h = null;
            var O = new Vector3(-21f, 0f, 60f);
            float Y0 = 0f;
            float reach = 3f;                                 // the measured jump reach, for the builder
            var legs = new List<FefSelfTest151.Leg>();
            FefSelfTest151.Score score = null;

            Vector3 Pt(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
            string Where(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";

            yield return Step("v173 start", () =>
            {
                Log("  the long ways out: you're close, but the only way to you leaves the planner's usual " + 80f.ToString("0") + " m grid");
            }, 0.3f);

            yield return Step("v173 clean slate, the site, a companion", () =>
            {
                // Every current companion quits and the roster is emptied so the one spawned below
                // is the only one Mine returns.
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();

                float ground = -10000f;
                // The scan covers x -12..132 and z -12..80 from O in 4 m steps, wider than every
                // box built below.
                for (float dx = -12f; dx <= 132f; dx += 4f)
                    for (float dz = -12f; dz <= 80f; dz += 4f)
                    {
                        float ax = O.x + dx, az = O.z + dz;
                        float g = ZoneSystem.instance.GetGroundHeight(new Vector3(ax, 0f, az));
                        // The generator height is folded in when available because ground height
                        // alone can read low where a zone is not yet loaded; a throw here keeps
                        // the ground reading.
                        try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(ax, az)); } catch { }
                        ground = Mathf.Max(ground, g);
                    }
                // The site floats 12 m over the highest ground or water in the whole footprint,
                // rounded up, so no leg can shortcut over terrain and a fall lands well below
                // Floor.
                Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 12f);

                int cleared = FefSelfTest151.ClearTrees(new Vector3(O.x + 60f, Y0, O.z + 34f), new Vector3(75f, 25f, 48f));
                Log("  left in the way from before: " + FefSelfTest151.ClearLeftovers(new Vector3(O.x + 60f, Y0 + 2f, O.z + 34f), new Vector3(75f, 14f, 48f)));

                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                // When no material template resolves, boxes are built with a null material rather
                // than failing the step.
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; }

                // A staging pad beside the site, so the player stands on something before the
                // companion spawns.
                Box(Pt(-8f, -1f, -8f), Pt(0f, 0f, 0f));
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, Pt(-6f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(Pt(0f, 0f, 0f)) + ", " + (Y0 - ground).ToString("0") + " m over the highest ground, cleared " + cleared);

                string r = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2f);

            // A passive companion on a close follow.
            yield return Step("v173 the companion: passive, close follow", () =>
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                var s = h.Settings;
                s.Aggro = HireAggro.Passive;
                s.Stay = false;
                s.TravelMin = 1f;
                s.TravelMax = 3f;
                h.SaveSettings(s);
                var jc = h.Job.Copy();
                jc.Job = HireJob.Follow;
                h.SaveJob(jc);
                h.TeleportTo(Pt(-3f, 0f, -3f));
                // Reach must be taken before the build step, which sizes every gap from it; the 3
                // m initial value is only used if this step never ran.
                reach = FefCompanionNav.JumpReach(h.Hum);
                Log("  planner reach " + reach.ToString("0.00") + " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 1f);

            yield return Step("v173 build the long ways out", () =>
            {
                int c0 = FefSelfTest145.s_built.Count;
                // The pier gap is 0.6 m past the measured jump reach, so neither the broken pier
                // nor the broken bridge can be jumped; capped at 6.6 m. With reach 3.0 the gap is
                // 3.6 m.
                float gap = Mathf.Min(reach + 0.6f, 6.6f);

                // Leg A - two pads 18 m apart, piers between them with a gap out of jump reach, rails out to a
                // crossing at z 67..70; the only way is the loop 65 m out and back.
                Box(Pt(0f, -1f, 0f), Pt(6f, 0f, 6f));                                    // companion pad, z < 6
                Box(Pt(18f, -1f, 0f), Pt(24f, 0f, 6f));                                  // goal pad, z < 6
                Box(Pt(6f, -0.5f, 2.4f), Pt(8.5f, 0f, 3.6f));                            // the pier from the companion's pad
                Box(Pt(8.5f + gap, -0.5f, 2.4f), Pt(18f, 0f, 3.6f));                     // the goal's pier, a gap away
                Box(Pt(2.4f, -0.5f, 6f), Pt(3.6f, 0f, 67.5f));                           // the rail, z < 67.5
                Box(Pt(2.4f, -0.5f, 67f), Pt(21.6f, 0f, 70f));                           // the loop
                // A 0.9 m step on the loop, low enough to climb, so the crossing is not a flat
                // strip.
                Box(Pt(9f, -0.5f, 67f), Pt(15f, 0.9f, 70f));
                Box(Pt(20.4f, -0.5f, 6f), Pt(21.6f, 0f, 67.5f));                         // the far rail
                var legA = new FefSelfTest151.Leg
                {
                    Name = "A) the far loop - you 18 m away, the only way 65 m out and back (not the piers)",
                    Start = Pt(3f, 0f, 3f), Goal = Pt(21f, 0f, 3f),
                    Best = 149f, MaxRatio = 1.25f, Floor = Y0, Timeout = 100f, Teleport = true, MaxDrop = 2f, NeedWide = true,
                };
                // The crossing zone spans the whole loop so any path across it counts; the piers
                // zone is kept to the span between the pads.
                legA.Must.Add(new FefSelfTest151.Zone("the far crossing", Pt(2f, -1f, 66.5f), Pt(22f, 3f, 70.5f)));
                legA.Never.Add(new FefSelfTest151.Zone("the piers", Pt(7f, -1f, 1.9f), Pt(17f, 3f, 4.1f)));
                legs.Add(legA);
                Log("  A) the far loop: pads 18 m apart, piers with a " + gap.ToString("0.00") + " m gap, a loop to z 70 (65 m past the pads' midpoint)");

                // Leg B - the gorge is 22 m wide with the whole bridge 70 m along; the broken bridge's gap is out of jump reach.
                Box(Pt(34f, -1f, 0f), Pt(114f, 0f, 8f));                                 // bottom rim
                Box(Pt(34f, -1f, 30f), Pt(114f, 0f, 38f));                               // top rim
                Box(Pt(60f, -0.5f, 8f), Pt(63f, 0f, 17f));                               // left pier
                Box(Pt(60f, -0.5f, 17f + gap), Pt(63f, 0f, 30f));                        // right pier
                Box(Pt(108f, -0.5f, 8f), Pt(111f, 0f, 30f));                             // the whole bridge
                // The same kind of 0.9 m step across the middle of the whole bridge.
                Box(Pt(108f, -0.5f, 17f), Pt(111f, 0.9f, 21f));
                var legB = new FefSelfTest151.Leg
                {
                    Name = "B) the gorge - you 30 m away across it, the one whole bridge 70 m along (not the broken one)",
                    Start = Pt(40f, 0f, 4f), Goal = Pt(40f, 0f, 34f),
                    Best = 169f, MaxRatio = 1.25f, Floor = Y0, Timeout = 110f, Teleport = true, MaxDrop = 2f, NeedWide = true,
                };
                // Must and Never zones start 1 m inside the rims so standing on a rim next to a
                // bridge does not count as using it.
                legB.Must.Add(new FefSelfTest151.Zone("the whole bridge", Pt(107.5f, -1f, 9f), Pt(111.5f, 3f, 29f)));
                legB.Never.Add(new FefSelfTest151.Zone("the broken bridge", Pt(59.5f, -1f, 9f), Pt(63.5f, 3f, 29f)));
                legs.Add(legB);
                Log("  B) the gorge: rims 22 m apart, 80 m long; a broken bridge (" + gap.ToString("0.00") + " m gap) at x 60, the whole one at x 108");

                // Leg C - two pads 20 m apart with a 10 m ridge between them: up one ramp and down the other.
                Box(Pt(34f, -1f, 44f), Pt(44f, 0f, 52f));
                Box(Pt(34f, -1f, 64f), Pt(44f, 0f, 72f));
                FefSelfTest145.Ramp(Pt(44f, 0f, 48f), Pt(64f, 10f, 48f), 4f, 0.4f);     // up
                FefSelfTest145.Ramp(Pt(64f, 10f, 68f), Pt(44f, 0f, 68f), 4f, 0.4f);     // and down
                Box(Pt(64f, -0.5f, 46f), Pt(68f, 10f, 70f));                             // the ridge
                var legC = new FefSelfTest151.Leg
                {
                    Name = "C) over the top - you 20 m away, the only way 10 m up a ramp and down again",
                    Start = Pt(40f, 0f, 48f), Goal = Pt(40f, 0f, 68f), Best = 73f, MaxRatio = 1.35f,
                    Floor = Y0, Timeout = 80f, Teleport = true, MaxDrop = 2f,
                };
                legC.Must.Add(new FefSelfTest151.Zone("the top", Pt(63.5f, 9f, 45.5f), Pt(68.5f, 13f, 70.5f)));
                legs.Add(legC);

                // Sync transforms so the planner's physics probes see the boxes and ramps just
                // placed, not the scene as it was before this step.
                Physics.SyncTransforms();
                string lc = FefCompanionNav.ProbePlan(h, legC.Start, legC.Goal);
                Log("  C) over the top: ramps 10 m up and down, pads 20 m apart; the planner: " + lc);
                // Leg C is the one leg the planner must already solve from a standing probe; a
                // failure here stops the test before any walking.
                E(lc.StartsWith("found"), "C) the planner finds no way over the top: " + lc);
                Physics.SyncTransforms();
                // A and B are only logged, not asserted, so their planning is judged by the walked
                // runs.
                foreach (var x in legs) Log("    plan " + x.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, x.Start, x.Goal));
                Log("  " + (FefSelfTest145.s_built.Count - c0) + " boxes, " + legs.Count + " legs, " + legs.Sum(x => x.Best).ToString("0") + " m of best ways");
            }, 2f);

            // Score is created here, outside any step, so RunLegs and the cleanup step share the
            // one instance.
            score = new FefSelfTest151.Score();
            foreach (object o in FefSelfTest151.RunLegs("v173", player, () => h, legs, Where, Step, Log, score))
                yield return o;

            yield return Step("v173 score and cleanup", () =>
            {
                Log("  long ways out: " + score.Passed + " of " + score.Ran + " legs solved; walked " + score.Walked.ToString("0") + " m, "
                    + score.Time.ToString("0") + " s on the legs it finished");

                // Cleanup repeats the opening clean slate so a passed or failed run leaves no
                // companion or boxes behind.
                foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // The return point is fixed near the world origin; SafeY sets its height from the
                // ground there.
                var start = new Vector3(-11f, 0f, -10f);
                start.y = FefSelfTest145.SafeY(start);
                player.TeleportTo(start, Quaternion.identity, true);
            }, 2f);
        }

        internal static GameObject Box(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);
    }
}
