using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The class abilities acted, not just announced: Barbarian Rage opens with a roar and a red
    /// flash; Paladin Lay on Hands makes the caster kneel to the heal; Divine Smite flares gold
    /// around the hand and the target. Vanilla emotes and effects.
    /// </summary>
    public static class FefClassAnims
    {
        public static ConfigEntry<bool> Enabled;
        public static string Last;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 HUD and hotbar", "ClassAbilityAnimations", true,
                "Rage starts with a roar, Lay on Hands kneels, Divine Smite flares golden light (Valheim's own emotes and effects).");
        }

        private static bool On(Player p)
        {
            // A missing config entry counts as on.
            return p != null && (Enabled == null || Enabled.Value);
        }

        /// <summary>a pose you assume, not one the game forces on you</summary>
        private static bool CanEmote(Player p)
        {
            // Refuses while attacking, attached or already emoting, so the emote never cuts into
            // another action.
            if (p.InAttack() || p.IsAttached() || p.InEmote()) return false;
            WildShapeVisual ws = p.GetComponent<WildShapeVisual>();
            return ws == null || !ws.Active;
        }

        /// <summary>
        /// The roar sound lives on creatures' alert effects, not on Player - so borrow the
        /// effect and play it here.
        /// </summary>
        private static EffectList s_roar;
        private static bool s_roarLooked;
        public static string RoarSource;

        public static EffectList RoarSound()
        {
            if (s_roarLooked) return s_roar;
            // Before the scene exists no prefab can be looked up, so the search is not marked done
            // and will run again.
            if (ZNetScene.instance == null) return null; // don't latch forever on early calls
            // Marked done before searching, so if no creature has an alert effect the search is
            // not repeated and null is returned from then on.
            s_roarLooked = true;
            // take the alert effect of the first of these creatures that has one
            foreach (string name in new string[] { "Troll", "Goblin", "Wolf", "Boar" })
            {
                GameObject go = ZNetScene.instance.GetPrefab(name);
                MonsterAI mai = go != null ? go.GetComponent<MonsterAI>() : null;
                if (mai != null && mai.m_alertedEffects != null && mai.m_alertedEffects.HasEffects())
                {
                    s_roar = mai.m_alertedEffects;
                    RoarSource = name;
                    break;
                }
            }
            if (s_roar == null) Jotunn.Logger.LogInfo("FefClassAnims: no creature roar found for Rage");
            return s_roar;
        }

        public static void Roar(Player p)
        {
            if (!On(p)) return;
            try
            {
                // The sound and flash play even when the emote cannot start.
                bool emoted = CanEmote(p) && p.StartEmote("roar");
                RoarSound()?.Create(p.transform.position, p.transform.rotation, p.transform);
                FairySpellFx.Flash(p.transform.position + Vector3.up * 1.2f,
                                   new Color(1f, 0.25f, 0.15f), 4f, 0.5f);
                Last = "roar" + (emoted ? " (emote)" : "") + (s_roar != null ? " +sound " + RoarSource : "");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Rage roar: " + e.Message); }
        }

        public static void Kneel(Player p, Character healed)
        {
            if (!On(p)) return;
            try
            {
                bool emoted = CanEmote(p) && p.StartEmote("kneel");
                FairySpellFx.Flash((healed != null ? healed.transform.position : p.transform.position) + Vector3.up * 1f,
                                   new Color(1f, 0.9f, 0.55f), 3.5f, 0.9f);
                Last = "kneel" + (emoted ? " (emote)" : "");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Lay on Hands kneel: " + e.Message); }
        }

        private static float s_smiteAt = -9f;

        public static void SmiteGlow(Player p, Character target)
        {
            // Calls within 0.2 seconds of the last glow are dropped, so one swing hitting several
            // targets flares once; the start value of -9 lets the first call through.
            if (!On(p) || Time.time - s_smiteAt < 0.2f) return; // one glow per swing, not per hit
            s_smiteAt = Time.time;
            try
            {
                FairySpellFx.Flash(p.m_visEquipment != null && p.m_visEquipment.m_rightHand != null
                                       ? p.m_visEquipment.m_rightHand.position
                                       : p.transform.position + Vector3.up * 1.2f,
                                   new Color(1f, 0.85f, 0.4f), 3f, 0.45f);
                if (target != null) FefVisuals.Burst(target.GetCenterPoint(), Dmg5.Radiant, 1.5f, true);
                Last = "smite";
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Smite glow: " + e.Message); }
        }
    }
}
