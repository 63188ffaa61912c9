/*
 * Runs a scripted druid Wild Shape check as a chain of named steps, each a lambda handed to Step
 * that sets up state, acts and asserts with E. It turns the player into a level 6 druid of a given
 * circle and switches the turn budget on. After each shift or heal it reads FefTurnBudget.Local to
 * see whether the action or the bonus action was spent, and compares level 1 slot counts before
 * and after. Class, subclass, multiclass, level bonus and one stored custom data key are saved
 * before the first step and restored by the last. Each step depends on the shape and budget the
 * previous one left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Repair test 18 — Combat Wild Shape for the Circle of the Moon.
    ///
    /// Checked:
    ///
    /// - the Wild Shape key itself costs nothing
    /// - a Beast druid shifts by paying its BONUS action, and the action
    ///   is still there afterwards
    /// - Combat Wild Shape spends a level 1 slot and the bonus action and
    ///   heals 1d8 per slot level while shaped
    /// - with the bonus action ALREADY spent it heals nothing and spends
    ///   nothing
    /// - a Land druid still shifts by its ACTION, its keys spend no slot
    ///   while shaped, and it can no longer pick while its action is gone
    ///
    ///   Wear:  showfx v209
    /// </summary>
    public static class FefSelfTest209
    {
        /// <summary>
        /// A failed check throws with its message from inside the step action.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Resets the player to a single-class level 6 druid of the given circle. It is called
        /// again for the Land half, so that half starts from fresh slots too.
        /// </summary>
        static void Druid(Player p, string circle)
        {
            PlayerClass.Set(p, "Druid");
            FairyMulticlass.Set(p, null);
            PlayerLevel.SetLevel(p, 6);
            Subclass.Set(p, circle);
            FifthEd.LongRest(p);   // full slots, shape-slots restored
        }

        static WildShapeVisual Visual(Player p) { return p.GetComponent<WildShapeVisual>(); }
        static FairyClassState Cls(Player p) { return p.GetComponent<FairyClassState>(); }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Snapshots each listed key with null meaning absent, so cleanup can either remove the
            // key or write the value back.
            var cd = player.m_customData;
            var saved = new[] { "fef_5e" }.ToDictionary(k => k,
                k => cd.TryGetValue(k, out var s) ? s : null);
            string cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player), mc0 = FairyMulticlass.Get(player);
            // Only the level bonus is saved; cleanup restores it with SetBonus instead of undoing
            // the SetLevel used in setup.
            int bonus0 = PlayerLevel.Bonus(player);
            float hp0 = 0f;

            yield return Step.Invoke("v209 the Wild Shape key itself costs nothing", () =>
            {
                Druid(player, "Moon");
                // The picker key itself must be free; the shift's own cost is checked separately
                // through ShiftCost, which is Bonus for the Moon circle.
                E(FefTurnBudget.ClassKeyCost(player, "Druid", true) == FefTurnBudget.Cost.Free,
                    "the picker key costs something");
                E(FefCombatWildShape.ShiftCost(player) == FefTurnBudget.Cost.Bonus,
                    "a Beast druid's shift isn't a bonus action");
            }, 0.1f);

            yield return Step.Invoke("v209 a Beast druid shifts with its bonus action", () =>
            {
                // With the budget on, the pick spends from FefTurnBudget.Local; the check below
                // expects the action kept and the bonus gone.
                FefTurnBudget.SetLocal(player, "on");
                E(Cls(player).PickShape("wolf"), "the pick failed");
                var b = FefTurnBudget.Local;
                Log("  shaped " + FefCombatWildShape.Shaped(player) + ", actions " + b.Actions + ", bonus " + b.Bonus);
                E(FefCombatWildShape.Shaped(player), "not shaped");
                E(b.Actions == 1 && b.Bonus == 0, "the budget is " + b.Actions + " action(s), " + b.Bonus + " bonus");
            }, 1f);

            // The level 1 slot count before the heal, kept outside the lambda for the log and the
            // spend check.
            int slots1 = 0;
            yield return Step.Invoke("v209 Combat Wild Shape heals 1d8 per slot level as a bonus action", () =>
            {
                FefTurnBudget.SetLocal(player, "reset");   // the shift spent the bonus action
                // Drops health to 30% of max so the heal is not lost to a full health bar.
                player.SetHealth(player.GetMaxHealth() * 0.3f);
                hp0 = player.GetHealth();
                slots1 = FifthEd.SlotsLeft(player, 1);
                // Fires the druid class keys while shaped. The checks expect this to route to
                // Combat Wild Shape healing, which is recorded in LastSlot, LastDice and LastHeal.
                Cls(player).TriggerClassKeys("Druid", false, true);
                var b = FefTurnBudget.Local;
                Log("  slot " + FefCombatWildShape.LastSlot + ", dice " + FefCombatWildShape.LastDice
                    + ", heal " + FefCombatWildShape.LastHeal.ToString("0")
                    + ", health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0")
                    + ", level 1 slots " + slots1 + " -> " + FifthEd.SlotsLeft(player, 1)
                    + ", actions " + b.Actions + ", bonus " + b.Bonus);
                E(FefCombatWildShape.LastSlot == 1 && FifthEd.SlotsLeft(player, 1) == slots1 - 1,
                    "no level 1 slot spent");
                // One d8 for a level 1 slot, so the roll must lie between 1 and 8.
                E(FefCombatWildShape.LastDice >= 1 && FefCombatWildShape.LastDice <= 8,
                    "1d8 rolled " + FefCombatWildShape.LastDice);
                E(player.GetHealth() > hp0 + 0.5f, "no heal");
                E(b.Bonus == 0 && b.Actions == 1, "it didn't take the bonus action (or took the action)");
                E(FefCombatWildShape.Shaped(player), "the shape ended");
            }, 0.5f);

            yield return Step.Invoke("v209 no bonus action left: no second heal", () =>
            {
                int slots = FifthEd.SlotsLeft(player, 1);
                // The heal above spent the bonus action, so a direct Heal must refuse and leave
                // slots alone.
                E(!FefCombatWildShape.Heal(player), "it healed without a bonus action");
                E(FifthEd.SlotsLeft(player, 1) == slots, "a slot was spent anyway");
                // Ends the shape so the Land druid starts unshaped.
                Visual(player).Exit();
            }, 1f);

            yield return Step.Invoke("v209 a Land druid shifts with its action", () =>
            {
                Druid(player, "Land");
                E(FefCombatWildShape.ShiftCost(player) == FefTurnBudget.Cost.Action,
                    "a Land druid's shift isn't an action");
                // The budget is restored before the Land pick; afterwards the action is expected
                // spent and the bonus kept.
                FefTurnBudget.SetLocal(player, "reset");
                E(Cls(player).PickShape("wolf"), "the pick failed");
                var b = FefTurnBudget.Local;
                Log("  actions " + b.Actions + ", bonus " + b.Bonus);
                E(b.Actions == 0 && b.Bonus == 1, "the budget is " + b.Actions + " action(s), " + b.Bonus + " bonus");
                // The keys still work while shaped, just no heal.
                int slots = FifthEd.SlotsLeft(player, 1);
                // Same key call as the Moon heal, but for Land it must not spend a slot.
                Cls(player).TriggerClassKeys("Druid", false, true);
                E(FifthEd.SlotsLeft(player, 1) == slots, "a Land druid's second key spent a slot while shaped");
                Visual(player).Exit();
            }, 1f);

            yield return Step.Invoke("v209 no action left: the pick shifts nothing", () =>
            {
                // The Land shift used the action and the budget was not reset, so a second pick
                // must fail and leave the player unshaped.
                E(!Cls(player).PickShape("wolf"), "the pick worked with no action left");
                E(!FefCombatWildShape.Shaped(player), "shaped anyway");
            }, 0.5f);

            yield return Step.Invoke("v209 cleanup", () =>
            {
                // The budget is switched off first, and the shape is ended only if one is still
                // active.
                FefTurnBudget.SetLocal(player, "off");
                if (FefCombatWildShape.Shaped(player)) Visual(player).Exit();
                PlayerClass.Set(player, cls0);
                FairyMulticlass.Set(player, mc0);
                Subclass.Set(player, sub0);
                PlayerLevel.SetBonus(player, bonus0);
                // Keys that were absent at the start are removed; the others get their saved value
                // back.
                foreach (var kv in saved)
                    if (kv.Value == null) cd.Remove(kv.Key); else cd[kv.Key] = kv.Value;
                player.Heal(9999f, false);
            }, 1f);
        }
    }
}
