/*
 * Measures what showing dice costs. It asks FefDice3D to pre-warm, waits up to 10 s of unscaled
 * time for Warm, and checks that every pre-warm piece took under 50 ms. It also checks that the
 * async-baked atlases differ from an at-once bake by fewer than 13000 pixels each. It then times
 * the first FefDiceFx.Show call with a Stopwatch and the frame after it with unscaledDeltaTime,
 * and times two repainted rolls posed by DebugPose, each against its own limit.
 * FefDiceFxTest.Allow is set before the rolls and cleared in the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FairyRace
{
    /// v211 self-test: the dice are built ahead of the first roll (pre-warm), so a roll itself
    /// stays within the frame budget.
    public static class FefSelfTest211
    {
        /// <summary>
        /// Throws with the message when ok is false, ending that step's action.
        /// </summary>
        static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Passes each value from Steps straight through.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            foreach (var w in Steps(player, Step, Log)) yield return w;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // --- pre-warm ---
            yield return Step.Invoke("v211 the dice pre-warm after spawning", () =>
                FefDice3D.PreWarm(0f), 0.1f);
            // Unscaled time keeps the 10 s wait independent of the game's time scale.
            float until = UnityEngine.Time.unscaledTime + 10f;
            while (UnityEngine.Time.unscaledTime < until && !FefDice3D.Warm) yield return null;

            yield return Step.Invoke("v211 pre-warmed, each piece under a frame", () =>
            {
                Log("  pieces (build, 4 atlases, hidden frame): " +
                    string.Join(", ", System.Linq.Enumerable.Select(FefDice3D.WarmMs, v => v.ToString("0.0"))) + " ms");
                foreach (var s in FefDice3D.BakeTimes)
                    Log("    " + s);
                Log("  warm " + FefDice3D.Warm + ", slowest piece " +
                    FefDice3D.WarmMaxMs.ToString("0.0") + " ms, ready " + FefDice3D.Ready +
                    (FefDice3D.LastError.Length > 0 ? ", error " + FefDice3D.LastError : ""));
                E(FefDice3D.Warm && FefDice3D.Ready, "not pre-warmed");
                // WarmMaxMs is the slowest single piece, so every piece must be under 50 ms.
                E(FefDice3D.WarmMaxMs < 50f, "a pre-warm piece took " +
                    FefDice3D.WarmMaxMs.ToString("0") + " ms");
                // The async bake compared with an at-once bake of the same atlases.
                int at = FefDice3D.CompareBake(0), bt = FefDice3D.CompareBake(1);
                Log("  async vs at-once bake: " + at + " and " + bt + " pixels differ");
                // Each count must be from 0 up to 12999; a negative result fails as well as a
                // large difference.
                E(at >= 0 && at < 13000 && bt >= 0 && bt < 13000, "the async atlases don't match: " +
                    at + ", " + bt + " pixels differ");
            }, 0.1f);

            // --- the first roll: what it cost the game frame that asked for it ---
            float callMs = 0f, nextFrameMs = 0f;
            yield return Step.Invoke("v211 the first roll", () =>
            {
                FefDiceFxTest.Allow = true;
                // The Stopwatch covers only the synchronous Show call; work pushed to later frames
                // shows up in the next frame's duration instead.
                var sw = Stopwatch.StartNew();
                FefDiceFx.Show("Athletics 13/7+6 = 19 vs DC 15");
                callMs = (float)sw.Elapsed.TotalMilliseconds;
            }, 0f);
            // Yielding null resumes one frame later, so unscaledDeltaTime then holds that
            // following frame's length in seconds, turned into milliseconds below.
            yield return null;   // the frame right after the call
            nextFrameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            yield return Step.Invoke("v211 the first roll stays under the frame budget", () =>
            {
                Log("  roll call " + callMs.ToString("0.00") + " ms, the frame after " +
                    nextFrameMs.ToString("0.0") + " ms");
                // Two limits: 8 ms for the call itself and 50 ms for the frame after it.
                E(callMs < 8f, "the roll call took " + callMs.ToString("0.0") + " ms");
                E(nextFrameMs < 50f, "the frame after the roll took " + nextFrameMs.ToString("0") + " ms");
            }, 0.1f);
            // A natural 20 and a natural 1
            yield return Step.Invoke("v211 a natural 20 and a natural 1 use baked atlases", () =>
            {
                // One Stopwatch spans both Show calls and both DebugPose calls, and the total must
                // stay under 30 ms.
                var sw = Stopwatch.StartNew();
                FefDiceFx.Show("Athletics 20/3+6 = 26 vs DC 15");
                FefDice3D.DebugPose(20, 3);
                FefDiceFx.Show("Athletics 1/3+6 = 7 vs DC 15");
                FefDice3D.DebugPose(1, 3);
                float ms = (float)sw.Elapsed.TotalMilliseconds;
                Log("  two repainted rolls " + ms.ToString("0.0") + " ms");
                E(ms < 30f, "repainting took " + ms.ToString("0") + " ms");
            }, 4f);

            // Allow goes back to false so later rolls are not affected by this test.
            yield return Step.Invoke("v211 cleanup", () => FefDiceFxTest.Allow = false, 0.1f);
        }
    }
}
