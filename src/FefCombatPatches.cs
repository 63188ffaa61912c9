using HarmonyLib;
using UnityEngine;

namespace FairyRace {
    // "Someone is aggroed" detector: when an AI becomes newly alerted, this fires FefCombat's
    // settle check (host-gated inside).
    [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
    public static class FefCombat_Alert_Patch
    {
        /// <summary>
        /// The alert state before the call is kept so the postfix can tell a real calm-to-alerted
        /// change from a repeat call.
        /// </summary>
        static void Prefix(BaseAI __instance, out bool __state) { __state = __instance.IsAlerted(); }
        static void Postfix(BaseAI __instance, bool alert, bool __state)
        {
            // Only a real transition from calm to alerted counts.
            if (!alert || __state || !__instance.IsAlerted()) { return; }
            // An error in the fight trigger is logged and swallowed so the vanilla alert path
            // still finishes.
            try { FefCombat.OnAlerted(__instance); }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("fef combat trigger: " + ex.Message); }
        }
    }

    // For combatants, a reaction is ready only while this round's reaction is still unused.
    [HarmonyPatch(typeof(FefReactions), nameof(FefReactions.Ready), MethodType.Getter)]
    public static class FefCombat_ReactionReady_Patch
    {
        static void Postfix(ref bool __result)
        {
            // Outside a fight the reaction's own readiness stands; inside one, only the round's
            // used flag decides.
            if (FefCombat.IAmCombatant) { __result = !FefCombat.ReactionUsed; }
        }
    }

    // One reaction per round: spending one as a combatant uses up the round's reaction.
    [HarmonyPatch(typeof(FefReactions), nameof(FefReactions.Spend))]
    public static class FefCombat_ReactionSpend_Patch
    {
        static void Postfix() { if (FefCombat.IAmCombatant) { FefCombat.ReactionUsed = true; } }
    }

    // The local player also counts as dodging while the fight says so. Everyone else's answer stays untouched.
    [HarmonyPatch(typeof(FefClassFeatures), nameof(FefClassFeatures.Dodging))]
    public static class FefCombat_Dodging_Patch
    {
        static void Postfix(Player p, ref bool __result)
        {
            // This can only turn a false into true, and only for the local player; a true result
            // is never cleared.
            if (!__result && (Object)p == (Object)Player.m_localPlayer && FefCombat.LocalDodging) { __result = true; }
        }
    }

    // The legendary boss runs its own update; suppress it while a fight is live where it stands.
    [HarmonyPatch(typeof(FefLegendaryBoss), "Update")]
    public static class FefCombat_Legendary_Patch
    {
        /// <summary>
        /// Returning false skips the boss's own Update only while a fight is active at its
        /// position.
        /// </summary>
        static bool Prefix(FefLegendaryBoss __instance) =>
            !FefCombat.Active || !FefCombat.InFight(__instance.transform.position);
    }

    // The creature whose turn it is gets its AI from FefCombat.DriveTurn instead of the vanilla
    // decision. When DriveTurn doesn't take the frame, vanilla runs as usual; on an error the
    // drive is dropped.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefCombat_DriveTurn_Patch
    {
        /// <summary>
        /// Low priority lets other prefixes run first, so __runOriginal shows whether one of them
        /// already skipped UpdateAI.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) { return false; } // another prefix already skipped the original
            if (FefCombat.DriveChar == null || __instance.m_character != FefCombat.DriveChar)
            { return true; }
            // When DriveTurn takes the frame, UpdateAI reports true and the vanilla AI is skipped
            // for that frame.
            try { if (FefCombat.DriveTurn(__instance, dt)) { __result = true; return false; } }
            catch (System.Exception ex)
            { Jotunn.Logger.LogWarning("fef combat drive: " + ex.Message); FefCombat.DriveChar = null; }
            return true;
        }
    }
}
