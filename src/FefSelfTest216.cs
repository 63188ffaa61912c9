/*
 * Runs the world-chase checks as a coroutine of named steps, each handed to Step with a delay,
 * with polling loops between steps that wait for a teleport or for FefWorldChase.Running to clear,
 * up to a time limit. It builds a throwaway campaign, picks the chapter place with the most road
 * among the first three, opens it, and checks the route FefWorldChase.Route draws from where the
 * player stands. Three chases then start from that same pose, each set up by test flags on
 * FefWorldChase and FefDmScenes: a pursuer that catches, a quarry that escapes, and a pursuer that
 * runs the route. A last chase in another place must fall back to dice rounds. Cleanup restores
 * the saved campaign, flags, wait and combat setting, and removes each campaign place that still
 * has a record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static FairyRace.FefSelfTest120;

namespace FairyRace;

/// Version 2.16.0: the world chase. The first chase happens in the world: the pursuing
/// enemy is in the place, there is a route along its roads, and the quarry runs the route
/// while the pursuer runs it too. The player's own complications are rolled on the way.
/// Each case builds its own place, so this can be run after the others without disturbing
/// them.
public static class FefSelfTest216
{
    /// <summary>
    /// Assertion helper: a false condition throws with the given message, which fails the step that
    /// called it.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
    /// <summary>
    /// Runs one admin command line, logs the command with its output indented under it, and returns
    /// the trimmed output so callers can put it in failure messages.
    /// </summary>
    static string Fef(string line, Action<string> Log)
    {
        string o = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
        return o;
    }

    /// <summary>
    /// The locals declared here are shared by the step lambdas. Earlier steps fill keys, realm,
    /// start and startRot, and later steps read them, so the steps must keep this order.
    /// </summary>
    public static IEnumerator Run(Player player, StepFn Step, Action<string> Log)
    {
        RCampaign saved = FefRealmPlus.Campaign;
        List<string> keys = new();
        string realm = null;
        Vector3 start = Vector3.zero;
        Quaternion startRot = Quaternion.identity;
        int test0 = FefDmScenes.TestResult;
        float wait0 = FefDmScenes.WaitSeconds.Value;
        bool combat0 = FefCombat.Enabled.Value;

        yield return Step("v216 a campaign, and its place with the most road", () =>
        {
            // The campaign is cleared and marked dirty before the build, so the command makes a
            // new one that FefRealmPlus.Campaign then holds.
            FefRealmPlus.Campaign = null; FefRealmPlus.Dirty(); FefDmScenes.ClearAll();
            string o = Fef("campaign build selftest_chase 2 4", Log);
            RCampaign c = FefRealmPlus.Campaign;
            E(c != null, "no campaign: " + o);
            // The hub and every chapter place are collected so that cleanup can remove them all.
            keys.Add(c.Hub);
            keys.AddRange(c.Chapters.Select(x => x.Realm));
            // the place with the most road: the scene rules and the route both need something to run
            realm = c.Chapters.Take(3).Select(x => x.Realm)
                .OrderByDescending(k =>
                {
                    // A chapter with no record scores 0. Otherwise it scores the summed Count of
                    // its generated roads, so roads of 12, 20 and 8 give 40.
                    RealmRecord r = FefRealm.Records.FirstOrDefault(r => r.Key == k);
                    return r != null ? FefRealm.Gen(r).Layout.Roads.Sum(rd => rd.Count) : 0;
                }).First();
            Log("  chasing in " + FefRealmPlus.RealmName(realm) + " (" + realm + ")");
            // no objective takes a stab from a half-read scene while this is being looked at
            FefRealmPlus.Objectives.RemoveAll(x => x.Realm == realm);
            // Combat is switched off and any running fight is ended before the place opens.
            FefCombat.Enabled.Value = false; if (FefCombat.Active) FefCombat.ServerEnd("selftest");
            Fef("realm open " + realm, Log);
        }, 4f);
        // Waits up to 30 s for the teleport to finish with the player inside the chosen place. If
        // time runs out, the next step fails with "not in the place".
        float until = Time.time + 30f;
        while (Time.time < until && (player.IsTeleporting() || FefRealm.InstanceAt(player.transform.position)?.Key != realm)) yield return null;

        yield return Step("v216 the route runs along the roads", () =>
        {
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
            E(inst != null && inst.Key == realm, "not in the place");
            // The route starts at the player's position and facing. The 160 is passed through as
            // given.
            List<Vector3> route = FefWorldChase.Route(inst, player.transform.position,
                player.transform.forward, 160f);
            E(route != null, "no route: " + FefWorldChase.LastRoute);
            float len = 0;
            // The length is the sum of segment distances. Points (0,0,0), (30,0,0) and (30,0,40)
            // give 30 + 40 = 70 m, which clears the 60 m floor below.
            for (int i = 1; i < route.Count; i++) len += Vector3.Distance(route[i - 1], route[i]);
            Log("  " + route.Count + " points, " + len.ToString("0") + " m");
            E(len >= 60f, "a route of only " + len.ToString("0") + " m");
            // Every route point must lie inside the place, using the 1.05 value passed to
            // Contains.
            E(route.All(p => inst.Contains(p, 1.05f)), "the route leaves the place");
            // This pose is kept so each later chase starts from the same spot.
            start = player.transform.position; startRot = player.transform.rotation;
        }, 0.2f);

        yield return Step("v216 the chase starts in the world; a pursuer catches the quarry", () =>
        {
            // TestResult 1, zero wait and TestPursue set the test up for a pursuer that catches.
            // An escape time of -1 is the same value cleanup restores.
            FefDmScenes.TestResult = 1; FefDmScenes.WorldChaseTest = true;
            FefDmScenes.WaitSeconds.Value = 0f;
            FefWorldChase.TestPursue = true; FefWorldChase.TestEscapeSeconds = -1f;
            E(FefDmScenes.StartChase(realm, null), "no chase");
            Log("  mode " + FefDmScenes.LastChaseMode + ", route " + FefWorldChase.LastRoute);
            // StartChase may pick another mode, so the step fails unless it chose "world".
            E(FefDmScenes.LastChaseMode == "world", "the chase didn't go to the world: " + FefDmScenes.LastChaseMode);
        }, 1f);
        // Waits up to 45 s for the chase to finish.
        until = Time.time + 45f;
        while (Time.time < until && FefWorldChase.Running) yield return null;

        yield return Step("v216 caught: the scene ends caught", () =>
        {
            Log("  " + FefWorldChase.LastResult + "; checks passed " + FefWorldChase.LastChecks
                + "; scene " + FefDmScenes.LastScene + " / trace:" + FefWorldChase.TestTrace);
            // The trace is cleared so the next chase's trace starts empty.
            FefWorldChase.TestTrace = "";
            E(FefWorldChase.LastResult.StartsWith("caught"), "not caught: " + FefWorldChase.LastResult);
            // Either a caught chase scene or an interrogation scene counts as ending caught.
            E(FefDmScenes.LastScene.StartsWith("chase: caught") || FefDmScenes.LastScene.StartsWith("interrogation"),
              "the scene didn't end caught: " + FefDmScenes.LastScene);
            FefDmScenes.ClearAll();
        }, 0.5f);

        // And back at the start: this time it can run.
        yield return Step("v216 back where the first chase started", () =>
            player.TeleportTo(start, startRot, false), 3f);

        yield return Step("v216 standing still: the quarry escapes", () =>
        {
            // TestPursue is now false and the escape time is 2 s, so with the player standing
            // still the chase should end escaped.
            FefDmScenes.ClearAll();
            FefWorldChase.TestPursue = false; FefWorldChase.TestEscapeSeconds = 2f;
            E(FefDmScenes.StartChase(realm, null) && FefDmScenes.LastChaseMode == "world", "no chase in the world");
            Log("  route " + FefWorldChase.LastRoute);
        }, 1f);
        // Waits up to 60 s for the escape chase to finish.
        until = Time.time + 60f;
        while (Time.time < until && FefWorldChase.Running) yield return null;

        yield return Step("v216 escaped: the scene ends escaped", () =>
        {
            Log("  " + FefWorldChase.LastResult + "; scene " + FefDmScenes.LastScene);
            E(FefWorldChase.LastResult.StartsWith("escaped"), "it didn't escape: " + FefWorldChase.LastResult);
            E(FefDmScenes.LastScene.StartsWith("chase: escaped"), "the scene didn't end escaped: " + FefDmScenes.LastScene);
            FefDmScenes.ClearAll();
        }, 0.5f);

        yield return Step("v216 back again, and a pursuer that runs the route", () =>
        {
            // Teleports back to the saved start pose so the third chase runs over the same route.
            player.TeleportTo(start, startRot, false);
            FefDmScenes.ClearAll();
        }, 3);
        yield return Step("v216 the complications on the way", () =>
        {
            // TestPursue was left false by the escape step. Only the route-running pursuer is on,
            // with 30 s to escape.
            FefWorldChase.TestPursueRoute = true; FefWorldChase.TestEscapeSeconds = 30f;
            E(FefDmScenes.StartChase(realm, null) && FefDmScenes.LastChaseMode == "world", "no chase in the world");
        }, 1f);
        // Waits up to 80 s, the longest limit here, for the route run to finish.
        until = Time.time + 80f;
        while (Time.time < until && FefWorldChase.Running) yield return null;

        yield return Step("v216 the ledge and the gate were rolled", () =>
        {
            Log("  " + FefWorldChase.LastResult + "; checks rolled " + FefWorldChase.LastChecks
                + " / trace:" + FefWorldChase.TestTrace);
            // The check only needs LastChecks to reach 1. It does not require each complication
            // named in the step title.
            E(FefWorldChase.LastChecks >= 1, "no complication was rolled");
            FefWorldChase.TestPursueRoute = false;
            FefDmScenes.ClearAll();
        }, 0.5f);

        yield return Step("v216 nobody in the place: the dice", () =>
        {
            // a place with no enemy anywhere near its centre
            FefDmScenes.ClearAll();
            // Takes the first collected key that is neither null nor the chase place. The expected
            // mode there is dice rounds with at least one option on the active scene.
            E(FefDmScenes.StartChase(keys.FirstOrDefault(k => k != realm && k != null), null), "no chase");
            Log("  mode " + FefDmScenes.LastChaseMode);
            E(FefDmScenes.LastChaseMode.StartsWith("dice")
              && FefDmScenes.Active?.Opts.Count > 0, "not the dice rounds");
            FefDmScenes.ClearAll();
        }, 0.2f);

        yield return Step("v216 cleanup", () =>
        {
            // Resets every test flag and puts back the values captured at the start of Run.
            FefWorldChase.TestPursue = false; FefWorldChase.TestPursueRoute = false;
            FefWorldChase.TestEscapeSeconds = -1f; FefDmScenes.WorldChaseTest = false;
            FefDmScenes.TestResult = test0; FefDmScenes.WaitSeconds.Value = wait0;
            FefCombat.Enabled.Value = combat0; FefDmScenes.ClearAll();
            // Leaving the place comes before removing the campaign.
            Fef("realm leave", Log); Fef("campaign remove", Log);
        }, 6);
        yield return Step("v216 cleanup: the places", () =>
        {
            // Duplicate and empty keys are skipped, and only places that still have a record are
            // removed.
            foreach (string k in keys.Where(h => !string.IsNullOrEmpty(h)).Distinct())
                if (FefRealm.Records.Any(r => r.Key == k)) Fef("realm remove " + k, Log);
            // The campaign that was loaded before the test is put back and marked dirty.
            FefRealmPlus.Campaign = saved; FefRealmPlus.Dirty();
        }, 0.5f);
    }
}
