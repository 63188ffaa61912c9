/*
 * When a player's Awake finishes, adds the hotbar HUD component to that player, unless the player
 * already has one.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefHotbar_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FefHotbarHud>() == null)
                __instance.gameObject.AddComponent<FefHotbarHud>();
        }
    }
}
