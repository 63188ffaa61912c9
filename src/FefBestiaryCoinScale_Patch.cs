/*
 * Harmony postfix on CharacterDrop.GenerateDropList that rescales the coin entries in a drop list,
 * but only for characters carrying a FefMonster component. Entries whose prefab is named "Coins"
 * are multiplied by the configured multiplier with randomized rounding, and entries that fall to
 * zero are removed from the list.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

// Scale bestiary creature coin drops (GenerateDropList postfix).

namespace FairyRace
{
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class FefBestiaryCoinScale_Patch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0 || __instance == null || __instance.GetComponent<FefMonster>() == null) return;
            // A missing config entry counts as 1, and a negative value is raised to 0, which
            // removes every coin entry.
            float mul = FefBestiary.CoinDropMultiplier != null ? Mathf.Max(0f, FefBestiary.CoinDropMultiplier.Value) : 1f;
            if (Mathf.Approximately(mul, 1f)) return;              // default: no change
            for (int i = __result.Count - 1; i >= 0; i--)          // reverse: safe removal
            {
                var kv = __result[i];
                if (kv.Key == null || kv.Key.name != "Coins") continue;
                // Adding a random value in [0,1] before flooring keeps the average right: 3 coins
                // at 0.5 gives 1.5, which floors to 1 or 2 about equally often.
                int scaled = Mathf.FloorToInt(kv.Value * mul + UnityEngine.Random.value);
                if (scaled <= 0) __result.RemoveAt(i);
                else __result[i] = new KeyValuePair<GameObject, int>(kv.Key, scaled);
            }
        }
    }
}
