/*
 * Spreads the bless effect between players. Every frame the local player's FairyTraits.MirrorBless
 * is called, and any false result from BlessedBy is checked again against other players' remote
 * bless state.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class FairyParty_BlessMirror_Patch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            __instance.GetComponent<FairyTraits>()?.MirrorBless();
    }
}

// A remote player's active bless also covers everyone within 12 m of them.
[HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.BlessedBy))]
public static class FairyParty_BlessedBy_Patch
{
    private static void Postfix(Player p, ref bool __result)
    {
        // This returns early for results that are already true, so the player scan runs only when
        // the player is not blessed.
        if (__result || p == null) return;
        foreach (var o in Player.GetAllPlayers())
        {
            if (o == null || o == Player.m_localPlayer) continue;
            if (!FairyTraits.RemoteBlessActive(o)) continue;
            if (Vector3.Distance(o.transform.position, p.transform.position) <= 12f) { __result = true; return; }
        }
    }
}
