/*
 * Ties long-rest refreshes to the Rested status effect. Patches on SE_Rested.Setup and ResetTime
 * call Trigger, and RefreshAll resets rest-based state on the player's fairy components and
 * recharges magic items.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace;

public static class RestedRefresh
{
    private const float RestartAfterSeconds = 60f;

    public static void Trigger(Character c)
    {
    }

    public static void RefreshAll(Player p, bool quiet)
    {
        // Each component is optional, and the null-conditional calls skip any that are missing.
        p.GetComponent<FairyTraits>()?.OnLongRest(quiet);
        p.GetComponent<FairyClassState>()?.OnLongRest();
        p.GetComponent<FairyFeatState>()?.OnLongRest();
        p.GetComponent<FairyRaceAbilityState>()?.ResetRelentlessEndurance();
        // This static reset takes no player argument.
        Character_Damage_FairyClasses_Postfix_Patch.ClearRelentlessUses();

        FairyMagicItems.Recharge(p);
    }

    // A rest reset counts as a real restart only once the effect has run
    // for at least RestartAfterSeconds.
    public static bool IsRealRestart(StatusEffect se) =>
        se != null && se.m_time >= RestartAfterSeconds;
}

[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
public static class SE_Rested_Setup_Refresh_Patch
{
    private static void Postfix(SE_Rested __instance)
        => RestedRefresh.Trigger(__instance.m_character);
}

[HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.ResetTime))]
public static class SE_Rested_ResetTime_Refresh_Patch
{
    /// <summary>
    /// The check runs in the prefix so it reads m_time before ResetTime runs; __state carries the
    /// answer to the postfix.
    /// </summary>
    private static void Prefix(SE_Rested __instance, out bool __state)
        => __state = RestedRefresh.IsRealRestart(__instance);

    private static void Postfix(SE_Rested __instance, bool __state)
    {
        if (__state) RestedRefresh.Trigger(__instance.m_character);
    }
}
