/*
 * Lets the player end a concentration spell in two ways: a configurable hotkey checked by Tick, or
 * recasting the spell already held. A prefix at first priority on CastByAbility turns that recast
 * into an end-concentration call and skips the cast. A second patch on the same method notes
 * before the cast whether the spell's concentration was active, and passes that to AfterCast only
 * if the cast ran. A postfix on ApplyDamage sends each damage total the local player takes to
 * ConcentrationCheck.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Breaks concentration on your own command: a hotkey to end it
    /// without casting the spell again.</summary>
    public static class FefConcentrationKey
    {
        public static ConfigEntry<KeyboardShortcut> Key;

        public static void Init(ConfigFile cfg)
        {
            Key = FefHotkeys.Bind(cfg, "EndConcentration", new KeyboardShortcut(KeyCode.None),
                "End the concentration spell you're holding (Bless, Haste, Moonbeam, a conjured creature...). Unbound by default: casting the same concentration spell again also ends it.");
        }

        /// <summary>
        /// Acts on the frame the main key goes down while every modifier is held; the default
        /// KeyCode.None never fires.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (Key == null) return;
            var sc = Key.Value;
            if (sc.MainKey == KeyCode.None || !FefKeys.Down(sc.MainKey) || sc.Modifiers.Any(m => !FefKeys.Held(m))) return;
            // Ignored while hotbar input is blocked or the inventory is open.
            if (FefHotbar.InputBlocked() || InventoryGui.IsVisible()) return;
            p.GetComponent<FairyTraits>()?.EndConcentrationByChoice();
        }
    }

    /// <summary>Casting a concentration spell you already hold ends it.</summary>
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
    public static class FairyConcentration_Toggle_Patch
    {
        /// <summary>
        /// Priority.First puts this before the other CastByAbility prefixes; returning false skips
        /// the original, which the cast patch sees as __runOriginal being false.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(FairyTraits __instance, FairyAbility ability)
        {
            // Any exception falls back to letting the cast run normally.
            try
            {
                // Free casts and Hex always pass through and never toggle off.
                if (__instance.DebugFreeCast || __instance.FreeCastInProgress || ability == FairyAbility.Hex) return true;
                // casting the same concentration spell again ends it
                if (__instance.Concentrating == ability && __instance.IsConcentrationSpellActive(ability))
                {
                    __instance.EndConcentrationByChoice();
                    return false;
                }
                return true;
            }
            catch { return true; }
        }
    }

    /// <summary>Reports each cast, with whether its concentration spell was already active.</summary>
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.CastByAbility))]
    public static class FairyConcentration_Cast_Patch
    {
        static void Prefix(FairyTraits __instance, FairyAbility ability, out bool __state)
        {
            // Captured before the cast, so AfterCast can tell a fresh start from a spell that was
            // already running.
            __state = __instance.IsConcentrationSpellActive(ability);
        }

        static void Postfix(FairyTraits __instance, FairyAbility ability, bool __state, bool __runOriginal)
        {
            // A toggle-off skips the cast itself, so there is nothing to report.
            if (!__runOriginal) return;
            __instance.AfterCast(ability, __state);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class FairyConcentration_Damage_Patch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Only damage taken by the local player counts, using the hit's total after
            // ApplyDamage.
            if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null) return;
            p.GetComponent<FairyTraits>()?.ConcentrationCheck(hit.GetTotalDamage());
        }
    }
}
