/*
 * Runs a scripted in-game check of a hired companion's work behaviour as a chain of named steps,
 * each handed to the caller's step function together with an action and a number. Steps is one
 * iterator that clears old companions, spawns a companion and a chest at a fixed spot, builds box
 * obstacles and pickables, rewrites the companion's job config, and then polls the worker's status
 * and counters. Each check goes through E, which throws to stop the step. Locals captured by the
 * step lambdas carry state from step to step, so the steps only make sense in the order they are
 * yielded. Everything spawned is tracked in two lists and removed in the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace FairyRace
{
    // Companion work self-test. Run with "selftest174".
    //
    //  A. Two stones it CAN reach, one on a 1.5 m block and one INSIDE a closed cage
    //     (walls 1.5 m from the stone, 3 m tall, a lid on top): it picks the reachable
    //     ones, gives the caged one up within a minute (visible: "skipped 1x" in its
    //     status lines) and doesn't call the area clear while that stone is only
    //     skipped for now.
    //  B. The chest gets full: it waits by it ("Chest full"), the chest is emptied,
    //     it goes back to work and the three logs end up in the chest.
    //  C. Blueberry bushes by a wall and in a corner, a stone up a wood_stair, a stone
    //     under the ground and a stone in a closed room: the bushes and the stair stone
    //     are picked, the buried stone is passed over, the room is given up as inside
    //     something and tried at most twice.
    //  D. "Follow when done" survives a pack, a finished job walks back to you, and a
    //     job with a night shift only ends the current shift.
    //  E. A rock to mine and a greyling right next to it: the pickaxe goes away, a
    //     weapon comes out, and the pickaxe is back once the greyling is gone.
    public static class FefSelfTest174
    {
        /// <summary>
        /// Assertion helper: when the condition is false it throws a plain Exception carrying the
        /// message, so no code after a failed check in that step's action runs.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Sends one admin command line through FefAdmin.RunForTest and logs the line with its
        /// trimmed reply, indenting every reply line by four spaces. It returns the trimmed reply
        /// so callers can test it with Contains or split off its first line.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > pelmezo " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Coroutine entry point: it wraps the Steps enumerable in an IEnumerator and passes each
        /// yielded object through unchanged, so whatever Step returns reaches the coroutine runner
        /// as is.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log))
                yield return s;
        }

        /// <summary>
        /// Looks the prefab up in ZNetScene and instantiates it with no rotation. Each instance is
        /// recorded in placed so the cleanup step can remove it. An unknown prefab name is logged
        /// and gives null, so callers that need the object check the result themselves.
        /// </summary>
        private static GameObject Spawn(List<GameObject> placed, string prefab, Vector3 at, Action<string> Log)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null)
            {
                Log("  (no prefab " + prefab + ")");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
            placed.Add(go);
            return go;
        }

        /// <summary>
        /// Terrain height under the point's x and z; every placement in this test sets its y
        /// through this.
        /// </summary>
        private static float Ground(Vector3 p)
        {
            return ZoneSystem.instance.GetGroundHeight(p);
        }

        /// <summary>
        /// Counts an object as present only when it is non-null and has a ZNetView whose IsValid
        /// returns true. The checks use this together with Pickable.m_picked to tell a pickable
        /// that is still waiting from one that was taken or removed.
        /// </summary>
        private static bool Alive(GameObject go)
        {
            if (go == null) return false;
            ZNetView zv = go.GetComponent<ZNetView>();
            return zv != null && zv.IsValid();
        }

        /// <summary>
        /// Counts the chest's items by the shared name FefJobs.SharedName gives for a prefab. When
        /// the chest or the name is null it returns -1, so every "&gt;= 3" or "&gt; 0" check on the
        /// result also fails in that case.
        /// </summary>
        private static int Count(Container c, string prefab)
        {
            string name = FefJobs.SharedName(prefab);
            if (c != null && name != null) return c.GetInventory().CountItems(name);
            return -1;
        }

        /// <summary>
        /// Removes a spawned object. A networked object has its ownership claimed first, so this
        /// client owns it when it asks for the destroy through its ZNetView. An object without a
        /// valid ZNetView is destroyed as a plain GameObject, and null is ignored.
        /// </summary>
        private static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView zv = go.GetComponent<ZNetView>();
            if (zv != null && zv.IsValid())
            {
                zv.ClaimOwnership();
                zv.Destroy();
                return;
            }
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// All test state lives in locals that the step lambdas capture. Positions are offsets from
        /// work, and h, chest and the stones are set in early steps and read in later ones, so any
        /// step moved ahead of its setup step would meet nulls.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            List<GameObject> placed = new List<GameObject>();
            // Origin of the test field. x and z are fixed here, and y is filled in with the ground
            // height in the first setup step; the position reports give offsets from this point.
            Vector3 work = new Vector3(-21f, 0f, -24f);
            FefHireling h = null;
            Container chest = null;
            GameObject pillarStone = null, tableStone = null;
            // Every box obstacle built in parts A to C goes in here, so the boxes can be destroyed
            // together at the start of D and again in cleanup.
            List<GameObject> cage = new List<GameObject>();
            // Starts at 99 so the first Mathf.Min in part A replaces it with a real distance to
            // the caged stone.
            float closest = 99f;
            // sawHeldBack records that the worker ever had HeldBack above zero in A.
            // waitedWhileHeld records the state that A's last check must never have seen.
            bool sawHeldBack = false, waitedWhileHeld = false;
            // Seconds into part A when the caged stone's skip count was first seen above zero,
            // taken from the poll number times five; -1 means it was never seen.
            int firstSkipAt = -1;
            // Time.time at the start of the current leg; DumpTrace prints trace times relative to
            // it.
            float legT0 = 0f;
            // Baselines of the watch counters, so the cleanup step measures only the lines and
            // maps written during this run.
            int watch0 = 0, maps0 = 0;

            // Builds a one-line position report: the task target's offset from work, its
            // horizontal distance from the companion, and its height over the companion, signed by
            // the "+0.0;-0.0" format (1.5 m above prints "+1.5"). It prints "none" when TaskPos
            // has no value, then adds the navigation mode, last note and plan and fail counters.
            // It reads h, so it only runs after part A has assigned the companion.
            string WhereAt()
            {
                Vector3? tp = h.Worker.TaskPos;
                Vector3 at = h.transform.position;
                return "target " + (tp.HasValue
                        ? "(" + (tp.Value.x - work.x).ToString("0.0") + ", " + (tp.Value.y - work.y).ToString("0.0") + ", " + (tp.Value.z - work.z).ToString("0.0") + ") "
                          + Utils.DistanceXZ(at, tp.Value).ToString("0.0") + " m off, " + (tp.Value.y - at.y).ToString("+0.0;-0.0") + " m up"
                        : "none")
                    + "; it at (" + (at.x - work.x).ToString("0.0") + ", " + (at.y - work.y).ToString("0.0") + ", " + (at.z - work.z).ToString("0.0") + ")"
                    + "; nav " + h.Nav.Mode + " / " + h.Nav.LastNote
                    + " (plans " + h.Nav.Plans + ", fails " + h.Nav.Fails + ", goal fails " + h.Nav.GoalFails + ")";
            }

            // Logs every navigation trace entry with its time since legT0 padded to six characters
            // and its x/z offset from work. Trace, TraceAt and TracePos are indexed in step with
            // Trace.Count, so the three are read as parallel lists.
            void DumpTrace()
            {
                FefNavState nav = h.Nav;
                for (int k = 0; k < nav.Trace.Count; k++)
                    Log("    " + (nav.TraceAt[k] - legT0).ToString("0.0").PadLeft(6) + " s  ("
                        + (nav.TracePos[k].x - work.x).ToString("0.0") + ", " + (nav.TracePos[k].z - work.z).ToString("0.0") + ")  " + nav.Trace[k]);
            }

            // First step: only logs what the run is about to check.
            yield return Step("v174 start", () =>
            {
                Log("  companions that keep working: skipped-for-now work isn't 'area clear', a full chest is looked at again");
            }, 0.3f);

            yield return Step("v174 the field, a clean slate, a companion", () =>
            {
                // Every current companion quits and an empty roster is saved, so the spawn in the
                // next step leaves exactly one companion for FirstOrDefault to pick in part A.
                // ToList takes a snapshot before any Quit call.
                foreach (FefHireling other in FefHire.Mine(player).ToList()) other.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // work.y has to be set here, before any offset from work is used for a placement.
                // The player is then moved 4 m back on x and z and 0.5 m up from the origin.
                work.y = Ground(work);
                player.TeleportTo(work + new Vector3(-4f, 0.5f, -4f), Quaternion.LookRotation(Vector3.forward), true);
            }, 8f);
            yield return Step("v174 sweep the field, the companion, the chest", () =>
            {
                int swept = 0;
                // Destroys loose item drops within 20 m horizontally, claiming ownership first as
                // Kill does, so leftovers from earlier runs are neither picked up nor counted in
                // the chest.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && Utils.DistanceXZ(d.transform.position, work) <= 20f)
                    {
                        ZNetView zv = d.GetComponent<ZNetView>();
                        if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); zv.Destroy(); swept++; }
                    }
                Log("  swept " + swept + " loose items");
                // The companion is spawned by admin command, and success is judged only by the
                // reply containing "joins you".
                string r = Fef("companion spawn male Human Fighter", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
                // The chest stands on the ground at the origin; its ZDO id and position are what
                // the job config in part A points at.
                GameObject cgo = Spawn(placed, "piece_chest_wood", new Vector3(work.x, Ground(work), work.z), Log);
                chest = cgo != null ? cgo.GetComponent<Container>() : null;
                E(chest != null, "no chest");
            }, 2f);
            yield return Step("v174 A) two stones it can reach, one in a closed cage", () =>
            {
                // The layer index for "static_solid" is stored on FefSelfTest145 before the first
                // Box call in this test.
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                // the cage: walls 1.5 m out, 3 m tall, closed on top
                Vector3 c = work + new Vector3(5f, 0f, 4f);
                c.y = Ground(c);
                // Each Box call gets two opposite corners. The walls run from 1.5 to 1.8 m out, so
                // they are 0.3 m thick. The first two span the full 3.6 m in x, and the two side
                // walls fill the gap between them in z. All walls start 0.5 m under the ground so
                // there is no opening below them.
                cage.Add(FefSelfTest145.Box(c + new Vector3(-1.8f, -0.5f, -1.8f), c + new Vector3(1.8f, 3f, -1.5f)));
                cage.Add(FefSelfTest145.Box(c + new Vector3(-1.8f, -0.5f, 1.5f), c + new Vector3(1.8f, 3f, 1.8f)));
                cage.Add(FefSelfTest145.Box(c + new Vector3(-1.8f, -0.5f, -1.5f), c + new Vector3(-1.5f, 3f, 1.5f)));
                cage.Add(FefSelfTest145.Box(c + new Vector3(1.5f, -0.5f, -1.5f), c + new Vector3(1.8f, 3f, 1.5f)));
                // The lid runs from 3 to 3.3 m over the ground and covers the whole outer
                // footprint, so the cage is closed from above as well.
                cage.Add(FefSelfTest145.Box(c + new Vector3(-1.8f, 3f, -1.8f), c + new Vector3(1.8f, 3.3f, 1.8f)));
                // Pushes the new transforms into the physics scene so raycasts and navigation
                // queries see the boxes without waiting for the next physics update.
                UnityEngine.Physics.SyncTransforms();
                // pillarStone is the caged stone, on the ground at the cage centre.
                pillarStone = Spawn(placed, "Pickable_Stone", c, Log);
                // one standing on a 1.5 m block: in arm's reach from the ground
                Vector3 t = work + new Vector3(-5f, 0f, -2f);
                t.y = Ground(t);
                cage.Add(FefSelfTest145.Box(t + new Vector3(-0.6f, -0.5f, -0.6f), t + new Vector3(0.6f, 1.5f, 0.6f)));
                UnityEngine.Physics.SyncTransforms();
                tableStone = Spawn(placed, "Pickable_Stone", t + Vector3.up * 1.5f, Log);
                // two easy stones by the chest
                foreach (Vector3 o in new[] { new Vector3(-3f, 0, 3f), new Vector3(2f, 0, -3f) })
                {
                    Vector3 p = work + o; p.y = Ground(p);
                    Spawn(placed, "Pickable_Stone", p, Log);
                }

                // With the roster emptied, this is the one companion spawned above.
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null && h.Worker != null, "no companion / worker");
                HireSettings s = h.Settings;
                // Aggression stays Passive through parts A to D; part E raises it to Aggressive
                // and sets it back at the end.
                s.Aggro = HireAggro.Passive;
                h.SaveSettings(s);
                // The job is edited on a copy and saved, then the worker is restarted so it runs
                // with the new config. The navigation counters and legT0 are reset after that, so
                // the trace and counters cover this leg only.
                JobConfig cfg = h.Job.Copy();
                // The chest is identified to the job by its ZDO id, split into user and id, plus
                // its position.
                ZDOID cid = chest.GetComponent<ZNetView>().GetZDO().m_uid;
                cfg.Job = HireJob.Farm;
                cfg.HasChest = true;
                cfg.ChestUser = cid.UserID; cfg.ChestId = cid.ID;
                cfg.ChestPos = chest.transform.position;
                // Only pickables and ground items are on, so the stones are the only targets. All
                // A stones lie within about 6.4 m horizontally of the origin, inside the range of
                // 10.
                cfg.Range = 10; cfg.Trees = false; cfg.Rocks = false; cfg.Bushes = false; cfg.Hunt = false;
                cfg.Pickables = true; cfg.Ground = true; cfg.KeepGoing = false; cfg.FollowWhenDone = false;
                h.SaveJob(cfg);
                h.Worker.Restart();
                h.Nav.ResetCounters();
                legT0 = Time.time;
                // The worker has to report Working at once after the restart.
                E(h.Working, "not working after the order");
                watch0 = FefCompanionWatch.Lines;
                maps0 = FefCompanionWatch.Maps;
                // Turns the companion watch on for the rest of the run and logs only the first
                // line of the reply.
                Log("  " + Fef("companion watch all", Log).Split('\n')[0]);
            }, 1f);
            // Thirty polls labelled 5 s apart, 150 s in all.
            for (int i = 1; i <= 30; i++)
            {
                // The lambda gets its own copy of the loop value. A for loop shares one variable
                // across its iterations, so a lambda capturing i itself would see whatever i holds
                // when the lambda runs.
                int q = i;
                yield return Step("v174 A) at work (" + (i * 5) + " s)", () =>
                {
                    FefCompanionWorker w = h.Worker;
                    if (w.HeldBack > 0) sawHeldBack = true;
                    // Recorded once, at the first poll whose skip count is above zero. For
                    // example, first seen at poll 7 gives 35 s, which passes the 60 s limit
                    // checked in the results.
                    if (firstSkipAt < 0 && pillarStone != null && w.SkipCount(pillarStone.GetComponent<ZNetView>()) > 0) firstSkipAt = q * 5;
                    ZNetView wpzv = pillarStone != null ? pillarStone.GetComponent<ZNetView>() : null;
                    if (pillarStone != null)
                        closest = Mathf.Min(closest, Utils.DistanceXZ(h.transform.position, pillarStone.transform.position));
                    bool cagedLeft = Alive(pillarStone) && !pillarStone.GetComponent<Pickable>().m_picked;
                    // Marks the state part A forbids: the worker waiting under an "Area clear"
                    // status while the caged stone is still present and unpicked and has been
                    // skipped exactly once.
                    if ((w.Waiting && w.Status.StartsWith("Area clear")) && cagedLeft && w.SkipCount(wpzv) == 1) waitedWhileHeld = true;
                    Log("  status: " + w.Status + " [" + w.TaskKind + "], waiting " + w.Waiting + ", held back " + w.HeldBack
                        + ", unreachable " + w.Unreachable + ", closest to the caged stone " + closest.ToString("0.0") + " m"
                        + ", its stone skipped " + w.SkipCount(pillarStone != null ? pillarStone.GetComponent<ZNetView>() : null) + "x, picked " + w.Picked + ", deposited " + w.Deposited);
                    Log("    " + WhereAt());
                }, 5f);
            }
            // Checks for part A, each of which throws its own message on failure.
            yield return Step("v174 A) results", () =>
            {
                FefCompanionWorker w = h.Worker;
                Log("  stone in the cage " + (Alive(pillarStone) && !pillarStone.GetComponent<Pickable>().m_picked ? "still there" : "picked")
                    + ", stone in the chest " + Count(chest, "Stone"));
                // The caged stone has to be both present and unpicked; a picked stone means the
                // worker reached into the cage.
                E(Alive(pillarStone) && !pillarStone.GetComponent<Pickable>().m_picked, "it picked the stone inside a closed cage (it got within " + closest.ToString("0.0") + " m) - it reaches what it shouldn't");
                E(w.Picked >= 2, "it didn't pick the two stones it can reach (" + w.Picked + ")");
                Log("  stone on the 1.5 m block " + (Alive(tableStone) && !tableStone.GetComponent<Pickable>().m_picked ? "STILL THERE" : "picked"));
                E(!Alive(tableStone) || tableStone.GetComponent<Pickable>().m_picked, "it didn't pick the stone on the 1.5 m block (in arm's reach from the ground)");
                // Count gives -1 when the chest can't be read, so this fails in that case as well
                // as for an empty chest.
                E(Count(chest, "Stone") > 0, "nothing went into the chest");
                Log("  the caged stone was given up by " + (firstSkipAt < 0 ? "never" : firstSkipAt + " s"));
                // The trace is logged before the assertion on the next line throws, so a late or
                // missing give-up leaves its navigation history in the log.
                if (firstSkipAt <= 0 || firstSkipAt > 60) DumpTrace();
                // The give-up has to land in (0, 60] seconds; -1 (never) fails the lower bound.
                E(firstSkipAt > 0 && firstSkipAt <= 60, "it took too long to give up the caged stone (" + (firstSkipAt < 0 ? "never" : firstSkipAt + " s") + ") - it stands in front of what it can't reach");
                E(sawHeldBack, "the stone in the cage was never counted as skipped-for-now work (HeldBack 0, unreachable " + w.Unreachable + ", closest " + closest.ToString("0.0") + " m)");
                E(!waitedWhileHeld, "it called the area clear while the caged stone was only skipped for now");
            }, 0.3f);

            yield return Step("v174 B) the cage goes; the chest is filled to the brim; three logs on the ground", () =>
            {
                // Part B starts by removing the caged stone and the cage. The cage list is not
                // cleared here, and later loops over it skip destroyed boxes because a destroyed
                // Unity object compares equal to null.
                Kill(pillarStone);
                foreach (GameObject g in cage) { if (g != null) UnityEngine.Object.Destroy(g); }
                Inventory inv = chest.GetInventory();
                GameObject resin = ObjectDB.instance.GetItemPrefab("Resin");
                // Adds full Resin stacks while the chest has empty slots, with n counting
                // additions up to 64; n only advances once the slot check has passed. For example,
                // a chest with 18 empty slots takes 18 stacks and then stops on the slot check.
                for (int n = 0; inv.GetEmptySlots() > 0 && n++ < 64;)
                    inv.AddItem(resin, resin.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                // FefJobs.Fit has to report room for 0 Wood before the test goes on, so that the
                // full-chest state is really reached.
                E(FefJobs.Fit(inv, ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData) == 0, "the chest still has room");
                // three logs on the ground to bring in
                for (int n = 0; n < 3; n++)
                {
                    // Three Wood drops at x offsets -2, -1 and 0, z 2.5, each 0.4 m over the
                    // ground.
                    Vector3 p = work + new Vector3(-2f + n, 0f, 2.5f); p.y = Ground(p) + 0.4f;
                    Spawn(placed, "Wood", p, Log);
                }
                // Restarting the worker after the chest was filled starts it on the new state with
                // fresh counters and a new leg time.
                h.Worker.Restart();
                h.Nav.ResetCounters();
                legT0 = Time.time;
            }, 1f);
            int deposited0 = 0;
            // Eight polls labelled 5 s apart, logging status and the Wood count in the pack of
            // h.Hum.
            for (int i = 1; i <= 8; i++)
                yield return Step("v174 B) bringing the wood in (" + (i * 5) + " s)",
                    () => { FefCompanionWorker w = h.Worker; Log("  status: " + w.Status + " [" + w.TaskKind + "], waiting " + w.Waiting + ", wood in its pack " + h.Hum.GetInventory().CountItems(FefJobs.SharedName("Wood"))); Log("    " + WhereAt()); }, 5f);
            yield return Step("v174 B) it waits by the full chest", () =>
            {
                FefCompanionWorker w = h.Worker;
                // The worker has to be waiting with a status starting "Chest full" at this point.
                E(w.Waiting && w.Status.StartsWith("Chest full"), "not waiting by the full chest: " + w.Status);
                // Deposit count at the moment the chest is emptied.
                deposited0 = w.Deposited;
                // The item list is copied with ToList before RemoveItem is called on each item, so
                // removing items doesn't change the sequence being walked.
                foreach (ItemDrop.ItemData it in chest.GetInventory().GetAllItems().ToList()) chest.GetInventory().RemoveItem(it);
                Log("  chest emptied");
            }, 0.3f);
            // Four polls after the chest was emptied, logging the resume and deposit counters.
            for (int i = 1; i <= 4; i++)
                yield return Step("v174 B) after the chest was emptied (" + (i * 5) + " s)", () =>
                {
                    FefCompanionWorker w = h.Worker;
                    Log("  status: " + w.Status + " [" + w.TaskKind + "], waiting " + w.Waiting + ", resumed " + w.Resumed
                        + ", deposited " + w.Deposited + ", wood in the chest " + Count(chest, "Wood"));
                }, 5f);
            yield return Step("v174 B) results", () =>
            {
                FefCompanionWorker w = h.Worker;
                // Resumed has to have risen to at least 1 after the chest got room.
                E(w.Resumed >= 1, "it didn't go back to work when the chest had room again");
                // When fewer than three logs arrived, every item drop within 15 m is logged with
                // its offset and height over the ground, followed by the trace, before the
                // assertion below throws.
                if (Count(chest, "Wood") < 3)
                {
                    foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                        if (d != null && Utils.DistanceXZ(d.transform.position, work) < 15f)
                            Log("  left on the ground: " + d.m_itemData.m_shared.m_name
                                + " at (" + (d.transform.position.x - work.x).ToString("0.0") + ", " + (d.transform.position.z - work.z).ToString("0.0") + "), "
                                + (d.transform.position.y - Ground(d.transform.position)).ToString("+0.0;-0.0") + " m over the ground");
                    DumpTrace();
                }
                E(Count(chest, "Wood") >= 3, "the wood didn't go into the chest (" + Count(chest, "Wood") + ")");
            }, 0.3f);

            // ----- C) blueberry bushes by a wall and in a corner, a wood_stair, a buried stone, a closed room -----
            List<GameObject> bushes = new List<GameObject>();
            // Baselines and objects for part C. enclosedAt works like firstSkipAt: seconds into C,
            // or -1 for never.
            int picked0 = 0;
            GameObject stairs = null, stairStone = null, buriedStone = null, blockStone = null;
            int buried0 = 0, encl0 = 0, enclosedAt = -1;
            yield return Step("v174 C) three blueberry bushes, 10-13 m out", () =>
            {
                // the loose items go
                foreach (GameObject g in placed)
                    if (g != null && g.GetComponent<ItemDrop>() != null) Kill(g);
                // Bush offsets (10, -4), (-8, 8) and (4, -12) lie about 10.8, 11.3 and 12.6 m
                // horizontally from the origin.
                Vector3[] spots = { new Vector3(10, 0, -4), new Vector3(-8, 0, 8), new Vector3(4, 0, -12) };
                // a low plank wall the left bush leans on
                Vector3 lean = work + new Vector3(-6f, 0f, 6f); lean.y = Ground(lean);
                cage.Add(FefSelfTest145.Box(lean + new Vector3(-2f, -0.5f, -0.2f), lean + new Vector3(2f, 1.3f, 0.2f)));
                // the corner
                cage.Add(FefSelfTest145.Box(work + new Vector3(-1f, Ground(work) - work.y - 0.5f, -9f), work + new Vector3(9f, Ground(work) - work.y + 2f, -6f)));
                // The corner box above spans offsets x -1 to 9 and z -9 to -6, from 0.5 m under
                // the ground to 2 m over it; the bush at (4, -12) stands just past its z = -9
                // face.
                UnityEngine.Physics.SyncTransforms();
                // The companion's position before C starts; every probe plan in this step starts
                // from here except the stair plan.
                Vector3 pos0 = h.transform.position;
                foreach (Vector3 o in spots)
                {
                    Vector3 p = work + o; p.y = Ground(p);
                    GameObject b = Spawn(placed, "BlueberryBush", p, Log);
                    if (b == null) continue;
                    bushes.Add(b);
                    // Describes each collider of the bush by type, layer name, trigger flag and
                    // bounds size, for the log.
                    string cols = string.Join(", ", b.GetComponentsInChildren<Collider>().Select(c => c.GetType().Name + " " +
                        LayerMask.LayerToName(c.gameObject.layer) + (c.isTrigger ? " (trigger)" : "") + " " + c.bounds.size.x.ToString("0.0") + "x"
                        + c.bounds.size.y.ToString("0.0") + "x" + c.bounds.size.z.ToString("0.0")));
                    UnityEngine.Physics.SyncTransforms();
                    Log("  bush at (" + o.x + ", " + o.z + "): colliders " + (cols.Length > 0 ? cols : "none"));
                    // Two probe plans per bush with different parameters, 1.2 m with false and
                    // 1.76 m with true. Both are only logged and neither is asserted.
                    Log("    plan as it was (1.2 m): " + FefCompanionNav.ProbePlan(h, pos0, p, 1.2f, false));
                    Log("    plan as a job now (" + 1.7600001f.ToString("0.00") + " m): " + FefCompanionNav.ProbePlan(h, pos0, p, 1.7600001f, true));
                }
                // A missing prefab makes Spawn return null, so any failed bush spawn leaves fewer
                // than three here.
                E(bushes.Count == 3, "no BlueberryBush prefab");

                // a wood_stair with a platform at its top and a stone on it
                Vector3 ss = work + new Vector3(-10f, 0f, -8f); ss.y = Ground(ss);
                // The stair stands at offset (-10, -8) on the ground.
                stairs = Spawn(placed, "wood_stair", ss, Log);
                E(stairs != null, "no wood_stair prefab");
                UnityEngine.Physics.SyncTransforms();
                // The bounds start as a zero-size box at the spawn point and take in only the
                // non-trigger colliders, so they always contain the spawn point.
                Bounds sb = new Bounds(ss, Vector3.zero);
                foreach (Collider col in stairs.GetComponentsInChildren<Collider>())
                    if (!col.isTrigger) sb.Encapsulate(col.bounds);

                // Surface height at a point, found by a ray cast down from 1 m over the stair's
                // bounds for the bounds height plus 3 m, on the navigation mask and ignoring
                // triggers. A miss gives -9999, which loses every comparison with a real height.
                float TopAt(Vector3 at)
                {
                    RaycastHit hit;
                    if (!UnityEngine.Physics.Raycast(new Vector3(at.x, sb.max.y + 1f, at.z), Vector3.down, out hit, sb.size.y + 3f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                        return -9999f;
                    return hit.point.y;
                }

                // The longer horizontal side of the bounds is taken as the climb axis. Samples sit
                // 0.25 m inside each end; for a 4 m long stair the extent is 2, so they fall at
                // ±1.75 m from the centre.
                Vector3 up = sb.size.x > sb.size.z ? Vector3.right : Vector3.forward;
                float half = (up == Vector3.right ? sb.extents.x : sb.extents.z) - 0.25f;
                float hi = TopAt(sb.center + up * half);
                float lo = TopAt(sb.center - up * half);
                // If the sample on the negative side is higher, the axis is flipped so that up
                // always points toward the high end, and top is the higher of the two.
                if (lo > hi) up = -up;
                float top = Mathf.Max(hi, lo);
                float along = up.x != 0f ? sb.extents.x : sb.extents.z;
                float across = up.x != 0f ? sb.extents.z : sb.extents.x;
                Vector3 end = sb.center + up * along;
                // (up.z, 0, up.x) is horizontal and at right angles to up for all four axis
                // directions, e.g. right gives forward and -right gives -forward.
                Vector3 side = new Vector3(up.z, 0f, up.x);
                // The platform runs from the stair's high end 4 m further along up and reaches 0.5
                // m past each side. Min and max are taken per axis because p0 and p1 can lie in
                // either order once up has been flipped.
                Vector3 p0 = end - side * (across + 0.5f);
                Vector3 p1 = end + up * 4f + side * (across + 0.5f);
                cage.Add(FefSelfTest145.Box(new Vector3(Mathf.Min(p0.x, p1.x), Ground(end) - 0.5f, Mathf.Min(p0.z, p1.z)),
                    new Vector3(Mathf.Max(p0.x, p1.x), top, Mathf.Max(p0.z, p1.z))));
                UnityEngine.Physics.SyncTransforms();
                // The stone sits 2.5 m past the high end, inside the 4 m platform, at the top
                // height.
                Vector3 sp = end + up * 2.5f;
                sp.y = top;
                stairStone = Spawn(placed, "Pickable_Stone", sp, Log);
                // The probe starts 1.5 m beyond the low end on the ground, and its result has to
                // start with "found".
                Vector3 foot = sb.center - up * (along + 1.5f);
                foot.y = Ground(foot);
                string scols = string.Join(", ", stairs.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).Select(c => c.GetType().Name + " "
                    + c.bounds.size.x.ToString("0.00") + "x" + c.bounds.size.y.ToString("0.00") + "x" + c.bounds.size.z.ToString("0.00")));
                Log("  wood_stair: " + sb.size.ToString("0.00") + ", up toward " + up + ", top " + (top - ss.y).ToString("0.00") + " m; colliders " + scols);
                string plan = FefCompanionNav.ProbePlan(h, foot, sp, 1.6f, true);
                Log("    plan from its foot to the stone on the platform: " + plan);
                E(plan.StartsWith("found"), "the planner finds no way up a wood_stair: " + plan);

                // a stone 2 m under the ground
                Vector3 bs = work + new Vector3(6f, 0f, 9f);
                // 2 m under the ground surface; IsBuried has to say so for this exact point.
                bs.y = Ground(bs) - 2f;
                buriedStone = Spawn(placed, "Pickable_Stone", bs, Log);
                E(FefCompanionWorker.IsBuried(bs), "a stone 2 m under the ground doesn't count as buried");

                // a closed room with a roof and a ramp of blocks up its back wall
                Vector3 rc = work + new Vector3(-0.5f, 0f, 11.5f);
                float rg = Ground(rc);
                // r is the inner half-width, t the wall thickness and ht the height. The four
                // walls close the room, and the 0.3 m roof spans the full outer footprint.
                float r = 1.6f, t = 0.4f, ht = 2.5f;
                cage.Add(FefSelfTest145.Box(new Vector3(rc.x - r - t, rg - 0.5f, rc.z - r - t), new Vector3(rc.x + r + t, rg + ht, rc.z - r)));
                cage.Add(FefSelfTest145.Box(new Vector3(rc.x - r - t, rg - 0.5f, rc.z + r), new Vector3(rc.x + r + t, rg + ht, rc.z + r + t)));
                cage.Add(FefSelfTest145.Box(new Vector3(rc.x - r - t, rg - 0.5f, rc.z - r), new Vector3(rc.x - r, rg + ht, rc.z + r)));
                cage.Add(FefSelfTest145.Box(new Vector3(rc.x + r, rg - 0.5f, rc.z - r), new Vector3(rc.x + r + t, rg + ht, rc.z + r)));
                cage.Add(FefSelfTest145.Box(new Vector3(rc.x - r - t, rg + ht - 0.3f, rc.z - r - t), new Vector3(rc.x + r + t, rg + ht, rc.z + r + t)));
                // A ramp of ten 0.5 m deep blocks behind the outer face of the back wall. Block n
                // has its top at rg + 2.5 - 0.25(n+1), so the tops step down from 2.25 m next to
                // the wall to 0 at the far end.
                float z0 = rc.z + r + t;
                for (int n = 0; n < 10; n++)
                    cage.Add(FefSelfTest145.Box(new Vector3(rc.x - r - t, rg - 0.5f, z0 + n * 0.5f), new Vector3(rc.x + r + t, rg + ht - 0.25f * (n + 1), z0 + 0.5f + n * 0.5f)));
                UnityEngine.Physics.SyncTransforms();
                // The stone sits inside the room at 0.3 m over the ground, and IsBuried has to say
                // no for that point.
                blockStone = Spawn(placed, "Pickable_Stone", new Vector3(rc.x, rg + 0.3f, rc.z), Log);
                E(!FefCompanionWorker.IsBuried(new Vector3(rc.x, rg + 0.3f, rc.z)), "the stone in the hollow room counts as buried");
                Log("    plan to the stone in the closed room: " + FefCompanionNav.ProbePlan(h, pos0, new Vector3(rc.x, rg + 0.3f, rc.z), 1.6f, true));
                // Counter baselines, so part C's checks count only what happens after this step.
                buried0 = h.Worker.BuriedSeen;
                encl0 = h.Nav.Enclosures;
                {
                    JobConfig cfg = h.Job.Copy();
                    // A range of 16 brings in the bushes, up to about 12.6 m out, and the room at
                    // about 11.5 m.
                    cfg.Range = 16f;
                    h.SaveJob(cfg);
                    h.Worker.Restart();
                    h.Nav.ResetCounters();
                    legT0 = Time.time;
                    picked0 = h.Worker.Picked;
                }
            }, 1f);
            // Twenty-four polls labelled 5 s apart.
            for (int i = 1; i <= 24; i++)
            {
                int q = i;
                yield return Step("v174 C) picking (" + (q * 5) + " s)", () =>
                {
                    FefCompanionWorker w = h.Worker;
                    // Records the first poll at which the enclosure count rises over its baseline.
                    if (enclosedAt < 0 && h.Nav.Enclosures > encl0) enclosedAt = q * 5;
                    Log("  status: " + w.Status + " [" + w.TaskKind + "], buried passed over " + (w.BuriedSeen - buried0)
                        + ", inside something " + (h.Nav.Enclosures - encl0) + ", picked " + (w.Picked - picked0)
                        + ", unreachable " + w.Unreachable + ", bushes left " + bushes.Count(b => Alive(b) && !b.GetComponent<Pickable>().m_picked)
                        + ", stone up the stairs " + (Alive(stairStone) && !stairStone.GetComponent<Pickable>().m_picked ? "there" : "picked"));
                    Log("    " + WhereAt());
                }, 5f);
            }
            yield return Step("v174 C) results", () =>
            {
                int left = bushes.Count(b => Alive(b) && !b.GetComponent<Pickable>().m_picked);
                bool stairLeft = Alive(stairStone) && !stairStone.GetComponent<Pickable>().m_picked;
                Log("  blueberry bushes picked: " + (bushes.Count - left) + " of " + bushes.Count + ", the stone up the stairs "
                    + (stairLeft ? "STILL THERE" : "picked") + ", out of reach " + h.Worker.Unreachable);
                // The trace is logged before the bush and stair assertions below throw.
                if (left > 0 || stairLeft) DumpTrace();
                E(left == 0, left + " blueberry bush(es) never picked - out of reach that shouldn't be");
                E(!stairLeft, "the stone up the wood_stair was never picked");
                Log("  buried stone passed over " + (h.Worker.BuriedSeen - buried0) + "x, "
                    + (Alive(buriedStone) && !buriedStone.GetComponent<Pickable>().m_picked ? "still there" : "PICKED")
                    + "; the stone in the closed room given up as inside something " + (h.Nav.Enclosures - encl0) + "x (first by "
                    + (enclosedAt < 0 ? "never" : enclosedAt + " s") + "), "
                    + (Alive(blockStone) && !blockStone.GetComponent<Pickable>().m_picked ? "still there" : "PICKED"));
                E(h.Worker.BuriedSeen > buried0, "the stone 2 m under the ground wasn't passed over as buried");
                E(Alive(blockStone) && !blockStone.GetComponent<Pickable>().m_picked, "it picked the stone inside a closed room");
                E(h.Nav.Enclosures > encl0, "the stone in the closed room was never given up as inside something (the search stands right over it on the roof)");
                // The rise in the enclosure count may be one or two, but no more.
                E(h.Nav.Enclosures - encl0 <= 2, "the stone in the closed room was tried " + (h.Nav.Enclosures - encl0) + " times - it should wait half an hour after the first");
            }, 0.3f);

            // ----- D) the work settings ride through, the job defaults, a one-off job -----
            GameObject dStone = null;
            int finished0 = 0;
            // Pure config checks: a new JobConfig must default to follow when done, and both
            // values must come back unchanged through Pack and Unpack.
            yield return Step("v174 D) the setting packs and defaults on", () =>
            {
                JobConfig c = new JobConfig();
                E(c.FollowWhenDone, "a new job doesn't follow when done");
                c.FollowWhenDone = false;
                E(!JobConfig.Unpack(c.Pack()).FollowWhenDone, "\"stay when done\" didn't survive a pack");
                c.FollowWhenDone = true;
                E(JobConfig.Unpack(c.Pack()).FollowWhenDone, "\"follow when done\" didn't survive a pack");
                // Pack separates fields with '|', and the field at index 13 is overwritten with
                // "2". Unpack of that string must still give FollowWhenDone true, so Pack has to
                // produce at least fourteen fields.
                string[] fields = c.Pack().Split('|');
                fields[13] = "2";
                E(JobConfig.Unpack(string.Join("|", fields)).FollowWhenDone, "a job saved before the setting reads as off");
            }, 0.1f);
            yield return Step("v174 D) one stone by the chest, follow when done", () =>
            {
                // All obstacles are destroyed and the list emptied, so the later cleanup loop over
                // it has nothing left.
                foreach (GameObject g in cage) if (g != null) UnityEngine.Object.Destroy(g);
                cage.Clear();
                // The fixed clock holds until the last D step sets m_debugTimeOfDay back to false.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f; // noon
                Vector3 sp = work + new Vector3(2f, 0f, 3f); sp.y = Ground(sp) + 0.2f;
                dStone = Spawn(placed, "Pickable_Stone", sp, Log);
                JobConfig cfg = h.Job.Copy();
                cfg.Job = HireJob.Farm;
                // No night job for this one-off job; the second D job uses 3.
                cfg.NightJob = -1;
                cfg.Range = 8; cfg.KeepGoing = false; cfg.FollowWhenDone = true;
                cfg.Trees = false; cfg.Rocks = false; cfg.Bushes = false; cfg.Hunt = false;
                cfg.Pickables = true; cfg.Ground = true;
                h.SaveJob(cfg);
                h.Worker.Restart();
                // Baseline of finished jobs; each D wait loop ends once the count rises above it.
                finished0 = h.Worker.FinishedCount;
                E(h.Working, "not working after the order");
            }, 1f);
            // Up to 18 polls. The lambda logs only while the job is unfinished, and the loop
            // breaks after the step in which the rise is seen.
            for (int i = 1; i <= 18; i++)
            {
                yield return Step("v174 D) working (" + (i * 5) + " s)",
                    () => { if (h.Worker.FinishedCount > finished0) return;
                        Log("  status: " + h.Worker.Status + " [" + h.Worker.TaskKind + "], job " + h.Job.Job + ", stone " + (Alive(dStone) && !dStone.GetComponent<Pickable>().m_picked ? "there" : "picked")); }, 5f);
                if (h.Worker.FinishedCount > finished0) break;
            }
            // After the finish, the job must have become Follow, keep its chest, and stop working.
            yield return Step("v174 D) it came back",
                () => { JobConfig c = h.Job;
                    float gap = Vector3.Distance(h.transform.position, player.transform.position);
                    Log("  finished " + (h.Worker.FinishedCount - finished0) + "x, job " + c.Job + ", chest kept " + c.HasChest
                        + ", working " + h.Working + ", " + gap.ToString("0.0") + " m from you (travel max " + h.Settings.TravelMax + ")");
                    E(h.Worker.FinishedCount > finished0, "it never finished (status: " + h.Worker.Status + ")");
                    E(c.Job == HireJob.Follow, "the job is " + c.Job + ", not Follow me");
                    E(c.HasChest, "the chest was forgotten (picking the job again wouldn't resume there)");
                    E(!h.Working, "still working"); }, 0.1f);
            // Up to six 3 s steps, ending as soon as the companion is within its travel limit plus
            // 1 m of the player.
            for (int i = 1; i <= 6; i++)
            {
                yield return Step("v174 D) walking back (" + (i * 3) + " s)",
                    () => {}, 3f);
                if (Vector3.Distance(h.transform.position, player.transform.position) <= h.Settings.TravelMax + 1f) break;
            }
            yield return Step("v174 D) with you",
                () => { float gap = Vector3.Distance(h.transform.position, player.transform.position);
                    E(gap <= h.Settings.TravelMax + 1f, "it's " + gap.ToString("0.0") + " m from you (travel max " + h.Settings.TravelMax + ")"); }, 0.1f);
            // Second D job: the same farm job taken from the current config, with NightJob 3 and
            // FollowWhenDone true, on a fresh stone at offset (-2, 3).
            yield return Step("v174 D) with a night shift: only this shift ends", () =>
            {
                Vector3 sp = work + new Vector3(-2f, 0f, 3f); sp.y = Ground(sp) + 0.2f;
                dStone = Spawn(placed, "Pickable_Stone", sp, Log);
                JobConfig cfg = h.Job.Copy();
                cfg.Job = HireJob.Farm;
                cfg.NightJob = 3;
                cfg.FollowWhenDone = true;
                h.SaveJob(cfg);
                h.Worker.Restart();
                finished0 = h.Worker.FinishedCount;
                E(h.Working, "not working after the order");
            }, 1f);
            // Up to 18 polls, ending once the finish count rises.
            for (int i = 1; i <= 18; i++)
            {
                yield return Step("v174 D) day shift (" + (i * 5) + " s)",
                    () => {}, 5f);
                if (h.Worker.FinishedCount > finished0) break;
            }
            yield return Step("v174 D) the day shift ended, the jobs stay",
                () => { JobConfig c = h.Job;
                    // NightJob is cast to HireJob only for the log text.
                    Log("  finished " + (h.Worker.FinishedCount - finished0) + "x, job " + c.Job + " / night " + (HireJob)c.NightJob + ", done this shift " + h.Worker.DoneThisShift + ", working " + h.Working);
                    E(h.Worker.FinishedCount > finished0, "it never finished (status: " + h.Worker.Status + ")");
                    E(c.Job == HireJob.Farm && c.NightJob == 3, "the shifts were changed: " + c.Job + " / " + (HireJob)c.NightJob);
                    // With a night job set, the job and night job must stay as they were, only
                    // DoneThisShift must be set, and the worker must have stopped.
                    E(h.Worker.DoneThisShift && !h.Working, "it isn't off for the rest of the shift");
                    // a new order in hand: it clears and goes back to work
                    JobConfig fresh = c.Copy(); fresh.Job = HireJob.Follow; fresh.NightJob = -1;
                    h.SaveJob(fresh); h.Worker.Restart();
                    E(!h.Worker.DoneThisShift, "a new order didn't clear \"done for this shift\" (the next job would be ignored)");
                    EnvMan.instance.m_debugTimeOfDay = false; }, 0.1f);

            // ----- E) a rock to mine and a greyling next to it -----
            GameObject eRock = null;
            Character eGrey = null;
            int armed0 = 0;
            yield return Step("v174 E) a rock to mine, a pickaxe, a sword", () =>
            {
                // Part E: the rock stands at offset (3, -2) on the ground.
                Vector3 rp = work + new Vector3(3f, 0f, -2f);
                rp.y = Ground(rp);
                eRock = Spawn(placed, "Rock_4", rp, Log);
                E(eRock != null, "no rock");
                Inventory inv = h.Hum.GetInventory();
                // A pickaxe is added only when no item has pickaxe damage; All over an empty
                // inventory is true, so an empty pack also gets one.
                if (inv.GetAllItems().All(it => it.m_shared.m_damages.m_pickaxe <= 0f))
                    inv.AddItem("PickaxeAntler", 1, 1, 0, 0L, "", false, false);
                // A sword is added only when the pack has no weapon that is neither a tool by
                // IsTool nor a bow.
                if (!inv.GetAllItems().Any(it => it.IsWeapon() && !FefCompanionWorker.IsTool(it) && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow))
                    inv.AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
                HireSettings s = h.Settings;
                s.Aggro = HireAggro.Aggressive;
                h.SaveSettings(s);
                JobConfig cfg = h.Job.Copy();
                cfg.Job = HireJob.Farm;
                cfg.NightJob = -1;
                cfg.Range = 8; cfg.KeepGoing = false; cfg.FollowWhenDone = false;
                // Rocks is the only target type on.
                cfg.Trees = false; cfg.Rocks = true; cfg.Bushes = false; cfg.Hunt = false;
                cfg.Pickables = false; cfg.Ground = false;
                h.SaveJob(cfg);
                h.Worker.Restart();
                E(h.Working, "not working after the order");
            }, 1f);
            // Polls the right-hand item of h.Hum up to twelve times, 3 s apart, until it has
            // pickaxe damage; the loop condition reads the flag the lambda just set.
            bool mining = false;
            for (int i = 1; i <= 12 && !mining; i++)
                yield return Step("v174 E) to the rock (" + (i * 3) + " s)", () =>
                {
                    ItemDrop.ItemData rh = h.Hum.RightItem;
                    mining = rh != null && rh.m_shared.m_damages.m_pickaxe > 0f;
                    if (!mining)
                        Log("  " + h.Worker.Status + " [" + h.Worker.TaskKind + "], in hand " + (rh != null ? rh.m_shared.m_name : "nothing"));
                }, 3f);
            yield return Step("v174 E) mining; a greyling right next to it", () =>
            {
                E(mining, "it never took the pickaxe out (status: " + h.Worker.Status + ")");
                armed0 = h.Worker.Armed;
                // A greyling spawned 2.5 m to the companion's right, 0.3 m over the ground and
                // facing it, with health raised to twenty times its maximum and filled. The test
                // removes it itself in a later step.
                GameObject grey = ZNetScene.instance.GetPrefab("Greyling");
                Vector3 gp = h.transform.position + h.transform.right * 2.5f;
                gp.y = Ground(gp) + 0.3f;
                eGrey = UnityEngine.Object.Instantiate(grey, gp, Quaternion.LookRotation(h.transform.position - gp)).GetComponent<Character>();
                eGrey.SetMaxHealth(eGrey.GetMaxHealth() * 20f);
                eGrey.SetHealth(eGrey.GetMaxHealth());
            }, 0.1f);
            // Waits frame by frame, outside any Step, for up to 8 s until the m_targetCreature
            // read through h.Ai is set; spotted stays -1 if it never is.
            float spotted = -1f;
            float until = Time.time + 8f, t0 = Time.time;
            while (Time.time < until && h.Ai.m_targetCreature == null)
                yield return null;
            if (h.Ai.m_targetCreature != null)
            {
                spotted = Time.time;
                Log("  it noticed the " + h.Ai.m_targetCreature.name + " after " + (spotted - t0).ToString("0.0") + " s");
            }
            yield return Step("v174 E) it noticed the greyling", () =>
            {
                E(spotted > 0f, "it never noticed the greyling next to it");
            }, 2f);
            // The right-hand item must be present and not a tool by IsTool.
            yield return Step("v174 E) within 2 s: the pickaxe is away, a weapon is out", () =>
            {
                ItemDrop.ItemData rh = h.Hum.RightItem;
                Log("  in hand " + (rh != null ? rh.m_shared.m_name : "nothing") + ", armed " + (h.Worker.Armed - armed0) + "x, target "
                    + (h.Ai.m_targetCreature != null ? h.Ai.m_targetCreature.name : "none"));
                E(rh != null && !FefCompanionWorker.IsTool(rh), "still holding " + (rh != null ? rh.m_shared.m_name : "nothing") + " with a greyling next to it");
            }, 0.1f);
            // The greyling is removed through its ZNetView after ownership is claimed.
            yield return Step("v174 E) the greyling dies", () =>
            {
                if (eGrey != null)
                {
                    ZNetView zv = eGrey.GetComponent<ZNetView>();
                    if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); zv.Destroy(); }
                }
            }, 1f);
            // Up to ten polls, 2 s apart, until the right-hand item has pickaxe damage again.
            bool back = false;
            for (int i = 1; i <= 10 && !back; i++)
                yield return Step("v174 E) back to work (" + (i * 2) + " s)", () =>
                {
                    ItemDrop.ItemData rh = h.Hum.RightItem;
                    back = rh != null && rh.m_shared.m_damages.m_pickaxe > 0f;
                }, 2f);
            yield return Step("v174 E) the pickaxe is back in hand", () =>
            {
                ItemDrop.ItemData rh = h.Hum.RightItem;
                // The check also passes when the rock is gone or was never spawned, since then
                // there is nothing left to mine.
                E(back || eRock == null || !Alive(eRock), "after the fight it holds " + (rh != null ? rh.m_shared.m_name : "nothing") + ", not the pickaxe (status " + h.Worker.Status + ")");
                HireSettings s = h.Settings;
                s.Aggro = HireAggro.Passive;
                h.SaveSettings(s);
            }, 0.1f);

            // The map command's reply has to contain "written to", and the watch is turned off.
            // Companions, spawned objects and boxes are removed before the file assertions, so a
            // failure there still leaves the field cleared.
            yield return Step("v174 cleanup", () =>
            {
                int lines = FefCompanionWatch.Lines - watch0;
                string m = Fef("companion map", Log);
                E(m.Contains("written to"), "pelmezo companion map wrote no map: " + m);
                Fef("companion watch off", Log);
                Log("  the watch wrote " + lines + " lines to " + FefCompanionWatch.LogPath + " and "
                    + (FefCompanionWatch.Maps - maps0) + " search maps to " + FefCompanionWatch.MapPath);
                foreach (FefHireling other in FefHire.Mine(player).ToList()) other.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                foreach (GameObject g in placed) Kill(g);
                foreach (GameObject g in cage) { if (g != null) UnityEngine.Object.Destroy(g); }
                FefSelfTest145.ClearCourse();
                // The watch has to have written at least five lines to an existing log file, and
                // at least one new search map to an existing map file.
                E(lines >= 5 && File.Exists(FefCompanionWatch.LogPath), "the companion watch wrote nothing");
                E(FefCompanionWatch.Maps > maps0 && File.Exists(FefCompanionWatch.MapPath), "no map of the caged stone's search");
            }, 1f);
        }
    }
}
