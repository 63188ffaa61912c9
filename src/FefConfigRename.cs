using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FairyRace {

    // ------------------------------------------------------------------------------------------
    // config section rename: values written under old section names are carried over to their
    // new names, the stale entries are dropped, the old plugin file is imported once, and every
    // description is tagged.
    // ------------------------------------------------------------------------------------------
    public static class FefConfigRename {

        // counts from the last Finish
        public static int DroppedOnLastRun, ImportedOnLastRun, PrefixedOnLastRun;
        public static string BackupPath;   // the .old copy Start made - null if none was made
        public const string OldPluginFile = "yourname.fairyrace.cfg";

        // section names older versions wrote
        public static readonly Dictionary<string, string> Sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "FairyHud",             "FEFHud" },
            { "FairyCombat",          "FEFCombat" },
            { "FairyBackgrounds",     "FEFBackgrounds" },
            { "FairyHotbar",          "FEFHotbar" },
            { "FairyWorld",           "FEFWorld" },
            { "FairyFlight",          "FEFFlight" },
            { "FairyFeats",           "FEFFeats" },
            { "FairyController",      "FEFController" },
            { "FairyCharacterSheet",  "FEFCharacterSheet" },
        };

        // a value carried over from the old section name, appended to the plugin Load log
        public static readonly List<string> Moved = new List<string>();

        private static readonly FieldInfo s_descField = AccessTools.Field(typeof(ConfigDescription), "<Description>k__BackingField");

        // ------------------------------------------------------------------------------
        // before the first Save: if the config on disk still uses old section names, copy it to
        // <file>.old once.
        public static void Start(ConfigFile cfg) {
            if (cfg == null) return;
            Dictionary<string, string> disk = FefHotkeys.Disk(cfg);
            // Reset on every call so a stale path from an earlier run is never reported.
            BackupPath = null;
            try {
                if (!NeedsMigration(disk)) return;                           // nothing old is on disk
                string backup = cfg.ConfigFilePath + ".old";
                // A backup that already exists is never overwritten, so the first old copy
                // survives repeated starts.
                if (File.Exists(backup) || !File.Exists(cfg.ConfigFilePath)) return;
                File.Copy(cfg.ConfigFilePath, backup);
                BackupPath = backup;
                Jotunn.Logger.LogInfo("Config: sections renamed (numbered groups) - the old file is kept as " + Path.GetFileName(backup) + ".");
            } catch (Exception e) {
                Jotunn.Logger.LogWarning("Config: couldn't back up the old file: " + e.Message);
            }
        }

        // true if any key on disk sits in a section that has moved or been renamed
        public static bool NeedsMigration(IDictionary<string, string> disk) {
            if (disk == null) return false;
            return disk.Keys.Any(k => {
                int dot = k.IndexOf('.');
                // Keys are "Section.Key"; a key with no dot or a leading dot never triggers
                // migration.
                return dot > 0 && (FefCfg.Moves.ContainsKey(k.Substring(0, dot)) || Sections.ContainsKey(k.Substring(0, dot)));
            });
        }

        // ------------------------------------------------------------------------------
        // after the plugin's Load: carry the old values over, retire the stale entries, fold the old
        // plugin file in, tag every description, and save if anything changed.
        // ----------------------------------------------------------------------
        public static void Finish(ConfigFile cfg) {
            if (cfg == null) return;
            try {
                Dictionary<string, string> disk = FefHotkeys.Disk(cfg);
                int moved = Migrate(cfg, disk, out int dropped);
                DroppedOnLastRun = dropped;
                // the old plugin file is only imported when this config lives in the BepInEx config folder
                ImportedOnLastRun = cfg.ConfigFilePath != null && string.Equals(Path.GetDirectoryName(Path.GetFullPath(cfg.ConfigFilePath)), Path.GetFullPath(BepInEx.Paths.ConfigPath).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                    ? ImportOldPlugin(cfg, disk, Path.Combine(BepInEx.Paths.ConfigPath, OldPluginFile)) : 0;
                PrefixedOnLastRun = Prefix(cfg);

                // Saving only when something changed leaves an untouched file unwritten.
                if (dropped > 0 || ImportedOnLastRun > 0 || PrefixedOnLastRun > 0) cfg.Save();

                if (dropped > 0)
                    Jotunn.Logger.LogInfo("Config: moved to the numbered sections - " + moved + " value(s) carried over, " + dropped + " old entr" + (dropped == 1 ? "y" : "ies") + " removed.");
            } catch (Exception e) {
                // Any failure here leaves the already bound defaults in place.
                Jotunn.Logger.LogWarning("Config: section rename failed (harmless, defaults used): " + e.Message);
            }
        }

        // move retired entries into their new home. Returns how many were carried over.
        public static int Migrate(ConfigFile cfg, IDictionary<string, string> disk, out int dropped) {
            int moved = 0;
            dropped = 0;
            // Only orphaned entries, ones no code has bound, are candidates for moving.
            Dictionary<ConfigDefinition, string> current = FefHotkeys.Orphans(cfg);
            if (current == null) return 0;                     // orphaned entries couldn't be read
            string colorblindSafeFlag = null;

            // entries under the old section names go first
            foreach (ConfigDefinition def in current.Keys.OrderBy(d => !Sections.ContainsKey(d.Section) ? 1 : 0).ToList()) {
                string from = def.Section + "." + def.Key;
                string raw = current[def];
                if (FefCfg.Retired.Contains(from)) {
                    // The raw flag is kept so it can be converted after the loop, once the loop's
                    // moves are done.
                    if (string.Equals(from, "UI.ColorblindSafe", StringComparison.OrdinalIgnoreCase)) colorblindSafeFlag = raw;
                    current.Remove(def); dropped++;
                    continue;
                }
                string to = FefCfg.NewName(from);
                // Unmapped orphans are left alone and are neither counted nor removed.
                if (to == null) continue;                              // unknown name BepInEx keeps - fine
                // the old "Slots" value of the spell system is now "PlayerChoice"
                if (string.Equals(to, "2 House Rules.SpellSystem", StringComparison.OrdinalIgnoreCase) && (raw ?? "").Trim().Equals("Slots", StringComparison.OrdinalIgnoreCase)) raw = "PlayerChoice";
                if (Carry(cfg, disk, to, raw, from)) moved++;
                // The old entry is dropped even when Carry declined, so it is never carried on a
                // later run.
                current.Remove(def); dropped++;
            }

            // the old colorblind-safe toggle became a mode - switched on, it maps to Deuteranopia
            if (colorblindSafeFlag != null && colorblindSafeFlag.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) {
                ConfigDefinition modeDef = new ConfigDefinition("1 Interface", "ColorblindMode");
                // A mode the user has already changed from Off is never overwritten by the old
                // flag.
                if (cfg.ContainsKey(modeDef) && cfg[modeDef].GetSerializedValue() == FefColorblindMode.Off.ToString()) {
                    cfg[modeDef].SetSerializedValue(FefColorblindMode.Deuteranopia.ToString());
                    Moved.Add("UI.ColorblindSafe = true -> 1 Interface.ColorblindMode = Deuteranopia");
                    moved++;
                }
            }
            return moved;
        }

        // sets the value from its serialized text, so the target entry's own converter parses it.
        // Returns true if anything was carried over; the caller removes the old entry either way.
        private static bool Carry(ConfigFile cfg, IDictionary<string, string> disk, string target, string raw, string from) {
            int dot = target.IndexOf('.');
            // The target name is split at its first dot into section and key.
            ConfigDefinition def = new ConfigDefinition(target.Substring(0, dot), target.Substring(dot + 1));
            // A value the user already wrote under the new name wins over the old one.
            if (!cfg.ContainsKey(def) || (disk != null && disk.ContainsKey(target))) return false;   // already has a value (user already on the new name)
            try {
                ConfigEntryBase entry = cfg[def];
                // Setting only on a difference avoids a needless change event.
                if (entry.GetSerializedValue() != raw) entry.SetSerializedValue(raw);
                Moved.Add(from + " -> " + target + " = " + raw);
                return true;
            } catch (Exception e) {                    // old hand-edited value isn't parseable - the new default stands
                Jotunn.Logger.LogWarning("Config: couldn't carry over " + from + " (\"" + raw + "\"): " + e.Message);
                return false;
            }
        }

        // -------------------------------------------------------------------------------- old file
        // Fold the old plugin file into this one, once: each old value moves to its new name, anything
        // already on disk under the new name wins, and the old file is renamed to <file>.old so the
        // import never repeats. Returns how many were imported.
        public static int ImportOldPlugin(ConfigFile cfg, IDictionary<string, string> disk, string path) {
            if (cfg == null || string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            int imported = 0;
            try {
                HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null disk means nothing is claimed yet.
                foreach (string k in disk != null ? (IEnumerable<string>)disk.Keys : Enumerable.Empty<string>()) {
                    // An old-name key on disk also claims its new home, so the user's value is
                    // never replaced by the old file's.
                    claimed.Add(FefCfg.NewName(k) ?? k);                       // a present home is the user's, even under the old name
                    ConfigEntry<KeyboardShortcut> hk;
                    if (FefHotkeys.OldNames.TryGetValue(k, out hk)) claimed.Add(hk.Definition.Section + "." + hk.Definition.Key);
                }
                foreach (KeyValuePair<string, string> kv in FefHotkeys.ReadFile(path)) {
                    string target;
                    ConfigEntry<KeyboardShortcut> hk;
                    if (FefHotkeys.OldNames.TryGetValue(kv.Key, out hk))       // old hotkey names
                        target = hk.Definition.Section + "." + hk.Definition.Key;
                    else
                        target = FefCfg.NewName(kv.Key);      // numbered renames
                    // Once an imported value fills a target, later entries from the same file for
                    // it are skipped.
                    if (target == null || claimed.Contains(target)) continue;  // none, or the user already chose
                    // disk is null here because claimed already covers what is on disk.
                    if (Carry(cfg, null, target, kv.Value, OldPluginFile + " " + kv.Key)) { imported++; claimed.Add(target); }
                }
                string backup = path + ".old";
                // An earlier .old is deleted first because File.Move fails when the destination
                // exists.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
                Jotunn.Logger.LogInfo("FEF config: imported " + imported + " value(s) from " + Path.GetFileName(path) + ", renamed it to " + Path.GetFileName(backup) + ".");
            } catch (Exception e) {
                Jotunn.Logger.LogWarning("Config: couldn't retire " + path + ": " + e.Message);
            }
            return imported;
        }

        // ------------------------------------------------------------------------------
        // each description gains a leading "[Server] " or "[Client] " tag and, for an entry in the
        // house-rules catalog, its rule text followed by " | ". Returns how many were tagged.
        public static int Prefix(ConfigFile cfg) {
            if (cfg == null || s_descField == null) return 0;
            int changed = 0;
            foreach (ConfigDefinition def in cfg.Keys.ToList()) {
                ConfigEntryBase e = cfg[def];
                ConfigDescription d = e.Description;
                if (d == null) continue;
                string old = d.Description ?? "";
                // A leading "[" means already tagged; without this a re-run would stack prefixes.
                if (old.StartsWith("[")) { continue; }                                // already tagged (re-bind without Save)
                var rule = FefHouseRules.Of(e);
                string prefix = (FefAdmin.IsAdminOnly(e) ? "[Server] " : "[Client] ") + (rule != null ? FefHouseRules.Text(rule) + " | " : "");
                // The description has no public setter, so its backing field is written by
                // reflection.
                try { s_descField.SetValue(d, prefix + old); changed++; }
                catch (Exception ex) { Jotunn.Logger.LogWarning("Config: couldn't tag " + def.Section + "." + def.Key + ": " + ex.Message); return changed; }
            }
            return changed;
        }
    }
}
