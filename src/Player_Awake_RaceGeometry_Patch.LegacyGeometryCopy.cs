/*
 * Harmony postfix on Player.Awake that adds one FairyRaceGeometry component when LegacyPrefabs is
 * already true at Awake, and skips players that already have one.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RaceGeometry_Patch
    {
        // True if any active race brings legacy prefab parts.
        public static bool LegacyPrefabs;
        static void Postfix(Player __instance)
        {
            if (!LegacyPrefabs) return;
            if (__instance.GetComponent<FairyRaceGeometry>() == null)
                __instance.gameObject.AddComponent<FairyRaceGeometry>();
        }
    }
}
