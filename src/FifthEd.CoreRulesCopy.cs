/*
 * Computes a character's tabletop-style numbers (ability scores, modifiers, proficiency, saves,
 * spell DC, hit points) and tracks the spending and restoring of spell slots, pact slots, Eitr,
 * innate casts and class resources. Permanent choices (base scores, manual bonuses, ASI picks) are
 * comma strings in the player's m_customData under their own keys, while spend counts live in one
 * serialized State string under StateKey. GetState parses that string through a per-player cache,
 * and every change must go back through Save so the stored string and the cache stay in step.
 * ShortRest and LongRest are the points that clear spend counts, each calling out to other rule
 * modules.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// House-rule layer over Valheim: six ability scores with racial and
    /// class-priority bonuses, spell slots or Eitr casting, warlock pact magic,
    /// class resources, and short versus long rests.
    /// </summary>
    public static class FifthEd
    {
        /// <summary>
        /// Admin-bound setting naming the spell payment mode (PlayerChoice, Slots or Eitr); this
        /// class only binds it and does not read it.
        /// </summary>
        public static ConfigEntry<string> SpellSystem;
        /// <summary>
        /// When off, SpellScale skips the casting-ability damage term; a null entry before Init
        /// counts as on.
        /// </summary>
        public static ConfigEntry<bool> AbilityScoreEffects;
        /// <summary>
        /// Multiplier on FifthEditionHp for BonusMaxHealth; ShortRest also uses it for hit-die
        /// healing but treats zero or less as 1, so turning off bonus health does not turn off
        /// hit-die healing.
        /// </summary>
        public static ConfigEntry<float> HitPointScale;
        public static ConfigEntry<float> ShortRestSeconds;
        /// <summary>
        /// Bound here but not read anywhere in this class.
        /// </summary>
        public static ConfigEntry<float> ShortRestCooldown;
        public static ConfigEntry<bool> ShortRestComfortScaling;

        /// <summary>
        /// Seconds a short rest takes for this player: ShortRestSeconds, cut by 6.5% for each
        /// comfort level above 1 and never below 35% of the base or below one second. Example with
        /// the 60 second default: comfort 5 gives 60 × (1 − 0.065 × 4) = 44.4 s; comfort 11 or
        /// higher hits the 35% floor, 21 s.
        /// </summary>
        public static float ShortRestSecondsFor(Player p)
        {
            // Falls back to 60 seconds when Init has not run yet, and never lets a zero or
            // negative setting through.
            float baseSeconds = Mathf.Max(1f, ShortRestSeconds != null ? ShortRestSeconds.Value : 60f);
            // A null player or comfort scaling turned off gets the unscaled time.
            if (p == null || (ShortRestComfortScaling != null && !ShortRestComfortScaling.Value)) return baseSeconds;
            // Comfort below 1 is treated as 1, so it can never lengthen the rest.
            int comfort = Mathf.Max(1, p.GetComfortLevel());
            return Mathf.Max(1f, baseSeconds * Mathf.Max(0.35f, 1f - 0.065f * (comfort - 1)));
        }

        // DMG spell points (Eitr Casting) versus the older slot design.
        // Slots: 2014 spell slots, restored by a long rest.
        // Eitr: spells cost Eitr instead - see FefEitrCasting.
        // PlayerChoice: each character picks at Session Zero.
        public static bool UsesEitr(Player p)
        {
            // The casting mode is decided wholly by FefEitrCasting.Uses; UsesSlots is always its
            // exact negation, so every caller here lands in exactly one of the two paths.
            return FefEitrCasting.Uses(p);
        }

        public static bool UsesSlots(Player p)
        {
            return !FefEitrCasting.Uses(p);
        }

        /// <summary>True when the local player pays for spells with slots.</summary>
        public static bool SlotsMode => UsesSlots(Player.m_localPlayer);

        /// <summary>
        /// Registers every house-rule setting under the "2 House Rules" section and then hands the
        /// same ConfigFile to the other rule modules so they can bind theirs; call once before any
        /// other member reads a setting, since until then the entries are null and each reader uses
        /// its own fallback.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            SpellSystem = cfg.Bind("2 House Rules", "SpellSystem", "PlayerChoice",
                FairyRacePlugin.AdminOnly(
                    "How spells are paid for. Slots = 2014 spell slots for everyone. Eitr = Eitr Casting (the DMG spell points: an Eitr pool, 10-45 Eitr per spell level) for everyone. PlayerChoice = each character picks at Session Zero (Settings > Character to switch, on a long rest).",
                    new FefChoice(new[] {"PlayerChoice", "Slots", "Eitr"})));
            // FefEitrCasting binds its settings straight after SpellSystem and before the
            // remaining entries here.
            FefEitrCasting.Init(cfg);
            AbilityScoreEffects = cfg.Bind("2 House Rules", "AbilityScoreEffects", true,
                FairyRacePlugin.AdminOnly(
                    "Ability modifiers affect melee (STR), bow/crossbow (DEX) and spell (casting ability) damage by 5% per point, and carry weight (STR)."));
            HitPointScale = cfg.Bind("2 House Rules", "HitPointScale", 1f,
                FairyRacePlugin.AdminOnly(
                    "Multiplier for the extra max health from your class hit dice (0 turns it off)."));
            ShortRestSeconds = cfg.Bind("2 House Rules", "ShortRestSeconds", 60f,
                FairyRacePlugin.AdminOnly(
                    "Seconds you must sit by a fire, without taking damage, for a short rest."));
            ShortRestCooldown = cfg.Bind("2 House Rules", "ShortRestCooldown", 300f,
                FairyRacePlugin.AdminOnly("Seconds after a short rest before the next one can start."));
            ShortRestComfortScaling = cfg.Bind("2 House Rules", "ShortRestComfortScaling", true,
                FairyRacePlugin.AdminOnly(
                    "Comfort makes short rests faster: each comfort level above 1 takes 6.5% off ShortRestSeconds (down to 35%)."));
            // Combat, ritual, conjuration, wild shape, ability cooldown and armor rule modules
            // each bind their own settings in this order.
            FifthEdCombat.Init(cfg);
            FefRitual.Init(cfg);
            FefConjureCast.Init(cfg);
            FefWildShapeForms.Init(cfg);
            FefAbilityCd.Init(cfg);
            FefArmorRules.Init(cfg);
        }

        /// <summary>
        /// Short and long names indexed by (int)Abil; RaceBonus rows, ClassPriority-driven arrays
        /// and every int[6] score array in this class use this same index order.
        /// </summary>
        public static readonly string[] AbilNames = { "STR", "DEX", "CON", "INT", "WIS", "CHA" };
        public static readonly string[] AbilLong =
        {
            "Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma",
        };

        /// <summary>15 14 13 12 10 8 assigned in the class standard order.</summary>
        public static readonly int[] StandardArray = { 15, 14, 13, 12, 10, 8 };

        /// <summary>
        /// Per class, the abilities in the order StandardArray values are handed out by
        /// DefaultBase: first entry gets 15, last gets 8. Classes not listed get all 10s.
        /// </summary>
        private static readonly Dictionary<string, Abil[]> ClassPriority = new Dictionary<string, Abil[]>
        {
            {"Barbarian", new[] {Abil.STR, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.INT}},
            {"Bard", new[] {Abil.CHA, Abil.DEX, Abil.CON, Abil.WIS, Abil.INT, Abil.STR}},
            {"Cleric", new[] {Abil.WIS, Abil.CON, Abil.STR, Abil.DEX, Abil.CHA, Abil.INT}},
            {"Druid", new[] {Abil.WIS, Abil.CON, Abil.DEX, Abil.INT, Abil.CHA, Abil.STR}},
            {"Fighter", new[] {Abil.STR, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.INT}},
            {"Monk", new[] {Abil.DEX, Abil.WIS, Abil.CON, Abil.STR, Abil.INT, Abil.CHA}},
            {"Paladin", new[] {Abil.STR, Abil.CHA, Abil.CON, Abil.WIS, Abil.DEX, Abil.INT}},
            {"Ranger", new[] {Abil.DEX, Abil.WIS, Abil.CON, Abil.STR, Abil.INT, Abil.CHA}},
            {"Rogue", new[] {Abil.DEX, Abil.CON, Abil.INT, Abil.WIS, Abil.CHA, Abil.STR}},
            {"Sorcerer", new[] {Abil.CHA, Abil.CON, Abil.DEX, Abil.WIS, Abil.INT, Abil.STR}},
            {"Warlock", new[] {Abil.CHA, Abil.CON, Abil.DEX, Abil.WIS, Abil.INT, Abil.STR}},
            {"Wizard", new[] {Abil.INT, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.STR}},
            {"Runesmith", new[] {Abil.INT, Abil.CON, Abil.DEX, Abil.STR, Abil.WIS, Abil.CHA}},
        };

        /// <summary>
        /// Racial ability bonuses per race id in AbilNames order (STR, DEX, CON, INT, WIS, CHA);
        /// for example Goliath is +2 STR and +1 CON, Human +1 to everything. Races missing here are
        /// looked up in FefRaceTraits.NewRaceBonus next.
        /// </summary>
        private static readonly Dictionary<string, int[]> RaceBonus = new Dictionary<string, int[]>
        {
            {"Fairy", new[] {0, 2, 0, 0, 0, 1}},
            {"Skyfolk", new[] {0, 2, 0, 0, 1, 0}},
            {"Owlkin", new[] {0, 2, 0, 0, 1, 0}},
            {"Glidefolk", new[] {0, 2, 1, 0, 0, 0}},
            {"Halfling", new[] {0, 2, 0, 0, 0, 1}},
            {"Gnome", new[] {0, 0, 1, 2, 0, 0}},
            {"Kobold", new[] {0, 2, 0, 0, 1, 0}},
            {"Goblin", new[] {0, 2, 1, 0, 0, 0}},
            {"DeepGnome", new[] {0, 1, 0, 2, 0, 0}},
            {"Tiefling", new[] {0, 0, 0, 1, 0, 2}},
            {"Emberkin", new[] {0, 0, 2, 1, 0, 0}},
            {"Duergar", new[] {1, 0, 2, 0, 0, 0}},
            {"Dwarf", new[] {0, 0, 2, 0, 1, 0}},
            {"Triton", new[] {1, 0, 1, 0, 0, 1}},
            {"Serpentblood", new[] {0, 0, 0, 1, 0, 2}},
            {"ShadowElf", new[] {0, 2, 1, 0, 0, 0}},
            {"Goliath", new[] {2, 0, 1, 0, 0, 0}},
            {"Tuskfolk", new[] {0, 0, 2, 0, 1, 0}},
            {"Firbolg", new[] {1, 0, 0, 0, 2, 0}},
            {"WoodElf", new[] {0, 2, 0, 0, 1, 0}},
            {"Bugbear", new[] {2, 1, 0, 0, 0, 0}},
            {"Minotaur", new[] {2, 0, 1, 0, 0, 0}},
            {"Shellfolk", new[] {2, 0, 0, 0, 1, 0}},
            {"Catfolk", new[] {0, 2, 0, 0, 0, 1}},
            {"Lizardfolk", new[] {0, 0, 2, 0, 1, 0}},
            {"Aesborn", new[] {0, 0, 0, 0, 1, 2}},
            {"DragonbornRed", new[] {2, 0, 0, 0, 0, 1}},
            {"DragonbornBlue", new[] {2, 0, 0, 0, 0, 1}},
            {"DragonbornWhite", new[] {2, 0, 0, 0, 0, 1}},
            {"SeasonElf", new[] {0, 2, 0, 0, 0, 1}},
            {"HighElf", new[] {0, 2, 0, 1, 0, 0}},
            {"Drow", new[] {0, 2, 0, 0, 0, 1}},
            {"Mindwarden", new[] {0, 0, 0, 1, 2, 0}},
            {"Lionfolk", new[] {1, 0, 2, 0, 0, 0}},
            {"MoonbloodHide", new[] {0, 0, 2, 0, 1, 0}},
            {"MoonbloodFang", new[] {2, 1, 0, 0, 0, 0}},
            {"MoonbloodSwift", new[] {0, 2, 0, 0, 0, 1}},
            {"Windkin", new[] {0, 1, 2, 0, 0, 0}},
            {"Stonekin", new[] {1, 0, 2, 0, 0, 0}},
            {"Tidekin", new[] {0, 0, 2, 0, 1, 0}},
            {"Witchblood", new[] {0, 0, 1, 0, 0, 2}},
            {"HalfOrc", new[] {2, 0, 1, 0, 0, 0}},
            {"Orc", new[] {2, 0, 1, 0, 0, 0}},
            {"Runeforged", new[] {1, 0, 2, 0, 0, 0}},
            {"Harefolk", new[] {0, 2, 0, 0, 1, 0}},
            {"Satyr", new[] {0, 1, 0, 0, 0, 2}},
            {"Human", new[] {1, 1, 1, 1, 1, 1}},
        };

        /// <summary>
        /// Looks the race up in RaceBonus, then FefRaceTraits.NewRaceBonus, then gives all zeros. A
        /// null race counts as Human (+1 to all). The returned array is the table's own instance,
        /// so callers must only read it.
        /// </summary>
        public static int[] RacialBonus(Player p)
        {
            string r = Race.Get(p) ?? "Human";
            return RaceBonus.TryGetValue(r, out var b) ? b
                : FefRaceTraits.NewRaceBonus.TryGetValue(r, out var nb) ? nb : new int[6];
        }

        /// <summary>
        /// Same lookup as RacialBonus but from a race id instead of a player, e.g. for previewing a
        /// race before it is chosen; null also counts as Human.
        /// </summary>
        public static int[] RacialBonusFor(string race)
        {
            return RaceBonus.TryGetValue(race ?? "Human", out var b) ? b
                : FefRaceTraits.NewRaceBonus.TryGetValue(race ?? "Human", out var nb) ? nb : new int[6];
        }

        /// <summary>Default base array for a class (standard 15/14/13/12/10/8).</summary>
        public static int[] DefaultBase(string classId)
        {
            // Classless or unknown classes get a flat 10 in every ability.
            var arr = new[] {10, 10, 10, 10, 10, 10};
            if (classId == null || !ClassPriority.TryGetValue(classId, out var pri)) return arr;
            // Example for Wizard: INT 15, CON 14, DEX 13, WIS 12, CHA 10, STR 8.
            for (int i = 0; i < 6; i++) arr[(int)pri[i]] = StandardArray[i];
            return arr;
        }

        /// <summary>
        /// m_customData key holding six comma-separated base scores written by SetBaseScores.
        /// </summary>
        public const string AbilKey = "fef_abil";
        /// <summary>
        /// m_customData key holding the serialized State read by GetState and written by Save.
        /// </summary>
        public const string StateKey = "fef_5e";

        /// <summary>
        /// True only when a stored base-score string exists, even if it fails to parse; SheetBlock
        /// uses this to label the scores as the class standard array.
        /// </summary>
        public static bool HasCustomBase(Player p)
        {
            return p != null && p.m_customData != null && p.m_customData.ContainsKey(AbilKey);
        }

        /// <summary>
        /// Reads the six stored base scores, or the class default from DefaultBase when nothing
        /// usable is stored.
        /// </summary>
        public static int[] BaseScores(Player p)
        {
            if (p != null && p.m_customData != null
                && p.m_customData.TryGetValue(AbilKey, out var s))
            {
                // The stored form is like "15,14,13,12,10,8", parsed with the invariant culture so
                // the separator never depends on the machine's locale.
                var parts = s.Split(',');
                // Any other count, or a single unparsable entry, discards the whole string and
                // falls through to the class default rather than mixing parsed and default values.
                if (parts.Length == 6)
                {
                    var arr = new int[6];
                    bool ok = true;
                    for (int i = 0; i < 6; i++)
                        ok &= int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out arr[i]);
                    if (ok) return arr;
                }
            }
            return DefaultBase(PlayerClass.Get(p));
        }

        /// <summary>
        /// Stores base scores as a comma string, each clamped to 3–18; null removes the key so
        /// BaseScores goes back to the class default.
        /// </summary>
        public static void SetBaseScores(Player p, int[] scores)
        {
            if (p == null || p.m_customData == null) return;
            if (scores == null) { p.m_customData.Remove(AbilKey); return; }
            p.m_customData[AbilKey] = string.Join(",", scores.Select(
                s => Mathf.Clamp(s, 3, 18).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Total for one ability: base + race + ASI picks + feats + manual picks
        /// + class features, capped at MaxScore.
        /// </summary>
        public static int Score(Player p, Abil a)
        {
            // Manual bonus is read once here; it both adds to the total and lifts the cap in
            // MaxScore.
            int manual = ManualBonus(p)[(int)a];
            // Example, a Gnome Wizard with no custom base and one ASI pick spent as +1 INT twice:
            // 15 base + 2 race + 2 ASI = 19 INT, before feats, manual picks and class features.
            int total = BaseScores(p)[(int)a] + RacialBonus(p)[(int)a] + AsiBonus(p)[(int)a]
                + FefFeats120.AbilityBonus(p)[(int)a] + manual
                + FefClassFeatures20.ScoreBonus(p, a);
            // Clamped between 1 and the per-ability cap, so heavy penalties cannot reach zero and
            // bonuses cannot pass MaxScore.
            return Mathf.Clamp(total, 1, MaxScore(p, a));
        }

        /// <summary>
        /// m_customData key for the per-ability manual bonus list written by AddManual and
        /// ClearManual.
        /// </summary>
        public const string ManualKey = "fef_manual";
        /// <summary>
        /// Hard ceiling for any ability score, whatever the manual or class feature bonuses.
        /// </summary>
        public const int AbsoluteMaxScore = 30;

        /// <summary>Manual bonus per ability; each also raises that ability's cap.</summary>
        public static int[] ManualBonus(Player p)
        {
            // Missing key, empty string or null player all give six zeros.
            var arr = new int[6];
            if (p == null || p.m_customData == null
                || !p.m_customData.TryGetValue(ManualKey, out var s) || string.IsNullOrEmpty(s))
                return arr;
            var parts = s.Split(',');
            // A short list leaves the remaining abilities at 0, and a bad entry parses as 0
            // because TryParse writes 0 on failure.
            for (int i = 0; i < 6 && i < parts.Length; i++)
                int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out arr[i]);
            return arr;
        }

        public static int MaxScore(Player p, Abil a)
        {
            // Base cap 20, raised by the manual bonus and class feature bonus for that ability,
            // never above 30. Example: manual +4 and no feature bonus gives a cap of 24.
            return Mathf.Min(AbsoluteMaxScore, 20 + ManualBonus(p)[(int)a] + FefClassFeatures20.ScoreBonus(p, a));
        }

        /// <summary>
        /// Adds n (default 2) to one ability's manual bonus, which raises both the score and its
        /// cap; returns false for a null player or when the cap is already at 30.
        /// </summary>
        public static bool AddManual(Player p, Abil a, int n = 2)
        {
            if (p == null) return false;
            // Refuses once the cap is at AbsoluteMaxScore. With no class feature bonus the cap
            // reaches 30 exactly when the manual bonus reaches 10.
            if (MaxScore(p, a) >= AbsoluteMaxScore) return false;
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            var arr = ManualBonus(p);
            // Each ability's manual bonus stops at 10; for example 8 + 2 gives 10, and 9 + 2 is
            // cut to 10.
            arr[(int)a] = Mathf.Min(arr[(int)a] + n, 10);
            p.m_customData[ManualKey] = string.Join(",", arr.Select(
                v => v.ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        /// <summary>
        /// Passing null clears every manual bonus; otherwise zeroes one ability and drops the key
        /// entirely once all six are zero, so an all-zero list is never stored.
        /// </summary>
        public static void ClearManual(Player p, Abil? a)
        {
            if (p?.m_customData == null) return;
            if (a == null) { p.m_customData.Remove(ManualKey); return; }
            var arr = ManualBonus(p);
            arr[(int)a.Value] = 0;
            if (arr.All(v => v == 0)) { p.m_customData.Remove(ManualKey); return; }
            p.m_customData[ManualKey] = string.Join(",", arr.Select(
                v => v.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// m_customData key for ASI picks, stored as "six comma bonuses;pick count", e.g.
        /// "0,0,0,2,0,0;1" after one pick spent as +2 INT.
        /// </summary>
        public const string AsiKey = "fef_asi";

        /// <summary>Ability bonuses gained from Ability Score Improvement picks.</summary>
        public static int[] AsiBonus(Player p)
        {
            // Only the bonus half of the stored string is wanted here; the pick count is
            // discarded.
            ParseAsi(p, out var bonus, out _);
            return bonus;
        }

        public static int AsiPicksUsed(Player p)
        {
            ParseAsi(p, out _, out int picks);
            return picks;
        }

        /// <summary>
        /// Splits the ASI string at ';' into the bonus list and the pick count; missing or bad
        /// parts come back as zeros, and a string without ';' gives bonuses with 0 picks.
        /// </summary>
        private static void ParseAsi(Player p, out int[] bonus, out int picks)
        {
            bonus = new int[6];
            picks = 0;
            if (p == null || p.m_customData == null
                || !p.m_customData.TryGetValue(AsiKey, out var s) || string.IsNullOrEmpty(s)) return;
            var halves = s.Split(';');
            var parts = halves[0].Split(',');
            for (int i = 0; i < 6 && i < parts.Length; i++)
                int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out bonus[i]);
            if (halves.Length > 1)
                int.TryParse(halves[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out picks);
        }

        public static bool CanTakeAsi(Player p)
        {
            // No ASI before character level 4, whatever picks are available.
            if (PlayerLevel.Level(p) < 4) return false;
            // Picks already spent come from the player's FairyFeatState component; a missing
            // component counts as none spent.
            int spent = p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0;
            // ASIs and whatever FairyFeatState tracks draw on the same FeatPicksAvailable total.
            return PlayerLevel.FeatPicksAvailable(p) - spent > 0;
        }

        /// <summary>
        /// Spends an Ability Score Improvement pick: +1 to each of the two abilities
        /// (+2 when both are the same).
        /// </summary>
        public static bool TakeAsi(Player p, Abil a, Abil b)
        {
            // Rechecks availability first, so a call with no pick left changes nothing and returns
            // false.
            if (!CanTakeAsi(p)) return false;
            // Re-reads the current bonuses and count so the new pick is added on top of earlier
            // ones rather than replacing them.
            ParseAsi(p, out var v, out var picks);
            v[(int)a]++;
            v[(int)b]++;
            // Writes bonuses and the incremented pick count back in the "b,b,b,b,b,b;n" form that
            // ParseAsi reads.
            p.m_customData[AsiKey] = string.Join(",", v.Select(x => x.ToString(CultureInfo.InvariantCulture)))
                + ";" + (picks + 1).ToString(CultureInfo.InvariantCulture);
            FairyJournal.Log(p, $"Ability Score Improvement: +1 {AbilNames[(int)a]}, +1 {AbilNames[(int)b]}");
            return true;
        }

        /// <summary>Removes a character's ability and ASI choices so they can pick again.</summary>
        public static void ClearAbilityChoices(Player p)
        {
            if (p == null || p.m_customData == null) return;
            // Manual bonuses under ManualKey are left untouched; only base scores, ASI picks,
            // skill picks and class feature choices are reset.
            p.m_customData.Remove(AbilKey);
            p.m_customData.Remove(AsiKey);
            FefSkills.ClearPicks(p);
            FefClassFeatures.ClearChoices(p);
        }

        /// <summary>
        /// Uses float division and FloorToInt so odd scores below 10 round down: 9 gives −1, where
        /// integer division would give 0; 15 gives +2 and 8 gives −1.
        /// </summary>
        public static int Mod(int score) { return Mathf.FloorToInt((score - 10) / 2f); }
        public static int Mod(Player p, Abil a) { return Mod(Score(p, a)); }

        /// <summary>
        /// Adds a plus sign for zero and positive values, so 0 prints as "+0"; negatives already
        /// carry their minus sign.
        /// </summary>
        public static string Signed(int v) { return v < 0 ? v.ToString() : "+" + v; }

        // -- proficiency, saves and casting ---------------------------------

        /// <summary>+2 at levels 1-4, +1 extra every four levels.</summary>
        public static int ProficiencyBonus(int level)
        {
            // Level is clamped to 1–20 first, giving +2 for 1–4, +3 for 5–8, +4 for 9–12, +5 for
            // 13–16 and +6 for 17–20; e.g. level 9: 2 + 8/4 = 4.
            return 2 + (Mathf.Clamp(level, 1, 20) - 1) / 4;
        }

        public static int ProficiencyBonus(Player p) { return ProficiencyBonus(PlayerLevel.Level(p)); }

        public static Abil[] SaveProficiencies(string classId)
        {
            // A null or unknown class gets an empty list, so SaveBonus then adds no proficiency
            // for any ability.
            return classId != null && SaveProfs.TryGetValue(classId, out var a) ? a : new Abil[0];
        }

        /// <summary>
        /// The two proficient saving throws per class, keyed by the same class ids as
        /// ClassPriority.
        /// </summary>
        private static readonly Dictionary<string, Abil[]> SaveProfs = new Dictionary<string, Abil[]>
        {
            {"Barbarian", new[] {Abil.STR, Abil.CON}},
            {"Bard", new[] {Abil.DEX, Abil.CHA}},
            {"Cleric", new[] {Abil.WIS, Abil.CHA}},
            {"Druid", new[] {Abil.INT, Abil.WIS}},
            {"Fighter", new[] {Abil.STR, Abil.CON}},
            {"Monk", new[] {Abil.STR, Abil.DEX}},
            {"Paladin", new[] {Abil.WIS, Abil.CHA}},
            {"Ranger", new[] {Abil.STR, Abil.DEX}},
            {"Rogue", new[] {Abil.DEX, Abil.INT}},
            {"Sorcerer", new[] {Abil.CON, Abil.CHA}},
            {"Warlock", new[] {Abil.WIS, Abil.CHA}},
            {"Wizard", new[] {Abil.INT, Abil.WIS}},
            {"Runesmith", new[] {Abil.CON, Abil.INT}},
        };

        public static int SaveBonus(Player p, Abil a)
        {
            // Proficiency follows the main class only.
            bool prof = SaveProficiencies(PlayerClass.Get(p)).Contains(a);
            // Ability modifier, plus proficiency when proficient, plus any extra from
            // FefClassExtras. Example: level 5 Fighter with STR 16 gets +3 + 3 = +6 on STR saves
            // before extras.
            return Mod(p, a) + (prof ? ProficiencyBonus(p) : 0) + FefClassExtras.SaveBonus(p, a);
        }

        /// <summary>Casting ability per class and subclass.</summary>
        public static Abil CastingAbility(Player p)
        {
            // Rogue and Fighter use INT only with the Spellblade or Spellthief subclass; every
            // other case, including those two classes without it and any class not listed, falls
            // through to CHA.
            switch (PlayerClass.Get(p))
            {
                case "Cleric": case "Ranger": case "Druid": return Abil.WIS;
                case "Wizard": case "Runesmith": return Abil.INT;
                case "Bard": case "Sorcerer": case "Warlock": case "Paladin": return Abil.CHA;
                case "Rogue": case "Fighter":
                {
                    string sub = Subclass.Get(p);
                    if (sub == "Spellblade" || sub == "Spellthief") return Abil.INT;
                    break;
                }
            }
            return Abil.CHA;
        }

        public static int SpellSaveDC(Player p)
        {
            // Example: level 5 Wizard with INT 18 gets 8 + 3 + 4 = 15.
            return 8 + ProficiencyBonus(p) + Mod(p, CastingAbility(p));
        }

        public static int SpellAttackBonus(Player p)
        {
            // Same terms as SpellSaveDC without the flat 8; the level 5 Wizard with INT 18 gets
            // +7.
            return ProficiencyBonus(p) + Mod(p, CastingAbility(p));
        }

        /// <summary>5e health: d-max at level 1 plus (d/2 + 1 + CON) per level after that.</summary>
        public static int HitDie(string classId)
        {
            // A null class gives 0, which FifthEditionHp and ShortRest treat as no hit dice; any
            // class not listed gets a d8.
            switch (classId)
            {
                case "Barbarian": return 12;
                case "Fighter": case "Paladin": case "Ranger": return 10;
                case "Sorcerer": case "Wizard": return 6;
                case null: return 0;
                default: return 8;
            }
        }

        /// <summary>
        /// Hit points for the class at the current level: full die plus CON at level 1, then die/2
        /// + 1 + CON for each level after, each level giving at least 1.
        /// </summary>
        public static int FifthEditionHp(Player p)
        {
            int die = HitDie(PlayerClass.Get(p));
            // Classless characters get no extra health at all.
            if (die == 0) return 0;
            int con = Mod(p, Abil.CON);
            int level = PlayerLevel.Level(p);
            // Example: Fighter (d10) with CON +2 at level 3: 12 + 8 + 8 = 28. With CON −5 on a d6,
            // each level still adds 1.
            int hp = Mathf.Max(1, die + con);
            for (int lvl = 2; lvl <= level; lvl++)
                hp += Mathf.Max(1, die / 2 + 1 + con);
            return hp;
        }

        /// <summary>Extra max health from class hit dice, scaled by HitPointScale.</summary>
        public static float BonusMaxHealth(Player p)
        {
            // Falls back to 1 before Init; zero or negative turns the bonus off completely.
            float scale = HitPointScale != null ? HitPointScale.Value : 1f;
            if (scale <= 0f) return 0f;
            return FifthEditionHp(p) * scale;
        }

        /// <summary>
        /// A character counts as a caster when the pact slot table or any slot level gives them at
        /// least one slot; MaxSlots does not depend on the casting mode, so this holds for Eitr
        /// casters too.
        /// </summary>
        public static bool IsCaster(Player p)
        {
            int count; int lvl;
            PactSlots(p, out count, out lvl);
            return count > 0 || MaxSlots(p).Sum() > 0;
        }

        // -- state ----------------------------------------------------------

        public class State
        {
            /// <summary>
            /// Spent slots per spell level at indexes 1–9; index 0 is never used or serialized.
            /// </summary>
            public int[] SlotsUsed = new int[10];
            /// <summary>
            /// Pact slots spent since the last short or long rest.
            /// </summary>
            public int PactUsed;
            /// <summary>
            /// Spent state of the level 11 Warlock's 6th-level Mystic Arcanum; cleared only by
            /// LongRest.
            /// </summary>
            public bool ArcanumUsed;
            /// <summary>
            /// Hit dice spent; LongRest gives back half the level (at least 1), and HitDiceLeft
            /// subtracts this from the level.
            /// </summary>
            public int HitDiceUsed;
            /// <summary>
            /// Names of innate abilities already given their free cast this long rest.
            /// </summary>
            public HashSet<string> InnateUsed = new HashSet<string>();

            /// <summary>Game day of the last long rest.</summary>
            public int LastLongRestDay = -1;

            /// <summary>
            /// Death save counters that are not written by Serialize, so they reset whenever the
            /// State is parsed again.
            /// </summary>
            public int DeathFails;
            public int DeathSuccesses;
            /// <summary>
            /// Uses spent per resource id; resources absent from the map count as unspent.
            /// </summary>
            public Dictionary<string, int> ResUsed = new Dictionary<string, int>();

            /// <summary>
            /// Written by Serialize and Parse but not otherwise read in this class.
            /// </summary>
            public bool Eitr6Used;

            /// <summary>Game day of the last Wizard Arcane Recovery / Druid Natural Recovery (one per day).</summary>

            public int RecoveryDay = -1;
            /// <summary>
            /// Once-per-long-rest markers, such as "arc7" for a spent 7th-level Arcanum.
            /// </summary>
            public HashSet<string> Once = new HashSet<string>();

            /// <summary>
            /// Writes the state as ';'-separated key=value pairs, e.g.
            /// "s=1,0,0,0,0,0,0,0,0;p=0;a=0;h=2;i=;d=14;r=Rage:1;ar=-1". Ids in InnateUsed, Once
            /// and ResUsed must not contain ',', ';', '=' or ':', or Parse will split them wrongly.
            /// </summary>
            public string Serialize()
            {
                var sb = new StringBuilder();
                // Skips the unused index 0, so exactly nine slot counts are written.
                sb.Append("s=")
                    .Append(string.Join(",", SlotsUsed.Skip(1).Select(v => v.ToString(CultureInfo.InvariantCulture))));
                sb.Append(";p=").Append(PactUsed.ToString(CultureInfo.InvariantCulture));
                sb.Append(";a=").Append(ArcanumUsed ? "1" : "0");
                sb.Append(";h=").Append(HitDiceUsed.ToString(CultureInfo.InvariantCulture));
                sb.Append(";i=").Append(string.Join(",", InnateUsed));
                sb.Append(";d=").Append(LastLongRestDay.ToString(CultureInfo.InvariantCulture));
                sb.Append(";r=")
                    .Append(string.Join(",", ResUsed.Where(kv => kv.Value != 0)
                        .Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture))));
                sb.Append(";ar=").Append(RecoveryDay.ToString(CultureInfo.InvariantCulture));
                // The e6 and o pairs are written only when set, keeping the string short for
                // characters that never use them.
                if (Eitr6Used) sb.Append(";e6=1");
                if (Once.Count > 0) sb.Append(";o=").Append(string.Join(",", Once));
                return sb.ToString();
            }

            /// <summary>
            /// Rebuilds a State from the Serialize format; keys it does not know are ignored, and a
            /// null or empty string gives a fresh State with every counter at zero.
            /// </summary>
            public static State Parse(string raw)
            {
                var st = new State();
                if (string.IsNullOrEmpty(raw)) return st;
                foreach (string part in raw.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    // Skips parts with no '=' or an empty key.
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq);
                    string v = part.Substring(eq + 1);
                    switch (k)
                    {
                        case "s":
                            var ss = v.Split(',');
                            // At most nine counts are read, into indexes 1–9, matching how
                            // Serialize skips index 0.
                            for (int i = 0; i < ss.Length && i < 9; i++)
                                int.TryParse(ss[i], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                    out st.SlotsUsed[i + 1]);
                            break;
                        case "p":
                            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out st.PactUsed);
                            break;
                        case "a":
                            st.ArcanumUsed = v == "1";
                            break;
                        case "h":
                            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out st.HitDiceUsed);
                            break;
                        case "i":
                            foreach (string id in v.Split(','))
                                if (id.Length > 0) st.InnateUsed.Add(id);
                            break;
                        case "d":
                            // A value that fails to parse leaves 0 here, not the −1 default.
                            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out st.LastLongRestDay);
                            break;
                        case "e6":
                            st.Eitr6Used = v == "1";
                            break;
                        case "o":
                            foreach (string id in v.Split(',')) if (id.Length > 0) st.Once.Add(id);
                            break;
                        case "ar":
                            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out st.RecoveryDay);
                            break;
                        case "r":
                            // Each entry is "id:count"; entries without a colon, or with nothing
                            // before it, are skipped, and a bad count leaves that id out.
                            foreach (string p2 in v.Split(','))
                            {
                                int c = p2.IndexOf(':');
                                if (c <= 0) continue;
                                if (int.TryParse(p2.Substring(c + 1), NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out int n))
                                    st.ResUsed[p2.Substring(0, c)] = n;
                            }
                            break;
                    }
                }
                return st;
            }
        }

        /// <summary>
        /// Parsed State per player, paired with the raw string it came from, so GetState only
        /// reparses when the stored string changes.
        /// </summary>
        private static readonly Dictionary<Player, KeyValuePair<string, State>> s_cache =
            new Dictionary<Player, KeyValuePair<string, State>>();

        /// <summary>
        /// Returns the cached State when the stored string still equals the one it was parsed from.
        /// The same instance comes back each time, so a change made to it is seen by later calls
        /// even before Save; Save is what writes the change into m_customData.
        /// </summary>
        public static State GetState(Player p)
        {
            // A null player gets a fresh, uncached State that is never saved anywhere.
            if (p == null) return new State();
            string raw = p.m_customData != null && p.m_customData.TryGetValue(StateKey, out var s) ? s : "";
            if (s_cache.TryGetValue(p, out var cached) && cached.Key == raw) return cached.Value;
            var st = State.Parse(raw);
            // A changed string, for example one rewritten elsewhere, replaces the cached State
            // with a new parse.
            s_cache[p] = new KeyValuePair<string, State>(raw, st);
            return st;
        }

        /// <summary>
        /// Extra levels above a spell's base level for the cast in progress; SpellScale reads this
        /// static value, so it must be set before scaling and applies to whichever player
        /// SpellScale is asked about.
        /// </summary>
        public static int CurrentUpcast;
        public static int CurrentCastLevel;

        /// <summary>
        /// Matches the cost sentences SpellCostText replaces, with any whitespace before them, so a
        /// description never shows two cost notes.
        /// </summary>
        private static readonly Regex EitrCostRx = new Regex(@"\s*(First cast per rest is free, then \d+ Eitr\.|Costs \d+ Eitr\.|Free, short cooldown\.)");

        /// <summary>
        /// Serializes the state into m_customData and caches it under that exact string, so the
        /// next GetState returns this same instance without reparsing.
        /// </summary>
        public static void Save(Player p, State st)
        {
            if (p == null || p.m_customData == null) return;
            string raw = st.Serialize();
            p.m_customData[StateKey] = raw;
            s_cache[p] = new KeyValuePair<string, State>(raw, st);
        }

        public const int TopSpellLevel = 9;
        public const int SlotLevels = 9;

        /// <summary>
        /// Full-caster slot counts indexed by character level 1–20; each R(...) lists slots for
        /// spell levels 1 upward, e.g. level 5 is R(4, 3, 2): four 1st, three 2nd, two 3rd.
        /// </summary>
        private static readonly int[][] FullTable =
        {
            null,
            R(2), R(3), R(4, 2), R(4, 3), R(4, 3, 2), R(4, 3, 3), R(4, 3, 3, 1), R(4, 3, 3, 2),
            R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 2), R(4, 3, 3, 3, 2, 1), R(4, 3, 3, 3, 2, 1), R(4, 3, 3, 3, 2, 1, 1),
            R(4, 3, 3, 3, 2, 1, 1), R(4, 3, 3, 3, 2, 1, 1, 1), R(4, 3, 3, 3, 2, 1, 1, 1), R(4, 3, 3, 3, 2, 1, 1, 1, 1),
            R(4, 3, 3, 3, 3, 1, 1, 1, 1), R(4, 3, 3, 3, 3, 2, 1, 1, 1), R(4, 3, 3, 3, 3, 2, 2, 1, 1)
        };

        /// <summary>
        /// Half-caster slots: none at level 1, two 1st-level slots at level 2, topping out at
        /// 5th-level slots.
        /// </summary>
        private static readonly int[][] HalfTable =
        {
            null,
            R(), R(2), R(3), R(3), R(4, 2), R(4, 2), R(4, 3), R(4, 3), R(4, 3, 2), R(4, 3, 2),
            R(4, 3, 3), R(4, 3, 3), R(4, 3, 3, 1), R(4, 3, 3, 1), R(4, 3, 3, 2), R(4, 3, 3, 2),
            R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 2), R(4, 3, 3, 3, 2)
        };

        /// <summary>
        /// Same as HalfTable except level 1 already has two 1st-level slots.
        /// </summary>
        private static readonly int[][] RunesmithTable =
        {
            null,
            R(2), R(2), R(3), R(3), R(4, 2), R(4, 2), R(4, 3), R(4, 3), R(4, 3, 2), R(4, 3, 2),
            R(4, 3, 3), R(4, 3, 3), R(4, 3, 3, 1), R(4, 3, 3, 1), R(4, 3, 3, 2), R(4, 3, 3, 2),
            R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 2), R(4, 3, 3, 3, 2)
        };

        // Third casters: Spellblade fighters and Spellthief rogues.
        private static readonly int[][] ThirdTable =
        {
            null,
            R(), R(), R(2), R(3), R(3), R(3), R(4, 2), R(4, 2), R(4, 2), R(4, 3), R(4, 3), R(4, 3),
            R(4, 3, 2), R(4, 3, 2), R(4, 3, 2), R(4, 3, 3), R(4, 3, 3), R(4, 3, 3), R(4, 3, 3, 1),
            R(4, 3, 3, 1)
        };

        /// <summary>
        /// Builds a 10-entry array with the given counts at indexes 1 upward, leaving index 0 at 0
        /// so tables can be indexed directly by spell level; extra counts past nine are dropped.
        /// </summary>
        private static int[] R(params int[] s)
        {
            var a = new int[10];
            for (int i = 0; i < s.Length && i < 9; i++) a[i + 1] = s[i];
            return a;
        }

        /// <summary>
        /// Slot row for a class, subclass and level. Returns the table's own row, so callers that
        /// change the result must clone it, as MaxSlots does.
        /// </summary>
        private static int[] TableFor(string cls, string activeSub, int level)
        {
            // Clamping to 20 keeps the index inside the 21-row tables; levels below 1 never reach
            // the null row 0.
            level = Mathf.Clamp(level, 0, 20);
            if (level < 1 || cls == null) return new int[10];
            switch (cls)
            {
                case "Bard": case "Cleric": case "Wizard": case "Druid": case "Sorcerer":
                    return FullTable[level];
                case "Ranger": case "Paladin":
                    return HalfTable[level];
                case "Runesmith":
                    return RunesmithTable[level];
                case "Fighter":
                    // Fighters and Rogues get ThirdTable only with the matching subclass; without
                    // it, and for every class not listed, a new zero row comes back.
                    return activeSub == "Spellblade" ? ThirdTable[level] : new int[10];
                case "Rogue":
                    return activeSub == "Spellthief" ? ThirdTable[level] : new int[10];
                default:
                    return new int[10];
            }
        }

        /// <summary>
        /// Slot maximums per spell level (index 1–9) for the player, combining main and secondary
        /// class.
        /// </summary>
        public static int[] MaxSlots(Player p)
        {
            int level = PlayerLevel.Level(p);
            string main = PlayerClass.Get(p);
            string sec0 = FairyMulticlass.Get(p);
            // With the PHB multiclass rule on and a distinct secondary class, the whole slot row
            // comes from the full-caster table at FefPhbMulticlass.CasterLevel, ignoring both
            // classes' own tables.
            if (FefPhbMulticlass.On && !string.IsNullOrEmpty(sec0) && sec0 != main)
            {
                int[] phb = (int[])TableFor("Wizard", null, FefPhbMulticlass.CasterLevel(p)).Clone();
                return phb;
            }

            // Cloned so the per-level maximum merge below cannot change the shared table row.
            var arr = (int[])TableFor(main, Subclass.Get(p), level).Clone();
            string second = FairyMulticlass.Get(p);
            // The secondary class counts only from character level 4, as if three levels behind,
            // with no subclass, so a Spellblade or Spellthief secondary adds nothing.
            if (!string.IsNullOrEmpty(second) && second != main && level >= 4)
            {
                var extra = TableFor(second, null, level - 3);
                // Takes the larger count per spell level rather than adding. Example: level 8
                // Paladin with Wizard secondary: HalfTable[8] is 4/3, FullTable[5] is 4/3/2,
                // result 4/3/2.
                for (int i = 1; i <= 9; i++) arr[i] = Mathf.Max(arr[i], extra[i]);
            }

            return arr;
        }

        /// <summary>Warlock pact magic: (pool, level). Warlock levels across both classes.</summary>
        public static void PactSlots(Player p, out int count, out int level)
        {
            // Works out a Warlock level, then reads pact slot count and slot level from the tables
            // indexed by it.
            int lvl = PlayerLevel.Level(p);
            string main = PlayerClass.Get(p);
            string second = FairyMulticlass.Get(p);
            int warlock;
            if (FefPhbMulticlass.On && !string.IsNullOrEmpty(second) && second != main)
                warlock = FefPhbMulticlass.WarlockLevel(p);
            else
                warlock = main == "Warlock" ? lvl : (second == "Warlock" && lvl >= 4 ? lvl - 3 : 0);
            warlock = Mathf.Clamp(warlock, 0, 20);
            count = PactCount[warlock];
            level = PactLevel[warlock];
        }

        /// <summary>
        /// Pact slot count indexed by Warlock level 0–20: one at 1, two from 2, three from 11, four
        /// from 17.
        /// </summary>
        private static readonly int[] PactCount =
        {
            0, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 3, 3, 3, 3, 3, 4, 4, 4, 4
        };

        /// <summary>
        /// Pact slot spell level indexed by Warlock level 0–20, rising every two levels to 5th at
        /// level 9 and staying there.
        /// </summary>
        private static readonly int[] PactLevel =
        {
            0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5
        };

        /// <summary>Mystic Arcanum (6th level): one free cast per long rest from Warlock level 11.</summary>
        public static bool HasMysticArcanum(Player p)
        {
            // Checks the main class only; a Warlock secondary never gets this.
            return PlayerClass.Get(p) == "Warlock" && PlayerLevel.Level(p) >= 11;
        }

        public static bool HasArcanum(Player p, int spellLevel)
        {
            // Only spell levels 7–9 qualify, with the level threshold taken from PlayerLevel.Phb
            // at 13, 15 and 17 respectively.
            return spellLevel >= 7 && spellLevel <= 9 && PlayerClass.Get(p) == "Warlock"
                && PlayerLevel.Level(p) >= PlayerLevel.Phb(2 * spellLevel - 1);
        }

        /// <summary>
        /// Uses the once-per-long-rest Arcanum for spell levels 7–9, recording "arc" plus the level
        /// in State.Once and saving at once; LongRest clears Once.
        /// </summary>
        private static bool TryArcanum(Player p, State st, int spellLevel)
        {
            string key = "arc" + spellLevel;
            if (!HasArcanum(p, spellLevel) || st.Once.Contains(key)) return false;
            st.Once.Add(key);
            Save(p, st);
            return true;
        }

        public static int SlotsLeft(Player p, int level)
        {
            // Answers only for spell levels 1–6; anything outside that range gives 0.
            if (level < 1 || level > 6) return 0;
            var st = GetState(p);
            // Floors at zero, since SlotsUsed can exceed a maximum that dropped after slots were
            // spent.
            return Mathf.Max(0, MaxSlots(p)[level] - st.SlotsUsed[level]);
        }

        public static int PactSlotsLeft(Player p)
        {
            int count, lvl;
            PactSlots(p, out count, out lvl);
            // Spent pact slots are subtracted from the current pool size, floored at zero.
            return Mathf.Max(0, count - GetState(p).PactUsed);
        }

        /// <summary>
        /// Potency multiplier for a spell: +5% per casting-ability modifier
        /// point when AbilityScoreEffects is on, and +20% per upcast level under
        /// the flat upcast house rule; never below half.
        /// </summary>
        public static float SpellScale(Player p)
        {
            // Multipliers compound: CHA +3 with two flat upcast levels gives 1.15 × 1.40 = 1.61.
            float scale = 1f;
            if (AbilityScoreEffects == null || AbilityScoreEffects.Value)
                scale *= 1f + 0.05f * Mod(p, CastingAbility(p));
            if (CurrentUpcast > 0 && FefHouseRules.UpcastFlat20) scale *= 1f + 0.20f * CurrentUpcast;
            return Mathf.Max(0.5f, scale);
        }

        // -- innate casting ---------------------------------------------

        /// <summary>
        /// A spell is innate if taken as a species racial, or unlocked at
        /// its gate level through a class, subclass or supplement.
        /// </summary>
        public static bool IsInnate(Player p, FairyAbility a)
        {
            // Any one of feat, Conjuration subclass (Misty Step only) or racial unlock counts;
            // each helper returns an unlock level, and reaching it makes the spell innate.
            int lvl = PlayerLevel.Level(p);
            if (FeatsExtra.SpellUnlockLevel(p, a) <= lvl) return true;
            if (a == FairyAbility.MistyStep && Subclass.Is(p, "Conjuration")
                && Subclass.SpellUnlockLevel(p, a) <= lvl) return true;
            return SpellAccess.RacialUnlockLevel(p, a) <= lvl;
        }

        /// <summary>
        /// Pays for a spell of the given level: returns the level to cast at
        /// (a higher level buys extra potency). First cast per long rest is
        /// free for innate abilities.
        /// </summary>
        public static bool TrySpendForSpell(Player p, FairyAbility a, int spellLevel, out int castLevel)
        {
            // Cantrips and zero-level abilities cost nothing and report cast level 0.
            castLevel = 0;
            // Order of payment: class feature free casts, then slots, pact magic or Eitr, then the
            // innate free cast, so an innate spell keeps its free cast until regular resources run
            // out.
            if (spellLevel <= 0) return true;

            // Free casts from class features first.
            if (FefClassFeatures20.FreeCast(p, a, spellLevel, out castLevel)) return true;

            // Then slots, pact magic or Eitr.
            if (TrySpendSlot(p, spellLevel, out castLevel, UsesEitr(p) ? FefEitrCasting.ChosenLevel(p, a) : 0)) return true;

            // Innate fallback: one free cast per ability per long rest, tracked by the ability's
            // name in InnateUsed.
            var st = GetState(p);
            if (IsInnate(p, a) && !st.InnateUsed.Contains(a.ToString()))
            {
                st.InnateUsed.Add(a.ToString());
                Save(p, st);
                // Innate casts are always at the spell's base level, never upcast.
                castLevel = spellLevel;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spends an unused slot of minLevel or higher, lowest first;
        /// falls back to pact magic (cast at its own level) and then Mystic
        /// Arcanum once per long rest.
        /// </summary>
        public static bool TrySpendSlot(Player p, int minLevel, out int castLevel)
        { return TrySpendSlot(p, minLevel, out castLevel, 0); }

        /// <summary>
        /// wantLevel is the Eitr caster's chosen cast level and is only read in Eitr mode; in slot
        /// mode the lowest free slot at or above minLevel decides the cast level.
        /// </summary>
        public static bool TrySpendSlot(Player p, int minLevel, out int castLevel, int wantLevel)
        {
            castLevel = 0;
            // Treats zero or negative minimum levels as 1st level.
            int min = Mathf.Max(1, minLevel);
            var st = GetState(p);
            int[] max;
            if (UsesEitr(p))
            {
                // Eitr caster: pact magic first, then the Eitr pool at the chosen
                // level, then the once-per-long-rest Arcanum casts.
                int want = Mathf.Max(min, wantLevel);
                PactSlots(p, out int pactCount, out int pactLevel);
                // A pact slot is used only if its level reaches the wanted level, and then the
                // spell is cast at the pact level.
                if (pactCount - st.PactUsed > 0 && pactLevel >= want)
                {
                    st.PactUsed++;
                    Save(p, st);
                    castLevel = pactLevel;
                    return true;
                }

                // Eitr spending is tried only when FefEitrCasting.MaxLevel gives a positive level.
                if (FefEitrCasting.MaxLevel(p) > 0)
                {
                    if (FefEitrCasting.TrySpend(p, want, out var eitrWhy))
                    {
                        castLevel = want;
                        return true;
                    }
                    // Keeps the refusal reason for NoSlotMessage when nothing later pays for the
                    // spell.
                    FefEitrCasting.LastWhy = eitrWhy;
                }

                // Mystic Arcanum answers only for a spell whose minimum level is exactly 6.
                if (min == 6 && HasMysticArcanum(p) && !st.ArcanumUsed)
                {
                    st.ArcanumUsed = true;
                    Save(p, st);
                    castLevel = 6;
                    return true;
                }

                // Covers 7th–9th level Arcanum; for any other level TryArcanum returns false.
                if (TryArcanum(p, st, min)) { castLevel = min; return true; }
                return false;
            }

            max = MaxSlots(p);
            // Spends the lowest available slot at or above the minimum, so a 2nd-level spell with
            // no 2nd-level slots left goes out at 3rd and gets the higher cast level.
            for (int l = min; l <= 9; l++)
                if (max[l] - st.SlotsUsed[l] > 0)
                {
                    st.SlotsUsed[l]++;
                    Save(p, st);
                    castLevel = l;
                    return true;
                }

            PactSlots(p, out int count, out int pLevel);
            // Slot-mode pact fallback needs a pact level of at least the spell's level and casts
            // at the pact level.
            if (count - st.PactUsed > 0 && pLevel >= min)
            {
                st.PactUsed++;
                Save(p, st);
                castLevel = pLevel;
                return true;
            }

            if (min == 6 && HasMysticArcanum(p) && !st.ArcanumUsed)
            {
                st.ArcanumUsed = true;
                Save(p, st);
                castLevel = 6;
                return true;
            }

            if (TryArcanum(p, st, min)) { castLevel = min; return true; }
            return false;
        }

        public static string NoSlotMessage(Player p, int spellLevel)
        {
            // Characters with no slots at all can only have been refused an innate cast, so they
            // get the long-rest message.
            if (!IsCaster(p)) return "You've used this spell's once-per-long-rest casting. Sleep in a bed to regain it.";
            // Prefers the reason FefEitrCasting gave on the last failed spend over the generic
            // cost message.
            if (UsesEitr(p)) return FefEitrCasting.LastWhy ?? $"Not enough Eitr for a {Ordinal(spellLevel)}-level spell ({FefEitrCasting.Cost(spellLevel)}). Rest to regain it.";
            return $"No spell slots of level {spellLevel} or higher left. Rest to regain them.";
        }

        /// <summary>
        /// Restores one spent slot: highest level up to maxLevel first, then a pact slot.
        /// Eitr casters regain that level's Eitr cost instead.
        /// </summary>
        public static bool RegainSlot(Player p, int maxLevel)
        {
            // Eitr casters with a pool get Eitr equal to the cost of the level (clamped 1–6)
            // instead of a slot; it returns false when they are already within half a point of
            // full.
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
            {
                if (p.GetEitr() >= p.GetMaxEitr() - 0.5f) return false;
                FefEitrCasting.Add(p, FefEitrCasting.Cost(Mathf.Clamp(maxLevel, 1, 6)));
                return true;
            }
            var st = GetState(p);
            // Restores the highest spent slot at or below maxLevel; levels above 9 are treated as
            // 9, and maxLevel below 1 skips straight to pact slots.
            for (int l = Mathf.Min(9, maxLevel); l >= 1; l--)
            {
                if (st.SlotsUsed[l] > 0)
                {
                    st.SlotsUsed[l]--;
                    Save(p, st);
                    return true;
                }
            }

            // A pact slot is regained only when no regular slot at or under maxLevel was spent.
            if (st.PactUsed > 0)
            {
                st.PactUsed--;
                Save(p, st);
                return true;
            }

            return false;
        }

        // -- display helpers -------------------------------------------

        public static string SlotSummary(Player p, bool compact)
        {
            // Builds text like "1st 3/4, 2nd 2/3, Pact 2nd 1/2, Arcanum ready", using three spaces
            // instead of ", " when compact.
            var sb = new StringBuilder();
            var max = MaxSlots(p);
            var st = GetState(p);
            // Eitr casters with a pool see FefEitrCasting.Summary in place of per-level slot
            // counts; pact and Arcanum entries still follow.
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
            {
                sb.Append(FefEitrCasting.Summary(p));
            }
            else
                for (int l = 1; l <= 9; l++)
                {
                    // Spell levels with no slots are left out.
                    if (max[l] <= 0) continue;
                    int left = Mathf.Max(0, max[l] - st.SlotsUsed[l]);
                    if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                    sb.Append(Ordinal(l)).Append(' ');
                    sb.Append(left).Append('/').Append(max[l]);
                }

            int count;
            int pactLevel;
            PactSlots(p, out count, out pactLevel);
            // Pact slots are listed in both modes whenever the character has any.
            if (count > 0)
            {
                int left = Mathf.Max(0, count - st.PactUsed);
                if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                sb.Append("Pact ").Append(Ordinal(pactLevel)).Append(' ');
                sb.Append(left).Append('/').Append(count);
            }

            if (HasMysticArcanum(p))
            {
                if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                sb.Append("Arcanum ").Append(st.ArcanumUsed ? "used" : "ready");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds a spell description's cost line for the local player: strips any cost sentence
        /// already there with EitrCostRx, then appends cantrip, Eitr or slot text. Returns null for
        /// a null description.
        /// </summary>
        public static string SpellCostText(string desc, FairyAbility a)
        {
            if (desc == null) return null;
            int spellLevel = SpellAccess.SpellLevel(a);
            string core = EitrCostRx.Replace(desc, "");
            if (spellLevel == 0) return core + " Cantrip: no slot needed.";
            Player p = Player.m_localPlayer;
            if (UsesEitr(p))
            {
                // When the chosen Eitr level is above the spell's base level, the text shows both
                // costs, e.g. base 2nd and chosen 3rd.
                int cast = FefEitrCasting.ChosenLevel(p, a);
                return core + $" Costs {FefEitrCasting.Cost(spellLevel)} Eitr ({Ordinal(spellLevel)} level)"
                    + (cast > spellLevel ? $"; set to {Ordinal(cast)} level: {FefEitrCasting.Cost(cast)} Eitr" : "")
                    + ". Alt + cast steps the level up (+20% per level).";
            }
            return core + $" Uses a {Ordinal(spellLevel)}-level spell slot; a higher slot makes it stronger (+20% per level).";
        }

        /// <summary>
        /// Only 1–3 get special suffixes; every other value gets "th", which is enough for spell
        /// levels 1–9.
        /// </summary>
        public static string Ordinal(int l)
        {
            switch (l)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                default: return l + "th";
            }
        }

        // -- generic class resources ------------------------------------

        /// <summary>Use count that stands for unlimited uses.</summary>
        public const int UnlimitedRage = 99;

        /// <summary>
        /// Every resource id the sheet can show: the base ids below followed by those from
        /// FefClassExtras and FefClassFeatures20, combined once when the class is first used.
        /// </summary>
        public static readonly string[] AllResources =
            new[]
                {
                    "Rage", "BardicInspiration", "ChannelDivinity", "WildShape", "SecondWind", "GiantsMight",
                    "Ki", "LayOnHands", "ArcaneWard", "ActionSurge", "Indomitable", "Superiority", "SorceryPoints",
                    "DivineSense", "DivineIntervention", "PrimalAwareness", "SpellRecall"
                }
                .Concat(FefClassExtras.Resources).Concat(FefClassFeatures20.Resources).ToArray();

        /// <summary>
        /// Maximum uses of a resource for the player's main class and level. Ids not in the switch
        /// go to FefClassFeatures20.ResourceMax, and only when that returns a negative value to
        /// FefClassExtras.ResourceMax.
        /// </summary>
        public static int ResourceMax(Player p, string res)
        {
            int lvl = PlayerLevel.Level(p);
            string cls = PlayerClass.Get(p);
            switch (res)
            {
                case "Rage":
                    if (cls != "Barbarian") return 0;
                    // Rage per level: 2, 3 from 3, 4 from 6, 5 from 12, 6 from 17, and
                    // UnlimitedRage (99) at 20; e.g. level 12 gives 5.
                    return lvl >= 20 ? UnlimitedRage
                        : lvl >= 17 ? 6 : lvl >= 12 ? 5 : lvl >= 6 ? 4 : lvl >= 3 ? 3 : 2;
                case "BardicInspiration":
                {
                    if (cls != "Bard") return 0;
                    int bi = Mod(p, Abil.CHA);
                    // At least one use even with a zero or negative CHA modifier.
                    return Mathf.Max(1, bi);
                }
                case "ChannelDivinity":
                    if (cls == "Cleric") return lvl >= 18 ? 3 : lvl >= 6 ? 2 : 1;
                    // Paladins get one use from level 3, only with optional features on.
                    return cls == "Paladin" && lvl >= 3 && FefOptionalFeatures.On ? 1 : 0;
                case "WildShape":
                    if (cls != "Druid") return 0;
                    // Archdruid turns Wild Shape into the 99-use unlimited count.
                    return FefClassFeatures20.Archdruid(p) ? UnlimitedRage : 2;
                case "SecondWind":
                    return cls == "Fighter" ? 1 : 0;
                case "GiantsMight":
                {
                    if (cls != "Fighter") return 0;
                    int prof = ProficiencyBonus(lvl);
                    // Fighters of any level get their proficiency bonus in uses: 2 at level 1–4,
                    // up to 6 at 17–20.
                    return prof;
                }
                case "Ki":
                    return cls == "Monk" ? lvl : 0;
                case "LayOnHands":
                    // Pool of five points per Paladin level, e.g. 20 at level 4; TrySpendResource
                    // can spend several points in one call.
                    return cls == "Paladin" ? 5 * lvl : 0;
                case "ArcaneWard":
                    return cls == "Wizard" ? 1 : 0;
                case "ActionSurge":
                    return cls == "Fighter" ? (lvl >= 17 ? 2 : lvl >= 2 ? 1 : 0) : 0;
                case "Indomitable":
                    return cls == "Fighter" ? (lvl >= 17 ? 3 : lvl >= 13 ? 2 : lvl >= 9 ? 1 : 0) : 0;
                case "Superiority":
                    // The class is not checked here: Tactician gives 4, 5 from level 7 or 6 from
                    // level 15, and BattleStudent adds 1 on top.
                    return (FefClassFeatures.IsTactician(p) ? (lvl >= 15 ? 6 : lvl >= 7 ? 5 : 4) : 0)
                        + (FefClassFeatures.BattleStudent(p) ? 1 : 0);
                case "SorceryPoints":
                    if (cls != "Sorcerer") return 0;
                    return lvl >= 2 ? lvl : 0;
                case "DivineSense":
                    if (cls != "Paladin") return 0;
                    // One plus the CHA modifier, with a negative modifier counted as zero.
                    return 1 + Mathf.Max(0, Mod(p, Abil.CHA));
                case "DivineIntervention":
                    if (cls != "Cleric" || lvl < 10) return 0;
                    return 1;
                case "PrimalAwareness":
                    if (cls != "Ranger") return 0;
                    return lvl >= 3 && FefOptionalFeatures.On ? 1 : 0;
                case "SpellRecall":
                    return FefEpicBoons.Has(p, "Spell Recall") ? 1 : 0;
            }

            int a20 = FefClassFeatures20.ResourceMax(p, res);
            // A negative return means FefClassFeatures20 does not own this id; zero is a real
            // answer and stops the lookup.
            if (a20 >= 0) return a20;
            return FefClassExtras.ResourceMax(p, res);
        }
        public enum RechargeOn { LongRest, ShortRest }

        /// <summary>
        /// Which rest clears a resource's spend count; ids not listed recharge on a long rest only.
        /// </summary>
        public static RechargeOn Recharge(Player p, string res)
        {
            switch (res)
            {
                case "ChannelDivinity": case "WildShape": case "SecondWind":
                case "Ki": case "ActionSurge": case "Superiority":
                    return RechargeOn.ShortRest;
                case "Shapechanger":
                    return RechargeOn.ShortRest;
                case "SignatureSpells": case "StrokeOfLuck":
                    return RechargeOn.ShortRest;
                case "BardicInspiration":
                    // 2014: short rest from level 5.
                    return PlayerLevel.Level(p) >= 5 ? RechargeOn.ShortRest : RechargeOn.LongRest;
                default:
                    return RechargeOn.LongRest;
            }
        }

        /// <summary>
        /// Short rules note for a class.
        /// </summary>
        public static string ClassRulesNote(string classId)
        {
            // Player-facing rule text for the class; classes not listed get null.
            switch (classId)
            {
                case "Barbarian": return "2014 rules: Rage 2 uses (3 at level 3, 4 at 6, 5 at 12) per long rest.";
                case "Bard": return "2014 rules: Bardic Inspiration uses = your CHA modifier (min 1), back on a long rest (short rest from level 5).";
                case "Cleric": return "2014 rules: Heal Pulse is Channel Divinity - 1 use (2 from level 6) per short rest.";
                case "Druid": return "2014 rules: Wild Shape 2 uses per short rest; Goodberry uses a 1st-level spell slot. Land druids regain slots on their first short rest each day (Natural Recovery).";
                case "Fighter": return "2014 rules: Second Wind once per short rest; Giant's Might uses = proficiency bonus per long rest.";
                case "Monk": return "2014 rules: Ki points = your level, back on a short rest. Hand of Healing costs 1 ki; each stunning hit costs 1 ki.";
                case "Paladin": return "2014 rules: Lay on Hands is a pool of 5 x level points (2 health each) per long rest. Each Divine Smite hit spends a spell slot (+8 spirit per slot level above 1st).";
                case "Rogue": return "2014 rules: Blink Strike is a Cunning Action - at will, short cooldown.";
                case "Warlock": return "2014 rules: Otherworldly Leap is an invocation - at will, short cooldown.";
                case "Wizard": return "2014 rules: Warding Shield once per long rest; your first short rest each day regains spell slots (Arcane Recovery).";
            }
            return null;
        }

        /// <summary>
        /// Only resources the character currently has at least one use of, in AllResources order.
        /// </summary>
        public static IEnumerable<string> ResourceNames(Player p)
        {
            return AllResources.Where(r => ResourceMax(p, r) > 0);
        }

        public static string ResourceLabel(string res)
        {
            switch (res)
            {
                case "BardicInspiration": return "Bardic Inspiration";
                case "ChannelDivinity": return "Channel Divinity";
                case "WildShape": return "Wild Shape";
                case "SecondWind": return "Second Wind";
                case "GiantsMight": return "Giant's Might";
                case "LayOnHands": return "Lay on Hands";
                case "ArcaneWard": return "Warding Shield";
                case "ActionSurge": return "Action Surge";
                case "Superiority": return "Superiority Dice";
                case "SorceryPoints": return "Sorcery Points";
                case "DivineSense": return "Divine Sense";
                case "DivineIntervention": return "Divine Intervention";
            }
            // Ids without a label here use FefClassExtras's label, or the raw id if that is null
            // too.
            return FefClassExtras.ResourceLabel(res) ?? res;
        }

        public static int ResourceLeft(Player p, string res)
        {
            var st = GetState(p);
            var used = st.ResUsed.TryGetValue(res, out var n) ? n : 0;
            // Floors at zero so a maximum that shrank after spending does not show negative uses.
            return Mathf.Max(0, ResourceMax(p, res) - used);
        }

        /// <summary>
        /// Spends amount uses of a resource, or shows a center message naming the rest that
        /// restores it and returns false; quiet suppresses only the message.
        /// </summary>
        public static bool TrySpendResource(Player p, string res, int amount = 1, bool quiet = false)
        {
            // The whole amount must be available; a partial spend is never made.
            if (ResourceLeft(p, res) < amount)
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center,
                    FefLoc.L($"No {ResourceLabel(res)} left. "
                        + (Recharge(p, res) == RechargeOn.ShortRest
                            ? "A short rest by a fire restores it." : "A long rest in a bed restores it.")));
                return false;
            }

            var st = GetState(p);
            // Unlimited resources still count up here; with a maximum of 99 that only matters
            // after 99 spends in one rest.
            st.ResUsed[res] = (st.ResUsed.TryGetValue(res, out var n) ? n : 0) + amount;
            Save(p, st);
            return true;
        }

        public static string ResourceSummary(Player p)
        {
            var parts = ResourceNames(p).Select(r =>
                ResourceLabel(r) + " " + ResourceLeft(p, r) + "/" + ResourceMax(p, r)).ToList();
            return string.Join(", ", parts);
        }

        /// <summary>2014 Arcane Recovery (Wizard) / Natural Recovery (Land Druid): once per day, first short rest.</summary>
        private static string TryRecovery(Player p, State st)
        {
            // Only Wizards and Land Druids recover; the caller saves the state afterwards, as
            // ShortRest does.
            string cls = PlayerClass.Get(p);
            bool wizard = cls == "Wizard";
            bool land = cls == "Druid" && Subclass.Get(p) == "Land";
            if (!wizard && !land) return null;
            // Without an environment manager the day counts as 0, so recovery still happens at
            // most once until a day number is available.
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (st.RecoveryDay == today) return null;
            // Budget in slot levels is half the level rounded up: level 5 gives 3, level 6 gives
            // 3.
            int budget = (PlayerLevel.Level(p) + 1) / 2; // 2014: half your wizard level, rounded up
            int recovered = 0;
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
            {
                // Eitr casters get the same budget of slot levels back as the
                // Eitr those slots would cost.
                float need = 0f;
                // Adds up the Eitr cost of the largest slot levels that fit the budget, capped at
                // 5th level and the caster's Eitr maximum. Example with budget 4 and max level 3:
                // Cost(3), then Cost(1).
                for (int l = Mathf.Min(FefEitrCasting.MaxLevel(p), 5); l >= 1 && budget > 0; l--)
                    while (l <= budget)
                    {
                        need += FefEitrCasting.Cost(l);
                        budget -= l;
                    }
                float missing = p.GetMaxEitr() - p.GetEitr();
                // Nothing is done, and the day is not marked, when the pool is already nearly full
                // or the budget buys nothing.
                if (need <= 0f || missing < 1f) return null;
                FefEitrCasting.Add(p, need);
                st.RecoveryDay = today;
                // Reports the smaller of the Eitr added and the Eitr that was missing.
                return (wizard ? "Arcane Recovery" : "Natural Recovery") + ": regained " + Mathf.RoundToInt(Mathf.Min(need, missing)) + " Eitr.";
            }
            // Recovers spent slots from 5th level down, each taking its level from the budget.
            // Example: budget 3 with one spent 3rd and two spent 1st recovers only the 3rd.
            for (int l = 5; l >= 1 && budget > 0; l--)
                while (st.SlotsUsed[l] > 0 && l <= budget)
                {
                    st.SlotsUsed[l]--;
                    budget -= l;
                    recovered++;
                }

            // With nothing to recover the day is not marked, so a later short rest the same day
            // can still try.
            if (recovered == 0) return null;
            st.RecoveryDay = today;
            return (wizard ? "Arcane Recovery" : "Natural Recovery") + ": regained " + recovered
                   + " spell slot" + (recovered == 1 ? "" : "s") + ".";
        }

        // -- hit dice ---------------------------------------------------

        public static int HitDiceLeft(Player p) { return Mathf.Max(0, PlayerLevel.Level(p) - GetState(p).HitDiceUsed); }

        /// <summary>
        /// 2014 short rest:
        /// spend hit dice to heal, then 2014 recharges (Channel Divinity,
        /// Wild Shape, Second Wind, Ki, Action Surge, short-rest Bardic Inspiration,
        /// pact slots) and 2014 class recoveries.
        /// </summary>
        public static string ShortRest(Player p)
        {
            // The State is loaded once and every change below goes into it before the single Save
            // further down.
            var st = GetState(p);
            int die = HitDie(PlayerClass.Get(p));
            int con = Mod(p, Abil.CON);
            float scale = HitPointScale != null && HitPointScale.Value > 0f ? HitPointScale.Value : 1f;
            int spent = 0;
            float healed = 0f;
            if (die > 0)
            {
                // Spends hit dice one at a time while any remain and the health after healing so
                // far is still more than half a point below max.
                while (st.HitDiceUsed < PlayerLevel.Level(p)
                       && p.GetHealth() + healed < p.GetMaxHealth() - 0.5f)
                {
                    // Each die heals roll + CON, at least 1, times HitPointScale, times 2.
                    // Example: d8 roll 5 with CON +1 heals 12 at scale 1.
                    float roll = Mathf.Max(1, UnityEngine.Random.Range(1, die + 1) + con);
                    healed += roll * scale * 2f;
                    st.HitDiceUsed++;
                    spent++;
                }
            }

            // Song of Rest (Bard level 2): a nearby Bard's song adds a bonus
            // die - d6, d8 from level 9.
            string song = null;
            // Song of Rest applies only if at least one hit die was spent, from the first Bard of
            // level 2 or higher within 12 metres; the loop does not skip the resting player.
            if (spent > 0)
                foreach (var ally in Player.GetAllPlayers())
                    if (ally != null && Vector3.Distance(ally.transform.position, p.transform.position) < 12f
                        && PlayerClass.Get(ally) == "Bard" && PlayerLevel.Level(ally) >= 2)
                    {
                        int sides = PlayerLevel.Level(ally) >= 9 ? 8 : 6;
                        int d = UnityEngine.Random.Range(1, sides + 1);
                        healed += d * scale * 2f;
                        song = " Song of Rest +" + d + ".";
                        break;
                    }

            // Pact slots all come back on every short rest.
            st.PactUsed = 0;
            // Clears the spend count of every resource the character has that recharges on a short
            // rest.
            foreach (string res2 in ResourceNames(p))
                if (Recharge(p, res2) == RechargeOn.ShortRest) st.ResUsed.Remove(res2);
            // FefClassFeatures20 gets the same State before Save, so whatever it changes in it is
            // saved too.
            string featBit = FefClassFeatures20.OnShortRest(p, st);
            string curseBit = FefCurses.OnShortRest(p);
            string dmgfBit = FefOptionalFeatures.OnShortRest(p);
            if (dmgfBit != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(dmgfBit));
            if (curseBit != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(curseBit));
            // Recovery runs before Save because it changes SlotsUsed and RecoveryDay in the same
            // State.
            string recovery = TryRecovery(p, st);
            Save(p, st);
            string esBit = null;
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
            {
                float esBefore = p.GetEitr();
                // Eitr casters regain half their maximum Eitr; the message reports the amount
                // actually added, if it reaches at least 1.
                FefEitrCasting.Add(p, p.GetMaxEitr() / 2f);
                if (p.GetEitr() - esBefore >= 1f) esBit = " Regained " + Mathf.RoundToInt(p.GetEitr() - esBefore) + " Eitr.";
            }

            // Healing is applied once, after all dice and the Song of Rest are summed.
            if (healed > 0f) p.Heal(healed, true);
            p.GetComponent<FairyFeatState>()?.OnLongRest();
            string result = "Short rest finished.";
            if (recovery != null) result += " " + recovery;
            if (esBit != null) result += esBit;
            if (featBit != null) result += featBit;
            if (spent > 0)
                result += " Spent " + spent + " hit " + (spent == 1 ? "die" : "dice") + " ("
                          + HitDiceLeft(p) + " left).";
            if (song != null) result += song;
            // The pact note is added whenever the character has a pact pool, even if none were
            // spent.
            PactSlots(p, out int pact, out _);
            if (pact > 0) result += " Pact slots restored.";
            return result;
        }

        /// <summary>
        /// Full reset: every spend count, all hit dice but those not yet regained, full health,
        /// then each rest hook.
        /// </summary>
        public static void LongRest(Player p)
        {
            FefMinorAlchemy.OnLongRest(p);
            var st = GetState(p);
            // A new array rather than clearing the old one; the cached State already holds this
            // object, so the cache stays correct.
            st.SlotsUsed = new int[10];
            st.PactUsed = 0;
            st.ArcanumUsed = false;
            st.Once.Clear();
            st.InnateUsed.Clear();
            st.ResUsed.Clear();
            // Regains half the level in hit dice, at least one: level 5 regains 2, level 1 regains
            // 1.
            int regain = Mathf.Max(1, PlayerLevel.Level(p) / 2);
            st.HitDiceUsed = Mathf.Max(0, st.HitDiceUsed - regain);
            // The day is stored only when an environment manager exists, and CanLongRestToday
            // compares against it.
            if (EnvMan.instance != null) st.LastLongRestDay = EnvMan.instance.GetDay();
            // FefEitrCasting gets the State before Save, so whatever it changes in it is saved
            // along with the rest.
            FefEitrCasting.OnLongRest(p, st);
            Save(p, st);
            p.Heal(p.GetMaxHealth(), true);
            RestedRefresh.RefreshAll(p, true);
            FefSpellPrep.OnLongRest(p);
            FefExhaustion.OnLongRest(p);
            FefCompanionSpells.OnLongRest(p);
            FefMadness.OnLongRest(p);
            FefInjuries.OnLongRest(p);
            FefForgeDefender.OnLongRest(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Long rest: health, spell slots and abilities restored."));
            FairyJournal.Log(p, "Took a long rest");
        }

        /// <summary>
        /// True if the character hasn't taken a long rest today.
        /// </summary>
        public static bool CanLongRestToday(Player p)
        {
            // Without an environment manager there is no day to compare, so a long rest is always
            // allowed.
            if (EnvMan.instance == null) return true;
            return GetState(p).LastLongRestDay != EnvMan.instance.GetDay();
        }

        /// <summary>
        /// Builds the multi-line character sheet text from the other members here plus several rule
        /// modules.
        /// </summary>
        public static string SheetBlock(Player p)
        {
            var sb = new StringBuilder();
            var rb = RacialBonus(p);
            // The "class standard array" note appears only when no custom base string is stored.
            sb.AppendLine("Ability scores" + (HasCustomBase(p) ? "" : " (class standard array)") + ":");
            for (int i = 0; i < 6; i++)
            {
                int v = Score(p, (Abil)i);
                // Each line reads like "STR 15 (+2)", with " [race +1]" added when the race gives
                // that ability a bonus.
                sb.Append("  ").Append(AbilNames[i]).Append(' ').Append(v).Append(" (")
                    .Append(Signed(Mod(v))).Append(')');
                if (rb[i] != 0) sb.Append(" [race ").Append(Signed(rb[i])).Append(']');
                sb.AppendLine();
            }

            string cls = PlayerClass.Get(p);
            sb.AppendLine("Proficiency bonus: " + Signed(ProficiencyBonus(p)));
            var profs = SaveProficiencies(cls);
            if (profs.Length > 0)
                sb.AppendLine("Saving throws: " + string.Join(", ", profs.Select(
                    a => AbilNames[(int)a] + " " + Signed(SaveBonus(p, a)))));
            // Shown for slot or pact casters and for anyone with a spell source from SpellAccess.
            if (IsCaster(p) || SpellAccess.HasAnySpellSource(p))
                sb.AppendLine("Spellcasting (" + AbilLong[(int)CastingAbility(p)] + "): save DC "
                              + SpellSaveDC(p) + ", attack " + Signed(SpellAttackBonus(p)));
            int hd = HitDie(cls);
            if (hd > 0)
                sb.AppendLine("Hit dice: " + HitDiceLeft(p) + "/" + PlayerLevel.Level(p) + " d" + hd
                              + ", +" + Mathf.RoundToInt(BonusMaxHealth(p)) + " max health");
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0f)
                sb.AppendLine("Eitr Casting: " + FefEitrCasting.Breakdown(p));
            string slots = SlotSummary(p, false);
            if (slots.Length > 0) sb.AppendLine((UsesEitr(p) ? "Spells: " : "Spell slots: ") + slots);
            string res = ResourceSummary(p);
            if (res.Length > 0) sb.AppendLine("Class resources: " + res);
            // A failure in the armor, alignment, exhaustion, skills or class feature parts is
            // logged as a warning; the lines written before it stay and the sheet is still
            // returned.
            try
            {
                var acNotes = new List<string>();
                int ac = FefArmor.AC(p, acNotes);
                sb.AppendLine("Armor class: " + ac + (acNotes.Count > 0 ? " (" + string.Join(", ", acNotes) + ")" : ""));
                sb.AppendLine("Alignment: " + FefAlignment.Title(FefAlignment.Get(p)));
                int ex = FefExhaustion.Level(p);
                if (ex > 0)
                    sb.AppendLine("Exhaustion: level " + ex + " - " + FefExhaustion.Effect(ex));
                string skl = FefSkills.SheetBlock(p);
                if (!string.IsNullOrEmpty(skl)) sb.Append(skl);
                string ext = FefClassFeatures.SheetBlock(p);
                if (!string.IsNullOrEmpty(ext)) sb.Append(ext);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("SheetBlock 1.2.0: " + ex.Message);
            }
            return sb.ToString();
        }
    }
}
