/*
 * Runs two scripted in-game checks, an acceptance run and a performance run, as sequences of named
 * steps built through the Step callback passed in, with every finding written through Log. Steps
 * and PerfSteps are lazy iterators, so each Step call happens only as the caller pulls the next
 * element. Their lambdas share captured locals (farmer, chest, store, helper, the placed list),
 * which earlier steps fill and later steps read, so the steps must run in order. Checks go through
 * E, which throws on failure. Each run ends with a cleanup step that dismisses companions, empties
 * the roster, destroys what was spawned and hands the time of day back to the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.4.2 acceptance. Darkvision: at midnight a dwarf's view blooms and the darkness around them melts, dusk is a blend,
    /// and by noon it fades back out while the light object stays. Jobs: the job settings round-trip (pack, read back), and
    /// each thing is the kind it should be — trees, pickables, bushes, chests, kilns, smelters, fires, cooking stations and
    /// crops vs items vs game. Farm run: a barbarian clears, swings, picks up and fills the chest. Base run: the fire is fed,
    /// the kiln gets plain wood only, the crop is harvested and replanted. Help-up: another companion helps a companion who
    /// is down back up. The DM window: it opens, its photo, and a button runs a real command.
    /// </summary>
    public static class FefSelfTest142
    {
        /// <summary>
        /// Holds the chest that the perf run spawns without Place, so the perf cleanup step can
        /// find and destroy it later.
        /// </summary>
        private static GameObject s_perfChest;

        /// <summary>
        /// A failed check throws an Exception whose message is the given text, which ends the rest
        /// of that step's action at that point.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Runs a fef console line through FefAdmin.RunForTest and logs the command with its
        /// trimmed reply. Newlines in the reply get extra indentation so a multi-line answer stays
        /// grouped under its command in the log. The trimmed reply is returned for callers that
        /// check it, such as the "joins you" test on spawns.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        // === acceptance === //

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Turns the lazy step sequence into an IEnumerator that can be run as a coroutine,
            // yielding exactly what each Step call returned.
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>Spawn a prefab where the test says so, snapped to the ground.</summary>
        private static GameObject Place(List<GameObject> placed, string prefab, Vector3 at, Action<string> Log)
        {
            // When the prefab is missing, this logs it and returns null without adding anything to
            // placed, so every caller must allow for a null result.
            var prefabGo = ZNetScene.instance.GetPrefab(prefab);
            if (prefabGo == null) { Log("  (no prefab " + prefab + ")"); return null; }
            // Any y in `at` is replaced by the ground height, so only x and z of the requested
            // spot matter.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            var go = UnityEngine.Object.Instantiate(prefabGo, at, Quaternion.identity);
            // Recording the object here is what lets the cleanup step destroy it.
            placed.Add(go);
            return go;
        }

        /// <summary>
        /// The `is` pattern rejects a missing component, and `v != null` uses Unity's overloaded
        /// equality to also reject a destroyed one. IsValid is then false once the networked object
        /// has been removed, for example after it was chopped down or destroyed.
        /// </summary>
        private static bool Alive(GameObject go) => go != null && go.GetComponent<ZNetView>() is ZNetView v && v != null && v.IsValid();

        /// <summary>
        /// Returns -1 as a sentinel when there is no chest or when FefJobs.SharedName knows no item
        /// name for the prefab. Otherwise it counts the matching items in the chest's inventory by
        /// that shared name.
        /// </summary>
        private static int Count(Container c, string prefab)
        {
            if (c == null) return -1;
            string item = FefJobs.SharedName(prefab);
            return item == null ? -1 : c.GetInventory().CountItems(item);
        }

        /// <summary>
        /// Each yield hands back the result of one Step call. Variables declared between yields are
        /// captured by the later lambdas and shared by them, which is why they are declared outside
        /// the steps that set them.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The race is saved now so the cleanup step can restore it after the test turns the
            // player into a dwarf.
            string race0 = Race.Get(player);
            var placed = new List<GameObject>();
            // The same field point is used by the perf run, and the ripe carrot for the base run
            // is placed exactly there.
            var field = new Vector3(-21f, 0f, -10f);
            // The working spot: ten metres from the field.
            var work = field + new Vector3(10f, 0f, 0f);

            yield return Step("v142 go to the field (out of any realm: realms force their own time), clean slate", () =>
            {
                // Dismissing every companion and saving an empty roster means FefHire.Mine later
                // returns only the companions this test spawns.
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // Because the lambda captures `work`, this ground-snapped y stays in effect for
                // every later step that builds positions from `work`.
                work.y = ZoneSystem.instance.GetGroundHeight(work);
                player.TeleportTo(work + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
            }, 8f);

            // === darkvision === //

            Light dvLight = null;
            yield return Step("v142 darkvision: a dwarf at midnight", () =>
            {
                Race.Set(player, "Dwarf");
                // Debug time of day freezes the clock at m_debugTime, a fraction of the day: 0 is
                // midnight here, 0.74 is dusk and 0.5 is noon.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0f;
            }, 3.5f);
            yield return Step("v142 darkvision: fully on, light kept", () =>
            {
                Log("  level " + FefDarkvisionEnv.Level.ToString("0.00") + ", target " + FefDarkvisionEnv.Target.ToString("0.00") + ", ambient " + RenderSettings.ambientLight);
                E(FefDarkvisionEnv.Active && FefDarkvisionEnv.Level > 0.95f, "darkvision not fully on at midnight");
                // Only the red channel is compared, with 0.01 of tolerance, against the floor that
                // darkvision keeps ambient light above.
                E(RenderSettings.ambientLight.r >= FefDarkvisionEnv.Floor.r - 0.01f, "ambient below the darkvision floor");
                // The light found here is kept so the noon step can check by reference that the
                // same Light object still exists.
                dvLight = player.transform.Find("FEF_Darkvision")?.GetComponent<Light>();
                E(dvLight != null && dvLight.enabled && dvLight.intensity > 0.05f, "no darkvision light");
            }, 0.2f);
            yield return Step("v142 darkvision: dusk is a blend, not a switch", () =>
            {
                EnvMan.instance.m_debugTime = 0.74f;
            }, 3f);
            yield return Step("v142 darkvision: half-way at dusk", () =>
            {
                float raw = -100f;
                // Darkness takes a float by reference; -100 is only the value it starts with here.
                float dark = FefRaceTraits.Darkness(player, ref raw);
                Log("  darkness at 0.74 = " + dark.ToString("0.00") + ", level " + FefDarkvisionEnv.Level.ToString("0.00"));
                // When the player is indoors the darkness test is waived, because interior
                // darkness does not follow the time of day.
                E((dark > 0.2f && dark < 0.8f) || player.InInterior(), "dusk should be part dark (got " + dark.ToString("0.00") + ")");
                // A level between 0.15 and 0.85 at dusk shows the effect eased in, instead of
                // snapping between 0 and 1.
                E(FefDarkvisionEnv.Level > 0.15f && FefDarkvisionEnv.Level < 0.85f, "the level jumped instead of blending");
            }, 0.2f);
            int destroyed = 0;
            yield return Step("v142 darkvision: noon", () => { EnvMan.instance.m_debugTime = 0.5f; }, 3f);
            yield return Step("v142 darkvision: off at noon, the light object stays (no rebuild flicker)", () =>
            {
                var now = player.transform.Find("FEF_Darkvision")?.GetComponent<Light>();
                // A reference compare: a different Light, or null, means the darkvision object was
                // torn down and rebuilt since midnight.
                if (now != dvLight) destroyed++;
                Log("  level " + FefDarkvisionEnv.Level.ToString("0.00") + ", target " + FefDarkvisionEnv.Target.ToString("0.00")
                    + ", light " + (now != null ? (now.enabled ? "on" : "off") : "gone"));
                E(FefDarkvisionEnv.Level < 0.05f, "darkvision still on at noon");
                E(destroyed == 0, "the light was destroyed and rebuilt");
                // Passes when the light still exists and is either disabled or still fading,
                // meaning Target is above 0.001.
                E(now != null && (!now.enabled || FefDarkvisionEnv.Target > 0.001f), "the light should be kept but off");
            }, 0.2f);

            // === jobs: the settings, and what each thing is === //

            yield return Step("v142 jobs: settings round-trip and what each thing is", () =>
            {
                // Every field set here is packed into one value and unpacked again. Range is
                // compared within 0.01 because it is a float, and the IDs, flags and WoodReserve
                // must match exactly.
                var cfg = new JobConfig { Job = HireJob.Base, HasChest = true, ChestUser = 123456789L, ChestId = 42u,
                                          ChestPos = new Vector3(1.5f, 2f, -3f), Range = 33f, Hunt = true, Sort = true, WoodReserve = 7 };
                cfg.Stock["Coal"] = new Vector2Int(5, 15);
                var back = JobConfig.Unpack(cfg.Pack());
                E(back.Job == HireJob.Base && back.HasChest && back.ChestUser == 123456789L && back.ChestId == 42u
                      && Mathf.Abs(back.Range - 33f) < 0.01f && back.Hunt && back.Sort && back.WoodReserve == 7,
                    "job settings don't round-trip: " + cfg.Pack());
                // The Coal stock entry must come back with both components intact, 5 and 15.
                E(back.Stock.TryGetValue("Coal", out var cs) && cs.x == 5 && cs.y == 15, "stock rules don't round-trip");
                // What each thing is.
                var kinds = new Dictionary<string, FefJobs.Kind>
                {
                    { "Beech1", FefJobs.Kind.Tree }, { "Pickable_Stone", FefJobs.Kind.Pickable },
                    { "RaspberryBush", FefJobs.Kind.Pickable }, { "Bush01", FefJobs.Kind.Bush },
                    { "piece_chest_wood", FefJobs.Kind.Chest }, { "charcoal_kiln", FefJobs.Kind.Kiln },
                    { "smelter", FefJobs.Kind.Smelter }, { "fire_pit", FefJobs.Kind.Fire },
                    { "piece_cookingstation", FefJobs.Kind.Cook }, { "Pickable_Carrot", FefJobs.Kind.Crop },
                    { "Deer", FefJobs.Kind.Game }, { "Wood", FefJobs.Kind.Item }, { "Player_tombstone", FefJobs.Kind.None },
                };
                foreach (var kv in kinds)
                {
                    // Prefabs this game build does not have are logged and skipped, so the kind
                    // table can list names that may be absent.
                    if (ZNetScene.instance.GetPrefab(kv.Key) == null) { Log("  (" + kv.Key + " not in this game)"); continue; }
                    // The lookup goes by the stable hash of the prefab name, not by the name
                    // string itself.
                    var got = FefJobs.KindOf(kv.Key.GetStableHashCode());
                    Log("  " + kv.Key + " -> " + got);
                    E(got == kv.Value, kv.Key + " should be " + kv.Value + ", is " + got);
                }
                // Carrots must map to the sapling_carrot piece, which the base run later looks for
                // around the harvested crop.
                E(FefJobs.SaplingFor("Pickable_Carrot")?.name == "sapling_carrot", "carrots don't replant as sapling_carrot");
            }, 0.1f);

            // === farm run: a barbarian with an axe, who picks things up === //

            FefHireling farmer = null;
            Container chest = null;
            GameObject berry = null, bush = null, stone = null, tree = null;
            yield return Step("v142 farm: a barbarian (stone axe), a chest, a berry bush, a bush, a tree, stones, loose wood", () =>
            {
                work.y = ZoneSystem.instance.GetGroundHeight(work);
                int cleared = 0;
                // Loose items within 30 m of the work spot are removed first so that the later
                // counts measure only what the farmer picks up. Ownership is claimed before each
                // network destroy, as everywhere else in this file.
                foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    if (it == null || (it.transform.position - work).magnitude > 30f) continue;
                    var v = it.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); cleared++; }
                }
                Log("  swept " + cleared + " loose items off the test area");
                // Spawning goes through the fef command line, and success is recognised only by
                // "joins you" appearing in the reply.
                var r = Fef("companion spawn male Human Barbarian", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);

                // Things to pick up.
                var c = Place(placed, "piece_chest_wood", work + new Vector3(0f, 0f, 3f), Log);
                chest = c != null ? c.GetComponent<Container>() : null;
                E(chest != null, "no chest");
                berry = Place(placed, "RaspberryBush", work + new Vector3(4f, 0f, 6f), Log);
                bush = Place(placed, "Bush01", work + new Vector3(-4f, 0f, 6f), Log);
                stone = Place(placed, "Pickable_Stone", work + new Vector3(2f, 0f, 8f), Log);
                Place(placed, "Pickable_Flint", work + new Vector3(-2f, 0f, 8f), Log);
                // The small beech is placed when it exists; otherwise the full Beech1 goes at the
                // same spot.
                tree = Place(placed, "Beech_small1", work + new Vector3(0f, 0f, 10f), Log) ?? Place(placed, "Beech1", work + new Vector3(0f, 0f, 10f), Log);
                // The three Wood drops are spread one metre apart along x at z = 5. Their 0.5
                // height is overwritten by Place.
                for (int i = 0; i < 3; i++) Place(placed, "Wood", work + new Vector3(1f + i, 0.5f, 5f), Log);
            }, 2f);
            yield return Step("v142 farm: order it to farm around the chest (12 m)", () =>
            {
                // After the clean slate the nearest companion is the barbarian that was just
                // spawned.
                farmer = FefHire.Mine(player).OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
                E(farmer != null, "no companion");
                E(farmer.Worker != null, "the companion has no worker");
                // The job is edited on a copy, then saved and followed by Restart so the worker
                // starts over with the new settings. The chest is identified by its ZDO uid split
                // into UserID and ID. FollowWhenDone is false so the companion stays at work for
                // the whole sampling window.
                var cfg = farmer.Job.Copy();
                var cuid = chest.GetComponent<ZNetView>().GetZDO().m_uid;
                cfg.Job = HireJob.Farm; cfg.HasChest = true; cfg.ChestUser = cuid.UserID; cfg.ChestId = cuid.ID;
                cfg.ChestPos = chest.transform.position; cfg.Range = 12f; cfg.Hunt = false; cfg.FollowWhenDone = false;
                farmer.SaveJob(cfg);
                farmer.Worker.Restart();
                Log("  " + farmer.Name + ": " + farmer.Worker.ToolsText());
                E(farmer.Working, "not working after the order");
            }, 15f);
            for (int i = 1; i <= 7; i++)
            {
                int n = i;
                yield return Step("v142 farm: at work (" + (n * 5) + " s)", () =>
                {
                    // These progress steps only log; the checks come after the photo, about 35 s
                    // of work later (seven steps of 5 s).
                    Log("  status: " + farmer.Worker.Status + " [" + farmer.Worker.TaskKind + "], swings " + farmer.Worker.Swings
                        + ", picked " + farmer.Worker.Picked + ", deposited " + farmer.Worker.Deposited + ", unreachable " + farmer.Worker.Unreachable
                        + ", pack " + farmer.Hum.GetInventory().NrOfItems() + ", nav: " + farmer.Nav.Mode + " / " + farmer.Nav.LastNote
                        + ", at " + farmer.transform.position.ToString("0.0"));
                }, 5f);
            }
            yield return Step("v142 farm: photo", () => FefPhoto.Take(player), 1f);
            yield return Step("v142 farm: results", () =>
            {
                var w = farmer.Worker;
                Log("  status: " + w.Status + ", waiting " + w.Waiting + ", swings " + w.Swings + ", picked " + w.Picked + ", deposited " + w.Deposited);
                Log("  chest: stone " + Count(chest, "Stone") + ", flint " + Count(chest, "Flint") + ", wood " + Count(chest, "Wood")
                    + ", raspberries " + Count(chest, "Raspberry"));
                Log("  berry bush " + (Alive(berry) ? "standing" : "GONE") + ", bush " + (Alive(bush) ? "standing" : "cleared")
                    + ", tree " + (Alive(tree) ? "standing" : "down") + ", stone " + (Alive(stone) && !stone.GetComponent<Pickable>().m_picked ? "there" : "picked"));
                // A null berry or bush means that prefab was missing, which waives the check. The
                // berry bush must survive because berries are picked, not chopped, while the plain
                // bush must be cleared.
                E(berry == null || Alive(berry), "it destroyed the berry bush");
                E(w.Picked > 0, "it picked nothing up");
                E(w.Swings > 0, "it never swung its axe");
                E(w.Deposited > 0, "nothing went into the chest");
                // Any one of stone, flint or wood in the chest is enough to pass.
                E(Count(chest, "Stone") + Count(chest, "Flint") + Count(chest, "Wood") > 0, "the chest has none of the stone, flint or wood");
                E(bush == null || !Alive(bush), "the bush wasn't cleared");
            }, 0.1f);

            // === base run: fireman + kiln tender + crops === //

            Container store = null;
            GameObject fire = null, kiln = null, crop = null;
            Vector3 cropAt2 = Vector3.zero;
            yield return Step("v142 base: a fire with no fuel, a kiln, wood and fine wood in a chest, a ripe carrot", () =>
            {
                var at = work + new Vector3(-8f, 0f, -4f);
                var sc = Place(placed, "piece_chest_wood", at, Log);
                store = sc != null ? sc.GetComponent<Container>() : null;
                E(store != null, "no store chest");
                // The store chest gets 40 Wood, 10 FineWood and 5 CarrotSeeds. The final check
                // expects all 10 FineWood still there, because only plain wood may go to the kiln.
                store.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 40);
                store.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 10);
                store.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), 5);
                fire = Place(placed, "fire_pit", at + new Vector3(4f, 0f, 0f), Log);
                kiln = Place(placed, "charcoal_kiln", at + new Vector3(-4f, 0f, 0f), Log);
                // The carrot goes on the ground at the field point. cropAt2 keeps that spot for
                // the sapling search afterwards.
                cropAt2 = field; cropAt2.y = ZoneSystem.instance.GetGroundHeight(cropAt2);
                crop = Place(placed, "Pickable_Carrot", cropAt2, Log);
            }, 1f);
            yield return Step("v142 base: empty the fire, give the farmer the base job", () =>
            {
                var fzdo = fire.GetComponent<ZNetView>();
                // Fuel is set to zero through the fire's ZDO after claiming ownership, so a later
                // fuel above 1 can only come from the companion feeding it.
                fzdo.ClaimOwnership();
                fzdo.GetZDO().Set(ZDOVars.s_fuel, 0f);
                var cfg = farmer.Job.Copy();
                var cuid = store.GetComponent<ZNetView>().GetZDO().m_uid;
                cfg.Job = HireJob.Base; cfg.HasChest = true; cfg.ChestUser = cuid.UserID; cfg.ChestId = cuid.ID;
                // A 20 m range covers the store chest, the fire 4 m away, the kiln and the carrot
                // in the field. WoodReserve and the Coal stock pair are the settings the base job
                // works by.
                cfg.ChestPos = store.transform.position; cfg.Range = 20f; cfg.WoodReserve = 5;
                cfg.Stock["Coal"] = new Vector2Int(5, 20);
                farmer.SaveJob(cfg);
                farmer.Worker.Restart();
                Log("  fine wood in the chest: " + Count(store, "FineWood"));
            }, 20f);
            for (int i = 1; i <= 8; i++)
            {
                int n = i;
                yield return Step("v142 base: at work (" + (n * 5) + " s)", () =>
                {
                    Log("  status: " + farmer.Worker.Status + " [" + farmer.Worker.TaskKind + "], fed " + farmer.Worker.Fed
                        + ", replanted " + farmer.Worker.Replanted + ", unreachable " + farmer.Worker.Unreachable
                        + ", nav: " + farmer.Nav.Mode + " / " + farmer.Nav.LastNote + ", at " + farmer.transform.position.ToString("0.0"));
                }, 5f);
            }
            yield return Step("v142 base: results", () =>
            {
                var w = farmer.Worker;
                float fuel = fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
                var smelter = kiln != null ? kiln.GetComponent<Smelter>() : null;
                // -1 stands for "no kiln" when the charcoal_kiln prefab could not be placed.
                int queue = smelter != null ? smelter.GetQueueSize() : -1;
                Log("  status: " + w.Status + ", fed " + w.Fed + ", fire fuel " + fuel.ToString("0.0") + ", kiln queue " + queue
                    + ", wood " + Count(store, "Wood") + ", fine wood " + Count(store, "FineWood") + ", replanted " + w.Replanted);
                var around = new List<Piece>();
                Piece.GetAllPiecesInRadius(cropAt2, 0.5f, around);
                // Names are matched by prefix because instantiated objects carry a suffix after
                // the prefab name.
                bool sapling = around.Any(p => p != null && p.name.StartsWith("sapling_carrot"));
                Log("  carrot " + (Alive(crop) && !crop.GetComponent<Pickable>().m_picked ? "still there" : "harvested")
                    + ", sapling back: " + sapling);
                E(fuel > 1f, "the fire wasn't fuelled");
                // The kiln counts as worked if wood is queued in it or coal has already reached
                // the store chest.
                E(queue > 0 || Count(store, "Coal") > 0, "nothing went into the kiln");
                E(Count(store, "FineWood") == 10, "fine wood was taken (the kiln gets plain wood only)");
                E(!Alive(crop) || crop.GetComponent<Pickable>().m_picked, "the ripe carrot wasn't harvested");
                // Either the worker's Replanted counter or a sapling found at the carrot spot
                // proves the carrot was replanted.
                E(w.Replanted > 0 | sapling, "the carrot wasn't replanted");
            }, 0.1f);

            // === help up: another companion, who is not downed === //

            FefHireling helper = null;
            yield return Step("v142 help up: a second companion; the farmer goes down", () =>
            {
                var fcfg = farmer.Job.Copy();
                fcfg.Job = HireJob.Follow;
                farmer.SaveJob(fcfg); // so it doesn't get up and work while it lies there
                var r = Fef("companion spawn female Human Cleric", Log);
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 3f);
            yield return Step("v142 help up: the farmer is down", () =>
            {
                // The helper is the companion nearest the player other than the farmer, which
                // after this setup means the newly spawned cleric.
                helper = FefHire.Mine(player).Where(x => x != farmer).OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
                E(helper != null, "no second companion");
                // The farmer is put 5 m to the helper's right so the rescue stays within easy
                // reach, and only then is it knocked down.
                farmer.TeleportTo(helper.transform.position + helper.transform.right * 5f);
                E(farmer.GoDown(), "couldn't put the farmer down");
            }, 9f);
            yield return Step("v142 help up: the other companion helped them up", () =>
            {
                Log("  farmer downed " + farmer.Downed + ", rescues by " + helper.Name + ": " + helper.Worker.Rescues);
                E(!farmer.Downed, "the downed companion is still down");
                // A rescue counted on either worker passes, since the shown code does not fix
                // which one records it.
                E(helper.Worker.Rescues > 0 || farmer.Worker.Rescues > 0, "nobody helped them up");
            }, 0.1f);

            // === the DM window, and a photo of it === //

            yield return Step("v142 DM window: opens with F9's toggle", () =>
            {
                // The window's hotkey setting must exist and be bound to F9 before the window is
                // opened with Toggle.
                E(FefDmWindow.Key != null && FefDmWindow.Key.Value.MainKey == KeyCode.F9, "the DM window key isn't F9");
                FefDmWindow.Toggle();
                E(FefDmWindow.Visible, "the DM window didn't open");
            }, 1f);
            // The screenshot goes under the BepInEx config folder, in the campaign's photos
            // subfolder, as dm_window.png.
            yield return Step("v142 DM window: photo", () => UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(Paths.ConfigPath, "FEF" + "Campaign", "photos", "dm_window.png")), 1.5f);
            yield return Step("v142 DM window: buttons run fef commands (heal me)", () =>
            {
                // Dropping to half health first means only the "heal me" run can bring health back
                // to within 1 point of the maximum.
                player.SetHealth(player.GetMaxHealth() * 0.5f);
                FefDmWindow.Run("heal me");
                Log("  ran: " + FefDmWindow.LastRun + ", health " + player.GetHealth().ToString("0") + "/" + player.GetMaxHealth().ToString("0"));
                E(player.GetHealth() >= player.GetMaxHealth() - 1f, "fef heal didn't heal");
                // The second Toggle must close the window, so the open and close calls have to
                // stay paired.
                FefDmWindow.Toggle();
                E(!FefDmWindow.Visible, "the DM window didn't close");
                // And the buttons advertise real commands: list a command that exists.
                E(FefAdmin.Cmds.Any(c => c.Words.Length == 1 && c.Words[0] == "revive"), "no fef revive command");
            }, 0.5f);
            yield return Step("v142 cleanup", () =>
            {
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // Networked objects are destroyed through ZNetView after claiming ownership, and
                // anything without a valid view is destroyed locally.
                foreach (var go in placed)
                {
                    if (go == null) continue;
                    var v = go.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); }
                    else UnityEngine.Object.Destroy(go);
                }
                // The carrot the worker put back.
                var around = new List<Piece>();
                // The sapling the worker planted was never in placed, so it is found again within
                // 0.5 m of the carrot spot and destroyed here.
                Piece.GetAllPiecesInRadius(cropAt2, 0.5f, around);
                foreach (var p in around)
                {
                    if (p == null || !p.name.StartsWith("sapling_carrot")) continue;
                    if (p.GetComponent<ZNetView>() is ZNetView v && v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); }
                }
                Race.Set(player, race0);
                // The clock is set back to noon before debug time is switched off.
                EnvMan.instance.m_debugTime = 0.5f;
                EnvMan.instance.m_debugTimeOfDay = false;
            }, 1f);
        }

        // === perf run === //

        public static IEnumerator RunPerf(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The same coroutine wrapper as Run, here over the perf steps.
            foreach (var s in PerfSteps(player, Step, Log)) yield return s;
        }

        /// <summary>
        /// Uses the same field point as the acceptance run and sets the clock to noon for the perf
        /// samples.
        /// </summary>
        private static IEnumerable<object> PerfSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var field = new Vector3(-21f, 0f, -10f);

            yield return Step("perf: to the field, daylight", () =>
            {
                field.y = ZoneSystem.instance.GetGroundHeight(field);
                player.TeleportTo(field + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }, 10f);
            yield return Step("perf: idle in the open (40 s)", () =>
            {
                // Method names are registered with FefPerf as deep targets, fully qualified with
                // the FairyRace namespace, and each is added only if it is not there yet.
                foreach (var m in new[] { "FefStory.Tick", "FefCombatRunner.Ensure", "FefServerCheck.ServerTick", "FefRealmLogin.Tick",
                    "FefV135Extra.Tick", "FefWild.Tick", "FefV136Story.Tick", "FefLife2.Tick", "FefV136Companion.Tick", "FefMounted.Tick",
                    "FefV136Loot.Tick", "FefV137.Tick", "FefTrollRegen.Tick", "FefCalendar.Tick", "FefCartographer.Tick", "FefHotbar.PlaceNewAbilities",
                    "FefHotbar.Available", "FefCompanionWorker.Drive", "FefCompanionWorker.Tick", "FefJobs.Scan" })
                { var name = "FairyRace." + m; if (!FefPerf.DeepTargets.Contains(name)) FefPerf.DeepTargets.Add(name); }
                // FefPerf.Start gets a 40 s window and a label, and its reply is logged. The step
                // itself gets 46, more than that window.
                Log("  " + FefPerf.Start(40f, "idle138"));
            }, 46f);
            // Two companions near the player, one of them at work around a chest.
            yield return Step("perf: two companions at work", () =>
            {
                // Companions from any earlier run are dismissed so that exactly the two spawned
                // next are measured.
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                Fef("companion spawn male Dwarf Fighter", Log);
                Fef("companion spawn female Human Cleric", Log);
                var chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                var at = player.transform.position + player.transform.forward * 4f;
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // This chest is made directly instead of through Place, so it is neither
                // ground-checked for a missing prefab nor in any placed list. s_perfChest is what
                // lets cleanup find it.
                var chestGo = UnityEngine.Object.Instantiate(chestPrefab, at, Quaternion.identity);
                s_perfChest = chestGo;
                // Only one companion, the one with the largest Id.ID, gets the base job around the
                // chest with a 30 m range. The other keeps its default job.
                var w = FefHire.Mine(player).OrderByDescending(x => x.Id.ID).FirstOrDefault();
                if (w != null)
                {
                    var cfg = w.Job.Copy();
                    var cuid = chestGo.GetComponent<ZNetView>().GetZDO().m_uid;
                    cfg.Job = HireJob.Base; cfg.HasChest = true; cfg.ChestUser = cuid.UserID; cfg.ChestId = cuid.ID; cfg.ChestPos = at; cfg.Range = 30f;
                    w.SaveJob(cfg);
                    w.Worker.Restart();
                }
            }, 4f);
            yield return Step("perf: companions following, fighting-ready (40 s)", () =>
            {
                Log("  " + FefPerf.Start(40f, "companions138"));
            }, 46f);
            // Into a place with townsfolk.
            string town = null;
            yield return Step("perf: into a Realm Forge place", () =>
            {
                var c = FefRealmPlus.Campaign;
                // The campaign hub is used when one is set. Otherwise the realm record with the
                // highest Level is chosen, and if there are no records the town stays null and no
                // realm is opened.
                town = c != null && !string.IsNullOrEmpty(c.Hub)
                    ? c.Hub
                    : FefRealm.Records.OrderByDescending(r => r.Level).Select(r => r.Key).FirstOrDefault();
                Log("  place: " + town);
                if (town != null) Fef("realm open " + town, Log);
            }, 14f);
            yield return Step("perf: in the place with townsfolk (40 s)", () =>
            {
                Log("  " + FefPerf.Start(40f, "town138"));
            }, 46f);
            yield return Step("perf: cleanup", () =>
            {
                foreach (var h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                // "realm leave" is sent even when no realm was opened, and its reply is only
                // logged.
                Fef("realm leave", Log);
                if (s_perfChest != null)
                {
                    var v = s_perfChest.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); }
                }
                // Debug time is switched off, while m_debugTime keeps its noon value.
                EnvMan.instance.m_debugTimeOfDay = false;
            }, 6f);
        }
    }
}
