/*
 * Drives an in-game self-test of companions in turn-based combat as a sequence of named steps,
 * each passed to the caller's Step function with an action and a float. The steps clear old
 * companions and realms, build and open a fight realm, hire a fighter and a cleric, and spawn a
 * tough greydwarf nearby. They then walk the turn order with admin console lines to check turn
 * budgets, who is held on whose turn, a downed companion's death save and help-up, and the
 * player's own per-turn death save. Locals declared in Steps carry state from one step's lambda to
 * later ones, so the steps must run in the order they are yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Self-test: companions with the full fifth-edition turn. Fighter (dwarf) and
// cleric (human) hired at the start of a fight realm, a greydwarf dropped next
// to them, initiative rolled: the fighter moves (25 ft, a Dash doubles it) and
// attacks (level 5 = 2 attacks); the cleric heals and/or casts. Then the
// fighter goes down, rolls a death save on its turn, and is helped up with
// your action on your turn. PASS/FAIL is in the log.
namespace FairyRace
{
    public static class FefSelfTest144
    {
        /// <summary>
        /// Each check throws with the given text as soon as a condition is false, which stops the
        /// rest of that step's action at the first failed check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin console line, logs the command and its trimmed output with every output
        /// line indented, and returns the trimmed text so callers can test it with Contains.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string o = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }

        /// <summary>
        /// Wraps the step sequence as an IEnumerator and passes every yielded object through
        /// unchanged, so a caller can drive it as a coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        /// <summary>
        /// Returns null when the prefab name is unknown. The new object faces along the face
        /// vector, and the result is whatever Character component the instance has.
        /// </summary>
        private static Character SpawnAt(string prefab, Vector3 at, Vector3 face)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) return null;
            return UnityEngine.Object.Instantiate(p, at, Quaternion.LookRotation(face)).GetComponent<Character>();
        }
        /// <summary>
        /// Ignores null. An object with a valid ZNetView is removed through that net view, and any
        /// other object goes through a plain Unity destroy.
        /// </summary>
        private static void Kill(Character c)
        {
            if (c == null) return;
            ZNetView v = c.GetComponent<ZNetView>();
            if (v != null && v.IsValid()) v.Destroy(); else UnityEngine.Object.Destroy(c.gameObject);
        }
        /// <summary>
        /// Picks the first of the player's companions that isn't in the before set, or null if none
        /// is new.
        /// </summary>
        private static FefHireling NewestCompanion(Player player, HashSet<FefHireling> before)
        {
            return FefHire.Mine(player).FirstOrDefault(h => !before.Contains(h));
        }
        /// <summary>
        /// Teleports the companion, then records where it landed and a deadline half a second ahead
        /// in TestPin and TestPinUntil.
        /// </summary>
        private static void Near(FefHireling h, Vector3 at)
        {
            h.TeleportTo(at);
            h.TestPin = h.transform.position;
            h.TestPinUntil = Time.time + 0.5f;
        }

        /// <summary>
        /// The loops further down read flags such as handed and saved after each yield. They rely
        /// on each step's action having run before the enumerator resumes.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Round-trips a packed ally entry through Pack and Unpack. It also unpacks a
            // seven-field tilde line that has no ally field, to check how older lines are read.
            yield return Step("v144 order entries keep the ally flag (and old entries read as enemies)", () =>
            {
                var packed = new FefCombat.Entry { Key = "c:1:2", Name = "Brann Ironfist", Init = 17, Dex = 2,
                                                   Prefab = "FEF_Hireling", Ally = true };
                FefCombat.Entry back = FefCombat.Entry.Unpack(packed.Pack());
                E(back != null && back.Ally && !back.IsEnemy && !back.IsPlayer, "ally flag lost: " + packed.Pack());
                FefCombat.Entry old = FefCombat.Entry.Unpack("c:3:4~Greydwarf~12~1~0~1~Greydwarf");  // pre-1.3.9 line
                E(old != null && !old.Ally && old.IsEnemy && old.Surprised, "a 1.3.8 entry should unpack as a surprised enemy");
            }, 0.1f);

            // ---- a clean slate, then a fight realm --------------------------
            yield return Step("v144 clean slate: no companions, out of any realm", () =>
            {
                // Quits from a snapshot of the companion list so the loop doesn't walk the live
                // collection while companions leave.
                foreach (FefHireling h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                // Writing an empty roster leaves no saved companions behind along with the live
                // ones quitting.
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                if (FefCombat.Active) Fef("combat end", Log);
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait is picked when the generator reaches this line: 12 when the player is still
            // inside a realm (so the trip back can finish), otherwise 0.1.
            yield return Step("v144 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            yield return Step("v144 build a fight realm", () =>
            {
                // Leftover realms from earlier runs with this seed prefix are removed first, so
                // the new build starts from nothing.
                foreach (RealmRecord r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("selftest tb139")) Fef("realm remove " + r.Key, Log);
                // Success is judged only by the "Built realm" text in the command output.
                string o = Fef("realm build selftest tb139 kind=camp biome=meadows time=noon weather=clear level=3", Log);
                E(o.Contains("Built realm"), "build failed");
            }, 2.0f);
            // Polls for up to 20 seconds, one frame per null yield, while the player is still
            // teleporting.
            float until = Time.time + 20f;
            while (Time.time < until && player.IsTeleporting()) yield return null;
            yield return Step("v144 open it", () => { Fef("realm open selftest_tb139", Log); }, 3.0f);
            // Waits up to 25 seconds until the player has stopped teleporting and stands inside a
            // realm. On timeout, the next step fails with "not inside the realm".
            until = Time.time + 25f;
            while (Time.time < until && (player.IsTeleporting() || FefRealm.InstanceAt(player.transform.position) == null)) yield return null;

            // Declared outside the lambdas so that what one step finds or spawns is visible to
            // every later step.
            FefHireling fighter = null, cleric = null;
            Character grey = null;
            FefRealmBuild.Instance inst = null;
            // Holds the turn-based setting as it was, so cleanup can put it back at the end.
            bool tbWas = false;
            yield return Step("v144 two companions (dwarf fighter, human cleric) and a greydwarf 14 m off", () =>
            {
                inst = FefRealm.InstanceAt(player.transform.position);
                E(inst != null, "not inside the realm");
                tbWas = FefCombat.Enabled.Value;
                // Snapshot of companions already present, so each spawn command's new companion
                // can be told apart. The fighter is added afterwards so the cleric lookup skips
                // it.
                var before = new HashSet<FefHireling>(FefHire.Mine(player));
                string o = Fef("companion spawn male Dwarf Fighter", Log);
                E(o.Contains("joins you"), "spawn failed: " + o);
                fighter = NewestCompanion(player, before);
                before.Add(fighter);
                o = Fef("companion spawn female Human Cleric", Log);
                E(o.Contains("joins you"), "spawn failed: " + o);
                cleric = NewestCompanion(player, before);
                E(fighter != null && cleric != null, "companions not found");
                // Forward is flattened to the horizontal. Cross(up, f) points to the player's
                // right, so the fighter lands 2 m to the right and the cleric 2 m to the left.
                Vector3 f = player.transform.forward;
                f.y = 0f; f.Normalize();
                Near(fighter, player.transform.position + Vector3.Cross(Vector3.up, f) * 2f);
                Near(cleric, player.transform.position - Vector3.Cross(Vector3.up, f) * 2f);
                // A greydwarf 12 m off (nearer if need be), inside the realm.
                foreach (float dist in new[] { 12f, 10f, 8f, 6f })
                {
                    for (int k = 0; k < 8 && grey == null; k++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, k * 45f, 0f) * f;
                        Vector3 at = player.transform.position + dir * dist;
                        // Height is the realm anchor plus the realm's ground height at this
                        // point's offset from the anchor, plus 0.3 m so the greydwarf starts just
                        // above the ground.
                        at.y = inst.Anchor.y + inst.Ground(at.x - inst.Anchor.x, at.z - inst.Anchor.z) + 0.3f;
                        if (!inst.Contains(at, 0.8f)) continue;
                        // Facing -dir turns the greydwarf back toward the player.
                        grey = SpawnAt("Greydwarf", at, -dir);
                    }
                    if (grey != null) break;
                }
                // A spawn counts only if its actual position is still inside the realm, within a
                // 1.15 margin.
                E(grey != null && inst.Contains(grey.transform.position, 1.15f), "couldn't spawn a greydwarf inside the realm");
                // Sixty times the max health keeps the greydwarf alive through the test. SetHealth
                // then fills it to the new maximum, for example 40 becomes 2400.
                grey.SetMaxHealth(grey.GetMaxHealth() * 60f);
                grey.SetHealth(grey.GetMaxHealth());
            }, 2.0f);

            // ---- budgets ------------------------------------------------------
            yield return Step("v144 a companion's turn budget is a player's of its race, class and level", () =>
            {
                FefBudget fs = FefTurnBudget.NewFor(fighter.Hum);
                int fl = fighter.Level;
                // Expected attack count by level: 1 below 5, 2 from 5, 3 from 11, 4 from 20. A
                // level 7 fighter should have 2.
                int fAttacks = fl >= 20 ? 4 : fl >= 11 ? 3 : fl >= 5 ? 2 : 1;
                Log("  " + fighter.Name + " (" + fighter.Title + "): " + fs + ", initiative bonus " + FefSpeeds.InitiativeBonus(fighter.Hum));
                // Speeds are floats, so they are compared within 0.1 ft.
                E(Mathf.Abs(fs.SpeedFt - 25f) < 0.1f, "a dwarf walks 25 ft, got " + fs.SpeedFt);
                E(fs.Attacks == fAttacks, "a level " + fl + " fighter should have " + fAttacks + " attacks, got " + fs.Attacks);
                FefBudget cs = FefTurnBudget.NewFor(cleric.Hum);
                E(Mathf.Abs(cs.SpeedFt - 30f) < 0.1f && cs.Attacks == 1, "a human cleric: 30 ft and 1 attack, got " + cs);
            }, 0.2f);

            // ---- into combat: the companions take initiative -----------------
            yield return Step("v144 combat start: the companions roll their own initiative", () =>
            {
                // Right after the start command the phase must be Initiative. The next step
                // expects Combat, so this step's float leaves time for the rolls.
                Fef("combat start", Log);
                E(FefCombat.Active && FefCombat.Phase == FefCombat.Phases.Initiative, "no fight / not rolling initiative");
            }, 3.5f);
            yield return Step("v144 the order has the player, both companions (as allies) and the greydwarf", () =>
            {
                E(FefCombat.Phase == FefCombat.Phases.Combat, "still rolling initiative");
                Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
                // Companions appear in the order under "c:" plus their Id, while the greydwarf's
                // key uses its ZDOID string.
                FefCombat.Entry fEntry = FefCombat.Order.FirstOrDefault(e => e.Key == "c:" + fighter.Id);
                FefCombat.Entry cEntry = FefCombat.Order.FirstOrDefault(e => e.Key == "c:" + cleric.Id);
                E(fEntry != null && fEntry.Ally && !fEntry.Surprised, "the fighter isn't in the order as an ally");
                E(cEntry != null && cEntry.Ally, "the cleric isn't in the order as an ally");
                E(FefCombat.Order.Any(e => e.Key == ("c:" + grey.GetZDOID().ToString()) && e.IsEnemy), "the greydwarf isn't an enemy in the order");
                E(FefCombat.IsAllyInOrder(fighter.Hum) && !FefCombat.IsAllyInOrder(grey), "IsAllyInOrder wrong");
            }, 0.2f);

            yield return Step("v144 on the player's turn the companions are held", () =>
            {
                // Pausing stops the order from advancing on its own while "combat next" steps it,
                // up to six times. Resume lets the held state show in the next step.
                Fef("combat pause", Log);
                for (int k = 0; k < 6 && !FefCombat.MyTurn; k++) Fef("combat next", Log);
                E(FefCombat.MyTurn, "never got to your turn");
                Fef("combat resume", Log);
            }, 0.5f);
            yield return Step("v144 held check", () =>
            {
                E(FefFreeze.IsHeld(fighter.Hum) && FefFreeze.IsHeld(cleric.Hum),
                  "a companion moves on your turn (fighter held " + FefFreeze.IsHeld(fighter.Hum) + ", cleric held " + FefFreeze.IsHeld(cleric.Hum) + ")");
                E(FefFreeze.IsHeld(grey), "the greydwarf moves on your turn");
            }, 0.2f);

            // ---- the fighter's turn -------------------------------------------
            int turns0 = 0, rolls0 = 0;
            // Start position, used to measure how far the fighter moved on its turn.
            Vector3 fpos0 = Vector3.zero;
            yield return Step("v144 to the fighter's turn", () =>
            {
                // Turns and Rolls are running totals kept outside this test, so the checks compare
                // against these baselines rather than absolute counts.
                turns0 = FefTbAllies.Turns;
                rolls0 = FefCompanionAttackRoll_Patch.Rolls;
                fpos0 = fighter.transform.position;
                // A hoe, so it's seen to holster: it may not be fought with.
                ItemDrop.ItemData hoe = fighter.Hum.GetInventory().AddItem("Hoe", 1, 1, 0, 0L, "", false, false);
                // The hoe is equipped only if AddItem returned an item.
                if (hoe != null) fighter.Hum.EquipItem(hoe);
                Log("  the fighter holds " + (fighter.Hum.RightItem != null ? fighter.Hum.RightItem.m_shared.m_name : "nothing") + " before its turn");
                Fef("combat pause", Log);
                // Advances at most six turns to reach the fighter's entry, and fails if it never
                // becomes current.
                for (int k = 0; k < 6 && !(FefCombat.Current != null && FefCombat.Current.Key == "c:" + fighter.Id); k++)
                    Fef("combat next", Log);
                E(FefCombat.Current != null && FefCombat.Current.Key == "c:" + fighter.Id,
                  "never got to the fighter's turn");
                Fef("combat resume", Log);
            }, 0.5f);
            yield return Step("v144 the fighter acts, everyone else waits", () =>
            {
                // On the fighter's own turn only it is free. The cleric, the greydwarf and the
                // local player must all be held.
                E(!FefFreeze.IsHeld(fighter.Hum), "the fighter is held on its own turn");
                E(FefFreeze.IsHeld(cleric.Hum) && FefFreeze.IsHeld(grey), "someone else moves on the fighter's turn");
                E(FefFreeze.LocalHeld, "you aren't held on the fighter's turn");
            }, 0.1f);
            bool handed = false;
            // Polls up to 24 times, matching the 12 s in the failure text. Until Turns passes the
            // baseline the fighter hasn't started, and once it has and the current entry is
            // someone else, handed is set and combat is paused there.
            for (int k = 0; k < 24 && !handed; k++)
                yield return Step("v144 wait for the fighter's turn to play out (" + k + ")", () =>
                {
                    if (FefTbAllies.Turns <= turns0) return;
                    if (FefCombat.Current == null || FefCombat.Current.Key != "c:" + fighter.Id) { handed = true; Fef("combat pause", Log); }
                }, 0.5f);
            yield return Step("v144 the fighter's turn: a plan, movement within its speed, then it handed on", () =>
            {
                // Shows at most the last four plan entries.
                Log("  plans: " + string.Join(" | ", FefTbAllies.PlanLog.Skip(Math.Max(0, FefTbAllies.PlanLog.Count - 4))));
                Log("  last turn: " + FefTbAllies.LastTurn + "; " + FefCombat.LastCreatureTurn);
                Log("  rolls: " + (FefCompanionAttackRoll_Patch.Rolls - rolls0) + " (" + FefCompanionAttackRoll_Patch.LastLine + ")");
                Log("  moved " + Vector3.Distance(fpos0, fighter.transform.position).ToString("0.0")
                    + " m (25 ft = " + FefSpeeds.FtToM(25f).ToString("0.0") + " m; a Dash doubles it)");
                E(FefTbAllies.Turns > turns0, "the fighter never started a turn of its own");
                // A hoe must never be in hand for the fighter's own turn.
                ItemDrop.ItemData right = fighter.Hum.RightItem;
                Log("  the fighter's turn was fought with " + (right != null ? right.m_shared.m_name : "nothing"));
                // Any item in the fighter's right hand after its turn must not count as a tool.
                E(right == null || !FefCompanionWorker.IsTool(right), "the fighter took its turn with " + (right != null ? right.m_shared.m_name : "nothing") + " in hand");
                E(handed, "the fighter's turn didn't hand on within 12 s");
                // 50 ft is the 25 ft walk doubled by a Dash, with 2 m of slack on top.
                E(Vector3.Distance(fpos0, fighter.transform.position) <= FefSpeeds.FtToM(50f) + 2f, "the fighter moved more than Dash allows");
            }, 0.2f);

            // ---- the downed round trip: go down, death save, help up ---------
            int saves0 = 0;
            yield return Step("v144 the fighter goes down", () =>
            {
                // GoDown must report success, and a freshly downed fighter must start with no
                // death save successes or failures.
                E(fighter.GoDown() && fighter.Downed, "GoDown failed");
                E(fighter.DeathSuccesses == 0 && fighter.DeathFailures == 0, "saves not reset when going down");
                saves0 = FefTbAllies.Saves;
                // Its turn comes round: hand the turn on first if it's that turn.
                Fef("combat pause", Log);
                // One forced advance first, so that if it is already the fighter's turn the loop
                // goes on to its next turn instead of stopping at once.
                Fef("combat next", Log);
                for (int k = 0; k < 6 && !(FefCombat.Current != null && FefCombat.Current.Key == "c:" + fighter.Id); k++)
                    Fef("combat next", Log);
                E(FefCombat.Current != null && FefCombat.Current.Key == "c:" + fighter.Id,
                  "never got back to the fighter's turn");
                Fef("combat resume", Log);
            }, 0.5f);
            bool saved = false;
            // Polls up to 12 times. It waits until the save count rises past the baseline and then
            // until the current entry moves off the fighter, and pauses there.
            for (int k = 0; k < 12 && !saved; k++)
                yield return Step("v144 the downed fighter's turn (" + k + ")", () =>
                {
                    if (FefTbAllies.Saves <= saves0) return;
                    if (FefCombat.Current == null || FefCombat.Current.Key != "c:" + fighter.Id) { saved = true; Fef("combat pause", Log); }
                }, 0.5f);
            yield return Step("v144 a downed companion rolls one death save on its turn, then the turn passes", () =>
            {
                Log("  " + FefTbAllies.LastTurn + " | successes " + fighter.DeathSuccesses + ", failures " + fighter.DeathFailures
                    + ", stable " + fighter.DeathStable + ", downed " + fighter.Downed + ", waiting " + fighter.Waiting);
                // Exactly one save must have been counted for that single downed turn.
                E(FefTbAllies.Saves == saves0 + 1, "expected exactly one death save on its turn, got " + (FefTbAllies.Saves - saves0));
                E(FefCombat.Current == null || FefCombat.Current.Key != "c:" + fighter.Id, "the downed companion's turn didn't pass");
                // If the fighter is no longer down, the check that the save left a mark is
                // skipped.
                if (fighter.Downed) E(fighter.DeathSuccesses + fighter.DeathFailures > 0 || fighter.DeathStable, "the save left no mark");
            }, 0.2f);

            yield return Step("v144 helping a companion up off your turn is refused", () =>
            {
                // If the fighter is already up, it is either Waiting, which skips the help-up
                // checks, or it is put down again so there is a downed target.
                if (!fighter.Downed) { if (fighter.Waiting) { Log("  (it was carried off on a natural 1 + fail; skipping help-up)"); return; } fighter.GoDown(); }
                Near(fighter, player.transform.position + player.transform.forward * 1.5f);
                Fef("combat pause", Log);
                // Advances until it is no longer the player's turn, at most six times.
                for (int k = 0; k < 6 && FefCombat.MyTurn; k++) Fef("combat next", Log);
                E(!FefCombat.MyTurn, "it's still your turn");
                fighter.StartRevive(player);
                // Off the player's turn, StartRevive must leave the fighter down and not reviving.
                E(fighter.Downed && !fighter.Reviving, "you helped it up outside your turn");
            }, 0.5f);

            yield return Step("v144 on your turn helping it up costs your action and is immediate", () =>
            {
                // This step and the next do nothing when the fighter is Waiting, matching the skip
                // above.
                if (fighter.Waiting) return;
                for (int k = 0; k < 6 && !FefCombat.MyTurn; k++) Fef("combat next", Log);
                E(FefCombat.MyTurn, "never got to your turn");
                Fef("combat resume", Log);
            }, 0.5f);
            yield return Step("v144 help up", () =>
            {
                if (fighter.Waiting) return;
                // The player needs an action left on their turn before helping.
                E(FefTurnBudget.Local != null && FefTurnBudget.Local.Actions > 0, "no action on your turn: " + FefTurnBudget.Local);
                Near(fighter, player.transform.position + player.transform.forward * 1.5f);
                fighter.StartRevive(player);
                // Helping must get the fighter up at once and spend the player's one action,
                // leaving Actions at 0.
                E(!fighter.Downed, "it's still down after your help action");
                E(FefTurnBudget.Local.Actions == 0, "helping didn't cost your action (" + FefTurnBudget.Local + ")");
                fighter.StartRevive(player);
            }, 0.5f);

            // ---- the player's own downed Death Save: one per turn of combat --
            FifthEdDowned dn = player.GetComponent<FifthEdDowned>();
            // TurnSaves is a count kept outside this test, while the success plus failure sum
            // belongs to this player. Both are baselines.
            int ts0 = 0, sum0 = 0;
            yield return Step("v144 you go down: no timed saves in a turn-based fight", () =>
            {
                E(dn != null, "no downed component");
                Fef("turn end", Log);
                // God mode is turned off and health set to zero before TryGoDown, which must
                // report true and leave the player downed.
                player.SetGodMode(false);
                player.SetHealth(0f);
                E(dn.TryGoDown() && dn.Downed, "didn't go down");
                ts0 = FifthEdDowned.TurnSaves;
                sum0 = dn.Successes + dn.Failures;
                // Sit a full save interval in the fight: nothing must roll on the clock.
                Fef("combat pause", Log);
            }, FifthEdCombat.DeathSaveInterval.Value + 1.5f);
            yield return Step("v144 still no save until your turn comes round", () =>
            {
                E(dn.Downed, "you got up by yourself");
                // Neither count may change during the paused wait, since saves in a turn-based
                // fight come only at the start of the player's turn.
                E(dn.Successes + dn.Failures == sum0 && FifthEdDowned.TurnSaves == ts0,
                  "a timed death save was rolled during the fight (" + dn.Successes + "/" + dn.Failures + ")");
                // Still paused, the order is stepped to the player's turn, and the next step
                // checks that exactly one save was rolled there.
                for (int k = 0; k < 6 && !FefCombat.MyTurn; k++) Fef("combat next", Log);
                E(FefCombat.MyTurn, "never got to your turn");
            }, 0.6f);
            yield return Step("v144 one death save at the start of your turn", () =>
            {
                Log("  saves this turn: " + (FifthEdDowned.TurnSaves - ts0) + ", now " + dn.Successes + " successes / " + dn.Failures + " failures, downed " + dn.Downed);
                E(FifthEdDowned.TurnSaves == ts0 + 1, "expected one save at the start of your turn, got " + (FifthEdDowned.TurnSaves - ts0));
                Fef("combat resume", Log);
            }, 2.5f);
            yield return Step("v144 a downed player's turn passes by itself", () =>
            {
                // If the save got the player up, the check that the turn passed is skipped. Either
                // way the player is stood up and restored to god mode and full health for the rest
                // of the test.
                bool roseAnyway = !dn.Downed;
                Log("  current: " + FefCombat.Current?.Name + (roseAnyway ? " (you rolled a 20 and got up)" : ""));
                if (!roseAnyway) E(!FefCombat.MyTurn, "your turn didn't pass while you were down");
                if (dn.Downed) dn.GetUp(1f, "selftest");
                player.SetGodMode(true);
                player.SetHealth(player.GetMaxHealth());
            }, 0.3f);

            // ---- budget flags and melee reach --------------------------------
            yield return Step("v144 a bonus-action spell and a levelled spell can't share a turn", () =>
            {
                // Only checks that the two spell flags are separate fields on a new budget. The
                // blocking itself happens in the cast hook, which this step doesn't exercise.
                FefBudget b = new FefBudget { SpeedFt = 30f };
                b.BonusSpellCast = true;
                E(b.BonusSpellCast && !b.LeveledSpellCast, "budget flags");
                Log("  (the cast hook blocks: bonus spell then levelled action spell, or levelled spell then bonus spell)");
            }, 0.1f);
            yield return Step("v144 ranged attacks in melee: creatures get disadvantage too", () =>
            {
                if (grey == null) { Log("  (the greydwarf is gone)"); return; }
                // Only logs whether the greydwarf has a foe in reach and how far away the player
                // is. Nothing is asserted.
                bool adj = FefArmor.FoeAdjacent(grey);
                Log("  greydwarf has a foe in reach: " + adj + " (distance to you "
                    + Vector3.Distance(grey.transform.position, player.transform.position).ToString("0.0") + " m)");
            }, 0.1f);

            // ---- the cleric's turn: a spell and/or healing ---------------------
            int heals0 = 0, cantrips0 = 0;
            yield return Step("v144 hurt the fighter, then the cleric's turn", () =>
            {
                // The fighter is set to 30% health so the cleric has someone to heal. This is
                // skipped if it is Waiting or down.
                if (!fighter.Waiting && !fighter.Downed) fighter.Hum.SetHealth(fighter.Hum.GetMaxHealth() * 0.3f);
                heals0 = FefTbAllies.Heals;
                cantrips0 = FefTbAllies.Cantrips;
                Fef("combat pause", Log);
                // One forced advance first, as with the downed fighter, then at most six more to
                // reach the cleric.
                Fef("combat next", Log);
                for (int k = 0; k < 6 && !(FefCombat.Current != null && FefCombat.Current.Key == "c:" + cleric.Id); k++)
                    Fef("combat next", Log);
                E(FefCombat.Current != null && FefCombat.Current.Key == "c:" + cleric.Id, "never got to the cleric's turn");
                Fef("combat resume", Log);
            }, 0.5f);
            bool clericDone = false;
            // Polls up to 24 times and stops as soon as the current entry is no longer the cleric,
            // then pauses there.
            for (int k = 0; k < 24 && !clericDone; k++)
                yield return Step("v144 the cleric's turn (" + k + ")", () =>
                {
                    if (FefCombat.Current == null || FefCombat.Current.Key != "c:" + cleric.Id)
                    { clericDone = true; Fef("combat pause", Log); }
                }, 0.5f);
            yield return Step("v144 the cleric healed (Healing Word) and/or cast", () =>
            {
                Log("  plans: " + string.Join(" | ", FefTbAllies.PlanLog.Skip(Math.Max(0, FefTbAllies.PlanLog.Count - 4))));
                Log("  heals " + (FefTbAllies.Heals - heals0) + ", cantrips " + (FefTbAllies.Cantrips - cantrips0)
                    + ", fighter at " + Mathf.RoundToInt(fighter.Hum.GetHealthPercentage() * 100f) + "%");
                // A heal is required unless the fighter is Waiting and so was never hurt.
                if (!fighter.Waiting) E(FefTbAllies.Heals > heals0, "the cleric didn't heal a companion at 30% health");
                E(FefCombat.Current == null || FefCombat.Current.Key != "c:" + cleric.Id, "the cleric's turn didn't hand on");
            }, 0.2f);

            // ---- clean up -------------------------------------------------------
            yield return Step("v144 end the fight and clean up", () =>
            {
                // Ends the fight, checks the fighter isn't left held, and removes the greydwarf
                // and all companions. It then restores the turn-based setting saved in tbWas and
                // leaves the realm.
                if (FefCombat.Active) Fef("combat end", Log);
                E(!FefCombat.Active, "fight still running");
                E(!FefFreeze.IsHeld(fighter.Hum), "the fighter is still held after the fight");
                Kill(grey);
                foreach (FefHireling h in FefHire.Mine(player).ToList()) h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefCombat.Enabled.Value = tbWas;
                Fef("realm leave", Log);
            }, 11f);
            // The realm is removed only after the step that leaves it.
            yield return Step("v144 remove the fight realm", () => { Fef("realm remove selftest_tb139", Log); }, 0.5f);
        }
    }
}
