/*
 * Runs a fixed sequence of self-test checks on combat turn rules: turn-mode speed sums, the
 * per-turn action budget, drawing a weapon under that budget, the round clock, opportunity-attack
 * reach and delaying in the combat order. Run re-yields what Steps produces, and Steps hands each
 * check body to the caller's Step function with a number, yielding one object per check. A body
 * fails by throwing through E at its first broken expectation. The steps share locals and world
 * state, so they must run in order: step 5 adds a club and saves its equip duration, step 6
 * restores and removes them, and step 8 starts a buff that the following step checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Self-test steps for version 1.5.9: turn-mode speed, the turn budget, drawing a weapon under
    /// a budget, the round clock, opportunity attacks and delaying in the combat order.</summary>
    public static class FefSelfTest159
    {
        /// <summary>
        /// Throws an Exception carrying the message when ok is false, so a step body stops at the
        /// first check that fails.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>Run a fef line the way the console would, and log the answer.</summary>
        static string Fef(string line, Action<string> Log)
        {
            // Trimmed so the Contains checks and the indented log aren't affected by leading or
            // trailing whitespace in the console answer.
            var answer = FefAdmin.RunForTest(line).Trim();
            // Echoes the command, then indents every line of the answer by four spaces beneath it.
            Log("  > fef " + line + "\n    " + answer.Replace("\n", "\n    "));
            return answer;
        }

        /// <summary>
        /// Re-yields each object from Steps so a coroutine runner can drive the whole sequence;
        /// Steps is an iterator, so each Step call is made only as enumeration reaches it.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
                yield return step;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Shared by steps 5 and 6; it stays null if step 5 failed before finding the club,
            // which step 6 checks first.
            ItemDrop.ItemData club = null;
            // -1 means the club's original equip duration was never saved, so step 6 restores it
            // only when this is 0 or more.
            float clubDuration = -1f;

            // ---- 1. no fight running ----
            yield return Step("v159 no fight running", () =>
            {
                // Ends any leftover fight through the console command, because later checks
                // (Applies being false, the no-fight console answers) need no fight running.
                if (FefCombat.Active) Fef("combat end", Log);
                E(!FefCombat.Active, "a fight is still running");
                // Budget off to start, so nothing before step 5 is charged against a turn budget.
                FefTurnBudget.SetLocal(player, "off");
            }, 1f);

            // ---- 2. turn mode: speed = base + racial facts, then doubling ----
            yield return Step("v159 turn-mode speed sums (Mobile, Longstrider, Haste, exhaustion, grappled)", () =>
            {
                // Logs every value before asserting, so the log shows each result up to the one
                // that failed.
                void Check(int got, int want, string what)
                {
                    Log("  " + what + ": " + got + " ft");
                    E(got == want, what + ": " + got + " ft, expected " + want);
                }
                Check(FefSpeeds.TurnFeet(30, false, false, false, 0, false), 30, "plain 30");
                Check(FefSpeeds.TurnFeet(30, true,  false, false, 0, false), 40, "Mobile");
                Check(FefSpeeds.TurnFeet(30, false, true,  false, 0, false), 40, "Longstrider");
                Check(FefSpeeds.TurnFeet(30, true,  true,  false, 0, false), 50, "Mobile + Longstrider");
                Check(FefSpeeds.TurnFeet(30, false, false, true,  0, false), 60, "Haste");
                // Worked: 25 + 10 (Mobile) + 10 (Longstrider) = 45, doubled by Haste to 90;
                // doubling first would give 25 × 2 + 20 = 70.
                Check(FefSpeeds.TurnFeet(25, true,  true,  true,  0, false), 90, "25 ft, Mobile + Longstrider + Haste (bonuses before doubling)");
                // Expects exhaustion 2 to leave a hasted base 30 at 30 rather than 60.
                Check(FefSpeeds.TurnFeet(30, false, false, true,  2, false), 30, "Haste with exhaustion 2");
                // Expects 0 at exhaustion 5 even with Mobile and Haste set.
                Check(FefSpeeds.TurnFeet(30, true,  false, true,  5, false), 0,  "exhaustion 5");
                // Expects grappled to give 0 whatever bonuses are set.
                Check(FefSpeeds.TurnFeet(30, true, true, true, 0, true), 0, "grappled");
            }, 0.2f);

            // ---- 3. a real Haste: double speed, and the hasted action in the fresh budget ----
            yield return Step("v159 a real Haste: double speed, an extra action in a fresh budget", () =>
            {
                var traits = player.GetComponent<FairyTraits>();
                E(traits != null, "no FairyTraits");
                // Ends concentration first so the budget taken next is built without Haste and
                // serves as the baseline.
                traits.EndConcentration(false);
                var without = FefTurnBudget.NewFor(player);
                E(without.HasteActions == 0, "a hasted action without Haste");

                traits.DebugCast(FairyAbility.Haste);
                // If Haste didn't take, the step returns early and passes; step 2 still covers the
                // arithmetic.
                if (!FefSpellData.HasteOn(player))
                {
                    Log("  (Haste didn't take on this character - the live check is skipped; the sums above stand)");
                    return;
                }
                var hasted = FefTurnBudget.NewFor(player);
                Log("  without: " + without + "\n  hasted:  " + hasted);
                E(hasted.HasteActions == 1, "no hasted action: " + hasted);
                // Compared with Approximately because SpeedFt is a float.
                E(Mathf.Approximately(hasted.SpeedFt, without.SpeedFt * 2f),
                    "hasted speed " + hasted.SpeedFt + " isn't double " + without.SpeedFt);

                // Ends Haste again so later steps don't run hasted; the next line proves it.
                traits.EndConcentration(false);
                E(!FefSpellData.HasteOn(player), "Haste still on after ending concentration");
            }, 0.5f);

            // ---- 4. the budget: Haste's action first, the free interaction, then the action ----
            yield return Step("v159 budget: Haste's action first, the free interaction, then the action", () =>
            {
                // Built directly rather than through NewFor so its numbers are fixed; Actions is
                // left at its default, which the checks below expect to be 1.
                var budget = new FefBudget { SpeedFt = 30f, HasteActions = 1 };
                E(!budget.Spent, "a fresh hasted budget counts as spent");
                // Spending must take the hasted action first: HasteActions goes 1 to 0 while
                // Actions stays 1.
                E(budget.SpendLimitedAction() && budget.HasteActions == 0 && budget.Actions == 1,
                    "Dash didn't take the hasted action first: " + budget);
                // Interact(false) only asks: it answers "free" without marking the free
                // interaction used.
                E(budget.Interact(false) == "free" && !budget.FreeInteractUsed, "asking paid for it");
                E(budget.Interact(true) == "free" && budget.FreeInteractUsed, "the first interaction wasn't free");
                // With the free interaction gone, the next one pays with the action, 1 to 0.
                E(budget.Interact(true) == "action" && budget.Actions == 0,
                    "the second interaction didn't take the action: " + budget);
                // null means nothing is left to pay with, so the interaction is refused.
                E(budget.Interact(true) == null, "a third interaction with nothing left was allowed");
                E(!budget.SpendLimitedAction(), "Dash with nothing left");

                // Starts with the free interaction already used, so the hasted action is the first
                // payer and the regular action must stay at 1.
                var freeUsed = new FefBudget { SpeedFt = 30f, HasteActions = 1, FreeInteractUsed = true };
                E(freeUsed.Interact(true) == "haste" && freeUsed.Actions == 1,
                    "Use an Object didn't take the hasted action first: " + freeUsed);

                // Speed, actions and bonus are all 0, yet Spent must stay false while one hasted
                // action remains.
                var empty = new FefBudget { SpeedFt = 0f, Actions = 0, Bonus = 0, HasteActions = 1 };
                E(!empty.Spent, "a budget with a hasted action left counts as spent (the turn would end by itself)");
                empty.HasteActions = 0;
                E(empty.Spent, "an empty budget isn't spent");
            }, 0.2f);

            // ---- 5. drawing a weapon: free, then the action, then the budget says no ----
            yield return Step("v159 draw and stow a club: free, then your action, then refused", () =>
            {
                var proto = ObjectDB.instance.GetItemPrefab("Club")?.GetComponent<ItemDrop>()?.m_itemData.Clone();
                E(proto != null, "no Club prefab");
                proto.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Club");
                var inv = player.GetInventory();
                E(inv.AddItem(proto), "no room for a club");
                // Takes the last unequipped item with the club's name in the inventory as the item
                // every later draw and stow acts on.
                club = inv.GetAllItems().LastOrDefault(i => i.m_shared.m_name == proto.m_shared.m_name && !i.m_equipped);
                E(club != null, "the club isn't in the inventory");
                // Unequips the current weapon so the first use of the club is a draw.
                player.UnequipItem(player.GetCurrentWeapon());
                // Saved so step 6 can put the shared equip duration back.
                clubDuration = club.m_shared.m_equipDuration;
                club.m_shared.m_equipDuration = 0f;     // don't sit drawing for a second

                FefTurnBudget.SetLocal(player, "on");
                var budget = FefTurnBudget.Local;
                E(budget != null, "no budget");
                // Hasted actions are zeroed because, as step 4 shows, they would pay before the
                // regular action and stowing would then leave Actions at 1.
                budget.HasteActions = 0;
                Log("  budget: " + budget);

                player.UseItem(inv, club, true);        // draw: the free interaction
                E(player.IsItemEquiped(club), "the club wasn't drawn");
                E(budget.FreeInteractUsed && budget.Actions == 1, "drawing wasn't the free interaction: " + budget);

                player.UseItem(inv, club, true);        // stow it again: the action
                E(!player.IsItemEquiped(club), "the club wasn't stowed");
                E(budget.Actions == 0, "stowing didn't take the action: " + budget);

                // Cleared so the reason checked below can only come from this refusal.
                FefTurnBudget.LastBlocked = "";
                player.UseItem(inv, club, true);        // draw again: nothing left to pay with
                E(!player.IsItemEquiped(club), "drawn again with nothing left to pay");
                // ?? "" keeps Contains from being called on null when no reason was set.
                E((FefTurnBudget.LastBlocked ?? "").Contains("weapon"), "no reason given: " + FefTurnBudget.LastBlocked);
                Log("  refused: " + FefTurnBudget.LastBlocked);
            }, 0.5f);

            // ---- 6. the budget off again: drawing is free ----
            yield return Step("v159 budget off: drawing is free again", () =>
            {
                FefTurnBudget.SetLocal(player, "off");
                E(FefTurnBudget.Local == null, "the budget is still on");
                // Guards against step 5 having failed before the club was found.
                E(club != null, "no club (the step before failed)");
                // The finally block unequips the club, restores its duration and removes it even
                // when the draw check throws.
                try
                {
                    var inv = player.GetInventory();
                    player.UseItem(inv, club, true);
                    E(player.IsItemEquiped(club), "the club wasn't drawn without a budget");
                }
                finally
                {
                    if (player.IsItemEquiped(club)) player.UnequipItem(club);
                    if (clubDuration >= 0f) club.m_shared.m_equipDuration = clubDuration;
                    player.GetInventory().RemoveItem(club);
                }
            }, 0.5f);

            // ---- 7. the round clock's timer list and the round arithmetic ----
            yield return Step("v159 round clock: the timers it moves, and the round arithmetic", () =>
            {
                // FieldNames lists the timers the clock moves; the checks below require some names
                // and forbid others.
                var names = FefRoundClock.FieldNames.ToList();
                Log("  " + names.Count + " timers: " + string.Join(", ", names));
                // the ones a round actually measures
                foreach (var want in new[] {
                    "FairyTraits._hasteUntil", "FairyTraits._longstriderExpiresAt",
                    "FairyTraits._cantripReadyAt", "FairyClassState._uncannyDodgeReadyAt",
                    "FairyClassState._huntersMarks", "FefBuffs.s_until", "FefSpellData.s_conc",
                    "FefClassFeatures.s_cunningReadyAt", "FairySubclassState.StormReadyAt"})
                    E(names.Contains(want), "the clock doesn't move " + want);
                // not the cosmetic timer, and not these
                E(!names.Contains("FairyTraits._hudKnownUntil") && !names.Any(n => n.EndsWith("CooldownTotal")),
                    "the clock moves a field that isn't a deadline");

                // Worked: 30 s gives 5 and 60 s gives 10, so a round is 6 s; 4 s must give 1, so a
                // partial round counts as a whole round, and 0 gives 0.
                E(FefRoundClock.Rounds(30) == 5 && FefRoundClock.Rounds(60) == 10 && FefRoundClock.Rounds(6) == 1
                    && FefRoundClock.Rounds(4) == 1 && FefRoundClock.Rounds(0) == 0,
                    "Rounds(): 30 s -> " + FefRoundClock.Rounds(30) + ", 60 -> " + FefRoundClock.Rounds(60)
                    + ", 6 -> " + FefRoundClock.Rounds(6) + ", 4 -> " + FefRoundClock.Rounds(4));
                // a deadline moves by the round's span
                E(Mathf.Approximately(FefRoundClock.RemainingAfter(8f, -6f, 0.5f), 2f),
                    "8 s minus a round isn't 2 s");
                // 6.3 − 6 = 0.3, which is below the 0.5 passed last, so the result must be 0
                // rather than 0.3.
                E(FefRoundClock.RemainingAfter(6.3f, -6f, 0.5f) == 0f,
                    "0.3 s left after a round should count as run out");
                // 4 − 6 would be negative; the result must be 0.
                E(FefRoundClock.RemainingAfter(4f, -6f, 0.5f) == 0f,
                    "a 4 s cooldown isn't over after a round");
                // A positive shift with a 0 threshold adds its time: 1 + 0.25 = 1.25.
                E(Mathf.Approximately(FefRoundClock.RemainingAfter(1f, 0.25f, 0f), 1.25f),
                    "a held frame didn't add its time");
                // False because no fight has been running since step 1.
                E(!FefRoundClock.Applies(player), "the clock applies with no fight running");
            }, 0.2f);

            // ---- 8. the clock on a real timer: a round takes its six seconds off ----
            yield return Step("v159 round clock on a real timer: a round takes 6 s off", () =>
            {
                // 8 s buff: one 6 s round leaves 2 s, so it must survive one round and end after
                // the second.
                FefBuffs.Add(player, "v159_round", 8f);
                E(FefBuffs.Has(player, "v159_round"), "the test buff didn't start");
                // The count of moved timers is only logged, not checked.
                int moved = FefRoundClock.AdvanceRound(player);
                Log("  one round: " + moved + " timers moved");
                E(FefBuffs.Has(player, "v159_round"), "an 8 s buff ended after one round");
                FefRoundClock.AdvanceRound(player);
                E(!FefBuffs.Has(player, "v159_round"), "an 8 s buff lasted two rounds");
                // and time held back is shifted with the clock
                FefBuffs.Add(player, "v159_hold", 1f);
                // Shifts timers forward by 3 s; after this step's 2, the next step expects the 1 s
                // buff still running.
                FefRoundClock.Shift(player, 3f, 0f);
            }, 2f);
            yield return Step("v159 round clock: a held 1 s timer is still running 2 s later", () =>
            {
                E(FefBuffs.Has(player, "v159_hold"), "the held timer ran out");
                // Removed so the test buff doesn't stay on the player.
                FefBuffs.Remove(player, "v159_hold");
            }, 0.2f);

            // ---- 9. opportunity attacks: a 2.5 m reach, leaving counts, and Mobile ----
            yield return Step("v159 opportunity attacks: stepping out of reach, Mobile", () =>
            {
                // Arguments read as start distance, end distance and reach: starting inside 2.5 m
                // and ending outside it counts.
                E(FefCombatPlus.LeavesReach(1.0f, 2.6f, 2.5f), "walking from 1.0 to 2.6 m out of a 2.5 m reach doesn't count");
                E(!FefCombatPlus.LeavesReach(1.0f, 1.8f, 2.5f), "still in reach counts as leaving");
                // A single 3 m change must not count, as the message calls that a teleport or
                // shove rather than a step out.
                E(!FefCombatPlus.LeavesReach(1.0f, 4.0f, 2.5f), "a 3 m jump (teleport, shove) counts as leaving");
                // Both ends outside the reach, so nothing was left.
                E(!FefCombatPlus.LeavesReach(2.8f, 3.2f, 2.5f), "moving about outside the reach counts as leaving");
                E(!FefCombatPlus.LeavesReach(2.4f, 2.0f, 2.5f), "stepping closer counts as leaving");
                // Mobile's ledger
                var crit = new ZDOID(9159L, 1u);
                FefCombatPlus.MarkStruck(crit, 90001);
                E(FefCombatPlus.Struck(crit, 90001), "Mobile forgot whom you struck this turn");
                E(!FefCombatPlus.Struck(crit, 90002), "Mobile remembered a strike from another turn");
                // Same first part, different second part: a different creature that was never
                // marked.
                E(!FefCombatPlus.Struck(new ZDOID(9159L, 2u), 90001), "Mobile spares a creature you didn't strike");
                // Only logged, since whether the player has Mobile depends on the character.
                Log("  you " + (FefCombatPlus.HasMobile(player) ? "have" : "don't have") + " Mobile (FleetFooted)");
            }, 0.2f);

            // ---- 10. Delay: the move in the order ----
            yield return Step("v159 combat delay: the move in the order", () =>
            {
                // Helper building an entry with key "c:" + name, the name, and the given
                // initiative.
                FefCombat.Entry E_(string n, int init) => new FefCombat.Entry { Key = "c:" + n, Name = n, Init = init };
                var a = E_("A", 20); var b = E_("B", 15); var c = E_("C", 10); var d = E_("D", 5);
                var order = new List<FefCombat.Entry> { a, b, c, d };
                // Renders the order as name plus initiative, for example "B15", to compare whole
                // orders as one string.
                string Drift() => string.Join(" ", order.Select(e => e.Name + e.Init));

                // Worked: with index 0 current, A moves to just after C and takes C's initiative
                // 10, giving B15 C10 A10 D5.
                E(FefCombat.DelayInOrder(order, 0, a, c, out var reason), "A couldn't delay after C: " + reason);
                Log("  A after C: " + Drift());
                E(Drift() == "B15 C10 A10 D5", "wrong order after A delays: " + Drift());
                // it can't pass its own turn
                E(!FefCombat.DelayInOrder(order, 1, b, d, out reason), "B delayed though it already had its turn");
                Log("  B (already acted): " + reason);
                // A after C is refused this time; the reason is logged.
                E(!FefCombat.DelayInOrder(order, 1, a, c, out reason), "A delayed to before itself");
                Log("  A after C again: " + reason);
                // C, current at index 1, moves after D and takes D's 5: B15 A10 D5 C5.
                E(FefCombat.DelayInOrder(order, 1, c, d, out reason) && Drift() == "B15 A10 D5 C5",
                    "C to the end: " + Drift() + " " + reason);
            }, 0.2f);
            // Both console commands must answer "No fight running", as none has been running since
            // step 1.
            yield return Step("v159 combat delay / reroll with no fight running", () =>
            {
                E(Fef("combat reroll", Log).Contains("No fight running"), "reroll without a fight");
                E(Fef("combat delay", Log).Contains("No fight running"), "delay without a fight");
            }, 0.2f);
        }
    }
}
