/*
 * Applies the Fairy feats as Harmony patches on player armour, attack stamina, stamina drain and
 * movement speed, and adds the Fairy Resilient status effect. Each patch reads the player's
 * FairyFeatState component and leaves the game's value unchanged when it is missing or the feat is
 * not held. Attack stamina also reads the state's PowerAttackActive flag. The ObjectDB patch
 * registers SE_FairyResilient once, so it can be found by name hash like the built-in effects.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace FairyRace
{
    // ===========================================================
    // P1: simple stat feats
    // ===========================================================

    // Twin Blades and Mail Adept both improve an effective armour rating.
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    public static class Humanoid_BodyArmor_Feats_Patch
    {
        /// <summary>
        /// Bonuses are added after the game computes armour and stack additively: a base of 20 with
        /// both feats active gives 25.
        /// </summary>
        static void Postfix(Humanoid __instance, ref float __result)
        {
            if (!(__instance is Player player)) return;
            var state = player.GetComponent<FairyFeatState>();
            if (state == null) return;

            if (state.Has(FairyFeat.TwinBlades))
            {
                var l = player.GetLeftItem(); var r = player.GetRightItem();
                // Both hands must hold one-handed weapons, so a shield or an empty hand gets no
                // bonus.
                if (l != null && r != null
                    && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    && r.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    __result += 2f;
                }
            }

            if (state.Has(FairyFeat.MailAdept)
                && ArmourWeightExtra.WearingMediumArmour(player))
            {
                __result += 3f;
            }
        }
    }

    // Spear Dancer, Bolt Slinger, Heavy Swing and Deadeye all modify attack stamina.
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    public static class Attack_Stamina_Feats_Patch
    {
        /// <summary>
        /// Names are tried in order, and the first that yields a SkillType wins.
        /// </summary>
        static readonly string[] WeaponSkillFieldNames = { "m_skill", "m_skillType", "m_weaponSkill" };

        /// <summary>
        /// Returns null when the item or its shared data is null or no name matches, which makes
        /// every skill comparison in Postfix false.
        /// </summary>
        static Skills.SkillType? GetWeaponSkill(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null) return null;

            // The weapon skill is looked up by name on SharedData, as a public
            // field or a public property.
            foreach (var fieldName in WeaponSkillFieldNames)
            {
                var field = typeof(ItemDrop.ItemData.SharedData)
                    .GetField(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // The type pattern also rejects a field of another type, which then falls through
                // to the property check under the same name.
                if (field != null && field.GetValue(shared) is Skills.SkillType fieldSkill) return fieldSkill;

                var prop = typeof(ItemDrop.ItemData.SharedData)
                    .GetProperty(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop != null && prop.GetValue(shared) is Skills.SkillType propSkill) return propSkill;
            }

            return null;
        }

        /// <summary>
        /// Multipliers compound. For example, a polearm with Spear Dancer during a power attack
        /// with Heavy Swing gives 20 × 0.75 × 1.5 = 22.5.
        /// </summary>
        static void Postfix(Attack __instance, ref float __result)
        {
            if (!(__instance.m_character is Player player)) return;
            var state = player.GetComponent<FairyFeatState>();
            if (state == null) return;
            var weapon = __instance.m_weapon;
            if (weapon == null) return;
            var skill = GetWeaponSkill(weapon);

            if (state.Has(FairyFeat.SpearDancer) && skill == Skills.SkillType.Polearms)
                __result *= 0.75f;

            if (state.Has(FairyFeat.BoltSlinger) && skill == Skills.SkillType.Crossbows)
                __result *= 0.7f;

            // Heavy Swing and Deadeye make an active power attack cost more stamina.
            if (state.PowerAttackActive && (state.Has(FairyFeat.HeavySwing) || state.Has(FairyFeat.Deadeye)))
                __result *= 1.5f;
        }
    }

    // Athlete shaves the Fairy's stamina drain.
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_Feats_Patch
    {
        /// <summary>
        /// Running as a prefix rewrites the argument before UseStamina uses it. Only positive
        /// drains are cut, so 10 becomes 8, while zero or negative values pass unchanged.
        /// </summary>
        static void Prefix(Player __instance, ref float v)
        {
            var state = __instance.GetComponent<FairyFeatState>();
            if (state != null && state.Has(FairyFeat.Athlete) && v > 0f)
                v *= 0.8f;
        }
    }

    // Fleet Footed adds to the equipment movement modifier.
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class Humanoid_MovementModifier_Feats_Patch
    {
        /// <summary>
        /// Adds a flat 0.1 to whatever modifier the equipment already gives.
        /// </summary>
        static void Postfix(Humanoid __instance, ref float __result)
        {
            if (!(__instance is Player player)) return;
            var state = player.GetComponent<FairyFeatState>();
            if (state != null && state.Has(FairyFeat.FleetFooted))
                __result += 0.1f;
        }
    }

    // ===========================================================
    // Fairy Resilient
    // ===========================================================
    // Strengthens the configured element's damage modifier by one tier.
    public class SE_FairyResilient : StatusEffect
    {
        /// <summary>
        /// The config value is read on every call, so a changed setting applies at once. Only the
        /// chosen element's modifier changes, and an unmatched value changes nothing.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            switch (FairyRacePlugin.ResilientType.Value)
            {
                case FairyResistType.Fire:      StrengthenOneTier(ref modifiers.m_fire);      break;
                case FairyResistType.Frost:     StrengthenOneTier(ref modifiers.m_frost);     break;
                case FairyResistType.Lightning: StrengthenOneTier(ref modifiers.m_lightning); break;
                case FairyResistType.Poison:    StrengthenOneTier(ref modifiers.m_poison);    break;
            }
        }

        /// <summary>
        /// Moves one step toward resistance. For example, Weak becomes SlightlyWeak and Normal
        /// becomes SlightlyResistant.
        /// </summary>
        static void StrengthenOneTier(ref HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.VeryWeak:          mod = HitData.DamageModifier.Weak;              break;
                case HitData.DamageModifier.Weak:              mod = HitData.DamageModifier.SlightlyWeak;      break;
                case HitData.DamageModifier.SlightlyWeak:      mod = HitData.DamageModifier.Normal;            break;
                case HitData.DamageModifier.Normal:            mod = HitData.DamageModifier.SlightlyResistant; break;
                case HitData.DamageModifier.SlightlyResistant: mod = HitData.DamageModifier.Resistant;         break;
                case HitData.DamageModifier.Resistant:         mod = HitData.DamageModifier.VeryResistant;     break;
                default:                                        break; // VeryResistant, Immune and Ignore stay as they are.
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureFairyResilient_Patch
    {
        /// <summary>
        /// The hash comes from the same string that is assigned to se.name below, so the lookup
        /// finds the registered instance.
        /// </summary>
        static readonly int ResilientHash = "SE_FairyResilient".GetStableHashCode();

        static void Postfix(ObjectDB __instance)
        {
            // Skipping when an effect with that hash exists keeps repeated Awake calls from adding
            // duplicates.
            if (__instance.GetStatusEffect(ResilientHash) != null) return;
            var se = ScriptableObject.CreateInstance<SE_FairyResilient>();
            se.name = "SE_FairyResilient";
            se.m_name = "$fairy_se_resilient_name";
            se.m_tooltip = "$fairy_se_resilient_tooltip";
            se.m_icon = null;
            __instance.m_StatusEffects.Add(se);
        }
    }
}
