/*
 * Runs a self-test of the settings migration as a series of steps that the caller drives one at a
 * time. Steps builds each check lazily and passes it to the supplied Step function. The steps
 * share one temporary folder and fixture path, so they must run in order: (b) rereads the file
 * that (a) migrated, and the last step deletes the folder. Load and Migrate repeat the plugin's
 * order: FefConfigRename.Start, then the binds, then Finish. The checks then look at the bound
 * values, at what is left on disk and at the live plugin config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Checks the settings migration. An old file with hand-named sections ([FairyHud], [FifthEdition], [UI],
    // [Accessibility], [Hotkeys], ...) moves into the numbered sections and is kept as .old.
    // yourname.fairyrace.cfg is imported and retired. Development files move into FifthEditionFantasy/dev/.
    public static class FefSelfTest204
    {
        // an old install: every setting under its old section name, values off
        private const string Fixture =
            "[FairyHud]\n" +
            "CastAnimations = false\n" +
            "\n" +
            "[FifthEdition]\n" +
            "Exhaustion = false\n" +
            "AttackRolls = false\n" +
            "DeathSaves = false\n" +
            "\n" +
            "[UI]\n" +
            "ColorblindSafe = true\n" +
            "Scale = 1.4\n" +
            "GoneSetting = 3\n" +
            "\n" +
            "[Accessibility]\n" +
            "ColorblindMode = Off\n" +
            "\n" +
            "[Hotkeys]\n" +
            "CastSpell = P\n" +
            "\n" +
            "[TurnBased]\n" +
            "MapEnemies = false\n" +
            "TurnSeconds = 45\n" +
            "\n" +
            "[GamingTables]\n" +
            "Enabled = false\n" +
            "\n" +
            "[Leveling]\n" +
            "MilestonePerChapter = false\n" +
            "\n" +
            "[Bestiary]\n" +
            "HealthMultiplier = 2\n";

        /// <summary>
        /// Assertion helper: it throws a plain Exception carrying the message when the check fails,
        /// which ends the current step's action.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Wraps the lazy Steps sequence in an IEnumerator so a coroutine can run it, passing each
        /// step object out unchanged as it is produced.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        /// <summary>
        /// Opens a config file the same way the plugin does and binds one entry for each fixture
        /// setting under its new section and key, so the migration has targets to move values into.
        /// </summary>
        private static Fx Load(string path)
        {
            // Forgetting the path first stops anything already cached for this file from leaking
            // into a fresh load, which matters when step (b) loads the same path a second time.
            FefHotkeys.Forget(path);
            // The false argument stops ConfigFile from saving on construction, so the file stays
            // as the fixture wrote it until the migration acts on it.
            ConfigFile cfg = new ConfigFile(path, false);
            // Start has to come before the binds and Finish after them; every Bind in between is a
            // possible target for an old value.
            FefConfigRename.Start(cfg);

            Fx fx = new Fx();
            fx.Cfg = cfg;
            fx.Anim = cfg.Bind<bool>("1 HUD and hotbar", "CastAnimations", true, "t");
            fx.Exhaustion = cfg.Bind<bool>("2 House Rules", "Exhaustion", true, FairyRacePlugin.AdminOnly("t"));
            fx.AttackRolls = cfg.Bind<bool>("2 House Rules", "AttackRolls", true, FairyRacePlugin.AdminOnly("t"));
            // Unlike Exhaustion and AttackRolls, this entry binds under [2 Rules], and step (a)
            // checks that the old value arrives in that section.
            fx.DeathSaves = cfg.Bind<bool>("2 Rules", "DeathSaves", true, FairyRacePlugin.AdminOnly("t"));
            fx.Scale = cfg.Bind<float>("1 Interface", "Scale", 1f, "t");
            // The default is Off, so reading back Deuteranopia shows the old ColorblindSafe = true
            // was folded into this enum and was not just defaulted.
            fx.Colour = cfg.Bind<FefColorblindMode>("1 Interface", "ColorblindMode", FefColorblindMode.Off, "t");
            fx.Cast = cfg.Bind<KeyboardShortcut>("1 Hotkeys", "CastSpell", new KeyboardShortcut(KeyCode.F), "t");
            fx.MapEnemies = cfg.Bind<bool>("1 Interface", "MapEnemies", true, "t");
            fx.TurnSeconds = cfg.Bind<float>("2 Turn-based", "TurnSeconds", 30f, FairyRacePlugin.AdminOnly("t"));
            fx.Tables = cfg.Bind<bool>("3 Realm Forge", "GamingTables", true, FairyRacePlugin.AdminOnly("t"));
            fx.Milestone = cfg.Bind<bool>("2 House Rules", "MilestonePerChapter", true, FairyRacePlugin.AdminOnly("t"));
            fx.Health = cfg.Bind<float>("3 Bestiary", "HealthMultiplier", 1f, FairyRacePlugin.AdminOnly("t"));

            // After Finish, the old sections and keys that had no target, such as GoneSetting, are
            // expected to be gone from the file.
            FefConfigRename.Finish(cfg);
            return fx;
        }

        /// <summary>
        /// Each yield hands one named check, with its action and a float, to the Step function;
        /// nothing runs until the caller moves the enumerator on.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Tick-based names give each run its own temporary folder, so files left by an earlier
            // run cannot affect this one.
            string dir = Path.Combine(Path.GetTempPath(), "fef_v204_" + DateTime.Now.Ticks);
            string path = Path.Combine(dir, "fixture.cfg");
            // The live config is read only in step (d); the other steps work on copies in the
            // temporary folder.
            ConfigFile live = FairyRacePlugin.Instance.Config;

            // the SpellSystem migration: an old Slots value means PlayerChoice now
            string Migrate(string name, string body)
            {
                // Local helper for step (e): it writes one small old-style file, migrates it and
                // returns the SpellSystem value that comes out.
                string file = Path.Combine(dir, name);
                File.WriteAllText(file, body);
                FefHotkeys.Forget(file);
                ConfigFile cfg = new ConfigFile(file, false);
                FefConfigRename.Start(cfg);

                // The default PlayerChoice is what a migrated Slots value should also end up as,
                // so returning the default for Slots is the expected result; an Eitr input must
                // survive unchanged.
                ConfigEntry<string> mode = cfg.Bind<string>("2 House Rules", "SpellSystem", "PlayerChoice",
                    FairyRacePlugin.AdminOnly("t"));

                FefConfigRename.Finish(cfg);
                string disk = File.ReadAllText(file);
                // Orphans may return null; that counts as having no stale SpellSystem entry.
                Dictionary<ConfigDefinition, string> stale = FefHotkeys.Orphans(cfg);
                E(stale == null || !stale.Keys.Any(d => d.Key == "SpellSystem"), name + ": an old SpellSystem entry is left");
                // Each input uses only one of the two old sections, so checking for both covers
                // every case.
                E(!disk.Contains("[FifthEdition]") && !disk.Contains("[2 Rules]"), name + ": the old section is still in the file");
                Log("  " + name + " -> " + mode.Value);
                return mode.Value;
            }

            yield return Step("v204 (a) an old file moves to the numbered sections", () =>
            {
                Directory.CreateDirectory(dir);
                // The fixture is written fresh, so step (a) always starts from the old layout.
                File.WriteAllText(path, Fixture);

                Fx fx = Load(path);
                string migrated = File.ReadAllText(path);
                // Logs only the non-blank, non-comment lines of the migrated file to keep the
                // output short.
                Log("  migrated:\n    " + string.Join("\n    ",
                    migrated.Split('\n').Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToArray()));

                E(!fx.Anim.Value, "FairyHud.CastAnimations didn't reach [1 HUD and hotbar]");
                E(!fx.Exhaustion.Value && !fx.AttackRolls.Value, "[FifthEdition] house rules didn't reach [2 House Rules]");
                E(!fx.DeathSaves.Value, "FifthEdition.DeathSaves didn't reach [2 Rules]");
                E(Mathf.Abs(fx.Scale.Value - 1.4f) < 0.01f, "UI.Scale didn't reach [1 Interface]: " + fx.Scale.Value);
                // Example: ColorblindSafe = true together with ColorblindMode = Off should give
                // Deuteranopia and not Off.
                E(fx.Colour.Value == FefColorblindMode.Deuteranopia,
                    "ColorblindSafe = true with ColorblindMode Off didn't become Deuteranopia: " + fx.Colour.Value);
                E(fx.Cast.Value.MainKey == KeyCode.P, "Hotkeys.CastSpell didn't reach [1 Hotkeys]: " + fx.Cast.Value);
                E(!fx.MapEnemies.Value, "TurnBased.MapEnemies didn't reach [1 Interface]");
                E(Mathf.Abs(fx.TurnSeconds.Value - 45f) < 0.01f, "TurnBased.TurnSeconds didn't reach [2 Turn-based]");
                E(!fx.Tables.Value, "GamingTables.Enabled didn't reach [3 Realm Forge] GamingTables");
                E(!fx.Milestone.Value, "Leveling.MilestonePerChapter didn't reach [2 House Rules]");
                E(Mathf.Abs(fx.Health.Value - 2f) < 0.01f, "Bestiary.HealthMultiplier didn't reach [3 Bestiary]");

                // When Orphans returns entries, none may be left over; a null result skips this
                // check.
                Dictionary<ConfigDefinition, string> stale = FefHotkeys.Orphans(fx.Cfg);
                if (stale != null)
                    E(stale.Count == 0, "old entries left: " + string.Join(", ", stale.Keys.Select(d => d.Section + "." + d.Key).ToArray()));
                // GoneSetting has no new home and ColorblindSafe was merged into ColorblindMode,
                // so neither name may stay in the file.
                foreach (string s in new[] { "[FairyHud]", "[FifthEdition]", "[UI]", "[Accessibility]", "[Hotkeys]",
                                             "[TurnBased]", "[GamingTables]", "[Leveling]", "[Bestiary]",
                                             "GoneSetting", "ColorblindSafe" })
                    E(!migrated.Contains(s), s + " still in the file");

                // The backup must hold the fixture byte for byte, which proves it was taken before
                // anything was rewritten.
                E(File.Exists(path + ".old") && File.ReadAllText(path + ".old") == Fixture,
                    "the old file wasn't kept as .old");
                // The AdminOnly descriptions and the plain "t" descriptions are expected to come
                // out tagged [Server] and [Client] in the written comments.
                E(migrated.Contains("# [Client] t") && migrated.Contains("# [Server] t"),
                    "descriptions aren't tagged [Client] / [Server]");
            }, 0.1f);

            // Checks that a second migration of an already migrated file changes nothing.
            yield return Step("v204 (b) read again: nothing changes", () =>
            {
                string before = File.ReadAllText(path);
                // Overwrites the backup with a marker, so a second backup write would show up as
                // changed content.
                File.WriteAllText(path + ".old", "kept");
                // Moved is compared as a before-and-after count because it keeps growing across
                // runs, while DroppedOnLastRun only counts the last run.
                int movedBefore = FefConfigRename.Moved.Count;

                Fx second = Load(path);
                E(FefConfigRename.DroppedOnLastRun == 0 && FefConfigRename.Moved.Count == movedBefore,
                    "a second run moved " + (FefConfigRename.Moved.Count - movedBefore) + ", dropped " + FefConfigRename.DroppedOnLastRun);
                E(File.ReadAllText(path) == before, "the file changed on the second run");
                E(File.ReadAllText(path + ".old") == "kept", "the backup was written again");
                E(!second.Exhaustion.Value && second.Colour.Value == FefColorblindMode.Deuteranopia, "values changed on the second run");
            }, 0.1f);

            // Checks the import from the old plugin file against a separate copy of a live config,
            // so the real plugin file is left alone.
            yield return Step("v204 (c) yourname.fairyrace.cfg is imported and retired", () =>
            {
                string livePath = Path.Combine(dir, "live.cfg");
                File.WriteAllText(livePath, "[1 HUD and hotbar]\nCastAnimations = true\n");
                FefHotkeys.Forget(livePath);
                ConfigFile liveCopy = new ConfigFile(livePath, false);
                // Disk is read before any Bind, so taken holds only the values the file already
                // had; the import must not overwrite those keys.
                Dictionary<string, string> taken = FefHotkeys.Disk(liveCopy);

                // BeginnerModeForNewCharacters is not in live.cfg, so it is the one value the
                // import is allowed to fill.
                ConfigEntry<bool> beginner = liveCopy.Bind<bool>("1 Interface", "BeginnerModeForNewCharacters", false, "t");
                ConfigEntry<bool> anim = liveCopy.Bind<bool>("1 HUD and hotbar", "CastAnimations", true, "t");

                string old = Path.Combine(dir, "yourname.fairyrace.cfg");
                File.WriteAllText(old,
                    "[FairyCharacterSheet]\nBeginnerModeForNewCharacters = true\n\n" +
                    "[FairyHud]\nCastAnimations = false\n\n" +
                    "[EarTuning]\nCycleKey = Alpha7\n");
                // Of the three old values, CastAnimations is already on disk and CycleKey has no
                // bound entry in liveCopy, so exactly one import is expected.
                int imported = FefConfigRename.ImportOldPlugin(liveCopy, taken, old);

                E(imported == 1, "imported " + imported + " values (want 1)");
                E(beginner.Value, "BeginnerModeForNewCharacters wasn't imported");
                // The old file says false and the live file says true; the value must still be
                // true afterwards.
                E(anim.Value, "an old value overwrote one the live file had");
                // Retiring means renaming the old file to .old, not deleting it.
                E(!File.Exists(old) && File.Exists(old + ".old"), "the old plugin file wasn't renamed to .old");
            }, 0.1f);

            yield return Step("v204 (d) the live config", () =>
            {
                // Every section of the live config must be one of the numbered sections listed in
                // FefCfg.All.
                List<string> sections = live.Keys.Select(d => d.Section).Distinct().ToList();
                List<string> off = sections.Where(s => !FefCfg.All.Contains(s)).ToList();
                E(off.Count == 0, "sections outside the numbered scheme: " + string.Join(", ", off.ToArray()));

                // Leftover entries count as a failure only if they are known old names (they have
                // a NewName or are listed as Retired); other unknown keys are let through.
                Dictionary<ConfigDefinition, string> left = FefHotkeys.Orphans(live);
                if (left != null)
                {
                    List<ConfigDefinition> back = left.Keys
                        .Where(d => FefCfg.NewName(d.Section + "." + d.Key) != null || FefCfg.Retired.Contains(d.Section + "." + d.Key))
                        .ToList();
                    E(back.Count == 0, "old names still in the live file: " +
                        string.Join(", ", back.Select(d => d.Section + "." + d.Key).Take(10).ToArray()));
                }

                // A missing description counts as an empty string here, so it fails the tag check
                // instead of throwing.
                List<ConfigDefinition> noTag = live.Keys
                    .Where(d => !(live[d].Description?.Description ?? "").StartsWith("[Client] ")
                             && !(live[d].Description?.Description ?? "").StartsWith("[Server] "))
                    .ToList();
                E(noTag.Count == 0, "descriptions without [Client] / [Server]: " +
                    string.Join(", ", noTag.Select(d => d.Section + "." + d.Key).Take(10).ToArray()));

                // The [Server] tag must match the admin-only flag in both directions: a tagged
                // client setting fails, and so does an untagged server setting.
                List<ConfigDefinition> wrong = live.Keys
                    .Where(d => live[d].Description.Description.StartsWith("[Server] ") != FefAdmin.IsAdminOnly(live[d]))
                    .ToList();
                E(wrong.Count == 0, "tag doesn't match the admin flag: " +
                    string.Join(", ", wrong.Select(d => d.Section + "." + d.Key).Take(10).ToArray()));

                // Every move target in FefCfg.Entries must be bound in the live config, otherwise
                // values migrated into it would have nowhere to go.
                foreach (KeyValuePair<string, KeyValuePair<string, string>> e in FefCfg.Entries)
                    E(live.ContainsKey(new ConfigDefinition(e.Value.Key, e.Value.Value)),
                        "the move target of " + e.Key + " isn't bound: " + e.Value.Key + "." + e.Value.Value);

                // Entry is expected to resolve the numbered name, the old section name and the
                // unnumbered name to the same entry object.
                ConfigEntryBase scale = FefAdmin.Entry("1 Interface.Scale");
                E(scale != null && FefAdmin.Entry("UI.Scale") == scale && FefAdmin.Entry("Interface.Scale") == scale,
                    "UI.Scale / Interface.Scale don't find [1 Interface] Scale");
                ConfigEntryBase exhaustion = FefAdmin.Entry("FifthEdition.Exhaustion");
                E(exhaustion != null && exhaustion.Definition.Section == "2 House Rules"
                  && FefAdmin.Entry("HouseRules.Exhaustion") == exhaustion,
                    "FifthEdition.Exhaustion doesn't find [2 House Rules] Exhaustion");
                E(FefAdmin.Entry("FairyHud.CastAnimations")?.Definition.Section == "1 HUD and hotbar",
                    "the 1.2.7 name FairyHud.CastAnimations doesn't resolve");
                // GamingTables.Enabled is expected to resolve to the renamed key GamingTables
                // under its new section.
                E(FefAdmin.Entry("GamingTables.Enabled")?.Definition.Key == "GamingTables",
                    "GamingTables.Enabled doesn't find its renamed key");
                // Example: [1 Interface] Scale should appear in the console as Interface.Scale,
                // without the number and the space.
                E(FefAdmin.ConsoleKey(scale) == "Interface.Scale", "console name: " + FefAdmin.ConsoleKey(scale));
                E(!FefAdmin.ConfigKeys().Any(k => k.Contains(" ")), "autofill offers a name with a space");

                // Every one of these keys must exist and be admin-only; a missing key gets " (not
                // found)" added to the message.
                foreach (string key in new[] {
                    "Races.SunlightSensitivity", "Races.Darkvision", "Races.Stonecunning", "Races.RaceSwimming",
                    "Races.HoldBreathSecondsPerMinute", "Mounted.SaddleStrikes", "Mounted.DismountRules",
                    "FEFFeats.ResilientType", "FEFBackgrounds.FolkHeroGridStep",
                    "FEFBackgrounds.OutlanderWeatherForecast", "FEFBackgrounds.FolkHeroGridMax",
                    "Companions.ClimbSteepGround", "Party.CoinShare", "Bestiary.ScaleRagdolls",
                    "RealmForge.LivingPlaces", "RealmForge.RealDoors", "RealmForge.ValheimTerrain",
                    "RealmForge.VanillaSetPieces", "RealmForge.HorizonLandmarks", "RealmForge.PlayerModelNpcs" })
                {
                    ConfigEntryBase e = FefAdmin.Entry(key);
                    E(e != null && FefAdmin.IsAdminOnly(e), key + " isn't a server setting" + (e == null ? " (not found)" : ""));
                }
                E(File.Exists(FefSettingsCatalog.ReadmePath)
                  && File.ReadAllText(FefSettingsCatalog.ReadmePath).Contains("[2 House Rules]"),
                    "README-settings.txt missing or without [2 House Rules]");
                // The real old plugin file in the config folder must already have been retired
                // when the plugin started.
                E(!File.Exists(Path.Combine(Paths.ConfigPath, "yourname.fairyrace.cfg")),
                    "yourname.fairyrace.cfg is still there");

                Log("  " + sections.Count + " sections, " + live.Keys.Count +
                    " settings; imported from the old plugin file this start: " + FefConfigRename.ImportedOnLastRun);
            }, 0.1f);

            // Uses a real file in the config folder because DevFile moves files relative to that
            // location.
            yield return Step("v204 (d) a dev file moves into FifthEditionFantasy/dev/", () =>
            {
                string name = "fef_v204_" + DateTime.Now.Ticks + ".txt";
                string oldPlace = Path.Combine(Paths.ConfigPath, name);
                File.WriteAllText(oldPlace, "x");
                // DevFile is expected to move the file from oldPlace and return its new path under
                // FifthEditionFantasy/dev/.
                string now = FefCfg.DevFile(name, oldPlace);
                try
                {
                    // Separators are turned into forward slashes so the path check also works with
                    // Windows-style paths.
                    E(!File.Exists(oldPlace) && File.Exists(now) && now.Replace('\\', '/').Contains("FifthEditionFantasy/dev/"),
                        "not moved: " + now);
                    // A second call, when the file has already moved, must give back the same path
                    // and not move it again.
                    E(FefCfg.DevFile(name, oldPlace) == now, "a second call gave another path");
                }
                finally { try { File.Delete(oldPlace); File.Delete(now); } catch { } }
                // Runs after the finally block has deleted the test file; it only checks where the
                // racelooks path points.
                E(RaceLooks.ConfigPath.Replace('\\', '/').Contains("FifthEditionFantasy/dev/"),
                    "racelooks file isn't in dev/: " + RaceLooks.ConfigPath);
            }, 0.1f);

            yield return Step("v204 (e) SpellSystem: Slots -> PlayerChoice, Eitr stays Eitr", () =>
            {
                // Tries Slots and Eitr under both old section names, four files in all, each in
                // its own file.
                E(Migrate("spell_fe_slots.cfg", "[FifthEdition]\nSpellSystem = Slots\n") == "PlayerChoice", "[FifthEdition] SpellSystem = Slots didn't become PlayerChoice");
                E(Migrate("spell_rules_slots.cfg", "[2 Rules]\nSpellSystem = Slots\n") == "PlayerChoice", "[2 Rules] SpellSystem = Slots didn't become PlayerChoice");
                E(Migrate("spell_fe_eitr.cfg", "[FifthEdition]\nSpellSystem = Eitr\n") == "Eitr", "[FifthEdition] SpellSystem = Eitr didn't stay Eitr");
                E(Migrate("spell_rules_eitr.cfg", "[2 Rules]\nSpellSystem = Eitr\n") == "Eitr", "[2 Rules] SpellSystem = Eitr didn't stay Eitr");
            }, 0.1f);

            // Deletes the whole temporary folder, including fixture.cfg, its .old and the Migrate
            // files; any error during the delete is ignored.
            yield return Step("v204 clean up", () => { try { Directory.Delete(dir, true); } catch { } }, 0.05f);
        }

        /// <summary>
        /// Holds the file and the entries bound by Load, so a step can read back each migrated
        /// value in its new type.
        /// </summary>
        private class Fx
        {
            public ConfigFile Cfg;
            public ConfigEntry<bool> Anim, Exhaustion, AttackRolls, DeathSaves, MapEnemies, Tables, Milestone;
            public ConfigEntry<float> Scale, TurnSeconds, Health;
            public ConfigEntry<FefColorblindMode> Colour;
            public ConfigEntry<KeyboardShortcut> Cast;
        }
    }
}
