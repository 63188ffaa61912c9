/*
 * Runs an in-game self-test of creature freezing, time stop, per-turn action budgets and one full
 * combat round, as an ordered chain of named steps. Run exposes the lazy Steps iterator as an
 * IEnumerator; each yield passes a label, a check delegate and a delay in seconds to the caller's
 * StepFn. Checks talk to the mod mostly through admin command text sent by Fef, and fail by
 * throwing from E. Steps depend on order: the boar spawned early is frozen, unfrozen, time-stopped
 * and budgeted before it is killed, and the realm is built, opened and entered before the fight.
 * Values carried between steps live in captured locals (boar, boarAt, grey, inst, turnsBefore) or
 * in FefSelfTestState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;

namespace FairyRace
{
    // v1.3.0: freeze creatures and players, time stop, pause, and the budget.
    public static class FefSelfTest130
    {
        /// <summary>
        /// Throws with the given text whenever a check is false, which ends the delegate running it
        /// and carries the failure message out to whatever runs the step.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Sends one admin command through FefAdmin.RunForTest and logs the command and its trimmed
        /// reply, indenting every reply line by four spaces so multi-line output stays aligned. The
        /// reply is returned so checks can look for words such as "frozen" or "No action".
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string a = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + a.Replace("\n", "\n    "));
            return a;
        }

        /// <summary>
        /// Re-yields every item of Steps unchanged; no step is created until the returned
        /// enumerator is advanced.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// Places the prefab dist metres ahead of the player and half a metre up, turned to face
        /// back toward the player; for example dist 9 puts a boar 9 m in front. Returns null when
        /// ZNetScene has no prefab of that name.
        /// </summary>
        private static Character Spawn(Player player, string prefab, float dist)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            Vector3 at = player.transform.position + player.transform.forward * dist + Vector3.up * 0.5f;
            return UnityEngine.Object.Instantiate(p, at,
                Quaternion.LookRotation(-player.transform.forward)).GetComponent<Character>();
        }

        /// <summary>
        /// Accepts null. A creature with a valid ZNetView is removed through that view; otherwise
        /// its GameObject is destroyed directly.
        /// </summary>
        private static void Kill(Character c)
        {
            if (c == null) return;
            var z = c.GetComponent<ZNetView>();
            if (z != null && z.IsValid()) z.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>
        /// Locals declared between yields are captured by the delegates, so later steps see the
        /// creatures and positions that earlier steps stored.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Sets freeze fields and a hand-mode budget entry, packs them to one line, wipes
            // everything, unpacks and checks that each value came back, so HandCreatures must
            // travel inside the packed freeze line.
            yield return Step("v130 freeze state packs and unpacks", delegate
            {
                FefFreeze.ResetAll();
                FefFreeze.Creatures = true;
                FefFreeze.Scope = "area:10,20,30"; FefFreeze.By = "Testhero";
                var id = new ZDOID(123456789L, 42U);
                FefFreeze.Frozen.Add(id);
                FefFreeze.Except.Add(new ZDOID(5L, 6U));
                FefTurnBudget.HandCreatures[id] = 3;
                string line = FefFreeze.Pack();
                FefFreeze.ResetAll();
                FefFreeze.Unpack(line);
                E(FefFreeze.Creatures && !FefFreeze.TimeStop, "flags lost: " + line);
                E(FefFreeze.Scope == "area:10,20,30" && FefFreeze.By == "Testhero", "scope/by lost: " + line);
                E(FefFreeze.Frozen.Contains(id) && FefFreeze.Except.Count == 1, "ids lost: " + line);
                int hand;
                E(FefTurnBudget.HandCreatures.TryGetValue(id, out hand) && hand == 3,
                    "hand-mode creature lost: " + line);
                // The area scope is checked with one point that must be inside (15, 0, 25) and one
                // that must be outside (100, 0, 20).
                E(FefFreeze.InScope(new Vector3(15f, 0f, 25f)) && !FefFreeze.InScope(new Vector3(100f, 0f, 20f)),
                    "area scope wrong");
                // Clears the made-up ids, scope and author before broadcasting, so the test values
                // are not left in the live freeze state.
                FefFreeze.ResetAll(); FefFreeze.Broadcast();
                Log("  " + line);
            }, 0.3f);
            yield return Step("v130 speeds: races, bestiary, conversions", delegate
            {
                List<string> missing;
                E(FefSpeeds.Bestiary_Covered(out missing),
                    "bestiary creatures without a speed: " + string.Join(", ", missing));
                // 30 ft is six 5-ft squares, so at 1.5 m per square it is 9 m; the expected value
                // scales with the setting, e.g. at 2 m per square 9 * (2 / 1.5) = 12 m.
                E(Mathf.Abs(FefSpeeds.FtToM(30f) - 9f * (FefSpeeds.MetresPerFiveFeet.Value / 1.5f)) < 0.01f,
                    "30 ft isn't 9 m at 1.5 m per square");
                E(Mathf.Abs(FefSpeeds.MToFt(FefSpeeds.FtToM(25f)) - 25f) < 0.01f, "ft <-> m doesn't round-trip");
                bool flying;
                int feet = FefSpeeds.PlayerFeet(player, out flying);
                Log("  you: " + Race.Get(player) + ", " + PlayerClass.Get(player) + " " + PlayerLevel.Level(player) + " -> " + feet + " ft" + (flying ? " (flying)" : "") + ", initiative " + FifthEd.Signed(FefSpeeds.InitiativeBonus(player)));
                // Any player speed outside 0 to 90 ft is treated as a miscalculation.
                E(feet >= 0 && feet <= 90, "odd player speed " + feet);
                E(FefTurnBudget.SpellCost(FairyAbility.MistyStep) == FefTurnBudget.Cost.Bonus, "Misty Step should be a bonus action");
                E(FefTurnBudget.SpellCost(FairyAbility.FireBolt) == FefTurnBudget.Cost.Action, "Fire Bolt should be an action");
                E(FefTurnBudget.ClassKeyCost("Barbarian", true) == FefTurnBudget.Cost.Bonus, "Rage should be a bonus action");
            }, 0.2f);
            // Declared here so the spawn step, the freeze steps and the budget step all act on the
            // same boar and the same recorded position.
            Character boar = null; Vector3 boarAt = Vector3.zero;
            yield return Step("v130 spawn a boar to freeze", delegate
            {
                boar = Spawn(player, "Boar", 9f);
                E(boar != null, "couldn't spawn a boar");
            }, 1.5f);
            yield return Step("v130 fef freeze creatures (30 m)", delegate
            {
                E(Fef("freeze creatures 30", Log).Contains("frozen"), "no confirmation");
                E(FefFreeze.Creatures, "state not set");
                E(FefFreeze.IsHeld(boar), "the boar isn't held");
                E(!FefFreeze.LocalHeld, "players must not be held by freeze creatures");
                // The position is taken after the freeze is on, so the next step measures only
                // movement made while frozen.
                boarAt = boar.transform.position;
            }, 1.5f);
            yield return Step("v130 a frozen boar stays put, animator stopped", delegate
            {
                float moved = Vector3.Distance(boar.transform.position, boarAt);
                Animator a = boar.m_animator != null ? boar.m_animator : boar.GetComponentInChildren<Animator>();
                Log("  moved " + moved.ToString("0.00") + " m, animator speed " + (a != null ? a.speed.ToString("0.00") : "-") +
                    ", runner " + FefFreezeRunner.Running + ", cached held " + FefFreezeRunner.IsHeldCached(boar) +
                    ", AI " + (boar.GetComponent<BaseAI>()?.GetType().Name ?? "none") + ", owner " + boar.m_nview.IsOwner() +
                    ", velocity " + (boar.m_body != null ? boar.m_body.linearVelocity.magnitude.ToString("0.00") : "-"));
                E(FefFreezeRunner.Running && FefFreezeRunner.IsHeldCached(boar), "the freeze runner isn't holding the boar");
                // Allows up to 0.6 m of drift over the step's wait before the boar counts as
                // moving.
                E(moved < 0.6f, "the boar moved " + moved.ToString("0.00") + " m while frozen");
                Log("  " + Fef("freeze status", Log).Replace("\n", " / "));
            }, 0.2f);
            yield return Step("v130 unfreeze one creature while the rest stay frozen", delegate
            {
                // Targets the boar by its ZDOID text, then checks that only it was released while
                // the creature freeze as a whole stayed on.
                Fef("unfreeze target " + boar.GetZDOID() + " Boar", Log);
                E(!FefFreeze.IsHeld(boar), "the boar is still held after unfreeze target");
                E(FefFreeze.Creatures, "unfreezing one turned the whole freeze off");
                Fef("freeze target " + boar.GetZDOID() + " Boar", Log);
                E(FefFreeze.IsHeld(boar), "freeze target didn't hold it again");
                Fef("unfreeze creatures", Log);
                E(!FefFreeze.Creatures && !FefFreeze.IsHeld(boar), "unfreeze creatures didn't clear everything");
            }, 1.0f);
            yield return Step("v130 animator comes back after unfreezing", delegate
            {
                Animator a = boar.m_animator != null ? boar.m_animator : boar.GetComponentInChildren<Animator>();
                // A missing animator passes; otherwise its speed must be back above 0.5.
                E(a == null || a.speed > 0.5f, "the boar's animator is still stopped (" +
                    (a != null ? a.speed.ToString("0.00") : "-") + ")");
            }, 0.2f);
            yield return Step("v130 timestop: creatures and other players held, the DM free", delegate
            {
                Fef("timestop on 30", Log);
                // Time stop must be on without the clock flag.
                E(FefFreeze.TimeStop && !FefFreeze.Clock, "timestop not on (or clock on by mistake)");
                E(FefFreeze.IsHeld(boar), "the boar isn't held during the timestop");
                E(!FefFreeze.LocalHeld, "the DM who stopped time is held");
                E(FefFreeze.FreezesWorldAt(boar.transform.position), "projectiles near the boar wouldn't stop");
                // Blanking By makes the local player look like someone other than the DM who
                // stopped time, so LocalHeld must turn true.
                string dm = FefFreeze.By; FefFreeze.By = "";
                E(FefFreeze.LocalHeld, "another player wouldn't be held");
                // A held player must be blocked by CantAct but not by CantActCore, which the
                // message ties to keeping inventory access.
                E(FefDownedLock.CantAct(player) && !FefDownedLock.CantActCore(player),
                    "held players should be blocked from acting but keep the inventory");
                Fef("unfreeze me", Log);
                E(!FefFreeze.LocalHeld, "fef unfreeze <player> didn't let them act");
                // Restores the DM name and clears LocalExcept so the exemption from unfreeze me
                // does not carry into later steps.
                FefFreeze.By = dm; FefFreeze.LocalExcept = false;
            }, 0.5f);
            yield return Step("v130 timestop: effects don't count down", delegate
            {
                SEMan m = boar.GetSEMan();
                m.AddStatusEffect("Burning".GetStableHashCode(), true, 0, 0f, -1);
                StatusEffect burn = m.GetStatusEffect("Burning".GetStableHashCode());
                E(burn != null, "couldn't burn the boar");
                float t0 = burn.GetRemaningTime();
                Log("  burning left: " + t0.ToString("0.0") + " s");
                // Stored in FefSelfTestState because the comparison happens in the next step,
                // after a 1.5 s wait.
                FefSelfTestState.Set("burn", t0);
            }, 1.5f);
            yield return Step("v130 timestop: still burning the same", delegate
            {
                StatusEffect se = boar.GetSEMan().GetStatusEffect("Burning".GetStableHashCode());
                float t1 = FefSelfTestState.Get("burn");
                E(se != null, "burning ended during the timestop");
                Log("  burning left: " + se.GetRemaningTime().ToString("0.0") + " s (was " + t1.ToString("0.0") + ")");
                // The remaining burn time may differ by under 0.3 s across that wait; a running
                // timer would have lost about 1.5 s.
                E(Mathf.Abs(se.GetRemaningTime() - t1) < 0.3f, "burning counted down during the timestop");
                Fef("timestop off", Log);
                E(!FefFreeze.TimeStop && !FefFreeze.IsHeld(boar), "timestop off didn't let go");
            }, 0.3f);
            yield return Step("v130 fef budget me on: a turn's worth", delegate
            {
                Fef("budget me on", Log);
                FefBudget b = FefTurnBudget.Local;
                E(b != null, "no budget");
                bool f0;
                // A fresh budget's speed must match the player's speed in feet.
                E(Mathf.Abs(b.SpeedFt - FefSpeeds.PlayerFeet(player, out f0)) < 0.1f, "budget speed doesn't match the player's speed");
                E(b.Actions == 1 && b.Bonus == 1, "should start with 1 action and 1 bonus action");
                E(FefTurnBudget.CanPay(FefTurnBudget.Cost.Action, "test"), "can't pay an action at the start");
                Log("  " + Fef("turn status", Log));
                Log("  " + Fef("turn dash", Log));
                // Dash must use the one action and at least double speed, e.g. a 30 ft player
                // needs SpeedFt of 59.9 or more.
                E(b.Actions == 0 && b.SpeedFt >= FefSpeeds.PlayerFeet(player, out f0) * 2f - 0.1f, "Dash didn't double movement / spend the action");
                E(!FefTurnBudget.CanPay(FefTurnBudget.Cost.Action, "test"), "a second action shouldn't be payable");
                E(Fef("turn dodge", Log).Contains("No action"), "Dodge with no action left should be refused");
                FefTurnBudget.Pay(FefTurnBudget.Cost.Bonus, "test");
                E(b.Bonus == 0, "bonus action not spent");
            }, 0.2f);
            yield return Step("v130 movement is measured and stops at zero", delegate
            {
                FefBudget b = FefTurnBudget.Local;
                b.UsedFt = b.SpeedFt; // simulate moving the whole way
                // With UsedFt equal to SpeedFt, LeftFt must be at most 0.05 ft and the budget must
                // report Spent.
                E(b.LeftFt <= 0.05f && b.Spent, "budget should be spent");
                Fef("budget me off", Log);
                E(FefTurnBudget.Local == null, "budget off didn't clear it");
            }, 0.2f);
            yield return Step("v130 creature budget by hand (Multiattack)", delegate
            {
                Fef("budget target on " + boar.GetZDOID() + " Boar", Log);
                // ApplyHand runs after each hand-budget command, so Of(boar) reflects the command
                // within this same step.
                FefTurnBudget.ApplyHand();
                FefBudget cb = FefTurnBudget.Of(boar);
                E(cb != null, "no creature budget after fef budget target on");
                Log("  boar: " + cb);
                // The boar is expected to get 40 ft of speed and exactly one attack.
                E(Mathf.Abs(cb.SpeedFt - 40f) < 0.1f && cb.Attacks == 1, "a boar should have 40 ft and 1 attack");
                Fef("budget target off " + boar.GetZDOID() + " Boar", Log);
                FefTurnBudget.ApplyHand();
                E(FefTurnBudget.Of(boar) == null, "budget target off didn't clear it");
                // Last use of the boar; it is destroyed and the reference cleared.
                Kill(boar); boar = null;
            }, 0.5f);
            yield return Step("v130 start outside", delegate
            {
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1.0f);
            // The delay is evaluated when the iterator reaches this yield, so it is 12 s if the
            // player is still inside a realm then and 0.1 s otherwise.
            yield return Step("v130 wait for the trip back",
                delegate { }, FefRealm.InstanceAt(player.transform.position) != null ? 12.0f : 0.1f);

            // A real fight for the initiative and the turns: a realm with a
            // greydwarf in it.
            yield return Step("v130 build a fight realm", delegate
            {
                // Walks a copy of Records so realm remove can change the list during the loop;
                // every realm whose seed starts with "selftest fight" is removed before a new one
                // is built.
                foreach (RealmRecord r in System.Linq.Enumerable.ToList(FefRealm.Records))
                    if (r.Seed.StartsWith("selftest fight")) Fef("realm remove " + r.Key, Log);
                E(Fef("realm build selftest fight kind=camp biome=meadows time=noon weather=clear level=3", Log).Contains("Built realm"), "build failed");
            }, 2.0f);
            yield return Step("v130 open it", delegate { Fef("realm open selftest_fight", Log); }, 12.0f);
            Character grey = null;
            FefRealmBuild.Instance inst = null;
            yield return Step("v130 a greydwarf in the realm", delegate
            {
                inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null, "not inside the realm");
                grey = Spawn(player, "Greydwarf", 10f);
                // The greydwarf is spawned 10 m ahead and must land inside the realm instance the
                // player stands in.
                E(grey != null && inst.Contains(grey.transform.position, 1.15f), "couldn't spawn a greydwarf inside the realm");
            }, 1.5f);
            yield return Step("v130 fef combat start: initiative", delegate
            {
                Fef("combat start", Log);
                E(FefCombat.Active, "no fight after combat start");
                E(FefCombat.Phase == FefCombat.Ph.Initiative, "should be rolling initiative first");
            }, 3.5f);
            yield return Step("v130 the order is set", delegate
            {
                // The previous step waited 3.5 s, by which time initiative must be finished.
                E(FefCombat.Phase == FefCombat.Ph.Playing, "still rolling initiative after 3.5 s");
                Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
                E(System.Linq.Enumerable.Any(FefCombat.Order, e => e.IsPlayer && e.Name == player.GetPlayerName()), "you aren't in the order");
                // Creature entries in the order are keyed as "c:" followed by the ZDOID.
                E(System.Linq.Enumerable.Any(FefCombat.Order, e => e.Key == "c:" + grey.GetZDOID()), "the greydwarf isn't in the order");
                E(FefCombat.Current != null && FefCombat.Round == 1, "no current turn in round 1");
            }, 0.2f);
            yield return Step("v130 to your turn", delegate
            {
                // Advances at most four turns looking for the player's turn.
                for (int i = 0; i < 4 && !FefCombat.MyTurn; i++) Fef("combat next", Log);
                E(FefCombat.MyTurn, "never got to your turn");
            }, 0.6f);
            yield return Step("v130 your turn: you act, the greydwarf waits", delegate
            {
                E(FefTurnBudget.Local != null, "no budget on your turn");
                E(!FefFreeze.LocalHeld, "you're held on your own turn");
                E(FefFreeze.IsHeld(grey), "the greydwarf acts on your turn");
                E(!FefCombat.ReactionUsed, "your reaction should be back at the start of your turn");
                Fef("combat grant move 15", Log);
            }, 0.5f);
            int turnsBefore = 0;
            yield return Step("v130 DM grant arrived", delegate
            {
                // Snapshots the creature-turn count and clears HeldOnCreatureTurn so the later
                // check sees only what happens during the coming greydwarf turn.
                turnsBefore = FefCombat.CreatureTurnsSeen;
                FefCombat.HeldOnCreatureTurn = false;
                FefBudget b = FefTurnBudget.Local;
                bool f0;
                // Granting 15 ft must lift speed to at least base speed plus 14.9 ft.
                E(b != null && b.SpeedFt >= FefSpeeds.PlayerFeet(player, out f0) + 14.9f,
                  "grant move 15 didn't add movement (" + b + ")");
                FefReactions.Spend("Shield");
                // Spending Shield must leave no reaction ready for the round.
                E(!FefReactions.Ready, "a reaction should be used up for the round");
                Fef("combat timer 30", Log);
                E(FefCombat.Timer == 30f, "timer not set");
                Log("  " + Fef("turn end", Log));
            }, 1.0f);
            yield return Step("v130 past a surprised creature to its turn", delegate
            {
                // Ends the turn again if the previous end still left the player current.
                if (FefCombat.MyTurn) Log("  " + Fef("turn end", Log));
                Log("  current: " + FefCombat.Current?.Name + ", round " + FefCombat.Round);
            }, 0.5f);
            // Gives the greydwarf 9.5 s to take its turn and hand control back.
            yield return Step("v130 wait for the greydwarf's turn to play out", delegate { }, 9.5f);
            yield return Step("v130 the greydwarf took a turn, you waited, it handed back", delegate
            {
                Log("  creature turns: " + (FefCombat.CreatureTurnsSeen - turnsBefore)
                  + ", you were held: " + FefCombat.HeldOnCreatureTurn
                  + ", it moved " + FefCombat.CreatureMovedThisTurn.ToString("0") + " ft, now "
                  + FefCombat.Current?.Name + " (round " + FefCombat.Round + "), grey at "
                  + Vector3.Distance(grey.transform.position, player.transform.position).ToString("0.0") + " m; "
                  + FefCombat.LastCreatureTurn);
                E(FefCombat.CreatureTurnsSeen > turnsBefore, "the greydwarf never got a turn");
                E(FefCombat.HeldOnCreatureTurn, "you weren't held during the greydwarf's turn");
                E(FefCombat.MyTurn, "the greydwarf's turn didn't hand back to you within the creature turn time");
                int f0;
                // Movement may exceed the greydwarf's speed by at most 3 ft.
                E(FefCombat.CreatureMovedThisTurn <= FefSpeeds.CreatureFeet(grey, out f0) + 3f,
                  "the greydwarf moved more than its speed");
                // The turn counts as taken if it moved more than 4 ft or its turn report contains
                // "attacks left 0".
                E(FefCombat.CreatureMovedThisTurn > 4f ||
                  FefCombat.LastCreatureTurn.Contains("attacks left 0"),
                  "the greydwarf neither moved nor attacked on its turn");
            }, 0.2f);
            yield return Step("v130 pause, free roam, end", delegate
            {
                Fef("combat pause", Log);
                // While paused the greydwarf must be held.
                E(FefCombat.Paused && FefFreeze.IsHeld(grey), "pause didn't hold everyone");
                Fef("combat resume", Log);
                Fef("combat freeroam on", Log);
                // Free roam must release both the local player and the greydwarf.
                E(!FefFreeze.LocalHeld && !FefFreeze.IsHeld(grey), "free roam still holds");
                Fef("combat freeroam off", Log);
                Fef("combat timer off", Log);
                Fef("combat end", Log);
                E(!FefCombat.Active, "combat end didn't end it");
                E(!FefFreeze.LocalHeld && !FefFreeze.IsHeld(grey), "still held after the fight");
            }, 0.5f);
            yield return Step("v130 after the fight", delegate
            {
                // Ending combat must also drop the player's budget and combatant status.
                E(FefTurnBudget.Local == null, "your budget outlived the fight");
                E(!FefCombat.IAmCombatant, "still a combatant after the fight");
            }, 0.2f);
            // Waits 11 s after leaving so the trip out of the realm can finish before the realm is
            // removed.
            yield return Step("v130 clean up", delegate { Kill(grey); Fef("realm leave", Log); }, 11f);
            yield return Step("v130 remove the fight realm", delegate { Fef("realm remove selftest_fight", Log); }, 0.5f);
        }
    }

    // Scratch values the self-test carries between steps.
    public static class FefSelfTestState
    {
        /// <summary>
        /// Keyed scratch values shared across steps; Get returns 0 for a key that was never Set,
        /// and Set overwrites any earlier value.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> s =
            new System.Collections.Generic.Dictionary<string, float>();
        public static void Set(string k, float v) { s[k] = v; }
        public static float Get(string k) { float v; return s.TryGetValue(k, out v) ? v : 0f; }
    }
}
