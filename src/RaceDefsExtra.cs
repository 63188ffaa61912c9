/*
 * Maps race ids to English descriptions of their racial ability and serves them localized where a
 * translation exists. Description looks the id up in the table, asks the game's Localization for
 * the matching "$fairy_race_<id>_ability" token, and falls back to the English text when no usable
 * translation comes back. Dragonborn ids that are not in the table are passed to
 * FefRaceTraits.Description, and every other unknown id gets null. RegisterLocalization publishes
 * the same table as English entries under the keys that Description looks up.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// The racial abilities of the races added after the first set (the ones FairyRaceAbilityState
    /// runs in its extra and new-race branches), as "fairy_race_&lt;id&gt;_ability" texts.
    /// </summary>
    public static class RaceDefsExtra
    {
        /// <summary>
        /// Uses the default case-sensitive string comparer, so "aesborn" misses the "Aesborn"
        /// entry.
        /// </summary>
        static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
        {
            { "Aesborn", "Active (H): Healing Hands - heal the ally you look at, or yourself (20s cooldown). Secondary (J, level 3): Radiant Awakening - spectral wings for 30 s of flight (120s cooldown)" },
            { "SeasonElf", "Active (H): Season Step - a 9 m blink forward (12s cooldown)" },
            { "HighElf", "Active (H): Keen Senses - reveal the creatures around you (30s cooldown)" },
            { "Drow", "Active (H): Darkness - magical darkness cloaks you for 10 s (30s cooldown)" },
            { "Mindwarden", "Active (H): Mind Shield - the Shield spell's ward for 6 s (30s cooldown)" },
            { "Lionfolk", "Active (H): Daunting Roar - creatures around you may be frightened (25s cooldown)" },
            { "MoonbloodHide", "Active (H): Shifting - take your bestial form: tougher hide (60s cooldown)" },
            { "MoonbloodFang", "Active (H): Shifting - take your bestial form: harder bites and claws (60s cooldown)" },
            { "MoonbloodSwift", "Active (H): Shifting - take your bestial form: swifter feet (60s cooldown)" },
            { "Windkin", "Active (H): Gust - push the creatures within 6 m away (15s cooldown)" },
            { "Stonekin", "Active (H): Stone Skin - the Stoneskin spell for 20 s (45s cooldown)" },
            { "Tidekin", "Active (H): Water Whip - lash a creature with water (10s cooldown)" },
            { "Witchblood", "Active (H): Hex - curse the creature you look at (30s cooldown)" },
            { "Orc", "Active (H): Aggressive - dash forward toward a foe (10s cooldown)" },
            { "Harefolk", "Active (H): Hare Leap - a long forward leap (8s cooldown)" },
            { "Satyr", "Active (H): Mirthful Leap - a high leap (10s cooldown)" },
            { "HalfOrc", "Passive: your race's traits need no key" },
            { "Runeforged", "Passive: your race's traits need no key" },
            { "HalfElf", "Passive: your race's traits need no key" },
            { "VersatileHuman", "Passive: your race's traits need no key" },
            { "SturdyHalfling", "Passive: your race's traits need no key" },
            { "WoodlandGnome", "Passive: your race's traits need no key" },
        };

        /// <summary>
        /// Builds the token without a '$' (for example "SeasonElf" becomes
        /// "fairy_race_seasonelf_ability"). Description prepends '$' when it asks for a
        /// translation, and RegisterLocalization uses the bare form as the key.
        /// </summary>
        static string Token(string raceId) => "fairy_race_" + raceId.ToLowerInvariant() + "_ability";

        /// <summary>The race's ability text, localized; for a dragonborn its breath; null for a race with none listed.</summary>
        public static string Description(string raceId)
        {
            // Null or empty ids stop here, before both the table lookup and the dragonborn prefix
            // check.
            if (string.IsNullOrEmpty(raceId)) return null;
            if (s_english.TryGetValue(raceId, out string en))
            {
                // When the game's Localization object does not exist yet, loc stays null and the
                // English text is returned.
                string loc = Localization.instance != null ? Localization.instance.Localize("$" + Token(raceId)) : null;
                // An empty result, or one starting with "[" or "$", is treated as untranslated,
                // and the English table text is used instead.
                return string.IsNullOrEmpty(loc) || loc.StartsWith("[") || loc.StartsWith("$") ? en : loc;
            }
            // Only ids missing from the table reach this line. A dragonborn id such as
            // "DragonbornRed" gets its breath text from FefRaceTraits, and every other id returns
            // null.
            return raceId.StartsWith("Dragonborn") ? FefRaceTraits.Description(raceId) : null;
        }

        public static void RegisterLocalization()
        {
            var en = new Dictionary<string, string>();
            // Each key is the bare token from Token, so the localized lookup in Description finds
            // these entries once they are registered.
            foreach (KeyValuePair<string, string> kv in s_english) en[Token(kv.Key)] = kv.Value;
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), en);
        }
    }
}
