/*
 * Every frame, for the local player only, advances concentration on FairyTraits when that
 * component is present, then passes the player to FefConcentrationKey.Tick.
 */
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace FairyRace
{
    // Concentration is ticked from Player.Update for the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FairyConcentration_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            var ft = __instance.GetComponent<FairyTraits>();
            if (ft != null) ft.ConcentrationTick();
            FefConcentrationKey.Tick(__instance);

        }
    }
}
