/*
 * Three self-test scopes, each a static class whose Run coroutine carries a FefScope attribute and
 * yields a fixed series of Step calls; each call gets a label, an action that throws on a failed
 * check, and a float. Steps share state only through locals that the lambdas capture, so later
 * steps depend on earlier ones having run in order. The first scope shifts the game-clock day and
 * calls the wage tick by hand, to show that a down or waiting companion is not paid. The second
 * plants probe files in temporary folders to check where bundles are found. The third dirties the
 * test character, runs FefScopeReset.Reset and checks what came back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace FairyRace
{
    // v557: a companion that is down or waiting at its trader does not take wages (FefHire.WageTick, the remembered
    // down/waiting state). Runs as a scope because wages are a function of the day: the game-clock day is shifted, the wage
    // tick runs by hand, and short day offsets need no wall-clock waiting.
    public static class FefSelfTest557
    {
        /// <summary>
        /// A failed check becomes an exception out of the step's action, carrying the text that
        /// says what was wrong.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Sets FefHire's private static s_nextWage field to 0 through reflection before each
        /// WageTick call, so every tick in the test starts from the same value of that field.
        /// </summary>
        static void Tick(Player p)
        {
            AccessTools.Field(typeof(FefHire), "s_nextWage").SetValue(null, 0f);
            FefHire.WageTick(p);
        }

        /// <summary>
        /// This coroutine is a chain of steps: a clean start and one spawned companion, then a
        /// normal day, down, waiting, an out-of-sight roster entry, the roster string format,
        /// rejoin, and a clean-up.
        /// </summary>
        [FefScope("hirewage", "v557", Doc = "no wage, warning or quit while a companion is down or waiting at its trader; remembered in the roster (old saves load as not away); list text says waiting; rejoin makes the first wage due next day")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Set in the second step and used by every step after it, so the steps only make sense
            // in this order.
            FefHireling h = null;
            // Taken before any coins are added; the clean-up spends whatever is above it. For
            // example, a start of 50 plus 200 added, minus three wages of 10, leaves 220, so 170
            // is spent.
            int coinsAtStart = 0;
            // The id of a roster entry that has no companion object in the world, used to test the
            // out-of-sight case.
            string fakeId = "424242:99999";

            // Puts the day offset back to 0, makes every companion quit and empties the roster,
            // then spawns one companion through the admin command; the reply must contain "joins
            // you".
            yield return Step("v557 clean slate", () =>
            {
                FefHire.DayOffset = 0;
                foreach (var c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                coinsAtStart = FenringTalk.CountCoins(player);
                var spawn = FefAdmin.RunForTest("companion spawn male Dwarf Fighter").Trim();
                E(spawn.Contains("joins you"), "spawn failed: " + spawn);
            }, 2.5f);

            yield return Step("v557 a normal day charges the wage once", () =>
            {
                // Takes the companion nearest the player as the one under test.
                h = FefHire.Mine(player).OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
                E(h != null, "no companion nearby");
                // Gives the player enough coins that a missing charge can only mean the wage was
                // skipped.
                player.GetInventory().AddItem("Coins", 200, 1, 0, 0, "");
                int coins0 = FenringTalk.CountCoins(player);
                // Moving the offset forward one day makes the tick due. With 250 coins and a wage
                // of 10, the first tick leaves 240, and the second tick on the same day must still
                // leave 240.
                FefHire.DayOffset++; Tick(player);
                int paid1 = coins0 - FenringTalk.CountCoins(player);
                E(paid1 == FefHire.Wage.Value, "day 1 took " + paid1 + " instead of one wage");
                Tick(player);
                E(coins0 - FenringTalk.CountCoins(player) == FefHire.Wage.Value, "a second tick on the same day took another wage");
                // After a normal day the roster entry records today as paid and is not marked
                // away.
                var e0 = FefHire.Roster(player)[0];
                E(e0.PaidDay == FefHire.Day() && e0.Away == 0, "entry after a normal day: paid " + e0.PaidDay + " away " + e0.Away);
            }, 0.2f);

            yield return Step("v557 down: no wage, no warning, state remembered", () =>
            {
                // GoDown must report success and leave the companion Downed before the tick is
                // tried.
                E(h.GoDown() && h.Downed, "could not put it down");
                int coins0 = FenringTalk.CountCoins(player);
                // One day later nothing is charged. The entry still moves PaidDay to today and
                // stays unwarned, so the skipped day counts as settled, and the entry records Away
                // 2 for down.
                FefHire.DayOffset++; Tick(player);
                E(FenringTalk.CountCoins(player) == coins0, "coins taken while down");
                var e = FefHire.Roster(player);
                E(e.Count == 1 && e[0].Away == 2, "down not remembered (away " + (e.Count > 0 ? e[0].Away : -1) + ")");
                E(e[0].PaidDay == FefHire.Day() && !e[0].Warned, "paid day " + e[0].PaidDay + " warned " + e[0].Warned);
            }, 0.2f);

            yield return Step("v557 gave up: two days, no wage, still listed, not quit", () =>
            {
                // Giving up must leave the companion Waiting and no longer Downed; the roster then
                // records Away 1.
                h.GiveUp();
                E(h.Waiting && !h.Downed, "give-up did not leave it waiting");
                int coins0 = FenringTalk.CountCoins(player);
                // Two days pass at once. Still no coins are taken, the entry stays in the roster,
                // and the companion's view stays valid, so it was not made to quit.
                FefHire.DayOffset += 2; Tick(player);
                E(FenringTalk.CountCoins(player) == coins0, "coins taken while waiting at its trader");
                var e = FefHire.Roster(player);
                E(e.Count == 1, "entry gone from the roster (quit?)");
                E(e[0].Away == 1 && e[0].PaidDay == FefHire.Day() && !e[0].Warned, "away " + e[0].Away + " paid " + e[0].PaidDay + " warned " + e[0].Warned);
                E(h != null && h.View != null && h.View.IsValid(), "the companion was removed");
                var text = FefHire.ListText(player);
                // Newlines become " / " so the whole list fits on one log line.
                Log("  " + text.Replace("\n", " / "));
                E(text.Contains("waiting at their trader"), "list does not say waiting: " + text);
            }, 0.2f);

            yield return Step("v557 not visible: remembered state kept and listed", () =>
            {
                var r = FefHire.Roster(player);
                // A fake entry three days behind and waiting. With Day() at 7, PaidDay is 4; after
                // the tick it must read 7 and no coins may be taken, even though no companion
                // object exists for it.
                r.Add(new FefHire.RosterEntry { Id = fakeId, Name = "Far Away Test", PaidDay = FefHire.Day() - 3, Away = 1 });
                FefHire.SaveRoster(player, r);
                int coins0 = FenringTalk.CountCoins(player);
                Tick(player);
                E(FenringTalk.CountCoins(player) == coins0, "coins taken for a companion waiting out of sight");
                var e = FefHire.Roster(player).FirstOrDefault(x => x.Id == fakeId);
                E(e != null && e.Away == 1 && e.PaidDay == FefHire.Day(), "fake entry: " + (e == null ? "gone" : "away " + e.Away + " paid " + e.PaidDay));
                var text = FefHire.ListText(player);
                E(text.Contains("Far Away Test") && text.Contains("waiting at their trader - take them back there for free"), "list text: " + text);
                // The change that counts is the one written back through SaveRoster, because
                // ListText reads the saved roster.
                e.Away = 2; { var r2 = FefHire.Roster(player); r2.First(x => x.Id == fakeId).Away = 2; FefHire.SaveRoster(player, r2); }
                text = FefHire.ListText(player);
                // Away 2 lists as "- down", Away 1 as waiting at the trader, and Away 0 as plain
                // "- far away".
                E(text.Contains("Far Away Test - down"), "down text missing: " + text);
                var r3 = FefHire.Roster(player);
                r3.First(x => x.Id == fakeId).Away = 0;
                FefHire.SaveRoster(player, r3);
                E(FefHire.ListText(player).Contains("Far Away Test - far away"), "plain far away text missing");
                // leave the real roster as it was
                var r4 = FefHire.Roster(player); r4.RemoveAll(x => x.Id == fakeId); FefHire.SaveRoster(player, r4);
            }, 0.2f);

            // Checks loading of both roster string layouts; the real roster is kept in `saved` and
            // written back at the end.
            yield return Step("v557 roster string: old format loads not away, new format round-trips", () =>
            {
                var saved = FefHire.Roster(player);
                // A raw roster string in the old layout, with entries split by ';' and fields by
                // ','. The checks show how it loads: underscores in names become spaces, the third
                // field is PaidDay, a fourth field of 1 sets Warned, and a missing away field
                // loads as 0.
                CD.Set(player, "fef_hirelings", "424242:1,Old_Timer,5,1;424242:2,No_Flag,6");
                var old = FefHire.Roster(player);
                E(old.Count == 2 && old[0].Away == 0 && old[1].Away == 0,
                    "old format: away flags " + string.Join("/", old.Select(x => x.Away)));
                E(old[0].Warned && old[0].PaidDay == 5 && old[0].Name == "Old Timer", "old format fields changed");
                // Setting Away on one entry and saving must survive a reload, so the new layout
                // carries Away.
                old[1].Away = 2;
                FefHire.SaveRoster(player, old);
                var back = FefHire.Roster(player);
                E(back.Count == 2 && back[0].Away == 0 && back[1].Away == 2, "round trip lost Away");
                // Writes back the roster read at the start of this step; it must again hold the
                // one real companion.
                FefHire.SaveRoster(player, saved);
                E(FefHire.Roster(player).Count == 1, "roster not restored");
            }, 0.1f);

            yield return Step("v557 rejoin: first wage due next day", () =>
            {
                // After Rejoin the entry must be back, not away, unwarned, with PaidDay at least
                // today. A tick the same day takes nothing and the next day takes exactly one
                // wage.
                h.Rejoin(player);
                var e = FefHire.Roster(player)[0];
                E(e.Away == 0 && e.PaidDay >= FefHire.Day() && !e.Warned,
                    "after rejoin: away " + e.Away + " paid " + e.PaidDay + " today " + FefHire.Day());
                int coins0 = FenringTalk.CountCoins(player);
                Tick(player);
                E(FenringTalk.CountCoins(player) == coins0, "wage taken the day it rejoined");
                FefHire.DayOffset++; Tick(player);
                E(coins0 - FenringTalk.CountCoins(player) == FefHire.Wage.Value, "next day took " + (coins0 - FenringTalk.CountCoins(player)) + " instead of exactly one wage");
            }, 0.2f);

            yield return Step("v557 clean up", () =>
            {
                // Resets the day offset and empties the roster. It spends only the coins gained
                // since the start; when wages leave the total below the start, nothing is added
                // back.
                FefHire.DayOffset = 0;
                foreach (var c in FefHire.Mine(player).ToList()) c.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                int got = FenringTalk.CountCoins(player) - coinsAtStart;
                if (got > 0) FenringTalk.SpendCoins(player, got);
                E(FefHire.Roster(player).Count == 0, "roster not empty");
            }, 0.2f);
        }
    }

    // v559: bundles may ship loose beside the dll. Lookup order dev > loose > embedded, the index knows
    // which names can ship loose, and no bundle goes missing between the two layouts.
    public static class FefSelfTest559
    {
        /// <summary>
        /// The same throwing check as in the other scope, kept as a separate copy in this class.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("loosebundles", "v559", Doc = "bundles may ship loose beside the dll: every index bundle has a source, lookup order dev > loose > embedded, none missing")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Locate answers "dev", "loose", "embedded" or null. Every name listed in the index
            // must resolve to one of the first three.
            yield return Step("v559 every bundle in the index reports a source", () =>
            {
                var idx = FefBundles.Index;
                E(idx.Source != null, "the index (fefbundles.txt) has no source: not dev, not loose, not embedded");
                E(idx.Size.Count > 0, "the index lists no bundle");
                var missing = new List<string>();
                foreach (var name in idx.Size.Keys)
                {
                    var src = FefBundles.Locate(name);
                    Log("  " + name + ": " + (src ?? "none"));
                    // the test bundle is left out; any other name the index lists must resolve to some source
                    if (src == null && name != "feftest") missing.Add(name);
                }
                Log("  index source: " + idx.Source + "; loose folder " + (FefBundles.LooseDir ?? "?"));
                E(missing.Count == 0, "no dev, loose or embedded copy for: " + string.Join(", ", missing));
            }, 0.1f);

            yield return Step("v559 the lookup order is dev, loose, embedded", () =>
            {
                // A unique temporary folder, named with eight hex characters of a new GUID, so
                // repeat runs don't collide.
                var tmp = Path.Combine(Path.GetTempPath(), "fef559-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                const string probe = "fefzz559test"; // a name nobody ships
                // Worked out before the try so that the finally block can delete the dev probe
                // file whatever happens.
                var devPath = FefBundles.DevPath(probe);
                // The override and whether the dev folder existed are saved so the finally block
                // can restore the first and only remove a dev folder this step created.
                var savedOverride = FefBundles.LooseDirOverride;
                bool hadDevDir = Directory.Exists(FefBundles.DevDir);
                try
                {
                    Directory.CreateDirectory(tmp);
                    FefBundles.LooseDirOverride = tmp; // keeps the probe files out of the real game folder
                    // With the override pointing at the empty temporary folder, the probe name
                    // must be found nowhere.
                    E(FefBundles.LoosePath(probe) == null && FefBundles.Locate(probe) == null, "a name nobody ships was found");
                    E(!FefBundles.Available(probe), "Available is true for a name nobody ships");
                    // 1) the bundles subfolder
                    Directory.CreateDirectory(Path.Combine(tmp, "bundles"));
                    // A one-byte file in the bundles subfolder. ShippedLength then reports 1,
                    // which shows which copy was picked.
                    File.WriteAllText(Path.Combine(Path.Combine(tmp, "bundles"), probe), "x");
                    E(FefBundles.Locate(probe) == "loose", "a file in the bundles subfolder is not seen as loose");
                    E(FefBundles.Available(probe), "Available misses a loose file");
                    E(FefBundles.ShippedLength(probe) == 1, "ShippedLength of the loose file is not 1");
                    // 2) the file beside the dll wins over the bundles subfolder
                    File.WriteAllText(Path.Combine(tmp, probe), "yy");
                    E(FefBundles.LoosePath(probe) == Path.Combine(tmp, probe), "the file beside the dll does not win over the bundles subfolder");
                    E(FefBundles.ShippedLength(probe) == 2, "ShippedLength does not follow the file beside the dll");
                    // 3) the dev copy wins over both
                    Directory.CreateDirectory(FefBundles.DevDir);
                    // A dev copy beats both loose files; once it is deleted, Locate must answer
                    // "loose" again.
                    File.WriteAllText(devPath, "z");
                    E(FefBundles.Locate(probe) == "dev", "a dev copy does not win over a loose file");
                    File.Delete(devPath);
                    E(FefBundles.Locate(probe) == "loose", "without the dev copy the loose file is not back");
                    // 4) with nothing loose, a name that ships embedded still comes from the embedded resource
                    string embedded = FefBundles.Known.FirstOrDefault(n =>
                        FefBundles.Embedded(n) && !File.Exists(FefBundles.DevPath(n)));
                    // Returning from the lambda ends the step without a failure; the finally block
                    // still restores the override and clears the temporary files.
                    if (embedded == null) { Log("  no embedded bundle in this build (loose layout): embedded step skipped"); return; }
                    string empty = Path.Combine(tmp, "empty");
                    Directory.CreateDirectory(empty);
                    // Points the loose lookup at an empty folder, so the only copy left is the
                    // embedded one.
                    FefBundles.LooseDirOverride = empty;
                    E(FefBundles.Locate(embedded) == "embedded", embedded + " should come from the embedded resource with nothing loose, got " + FefBundles.Locate(embedded));
                    // A file of the same name in the loose folder must then take over from the
                    // embedded resource.
                    File.WriteAllText(Path.Combine(empty, embedded), "q");
                    E(FefBundles.Locate(embedded) == "loose", "a loose " + embedded + " does not win over the embedded one");
                    Log("  " + embedded + ": embedded, then loose when a file is beside the dll");
                }
                finally
                {
                    // Runs even when a check throws. The deletions sit in their own try blocks so
                    // a failed delete does not replace the step's exception.
                    FefBundles.LooseDirOverride = savedOverride;
                    try
                    {
                        if (File.Exists(devPath)) File.Delete(devPath);
                        // The dev folder is removed only if it was absent before this step and is
                        // empty now.
                        if (!hadDevDir && Directory.Exists(FefBundles.DevDir) && !Directory.EnumerateFileSystemEntries(FefBundles.DevDir).Any()) Directory.Delete(FefBundles.DevDir);
                    }
                    catch { }
                    try { Directory.Delete(tmp, true); } catch { }
                }
            }, 0.1f);

            yield return Step("v559 no shipped bundle is missing (embedded or loose)", () =>
            {
                var missing = new List<string>();
                foreach (var name in FefBundles.Known)
                {
                    if (name == "feftest") continue;
                    // A ShippedLength of 0 or more counts as shipped, as does a dev copy; the test
                    // bundle is skipped.
                    bool got = FefBundles.ShippedLength(name) >= 0 || File.Exists(FefBundles.DevPath(name));
                    if (!got) missing.Add(name);
                }
                // Each name that LooseNames reports must also be found by LoosePath.
                foreach (var loose in FefBundles.LooseNames())
                    E(FefBundles.LoosePath(loose) != null, "LooseNames lists " + loose + " but LoosePath cannot find it");
                Log("  loose files seen: " + FefBundles.LooseNames().Length + "; embedded names: " + FefBundles.Known.Count(FefBundles.Embedded));
                E(missing.Count == 0, "no shipped copy (embedded or loose) of: " + string.Join(", ", missing));
            }, 0.1f);
        }
    }

    // The clean slate before a scope (v298). FefScopeReset puts the desk back as close as it can to the round-start snapshot;
    // this scope dirties a character the way the earlier scopes do, runs the reset on it, and checks what came back: the race,
    // the class, a stray custom data key, the scale, Fly and Invisibility, status effects, leftover items, the creature the
    // scope left around, and the clean-up's promise - no windows open, nothing left running, under a second.
    public static class FefSelfTestCleanSlate
    {
        /// <summary>
        /// The custom data key written while dirtying, which the reset must remove.
        /// </summary>
        const string Probe = "fef_cleanslate_probe";
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Places a prefab from ZNetScene dist metres ahead of the player, 0.5 above ground height.
        /// It throws when the scene or the prefab is missing.
        /// </summary>
        static Character Spawn(Player p, string prefab, float dist)
        {
            GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null) throw new Exception("no prefab " + prefab);
            Vector3 spot = p.transform.position + p.transform.forward * dist;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
            return Object.Instantiate(pf, spot, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>
        /// A creature counts as gone when the object is null (Unity's null test), has no view, or
        /// has a view that is no longer valid.
        /// </summary>
        static bool Gone(Character c) { return c == null || c.m_nview == null || !c.m_nview.IsValid(); }

        [FefScope("cleanslate", "v298", Doc = "the clean slate before every scope (FefScopeReset): a dirtied character is put back to the round-start snapshot; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Captured by the step lambdas below and filled in by the first step.
            string race0 = null, class0 = null, otherRace = null, otherClass = null;
            float scale0 = 1f;
            Character boar = null, neck = null;
            ItemDrop berry = null;
            FairyTraits ft = player.GetComponent<FairyTraits>();

            yield return Step("cleanslate: the round-start snapshot", () =>
            {
                // The check throws unless this is the test character.
                E(FefTestInventory.IsTestCharacter(), "not the test character - the reset only works on ClaudeTest");
                // Without a round snapshot, one is taken here and its returned text is logged, so
                // the reset has something to restore.
                if (!FefScopeReset.HasSnapshot) Log("  " + FefScopeReset.Snapshot(player) + " (no round snapshot: a manual run)");
                race0 = Race.Get(player); class0 = PlayerClass.Get(player);
                Transform v = player.transform.Find("Visual");
                // The scale is read from the Visual child's x scale, and is taken as 1 when that
                // child is missing.
                scale0 = v != null ? v.localScale.x : 1f;
                // Always picks a race and a class different from the current ones. Skyfolk becomes
                // Dwarf and anything else becomes Skyfolk; Druid becomes Wizard and anything else
                // becomes Druid.
                otherRace = race0 == "Skyfolk" ? "Dwarf" : "Skyfolk";
                otherClass = class0 == "Druid" ? "Wizard" : "Druid";
                Log("  start: race " + (race0 ?? "none") + ", class " + (class0 ?? "none") + ", scale " + scale0.ToString("0.00"));
            }, 0.1f);

            // Dirty it the way the earlier scopes leave it: a change of race and class, a custom data key, a changed scale
            yield return Step("cleanslate: dirty the character like earlier scopes do", () =>
            {
                // Race and class change in a step of their own, before the rest of the dirtying.
                Race.Set(player, otherRace);
                PlayerClass.Set(player, otherClass);
            }, 1.5f);
            yield return Step("cleanslate: dirty the rest like earlier scopes do", () =>
            {
                player.m_customData[Probe] = "1";
                RaceVisuals.ApplyScale(player, 1.35f);
                E(ft != null, "no FairyTraits");
                // Fly and Invisibility are both set to run 120 s past now, so they are still
                // active when checked. Invisibility's expiry is a private field set through
                // reflection.
                ft.DebugSetFlyUntil(Time.time + 120f);
                AccessTools.Field(typeof(FairyTraits), "_invisibleExpiresAt").SetValue(ft, Time.time + 120f);
                player.GetSEMan().AddStatusEffect("Wet".GetStableHashCode(), true);
                // Half health and an emptied stamina meter, which the reset must refill.
                player.SetHealth(player.GetMaxHealth() * 0.5f);
                player.UseStamina(player.GetMaxStamina()); // a spent-out stamina meter
                // a leftover item and an extra ground item, like a run does
                GameObject woodPf = ObjectDB.instance.GetItemPrefab("Wood");
                player.GetInventory().AddItem(woodPf, 5);
                GameObject berryPf = ObjectDB.instance.GetItemPrefab("Raspberry");
                // A ground stack of three berries, 3 m to the player's right and 1 m up.
                berry = Object.Instantiate(berryPf, player.transform.position + player.transform.right * 3f + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                berry.m_itemData.m_stack = 3;
                // two creatures left behind: one close, one further off
                boar = Spawn(player, "Boar", 25f);
                neck = Spawn(player, "Neck", 60f);
                // open a window and let the reset close it
                InventoryGui.instance.Show(null, 1);
            }, 1f);

            // Checks that the dirtying took hold, so a later pass proves the reset worked and not
            // that nothing changed.
            yield return Step("cleanslate: the character is dirty", () =>
            {
                E(Race.Get(player) == otherRace && PlayerClass.Get(player) == otherClass, "race/class didn't change");
                E(ft.FlyActive && ft.InvisibleActive, "Fly " + ft.FlyActive + ", Invisibility " + ft.InvisibleActive);
                E(player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode()), "not wet");
                E(player.GetInventory().CountItems("$item_wood", -1, true) >= 5, "no wood in the bag");
                E(!Gone(boar) && !Gone(neck) && berry != null, "the creatures or the dropped berries are missing");
                Log("  dirty: race " + otherRace + ", class " + otherClass + ", scale " + player.transform.Find("Visual").localScale.x.ToString("0.00") +
                    ", stamina " + player.GetStamina().ToString("0") + ", health " + player.GetHealth().ToString("0") + "/" + player.GetMaxHealth().ToString("0"));
            }, 0.1f);

            // The reset coroutine is yielded directly, not inside a Step; each of its lines is
            // logged indented.
            yield return FefScopeReset.Reset(player, l => Log("  " + l));

            yield return Step("cleanslate: one reset puts it all back", () =>
            {
                // A missing line becomes "" so the wording checks below fail with a message.
                var last = FefScopeReset.LastLine ?? "";
                E(Race.Get(player) == race0, "race " + Race.Get(player) + ", expected " + (race0 ?? "none"));
                E(PlayerClass.Get(player) == class0, "class " + PlayerClass.Get(player) + ", expected " + (class0 ?? "none"));
                E(!player.m_customData.ContainsKey(Probe), "the stray custom data key is still there");
                float s = player.transform.Find("Visual").localScale.x;
                // The scale must come back within 0.02 of the starting value.
                E(Mathf.Abs(s - scale0) < 0.02f, "scale " + s.ToString("0.00") + ", expected " + scale0.ToString("0.00"));
                E(!ft.FlyActive, "Fly still running");
                // Invisibility must be off both in FairyTraits and as a Cond.
                E(!ft.InvisibleActive && !FefCond.Has(player, Cond.Invisible), "still invisible");
                E(!player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode()), "still wet");
                E(player.GetInventory().CountItems("$item_wood", -1, true) == 0, "test-made wood still in the bag");
                E(berry == null || berry.m_nview == null || !berry.m_nview.IsValid(), "the dropped berries are still on the ground");
                E(Gone(boar) && Gone(neck), "a wild creature survived (boar gone " + Gone(boar) + ", neck gone " + Gone(neck) + ")");
                // the visible part: a scope must not inherit a spent-out stamina meter or a hurt character
                E(player.GetStamina() >= player.GetMaxStamina() - 1f, "stamina " + player.GetStamina().ToString("0") + " of " + player.GetMaxStamina().ToString("0"));
                // Health, like stamina, may be up to 1 point short of its maximum.
                E(player.GetHealth() >= player.GetMaxHealth() - 1f, "health " + player.GetHealth().ToString("0") + " of " + player.GetMaxHealth().ToString("0"));
                E(!InventoryGui.IsVisible(), "the inventory is still open");
                // The reset's summary line must mention every one of these kinds of work.
                foreach (string want in new[] { "race ", "class ", "removed ", "killed ", "windows closed", "status effects/spells ended" })
                    E(last.Contains(want), "the reset line doesn't say '" + want.Trim() + "': " + last);
                // Settle time is subtracted, so the one-second budget covers only the work. A
                // total of 1.4 s with 0.9 s of settle gives 0.5 s of work, which passes.
                float work = FefScopeReset.LastSeconds - FefScopeReset.LastSettleSeconds;
                Log("  work " + (work * 1000f).ToString("0") + " ms, settle " + FefScopeReset.LastSettleSeconds.ToString("0.00") + " s");
                E(work < 1f, "the reset's work took " + work.ToString("0.00") + " s (budget 1 s)");
            }, 0.2f);

            // a second reset on an already clean character does nothing
            yield return Step("cleanslate: a second reset finds nothing to do", () => { }, 0.1f);
            // A second reset on the character the first one already cleaned.
            yield return FefScopeReset.Reset(player, l => Log("  " + l));
            yield return Step("cleanslate: ... and says so", () =>
            {
                var last = FefScopeReset.LastLine ?? "";
                // Its line must not report any race change, kill or removal.
                E(!last.Contains("race ") && !last.Contains("killed ") && !last.Contains("removed "), "a clean character was changed again: " + last);
            }, 0.1f);

            yield return Step("cleanslate: scopes that keep state opt out", () =>
            {
                // The round-trip pair must keep state; ordinary scopes, and a null name, must not.
                E(FefScopeReset.KeepsState("roundtrip139") && FefScopeReset.KeepsState("rtcheck"), "the round-trip pair isn't on the keep-state list");
                E(!FefScopeReset.KeepsState("maze") && !FefScopeReset.KeepsState("cleanslate") && !FefScopeReset.KeepsState("items") && !FefScopeReset.KeepsState(null), "an ordinary scope opts out");
                // Scopes flagged KeepState in the scope table are logged alongside
                // KeepStateScopes.
                var rows = FefScopes.All.Where(e => e.KeepState).Select(e => e.Name).ToList();
                Log("  keep-state scopes: " + string.Join(", ", FefScopeReset.KeepStateScopes.Concat(rows)));
            }, 0.1f);
        }
    }
}
