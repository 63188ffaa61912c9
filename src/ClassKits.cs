/*
 * Registers the story commands and hotkeys, and implements languages, tool proficiencies, a chance
 * of getting crafting materials back, and once-a-day downtime. Per-player state lives under CD
 * keys: comma-separated lists of picked or trained languages and trained tools, a training counter
 * for each tool or language, and the day the last downtime was spent. Downtime training writes the
 * same lists that FefLanguages and FefTools read, so a finished course shows up at once in Known,
 * Has and the listings. Init binds the config entries, Commands registers the console commands,
 * and Tick polls the two hotkeys.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Story commands: languages, tool proficiencies, downtime, skill challenges,
    /// the campaign journal, class emotes and party sheets.
    /// </summary>
    public static class FefV136Story
    {
        /// <summary>
        /// Both hotkeys stay null until Init binds them; Down returns false for a null entry, so
        /// Tick is harmless before Init.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> PhotoKey;
        public static ConfigEntry<KeyboardShortcut> EmoteKey;

        /// <summary>
        /// A house-rule toggle, bound in Init with a default of true and wrapped by
        /// FairyRacePlugin.AdminOnly; no code in this file reads it.
        /// </summary>
        public static ConfigEntry<bool> Darkness;

        public static void Init(ConfigFile cfg)
        {
            // KeyCode.None as the default leaves each hotkey unassigned until the user sets one.
            PhotoKey = FefHotkeys.Bind(cfg, "JournalPhoto", new KeyboardShortcut(KeyCode.None), "Take a photo for the campaign journal.");
            EmoteKey = FefHotkeys.Bind(cfg, "ClassEmote", new KeyboardShortcut(KeyCode.None), "Your class's signature emote.");
            Darkness = cfg.Bind("2 House Rules", "Darkness", true,
                FairyRacePlugin.AdminOnly("At night outdoors, without darkvision or a light (a torch, a fire nearby), Perception and Investigation checks have disadvantage."));
        }

        /// <summary>
        /// Commands are registered with FefAdmin.Add(name, help, flag), where the flag is true only
        /// on the DM commands. FefAdmin.With attaches typed arguments as (type, name, required)
        /// triples, and Local is the client-side handler.
        /// </summary>
        public static void Commands()
        {
            // languages
            FefAdmin.With(FefAdmin.Add("language", "Your languages; fef language learn <name> while your background still has picks.", false),
                FefArg.Text, "learn", false, FefArg.Text, "language", false).Local = a => FefAdmin.Out(FefLanguages.Command(Player.m_localPlayer, a));

            // tools
            FefAdmin.Add("tools", "Your tool proficiencies.", false).Local = a => FefAdmin.Out(FefTools.Text(Player.m_localPlayer));
            // Both downtime arguments are optional, so a bare "downtime" reaches the
            // help-and-progress branch of FefDowntime.Do.
            FefAdmin.With(FefAdmin.Add("downtime", "Downtime, once a day in a tavern or at home: train <tool|language>, work, carouse, research <creature>, craft scroll|potion|item <name>.", false),
                FefArg.Text, "activity", false, FefArg.Text, "what", false).Local = a => FefAdmin.Out(FefDowntime.Do(Player.m_localPlayer, a));

            // set pieces (server-authoritative)
            var sp = FefAdmin.With(FefAdmin.Add("setpiece", "DM: a set piece as a skill challenge: fef setpiece trial|heist|chase [dc].", true), FefArg.Text, "trial|heist|chase", true, FefArg.Int, "dc", false);
            // The lambda captures sp itself, so ServerLocal receives the command whose Server
            // handler, ServerSetPiece, should run.
            sp.Local = a => FefAdmin.ServerLocal(sp, a);
            sp.Server = FefChallenge.ServerSetPiece;

            // skill challenges
            var cs = FefAdmin.With(FefAdmin.Add("challenge start", "DM: a skill challenge. fef challenge start <successes> <failures> <dc> <name>.", true), FefArg.Int, "successes", true, FefArg.Int, "failures", true, FefArg.Int, "dc", true, FefArg.Text, "name", false);
            cs.Local = a => FefAdmin.ServerLocal(cs, a);
            cs.Server = FefChallenge.ServerStart;
            var ce = FefAdmin.Add("challenge end", "DM: end the skill challenge.", true);
            ce.Local = a => FefAdmin.ServerLocal(ce, a);
            // The server handler ignores any arguments and always ends the challenge with the same
            // reason text.
            ce.Server = a => FefChallenge.ServerEnd("Ended by the DM.");
            // The skill words are joined with no separator, so "sleight of hand" reaches Roll as
            // "sleightofhand".
            FefAdmin.With(FefAdmin.Add("challenge roll", "Roll for the skill challenge: fef challenge roll <skill>.", false), FefArg.Text, "skill", true).Local =
                a => FefAdmin.Out(FefChallenge.Roll(Player.m_localPlayer, string.Join("", a)));
            FefAdmin.Add("challenge", "The running skill challenge.", false).Local = a => FefAdmin.Out(FefChallenge.Text());

            // prophecies
            FefAdmin.Add("campaign prophecy", "The campaign's prophecy, and how much of it has come true.", false).Local =
                a => FefAdmin.Out(FefProphecy.Text(FefRealmPlus.Campaign));

            // personal arcs
            FefAdmin.Add("backstory", "Your personal thread in the running campaign.", false).Local =
                a => FefAdmin.Out(FefBackstory.Text(Player.m_localPlayer));

            // campaign journal, photos, class emotes & the sheet
            FefAdmin.Add("photo", "Take a photo for the campaign journal.", false).Local =
                a => FefAdmin.Out(FefPhoto.Take(Player.m_localPlayer));
            FefAdmin.Add("classemote", "Your class's signature emote.", false).Local =
                a => FefAdmin.Out(FefClassEmote.Do(Player.m_localPlayer));
            // The card goes straight to the system clipboard. The reported line count comes from
            // splitting on '\n', so a card without newlines reports 1.
            FefAdmin.Add("sheet copy", "Copy your character card to the clipboard, ready to paste into Discord.", false).Local = a =>
            {
                var card = FefPartySheet.Card(Player.m_localPlayer);
                GUIUtility.systemCopyBuffer = card;
                FefAdmin.Out("Copied your card (" + card.Split('\n').Length + " lines) - paste it into Discord.");
            };
            // With no argument the joined name is an empty string, which is what
            // FefPartySheet.Text receives for the nearby-players listing.
            FefAdmin.With(FefAdmin.Add("sheet", "Party sheets: the players near you (or one by name).", false), FefArg.Text, "player", false)
                .Local = a => FefAdmin.Out(FefPartySheet.Text(string.Join(" ", a)));
        }

        /// <summary>
        /// Only the skill challenge registers RPCs here; the set piece uses FefChallenge's server
        /// handler as well.
        /// </summary>
        public static void RegisterRpcs()
        {
            FefChallenge.RegisterRpcs();
        }

        /// <summary>
        /// Returns early while FefKeys.Typing is set, so hotkeys don't fire while text is being
        /// entered. Each key calls the same function as its console command and shows the result
        /// top-left through FefLoc.L.
        /// </summary>
        public static void Tick(Player p)
        {
            if (FefKeys.Typing) return;
            if (Down(PhotoKey)) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefPhoto.Take(p)));
            if (Down(EmoteKey)) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefClassEmote.Do(p)));
        }

        /// <summary>
        /// A null entry counts as not pressed.
        /// </summary>
        private static bool Down(ConfigEntry<KeyboardShortcut> k) => k != null && FefKeys.Pressed(k.Value);
    }

    /// <summary>
    /// A character's languages are Common, plus the race's language, plus class extras, plus
    /// background picks (under Key) and downtime-trained languages (under "fef_langs_trained").
    /// </summary>
    public static class FefLanguages
    {
        public const string Key = "fef_langs";

        /// <summary>
        /// The languages that can be picked or trained. Thieves' Cant is not listed, so it comes
        /// only from the Rogue class in Known.
        /// </summary>
        public static readonly string[] All = { "Common", "Dwarvish", "Elvish", "Giant", "Gnomish", "Goblin", "Halfling", "Orc",
            "Abyssal", "Celestial", "Draconic", "Deep Speech", "Infernal", "Primordial", "Sylvan", "Undercommon" };

        /// <summary>The language a race speaks.</summary>
        public static string RaceLanguage(string race)
        {
            // Checks run in order and the first match wins. Contains covers variant names, for
            // example "Hill Dwarf" gives Dwarvish and "Half-Orc" gives Orc. A race that matches
            // nothing, such as "Human", gives null, and Known then adds no race language.
            race = race ?? "";
            if (race.Contains("Dwarf") || race == "Duergar") return "Dwarvish";
            if (race.Contains("Elf") || race == "Drow" || race == "Eladrin") return "Elvish";
            if (race.Contains("Gnome")) return "Gnomish";
            if (race.Contains("Halfling")) return "Halfling";
            if (race.Contains("Orc") || race == "Tuskfolk") return "Orc";
            if (race == "Tiefling" || race == "Witchblood") return "Infernal";
            if (race.Contains("Dragonborn") || race == "Kobold" || race == "Serpentblood") return "Draconic";
            if (race == "Goliath" || race == "Firbolg" || race == "Stonekin") return "Giant";
            if (race == "Goblin" || race == "Hobgoblin" || race == "Bugbear") return "Goblin";
            if (race == "Aasimar" || race == "Aesborn") return "Celestial";
            if (race == "Emberkin" || race == "Windkin" || race == "Tidekin" || race.Contains("Genasi") || race == "Triton") return "Primordial";
            if (race == "Fairy" || race == "Satyr" || race.Contains("Moonblood")) return "Sylvan";
            return null;
        }

        /// <summary>Extra languages from the background: 2 for Sage/Acolyte, 1 for Noble, Outlander, GuildArtisan and Hermit.</summary>
        public static int BackgroundPicks(Player p)
        {
            // A null or unlisted background matches no case and falls through to 0 picks.
            switch (FairyBackgrounds.Get(p))
            {
                case "Sage": case "Acolyte": return 2;
                case "Noble": case "Outlander": case "GuildArtisan": case "Hermit": return 1;
            }
            return 0;
        }

        public static List<string> Picked(Player p)
        {
            // An empty stored value splits to a single "" entry, which the filter drops. Entries
            // are not trimmed, so they must be stored exactly as spelled.
            return (CD.Get(p, Key, "") ?? "").Split(',').Where(x => x.Length > 0).ToList();
        }

        /// <summary>Languages learned through downtime training.</summary>
        public static List<string> Trained(Player p)
        {
            return (CD.Get(p, "fef_langs_trained", "") ?? "").Split(',').Where(x => x.Length > 0).ToList();
        }

        public static List<string> Known(Player p)
        {
            // Distinct removes overlaps, for example a Fairy Druid gets Sylvan from race and class
            // but lists it once. The comparison is case-sensitive.
            var l = new List<string> { "Common" };
            string r = RaceLanguage(Race.Get(p));
            if (r != null) l.Add(r);
            if (PlayerClass.Get(p) == "Druid") l.Add("Sylvan");
            if (PlayerClass.Get(p) == "Rogue") l.Add("Thieves' Cant");
            l.AddRange(Picked(p));
            l.AddRange(Trained(p));
            return l.Distinct().ToList();
        }

        /// <summary>
        /// Matches case-insensitively, unlike the list's Distinct.
        /// </summary>
        public static bool Knows(Player p, string lang) => Known(p).Any(x => x.Equals(lang, StringComparison.OrdinalIgnoreCase));

        public static string Command(Player p, string[] a)
        {
            if (p == null) return "fef: no character loaded.";
            // Computed before the branch so both learning and the listing use the same remaining
            // count. A background with 2 picks and 1 used leaves 1.
            int picks = BackgroundPicks(p) - Picked(p).Count;
            if (a.Length >= 2 && a[0].Equals("learn", StringComparison.OrdinalIgnoreCase))
            {
                // The remaining words are rejoined with spaces, so "learn deep speech" finds "Deep
                // Speech", and the stored name takes its casing from All.
                string name = All.FirstOrDefault(x => x.Equals(string.Join(" ", a.Skip(1)), StringComparison.OrdinalIgnoreCase));
                if (name == null) return "fef: languages: " + string.Join(", ", All) + ".";
                // Checked before picks, so a language already known never uses up a pick.
                if (Knows(p, name)) return "You already speak " + name + ".";
                if (picks <= 0) return "Your background has no language picks left. Learn more with fef downtime train " + name + ".";
                var l = Picked(p); l.Add(name);
                // The list is written with both CD.Set and CD.Mirror, the same pair Train uses for
                // its stores.
                CD.Set(p, Key, string.Join(",", l));
                CD.Mirror(p, Key, string.Join(",", l));
                return "You speak " + name + ".";
            }
            // Reached for any first word other than "learn", or for "learn" with no name.
            return "Languages: " + string.Join(", ", Known(p)) + "." + (picks > 0 ? " Picks left from your background: " + picks + " (fef language learn <name>)." : "");
        }

        /// <summary>The language an NPC's kind speaks – the one its rumours come in.</summary>
        public static string NpcLanguage(RNpc n)
        {
            // Spaces and hyphens are stripped first: "Wood Elf" becomes "WoodElf", which still
            // contains "Elf" and gives Elvish. A null NPC gives null.
            return n == null ? null : RaceLanguage((n.Race ?? "").Replace(" ", "").Replace("-", ""));
        }
    }

    public static class FefTools
    {
        /// <summary>
        /// Canonical lowercase names. Has compares case-sensitively, so ForStation and Innate must
        /// use exactly these spellings.
        /// </summary>
        public static readonly string[] All = { "smith's tools", "leatherworker's tools", "cook's utensils", "alchemist's supplies",
            "brewer's supplies", "herbalism kit", "thieves' tools", "navigator's tools", "cartographer's tools", "carpenter's tools", "mason's tools" };

        /// <summary>Innate tool proficiencies of race, background and class.</summary>
        public static List<string> Innate(Player p)
        {
            // The list can hold duplicates; for example a Dwarf Guild Artisan gets smith's tools
            // twice. Text removes them, and Has is unaffected.
            var l = new List<string>();
            string race = Race.Get(p) ?? "", bg = FairyBackgrounds.Get(p) ?? "", cls = PlayerClass.Get(p) ?? "";
            if (race.Contains("Dwarf") || race == "Duergar") { l.Add("smith's tools"); l.Add("brewer's supplies"); l.Add("mason's tools"); }
            if (race.Contains("Halfling")) l.Add("cook's utensils");
            if (race.Contains("Gnome")) l.Add("alchemist's supplies");
            if (bg == "GuildArtisan") { l.Add("smith's tools"); l.Add("leatherworker's tools"); l.Add("brewer's supplies"); l.Add("alchemist's supplies"); }
            if (bg == "FolkHero" || bg == "Outlander") l.Add("leatherworker's tools");
            if (bg == "FolkHero" || bg == "GuildArtisan") l.Add("carpenter's tools");
            if (bg == "Hermit") l.Add("herbalism kit");
            if (bg == "Soldier") l.Add("cook's utensils");
            if (bg == "Sailor") l.Add("navigator's tools");
            if (bg == "Sage" || bg == "Sailor" || bg == "Outlander") l.Add("cartographer's tools");
            if (cls == "Druid" || cls == "Ranger") l.Add("herbalism kit");
            // Thieves' tools depend on FefSkills rather than on race, background or class
            // directly.
            if (FefSkills.ThievesToolsProficient(p)) l.Add("thieves' tools");
            return l;
        }

        /// <summary>Tool proficiencies earned through downtime training.</summary>
        public static List<string> Trained(Player p)
        {
            return (CD.Get(p, "fef_tools", "") ?? "").Split(',').Where(x => x.Length > 0).ToList();
        }

        public static bool Has(Player p, string tool)
        {
            // A null player has no tools. Innate and Trained are rebuilt on every call.
            return p != null && (Innate(p).Contains(tool) || Trained(p).Contains(tool));
        }

        public static string Text(Player p)
        {
            var all = Innate(p).Concat(Trained(p)).Distinct().ToList();
            return all.Count == 0 ? "No tool proficiencies (train some with fef downtime train <tool>)." : "Tools: " + string.Join(", ", all) + ".";
        }

        /// <summary>The tool a workbench-family station calls for, for crafting tests.</summary>
        public static string ForStation(CraftingStation st, Recipe r)
        {
            // Matching uses substrings of the lowercased station m_name, in order, so a name
            // containing "forge" always means smith's tools. A workbench calls for a tool only for
            // chest, legs, helmet and shoulder items. A null result means no tool applies, and the
            // craft patch then gives nothing back.
            if (st == null) return null;
            string n = (st.m_name ?? "").ToLowerInvariant();
            if (n.Contains("forge")) return "smith's tools";
            if (n.Contains("cauldron") || n.Contains("preptable")) return "cook's utensils";
            if (n.Contains("magetable") || n.Contains("artisan")) return "alchemist's supplies";
            if (n.Contains("workbench") && r != null && r.m_item != null
                && (r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
                 || r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs
                 || r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                 || r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder))
                return "leatherworker's tools";
            return null;
        }
    }

    /// <summary>When crafting with the right tools a 5e character has a 1 in 5 chance to
    /// get one of the recipe's main materials back - only when the craft actually went through.</summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class FefTools_Craft_Patch
    {
        /// <summary>
        /// The text of the most recent refund, kept after the message is shown.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// Records the recipe and how many of its result item the player held before crafting, and
        /// passes both to Postfix through __state. If anything throws, the state stays (null, 0)
        /// and Postfix exits.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out (Recipe r, int before) __state)
        {
            __state = (null, 0);
            try
            {
                Recipe r = __instance.m_craftRecipe;
                if (r != null && r.m_item != null)
                    __state = (r, player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name));
            }
            catch { }
        }

        private static void Postfix(Player player, (Recipe r, int before) __state)
        {
            try
            {
                Recipe r = __state.r;
                // Only the local player's crafts are handled.
                if (r == null || player != Player.m_localPlayer) return;
                // The craft counts as done only if the held count rose; for example 2 before and 3
                // after goes on, 2 and 2 stops.
                if (player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name) <= __state.before) return;
                string tool = FefTools.ForStation(player.GetCurrentCraftingStation(), r);
                if (tool == null || !FefTools.Has(player, tool)) return;
                // Random.value lies in [0, 1], so about one roll in five, below 0.2, gets through.
                // FefToolsTest.Always forces the refund.
                if (UnityEngine.Random.value >= 0.2f && !FefToolsTest.Always) return;
                // The main material is the resource with the largest amount. OrderByDescending is
                // stable, so on a tie the first one listed wins; for example 10 wood and 2 iron
                // give back 1 wood.
                var req = r.m_resources.Where(x => x != null && x.m_resItem != null && x.m_amount > 0).OrderByDescending(x => x.m_amount).FirstOrDefault();
                if (req == null) return;
                player.GetInventory().AddItem(req.m_resItem.gameObject, 1);
                Last = tool + ": saved 1 " + Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
                player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Your " + Last));
            }
            catch { }
        }
    }

    public static class FefDowntime
    {
        /// <summary>
        /// Holds the day number as an invariant-culture string, and Do compares it as a string.
        /// </summary>
        public const string DayKey = "fef_downtime_day";

        /// <summary>Downtime needs a roof: an inn's bed or the crafter's own home.</summary>
        public static bool CanRest(Player p, out string where)
        {
            where = null;
            // A realm instance with a tavern is checked first, then a player-base effect area
            // within radius 30. An exception in the base check is swallowed and counts as not
            // sheltered.
            var inst = FefRealm.InstanceAt(p.transform.position);
            if (inst != null && inst.Realm.Tavern != null) { where = "the inn"; return true; }
            try
            {
                if (EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 30f)) { where = "home"; return true; }
            }
            catch { }
            return false;
        }

        public static string Do(Player p, string[] a)
        {
            if (p == null) return "fef: no character loaded.";
            // The activity is lowercased; everything after it becomes "what", trimmed.
            string act = a.Length > 0 ? (a[0] ?? "").ToLowerInvariant() : "";
            string what = string.Join(" ", a.Skip(1)).Trim();
            // The help screen skips the shelter and once-a-day checks, so it can be read anywhere
            // at any time.
            if (act == "")
                return "Downtime (once a day, in a tavern or at home): train <tool|language>, work, carouse, research <creature>, craft scroll|potion|item <name>.\n"
                    + Progress(p) + "\n" + FefCrafting.Status(p);

            // FairySelfTest.Running bypasses the shelter and daily limits here, and the coin cost
            // in Train.
            if (!CanRest(p, out string where) && !FairySelfTest.Running) return "Downtime needs a roof: a tavern or your own home.";
            // Without an EnvMan the day is 0, so every downtime then shares that one day.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (CD.Get(p, DayKey, "") == day.ToString(System.Globalization.CultureInfo.InvariantCulture) && !FairySelfTest.Running)
                return "You've already spent today's downtime.";

            string r;
            switch (act)
            {
                case "train": r = Train(p, what); break;
                case "work": r = Work(p); break;
                case "carouse": r = Carouse(p); break;
                case "research": r = Research(p, what); break;
                case "craft":
                    // Asking for status without a name returns before the day is marked spent.
                    if (string.IsNullOrEmpty(what)) return FefCrafting.Status(p);
                    r = FefCrafting.Day(p, what); break;
                default: return "fef: downtime train|work|carouse|research|craft.";
            }
            // Results beginning "fef:" are treated as refusals: the day is not spent and nothing
            // is journaled. Failed checks, such as unhelpful research, don't start that way, so
            // they still use up the day.
            if (!r.StartsWith("fef:"))
            {
                CD.Set(p, DayKey, day.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // downtime is campaign events - the DM should see them at the table
                FairyJournal.Log(p, "Downtime: " + r);
            }
            return r;
        }

        public static string Progress(Player p)
        {
            var l = new List<string>();
            foreach (string n in FefTools.All.Concat(FefLanguages.All))
            {
                // Each counter is keyed by the slug, for example "fef_train_smithstools", and
                // holds 1 to 4 while training is under way.
                int v = CD.GetInt(p, "fef_train_" + Slug(n));
                if (v > 0) l.Add(n + " " + v + "/5");
            }
            return l.Count > 0 ? "Training: " + string.Join(", ", l) : "Not training anything.";
        }

        private static string Slug(string s)
        {
            // Keeps letters only: "smith's tools" becomes "smithstools" and "Deep Speech" becomes
            // "deepspeech".
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());
        }

        private static string Train(Player p, string what)
        {
            // an exact match, or a partial one of 4+ letters ("smith" -> "smith's tools")
            string tool = FefTools.All.FirstOrDefault(t => Slug(t) == Slug(what) || (Slug(t).StartsWith(Slug(what)) && Slug(what).Length >= 4));
            // Languages need an exact slug match; there is no partial matching.
            string lang = FefLanguages.All.FirstOrDefault(l => Slug(l) == Slug(what));
            if (tool == null && lang == null) return "fef: train a tool (" + string.Join(", ", FefTools.All) + ") or a language.";
            if (tool != null && FefTools.Has(p, tool)) return "fef: you already have " + tool + ".";
            if (lang != null && FefLanguages.Knows(p, lang)) return "fef: you already speak " + lang + ".";
            // The coins are checked and spent before progress is recorded. Later refusals can't
            // occur, because the "already have" checks come first.
            if (FenringTalk.CountCoins(p) < 25 && !FairySelfTest.Running) return "fef: a day's lessons cost 25 coins.";
            if (!FairySelfTest.Running) FenringTalk.SpendCoins(p, 25);

            string key = tool ?? lang;
            string target = "fef_train_" + Slug(key);
            // Each day adds one. Days 1 to 4 report 1/5 to 4/5, and the fifth day reaches 5 and
            // completes the training.
            int done = CD.GetInt(p, target) + 1;
            if (done < 5)
            {
                CD.Set(p, target, done.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return "A day of practice with " + key + " (" + done + "/5).";
            }
            // Clearing the counter removes it from Progress.
            CD.Set(p, target, null);
            // These are exactly the keys read by FefTools.Trained and FefLanguages.Trained, so the
            // new proficiency counts at once.
            string storeKey = tool != null ? "fef_tools" : "fef_langs_trained";
            var store = (CD.Get(p, storeKey, "") ?? "").Split(',').Where(x => x.Length > 0).ToList();
            store.Add(key);
            CD.Set(p, storeKey, string.Join(",", store));
            CD.Mirror(p, storeKey, string.Join(",", store));
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You are now proficient: " + key));
            return "Training done: " + key + ".";
        }

        /// <summary>Work: the best applicable skill, paid at 2x the check's total in coins.</summary>
        private static string Work(Player p)
        {
            var applicable = new[] { Skill.Athletics, Skill.Performance, Skill.Persuasion, Skill.Survival, Skill.SleightOfHand };
            // Picks the skill with the highest bonus; on ties the earlier one in the array wins.
            // The check runs at DC 0.
            Skill best = applicable.OrderByDescending(s => FefSkills.Bonus(p, s)).First();
            FefSkills.Check(p, best, 0, "A day's work", out string msg);
            // the total the check printed, as "= 18"
            var tm = Regex.Match(msg, @"= (\d+)");
            // Takes the first "= number" in the check message; for example "= 18" pays 36 coins.
            // With no match the total defaults to 10, paying 20.
            int total = tm.Success ? int.Parse(tm.Groups[1].Value) : 10;
            int pay = total * 2;
            var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            // Without ObjectDB or a Coins prefab no coins are added, but the message still states
            // the pay.
            if (coins != null) p.GetInventory().AddItem(coins, pay);
            return "A day's work (" + FefSkills.Name(best) + " " + total + "): " + pay + " coins.";
        }

        /// <summary>Carouse: a night out – some merriment, some troublemakers noticed, and any
        /// NPC talk you pick up.</summary>
        private static string Carouse(Player p)
        {
            // A Persuasion check against DC 12; Cheer runs whatever the outcome.
            bool ok = FefSkills.Check(p, Skill.Persuasion, 12, "Carousing", out string msg);
            FefV135World.Cheer(p, "a night out");
            if (!ok)
            {
                // On a failed check, about half the time notoriety rises by 1 through FefRep.Send.
                if (UnityEngine.Random.value < 0.5f)
                {
                    FefRep.Send("noto|1");
                    return "A night to forget - and some folk won't (" + msg + "). Notoriety +1.";
                }
                return "A loud night that earned you nothing but a headache (" + msg + ").";
            }
            // Takes the first realm NPC in list order that lies within 40 units, not necessarily
            // the nearest. With none, a stock line stands in for the rumour.
            var near = FefRealmNpc.All.FirstOrDefault(n => n != null && n.Npc != null && Vector3.Distance(n.transform.position, p.transform.position) < 40f);
            string rumour = near != null ? FefRumours.Tell(near) : "\"Nothing much happens round here.\"";
            return "You make friends and hear things (" + msg + "): " + rumour;
        }

        /// <summary>Research: an Intelligence (Investigation) test; success teaches you the
        /// creature's lore.</summary>
        private static string Research(Player p, string what)
        {
            if (string.IsNullOrEmpty(what)) return "fef: research <creature> (e.g. troll, draugr).";
            // Matches a prefab that has a Character component, by prefab name or by localized
            // display name, ignoring case. Without a ZNetScene nothing is found.
            var pf = ZNetScene.instance != null
                ? ZNetScene.instance.m_prefabs.FirstOrDefault(x => x != null && x.GetComponent<Character>() != null
                    && (x.name.Equals(what, StringComparison.OrdinalIgnoreCase)
                        || Localization.instance.Localize(x.GetComponent<Character>().m_name).Equals(what, StringComparison.OrdinalIgnoreCase)))
                : null;
            if (pf == null) return "fef: no creature called " + what + ".";
            if (!FefSkills.Check(p, Skill.Investigation, 12, "Researching " + what, out string msg))
                return "The books say little useful about " + what + " (" + msg + ").";
            // Learns under the prefab's name, not the typed text, so "Troll" typed as a display
            // name is stored under the prefab name.
            FefSkills.Learn(p, pf.name);
            return "You learn the ways of the " + what + " (" + msg + "): its lore is yours.";
        }
    }
}
