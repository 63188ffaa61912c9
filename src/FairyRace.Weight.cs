/*
 * Harmony patches that apply fairy race penalties and the effects of active self-buff spells to
 * players. Player_Awake_Traits gives every player a FairyTraits component. The other patches read
 * its flags, or the static SpellPickerOpen, to scale carry weight, attack stamina, incoming
 * damage, stamina use, movement and jump velocity, or to block zoom and hotbar use. Race-only
 * penalties check Race.IsFairy, while the spell patches act on any player that has the component.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class ArmourWeight
    {
        public const float MediumThreshold = 12f;

        /// <summary>
        /// Returns true as soon as any equipped chest, legs or helmet item weighs at least
        /// MediumThreshold. A weight of 12 counts as heavy and 11.9 does not, and other slots are
        /// ignored. A player with no inventory counts as unarmoured.
        /// </summary>
        public static bool WearingHeavyArmour(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return false;

            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                     item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs  ||
                     item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) &&
                    item.m_shared.m_weight >= MediumThreshold)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // ---- Fairy spell buffs ------------------------------------------------

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_Traits
    {
        /// <summary>
        /// Adds the component only when it is absent, so the other patches can find it with
        /// GetComponent.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairyTraits>() == null)
            {
                __instance.gameObject.AddComponent<FairyTraits>();
            }
        }
    }

    // Heavy two-handed weapons cost fairies 2x stamina.
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    public static class Attack_Stamina_Patch
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            if (!(__instance.m_character is Player player)) return;
            if (!Race.IsFairy(player)) return;

            ItemDrop.ItemData weapon = __instance.m_weapon;
            if (weapon == null) return;

            // Only two-handed weapons heavier than 3 are doubled; a weight of exactly 3 keeps the
            // normal cost.
            if ((weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                 weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) &&
                weapon.m_shared.m_weight > 3f)
            {
                __result = __result * 2f;
            }
        }
    }

    // Fairies carry less; being enlarged or reduced changes the limit.
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class Player_Carry_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!Race.IsFairy(__instance)) return;
            FairyTraits traits = __instance.GetComponent<FairyTraits>();
            float mult = 0.75f;
            if (traits != null && traits.Enlarged) mult = 1.2f;
            // Reduced is checked last, so it wins if both flags are set. With a base limit of 300,
            // the result is 225 normally, 360 enlarged and 150 reduced.
            if (traits != null && traits.Reduced) mult = 0.5f;
            __result = __result * mult;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", new[] { typeof(HitData) })]
    public static class Character_Damage_FairySpells_Patch
    {
        private static void Prefix(Character __instance, ref HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            // This runs before the target check, so any player with FairyTraits who lands a hit
            // triggers BreakInvisibilityOnAttack, whatever the target is.
            if (attacker != null) attacker.GetComponent<FairyTraits>()?.BreakInvisibilityOnAttack();

            if (!(__instance is Player player)) return;
            FairyTraits traits = player.GetComponent<FairyTraits>();
            if (traits == null) return;

            // The two reductions multiply together: with both active, a 100 damage hit becomes
            // 37.5.
            if (traits.BladeWardActive) ScaleAll(ref hit.m_damage, 0.5f);
            if (traits.MageArmorActive) ScaleAll(ref hit.m_damage, 0.75f);
        }

        private static void ScaleAll(ref HitData.DamageTypes dmg, float mult)
        {
            // Each listed field is scaled in place; the ref parameters carry the change back into
            // the hit.
            dmg.m_damage *= mult;
            dmg.m_blunt *= mult;
            dmg.m_slash *= mult;
            dmg.m_pierce *= mult;
            dmg.m_chop *= mult;
            dmg.m_pickaxe *= mult;
            dmg.m_fire *= mult;
            dmg.m_frost *= mult;
            dmg.m_lightning *= mult;
            dmg.m_poison *= mult;
            dmg.m_spirit *= mult;
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_FairySpells_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative amounts are left unchanged. Both discounts multiply: 0.8 × 0.7 =
            // 0.56, so a cost of 10 becomes 5.6.
            if (v <= 0f) return;
            FairyTraits traits = __instance.GetComponent<FairyTraits>();
            if (traits == null) return;

            if (traits.JumpBlessActive) v = v * 0.8f;
            if (traits.ExpeditiousRetreatActive) v = v * 0.7f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class Humanoid_MovementModifier_FairySpells_Patch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (!(__instance is Player player)) return;
            FairyTraits traits = player.GetComponent<FairyTraits>();
            if (traits == null) return;

            // The bonuses add to the modifier rather than multiply, giving +0.5 when both spells
            // are active.
            if (traits.LongstriderActive) __result += 0.1f;
            if (traits.ExpeditiousRetreatActive) __result += 0.4f;
        }
    }

    // Jump spell: flags the local player's jump so ForceJump can boost its launch velocity.
    [HarmonyPatch(typeof(Character), "Jump")]
    public static class Character_Jump_JumpSpell_Patch
    {
        /// <summary>
        /// Shared with the ForceJump patch. It is true only while a local player's Jump runs with
        /// the Jump spell active.
        /// </summary>
        internal static bool Boosting;

        private static void Prefix(Character __instance)
        {
            // Cleared first so a value left over from an earlier call cannot boost a jump that
            // doesn't qualify.
            Boosting = false;
            if (__instance != Player.m_localPlayer) return;

            FairyTraits traits = __instance.GetComponent<FairyTraits>();
            Boosting = traits != null && traits.JumpBlessActive;
        }

        private static void Postfix()
        {
            // Cleared after Jump returns, so ForceJump calls from other paths are not boosted.
            Boosting = false;
        }
    }

    [HarmonyPatch(typeof(Character), "ForceJump")]
    public static class Character_ForceJump_JumpSpell_Patch
    {
        private static void Prefix(Character __instance, ref Vector3 vel)
        {
            if (!Character_Jump_JumpSpell_Patch.Boosting || __instance != Player.m_localPlayer) return;
            // 2x horizontal velocity; 1.75x vertical -> ~3x the height (height = v^2/2g).
            vel = new Vector3(vel.x * 2f, vel.y * 1.75f, vel.z * 2f);
        }
    }

    // While the spell picker is open, camera zoom and hotbar use are suppressed.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class SpellPicker_GameCamera_NoZoom_Patch
    {
        private static void Prefix(GameCamera __instance, out float __state)
        {
            // The original sensitivity is saved whether or not the picker is open, so Postfix can
            // always restore it.
            __state = __instance.m_zoomSens;
            if (FairyTraits.SpellPickerOpen)
            {
                // Zoom is zeroed while the picker is open and restored in Postfix.
                __instance.m_zoomSens = 0f;
            }
        }

        private static void Postfix(GameCamera __instance, float __state)
        {
            __instance.m_zoomSens = __state;
        }
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    public static class SpellPicker_NoHotbar_Patch
    {
        private static bool Prefix()
        {
            // Returning false skips the original UseHotbarItem while the picker is open.
            return !FairyTraits.SpellPickerOpen;
        }
    }
}
