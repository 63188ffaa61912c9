/*
 * Runs the v212 poll checks as five test steps plus a cleanup step, each handed to the caller's
 * Step function with a body that throws through E on the first failed check. The steps share
 * FefDmScenes' global state and depend on their order. The poll opened in the first step is still
 * the active scene in the second and third steps. The wait settings and TestResult are saved at
 * setup and put back by the last step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Self-test of v212: polls that ask nobody but the absent, a poll with one voter among many, the decision rules with two voters, and a poll that ends itself when the wait runs out. Runs finish: they leave no scene open.</summary>
    public static class FefSelfTest212
    {
        /// <summary>
        /// Throws with the given message when a check fails, so the step's body stops at that
        /// check.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Hands each value of Steps on in order, so the caller can drive the steps as a coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            // Setup.
            float wait0 = FefDmScenes.WaitSeconds.Value;
            // These values are read before any step changes them, so the cleanup step can restore
            // them.
            string for0 = FefDmScenes.WaitFor.Value;
            int test0 = FefDmScenes.TestResult;
            string me = player.GetPlayerName();

            yield return Step("v212 a poll waits past its old clock, and nudges", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.TestResult = 1;
                // With a wait of zero, this step expects the poll to stay open however old it
                // gets, and only to nudge.
                FefDmScenes.WaitSeconds.Value = 0f;
                FefDmScenes.WaitFor.Value = "Majority";
                E(FefDmScenes.StartPoll("Which road?", new[] { "The marsh road", "The mountain pass" }, 30f, "custom"), "no poll");
                var s = FefDmScenes.Active;
                int nudges = FefDmScenes.Nudges;

                // Backdating AskedAt and Until makes the poll look two minutes old and 95 s past
                // its 30 s clock, without waiting.
                s.AskedAt = Time.time - 125f;
                s.Until = Time.time - 95f;
                E(!FefDmScenes.TestClock() && FefDmScenes.Active == s, "the poll answered itself after two minutes");
                E(FefDmScenes.Nudges == nudges + 1 && FefDmScenes.LastNudge.Contains(me), "no nudge at 2 minutes naming " + me + ": " + FefDmScenes.LastNudge);
                // A second clock test at once must not nudge again, so each age threshold nudges
                // only once.
                E(!FefDmScenes.TestClock() && FefDmScenes.Nudges == nudges + 1, "a second nudge at once");
                // At 310 s the poll is past five minutes, so one more nudge is expected, for two
                // in all.
                s.AskedAt = Time.time - 310f;
                E(!FefDmScenes.TestClock() && FefDmScenes.Active == s, "the poll answered itself after five minutes");
                E(FefDmScenes.Nudges == nudges + 2, "no nudge at 5 minutes");
                Log("  " + FefDmScenes.LastNudge);
            }, 0.1f);

            yield return Step("v212 a scene started meanwhile waits in the queue", () =>
            {
                // The step 1 poll is still active here, so the new scene is expected to go to the
                // queue.
                int queued = FefDmScenes.Queued;

                FefDmScenes.Run("selftest", () => { });
                E(FefDmScenes.Queued == queued + 1, "it didn't queue");
            }, 0.1f);

            yield return Step("v212 one vote of a party of one ends it", () =>
            {
                // The step 1 poll is still open, with only this player asked, so this one vote is
                // expected to end it.
                E(FefDmScenes.Intercept(me, "1"), "the vote wasn't taken");
                Log("  " + FefDmScenes.LastScene);
                // Either no scene or a scene of another kind, such as the one queued in step 2,
                // may be active afterwards.
                E(FefDmScenes.Active == null || FefDmScenes.Active.Kind != "poll", "the poll is still open after the only vote");
            }, 0.1f);

            yield return Step("v212 majority, all and leader with two voters", () =>
            {
                FefDmScenes.ClearAll();
                E(FefDmScenes.StartPoll("Fight or flee?", new[] { "Fight", "Flee" }, 30f, "custom"), "no poll");
                var s = FefDmScenes.Active;
                // The voter list is set by hand, so the second voter needs no real player.
                s.Who = new List<string> { me, "Tester Two" };
                s.Picks[me] = "Fight";

                FefDmScenes.WaitFor.Value = "Majority";
                E(!FefDmScenes.PollDecided(s), "one vote of two counted as a majority");
                var waiting = FefDmScenes.WaitingFor(s);
                Log("  waiting for: " + string.Join(", ", waiting));
                E(waiting.Count == 1 && waiting[0] == "Tester Two", "waiting for " + string.Join(", ", waiting));

                FefDmScenes.WaitFor.Value = "All";
                E(!FefDmScenes.PollDecided(s), "one vote of two counted as all");

                FefDmScenes.WaitFor.Value = "Leader";
                // The leader rule passes only if this player is the leader, so one pick decides
                // the poll.
                E(FefDmScenes.Leader() == me && FefDmScenes.PollDecided(s), "the leader's vote (" + FefDmScenes.Leader() + ") didn't decide it");

                s.Picks["Tester Two"] = "Flee";
                FefDmScenes.WaitFor.Value = "All";
                E(FefDmScenes.PollDecided(s), "everyone voted and it isn't decided");
            }, 0.1f);

            yield return Step("v212 DmWaitSeconds 60: after 61 s the scene ends itself", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.WaitSeconds.Value = 60f;
                E(FefDmScenes.StartPoll("Left or right?", new[] { "Left", "Right" }, 30f, "custom"), "no poll");
                var s = FefDmScenes.Active;

                // At 30 s into a 60 s wait the clock must not end the poll, and at 61 s it must
                // end it and clear the active scene.
                s.AskedAt = Time.time - 30f;
                E(!FefDmScenes.TestClock(), "ended after 30 s of a 60 s wait");
                s.AskedAt = Time.time - 61f;
                E(FefDmScenes.TestClock() && FefDmScenes.Active == null, "still open after 61 s");
                Log("  " + FefDmScenes.LastScene);
            }, 0.1f);

            yield return Step("v212 cleanup", () =>
            {
                FefDmScenes.ClearAll();
                FefDmScenes.WaitSeconds.Value = wait0;
                FefDmScenes.WaitFor.Value = for0;
                FefDmScenes.TestResult = test0;
            }, 0.1f);
        }
    }
}
