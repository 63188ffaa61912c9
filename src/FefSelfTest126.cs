/*
 * Runs a scripted self-test inside the running game, driving the mod's fef console commands,
 * config migration, autofill and several gameplay systems against the live local player. Run hands
 * the caller the lazy Steps iterator, and each item it yields is whatever the supplied Step
 * function returns for a named check, a check action and a number. Log receives a transcript that
 * includes every command's output, routed through Fef. Character data, feats, settings and items
 * touched by the checks are saved first and put back, most in finally blocks, with a closing step
 * restoring the saved custom-data keys. Some behaviours are set up in one step and checked in a
 * later one, so the order of steps matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // In-game checks for the v1.26 to v1.28 features.
    public static class FefSelfTest126
    {
        /// <summary>
        /// The one assertion used throughout: a false condition throws a plain Exception whose
        /// message is the failure text, which ends the current check action at that point, so later
        /// checks in the same action are not reached.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Wraps the private iterator so callers get a non-generic IEnumerator; it forwards every
        /// object produced by Steps unchanged and adds nothing of its own.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        /// <summary>
        /// Sends one fef command line through FefAdmin.RunForTest, trims the reply, and logs the
        /// command followed by the reply with each reply line indented four spaces, so a multi-line
        /// reply stays readable in the transcript. The trimmed reply is returned for Contains
        /// checks.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            // Trimming here means callers can compare or search without stray leading or trailing
            // newlines from the command output.
            string r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// A lazy iterator: plain statements between the yields, such as the snapshots taken before
        /// the command steps and before the party-window steps, run only when the caller advances
        /// past the previous yield, so they capture the state left by the steps before them.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The plugin's live ConfigFile, used to inspect every bound definition and to list
            // hotkeys.
            var cfg = FairyRacePlugin.Instance.Config;

            // ------------------------------------------------- hotkeys ---
            yield return Step("v126 hotkeys: one section, no duplicates", () => {
                // Collects the key names of every hotkey entry FefHotkeys reports for the live
                // config, then requires each expected name to be among them; extra keys are
                // allowed.
                var keys = FefHotkeys.All(cfg).Select(e => e.Definition.Key).ToList();
                Log("  [Hotkeys]: " + string.Join(", ", keys));
                foreach (string want in new[] { "ToggleFlight", "FlyUp", "FlyDown", "NextSpell", "PreviousSpell", "CastSpell",
                    "CharacterSheet", "AdventurersLog", "ClassFeature", "TargetLock", "ErrorLog",
                    "PlantingGridMoreColumns", "PlantingGridFewerRows" })
                    E(keys.Contains(want), "missing [Hotkeys] " + want);
                // Covers HotbarSlot2 through HotbarSlot10, nine names built from the loop counter;
                // HotbarSlot1 is not part of this check.
                for (int n = 2; n <= 10; n++) E(keys.Contains("HotbarSlot" + n), "missing HotbarSlot" + n);
                // No key binding outside [Hotkeys].
                var strays = cfg.Keys.Where(d => d.Section != "1 Hotkeys" && cfg[d].SettingType == typeof(KeyboardShortcut))
                    .Select(d => d.Section + "." + d.Key).ToList();
                E(strays.Count == 0, "keys outside [Hotkeys]: " + string.Join(", ", strays));
                // No *Tuning sections left.
                var oldTuning = cfg.Keys.Where(d => d.Section.EndsWith("Tuning"))
                    .Select(d => d.Section + "." + d.Key).ToList();
                E(oldTuning.Count == 0, "debug tuning keys still in the config: " + string.Join(", ", oldTuning));
                // The legacy settings point at the hotbar slot entries.
                E(ReferenceEquals(FairyRacePlugin.ClassPrimaryKey, FefHotbar.SlotKeys[1])
                  && ReferenceEquals(FairyRacePlugin.ReduceKey, FefHotbar.SlotKeys[4]), "legacy class/race keys aren't the hotbar slot entries");
                E(ReferenceEquals(FairyRacePlugin.FeatAbilityKeys[0], FefHotbar.SlotKeys[5])
                  && ReferenceEquals(FairyRacePlugin.FeatAbilityKeys[3], FefHotbar.SlotKeys[8]), "legacy feat keys aren't the hotbar slot entries");
                // The two debug tuning keys must still be bound somewhere even though no *Tuning
                // section may exist.
                E(FairyRacePlugin.EarTuneCycleKey != null && FairyRacePlugin.RaceGeomTuneSaveKey != null, "debug tuning keys missing");
                // The entries this version no longer has, cleaned out of the file.
                var orphans = FefHotkeys.Orphans(cfg);
                if (orphans != null)
                {
                    // A leftover orphan is one from a *Tuning section or whose key ends in "Key"
                    // or "KeyV2", the naming the retired key settings used; other orphans are only
                    // counted in the log.
                    var leftover = orphans.Keys.Where(d => d.Section.EndsWith("Tuning") || d.Key.EndsWith("Key") || d.Key.EndsWith("KeyV2")).ToList();
                    E(leftover.Count == 0, "retired entries still in the file: "
                        + string.Join(", ", leftover.Select(d => d.Section + "." + d.Key)));
                    Log("  orphan entries left in the file: " + orphans.Count + ", removed this run: " + FefHotkeys.RemovedOnLastRun);
                }
                else Log("  (OrphanedEntries not reachable - cleanup skipped)");
                // No two bindings on the same combination, by default.
                var dups = FefHotkeys.All(cfg).Where(e => e.DefaultValue is KeyboardShortcut k && k.MainKey != KeyCode.None)
                    .Select(e => (KeyboardShortcut)e.DefaultValue).Select(k => k.ToString()).GroupBy(x => x)
                    .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                E(dups.Count == 0, "two hotkeys share a default: " + string.Join(", ", dups));
            }, 0.1f);

            yield return Step("v126 hotkeys: an old config is carried over and cleaned", () => {
                // Works on a scratch config under the system temp folder so the player's real
                // config is never touched.
                string dir = Path.Combine(Path.GetTempPath(), "fef_v126");
                Directory.CreateDirectory(dir);
                // The tick count in the name gives each run its own file, so a file left behind by
                // an earlier run can't be read back by this one.
                string file = Path.Combine(dir, "old_" + System.DateTime.Now.Ticks + ".cfg");
                // An old-style config: a flight toggle and speed, a class key, a hotbar slot, a
                // tuning section with two keys and a magic key, the entries the migration is
                // expected to carry over or drop.
                File.WriteAllText(file,
                    "[Flight]\nToggleKey = R\nMaxSpeed = 12\n\n[FairyClasses]\nClassPrimaryKey = V\n\n" +
                    "[FairyHotbar]\nAbilitySlot3Key = C\n\n[RaceGeomTuning]\nCycleKey = Alpha7\nCycleKeyV2 = V\n\n" +
                    "[FairyMagic]\nDruidcraftKey = G\n");
                // The false argument is BepInEx's saveOnInit, so the file is not rewritten on
                // creation and still holds the old text when the binds read it.
                var c2 = new ConfigFile(file, false);
                // The trailing strings are old "Section.Key" names the new hotkey may take its
                // value from; Flight.ToggleKey holds R in the file, so the new ToggleFlight should
                // read R instead of its F default.
                var flight = FefHotkeys.Bind(c2, "ToggleFlight", new KeyboardShortcut(KeyCode.F), "t", "Flight.ToggleKey");
                // Two fallbacks are given; FairyHotbar.AbilitySlot2Key is absent from the file and
                // FairyClasses.ClassPrimaryKey holds V, so HotbarSlot2 is expected to end up V
                // rather than Z.
                var slot2 = FefHotkeys.Bind(c2, "HotbarSlot2", new KeyboardShortcut(KeyCode.Z), "t", "FairyHotbar.AbilitySlot2Key", "FairyClasses.ClassPrimaryKey");
                // Here the first fallback, FairyHotbar.AbilitySlot3Key = C, exists, so HotbarSlot3
                // should be C rather than its X default.
                var slot3 = FefHotkeys.Bind(c2, "HotbarSlot3", new KeyboardShortcut(KeyCode.X), "t", "FairyHotbar.AbilitySlot3Key", "FairyClasses.ClassSecondaryKey");
                // Binding MaxSpeed keeps it a live entry, so the cleanup must leave it in the file
                // while removing the retired ones.
                c2.Bind<float>("Flight", "MaxSpeed", 12f, "t");
                E(flight.Value.MainKey == KeyCode.R, "ToggleFlight not carried over: " + flight.Value);
                E(slot2.Value.MainKey == KeyCode.V, "HotbarSlot2 didn't take the old ClassPrimaryKey: " + slot2.Value);
                E(slot3.Value.MainKey == KeyCode.C, "HotbarSlot3 didn't take the old hotbar slot: " + slot3.Value);
                // Finish writes the migrated file; reading it back afterwards shows what the
                // cleanup removed.
                FefHotkeys.Finish(c2);
                string text = File.ReadAllText(file);
                // Logs the rewritten file without blank lines or lines starting with #, which
                // drops comment lines but keeps section headers and values.
                Log("  migrated file:\n    " + string.Join("\n    ", text.Split('\n').Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))));
                // The removal checks only make sense when orphans are reachable; otherwise the old
                // entries may legitimately remain in the file.
                if (FefHotkeys.Orphans(c2) != null)
                {
                    E(!text.Contains("ClassPrimaryKey") && !text.Contains("AbilitySlot3Key") && !text.Contains("RaceGeomTuning") && !text.Contains("DruidcraftKey"), "old entries still in the file");
                    E(!text.Contains("ToggleKey"), "Flight.ToggleKey still in the file");
                }
                // The user's own [Flight] settings survive.
                E(text.Contains("[1 Hotkeys]") && text.Contains("MaxSpeed"), "file lost [1 Hotkeys] or a normal setting");
                // Deleting the scratch file is best effort; any exception is swallowed so cleanup
                // can't fail the step.
                try { File.Delete(file); } catch { }
            }, 0.1f);

            yield return Step("v126 reaction animations off by default", () => {
                E(FefVisuals.ReactionAnimations != null, "no ReactionAnimations setting");
                // DefaultValue is boxed as object, hence the cast to bool before negating.
                E(!(bool)FefVisuals.ReactionAnimations.DefaultValue, "ReactionAnimations defaults to on");
                // The current value is kept and restored in finally, so the step leaves the
                // setting as it found it even when a check throws.
                bool keep = FefVisuals.ReactionAnimations.Value;
                try
                {
                    FefVisuals.ReactionAnimations.Value = false;
                    // With the setting off, ReactionPose must return false and leave
                    // "reaction_skipped" in LastPose, which tells a skip apart from a pose that
                    // failed for another reason.
                    E(!FefVisuals.ReactionPose(player, FairyAbility.Shield) && FefVisuals.LastPose == "reaction_skipped",
                        "reaction pose played while off");
                    FefVisuals.ReactionAnimations.Value = true;
                    E(FefVisuals.ReactionPose(player, FairyAbility.Shield), "reaction pose not played while on");
                }
                finally { FefVisuals.ReactionAnimations.Value = keep; }
            }, 0.5f);

            // ------------------------------------ fef: autofill ---
            yield return Step("v126 fef autofill", () => {
                // The player's own name must appear wherever a target player is offered, next to
                // the words me and all.
                string me = player.GetPlayerName();
                // Each Check asks FefAdmin.CompleteLine for the options after the given prefix and
                // requires every listed word among them; the trailing space means the next, still
                // empty, argument is being completed.
                Check("fef ", new[] { "give", "level", "featslot", "race", "config", "token", "help", "players", "info", "reset" });
                Check("fef level ", new[] { "set", "add", "remove", "show", "reset", "boss" });
                Check("fef give ", new[] { "me", "all", me });
                // After a target, item prefab names are offered, including the mod's own tome and
                // an SRD potion alongside vanilla items.
                Check("fef give " + me + " ", new[] { "SwordIron", "Wood", FefAdmin.TomePrefab, "FEF_SRD_PotionHealing" });
                Check("fef level set me ", new[] { "1", "5", "12" });
                Check("fef level boss me ", new[] { "Eikthyr", "Fader" });
                Check("fef race set me ", new[] { "Human", "Fairy", "Tiefling" });
                Check("fef class set all ", new[] { "Wizard", "Fighter" });
                // Only the first FairyFeat name is required, which still shows the feat list comes
                // from the enum.
                Check("fef feat grant me ", new[] { System.Enum.GetNames(typeof(FairyFeat)).First() });
                Check("fef abilities set me ", new[] { "STR", "CHA" });
                // Config keys are offered as Section.Key, with sections spelled both as
                // HouseRules/FifthEdition and Hud/FEFHud across these lines.
                Check("fef config set ", new[] { "Hud.ReactionAnimations", "HouseRules.Exhaustion", "Hotkeys.CastSpell" });
                Check("fef config set HouseRules.Exhaustion ", new[] { "true", "false" });
                Check("fef config set FifthEdition.Exhaustion ", new[] { "true", "false" });
                // A setting with a fixed list of choices offers those choices as values.
                Check("fef config set FEFHud.TargetIndicators ", new[] { "Combat", "Always", "Off" });
                Check("fef config set Hotkeys.CastSpell ", new[] { "P", "F8" });
                // After a setting and its value, a player target is offered.
                Check("fef config set FEFHud.ReactionAnimations true ", new[] { "me", me });
                // Nothing offered past the last argument.
                E(FefAdmin.CompleteLine("fef level set me 5 ").Count == 0, "options past the last argument");
                Log("  items offered: " + FefAdmin.ItemNames().Count + ", settings: " + FefAdmin.ConfigKeys().Count());
            }, 0.1f);

            yield return Step("v126 fef autofill in the real console", () => {
                // Not just the helper behind it: ask Valheim's own Tab handling, and check what it
                // writes into the console - that is what the player would see.
                var con = Console.instance;
                // Without a console or its input field, the step logs and returns, which counts as
                // a pass.
                if (con == null || con.m_input == null) { Log("  (no console instance - skipped)"); return; }
                // The text the player had typed is kept and written back in finally, together with
                // a reset tab position.
                string keep = con.m_input.text;
                try
                {
                    // updateSearch and tabCycle are not public, so they are fetched through
                    // Harmony's AccessTools and called by reflection with a word, a list and a
                    // flag.
                    var search = AccessTools.Method(typeof(Terminal), "updateSearch");
                    var cycle = AccessTools.Method(typeof(Terminal), "tabCycle");
                    var nix = new List<string> { "help" };

                    // The partial "Swo" must narrow the search list: SwordIron stays in and Wood,
                    // which doesn't start with it, is left out.
                    con.m_input.text = "fef give me Swo";
                    search.Invoke(con, new object[] { "give", nix, false });
                    E(con.m_lastSearch.Contains("SwordIron"),
                        "search list for \"fef give me Swo\" lacks SwordIron: " + string.Join(" ", con.m_lastSearch.Take(10)));
                    E(!con.m_lastSearch.Contains("Wood"), "search list not filtered by the typed word");

                    // Tab has to complete a *following* word, and use the provider's own list.
                    con.m_input.text = "fef level set me ";
                    // The caret is put at the end and the stored tab caret cleared to -1 so each
                    // Tab test starts as a fresh completion instead of continuing an earlier
                    // cycle.
                    con.m_input.caretPosition = con.m_input.text.Length;
                    con.m_tabCaretPosition = -1;
                    cycle.Invoke(con, new object[] { "level", nix, false });
                    string after = con.m_input.text;
                    Log("  Tab on \"fef level set me \" -> \"" + after + "\"");
                    // The first Tab must append a level number from 1 to 12 after the prefix;
                    // TryParse fails on anything non-numeric, such as an item name.
                    E(after.StartsWith("fef level set me ") && int.TryParse(after.Substring("fef level set me ".Length), out int lv)
                        && lv >= 1 && lv <= 12, "Tab gave " + after);

                    // A single match stays the same on a second Tab.
                    con.m_input.text = "fef rac";
                    con.m_input.caretPosition = con.m_input.text.Length;
                    con.m_tabCaretPosition = -1;
                    cycle.Invoke(con, new object[] { "rac", nix, false });
                    // "fef rac" has one match, so the first Tab gives "fef race" and a second Tab
                    // must not move on to another word.
                    E(con.m_input.text == "fef race", "Tab on \"fef rac\" gave " + con.m_input.text);
                    cycle.Invoke(con, new object[] { "rac", nix, false });
                    E(con.m_input.text == "fef race", "second Tab on \"fef rac\" gave " + con.m_input.text);

                    // Two Tabs after "fef level set me " cycle on to the second number.
                    con.m_input.text = "fef level set me ";
                    con.m_input.caretPosition = con.m_input.text.Length;
                    con.m_tabCaretPosition = -1;
                    cycle.Invoke(con, new object[] { "level", nix, false });
                    cycle.Invoke(con, new object[] { "level", nix, false });
                    // The first Tab gives the first option and the second moves to the next;
                    // expecting "2" pins the level list to start 1, 2.
                    E(con.m_input.text == "fef level set me 2", "two Tabs gave " + con.m_input.text);
                }
                finally { con.m_input.text = keep; con.m_tabCaretPosition = -1; }
            }, 0.1f);

            // ------------------------------------ fef: the commands themselves ---
            var cd = player.m_customData;
            string[] savedKeys = { "fef_bonus_level", "fef_bonus_feats", "fairyrace.race", "fairyrace.class", "fairyrace.subclass", "fef_abil",
                "fef_exh", "fef_lock_race", "fef_lock_class", "fef_background", "fef_deity", "fef_multiclass", "fef_prep", "fef_book", "fef_swap",
                "fef_manual", "fef_tome_feats" };
            // A key that is missing, or a null custom-data map, is saved as null, and the restore
            // step writes that null back for it.
            var saved = savedKeys.ToDictionary(k => k, k => cd != null && cd.TryGetValue(k, out string v) ? v : null);
            var fs = player.GetComponent<FairyFeatState>();
            // The owned feats are recorded so the restore step can switch each feat on or off to
            // match; with no FairyFeatState this list is empty.
            var featsBefore = Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>().Where(f => fs != null && fs.Owns(f)).ToList();
            // Both setting values are saved here and put back in the restore step, since steps
            // below change them.
            bool exhOn = FefExhaustion.Enabled.Value;
            bool reactAnim = FefVisuals.ReactionAnimations.Value;

            yield return Step("v126 fef help / info / players", () => {
                E(Fef("help", Log).Contains("fef give <player> <item>"), "help lacks give");
                E(Fef("help level", Log).Contains("fef level set"), "help level lacks set");
                E(Fef("info me", Log).Contains(player.GetPlayerName()), "info lacks the name");
                E(Fef("players", Log).Contains(player.GetPlayerName()), "players lacks me");
                // A misspelt command must be answered with either "unknown" or a "did you mean"
                // suggestion.
                E(Fef("lvl", Log).Contains("unknown") || Fef("lvl", Log).Contains("did you mean"), "bad command not reported");
                E(Fef("level set me", Log).Contains("Usage"), "missing argument not reported");
                // 40 is outside the level range, and the reply must name the valid range as "1-"
                // followed by the cap.
                E(Fef("level set me 40", Log).Contains("1-" + PlayerLevel.MaxLevel), "out-of-range level accepted");
                E(Fef("race set me Orcish", Log).Contains("unknown race"), "unknown race accepted");
            }, 0.1f);

            yield return Step("v126 fef level", () => {
                // The level "level reset" should return to: the boss-based level, capped at
                // MaxLevel.
                int start = Mathf.Min(PlayerLevel.BossLevel(player), PlayerLevel.MaxLevel);
                Fef("level set me 5", Log);
                // The chain traces the arithmetic: set 5, add 2 gives 7, remove with no count
                // gives 6, so a missing count means one.
                E(PlayerLevel.Level(player) == 5, "level set 5 -> " + PlayerLevel.Level(player));
                Fef("level add me 2", Log);
                E(PlayerLevel.Level(player) == 7, "level add 2 -> " + PlayerLevel.Level(player));
                Fef("level remove me", Log);
                E(PlayerLevel.Level(player) == 6, "level remove -> " + PlayerLevel.Level(player));
                Fef("level add me 19", Log);
                // Adding 19 to 6 overshoots, and the result must stop at MaxLevel rather than go
                // past it.
                E(PlayerLevel.Level(player) == PlayerLevel.MaxLevel, "level add past the cap -> " + PlayerLevel.Level(player));
                Fef("level remove me 19", Log);
                // Removing 19 from the cap must stop at 1, the floor, not go to zero or below.
                E(PlayerLevel.Level(player) == 1, "level remove past 1 -> " + PlayerLevel.Level(player));
                Fef("level reset me", Log);
                // Reset must both return to the boss-based start level and clear the bonus to 0.
                E(PlayerLevel.Level(player) == start && PlayerLevel.Bonus(player) == 0, "level reset -> " + PlayerLevel.Level(player));
                E(Fef("level show me", Log).Contains($"level {start}"), "level show wrong");
            }, 0.1f);

            yield return Step("v126 fef featslot / feat", () => {
                // Feat picks are compared against this starting figure, so picks the character
                // already has don't affect the checks.
                int avail = PlayerLevel.FeatPicksAvailable(player);
                Fef("featslot add me 2", Log);
                // Two bonus slots raise both BonusFeats and the available picks by 2; removing
                // with no count takes one off, leaving +1.
                E(PlayerLevel.BonusFeats(player) == 2 && PlayerLevel.FeatPicksAvailable(player) == avail + 2, "featslot add 2");
                Fef("featslot remove me", Log);
                E(PlayerLevel.FeatPicksAvailable(player) == avail + 1, "featslot remove");
                Fef("featslot set me 0", Log);
                E(PlayerLevel.BonusFeats(player) == 0, "featslot set 0");
                // Picks the first feat the character doesn't own, so that the grant and the revoke
                // can both be observed.
                var f = Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>().First(x => !fs.Owns(x));
                // The lowercase name checks that the feat name is matched regardless of case; the
                // revoke uses the enum's own spelling.
                Fef("feat grant me " + f.ToString().ToLowerInvariant(), Log);
                E(fs.Owns(f), "feat grant " + f);
                Fef("feat revoke me " + f, Log);
                E(!fs.Owns(f), "feat revoke " + f);
            }, 0.1f);

            yield return Step("v126 fef race / class / abilities / exhaustion", () => {
                Fef("race set me tiefling", Log);
                // Setting a race must also lock the race choice, and reset must both clear the
                // race and unlock the pick.
                E(Race.Get(player) == "Tiefling" && ChoiceLock.RaceLocked(player), "race set");
                Fef("race reset me", Log);
                E(Race.Get(player) == null && !ChoiceLock.RaceLocked(player), "race reset didn't unlock the race pick");
                Fef("class set me wizard", Log);
                E(PlayerClass.Get(player) == "Wizard", "class set");
                // The spellbook value is read before and after "spells reset"; when the key is
                // missing both reads give null and still compare equal.
                player.m_customData.TryGetValue("fef_book", out string book);
                Fef("spells reset me", Log);
                E(FefSpellPrep.Repicking(player) && PlayerClass.Get(player) == "Wizard", "spells reset didn't open the re-pick (or touched the class)");
                player.m_customData.TryGetValue("fef_book", out string bookNow);
                E(book == bookNow, "spells reset changed the spellbook");
                // The edit block is only checked while spell preparation is active for the
                // character.
                if (FefSpellPrep.Active(player))
                    E(FefSpellPrep.EditBlocked(player, true) == null, "re-pick still blocked: " + FefSpellPrep.EditBlocked(player, true));
                // Calling the long-rest handler directly must close the re-pick window that
                // "spells reset" opened.
                FefSpellPrep.OnLongRest(player);
                E(!FefSpellPrep.Repicking(player), "a long rest didn't close the re-pick");
                Fef("class reset me", Log);
                E(PlayerClass.Get(player) == null && !ChoiceLock.ClassLocked(player), "class reset");
                // Sets the STR score to 17 and reads it back through FifthEd.Score.
                Fef("abilities set me STR 17", Log);
                E(FifthEd.Score(player, Abil.STR) == 17, "STR " + FifthEd.Score(player, Abil.STR));
                Fef("background set me Sage", Log);
                E(FairyBackgrounds.Get(player) == "Sage", "background set");
                // Exhaustion is switched on first so setting a level has an effect; the saved
                // value is put back in the restore step.
                FefExhaustion.Enabled.Value = true;
                Fef("exhaustion set me 2", Log);
                E(FefExhaustion.Level(player) == 2, "exhaustion 2");
                Fef("exhaustion set me 0", Log);
                E(FefExhaustion.Level(player) == 0, "exhaustion 0");
            }, 0.3f);

            yield return Step("v126 fef give / token / Tome of Advancement", () => {
                var inv = player.GetInventory();
                // The wood count is taken by its localisation token before giving, so wood already
                // carried doesn't affect the +7 check.
                int wood = inv.CountItems("$item_wood");
                Fef("give me wood 7", Log);
                E(inv.CountItems("$item_wood") == wood + 7, "give wood");
                // The seven given pieces are taken out again straight after the check.
                inv.RemoveItem("$item_wood", 7);

                E(ObjectDB.instance.GetItemPrefab(FefAdmin.TomePrefab) != null, "Tome of Advancement not registered");
                // The check treats a Tier above 7 as keeping the Tome out of loot.
                E(FefSrdItems.ById("TomeAdvancement").Tier > 7, "the Tome could drop as loot");
                // Starting from level 3, one Tome must give level 4 and be consumed.
                Fef("level set me 3", Log);
                Fef("token me", Log);
                // The Tome is found by its drop prefab's name, as item names alone don't identify
                // it.
                var tome = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == FefAdmin.TomePrefab);
                E(tome != null, "no Tome in the inventory");
                FefSrdItems.TryUse(player, tome);
                E(PlayerLevel.Level(player) == 4, "the Tome didn't raise the level: " + PlayerLevel.Level(player));
                E(!inv.ContainsItem(tome), "the Tome wasn't used up");

                // At the cap it does nothing and is kept.
                Fef("level set me " + PlayerLevel.MaxLevel, Log);
                Fef("token me", Log);
                tome = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == FefAdmin.TomePrefab);
                FefSrdItems.TryUse(player, tome);
                E(inv.ContainsItem(tome), "the Tome was used up at the cap");
                inv.RemoveItem(tome);
                Fef("level reset me", Log);
            }, 0.3f);

            // -------------------------- manuals, tomes and the Codex ---
            yield return Step("v126 manuals, tomes and the Codex of Hidden Talents", () => {
                var inv = player.GetInventory();

                // The book the command just put in the inventory.
                ItemDrop.ItemData Owned(string prefab) =>
                    inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

                // The autofill has to offer everything the command understands.
                var names = FefAdmin.CompleteLine("fef token me ");
                foreach (string want in new[] { "level", "feat", "str", "dex", "con", "int", "wis", "cha" })
                    E(names.Contains(want), "token options lack " + want);

                // Six manuals, one for each ability offered by the token command.
                E(FefAdmin.Manuals.Length == 6, "manual count");
                // Clearing the manual record first means each manual starts from no manual bonus,
                // so the +2 and max 22 checks hold for every ability.
                CD.Set(player, "fef_manual", null);
                foreach (var m in FefAdmin.Manuals)
                {
                    // The command resolves the tokens into the SRD's ids; these prefabs have to exist.
                    var def = FefSrdItems.ById(m.Id);
                    // Each manual must exist in the SRD item list, be out of loot by the
                    // Tier-over-7 rule and have an empty recipe so it can't be crafted.
                    E(def != null && def.Tier > 7 && def.Recipe.Length == 0, m.Id + " missing, lootable or craftable");
                    E(ObjectDB.instance.GetItemPrefab(m.Prefab) != null, m.Prefab + " not registered");
                    int before = FifthEd.Score(player, m.Abil);
                    Fef("token me " + m.Short, Log);
                    var item = Owned(m.Prefab);
                    E(item != null, "no " + m.Name + " in the inventory");
                    FefSrdItems.TryUse(player, item);
                    int after = FifthEd.Score(player, m.Abil);
                    // One manual adds exactly 2 to its ability; for example a score of 14 must
                    // read 16 afterwards, and the maximum for that ability must read 22.
                    E(after == before + 2, m.Name + ": " + before + " -> " + after);
                    E(FifthEd.MaxScore(player, m.Abil) == 22, m.Name + ": max " + FifthEd.MaxScore(player, m.Abil));
                    E(!inv.ContainsItem(item), m.Name + " not used up");
                }

                // At the cap of 30 a manual does nothing and is kept.
                CD.Set(player, "fef_manual", "10,0,0,0,0,0");
                E(FifthEd.MaxScore(player, Abil.STR) == 30, "max not 30");
                Fef("token me str", Log);
                // Manuals[0] is the STR manual, matching the "token me str" just given.
                var tome = Owned(FefAdmin.Manuals[0].Prefab);
                FefSrdItems.TryUse(player, tome);
                E(inv.ContainsItem(tome), "manual used up at the cap");
                inv.RemoveItem(tome);

                // abilities clearbooks puts back what manuals added.
                E(Fef("abilities clearbooks me STR", Log).Contains("STR"), "clearbooks output");
                // Index 0 of ManualBonus is STR; the named form clears only that ability, the bare
                // form clears all six.
                E(FifthEd.ManualBonus(player)[0] == 0, "clearbooks STR");
                Fef("abilities clearbooks me", Log);
                E(FifthEd.ManualBonus(player).All(v => v == 0), "clearbooks all");

                // The Codex: one feat pick, then it's spent.
                int picks = PlayerLevel.FeatPicksAvailable(player);
                Fef("token me feat", Log);
                var codex = Owned("FEF_SRD_CodexHiddenTalents");
                E(codex != null, "no Codex in the inventory");
                FefSrdItems.TryUse(player, codex);
                // Using the Codex adds one feat pick and records one tome feat; featslot show must
                // then list it as "Codex +1".
                E(PlayerLevel.FeatPicksAvailable(player) == picks + 1 && PlayerLevel.TomeFeats(player) == 1, "Codex didn't add a feat pick");
                E(!inv.ContainsItem(codex), "Codex not used up");
                E(Fef("featslot show me", Log).Contains("Codex +1"), "featslot show lacks the Codex");

                // Stacks: "fef token me N" hands out N books.
                Fef("token me 2", Log);
                var codexes = inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == FefAdmin.TomePrefab).ToList();
                E(codexes.Sum(i => i.m_stack) == 2, "token me 2 gave " + codexes.Sum(i => i.m_stack));
                foreach (var c in codexes) inv.RemoveItem(c);
                // An unrecognised book name must be refused with "unknown book".
                E(Fef("token me nonsense", Log).Contains("unknown book"), "bad book accepted");
            }, 0.3f);

            yield return Step("v126 books: none left behind", () => {
                // Clear out any books the steps above left in the inventory.
                var books = new HashSet<string> { FefAdmin.TomePrefab, "FEF_SRD_CodexHiddenTalents" }
                    .Concat(FefAdmin.Manuals.Select(m => m.Prefab));
                var inv = player.GetInventory();
                // Gathered into a list first, because items can't be removed from the inventory
                // while its item list is being enumerated.
                var stale = inv.GetAllItems().Where(i => i.m_dropPrefab != null && books.Contains(i.m_dropPrefab.name)).ToList();
                foreach (var i in stale) inv.RemoveItem(i);
                if (stale.Count > 0) Log("  took out " + stale.Count + " leftover books");
            }, 0.1f);

            yield return Step("v126 fef config", () => {
                Fef("config set FEFHud.ReactionAnimations true", Log);
                E(FefVisuals.ReactionAnimations.Value, "client config set");
                // The reset is given a lowercase key with a different section spelling than the
                // set used, and must still find the same setting and return it to its off default.
                Fef("config reset fairyhud.reactionanimations", Log);
                E(!FefVisuals.ReactionAnimations.Value, "client config reset");
                // "config get" must show the registered default, true for this setting.
                E(Fef("config get FifthEdition.Exhaustion", Log).Contains("Default: true"), "config get");
                E(Fef("config list hotkeys", Log).Contains("Hotkeys.CastSpell"), "config list filter");
                // Server settings changed through fef must take effect at once, read back through
                // FefExhaustion.On.
                Fef("config set FifthEdition.Exhaustion false", Log);
                E(!FefExhaustion.On, "server config set (exhaustion off)");
                Fef("config set FifthEdition.Exhaustion true", Log);
                E(FefExhaustion.On, "server config set (exhaustion on)");
                // A value that is not a boolean must be refused with a "can't use" reply.
                E(Fef("config set FifthEdition.Exhaustion maybe", Log).Contains("can't use"), "bad value accepted");
                Fef("config set Hotkeys.HotbarSlot10 LeftShift+M", Log);
                // Either key may end up as the main key, so the check accepts LeftShift or M and
                // only confirms the combination was taken.
                E(FefHotbar.SlotKeys[9].Value.MainKey == KeyCode.LeftShift || FefHotbar.SlotKeys[9].Value.MainKey == KeyCode.M,
                    "key setting: " + FefHotbar.SlotKeys[9].Value);
                Fef("config reset Hotkeys.HotbarSlot10", Log);
                // After reset, HotbarSlot10's main key is None, so its default is unbound.
                E(FefHotbar.SlotKeys[9].Value.MainKey == KeyCode.None, "key reset");
            }, 0.1f);

            yield return Step("v126 fef permissions and the server path", () => {
                int lvl = PlayerLevel.Level(player);
                // ForceNotAdmin makes the command path treat this host as an ordinary player;
                // finally clears it even if a check throws.
                FefAdmin.ForceNotAdmin = true;
                try
                {
                    // The refusal must leave the level unchanged, so both the reply and the level
                    // are checked.
                    E(Fef("level set me 9", Log).Contains("only the host"), "non-admin changed their level");
                    E(PlayerLevel.Level(player) == lvl, "level changed anyway");
                    E(Fef("config set FifthEdition.Exhaustion false", Log).Contains("server setting"), "non-admin changed a server setting");
                    E(FefExhaustion.On, "exhaustion switched off anyway");
                    // A non-admin may not target another player, even for give.
                    E(Fef("give Somebody wood", Log).Contains("only the host"), "non-admin targeted another player");
                    // Their own client config still works.
                    Fef("config set FEFHud.ReactionAnimations true", Log);
                    E(FefVisuals.ReactionAnimations.Value, "non-admin couldn't change their own client setting");
                    E(Fef("level show me", Log).Contains("level"), "non-admin couldn't read their level");
                }
                finally { FefAdmin.ForceNotAdmin = false; FefVisuals.ReactionAnimations.Value = false; }
                // "all" through the report path - on a listen server this returns to us.
                string all = Fef("level show all", Log);
                E(all.Contains(player.GetPlayerName() + ": level"), "\"all\" didn't come back through the server path: " + all);
                // Targeting yourself by your own name, in any case.
                E(Fef("featslot add " + player.GetPlayerName().ToUpperInvariant(), Log).Contains("feat picks"), "own name in capitals not treated as me");
                Fef("featslot set me 0", Log);
                // Unknown player comes back "not found".
                E(Fef("level show NoSuchViking", Log).Contains("no player named"), "unknown player not reported");
            }, 0.1f);

            // -------------------------------------------------------- v1.27 ---
            yield return Step("v127 config: Fairy* sections renamed to FEF*, values carried over", () => {
                string dir = Path.Combine(Path.GetTempPath(), "fef_v127");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "old_" + DateTime.Now.Ticks + ".cfg");
                // Old sections with a value to carry, an unknown setting to drop, a loosely
                // written controller binding, the same setting in an old and a newer section, and
                // a setting moved to another section.
                File.WriteAllText(file,
                    "[FairyHud]\nCastAnimations = false\nGoneSetting = 1\n\n" +
                    "[FairyController]\nCastSpell = rb + x\n\n" +
                    // The newer section wins when both hold the same setting.
                    "[FEFHotbar]\nScale = 2\n\n[FairyHotbar]\nScale = 3\n\n" +
                    // And a setting that moved to another section.
                    "[Flight]\nMaxSpeed = 9\n");
                var c2 = new ConfigFile(file, false);
                // Start runs before any Bind and Finish after the last one, the order in which the
                // carried-over values are checked.
                FefConfigRename.Start(c2);
                var cast = c2.Bind("1 HUD and hotbar", "CastAnimations", true, "t");
                // The controller binding is bound with the gamepad choice list, so the old "rb +
                // x" is expected back as "RB+X".
                var gp = c2.Bind("1 Controller", "CastSpell", "LB+RT", new ConfigDescription("t", FefChoice.GamepadBindings()));
                var scale = c2.Bind("1 HUD and hotbar", "HotbarScale", 1f, "t");
                var flight = c2.Bind("2 Races", "MaxSpeed", 12f, "t");
                FefConfigRename.Finish(c2);

                string after = File.ReadAllText(file);
                Log("  renamed file:\n    " + string.Join("\n    ", after.Split('\n').Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))));
                E(!cast.Value, "FairyHud.CastAnimations not carried over");
                E(gp.Value == "RB+X", "controller binding not carried over / normalized: " + gp.Value);
                // FEFHotbar.Scale = 2 and FairyHotbar.Scale = 3 both map to HotbarScale; the newer
                // section must win, giving 2 within a 0.01 float tolerance.
                E(Math.Abs(scale.Value - 2f) < 0.01f, "the newer FEFHotbar.Scale lost to the older FairyHotbar.Scale: " + scale.Value);
                // MaxSpeed was 9 under [Flight] and must appear under [2 Races], rather than its
                // default of 12.
                E(Math.Abs(flight.Value - 9f) < 0.01f, "[Flight] MaxSpeed not carried to [2 Races]: " + flight.Value);
                // As with the hotkey cleanup, removal is only checked when orphaned entries are
                // reachable.
                if (FefHotkeys.Orphans(c2) != null)
                    E(!after.Contains("[Fairy") && !after.Contains("GoneSetting"), "old Fairy* sections still in the file");
                // The ".old" companion is deleted as well, in case the rename left one; failures
                // are ignored.
                try { File.Delete(file); File.Delete(file + ".old"); } catch { }

                // And the plugin's own file has none at all.
                var stale = cfg.Keys.Select(d => d.Section).Distinct().Where(sec => sec.StartsWith("Fairy", StringComparison.OrdinalIgnoreCase)).ToList();
                E(stale.Count == 0, "sections still named Fairy*: " + string.Join(", ", stale));
            }, 0.1f);

            yield return Step("v127 config: text settings are drop-downs", () => {
                // A free-text setting is a string setting with no list of acceptable values; only
                // the four named below may stay that way.
                var free = cfg.Keys.Where(d => cfg[d].SettingType == typeof(string)
                    && cfg[d].Description?.AcceptableValues == null)
                    .Select(d => d.Section + "." + d.Key).ToList();
                Log("  free-text settings left: " + (free.Count == 0 ? "none" : string.Join(", ", free)));
                E(free.All(x => x == "3 Bestiary.DisabledCreatures" || x == "3 Items.Pairs"
                    || x == "1 Voice.WindowsVoice" || x == "3 Campaign and DM.DiscordWebhook"), "free-text settings without a list: " + string.Join(", ", free));

                // An unknown value clamps to the first choice.
                var c = new FefChoice("Slots", "Eitr");
                // Clamp matches regardless of case and returns the list's own spelling: "eitr"
                // gives "Eitr", while an unknown word falls back to the first choice, "Slots".
                E(c.AcceptableValues.Length == 2 && (string)c.Clamp("eitr") == "Eitr" && (string)c.Clamp("nonsense") == "Slots", "FefChoice clamp: " + string.Join("/", c.AcceptableValues));

                var target = FefVisuals.TargetIndicators.Description.AcceptableValues as FefChoice;
                // A choice setting's default must be the first entry of its list, the value an
                // unknown entry clamps to.
                E(target != null && target.AcceptableValues[0] == (string)FefVisuals.TargetIndicators.DefaultValue,
                    "a drop-down lost its default (first) choice");

                // The gamepad list, and its normalisation.
                var g = FefChoice.GamepadBindings();
                // The gamepad list must have exactly 226 entries; loose spacing and case normalise
                // ("lb + rt" to "LB+RT"), and a button paired with itself gives "None".
                E(g.AcceptableValues.Length == 226 && (string)g.Clamp("lb + rt") == "LB+RT" && (string)g.Clamp("LB+LB") == "None", "gamepad list");

                // The Disabled Creatures setting tells the DM which ids work.
                E(FefBestiary.Disabled.Description.Description.Contains("Creature ids:"), "DisabledCreatures doesn't list the ids");
            }, 0.1f);

            yield return Step("v127 reward books drop from creatures, very rarely", () => {
                E(FefRewardDrops.Chance != null && FefRewardDrops.BossChance != null, "drop settings missing");
                // Defaults are kept rare: at most 0.0001 for ordinary creatures and 0.05 for
                // bosses.
                E((float)FefRewardDrops.Chance.DefaultValue <= 0.0001f && (float)FefRewardDrops.BossChance.DefaultValue <= 0.05f, "default drop chance isn't rare");

                // Which books a roll over 0-1 can give.
                var books = new HashSet<string>();
                // Sweeps rolls 0, 0.001, ... 0.999 through PickBook and collects the distinct
                // books; the pool must hold seven, include the Codex and leave out the Tome.
                for (int i = 0; i < 1000; i++) books.Add(FefRewardDrops.PickBook(i / 1000f));
                E(books.Count == 7 && books.Contains("FEF_SRD_CodexHiddenTalents") && !books.Contains(FefAdmin.TomePrefab),
                    "book pool: " + string.Join(", ", books));
                // And the game has every one of those items to hand out.
                foreach (var prefab in books)
                    E(ObjectDB.instance.GetItemPrefab(prefab) != null, "no prefab " + prefab);

                // Players never drop them.
                E(FefRewardDrops.ChanceFor(player) == 0f, "players can drop books");

                // A creature, if one is nearby.
                var beast = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => !c.IsPlayer() && !c.IsBoss() && !FefSummons.IsSummon(c));
                if (beast != null)
                {
                    float chance = FefRewardDrops.ChanceFor(beast);
                    Log("  " + beast.m_name + " at tier " + FefRewardDrops.TierAt(beast.transform.position) + ": chance " + chance.ToString("0.######")
                        + " (1 in " + (chance > 0f ? Mathf.RoundToInt(1f / chance).ToString() : "-") + ")");
                    E(chance > 0f && chance <= 0.0004f, "creature chance " + chance);
                    // A roll of 0.9 must drop nothing, while half the chance must drop a book from
                    // the pool, so a drop happens when the roll is under the chance.
                    E(FefRewardDrops.Roll(beast, 0.9f) == null, "a high roll dropped a book");
                    var got = FefRewardDrops.Roll(beast, chance * 0.5f);
                    E(got != null && books.Contains(got.name), "a winning roll dropped " + (got != null ? got.name : "nothing"));
                }
                else Log("  (no creature nearby - chance check on a creature skipped)");
            }, 0.1f);

            yield return Step("v127 DM: turn races and classes on/off for the world", () => {
                // Every race and class id needs its own on/off entry, and those entries must be
                // admin-only server settings.
                foreach (string id in FefAllowed.RaceIds()) E(FefAllowed.RaceEntry(id) != null, "no [AllowedRaces] entry for " + id);
                foreach (string id in FefAllowed.ClassIds()) E(FefAllowed.ClassEntry(id) != null, "no [AllowedClasses] entry for " + id);
                E(FefAdmin.IsAdminOnly(FefAllowed.RaceEntry("Human")) && FefAdmin.IsAdminOnly(FefAllowed.ClassEntry("Wizard")), "allowed lists aren't server settings");

                // Every race and class on/off value is saved and written back in finally, along
                // with the character's race.
                var races = FefAllowed.RaceIds().ToDictionary(id => id, id => FefAllowed.RaceEntry(id).Value);
                var classes = FefAllowed.ClassIds().ToDictionary(id => id, id => FefAllowed.ClassEntry(id).Value);
                string keptRace = Race.Get(player);
                // The first defined race is the one switched off below.
                string other = RaceDefs.All[0].Id;
                try
                {
                    Fef("race enable all", Log);
                    Fef("class enable all", Log);
                    E(FefAllowed.RaceIds().All(FefAllowed.RaceAllowed) && FefAllowed.ClassIds().All(FefAllowed.ClassAllowed), "enable all");

                    // Switching one race off leaves a character who already has it alone.
                    Race.Set(player, other);
                    string line = Fef("race disable " + other.ToLowerInvariant(), Log);
                    E(!FefAllowed.RaceAllowed(other) && line.Contains("Turned off: " + other), "race disable: " + line);
                    E(Race.Get(player) == other, "a character lost a race the DM turned off");
                    // After one race is off, the list must report exactly one turned-off race,
                    // this one.
                    E(Fef("race list", Log).Contains("Turned off (1): " + other), "race list");
                    E(FefAdmin.CompleteLine("fef race enable ").Contains("all") && FefAdmin.CompleteLine("fef race ").Contains("disable"), "race autofill");

                    // Turning every class off warns; one can be turned back on.
                    line = Fef("class disable all", Log);
                    E(FefAllowed.ClassIds().All(id => !FefAllowed.ClassAllowed(id)) && line.Contains("Warning"), "class disable all: " + line);
                    Fef("class enable Wizard", Log);
                    E(FefAllowed.ClassAllowed("Wizard") && !FefAllowed.ClassAllowed("Fighter"), "class enable one");
                    // Setting a switched-off class still works for the admin, and the reply must
                    // note it was a DM override.
                    line = Fef("class set me Fighter", Log);
                    E(line.Contains("DM override"), "class set on a disabled class should note the override");

                    // And a non-admin can't change any of it.
                    FefAdmin.ForceNotAdmin = true;
                    try
                    {
                        // The non-admin "disable all" must be refused and leave the allowed count
                        // at the total minus one, the one race switched off earlier.
                        E(Fef("race disable all", Log).Contains("only the host") && FefAllowed.RaceIds().Count(FefAllowed.RaceAllowed) == FefAllowed.RaceIds().Count() - 1,
                            "a non-admin changed the allowed races");
                    }
                    finally { FefAdmin.ForceNotAdmin = false; }
                }
                finally
                {
                    foreach (var kv in races) FefAllowed.RaceEntry(kv.Key).Value = kv.Value;
                    foreach (var kv in classes) FefAllowed.ClassEntry(kv.Key).Value = kv.Value;
                    Race.Set(player, keptRace);
                }
            }, 0.1f);

            yield return Step("v127 Minor Alchemy (School of Change)", () => {
                var swaps = FefMinorAlchemy.Swaps();
                Log("  swaps: " + string.Join(", ", swaps.Select(x => x.From + ">" + x.To)));
                // A conversion goes both ways.
                E(FefMinorAlchemy.Allowed("Wood", "Stone") && FefMinorAlchemy.Allowed("Stone", "Wood")
                    && FefMinorAlchemy.Allowed("Tin", "Copper") && FefMinorAlchemy.Allowed("Resin", "Coal")
                    && FefMinorAlchemy.Allowed("Coal", "Resin"), "default pairs");
                string keep = FefMinorAlchemy.Pairs.Value;
                try
                {
                    // Even when listed as pairs, Copper=Silver and Stone=BlackMetal must stay
                    // refused while Wood=Stone goes through.
                    FefMinorAlchemy.Pairs.Value = "Copper=Silver, Stone=BlackMetal, Wood=Stone";
                    E(!FefMinorAlchemy.Allowed("Copper", "Silver") && !FefMinorAlchemy.Allowed("Stone", "BlackMetal")
                        && FefMinorAlchemy.Allowed("Wood", "Stone"), "forbidden materials got through");
                }
                finally { FefMinorAlchemy.Pairs.Value = keep; }

                // Check takes a cap by reference; a non-null result is treated here as Copper to
                // Silver being refused.
                int cap = 5;
                E(FefMinorAlchemy.Check(player, "Copper", "Silver", ref cap) != null, "Copper -> Silver allowed");

                // Actually convert a few and revert them.
                var inv = player.GetInventory();
                var wood = ObjectDB.instance.GetItemPrefab("Wood");
                // Ten wood is added so there is enough to convert; those ten are removed again in
                // finally.
                inv.AddItem(wood, 10);
                // Counts are compared with these starting figures, so wood or stone already
                // carried doesn't matter.
                int woodBefore = FefMinorAlchemy.Count(player, "Wood"), stoneBefore = FefMinorAlchemy.Count(player, "Stone");
                // The alchemy ledger is saved so the conversion and revert below can't leave
                // records behind.
                string savedLedger = CD.Get(player, "fef_alchemy", null);
                try
                {
                    // Converting 5 wood must report 5 made, take 5 wood and add 5 stone, and the
                    // new stone must carry a tag starting "Wood|" on a stack of 5.
                    int made = FefMinorAlchemy.Apply(player, "Wood", "Stone", 5, true);
                    E(made == 5 && FefMinorAlchemy.Count(player, "Wood") == woodBefore - 5 && FefMinorAlchemy.Count(player, "Stone") == stoneBefore + 5,
                        "transmute 5 wood -> stone: " + made);
                    E(inv.GetAllItems().Any(x => FefMinorAlchemy.Tag(x) != null && FefMinorAlchemy.Tag(x).StartsWith("Wood|") && x.m_stack == 5),
                        "no revert tag on the stone");
                    // Reverting what is due must give back exactly those 5 and empty the ledger.
                    int back = FefMinorAlchemy.RevertDue(player, true);
                    E(back == 5 && FefMinorAlchemy.Count(player, "Wood") == woodBefore && FefMinorAlchemy.Count(player, "Stone") == stoneBefore,
                        "revert: " + back);
                    E(FefMinorAlchemy.Ledger(player).Count == 0, "ledger not emptied");
                    E(FefMinorAlchemy.MaxPerCast.Value >= 1 && FefMinorAlchemy.AlchemySeconds.Value >= 0f, "settings");
                }
                finally
                {
                    // Token gives the item name used for the removal, taking back the ten wood
                    // added above.
                    inv.RemoveItem(FefMinorAlchemy.Token("Wood"), 10);
                    CD.Set(player, "fef_alchemy", savedLedger);
                }

                // The Transmutation subclass text must mention Minor Alchemy.
                var girl = SubclassDefs.Get("Transmutation");
                E(girl != null && girl.Description.Contains("Minor Alchemy"), "School of Change text doesn't mention Minor Alchemy");
            }, 0.1f);

            yield return Step("v127 items that don't suit your character are marked", () => {
                // Race and class are saved and put back in finally, since the checks below switch
                // both.
                string savedRace = Race.Get(player), savedClass = PlayerClass.Get(player);
                try
                {
                    // Fresh copies of an iron chest and a wooden shield, so nothing in the
                    // inventory is touched.
                    var item = Copy("ArmorIronChest");
                    var shield = Copy("ShieldWood");
                    Race.Set(player, null);
                    PlayerClass.Set(player, "Fighter");
                    // A flight source may remain with no race set, for example from the class;
                    // then the heavy chest may be flagged, but only with reasons about flying.
                    bool flies = Race.CanFlyRace(player) || FairyClassAbilities.ClassGrantsFlight(player);
                    var fighter = FefItemCompat.Problems(player, item);
                    if (flies) Log("  (a flight source is still active, so the heavy chest is expected to be flagged)");
                    E(flies ? fighter.All(x => x.Contains("fly")) : fighter.Count == 0, "fighter: iron chest flagged: " + string.Join("; ", fighter));
                    // A Monk must be warned about the chest through Unarmored Movement and about
                    // the shield.
                    PlayerClass.Set(player, "Monk");
                    E(FefItemCompat.Problems(player, item).Any(x => x.Contains("Unarmored Movement")), "monk: chest not flagged");
                    E(FefItemCompat.Problems(player, shield).Any(x => x.Contains("shield")), "monk: shield not flagged");

                    // A flier is told about a heavy chest.
                    PlayerClass.Set(player, "Fighter");
                    Race.Set(player, "Fairy");
                    // A weight of 12 or more counts as heavy here; for a Fairy a heavy chest must
                    // be flagged for flying.
                    bool heavy = item.m_shared.m_weight >= 12f;
                    E(!heavy || FefItemCompat.Problems(player, item).Any(x => x.Contains("fly")), "fairy: heavy chest not flagged");
                    E(FefItemCompat.TooltipBlock(FefItemCompat.Problems(player, item)).Contains(heavy ? "Not suited" : ""), "tooltip block");
                    // A plain material such as wood must raise no problems.
                    E(FefItemCompat.Problems(player, Copy("Wood")).Count == 0, "wood flagged");
                    E(FefItemCompat.Marks != null && FefAdmin.Entry("FEFHud.CompatibilityMarks") != null, "CompatibilityMarks setting");
                }
                finally { Race.Set(player, savedRace); PlayerClass.Set(player, savedClass); }
            }, 0.2f);

            // ------------------------------------------------- DM tools ---
            yield return Step("v127 DM tools: announce, freeze, checks, saves, Inspiration, time", () => {
                string line = Fef("announce The bridge creaks under your feet.", Log);
                // The announce must store the exact text as LastAnnounce.
                E(FefDm.LastAnnounce == "The bridge creaks under your feet.", "announce: " + line);
                // A long narration is split into pages that end on a sentence, each queued for speech.
                int queued = FefDmSpeech.Queued;
                // Nine copies of an 82-character sentence make a 746-character passage; at 320 per
                // page three sentences fit (248 characters) and four don't (331), so three pages
                // of three sentences are expected.
                string passage = string.Join(" ", Enumerable.Repeat(
                    "The rope bridge sways in the wind, and far below the river roars over black rocks.", 9));
                Fef("announce " + passage, Log);
                var pages = FefDmSpeech.Pages(passage, 320);
                // Each page must be queued for speech, so the queue grows by the page count.
                E(pages.Count >= 3 && FefDmSpeech.Queued - queued == pages.Count,
                    "narration pages: " + pages.Count + ", queued " + (FefDmSpeech.Queued - queued));
                // 326 leaves a little room over the requested 320, and each page must end on a
                // full stop.
                E(pages.TrueForAll(pg => pg.Length <= 326 && pg.EndsWith(".")),
                    "a page cut mid-sentence or too long");
                // Joining the pages with single spaces must rebuild the passage exactly, so paging
                // only drops the spaces between pages.
                E(string.Join(" ", pages) == passage, "the pages don't add up to the narration");

                // Freeze stops the player acting.
                line = Fef("freeze me", Log);
                // Freeze must both set the DM frozen flag and stop the player acting; unfreeze
                // must clear both.
                E(FefDm.Frozen && FefDownedLock.CantAct(player), "freeze: " + line);
                Fef("unfreeze me", Log);
                E(!FefDm.Frozen && !FefDownedLock.CantAct(player), "unfreeze");

                // Skill checks, ability checks, saves and passive scores.
                line = Fef("check me Perception 10", Log);
                E(line.Contains("Perception") && line.Contains("vs DC 10"), "check: " + line);
                line = Fef("check me STR 10", Log);
                E(line.Contains("STR check"), "ability check: " + line);
                line = Fef("save me DEX 10", Log);
                E(line.Contains("DEX save"), "save: " + line);
                E(Fef("passive me Perception", Log).Contains("passive Perception"), "passive");

                // Inspiration is spent on a failed check.
                string keep = CD.Get(player, "fef_inspiration", null);
                try
                {
                    Fef("inspire me", Log);
                    E(FefDm.HasInspiration(player), "inspire");
                    // A DC of 40 is used to force a failure, and the failed check must spend the
                    // Inspiration and say so.
                    line = Fef("check me Perception 40", Log);
                    E(!FefDm.HasInspiration(player) && line.Contains("Inspiration"), "Inspiration not spent on a failed check: " + line);
                    Fef("inspire me", Log);
                    Fef("uninspire me", Log);
                    E(!FefDm.HasInspiration(player), "uninspire");
                }
                finally { CD.Set(player, "fef_inspiration", keep); }

                // time moves the server clock on from wherever it is.
                double was = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                line = Fef("time dusk", Log);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    double got = ZNet.instance.GetTimeSeconds();
                    double day = EnvMan.instance.m_dayLengthSec;
                    // The new time must be later, at most one day plus a second ahead, and 0.83 of
                    // the way through a day; for example with a 1200 s day and a start at 1000 s,
                    // dusk is 996 s into a day, so the next one falls at 2196 s.
                    E(got > was && got - was <= day + 1 && Math.Abs((got % day) / day - 0.83) < 0.01,
                        "time dusk: " + was + " -> " + got + " " + line);
                }

                // Autofill offers the word lists and the DM targets.
                E(FefAdmin.CompleteLine("fef time ").Contains("noon")
                    && FefAdmin.CompleteLine("fef check me ").Contains("Perception") && FefAdmin.CompleteLine("fef encounter me ").Contains("deadly")
                    && FefAdmin.CompleteLine("fef spawn me ").Contains("Boar"), "DM autofill");

                // And without admin, none of it.
                FefAdmin.ForceNotAdmin = true;
                try { E(Fef("announce hi", Log).Contains("only the host"), "non-admin announce"); }
                finally { FefAdmin.ForceNotAdmin = false; }
            }, 0.3f);

            yield return Step("v127 DM tools: spawn, encounter budget, despawn", () => {
                // The CR -> XP table.
                E(FefDm.CrXp("1/4") == 50 && FefDm.CrXp("2") == 450 && FefDm.CrXp("5") == 1800, "CR XP table");
                // Four level-3 characters at medium give 4 × 150 = 600, and one level-1 character
                // at deadly gives 100.
                E(FefDm.Budget(new[] { 3, 3, 3, 3 }, "medium") == 600 && FefDm.Budget(new[] { 1 }, "deadly") == 100, "budget table");

                // Plans stay within budget.
                for (int i = 0; i < 20; i++)
                {
                    // Twenty two-member parties with levels cycling through 1 to 12; for example i
                    // = 13 gives levels 2 and 6 and the second of the four difficulties.
                    var party = new[] { 1 + i % 12, 1 + (i * 5) % 12 };
                    var diff = FefDm.Difficulties[i % 4];
                    int budget = FefDm.Budget(party, diff);
                    var plan = FefDm.Plan(budget, Heightmap.Biome.Meadows, 8);
                    // Only plans with more than one creature are held to the budget; a
                    // single-creature or empty plan passes.
                    E(plan.Count > 1 ? FefDm.Adjusted(plan) <= budget : true, "plan over budget: " + budget + " -> " + FefDm.Adjusted(plan));
                }

                // Spawn two boars and count the flagged creatures.
                string line = Fef("spawn me Boar 2", Log);
                // DM-spawned creatures carry a ZDO flag; at least two flagged ones must exist
                // after spawning two boars, more can be present from earlier.
                int mine = Character.GetAllCharacters().Count(c => c != null && !c.IsPlayer() && c.GetComponent<ZNetView>()?.GetZDO()?.GetBool(FefDm.ZSpawn, false) == true);
                E(line.Contains("spawned 2") && mine >= 2, "spawn: " + line + " flagged " + mine);

                // encounter works out a budget and uses it.
                line = Fef("encounter me easy", Log);
                E(line.Contains("budget"), "encounter: " + line);

                // Despawn takes them back out again.
                Fef("despawn", Log);
                // The count of removed creatures is reported by LastDespawned and must cover the
                // two boars.
                E(FefDm.LastDespawned >= 2, "despawn removed " + FefDm.LastDespawned);
            }, 0.5f);

            yield return Step("v127 DM: despawned creatures are gone", () => {
                // A separate step checks that the despawned creatures are really gone, listing any
                // left with their position and distance from the local player.
                var left = Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsPlayer() && c.GetComponent<ZNetView>()?.GetZDO()?.GetBool(FefDm.ZSpawn, false) == true).ToList();
                E(left.Count == 0, left.Count + " DM-spawned creatures left: " + string.Join(", ", left
                    .Select(c => c.m_name + " at " + c.transform.position.ToString("0") + " (" + Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position).ToString("0") + " m)")));
            }, 0.2f);

            // ------------------------------------------------- party ---
            yield return Step("v127 party: invite, chat, shared dice, leave", () => {
                // The party record is saved, cleared so the invite starts from no party, and
                // restored and mirrored in finally.
                string keep = CD.Get(player, "fef_party", null);
                try
                {
                    CD.Set(player, "fef_party", null);
                    string me = player.GetPlayerName();
                    // Inviting oneself with the true flag must create a party for the player and
                    // reply with "invited".
                    string line = FefParty.Invite(player, me, true);
                    E(FefParty.PartyOf(player) != null && line.Contains("invited"), "invite: " + line);

                    // Speaking in the party channel.
                    E(FefParty.HandleChat("/p hello party") && FefParty.LastChat != null && FefParty.LastChat.Contains("hello party"), "party chat: " + FefParty.LastChat);
                    E(FefParty.HandleChat("/party list") && FefParty.LastChat.Contains(me), "party list: " + FefParty.LastChat);
                    // Ordinary chat still goes through, and rolls are untouched.
                    E(!FefParty.HandleChat("hello world") && !FefParty.HandleChat("/roll d20"), "chat lines that aren't party commands were eaten");

                    // The party window's settings and component.
                    E(FefPartyWindow.Enabled != null && FefAdmin.Entry("FEFPartyWindow.Detail") != null, "party window settings");
                    E(player.GetComponent<FefPartyGui>() != null, "no party window on the player");

                    // Leaving clears it.
                    line = FefParty.Leave(player);
                    E(FefParty.PartyOf(player) == null && line.Contains("left"), "leave: " + line);
                    E(Fef("party list", Log).Contains("not in a party"), "fef party list");
                }
                finally { CD.Set(player, "fef_party", keep); CD.Mirror(player, "fef_party", keep ?? ""); }
            }, 0.2f);

            yield return Step("v127 Revivify on a real death: the revive message reaches the fallen player", () => {
                // The Revivify window must default to 60 seconds.
                E(FefRevive.RevivifyWindow != null && (float)FefRevive.RevivifyWindow.DefaultValue == 60f && FefRevive.RaiseDeadWindow != null, "revive settings");
                // With no tombstone, FindFallen must return null and fill in a non-empty reason.
                E(FefRevive.FindFallen(player, FairyAbility.Revivify, out string none) == null && none.Length > 0, "found a tombstone that isn't there");
                // Send a revive to this player's own spot.
                FefRevive.Send(new FefRevive.Fallen { Name = player.GetPlayerName(), Pos = player.transform.position }, FairyAbility.Revivify, player);
            }, 1.6f);

            yield return Step("v127 Revivify: applied, lost skill levels come back", () => {
                E(FefRevive.LastResult != null && FefRevive.LastResult.Contains("Revivify"), "pending revive not applied: " + FefRevive.LastResult);

                // Lower the skills, then restore the remembered levels.
                var before = player.GetSkills().GetSkillList().ToDictionary(k => k.m_info.m_skill, k => k.m_level);
                player.GetSkills().LowerAllSkills(0.1f);
                int restored = FefRevive.RestoreSkills(player);
                var after = player.GetSkills().GetSkillList().ToDictionary(k => k.m_info.m_skill, k => k.m_level);
                E(before.All(kv => !after.ContainsKey(kv.Key) || Mathf.Abs(after[kv.Key] - kv.Value) < 0.001f), "skills not restored (" + restored + ")");
                Log("  skills restored: " + restored);
            }, 0.1f);

            yield return Step("v127 teamwork: Help, flanking setting, Inspiration hand-off", () => {
                E(FefHotkeys.All(cfg).Any(e => e.Definition.Key == "HelpAlly"), "no HelpAlly hotkey");
                E(FefTeamwork.FlankingOn != null && FefAdmin.IsAdminOnly(FefTeamwork.FlankingOn), "Flanking setting");
                E(!FefTeamwork.Flanking(player, null, null), "flanking with no target");

                // Help: consumed once, by the next check this player rolls.
                FefTeamwork.HelpedUntil = Time.time + 5f; FefTeamwork.HelpedBy = "Tester";
                E(FefTeamwork.ConsumeHelp(player, "test") && !FefTeamwork.ConsumeHelp(player, "test"), "help not consumed once");
                FefTeamwork.HelpedUntil = Time.time + 5f;
                // A check rolled while Help is active must use it, setting HelpedUntil to 0 and
                // logging the helper's name in the dice log.
                Fef("check me Perception 10", Log);
                E(FefTeamwork.HelpedUntil == 0f && FefDiceLog.Lines.Any(l => l.Contains("Tester's help")), "help not used by a check");

                // Helping with nobody near.
                E(Fef("assist", Log).Contains("No ally"), "assist with nobody near");

                // Inspiration hand-off to a named player.
                string keep = CD.Get(player, "fef_inspiration", null);
                try
                {
                    // Without Inspiration the hand-off is refused with "don't have"; with it, an
                    // unknown name gets "no player", and the value must also be mirrored for other
                    // clients.
                    FefDm.SetInspiration(player, false);
                    E(Fef("inspiration give Nobody", Log).Contains("don't have"), "give without Inspiration");
                    FefDm.SetInspiration(player, true);
                    E(Fef("inspiration give Nobody", Log).Contains("no player"), "give to nobody");
                    E(FefDm.HasInspirationRemote(player), "mirror");
                }
                finally { CD.Set(player, "fef_inspiration", keep); CD.Mirror(player, "fef_inspiration", keep ?? ""); }
            }, 0.2f);

            yield return Step("v127 campaign: journal, session, quests, pins, NPC, recap", () => {
                string me = player.GetPlayerName();
                // The pin counter is read first so the pin check works whatever pins already
                // exist.
                int pins = FefCampaign.PinsAdded;

                E(Fef("session start", Log).Contains("started"), "session start");
                Fef("note selftest note", Log);
                // The note is looked for in the server log lines as "NOTE|name|text".
                E(FefCampaign.ServerLines().Any(l => l.Contains("NOTE|" + me + "|selftest note")), "note not in " + FefCampaign.LogPath);

                // A quest: added, then finished by number.
                Fef("quest add Find the selftest crypt", Log);
                // The quest is found by its text, and its Id is used to finish and later remove
                // it.
                var q = FefCampaign.Quests.LastOrDefault(x => x.Text == "Find the selftest crypt");
                E(q != null && !q.Done, "quest not added: " + string.Join("; ", FefCampaign.Quests.Select(x => x.Text)));
                Fef("quest done " + q.Id, Log);
                E(FefCampaign.Quests.Any(x => x.Id == q.Id && x.Done), "quest not done");

                // An NPC line.
                Fef("npc Haldor Welcome, traveler", Log);
                E(FefCampaign.LastNpc == "Haldor: Welcome, traveler", "npc: " + FefCampaign.LastNpc);

                // A pin on the map.
                Fef("pin Selftest crypt", Log);
                E(FefCampaign.PinsAdded == pins + 1, "pin not added");

                // Ending the session gives a recap of its quests and notes.
                string end = Fef("session end", Log);
                E(end.Contains("recap") && end.Contains("Find the selftest crypt") && end.Contains("selftest note"), "session recap: " + end);
                Fef("recap", Log);
                E(FefCampaign.LastRecap != null && FefCampaign.LastRecap.Contains("Session"), "recap");
                Fef("journal 5", Log);
                E(FefCampaign.JournalCache.Count >= 1 && FefCampaign.JournalCache.Any(l => l.Contains("Session")), "journal");
                // A log line renders as its bracketed prefix without brackets and two spaces, then
                // the BOSS record as "Bob helped defeat Eikthyr".
                E(FefCampaign.Render("[x | day 3] BOSS|Eikthyr|Bob") == "x | day 3  Bob helped defeat Eikthyr", "render: " + FefCampaign.Render("[x | day 3] BOSS|Eikthyr|Bob"));
                E(Enum.IsDefined(typeof(FairyAdventurersLog.Tab), "Campaign"), "no Campaign tab");

                // Remove the test quest and pin again.
                Fef("quest remove " + q.Id, Log);
                E(FefCampaign.Quests.All(x => x.Id != q.Id), "quest not removed");
                // The map pin is removed directly through the minimap, as there is no command for
                // it here.
                if (FefCampaign.LastPin != null) Minimap.instance?.RemovePin(FefCampaign.LastPin);

                // Not for a player.
                FefAdmin.ForceNotAdmin = true;
                try { E(Fef("quest add nope", Log).Contains("only the host"), "non-admin quest add"); }
                finally { FefAdmin.ForceNotAdmin = false; }
            }, 0.3f);

            // -------------------------------------- v1.27: HUD and downed ---
            var pw0 = new object[] { FefPartyWindow.Enabled.Value, FefPartyWindow.Detail.Value, FefPartyWindow.ShowSelf.Value,
                FefPartyWindow.Show.Value, FefPartyWindow.ArmorClass.Value, FefPartyWindow.HideInInventory.Value };
            yield return Step("v127 party window: detail levels, own card, mirrored stats, settings window", () => {
                E(FefHotkeys.All(cfg).Any(e => e.Definition.Key == "TogglePartyWindow"), "no TogglePartyWindow hotkey");

                // Each level picks the right figures.
                FefPartyWindow.Detail.Value = "Compact";
                E(FefPartyWindow.ShowHealth && !FefPartyWindow.ShowStamina && !FefPartyWindow.ShowLevelClass, "Compact");
                FefPartyWindow.Detail.Value = "Standard";
                E(FefPartyWindow.ShowStamina && FefPartyWindow.ShowEitr && FefPartyWindow.ShowLevelClass && !FefPartyWindow.ShowArmorClass, "Standard");
                FefPartyWindow.Detail.Value = "Full";
                E(FefPartyWindow.ShowArmorClass && FefPartyWindow.ShowConditions && FefPartyWindow.ShowDistance && FefPartyWindow.ShowInspiration, "Full");
                FefPartyWindow.Detail.Value = "Custom";
                FefPartyWindow.ArmorClass.Value = false;
                E(!FefPartyWindow.ShowArmorClass, "Custom toggle ignored");

                // Who is shown: the whole party, or everyone nearby, and your own card only if asked.
                FefPartyWindow.Detail.Value = "Full";
                FefPartyWindow.Show.Value = "Everyone nearby";
                FefPartyWindow.ShowSelf.Value = false;
                // With ShowSelf off, the player's own card must not be among the members shown.
                E(FefPartyWindow.Members(player).All(o => o != player), "own card shown with ShowSelf off");
                FefPartyWindow.Show.Value = "Party";
                FefPartyWindow.ShowSelf.Value = true;
                // With Show set to Party and ShowSelf on, exactly one card is expected: the
                // player's own, with stamina matching within 0.01, a positive armour class and max
                // health above 1.
                var cards = FefPartyWindow.Cards(player);
                E(cards.Count == 1 && cards[0].Self && Mathf.Abs(cards[0].Sta - player.GetStamina()) < 0.01f && cards[0].Ac > 0 && cards[0].HpMax > 1f,
                    "own card");

                // Stamina and armour class are mirrored into the ZDO for other clients.
                FefPartyWindow.Mirror(player);
                var z = player.GetComponent<ZNetView>().GetZDO();
                // Mirror writes max stamina (within 0.6) and armour class into the player's ZDO so
                // other clients can show them.
                E(Mathf.Abs(z.GetFloat(FefPartyWindow.KStaMax, -1f) - player.GetMaxStamina()) < 0.6f && z.GetInt(FefPartyWindow.KAc, -1) == FefArmor.AC(player, null), "stats not mirrored to the ZDO");

                // The on/off toggle and the settings window.
                bool was = FefPartyWindow.Enabled.Value;
                // Two toggles return the setting to where it was; it is then forced on, and hiding
                // in the inventory off, so the settings window can open.
                FefPartyWindow.Toggle();
                E(FefPartyWindow.Enabled.Value != was, "toggle");
                FefPartyWindow.Toggle();
                FefPartyWindow.Enabled.Value = true;
                FefPartyWindow.HideInInventory.Value = false;
                // "/party window" must be taken as a party command and open the settings window.
                E(FefParty.HandleChat("/party window") && FefPartyWindowSettings.IsOpen, "settings window didn't open");
                FefPartyWindowSettings.Close();
                E(!FefPartyWindowSettings.IsOpen, "settings window didn't close");
            }, 0.6f);

            yield return Step("v127 party window: the card is drawn", () => {
                // The card drawing is checked a step after the settings were changed, then the
                // saved settings are put back in the order they were stored.
                E(FefPartyGui.LastCardCount >= 1, "no card drawn (" + FefPartyGui.LastCardCount + ")");
                FefPartyWindow.Enabled.Value = (bool)pw0[0]; FefPartyWindow.Detail.Value = (string)pw0[1]; FefPartyWindow.ShowSelf.Value = (bool)pw0[2];
                FefPartyWindow.Show.Value = (string)pw0[3]; FefPartyWindow.ArmorClass.Value = (bool)pw0[4]; FefPartyWindow.HideInInventory.Value = (bool)pw0[5];
            }, 0.1f);

            // Looked up before the step so the step can fail with a clear message when the
            // component is missing.
            var downed = player.GetComponent<FifthEdDowned>();
            yield return Step("v127 Downed: no casting, items, interacting or flying", () => {
                E(downed != null, "no downed component");
                // God mode is turned off so zero health brings the player down; finally turns it
                // back on.
                player.SetGodMode(false);
                try
                {
                    player.SetHealth(0f);
                    E(downed.TryGoDown() && FifthEdDowned.IsDowned(player), "didn't go down");
                    E(FefDownedLock.CantAct(player), "CantAct false while Downed");

                    // A spell, a scroll, an item, a class ability and an interaction.
                    var fairy = player.GetComponent<FairyTraits>();
                    // LastBlocked is cleared before each attempt so each check sees only the
                    // reason that attempt was blocked for.
                    FefDownedLock.LastBlocked = null;
                    fairy.DebugCast(FairyAbility.CureWounds);
                    E(FefDownedLock.LastBlocked == "spell" && FifthEdDowned.IsDowned(player), "a spell went off while Downed");
                    FefDownedLock.LastBlocked = null;
                    E(!fairy.CastFromItem(FairyAbility.CureWounds) && FefDownedLock.LastBlocked == "spell", "a scroll cast went off while Downed");
                    FefDownedLock.LastBlocked = null;
                    // A null item is enough to check that UseItem is refused while Downed.
                    player.UseItem(player.GetInventory(), null, false);
                    E(FefDownedLock.LastBlocked == "item", "UseItem not blocked");
                    FefDownedLock.LastBlocked = null;
                    // When the character has no class, "Fighter" is used so the class key path is
                    // still exercised.
                    player.GetComponent<FairyClassState>()?.TriggerClassKeys(PlayerClass.Get(player) ?? "Fighter", true, false);
                    E(FefDownedLock.LastBlocked == "class ability", "class ability not blocked");
                    FefDownedLock.LastBlocked = null;
                    // Interacting, called through reflection.
                    AccessTools.Method(typeof(Player), "Interact").Invoke(player, new object[] { null, false, false });
                    E(FefDownedLock.LastBlocked == "interact", "interact not blocked");
                    // Flight.
                    var flight = player.GetComponent<FairyFlight>();
                    // The flight component's private Blocked is read through Traverse; characters
                    // without flight skip this check.
                    if (flight != null) E(Traverse.Create(flight).Method("Blocked").GetValue<bool>(), "flight not blocked while Downed");
                    // And still downed: none of the above got you up.
                    E(FifthEdDowned.IsDowned(player), "got up by acting");
                }
                finally { player.SetGodMode(true); }
            }, 0.2f);

            yield return Step("v127 Downed: healing still gets you up", () => {
                // Healing is applied here; whether it ended the Downed state is checked in a later
                // step, "Downed: can act again".
                player.Heal(50f);
            }, 0.6f);

            // ----------------------------------------- v1.28: Druidcraft ---
            var druidFires = new List<GameObject>();
            yield return Step("v128 Druidcraft: the fire rule", () => {
                // Snuff within 20 s of the last lighting, light otherwise.
                E(!FairyTraits.DruidcraftShouldSnuff(100f, -1), "never lit: should light");
                E(FairyTraits.DruidcraftShouldSnuff(100f, 85f), "15 s after lighting: should snuff");
                E(FairyTraits.DruidcraftShouldSnuff(100f, 80f), "20 s after lighting: should still snuff");
                E(!FairyTraits.DruidcraftShouldSnuff(100f, 79f), "21 s after lighting: should light again");

                // Two test fire pits beside the player: one lit, one out.
                var pit = ZNetScene.instance.GetPrefab("fire_pit");
                E(pit != null, "fire_pit prefab missing");
                // Two fire pits are placed three metres to either side of the player.
                foreach (var off in new[] { player.transform.position + player.transform.right * 3f,
                                            player.transform.position - player.transform.right * 3f })
                    druidFires.Add(UnityEngine.Object.Instantiate(pit, off, Quaternion.identity));
                // A fuel of 4 counts as lit and 0 as out for these checks.
                druidFires[0].GetComponent<ZNetView>().GetZDO().Set("fuel", 4f); // lit
                druidFires[1].GetComponent<ZNetView>().GetZDO().Set("fuel", 0f); // out
            }, 0.5f);

            yield return Step("v128 Druidcraft lights all, snuffs only within 20 s", () => {
                try
                {
                    // The pits are destroyed in finally, even if a check fails.
                    E(druidFires.Count == 2 && druidFires[0] != null && druidFires[1] != null, "test fire pits missing");
                    var lit = druidFires[0].GetComponent<ZNetView>().GetZDO();
                    var dark = druidFires[1].GetComponent<ZNetView>().GetZDO();

                    var fairy = player.GetComponent<FairyTraits>();
                    E(fairy != null, "no FairyTraits on the player");

                    // One cast: both pits lit, whatever their state.
                    FairyTraits.LastDruidcraftLightTime = -1f;
                    fairy.ResetSpellCooldownForTest(FairyAbility.Druidcraft);
                    fairy.CastDruidcraft();
                    Log("  cast 1 (one lit, one out): " + FairyTraits.LastDruidcraftFires + ", fuel " + lit.GetFloat("fuel", 0f) + " / " + dark.GetFloat("fuel", 0f));
                    E(lit.GetFloat("fuel", 0f) > 0.01f && dark.GetFloat("fuel", 0f) > 0.01f, "first cast didn't light both");

                    // At once: the fires just started are put out.
                    fairy.ResetSpellCooldownForTest(FairyAbility.Druidcraft);
                    fairy.CastDruidcraft();
                    Log("  cast 2 (right after): " + FairyTraits.LastDruidcraftFires + ", fuel " + lit.GetFloat("fuel", 0f) + " / " + dark.GetFloat("fuel", 0f));
                    // Right after lighting, the next cast is within the 20-second window and must
                    // snuff both pits, fuel at or under 0.01.
                    E(lit.GetFloat("fuel", 0f) <= 0.01f && dark.GetFloat("fuel", 0f) <= 0.01f, "second cast within 20 s didn't snuff both");

                    // After the window: they're lit again.
                    lit.Set("fuel", 4f);
                    // The light time is moved 25 seconds back, outside the 20-second window, so
                    // the third cast lights both pits again.
                    FairyTraits.LastDruidcraftLightTime = Time.time - 25f;
                    fairy.ResetSpellCooldownForTest(FairyAbility.Druidcraft);
                    fairy.CastDruidcraft();
                    Log("  cast 3 (25 s later): " + FairyTraits.LastDruidcraftFires + ", fuel " + lit.GetFloat("fuel", 0f) + " / " + dark.GetFloat("fuel", 0f));
                    E(lit.GetFloat("fuel", 0f) > 0.01f && dark.GetFloat("fuel", 0f) > 0.01f, "cast after the window didn't light both");
                }
                finally
                {
                    foreach (var f in druidFires)
                        if (f != null) ZNetScene.instance.Destroy(f);
                    druidFires.Clear();
                }
            }, 0.3f);

            yield return Step("v128 Sharp Mind: turn it on", () => {
                var feats = player.GetComponent<FairyFeatState>();
                E(feats != null, "no FairyFeatState");
                // Switches the feat on; the readout is checked in the next step.
                feats.SetActive(FairyFeat.SharpMind, true);
            }, 2.5f);

            yield return Step("v128 Sharp Mind readout sits under the minimap in the game font", () => {
                Log("  readout \"" + FairyKeenMindHud.LastText + "\", minimap text copy " + FairyKeenMindHud.UsingMinimapText);
                E(FairyKeenMindHud.UsingMinimapText, "fell back to IMGUI instead of the minimap's own text");
                // The readout must look like "275° W   14:05": a bearing of up to three digits,
                // one of eight compass points, three spaces and a clock.
                E(Regex.IsMatch(FairyKeenMindHud.LastText ?? "", @"^\d{1,3}° (N|NE|E|SE|S|SW|W|NW)   \d\d:\d\d$"), "readout format: " + FairyKeenMindHud.LastText);

                // Is the object actually there, in the right place, and showing?
                var go = GameObject.Find("FEF_SharpMind");
                // The readout object is found by name and must exist and be active.
                E(go != null && go.activeInHierarchy, "readout object not showing");
                var mm = Minimap.instance;
                if (go != null && mm != null && mm.m_mapImageSmall != null)
                {
                    var corners = new Vector3[4];
                    // Unity's world corners run bottom-left, top-left, top-right, bottom-right, so
                    // index 3 is the map's bottom-right and index 2 the readout's top-right.
                    mm.m_mapImageSmall.rectTransform.GetWorldCorners(corners);
                    var mine = new Vector3[4];
                    ((RectTransform)go.transform).GetWorldCorners(mine);
                    Log("  map bottom-right " + corners[3].ToString("F0") + ", readout top-right " + mine[2].ToString("F0"));
                    // The readout's right edge must be within 3 units of the map's, and its top at
                    // most 1 above and less than 40 below the map's bottom.
                    E(Mathf.Abs(mine[2].x - corners[3].x) < 3f && mine[2].y <= corners[3].y + 1f && mine[2].y > corners[3].y - 40f,
                        "readout isn't right under the minimap's bottom-right corner");
                }
            }, 0.2f);

            // ------------------------------------------- v1.28: boots ---
            yield return Step("v128 boots have their own slot", () => {
                var worn = player.GetInventory(); // the character, not the bag

                // Local helper: adds one of the prefab to the inventory and returns the last
                // matching item, the one just added.
                ItemDrop.ItemData Take(string prefab)
                {
                    var go = ObjectDB.instance.GetItemPrefab(prefab);
                    E(go != null, prefab + " missing");
                    E(worn.AddItem(go, 1), "no room for " + prefab);
                    return worn.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                }

                // Declared outside the try so finally can unequip and remove whichever items were
                // created, skipping nulls.
                ItemDrop.ItemData belt = null, boots = null, other = null;
                try
                {
                    belt = Take("FEF_SRD_BeltHillGiant");
                    boots = Take("FEF_SRD_BootsSpeed");
                    other = Take("FEF_SRD_BootsElvenkind");

                    // Boots and belts are told apart.
                    E(FefBootsSlot.IsBoots(boots) && !FefBootsSlot.IsBoots(belt), "IsBoots wrong");

                    // A belt and a pair of boots are worn at the same time.
                    player.EquipItem(belt, false);
                    player.EquipItem(boots, false);
                    Log("  belt on " + player.IsItemEquiped(belt) + ", boots on " + player.IsItemEquiped(boots) + ", feet slot " + (FefBootsSlot.Worn(player)?.m_shared.m_name ?? "-"));
                    E(player.IsItemEquiped(belt) && player.IsItemEquiped(boots), "belt and boots can't be worn together");
                    // Each item's equip status effect must be active on the player while it is
                    // worn.
                    var seman = player.GetSEMan();
                    var bootFx = boots.m_shared.m_equipStatusEffect;
                    var beltFx = belt.m_shared.m_equipStatusEffect;
                    E(bootFx != null && seman.HaveStatusEffect(bootFx.NameHash()), "boots' magic not active");
                    E(beltFx != null && seman.HaveStatusEffect(beltFx.NameHash()), "belt's magic not active");

                    // The second pair replaces the first.
                    player.EquipItem(other, false);
                    // Equipping a second pair must take off the first while leaving the belt on,
                    // and the first pair's effect must end.
                    E(!player.IsItemEquiped(boots) && player.IsItemEquiped(other) && player.IsItemEquiped(belt), "second pair didn't replace the first (or took the belt off)");
                    E(!seman.HaveStatusEffect(bootFx.NameHash()), "first boots' magic stayed after swapping");

                    // Taking them off: back to bare feet, and their magic goes too.
                    player.UnequipItem(other, false);
                    // After the boots come off, the foot slot must be empty and the belt and its
                    // effect must remain.
                    E(!player.IsItemEquiped(other) && FefBootsSlot.Worn(player) == null && player.IsItemEquiped(belt), "taking the boots off went wrong");
                    E(!seman.HaveStatusEffect(other.m_shared.m_equipStatusEffect.NameHash()), "boots' magic stayed after taking them off");
                    E(seman.HaveStatusEffect(beltFx.NameHash()), "belt's magic lost when the boots came off");

                    // A death unequips the boots too.
                    player.EquipItem(boots, false);
                    // The death unequip must take the boots off as well.
                    player.UnequipDeathDropItems();
                    E(FefBootsSlot.Worn(player) == null && !boots.m_equipped, "boots stayed on through the death unequip");
                }
                finally
                {
                    // Off and out of the inventory, whatever happened above.
                    foreach (var it in new[] { belt, boots, other })
                    {
                        if (it == null) continue;
                        if (player.IsItemEquiped(it)) player.UnequipItem(it, false);
                        worn.RemoveItem(it);
                    }
                }
            }, 0.3f);

            // ----------------------------------------- v1.28: Scroll of Revivify ---
            yield return Step("v128 Scroll of Revivify: recipe and hotbar", () => {
                var scroll = ObjectDB.instance.GetItemPrefab(FairyMagicItems.RevivifyScroll);
                E(scroll != null, "scroll prefab missing");
                // The recipe is found by the name of the item it makes.
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.gameObject.name == FairyMagicItems.RevivifyScroll);
                E(recipe != null && recipe.m_enabled, "no recipe");
                Log("  recipe: " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount)) + " at " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "-"));
                // Coins, a ruby and leather scraps.
                var names = recipe.m_resources.Select(r => r.m_resItem.gameObject.name).ToList();
                // Only the presence of coins, leather scraps and a ruby is checked, not their
                // amounts.
                E(names.Contains("Coins") && names.Contains("LeatherScraps") && names.Contains("Ruby"), "recipe isn't coins + leather scraps + ruby");

                // It reads as Revivify.
                var drop = scroll.GetComponent<ItemDrop>().m_itemData.Clone();
                drop.m_dropPrefab = scroll;
                E(FairyMagicItems.ScrollSpell(drop) == FairyAbility.Revivify, "reading it doesn't cast Revivify");
            }, 0.1f);

            yield return Step("v128 Scroll of Revivify saves you from a real death", () => {
                var worn = player.GetInventory();
                var go = ObjectDB.instance.GetItemPrefab(FairyMagicItems.RevivifyScroll);

                // A hotbar slot of our own, remembered and put back at the end.
                int slot = -1;
                // Row 0 is the hotbar; the first empty slot there is used.
                for (int x = 0; x < worn.GetWidth(); x++) if (worn.GetItemAt(x, 0) == null) { slot = x; break; }
                ItemDrop.ItemData kept = null;
                if (slot < 0)
                {
                    // When the row is full, the rightmost unequipped item is copied, taken out and
                    // put back after the test.
                    for (int x = worn.GetWidth() - 1; x >= 0 && kept == null; x--)
                    {
                        var it = worn.GetItemAt(x, 0);
                        if (it != null && !it.m_equipped) { kept = it.Clone(); worn.RemoveItem(it); slot = x; }
                    }
                }
                E(slot >= 0, "no free hotbar slot for the test");
                var scroll = go.GetComponent<ItemDrop>().m_itemData.Clone();
                scroll.m_dropPrefab = go;
                // A stack of 2 lets the check see exactly one scroll used.
                scroll.m_stack = 2;
                E(worn.AddItem(scroll, new Vector2i(slot, 0)), "couldn't put the scroll on the hotbar");
                E(FefRevivifyScroll.OnHotbar(player) != null, "scroll on the hotbar not found");

                // The death saves setting and LastSavedAt are saved and reset so the result comes
                // only from this death.
                bool oldSaves = FifthEdCombat.DeathSaves.Value;
                FefRevivifyScroll.LastSavedAt = -1f;
                try
                {
                    // Death saves and god mode off, so zero health is a real death.
                    FifthEdCombat.DeathSaves.Value = false;
                    player.SetGodMode(false);
                    player.SetHealth(0f);
                    AccessTools.Method(typeof(Character), "CheckDeath").Invoke(player, null);
                    Log("  dead " + player.IsDead() + ", health " + player.GetHealth().ToString("0") + "/" + player.GetMaxHealth().ToString("0") + ", scrolls left " + (FefRevivifyScroll.OnHotbar(player)?.m_stack ?? 0));
                    E(!player.IsDead() && FefRevivifyScroll.LastSavedAt >= 0f, "the scroll didn't stop the death");
                    // The scroll must bring the player back at a third of max health within 1.5;
                    // for example a max of 150 gives 50.
                    E(Mathf.Abs(player.GetHealth() - player.GetMaxHealth() / 3f) < 1.5f, "not back at a third of max health");
                    E((FefRevivifyScroll.OnHotbar(player)?.m_stack ?? 0) == 1, "didn't use exactly one scroll");

                    // Take the second scroll out again.
                    var again = FefRevivifyScroll.OnHotbar(player);
                    worn.RemoveItem(again);
                    E(FefRevivifyScroll.OnHotbar(player) == null, "scroll still found after removing it");
                }
                finally
                {
                    FifthEdCombat.DeathSaves.Value = oldSaves;
                    player.SetGodMode(true);
                    // Health is only refilled if the player is alive.
                    if (!player.IsDead()) player.SetHealth(player.GetMaxHealth());
                    // Put it back the way it was.
                    foreach (var it in worn.GetAllItems().Where(i => i.m_dropPrefab == go).ToList()) worn.RemoveItem(it);
                    if (kept != null && !worn.AddItem(kept, new Vector2i(slot, 0)) && !worn.AddItem(kept))
                        ItemDrop.DropItem(kept, kept.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                }
            }, 0.3f);

            // -------------------------------------------------- v1.28: Bag of Holding ---
            yield return Step("v128 coins in the Bag of Holding pay traders", () => {
                var bag = FairyBagOfHolding.Bag;
                E(bag != null, "no bag");
                var inv = player.GetInventory();
                var coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
                string coin = coinPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // Coin counts in the inventory and the bag are saved so the checks and the cleanup
                // work whatever the player carried.
                int keptInv = FairyBagOfHolding.RawCount(inv, coin, -1, false), keptBag = FairyBagOfHolding.RawCount(bag, coin, -1, false);
                bag.AddItem(coinPrefab, 75);
                try
                {
                    // Counted where the player carries them ...
                    int got = inv.CountItems(coin);
                    Log("  inventory " + keptInv + ", bag " + (keptBag + 75) + ", a shop sees " + got + ", mod prices see " + FenringTalk.CountCoins(player));
                    E(got == keptInv + keptBag + 75, "shops don't count the bag's coins");
                    E(FenringTalk.CountCoins(player) == keptInv + keptBag + 75, "mod prices don't count the bag's coins");

                    // ... and payments take from the bag once the inventory is empty.
                    inv.RemoveItem(coin, keptInv + 30);
                    E(FairyBagOfHolding.RawCount(inv, coin, -1, false) == 0, "inventory coins not used first");
                    E(FairyBagOfHolding.RawCount(bag, coin, -1, false) == keptBag + 45, "the rest didn't come out of the bag");

                    // The same through the mod's own pay path.
                    E(FenringTalk.SpendCoins(player, 5) && FairyBagOfHolding.RawCount(bag, coin, -1, false) == keptBag + 40, "mod spending didn't use the bag");
                }
                finally
                {
                    // Whatever is left in the bag above its saved count is removed, and the
                    // inventory coins, all used up above, are added back.
                    int extra = FairyBagOfHolding.RawCount(bag, coin, -1, false) - keptBag;
                    if (extra > 0) bag.RemoveItem(coin, extra);
                    if (keptInv > 0) inv.AddItem(coinPrefab, keptInv);
                }
            }, 0.2f);

            yield return Step("v128 Bag of Holding trash", () => {
                var bag = FairyBagOfHolding.Bag;
                var inv = player.GetInventory();
                var wood = ObjectDB.instance.GetItemPrefab("Wood");
                string name = wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

                // Bag side: confirming destroys every stack of the row ...
                int before = FairyBagOfHolding.RawCount(bag, name, -1, false);
                bag.AddItem(wood, 12);
                FairyBagOfHoldingGui.AskTrash(bag.GetAllItems().First(i => i.m_shared.m_name == name), null, -1, true);
                E(FairyBagOfHoldingGui.PendingTrash == name, "no confirm asked for the bag row");
                int destroyed = FairyBagOfHoldingGui.ConfirmTrash();
                Log("  bag: destroyed " + destroyed + " wood (had " + (before + 12) + ")");
                E(destroyed == before + 12 && FairyBagOfHolding.RawCount(bag, name, -1, false) == 0, "bag trash didn't destroy every wood stack");
                // After confirming, PendingTrash must be an empty string.
                E(FairyBagOfHoldingGui.PendingTrash == "", "confirm still pending");

                // ... and Keep destroys nothing.
                int keptWood = FairyBagOfHolding.RawCount(inv, name, -1, false);
                inv.AddItem(wood, 10);
                var stack = inv.GetAllItems().Last(i => i.m_shared.m_name == name);
                int size = stack.m_stack;
                // Cancelling must leave the stack size unchanged.
                FairyBagOfHoldingGui.AskTrash(stack, inv, 3, false);
                FairyBagOfHoldingGui.CancelTrash();
                E(stack.m_stack == size, "Keep destroyed something");

                // Inventory side: takes exactly the confirmed amount.
                FairyBagOfHoldingGui.AskTrash(stack, inv, 3, false);
                E(FairyBagOfHoldingGui.ConfirmTrash() == 3 && FairyBagOfHolding.RawCount(inv, name, -1, false) == keptWood + 7, "inventory trash didn't take exactly 3");
                inv.RemoveItem(name, 7);
                if (before > 0) bag.AddItem(wood, before);
            }, 0.1f);

            // The Downed state went away on the healing and everything can be done again.
            yield return Step("v127 Downed: can act again", () => {
                // Checks the healing from the earlier step ended the Downed state, then refills
                // health.
                E(!FifthEdDowned.IsDowned(player) && !FefDownedLock.CantAct(player), "still can't act after healing");
                player.SetHealth(player.GetMaxHealth());
            }, 0.1f);

            // ------------------------------------------ restore the character ---
            yield return Step("v126 restore the character", () => {
                // Every saved key is written back; null values are set back as null for keys that
                // were missing.
                foreach (var kv in saved)
                    CD.Set(player, kv.Key, kv.Value);
                // Race, class, subclass and the bonus level are set again through their own
                // setters, and the level is mirrored.
                Race.Set(player, saved["fairyrace.race"]);
                PlayerClass.Set(player, saved["fairyrace.class"]);
                Subclass.Set(player, saved["fairyrace.subclass"]);
                CD.Mirror(player, "fef_bonus_level", saved["fef_bonus_level"]);
                // Each feat is switched to match the saved list; this is skipped with no feat
                // component.
                if (fs != null)
                    foreach (var f in Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>())
                        fs.SetActive(f, featsBefore.Contains(f));
                // Exhaustion is synced for the player after its on/off setting is put back.
                FefExhaustion.Enabled.Value = exhOn;
                FefExhaustion.Sync(player);
                FefVisuals.ReactionAnimations.Value = reactAnim;
                Log("  restored: level " + PlayerLevel.Level(player) + ", race " + (Race.Get(player) ?? "Human")
                    + ", class " + (PlayerClass.Get(player) ?? "none"));
            }, 0.2f);
        }

        /// <summary>
        /// Throws with the line, the missing word, the option count and the first twelve options.
        /// </summary>
        internal static void Check(string line, string[] want)
        {
            var got = FefAdmin.CompleteLine(line);
            foreach (string w in want)
                E(got.Contains(w), "\"" + line + "\" options lack " + w + " (" + got.Count + ": " + string.Join(" ", got.Take(12)) + ")");
        }

        /// <summary>A fresh copy of an item, with its drop prefab set.</summary>
        internal static ItemDrop.ItemData Copy(string prefab)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            // The drop prefab is set on the copy because the compatibility checks read it to
            // identify the item.
            item.m_dropPrefab = go;
            return item;
        }
    }
}
