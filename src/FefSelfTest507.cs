/*
 * Checks a set of gameplay rules as a coroutine of named steps. It first tests pure formulas: the
 * staff Eitr cost and the summon multiplier curve. Then it runs live checks on the player: a
 * staff's attack cost, spawned summons and a tuned skeleton, a mass heal, the spell rotation, and
 * spell-card text. Objects spawned in the first three steps collect in one shared list, which is
 * emptied of live objects before the rotation step. Player state the steps change is restored
 * afterwards: the Eitr-casting mode (touched only when it was off and the server does not force
 * it), the Spellcasting level and the skipped-spell entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Round-2 feedback: the Dead Raiser Eitr cost scales to the mod pool, one
    /// Spellcasting stat lifts summon HP and damage (mod summons and staff
    /// skeletons), a mass heal reaches a hurt minion, a rotation skip leaves
    /// the wheel and persists, and a 6th-level card carries the Eitr line.
    /// </summary>
    public static class FefSelfTest507
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Returns the player's Spellcasting skill record itself; the summon step writes its
        /// m_level directly and restores it afterwards.
        /// </summary>
        private static Skills.Skill Sk(Player p)
        {
            return p.GetSkills().GetSkill(FefSpellcastingSkill.Type);
        }

        [FefScope("feedback2", "v507", Doc = "feedback round 2: Dead Raiser Eitr cost scales to the mod pool, one Spellcasting stat for summon HP/damage (mod summons and staff skeletons), mass heals reach minions, per-spell skip in rotation, Eitr rule line")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Filled by the spawning steps and walked once, after the mass-heal step.
            List<GameObject> created = new List<GameObject>();

            yield return Step("feedback2: Dead Raiser Eitr cost is 60% of the pool, capped at 100, at two pool sizes", delegate
            {
                // The expected values are 60% of the pool capped by the first argument: 0.6 × 55 =
                // 33, 0.6 × 90 = 54, and 0.6 × 400 = 240, which is capped to 100.
                E(Mathf.Abs(FefFeedback2.StaffEitrFor(100f, 55f) - 33f) < 0.01f, "pool 55 gave " + FefFeedback2.StaffEitrFor(100f, 55f));
                E(Mathf.Abs(FefFeedback2.StaffEitrFor(100f, 90f) - 54f) < 0.01f, "pool 90 gave " + FefFeedback2.StaffEitrFor(100f, 90f));
                E(Mathf.Abs(FefFeedback2.StaffEitrFor(100f, 400f) - 100f) < 0.01f, "pool 400 gave " + FefFeedback2.StaffEitrFor(100f, 400f));
                GameObject staffPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffSkeleton") : null;
                ItemDrop staffDrop = staffPrefab != null ? staffPrefab.GetComponent<ItemDrop>() : null;
                E(staffDrop != null, "no StaffSkeleton item");
                ItemDrop.ItemData staff = staffDrop.m_itemData.Clone();
                staff.m_dropPrefab = staffPrefab;
                E(FefFeedback2.IsDeadRaiser(staff), "staff not recognised, name " + staff.m_shared.m_name);
                // Eitr casting is switched on only if it was off and FefEitrCasting.Forced is
                // null; the same condition below switches it back, so a player who already used
                // Eitr, or a forced mode, is left alone.
                bool usesExisting = FefEitrCasting.Uses(player);
                if (!usesExisting && FefEitrCasting.Forced == null)
                    FefEitrCasting.SetNow(player, true);
                // This runs after the mode change and before GetMaxEitr is read below.
                player.UpdateFood(0f, true);
                if (FefEitrCasting.Uses(player))
                {
                    float poolMax = player.GetMaxEitr();
                    float cost = new Attack().GetAttackEitr(player, staff);
                    Log("  pool max " + poolMax + ", staff vanilla attackEitr " + staff.m_shared.m_attack.m_attackEitr + ", cost now " + cost);
                    // With no mod pool, the cost only has to stay positive; otherwise it must be
                    // positive, at most 60% of the maximum pool, and no more than the staff's own
                    // attackEitr.
                    if (FefEitrCasting.PoolMax(player) <= 0f)
                        E(cost > 0f, "non-caster cost " + cost + " should stay the vanilla cost");
                    else
                        E(cost > 0f && cost <= 0.6f * poolMax + 0.01f && cost <= staff.m_shared.m_attack.m_attackEitr + 0.01f, "cost " + cost + " not capped to 60% of " + poolMax);
                }
                else
                {
                    // Reached when the player still does not use Eitr after the attempt to switch
                    // it on.
                    Log("  slots forced by the server: only the pure rule checked");
                }
                if (!usesExisting && FefEitrCasting.Forced == null)
                    FefEitrCasting.SetNow(player, false);
                player.UpdateFood(0f, true);
            });

            yield return Step("feedback2: summon HP and damage scale from the Spellcasting skill (mod summon and staff skeleton), both raise it", delegate
            {
                E(FefSpellcastingSkill.Type != (Skills.SkillType)0, "no Spellcasting skill");
                // Worked curve: the multiplier stays 1 up to skill 10, is 1.4 at 50 and 1.9 at
                // 100, so going from skill 10 to 50 should scale both damage and health by 1.4 / 1
                // = 1.4.
                E(Mathf.Abs(FefFeedback2.SummonMult(0f) - 1f) < 0.001f
                    && Mathf.Abs(FefFeedback2.SummonMult(10f) - 1f) < 0.001f
                    && Mathf.Abs(FefFeedback2.SummonMult(50f) - 1.4f) < 0.001f
                    && Mathf.Abs(FefFeedback2.SummonMult(100f) - 1.9f) < 0.001f, "curve");
                Skills.Skill sk = Sk(player);
                // Only m_level is saved and restored here; the finally block puts it back even if
                // a check fails.
                float level = sk.m_level;
                try
                {
                    ZNetScene scene = ZNetScene.instance;
                    E(scene.GetPrefab("Boar") != null && scene.GetPrefab("Skeleton_Friendly") != null, "prefabs missing");
                    sk.m_level = 10f;
                    Character low = FefSummons.Spawn(player, "Boar", 1, "conjured", null, 60f, 1f)[0];
                    created.Add(low.gameObject);
                    sk.m_level = 50f;
                    Character high = FefSummons.Spawn(player, "Boar", 1, "conjured", null, 60f, 1f)[0];
                    created.Add(high.gameObject);
                    // Power and health multipliers are read from each summon's ZDO, falling back
                    // to 1 when the key is unset.
                    float lowPower = low.m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f);
                    float highPower = high.m_nview.GetZDO().GetFloat(FefSummons.PowerKey, 1f);
                    float lowHp = low.m_nview.GetZDO().GetFloat(FefSummons.HpMultKey, 1f);
                    float highHp = high.m_nview.GetZDO().GetFloat(FefSummons.HpMultKey, 1f);
                    Log("  skill 10: power " + lowPower + " hp x" + lowHp + "; skill 50: power " + highPower + " hp x" + highHp + "; max hp " + low.GetMaxHealth() + " -> " + high.GetMaxHealth());
                    E(Mathf.Abs(highPower / lowPower - 1.4f) < 0.01f, "damage ratio " + highPower / lowPower);
                    E(Mathf.Abs(highHp / lowHp - 1.4f) < 0.01f, "health multiplier ratio " + highHp / lowHp);
                    GameObject skelPrefab = scene.GetPrefab("Skeleton_Friendly");
                    GameObject skelGo = UnityEngine.Object.Instantiate(skelPrefab, player.transform.position + player.transform.forward * 4f, Quaternion.identity);
                    created.Add(skelGo);
                    Character skel = skelGo.GetComponent<Character>();
                    skel.SetTamed(true);
                    skelGo.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
                    ZDO skelZdo = skel.m_nview.GetZDO();
                    // The factor is preset to 1.07 so a pass proves TuneSkeleton overwrote it;
                    // with the skill still at 50 the expected factor is SummonMult(50), which is
                    // 1.4.
                    skelZdo.Set(ZDOVars.s_randomSkillFactor, 1.07f);
                    // Level plus accumulator is compared before and after, so any skill gain
                    // counts, even if it does not reach a new level.
                    float before = sk.m_level + sk.m_accumulator;
                    E(FefFeedback2.TuneSkeleton(skel, player), "skeleton not tuned");
                    float factor = skelZdo.GetFloat(ZDOVars.s_randomSkillFactor, 0f);
                    Log("  skeleton factor " + factor + " (Blood Magic would have given 1.07), skill gain " + (sk.m_level + sk.m_accumulator - before));
                    E(Mathf.Abs(factor - 1.4f) < 0.001f, "skeleton damage factor " + factor);
                    E(sk.m_level + sk.m_accumulator > before, "skeleton cast did not raise Spellcasting");
                    // A second TuneSkeleton call on the same skeleton must return false.
                    E(!FefFeedback2.TuneSkeleton(skel, player), "a skeleton was tuned twice");
                }
                finally
                {
                    sk.m_level = level;
                }
            });

            yield return Step("feedback2: Mass Healing Word heals a damaged summon", delegate
            {
                FairyTraits traits = player.GetComponent<FairyTraits>();
                E(traits != null, "no FairyTraits");
                Character boar = FefSummons.Spawn(player, "Boar", 1, "conjured", null, 60f, 1f)[0];
                created.Add(boar.gameObject);
                // Health is set to a quarter of the maximum, but never below 1.
                boar.SetHealth(Mathf.Max(1f, boar.GetMaxHealth() * 0.25f));
                float before = boar.GetHealth();
                E(FefFeedback2.AnyMinionHurt(player, 20f), "hurt summon not noticed");
                traits.DebugCast(FairyAbility.MassHealingWord);
                Log("  summon health " + before + " -> " + boar.GetHealth() + " of " + boar.GetMaxHealth());
                // More than 1 HP must be gained, so that rounding or regeneration is not taken for
                // a heal.
                E(boar.GetHealth() > before + 1f, "summon not healed");
            });

            // The null check skips objects that have already been destroyed, since Unity makes
            // destroyed objects compare equal to null.
            foreach (GameObject go in created)
                if (go != null) UnityEngine.Object.Destroy(go);

            yield return Step("feedback2: a skipped spell leaves the rotation, stays castable and persisted", delegate
            {
                FairyTraits traits = player.GetComponent<FairyTraits>();
                List<FairySpellDef> known = traits.PickerSpellsForTest();
                E(known.Count >= 3, "fewer than 3 known spells: " + known.Count);
                // The rotation is driven from index 0, so one step lands on the second known
                // spell; skipping it should make the same step land on the third.
                FairyAbility second = known[1].Id;
                FairyAbility third = known[2].Id;
                E(!FefFeedback2.Skipped(player, second), "default is not 'not skipped'");
                try
                {
                    // The index is reset before each CycleOnceForTest call, so both calls start
                    // from the same place.
                    traits.SetCycleIndexForTest(0);
                    E(traits.CycleOnceForTest() == second, "rotation did not step to the second spell");
                    FefFeedback2.SetSkipped(player, second, true);
                    traits.SetCycleIndexForTest(0);
                    E(traits.CycleOnceForTest() == third, "skipped spell still in the rotation");
                    // Skipping removes a spell from the rotation only; the spell must still appear
                    // in the picker and in the hotbar list.
                    E(traits.PickerSpellsForTest().Any(delegate(FairySpellDef d) { return d.Id == second; }), "skipped spell left the picker");
                    E(traits.HotbarKnownSpells().Any(delegate(FairySpellDef d) { return d.Id == second; }), "skipped spell left the hotbar list");
                    // Skipped spells are kept in custom data as a comma-separated list of the
                    // FairyAbility integer values, hence the Split and int comparison below.
                    string stored = CD.Get(player, "fef_skipspells", "");
                    Log("  custom data fef_skipspells = " + stored);
                    E(stored.Split(',').Contains(((int)second).ToString()), "not stored in the custom data");
                    E(FefFeedback2.SkippedSet(player).Contains(second), "stored value not read back");
                }
                finally
                {
                    // The unskip runs in finally so a failed check does not leave the spell
                    // skipped; the line after the block then confirms the unskip took effect.
                    FefFeedback2.SetSkipped(player, second, false);
                }
                E(!FefFeedback2.Skipped(player, second), "unskip did not stick");
            });

            yield return Step("feedback2: a 6th-level spell card carries the Eitr rule line", delegate
            {
                bool usesExisting = FefEitrCasting.Uses(player);
                if (!usesExisting && FefEitrCasting.Forced == null)
                    FefEitrCasting.SetNow(player, true);
                try
                {
                    // The first spell of level 6 or higher and the first level-1 spell serve as
                    // the positive and negative cases.
                    FairySpellDef hi = FairySpellDefs.All.FirstOrDefault(delegate(FairySpellDef d) { return SpellAccess.SpellLevel(d.Id) >= 6; });
                    FairySpellDef lo = FairySpellDefs.All.FirstOrDefault(delegate(FairySpellDef d) { return SpellAccess.SpellLevel(d.Id) == 1; });
                    E(hi != null && lo != null, "no 6th / 1st level spell def");
                    // The rule text is checked whether or not Eitr is in use; only the card checks
                    // depend on the mode.
                    string line = FefFeedback2.EitrRuleLine();
                    E(line.Contains("6th level") && line.Contains("once per long rest"), "line text: " + line);
                    if (!FifthEd.UsesEitr(player))
                    {
                        Log("  slots forced by the server: card line not shown (no Eitr)");
                        // This early return still passes through the finally block, so the Eitr
                        // mode is restored.
                        return;
                    }
                    string hiCard = FifthEd.SpellCostText("x", hi.Id);
                    string loCard = FifthEd.SpellCostText("x", lo.Id);
                    E(hiCard.Contains("once per long rest"), "6th-level card lacks the line: " + hiCard);
                    E(!loCard.Contains("once per long rest"), "1st-level card has the line");
                }
                finally
                {
                    if (!usesExisting && FefEitrCasting.Forced == null)
                        FefEitrCasting.SetNow(player, false);
                }
            });
        }
    }
}
