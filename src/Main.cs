/*
 * Harmony patches give each player a FairyRaceLooks component on Awake and, while
 * RaceLookCommand.Photo is set, hold the local player still by zeroing head look-at IK and
 * skipping rotation updates. The Photo flag is the only state these patches share.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;


namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_RaceLooks_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The null check stops a repeated Awake from adding a duplicate component.
            if (__instance.GetComponent<FairyRaceLooks>() == null)
            {
                __instance.gameObject.AddComponent<FairyRaceLooks>();
            }
        }
    }
    public static class RaceLookCommandsUnused
    {
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new RaceLookCommand());
        }
    }
    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorIK")]
    public static class CharacterAnimEvent_RaceLookPhoto_Patch
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            // Other characters, and everyone when Photo is off, keep normal IK.
            if (!RaceLookCommand.Photo || __instance.m_character == null || __instance.m_character != Player.m_localPlayer)
            {
                return;
            }

            if (__instance.m_animator != null)
            {
                // As a postfix, this overrides the look-at weight the original pass set.
                __instance.m_animator.SetLookAtWeight(0f);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    public static class Character_RaceLookPhotoRotation_Patch
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            if (RaceLookCommand.Photo && __instance == Player.m_localPlayer)
            {
                __result = 0f;
                // Returning false skips the original UpdateRotation, so the player does not turn
                // and callers read 0.
                return false;
            }
            return true;
        }
    }

}
