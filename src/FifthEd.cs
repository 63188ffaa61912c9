/*
 * Builds a tabletop-style character sheet on top of the game's Player. Ability scores are summed
 * from stored base, racial, improvement, feat, manual and class-feature bonuses, and feed
 * modifiers, saves, spell DC and class hit points. Spending state for spell slots, pact slots,
 * arcana, innate casts, hit dice and class resource pools is kept as one semicolon-separated
 * string in m_customData under StateKey and parsed through a per-player cache, so each spender
 * fetches it with GetState, changes it and writes it back with Save. TrySpendForSpell tries free
 * and stored casts first, then slots or the Eitr pool with pact slots and arcana, and innate uses
 * last. ShortRest and LongRest reset the matching counters, spend or regain hit dice and call
 * other modules' rest hooks. Slot counts come from static per-level tables picked by class and
 * subclass, with two multiclass paths that merge them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // 2014 rules layer: ability scores, saves, hit points, spell slots, pact magic, class
    // resources and rests.
    //
    //   full      bard, cleric, druid, sorcerer, wizard
    //   half      ranger, paladin; runesmith (slots from level 1)
    //   third     Spellblade fighter, Spellthief rogue
    //   pact      warlock (separate table, all slots at one level)
    public static class FifthEd
    {
        /// <summary>
        /// All these entries stay null until Init binds them; the readers here check for null and
        /// fall back to a built-in default (60 seconds for ShortRestSecondsFor, scale 1 for
        /// BonusMaxHealth and ShortRest, effects on for SpellScale).
        /// </summary>
        public static ConfigEntry<string> SpellSystem;
        public static ConfigEntry<bool> AbilityScoreEffects;
        public static ConfigEntry<float> HitPointScale;
        public static ConfigEntry<float> ShortRestSeconds;
        public static ConfigEntry<float> ShortRestCooldown;
        public static ConfigEntry<bool> ShortRestComfortScaling;
        public static float ShortRestSecondsFor(Player p)
        {
            // comfort above 1 trims the rest by 6.5% per level, down to 35%
            float baseSecs = Mathf.Max(1f, ShortRestSeconds != null ? ShortRestSeconds.Value : 60f);
            // A null player, or comfort scaling switched off, gets the unscaled length; a null
            // scaling entry counts as scaling left on.
            if (p == null || ShortRestComfortScaling != null && !ShortRestComfortScaling.Value) return baseSecs;
            int comfort = Mathf.Max(1, p.GetComfortLevel());
            // Worked example: comfort 5 gives 1 - 0.065 x 4 = 0.74, so a 60 s rest takes 44.4 s;
            // comfort 11 or more reaches the 0.35 floor, 21 s.
            float scale = Mathf.Max(0.35f, 1f - 0.065f * (comfort - 1));
            // The final Max keeps at least one second even when a very short ShortRestSeconds is
            // scaled down.
            return Mathf.Max(1f, baseSecs * scale);
        }

        /// <summary>
        /// The slot-or-Eitr decision rests entirely on FefEitrCasting.Uses; UsesSlots is its exact
        /// negation, so every character is in exactly one of the two modes.
        /// </summary>
        public static bool UsesEitr(Player p)
        {
            return FefEitrCasting.Uses(p);
        }

        public static bool UsesSlots(Player p)
        {
            return !FefEitrCasting.Uses(p);
        }

        /// <summary>
        /// Reads the mode of the local player only; with no local player the value passed on is
        /// null, and the answer is whatever FefEitrCasting.Uses gives for null.
        /// </summary>
        public static bool SlotsMode
        {
            get { return UsesSlots(Player.m_localPlayer); }
        }

        /// <summary>A creature's network id, the key the spell tables keep per-creature state under.</summary>
        public static ZDOID N(Character c) => c != null ? c.GetZDOID() : ZDOID.None;

        /// <summary>
        /// Both name arrays are indexed by (int)Abil, the same STR..CHA order as every six-entry
        /// score array in this class.
        /// </summary>
        public static readonly string[] AbilNames = { "STR", "DEX", "CON", "INT", "WIS", "CHA" };
        public static readonly string[] AbilLong = { "Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma" };

        // PHB: every class assigns 15/14/13/12/10/8 in the order of its priorities below.
        public static readonly int[] StandardArray = { 15, 14, 13, 12, 10, 8 };
        /// <summary>
        /// Each row lists all six abilities once, highest priority first; DefaultBase gives the
        /// first 15, the second 14 and so on down to 8.
        /// </summary>
        private static readonly Dictionary<string, Abil[]> ClassPriority = new Dictionary<string, Abil[]>
        {
            { "Barbarian", new[] { Abil.STR, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.INT } },
            { "Bard", new[] { Abil.CHA, Abil.DEX, Abil.CON, Abil.WIS, Abil.INT, Abil.STR } },
            { "Cleric", new[] { Abil.WIS, Abil.CON, Abil.STR, Abil.DEX, Abil.CHA, Abil.INT } },
            { "Druid", new[] { Abil.WIS, Abil.CON, Abil.DEX, Abil.INT, Abil.CHA, Abil.STR } },
            { "Fighter", new[] { Abil.STR, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.INT } },
            { "Monk", new[] { Abil.DEX, Abil.WIS, Abil.CON, Abil.STR, Abil.INT, Abil.CHA } },
            { "Paladin", new[] { Abil.STR, Abil.CHA, Abil.CON, Abil.WIS, Abil.DEX, Abil.INT } },
            { "Ranger", new[] { Abil.DEX, Abil.WIS, Abil.CON, Abil.STR, Abil.INT, Abil.CHA } },
            { "Rogue", new[] { Abil.DEX, Abil.CON, Abil.INT, Abil.WIS, Abil.CHA, Abil.STR } },
            { "Sorcerer", new[] { Abil.CHA, Abil.CON, Abil.DEX, Abil.WIS, Abil.INT, Abil.STR } },
            { "Warlock", new[] { Abil.CHA, Abil.CON, Abil.DEX, Abil.WIS, Abil.INT, Abil.STR } },
            { "Wizard", new[] { Abil.INT, Abil.CON, Abil.DEX, Abil.WIS, Abil.CHA, Abil.STR } },
            { "Runesmith", new[] { Abil.INT, Abil.CON, Abil.DEX, Abil.STR, Abil.WIS, Abil.CHA } }
        };

        /// <summary>
        /// Race ids missing here are looked up in FefRaceTraits.NewRaceBonus by RacialBonus and
        /// RacialBonusFor, and get no bonus when absent there too. Human is the only entry with +1
        /// to every ability.
        /// </summary>
        private static readonly Dictionary<string, int[]> RaceBonus = new Dictionary<string, int[]>
        {
            // order: STR DEX CON INT WIS CHA.
            { "Fairy", new[] { 0, 2, 0, 0, 0, 1 } },
            { "Skyfolk", new[] { 0, 2, 0, 0, 1, 0 } },
            { "Owlkin", new[] { 0, 2, 0, 0, 1, 0 } },
            { "Glidefolk", new[] { 0, 2, 1, 0, 0, 0 } },
            { "Halfling", new[] { 0, 2, 0, 0, 0, 1 } },
            { "Gnome", new[] { 0, 0, 1, 2, 0, 0 } },
            { "Kobold", new[] { 0, 2, 0, 0, 1, 0 } },
            { "Goblin", new[] { 0, 2, 1, 0, 0, 0 } },
            { "DeepGnome", new[] { 0, 1, 0, 2, 0, 0 } },
            { "Tiefling", new[] { 0, 0, 0, 1, 0, 2 } },
            { "Emberkin", new[] { 0, 0, 2, 1, 0, 0 } },
            { "Duergar", new[] { 1, 0, 2, 0, 0, 0 } },
            { "Dwarf", new[] { 0, 0, 2, 0, 1, 0 } },
            { "Triton", new[] { 1, 0, 1, 0, 0, 1 } },
            { "Serpentblood", new[] { 0, 0, 0, 1, 0, 2 } },
            { "ShadowElf", new[] { 0, 2, 1, 0, 0, 0 } },
            { "Goliath", new[] { 2, 0, 1, 0, 0, 0 } },
            { "Tuskfolk", new[] { 0, 0, 2, 0, 1, 0 } },
            { "Firbolg", new[] { 1, 0, 0, 0, 2, 0 } },
            { "WoodElf", new[] { 0, 2, 0, 0, 1, 0 } },
            { "Bugbear", new[] { 2, 1, 0, 0, 0, 0 } },
            { "Minotaur", new[] { 2, 0, 1, 0, 0, 0 } },
            { "Shellfolk", new[] { 2, 0, 0, 0, 1, 0 } },
            { "Catfolk", new[] { 0, 2, 0, 0, 0, 1 } },
            { "Lizardfolk", new[] { 0, 0, 2, 0, 1, 0 } },
            { "Aesborn", new[] { 0, 0, 0, 0, 1, 2 } },
            { "DragonbornRed", new[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornBlue", new[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornWhite", new[] { 2, 0, 0, 0, 0, 1 } },
            { "SeasonElf", new[] { 0, 2, 0, 0, 0, 1 } },
            { "HighElf", new[] { 0, 2, 0, 1, 0, 0 } },
            { "Drow", new[] { 0, 2, 0, 0, 0, 1 } },
            { "Mindwarden", new[] { 0, 0, 0, 1, 2, 0 } },
            { "Lionfolk", new[] { 1, 0, 2, 0, 0, 0 } },
            { "MoonbloodHide", new[] { 0, 0, 2, 0, 1, 0 } },
            { "MoonbloodFang", new[] { 2, 1, 0, 0, 0, 0 } },
            { "MoonbloodSwift", new[] { 0, 2, 0, 0, 0, 1 } },
            { "Windkin", new[] { 0, 1, 2, 0, 0, 0 } },
            { "Stonekin", new[] { 1, 0, 2, 0, 0, 0 } },
            { "Tidekin", new[] { 0, 0, 2, 0, 1, 0 } },
            { "Witchblood", new[] { 0, 0, 1, 0, 0, 2 } },
            { "HalfOrc", new[] { 2, 0, 1, 0, 0, 0 } },
            { "Orc", new[] { 2, 0, 1, 0, 0, 0 } },
            { "Runeforged", new[] { 1, 0, 2, 0, 0, 0 } },
            { "Harefolk", new[] { 0, 2, 0, 0, 1, 0 } },
            { "Satyr", new[] { 0, 1, 0, 0, 0, 2 } },
            { "Human", new[] { 1, 1, 1, 1, 1, 1 } }
        };

        // PHB saving throw proficiencies, two per class.
        private static readonly Dictionary<string, Abil[]> SaveProfs = new Dictionary<string, Abil[]>
        {
            { "Barbarian", new[] { Abil.STR, Abil.CON } },
            { "Bard", new[] { Abil.DEX, Abil.CHA } },
            { "Cleric", new[] { Abil.WIS, Abil.CHA } },
            { "Druid", new[] { Abil.INT, Abil.WIS } },
            { "Fighter", new[] { Abil.STR, Abil.CON } },
            { "Monk", new[] { Abil.STR, Abil.DEX } },
            { "Paladin", new[] { Abil.WIS, Abil.CHA } },
            { "Ranger", new[] { Abil.STR, Abil.DEX } },
            { "Rogue", new[] { Abil.DEX, Abil.INT } },
            { "Sorcerer", new[] { Abil.CON, Abil.CHA } },
            { "Warlock", new[] { Abil.WIS, Abil.CHA } },
            { "Wizard", new[] { Abil.INT, Abil.WIS } },
            { "Runesmith", new[] { Abil.CON, Abil.INT } }
        };

        // chosen base scores. Absent until Session Zero, or for a character made before this
        // existed - those fall back to the class order above.
        public const string AbilKey = "fef_abil";

        // per-character spell slot, rest and resource state
        public const string StateKey = "fef_5e";

        // parsed state per player; re-parsed only when the stored text changes
        private static readonly Dictionary<Player, KeyValuePair<string, State>> s_cache = new Dictionary<Player, KeyValuePair<string, State>>();

        // slot levels above the spell's own level for the cast in progress
        public static int CurrentUpcast;
        public static int CurrentCastLevel;

        /// <summary>
        /// Matches an Eitr cost sentence in any of the three forms, with its leading whitespace, so
        /// SpellCostText can remove it before appending the current cost line.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex EitrCostRx = new System.Text.RegularExpressions.Regex(@"\s*(First cast per rest is free, then \d+ Eitr\.|Costs \d+ Eitr\.|Free, short cooldown\.)");

        // sentinel for an unlimited pool
        public const int UnlimitedRage = 99;

        // every resource ResourceMax reads
        public static readonly string[] AllResources = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(new[] {
                "Rage", "BardicInspiration", "ChannelDivinity", "WildShape", "SecondWind", "GiantsMight",
                "Ki", "LayOnHands", "ArcaneWard", "ActionSurge", "Indomitable", "Superiority",
                "SorceryPoints", "DivineSense", "DivineIntervention", "PrimalAwareness", "SpellRecall"
            }, FefClassExtras.Resources), FefClassFeatures20.Resources));
        /// <summary>
        /// Both constants are nine, the number of spell levels each slot row holds after its unused
        /// index 0.
        /// </summary>
        public const int TopSpellLevel = 9;
        public const int SlotLevels = 9;

        // slots by level. Index = character level, value is slots for spell level 1..9.
        private static readonly int[][] FullTable =
        {
            null,
            R(2),                 R(3),                 R(4, 2),              R(4, 3),
            R(4, 3, 2),           R(4, 3, 3),           R(4, 3, 3, 1),        R(4, 3, 3, 2),
            R(4, 3, 3, 3, 1),     R(4, 3, 3, 3, 2),     R(4, 3, 3, 3, 2, 1),  R(4, 3, 3, 3, 2, 1),
            R(4, 3, 3, 3, 2, 1, 1), R(4, 3, 3, 3, 2, 1, 1), R(4, 3, 3, 3, 2, 1, 1, 1), R(4, 3, 3, 3, 2, 1, 1, 1),
            R(4, 3, 3, 3, 2, 1, 1, 1, 1), R(4, 3, 3, 3, 3, 1, 1, 1, 1), R(4, 3, 3, 3, 3, 2, 1, 1, 1),
            R(4, 3, 3, 3, 3, 2, 2, 1, 1)
        };

        /// <summary>
        /// Half casters get an all-zero row at level 1, two 1st-level slots at level 2, and never
        /// rise past 5th-level slots.
        /// </summary>
        private static readonly int[][] HalfTable =
        {
            null,
            R(),         R(2),         R(3),         R(3),         R(4, 2),
            R(4, 2),     R(4, 3),      R(4, 3),      R(4, 3, 2),   R(4, 3, 2),
            R(4, 3, 3),  R(4, 3, 3),   R(4, 3, 3, 1), R(4, 3, 3, 1), R(4, 3, 3, 2),
            R(4, 3, 3, 2), R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 1), R(4, 3, 3, 3, 2), R(4, 3, 3, 3, 2)
        };

        // Runesmith: half casting with slots from level 1.
        private static readonly int[][] RunesmithTable = { null,
            R(2), R(2), R(3), R(3), R(4,2), R(4,2), R(4,3), R(4,3), R(4,3,2), R(4,3,2),
            R(4,3,3), R(4,3,3), R(4,3,3,1), R(4,3,3,1), R(4,3,3,2), R(4,3,3,2),
            R(4,3,3,3,1), R(4,3,3,3,1), R(4,3,3,3,2), R(4,3,3,3,2) };

        /// <summary>
        /// Third casters start with two 1st-level slots at level 3 and top out at 4th-level slots;
        /// TableFor gives this table only to Spellblade fighters and Spellthief rogues.
        /// </summary>
        private static readonly int[][] ThirdTable =
        {
            null,
            R(),     R(),     R(2),       R(3),       R(3),       R(3),       R(4, 2),     R(4, 2),
            R(4, 2), R(4, 3), R(4, 3),    R(4, 3),    R(4, 3, 2), R(4, 3, 2), R(4, 3, 2), R(4, 3, 3),
            R(4, 3, 3), R(4, 3, 3), R(4, 3, 3, 1), R(4, 3, 3, 1)
        };

        // warlock: slot count and the level all pact slots cast at, by warlock level
        private static readonly int[] PactCount = { 0, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 3, 3, 3, 3, 3, 4, 4, 4, 4 };
        /// <summary>
        /// PactCount and PactLevel are parallel arrays of 21 entries indexed by warlock level
        /// 0..20; PactSlots clamps the level before indexing. Example: warlock level 11 has 3 slots
        /// that all cast at 5th level.
        /// </summary>
        private static readonly int[] PactLevel = { 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 };

        // ------------ setup

        public static void Init(ConfigFile cfg)
        {
            // The slot-or-Eitr decision in this class goes only through FefEitrCasting.Uses, not
            // through this entry directly.
            SpellSystem = cfg.Bind("2 House Rules", "SpellSystem", "PlayerChoice", FairyRacePlugin.AdminOnly(
                "How spells are paid for. Slots = 2014 spell slots for everyone. Eitr = Eitr Casting (the DMG spell points: an Eitr pool, 10-45 Eitr per spell level) for everyone. PlayerChoice = each character picks at Session Zero (Settings > Character to switch, on a long rest).",
                new FefChoice("PlayerChoice", "Slots", "Eitr")));
            // Eitr Casting binds its own settings here, between SpellSystem and the remaining
            // house rules.
            FefEitrCasting.Init(cfg);
            AbilityScoreEffects = cfg.Bind("2 House Rules", "AbilityScoreEffects", true,
                FairyRacePlugin.AdminOnly("Ability modifiers affect melee (STR), bow/crossbow (DEX) and spell (casting ability) damage by 5% per point, and carry weight (STR)."));
            HitPointScale = cfg.Bind("2 House Rules", "HitPointScale", 1.0f,
                FairyRacePlugin.AdminOnly("Multiplier for the extra max health from your class hit dice (0 turns it off)."));
            ShortRestSeconds = cfg.Bind("2 House Rules", "ShortRestSeconds", 60f,
                FairyRacePlugin.AdminOnly("Seconds you must sit by a fire, without taking damage, for a short rest."));
            ShortRestCooldown = cfg.Bind("2 House Rules", "ShortRestCooldown", 300f,
                FairyRacePlugin.AdminOnly("Seconds after a short rest before the next one can start."));
            ShortRestComfortScaling = cfg.Bind("2 House Rules", "ShortRestComfortScaling", true,
                FairyRacePlugin.AdminOnly("Comfort makes short rests faster: each comfort level above 1 takes 6.5% off ShortRestSeconds (down to 35%)."));
            // Each dependent module binds its own settings from the same config file once this
            // class's entries exist.
            FifthEdCombat.Init(cfg);
            FefRitual.Init(cfg);
            FefConjureCast.Init(cfg);
            FefWildShapeForms.Init(cfg);
            FefAbilityCd.Init(cfg);
            FefArmorRules.Init(cfg);
        }
        /// <summary>
        /// A player with no race id is treated as Human. The returned array is the table's own
        /// instance, so callers must only read it; writing into it would change the bonus for every
        /// player of that race.
        /// </summary>
        public static int[] RacialBonus(Player p)
        {
            string race = Race.Get(p) ?? "Human";
            int[] seed;
            if (RaceBonus.TryGetValue(race, out seed)) return seed;
            if (FefRaceTraits.NewRaceBonus.TryGetValue(race, out seed)) return seed;
            // An unknown race gets a fresh all-zero array.
            return new int[6];
        }

        /// <summary>
        /// Same lookup as RacialBonus, but for callers holding a race id rather than a player; null
        /// also means Human.
        /// </summary>
        public static int[] RacialBonusFor(string race)
        {
            int[] seed;
            if (!RaceBonus.TryGetValue(race ?? "Human", out seed)) {
                if (FefRaceTraits.NewRaceBonus.TryGetValue(race ?? "Human", out seed)) return seed;
                return new int[6];
            }
            return seed;
        }

        // scores granted when Session Zero didn't run (autodetect fallback): standard array by class priority
        public static int[] DefaultBase(string classId)
        {
            // No class, or a class without a priority row, leaves every score at 10 (modifier 0).
            int[] b = { 10, 10, 10, 10, 10, 10 };
            Abil[] pri;
            if (classId == null || !ClassPriority.TryGetValue(classId, out pri)) return b;
            // Worked example for Wizard: INT 15, CON 14, DEX 13, WIS 12, CHA 10, STR 8.
            for (int i = 0; i < 6; i++) b[(int)pri[i]] = StandardArray[i];
            return b;
        }

        /// <summary>
        /// True once base scores are stored under AbilKey; SheetBlock labels the scores as the
        /// class standard array when this is false.
        /// </summary>
        public static bool HasCustomBase(Player p)
        {
            return p != null && p.m_customData != null && p.m_customData.ContainsKey(AbilKey);
        }

        public static int[] BaseScores(Player p)
        {
            // The stored form is six comma-separated integers in STR..CHA order, as SetBaseScores
            // writes them.
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(AbilKey, out string raw))
            {
                string[] parts = raw.Split(',');
                if (parts.Length == 6)
                {
                    int[] b = new int[6]; bool ok = true;
                    for (int i = 0; i < 6; i++) ok &= int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out b[i]);
                    // A part that fails to parse, or a count other than six, drops the stored text
                    // entirely and falls through to the class default rather than mixing parsed
                    // and default values.
                    if (ok) return b;
                }
            }
            return DefaultBase(PlayerClass.Get(p));
        }

        public static void SetBaseScores(Player p, int[] scores)
        {
            if (p == null || p.m_customData == null) return;
            if (scores == null) { p.m_customData.Remove(AbilKey); return; }
            // Each score is clamped to 3..18 and written with the invariant culture so BaseScores
            // can read it back. A null array removes the key, which returns the player to
            // DefaultBase.
            p.m_customData[AbilKey] = string.Join(",", scores.Select(s => Mathf.Clamp(s, 3, 18).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Final score = base + race + improvements + feat bonus + manual bonus + class-feature
        /// bonus, clamped to 1..MaxScore. Example: a Fairy Rogue on the default array has DEX 15 +
        /// 2 = 17; a total of 23 against a cap of 20 reports 20.
        /// </summary>
        public static int Score(Player p, Abil a)
        {
            int manual = ManualBonus(p)[(int)a];
            return Mathf.Clamp(BaseScores(p)[(int)a] + RacialBonus(p)[(int)a] + AsiBonus(p)[(int)a]
                + FefFeats120.AbilityBonus(p)[(int)a] + manual
                + FefClassFeatures20.ScoreBonus(p, a), 1, MaxScore(p, a));
        }

        /// <summary>
        /// Hard ceiling for any score, however many bonuses raise the per-ability cap.
        /// </summary>
        public const int AbsoluteMaxScore = 30;

        // manual bonus to STR/DEX/CON/INT/WIS/CHA, up to +10 each; it also raises that score's cap
        public const string ManualKey = "fef_manual";

        /// <summary>
        /// Reads fef_manual as up to six comma-separated integers; missing or unparsable entries
        /// stay 0 and extra entries are ignored.
        /// </summary>
        public static int[] ManualBonus(Player p)
        {
            int[] b = new int[6];
            string raw;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(ManualKey, out raw) || string.IsNullOrEmpty(raw)) return b;
            string[] parts = raw.Split(',');
            for (int i = 0; i < 6 && i < parts.Length; i++)
                int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out b[i]);
            return b;
        }

        /// <summary>
        /// Cap is 20 plus the manual bonus plus the class-feature bonus for that ability, never
        /// above 30. Example: +4 manual on STR with no feature bonus lets STR reach 24.
        /// </summary>
        public static int MaxScore(Player p, Abil a)
        {
            // class features take a score past 20 (see FefClassFeatures20)
            return Mathf.Min(AbsoluteMaxScore, 20 + ManualBonus(p)[(int)a] + FefClassFeatures20.ScoreBonus(p, a));
        }

        /// <summary>
        /// Returns false without change when there is no player or that ability's cap already
        /// stands at 30. The stored manual bonus is held to 10, so with the default n of 2 it stops
        /// growing after five calls.
        /// </summary>
        public static bool AddManual(Player p, Abil a, int n = 2)
        {
            if (p == null) return false;
            if (MaxScore(p, a) >= AbsoluteMaxScore) return false;   // hard cap
            // Creates the custom data dictionary when it is missing, unlike SetBaseScores, which
            // does nothing in that case.
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            int[] cur = ManualBonus(p);
            cur[(int)a] = Mathf.Min(cur[(int)a] + n, 10);
            p.m_customData[ManualKey] = string.Join(",", cur.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        /// <summary>
        /// A null ability clears every manual bonus; otherwise only that one is zeroed, and the key
        /// is deleted once all six are zero so ManualBonus takes its early empty path.
        /// </summary>
        public static void ClearManual(Player p, Abil? a)
        {
            if (p?.m_customData == null) return;
            if (a == null) { p.m_customData.Remove(ManualKey); return; }
            int[] cur = ManualBonus(p); cur[(int)a.Value] = 0;
            if (cur.All(v => v == 0)) p.m_customData.Remove(ManualKey);
            else p.m_customData[ManualKey] = string.Join(",", cur.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        // Ability Score Improvements the player has added above the class/race base.
        // "fef_asi" = "b0,...,b5;picksSpent".
        public const string AsiKey = "fef_asi";
        /// <summary>
        /// AsiBonus and AsiPicksUsed each parse the whole stored string and return one half of it.
        /// </summary>
        public static int[] AsiBonus(Player p)
        {
            int[] b; int picks; ParseAsi(p, out b, out picks); return b;
        }
        public static int AsiPicksUsed(Player p)
        {
            int picks; int[] b; ParseAsi(p, out b, out picks); return picks;
        }
        /// <summary>
        /// The part before the first semicolon holds the six bonuses and the part after it the
        /// count of improvements taken. A missing key, missing numbers or bad numbers all leave
        /// zeros.
        /// </summary>
        private static void ParseAsi(Player p, out int[] bonus, out int picks)
        {
            bonus = new int[6]; picks = 0;
            string raw;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(AsiKey, out raw) || string.IsNullOrEmpty(raw)) return;
            string[] sides = raw.Split(';');
            string[] nums = sides[0].Split(',');
            for (int i = 0; i < 6 && i < nums.Length; i++) int.TryParse(nums[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out bonus[i]);
            if (sides.Length > 1) int.TryParse(sides[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out picks);
        }
        // An Ability Score Improvement needs level 4 and a feat pick not yet spent.
        public static bool CanTakeAsi(Player p)
        {
            // Level is checked first; below 4 the pick count is never consulted.
            if (PlayerLevel.Level(p) < 4) return false;
            // Spent picks come from the FairyFeatState component, and a player without it counts
            // as having spent none; at least one pick must remain.
            int spent = p.GetComponent<FairyFeatState>()?.PicksSpent ?? 0;
            return PlayerLevel.FeatPicksAvailable(p) - spent > 0;
        }

        public static bool TakeAsi(Player p, Abil a, Abil b)
        {
            // CanTakeAsi also guards the level, so TakeAsi refuses with no change below level 4 or
            // with no picks left.
            if (!CanTakeAsi(p)) return false;
            int[] cur; int picks; ParseAsi(p, out cur, out picks);
            // a and b may be the same ability, which gives that score +2 from one improvement.
            cur[(int)a]++; cur[(int)b]++;
            // Both bonuses and the incremented pick count go back as one string in the format
            // ParseAsi reads.
            p.m_customData[AsiKey] = string.Join(",", cur.Select(v => v.ToString(CultureInfo.InvariantCulture))) + ";" + (picks + 1).ToString(CultureInfo.InvariantCulture);
            FairyJournal.Log(p, "Ability Score Improvement: +1 " + AbilNames[(int)a] + ", +1 " + AbilNames[(int)b]);
            return true;
        }

        /// <summary>
        /// Removes the chosen base scores and improvements, plus skill picks and class-feature
        /// choices; the manual bonus under ManualKey stays. With AbilKey gone the scores fall back
        /// to DefaultBase.
        /// </summary>
        public static void ClearAbilityChoices(Player p)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData.Remove(AbilKey);
            p.m_customData.Remove(AsiKey);
            FefSkills.ClearPicks(p);
            FefClassFeatures.ClearChoices(p);
        }

        // ------------ derived sheet values

        public static int Mod(int score)
        {
            // Floors rather than truncates, so odd scores below 10 round down: 9 gives -1, 8 gives
            // -1, 15 gives +2, 30 gives +10.
            return Mathf.FloorToInt((score - 10) / 2f);
        }

        public static int Mod(Player p, Abil a)
        {
            return Mod(Score(p, a));
        }

        public static string Signed(int v)
        {
            // Zero gets a plus sign: 0 becomes "+0", 3 becomes "+3", -1 stays "-1".
            return v < 0 ? v.ToString() : "+" + v;
        }

        // PHB proficiency bonus steps: level 1-4 +2, ... 17-20 +6.
        public static int ProficiencyBonus(int level)
        {
            // Level is clamped to 1..20 first. Worked: level 5 gives 2 + 4/4 = 3; level 17 gives 2
            // + 16/4 = 6; level 0 counts as 1 and gives 2.
            return 2 + (Mathf.Clamp(level, 1, 20) - 1) / 4;
        }

        public static int ProficiencyBonus(Player p)
        {
            return ProficiencyBonus(PlayerLevel.Level(p));
        }

        /// <summary>
        /// An unknown or null class gets an empty array, so SaveBonus adds no proficiency and
        /// SheetBlock skips the saves line.
        /// </summary>
        public static Abil[] SaveProficiencies(string classId)
        {
            Abil[] p;
            return classId != null && SaveProfs.TryGetValue(classId, out p) ? p : new Abil[0];
        }

        /// <summary>
        /// Sums the ability modifier, proficiency when the class lists that save, class extras and
        /// aura protection. Example: a level 5 Wizard with INT 16 saving on INT gets +3 + 3 = +6
        /// before extras.
        /// </summary>
        public static int SaveBonus(Player p, Abil a)
        {
            return Mod(p, a) + (System.Linq.Enumerable.Contains(SaveProficiencies(PlayerClass.Get(p)), a) ? ProficiencyBonus(p) : 0) + FefClassExtras.SaveBonus(p, a) + FefAuras.ProtectionBonus(p);
        }

        /// <summary>
        /// Maps class to spellcasting ability; Fighter and Rogue use INT only with the Spellblade
        /// or Spellthief subclass.
        /// </summary>
        public static Abil CastingAbility(Player p)
        {
            string cls = PlayerClass.Get(p);
            switch (cls)
            {
                case "Cleric":
                case "Ranger":
                case "Druid":
                    return Abil.WIS;
                case "Wizard":
                case "Runesmith":
                    return Abil.INT;
                case "Bard":
                case "Sorcerer":
                case "Warlock":
                case "Paladin":
                    return Abil.CHA;
                case "Rogue":
                case "Fighter":
                    // Other fighter and rogue subclasses break out of the switch and land on the
                    // CHA fallback below.
                    string sub = Subclass.Get(p);
                    if (sub == "Spellblade" || sub == "Spellthief") return Abil.INT;
                    break;
            }
            return Abil.CHA;   // bard/sorcerer/warlock/paladin, and every martial that isn't a caster
        }

        // PHB Spell save DC = 8 + proficiency + casting ability mod; spell attack bonus = proficiency + mod.
        public static int SpellSaveDC(Player p)
        {
            // Example: a level 5 Cleric with WIS 16 has a save DC of 8 + 3 + 3 = 14 and +6 to
            // spell attacks.
            return 8 + ProficiencyBonus(p) + Mod(p, CastingAbility(p));
        }

        public static int SpellAttackBonus(Player p)
        {
            return ProficiencyBonus(p) + Mod(p, CastingAbility(p));
        }

        /// <summary>
        /// A null class returns 0, which FifthEditionHp and ShortRest read as having no class (no
        /// extra health, no hit dice); any other unlisted class, Runesmith included, gets d8.
        /// </summary>
        public static int HitDie(string classId)
        {
            switch (classId)
            {
                case "Barbarian": return 12;
                case "Fighter":
                case "Paladin":
                case "Ranger":
                    return 10;
                case "Sorcerer":
                case "Wizard":
                    return 6;
                case null:
                    return 0;
                default:
                    return 8;
            }
        }

        // PHB hit points: full hit die at level 1, then the fixed average (die/2+1) plus CON per level gained.
        public static int FifthEditionHp(Player p)
        {
            int die = HitDie(PlayerClass.Get(p));
            if (die == 0) return 0;   // no class, no extra health

            int conMod = Mod(p, Abil.CON);
            int lvl = PlayerLevel.Level(p);

            // multiclassing PHB hit dice: die max at level 1, die/2+1 per further level of that class
            if (FefPhbMulticlass.On)
            {
                // The multiclass total comes from the class ledger and is used only when it is
                // positive.
                int mc = FefPhbMulticlass.Hp(p, conMod);
                if (mc > 0) return mc;   // 0 = no ledger, fall through to the single-class read below
            }

            // Worked example: a level 3 Fighter with CON +2 gets 10 + 2 = 12 at level 1 and 10/2 +
            // 1 + 2 = 8 for each of levels 2 and 3, 28 in all. Every level adds at least 1, even
            // when the CON penalty exceeds the die average.
            int hp = Mathf.Max(1, die + conMod);
            for (int i = 2; i <= lvl; i++)
                hp += Mathf.Max(1, die / 2 + 1 + conMod);
            return hp;
        }

        /// <summary>
        /// Turns class hit points into extra max health scaled by HitPointScale; a missing entry
        /// counts as 1.
        /// </summary>
        public static float BonusMaxHealth(Player p)
        {
            float scale = HitPointScale != null ? HitPointScale.Value : 1f;
            if (scale <= 0f) return 0f;   // switches 5e class health off
            return FifthEditionHp(p) * scale;
        }

        public static bool IsCaster(Player p)
        {
            // A character counts as a caster with any pact slot or any regular slot at its level;
            // a character with only innate spells does not.
            int cnt; PactSlots(p, out cnt, out _);
            return cnt > 0 || MaxSlots(p).Sum() > 0;
        }

        // ------------ persisted state

        public class State
        {
            /// <summary>
            /// Length 10 so the index equals the spell level; Parse never writes index 0 and
            /// Serialize skips it.
            /// </summary>
            public int[] SlotsUsed = new int[10];      // index = spell level 1..9
            /// <summary>
            /// Pact slots spent; ShortRest and LongRest reset it to 0.
            /// </summary>
            public int PactUsed;
            /// <summary>
            /// Set when the once-per-long-rest 6th-level arcanum is used; LongRest clears it.
            /// </summary>
            public bool ArcanumUsed;
            public HashSet<string> InnateUsed = new HashSet<string>();   // FairyAbility names cast this rest
            /// <summary>
            /// Game day of the last long rest, -1 for never; CanLongRestToday compares it with the
            /// current day.
            /// </summary>
            public int LastLongRestDay = -1;
            /// <summary>
            /// Amount used per resource name, subtracted from ResourceMax; an absent name means
            /// nothing spent.
            /// </summary>
            public Dictionary<string, int> ResUsed = new Dictionary<string, int>();
            /// <summary>
            /// Hit dice spent; HitDiceLeft is level minus this, and LongRest gives back half the
            /// level.
            /// </summary>
            public int HitDiceUsed;
            /// <summary>
            /// TryRecovery compares this with the current day so recovery fires at most once per
            /// game day.
            /// </summary>
            public int RecoveryDay = -1;               // Wizard Arcane Recovery / Land Druid Natural Recovery
            public int DeathFails;                     // death save failures this unconscious stretch
            public int DeathSuccesses;
            public bool Eitr6Used;
            public HashSet<string> Once = new HashSet<string>();         // once-per-long-rest features ("arc7".."arc9")

            /// <summary>
            /// Writes the fixed keys s, p, a, h, i, d, r and ar in that order, then e6 and o only
            /// when set. Example with two 1st-level slots spent and nothing else:
            /// "s=2,0,0,0,0,0,0,0,0;p=0;a=0;h=0;i=;d=-1;r=;ar=-1".
            /// </summary>
            public string Serialize()
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("s=").Append(string.Join(",", SlotsUsed.Skip(1).Select(v => v.ToString(CultureInfo.InvariantCulture))));
                sb.Append(";p=").Append(PactUsed.ToString(CultureInfo.InvariantCulture));
                sb.Append(";a=").Append(ArcanumUsed ? "1" : "0");
                sb.Append(";h=").Append(HitDiceUsed.ToString(CultureInfo.InvariantCulture));
                sb.Append(";i=").Append(string.Join(",", InnateUsed));
                sb.Append(";d=").Append(LastLongRestDay.ToString(CultureInfo.InvariantCulture));
                // Zero counts are dropped; read back, an absent name means the same thing.
                sb.Append(";r=").Append(string.Join(",", ResUsed.Where(kv => kv.Value != 0).Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture))));
                sb.Append(";ar=").Append(RecoveryDay.ToString(CultureInfo.InvariantCulture));
                if (Eitr6Used) sb.Append(";e6=1");
                if (Once.Count > 0) sb.Append(";o=").Append(string.Join(",", Once));
                return sb.ToString();
            }

            /// <summary>
            /// Empty or null text gives a fresh State. Items are split on ';' and then at the first
            /// '='; items with no key are skipped and unknown keys are ignored, so text with extra
            /// keys still loads.
            /// </summary>
            public static State Parse(string raw)
            {
                State st = new State();
                if (string.IsNullOrEmpty(raw)) return st;
                foreach (string item in raw.Split(';'))
                {
                    int eq = item.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = item.Substring(0, eq), val = item.Substring(eq + 1);
                    switch (key)
                    {
                        case "s":
                            string[] vals = val.Split(',');
                            // The stored list starts at 1st level, so entry i goes to SlotsUsed[i
                            // + 1]; entries past nine are ignored and unparsable ones become 0.
                            for (int i = 0; i < vals.Length && i < 9; i++)
                                int.TryParse(vals[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out st.SlotsUsed[i + 1]);
                            break;
                        case "p": int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out st.PactUsed); break;
                        case "a": st.ArcanumUsed = val == "1"; break;
                        case "h": int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out st.HitDiceUsed); break;
                        case "i": foreach (string n in val.Split(',')) if (n.Length > 0) st.InnateUsed.Add(n); break;
                        case "d": int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out st.LastLongRestDay); break;
                        case "e6": st.Eitr6Used = val == "1"; break;
                        case "o": foreach (string n in val.Split(',')) if (n.Length > 0) st.Once.Add(n); break;
                        case "ar": int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out st.RecoveryDay); break;
                        // Each pair splits at its first ':'; a pair with no name or a bad number
                        // is skipped.
                        case "r":
                            foreach (string part in val.Split(','))
                            { int c = part.IndexOf(':'); if (c > 0 && int.TryParse(part.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v2)) st.ResUsed[part.Substring(0, c)] = v2; }
                            break;
                    }
                }
                return st;
            }
        }

        /// <summary>
        /// A null player gets a new empty State that nothing stores.
        /// </summary>
        public static State GetState(Player p)
        {
            if (p == null) return new State();
            string raw, key;
            // A player with no stored text is keyed by the empty string, which parses to a fresh
            // State.
            key = p.m_customData != null && p.m_customData.TryGetValue(StateKey, out raw) ? raw : "";
            KeyValuePair<string, State> cached;
            // A cache hit needs the stored text to equal the text parsed last time; any outside
            // change to the stored string forces a re-parse and a new instance.
            if (s_cache.TryGetValue(p, out cached) && cached.Key == key) return cached.Value;
            State parsed = State.Parse(key);
            s_cache[p] = new KeyValuePair<string, State>(key, parsed);
            return parsed;
        }

        // the cache returns the same instance every time, so every mutation must end with this call
        public static void Save(Player p, State st)
        {
            // Without custom data nothing is written and the cache is left as it was.
            if (p == null || p.m_customData == null) return;
            string raw = st.Serialize();
            p.m_customData[StateKey] = raw;
            // The cache keeps the same object the caller changed, paired with its new text, so the
            // next GetState returns it without parsing.
            s_cache[p] = new KeyValuePair<string, State>(raw, st);
        }

        // ------------ casting a spell

        public static int SlotsLeft(Player p, int level)
        {
            // Only levels 1 through 6 are counted here; any other level reports zero left. Spent
            // counts above the maximum also report zero, never a negative number.
            if (level < 1 || level > 6) return 0;
            return Mathf.Max(0, MaxSlots(p)[level] - GetState(p).SlotsUsed[level]);
        }

        /// <summary>
        /// Pact slot count at the current warlock level minus PactUsed, never below zero.
        /// </summary>
        public static int PactSlotsLeft(Player p)
        {
            int cnt, lvl; PactSlots(p, out cnt, out lvl);
            return Mathf.Max(0, cnt - GetState(p).PactUsed);
        }

        // casting ability mod adds 5% per point; with UpcastFlat20 each upcast level adds 20%.
        public static float SpellScale(Player p)
        {
            // Example: a casting modifier of +3 with a 2-level upcast and UpcastFlat20 on gives
            // 1.15 x 1.4 = 1.61. A modifier of -5 gives 0.75; the result never drops below 0.5.
            float scale = 1f;
            if (AbilityScoreEffects == null || AbilityScoreEffects.Value)
                scale *= 1f + 0.05f * Mod(p, CastingAbility(p));
            if (CurrentUpcast > 0 && FefHouseRules.UpcastFlat20) scale *= 1f + 0.2f * CurrentUpcast;
            return Mathf.Max(0.5f, scale);
        }

        // innate spells (feat, subclass or racial grants): once per long rest at the spell's own level.
        public static bool IsInnate(Player p, FairyAbility a)
        {
            // Three sources grant an innate spell: a feat unlock at or below the character level,
            // Misty Step for the Conjuration subclass, or a racial unlock.
            int lvl = PlayerLevel.Level(p);
            if (FeatsExtra.SpellUnlockLevel(p, a) <= lvl) return true;
            if (a == FairyAbility.MistyStep && Subclass.Is(p, "Conjuration")
                && Subclass.SpellUnlockLevel(p, a) <= lvl) return true;
            return SpellAccess.RacialUnlockLevel(p, a) <= lvl;
        }

        // castLevel is the slot level actually used; 0 for a spell with no level cost (cantrip).
        public static bool TrySpendForSpell(Player p, FairyAbility a, int spellLevel, out int castLevel)
        {
            // Payment order: cantrips are free, then class-feature free casts, Runesmith stored
            // casts, stolen casts, a slot or Eitr, and last the innate use. The first source that
            // accepts the cast sets castLevel and ends the search.
            castLevel = 0;
            if (spellLevel <= 0) return true;
            if (FefClassFeatures20.FreeCast(p, a, spellLevel, out castLevel)) return true;
            // Runesmith stored casts before a slot
            if (FefRunesmith.StoredCast(p, a, spellLevel, out castLevel)) return true;
            if (FefSubclassLadder.StolenCast(p, spellLevel, out castLevel)) return true;
            // In Eitr mode the level chosen for this spell is passed as the payment level; in slot
            // mode 0 lets the lowest free slot decide.
            if (TrySpendSlot(p, spellLevel, out castLevel,
                             UsesEitr(p) ? FefEitrCasting.ChosenLevel(p, a) : 0)) return true;

            // innate spells: 1/rest at own level, never upcast
            State st = GetState(p);
            // The innate use is tracked by the ability's name in InnateUsed, so each innate spell
            // has its own use per long rest; castLevel is the spell's own level, so the spell is
            // never upcast this way.
            if (IsInnate(p, a) && !st.InnateUsed.Contains(a.ToString()))
            {
                st.InnateUsed.Add(a.ToString());
                Save(p, st);
                castLevel = spellLevel;
                return true;
            }

            // No source paid; NoSlotMessage builds the text for this case.
            return false;
        }

        /// <summary>
        /// Slot-mode overload with no chosen level.
        /// </summary>
        public static bool TrySpendSlot(Player p, int minLevel, out int castLevel)
        {
            return TrySpendSlot(p, minLevel, out castLevel, 0);
        }

        // wantLevel: the level a chosen cast is paid at in Eitr mode.
        public static bool TrySpendSlot(Player p, int minLevel, out int castLevel, int wantLevel)
        {
            // Levels below 1 are raised to 1; start is the lowest level allowed to pay.
            castLevel = 0;
            int start = Mathf.Max(1, minLevel);
            State st = GetState(p);

            if (UsesEitr(p))
            {
                // Pays at the chosen level when it is above the spell's own; a pact slot is taken
                // only when its level reaches that.
                int want = Mathf.Max(start, wantLevel);
                // warlock pact slots first (they refresh on a short rest, unlike the pool)
                int pactCount; int pactLevel; PactSlots(p, out pactCount, out pactLevel);
                // Pact slot first; the cast then goes off at the pact level, which can be above
                // the wanted level.
                if (pactCount - st.PactUsed > 0 && pactLevel >= want) { st.PactUsed++; Save(p, st); castLevel = pactLevel; return true; }
                if (FefEitrCasting.MaxLevel(p) > 0)
                {
                    string why;
                    // The Eitr pool is tried only when FefEitrCasting.MaxLevel is above zero; a
                    // refusal reason is kept in LastWhy for NoSlotMessage.
                    if (FefEitrCasting.TrySpend(p, want, out why)) { castLevel = want; return true; }
                    FefEitrCasting.LastWhy = why;
                }
                // Mystic Arcanum 6th level: once per long rest
                if (start == 6 && HasMysticArcanum(p) && !st.ArcanumUsed)
                { st.ArcanumUsed = true; Save(p, st); castLevel = 6; return true; }
                // Arcana for 7th to 9th level come last and cast at exactly the requested level.
                if (TryArcanum(p, st, start)) { castLevel = start; return true; }
                return false;
            }

            // Slot mode scans upward from start and spends the lowest level with a slot free.
            // Example: a 2nd-level spell with both 2nd-level slots spent but a 3rd-level slot free
            // casts at 3rd, so castLevel is 3.
            int[] table = MaxSlots(p);
            for (int lvl = start; lvl <= 9; lvl++)
            {
                if (table[lvl] - st.SlotsUsed[lvl] > 0)
                {
                    st.SlotsUsed[lvl]++;
                    Save(p, st);
                    castLevel = lvl;
                    return true;
                }
            }

            int pc, pl;
            PactSlots(p, out pc, out pl);
            // Pact slots come after regular slots, only when the pact level is at least the
            // requested level, and the cast happens at the pact level.
            if (pc - st.PactUsed > 0 && pl >= start)
            {
                st.PactUsed++;
                Save(p, st);
                castLevel = pl;
                return true;
            }

            // Warlock Mystic Arcanum 6th level, used once per long rest
            if (start == 6 && HasMysticArcanum(p) && !st.ArcanumUsed)
            {
                st.ArcanumUsed = true;
                Save(p, st);
                castLevel = 6;
                return true;
            }

            // TryArcanum does nothing for levels outside 7..9 or below the needed warlock level.
            if (TryArcanum(p, st, start)) { castLevel = start; return true; }

            return false;
        }

        public static string NoSlotMessage(Player p, int spellLevel)
        {
            // A character with no slot or pact table gets the text for a spent innate casting.
            if (!IsCaster(p)) return "You've used this spell's once-per-long-rest casting. Sleep in a bed to regain it.";
            // Eitr mode prefers the last recorded refusal reason and otherwise states the cost of
            // the requested level.
            if (UsesEitr(p)) return FefEitrCasting.LastWhy ?? ("Not enough Eitr for a " + Ordinal(spellLevel) + "-level spell (" + FefEitrCasting.Cost(spellLevel) + "). Rest to regain it.");
            return "No spell slots of level " + spellLevel + " or higher left. Rest to regain them.";
        }

        /// <summary>
        /// Gives back one slot's worth, preferring the highest spent level at or below maxLevel,
        /// then a pact slot; false when nothing was spent.
        /// </summary>
        public static bool RegainSlot(Player p, int maxLevel)
        {
            // Eitr Casting mode: regain the Eitr cost of a slot of that level
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0)
            {
                // Refuses when the pool is within half a point of full; otherwise adds the Eitr
                // cost of maxLevel clamped to 1..6.
                if (p.GetEitr() >= p.GetMaxEitr() - 0.5f) return false;
                FefEitrCasting.Add(p, FefEitrCasting.Cost(Mathf.Clamp(maxLevel, 1, 6)));
                return true;
            }

            State st = GetState(p);
            // Example: maxLevel 3 with one 1st-level and one 2nd-level slot spent regains the
            // 2nd-level slot. A maxLevel above 9 is treated as 9.
            for (int lvl = Mathf.Min(9, maxLevel); lvl >= 1; lvl--)
            {
                if (st.SlotsUsed[lvl] > 0)
                {
                    st.SlotsUsed[lvl]--;
                    Save(p, st);
                    return true;
                }
            }
            // A pact slot is regained only when no regular slot at or below maxLevel was spent,
            // whatever the pact level.
            if (st.PactUsed > 0)
            {
                st.PactUsed--;
                Save(p, st);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example full form: "1st 3/4, 2nd 2/3, Pact 3rd 1/2, Arcanum ready"; the compact form
        /// separates entries with three spaces instead of a comma.
        /// </summary>
        public static string SlotSummary(Player p, bool compact)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int[] cap = MaxSlots(p);
            State st = GetState(p);

            // Eitr Casting mode shows the pool, not a fixed slot list
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0) sb.Append(FefEitrCasting.Summary(p));
            else
                for (int lvl = 1; lvl <= 9; lvl++)
                {
                    // Levels the character has no slots of are left out entirely.
                    if (cap[lvl] <= 0) continue;
                    int left = Mathf.Max(0, cap[lvl] - st.SlotsUsed[lvl]);
                    if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                    sb.Append(Ordinal(lvl)).Append(' ');
                    sb.Append(left).Append('/').Append(cap[lvl]);
                }
            int pc, pl;
            PactSlots(p, out pc, out pl);
            // Pact slots follow the regular slots or the Eitr summary in either mode.
            if (pc > 0)
            {
                int left = Mathf.Max(0, pc - st.PactUsed);
                if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                sb.Append("Pact ").Append(Ordinal(pl)).Append(' ');
                sb.Append(left).Append('/').Append(pc);
            }
            if (HasMysticArcanum(p))
            {
                if (sb.Length > 0) sb.Append(compact ? "   " : ", ");
                sb.Append("Arcanum ").Append(st.ArcanumUsed ? "used" : "ready");
            }
            return sb.ToString();
        }

        // spell descriptions should say what the spell costs, appended after its effect text
        public static string SpellCostText(string desc, FairyAbility a)
        {
            // Null text is passed back unchanged.
            if (desc == null) return desc;
            // strip any cost line already in the text so it is never stated twice
            int level = SpellAccess.SpellLevel(a);
            string cleaned = EitrCostRx.Replace(desc, "");
            // Cantrips get a fixed note and no cost; the level comes from SpellAccess, not from
            // the caller.
            if (level == 0) return cleaned + " Cantrip: no slot needed.";
            Player p = Player.m_localPlayer;
            // The wording follows the local player's mode; a chosen level above the spell's own
            // adds the raised cost.
            if (UsesEitr(p))
            {
                int chosen = FefEitrCasting.ChosenLevel(p, a);
                return cleaned + " Costs " + FefEitrCasting.Cost(level) + " Eitr (" + Ordinal(level) + " level)"
                     + (chosen > level ? "; set to " + Ordinal(chosen) + " level: " + FefEitrCasting.Cost(chosen) + " Eitr" : "")
                     + ". Alt + cast steps the level up (+20% per level)."
                     + (level >= 6 ? " " + FefFeedback2.EitrRuleLine() : "");
            }
            // Slot mode states the base level only; the actual slot is picked when the spell is
            // cast.
            return cleaned + " Uses a " + Ordinal(level) + "-level spell slot; a higher slot makes it stronger (+20% per level).";
        }

        /// <summary>
        /// Only 1, 2 and 3 get their own suffixes; every other value, 0 included, gets "th".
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

        // ------------ class resources

        public static int ResourceMax(Player p, string res)
        {
            // class levels for class resources (multiclass counts), not character level - see FefPhbGates.
            Func<string, int> L = d => FefPhbGates.Lvl(p, d);
            int lvl;
            switch (res)
            {
                // Rage by barbarian level: 2 uses, 3 from 3, 4 from 6, 5 from 12, 6 from 17, and
                // the UnlimitedRage sentinel at 20.
                case "Rage":
                    lvl = L("Barbarian");
                    if (lvl <= 0) return 0;
                    return lvl >= 20 ? UnlimitedRage : lvl >= 17 ? 6 : lvl >= 12 ? 5 : lvl >= 6 ? 4 : lvl >= 3 ? 3 : 2;
                case "BardicInspiration":
                    if (L("Bard") <= 0) return 0;
                    // Uses equal the CHA modifier with a floor of 1, so a bard with CHA 8 still
                    // has one.
                    return Mathf.Max(1, Mod(p, Abil.CHA));
                case "ChannelDivinity":
                    lvl = L("Cleric");
                    // Takes the larger of the cleric tier (1 from 2, 2 from 6, 3 from 18) and the
                    // paladin's single use from level 3; the two are not added. Example: Cleric 6
                    // with Paladin 3 gets 2.
                    return Mathf.Max(lvl >= 18 ? 3 : lvl >= 6 ? 2 : lvl >= 2 ? 1 : 0,
                                     L("Paladin") >= 3 ? 1 : 0);
                case "WildShape":
                    // PHB druid gets Wild Shape at level 2 (2 uses/short rest)
                    if (L("Druid") < 2) return 0;
                    // The Archdruid case reuses the 99 sentinel that marks unlimited rage.
                    return FefClassFeatures20.Archdruid(p) ? UnlimitedRage : 2;   // Archdruid: unlimited
                case "SecondWind":
                    return L("Fighter") > 0 ? 1 : 0;
                case "GiantsMight":
                    // Giant's Might always reports no pool here, so ResourceNames never lists it.
                    return 0;
                case "Ki":
                    lvl = L("Monk");
                    if (lvl < 2) return 0;
                    return lvl;   // PHB monk level
                case "LayOnHands":
                    // Lay on Hands is a point pool: paladin level 4 gives 20 points.
                    return 5 * L("Paladin");
                case "ArcaneWard":
                    return L("Wizard") > 0 ? 1 : 0;
                case "ActionSurge":
                    lvl = L("Fighter");
                    if (lvl >= 17) return 2;
                    // One Action Surge from fighter level 2, two from 17.
                    return lvl >= 2 ? 1 : 0;
                case "Indomitable":
                    lvl = L("Fighter");   // L9=1 L13=2 L17=3
                    return lvl >= 17 ? 3 : lvl >= 13 ? 2 : lvl >= 9 ? 1 : 0;
                case "Superiority":
                    lvl = L("Fighter");
                    // Tactician dice by fighter level are 4, then 5 from 7 and 6 from 15; Battle
                    // Student adds one more whether or not the character is a tactician.
                    return ((FefClassFeatures.IsTactician(p) ? (lvl >= 15 ? 6 : lvl >= 7 ? 5 : 4) : 0)
                            + (FefClassFeatures.BattleStudent(p) ? 1 : 0));
                case "SorceryPoints":
                    lvl = L("Sorcerer");
                    if (lvl < 2) return 0;
                    return lvl;   // PHB sorcerer level for sorcery points
                case "DivineSense":
                    // Paladin: uses = CHA mod + 1, long rest
                    if (L("Paladin") <= 0) return 0;
                    // CHA penalties count as 0, so a paladin always has at least one use.
                    return 1 + Mathf.Max(0, Mod(p, Abil.CHA));
                case "DivineIntervention":
                    return L("Cleric") >= 10 ? 1 : 0;
                case "PrimalAwareness":
                    // Needs ranger level 3 and the optional features setting.
                    if (L("Ranger") < 3 || !FefOptionalFeatures.On) return 0;
                    return 1;   // PHB 1 use, long rest
                case "SpellRecall":
                    return FefEpicBoons.Has(p, "Spell Recall") ? 1 : 0;
                default:
                {
                    // A negative answer from FefClassFeatures20 means it does not handle the name,
                    // and FefClassExtras decides instead.
                    int x20 = FefClassFeatures20.ResourceMax(p, res);
                    if (x20 >= 0) return x20;
                    return FefClassExtras.ResourceMax(p, res);
                }
            }
        }

        public enum RechargeOn { LongRest, ShortRest }

        /// <summary>
        /// Resources not named in either switch and not claimed by FefSubclassLadder recharge on a
        /// long rest.
        /// </summary>
        public static RechargeOn Recharge(Player p, string res)
        {
            switch (res)
            {
                case "ChannelDivinity": case "WildShape": case "SecondWind": case "Ki":
                case "ActionSurge": case "Superiority":
                    return RechargeOn.ShortRest;
                case "Shapechanger":
                    return RechargeOn.ShortRest;
            }
            if (FefSubclassLadder.ShortRestResource(res)) return RechargeOn.ShortRest;
            switch (res)
            {
                case "StrokeOfLuck": case "SignatureSpells":
                    return RechargeOn.ShortRest;
                case "BardicInspiration":
                    // Depends on the bard class level, not the character level.
                    return FefPhbGates.Lvl(p, "Bard") >= 5 ? RechargeOn.ShortRest : RechargeOn.LongRest;
                default:
                    return RechargeOn.LongRest;
            }
        }

        // a PHB line worth surfacing to the player for each class
        public static string ClassRulesNote(string classId)
        {
            switch (classId)
            {
                case "Barbarian": return "2014 rules: Rage 2 uses (3 at level 3, 4 at 6, 5 at 12) per long rest.";
                case "Bard": return "2014 rules: Bardic Inspiration uses = your CHA modifier (min 1), back on a long rest (short rest from level 5).";
                case "Cleric": return "2014 rules: Heal Pulse is Channel Divinity from level 2 - 1 use (2 from level 6, 3 from 18) per short rest; at level 1 it is Healing Word on a 1st-level spell slot.";
                case "Druid": return "2014 rules: Wild Shape from level 2, 2 uses per short rest; Goodberry uses a 1st-level spell slot. Land druids regain slots on their first short rest each day (Natural Recovery).";
                case "Fighter": return "2014 rules: Second Wind once per short rest; Action Surge once per short rest from level 2 (twice from 17).";
                case "Monk": return "2014 rules: Ki points = your level from level 2, back on a short rest. Flurry of Blows costs 1 ki; Stunning Strike (from level 5) costs 1 ki a hit.";
                case "Paladin": return "2014 rules: Lay on Hands is a pool of 5 x level points (2 health each) per long rest. Each Divine Smite hit spends a spell slot (+8 spirit per slot level above 1st).";
                case "Rogue": return "2014 rules: Cunning Action (Dash, Disengage, Hide) from level 2 - a bonus action, 4 s cooldown.";
                case "Warlock": return "2014 rules: Otherworldly Leap is an Eldritch Invocation (level 9) - at will, short cooldown.";
                case "Wizard": return "2014 rules: Warding Shield (School of Warding) once per long rest; your first short rest each day regains spell slots (Arcane Recovery).";
                default: return null;
            }
        }

        // every pool the player actually holds (used to name what a short rest restored)
        public static IEnumerable<string> ResourceNames(Player p)
        {
            // Only pools with a positive maximum are listed, so a pool whose maximum is zero is
            // skipped by ShortRest's refresh and by ResourceSummary.
            return AllResources.Where(r => ResourceMax(p, r) > 0);
        }

        /// <summary>
        /// Unlisted names go to FefClassExtras, and to the raw id when that has no label either.
        /// </summary>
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
                default: return FefClassExtras.ResourceLabel(res) ?? res;
            }
        }

        public static int ResourceLeft(Player p, string res)
        {
            int used;
            // A missing entry counts as nothing spent; a count beyond the maximum reports zero,
            // not a negative number.
            used = GetState(p).ResUsed.TryGetValue(res, out used) ? used : 0;
            return Mathf.Max(0, ResourceMax(p, res) - used);
        }

        public static bool TrySpendResource(Player p, string res, int amount = 1, bool quiet = false)
        {
            // The check runs before any state change, so a failed spend leaves the counts as they
            // were; quiet only suppresses the centre-screen message.
            if (ResourceLeft(p, res) < amount)
            {
                if (!quiet)
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("No " + ResourceLabel(res)
                        + " left. " + (Recharge(p, res) == RechargeOn.ShortRest
                            ? "A short rest by a fire restores it." : "A long rest in a bed restores it.")), 0, null);
                return false;
            }
            State st = GetState(p);
            int used;
            // Adds to the existing count, so one call can spend several points at once from a
            // point pool such as Ki or Lay on Hands.
            st.ResUsed[res] = (st.ResUsed.TryGetValue(res, out used) ? used : 0) + amount;
            Save(p, st);
            return true;
        }

        public static string ResourceSummary(Player p)
        {
            // Example: "Ki 3/5, Action Surge 1/1".
            List<string> bits = ResourceNames(p).Select(r => ResourceLabel(r) + " " + ResourceLeft(p, r) + "/" + ResourceMax(p, r)).ToList();
            return string.Join(", ", bits);
        }

        // Wizard Arcane Recovery / Land Druid Natural Recovery: on the first short rest of a day,
        // regain spell slots worth up to half the class level, none above 5th level.
        private static string TryRecovery(Player p, State st)
        {
            // Wizard levels count for Arcane Recovery, and druid levels only with the Land
            // subclass for Natural Recovery; with both, the larger level sets the budget and the
            // message says Arcane Recovery.
            int wiz = FefPhbGates.Lvl(p, "Wizard");
            int drd = Subclass.Is(p, "Land") ? FefPhbGates.Lvl(p, "Druid") : 0;
            bool arcane = wiz > 0;
            bool natural = drd > 0;
            if (!arcane && !natural) return null;
            // Without an environment manager the day is 0. A RecoveryDay equal to today means
            // recovery already fired.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            if (st.RecoveryDay == day) return null;

            // Budget is half the class level rounded up: level 5 gives 3, level 6 gives 3, level 1
            // gives 1.
            int budget = (Mathf.Max(wiz, drd) + 1) / 2;
            int restored = 0;

            // Eitr Casting: regain the Eitr cost of slots worth up to the budget (capped 5th)
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0)
            {
                float regain = 0f;
                // Walks down from the highest level the pool allows, capped at 5th, adding that
                // level's cost while it still fits in the budget. Example: budget 5 with the pool
                // up to 3rd level adds one 3rd-level and one 2nd-level cost.
                for (int lvl = Mathf.Min(5, FefEitrCasting.MaxLevel(p)); lvl >= 1 && budget > 0; lvl--)
                    while (lvl <= budget)
                    {
                        regain += FefEitrCasting.Cost(lvl);
                        budget -= lvl;
                    }
                float room = p.GetMaxEitr() - p.GetEitr();
                // Nothing is recorded when there is nothing to add or less than one point of room,
                // so a later short rest the same day can still try.
                if (regain <= 0f || room < 1f) return null;
                FefEitrCasting.Add(p, regain);
                st.RecoveryDay = day;
                // report what was restored, clamped to the room left in the pool
                return (arcane ? "Arcane Recovery" : "Natural Recovery") + ": regained "
                    + Mathf.RoundToInt(Mathf.Min(regain, room)) + " Eitr.";
            }

            // Slot mode restores the highest spent slots first, 5th down to 1st, while each fits
            // in the budget left. Example: budget 3 with one 2nd and two 1st spent restores the
            // 2nd and one 1st, two slots.
            for (int lvl = 5; lvl >= 1 && budget > 0; lvl--)
            {
                while (st.SlotsUsed[lvl] > 0 && lvl <= budget)
                {
                    st.SlotsUsed[lvl]--;
                    budget -= lvl;
                    restored++;
                }
            }
            // With nothing to restore the day is not recorded, so a later rest that day can still
            // recover.
            if (restored == 0) return null;
            // The caller still has to Save st; ShortRest does so right after.
            st.RecoveryDay = day;
            return (arcane ? "Arcane Recovery" : "Natural Recovery") + ": regained " + restored + " spell slot" + (restored == 1 ? "" : "s") + ".";
        }

        // ------------ rests

        public static int HitDiceLeft(Player p)
        {
            // The hit dice total equals the character level.
            return Mathf.Max(0, PlayerLevel.Level(p) - GetState(p).HitDiceUsed);
        }

        // size of the n-th hit die spent; with PHB multiclassing each class level brings its own die size.
        public static int HitDieAt(Player p, int n)
        {
            // Outside PHB multiclassing every die is the main class's die.
            if (!FefPhbMulticlass.On) return HitDie(PlayerClass.Get(p));
            System.Collections.Generic.List<int> sizes = new System.Collections.Generic.List<int>();
            foreach (FefClassLedger.Entry e in FefClassLedger.Entries(p))
                for (int i = 0; i < e.Levels; i++) sizes.Add(HitDie(e.Class));
            // An empty ledger also falls back to the main class die.
            if (sizes.Count == 0) return HitDie(PlayerClass.Get(p));
            sizes.Sort((a, b) => b.CompareTo(a));   // largest spent first
            // n is the count already spent, clamped into range, so past the end the smallest die
            // repeats. Example: Barbarian 8 with Cleric 4 gives d12 for n 0..7 and d8 from n 8.
            return sizes[Mathf.Clamp(n, 0, sizes.Count - 1)];
        }

        // "d12" for a single class, "8d12 + 4d8" for a Barbarian 8 / Cleric 4 (one term per die size).
        public static string HitDiceText(Player p)
        {
            if (FefPhbMulticlass.On)
            {
                // Keyed by die size in descending order so larger dice print first; classes
                // sharing a size add their levels together.
                System.Collections.Generic.SortedDictionary<int, int> by = new System.Collections.Generic.SortedDictionary<int, int>(
                    System.Collections.Generic.Comparer<int>.Create((a, b) => b.CompareTo(a)));
                foreach (FefClassLedger.Entry e in FefClassLedger.Entries(p))
                {
                    int d = HitDie(e.Class);
                    if (d > 0 && e.Levels > 0) { int c; by[d] = (by.TryGetValue(d, out c) ? c : 0) + e.Levels; }
                }
                // A single die size, or multiclassing off, falls back to the main class die alone.
                if (by.Count > 1) return string.Join(" + ", by.Select(kv => kv.Value + "d" + kv.Key));
            }
            return "d" + HitDie(PlayerClass.Get(p));
        }

        // spend hit dice to heal, refresh pact slots and short-rest resources, apply Song of Rest
        // and Arcane/Natural Recovery
        public static string ShortRest(Player p)
        {
            State st = GetState(p);
            int die = HitDie(PlayerClass.Get(p));
            int conMod = Mod(p, Abil.CON);
            // Unlike BonusMaxHealth, a scale of 0 or less still heals at scale 1 here.
            float hpScale = HitPointScale != null && HitPointScale.Value > 0 ? HitPointScale.Value : 1f;
            int diceSpent = 0;
            float hpHealed = 0f;

            if (die > 0)
            {
                // Spends dice one at a time until none are left or the pending healing brings
                // health within half a point of max. Each die heals (roll + CON, at least 1) x
                // scale x 2. Example: a d8 roll of 5 with CON +2 heals 14 at scale 1.
                while (st.HitDiceUsed < PlayerLevel.Level(p) && p.GetHealth() + hpHealed < p.GetMaxHealth() - 0.5f)
                {
                    int dieSize = HitDieAt(p, st.HitDiceUsed);   // this die's own size; the largest spent first
                    int roll = UnityEngine.Random.Range(1, dieSize + 1) + conMod;
                    int heal = Mathf.Max(1, roll);
                    hpHealed += heal * hpScale * 2f;
                    st.HitDiceUsed++;
                    diceSpent++;
                }
            }

            string song = null;
            // Song of Rest applies only when at least one hit die was spent on this rest.
            if (diceSpent > 0)
            {
                foreach (Player bard in Player.GetAllPlayers())
                {
                    // Needs a player with bard level 2 or more within 12 units of the resting
                    // player.
                    if (bard == null || Vector3.Distance(bard.transform.position, p.transform.position) >= 12f
                        || FefPhbGates.Lvl(bard, "Bard") < 2) continue;
                    // PHB Song of Rest: die size by bard level
                    int br = FefPhbGates.Lvl(bard, "Bard");
                    // d12 from the level PlayerLevel.Phb gives for 17, d10 from the level it gives
                    // for 13, d8 from bard level 9, otherwise d6. The roll is scaled and doubled
                    // like a hit die.
                    int songDie = br >= PlayerLevel.Phb(17) ? 12 : br >= PlayerLevel.Phb(13) ? 10 : br >= 9 ? 8 : 6;
                    int restored = UnityEngine.Random.Range(1, songDie + 1);
                    hpHealed += restored * hpScale * 2f;
                    song = " Song of Rest +" + restored + ".";
                    break;   // the song is played once, not once per bard
                }
            }

            st.PactUsed = 0;        // warlock pact slots return on a short rest
            FefPhbGates.ResetRelentless(p);
            FefSubclassLadder.ArcaneRest(p);
            // Only pools that recharge on a short rest are reset, by removing their used counts.
            foreach (string r in ResourceNames(p))
            {
                if (Recharge(p, r) == RechargeOn.ShortRest)
                {
                    st.ResUsed.Remove(r);
                }
            }
            // The class-feature short-rest hook gets st before it is saved and returns text that
            // is appended to the final message.
            string classRow = FefClassFeatures20.OnShortRest(p, st);
            string curseRest = FefCurses.OnShortRest(p);
            string favored = FefOptionalFeatures.OnShortRest(p);
            if (favored != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(favored), 0, null);
            if (curseRest != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(curseRest), 0, null);
            // PHB short-rest recovery: Wizard Arcane Recovery / Land Druid Natural Recovery
            string recov = TryRecovery(p, st);
            // Saved once, after every change to st, including the recovery day TryRecovery may
            // set.
            Save(p, st);

            string sheets = null;
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0)
            {
                float eitrBefore = p.GetEitr();
                FefEitrCasting.Add(p, ((Character)p).GetMaxEitr() / 2f);   // a short rest regains half the Eitr pool
                // Reported only when at least one point was actually added, so a full pool adds no
                // text.
                if (p.GetEitr() - eitrBefore >= 1f) sheets = " Regained " + Mathf.RoundToInt(p.GetEitr() - eitrBefore) + " Eitr.";
            }
            // Hit dice and song healing are applied together in one call, after the state is
            // saved.
            if (hpHealed > 0f) p.Heal(hpHealed, true);
            p.GetComponent<FairyFeatState>()?.OnLongRest();

            // Message order: recovery, Eitr regained, class-feature text, hit dice, song, pact
            // slots.
            string msg = "Short rest finished."; if (recov != null) msg += " " + recov; if (sheets != null) msg += sheets; if (classRow != null) msg += classRow;
            if (diceSpent > 0) msg += " Spent " + diceSpent + " hit " + (diceSpent == 1 ? "die" : "dice") + " (" + HitDiceLeft(p) + " left).";
            if (song != null) msg += song;
            int cnt; PactSlots(p, out cnt, out _);
            if (cnt > 0) msg += " Pact slots restored.";
            return msg;
        }

        public static void LongRest(Player p)
        {
            FefMinorAlchemy.OnLongRest(p);
            try { FefSubclassLadder.OnLongRest(p); } catch { }   // never blocks the rest
            State st = GetState(p);
            // Every slot, pact slot, arcanum, once-per-rest feature, innate use and resource count
            // is reset.
            st.SlotsUsed = new int[10];
            st.PactUsed = 0;
            st.ArcanumUsed = false;
            st.Once.Clear();
            st.InnateUsed.Clear();
            st.ResUsed.Clear();
            // PHB long rest: regain up to half your hit dice (min 1)
            int regain = Mathf.Max(1, PlayerLevel.Level(p) / 2);
            st.HitDiceUsed = Mathf.Max(0, st.HitDiceUsed - regain);
            // Recording the day is what makes CanLongRestToday refuse a second long rest on the
            // same day.
            if (EnvMan.instance != null) st.LastLongRestDay = EnvMan.instance.GetDay();
            // Eitr casting gets the same state object before it is saved.
            FefEitrCasting.OnLongRest(p, st);
            Save(p, st);

            // The full heal and the other modules' rest hooks run after the state is saved.
            p.Heal(p.GetMaxHealth(), true);
            RestedRefresh.RefreshAll(p, true);
            FefSpellPrep.OnLongRest(p);
            FefExhaustion.OnLongRest(p);
            FefCompanionSpells.OnLongRest(p);
            FefMadness.OnLongRest(p);
            FefInjuries.OnLongRest(p);
            FefForgeDefender.OnLongRest(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Long rest: health, spell slots and abilities restored."), 0, null);
            FairyJournal.Log(p, "Took a long rest");
        }

        public static bool CanLongRestToday(Player p)
        {
            // With no environment manager there is no day to compare, so a long rest is always
            // allowed.
            if (EnvMan.instance == null) return true;
            return GetState(p).LastLongRestDay != EnvMan.instance.GetDay();
        }

        // ------------ character sheet

        public static string SheetBlock(Player p)
        {
            // Builds the multi-line sheet: scores with modifiers and racial bonus, proficiency,
            // saves, spellcasting, hit dice, Eitr, slots and resources, then armor class and
            // further sections.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int[] rb = RacialBonus(p);
            sb.AppendLine("Ability scores" + (HasCustomBase(p) ? "" : " (class standard array)") + ":");
            for (int i = 0; i < 6; i++)
            {
                int sc = Score(p, (Abil)i);
                // Example line: "  DEX 17 (+3) [race +2]".
                sb.Append("  ").Append(AbilNames[i]).Append(' ').Append(sc).Append(" (").Append(Signed(Mod(sc))).Append(')');
                if (rb[i] != 0) sb.Append(" [race ").Append(Signed(rb[i])).Append(']');
                sb.AppendLine();
            }
            string cls = PlayerClass.Get(p);
            sb.AppendLine("Proficiency bonus: " + Signed(ProficiencyBonus(p)));
            Abil[] saves = SaveProficiencies(cls);
            if (saves.Length > 0)
                sb.AppendLine("Saving throws: " + string.Join(", ", saves.Select(a => AbilNames[(int)a] + " " + Signed(SaveBonus(p, a))).ToArray()));
            // The spellcasting line also shows for characters whose only spells come from non-slot
            // sources.
            if (IsCaster(p) || SpellAccess.HasAnySpellSource(p))
                sb.AppendLine("Spellcasting (" + AbilLong[(int)CastingAbility(p)] + "): save DC " + SpellSaveDC(p) + ", attack " + Signed(SpellAttackBonus(p)));
            // Only characters with a class hit die get this line: dice left over level, the dice
            // text, and the extra max health rounded.
            if (HitDie(cls) > 0)
                sb.AppendLine("Hit dice: " + HitDiceLeft(p) + "/" + PlayerLevel.Level(p) + " " + HitDiceText(p) + ", +" + Mathf.RoundToInt(BonusMaxHealth(p)) + " max health");
            if (UsesEitr(p) && FefEitrCasting.PoolMax(p) > 0)
                sb.AppendLine("Eitr Casting: " + FefEitrCasting.Breakdown(p));

            string slots = SlotSummary(p, false);
            if (slots.Length > 0) sb.AppendLine((UsesEitr(p) ? "Spells: " : "Spell slots: ") + slots);
            string res = ResourceSummary(p);
            if (res.Length > 0) sb.AppendLine("Class resources: " + res);
            // A failure in the armor, alignment, exhaustion, skills or feature sections is caught
            // and logged, so the lines above are still returned.
            try
            {
                System.Collections.Generic.List<string> acSrc = new System.Collections.Generic.List<string>();
                int armorAC = FefArmor.AC(p, acSrc);
                sb.AppendLine("Armor class: " + armorAC + (acSrc.Count > 0 ? " (" + string.Join(", ", acSrc) + ")" : ""));
                sb.AppendLine("Alignment: " + FefAlignment.Title(FefAlignment.Get(p)));
                int ex = FefExhaustion.Level(p);
                if (ex > 0) sb.AppendLine("Exhaustion: level " + ex + " - " + FefExhaustion.Effect(ex));
                string sk = FefSkills.SheetBlock(p);
                if (!string.IsNullOrEmpty(sk)) sb.Append(sk);
                string feats = FefClassFeatures.SheetBlock(p);   // chosen pact boon / subclass feature
                if (!string.IsNullOrEmpty(feats)) sb.Append(feats);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("SheetBlock 1.2.0: " + ex.Message); }
            return sb.ToString();
        }

        // ------------ slot tables

        // slots of each spell level the character has in total
        public static int[] MaxSlots(Player p)
        {
            int lvl = PlayerLevel.Level(p);
            string cls = PlayerClass.Get(p);

            // PHB multiclassing: one shared slot table at the combined caster level.
            // Pact magic stays separate (see PactSlots).
            if (FefPhbMulticlass.On && !String.IsNullOrEmpty(FairyMulticlass.Get(p))
                && FairyMulticlass.Get(p) != cls)
            {
                // When FefPhbMulticlass.SingleCaster returns a class, that class's table at the
                // level it gives out is used; otherwise the combined caster level is read from the
                // Wizard table.
                string single = FefPhbMulticlass.SingleCaster(p, out int sparLvl);
                // Rows are cloned because TableFor hands out the shared static table rows.
                int[] mcSingle = single != null
                    ? (int[])TableFor(single, Subclass.OfClass(p, single), sparLvl).Clone()
                    : (int[])TableFor("Wizard", null, FefPhbMulticlass.CasterLevel(p)).Clone();
                return mcSingle;
            }

            // Cloned so the merge below can raise entries without changing the shared table row.
            int[] cap = (int[])TableFor(cls, Subclass.Get(p), lvl).Clone();

            // otherwise a second class counts from level 4, three levels behind; each spell level
            // takes the higher of the two tables.
            string second = FairyMulticlass.Get(p);
            if (!String.IsNullOrEmpty(second) && second != cls && lvl >= 4)
            {
                // Example: a Paladin 8 with Wizard as second class gets the half row at 8 (4,3)
                // and the full row at 5 (4,3,2), so the character has 4,3,2.
                int[] extra = TableFor(second, null, lvl - 3);
                for (int i = 1; i <= 9; i++) cap[i] = Mathf.Max(cap[i], extra[i]);
            }

            return cap;
        }

        // warlock pact slots: count and the level they all cast at
        public static void PactSlots(Player p, out int count, out int level)
        {
            int lvl = PlayerLevel.Level(p);
            string cls = PlayerClass.Get(p);
            string second = FairyMulticlass.Get(p);
            // PHB multiclassing: warlock levels alone set the Pact Magic slots.
            int warlockLvl = FefPhbMulticlass.On && !String.IsNullOrEmpty(second) && second != cls
                ? FefPhbMulticlass.WarlockLevel(p)
                : (cls == "Warlock" ? lvl
                : (second == "Warlock" && lvl >= 4 ? lvl - 3 : 0));
            // Clamped so the table lookups stay inside their 21 entries. Example: a Fighter 10
            // with Warlock as second class, outside PHB mode, counts warlock level 7: 2 slots at
            // 4th level.
            warlockLvl = Mathf.Clamp(warlockLvl, 0, 20);
            count = PactCount[warlockLvl];
            level = PactLevel[warlockLvl];
        }

        // Warlock L11: one free 6th-level cast per long rest.
        public static bool HasMysticArcanum(Player p) { return FefPhbGates.Lvl(p, "Warlock") >= 11; }

        // Mystic Arcanum: one free cast of a 7th-9th level spell per long rest (L13 / L15 / L17)
        public static bool HasArcanum(Player p, int spellLevel)
        {
            return spellLevel >= 7 && spellLevel <= 9
                && FefPhbGates.Lvl(p, "Warlock") >= PlayerLevel.Phb(2 * spellLevel - 1); // lvl (2n - 1): 7 -> 13, 8 -> 15, 9 -> 17
        }

        /// <summary>
        /// Uses the tags "arc7".."arc9" in Once; the tag is saved immediately, and LongRest clears
        /// Once.
        /// </summary>
        private static bool TryArcanum(Player p, State st, int spellLevel)
        {
            if (!HasArcanum(p, spellLevel) || st.Once.Contains("arc" + spellLevel)) return false;
            st.Once.Add("arc" + spellLevel);
            Save(p, st);
            return true;
        }

        // a slot row: index = spell level 1..9
        private static int[] R(params int[] s)
        {
            // Index 0 stays 0 and values past the ninth are ignored; R() with no arguments gives
            // an all-zero row.
            int[] a = new int[10];
            for (int i = 0; i < s.Length && i < 9; i++) a[i + 1] = s[i];
            return a;
        }

        /// <summary>
        /// Returns the shared row for the primary class at any level, ignoring multiclassing;
        /// callers must not write into it.
        /// </summary>
        public static int[] SlotTableAt(Player p, int level)
        {
            return TableFor(PlayerClass.Get(p), Subclass.Get(p), level);
        }

        private static int[] TableFor(string cls, string activeSub, int level)
        {
            // Levels are clamped to 0..20, so level 0 and below get a new empty row and the null
            // entry at index 0 of each table is never returned.
            level = Mathf.Clamp(level, 0, 20);
            if (level < 1) return new int[10];
            // Unlisted classes, and Fighters or Rogues without the casting subclass, get a new
            // all-zero row.
            switch (cls)
            {
                case "Bard": case "Cleric": case "Wizard": case "Druid": case "Sorcerer":
                    return FullTable[level];
                case "Ranger": case "Paladin":
                    return HalfTable[level];
                case "Runesmith":
                    return RunesmithTable[level];
                case "Fighter":
                    return activeSub == "Spellblade" ? ThirdTable[level] : new int[10];
                case "Rogue":
                    return activeSub == "Spellthief" ? ThirdTable[level] : new int[10];
                default:
                    return new int[10];
            }
        }
    }
}
