/*
 * Hooks game and fairy-trait methods with Harmony so that subclass ladder effects from
 * FefSubclassLadder take part in play. Postfixes scale stealth, add carry weight and movement
 * bonuses, and report successful spell spends and cantrip cooldowns as casts. Prefixes on
 * Character.Damage send the local player's hits through the ladder. Most hooks wrap the ladder
 * call in an empty catch, so a ladder exception leaves the game's own result as it was. Tick runs
 * only for the local player, and RPC registration follows Game.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "GetStealthFactor")]
    public static class FefSubclassLadder_Arcane_Stealth_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // The factor is multiplied, so it stacks with any other scaling of the stealth factor.
            // An exception keeps the unscaled value.
            try { __result *= FefSubclassLadder.StealthMult(__instance); }
            catch { }
        }
    }

    [HarmonyPatch]
    public static class FefSubclassLadder_Arcane_Cast_Patch
    {
        /// <summary>
        /// TargetMethods attaches one postfix to both methods. Harmony binds __result and the
        /// ability parameter by name, so both targets need a parameter called ability.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FairyTraits), "TrySpend");
            yield return AccessTools.Method(typeof(FairyTraits), "TryStartCantripCooldown");
        }
        private static void Postfix(FairyTraits __instance, bool __result, FairyAbility ability)
        {
            // Only a successful spend or cooldown start counts as a cast. Failed attempts report
            // nothing.
            if (__result)
            {
                try { FefSubclassLadder.OnArcaneCast(__instance.GetComponent<Player>(), ability); }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefSubclassLadder_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Update runs for every Player in the world, so this keeps Tick from running for
            // remote players.
            if (__instance != Player.m_localPlayer) { return; }
            try { FefSubclassLadder.Tick(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefSubclassLadder_Rpc_Patch
    {
        private static void Postfix() { FefSubclassLadder.RegisterRpcs(); }
    }

    [HarmonyPatch(typeof(FairyClassState), "ToggleRage")]
    public static class FefSubclassLadder_Rage_Patch
    {
        private static void Postfix(FairyClassState __instance)
        {
            // ToggleRage switches rage both ways. Checking RageActive after the toggle fires the
            // hook only when rage turns on.
            if (__instance != null && __instance.RageActive)
            {
                FefSubclassLadder.OnRageStarted(__instance.GetComponent<Player>());
            }
        }
    }

    [HarmonyPatch]
    public static class FefSubclassLadder_Cast_Patch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FairyTraits), "TrySpend");
            yield return AccessTools.Method(typeof(FairyTraits), "TryStartCantripCooldown");
        }
        /// <summary>
        /// Same two targets as the arcane cast patch, and Harmony runs both postfixes.
        /// __originalMethod tells which target fired, so cantrip casts are flagged for
        /// OnSpellCastMartial.
        /// </summary>
        private static void Postfix(FairyTraits __instance, bool __result, System.Reflection.MethodBase __originalMethod)
        {
            if (__result)
            {
                try
                {
                    var cast = __instance.GetComponent<Player>();
                    FefSubclassLadder.OnSpellCast(cast);
                    FefSubclassLadder.OnSpellCastMartial(cast, __originalMethod.Name == "TryStartCantripCooldown");
                }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class FefSubclassLadder_Carry_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Adds a flat 300 to the carry limit when At passes for BearSpirit with 6.
            try { if (FefSubclassLadder.At(__instance, "BearSpirit", 6)) __result += 300f; }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSubclassLadder_Damage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (hit == null || p == null) { return; }
                // The local player's hits on non-player targets go to Attacker. Any other
                // attacker's hits on non-players go to OtherHit. Hits with no attacker, and hits
                // on players, are left alone.
                if (hit.GetAttacker() == p && !(__instance is Player)) { FefSubclassLadder.Attacker(p, __instance, hit); }
                else if (hit.GetAttacker() != null && !(__instance is Player)) { FefSubclassLadder.OtherHit(__instance); }
            }
            catch (Exception e)
            {
                // The prefix returns void, so the original Damage still runs after a logged
                // failure.
                Jotunn.Logger.LogWarning("Subclass ladder hit: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Heal")]
    public static class FefSubclassLadder_Heal_Patch
    {
        private static void Postfix(Character __instance, float hp)
        {
            // Only the local player with the BeastWarden subclass forwards the healed amount.
            if (__instance is Player p && __instance == Player.m_localPlayer && Subclass.Is(p, "BeastWarden"))
            {
                try { FefSubclassLadder.OnHealed(p, hp); }
                catch { }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefSubclassLadder_Speed_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Adds to the equipment movement modifier. The wizard speed patch adds to the same
            // result as well, so both bonuses stack.
            try { __result += FefSubclassLadder.SpeedBonus(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSubclassLadder_Wizard_Damage_Patch
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of normal-priority prefixes on Character.Damage,
        /// so a sculpted hit already has zero damage when any later prefix reads it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || hit == null) { return true; }
                if (hit.GetAttacker() == p && FefSubclassLadder.Sculpted(p, __instance))
                {
                    // The damage is zeroed as well as the original skipped, and SculptedHits
                    // counts each hit spared this way.
                    hit.m_damage.Modify(0f);
                    FefSubclassLadder.SculptedHits++;
                    return false;
                }
                if (!(__instance is Player)) { FefSubclassLadder.ProjectedWard(p, __instance, hit); }
            }
            catch { }
            // Returning true lets the original Damage run, and this also happens after a swallowed
            // exception.
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefSubclassLadder_Wizard_Speed_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // SwiftBonus adds to the same movement modifier as SpeedBonus, so the two sum.
            try { __result += FefSubclassLadder.SwiftBonus(__instance); }
            catch { }
        }
    }
}
