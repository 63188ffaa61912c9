using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // The companions in the story scenes (v215).
    //
    // A poll comes up, and every character with you has a temper that decides
    // what they'd pick: a bold Barbarian kicks in the doors. The setting is what
    // they do:
    //
    //   Advise - what they'd pick and why, one line each. Nothing they say
    //            counts in the tally.
    //   Vote   - they count in the tally, like any other player.
    //   Lead   - if the wait runs out with one player to make, their pick goes
    //            in, and the scene closes as if you had chosen it.
    //   Off    - nothing is said.
    public static class FefSelfTest215
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object o in Steps(player, Step, Log)) yield return o;
        }

        // A name this temper produces, the nth one that does.
        private static string NameFor(string temper, int skip)
        {
            // Names are tried in order, "Comp0" to "Comp499", and the first skip names with this
            // temper are passed over; it gives null if too few match.
            for (int i = 0; i < 500; i++)
            {
                string n = "Comp" + i;
                if (FefDmScenes.TemperOf(n) == temper && skip-- <= 0) return n;
            }
            return null;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string mode0 = FefDmScenes.CompanionsChoose.Value;
            string for0 = FefDmScenes.WaitFor.Value;
            float wait0 = FefDmScenes.WaitSeconds.Value;
            int test0 = FefDmScenes.TestResult;
            string me = player.GetPlayerName();
            // Two different bold names, so the Vote step has two separate voters who both pick the
            // second choice.
            string a = NameFor("bold", 0), b = NameFor("bold", 1);
            string[] opts = { "Quietly, unseen", "Kick in the doors" };

            // What each temper would pick, from the tables.
            yield return Step("v215 a bold barbarian kicks in the doors", () =>
            {
                E(a != null && b != null, "no bold names");
                int pa = FefDmScenes.Preference(a, "Barbarian", opts, out string why);
                // The same name must give the same pick, because temper depends only on the name.
                int pb = FefDmScenes.Preference(a, "Barbarian", opts, out _);   // same name, same answer
                Log("  " + a + " (bold barbarian): " + opts[pa] + " - " + why);
                E(pa == 1 && pb == 1, "a bold barbarian picked " + opts[pa]);
            }, 0.1f);

            // Advise: one line each, and nothing counted in.
            yield return Step("v215 Advise: one line per companion", () =>
            {
                FefDmScenes.ClearAll();
                // The test result is set to 1 and the wait to zero, so StartPoll decides at once
                // instead of waiting.
                FefDmScenes.TestResult = 1;
                FefDmScenes.WaitSeconds.Value = 0f;     // decide now
                FefDmScenes.WaitFor.Value = "Majority";
                // Each entry is a name, a class and a third number, and the comment after it is
                // the pick this temper makes.
                FefDmScenes.TestCompanions = new List<(string, string, int)>
                {
                    (a, "Barbarian", 0),                // bold: the second
                    ("Sela", "Rogue", 1)
                };
                FefDmScenes.CompanionsChoose.Value = "Advise";
                E(FefDmScenes.StartPoll("How do we go in?", opts, 30f, "custom"), "no poll");
                foreach (string l in FefDmScenes.LastAdvice) Log("  " + l);
                E(FefDmScenes.LastAdvice.Count == 2, FefDmScenes.LastAdvice.Count + " lines of advice, want 2");
                E(FefDmScenes.LastAdvice.All(l => opts.Any(o => l.Contains(o))), "advice that names no choice");
                // Under Advise, companions speak but add no picks to the tally.
                E(FefDmScenes.Active.Picks.Count == 0, "Advise voted");
            }, 0.1f);

            // Vote: two players pick the two different ways; the companions' votes
            // break the tie, and without them it goes to the first choice.
            yield return Step("v215 Vote: a 1-1 tie between players goes the companions' way", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.CompanionsChoose.Value = "Vote";
                FefDmScenes.TestCompanions = new List<(string, string, int)>
                {
                    (a, "Barbarian", 0),                // bold: the second
                    (b, "Barbarian", 1)                 // bold too: the second
                };
                E(FefDmScenes.StartPoll("How do we go in?", opts, 30f, "custom"), "no poll");
                FefDmScenes.Scene poll = FefDmScenes.Active;
                // The companions' two votes must not decide the poll alone: it still waits on the
                // player.
                E(poll.Picks.Count == 2 && !FefDmScenes.PollDecided(poll), "the companions' votes alone ended it (" + poll.Picks.Count + " picks)");
                // A second player is added so the two players can tie 1-1.
                poll.Who.Add("Tester Two");
                poll.Picks[me] = opts[0];
                poll.Picks["Tester Two"] = opts[1];
                string w = FefDmScenes.PollWinner(poll);
                Log("  votes: " + string.Join(", ", poll.Picks.Select(kv => kv.Key + "=" + kv.Value)) + " -> " + w);
                E(w == opts[1], "the tie went to " + w);

                FefDmScenes.CompanionsChoose.Value = "Advise";
                // With companions back to Advise and their votes taken out, a tie goes to the
                // first choice.
                poll.Picks.Remove(a); poll.Picks.Remove(b);
                E(FefDmScenes.PollWinner(poll) == opts[0], "without the companions the tie should go to the first choice");
            }, 0.1f);

            // Lead: the wait runs out with one player to make, and they go.
            yield return Step("v215 Lead: the companion decides when the wait runs out", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.CompanionsChoose.Value = "Lead";
                FefDmScenes.WaitSeconds.Value = 60f;
                FefDmScenes.TestCompanions = new List<(string, string, int)> { (a, "Barbarian", 0) };
                E(FefDmScenes.StartPoll("How do we go in?", opts, 30f, "custom"), "no poll");
                // The poll's start is moved back 61 seconds, past the 60-second wait, so the clock
                // tick treats the wait as over.
                FefDmScenes.Active.AskedAt = Time.time - 61f;   // past the 60s wait
                FefDmScenes.TestClock();
                Log("  " + FefDmScenes.LastLead + " / " + FefDmScenes.LastScene);
                // The lead line starts with the companion's name and names the choice.
                E(FefDmScenes.LastLead.StartsWith((a)) && FefDmScenes.LastLead.Contains(opts[1]), "the companion didn't take the lead: " + FefDmScenes.LastLead);
                // Under Lead, the companion's pick closes the poll as if the player had chosen it.
                E(FefDmScenes.Active == null && FefDmScenes.LastScene.Contains(opts[1]), "the poll didn't end with its choice: " + FefDmScenes.LastScene);
            }, 0.1f);

            // Off: nothing is said, and the poll runs as it always did.
            yield return Step("v215 Off: nothing said", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.CompanionsChoose.Value = "Off";
                FefDmScenes.WaitSeconds.Value = 0f;
                E(FefDmScenes.StartPoll("How do we go in?", opts, 30f, "custom"), "no poll");
                E(FefDmScenes.LastAdvice.Count == 0, "companions spoke with it off");
            }, 0.1f);

            yield return Step("v215 cleanup", () =>
            {
                // The test companions are dropped and every setting read at the start goes back,
                // so play after the test is as it was.
                FefDmScenes.ClearAll();
                FefDmScenes.TestCompanions = null;
                FefDmScenes.CompanionsChoose.Value = mode0;
                FefDmScenes.WaitSeconds.Value = wait0;
                FefDmScenes.WaitFor.Value = for0;
                FefDmScenes.TestResult = test0;
            }, 0.1f);
        }
    }
}
