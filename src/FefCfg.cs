/*
 * Holds the config section names, the maps that carry old "section.key" entries to their current
 * place, and the set of retired entries. NewName resolves an old name in three steps: it renames
 * the section through FefConfigRename.Sections, then looks for a single-entry move in Entries,
 * then falls back to a whole-section move in Moves. A lazily built map from section value to
 * constant name supports All and Short. DevFile is separate: it builds a path in the config's dev
 * folder and moves a file there once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
namespace FairyRace
{
/// <summary>Config section names, and the maps that carry old section.key entries to their current section.</summary>
public static class FefCfg
{
    /// <summary>
    /// Every section value starts with a number and a space. When a section isn't one of these
    /// constants, Short strips that kind of leading number.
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
    /// Cache for Consts. It stays null until the first read of All or Short, and is built once
    /// after that.
    /// </summary>
    private static Dictionary<string, string> s_consts;
    /// <summary>
    /// Builds an Entries value: Key holds the new section and Value holds the new key name.
    /// </summary>
    private static KeyValuePair<string, string> P(string section, string key) => new KeyValuePair<string, string>(section, key);

    /// <summary>Every section name.</summary>
    public static IEnumerable<string> All => Consts.Keys;

    /// <summary>Section name → the name of its constant, read once by reflection.</summary>
    private static Dictionary<string, string> Consts
    {
        // Callers get the same dictionary every time; nothing clears or rebuilds it.
        get
        {
            // IsLiteral keeps only const fields, so the static readonly Moves, Entries and Retired
            // are skipped. ToDictionary throws on duplicate keys, so two constants with the same
            // section value would break the first read. The comparer is ordinal, so keys are
            // case-sensitive, unlike Moves and Entries.
            if (s_consts == null)
                s_consts = typeof(FefCfg).GetFields(BindingFlags.Static | BindingFlags.Public)
                    .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                    .ToDictionary(f => (string)f.GetRawConstantValue(), f => f.Name, StringComparer.Ordinal);
            // Example: Consts["9 Debug"] is "Debug", and Consts["2 House Rules"] is "HouseRules".
            return s_consts;
        }
    }

    /// <summary>The current "section.key" for an old one, or null when it didn't move.</summary>
    public static string NewName(string sectionDotKey)
    {
        // Null or empty input means nothing to resolve.
        if (string.IsNullOrEmpty(sectionDotKey)) return null;
        // Only the first dot splits the name, so a key may itself contain dots.
        int dot = sectionDotKey.IndexOf('.');
        // No dot (-1) or a leading dot (0) leaves no section, so null.
        if (dot <= 0) return null;
        string section = sectionDotKey.Substring(0, dot);
        string key = sectionDotKey.Substring(dot + 1);
        // The rename comes first, so both maps below are looked up by the renamed section.
        if (FefConfigRename.Sections.TryGetValue(section, out string renamed)) section = renamed;
        // Single-entry moves are checked before section moves, so they win. Example:
        // "FEFHotbar.Scale" becomes "1 HUD and hotbar.HotbarScale", not "1 HUD and hotbar.Scale".
        // Entries also holds a current-section name, "2 Rules.SpellSystem", which moves to House
        // Rules.
        if (Entries.TryGetValue(section + "." + key, out KeyValuePair<string, string> entry)) return entry.Key + "." + entry.Value;
        // Keeps the key and swaps only the section. Example: "FifthEdition.Foo" has no entry, so
        // it becomes "2 Rules.Foo". A current name such as "1 Hotkeys.X" is in neither map and
        // falls through to null.
        if (Moves.TryGetValue(section, out string moved)) return moved + "." + key;
        // Null means neither map knows the name. Lookups ignore case.
        return null;
    }

    /// <summary>Path of a developer file in the config's dev folder; an existing file at the old path is moved there once.</summary>
    public static string DevFile(string name, string oldPath)
    {
        // The result is <BepInEx config path>/FifthEditionFantasy/dev/<name>. Nested Combine joins
        // three parts on runtimes without the params overload.
        string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"), "dev");
        string path = Path.Combine(dir, name);
        try
        {
            // The move happens only when the old file exists and nothing is at the new path yet,
            // so an existing dev file is never overwritten. Once moved, the old path is empty, so
            // later calls do nothing.
            if (!string.IsNullOrEmpty(oldPath) && File.Exists(oldPath) && !File.Exists(path))
            {
                // This method creates the dev folder only when it moves a file. Otherwise the
                // returned path may point into a folder that doesn't exist yet.
                Directory.CreateDirectory(dir);
                File.Move(oldPath, path);
                Jotunn.Logger.LogInfo("Config: moved " + oldPath + " to " + path + ".");
            }
        }
        catch (Exception e)
        {
            // A failed move is only logged. The old file stays where it was, and the new path is
            // still returned.
            Jotunn.Logger.LogWarning("Config: couldn't move " + oldPath + ": " + e.Message);
        }
        // The path is returned whether or not a move happened or succeeded.
        return path;
    }

    /// <summary>A short name for a section: its constant's name, else the section without its number prefix, spaces and dashes.</summary>
    public static string Short(string section)
    {
        // Null and empty are returned unchanged.
        if (string.IsNullOrEmpty(section)) return section;
        // Known sections map to their constant's name, e.g. "1 HUD and hotbar" gives "Hud".
        if (Consts.TryGetValue(section, out string constName)) return constName;
        // Examples of the fallback: "4 Map-Pins Extra" gives "MapPinsExtra". "UI" has no space and
        // stays "UI". "Old Stuff" keeps its first word because "Old" isn't all digits, giving
        // "OldStuff".
        int space = section.IndexOf(' ');
        // space > 0 ignores a leading space, so only a prefix word made entirely of digits is
        // dropped.
        string rest = space > 0 && section.Substring(0, space).All(char.IsDigit) ? section.Substring(space + 1) : section;
        // Removes every whitespace character and dash from what remains.
        return new string(rest.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
    }

    /// <summary>Old section → the section its entries now live in.</summary>
    public static readonly Dictionary<string, string> Moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Accessibility", Interface }, { "UI", Interface }, { "FEFCharacterSheet", Interface }, { "Achievements", Interface }, { "BagOfHolding", Interface },
        { "FEFHud", Hud }, { "FEFHotbar", Hud }, { "FEFPartyWindow", PartyFrames }, { "Hotkeys", Hotkeys }, { "FEFController", Controller },
        { "Voice", Voice }, { "Language", Language }, { "FifthEdition", Rules }, { "FEFCombat", Combat }, { "TurnBased", TurnBased },
        { "Leveling", Leveling }, { "Races", Races }, { "Flight", Races }, { "FEFFlight", Races }, { "FEFFeats", Classes },
        { "FEFBackgrounds", Classes }, { "Mounted", Rules }, { "AllowedRaces", AllowedRaces }, { "AllowedClasses", AllowedClasses },
        { "RealmForge", RealmForge }, { "GamingTables", RealmForge }, { "AutoDM", Campaign }, { "Story", Campaign }, { "Encounters", Campaign },
        { "Companions", Companions }, { "Party", Companions }, { "FEFWorld", World }, { "Travel", World }, { "Server", World }, { "Skills", World },
        { "Bestiary", Bestiary }, { "Items", Items }, { "MinorAlchemy", Items }, { "Debug", Debug }, { "Support", Debug },
    };

    /// <summary>Single old entries → their new section and key.</summary>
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

    /// <summary>Old entries that no longer exist.</summary>
    public static readonly HashSet<string> Retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UI.ColorblindSafe" };
}
}
