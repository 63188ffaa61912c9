using HarmonyLib;

namespace FairyRace
{
    // a short or a long rest also rests the player's turn-based allies
    [HarmonyPatch(typeof(FifthEd), "ShortRest")]
    public static class FefTbAllies_ShortRest_Patch
    {
        /// <summary>
        /// Runs after the rest itself, so the allies are rested only once the player's own rest has
        /// gone through.
        /// </summary>
        static void Postfix(Player p) => FefTbAllies.RestFor(p);
    }

    [HarmonyPatch(typeof(FifthEd), "LongRest")]
    public static class FefTbAllies_LongRest_Patch
    {
        static void Postfix(Player p) => FefTbAllies.RestFor(p);
    }
}
