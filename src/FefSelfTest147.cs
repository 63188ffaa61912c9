/*
 * Runs a scripted series of turn-based combat checks as coroutine steps, each handed to the
 * caller's Step function with a name, an action and a wait. Steps first clears companions, any
 * fight and any realm, builds and enters a dedicated realm, and saves the combat timer settings.
 * It then runs five scripted fights through RunFight, the reaction, skip, opportunity-attack and
 * prone/stable checks in Deviations, and the ranger, cleric and fighter duels in CompanionPolish.
 * Finally it restores the saved settings and removes the realm. Every command goes through Fef,
 * which logs the reply, and every check goes through E, which throws to fail the step. Locals
 * captured by the step lambdas carry values between steps, so the order of steps matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// A gauntlet of turn-based fights, each checked by the 2014 rules audit (<see cref="FefCombatAudit"/>).
/// It runs inside a realm built for the test and drives the fights through the command front end:
/// <list type="bullet">
/// <item>companions alone or in pairs, and a downed companion, against greydwarfs, a troll, wolves and
///       draugr archers, each fight running until everyone has had a turn;</item>
/// <item>a creature's reaction coming back at the start of its own turn, and <c>combat skip</c>;</item>
/// <item>opportunity attacks taken and provoked by a companion;</item>
/// <item>standing up from prone, and a stable downed player waking only after the fight;</item>
/// <item>a ranger shooting from range, a cleric healing and getting away, and a fighter's Second Wind.</item>
/// </list>
/// </summary>
public static class FefSelfTest147
{
    /// <summary>
    /// Fails the current step by throwing with the given message when the condition is false.
    /// Nothing is caught here, so the exception reaches whatever runs the step.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok)
            throw new Exception(what);
    }

    /// <summary>
    /// Runs one admin command line through the test entry point and returns its trimmed reply. The
    /// reply is also logged after the command, with each newline indented so that replies spanning
    /// several lines stay grouped under it.
    /// </summary>
    private static string Fef(string line, Action<string> Log)
    {
        string reply = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + reply.Replace("\n", "\n    "));
        return reply;
    }

    /// <summary>
    /// Public entry: forwards every object from Steps one by one, so the caller drives the whole
    /// sequence as a single coroutine.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (object step in Steps(player, Step, Log))
            yield return step;
    }

    /// <summary>
    /// Instantiates a registered prefab at a position, facing along the given direction, and
    /// returns its Character component. Returns null when the prefab name isn't registered in the
    /// scene; callers turn that into a failed check.
    /// </summary>
    private static Character SpawnAt(string prefab, Vector3 at, Vector3 face)
    {
        GameObject go = ZNetScene.instance.GetPrefab(prefab);
        if (go == null)
            return null;
        return UnityEngine.Object.Instantiate(go, at, Quaternion.LookRotation(face)).GetComponent<Character>();
    }

    /// <summary>
    /// Removes a spawned creature. A valid network view is destroyed through the view so that the
    /// networked object goes too; otherwise the plain game object is destroyed. A null creature is
    /// ignored.
    /// </summary>
    private static void Kill(Character c)
    {
        if (c == null)
            return;
        ZNetView view = c.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.Destroy();
            return;
        }
        UnityEngine.Object.Destroy(c.gameObject);
    }

    /// <summary>
    /// Returns the first of the player's hirelings that isn't in the set taken before a spawn. It
    /// relies on exactly one companion having joined since that snapshot; with none it returns
    /// null.
    /// </summary>
    private static FefHireling NewestCompanion(Player player, HashSet<FefHireling> before)
    {
        return FefHire.Mine(player).FirstOrDefault(h => !before.Contains(h));
    }

    /// <summary>
    /// Teleports a companion and pins it to the spot it lands on for half a second. The pin uses
    /// the real transform position after the teleport, not the requested point.
    /// </summary>
    private static void Near(FefHireling h, Vector3 at)
    {
        h.TeleportTo(at);
        h.TestPin = h.transform.position;
        h.TestPinUntil = Time.time + 0.5f;
    }

    /// <summary>
    /// Formats a float with at most one decimal and a dot separator: 12.34 becomes "12.3" and 5
    /// becomes "5".
    /// </summary>
    private static string S(float f)
    {
        return f.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Steps captured by the lambdas below share state through the locals declared between them, so
    /// a later step reads what an earlier step's action stored.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        yield return Step("v147 start", () =>
        {
            Log("  a gauntlet of turn-based fights checked by the 2014 rules audit (FefCombatAudit)");
        }, 0.2f);
        // Companions are quit and the saved roster emptied so that later lookups of "my
        // companions" start from none.
        yield return Step("v147 clean slate: no companions, no fight, out of any realm", () =>
        {
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            if (FefCombat.Active)
                Fef("combat end", Log);
            if (FefRealm.InstanceAt(player.transform.position) != null)
                Fef("realm leave", Log);
        }, 1f);
        // Waits 12 s when the player is still inside a realm at this point, giving the leave trip
        // time to finish, and otherwise only 0.1 s.
        yield return Step("v147 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);
        yield return Step("v147 build the gauntlet realm", () =>
        {
            // Removes any realm left over from an earlier run whose seed starts with the same
            // name, so that the build below starts from a fresh record.
            foreach (RealmRecord rec in FefRealm.Records.ToList())
            {
                if (rec.Seed.StartsWith("selftest fights139"))
                    Fef("realm remove " + rec.Key, Log);
            }
            // The build reply must contain "Built realm"; any other reply fails the run before
            // anything else depends on the realm.
            E(Fef("realm build selftest fights139 kind=camp biome=meadows time=noon weather=clear level=3", Log).Contains("Built realm"), "build failed");
        }, 2f);
        yield return Step("v147 open it", () =>
        {
            Fef("realm open selftest_fights139", Log);
        }, 12f);

        // Defaults used if the settings can't be read: 0 s for the player timer and 8 s for the
        // creature timer. They are overwritten in the step below and written back in the restore
        // step.
        bool tbWas = false;
        float tsWas = 0f;
        float mtWas = 8f;
        yield return Step("v147 settings: no automatic fights, a 6 s player timer, 8 s creature turns", () =>
        {
            // The 12 s wait after opening must have moved the player into the realm, since every
            // later spawn is placed on the realm's ground.
            E(FefRealm.InstanceAt(player.transform.position) != null, "not inside the realm");
            tbWas = FefCombat.Enabled.Value;
            tsWas = FefCombat.TurnSeconds != null ? FefCombat.TurnSeconds.Value : 0f;
            mtWas = FefCombat.MonsterTurnSeconds != null ? FefCombat.MonsterTurnSeconds.Value : 8f;
            // Turns automatic fights off, so a fight starts only when a step runs "combat start".
            FefCombat.Enabled.Value = false;
            Fef("combat timer 6", Log);
            Fef("combat monstertimer 8", Log);
            // God mode keeps the player alive through the fights; Poll turns it back on if
            // anything clears it.
            player.SetGodMode(true);
        }, 0.3f);

        // Five fights, each with its foe prefab and a fallback used when that prefab isn't
        // registered. MaxSeconds bounds how long the fight may run before Poll gives up and the
        // results step fails on missing turns. Only the last fight sets DownFirst.
        Fight[] fights =
        {
            new Fight { Tag = "v147 a)", Title = "you + a dwarf fighter vs 2 greydwarfs", Companions = new[] { "male Dwarf Fighter" }, Foe = "Greydwarf", FoeFallback = "Greydwarf", FoeCount = 2, MaxSeconds = 45f },
            new Fight { Tag = "v147 b)", Title = "you + a cleric + a wizard vs a troll", Companions = new[] { "female Human Cleric", "male Human Wizard" }, Foe = "Troll", FoeFallback = "Greydwarf_Elite", FoeCount = 1, MaxSeconds = 60f },
            new Fight { Tag = "v147 c)", Title = "you alone vs 3 wolves (a pack, Multiattack 1)", Companions = new string[0], Foe = "Wolf", FoeFallback = "Greydwarf", FoeCount = 3, MaxSeconds = 45f },
            new Fight { Tag = "v147 d)", Title = "you + a fighter vs 2 draugr archers (ranged)", Companions = new[] { "male Human Fighter" }, Foe = "Draugr_Ranged", FoeFallback = "Skeleton", FoeCount = 2, MaxSeconds = 45f },
            new Fight { Tag = "v147 e)", Title = "a downed companion: death saves only on its own turns", Companions = new[] { "male Dwarf Fighter" }, Foe = "Greydwarf", FoeFallback = "Greydwarf", FoeCount = 1, DownFirst = true, MaxSeconds = 50f },
        };
        // Each fight runs to its own clean-up before the next begins, because RunFight ends every
        // fight and quits every companion.
        foreach (Fight fight in fights)
        {
            foreach (object step in RunFight(fight, player, Step, Log))
                yield return step;
        }
        // Deviations and CompanionPolish run in the same realm with the settings still changed;
        // only the step below restores them.
        foreach (object step in Deviations(player, Step, Log))
            yield return step;
        foreach (object step in CompanionPolish(player, Step, Log))
            yield return step;

        // Writes back both the stored setting values and the live timers, leaves the realm, and
        // leaves the player in god mode at full health.
        yield return Step("v147 restore the settings and leave", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            FefCombat.Enabled.Value = tbWas;
            if (FefCombat.TurnSeconds != null)
                FefCombat.TurnSeconds.Value = tsWas;
            FefCombat.Timer = tsWas;
            if (FefCombat.MonsterTurnSeconds != null)
                FefCombat.MonsterTurnSeconds.Value = mtWas;
            FefCombat.MonsterTimer = mtWas;
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            Fef("realm leave", Log);
        }, 11f);
        yield return Step("v147 remove the gauntlet realm", () =>
        {
            Fef("realm remove selftest_fights139", Log);
        }, 0.5f);
    }

    /// <summary>
    /// Records every combatant ever seen in the order, under its key, with a label of name and
    /// side, and collects the keys that are marked gone. Seen is never pruned, so a combatant that
    /// drops out of the order stays listed. That is why Missing also needs GoneKeys.
    /// </summary>
    private static void Snapshot(Fight f)
    {
        foreach (FefCombat.Entry entry in FefCombat.Order)
        {
            if (!f.Seen.ContainsKey(entry.Key))
                f.Seen[entry.Key] = entry.Name + " (" + (entry.IsPlayer ? "player" : entry.Ally ? "ally" : "enemy") + ")";
            if (entry.Gone)
                f.GoneKeys.Add(entry.Key);
        }
    }

    /// <summary>
    /// Returns the labels of seen combatants that have no turn counted by the audit and aren't
    /// gone. Once it is empty, everyone still standing has had at least one turn.
    /// </summary>
    private static List<string> Missing(Fight f)
    {
        return f.Seen
            .Where(kv => !FefCombatAudit.TurnCount.ContainsKey(kv.Key) && !f.GoneKeys.Contains(kv.Key))
            .Select(kv => kv.Value)
            .ToList();
    }

    /// <summary>
    /// Logs only the audit turn lines added since the last call and remembers how many it has
    /// shown. If the list has become shorter than that count, as after an audit reset, it starts
    /// again from the first line.
    /// </summary>
    private static void LogNew(Fight f, Action<string> Log)
    {
        List<string> lines = FefCombatAudit.TurnLines;
        if (f.Logged > lines.Count)
            f.Logged = 0;
        for (int i = f.Logged; i < lines.Count; i++)
            Log("  turn: " + lines[i]);
        f.Logged = lines.Count;
    }

    /// <summary>
    /// Audited turn count for a combatant key, with 0 for an empty key or one the audit hasn't
    /// counted.
    /// </summary>
    private static int TurnsOf(string key)
    {
        if (string.IsNullOrEmpty(key) || !FefCombatAudit.TurnCount.TryGetValue(key, out int turns))
            return 0;
        return turns;
    }

    /// <summary>
    /// One 1.5 s poll of a running fight. It logs new turn lines, snapshots the order, ends the
    /// player's own turn, and decides whether the fight is finished. The checks run in a fixed
    /// order: the fight ending by itself wins, then "everyone had a turn", then the time limit.
    /// </summary>
    private static void Poll(Fight f, Player player, Action<string> Log)
    {
        LogNew(f, Log);
        // The fight can end without "combat end", for example when every foe falls; the results
        // step then accepts missing turns only if the foes are all dead.
        if (!FefCombat.Active)
        {
            f.Finished = true;
            f.EndedByItself = true;
            Log("  the fight ended by itself after " + S(Time.time - f.StartedAt) + " s");
            return;
        }
        Snapshot(f);
        if (!player.InGodMode())
            player.SetGodMode(true);
        // Auto-passes the player's turn. The first poll that sees a new turn id only stamps the
        // time, and a later poll more than 0.8 s after that sends "turn end". Because polls are
        // 1.5 s apart, a player turn usually ends on the second poll that sees it.
        if (FefCombat.MyTurn)
        {
            if (FefCombat.TurnId != f.MyTurnId)
            {
                f.MyTurnId = FefCombat.TurnId;
                f.MyTurnAt = Time.time;
            }
            else if (Time.time - f.MyTurnAt > 0.8f)
            {
                FefAdmin.RunForTest("turn end");
            }
        }
        List<string> missing = Missing(f);
        // Only the downed-companion fight tracks a downed companion, and only the first hired
        // companion is the one that was put down.
        FefHireling down = f.DownFirst && f.Hires.Count > 0 ? f.Hires[0] : null;
        // The downed companion counts as done once it has had two audited turns, is gone from the
        // order, is no longer down, or doesn't exist. The other fights are always done here.
        bool downDone = !f.DownFirst || down == null || TurnsOf(f.DownKey) >= 2 || f.GoneKeys.Contains(f.DownKey) || !down.Downed;
        // Finishing also needs phase 2, the phase every other step requires before it reads the
        // order, so a fight still rolling initiative is never counted as finished.
        if (missing.Count == 0 && downDone && FefCombat.Phase == 2)
        {
            f.Finished = true;
            Log("  everyone has had a turn: round " + FefCombat.Round + ", " + S(Time.time - f.StartedAt) + " s, " + FefCombatAudit.Turns + " turns");
            return;
        }
        // The time limit only stops the polling; the failure itself is raised in the results step
        // from the same Missing list.
        if (Time.time - f.StartedAt > f.MaxSeconds)
        {
            f.Finished = true;
            f.TimedOut = true;
            Log("  time's up after " + S(Time.time - f.StartedAt) + " s (round " + FefCombat.Round + "), still waiting for: " + string.Join(", ", missing) + (downDone ? "" : " (and the downed companion's second turn)"));
        }
    }

    private static IEnumerable<object> RunFight(Fight f, Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // The companions step ends any fight left running, heals the player, checks they are still
        // in the realm, and spawns each listed companion beside the player.
        yield return Step(f.Tag + " " + f.Title + ": companions", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            E(!FefCombat.Active, "a fight is still running");
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            E(FefRealm.InstanceAt(player.transform.position) != null, "you're not inside the gauntlet realm any more");
            HashSet<FefHireling> known = new HashSet<FefHireling>(FefHire.Mine(player));
            // A flattened facing direction; an almost vertical facing falls back to world forward,
            // so that the cross product below still gives a usable side vector.
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            for (int n = 0; n < f.Companions.Length; n++)
            {
                string reply = Fef("companion spawn " + f.Companions[n], Log);
                E(reply.Contains("joins you"), "spawn failed: " + reply);
                FefHireling hire = NewestCompanion(player, known);
                E(hire != null, "the new companion (" + f.Companions[n] + ") wasn't found");
                known.Add(hire);
                f.Hires.Add(hire);
                // Companions alternate sides and widen in pairs, half a metre behind the player.
                // For n = 0, 1, 2 and 3 the side offsets are +2, -2, +4 and -4 m.
                Near(hire, player.transform.position + side * ((n % 2 == 0 ? 2f : -2f) * (1 + n / 2)) - fwd * 0.5f);
            }
        }, f.Companions.Length != 0 ? 2f : 0.2f);

        yield return Step(f.Tag + " foes, then combat start", () =>
        {
            FefRealmBuild.Instance realm = FefRealm.InstanceAt(player.transform.position);
            E(realm != null, "not inside the realm");
            // Clears the audit and takes baselines of the attack-roll and death-save counters
            // before the fight, so the results report only what happened during this fight.
            FefCombatAudit.Reset();
            f.Rolls0 = FefCompanionAttackRoll_Patch.Rolls;
            f.Saves0 = FefTbAllies.Saves;
            FefCompanionAttackRoll_Patch.LastLine = "";
            FefArmor.LastLine = "";
            // Falls back to the fight's fallback prefab when the chosen foe isn't registered, and
            // logs the swap.
            string prefab = ZNetScene.instance.GetPrefab(f.Foe) != null ? f.Foe : f.FoeFallback;
            if (prefab != f.Foe)
                Log("  (no " + f.Foe + " prefab - using " + prefab + ")");
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            for (int n = 0; n < f.FoeCount; n++)
            {
                // Foes stand 11 m ahead in a line centred on the player's facing, 2.5 m apart.
                // With three foes the offsets are -2.5, 0 and +2.5 m; with two they are -1.25 and
                // +1.25 m.
                Vector3 at = player.transform.position + fwd * 11f + side * ((n - (f.FoeCount - 1) / 2f) * 2.5f);
                // Sets the height from the realm's ground function at that point, plus 0.3 m, so
                // the foe doesn't spawn inside the terrain.
                at.y = realm.Anchor.y + realm.Ground(at.x - realm.Anchor.x, at.z - realm.Anchor.z) + 0.3f;
                Character foe = SpawnAt(prefab, at, -fwd);
                E(foe != null, "couldn't spawn " + prefab);
                f.Foes.Add(foe);
                // Each foe must be inside the realm within a 1.15 margin, or it might never take
                // part in the fight.
                E(realm.Contains(foe.transform.position, 1.15f), prefab + " #" + (n + 1) + " is outside the realm");
            }
            // StartedAt is set just before "combat start"; Poll's time limit and the log filter in
            // the results step both measure from it.
            f.StartedAt = Time.time;
            Fef("combat start", Log);
            E(FefCombat.Active, "combat start didn't start a fight");
        }, 3.5f);

        yield return Step(f.Tag + " the order: you, the companions (allies) and the foes", () =>
        {
            // Phase 2 is required; the 3.5 s wait of the previous step is meant to cover
            // initiative.
            E(FefCombat.Active && FefCombat.Phase == 2, "still rolling initiative (phase " + FefCombat.Phase + ")");
            Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
            Player me = Player.m_localPlayer;
            // The local player is matched by display name, ignoring case. Companions and foes are
            // matched by their keys, "c:" plus the id.
            E(FefCombat.Order.Any(e => e.IsPlayer && me != null && e.Name.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)), "you aren't in the order");
            foreach (FefHireling hire in f.Hires)
                E(FefCombat.Order.Any(e => e.Key == "c:" + hire.Id && e.Ally), hire.Name + " isn't in the order as an ally");
            int inOrder = f.Foes.Count(c => c != null && FefCombat.Order.Any(e => e.Key == "c:" + c.GetZDOID() && e.IsEnemy));
            E(inOrder == f.Foes.Count, "only " + inOrder + " of " + f.Foes.Count + " foes are in the order as enemies");
            Snapshot(f);
            // The companion is put down only after the first snapshot, so its key is already in
            // Seen and must get a turn while it is down.
            if (f.DownFirst)
            {
                FefHireling down = f.Hires[0];
                E(down.GoDown() && down.Downed, "GoDown failed");
                f.DownKey = "c:" + down.Id;
                Log("  " + down.Name + " is down; its saves: " + down.DeathSuccesses + "/" + down.DeathFailures);
            }
        }, 0.3f);

        // Enough 1.5 s polls to cover MaxSeconds plus two spares: 45 s gives 32 polls, 50 s gives
        // 36 and 60 s gives 42. The loop stops early once Poll sets Finished.
        int polls = Mathf.CeilToInt(f.MaxSeconds / 1.5f) + 2;
        for (int i = 0; i < polls; i++)
        {
            yield return Step(f.Tag + " the fight runs", () => Poll(f, player, Log), 1.5f);
            if (f.Finished)
                break;
        }

        yield return Step(f.Tag + " results: every turn by the 2014 rules", () =>
        {
            LogNew(f, Log);
            Log("  audit: " + FefCombatAudit.Summary());
            Log("  companion attack rolls: " + (FefCompanionAttackRoll_Patch.Rolls - f.Rolls0) + (string.IsNullOrEmpty(FefCompanionAttackRoll_Patch.LastLine) ? "" : " - last: " + FefCompanionAttackRoll_Patch.LastLine));
            Log("  monster attack roll on you (last): " + (string.IsNullOrEmpty(FefArmor.LastLine) ? "none" : FefArmor.LastLine));
            // Keeps the last ten log lines of the listed kinds since the fight began. The double
            // Reverse keeps them in time order.
            foreach (FefCombatLog.Line line in FefCombatLog.Lines
                .Where(ln => ln.At >= f.StartedAt && (ln.Kind == "roll" || ln.Kind == "save" || ln.Kind == "dash" || ln.Kind == "react" || ln.Kind == "help"))
                .Reverse().Take(10).Reverse())
            {
                Log("  log: " + line.Text);
            }
            if (f.Hires.Count > 0)
                Log("  ally plans: " + string.Join(" | ", FefTbAllies.PlanLog.Skip(Math.Max(0, FefTbAllies.PlanLog.Count - 4))));
            List<string> missing = Missing(f);
            // A fight that ended by itself passes if every foe is dead or gone, or if nobody was
            // left without a turn. Otherwise every seen combatant must have had a turn.
            if (f.EndedByItself)
            {
                E(f.Foes.All(c => c == null || c.IsDead()) || missing.Count == 0, "the fight ended by itself with foes still standing; no turn for: " + string.Join(", ", missing));
                if (missing.Count > 0)
                    Log("  (the foes fell before these had a turn: " + string.Join(", ", missing) + ")");
            }
            else
            {
                E(missing.Count == 0, "no turn within " + S(f.MaxSeconds) + " s for: " + string.Join(", ", missing));
            }
            E(FefCombatAudit.Violations.Count == 0, FefCombatAudit.Violations.Count + " rules violation(s): " + string.Join(" | ", FefCombatAudit.Violations.Take(6)));
            // Only ally turns with a movement and attack budget are checked. Movement may exceed
            // the allowance by up to 3 ft, so 33 ft passes on a 30 ft budget.
            foreach (FefCombatAudit.Turn turn in FefCombatAudit.Done.Where(t => t.Kind == "ally"))
            {
                if (turn.HaveBudget)
                {
                    E(turn.UsedFt <= turn.AllowedFt + 3f, turn.Name + " moved " + S(turn.UsedFt) + " ft of " + S(turn.AllowedFt) + " in round " + turn.Round);
                    E(turn.Swings <= turn.MaxSwings, turn.Name + " swung " + turn.Swings + " times (allowed " + turn.MaxSwings + ") in round " + turn.Round);
                }
            }
            // If any companion had a turn, at least one ally turn must have run with a budget on
            // this client, so the budget checks above can't pass by having nothing to check.
            if (f.Hires.Any(h => h != null && TurnsOf("c:" + h.Id) > 0))
                E(FefCombatAudit.Done.Any(t => t.Kind == "ally" && t.HaveBudget), "the companions had turns, but none ran on this client with a budget");
            // Death saves come from the counter baseline taken before the fight. There can be no
            // more saves than the downed companion's turns.
            if (f.DownFirst)
            {
                FefHireling down = f.Hires[0];
                int saves = FefTbAllies.Saves - f.Saves0;
                int turns = TurnsOf(f.DownKey);
                Log("  downed companion: " + turns + " turn(s), " + saves + " death save(s)" + (down != null ? ", now " + down.DeathSuccesses + "/" + down.DeathFailures + (down.DeathStable ? " stable" : "") + (down.Downed ? " down" : " up") + (down.Waiting ? ", carried off" : "") : ""));
                E(saves <= turns, "more death saves (" + saves + ") than turns (" + turns + ")");
                // A companion that is still down, not carried off and not stable must have rolled
                // at least one save if it had any turn.
                if (turns > 0 && down != null && down.Downed && !down.Waiting && !down.DeathStable)
                    E(saves >= 1, "the downed companion had " + turns + " turn(s) but rolled no death save");
            }
        }, 0.3f);

        yield return Step(f.Tag + " combat end", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            E(!FefCombat.Active, "fight still running");
        }, 0.5f);

        // Counts violations and finds companions still held before destroying anything. The checks
        // come after the clean-up, so a failure still leaves no foes or companions behind.
        yield return Step(f.Tag + " clean up", () =>
        {
            LogNew(f, Log);
            int violations = FefCombatAudit.Violations.Count;
            string firstViolations = string.Join(" | ", FefCombatAudit.Violations.Take(6));
            string held = string.Join(", ", f.Hires.Where(h => h != null && FefFreeze.IsHeld(h.Hum)).Select(h => h.Name));
            foreach (Character foe in f.Foes)
                Kill(foe);
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            player.SetHealth(player.GetMaxHealth());
            E(violations == 0, violations + " rules violation(s) at the end: " + firstViolations);
            E(held.Length == 0, held + " still held after the fight");
        }, 2f);
    }

    /// <summary>
    /// Finds the live creature for a combatant key by dropping its two-character prefix and parsing
    /// the rest as an id. It returns null for keys shorter than 3 characters, ids that don't parse,
    /// a missing scene or no instance.
    /// </summary>
    private static Character ByKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length < 3 || !FefFreeze.TryId(key.Substring(2), out ZDOID id) || ZNetScene.instance == null)
            return null;
        GameObject go = ZNetScene.instance.FindInstance(id);
        if (go == null)
            return null;
        return go.GetComponent<Character>();
    }

    /// <summary>
    /// Puts a point 0.1 m above the realm's ground when it lies inside a realm, and leaves it
    /// unchanged otherwise.
    /// </summary>
    private static Vector3 OnGround(Vector3 p)
    {
        FefRealmBuild.Instance realm = FefRealm.InstanceAt(p);
        if (realm != null)
            p.y = realm.Anchor.y + realm.Ground(p.x - realm.Anchor.x, p.z - realm.Anchor.z) + 0.1f;
        return p;
    }

    /// <summary>
    /// Moves a creature directly by writing both the transform and the rigidbody position and
    /// zeroing its velocity. A companion is also pinned at the spot for 0.25 s.
    /// </summary>
    private static void Put(Character c, Vector3 p)
    {
        if (c == null)
            return;
        FefHireling hire = c.GetComponent<FefHireling>();
        if (hire != null)
        {
            hire.TestPin = p;
            hire.TestPinUntil = Time.time + 0.25f;
        }
        c.transform.position = p;
        Rigidbody body = c.m_body;
        if (body != null)
        {
            body.position = p;
            body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Spawns one foe per prefab name, ahead by the given distance, 3 m apart and centred on the
    /// player's facing. An unregistered name becomes a Greydwarf, and any failed spawn fails the
    /// step.
    /// </summary>
    private static List<Character> SpawnFoes(Player player, string[] prefabs, float ahead, Action<string> Log)
    {
        List<Character> spawned = new List<Character>();
        FefRealmBuild.Instance realm = FefRealm.InstanceAt(player.transform.position);
        E(realm != null, "not inside the realm");
        Vector3 fwd = player.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f)
            fwd = Vector3.forward;
        fwd.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        for (int n = 0; n < prefabs.Length; n++)
        {
            string prefab = ZNetScene.instance.GetPrefab(prefabs[n]) != null ? prefabs[n] : "Greydwarf";
            Vector3 at = player.transform.position + fwd * ahead + side * ((n - (prefabs.Length - 1) / 2f) * 3f);
            at.y = realm.Anchor.y + realm.Ground(at.x - realm.Anchor.x, at.z - realm.Anchor.z) + 0.3f;
            Character foe = SpawnAt(prefab, at, -fwd);
            E(foe != null, "couldn't spawn " + prefab);
            spawned.Add(foe);
        }
        Log("  spawned " + string.Join(", ", spawned.Select(c => c.m_name)));
        return spawned;
    }

    private static IEnumerable<object> Deviations(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // One Passer is shared by all the loops below, so the player's turns keep ending while
        // these checks run unattended.
        Passer pass = new Passer();
        List<Character> foes = null;
        yield return Step("v147 f) reactions and skip: two foes, combat start", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            FefCombatAudit.Reset();
            // Foe 0 is a Greydwarf; foe 1 is a Skeleton, or a Greydwarf if the skeleton isn't
            // registered. Foe 1 is the one whose reaction is tracked.
            foes = SpawnFoes(player, new[] { "Greydwarf", "Skeleton" }, 12f, Log);
            Fef("combat start", Log);
            E(FefCombat.Active, "combat start didn't start a fight");
        }, 3.5f);
        yield return Step("v147 f) the order", () =>
        {
            E(FefCombat.Active && FefCombat.Phase == 2, "still rolling initiative (phase " + FefCombat.Phase + ")");
            Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
            E(foes.All(c => c != null && FefCombat.Order.Any(e => e.Key == "c:" + c.GetZDOID())), "a foe isn't in the order");
        }, 0.2f);

        // The tracked key and id are taken from the foes list as it stands after the two steps
        // above, and stay empty or ZDOID.None if there is no second foe.
        string xKey = foes != null && foes.Count > 1 && foes[1] != null ? "c:" + foes[1].GetZDOID() : "";
        ZDOID xId = foes != null && foes.Count > 1 && foes[1] != null ? foes[1].GetZDOID() : ZDOID.None;
        bool marked = false;
        bool backAtOwn = false;
        bool crossedRound = false;
        int seenTurn = -1;
        int markRound = 0;
        List<string> early = new List<string>();
        float until = Time.time + 45f;
        // Frame loop of up to 45 s. It marks the tracked foe's reaction spent on some other
        // combatant's turn, then, on each new turn id, checks that the reaction stays spent until
        // the foe's own turn begins and is free at its start. It stops early when the fight ends
        // or that turn is reached.
        while (Time.time < until && FefCombat.Active && !backAtOwn)
        {
            pass.Tick();
            FefCombat.Entry now = FefCombat.Current;
            if (now != null && FefCombat.Phase == 2)
            {
                // Marks only when the current turn belongs to someone else and is new. seenTurn
                // starts at -1, so the first such turn qualifies.
                if (!marked && now.Key != xKey && FefCombat.TurnId != seenTurn)
                {
                    FefCombatPlus.MarkReacted(xId);
                    marked = true;
                    markRound = FefCombat.Round;
                    seenTurn = FefCombat.TurnId;
                    Log("  marked " + xKey + "'s reaction spent on " + now.Name + "'s turn (round " + markRound + ", turn " + seenTurn + ")");
                }
                else if (marked && FefCombat.TurnId != seenTurn)
                {
                    seenTurn = FefCombat.TurnId;
                    // Crossing into a new round is logged but not required; the reaction must last
                    // past a round change and come back only on its own turn.
                    if (FefCombat.Round != markRound)
                        crossedRound = true;
                    bool spent = FefCombatPlus.ReactionUsed(xId);
                    if (now.Key == xKey)
                    {
                        backAtOwn = true;
                        if (spent)
                            early.Add("still spent at the start of its own turn (round " + FefCombat.Round + ")");
                    }
                    else if (!spent)
                    {
                        early.Add("came back on " + now.Name + "'s turn (round " + FefCombat.Round + ")");
                    }
                }
            }
            yield return null;
        }
        yield return Step("v147 f) a creature's reaction comes back at the start of its own turn", () =>
        {
            Log("  marked " + marked + ", its turn came " + backAtOwn + ", a new round began in between " + crossedRound + (early.Count > 0 ? ", problems: " + string.Join("; ", early) : ""));
            E(marked && backAtOwn, "never saw the foe's own turn after marking its reaction");
            E(early.Count == 0, string.Join("; ", early));
        }, 0.2f);

        until = Time.time + 30f;
        // Waits up to 30 s, still passing the player's turns, so the skip below happens in round 2
        // or later.
        while (Time.time < until && FefCombat.Active && FefCombat.Round < 2)
        {
            pass.Tick();
            yield return null;
        }

        string yKey = "";
        int y0 = 0;
        Dictionary<string, int> others = new Dictionary<string, int>();
        yield return Step("v147 f) combat skip someone later in the order in round 2+", () =>
        {
            E(FefCombat.Active && FefCombat.Round >= 2, "the fight didn't reach round 2 (round " + FefCombat.Round + ")");
            FefCombat.Entry cur = FefCombat.Current;
            // Prefers a non-player combatant other than the one whose turn it is, and falls back
            // to anyone else still in the order. The skip command takes the 1-based position in
            // the order.
            FefCombat.Entry pick = FefCombat.Order.FirstOrDefault(e => !e.Gone && !ReferenceEquals(e, cur) && !e.IsPlayer)
                ?? FefCombat.Order.FirstOrDefault(e => !e.Gone && !ReferenceEquals(e, cur));
            E(pick != null, "nobody else to skip");
            yKey = pick.Key;
            y0 = TurnsOf(yKey);
            // Keeps the current turn counts of everyone else still in the order, to check
            // afterwards that each of them has had another turn.
            foreach (FefCombat.Entry other in FefCombat.Order)
            {
                if (!other.Gone && other.Key != yKey)
                    others[other.Key] = TurnsOf(other.Key);
            }
            Fef("combat skip #" + (FefCombat.Order.IndexOf(pick) + 1), Log);
            Log("  round " + FefCombat.Round + ", " + (cur != null ? cur.Name : "?") + "'s turn; skipping " + pick.Name + " (" + y0 + " turns so far)");
        }, 0.2f);

        until = Time.time + 45f;
        // Waits up to 45 s until every recorded combatant has more turns than its snapshot, which
        // means a full pass of the order has gone by since the skip.
        while (Time.time < until && FefCombat.Active && others.Any(kv => TurnsOf(kv.Key) <= kv.Value))
        {
            pass.Tick();
            yield return null;
        }
        yield return Step("v147 f) the skipped one lost its turn, everyone else had one", () =>
        {
            Log("  " + string.Join(", ", others.Select(kv => kv.Key + " " + kv.Value + "->" + TurnsOf(kv.Key))) + "; skipped " + yKey + " " + y0 + "->" + TurnsOf(yKey) + ", round " + FefCombat.Round);
            E(others.All(kv => TurnsOf(kv.Key) > kv.Value), "not everyone else had a turn yet");
            // The skipped combatant's count must not change over that whole pass.
            E(TurnsOf(yKey) == y0, "the skipped combatant still got its turn (" + y0 + " -> " + TurnsOf(yKey) + ")");
            List<string> faults = FefCombatAudit.Violations.Where(v => v.Contains("reaction") || v.Contains("skip")).ToList();
            E(faults.Count == 0, string.Join(" | ", faults));
            if (FefCombat.Active)
                Fef("combat end", Log);
            if (foes != null)
            {
                foreach (Character foe in foes)
                    Kill(foe);
            }
        }, 1f);

        FefHireling hire = null;
        Character gd = null;
        // Default reach for the companion; the step below replaces it with the weapon's AI attack
        // range, but never less than 2.
        float reachA = 2f;
        float reachB = 0f;
        yield return Step("v147 g) companion opportunity attacks: a fighter and a greydwarf next to it", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            FefCombatAudit.Reset();
            HashSet<FefHireling> known = new HashSet<FefHireling>(FefHire.Mine(player));
            string reply = Fef("companion spawn male Dwarf Fighter", Log);
            E(reply.Contains("joins you"), "spawn failed: " + reply);
            hire = NewestCompanion(player, known);
            E(hire != null, "the companion wasn't found");
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.forward;
            fwd.Normalize();
            // The fighter stands 8 m ahead and the greydwarf 9.5 m ahead, 1.5 m apart, so each
            // begins inside the other's reach.
            Near(hire, OnGround(player.transform.position + fwd * 8f));
            gd = SpawnFoes(player, new[] { "Greydwarf" }, 9.5f, Log)[0];
            if (gd != null)
            {
                // Sixty times the maximum health keeps the greydwarf alive through both
                // opportunity attacks.
                gd.SetMaxHealth(gd.GetMaxHealth() * 60f);
                gd.SetHealth(gd.GetMaxHealth());
            }
        }, 2f);
        yield return Step("v147 g) combat start", () =>
        {
            Fef("combat start", Log);
            E(FefCombat.Active, "combat start didn't start a fight");
        }, 3.5f);
        yield return Step("v147 g) the order and the weapons", () =>
        {
            E(FefCombat.Active && FefCombat.Phase == 2, "still rolling initiative (phase " + FefCombat.Phase + ")");
            Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
            E(FefCombat.Order.Any(e => e.Key == "c:" + hire.Id && e.Ally), "the companion isn't in the order");
            ItemDrop.ItemData weapon = hire.Hum.GetCurrentWeapon();
            Log("  companion weapon: " + (weapon != null ? weapon.m_shared.m_name + " (" + weapon.m_shared.m_skillType + ", ai range " + S(weapon.m_shared.m_aiAttackRange) + ")" : "none"));
            E(FefReactions.IsMeleeWeapon(weapon), "the companion holds no melee weapon");
            // reachA comes from the companion's weapon and reachB from FefCombatPlus.MeleeReach
            // for the greydwarf. The walks below start inside these distances and end past them.
            reachA = Mathf.Max(2f, weapon.m_shared.m_aiAttackRange);
            reachB = FefCombatPlus.MeleeReach(gd, out ItemDrop.ItemData foeWeapon);
            Log("  greydwarf melee reach " + S(reachB) + " m (" + (foeWeapon != null ? foeWeapon.m_shared.m_name : "none") + ")");
            E(reachB > 0f, "the greydwarf has no melee weapon");
        }, 0.2f);

        int oa0 = FefCombatPlus.AllyOAs;
        int rolls0 = FefCompanionAttackRoll_Patch.Rolls;
        bool aDone = false;
        string aNote = "";
        until = Time.time + 50f;
        // On the greydwarf's own turn, holds it inside the companion's reach for four frames, then
        // walks it away 0.2 m per frame until it is past reachA plus its radius plus 1.5 m. With
        // reachA 2 and radius 0.5, that runs from 1.2 m to 4 m, about fifteen frames.
        while (Time.time < until && FefCombat.Active && !aDone)
        {
            pass.Tick();
            if (gd != null && hire != null && FefCombat.IsCurrent(gd.GetZDOID()) && FefCombat.Phase == 2)
            {
                bool had = FefCombatPlus.ReactionUsed(hire.Id);
                Vector3 dir = gd.transform.position - hire.transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                    dir = Vector3.forward;
                dir.Normalize();
                // The start is 0.8 m inside reach, but never closer than 0.6 m. Distances are
                // measured from the companion's position, with the greydwarf's radius added to
                // each.
                float start = Mathf.Max(0.6f, reachA - 0.8f);
                float end = reachA + gd.GetRadius() + 1.5f;
                Vector3 basePos = hire.transform.position;
                for (int k = 0; k < 4; k++)
                {
                    Put(gd, OnGround(basePos + dir * (start + gd.GetRadius())));
                    yield return null;
                }
                for (float dd = start; dd <= end; dd += 0.2f)
                {
                    Put(gd, OnGround(basePos + dir * (dd + gd.GetRadius())));
                    yield return null;
                }
                aNote = "companion reaction spent before: " + had + ", walked the greydwarf from " + S(start) + " to " + S(end) + " m";
                aDone = true;
                break;
            }
            yield return null;
        }
        yield return Step("v147 g) (a) the companion takes its opportunity attack", () =>
        {
            Log("  " + aNote + "; companion OAs " + (FefCombatPlus.AllyOAs - oa0) + ", last: " + FefCombatPlus.LastAllyOA + ", attack rolls " + (FefCompanionAttackRoll_Patch.Rolls - rolls0) + " (" + FefCompanionAttackRoll_Patch.LastLine + ")");
            E(aDone, "never saw the greydwarf's turn");
            E(FefCombatPlus.AllyOAs > oa0, "no opportunity attack from the companion");
            // A companion's opportunity attack uses its reaction, so the reaction must now be
            // marked spent.
            E(FefCombatPlus.ReactionUsed(hire.Id), "the companion's reaction isn't marked spent");
        }, 0.3f);

        int pr0 = FefCombatPlus.AllyProvoked;
        bool bDone = false;
        string bNote = "";
        bool backA = false;
        bool gdUsed = false;
        until = Time.time + 50f;
        // On the companion's next turn, first records whether its reaction came back and whether
        // the greydwarf's is free. It then holds the companion 0.9 m inside the greydwarf's reach
        // for four frames and walks it out to 1.5 m past that reach, 0.2 m per frame.
        while (Time.time < until && FefCombat.Active && !bDone)
        {
            pass.Tick();
            if (gd != null && hire != null && FefCombat.IsCurrent(hire.Id) && FefCombat.Phase == 2)
            {
                backA = !FefCombatPlus.ReactionUsed(hire.Id);
                gdUsed = FefCombatPlus.ReactionUsed(gd.GetZDOID());
                Vector3 away = hire.transform.position - gd.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                    away = Vector3.back;
                away.Normalize();
                float near = Mathf.Max(0.5f, reachB - 0.9f);
                float far = reachB + 1.5f;
                Vector3 anchor = gd.transform.position;
                for (int k = 0; k < 4; k++)
                {
                    Put(hire.Hum, OnGround(anchor + away * (near + hire.Hum.GetRadius())));
                    yield return null;
                }
                for (float dd = near; dd <= far; dd += 0.2f)
                {
                    Put(hire.Hum, OnGround(anchor + away * (dd + hire.Hum.GetRadius())));
                    yield return null;
                }
                bNote = "walked the companion from " + S(near) + " to " + S(far) + " m off the greydwarf";
                bDone = true;
                break;
            }
            yield return null;
        }
        yield return Step("v147 g) (b) the companion provokes an opportunity attack", () =>
        {
            Log("  " + bNote + "; its reaction back at its turn " + backA + ", greydwarf's reaction spent before " + gdUsed + "; provoked " + (FefCombatPlus.AllyProvoked - pr0) + ", last OA: " + FefCombatPlus.LastOA);
            E(bDone, "never saw the companion's turn");
            E(backA, "the companion's reaction didn't come back at the start of its own turn");
            // Leaving reach can only provoke if the greydwarf's reaction was free at the start of
            // the companion's turn; otherwise the provoke checks are skipped and a note is logged.
            if (!gdUsed)
            {
                E(FefCombatPlus.AllyProvoked > pr0, "walking out of the greydwarf's reach provoked nothing");
                E(FefCombatPlus.ReactionUsed(gd.GetZDOID()), "the greydwarf's reaction isn't marked spent");
            }
            else
            {
                Log("  (the greydwarf had already used its reaction - nothing to provoke)");
            }
            List<string> faults = FefCombatAudit.Violations.Where(v => v.Contains("reaction")).ToList();
            E(faults.Count == 0, string.Join(" | ", faults));
            if (FefCombat.Active)
                Fef("combat end", Log);
        }, 1f);
        yield return Step("v147 g) clean up", () =>
        {
            if (gd != null)
                Kill(gd);
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
        }, 1f);

        // The player's downed component and the current stable-wake delay; the delay is set to 1 s
        // below and written back in the last step of this part.
        FifthEdDowned dn = player.GetComponent<FifthEdDowned>();
        float wakeWas = FifthEdCombat.StableWakeSeconds.Value;
        int stood0 = 0;
        yield return Step("v147 h) prone and stable: a paused fight", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            foes = SpawnFoes(player, new[] { "Greydwarf" }, 14f, Log);
            Fef("combat start", Log);
            E(FefCombat.Active, "combat start didn't start a fight");
        }, 3.5f);
        yield return Step("v147 h) prone, then your turn comes", () =>
        {
            E(FefCombat.Active && FefCombat.Phase == 2, "still rolling initiative (phase " + FefCombat.Phase + ")");
            Fef("combat pause", Log);
            // Advances past the player's turn with at most six "combat next" calls while the fight
            // is paused, then knocks the player prone for 60 s and records the stand-up counter.
            for (int n = 0; n < 6 && FefCombat.MyTurn; n++)
                Fef("combat next", Log);
            E(!FefCombat.MyTurn, "couldn't get off your turn");
            E(FefCond.Apply(player, Cond.Prone, 60f, 0, null) && FefCond.Has(player, Cond.Prone), "couldn't knock you prone");
            stood0 = FefCombat.StoodUp;
        }, 0.5f);
        yield return Step("v147 h) to your turn", () =>
        {
            // Advances at most six more turns until it is the player's turn, where standing up
            // should happen at the turn start.
            for (int n = 0; n < 6 && !FefCombat.MyTurn; n++)
                Fef("combat next", Log);
            E(FefCombat.MyTurn, "never got to your turn");
        }, 0.6f);
        yield return Step("v147 h) standing up cost half your movement", () =>
        {
            FefBudget budget = FefTurnBudget.Local;
            Log("  prone now " + FefCond.Has(player, Cond.Prone) + ", stood up " + (FefCombat.StoodUp - stood0) + " time(s), cost " + S(FefCombat.StoodUpFt) + " ft, budget "
                + (budget == null ? "none" : budget + " (used " + S(budget.UsedFt) + " of " + S(budget.SpeedFt) + ")"));
            E(budget != null, "no budget on your turn");
            E(FefCombat.StoodUp == stood0 + 1, "you didn't stand up at the start of your turn");
            E(!FefCond.Has(player, Cond.Prone), "still prone");
            // Standing up must cost half the player's speed, with 5 ft of slack below and 0.1 ft
            // above, and that cost must show in the turn's used movement. At 30 ft speed the cost
            // must lie between 10 and 15.1 ft.
            E(budget.UsedFt >= FefCombat.StoodUpFt - 0.1f && FefCombat.StoodUpFt >= budget.SpeedFt * 0.5f - 5f && FefCombat.StoodUpFt <= budget.SpeedFt * 0.5f + 0.1f, "standing up didn't take half your speed");
        }, 0.2f);
        yield return Step("v147 h) you go down and are stabilized (wake timer 1 s)", () =>
        {
            E(dn != null, "no downed component");
            // A 1 s wake delay lets the later step see the player wake soon after the fight ends.
            // God mode is switched off because the player has to drop to 0 health and go down.
            FifthEdCombat.StableWakeSeconds.Value = 1f;
            player.SetGodMode(false);
            player.SetHealth(0f);
            E(dn.TryGoDown() && dn.Downed, "didn't go down");
            // Stabilizes the player with a Medicine result of 25.
            dn.ReceiveStabilize("Selftest", 25);
            E(dn.Stable, "not stable after a Medicine 25");
        }, 3f);
        yield return Step("v147 h) 3 s later, still in the fight: still down and stable", () =>
        {
            Log("  downed " + dn.Downed + ", stable " + dn.Stable + ", in a turn-based fight " + FifthEdDowned.InTurnFight(player));
            E(FifthEdDowned.InTurnFight(player), "not in the turn-based fight any more");
            // The wake delay is long past here, so a player who is still down shows that waking
            // waits while the turn-based fight lasts.
            E(dn.Downed && dn.Stable, "a stable player woke up during the turn-based fight");
            Fef("combat end", Log);
        }, 3f);
        yield return Step("v147 h) after the fight the wake timer runs: up again", () =>
        {
            Log("  downed " + dn.Downed + ", health " + S(player.GetHealth()));
            // Reads the wake result, then restores the delay, god mode and health, and forces a
            // wake if needed, all before the check. A failure still leaves the player up with the
            // old setting.
            bool up = !dn.Downed;
            FifthEdCombat.StableWakeSeconds.Value = wakeWas;
            player.SetGodMode(true);
            if (dn.Downed)
                dn.DebugWakeNow();
            player.SetHealth(player.GetMaxHealth());
            if (foes != null)
            {
                foreach (Character foe in foes)
                    Kill(foe);
            }
            E(up, "still down 3 s after the fight with a 1 s wake timer");
        }, 0.5f);
    }

    /// <summary>
    /// Resumes the paused fight and follows one companion turn for at most the given number of
    /// seconds. The turn counts as started only once the companion is current and the ally-turn
    /// counter has moved past its value at entry. It counts as handed on when the companion stops
    /// being current after that. Throughout, it keeps the closest distance to the foe's edge, then
    /// pauses the fight again and records the end position, end distance and time taken.
    /// </summary>
    private static IEnumerable<object> WatchTurn(FefHireling h, Character foe, TurnWatch w, float seconds, Action<string> Log)
    {
        int turns0 = FefTbAllies.Turns;
        float t0 = Time.time;
        float until = Time.time + seconds;
        w.Start = h.transform.position;
        Fef("combat resume", Log);
        while (Time.time < until && FefCombat.Active)
        {
            bool current = FefCombat.IsCurrent(h.Id);
            if (current && FefTbAllies.Turns > turns0)
                w.Started = true;
            if (foe != null && h != null)
                w.MinD = Mathf.Min(w.MinD, Vector3.Distance(h.transform.position, foe.transform.position) - foe.GetRadius());
            if (w.Started && !current)
            {
                w.Handed = true;
                break;
            }
            yield return null;
        }
        if (FefCombat.Active)
            Fef("combat pause", Log);
        w.Seconds = Time.time - t0;
        w.End = h.transform.position;
        w.EndD = foe != null ? Vector3.Distance(h.transform.position, foe.transform.position) - foe.GetRadius() : 0f;
    }

    /// <summary>
    /// Pauses the fight and advances with "combat next", at most eight times, until the given
    /// companion's turn is current; the step fails if it never gets there.
    /// </summary>
    private static void ToTurnOf(FefHireling h, Action<string> Log)
    {
        E(FefCombat.Active && FefCombat.Phase == 2, "no fight in its turns (phase " + FefCombat.Phase + ")");
        if (!FefCombat.Paused)
            Fef("combat pause", Log);
        int tries = 0;
        while (tries < 8 && (FefCombat.Current == null || FefCombat.Current.Key != "c:" + h.Id))
        {
            Fef("combat next", Log);
            tries++;
        }
        E(FefCombat.Current != null && FefCombat.Current.Key == "c:" + h.Id, "never got to " + h.Name + "'s turn");
    }

    /// <summary>
    /// Flags the creature as pushed through FefCombatPlus.MarkPushed, then places it on the ground
    /// at the target point.
    /// </summary>
    private static void Shove(Character c, Vector3 p)
    {
        if (c == null)
            return;
        FefCombatPlus.MarkPushed(c);
        Put(c, OnGround(p));
    }

    /// <summary>
    /// Predicts whether the foe could take an opportunity attack on the companion right now. It
    /// answers false when monster opportunity attacks are switched off, when the foe is surprised
    /// in round 1, or when the foe's reaction is spent or it is incapacitated. Otherwise it answers
    /// true only if the companion, less its radius, is nearer than the foe's melee reach.
    /// </summary>
    private static bool CouldReact(FefHireling h, Character foe)
    {
        if (h == null || foe == null || FefCombatPlus.MonsterOA != null && !FefCombatPlus.MonsterOA.Value)
            return false;
        if (FefCombat.Round <= 1 && FefCombat.Order.Any(e => e.Key == "c:" + foe.GetZDOID() && e.Surprised))
            return false;
        if (FefCombatPlus.ReactionUsed(foe.GetZDOID()) || FefCond.Incapacitated(foe))
            return false;
        return Vector3.Distance(h.transform.position, foe.transform.position) - h.Hum.GetRadius() < FefCombatPlus.MeleeReach(foe, out ItemDrop.ItemData _);
    }

    /// <summary>
    /// Joins the ally plans logged from the given index on, with the index clamped to the list, so
    /// a stale baseline gives an empty or full list instead of throwing.
    /// </summary>
    private static string Plans(int from)
    {
        return string.Join(" | ", FefTbAllies.PlanLog.Skip(Math.Max(0, Math.Min(from, FefTbAllies.PlanLog.Count))));
    }

    private static IEnumerable<object> CompanionPolish(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        FefHireling hire = null;
        Character gd = null;
        Vector3 fwd = Vector3.forward;
        Vector3 side = Vector3.right;

        // Sets up a fresh duel of one companion against a greydwarf with sixty times its health,
        // then starts combat and checks the order. It reassigns hire, gd, fwd and side for the
        // steps that follow each call, and kills the previous duel's greydwarf first.
        IEnumerable<object> Duel(string tag, string spec, float foeAhead)
        {
            yield return Step(tag + " " + spec + " and a sturdy greydwarf", () =>
            {
                if (FefCombat.Active)
                    Fef("combat end", Log);
                if (gd != null)
                {
                    Kill(gd);
                    gd = null;
                }
                foreach (FefHireling h in FefHire.Mine(player).ToList())
                    h.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                player.SetGodMode(true);
                player.SetHealth(player.GetMaxHealth());
                FefCombatAudit.Reset();
                fwd = player.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f)
                    fwd = Vector3.forward;
                fwd.Normalize();
                side = Vector3.Cross(Vector3.up, fwd);
                HashSet<FefHireling> known = new HashSet<FefHireling>(FefHire.Mine(player));
                string reply = Fef("companion spawn " + spec, Log);
                E(reply.Contains("joins you"), "spawn failed: " + reply);
                hire = NewestCompanion(player, known);
                E(hire != null, "the companion wasn't found");
                // The companion stands 2 m to the player's side, and the greydwarf at the given
                // distance straight ahead.
                Near(hire, OnGround(player.transform.position + side * 2f));
                gd = SpawnFoes(player, new[] { "Greydwarf" }, foeAhead, Log)[0];
                if (gd != null)
                {
                    gd.SetMaxHealth(gd.GetMaxHealth() * 60f);
                    gd.SetHealth(gd.GetMaxHealth());
                }
                ItemDrop.ItemData held = hire.Hum.GetCurrentWeapon();
                Log("  " + hire.Name + " (" + hire.Title + "), " + S(hire.Hum.GetHealth()) + "/" + S(hire.Hum.GetMaxHealth()) + " HP, in hand: " + (held != null ? held.m_shared.m_name + " (" + held.m_shared.m_skillType + ")" : "nothing"));
            }, 2f);
            yield return Step(tag + " combat start", () =>
            {
                Fef("combat start", Log);
                E(FefCombat.Active, "combat start didn't start a fight");
            }, 3.5f);
            yield return Step(tag + " the order", () =>
            {
                E(FefCombat.Active && FefCombat.Phase == 2, "still rolling initiative (phase " + FefCombat.Phase + ")");
                Log("  " + FefCombat.ListText().Replace("\n", "\n  "));
                E(FefCombat.Order.Any(e => e.Key == "c:" + hire.Id && e.Ally), hire.Name + " isn't in the order as an ally");
                E(gd != null && FefCombat.Order.Any(e => e.Key == "c:" + gd.GetZDOID() && e.IsEnemy), "the greydwarf isn't in the order");
            }, 0.2f);
        }

        foreach (object step in Duel("v147 i)", "male Human Ranger", 12f))
            yield return step;

        float d0 = 0f;
        int shots0 = 0;
        int rolls0 = 0;
        int plans0 = 0;
        int swingsI = -1;
        // The ranger's baselines are taken in the step that starts its turn and compared after
        // WatchTurn; swingsI stays -1 when no audited turn for the ranger is found.
        TurnWatch wi = new TurnWatch();
        yield return Step("v147 i) the ranger's kit: a bow with arrows", () =>
        {
            ItemDrop.ItemData kit = FefTbAllies.RangedKit(hire);
            Log("  ranged kit: " + (kit != null ? kit.m_shared.m_name + " (" + kit.m_shared.m_skillType + ", ammo " + kit.m_shared.m_ammoType + ")" : "none"));
            E(kit != null, "the ranger has no bow with arrows (in hand or in its pack)");
        }, 0.1f);
        yield return Step("v147 i) to the ranger's turn: the greydwarf 10 m off", () =>
        {
            ToTurnOf(hire, Log);
            // Pushes the greydwarf 10 m plus its radius in front of the ranger after reaching its
            // turn, so the turn starts at range.
            Shove(gd, hire.transform.position + fwd * (10f + gd.GetRadius()));
        }, 1.5f);
        yield return Step("v147 i) the ranger's turn begins", () =>
        {
            d0 = Vector3.Distance(hire.transform.position, gd.transform.position) - gd.GetRadius();
            shots0 = FefTbAllies.Shots;
            rolls0 = FefCompanionAttackRoll_Patch.Rolls;
            plans0 = FefTbAllies.PlanLog.Count;
            Log("  distance to the greydwarf at the start: " + S(d0) + " m");
        }, 0.05f);
        foreach (object step in WatchTurn(hire, gd, wi, 20f, Log))
            yield return step;
        yield return Step("v147 i) the ranger shot from range and didn't close in", () =>
        {
            // Uses the ranger's last finished turn, or the turn in progress if nothing has
            // finished, and takes swings only when that turn is really the ranger's.
            FefCombatAudit.Turn last = FefCombatAudit.Done.LastOrDefault(t => t.Key == "c:" + hire.Id) ?? FefCombatAudit.CurrentTurn;
            if (last != null && last.Key == "c:" + hire.Id)
                swingsI = last.Swings;
            ItemDrop.ItemData weapon = hire.Hum.GetCurrentWeapon();
            Log("  plans: " + Plans(plans0));
            Log("  shots " + (FefTbAllies.Shots - shots0) + ", melee swings " + swingsI + ", attack rolls " + (FefCompanionAttackRoll_Patch.Rolls - rolls0) + " (" + FefCompanionAttackRoll_Patch.LastLine + ")");
            Log("  distance: start " + S(d0) + " m, closest " + S(wi.MinD) + " m, end " + S(wi.EndD) + " m; moved " + S(Vector3.Distance(wi.Start, wi.End)) + " m; in hand " + (weapon != null ? weapon.m_shared.m_name : "nothing") + "; turn " + S(wi.Seconds) + " s, handed on " + wi.Handed);
            E(wi.Started && wi.Handed, "the ranger's turn didn't start and hand on within 20 s");
            E(FefTbAllies.Shots > shots0, "the ranger didn't shoot");
            // The closest approach may fall at most 0.5 m below the start distance capped at 4 m.
            // From 10 m, the ranger must stay at least 3.5 m from the greydwarf's edge.
            E(wi.MinD >= Mathf.Min(d0, 4f) - 0.5f, "the ranger walked into melee (closest " + S(wi.MinD) + " m, started at " + S(d0) + " m)");
            E(swingsI <= 0, "the ranger made " + swingsI + " melee swing(s)");
            E(weapon != null && (weapon.m_shared.m_skillType == Skills.SkillType.Bows || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows), "the ranger isn't holding its bow");
            E(FefCombatAudit.Violations.Count == 0, string.Join(" | ", FefCombatAudit.Violations.Take(6)));
        }, 0.2f);

        bool gdReact = false;
        bool couldReact = false;
        int rim0 = 0;
        int pr0 = 0;
        int step0 = 0;
        TurnWatch wj = new TurnWatch();
        yield return Step("v147 j) to the ranger's next turn: the greydwarf within 5 ft", () =>
        {
            ToTurnOf(hire, Log);
            // Leaves a 1.1 m gap between the two creatures' edges, so the greydwarf counts as
            // within 5 ft.
            Shove(gd, hire.transform.position + fwd * (1.1f + gd.GetRadius() + hire.Hum.GetRadius()));
        }, 1.5f);
        yield return Step("v147 j) the ranger's turn begins", () =>
        {
            gdReact = FefCombatPlus.ReactionUsed(gd.GetZDOID());
            d0 = Vector3.Distance(hire.transform.position, gd.transform.position) - gd.GetRadius();
            // Predicts from the start of the turn whether the greydwarf could react if the ranger
            // stepped away. The checks after the turn depend on this prediction.
            couldReact = !gdReact && CouldReact(hire, gd);
            shots0 = FefTbAllies.Shots;
            rim0 = FefCompanionAttackRoll_Patch.RangedInMelee;
            pr0 = FefCombatPlus.AllyProvoked;
            step0 = FefTbAllies.StepAways;
            plans0 = FefTbAllies.PlanLog.Count;
            Log("  distance " + S(d0) + " m, foe within 5 ft " + FefTbAllies.HostileAdjacent(hire.Hum) + ", greydwarf's reaction spent " + gdReact + ", could make an opportunity attack " + couldReact);
            E(FefTbAllies.HostileAdjacent(hire.Hum), "the greydwarf isn't within 5 ft of the ranger");
        }, 0.05f);
        foreach (object step in WatchTurn(hire, gd, wj, 20f, Log))
            yield return step;
        yield return Step("v147 j) a foe within 5 ft: disadvantage, no opportunity attack provoked", () =>
        {
            Log("  plans: " + Plans(plans0));
            Log("  shots " + (FefTbAllies.Shots - shots0) + ", rolled with a foe within 5 ft " + (FefCompanionAttackRoll_Patch.RangedInMelee - rim0) + ", last disadvantage " + FefCompanionAttackRoll_Patch.LastDisadvantage + " (" + FefCompanionAttackRoll_Patch.LastLine + ")");
            Log("  stepped back " + (FefTbAllies.StepAways - step0) + ", provoked " + (FefCombatPlus.AllyProvoked - pr0) + ", distance " + S(d0) + " -> " + S(wj.EndD) + " m");
            E(wj.Started && wj.Handed, "the ranger's turn didn't start and hand on within 20 s");
            E(FefTbAllies.Shots > shots0, "the ranger didn't shoot");
            E(FefCombatPlus.AllyProvoked == pr0, "the ranger provoked an opportunity attack");
            // If the greydwarf could react, the ranger must stay put and shoot with disadvantage;
            // if it couldn't, the ranger must step back out of reach. In either case it must
            // provoke nothing.
            if (couldReact)
            {
                E(FefTbAllies.StepAways == step0, "the ranger stepped back although the greydwarf could react");
                E(FefCompanionAttackRoll_Patch.RangedInMelee > rim0, "no disadvantage for shooting with the greydwarf within 5 ft");
            }
            else
            {
                E(FefTbAllies.StepAways > step0, "the greydwarf couldn't react, but the ranger didn't step back out of reach");
            }
            E(FefCombatAudit.Violations.Count == 0, string.Join(" | ", FefCombatAudit.Violations.Take(6)));
            Fef("combat end", Log);
            ItemDrop.ItemData weapon = hire.Hum.GetCurrentWeapon();
            Log("  after the fight it holds: " + (weapon != null ? weapon.m_shared.m_name + " (" + weapon.m_shared.m_skillType + ")" : "nothing"));
        }, 0.5f);

        foreach (object step in Duel("v147 k)", "female Human Cleric", 12f))
            yield return step;

        float hpK0 = 0f;
        int heals0 = 0;
        int ret0 = 0;
        int dis0 = 0;
        TurnWatch wk = new TurnWatch();
        yield return Step("v147 k) to the cleric's turn: low on hit points, the greydwarf within 5 ft", () =>
        {
            ToTurnOf(hire, Log);
            Shove(gd, hire.transform.position + fwd * (1.1f + gd.GetRadius() + hire.Hum.GetRadius()));
            // Drops the cleric to 6% of its maximum health, but never below 1: 3 of 50 HP.
            hire.Hum.SetHealth(Mathf.Max(1f, hire.Hum.GetMaxHealth() * 0.06f));
        }, 1.5f);
        yield return Step("v147 k) the cleric's turn begins", () =>
        {
            gdReact = FefCombatPlus.ReactionUsed(gd.GetZDOID());
            hpK0 = hire.Hum.GetHealth();
            d0 = Vector3.Distance(hire.transform.position, gd.transform.position) - gd.GetRadius();
            couldReact = !gdReact && CouldReact(hire, gd);
            heals0 = FefTbAllies.Heals;
            ret0 = FefTbAllies.Retreats;
            dis0 = FefTbAllies.Disengages;
            pr0 = FefCombatPlus.AllyProvoked;
            plans0 = FefTbAllies.PlanLog.Count;
            Log("  " + S(hpK0) + "/" + S(hire.Hum.GetMaxHealth()) + " HP, distance " + S(d0) + " m, greydwarf's reaction spent " + gdReact + ", could make an opportunity attack " + couldReact);
        }, 0.05f);
        foreach (object step in WatchTurn(hire, gd, wk, 20f, Log))
            yield return step;
        yield return Step("v147 k) it healed itself and got away without provoking", () =>
        {
            float hp = hire.Hum.GetHealth();
            float frac = hp / Mathf.Max(1f, hire.Hum.GetMaxHealth());
            Log("  plans: " + Plans(plans0));
            Log("  HP " + S(hpK0) + " -> " + S(hp) + " (" + Mathf.RoundToInt(frac * 100f) + "%), heals " + (FefTbAllies.Heals - heals0) + ", retreats " + (FefTbAllies.Retreats - ret0) + ", disengages " + (FefTbAllies.Disengages - dis0) + ", provoked " + (FefCombatPlus.AllyProvoked - pr0) + ", distance " + S(d0) + " -> " + S(wk.EndD) + " m");
            E(wk.Started && wk.Handed, "the cleric's turn didn't start and hand on within 20 s");
            E(FefTbAllies.Heals > heals0 && hp > hpK0, "the cleric didn't heal itself");
            E(FefCombatPlus.AllyProvoked == pr0, "the cleric provoked an opportunity attack");
            // A cleric healed to half health or more that didn't retreat passes without the
            // retreat checks. Otherwise it must retreat, use Disengage if the greydwarf could
            // react, and end more than 1 m farther away than it started.
            if (frac >= 0.5f && FefTbAllies.Retreats == ret0)
            {
                Log("  (healed to half or more - no need to get away)");
                return;
            }
            E(FefTbAllies.Retreats > ret0, "the hurt cleric stayed in the greydwarf's reach");
            if (couldReact)
                E(FefTbAllies.Disengages > dis0, "it walked out of reach without the Disengage action");
            E(wk.EndD > d0 + 1f, "it didn't move away (" + S(d0) + " -> " + S(wk.EndD) + " m)");
            E(FefCombatAudit.Violations.Count == 0, string.Join(" | ", FefCombatAudit.Violations.Take(6)));
        }, 0.2f);

        foreach (object step in Duel("v147 l)", "male Human Fighter", 12f))
            yield return step;

        float hpL0 = 0f;
        float hpL1 = 0f;
        int sw0 = 0;
        TurnWatch wl = new TurnWatch();
        yield return Step("v147 l) to the fighter's turn at 30% hit points", () =>
        {
            // Clears any Second Wind left spent from an earlier run before driving the fighter's
            // turn at 30% health.
            FefTbAllies.ResetSecondWind(hire);
            E(!FefTbAllies.SecondWindUsed(hire), "Second Wind still marked spent after the reset");
            ToTurnOf(hire, Log);
            hire.Hum.SetHealth(hire.Hum.GetMaxHealth() * 0.3f);
            hpL0 = hire.Hum.GetHealth();
            sw0 = FefTbAllies.SecondWinds;
            plans0 = FefTbAllies.PlanLog.Count;
        }, 0.3f);
        foreach (object step in WatchTurn(hire, gd, wl, 20f, Log))
            yield return step;
        yield return Step("v147 l) Second Wind: 1d10 + level hit points as a bonus action", () =>
        {
            hpL1 = hire.Hum.GetHealth();
            float scale = FifthEd.HitPointScale != null ? FifthEd.HitPointScale.Value : 1f;
            // The expected heal is 1 to 10 plus the fighter's level, scaled by the hit point
            // setting. At level 3 and scale 1 that is 4 to 13.
            float least = (1 + hire.Level) * scale;
            float most = (10 + hire.Level) * scale;
            Log("  plans: " + Plans(plans0));
            Log("  HP " + S(hpL0) + " -> " + S(hpL1) + " (+" + S(hpL1 - hpL0) + ", Second Wind gives " + S(least) + "-" + S(most) + "), Second Winds " + (FefTbAllies.SecondWinds - sw0) + ", " + FefTbAllies.LastBonus);
            E(wl.Started && wl.Handed, "the fighter's turn didn't start and hand on within 20 s");
            E(FefTbAllies.SecondWinds == sw0 + 1, "no Second Wind (" + (FefTbAllies.SecondWinds - sw0) + ")");
            E(FefTbAllies.SecondWindUsed(hire), "Second Wind isn't marked spent");
            Log("  Second Wind itself healed " + S(FefTbAllies.LastSecondWindGain));
            // Either the recorded Second Wind gain or the turn's total health gain must reach the
            // minimum, less 0.5.
            E(FefTbAllies.LastSecondWindGain >= least - 0.5f || hpL1 >= hpL0 + least - 0.5f, "healed only " + S(FefTbAllies.LastSecondWindGain) + " (at least " + S(least) + ")");
            E(FefCombatAudit.Violations.Count == 0, string.Join(" | ", FefCombatAudit.Violations.Take(6)));
        }, 0.2f);

        TurnWatch wl2 = new TurnWatch();
        yield return Step("v147 l) its next turn, hurt again", () =>
        {
            ToTurnOf(hire, Log);
            hire.Hum.SetHealth(hire.Hum.GetMaxHealth() * 0.3f);
            sw0 = FefTbAllies.SecondWinds;
            plans0 = FefTbAllies.PlanLog.Count;
        }, 0.3f);
        foreach (object step in WatchTurn(hire, gd, wl2, 20f, Log))
            yield return step;
        yield return Step("v147 l) no second Second Wind before a rest; a short rest brings it back", () =>
        {
            Log("  plans: " + Plans(plans0));
            E(wl2.Started && wl2.Handed, "the fighter's second turn didn't start and hand on within 20 s");
            // A second turn hurt again must not bring another Second Wind. The player's rest then
            // has to clear the spent mark on this companion.
            E(FefTbAllies.SecondWinds == sw0, "Second Wind used twice without a rest");
            FefTbAllies.RestFor(player);
            E(!FefTbAllies.SecondWindUsed(hire), "the hirer's rest didn't bring Second Wind back");
            Log("  after the rest: Second Wind spent " + FefTbAllies.SecondWindUsed(hire));
        }, 0.2f);
        yield return Step("v147 i-l) clean up", () =>
        {
            if (FefCombat.Active)
                Fef("combat end", Log);
            if (gd != null)
            {
                Kill(gd);
                gd = null;
            }
            foreach (FefHireling h in FefHire.Mine(player).ToList())
                h.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
        }, 1f);
    }

    /// <summary>
    /// Configuration and running state for one scripted fight. The first eight fields come from the
    /// fights array; the rest are filled in by RunFight and Poll.
    /// </summary>
    private class Fight
    {
        public string Tag;
        public string Title;
        public string Foe;
        public string FoeFallback;
        public string[] Companions;
        public int FoeCount;
        public bool DownFirst;
        public float MaxSeconds;
        public bool Finished;
        public bool EndedByItself;
        /// <summary>
        /// Set with Finished when Poll hits MaxSeconds; it isn't read in this class.
        /// </summary>
        public bool TimedOut;
        public float StartedAt;
        public float MyTurnAt;
        /// <summary>
        /// How many audit turn lines LogNew has already shown for this fight.
        /// </summary>
        public int Logged;
        /// <summary>
        /// Counter values when the fight started, subtracted in the results step.
        /// </summary>
        public int Rolls0;
        public int Saves0;
        public readonly List<FefHireling> Hires = new List<FefHireling>();
        public readonly List<Character> Foes = new List<Character>();
        /// <summary>
        /// Combatant key mapped to its label, kept for every combatant seen in any snapshot, even
        /// after it leaves the order.
        /// </summary>
        public readonly Dictionary<string, string> Seen = new Dictionary<string, string>();
        public readonly HashSet<string> GoneKeys = new HashSet<string>();
        /// <summary>
        /// Turn id of the player's turn currently being timed by Poll; -1 means none seen yet.
        /// </summary>
        public int MyTurnId = -1;
        public string DownKey = "";
    }

    /// <summary>
    /// Ends the local player's turns during the frame loops, which don't use Poll.
    /// </summary>
    private class Passer
    {
        public float At;
        public int Id = -1;

        /// <summary>
        /// On a new player turn it only stamps the time. More than 0.8 s later it sends "turn end"
        /// and pushes the stamp 5 s ahead, so a turn that doesn't end waits about 5.8 s for the
        /// next attempt unless the turn id changes.
        /// </summary>
        public void Tick()
        {
            if (!FefCombat.MyTurn)
                return;
            if (FefCombat.TurnId != Id)
            {
                Id = FefCombat.TurnId;
                At = Time.time;
                return;
            }
            if (Time.time - At > 0.8f)
            {
                At = Time.time + 5f;
                FefAdmin.RunForTest("turn end");
            }
        }
    }

    /// <summary>
    /// Results of one WatchTurn call. MinD starts at 9999 so that the first measured distance
    /// replaces it.
    /// </summary>
    private class TurnWatch
    {
        public bool Started;
        public bool Handed;
        public float EndD;
        public float Seconds;
        public Vector3 Start;
        public Vector3 End;
        public float MinD = 9999f;
    }
}
