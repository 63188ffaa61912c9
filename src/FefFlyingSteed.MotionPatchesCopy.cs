using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine.SceneManagement;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>Drives a flying steed's own motion after the engine's update, for every non-player flyer.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    public static class FefFlyingSteed_Motion_Patch
    {
        private static void Postfix(Character __instance, float dt)
        {
            // Players are excluded here, so only non-player flyers get the extra motion step.
            if (__instance == null || __instance.IsPlayer() || !FefFlyingSteed.IsFlyer(__instance)) return;
            // An exception is logged and swallowed so a fault in the steed's motion never breaks
            // the engine's own update for that creature.
            try { FefFlyingSteed.Motion(__instance, dt); }
            catch (Exception e) { Logger.LogWarning("flying steed: " + e.Message); }
        }
    }

    /// <summary>Records where a flying steed died and what hit it last.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class FefFlyingSteed_Death_Patch
    {
        private static void Prefix(Character __instance)
        {
            if (!FefFlyingSteed.IsFlyer(__instance)) return;
            HitData h = __instance.m_lastHit;
            // Built before the engine runs its death handling, so the last hit is still on the
            // character; with no last hit only the position is recorded.
            Last = "the gryphon steed died at " + __instance.transform.position.ToString("0.0")
                + (h != null ? ", last hit " + h.m_hitType + " " + h.GetTotalDamage().ToString("0") + " from " + (h.GetAttacker()?.m_name ?? "nothing") : "");
            Logger.LogInfo(Last);
        }
        public static string Last = "";
    }

    /// <summary>A flying steed takes no fall damage: a fall hit on a flyer is skipped outright.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class FefFlyingSteed_Fall_Patch
    {
        /// <summary>
        /// Returning false skips the original Damage call, so only a fall hit on a flyer is
        /// dropped; a null hit or any other hit type goes through as usual.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
            => hit == null || hit.m_hitType != HitData.HitType.Fall || !FefFlyingSteed.IsFlyer(__instance);
    }
}
