/*
 * Scales ship propulsion by FefNaval's crew and upgrade multipliers, and runs the sea tick for the
 * local player. A postfix multiplies the sail force. Rowing is handled by rewriting
 * m_backwardForce from a cached base before each fixed update. An exception from a multiplier
 * leaves the unscaled value in place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Sail speed by crew and sails upgrade.</summary>
    [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
    public static class FefNaval_Sail_Patch
    {
        static void Postfix(Ship __instance, ref Vector3 __result)
        {
            try { __result = __result * FefNaval.SailMult(__instance); } catch { }
        }
    }

    /// <summary>Rowing by crew: the ship's base backward force, remembered once,
    /// times the mult on every fixed update.</summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    public static class FefNaval_Row_Patch
    {
        /// <summary>
        /// Stores each ship's backward force as first read, before any rewrite. Once rewritten, the
        /// field holds base times the multiplier, so reading it again would compound the boost.
        /// </summary>
        static readonly Dictionary<int, float> s_base = new Dictionary<int, float>();
        public static float Base(Ship s) => s != null && s_base.TryGetValue(s.GetInstanceID(), out var b) ? b : 0f;
        static void Prefix(Ship __instance)
        {
            int id = __instance.GetInstanceID();
            if (!s_base.TryGetValue(id, out float b))
            {
                b = __instance.m_backwardForce;
                s_base[id] = b;
                if (s_base.Count > 256) s_base.Clear();
            }
            float mult = 1f;
            try { mult = FefNaval.RowMult(__instance); } catch { }
            // With a base of 0.5 and three crew, RowMult is 1.2 and the force is 0.6.
            __instance.m_backwardForce = b * mult;
        }
    }

    /// <summary>The local player's naval tick.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class FefNaval_Tick_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { FefNaval.Tick(__instance); } catch (Exception ex) { Jotunn.Logger.LogWarning("naval: " + ex.Message); }
        }
    }
}
