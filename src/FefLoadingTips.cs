/*
 * Adds the mod's own loading-screen tips. Register turns each entry of Tips into a key
 * fef_tip_<index> and passes the English text to FefLoc.AddEnglish. A Harmony postfix on Hud.Awake
 * then appends the matching keys, with a $ prefix, to the Hud's tip list. Both sides build the key
 * from the array index, so the two stay in step.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// Extra lines for the loading screen's random tip.
    /// </summary>
    public static class FairyLoadingTips
    {
        /// <summary>
        /// Position is identity: the first string becomes fef_tip_0, the second fef_tip_1.
        /// Inserting or removing an entry shifts which text every later key carries.
        /// </summary>
        public static readonly string[] Tips = {
            "Fifth Edition Fantasy: press K for your Adventurer's Log - journal, titles, background, deity and bounties.",
            "Fifth Edition Fantasy: vendors post daily bounties. Ask Haldor or Hildir for work.",
            "Fifth Edition Fantasy: a Druid learns a new Wild Shape by getting a good look at the animal.",
            "Fifth Edition Fantasy: Produce Flame lights your way like a torch. Cast it again to throw it.",
            "Fifth Edition Fantasy: a natural 20 doubles your damage. A natural 1... doesn't.",
            "Fifth Edition Fantasy: some dungeon chests are mimics. Tread carefully.",
            "Fifth Edition Fantasy: pray at a wayshrine to double your deity's boon for 10 minutes.",
            "Fifth Edition Fantasy: only one concentration spell at a time, and a heavy hit can break it.",
            "Fifth Edition Fantasy: type /roll 2d6 in chat to roll dice for everyone nearby.",
            "Fifth Edition Fantasy: the Bag of Holding can feed smelters and kilns directly.",
            "Fifth Edition Fantasy: look at another player and press K to see their race, class and level.",
            "Fifth Edition Fantasy: hold O to open your spellbook.",
            "Fifth Edition Fantasy: from level 4 you can multiclass (Adventurer's Log > Multiclass).",
            "Fifth Edition Fantasy: spell scrolls let anyone cast a spell once, even a Barbarian.",
            "Fifth Edition Fantasy: some races, feats and subclasses were renamed in 1.1.0. Existing characters convert automatically.",
        };

        /// <summary>Register the English text of every tip key.</summary>
        public static void Register()
        {
            var keys = new Dictionary<string, string>();
            // The indexer assignment overwrites an existing key instead of throwing, so calling
            // Register twice just rebuilds the same map.
            for (int i = 0; i < Tips.Length; i++) keys["fef_tip_" + i] = Tips[i];
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), keys);
        }
    }

    /// <summary>
    /// Appended to the stock list when the Hud wakes, so every tip that
    /// was already there survives.
    /// </summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    public static class FairyLoadingTips_Hud_Patch
    {
        static void Postfix(Hud __instance)
        {
            var t = __instance.m_loadingTips;
            // With no list on this Hud there is nothing to append to, so the Hud is left
            // unchanged.
            if (t == null) return;
            for (int i = 0; i < FairyLoadingTips.Tips.Length; i++)
            {
                // Same index-based name Register stores, with the $ prefix the tip list entries
                // use.
                string key = "$fef_tip_" + i;
                // The Contains check stops a second Awake from adding duplicates, so the list
                // grows by at most Tips.Length entries (15 here) in total.
                if (!t.Contains(key)) t.Add(key);
            }
        }
    }
}
