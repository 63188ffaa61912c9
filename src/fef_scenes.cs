/*
 * Harmony hooks on FefAutoDm: after each Tick it ticks scenes, world, then recap, logging
 * exceptions as warnings; before Stop it clears all scenes, silently ignoring failures.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(FefAutoDm), "Tick")]
    public static class FefDmScenes_Tick_Patch
    {
        private static void Postfix()
        {
            // A throw skips the later ticks for that pass.
            try { FefDmScenes.Tick(); FefDmWorld.Tick(); FefDmRecap.Tick(); } catch (Exception ex) { Jotunn.Logger.LogWarning("fef scenes: tick: " + ex.Message); }
        }
    }
    [HarmonyPatch(typeof(FefAutoDm), "Stop")]
    public static class FefDmScenes_Stop_Patch
    {
        private static void Prefix()
        {
            try { FefDmScenes.ClearAll(); } catch { }
        }
    }
}
