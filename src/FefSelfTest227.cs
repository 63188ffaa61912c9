/*
 * Builds a companion test course high above the terrain and checks how a hired companion uses the
 * grappling hook on three courses: a sheer pit, a sheer cliff, and the same cliff with a walkable
 * ramp. Steps are handed out one at a time through Step, and the delegates share the locals Y0, h
 * and legs, so each step depends on the earlier ones having set them. The offset helper P reads Y0
 * whenever it is called, so boxes placed after the site step sit at the raised height. The built
 * legs go to FefSelfTest151.RunLegs, which fills the shared score, and the last step restores the
 * grapple setting and clears everything away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Companions and the grappling hook (v227): a sheer pit, a sheer cliff,
    // and the same cliff with a ramp that should be walked rather than hooked.
    public static class FefSelfTest227
    {
        static void E(bool ok, string what) { FefSelfTest151.E(ok, what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Vector3 O = new Vector3(-21f, 0f, 160f);
            float Y0 = 0f;
            Func<float, float, float, Vector3> P = (x, y, z) => new Vector3(O.x + x, Y0 + y, O.z + z);

            var legs = new List<FefSelfTest151.Leg>();
            // A missing setting counts as on; the value is put back in the cleanup step, since the
            // site step forces it on.
            bool grapple0 = FefCompanionGrapple.On == null || FefCompanionGrapple.On.Value;

            yield return Step("v227 start", delegate
            {
                Log("  companions and the grappling hook: sheer pits and cliffs");
            }, 0.3f);

            yield return Step("v227 clean slate, the site, a companion", delegate
            {
                if (FefCompanionGrapple.On != null) FefCompanionGrapple.On.Value = true;
                foreach (FefHireling c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();

                // Samples the ground every 4 m over x from -12 to 80 and z from -12 to 50, which
                // covers every box built below, and keeps the highest reading of both height
                // sources.
                float top = -10000f;
                for (float x = -12f; x <= 80f; x += 4f)
                for (float z = -12f; z <= 50f; z += 4f)
                {
                    float ex = O.x + x, ez = O.z + z;
                    float ground = ZoneSystem.instance.GetGroundHeight(new Vector3(ex, 0f, ez));
                    try { if (WorldGenerator.instance != null) ground = Mathf.Max(ground, WorldGenerator.instance.GetHeight(ex, ez)); } catch { }
                    top = Mathf.Max(top, ground);
                }
                // The course floats at least 12 m above the highest ground or the water, whichever
                // is higher, rounded up to a whole metre; for example, a top of 31.3 over water at
                // 30 gives ceil(43.3) = 44.
                Y0 = Mathf.Ceil(Mathf.Max(top, ZoneSystem.instance.m_waterLevel) + 12f);

                int cleared = FefSelfTest151.ClearTrees(new Vector3(O.x + 34f, Y0, O.z + 19f), new Vector3(50f, 25f, 36f));
                Log("  left in the way from before: " + FefSelfTest151.ClearLeftovers(new Vector3(O.x + 34f, Y0 + 2f, O.z + 19f), new Vector3(50f, 14f, 36f)));

                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1", "wood_floor")); }
                catch { FefSelfTest145.s_mat = null; }

                // A start pad from -8 to 0 on x and z, its top at the course height, so the player
                // put at (-6, 0, -6) stands on it.
                Box(P(-8f, -1f, -8f), P(0f, 0f, 0f));
                // Syncs the new colliders so physics queries see them before the player is placed
                // on the pad.
                Physics.SyncTransforms();
                FefSelfTest145.PutPlayer(player, P(-6f, 0f, -6f));
                Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (Y0 - top).ToString("0") + " m over the highest ground, cleared " + cleared);

                string spawn = FefSelfTest151.Fef("companion spawn male Human Fighter", Log);
                E(spawn.Contains("joins you"), "spawn failed: " + spawn);
            }, 2f);

            FefHireling h = null;
            yield return Step("v227 the companion: passive, close follow", delegate
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                // Passive, not staying, and a 1 to 3 m travel band keep the companion close behind
                // the player for every leg.
                HireSettings s = h.Settings;
                s.Aggro = HireAggro.Passive;
                s.Stay = false;
                s.TravelMin = 1f;
                s.TravelMax = 3f;
                h.SaveSettings(s);
                // Changes a copy of the job and saves it, leaving the companion's current job
                // object untouched.
                JobConfig j = h.Job.Copy();
                j.Job = HireJob.Follow;
                h.SaveJob(j);
                h.TeleportTo(P(-3f, 0f, -3f));
                Log("  planner reach " + FefCompanionNav.JumpReach(h.Hum).ToString("0.00")
                    + " m, ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
            }, 1f);

            yield return Step("v227 build the pit and the cliffs", delegate
            {
                // The box count taken here is used in the summary log to report how many boxes
                // this step added.
                int before = FefSelfTest145.s_built.Count;

                // The pit's floor.
                Box(P(0f, -1f, 0f), P(12f, 0f, 12f));

                // A pit with sheer 8 m walls and a landing beside its rim.
                Box(P(0f, 0f, 0f), P(1f, 8f, 12f));
                // The four walls are 1 m thick and 8 m tall and close off an 10 by 10 m floor, so
                // there is no way out on foot.
                Box(P(11f, 0f, 0f), P(12f, 8f, 12f));
                Box(P(1f, 0f, 0f), P(11f, 8f, 1f));
                Box(P(1f, 0f, 11f), P(11f, 8f, 12f));
                // The landing spans y 7 to 8, so its top is flush with the wall tops, and the goal
                // at (15, 8, 6) lies on it.
                Box(P(12f, 7f, 2f), P(20f, 8f, 10f));
                var pit = new FefSelfTest151.Leg
                {
                    Name = "A) the pit - 8 m sheer walls, you on the rim",
                    Start = P(5f, 0f, 6f), Goal = P(15f, 8f, 6f), Best = 13f, MaxRatio = 4f,
                    Floor = Y0, Timeout = 60f, Teleport = true, MaxDrop = 2f, MinGrapples = 1
                };
                legs.Add(pit);

                // A cliff: a 6 m sheer face with a landing at the top.
                Box(P(24f, -1f, 0f), P(32f, 0f, 12f));
                // The low slab runs from x 24 to 32 and the block from 32 to 40 rises to 6 m, so
                // the start at x 27 is below the face and the goal at x 36 is on top.
                Box(P(32f, -1f, 0f), P(40f, 6f, 12f));
                var cliff = new FefSelfTest151.Leg
                {
                    Name = "B) the cliff - a sheer 6 m face, you 4 m back from its edge",
                    Start = P(27f, 0f, 6f), Goal = P(36f, 6f, 6f), Best = 11f, MaxRatio = 4f,
                    Floor = Y0, Timeout = 60f, Teleport = true, MaxDrop = 2f, MinGrapples = 1
                };
                legs.Add(cliff);

                // The same cliff with a ramp 25 m along, to be walked rather
                // than hooked.
                Box(P(50f, -1f, 0f), P(58f, 0f, 40f));
                Box(P(58f, -1f, 0f), P(66f, 6f, 12f));   // top end of the cliff
                // The two cliff blocks leave a gap from z 12 to 28, so the walk runs along the low
                // floor to the ramp at z 22, climbs to z 36, crosses the top slab and the far
                // block, and comes back down the way off at x 62 to 66.
                Box(P(58f, -1f, 28f), P(66f, 6f, 40f));
                FefSelfTest145.Ramp(P(54f, 0f, 22f), P(54f, 6f, 36f), 4f, 0.4f);
                Box(P(52f, 5.6f, 36f), P(58f, 6f, 40f));  // the ramp's top slab, flush with the rim
                Box(P(62f, 5.6f, 12f), P(66f, 6f, 28f));  // the way off, flush too
                var ramp = new FefSelfTest151.Leg
                {
                    Name = "C) the long way round - the same cliff with a ramp 25 m along (walk it, don't grapple)",
                    Start = P(54f, 0f, 6f), Goal = P(62f, 6f, 6f), Best = 70f, MaxRatio = 1.6f,
                    Floor = Y0, Timeout = 80f, Teleport = true, MaxDrop = 2f, MinGrapples = 0
                };
                // The zone is the ramp's 4 m width around x 54 padded by half a metre on each
                // side, and covers its length from z 22 to 36, so the leg must pass over the ramp.
                ramp.Must.Add(new FefSelfTest151.Zone("the ramp", P(51.5f, -0.5f, 22f), P(56.5f, 7f, 36f)));
                legs.Add(ramp);

                Physics.SyncTransforms();
                // Substring(0, 2) gives the leg's letter, "A)", "B)" or "C)", and the planner's
                // route is logged before any leg is run.
                foreach (var l in legs) Log("    plan " + l.Name.Substring(0, 2) + " " + FefCompanionNav.ProbePlan(h, l.Start, l.Goal));
                Log("  " + (FefSelfTest145.s_built.Count - before) + " boxes, " + legs.Count + " legs");
            }, 2f);

            var score = new FefSelfTest151.Score();
            foreach (object step in FefSelfTest151.RunLegs("v227", player, () => h, legs, T => Where(T, O, Y0), Step, Log, score))
                yield return step;

            yield return Step("v227 score and cleanup", delegate
            {
                Log("  grappling: " + score.Passed + " of " + score.Ran + " legs solved; " + FefCompanionGrapple.Total + " hooks thrown in all");
                if (FefCompanionGrapple.On != null) FefCompanionGrapple.On.Value = grapple0;
                foreach (FefHireling c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // The height of the home point comes from SafeY, so only its x and z are fixed.
                Vector3 home = new Vector3(-11f, 0f, -10f);
                home.y = FefSelfTest145.SafeY(home);
                player.TeleportTo(home, Quaternion.identity, true);
            }, 2f);
        }

        /// <summary>
        /// Gives a position relative to the course origin; a point at O plus (5, 8.04, 6) with the
        /// course height at Y0 prints "(5.0, 8.0, 6.0)".
        /// </summary>
        static string Where(Vector3 p, Vector3 O, float Y0)
        {
            return "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";
        }

        internal static GameObject Box(Vector3 a, Vector3 b) { return FefSelfTest145.Box(a, b); }
    }
}
