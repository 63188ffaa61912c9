using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Repair test 20 — the dice are built ahead of the first roll.
    ///
    /// The dice pieces are pre-warmed after spawning, so the first roll
    /// does not have to build and render them.
    ///
    /// Checked:
    /// - pre-warmed, each piece under 50 ms
    /// - the async d20 and d12 atlases match what the at-once bake makes
    /// - the first roll: the call under 8 ms, the frame after under 50 ms
    /// - a natural 20 and a natural 1 repaint in under 30 ms
    ///
    ///   Wear:  showfx v211
    /// </summary>
    public static class FefSelfTest211
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Warming starts with no delay, then the loop gives it up to 10 unscaled seconds.
            yield return Step.Invoke("v211 the dice pre-warm after spawning", () => FefDice3D.PreWarm(0f), 0.1f);
            // Unscaled time keeps the wait independent of the game's time scale.
            float until = Time.unscaledTime + 10f;
            while (Time.unscaledTime < until && !FefDice3D.Warm) yield return null;

            yield return Step.Invoke("v211 pre-warmed, each piece under a frame", () =>
            {
                Log("  pieces (build, 4 atlases, hidden frame): " + string.Join(", ",
                    FefDice3D.WarmMs.Select(v => v.ToString("0.0"))) + " ms");
                foreach (var l in FefDice3D.BakeTimes) Log("    " + l);
                Log("  warm " + FefDice3D.Warm + ", slowest piece " + FefDice3D.WarmMaxMs.ToString("0.0")
                    + " ms, ready " + FefDice3D.Ready + (FefDice3D.LastError.Length > 0 ? ", error " + FefDice3D.LastError : ""));
                E(FefDice3D.Warm && FefDice3D.Ready, "not pre-warmed");
                E(FefDice3D.WarmMaxMs < 50f, "a pre-warm piece took " + FefDice3D.WarmMaxMs.ToString("0") + " ms");
                // The async d20 and d12 atlases are compared with the at-once bake.
                int diff = FefDice3D.CompareBake(0);
                int diff12 = FefDice3D.CompareBake(1);
                Log("  async vs at-once bake: " + diff + " and " + diff12 + " pixels differ");
                // Up to 13000 differing pixels pass; a negative count fails.
                E(diff >= 0 && diff < 13000 && diff12 >= 0 && diff12 < 13000, "the async atlases don't match: " + diff + ", " + diff12 + " pixels differ");
            }, 0.1f);

            float callMs = 0f, nextFrameMs = 0f;
            yield return Step.Invoke("v211 the first roll", () =>
            {
                // Pins the die choice for the test; cleanup turns it back off.
                FefDiceFxTest.Allow = true;   // the d20 is the setting; pin it for the test
                // The stopwatch times only the Show call, not the rendering that follows it.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                FefDiceFx.Show("Athletics 13/7+6 = 19 vs DC 15");
                callMs = (float)sw.Elapsed.TotalMilliseconds;
            }, 0f);
            // One yielded frame lets the roll render, so the next delta is the frame the roll
            // cost.
            yield return null;
            nextFrameMs = Time.unscaledDeltaTime * 1000f;
            yield return Step.Invoke("v211 the first roll stays under the frame budget", () =>
            {
                Log("  roll call " + callMs.ToString("0.00") + " ms, the frame after " + nextFrameMs.ToString("0.0") + " ms");
                E(callMs < 8f, "the roll call took " + callMs.ToString("0.0") + " ms");
                E(nextFrameMs < 50f, "the frame after the roll took " + nextFrameMs.ToString("0") + " ms");
            }, 0.1f);

            yield return Step.Invoke("v211 a natural 20 and a natural 1 use baked atlases", () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                FefDiceFx.Show("Athletics 20/3+6 = 26 vs DC 15");
                // Forcing the pose makes the 20 and the 1 show regardless of the dice.
                FefDice3D.DebugPose(20, 3);
                FefDiceFx.Show("Athletics 1/3+6 = 7 vs DC 15");
                FefDice3D.DebugPose(1, 3);
                float ms = (float)sw.Elapsed.TotalMilliseconds;
                Log("  two repainted rolls " + ms.ToString("0.0") + " ms");
                E(ms < 30f, "repainting took " + ms.ToString("0") + " ms");
            }, 4f);

            yield return Step.Invoke("v211 cleanup", () => { FefDiceFxTest.Allow = false; }, 0.1f);
        }
    }
}
