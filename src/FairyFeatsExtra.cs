using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;

namespace FairyRace
{
    // ===========================================================
    // Per-player state for the remaining mechanical feats
    // ===========================================================
    public class FairyFeatsExtraState : MonoBehaviour
    {
        // Serendipity: time at which the next lucky bonus is ready.
        public float LuckyReadyAt;

        // Warcaster: time until which the post-spell window stays open.
        public float WarCasterUntil;

        // Sentinel's refund memory: enemies this player recently hit, with
        // the time they were marked.
        public readonly System.Collections.Generic.Dictionary<Character, float> SentinelMarked =
            new System.Collections.Generic.Dictionary<Character, float>();
    }

    /// <summary>
    /// Every Player gets the state, not only fairies, so later lookups can rely on the component
    /// being present.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FeatsExtra_Patch
    {
        static void Postfix(Player __instance)
        {
            // Guarded like the HUD patch so repeated Awake calls never stack a second state
            // component.
            if (__instance.GetComponent<FairyFeatsExtraState>() == null)
                __instance.gameObject.AddComponent<FairyFeatsExtraState>();
        }
    }

    // ---------------- Chef: +25 max stamina ----------------
    [HarmonyPatch(typeof(Player), "GetMaxStamina")]
    public static class Player_MaxStamina_FeatsExtra_Patch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Flat +25 added after the game's own maximum is computed, so it is not scaled by
            // other multipliers applied before this.
            if (FeatsExtra.Has(__instance, FairyFeat.Chef)) __result += 25f;
        }
    }

}
