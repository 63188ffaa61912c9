using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// v209 self-test: Combat Wild Shape. Three parts: the picker key's own cost (nothing) and the
    /// shift's cost per the 2024 tables (bonus for a Beast druid, an Action for a Land one); Combat
    /// Wild Shape (bonus action, 1d8 per level of a free slot); and the fallback when the bonus
    /// action is already spent (an ordinary key cast for the spell).
    public static class FefSelfTest209
    {
        /// <summary>
        /// Throws with `what` as the message when a check fails.
        /// </summary>
        static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Exposes the step sequence as an IEnumerator for a coroutine.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var w in Steps(player, Step, Log)) yield return w;
        }

        /// A level 6 druid of the given circle, without a multiclass, after a long rest.
        static void Druid(Player p, string circle)
        {
            PlayerClass.Set(p, "Druid");
            FairyMulticlass.Set(p, null);
            PlayerLevel.SetLevel(p, 6);
            Subclass.Set(p, circle);
            // The long rest comes last, so it refills what a level 6 druid of this circle has.
            FifthEd.LongRest(p);
        }

        static WildShapeVisual Visual(Player p) => p.GetComponent<WildShapeVisual>();
        static FairyClassState Cls(Player p) => p.GetComponent<FairyClassState>();

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var cd = player.m_customData;
            string[] keys = { "fef_5e" };
            // A null value marks a key that was absent, so cleanup removes it instead of writing
            // it back.
            var saved = keys.ToDictionary(k => k, k => cd.TryGetValue(k, out var v) ? v : null);
            string cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player),
                   mc0 = FairyMulticlass.Get(player);
            // Only the level bonus is saved; cleanup restores the bonus, not the level.
            int bonus0 = PlayerLevel.Bonus(player);
            float hp0 = 0f;

            // --- the picker key itself: free
            yield return Step.Invoke("v209 the Wild Shape key itself costs nothing", () =>
            {
                Druid(player, "Moon");
                // The picker key itself is free. The cost belongs to the shift, which depends on
                // the circle.
                E(FefTurnBudget.ClassKeyCost(player, "Druid", true) == FefTurnBudget.Cost.Free,
                    "the picker key costs something");
                E(FefCombatWildShape.ShiftCost(player) == FefTurnBudget.Cost.Bonus,
                    "a Beast druid's shift isn't a bonus action");
            }, 0.1f);

            // --- shifting ---
            yield return Step.Invoke("v209 a Beast druid shifts with its bonus action", () =>
            {
                // Turns the turn budget on, so costs are actually charged.
                FefTurnBudget.SetLocal(player, "on");
                E(Cls(player).PickShape("wolf"), "the pick failed");
                var b = FefTurnBudget.Local;
                Log("  shaped " + FefCombatWildShape.Shaped(player) + ", actions " + b.Actions +
                    ", bonus " + b.Bonus);
                E(FefCombatWildShape.Shaped(player), "not shaped");
                E(b.Actions == 1 && b.Bonus == 0, "the budget is " + b.Actions + " action(s), " +
                    b.Bonus + " bonus");   // the action stays; the bonus is gone
            }, 1f);

            // --- Combat Wild Shape: 1d8 per level of a free slot, as the bonus action (v209) ---
            int slots1 = 0;
            yield return Step.Invoke("v209 Combat Wild Shape heals 1d8 per slot level as a bonus action", () =>
            {
                // A reset gives one action and one bonus action. The checks below count against
                // that.
                FefTurnBudget.SetLocal(player, "reset");
                player.AddStamina(9999f);
                // At 30% health there is room for the whole 1d8 heal to show.
                player.SetHealth(player.GetMaxHealth() * 0.3f);
                hp0 = player.GetHealth();
                // Level 1 slots are counted first; one fewer is expected afterwards.
                slots1 = FifthEd.SlotsLeft(player, 1);
                Cls(player).TriggerClassKeys("Druid", false, true);   // second key = Combat Wild Shape
                var b = FefTurnBudget.Local;
                Log("  slot " + FefCombatWildShape.LastSlot + ", dice " + FefCombatWildShape.LastDice +
                    ", heal " + FefCombatWildShape.LastHeal.ToString("0") + ", health " + hp0.ToString("0") +
                    " -> " + player.GetHealth().ToString("0") + ", level 1 slots " + slots1 + " -> " +
                    FifthEd.SlotsLeft(player, 1) + ", actions " + b.Actions + ", bonus " + b.Bonus +
                    "; stamina " + player.GetStamina().ToString("0") + ", tired " +
                    FefAbilityStamina.LastBlocked + " (" + FefAbilityStamina.LastKey + "), downed-lock " +
                    FefDownedLock.LastBlocked);
                E(FefCombatWildShape.LastSlot == 1 && FifthEd.SlotsLeft(player, 1) == slots1 - 1,
                    "no level 1 slot spent");
                E(FefCombatWildShape.LastDice >= 1 && FefCombatWildShape.LastDice <= 8,
                    "1d8 rolled " + FefCombatWildShape.LastDice);
                E(player.GetHealth() > hp0 + 0.5f, "no heal");
                // The heal takes the bonus action and the shape stays
                E(b.Bonus == 0 && b.Actions == 1, "it didn't take the bonus action (or took the action)");
                E(FefCombatWildShape.Shaped(player), "the shape ended");
            }, 0.5f);
            yield return Step.Invoke("v209 no bonus action left: no second heal", () =>
            {
                int before = FifthEd.SlotsLeft(player, 1);
                // The bonus action was spent in the previous step, so Heal must refuse and keep
                // the slot.
                E(!FefCombatWildShape.Heal(player), "it healed without a bonus action");
                E(FifthEd.SlotsLeft(player, 1) == before, "a slot was spent anyway");
                Visual(player).Exit();   // back to own shape
            }, 1f);

            // --- the Land druid shifts with an ACTION (2024 tables) ---
            yield return Step.Invoke("v209 a Land druid shifts with its action", () =>
            {
                // Druid also takes a long rest, so slots are full again for the Land checks.
                Druid(player, "Land");
                E(FefCombatWildShape.ShiftCost(player) == FefTurnBudget.Cost.Action,
                    "a Land druid's shift isn't an action");
                // A fresh budget, so the action is there to spend on the shift.
                FefTurnBudget.SetLocal(player, "reset");
                E(Cls(player).PickShape("wolf"), "the pick failed");
                var b = FefTurnBudget.Local;
                Log("  actions " + b.Actions + ", bonus " + b.Bonus);
                E(b.Actions == 0 && b.Bonus == 1, "the budget is " + b.Actions + " action(s), " +
                    b.Bonus + " bonus");
                // ...so its key while shaped (the spell) is NOT the heal: no slot spent
                int before = FifthEd.SlotsLeft(player, 1);
                Cls(player).TriggerClassKeys("Druid", false, true);
                E(FifthEd.SlotsLeft(player, 1) == before, "a Land druid's second key spent a slot " +
                    "while shaped");
                Visual(player).Exit();
            }, 1f);

            yield return Step.Invoke("v209 no action left: the pick shifts nothing", () =>
            {
                // The previous step's shift used the action and there was no reset since, so the
                // pick must fail.
                E(!Cls(player).PickShape("wolf"), "the pick worked with no action left");
                E(!FefCombatWildShape.Shaped(player), "shaped anyway");
            }, 0.5f);

            yield return Step.Invoke("v209 cleanup", () =>
            {
                FefTurnBudget.SetLocal(player, "off");
                // Leaves the shape before the class is restored.
                if (FefCombatWildShape.Shaped(player)) Visual(player).Exit();
                PlayerClass.Set(player, cls0); FairyMulticlass.Set(player, mc0);
                Subclass.Set(player, sub0); PlayerLevel.SetBonus(player, bonus0);
                foreach (var kv in saved)
                    if (kv.Value == null) cd.Remove(kv.Key); else cd[kv.Key] = kv.Value;
                player.Heal(9999f, false);
            }, 1f);
        }
    }
}
