/*
 * Harmony patches that carry class effects into combat, health, stamina and movement. Player Awake
 * attaches a FairyClassState. A Damage prefix then adjusts each hit from the attacker's active
 * toggle and the victim's passives, and a Damage postfix handles Relentless Rage and Grim Harvest
 * once health has been reduced. Runesmiths gain health and pay less stamina, Monks gain move
 * speed, and the class ward is a status effect added to ObjectDB on its Awake. Class identity
 * comes from PlayerClass.Get, and both damage helpers return early when a player has no
 * FairyClassState, so toggles depend on the Awake patch having run.
 */
using HarmonyLib;
using Jotunn.Utils;
using Splatform;
using UnityEngine;

namespace FairyRace
{
    // damage modifiers and class resistances for the fairy classes

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_ClassState_Patch
    {
        // attaches the class-toggle component to every player - see FairyClassState
        static void Postfix(Player __instance)
        {
            // Skips the add when a FairyClassState is already present, so a player never ends up
            // with two.
            if (__instance.GetComponent<FairyClassState>() == null)
                __instance.gameObject.AddComponent<FairyClassState>();
        }
    }

    // --- per-hit damage deltas: attacker-side toggles (Rage, Divine Smite, Stunning Strike),
    // and victim-side passives (Reckless Attack's extra damage taken, a brief flat ward) ---

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    public static class Character_Damage_FairyClasses_Patch
    {
        /// <summary>
        /// Hashed once; this is the key that AddStatusEffect uses to find the stun effect.
        /// </summary>
        static readonly int StunHash = "SE_FairyStun".GetStableHashCode();

        /// <summary>
        /// Runs before damage is applied. In player-versus-player hits both helpers run, attacker
        /// first. For example, a raging Barbarian hitting a reckless Barbarian deals 1.25 × 1.2 =
        /// 1.5 times the damage.
        /// </summary>
        static void Prefix(Character __instance, ref HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null) ApplyAttackerClass(attacker, __instance, ref hit);

            Player victim = __instance as Player;
            if (victim != null) ApplyVictimClass(victim, ref hit);
        }

        /// <summary>
        /// The else-if chain applies at most one effect per hit. Smite and Stunning Strike only
        /// apply when their resource spend succeeds, so a failed spend leaves the hit unchanged.
        /// </summary>
        static void ApplyAttackerClass(Player attacker, Character target, ref HitData hit)
        {
            string cls = PlayerClass.Get(attacker);
            if (cls == null) return;
            FairyClassState state = attacker.GetComponent<FairyClassState>();
            if (state == null) return;

            if (cls == "Barbarian" && state.RageActive)
            {
                ScaleAll(ref hit.m_damage, 1.25f);
            }
            else if (cls == "Paladin" && state.DivineSmiteOn &&
                     FifthEd.TrySpendSlot(attacker, 1, out int smiteSlot))
            {
                // The spirit bonus grows with the slot level that was spent: a level-1 slot gives
                // 15, and a level-3 slot gives 15 + 2 × 8 = 31.
                hit.m_damage.m_spirit += 15f + (smiteSlot - 1) * 8f;
                FefClassAnims.SmiteGlow(attacker, target);
            }
            else if (cls == "Monk" && state.StunningStrikeOn &&
                     FifthEd.TrySpendResource(attacker, "Ki", 1, true))
            {
                hit.m_damage.m_blunt += 15f;
                // Push force and stagger are overwritten, not added to, so the weapon's own values
                // are replaced on this hit.
                hit.m_pushForce = 200f;
                hit.m_staggerMultiplier = 3f;
                FairyClassState_Knockback(target, attacker.transform.position);

                SEMan manager = target.GetSEMan();
                // Without an SEMan the stun is skipped, but the extra damage and knockback are
                // already applied.
                if (manager == null) return;
                manager.AddStatusEffect(StunHash, false, 0, 0f, -1);
            }
        }

        static void ApplyVictimClass(Player victim, ref HitData hit)
        {
            string cls = PlayerClass.Get(victim);
            if (cls == null) return;
            FairyClassState state = victim.GetComponent<FairyClassState>();
            if (state == null) return;

            if (cls == "Barbarian" && state.RecklessOn)
            {
                ScaleAll(ref hit.m_damage, 1.2f);
            }
            else if (cls == "Wizard" && state.WardPoints > 0f)
            {
                // Absorbs up to 15 per hit, and that amount is subtracted from each physical type
                // separately. With 10 ward points, a hit of 20 slash and 8 pierce becomes 10 slash
                // and 0 pierce, and 10 points are consumed.
                float absorbed = Mathf.Min(state.WardPoints, 15f);
                ReduceFlatPhysical(ref hit.m_damage, absorbed);
                state.ConsumeWard(absorbed);
            }
        }

        // a small knockback on a Stunning Strike hit
        static void FairyClassState_Knockback(Character target, Vector3 fromPos)
        {
            // Targets without a Rigidbody get no knockback. The push is 25 units along the
            // direction from the attacker to the target, plus 7 units upward.
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 push = (target.transform.position - fromPos).normalized * 25f + Vector3.up * 7f;
            FefForcedMove.Push(rb, push);
        }

        static void ScaleAll(ref HitData.DamageTypes dmg, float mult)
        {
            // Scales every listed damage type, including the tool types chop and pickaxe; 40 slash
            // at 1.25 becomes 50.
            dmg.m_damage *= mult; dmg.m_blunt *= mult; dmg.m_slash *= mult; dmg.m_pierce *= mult;
            dmg.m_chop *= mult; dmg.m_pickaxe *= mult; dmg.m_fire *= mult; dmg.m_frost *= mult;
            dmg.m_lightning *= mult; dmg.m_poison *= mult; dmg.m_spirit *= mult;
        }

        static void ReduceFlatPhysical(ref HitData.DamageTypes dmg, float flat)
        {
            // Each type is clamped at zero, so a ward larger than a type's damage cannot make that
            // damage negative.
            dmg.m_blunt = Mathf.Max(0f, dmg.m_blunt - flat);
            dmg.m_slash = Mathf.Max(0f, dmg.m_slash - flat);
            dmg.m_pierce = Mathf.Max(0f, dmg.m_pierce - flat);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    public static class Character_Damage_FairyClasses_Postfix_Patch
    {
        // runs after damage lands so a killing blow can be detected - Relentless Rage saves a
        // would-be raging barbarian at 1 HP, Grim Harvest pays the wizard back
        public static void ClearRelentlessUses()
        {
            // Delegates to FefPhbGates.ResetRelentlessAll, which clears the Relentless state for
            // all players.
            FefPhbGates.ResetRelentlessAll();
        }

        /// <summary>
        /// Runs after health has been reduced, so a value at or below zero means the hit was
        /// lethal.
        /// </summary>
        static void Postfix(Character __instance, HitData hit)
        {
            // a hit that would kill a raging barbarian: Relentless Rage. Checked before
            // hit.GetAttacker()'s early-out below, which applies to every kind of damage
            Player victim = __instance as Player;
            if (victim != null && PlayerClass.Get(victim) == "Barbarian")
            {
                FairyClassState victimState = victim.GetComponent<FairyClassState>();
                // Requires Rage to be active and health at or below zero.
                // FefPhbGates.TryRelentless decides whether the save succeeds; on success health
                // is set to 1 and a centered message is shown.
                if (victimState != null && victimState.RageActive &&
                    victim.GetHealth() <= 0f && FefPhbGates.TryRelentless(victim, 0))
                {
                    victim.SetHealth(1f);
                    victim.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_relentless"), 0, null, false);
                }
            }

            Player attacker = hit.GetAttacker() as Player;
            // Any Character killed by a player qualifies, players included; hits without a player
            // attacker stop here.
            if (attacker == null || __instance.GetHealth() > 0f) return;
            if (PlayerClass.Get(attacker) == "Wizard" && Subclass.Is(attacker, "Necromancy"))
                attacker.Heal(30f, true);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Character_MaxHealth_FairyClasses_Patch
    {
        /// <summary>
        /// Adds 20 to the hp total that GetTotalFoodValue reports, for Runesmiths only.
        /// </summary>
        static void Postfix(Player __instance, ref float hp)
        {
            if (PlayerClass.Get(__instance) == "Runesmith") hp += 20f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    public static class Player_UseStamina_FairyClasses_Patch
    {
        static void Prefix(Player __instance, ref float v)
        {
            // Only positive costs are scaled, so a cost of 20 becomes 18; a zero or negative
            // amount passes through unchanged.
            if (PlayerClass.Get(__instance) == "Runesmith" && v > 0f) v *= 0.9f;
        }
    }

    // Monks get Unarmored Movement: bonus move speed while wearing no chest armor
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class Humanoid_MovementModifier_FairyClasses_Patch
    {
        /// <summary>
        /// Any equipped chest item cancels the whole bonus, and a bonus of zero or less adds
        /// nothing. Otherwise the bonus from FefPhbGates is added to the vanilla modifier.
        /// </summary>
        static void Postfix(Humanoid __instance, ref float __result)
        {
            Player player = __instance as Player;
            if (player == null || PlayerClass.Get(player) != "Monk") return;
            float bonus = FefPhbGates.UnarmoredMovementBonus(player);
            if (bonus <= 0f) return;

            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                    return;
            }
            __result += bonus;
        }
    }

    // --- class resistance, surfaced through the vanilla status-effect tooltip ---

    public class SE_ClassWard : StatusEffect
    {
        /// <summary>
        /// Raises the player's resistance only when the class has a ward effect and FefPhbKit
        /// reports the ward as active.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            Player player = m_character as Player;
            if (player == null) return;
            ClassDef def = ClassDefs.Get(PlayerClass.Get(player));
            if (def == null || def.WardEffect == RaceDamageEffect.None || !FefPhbKit.WardActive(player)) return;

            // Draconic ancestry picks which element; Fire by default
            if (def.Id == "Sorcerer")
            {
                // For Sorcerer the dragon type picks the element and WardKind is ignored. Acid and
                // Poison both map to the poison modifier, and any other type falls back to fire.
                switch (FefSubclassLadder.DragonType(player))
                {
                    case Dmg5.Cold: Apply(ref modifiers.m_frost, def.WardEffect); break;
                    case Dmg5.Lightning: Apply(ref modifiers.m_lightning, def.WardEffect); break;
                    case Dmg5.Acid:
                    case Dmg5.Poison: Apply(ref modifiers.m_poison, def.WardEffect); break;
                    default: Apply(ref modifiers.m_fire, def.WardEffect); break;
                }
                return;
            }

            // A ward kind not listed here leaves the modifiers unchanged.
            switch (def.WardKind)
            {
                case RaceDamageKind.Fire: Apply(ref modifiers.m_fire, def.WardEffect); break;
                case RaceDamageKind.Frost: Apply(ref modifiers.m_frost, def.WardEffect); break;
                case RaceDamageKind.Poison: Apply(ref modifiers.m_poison, def.WardEffect); break;
                case RaceDamageKind.Spirit: Apply(ref modifiers.m_spirit, def.WardEffect); break;
            }
        }

        // one tier at a time
        static void Apply(ref HitData.DamageModifier mod, RaceDamageEffect effect)
        {
            // Immune replaces the modifier outright. Otherwise the modifier moves one step toward
            // resistance, so Weak becomes SlightlyWeak and Normal becomes SlightlyResistant.
            // VeryResistant, Immune and any other value stay as they are.
            if (effect == RaceDamageEffect.Immune)
            {
                mod = HitData.DamageModifier.Immune;
                return;
            }
            switch (mod)
            {
                case HitData.DamageModifier.VeryWeak: mod = HitData.DamageModifier.Weak; break;
                case HitData.DamageModifier.Weak: mod = HitData.DamageModifier.SlightlyWeak; break;
                case HitData.DamageModifier.SlightlyWeak: mod = HitData.DamageModifier.Normal; break;
                case HitData.DamageModifier.Normal: mod = HitData.DamageModifier.SlightlyResistant; break;
                case HitData.DamageModifier.SlightlyResistant: mod = HitData.DamageModifier.Resistant; break;
                case HitData.DamageModifier.Resistant: mod = HitData.DamageModifier.VeryResistant; break;
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureClassWard_Patch
    {
        static readonly int Hash = "SE_ClassWard".GetStableHashCode();

        static void Postfix(ObjectDB __instance)
        {
            // Adds the effect only when ObjectDB doesn't already hold the hash, so repeated Awake
            // calls never register it twice. The effect has no icon, only the localized name and
            // tooltip tokens.
            if (__instance.GetStatusEffect(Hash) != null) return;

            SE_ClassWard effect = ScriptableObject.CreateInstance<SE_ClassWard>();
            effect.name = "SE_ClassWard";
            effect.m_name = "$fairy_se_classward_name";
            effect.m_tooltip = "$fairy_se_classward_tooltip";
            effect.m_icon = null;
            __instance.m_StatusEffects.Add(effect);
        }
    }
}
