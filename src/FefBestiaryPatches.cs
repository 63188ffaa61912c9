/*
 * Harmony hooks that send each creature registered in FefBestiaryBatch.Temper through its temper
 * logic, and stop guardian powers while the unicorn curse lasts. Each MonsterAI.UpdateAI is
 * bracketed: the prefix clears unwanted targets before the AI runs, and the postfix applies
 * fleeing or ignoring afterwards. FindEnemy and SelectBestAttack are filtered so the AI cannot
 * pick a player or a weapon behind that logic. Tamed creatures are skipped by all the creature
 * hooks.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace FairyRace
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]                      // MonsterAI.UpdateAI - flees, target overrides
    public static class FefBestiaryBatch_Temper_Patch
    {
        [HarmonyPrefix] private static void Prefix(MonsterAI __instance)
        {
            if (!FefBestiaryBatch.Temper.TryGetValue(__instance, out var d) || __instance.m_character == null || __instance.m_character.IsTamed()) return;
            FefBestiaryBatch.Before(__instance, d);
        }
        [HarmonyPostfix] private static void Postfix(MonsterAI __instance, float dt, bool __result)
        {
            // The postfix only acts when UpdateAI returned true, and errors from After are caught
            // and logged as warnings instead of being passed on.
            if (!__result || !FefBestiaryBatch.Temper.TryGetValue(__instance, out var d) || __instance.m_character == null || __instance.m_character.IsTamed()) return;
            try { FefBestiaryBatch.After(__instance, d, dt); } catch (Exception ex) { Jotunn.Logger.LogWarning("bestiary temper: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]                        // BaseAI.FindEnemy - a docile creature leaves an unprovoking player be
    public static class FefBestiaryBatch_FindEnemy_Patch
    {
        [HarmonyPostfix] private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (!(__result is Player p) || !(__instance is MonsterAI ai) || !FefBestiaryBatch.Temper.TryGetValue(ai, out var d)) return;
            if (ai.m_character == null || ai.m_character.IsTamed()) return;
            // A skittish creature never takes a player as its enemy; a docile one does only when
            // Provoked holds: hurt recently, the player is in its water, or it is evil-only and
            // the player is evil.
            if (d.Has(MonAb.Skittish) || !FefBestiaryBatch.Provoked(ai, d, p)) { __result = null; FefBestiaryBatch.Ignored++; }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack")]              // MonsterAI.SelectBestAttack - a skittish creature never strikes; it flees
    public static class FefBestiaryBatch_NoAttack_Patch
    {
        [HarmonyPostfix] private static void Postfix(MonsterAI __instance, ref ItemDrop.ItemData __result)
        {
            if (__result == null || !FefBestiaryBatch.Temper.TryGetValue(__instance, out var d)) return;
            if (d.Has(MonAb.Skittish) && !__instance.m_character.IsTamed()) __result = null;
        }
    }

    /// <summary>The unicorn curse: no Forsaken power can be activated while it lasts.</summary>
    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    public static class FefUnicornCurse_Power_Patch
    {
        [HarmonyPrefix] private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!FefUnicornCurse.Has(__instance)) return true;
            FefUnicornCurse.Blocked++;
            __instance.Message(MessageHud.MessageType.Center, FefLoc.L("The Forsaken are silent. You slew a unicorn."));
            // Setting the result to false and returning false skips the original
            // ActivateGuardianPower, so the caller sees a failed activation.
            __result = false;
            return false;
        }
    }
}
