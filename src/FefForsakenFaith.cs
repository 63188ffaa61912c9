using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Guardian powers and the gods behind them: when the player's standing with a power's
    // god is positive, the activated power lasts longer and its cooldown is shortened.
    public static class FefForsakenFaith
    {
        /// <summary>
        /// Several powers share a god; a power not listed gets no blessing.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> GodOf = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "GP_Eikthyr", "Thor" }, { "GP_TheElder", "Freyja" }, { "GP_Bonemass", "Tyr" },
            { "GP_Moder", "Odin" }, { "GP_Yagluth", "Loki" }, { "GP_Queen", "Odin" }, { "GP_Fader", "Tyr" },
        };

        public static int Blessed = 0;

        // Strength for this player with the god behind the given power; 0 if there is none.
        public static float Strength(Player p, string power)
        {
            string god;
            // Null player, empty or unlisted power all yield 0, which OnActivated treats as no
            // blessing.
            if (p == null || string.IsNullOrEmpty(power) || !GodOf.TryGetValue(power, out god)) return 0f;
            return FairyDeities.Strength(p, god);
        }

        public static string LastLine = "";

        // Describes the blessing of a power for the given deity; null if the power has no god.
        public static string Text(string power, string deity)
        {
            string god; if (string.IsNullOrEmpty(power) || !GodOf.TryGetValue(power, out god)) return null;
            return god == deity ? "Your god's own blessing: it lasts longer and returns sooner."
                                : "A blessing of " + god + "'s.";
        }

        // Runs after the vanilla activation: the status effect it started is lengthened and
        // the cooldown it set is shrunk in place.
        public static void OnActivated(Player p)
        {
            string power = p.GetGuardianPowerName();
            float st = Strength(p, power);
            if (st <= 0f) return;
            var se = ((Character)p).GetSEMan();
            var gs = p.m_guardianSE;
            if (se != null && gs != null)
            {
                var act = se.GetStatusEffect(gs.NameHash());
                // Only a running timer is lengthened: strength 0.5 turns 100 s into 150 s.
                if (act != null && act.m_ttl > 0f) act.m_ttl *= 1f + st; // your own power lasts longer
            }
            // Strength 0.5 keeps 87.5% of the cooldown; 4 or more clears it.
            p.m_guardianPowerCooldown *= Mathf.Clamp01(1f - st * 0.25f); // ... and returns sooner too
            Blessed++;
            string god; GodOf.TryGetValue(power, out god);
            // god is always found here, since a positive strength needs a listed power. The
            // percent matches the ttl factor: 0.5 reads 50%.
            LastLine = god + " blesses you: the power lasts " + Mathf.RoundToInt(st * 100f) + "% longer and returns sooner.";
            ((Character)p).Message(MessageHud.MessageType.TopLeft, FefLoc.L(LastLine), 0, null, false);
        }
    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    public static class FefForsakenFaith_Patch
    {
        private static void Prefix(Player __instance, out float __state) { __state = __instance.m_guardianPowerCooldown; }
        private static void Postfix(Player __instance, float __state)
        {
            // Acts only when the call raised the cooldown from zero, so the power actually fired,
            // and only for the local player.
            if (__state > 0f || __instance.m_guardianPowerCooldown <= 0f || __instance != Player.m_localPlayer) return;
            // A failure is logged and the vanilla activation still stands.
            try { FefForsakenFaith.OnActivated(__instance); }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("forsaken faith: " + ex.Message); }
        }
    }
}
