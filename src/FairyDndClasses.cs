/*
 * Applies per-class combat and movement rules to players, by the class string PlayerClass.Get
 * returns. Each player gets a FairyClassState component on Awake. A Character.Damage prefix reads
 * that state to scale outgoing damage by the attacker's class and to cut incoming damage by the
 * victim's class. A postfix checks health after Damage returns to grant Relentless and kill
 * rewards. Other patches change the food health total, stamina cost and equipment speed, and
 * SE_ClassWard raises one elemental resistance from the class definition; it is added to ObjectDB
 * on Awake if no effect with its hash exists.
 */
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ----------------------------------------------------------------------
    // Class state component attached to every player.
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_ClassState_Patch
    {
        /// <summary>
        /// The check keeps a second Awake from adding a duplicate component.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairyClassState>() == null)
                __instance.gameObject.AddComponent<FairyClassState>();
        }
    }

    // ----------------------------------------------------------------------
    // Wire the class state into Character damage.
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    public static class Character_Damage_FairyClasses_Patch
    {
        /// <summary>
        /// Must match the stun name FairyCombat's Hold Person patch hashes.
        /// </summary>
        static readonly int StunHash = StringExtensionMethods.GetStableHashCode("SE_FairyStun");

        /// <summary>
        /// When a player hits a player, the attacker's modifiers apply first and the victim's then
        /// act on the result.
        /// </summary>
        static void Prefix(Character __instance, ref HitData hit)
        {
            // The is pattern uses a plain null test, and Unity's overloaded != also screens out
            // destroyed players.
            if (hit.GetAttacker() is Player attacker && attacker != null) ApplyAttackerClass(attacker, __instance, ref hit);
            if (__instance is Player victim && victim != null) ApplyVictimClass(victim, ref hit);
        }

        /// <summary>
        /// Classes not listed in the switch leave the hit unchanged.
        /// </summary>
        static void ApplyAttackerClass(Player attacker, Character target, ref HitData hit)
        {
            var cls = PlayerClass.Get(attacker);
            if (cls == null) return;
            var state = attacker.GetComponent<FairyClassState>();
            if (state == null) return;

            switch (cls)
            {
                case "Barbarian":
                {
                    if (state.RageActive) ScaleAll(ref hit.m_damage, 1.25f);
                    break;
                }
                case "Paladin":
                {
                    // The bonus grows with the level TrySpendSlot reports: level 1 adds 15 spirit,
                    // level 3 adds 15 + 8·2 = 31.
                    if (state.DivineSmiteOn && FifthEd.TrySpendSlot(attacker, 1, out int lvl))
                    {
                        hit.m_damage.m_spirit += 15f + 8f * (lvl - 1);
                        FefClassAnims.SmiteGlow(attacker, target);
                    }
                    break;
                }
                case "Monk":
                {
                    // One Ki is spent on each hit while the toggle is on; the hit gains blunt
                    // damage, push, stagger, a knockback and a stun.
                    if (state.StunningStrikeOn && FifthEd.TrySpendResource(attacker, "Ki", 1))
                    {
                        hit.m_damage.m_blunt += 15f;
                        hit.m_pushForce = 200f;
                        hit.m_staggerMultiplier = 3f;
                        FairyClassState_Knockback(target, attacker.transform.position);
                        var e = target.GetSEMan();
                        e?.AddStatusEffect(StunHash, resetTime: false, 0, 0f, -1);
                    }
                    break;
                }
                case "Ranger":
                {
                    // The bonuses stack: a marked target under half health takes 1.15 × 1.20 =
                    // 1.38 times damage, judged on health before this hit.
                    if (state.IsHunterMarked(target)) ScaleAll(ref hit.m_damage, 1.15f);
                    if (target.GetMaxHealth() > 0f &&
                        target.GetHealth() / target.GetMaxHealth() < 0.5f)
                        ScaleAll(ref hit.m_damage, 1.20f);
                    break;
                }
                case "Bard":
                {
                    ScaleAll(ref hit.m_damage, 1.05f);
                    break;
                }
                case "Fighter":
                {
                    ScaleAll(ref hit.m_damage, 1.10f);
                    // With Giant's Might on, the total is 1.10 × 1.15 = 1.265.
                    if (state.GiantsMightOn) ScaleAll(ref hit.m_damage, 1.15f);
                    break;
                }
                case "Cleric":
                {
                    hit.m_damage.m_spirit += 8f;
                    break;
                }
            }
        }

        static void ApplyVictimClass(Player victim, ref HitData hit)
        {
            var cls = PlayerClass.Get(victim);
            if (cls == null) return;
            var state = victim.GetComponent<FairyClassState>();
            if (state == null) return;

            switch (cls)
            {
                case "Barbarian":
                {
                    // Reckless makes the Barbarian take 20% more damage.
                    if (state.RecklessOn) ScaleAll(ref hit.m_damage, 1.20f);
                    break;
                }
                case "Wizard":
                {
                    // Up to 15 points per hit. With 40 ward points, a hit of 20 slash and 10
                    // pierce becomes 5 slash and 0 pierce, and ConsumeWard is charged 15.
                    if (state.WardPoints > 0f)
                    {
                        float absorb = Mathf.Min(state.WardPoints, 15f);
                        ReduceFlatPhysical(ref hit.m_damage, absorb);
                        state.ConsumeWard(absorb);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Needs a Rigidbody. The push points away from the attacker at 25 units horizontally plus
        /// 7 upward.
        /// </summary>
        static void FairyClassState_Knockback(Character target, Vector3 fromPos)
        {
            var rb = target.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 dir = (target.transform.position - fromPos).normalized * 25f + Vector3.up * 7f;
            FefForcedMove.Push(rb, dir);
        }

        /// <summary>
        /// Unlike FairyCombat.Types, this also scales the generic, chop and pickaxe channels.
        /// </summary>
        static void ScaleAll(ref HitData.DamageTypes dmg, float mult)
        {
            dmg.m_damage *= mult;
            dmg.m_blunt *= mult; dmg.m_slash *= mult; dmg.m_pierce *= mult;
            dmg.m_chop *= mult; dmg.m_pickaxe *= mult;
            dmg.m_fire *= mult; dmg.m_frost *= mult; dmg.m_lightning *= mult;
            dmg.m_poison *= mult; dmg.m_spirit *= mult;
        }

        /// <summary>
        /// Each physical channel loses the full amount and is floored at 0; elemental channels are
        /// untouched.
        /// </summary>
        static void ReduceFlatPhysical(ref HitData.DamageTypes dmg, float flat)
        {
            dmg.m_blunt = Mathf.Max(0f, dmg.m_blunt - flat);
            dmg.m_slash = Mathf.Max(0f, dmg.m_slash - flat);
            dmg.m_pierce = Mathf.Max(0f, dmg.m_pierce - flat);
        }
    }

    // ----------------------------------------------------------------------
    // Post-damage replies (Relentless, kill rewards).
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), typeof(HitData))]
    public static class Character_Damage_FairyClasses_Postfix_Patch
    {
        public static void ClearRelentlessUses() { RelentlessUsedThisRest.Clear(); }
        /// <summary>
        /// HashSet.Add returns false for a character already saved, so Relentless fires once per
        /// character until ClearRelentlessUses empties the set.
        /// </summary>
        static readonly HashSet<Character> RelentlessUsedThisRest = new HashSet<Character>();

        static void Postfix(Character __instance, HitData hit)
        {
            if (__instance is Player victim && PlayerClass.Get(victim) == "Barbarian")
            {
                var state = victim.GetComponent<FairyClassState>();
                // Triggers only while raging and when health is at or below 0 after Damage
                // returns; health is set back to 1.
                if (state != null && state.RageActive && victim.GetHealth() <= 0f
                    && RelentlessUsedThisRest.Add(victim))
                {
                    victim.SetHealth(1f);
                    victim.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_class_relentless"));
                }
            }

            // The reward applies whenever the target's health is at or below 0 after this hit.
            if (hit.GetAttacker() is Player attacker && attacker != null && __instance.GetHealth() <= 0f)
            {
                var attackerClass = PlayerClass.Get(attacker);
                // Warlocks regain 30 stamina; Wizards heal 15, or 30 with the Necromancy subclass.
                if (attackerClass == "Warlock") attacker.AddStamina(30f);
                else if (attackerClass == "Wizard") attacker.Heal(Subclass.Is(attacker, "Necromancy") ? 30f : 15f);
            }
        }
    }

    // ----------------------------------------------------------------------
    // HP / stamina / speed: Runesmith sturdier and thriftier, Monk faster unshielded.
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Character_MaxHealth_FairyClasses_Patch
    {
        /// <summary>
        /// Adds 20 to the health total this method reports through its hp out parameter.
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
            // Only positive costs shrink, for example 10 becomes 9.
            if (PlayerClass.Get(__instance) == "Runesmith" && v > 0f) v *= 0.9f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class Humanoid_MovementModifier_FairyClasses_Patch
    {
        static void Postfix(Humanoid __instance, ref float __result)
        {
            // The patch targets a Player method, but the parameter is typed Humanoid, so the type
            // test also selects Monks.
            if (!(__instance is Player p) || PlayerClass.Get(p) != "Monk") return;
            var inv = p.GetInventory();
            if (inv == null) return;
            foreach (var item in inv.GetAllItems())
            {
                // Any equipped shield cancels the bonus; otherwise 0.10 is added to the modifier.
                if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return;
            }
            __result += 0.10f;
        }
    }

    // ----------------------------------------------------------------------
    // Class ward: damage-type resistance from the class definition.
    // ----------------------------------------------------------------------

    public class SE_ClassWard : StatusEffect
    {
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // The class definition is looked up on each call, so a class change takes effect
            // without reapplying the effect.
            if (!(m_character is Player p) || p == null) return;
            var def = ClassDefs.Get(PlayerClass.Get(p));
            if (def == null || def.WardEffect == RaceDamageEffect.None) return;
            switch (def.WardKind)
            {
                case RaceDamageKind.Fire: Apply(ref modifiers.m_fire, def.WardEffect); break;
                case RaceDamageKind.Frost: Apply(ref modifiers.m_frost, def.WardEffect); break;
                case RaceDamageKind.Poison: Apply(ref modifiers.m_poison, def.WardEffect); break;
                case RaceDamageKind.Spirit: Apply(ref modifiers.m_spirit, def.WardEffect); break;
            }
        }

        static void Apply(ref HitData.DamageModifier mod, RaceDamageEffect effect)
        {
            // Immune overrides everything. Any other effect except None raises the resistance one
            // step, for example Weak to SlightlyWeak; VeryResistant, Immune and other values stay
            // as they are.
            if (effect == RaceDamageEffect.Immune) { mod = HitData.DamageModifier.Immune; return; }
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

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    public static class ObjectDB_Awake_EnsureClassWard_Patch
    {
        static readonly int Hash = StringExtensionMethods.GetStableHashCode("SE_ClassWard");

        static void Postfix(ObjectDB __instance)
        {
            // Skipping an existing entry keeps repeated ObjectDB Awakes from adding duplicates.
            if (__instance.GetStatusEffect(Hash) != null) return;
            var se = ScriptableObject.CreateInstance<SE_ClassWard>();
            se.name = "SE_ClassWard";
            se.m_name = "$fairy_se_classward_name";
            se.m_tooltip = "$fairy_se_classward_tooltip";
            se.m_icon = null;
            __instance.m_StatusEffects.Add(se);
        }
    }
}
