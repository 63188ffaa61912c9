/*
 * Harmony postfix on Player.Awake that, only while the static LegacyPrefabs flag is set, adds a
 * FairyRaceGeometry component to players lacking one.
 */
using HarmonyLib;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RaceGeometry_Patch
    {
        /// <summary>
        /// Defaults to false, so the postfix does nothing until other code sets it.
        /// </summary>
        public static bool LegacyPrefabs;

        private static void Postfix(Player __instance)
        {
            if (!LegacyPrefabs)
            {
                return;
            }

            // Checking first keeps a player from getting a second FairyRaceGeometry.
            if (__instance.GetComponent<FairyRaceGeometry>() == null)
            {
                __instance.gameObject.AddComponent<FairyRaceGeometry>();
            }
        }
    }
}
