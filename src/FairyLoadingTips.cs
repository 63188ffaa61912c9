/*
 * Holds a fixed list of English loading tips and keys each one by its position, as fef_tip_0,
 * fef_tip_1 and so on. Register adds those English strings to the localization. The Hud patch adds
 * "$fef_tip_i" tokens to the game's loading tips list, which the game localizes like its own.
 * Register must run for the tokens to resolve to text.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;

namespace FairyRace
{
    // The mod's tips go into Hud.m_loadingTips as "$key" entries; the keys are
    // registered in English and the game localizes them like its own.
    public static class FairyLoadingTips
    {
        /// <summary>
        /// Keys come from array position, so inserting or removing a tip shifts the keys, and
        /// existing translations then attach to the wrong tip.
        /// </summary>
        public static readonly string[] Tips =
        {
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
            "Fifth Edition Fantasy: some races, feats and subclasses were renamed in 1.1.0. Existing characters convert automatically."
        };

        public static void Register()
        {
            var english = new Dictionary<string, string>();
            // Example: Tips[2] is registered under "fef_tip_2".
            for (int i = 0; i < Tips.Length; i++) english["fef_tip_" + i] = Tips[i];
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), english);
        }
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class FairyLoadingTips_Hud_Patch
    {
        private static void Postfix(Hud __instance)
        {
            // If the Hud has no tip list, nothing is added.
            if (__instance.m_loadingTips == null) return;
            for (int i = 0; i < FairyLoadingTips.Tips.Length; i++)
            {
                string tip = "$fef_tip_" + i;
                // The Contains check keeps a repeated Awake from adding duplicate tokens.
                if (!__instance.m_loadingTips.Contains(tip)) __instance.m_loadingTips.Add(tip);
            }
        }
    }
}
