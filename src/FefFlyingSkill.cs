// Flying skill: higher skill makes flying use less stamina.
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FefFlyingSkill
    {
        public const string Identifier = "alvovex.fifthedition.flying";

        public static Skills.SkillType Type;

        public static ConfigEntry<float> MaxReduction;

        public static void Init(ConfigFile cfg)
        {
            MaxReduction = cfg.Bind("2 Races", "FlyingSkillMaxStaminaReduction",
                0.5f, FairyRacePlugin.AdminOnly(
                    "How much less stamina flying uses at Flying skill 100 (0.5 = half, like the Run skill). 0 turns the effect off."));
            // If registration throws, Type stays 0, so StaminaFactor returns 1 and Practice does
            // nothing.
            try
            {
                Type = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "Flying",
                    Description = "Flying under your own power. Higher skill means flying uses less stamina.",
                    Icon = FairyEmbeddedIcons.GetSprite("icon_spell_featherfall"),
                    IncreaseStep = 0.5f
                });
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning($"Flying skill not registered: {e.Message}");
            }
        }

        // Same shape as the run skill's: full cost at 0, reduced at 100.
        public static float StaminaFactor(Player p)
        {
            // An unset skill or config gives full cost.
            if (p == null || Type == 0 || MaxReduction == null) return 1f;
            float skill = p.GetSkillFactor(Type);
            // MaxReduction is clamped to 0 to 1, so the factor stays in that range. With a
            // reduction of 0.5 and a skill factor of 0.5, flying costs 0.75 of its base.
            return Mathf.Lerp(1f, 1f - Mathf.Clamp01(MaxReduction.Value), skill);
        }

        // Accumulates flying seconds and raises the skill once per full second.
        static float s_accum;

        /// <summary>
        /// The accumulator is static, so it is shared across players, though only the local player
        /// adds to it. It resets to 0 instead of subtracting, so a remainder past 1 is dropped. At
        /// 0.02 s steps, the skill is raised about every 50 steps of paid flight.
        /// </summary>
        public static void Practice(Player p, float dt)
        {
            if (p == null || p != Player.m_localPlayer || Type == 0) return;
            s_accum += dt;
            if (s_accum < 1f) return;
            s_accum = 0f;
            p.RaiseSkill(Type, 1f);
        }
    }
}
