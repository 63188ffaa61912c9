using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace FairyRace
{
    // The Settings tab's map: every config value the mod can offer, grouped by the page it lives on. Two sources: an explicit row
    // (label and, optionally, page) for the things the UI asks for, and everything else, which lands on a page by its config section,
    // humanized from its key name (UpdateUrl shows as Update url).
    //
    // Labels only: the console and any hand-edited .cfg address settings by section.key, which never changes.
    public static class FefSettingsCatalog
    {
        // Pages in the nav, in order; Name looks each one up in PageNames by its position.
        public enum Page { Interface, Hud, Party, Hotkeys, Controller, Voice, Language, Story, Character, HouseRules, Server, Other }

        /// <summary>
        /// Must stay in the same order and count as the Page enum, since Name indexes it by the
        /// enum's integer value.
        /// </summary>
        public static readonly string[] PageNames =
        {
            "Interface",
            "HUD and hotbar",
            "Party frames",
            "Hotkeys",
            "Controller",
            "Voice and audio",
            "Accessibility and language",
            "Story and DM",
            "Character",
            "House Rules",
            "Server",             // admin-only settings outside the house rules
            "Other",              // sections that no rule claims
        };

        // The one spelling of a page's name; everything else points here so a rename can't leave the labels and the README out of step.
        public static string Name(Page p) { return PageNames[(int)p]; }

        // The things the UI asks for: an explicit row (page, label). Key is "section.key". The console and a hand-edited .cfg still
        // address settings by section.key; the page and label are just where the UI shows them.
        sealed class Row { public Page? Page; public string Label; }
        static readonly Dictionary<string, Row> s_rows = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);

        // One row for the register below; without a page the entry's config section decides.
        static void R(string section, string key, string label, Page? page = null)
        {
            // Keyed by "section.key" case-insensitively; registering the same pair twice keeps the
            // later row.
            s_rows[section + "." + key] = new Row { Page = page, Label = label };
        }

        /// <summary>
        /// Runs once before the catalog is first used; every row must be registered here before
        /// PageOf or Label is called.
        /// </summary>
        static FefSettingsCatalog()
        {
            // The Settings tab, top to bottom.
            R("1 Interface", "BeginnerModeForNewCharacters", "Beginner mode for new characters", Page.Character);
            R("1 Interface", "Scale", "Window size");
            R("1 Interface", "TextScale", "Text size", Page.Language);
            R("1 Interface", "ColorblindMode", "Colour-blind palette", Page.Language);
            R("1 Interface", "Ribbon", "Ribbon (the bar of sections at the top)");
            R("1 Interface", "OneWindow", "One inventory window");
            R("1 Interface", "DiceRolls", "Dice on screen");
            R("1 Interface", "ExperienceBar", "Experience bar");
            R("1 Interface", "DownedPose", "Pose while downed");
            R("1 Interface", "DownedAlertRange", "Downed ally alert range");
            R("1 Interface", "MapEnemies", "Turn-based: enemies on the map");
            R("1 Interface", "ShowMovementRing", "Turn-based: movement ring");
            R("1 Interface", "ShowSideMarkers", "Turn-based: side markers");
            R("1 Interface", "CombatLogLines", "Combat log lines");
            R("1 Interface", "AllowAchievementsWhenModded", "Steam achievements while modded");

            R("1 Language", "Language", "Language");
            R("1 Language", "SystemFont", "Use the system font");
            R("1 Language", "LogMissingText", "Log text without a translation");

            R("1 HUD and hotbar", "Hotbar", "Ability hotbar");
            R("1 HUD and hotbar", "HotbarScale", "Ability hotbar size");

            R("9 Debug", "ErrorLogPartSize", "Error log part size", Page.Other);

            // Keys.
            R("1 Hotkeys", "DmTalk", "Talk to the DM");
            R("1 Hotkeys", "DmWindow", "DM tools window");
            R("1 Hotkeys", "RealmWorldMap", "Realm Forge world map");
            R("1 Hotkeys", "CompanionMenu", "Companion menu");
            R("1 Hotkeys", "RecallCompanions", "Recall companions");
            R("1 Hotkeys", "TogglePartyWindow", "Party frames (Shift: party window)");
            R("1 Hotkeys", "HelpAlly", "Help an ally");
            R("1 Hotkeys", "CombatLog", "Combat log");
            R("1 Hotkeys", "TurnReady", "Ready (turn-based)");
            R("1 Hotkeys", "TurnShove", "Shove");
            R("1 Hotkeys", "TurnGrapple", "Grapple");
            R("1 Hotkeys", "TravelPace", "Travel pace");
            R("1 Hotkeys", "Insight", "Insight on a creature");
            R("1 Hotkeys", "JournalPhoto", "Journal photo");
            R("1 Hotkeys", "ClassEmote", "Class emote");
            R("1 Hotkeys", "DmMonsterMove", "DM: move the monster");
            R("1 Hotkeys", "DmMonsterAttack", "DM: monster attacks");
            R("1 Hotkeys", "ItemSlotKeys", "Item slot keys on");
            R("1 Hotkeys", "SwimDown", "Swim down (dive)");
            R("1 Hotkeys", "SwimUp", "Swim up");
            // The rest of the keys take their label from FairyKeybinds (see Label).
        }

        static string KeyOf(ConfigEntryBase e) { return e.Definition.Section + "." + e.Definition.Key; }

        // Which page a single entry belongs on: admin-only settings go to House Rules or Server; one set by the UI goes there;
        // otherwise its config section decides. No match lands on Other, so a new setting shows up rather than hiding.
        public static Page PageOf(ConfigEntryBase e)
        {
            // Admin-only entries are placed before any row or section rule, so even an explicit
            // row's page can't move them out of House Rules or Server. The House Rules test
            // accepts either a FefHouseRules match or the "2 House Rules" section.
            if (FefAdmin.IsAdminOnly(e)) return FefHouseRules.Of(e) != null || e.Definition.Section == "2 House Rules" ? Page.HouseRules : Page.Server;
            // A row with a label but no page falls through to the section switch below, so its
            // label applies while its page comes from the section.
            if (s_rows.TryGetValue(KeyOf(e), out var row) && row.Page.HasValue) return row.Page.Value;
            switch (e.Definition.Section)
            {
                case "1 Interface": return Page.Interface;
                case "1 HUD and hotbar": return Page.Hud;
                case "1 Party frames": return Page.Party;
                case "1 Hotkeys": return Page.Hotkeys;
                case "1 Controller": return Page.Controller;
                case "1 Voice": return Page.Voice;
                case "1 Language": return Page.Language;
                case "3 Campaign and DM": return Page.Story;
                default: return Page.Other;
            }
        }

        // The left-aligned name for a setting: the Row's own label, then the bindings table's name for hotkey and controller
        // entries, then the key name spelled as words; none of the three changes what the key is called in the config file or console.
        public static string Label(ConfigEntryBase e)
        {
            if (s_rows.TryGetValue(KeyOf(e), out var row) && row.Label != null) return row.Label;
            if (e.Definition.Section == "1 Hotkeys" || e.Definition.Section == "1 Controller")
            {
                // Built lazily on the first hotkey or controller label rather than in the static
                // constructor. Once built, it is never rebuilt, even if it came out partial or
                // empty after an exception.
                if (s_keyLabels == null) BuildKeyLabels();
                if (s_keyLabels.TryGetValue(KeyOf(e), out var keyLabel)) return keyLabel;
            }
            return Humanize(e.Definition.Key);
        }

        static Dictionary<string, string> s_keyLabels;

        // Key binds are labelled by their Id, pad binds by their Label; entries that aren't found keep the humanized key name.
        static void BuildKeyLabels()
        {
            s_keyLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var b in FairyKeybinds.All)
                {
                    var entry = b.Entry();
                    // A later bind with the same config entry overwrites an earlier one. Pad
                    // labels are written second, so for a shared entry the pad label wins.
                    if (entry != null) s_keyLabels[KeyOf(entry)] = b.Id;
                }
                foreach (var b in FairyKeybinds.Pad)
                {
                    var entry = b.Entry();
                    if (entry != null) s_keyLabels[KeyOf(entry)] = b.Label;
                }
            }
            catch { /* unlabelled is still only humanized; the tab keeps working */ }
        }

        // Key name to spoken words for display only: split on word boundaries (DownedAlertRange -> "Downed alert range",
        // UpdateUrl -> "Update url"), letting ordinary words drop back to lower case while acronyms and digit runs stay put.
        public static string Humanize(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            // Acronym run (URL followed by another word), word/acronym part, or digit run.
            var words = System.Text.RegularExpressions.Regex.Matches(key, @"[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
            // A key with no letters or digits (only underscores, say) yields no matches and is
            // shown unchanged.
            if (words.Count == 0) return key;
            // Starts at 1 so the first word keeps its capital. A later word is lowered unless it
            // is an all-capital run of two or more letters: UpdateURLPath -> "Update URL path",
            // while a lone capital such as the A in SetAValue becomes "a".
            for (int i = 1; i < words.Count; i++)
                if (words[i].Length <= 1 || !words[i].All(char.IsUpper))
                    words[i] = words[i].ToLowerInvariant();
            var s = string.Join(" ", words.ToArray());
            return s;
        }

        // What the row's tooltip shows: the description without its [Client] / [Server] tag.
        public static string Description(ConfigEntryBase e)
        {
            string text = e?.Description?.Description ?? "";
            // Substring(9) is the length of "[Client] " and "[Server] " with the trailing space.
            // Matching is case-sensitive, and only one leading tag is removed.
            if (text.StartsWith("[Client] ")) text = text.Substring(9);
            else if (text.StartsWith("[Server] ")) text = text.Substring(9);
            return text;
        }

        // Does changing this ask for a restart or a relog to take effect? The description says so where that's true.
        public static bool NeedsRestart(ConfigEntryBase e)
        {
            string text = e?.Description?.Description ?? "";
            // A plain substring test, case-insensitive, so any description that mentions "restart"
            // or "relog" counts, including a negated mention.
            return text.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("relog", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // All of a page's entries, ordered by config section; within the hotkey section the fairy's key binds follow
        // FairyKeybinds.All order and other keys come after them.
        public static List<ConfigEntryBase> Entries(ConfigFile cfg, Page p)
        {
            if (cfg == null) return new List<ConfigEntryBase>();
            // cfg.Keys and the indexer come from BepInEx's ConfigFile; the ordinal section sort
            // keeps the numeric prefixes ("1 ...", "2 ...") grouped in order.
            return cfg.Keys.Select(k => cfg[k]).Where(e => PageOf(e) == p)
                      .OrderBy(e => e.Definition.Section, StringComparer.Ordinal)
                      .ThenBy(e => Order(e))
                      .ToList();
        }

        static int Order(ConfigEntryBase e)
        {
            // Outside the hotkey section everything ties; there a key's place in FairyKeybinds.All decides.
            if (e.Definition.Section != "1 Hotkeys") return 0;
            // A linear scan per entry, and each Entry() call runs again on every sort comparison
            // key. A throwing bind is skipped rather than aborting the whole page.
            for (int i = 0; i < FairyKeybinds.All.Length; i++)
                try { if (FairyKeybinds.All[i].Entry() == e) return i; } catch { }
            // Keys not found in FairyKeybinds.All sort after all of them; this relies on All
            // having fewer than 1000 binds.
            return 1000;
        }

        // README-settings.txt: where each setting lives, rewritten on start when it has changed.
        public static string ReadmePath { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "FifthEditionFantasy"), "README-settings.txt"); } }

        public static string Readme(ConfigFile cfg)
        {
            var txt = new StringBuilder();
            txt.Append("Fifth Edition Fantasy - where each setting lives\n");
            txt.Append("(written by the mod on every start; edit alvovex.fifthedition.cfg or use the Settings tab in game)\n\n");
            txt.Append("  [1 ...]  client settings: each player sets their own (Settings tab).\n");
            txt.Append("  [2 ...]  rules and [3 ...] world: server settings, the same for everyone on a server; only the host or\n");
            txt.Append("           a server admin changes them (Settings > House Rules / Server, or the console).\n");
            txt.Append("  [9 ...]  debug.\n\n");
            txt.Append("Console: fef config list [filter] / get <Section.Key> / set <Section.Key> <value> / reset <Section.Key>.\n");
            txt.Append("Type the section's console name (below): fef config set Interface.Scale 1.2 (old names such as\n");
            txt.Append("UI.Scale still work). alvovex.fifthedition.debugkeys.cfg is read only if you make it by hand.\n\n");
            foreach (var sec in cfg.Keys.Select(k => k.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList())
            {
                // Readme assumes cfg is non-null; WriteReadme checks for null before calling it.
                var entries = cfg.Keys.Where(k => k.Section == sec).Select(k => cfg[k]).ToList();
                // Lists every page a section's entries land on, in first-seen order, so a section
                // split across pages names them all.
                var tabs = entries.Select(PageOf).Distinct().Select(Name).ToList();
                // All() on a section with no entries would be true, but every section here comes
                // from cfg.Keys and so has at least one entry.
                bool admin = entries.All(FefAdmin.IsAdminOnly);
                txt.Append($"[{sec}]  console {FefCfg.Short(sec)}.<key>, {(admin ? "server" : entries.Any(FefAdmin.IsAdminOnly) ? "client and server" : "client")} - Settings > {string.Join(", ", tabs.ToArray())}  ({entries.Count} setting{(entries.Count == 1 ? "" : "s")})\n");
            }
            return txt.ToString();
        }

        public static void WriteReadme(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                // The text is built with "\n", then converted to the platform newline before
                // comparing, so an unchanged file on Windows still compares equal.
                string content = Readme(cfg).Replace("\n", Environment.NewLine);
                var path = ReadmePath;
                // Skips the write when the content is identical, so the file's timestamp only
                // moves when a setting or section changes.
                if (File.Exists(path) && File.ReadAllText(path) == content) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Settings: couldn't write README-settings.txt: {e.Message}"); }
        }
    }
}
