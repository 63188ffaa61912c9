using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Transient per-subclass state for one player. Kept off FairyClassState / FairyTraits
    /// so neither of those files needs editing.
    /// </summary>
    public class FairySubclassState : MonoBehaviour
    {
        // Expiry times, not remaining durations, so the checks stay explicit at call sites.
        public float EmpoweredUntil;      // Skald inspiration window
        public float StormReadyAt;        // Tempest shock cooldown
        public float MistyEscapeReadyAt;  // Fey Misty-step cooldown

        // Fervent: each enemy is struck with the bonus once per Rage.
        public readonly HashSet<Character> ZealotHitThisRage = new HashSet<Character>();
        /// <summary>
        /// Previous-frame rage flag, used to spot the rising edge when a new Rage starts.
        /// </summary>
        private bool _wasRaging;

        private Player _p;
        private FairyClassState _cs;
        private void Awake() { _p = GetComponent<Player>(); }

        private void Update()
        {
            if (_p == null) { _p = GetComponent<Player>(); }
            Player p = _p;
            // Only the local player's component tracks rage, because the zealot set is only
            // meaningful on the client that deals the hits.
            if (p == null || p != Player.m_localPlayer) { return; }
            if (_cs == null) { _cs = p.GetComponent<FairyClassState>(); }

            bool raging = _cs != null && _cs.RageActive;
            // The set is cleared only when Rage turns on, not when it ends, so it keeps last
            // Rage's targets until the next one starts.
            if (raging && !_wasRaging) { ZealotHitThisRage.Clear(); }   // fresh Rage
            _wasRaging = raging;
        }

        /// <summary>Characters under Cutting Words, keyed to their release time.</summary>
        public readonly System.Collections.Generic.Dictionary<Character, float> SappedUntil = new System.Collections.Generic.Dictionary<Character, float>();
    }

    /// <summary>Shared helpers for subclass damage math and AoE.</summary>
    public static class SubclassMechanics
    {
        /// <summary>The +6%/level curve the caster-class spells use.</summary>
        public static float LevelScale(Player p) { return 1f + (PlayerLevel.Level(p) - 1) * 0.06f; }

        /// <summary>
        /// Every damage channel is multiplied, including chop and pickaxe, so a 1.15 factor turns a
        /// 40 slash plus 10 fire hit into 46 slash plus 11.5 fire.
        /// </summary>
        public static void ScaleAll(ref HitData.DamageTypes d, float m)
        {
            d.m_damage *= m; d.m_blunt *= m; d.m_slash *= m; d.m_pierce *= m; d.m_chop *= m;
            d.m_pickaxe *= m; d.m_fire *= m; d.m_frost *= m; d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        /// <summary>
        /// Only the five elemental channels change; physical damage passes through untouched.
        /// </summary>
        public static void ScaleElemental(ref HitData.DamageTypes d, float m)
        {
            d.m_fire *= m; d.m_frost *= m; d.m_lightning *= m; d.m_poison *= m; d.m_spirit *= m;
        }

        /// <summary>True for any hit that has a skill and is not elemental or blood magic.</summary>
        public static bool IsWeaponHit(HitData hit)
        {
            // A hit with no skill counts as non-weapon, so spells, traps and environmental damage
            // get no weapon bonuses.
            switch (hit.m_skill)
            {
                case Skills.SkillType.None:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return false;
                default:
                    return true;
            }
        }

        public static FairySubclassState State(Player p)
        {
            FairySubclassState s = p.GetComponent<FairySubclassState>();
            // Adds the component on demand when it is missing, so callers never receive null.
            return s != null ? s : p.gameObject.AddComponent<FairySubclassState>();
        }

        /// <summary>
        /// Apply a spell-style typed hit to a character through <c>Character.Damage</c>, so the
        /// target's own resistance and immunity data applies.
        /// </summary>
        public static void DealDamage(Player source, Character target, HitData.DamageTypes dmg)
        {
            if (target == null || target.IsDead()) { return; }
            HitData hit = new HitData();
            hit.m_damage  = dmg;
            hit.m_point   = target.GetCenterPoint();
            // The direction runs from source to target; if both stand on the same spot the
            // normalized vector is zero.
            hit.m_dir     = (target.transform.position - source.transform.position).normalized;
            if (source.m_nview != null && source.m_nview.IsValid())
            {
                hit.m_attacker = source.m_nview.GetZDO().m_uid;  // ownership, so aggro and drops attribute correctly
            }
            // Calling Damage here re-enters the damage patch, so subclass attacker bonuses and the
            // Tempest check apply to these hits too.
            target.Damage(hit);
        }

        public static IEnumerable<Character> EnemiesNear(Vector3 pos, float radius, Character exclude)
        {
            // The list is copied first, because damage dealt while the caller iterates can kill
            // characters and change the live collection.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == exclude || c.IsPlayer() || c.IsDead() || c.IsTamed() ||
                    c.m_faction == Character.Faction.Players) { continue; }
                // The target's own radius is added, so large creatures count once their edge is in
                // range, not only their centre.
                float reach = radius + c.GetRadius();
                if ((c.transform.position - pos).sqrMagnitude <= reach * reach) { yield return c; }
            }
        }
    }


    /// <summary>Light: a cast heal pulse also sears nearby foes with fire.</summary>
    [HarmonyPatch(typeof(FairyClassState), "CastHealPulse")]
    public static class ClassState_HealPulse_Subclass_Patch
    {
        private static readonly AccessTools.FieldRef<FairyClassState, bool> Spent =
            AccessTools.FieldRefAccess<FairyClassState, bool>("_healPulseSpent");

        private static void Prefix(FairyClassState __instance, out SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            __state = new SubclassHooks.Snapshot { Eitr = p != null ? p.GetEitr() : 0f, Flag = Spent(__instance) };
        }

        private static void Postfix(FairyClassState __instance, SubclassHooks.Snapshot __state)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null || !Subclass.Is(p, "Light")) { return; }
            bool cast = (!__state.Flag && Spent(__instance)) || p.GetEitr() < __state.Eitr - 0.01f;
            if (!cast) { return; }

            // Snapshot the list before dealing damage, since the fire hits can kill and change the
            // set of enemies.
            foreach (Character c in SubclassMechanics.EnemiesNear(p.transform.position, 10f, p).ToList())
            {
                SubclassMechanics.DealDamage(p, c, new HitData.DamageTypes { m_fire = 25f * SubclassMechanics.LevelScale(p) });
            }
            FairySpellFx.Nova(p.transform.position + Vector3.up, new Color(1f, 0.85f, 0.3f), 10f);
        }
    }


    // ------------------------------------------------------------------------
    // Casting (stamina, Eitr)
    // ------------------------------------------------------------------------

    /// <summary>Eitr discount and wild surges applied as part of the shared spell spend.</summary>
    [HarmonyPatch(typeof(FairyTraits), "TrySpend")]
    public static class FairyTraits_TrySpend_Subclass_Patch
    {
        private static void Prefix(FairyTraits __instance, ref float eitrCost)
        {
            Player p = __instance.GetComponent<Player>();
            if (p == null) { return; }

            if (Subclass.Is(p, "Land")) { eitrCost *= 0.7f; }   // Circle of the Land: -30%

        }

        private static void Postfix(FairyTraits __instance, bool __result, FairyAbility ability)
        {
            if (!__result) { return; }
            // Resolving through FairyTraits reaches the same GameObject; the surge runs only after
            // a spend that succeeded.
            Player p = __instance.GetComponent<FairyTraits>().GetComponent<Player>();
            if (p == null) { return; }

            if (Subclass.Is(p, "ChaosSorcery")) { WildMagic.MaybeSurge(p, ability); }
        }
    }

    /// <summary>
    /// Spell damage done through the race's projectile pipeline: Evocation / Siegesmith bonus,
    /// Draconic L6 fire.
    /// </summary>
    [HarmonyPatch(typeof(FairySpellProjectile), "Spawn")]
    public static class FairySpellProjectile_Spawn_Subclass_Patch
    {

        private static void Prefix(ref HitData.DamageTypes damage, Character attacker)
        {
            Player p = attacker as Player;
            if (p == null) { return; }
            string sub = Subclass.Get(p);
            if (sub == "Evocation" || sub == "Siegesmith") { SubclassMechanics.ScaleAll(ref damage, 1.25f); }
            else if (sub == "Draconic" && PlayerLevel.Level(p) >= 6) { damage.m_fire *= 1.25f; }
        }
    }

    /// <summary>Stamina discounts for Thief and for a raging Berserker.</summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_Subclass_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative stamina changes pass through, so discounts never act on refunds.
            if (v <= 0f) { return; }
            string sub = Subclass.Get(__instance);
            if (sub == "Thief") { v *= 0.85f; }
            else if (sub == "Berserker")
            {
                FairyClassState cs = __instance.GetComponent<FairyClassState>();
                if (cs != null && cs.RageActive) { v *= 0.8f; }
            }
        }
    }

    /// <summary>Draconic scales maximum HP with level.</summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Character_MaxHealth_Subclass_Patch
    {
        /// <summary>
        /// Adding 2 per level: a level 10 Draconic gains 20 max HP on top of food.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance == null) { return; }
            if (Subclass.Is(__instance, "Draconic")) { hp += 2f * PlayerLevel.Level(__instance); }
        }
    }

    /// <summary>Chaos Sorcery: passes each successfully cast spell on to the wild surge handling.</summary>
    public static class WildMagic
    {
        public static void MaybeSurge(Player p, FairyAbility spell)
        {
            FefWildSurge.AfterSpell(p, spell);
        }
    }
}
