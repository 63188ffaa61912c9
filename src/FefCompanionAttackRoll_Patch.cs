/*
 * Runs before Character.RPC_Damage on the owning client and turns a hit between a non-brawler
 * hireling and a non-friendly, non-player character into a d20 attack roll. The prefix filters the
 * hit, then sends it to MonsterOnCompanion or CompanionOnMonster depending on which side carries
 * the FefHireling component. Each roll sums conditions into a signed advantage count and rolls
 * against AC. It then scales hit.m_damage in place, so the hit always lands at some strength.
 * LastLine, Rolls, RangedInMelee and LastDisadvantage are static results each roll leaves for
 * other code to read.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ----- Attack rolls between allies and monsters -----
    // A monster's hit on an ally, or an ally's hit on a monster, rolls a d20
    // against armor class, with advantage or disadvantage from conditions. A
    // critical hit scales the damage up, a miss scales it down; only the damage
    // scale changes.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefCompanionAttackRoll_Patch
    {
        /// <summary>
        /// Each roll overwrites LastLine, while Rolls and RangedInMelee only ever count up.
        /// </summary>
        public static string LastLine = "";
        public static int Rolls;
        public static int RangedInMelee;
        public static bool LastDisadvantage;

        static void Prefix(Character __instance, HitData hit)
        {
            // Players are never rolled for as targets, and neither are dead bodies.
            if (hit == null || __instance == null || __instance is Player || __instance.IsDead()) return;
            // Only the ZNetView owner rolls, so the damage is scaled on one client and not once
            // per client.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.Undefined
                && hit.m_hitType != HitData.HitType.PlayerHit) return;
            // A missing config entry leaves rolls on; only an explicit false turns them off.
            if (FefArmor.MonsterAttackRolls != null && !FefArmor.MonsterAttackRolls.Value) return;
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == __instance || attacker is Player) return;
                FefHireling body = __instance.GetComponent<FefHireling>();
                FefHireling attackerBody = attacker.GetComponent<FefHireling>();
                // Exactly one side must be a hireling, so hireling-on-hireling and
                // monster-on-monster hits pass through unchanged.
                if (body != null && !body.IsBrawler && attackerBody == null && !FefCombat.IsFriendly(attacker))
                    MonsterOnCompanion(body, attacker, hit);
                else if (attackerBody != null && !attackerBody.IsBrawler && body == null && !FefCombat.IsFriendly(__instance))
                    CompanionOnMonster(attackerBody, __instance, hit);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("fef companion attack roll: " + ex.Message); }
        }

        // a hit on an ally that is already down gets no roll
        static void MonsterOnCompanion(FefHireling h, Character attacker, HitData hit)
        {
            if (h.Downed) return;
            // Advantage adds 1 and disadvantage subtracts 1, but only the sign reaches RollD20.
            // Two disadvantages and one advantage give -1 and still roll with disadvantage, while
            // any mix that cancels to 0 rolls a single die.
            int adv = 0;
            FefBudget hb = FefTurnBudget.Of(h.Hum);
            if ((hb != null && hb.Dodging) || FefTbAllies.IsDodging(h)) adv--;
            if (FefSidekick.Guards(h.Hum)) adv--;
            if (FefCond.Has(h.Hum, Cond.Prone) && !hit.m_ranged) adv++;
            if (FefCond.Has(attacker, Cond.Blinded) || FefCond.Has(attacker, Cond.Frightened)
                || FefCond.Has(attacker, Cond.Poisoned)) adv--;
            if (FefCond.Has(h.Hum, Cond.Restrained)) adv++;
            if (FefCond.Has(h.Hum, Cond.Prone) && hit.m_ranged) adv--;
            if (FefCond.Has(attacker, Cond.Prone) || FefCond.Has(attacker, Cond.Restrained)) adv--;
            if (hit.m_ranged && FefArmor.FoeAdjacent(attacker)) adv--;
            // r is the die that counts and r2 the other one, which appears in LastLine only when
            // adv is not zero.
            int r = FifthEdCombat.RollD20(Math.Sign(adv), out var r2);
            int mod = FefArmor.MonsterAttackBonus(attacker);
            int ac = h.AC;
            int total = r + mod;
            string who = FefCreatures.Of(attacker)?.Name ?? attacker.GetHoverName();
            LastLine = who + " attacks " + h.Name + ": d20 " + r
                + (adv != 0 ? "/" + r2 : "") + FifthEd.Signed(mod) + " = " + total
                + " vs AC " + ac;
            Rolls++;
            // A natural 20 crits whatever the total. A natural 1 or a total below AC does not
            // cancel the hit; it only scales the damage, by 0.6 when the config entry is missing.
            if (r == 20) { hit.m_damage.Modify(FefArmor.MonsterCritMultiplier != null ? FefArmor.MonsterCritMultiplier.Value : 1.5f); LastLine += " - critical hit"; }
            else if (r == 1 || total < ac) { hit.m_damage.Modify(FefArmor.GlancingDamage != null ? FefArmor.GlancingDamage.Value : 0.6f); LastLine += " - miss (glancing)"; }
            else LastLine += " - hit";
            // The line goes to the combat log only while the ally is in a turn-based fight.
            if (FefRoundHeal.InTbFight(h.Hum)) FefCombatLog.Local("roll", LastLine);
        }

        static void CompanionOnMonster(FefHireling h, Character target, HitData hit)
        {
            int[] s = FefHire.Scores(h.Race, h.Class);
            int pb = FifthEd.ProficiencyBonus(h.Level);
            bool cast = hit.m_skill == Skills.SkillType.ElementalMagic;
            // Spells use the casting modifier floored at 0, and ranged, bow and crossbow hits use
            // the modifier of s[1]. Other melee uses s[0], and knives take the better of s[0] and
            // s[1].
            int ability = cast
                ? Mathf.Max(0, FefHire.CastingMod(h.Race, h.Class))
                : (hit.m_ranged || hit.m_skill == Skills.SkillType.Bows
                    || hit.m_skill == Skills.SkillType.Crossbows)
                    ? FefHire.Mod(s[1])
                    : Mathf.Max(FefHire.Mod(s[0]), hit.m_skill == Skills.SkillType.Knives
                        ? FefHire.Mod(s[1]) : -5);
            int adv = 0;
            BaseAI ai = target.GetComponent<BaseAI>();
            // A target whose AI is not yet alerted gives advantage.
            if (ai != null && !ai.IsAlerted()) adv++;
            if (FefCond.Has(target, Cond.Prone) && !hit.m_ranged) adv++;
            // incapacitated: Paralyzed/Unconscious/Restrained; stagger is its own flag
            if (FefCond.Has(target, Cond.Paralyzed) || FefCond.Has(target, Cond.Unconscious)
                || FefCond.Has(target, Cond.Restrained) || target.IsStaggering()) adv++;
            if (FefCond.Has(h.Hum, Cond.Blinded) || FefCond.Has(h.Hum, Cond.Prone)
                || FefCond.Has(h.Hum, Cond.Poisoned)) adv--;
            if (FefCond.Has(target, Cond.Prone) && hit.m_ranged) adv--;
            if (FefCond.Has(h.Hum, Cond.Frightened) || FefCond.Has(h.Hum, Cond.Restrained)) adv--;
            // a ranged shot or spell with a hostile right beside them is a disadvantaged roll
            if ((hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows
                 || (cast && h.Class != "Cleric" && h.Class != "Bard"))
                && FefTbAllies.HostileAdjacent(h.Hum)) { adv--; RangedInMelee++; }
            int r = FifthEdCombat.RollD20(Math.Sign(adv), out var r2);
            // This is set from the net count, so a disadvantage that an advantage cancelled reads
            // false.
            LastDisadvantage = adv < 0;
            int mod = pb + ability + FefSidekick.AttackBonus(h);
            int ac = FifthEdCombat.ArmorClass(target);
            int total = r + mod;
            LastLine = h.Name + " attacks " + (FefCreatures.Of(target)?.Name ?? target.GetHoverName()) + ": d20 "
                + r + (adv != 0 ? "/" + r2 : "") + FifthEd.Signed(mod) + " = " + total + " vs AC " + ac;
            Rolls++;
            // A level 3+ Champion Fighter, or a hireling for which ImprovedCritical is true, crits
            // on 19 or 20. A 19 then doubles damage even if the total is below AC.
            int crit = h.Class == "Fighter" && h.Level >= 3 && h.Sub == "Champion"
                       || FefSidekick.ImprovedCritical(h) ? 19 : 20;
            if (r >= crit)
            {
                hit.m_damage.Modify(2f);
                LastLine += " - critical hit";
            }
            else if (r == 1 || total < ac)
            {
                // A companion's miss halves the damage, harsher than the monster side's
                // configurable glance.
                hit.m_damage.Modify(0.5f);
                LastLine += " - glancing blow (half damage)";
            }
            else LastLine += " - hit";
            // Unlike the monster side, this checks the target's fight, not the ally's.
            if (FefRoundHeal.InTbFight(target)) FefCombatLog.Local("roll", LastLine);
        }
    }
}
