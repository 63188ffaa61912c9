using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// When the local player dies with a saved clone point, they are revived there.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class FefClone_OnDeath_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The revive runs after the game's own death handling, and a failure is only logged,
            // so it never breaks that handling.
            try { FefClone.OnDeath(__instance); } catch (Exception ex) { Jotunn.Logger.LogWarning("FefClone: " + ex.Message); }
        }
    }
    /// <summary>
    /// When the local player spawns with a saved clone point, the vessel is shown there again.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefClone_OnSpawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Vector3? mark = FefClone.Position(__instance);
            // The vessel is recreated only when none exists, so a respawn keeps one that is
            // already shown.
            if (mark.HasValue && FefClone.Vessel == null) FefClone.Show(mark.Value);
        }
    }
}
