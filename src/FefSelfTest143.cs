/*
 * Runs an in-game sequence of checks on hireling jobs: packing and unpacking job settings, a guard
 * that patrols and fights, a day job that swaps to a night job as the debug time of day moves,
 * fetching items from chest to chest and to the player, crafting a torch for a chest, and named
 * job presets. Steps builds each stage as a Step call whose action uses E to fail with a message,
 * and Run re-yields those stages in order. Locals captured by the lambdas carry the hireling, the
 * chests and the saved world state from one step to the next, so the steps depend on running in
 * sequence. The last step destroys everything placed and restores the time of day, the presets,
 * the resin and any parked stacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.4.3 self-tests: night guard, day/night shifts, craft and fetch lists, presets, and the jobs running
    /// without OnGUI.
    /// </summary>
    public static class FefSelfTest143
    {
        /// <summary>
        /// Turns a failed check into an exception that carries the given message, which is how the
        /// step actions below report a failure.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Runs an admin command line and trims the reply, then logs it with every continuation
        /// line indented under the command. The trimmed reply is returned so callers can search it,
        /// as the spawn step does for "joins you".
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            var res = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + res.Replace("\n", "\n    "));
            return res;
        }

        /// <summary>
        /// Re-yields each item produced by Steps, one at a time; each item is whatever Step
        /// returned for that stage.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// The jobs at scale: runs the 1.4.2 load test.
        /// </summary>
        public static IEnumerator RunPerf(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Yields the other test's enumerator as a single item rather than iterating it here.
            yield return FefSelfTest142.RunPerf(player, Step, Log);
        }

        /// <summary>
        /// Returns null and logs the name when the prefab is unknown, so the caller's own null
        /// check fails the step with its own message. The height is snapped to the ground before
        /// spawning, and every instance goes into placed so that cleanup can destroy it.
        /// </summary>
        static GameObject Place(List<GameObject> placed, string prefab, Vector3 at, Action<string> Log)
        {
            var p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null)
            {
                Log("  (no prefab " + prefab + ")");
                return null;
            }
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            placed.Add(go);
            return go;
        }

        /// <summary>
        /// Unity's overloaded == also treats a destroyed object as null, so a removed creature
        /// counts as dead here, as does one whose network view is missing or no longer valid.
        /// </summary>
        static bool Alive(GameObject go)
        {
            if (go == null) return false;
            var znv = go.GetComponent<ZNetView>();
            return znv != null && znv.IsValid();
        }

        /// <summary>
        /// Counts by the item's shared name from FefJobs.SharedName. It returns -1 when there is no
        /// container or the prefab has no shared name, so a failed lookup stays distinct from zero.
        /// A check such as Count(target, "Wood") &gt;= 10 therefore fails on -1.
        /// </summary>
        static int Count(Container c, string prefab)
        {
            if (c == null) return -1;
            var shared = FefJobs.SharedName(prefab);
            return shared != null ? c.GetInventory().CountItems(shared) : -1;
        }

        /// <summary>
        /// Uses the same -1 convention for a missing player or an unknown prefab. The cleanup step
        /// relies on -1 to skip restoring resin.
        /// </summary>
        static int Count(Player p, string prefab)
        {
            var shared = FefJobs.SharedName(prefab);
            return shared != null && p != null ? p.GetInventory().CountItems(shared) : -1;
        }

        /// <summary>
        /// Copies the chest's network id (user and id) and its world position into the job config.
        /// The container must have a ZNetView with a ZDO, or the first line throws.
        /// </summary>
        static void SetChest(JobConfig j, Container c)
        {
            var ch = c.GetComponent<ZNetView>().GetZDO().m_uid;
            j.HasChest = true;
            j.ChestUser = ch.UserID;
            j.ChestId = ch.ID;
            j.ChestPos = c.transform.position;
        }

        /// <summary>
        /// Builds a one-line summary of the worker's counters for the logs, showing "-" when no
        /// task kind is set.
        /// </summary>
        static string Counters(FefHireling h)
        {
            var w = h.Worker;
            return "job " + w.Current + ", task " + (w.TaskKind.Length > 0 ? w.TaskKind : "-")
                + ", status \"" + w.Status + "\", legs " + w.PatrolLegs + ", engaged " + w.Engaged
                + ", alerts " + w.Alerts + ", shifts " + w.ShiftChanges + ", delivered " + w.Delivered
                + ", crafted " + w.Crafted;
        }

        /// <summary>
        /// Each yield hands Step a title, an action and a number. State shared between actions
        /// lives in the locals declared between the yields, so a later step assumes the earlier
        /// ones have set guard, home, source and target. The time-of-day and preset values are
        /// captured here, before any step changes them.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v143 start", () =>
            {
                Log("  night guard, day/night shifts, craft & fetch lists, job presets, party HUD without OnGUI");
            }, 0.5f);

            var placed = new List<GameObject>();
            // A fixed spot on the map; its height is filled in by the first step, before the
            // teleport.
            var work = new Vector3(-36f, 0f, -10f);
            var dbg0 = EnvMan.instance.m_debugTimeOfDay;
            var time0 = EnvMan.instance.m_debugTime;
            // Snapshot of the player's preset data, which may be null. The cleanup step writes it
            // back so the test presets do not persist.
            var presets0 = CD.Get(player, "fef_job_presets", null);
            // A value of -1 means the resin step never recorded a count, and cleanup then leaves
            // the player's resin alone.
            var resin0 = -1;

            // -------- 10. jobs: debug time, presets migration, night guard, craft & fetch --------
            yield return Step("v143 jobs: go to the field (outside any realm: realms force their own time), clean slate, noon", () =>
            {
                // Dismissing every hireling and saving an empty roster means the later
                // nearest-hireling lookup can only find the fighter spawned for this test.
                foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                work.y = ZoneSystem.instance.GetGroundHeight(work);
                // Lands half a metre above the ground height just computed, facing +Z, where the
                // chests are placed.
                player.TeleportTo(work + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
                // 0.5 is midday
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }, 8f);

            yield return Step("v143 jobs: 1.3.8 settings still unpack; the 1.3.9 fields round-trip", () =>
            {
                // A twelve-field packed string in the older layout. The checks expect it to yield
                // a Base job with a chest id of 42, a range of 33, a wood reserve of 7 and a Coal
                // stock rule of (5, 15).
                var j = JobConfig.Unpack("1|2|1|123456789|42|1.5|2|-3|33|32767|7|Coal:5:15");
                E(j.Job == HireJob.Base && j.HasChest && j.ChestId == 42 && Mathf.Abs(j.Range - 33f) < 0.01f
                    && j.WoodReserve == 7, "a 1.3.8 string doesn't unpack");
                E(j.Stock.TryGetValue("Coal", out var r) && r.x == 5 && r.y == 15, "1.3.8 stock rules lost");
                // Fields that the older string lacks must come out at their defaults: no night
                // job, Craft on, FetchToChest and GuardDay off, and an empty fetch list.
                E(!j.HasNight && j.Craft && !j.FetchToChest && !j.GuardDay && j.Fetch.Count == 0,
                    "a 1.3.8 string should have no night shift and an empty fetch list");
                // Every newer field is set to a non-default value on a copy, so the round trip
                // proves that each one is packed and unpacked.
                var n = j.Copy();
                n.Job = HireJob.Farm;
                n.NightJob = 3;
                n.GuardDay = true;
                n.Craft = false;
                n.FetchToChest = true;
                n.HasFetchChest = true;
                n.FetchUser = 987654321L;
                n.FetchId = 7;
                n.FetchPos = new Vector3(-10.5f, 31f, 4.25f);
                n.Fetch.Add(new JobFetchLine { Prefab = "Wood", Count = 20 });
                n.Fetch.Add(new JobFetchLine { Prefab = "Resin", Count = 3 });
                var packed = n.Pack();
                var u = JobConfig.Unpack(packed);
                Log("  packed: " + packed);
                E(u.Job == HireJob.Farm && u.NightJob == 3 && u.GuardDay && !u.Craft && u.FetchToChest,
                    "job, night job or flags don't round-trip");
                E(u.HasFetchChest && u.FetchUser == 987654321L && u.FetchId == 7
                    && (u.FetchPos - n.FetchPos).sqrMagnitude < 0.001f, "the fetch chest doesn't round-trip");
                E(u.Fetch.Count == 2 && u.Fetch[0].Prefab == "Wood" && u.Fetch[0].Count == 20
                    && u.Fetch[1].Prefab == "Resin" && u.Fetch[1].Count == 3, "the fetch list doesn't round-trip");
                // Packing the unpacked config must reproduce the exact string, so packing is
                // stable across a round trip.
                E(u.Stock.ContainsKey("Coal") && u.Pack() == packed, "the stock rules or the packed string changed");
                // With Job set to Farm and NightJob set to 3, Current(false) must give Farm and
                // Current(true) must give Guard.
                E(u.Current(false) == HireJob.Farm && u.Current(true) == HireJob.Guard, "Current() doesn't pick the shift's job");
                // "x20" and a bare "5" are both accepted as counts, lower-case "wood" must resolve
                // to "Wood", and an unknown name must return null.
                var l = FefJobs.ParseLine("Wood x20", out var c1);
                var l2 = FefJobs.ParseLine("wood 5", out var c2);
                var l3 = FefJobs.ParseLine("NoSuchThing x3", out _);
                Log("  \"Wood x20\" -> " + l + " x" + c1 + ", \"wood 5\" -> " + l2 + " x" + c2 + ", \"NoSuchThing x3\" -> " + (l3 ?? "null"));
                E(l == "Wood" && c1 == 20 && l2 == "Wood" && c2 == 5 && l3 == null, "fetch lines don't parse");
            }, 0.1f);

            // -------- 10a. a fighter guards a base, day and night --------
            FefHireling guard = null;
            Container home = null;
            GameObject grey = null;
            var legsAtFight = 0;
            yield return Step("v143 guard: a fighter guards a chest (10 m, by day too)", () =>
            {
                var res = Fef("companion spawn male Human Fighter", Log);
                E(res.Contains("joins you"), "spawn failed: " + res);
                var cgo = Place(placed, "piece_chest_wood", work + new Vector3(0f, 0f, 4f), Log);
                home = cgo != null ? cgo.GetComponent<Container>() : null;
                E(home != null, "no chest");
            }, 2f);
            yield return Step("v143 guard: order it to guard", () =>
            {
                // Picks the hireling nearest to the player, which is the fighter just spawned
                // because the roster was emptied.
                guard = FefHire.Mine(player).OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
                E(guard != null && guard.Worker != null, "no companion");
                var j = guard.Job.Copy();
                SetChest(j, home);
                j.Job = HireJob.Guard;
                // A night job of -1 together with GuardDay true keeps the guard job on around the
                // clock, within 10 m of the chest.
                j.NightJob = -1;
                j.GuardDay = true;
                j.Range = 10f;
                guard.SaveJob(j);
                // Restart follows SaveJob so the worker runs on the new config, and the check
                // right after it expects the worker to be on duty at once.
                guard.Worker.Restart();
                E(guard.Working && guard.Worker.OnDuty, "not on guard after the order");
            }, 12f);
            yield return Step("v143 guard: walking its rounds", () =>
            {
                Log("  " + Counters(guard) + ", " + Mathf.RoundToInt(Utils.DistanceXZ(guard.transform.position, home.transform.position)) + " m from the chest");
                // Passes if the guard is patrolling now or has already finished at least one
                // patrol leg.
                E(guard.Worker.OnPatrol || guard.Worker.PatrolLegs > 0, "it isn't walking its rounds");
            }, 0.1f);
            yield return Step("v143 guard: a greyling at the base", () =>
            {
                // next to the chest
                grey = Place(placed, "Greyling", home.transform.position + new Vector3(4f, 0f, -2f), Log);
                // The greyling stands at (4, -2) from the chest, about 4.5 m away, which is inside
                // the 10 m guard range.
                E(grey != null, "no greyling");
            }, 12f);
            yield return Step("v143 guard: it engaged the greyling", () =>
            {
                var creature = grey != null ? grey.GetComponent<Character>() : null;
                Log("  " + Counters(guard) + ", greyling " + (creature == null || creature.IsDead() || !Alive(grey) ? "dead" : "alive, health " + creature.GetHealth().ToString("0")) + ", woken " + FefJobs.Woken);
                E(guard.Worker.Engaged > 0, "the guard never engaged the greyling");
                // A greyling that is still alive is removed by claiming ownership and then
                // destroying it, so the next step checks the return to patrol with no live target.
                if (Alive(grey) && creature != null && !creature.IsDead())
                {
                    var znv = grey.GetComponent<ZNetView>();
                    znv.ClaimOwnership();
                    znv.Destroy();
                    Log("  (greyling removed)");
                }
                // Baseline leg count; the next step needs the guard patrolling or with more legs
                // than this.
                legsAtFight = guard.Worker.PatrolLegs;
            }, 12f);
            yield return Step("v143 guard: back on its rounds", () =>
            {
                Log("  " + Counters(guard) + ", target " + (guard.Ai.m_targetCreature != null ? guard.Ai.m_targetCreature.m_name : "none"));
                E(guard.Ai.m_targetCreature == null || guard.Ai.m_targetCreature.IsDead(), "still has a target after the fight");
                E(guard.Worker.OnPatrol || guard.Worker.PatrolLegs > legsAtFight, "it didn't go back to its rounds");
            }, 0.1f);

            // -------- 10b. the working day and the guarding night, switched at dusk and dawn --------
            yield return Step("v143 shifts: maintain base by day, guard at night (noon now)", () =>
            {
                // Sets the time to noon again before the shift order, so the day job is the one
                // expected after the restart.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }, 1.5f);
            var shifts = 0;
            yield return Step("v143 shifts: the order", () =>
            {
                E(!FefJobs.IsNight(), "noon counts as night (day fraction "
                    + EnvMan.instance.GetDayFraction().ToString("0.00") + ")");
                var j = guard.Job.Copy();
                j.Job = HireJob.Base;
                j.NightJob = 3;
                j.GuardDay = false;
                guard.SaveJob(j);
                guard.Worker.Restart();
                // The baseline is read after Restart, so any switch the restart itself makes is
                // not counted as a shift change.
                shifts = guard.Worker.ShiftChanges;
                E(guard.Worker.Current == HireJob.Base, "the day job isn't on at noon: " + guard.Worker.Current);
            }, 3f);
            yield return Step("v143 shifts: dusk (day fraction 0.8)", () =>
            {
                Log("  noon: " + Counters(guard));
                E(guard.Worker.Current == HireJob.Base && guard.Worker.ShiftChanges == shifts, "it switched by day");
                // Moves the debug time to 0.8, which the next step requires to count as night.
                EnvMan.instance.m_debugTime = 0.8f;
            }, 3.5f);
            yield return Step("v143 shifts: on the night shift", () =>
            {
                Log("  night: day fraction " + EnvMan.instance.GetDayFraction().ToString("0.00") + ", " + Counters(guard));
                E(FefJobs.IsNight(), "0.8 isn't night");
                E(guard.Worker.Current == HireJob.Guard && guard.Worker.OnDuty, "the night job (guard) isn't on");
                E(guard.Worker.ShiftChanges > shifts, "no shift change was seen");
                EnvMan.instance.m_debugTime = 0.5f;
            }, 3.5f);
            yield return Step("v143 shifts: back on the day job at dawn", () =>
            {
                Log("  day again: " + Counters(guard));
                E(guard.Worker.Current == HireJob.Base, "the day job didn't come back");
                // At least two changes are required since the baseline: one into the night shift
                // and one back to the day job.
                E(guard.Worker.ShiftChanges >= shifts + 2, "the morning switch wasn't seen");
                // The debug time is restored here as well as in cleanup, so the fetch steps run at
                // the original time of day.
                EnvMan.instance.m_debugTime = time0;
                EnvMan.instance.m_debugTimeOfDay = dbg0;
            }, 0.1f);

            // -------- 10c. the fetch list: chest to chest, resin to you, a torch for the chest --------
            Container source = null, target = null;
            // Set by the craft step, and it also decides whether the torch check runs.
            var torchTest = false;
            yield return Step("v143 fetch: a chest with 30 wood, an empty chest to keep at 10", () =>
            {
                var s = Place(placed, "piece_chest_wood", work + new Vector3(-5f, 0f, 4f), Log);
                var t2 = Place(placed, "piece_chest_wood", work + new Vector3(5f, 0f, 4f), Log);
                source = s != null ? s.GetComponent<Container>() : null;
                target = t2 != null ? t2.GetComponent<Container>() : null;
                E(source != null && target != null, "no chests");
                // With 30 wood in the source and a fetch line of 10, the next step expects at
                // least 10 in the target and at most 20 left in the source.
                source.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
                home.GetInventory().RemoveAll(); // the watchman's chest doesn't confuse the count
                var j = guard.Job.Copy();
                SetChest(j, home);
                // A Fetch job with home as its own chest and target as the fetch chest;
                // FetchToChest sends items there instead of to the player.
                j.Job = HireJob.Fetch;
                j.NightJob = -1;
                j.Range = 12f;
                j.Craft = false;
                var ch = target.GetComponent<ZNetView>().GetZDO().m_uid;
                j.FetchToChest = true;
                j.HasFetchChest = true;
                j.FetchUser = ch.UserID;
                j.FetchId = ch.ID;
                j.FetchPos = target.transform.position;
                // The copied config still holds earlier lines, so the list is cleared before
                // adding the one under test.
                j.Fetch.Clear();
                j.Fetch.Add(new JobFetchLine { Prefab = "Wood", Count = 10 });
                guard.SaveJob(j);
                guard.Worker.Restart();
                E(guard.Working && guard.Worker.Current == HireJob.Fetch, "not fetching after the order");
            }, 20f);
            yield return Step("v143 fetch: wood moved chest to chest", () =>
            {
                Log("  " + Counters(guard) + "; source wood " + Count(source, "Wood") + ", target wood " + Count(target, "Wood"));
                E(Count(target, "Wood") >= 10, "the target chest has " + Count(target, "Wood") + " wood, not 10");
                // The source starts with 30 wood, so moving 10 leaves at most 30 - 10 = 20.
                E(Count(source, "Wood") <= 20, "the wood didn't come from the source chest");
                E(guard.Worker.Delivered >= 10, "nothing was delivered");
            }, 0.1f);
            // stacks moved out of the bag to make room, put back at cleanup
            var parked143 = new List<ItemDrop.ItemData>();
            yield return Step("v143 fetch: resin to you (x3)", () =>
            {
                var inv = player.GetInventory();
                // Frees at least two bag slots by cloning and removing the last unequipped stack
                // that is not resin. The loop stops early when nothing more can be parked.
                while (inv.GetEmptySlots() < 2)
                {
                    var tool = inv.GetAllItems().LastOrDefault(i => i != null && !i.m_equipped
                        && (i.m_dropPrefab == null || i.m_dropPrefab.name != "Resin"));
                    if (tool == null)
                    {
                        break;
                    }
                    parked143.Add(tool.Clone());
                    inv.RemoveItem(tool);
                }
                if (parked143.Count > 0)
                {
                    Log("  parked " + parked143.Count + " stack(s) to make room");
                }
                // The held resin is recorded and then removed, so whatever the player holds
                // afterwards came from the job. A -1 count skips the removal.
                resin0 = Count(player, "Resin");
                if (resin0 > 0)
                {
                    player.GetInventory().RemoveItem(FefJobs.SharedName("Resin"), resin0);
                }
                source.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 10);
                var j = guard.Job.Copy();
                // FetchToChest off sends the fetched resin to the player, while the chest settings
                // from the copy stay as they were.
                j.FetchToChest = false;
                j.Fetch.Clear();
                j.Fetch.Add(new JobFetchLine { Prefab = "Resin", Count = 3 });
                guard.SaveJob(j);
                guard.Worker.Restart();
            }, 18f);
            yield return Step("v143 fetch: you got the resin", () =>
            {
                var got = Count(player, "Resin");
                var atFeet = 0;
                // Resin lying within 4 m of the player is counted with the bag and then destroyed,
                // so the check accepts delivery to either place.
                foreach (var di in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (di != null && di.m_itemData != null && di.m_itemData.m_shared.m_name == FefJobs.SharedName("Resin")
                        && Vector3.Distance(di.transform.position, player.transform.position) < 4f)
                    {
                        atFeet += di.m_itemData.m_stack;
                        var znv = di.GetComponent<ZNetView>();
                        if (znv != null && znv.IsValid())
                        {
                            znv.Destroy();
                        }
                    }
                }
                Log("  " + Counters(guard) + "; your resin " + got + " (had " + resin0 + "), at your feet " + atFeet
                    + ", empty slots " + player.GetInventory().GetEmptySlots() + ", source resin " + Count(source, "Resin"));
                got += atFeet;
                E(got >= 3, "you have " + got + " resin, not 3");
            }, 0.1f);
            yield return Step("v143 craft: a torch made by hand for the chest (if you know the recipe)", () =>
            {
                var torch = FefJobs.RecipeFor("Torch");
                // The craft test runs only when a Torch recipe exists, needs no crafting station
                // and is known to the player.
                torchTest = torch != null && torch.m_craftingStation == null
                    && player.IsRecipeKnown(torch.m_item.m_itemData.m_shared.m_name);
                Log("  torch recipe " + (torch == null ? "missing" : (torch.m_craftingStation == null ? "by hand" : "at " + torch.m_craftingStation.m_name)
                    + ", known " + player.IsRecipeKnown(torch.m_item.m_itemData.m_shared.m_name)));
                if (!torchTest)
                {
                    Log("  (skipped: this character can't make a torch by hand)");
                    return;
                }
                // Stocks the source with twice each resource a single torch needs, as given by
                // GetAmount(1).
                foreach (var r in torch.m_resources)
                {
                    if (r?.m_resItem != null)
                    {
                        source.GetInventory().AddItem(r.m_resItem.gameObject, r.GetAmount(1) * 2);
                    }
                }
                var j = guard.Job.Copy();
                // With Craft and FetchToChest both on and a single Torch line, the worker is
                // expected to craft the torch and deliver it to the target chest.
                j.FetchToChest = true;
                j.Craft = true;
                j.Fetch.Clear();
                j.Fetch.Add(new JobFetchLine { Prefab = "Torch", Count = 1 });
                guard.SaveJob(j);
                guard.Worker.Restart();
            }, 20f);
            yield return Step("v143 craft: the torch is in the chest", () =>
            {
                if (!torchTest) { Log("  (skipped)"); return; }
                Log("  " + Counters(guard) + "; torches in the target chest " + Count(target, "Torch"));
                E(guard.Worker.Crafted > 0, "nothing was crafted");
                E(Count(target, "Torch") >= 1, "no torch in the target chest");
            }, 0.1f);

            // -------- 10d. presets --------
            yield return Step("v143 presets: save, list, load, replace, delete (player custom data)", () =>
            {
                var j = guard.Job.Copy();
                j.Job = HireJob.Farm;
                j.NightJob = 3;
                j.Range = 21f;
                j.FollowWhenDone = false;
                j.Fetch.Clear();
                j.Fetch.Add(new JobFetchLine { Prefab = "Wood", Count = 7 });
                // A normal name must save and a whitespace-only name must be refused.
                E(FefJobPresets.Save(player, "Selftest preset", j), "save failed");
                E(!FefJobPresets.Save(player, "   ", j), "an empty name was saved");
                var all = FefJobPresets.All(player);
                Log("  presets: " + string.Join(", ", all.Select(kv => kv.Key)));
                E(all.Count(kv => kv.Key == "Selftest preset") == 1, "the preset isn't listed");
                var l = FefJobPresets.Load(player, "selftest PRESET"); // case-insensitive
                // Compares packed strings, so every field of the loaded preset must match the one
                // that was saved.
                E(l != null && l.Pack() == j.Pack(), "the loaded preset differs: " + (l != null ? l.Pack() : "null"));
                j.Range = 17f;
                FefJobPresets.Save(player, "selftest preset", j); // same name, replaces
                // The list count must stay the same, which shows that the case-differing name
                // replaced the existing preset rather than adding one.
                E(FefJobPresets.All(player).Count == all.Count, "saving under the same name added a second preset");
                E(Mathf.Abs(FefJobPresets.Load(player, "Selftest preset").Range - 17f) < 0.01f, "saving again didn't replace it");
                // the same dictionary the character saves with
                E(CD.Get(player, "fef_job_presets", "").Contains("selftest preset"), "not stored in the player's custom data");
                // Delete must report success, and loading the same name afterwards must return
                // null.
                E(FefJobPresets.Delete(player, "Selftest preset") && FefJobPresets.Load(player, "Selftest preset") == null, "delete failed");
            }, 0.1f);

            // -------- 11. cleanup --------
            yield return Step("v143 jobs cleanup", () =>
            {
                // Dismisses the hirelings and clears the roster again, then destroys every placed
                // object. Networked objects are destroyed through their view after claiming
                // ownership, and anything without a valid view goes through Unity's Destroy.
                foreach (var o in FefHire.Mine(player).ToList())
                {
                    o.Quit("selftest");
                }
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                foreach (var go in placed)
                {
                    if (go == null)
                    {
                        continue;
                    }
                    var znv = go.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        znv.ClaimOwnership();
                        znv.Destroy();
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                // put the resin and the tools back
                if (resin0 >= 0)
                {
                    // Removes whatever resin is held now and then adds back the amount recorded
                    // before the fetch, so the player ends up with exactly the original resin.
                    var nowInv = Count(player, "Resin");
                    if (nowInv > 0)
                    {
                        player.GetInventory().RemoveItem(FefJobs.SharedName("Resin"), nowInv);
                    }
                    if (resin0 > 0)
                    {
                        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), resin0);
                    }
                }
                foreach (var t in parked143)
                {
                    // anything that doesn't fit anymore goes on the ground rather than being lost for good
                    if (!player.GetInventory().AddItem(t))
                    {
                        ItemDrop.DropItem(t, t.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                    }
                }
                // the test keys must not leak into the character's custom data
                CD.Set(player, "fef_job_presets", presets0);
                // Restores the debug time of day captured before the first step.
                EnvMan.instance.m_debugTime = time0;
                EnvMan.instance.m_debugTimeOfDay = dbg0;
            }, 1f);
        }
    }
}
