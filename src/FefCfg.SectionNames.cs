/*
 * Holds the config section names as public string constants and translates legacy "section.key"
 * names into their current section and key. NewName first renames the old section through
 * FefConfigRename.Sections. It then looks for an exact match in Entries, and otherwise moves the
 * whole section through Moves while keeping the key. Short turns a section name into a compact
 * label, preferring the name of the matching constant, which it finds by reflection. DevFile moves
 * a development file into a dev folder under the config directory once, and always returns the new
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;

namespace FairyRace
{
    /// Config section names, plus the lookup tables that move old section.key pairs to their new home.
    public static class FefCfg
    {
        /// <summary>
        /// The leading digit groups the sections. Consts maps each value back to its field name, so
        /// renaming a constant changes what Short returns for that section.
        /// </summary>
        public const string Interface = "1 Interface";
        public const string Hud = "1 HUD and hotbar";
        public const string PartyFrames = "1 Party frames";
        public const string Hotkeys = "1 Hotkeys";
        public const string Controller = "1 Controller";
        public const string Voice = "1 Voice";
        public const string Language = "1 Language";
        public const string HouseRules = "2 House Rules";
        public const string Rules = "2 Rules";
        public const string Combat = "2 Combat";
        public const string TurnBased = "2 Turn-based";
        public const string Leveling = "2 Leveling";
        public const string Races = "2 Races";
        public const string Classes = "2 Classes";
        public const string AllowedRaces = "2 Allowed races";
        public const string AllowedClasses = "2 Allowed classes";
        public const string RealmForge = "3 Realm Forge";
        public const string Campaign = "3 Campaign and DM";
        public const string Companions = "3 Companions";
        public const string World = "3 World";
        public const string Bestiary = "3 Bestiary";
        public const string Items = "3 Items";
        public const string Debug = "9 Debug";

        /// <summary>
        /// Cache behind Consts; it stays null until the first read and is never rebuilt afterwards.
        /// </summary>
        private static Dictionary<string, string> s_consts;

        /// <summary>
        /// Shorthand used by Entries to build a (new section, new key) pair.
        /// </summary>
        private static KeyValuePair<string, string> P(string section, string key)
        {
            return new KeyValuePair<string, string>(section, key);
        }

        /// <summary>
        /// Yields the section values such as "1 Interface", not the field names, because Consts is
        /// keyed by value.
        /// </summary>
        public static IEnumerable<string> All
        {
            get { return Consts.Keys; }
        }

        // Section value -> constant name.
        private static Dictionary<string, string> Consts
        {
            get
            {
                if (s_consts == null)
                {
                    // Only public static literal string fields are picked up, which are exactly
                    // the section constants. ToDictionary throws if two constants share a value,
                    // so every section value must stay unique. The comparison is ordinal and
                    // case-sensitive, unlike Moves and Entries.
                    s_consts = typeof(FefCfg).GetFields(BindingFlags.Static | BindingFlags.Public)
                        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                        .ToDictionary(f => (string)f.GetRawConstantValue(), f => f.Name, StringComparer.Ordinal);
                }
                return s_consts;
            }
        }

        /// <summary>
        /// Returns null for null or empty input, for input with no dot or a dot first, and when
        /// neither table matches. Example: "FifthEdition.Cover" hits Entries and becomes "2 House
        /// Rules.Cover". "FifthEdition.Foo" misses Entries, falls back to Moves and becomes "2
        /// Rules.Foo".
        /// </summary>
        public static string NewName(string sectionDotKey)
        {
            if (string.IsNullOrEmpty(sectionDotKey)) return null;
            // The split is at the first dot, so any later dots stay part of the key.
            int dot = sectionDotKey.IndexOf('.');
            if (dot <= 0) return null;
            string section = sectionDotKey.Substring(0, dot);
            string key = sectionDotKey.Substring(dot + 1);
            string renamed;
            // The section rename happens before both lookups, so keys in Entries and Moves must
            // use the section name after this rename.
            if (FefConfigRename.Sections.TryGetValue(section, out renamed)) section = renamed;
            KeyValuePair<string, string> entry;
            // An exact entry takes priority over a whole-section move, because it can also rename
            // the key or send a single setting somewhere other than the rest of its section.
            if (Entries.TryGetValue(section + "." + key, out entry)) return entry.Key + "." + entry.Value;
            string moved;
            if (Moves.TryGetValue(section, out moved)) return moved + "." + key;
            return null;
        }

        /// <summary>
        /// Always returns the path under the config folder's FifthEditionFantasy/dev directory,
        /// whether or not anything moved. The move happens only when oldPath exists and nothing is
        /// at the new path yet, so an existing file there is never overwritten and repeat calls do
        /// nothing.
        /// </summary>
        public static string DevFile(string name, string oldPath)
        {
            string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"), "dev");
            string path = Path.Combine(dir, name);
            try
            {
                if (!string.IsNullOrEmpty(oldPath) && File.Exists(oldPath) && !File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    File.Move(oldPath, path);
                    Jotunn.Logger.LogInfo("Config: moved " + oldPath + " to " + path + ".");
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, and the caller still gets the new path even
                // if no file exists there.
                Jotunn.Logger.LogWarning("Config: couldn't move " + oldPath + ": " + e.Message);
            }
            return path;
        }

        /// <summary>
        /// Known values return their field name, so "2 Turn-based" gives "TurnBased". An unknown "7
        /// Odd name-x" loses its digit-only first word and then all whitespace and dashes, giving
        /// "Oddnamex". A section with no numeric prefix keeps all its words.
        /// </summary>
        public static string Short(string section)
        {
            if (string.IsNullOrEmpty(section)) return section;
            string name;
            if (Consts.TryGetValue(section, out name)) return name;
            int space = section.IndexOf(' ');
            // The prefix is stripped only when the text before the first space is all digits and
            // that space is not the first character.
            string rest = space > 0 && section.Substring(0, space).All(char.IsDigit) ? section.Substring(space + 1) : section;
            return new string(rest.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        }

        /// <summary>
        /// Maps an old section name to its new section, ignoring case. NewName uses this only when
        /// Entries has no exact match, and the key is kept unchanged.
        /// </summary>
        public static readonly Dictionary<string, string> Moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Accessibility", Interface },
            { "UI", Interface },
            { "FEFCharacterSheet", Interface },
            { "Achievements", Interface },
            { "BagOfHolding", Interface },
            { "FEFHud", Hud },
            { "FEFHotbar", Hud },
            { "FEFPartyWindow", PartyFrames },
            { "Hotkeys", Hotkeys },
            { "FEFController", Controller },
            { "Voice", Voice },
            { "Language", Language },
            { "FifthEdition", Rules },
            { "FEFCombat", Combat },
            { "TurnBased", TurnBased },
            { "Leveling", Leveling },
            { "Races", Races },
            { "Flight", Races },
            { "FEFFlight", Races },
            { "FEFFeats", Classes },
            { "FEFBackgrounds", Classes },
            { "Mounted", Rules },
            { "AllowedRaces", AllowedRaces },
            { "AllowedClasses", AllowedClasses },
            { "RealmForge", RealmForge },
            { "GamingTables", RealmForge },
            { "AutoDM", Campaign },
            { "Story", Campaign },
            { "Encounters", Campaign },
            { "Companions", Companions },
            { "Party", Companions },
            { "FEFWorld", World },
            { "Travel", World },
            { "Server", World },
            { "Skills", World },
            { "Bestiary", Bestiary },
            { "Items", Items },
            { "MinorAlchemy", Items },
            { "Debug", Debug },
            { "Support", Debug },
        };

        /// <summary>
        /// Maps an exact old "section.key" to a new (section, key) pair, ignoring case. An entry
        /// can also rename the key: "AutoDM.Enabled" becomes the key "AutoDM" in "3 Campaign and
        /// DM". The "2 Rules.SpellSystem" entry moves a setting that is already under a new section
        /// name again.
        /// </summary>
        public static readonly Dictionary<string, KeyValuePair<string, string>> Entries = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "FifthEdition.AbilityScoreEffects", P(HouseRules, "AbilityScoreEffects") },
            { "FifthEdition.HitPointScale", P(HouseRules, "HitPointScale") },
            { "FifthEdition.ShortRestSeconds", P(HouseRules, "ShortRestSeconds") },
            { "FifthEdition.ShortRestCooldown", P(HouseRules, "ShortRestCooldown") },
            { "FifthEdition.ShortRestComfortScaling", P(HouseRules, "ShortRestComfortScaling") },
            { "FifthEdition.AttackRolls", P(HouseRules, "AttackRolls") },
            { "FifthEdition.DeathSaveInterval", P(HouseRules, "DeathSaveInterval") },
            { "FifthEdition.DownedPose", P(Interface, "DownedPose") },
            { "FifthEdition.DownedAlertRange", P(Interface, "DownedAlertRange") },
            { "FifthEdition.RitualSeconds", P(HouseRules, "RitualSeconds") },
            { "FifthEdition.OwlbearWildShape", P(HouseRules, "OwlbearWildShape") },
            { "FifthEdition.AbilitiesCostStamina", P(HouseRules, "AbilitiesCostStamina") },
            { "FifthEdition.AbilityStaminaScale", P(HouseRules, "AbilityStaminaScale") },
            { "FifthEdition.AlignmentDrift", P(HouseRules, "AlignmentDrift") },
            { "AutoDM.Enabled", P(Campaign, "AutoDM") },
            { "FifthEdition.WildShapeCrLimits", P(HouseRules, "WildShapeCrLimits") },
            { "TurnBased.ShowSideMarkers", P(Interface, "ShowSideMarkers") },
            { "TurnBased.MapEnemies", P(Interface, "MapEnemies") },
            { "TurnBased.ShowMovementRing", P(Interface, "ShowMovementRing") },
            { "TurnBased.CombatLogLines", P(Interface, "CombatLogLines") },
            { "FifthEdition.Cover", P(HouseRules, "Cover") },
            { "FifthEdition.Exhaustion", P(HouseRules, "Exhaustion") },
            { "FifthEdition.ExhaustionLethal", P(HouseRules, "ExhaustionLethal") },
            { "FifthEdition.ExhaustionFreezingSeconds", P(HouseRules, "ExhaustionFreezingSeconds") },
            { "FifthEdition.MonsterAttackRolls", P(HouseRules, "MonsterAttackRolls") },
            { "FifthEdition.MonsterGlancingDamage", P(HouseRules, "MonsterGlancingDamage") },
            { "FifthEdition.MonsterCritMultiplier", P(HouseRules, "MonsterCritMultiplier") },
            { "FifthEdition.CantripSaveDamage", P(HouseRules, "CantripSaveDamage") },
            { "GamingTables.Enabled", P(RealmForge, "GamingTables") },
            { "FEFHotbar.Enabled", P(Hud, "Hotbar") },
            { "FEFHotbar.Scale", P(Hud, "HotbarScale") },
            { "FifthEdition.LegendaryBosses", P(HouseRules, "LegendaryBosses") },
            { "FifthEdition.LairActions", P(HouseRules, "LairActions") },
            { "FifthEdition.LegendaryDamageScale", P(HouseRules, "LegendaryDamageScale") },
            { "MinorAlchemy.Enabled", P(Items, "MinorAlchemy") },
            { "FifthEdition.UndeadPatron", P(HouseRules, "UndeadPatron") },
            { "FifthEdition.ReincarnateCoins", P(HouseRules, "ReincarnateCoins") },
            { "FifthEdition.RevivifyWindowSeconds", P(HouseRules, "RevivifyWindowSeconds") },
            { "FifthEdition.RaiseDeadWindowSeconds", P(HouseRules, "RaiseDeadWindowSeconds") },
            { "FifthEdition.SpellsCostStamina", P(HouseRules, "SpellsCostStamina") },
            { "FifthEdition.SpellStaminaCantrip", P(HouseRules, "SpellStaminaCantrip") },
            { "FifthEdition.SpellStaminaBase", P(HouseRules, "SpellStaminaBase") },
            { "FifthEdition.SpellStaminaPerLevel", P(HouseRules, "SpellStaminaPerLevel") },
            { "FifthEdition.ConjureCastSeconds", P(HouseRules, "ConjureCastSeconds") },
            { "FifthEdition.Flanking", P(HouseRules, "Flanking") },
            { "Leveling.ExperienceBar", P(Interface, "ExperienceBar") },
            { "Leveling.MilestonePerChapter", P(HouseRules, "MilestonePerChapter") },
            { "FifthEdition.StrengthCarry", P(HouseRules, "StrengthCarry") },
            { "FifthEdition.StrictCantrips", P(HouseRules, "StrictCantrips") },
            { "FifthEdition.ExtraSpellsKnown", P(HouseRules, "ExtraSpellsKnown") },
            { "FifthEdition.Foraging", P(HouseRules, "Foraging") },
            { "FifthEdition.TrollRegeneration", P(HouseRules, "TrollRegeneration") },
            { "FifthEdition.SeasonDays", P(HouseRules, "SeasonDays") },
            { "FifthEdition.SeasonEffects", P(HouseRules, "SeasonEffects") },
            { "FifthEdition.Darkness", P(HouseRules, "Darkness") },
            { "FifthEdition.HeavyArmorStrength", P(HouseRules, "HeavyArmorStrength") },
            { "FifthEdition.HeavyArmorStrengthSlow", P(HouseRules, "HeavyArmorStrengthSlow") },
            { "FifthEdition.ArmorProficiency", P(HouseRules, "ArmorProficiency") },
            { "FifthEdition.WildMagicSurge", P(HouseRules, "WildMagicSurge") },
            { "FifthEdition.SpellSystem", P(HouseRules, "SpellSystem") },
            { "2 Rules.SpellSystem", P(HouseRules, "SpellSystem") },
        };

        /// <summary>
        /// Old settings that have no new home; NewName does not consult this set.
        /// </summary>
        public static readonly HashSet<string> Retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UI.ColorblindSafe",
        };
    }
}
