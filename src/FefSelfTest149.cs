/*
 * Runs an in-game pathing self-test for one companion as a chain of timed steps, each handed to
 * the caller's Step function. It clears the player's existing companions and course, builds a box
 * site above the local ground and spawns a companion. It then runs follow lanes, where the
 * companion must reach the player, and work lanes, where it must fetch items into a chest. After
 * each lane it logs nav counters and throws on any failed check. State flows between steps through
 * locals captured by the delegates (the companion, the deck height, the measured reach, the lane
 * lists), so the steps only make sense run in the order they are yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// v1.4.9, alone, on a site built just for the course: the follower walking a course of its own - a pit with no way in or
/// out, a 3 m drop with a ramp beside it, a U of walls and a long wall - and then jobs: an item in a pit with no way out next
/// to one on the deck, an item across a gap, an item below a 3 m drop with a ramp back up, and work reached only by a drop.
/// </summary>
public static class FefSelfTest149
{
    /// <summary>
    /// Assertion helper: a false check throws an Exception carrying the message, which aborts
    /// whichever step delegate made the check.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Runs an admin command line through FefAdmin.RunForTest and logs the command with its trimmed
    /// output, indenting every output line by four spaces. It returns the trimmed text so callers
    /// can test it with Contains.
    /// </summary>
    private static string Fef(string line, Action<string> Log)
    {
        string o = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
        return o;
    }

    /// <summary>
    /// Re-yields everything Steps produces so the whole test runs as a single IEnumerator for a
    /// coroutine.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object o in Steps(player, Step, Log))
        {
            yield return o;
        }
    }

    /// <summary>
    /// All lane state lives in this one iterator. Each delegate below reads and writes these
    /// locals, and the frame loops between steps sample the companion's position once per yielded
    /// frame.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // ==== the site ====
        FefHireling h = null;
        // World x/z corner of the site; every box and position below is an offset from it through
        // PG.
        Vector3 O = new Vector3(-21f, 0f, 60f);
        // Replaced in the site step. PG reads Y0 when it is called, not when it is declared, so
        // everything built after that step sits on the raised deck height.
        float Y0 = 0f;
        // Default jump reach, overwritten with the companion's measured reach before the lanes are
        // built; the gap width of job p is derived from it.
        float reach = 3f;
        var lanes = new List<Lane>();
        var jobs = new List<JobLane>();
        var placed = new List<GameObject>();
        Vector3 PG(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
        yield return Step("v149 start", () => Log("  harder companion pathing: traps, one-way drops, jobs over gaps and pits, efficiency"), 0.3f);
        yield return Step("v149 clean slate, the site, a companion", delegate
        {
            // Every existing companion quits and an empty roster is saved. After that,
            // FirstOrDefault in the next step can only find the one spawned here.
            foreach (FefHireling x in FefHire.Mine(player).ToList()) x.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            float ground = -10000f;
            // Samples the terrain every 4 m, over x from -2 to 58 and z from -4 to 64 relative to
            // O, keeping the highest ground found.
            for (float x = -2f; x <= 60f; x += 4f)
                for (float z = -4f; z <= 64f; z += 4f)
                    ground = Mathf.Max(ground, ZoneSystem.instance.GetGroundHeight(new Vector3(O.x + x, 0f, O.z + z)));
            // The deck sits 9 m above the higher of the peak ground and the water level, rounded
            // up. Example: ground 31.2 and water 30 gives ceil(40.2) = 41. Pits 4 m deep then
            // still float above the terrain.
            Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 9f);

            // Clear the area: trees, rocks and destructible scrub in the way would roof over a shortcut or turn a ramp into a cliff.
            Vector3 cc = new Vector3(O.x + 28, Y0, O.z + 30);
            // A set, because one ZNetView can own several colliders; each one is collected and
            // destroyed once.
            var vegs = new HashSet<ZNetView>();
            // Centre cc with half-extents 32, 10 and 36 covers roughly x -4 to 60 and z -6 to 66
            // of the site, 10 m above and below the deck.
            foreach (Collider col in Physics.OverlapBox(cc, new Vector3(32, 10, 36), Quaternion.identity))
            {
                if (col == null)
                {
                    continue;
                }
                ZNetView vv = col.GetComponentInParent<ZNetView>();
                if (vv == null || !vv.IsValid() || vegs.Contains(vv))
                {
                    continue;
                }
                // Only trees, destructibles and both rock kinds are removed; any other networked
                // object in the box is left standing.
                if (col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<Destructible>() != null || col.GetComponentInParent<MineRock5>() != null || col.GetComponentInParent<MineRock>() != null)
                {
                    vegs.Add(vv);
                }
            }
            foreach (ZNetView vv in vegs)
            {
                // Ownership is claimed before Destroy, the same pattern used for the items and
                // placed pieces further down.
                vv.ClaimOwnership();
                vv.Destroy();
            }

            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            // Boxes take their material from the first of these piece templates that resolves; if
            // the lookup throws, the material is left null.
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "stone_wall_1x1", "wood_floor" })); }
            catch { FefSelfTest145.s_mat = null; }
            // Deck for lane s, which also holds the spot the player is moved to before the
            // companion spawns.
            FefSelfTest145.Box(PG(0, -1, 44), PG(24, 0, 60));

            // Syncs the transforms so the new box's collider is in place before the player is set
            // down on it.
            Physics.SyncTransforms();
            FefSelfTest145.PutPlayer(player, PG(20, 0, 46));
            Log("  site at " + FefSelfTest145.V(PG(0, 0, 0)) + ", cleared " + vegs.Count);

            string spawned = Fef("companion spawn male Human Fighter", Log);
            E(spawned.Contains("joins you"), "spawn failed: " + spawned);
        }, 2f);
        yield return Step("v149 the companion: passive, close follow", delegate
        {
            // The roster was emptied in the previous step, so the first companion found is the one
            // just spawned.
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            HireSettings hs = h.Settings;
            // Passive, not staying put, and a travel band of 1 to 3 m, so the companion's follow
            // behaviour is measured close to the player.
            hs.Aggro = HireAggro.Passive;
            hs.Stay = false;
            hs.TravelMin = 1f;
            hs.TravelMax = 3f;
            h.SaveSettings(hs);
            // Later boxes use this value to size the gap in job p.
            reach = FefCompanionNav.JumpReach(h.Hum);
            Log("  planner reach " + reach.ToString("0.00") + " m (measured jump " + FefCompanionNav.MeasuredJump.ToString("0.00") + "), ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
        }, 0.5f);

        yield return Step("v149 build the lanes", delegate
        {
            Func<Vector3, Vector3, GameObject> Box = FefSelfTest145.Box;

            // m) a pit walled in on every side, and you up on a block beyond it: there is no way to you
            Box(PG(0, -4, 0), PG(10, 0, 8));
            Box(PG(16, -4, 0), PG(22, 0, 8));
            Box(PG(10, -4, 0), PG(16, -3, 8));
            Box(PG(10, -4, -0.5f), PG(16, 0f, 0));
            Box(PG(10, -4, 8f), PG(16, 0f, 8.5f));
            Box(PG(19, 0, 3), PG(21, 4, 5));
            lanes.Add(new Lane { Name = "m) a pit with no way out between it and you (out of reach)", Start = PG(3, 0, 4), Goal = PG(20, 4, 4),
                Floor = Y0, Timeout = 16, Unreachable = true });

            // n) a 3 m high block with a ramp down its side
            Box(PG(0, -1, 14), PG(8, 3, 22));
            Box(PG(8, -1, 14), PG(24, 0, 22));
            FefSelfTest145.Ramp(PG(8, 3, 21), PG(13.5f, 0, 21), 1.4f, 0.4f);
            // Shortest 19.5 with MaxRatio 1.5 allows at most 29.25 m walked; a fall off the 3 m
            // edge into the goal area still counts as walked distance.
            lanes.Add(new Lane { Name = "n) a 3 m drop or a ramp aside: the ramp", Start = PG(2, 3, 18), Goal = PG(20, 0, 18),
                Floor = Y0, Timeout = 30, Shortest = 19.5f, MaxRatio = 1.5f });

            // r) out of a U of walls
            Box(PG(0, -1, 28), PG(24, 0, 40));
            Box(PG(12f, 0, 30), PG(12.4f, 3, 38));
            Box(PG(6, 0, 30), PG(12.4f, 3, 30.4f));
            Box(PG(6, 0, 37.6f), PG(12.4f, 3, 38));
            // The U's walls are 3 m tall and open towards -x, so the companion must walk back out
            // of the opening. The limit is 22 × 1.5 = 33 m.
            lanes.Add(new Lane { Name = "r) out of a U of walls", Start = PG(10, 0, 34), Goal = PG(20, 0, 34), Floor = Y0, Timeout = 35, Shortest = 22, MaxRatio = 1.5f });

            // s) round a wall that stops short of one end
            Box(PG(12f, 0, 44), PG(12.4f, 3, 57));
            // The wall runs z 44 to 57 on a deck that reaches z 60, so the gap is at the far end.
            // The limit is 28.8 × 1.3 = 37.44 m.
            lanes.Add(new Lane { Name = "s) round a long wall", Start = PG(4, 0, 46), Goal = PG(20, 0, 46), Floor = Y0, Timeout = 40, Shortest = 28.8f, MaxRatio = 1.3f });

            // o) a pit with no way out holding one item, another item on the deck past it
            Box(PG(30, -4, 0), PG(38, 0, 12));
            Box(PG(41, -4, 0), PG(46, 0, 12));
            Box(PG(38, -4, 0), PG(41, 0, 4));
            Box(PG(38, -4, 7), PG(41, 0, 12));
            Box(PG(38, -4, 4), PG(41, -3, 7));
            jobs.Add(new JobLane { Name = "o) job: an item in a pit with no way out, one on the deck", ChestAt = PG(32, 0, 2), Floor = Y0,
                Items = { ("Wood", PG(39.5f, -2.6f, 5.5f), false), ("Stone", PG(44.5f, 0.4f, 10.5f), true) } });

            // p) an item across a gap it has to leap
            float g = Mathf.Clamp(Mathf.Floor(reach * 0.8f / 0.25f) * 0.25f, 1.5f, 3.5f);
            Box(PG(30, -1, 16), PG(36, 0, 22));
            Box(PG(36 + g, -1, 16), PG(42 + g, 0, 22));
            jobs.Add(new JobLane { Name = "p) job: an item across a " + g.ToString("0.00") + " m gap", ChestAt = PG(31, 0, 17), Floor = Y0, MustLeap = true,
                Items = { ("Flint", PG(40 + g, 0.4f, 19), true) } });

            // q) an item below a 3 m drop, with a ramp back up to the chest
            Box(PG(30, -1, 26), PG(38, 0, 36));
            // The lower floor lies 3 m under the deck, and the ramp climbs from it at x 46 back to
            // deck height at x 38. Floor is Y0 - 3 here, so only a drop below that fails. EndAbove
            // makes the lane wait until the companion is back above Y0 - 1.
            Box(PG(38, -4, 25), PG(50, -3, 38));
            FefSelfTest145.Ramp(PG(46, -3, 26.2f), PG(38, 0, 26.2f), 1.4f, 0.4f);
            jobs.Add(new JobLane { Name = "q) job: an item below a 3 m drop, a ramp back up", ChestAt = PG(32, 0, 32), Floor = Y0 - 3, EndAbove = Y0 - 1f, Timeout = 50,
                Items = { ("Resin", PG(41, -2.6f, 33), true) } });

            // t) stranded on a high platform with the only way off being the drop
            Box(PG(30, -1, 42), PG(50, 0, 54));                           // ground below
            Box(PG(44, 0, 46), PG(48, 3, 50));                            // the platform, 3 m up
            // The companion starts on top of the 3 m platform; MustOneWay later demands at least
            // one one-way route counted by the nav state.
            jobs.Add(new JobLane { Name = "t) job: stranded on a platform - the drop is the way to work (there's a way back to the chest)",
                ChestAt = PG(32, 0, 44), Floor = Y0, Start = PG(46, 3, 48), MustOneWay = true,
                Items = { ("Stone", PG(38, 0.4f, 52), true) } });

            // Syncs once more so every box built in this step has its collider placed before the
            // lanes run.
            UnityEngine.Physics.SyncTransforms();
            Log("  " + FefSelfTest145.s_built.Count + " boxes, " + lanes.Count + " follow lanes, " + jobs.Count + " work lanes");
        }, 1f);

        // ==== the follow lanes ====
        foreach (Lane ln in lanes)
        {
            // Declared inside the loop, so each lane's delegates capture a fresh set of these
            // tallies.
            float t0 = 0f, walked = 0f, minY = 0f, took = 0f;
            Vector3 last = Vector3.zero;
            bool arrived = false, blinked = false;
            int catch0 = 0;
            yield return Step("v149 " + ln.Name + ": go", delegate
            {
                JobConfig jc = h.Job.Copy();
                jc.Job = HireJob.Follow;
                h.SaveJob(jc);
                FefSelfTest145.PutPlayer(player, ln.Goal);
                h.Nav.ResetCounters();
                h.Nav.Clear();
                h.TeleportTo(ln.Start);
                catch0 = h.StuckCatchUps;
                t0 = Time.time;
                walked = 0f;
                last = h.transform.position;
                minY = last.y;
                arrived = false;
                blinked = false;
            }, 0.3f);
            // Timed from after the go step's wait, so the lane's timeout excludes that settling
            // delay.
            float end = Time.time + ln.Timeout;
            while (Time.time < end && !arrived && h != null)
            {
                Vector3 p = h.transform.position;
                float step = Vector3.Distance(p, last);
                // More than 4 m in one frame is treated as a teleport. From then on, neither
                // walked distance nor lowest height accumulate, so the jump itself skews neither.
                if (step > 4f)
                {
                    blinked = true;
                }
                if (!blinked)
                {
                    walked += step;
                    minY = Mathf.Min(minY, p.y);
                }
                last = p;
                // Unreachable lanes never set arrived, so they always run their full timeout.
                if (!ln.Unreachable && FefSelfTest145.Arrived(h, player))
                {
                    arrived = true;
                    took = Time.time - t0;
                }
                yield return null;
            }
            yield return Step("v149 " + ln.Name + ": result", delegate
            {
                FefNavState nav = h.Nav;
                // The ratio appears only for lanes with a Shortest set. Example: 25 m walked on
                // lane n reads 1.28x.
                string ratio = ln.Shortest > 0 ? ", " + (walked / ln.Shortest).ToString("0.00") + "x the shortest way (" + ln.Shortest.ToString("0.0") + " m)" : "";
                Log("  " + (ln.Unreachable ? "after " + ln.Timeout.ToString("0") + " s" : (arrived ? ("arrived in " + took.ToString("0.0") + " s") : ("NOT there after " + ln.Timeout.ToString("0") + " s")))
                    + ", walked " + walked.ToString("0.0") + " m" + ratio + ", lowest " + (minY - ln.Floor).ToString("0.0") + " m vs its floor");
                Log("  plans " + nav.Plans + ", no-route " + nav.Fails + ", safe part routes " + nav.SafeParts + ", re-plans " + nav.Replans + ", jumps " + nav.Jumps + ", leaps " + nav.Leaps + ", falls " + nav.Falls + ", teleports " + nav.Teleports + " (catch-ups " + (h.StuckCatchUps - catch0) + (blinked ? ", moved by one" : "") + "), kinds " + nav.Kinds() + ", last: " + nav.LastNote);
                Log("  first route: " + (nav.FirstRoute.Length > 0 ? nav.FirstRoute : "(navmesh / none)"));
                // Fails once the lowest sampled height is more than 1.2 m under the lane's floor.
                // Example: landing on lane m's pit floor gives -3.0.
                E(minY > ln.Floor - 1.2f, "it went down below its floor (" + (minY - ln.Floor).ToString("0.0") + " m) - a place it can't get out of");
                if (ln.Unreachable)
                {
                    // Unreachable lanes stop here; for them only the floor check above applies.
                    return;
                }
                // Both a position jump seen in the frame loop and a rise in the companion's
                // catch-up counter count as a teleport.
                E(!blinked && h.StuckCatchUps == catch0, "it was teleported (the catch-up)");
                E(arrived, "it didn't get to you");
                if (ln.Shortest > 0)
                {
                    // Uses the walked distance, which stopped growing at the first blink.
                    E(walked <= ln.Shortest * ln.MaxRatio, "it took the long way: " + walked.ToString("0.0") + " m for " + ln.Shortest.ToString("0.0") + " (max " + ln.MaxRatio.ToString("0.0") + "x)");
                }
            }, 0.2f);
        }

        // ==== the work lanes ====
        foreach (JobLane jl in jobs)
        {
            Container chest = null;
            var items = new List<GameObject>();
            int picked0 = 0, dep0 = 0, unr0 = 0;
            float minY = 0f;
            bool blinked = false;
            Vector3 last = Vector3.zero;
            yield return Step("v149 " + jl.Name + ": a chest, the items, the base job", delegate
            {
                // The player stands 1.2 m towards -x and 0.2 m towards -z from the chest.
                FefSelfTest145.PutPlayer(player, jl.ChestAt + new Vector3(0f, 0f, -0.2f) + Vector3.left * 1.2f);
                GameObject ch = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), jl.ChestAt, Quaternion.identity);
                placed.Add(ch);
                chest = ch.GetComponent<Container>();
                // Every listed item is spawned as a loose prefab, including the ones flagged not
                // real.
                foreach ((string nm, Vector3 at, bool real) in jl.Items)
                {
                    GameObject it = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(nm), at, Quaternion.identity);
                    items.Add(it);
                    placed.Add(it);
                }
                JobConfig jc = h.Job.Copy();
                // The chest's network id is split into user and id fields for the job config.
                ZDOID did = ch.GetComponent<ZNetView>().GetZDO().m_uid;
                jc.Job = HireJob.Base;
                jc.NightJob = -1;
                jc.HasChest = true;
                jc.ChestUser = did.UserID;
                jc.ChestId = did.ID;
                jc.ChestPos = jl.ChestAt;
                jc.Range = 16f;
                // Every other listed duty flag is switched off in the saved config.
                jc.Fires = jc.Kilns = jc.Smelters = jc.Cooking = jc.Collect = jc.Crops = jc.Repair = jc.Sort = false;
                h.SaveJob(jc);
                h.Nav.ResetCounters();
                h.Nav.Clear();
                // Start off to one side: near enough to find the job, not standing right next to the chest.
                h.TeleportTo(jl.Start != default ? jl.Start : jl.ChestAt + Vector3.right * 1.5f);
                h.Worker.Restart();
                // Baselines, so the result step reports only this lane's picks, deposits and
                // unreachable skips.
                picked0 = h.Worker.Picked;
                dep0 = h.Worker.Deposited;
                unr0 = h.Worker.Unreachable;
                // Starts from the lower of chest and start heights, so a high start such as lane
                // t's platform doesn't hide a later drop.
                minY = Mathf.Min(jl.ChestAt.y, h.transform.position.y);
                blinked = false;
                last = h.transform.position;
            }, 0.5f);
            float t0 = Time.time;
            float end = t0 + jl.Timeout;
            while (Time.time < end && h != null)
            {
                Vector3 p = h.transform.position;
                if (Vector3.Distance(p, last) > 4f)
                {
                    blinked = true;
                }
                minY = Mathf.Min(minY, p.y);
                last = p;
                bool allIn = true;
                for (int k = 0; k < jl.Items.Count; k++)
                {
                    // Count returns -1 for a missing chest or unknown name, so the <= 0 test
                    // treats those as not yet in.
                    if (jl.Items[k].real && Count(chest, jl.Items[k].item) <= 0)
                    {
                        allIn = false;
                    }
                }
                // Ends early only when every real item is in the chest, more than 6 s have passed,
                // and, if EndAbove is set, the companion stands above it.
                bool done = allIn && (Time.time - t0 > 6f) && (jl.EndAbove < -900f || p.y > jl.EndAbove);
                if (done)
                {
                    break;
                }
                yield return null;
            }
            yield return Step("v149 " + jl.Name + ": result", delegate
            {
                FefCompanionWorker w = h.Worker;
                FefNavState nav = h.Nav;
                // The summary covers every listed item, real or not.
                string found = string.Join(", ", jl.Items.Select(it => it.item + (Count(chest, it.item) > 0 ? " in the chest" : " not taken")));
                Log("  " + found + "; status: " + w.Status + "; picked " + (w.Picked - picked0) + ", put away " + (w.Deposited - dep0) + ", skipped as unreachable " + (w.Unreachable - unr0));
                Log("  lowest " + (minY - jl.Floor).ToString("0.0") + " m vs its floor, now " + (h.transform.position.y - Y0).ToString("0.0") + " m vs the deck; plans " + nav.Plans + ", no-route " + nav.Fails + ", one-way routes with a way back " + nav.OneWayRoutes + " (checks " + nav.ReturnChecks + ", no way back " + nav.ReturnFails + "), leaps " + nav.Leaps + ", jumps " + nav.Jumps + ", teleports " + nav.Teleports + (blinked ? " (moved by one!)" : "") + ", kinds " + nav.Kinds() + ", last: " + nav.LastNote);
                // Unlike the follow lanes, this check relies on the nav teleport counter rather
                // than the catch-up counter.
                E(!blinked && nav.Teleports == 0, "it was teleported");
                E(minY > jl.Floor - 1.2f, "it went somewhere it can't get out of (" + (minY - jl.Floor).ToString("0.0") + " m below its floor)");
                foreach ((string item, Vector3 at, bool real) in jl.Items)
                {
                    if (real)
                    {
                        E(Count(chest, item) > 0, item + " should have been fetched and put away");
                    }
                    else
                    {
                        // A non-real item must never reach the chest.
                        E(Count(chest, item) <= 0, item + " was fetched from where it can't get back from?");
                    }
                }
                if (jl.MustLeap)
                {
                    E(nav.Leaps >= 1, "it got across without a leap?");
                }
                if (jl.MustOneWay)
                {
                    E(nav.OneWayRoutes >= 1, "it should have taken the drop after checking there's a way back");
                }
                // EndAbove's default of -999 means the lane sets no end height.
                if (jl.EndAbove > -900f)
                {
                    E(h.transform.position.y > jl.EndAbove, "it's still down there");
                }
            }, 0.2f);
            yield return Step("v149 " + jl.Name + ": tidy", delegate
            {
                // Entries may already be destroyed (null) after being picked up; the rest are
                // removed over the network. The chest stays until cleanup.
                foreach (GameObject it in items)
                {
                    if (it == null)
                    {
                        continue;
                    }
                    ZNetView view = it.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        view.Destroy();
                    }
                }
            }, 0.2f);
        }

        yield return Step("v149 cleanup", delegate
        {
            foreach (FefHireling x in FefHire.Mine(player).ToList())
            {
                x.Quit("selftest");
            }
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            // Networked objects are destroyed through their view; anything else falls back to a
            // plain Unity Destroy.
            foreach (GameObject pd in placed)
            {
                if (pd != null)
                {
                    ZNetView nv = pd.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        nv.ClaimOwnership();
                        nv.Destroy();
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(pd);
                    }
                }
            }
            FefSelfTest145.ClearCourse();
            // The player is sent to a fixed point, 0.5 m above the ground there.
            Vector3 ag = new Vector3(-11, 0, -10);
            ag.y = ZoneSystem.instance.GetGroundHeight(ag) + 0.5f;
            ((Character)player).TeleportTo(ag, Quaternion.identity, true);
        }, 2f);
    }

    /// <summary>
    /// Returns -1 for a null chest or a prefab with no shared name; otherwise returns the
    /// inventory's count of items under that shared name.
    /// </summary>
    private static int Count(Container c, string prefab)
    {
        if (c == null)
        {
            return -1;
        }
        string shared = FefJobs.SharedName(prefab);
        if (shared == null)
        {
            return -1;
        }
        return c.GetInventory().CountItems(shared, -1, true);
    }

    /// <summary>
    /// Floor is the height the 1.2 m drop check measures from. A Shortest of 0 skips the
    /// path-length check, and Unreachable skips the arrival and teleport checks.
    /// </summary>
    private class Lane
    {
        public string Name;
        public Vector3 Start, Goal;
        public float Floor, Timeout, Shortest, MaxRatio;
        public bool Unreachable;
    }

    /// <summary>
    /// A default Start means begin beside the chest; the EndAbove default of -999 means no
    /// climb-back requirement. In Items, real false marks an item that must stay out of the chest.
    /// </summary>
    private class JobLane
    {
        public string Name;
        public Vector3 ChestAt;
        public float Floor;
        public bool MustLeap, MustOneWay;
        public Vector3 Start;
        public float Timeout = 40f;
        public List<(string item, Vector3 at, bool real)> Items = new List<(string, Vector3, bool)>();
        public float EndAbove = -999f;
    }
}
