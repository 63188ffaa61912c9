using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine.SceneManagement;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>Forsaken Faith: a boss power is tied to a god, and the player's strength with that god stretches the power's effect and shortens its cooldown.</summary>
    public static class FefForsakenFaith
    {
        public static int Blessed;
        public static string LastLine = "";

        /// <summary>The god each boss power belongs to.</summary>
        public static readonly Dictionary<string, string> GodOf = new Dictionary<string, string>
        {
            { "GP_Eikthyr", "Thor" },
            { "GP_TheElder", "Freyja" },
            { "GP_Bonemass", "Tyr" },
            { "GP_Moder", "Odin" },
            { "GP_Yagluth", "Loki" },
            { "GP_Queen", "Odin" },
            { "GP_Fader", "Tyr" },
        };

        /// <summary>The player's strength with the god behind the power (0 when the power has no god).</summary>
        public static float Strength(Player p, string power)
        {
            // A power with no god listed here gives 0, and OnActivated then does nothing.
            if (p == null || string.IsNullOrEmpty(power) || !GodOf.TryGetValue(power, out string god)) return 0f;
            return FairyDeities.Strength(p, god);
        }
        public static string Text(string power, string deity) { if (string.IsNullOrEmpty(power) || !GodOf.TryGetValue(power, out string god)) return null; return god == deity ? "Your god's own blessing: it lasts longer and returns sooner." : "A blessing of " + god + "'s."; }

        /// <summary>Called when the guardian power fires. Stretches whatever effect the power put on the player and shortens the cooldown.</summary>
        public static void OnActivated(Player p)
        {
            string power = p.GetGuardianPowerName();
            float s = Strength(p, power); if (s <= 0f) return;
            SEMan sem = p.GetSEMan(); StatusEffect se = p.m_guardianSE;
            // Lengthens only the active copy of the power's effect with time left; strength 0.5
            // gives 1.5 times the remaining time.
            if (sem != null && se != null) { StatusEffect active = sem.GetStatusEffect(se.NameHash()); if (active != null && active.m_ttl > 0f) active.m_ttl *= 1f + s; }
            // Cooldown drops by a quarter of the strength: strength 0.4 leaves 90%, and strength 4
            // or more clamps to 0.
            p.m_guardianPowerCooldown *= Mathf.Clamp01(1f - s * 0.25f);
            Blessed++;
            GodOf.TryGetValue(power, out string god);
            LastLine = god + " blesses you: the power lasts " + Mathf.RoundToInt(s * 100f) + "% longer and returns sooner.";
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(LastLine));
        }
    }

    /// <summary>Fires only when ActivateGuardianPower moved the local player's cooldown from not running to running, which is the frame the power itself fired.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
    public static class FefForsakenFaith_Patch
    {
        /// <summary>
        /// Saves the cooldown before the call so the postfix can tell whether this call started it.
        /// </summary>
        private static void Prefix(Player __instance, out float __state) { __state = __instance.m_guardianPowerCooldown; }
        private static void Postfix(Player __instance, float __state)
        {
            // Runs only on the change from no cooldown to a running cooldown, so a refused or
            // repeated activation never stretches the power twice.
            if (__state > 0f || __instance.m_guardianPowerCooldown <= 0f || __instance != Player.m_localPlayer) return;
            try { FefForsakenFaith.OnActivated(__instance); } catch (Exception e) { Logger.LogWarning("forsaken faith: " + e.Message); }
        }
    }
}
