/*
 * Applies subclass effects through Harmony hooks on the game and on the fairy class code. The
 * damage hook changes outgoing hits for a player attacker and incoming hits for a player victim.
 * Its postfix handles kill heals and a low-health escape. Bardic Inspiration and Arcane Ward casts
 * are detected by comparing state before and after the call. Heals are boosted only inside a heal
 * scope, which a depth counter opens around a set of cast methods; the Heal prefix reads that
 * scope. Sap timers are kept in a static table shared between the bardic hook and the victim path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_Subclass_Patch
    {
        /// <summary>
        /// Every player gets the state component as soon as it wakes, before any subclass hook
        /// reads it.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FairySubclassState>() == null)
                __instance.gameObject.AddComponent<FairySubclassState>();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
    public static class Character_Damage_Subclass_Patch
    {
        /// Modify the outgoing hit before vanilla resolves it.
        static void Prefix(Character __instance, ref HitData hit)
        {
            // Errors are caught and logged, so a failing subclass effect does not stop the game's
            // own damage handling.
            try
            {
                if (hit == null) return;
                var attacker = hit.GetAttacker() as Player;
                // Self-inflicted hits are excluded from attacker bonuses.
                if (attacker != null && attacker != __instance) Attacker(attacker, __instance, hit);
                var victim = __instance as Player;
                if (victim != null) Victim(victim, hit);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Subclass damage hook: " + e.Message); }
        }

        /// Things we have to read after the hit lands.
        static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                var attacker = hit.GetAttacker() as Player;
                // Fiend: when the local player's hit leaves a non-player at zero health or less,
                // the attacker heals 10 × LevelScale, which is 16 at level 11.
                if (attacker != null && attacker == Player.m_localPlayer && !__instance.IsPlayer() &&
                    __instance.GetHealth() <= 0f && Subclass.Is(attacker, "Fiend"))
                    attacker.Heal(10f * SubclassMechanics.LevelScale(attacker));

                var victim = __instance as Player;
                // Fey Patron rung 6: a surviving local player below 30% health triggers Misty
                // Escape, at most once every 60 seconds.
                if (victim != null && victim == Player.m_localPlayer && FefSubclassLadder.At(victim, "FeyPatron", 6) &&
                    !victim.IsDead() && victim.GetHealthPercentage() < 0.30f)
                {
                    var st = SubclassMechanics.State(victim);
                    if (Time.time >= st.MistyEscapeReadyAt)
                    {
                        // The cooldown is set before the escape is called, so it holds even if the
                        // call fails.
                        st.MistyEscapeReadyAt = Time.time + 60f;
                        victim.GetComponent<FairyTraits>()?.SubclassMistyEscape();
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Subclass damage postfix: " + e.Message); }
        }

        static void Attacker(Player p, Character target, HitData hit)
        {
            // Each active subclass applies in turn, so multipliers from several subclasses
            // multiply together.
            foreach (var sub in Subclass.All(p)) AttackerOne(p, target, hit, sub);
        }

        static void AttackerOne(Player p, Character target, HitData hit, string sub)
        {
            if (sub == null) return;
            var cs = p.GetComponent<FairyClassState>();
            var st = SubclassMechanics.State(p);
            bool weapon = SubclassMechanics.IsWeaponHit(hit);
            float lvl = SubclassMechanics.LevelScale(p);

            switch (sub)
            {
                case "Berserker":
                    if (cs != null && cs.RageActive) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.15f);
                    break;
                case "Fervent":
                    // HashSet.Add returns false for a target already hit, so the spirit bonus of 8
                    // × LevelScale lands only on the first hit per target each rage.
                    if (cs != null && cs.RageActive && st.ZealotHitThisRage.Add(target))
                        hit.m_damage.m_spirit += 8f * lvl;
                    break;
                case "Moon":
                    var ws = p.GetComponent<WildShapeVisual>();
                    if (ws != null && ws.Active) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.20f);
                    break;
                case "OpenHand":
                    if (hit.m_skill == Skills.SkillType.Unarmed) hit.m_pushForce += 30f;
                    break;
                case "Hunter":
                    // Below 99.9% health counts as wounded, which leaves room for float rounding
                    // at full health.
                    if (target.GetHealthPercentage() < 0.999f) hit.m_damage.m_pierce += 8f * lvl;
                    break;
                case "NightWarden":
                    // NightWarden's opener is the mirror case of Hunter: targets at full health
                    // take 1.5 times damage.
                    if (target.GetHealthPercentage() >= 0.999f) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.5f);
                    break;
                case "Assassin":
                    var ai = target.GetBaseAI();
                    // Targets without AI never get the Assassin bonus.
                    if (ai != null && !ai.IsAlerted()) SubclassMechanics.ScaleAll(ref hit.m_damage, 1.6f);
                    break;
                case "ForgeWarden":
                    if (weapon)
                    {
                        // The flat 5 lightning is added after scaling, so it is not multiplied. A
                        // hit of 100 slash becomes 115 slash plus 5 lightning.
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 1.15f);
                        hit.m_damage.m_lightning += 5f;
                    }
                    break;
            }
        }

        static void Victim(Player p, HitData hit)
        {
            // Sapped enemies deal less.
            var atk = hit.GetAttacker();
            // The sap reduction applies before the subclass effects, so it stacks with them. With
            // Moon's wild shape, 100 damage becomes 49.
            if (atk != null && !atk.IsPlayer() && SubclassHooks.IsSapped(atk))
                SubclassMechanics.ScaleAll(ref hit.m_damage, 0.7f);

            foreach (var sub in Subclass.All(p)) VictimOne(p, hit, sub);
        }

        static void VictimOne(Player p, HitData hit, string sub)
        {
            if (sub == null) return;
            var atk = hit.GetAttacker();
            var cs = p.GetComponent<FairyClassState>();

            switch (sub)
            {
                case "BearSpirit":
                    if (cs != null && cs.RageActive) SubclassMechanics.ScaleElemental(ref hit.m_damage, 0.5f);
                    break;
                case "Ancients":
                    // Ancients only resists elemental damage once the ladder reaches rung 7.
                    if (FefSubclassLadder.At(p, "Ancients", 7)) SubclassMechanics.ScaleElemental(ref hit.m_damage, 0.75f);
                    break;
                case "Moon":
                    var ws = p.GetComponent<WildShapeVisual>();
                    if (ws != null && ws.Active) SubclassMechanics.ScaleAll(ref hit.m_damage, 0.7f);
                    break;
                case "Tempest":
                    var st = SubclassMechanics.State(p);
                    // Tempest strikes back only at non-player attackers within 5 meters, with a
                    // 2-second cooldown.
                    if (atk != null && !atk.IsPlayer() && Time.time >= st.StormReadyAt &&
                        Vector3.Distance(atk.transform.position, p.transform.position) <= 5f)
                    {
                        st.StormReadyAt = Time.time + 2f;
                        // The retaliation deals 12 × LevelScale lightning to the attacker, which
                        // is about 19.2 at level 11.
                        SubclassMechanics.DealDamage(p, atk, new HitData.DamageTypes { m_lightning = 12f * SubclassMechanics.LevelScale(p) });
                    }
                    break;
            }
        }
    }

    public static class SubclassHooks
    {
        /// <summary>
        /// Maps each character to the Time.time when its sap ends; expired entries stay until
        /// pruning.
        /// </summary>
        static readonly Dictionary<Character, float> s_sapped = new Dictionary<Character, float>();
        public static bool IsSapped(Character c) => c != null && s_sapped.TryGetValue(c, out var until) && Time.time < until;

        public static void Sap(Character c, float seconds)
        {
            if (c == null) return;
            s_sapped[c] = Time.time + seconds;
            // Pruning runs only above 64 entries. It removes expired entries and characters Unity
            // reports as destroyed.
            if (s_sapped.Count > 64)
                foreach (var k in s_sapped.Where(kv => kv.Key == null || Time.time >= kv.Value).Select(kv => kv.Key).ToList()) s_sapped.Remove(k);
        }

        /// <summary>
        /// Carries state from a prefix to its postfix through Harmony's __state parameter.
        /// </summary>
        public struct Snapshot { public float Eitr; public bool Flag; }
    }

    [HarmonyPatch(typeof(FairyClassState), "CastBardicInspiration")]
    public static class ClassState_Bardic_Subclass_Patch
    {
        static readonly AccessTools.FieldRef<FairyClassState, bool> Spent =
            AccessTools.FieldRefAccess<FairyClassState, bool>("_bardicSpent");

        static void Prefix(FairyClassState __instance, out SubclassHooks.Snapshot __state)
        {
            var p = __instance.GetComponent<Player>();
            // Records eitr and the spent flag before the cast runs, so the postfix can see whether
            // anything changed.
            __state = new SubclassHooks.Snapshot { Eitr = p != null ? p.GetEitr() : 0f, Flag = Spent(__instance) };
        }

        static void Postfix(FairyClassState __instance, SubclassHooks.Snapshot __state)
        {
            var p = __instance.GetComponent<Player>();
            if (p == null) return;
            // A cast counts if the spent flag turned on or eitr fell by more than 0.01; either
            // sign is enough.
            bool cast = (!__state.Flag && Spent(__instance)) || p.GetEitr() < __state.Eitr - 0.01f;
            if (!cast) return;

            if (Subclass.Is(p, "Lore"))
            {
                int n = 0;
                // Lore: every enemy within 10 meters is sapped for 10 seconds, which cuts their
                // damage to the sapped player to 70%.
                foreach (var c in SubclassMechanics.EnemiesNear(p.transform.position, 10f, p))
                {
                    SubclassHooks.Sap(c, 10f);
                    n++;
                }
                if (n > 0)
                    p.Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L("Cutting Words saps " + n + " foe" + (n == 1 ? "" : "s") + "."), 0, null, false);
            }
        }
    }

    [HarmonyPatch(typeof(FairyClassState), "ActivateArcaneWard")]
    public static class ClassState_Ward_Subclass_Patch
    {
        static void Prefix(FairyClassState __instance, out float __state)
        {
            __state = __instance.WardPoints;
        }

        static void Postfix(FairyClassState __instance, float __state)
        {
            var p = __instance.GetComponent<Player>();
            if (p == null || !Subclass.Is(p, "Abjuration")) return;
            // Only a ward raised from zero is doubled, so a ward of 40 becomes 80. Topping up an
            // existing ward is not doubled.
            if (__state <= 0f && __instance.WardPoints > 0f)
                Traverse.Create(__instance).Property("WardPoints").SetValue(__instance.WardPoints * 2f);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    public static class Character_Heal_Subclass_Patch
    {
        static void Prefix(Character __instance, ref float __0, bool __1)
        {
            // Only positive heals with the second argument true, made inside an open heal scope,
            // are changed.
            if (!__1 || __0 <= 0f || FairySubclassHealScope.Depth <= 0) return;
            var caster = FairySubclassHealScope.Caster;
            if (caster == null) return;
            if (Subclass.Is(caster, "Life") || FefSubclassLadder.At(caster, "Alchemist", 5))
                __0 *= 1.5f;
            __0 = FefSubclassLadder.OnCastHeal(caster, __instance, __0);
        }
    }

    [HarmonyPatch]
    public static class HealScope_Patches
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Missing methods are skipped, so the patch applies only to the casts that exist.
            foreach (var name in new[] { "CastHealPulse", "CastBardicInspiration", "CastLayOnHands", "CastSecondWind" })
            {
                var m = AccessTools.Method(typeof(FairyClassState), name);
                if (m != null) yield return m;
            }
            foreach (var name in new[] { "CastCureWounds", "CastHealingWord", "CastMassHealingWord", "CastMassCureWounds", "CastHealSpell" })
            {
                var m = AccessTools.Method(typeof(FairyTraits), name);
                if (m != null) yield return m;
            }
        }

        static void Prefix(MonoBehaviour __instance, MethodBase __originalMethod)
        {
            // The depth counter lets casts nest. Each prefix sets the caster, and the scope stays
            // open until the outermost cast ends.
            FairySubclassHealScope.Depth++;
            FairySubclassHealScope.Caster = __instance != null ? __instance.GetComponent<Player>() : null;
            FairySubclassHealScope.FromHandOfHealing = __originalMethod != null && __originalMethod.Name == "CastHandOfHealing";
        }

        /// <summary>
        /// A finalizer runs even when the cast throws, so the scope cannot stay open. The Max clamp
        /// stops the depth from going below zero.
        /// </summary>
        static void Finalizer()
        {
            FairySubclassHealScope.Depth = Math.Max(0, FairySubclassHealScope.Depth - 1);
            if (FairySubclassHealScope.Depth == 0)
            {
                FairySubclassHealScope.Caster = null;
                FairySubclassHealScope.FromHandOfHealing = false;
            }
        }
    }

    public class SummonOption
    {
        public string Prefab, Name, Cr, Kind, Trophy;
        public float CrV;
        /// <summary>
        /// Size is the first word of Kind, so "Large beast" gives "Large". An empty Kind gives
        /// "Medium".
        /// </summary>
        public string Size => string.IsNullOrEmpty(Kind) ? "Medium" : Kind.Split(' ')[0];
    }
}
