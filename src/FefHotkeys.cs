/*
 * Collects keyboard-shortcut settings into one config section and clears out outdated ones. Disk
 * parses the config file once per path into a flat "Section.Key" map. Bind checks that map to see
 * whether a new key is already on disk, and if not, copies over the first old value it can find.
 * Bind and Retire add names to a shared retired set, and Migrated gathers carry-over notes, so
 * Finish has to run after all binding: it removes matching orphaned entries, saves, and logs.
 * Debug keys go to a separate config file that is not saved on each set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace FairyRace
{
    public static class FefHotkeys
    {
        public const string Section = "1 Hotkeys";

        /// <summary>
        /// Parsed files are cached by config path, and a null config is cached under the empty
        /// string. Forget removes a path so that the next Disk call reads the file again.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> s_disk =
            new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> Disk(ConfigFile cfg)
        {
            string p = cfg?.ConfigFilePath ?? "";
            Dictionary<string, string> d;
            if (s_disk.TryGetValue(p, out d)) return d;
            d = cfg == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                            : ReadFile(cfg.ConfigFilePath);
            s_disk[p] = d;
            return d;
        }
        public static void Forget(string path)
        { if (path != null) s_disk.Remove(path); }
        /// <summary>
        /// Skips blank lines and lines starting with '#'. A "[Name]" line sets the current section,
        /// and each "a = b" line becomes "Name.a" -&gt; "b"; for example, "[Flight]" followed by
        /// "DashKey = F" gives "Flight.DashKey" -&gt; "F". Lines where '=' is missing or comes
        /// first are ignored, keys before any header get a leading ".", and if a read error occurs,
        /// whatever was parsed so far is returned.
        /// </summary>
        public static Dictionary<string, string> ReadFile(string path)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return d;
                string sec = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    if (ln.StartsWith("[") && ln.EndsWith("]")) { sec = ln.Substring(1, ln.Length - 2).Trim(); continue; }
                    int eq = ln.IndexOf('=');
                    if (eq > 0) d[sec + "." + ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Hotkeys: couldn't read " + path + " for migration: " + e.Message); }
            return d;
        }
        public static bool OnDisk(ConfigFile cfg, string def) { return Disk(cfg).ContainsKey(def); }

        public static ConfigEntry<KeyboardShortcut> Bind(ConfigFile cfg, string name, KeyboardShortcut def,
            string description, params string[] oldDefs)
        {
            var disk = Disk(cfg);
            // A value under either the current section or a plain "Hotkeys" section counts as
            // already set, and that blocks migration.
            bool onDisk = disk.ContainsKey(Section + "." + name) || disk.ContainsKey("Hotkeys." + name);
            var entry = cfg.Bind(Section, name, def, description);
            // Old names are recorded even when nothing is migrated, so Finish still drops them. If
            // two entries list the same old name, OldNames keeps the first.
            foreach (string o in oldDefs ?? new string[0])
            { s_retired.Add(o); if (!OldNames.ContainsKey(o)) OldNames[o] = entry; }

            if (!onDisk)
            {
                // Only the first old name found on disk is used, and the break runs whether or not
                // its value parsed.
                foreach (string o in oldDefs ?? new string[0])
                {
                    string raw;
                    if (!disk.TryGetValue(o, out raw)) continue;
                    try
                    {
                        var ks = (KeyboardShortcut)TomlTypeConverter.ConvertToValue(raw, typeof(KeyboardShortcut));
                        // Assigning only when the values differ means that an old value equal to
                        // the current one causes no set.
                        if (!ks.Equals(entry.Value)) entry.Value = ks;
                        Migrated.Add(o + " -> " + Section + "." + name + " = " + raw);
                    }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Hotkeys: couldn't carry over " + o + " (\"" + raw + "\"): " + e.Message); }
                    break;
                }
            }
            return entry;
        }
        /// <summary>
        /// Case-insensitive lookup from an old "Section.Key" to the entry that replaced it.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> OldNames =
            new Dictionary<string, ConfigEntry<KeyboardShortcut>>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> s_retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static void Retire(params string[] defs)
        {
            foreach (string d in defs) s_retired.Add(d);
        }

        /// <summary>
        /// Every key in these sections is dropped. In s_keySections, only keys ending in "Key" or
        /// "KeyV2" are dropped.
        /// </summary>
        static readonly string[] s_retiredSections =
            { "EarTuning", "WingTuning", "TailTuning", "RaceGeomTuning" };
        static readonly string[] s_keySections =
            { "Flight", "FairyMagic", "FairyFeats", "FairyHotbar", "FairyClasses",
              "FairyCharacterSheet", "Support", "FairyBackgrounds" };
        public static readonly List<string> Migrated = new List<string>();
        public static int RemovedOnLastRun = 0;
        static ConfigFile s_debug;
        /// <summary>
        /// The debug file is created on the first call, and later calls reuse it, so all debug keys
        /// share one file.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Debug(string section, string key, KeyboardShortcut def, string description)
        {
            if (s_debug == null)
            {
                s_debug = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                    "alvovex.fifthedition.debugkeys.cfg"), false);
                s_debug.SaveOnConfigSet = false;
            }
            return s_debug.Bind(section, key, def, description);
        }
        public static void Finish(ConfigFile cfg)
        {
            if (cfg == null) return;
            int dropped = 0;
            try
            {
                // Orphans are entries read from disk that no Bind claimed; removing them here
                // keeps them out of the saved file.
                var oph = Orphans(cfg);
                if (oph != null)
                {
                    // ToList copies the keys so the dictionary can be edited while looping.
                    foreach (ConfigDefinition d in oph.Keys.ToList())
                    {
                        string full = d.Section + "." + d.Key;
                        if (s_retired.Contains(full)
                            || s_retiredSections.Any(s => string.Equals(s, d.Section, StringComparison.OrdinalIgnoreCase))
                            || (s_keySections.Any(s => string.Equals(s, d.Section, StringComparison.OrdinalIgnoreCase))
                                && (d.Key.EndsWith("Key", StringComparison.OrdinalIgnoreCase)
                                    || d.Key.EndsWith("KeyV2", StringComparison.OrdinalIgnoreCase))))
                        { oph.Remove(d); dropped++; }
                    }
                }
                RemovedOnLastRun = dropped;
                // Saving only when something was removed or migrated leaves the file untouched
                // otherwise.
                if (dropped > 0 || Migrated.Count > 0) cfg.Save();
                if (dropped > 0 || Migrated.Count > 0)
                    Jotunn.Logger.LogInfo("Hotkeys: config cleaned up - " + dropped + " old entries removed"
                        + (Migrated.Count > 0 ? "; carried over: " + string.Join("; ", Migrated) : "") + ".");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Hotkeys: cleanup failed (harmless, old entries stay): " + e.Message); }
        }

        /// <summary>
        /// Reads the non-public orphan map by reflection, first as a property and then through the
        /// auto-property backing field. Returns null if neither is found or if access throws.
        /// </summary>
        public static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            try
            {
                var p = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                if (p != null)
                    return p.GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
                var f = AccessTools.Field(typeof(ConfigFile), "<OrphanedEntries>k__BackingField");
                return f?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
            }
            catch { return null; }
        }
        public static IEnumerable<ConfigEntryBase> All(ConfigFile cfg)
        {
            if (cfg == null) return Enumerable.Empty<ConfigEntryBase>();
            // Returns only the entries in the hotkey section, and the filter runs again on each
            // enumeration.
            return cfg.Keys.Where(k => k.Section == Section).Select(k => cfg[k]);
        }
    }
}
