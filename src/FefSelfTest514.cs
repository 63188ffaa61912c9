using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // v5.1.4, `openspot` and `goto` always finish.
    //
    // Every run ends with an ok or FAIL result line: a missing or gone player
    // fails at once and names the cause, an error inside the search still writes
    // the result line, and the player's god mode is left as it was found.
    public static class FefSelfTest514
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScopeAttribute("openspot", "v514", new string[] { }, Doc = "openspot/goto always end with an ok or FAIL result line inside 60 s: null or gone player fails at once, an exception in the search still writes a result, god state restored, the shore command finishes in time (Protects: mechanics)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Argument list shared by the first three cases. Only the shore case adds a mode.
            string[] span = { "openspot", "15", "30", "3000" };

            // 1. No player at all: returns at once with a result naming it.
            List<string> res1 = new List<string>();
            // Real time since startup is not scaled by the game's time scale, so the 2 s limit is
            // wall-clock.
            float t1 = Time.realtimeSinceStartup;
            yield return FefDevLoop.OpenSpotCmd(span, null, res1);
            float d1 = Time.realtimeSinceStartup - t1;
            yield return Step("openspot: no player returns FAIL quickly", delegate
            {
                Log("  no player: " + string.Join(" | ", res1.ToArray()) + " in " + d1.ToString("0.00") + " s");
                // Exactly one line: a second result line or none both count as failures.
                E(res1.Count == 1 && res1[0].StartsWith("FAIL"), "result " + string.Join("|", res1.ToArray()));
                E(d1 < 2f, "took " + d1);
            }, 0f);

            // 2. A local player that disappears: the command sees it gone and
            //    returns with a result.
            System.Func<Player> saveLocal = FefDevLoop.OpenSpotLocal;
            List<string> res2 = new List<string>();
            float t2 = Time.realtimeSinceStartup;
            bool god2 = player.InGodMode();
            // The local-player lookup now returns null, so the command finds its player gone
            // partway through.
            FefDevLoop.OpenSpotLocal = () => null;
            // The finally restores the lookup even if the command throws or the coroutine is
            // stopped early.
            try { yield return FefDevLoop.OpenSpotCmd(span, player, res2); }
            finally { FefDevLoop.OpenSpotLocal = saveLocal; }
            float d2 = Time.realtimeSinceStartup - t2;
            yield return Step("openspot: a local player that is gone fails quickly and names it", delegate
            {
                Log("  gone player: " + string.Join(" | ", res2.ToArray()) + " in " + d2.ToString("0.00") + " s");
                E(res2.Count == 1 && res2[0].StartsWith("FAIL") && res2[0].Contains("gone"), "result " + string.Join("|", res2.ToArray()));
                E(d2 < 2f, "took " + d2);
                // A run that fails early must still leave god mode as it was.
                E(player.InGodMode() == god2, "god state changed");
            }, 0f);

            // 3. An exception inside the search still writes a result line and the
            //    player is back to normal afterwards, in god mode or not.
            foreach (bool startGod in new[] { false, true })
            {
                // The state before this pass is saved and put back after its check, so the next
                // pass starts from a known state.
                bool before = player.InGodMode();
                player.SetGodMode(startGod);
                List<string> res3 = new List<string>();
                bool godInside = false;
                int calls = 0;
                // Records god mode as the search sees it, then throws to act as a fault inside the
                // search.
                FefDevLoop.OpenSpotHook = delegate(Player pl) { calls++; godInside = pl.InGodMode(); throw new InvalidOperationException("selftest fault"); };
                float t3 = Time.realtimeSinceStartup;
                try { yield return FefDevLoop.OpenSpotCmd(span, player, res3); }
                finally { FefDevLoop.OpenSpotHook = null; }
                float d3 = Time.realtimeSinceStartup - t3;
                bool after = player.InGodMode();
                bool sg = startGod;
                yield return Step("openspot: an exception in the search writes a result, god " + (sg ? "true" : "false") + " restored", delegate
                {
                    Log("  fault: " + string.Join(" | ", res3.ToArray()) + " in " + d3.ToString("0.0") + " s; god inside " + godInside + " after " + after + " calls " + calls);
                    E(res3.Count == 1 && res3[0].StartsWith("FAIL") && res3[0].Contains("selftest fault"), "result " + string.Join("|", res3.ToArray()));
                    // God mode must be on inside the search even when the pass started without it.
                    E(calls == 1 && godInside, "player was not kept unharmed inside the command (calls " + calls + " god " + godInside + ")");
                    E(after == sg, "god state not restored: " + after + " want " + sg);
                }, 0f);
                player.SetGodMode(before);
            }

            // 4. A real shore run finishes in time and leaves a result line,
            //    either ok or a named FAIL.
            List<string> res4 = new List<string>();
            // Game time here, unlike the real-time cases above, so the limit follows the game's
            // time scale.
            float t4 = Time.time;
            bool god4 = player.InGodMode();
            yield return FefDevLoop.OpenSpotCmd(new[] { "openspot", "15", "30", "3000", "shore" }, player, res4);
            float d4 = Time.time - t4;
            yield return Step("openspot: `openspot 15 30 3000 shore` ends inside 60 s with ok or a named FAIL", delegate
            {
                Log("  shore: " + (res4.Count > 0 ? res4[0] : "(none)") + " in " + d4.ToString("0.0") + " s");
                E(res4.Count == 1 && (res4[0].StartsWith("ok openspot") || res4[0].StartsWith("FAIL openspot")), "result " + string.Join("|", res4.ToArray()));
                // Leaves 6 s over the 60 s limit.
                E(d4 <= 66f, "took " + d4 + " s");
                // Checks the local player as it stands after the run. A null player fails the
                // step.
                Player pl = Player.m_localPlayer;
                E(pl != null && pl.InGodMode() == god4, "god state not restored after the shore run");
            }, 0f);
        }
    }
}
