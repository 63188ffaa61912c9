using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Records the local player's hits on mod boss characters so the contributors can be credited
/// when the boss dies.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
public static class Character_Damage_BossCredit_Patch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        BossKey? key = BossLevelTable.Identify(__instance);
        if (key == null) return;
        // Only the local player's own hits are recorded, so each client reports just its own
        // contribution.
        if (hit.GetAttacker() is Player attacker && attacker == Player.m_localPlayer)
            BossDefeatNet.RecordLocalHit(key.Value);
    }
}
