using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Pets levelling with their owner (House Rule). Tamed animals and friendly summons get more hit
    /// points, hit harder and grow a little bigger as the player they belong to levels. Every hit point
    /// change keeps the wounded fraction, so your pet having levelled does not heal your pet.
    /// </summary>
    public static class FefPetScaling
    {
        public static ConfigEntry<string> Mode;
        public static int Scaled;
        public static readonly string[] Modes = { "Off", "Grow", "Generous" };

        /// <summary>
        /// Stable hashes, so every client agrees on these ZDO keys.
        /// </summary>
        public static readonly int ZOwner = StringExtensionMethods.GetStableHashCode("fef_pet_owner");
        public static readonly int ZDmg = StringExtensionMethods.GetStableHashCode("fef_pet_dmg");

        /// <summary>
        /// Keyed by the creature object; entries whose creature has been destroyed are pruned on
        /// each tick.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> s_baseScale = new Dictionary<Character, Vector3>();

        public static void Init(ConfigFile cfg)
        {
            Mode = cfg.Bind("2 House Rules", "PetScaling", "Grow",
                FairyRacePlugin.AdminOnly(
                    "Pets grow with their owner: Off; Grow (tamed animals and summons get tougher, hit harder "
                    + "and grow a little bigger as their owner levels); Generous (a step bigger again at level "
                    + "11, and a Beast Warden bonds bigger beasts).",
                    new AcceptableValueList<string>(Modes)));
        }

        public static string M => Mode == null ? "Grow" : Mode.Value;
        public static bool On => M != "Off";

        // The multipliers, from owner level: +1/9 per level past the first to hit points (x2 by level 10),
        // 5% / level to damage (x2 by 21), and +1.2% / level to size (+20% at most).
        public static float HealthMult(int level) => On ? 1f + Mathf.Max(0, level - 1) / 9f : 1f;
        public static float DamageMult(int level) => On ? 1f + 0.05f * Mathf.Max(0, level - 1) : 1f;
        public static float SizeMult(int level)
        {
            if (!On) { return 1f; }
            // The size bonus is capped at +20% before the Generous +0.15 is added, so Generous can
            // reach x1.35.
            return Mathf.Min(1.2f, 1f + 0.012f * Mathf.Max(0, level - 1)) + (M == "Generous" && level >= 11 ? 0.15f : 0f);
        }

        // How big a beast a Beast Warden bonds: under Generous 0.25, 0.5 from level 7, 1 from 11 and 2 from 15;
        // otherwise 0.25.
        public static float WardenCr(int level)
            => M == "Generous" ? (level >= 15 ? 2f : level >= 11 ? 1f : level >= 7 ? 0.5f : 0.25f) : 0.25f;

        public static bool IsPet(Character c)
        {
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) { return false; }
            // Hirelings are not pets.
            if (c.GetComponent<FefHireling>() != null) { return false; }
            if (FefSummons.IsSummon(c))
            {
                // Companion summons and hostile summons are left unscaled.
                return FefSummons.KindOf(c) != "companion" && !FefSummons.IsHostile(c);
            }
            return c.IsTamed();
        }

        /// <summary>
        /// The player a pet levels with: its summoner or recorded owner, else the closest player in 60 m.
        /// </summary>
        public static Player OwnerOf(Character c)
        {
            // Summons use their summoner; tamed animals the owner stamped when tamed, 0 meaning
            // none.
            long owner = FefSummons.IsSummon(c) ? FefSummons.OwnerOf(c) : c.m_nview.GetZDO().GetLong(ZOwner, 0L);
            if (owner != 0)
            {
                Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == owner);
                if (p != null) { return p; }
            }
            return Player.GetClosestPlayer(c.transform.position, 60f);
        }

        /// <summary>
        /// Rescales every pet, every two seconds, by its owner's level.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < s_next || !On) { return; }
            s_next = Time.time + 2f;
            foreach (Character dead in s_baseScale.Keys.Where(k => k == null).ToList()) { s_baseScale.Remove(dead); }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsPet(c)) { continue; }
                Player owner = OwnerOf(c);
                // With no owner in range the pet falls back to level 1 multipliers.
                int level = owner != null ? PlayerLevel.Level(owner) : 1;
                Apply(c, level);
            }
        }

        private static float s_next;

        /// <summary>Sizes one creature, and on its owning client writes its damage and health multipliers.</summary>
        public static void Apply(Character c, int level)
        {
            // Size: from the first scale seen, so a changing level never compounds.
            if (!s_baseScale.TryGetValue(c, out Vector3 baseScale))
            {
                s_baseScale[c] = baseScale = c.transform.localScale;
            }
            Vector3 want = baseScale * SizeMult(level);
            if ((c.transform.localScale - want).sqrMagnitude > 0.0001f) { c.transform.localScale = want; }

            // Only the client owning the creature's ZDO writes its values, so clients don't fight
            // over them.
            if (!c.m_nview.IsOwner()) { return; }
            ZDO zdo = c.m_nview.GetZDO();
            float mult = DamageMult(level);
            // Written only on a real change, to avoid needless network updates.
            if (Mathf.Abs(zdo.GetFloat(ZDmg, 1f) - mult) > 0.001f)
            {
                zdo.Set(ZDmg, mult);
            }

            if (FefSummons.IsSummon(c))
            {
                // Summons: the health multiplier they were summoned with is kept as the base and scaled from.
                if (zdo.GetFloat("fef_pet_own", -1f) < 0f)
                {
                    zdo.Set("fef_pet_own", zdo.GetFloat(FefSummons.HpMultKey, 1f));
                }
                float hpMult = zdo.GetFloat("fef_pet_own", 1f) * HealthMult(level);
                if (Mathf.Abs(zdo.GetFloat(FefSummons.HpMultKey, 1f) - hpMult) > 0.001f)
                {
                    FefSummonUpkeep.SetHealthMult(c, hpMult);
                    Scaled++;
                }
                return;
            }

            // Tamed animals: base health times creature level, times the owner's multiplier.
            float maxHp = c.GetMaxHealthBase() * Mathf.Max(1, c.GetLevel()) * HealthMult(level);
            // The 1 hit point tolerance avoids rewriting health every tick over rounding.
            if (Mathf.Abs(c.GetMaxHealth() - maxHp) > 1f)
            {
                // The wounded fraction is kept; the max of 1 stops a division by zero.
                float f = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                c.SetMaxHealth(maxHp);
                c.SetHealth(maxHp * Mathf.Clamp01(f));
                Scaled++;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class FefPetScaling_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Runs only from the local player's update, so each client ticks once per frame.
            if (__instance != Player.m_localPlayer) { return; }
            try { FefPetScaling.Tick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Pet scaling: " + e.Message); }
        }
    }

    /// <summary>
    /// A scaled pet strikes harder: a hit from a non-player attacker is multiplied by the damage
    /// multiplier stored on the attacker.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class FefPetScaling_Damage_Patch
    {
        private static void Prefix(HitData hit)
        {
            try
            {
                Character attacker = hit?.GetAttacker();
                if (attacker == null || attacker.IsPlayer() || attacker.m_nview == null || !attacker.m_nview.IsValid()) { return; }
                float mult = attacker.m_nview.GetZDO().GetFloat(FefPetScaling.ZDmg, 1f);
                // Only multipliers above 1 change the hit, and only while scaling is on.
                if (mult > 1.001f && FefPetScaling.On) { hit.m_damage.Modify(mult); }
            }
            catch { }
        }
    }

    /// <summary>
    /// Stamps a newly-tamed creature with its owner: the closest player within 30 m, unless it already has one.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    public static class FefPetScaling_Tame_Patch
    {
        private static void Postfix(Tameable __instance)
        {
            try
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                Player owner = Player.GetClosestPlayer(__instance.transform.position, 30f);
                // An owner already recorded is never overwritten.
                if (nview != null && nview.IsValid() && owner != null && nview.GetZDO().GetLong(FefPetScaling.ZOwner, 0L) == 0)
                {
                    nview.GetZDO().Set(FefPetScaling.ZOwner, owner.GetPlayerID());
                }
            }
            catch { }
        }
    }
}
