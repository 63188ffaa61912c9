/*
 * Implements the runtime behavior of the three status effects and the Harmony patches that back
 * them up. SE_FaerieFire adds an outline on setup, removes it on stop and lowers damage
 * resistances, while a postfix on Character.GetStealthFactor raises the stealth factor of anyone
 * carrying it. Chilled and Stunned change speed, and Stunned also staggers on a timer. Three
 * ObjectDB.Awake postfixes look up each effect by the stable hash of its name and, if it is
 * absent, add a fresh instance from the FairyRegistration builders.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// FaerieFire - the reveal debuff: 30s, green outline, can't hide,
    /// weakens resistances by one tier.
    /// </summary>
    public class SE_FaerieFire : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // The outline is added after base setup. Stop clears it through m_character rather
            // than through any reference saved here.
            FairyVfx.SpawnOutline(character);
        }

        public override void Stop()
        {
            base.Stop();
            FairyVfx.ClearOutline(m_character);
        }

        // Shift every resistance band one step toward weakness
        // (VeryResistant -> Resistant -> SlightlyResistant -> Normal ->
        // SlightlyWeak -> Weak -> VeryWeak). Immune, Ignore and VeryWeak
        // are left as they are.
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // Each of the ten damage types shifts independently. For example, Resistant fire with
            // Normal slash becomes SlightlyResistant fire and SlightlyWeak slash.
            WeakenOneTier(ref modifiers.m_blunt);
            WeakenOneTier(ref modifiers.m_slash);
            WeakenOneTier(ref modifiers.m_pierce);
            WeakenOneTier(ref modifiers.m_chop);
            WeakenOneTier(ref modifiers.m_pickaxe);
            WeakenOneTier(ref modifiers.m_fire);
            WeakenOneTier(ref modifiers.m_frost);
            WeakenOneTier(ref modifiers.m_lightning);
            WeakenOneTier(ref modifiers.m_poison);
            WeakenOneTier(ref modifiers.m_spirit);
        }

        /// <summary>
        /// Writes through ref, so each change lands in the caller's modifiers struct.
        /// </summary>
        private static void WeakenOneTier(ref HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.VeryResistant:
                    mod = HitData.DamageModifier.Resistant;
                    break;
                case HitData.DamageModifier.Resistant:
                    mod = HitData.DamageModifier.SlightlyResistant;
                    break;
                case HitData.DamageModifier.SlightlyResistant:
                    mod = HitData.DamageModifier.Normal;
                    break;
                case HitData.DamageModifier.Normal:
                    mod = HitData.DamageModifier.SlightlyWeak;
                    break;
                case HitData.DamageModifier.SlightlyWeak:
                    mod = HitData.DamageModifier.Weak;
                    break;
                case HitData.DamageModifier.Weak:
                    mod = HitData.DamageModifier.VeryWeak;
                    break;
                case HitData.DamageModifier.VeryWeak:
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// While FaerieFire is active, the character's stealth factor is held
    /// at full visibility (at least 1), so it can't hide.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetStealthFactor")]
    public static class Character_GetStealthFactor_FaerieFire_Patch
    {
        /// <summary>
        /// Must match the name set by FairyRegistration.BuildFaerieFireStatusEffect, because the
        /// effect is found by this hash.
        /// </summary>
        private static readonly int FaerieFireHash = "SE_FaerieFire".GetStableHashCode();

        private static void Postfix(Character __instance, ref float __result)
        {
            SEMan seMan = __instance.GetSEMan();
            if (seMan != null && seMan.HaveStatusEffect(FaerieFireHash))
            {
                // Uses Max rather than assignment: a factor already above 1 is kept, and a lower
                // one, such as 0.2, becomes 1.
                __result = Mathf.Max(__result, 1f);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureFaerieFire_Patch
    {
        private static readonly int FaerieFireHash = "SE_FaerieFire".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            // The builder reads FairyVfx.Bundle directly, so with no bundle the backstop adds
            // nothing, matching RegisterAll skipping the effect.
            if (FairyVfx.Bundle == null)
            {
                return;
            }
            // Adds only when the lookup misses, so a successful ItemManager registration isn't
            // duplicated.
            if (__instance.GetStatusEffect(FaerieFireHash) != null)
            {
                return;
            }

            SE_FaerieFire fallback = FairyRegistration.BuildFaerieFireStatusEffect(out bool iconLoaded);
            __instance.m_StatusEffects.Add(fallback);
            Jotunn.Logger.LogInfo($"FairyRegistration: ObjectDB.Awake backstop added SE_FaerieFire directly " +
                $"(icon {(iconLoaded ? "loaded OK" : "NOT FOUND in the AssetBundle - m_icon is null")}) - " +
                "ItemManager's own registration hadn't put it there.");
        }
    }

    /// <summary>
    /// Chilled: movement slowed to 40% of normal speed for the effect's
    /// duration (5s).
    /// </summary>
    public class SE_FairyFrostSlow : StatusEffect
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Scales whatever speed it receives rather than setting it: a speed of 5 becomes 2.
            speed *= 0.40f;
        }
    }

    /// <summary>
    /// Stunned: can't move, and is staggered on start and again every half
    /// second while the effect lasts.
    /// </summary>
    public class SE_FairyStun : StatusEffect
    {
        private const float RestaggerInterval = 0.5f;

        private float _restaggerTimer;

        /// <summary>
        /// Resetting the timer makes the first re-stagger come a full interval after the initial
        /// stagger.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            _restaggerTimer = 0f;
            character.Stagger(Vector3.zero);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Replaces the speed outright, whatever baseSpeed or the incoming value was.
            speed = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null)
            {
                return;
            }

            // Leftover time is dropped on reset. With a dt of 0.3, the timer goes 0.3, then 0.6
            // (stagger, back to 0), so staggers can land slightly more than 0.5s apart.
            _restaggerTimer += dt;
            if (_restaggerTimer >= RestaggerInterval)
            {
                _restaggerTimer = 0f;
                // Re-stagger while stunned.
                m_character.Stagger(Vector3.zero);
            }
        }
    }

    /// <summary>
    /// Belt-and-suspenders registration for SE_FairyFrostSlow, in case
    /// ItemManager's own registration didn't put it in the ObjectDB.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureFrostSlow_Patch
    {
        private static readonly int FrostSlowHash = "SE_FairyFrostSlow".GetStableHashCode();

        /// <summary>
        /// Unlike the Faerie Fire backstop, this needs no AssetBundle. It runs on every Awake and
        /// adds only when the hash lookup misses.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            if (__instance.GetStatusEffect(FrostSlowHash) != null)
            {
                return;
            }

            SE_FairyFrostSlow fallback = FairyRegistration.BuildFrostSlowStatusEffect();
            __instance.m_StatusEffects.Add(fallback);
            Jotunn.Logger.LogInfo("FairyRegistration: ObjectDB.Awake backstop added SE_FairyFrostSlow directly.");
        }
    }

    /// <summary>
    /// Same belt-and-suspenders registration for SE_FairyStun.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureStun_Patch
    {
        /// <summary>
        /// Must equal the name set in FairyRegistration.BuildStunStatusEffect, since this hash is
        /// how the effect is found.
        /// </summary>
        private static readonly int StunHash = "SE_FairyStun".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            if (__instance.GetStatusEffect(StunHash) != null)
            {
                return;
            }

            SE_FairyStun fallback = FairyRegistration.BuildStunStatusEffect();
            __instance.m_StatusEffects.Add(fallback);
            Jotunn.Logger.LogInfo("FairyRegistration: ObjectDB.Awake backstop added SE_FairyStun directly.");
        }
    }
}
