/*
 * Watches the inventory opening and closing frame by frame and times a warm opening. FrameNote
 * reads, at each frame's end, whether any vanilla piece is showing and whether the window is up,
 * and the steps fail on any VANILLA or NO WINDOW note. The cold pass resets the panel, shows it
 * and expects a build. The warm pass resets, warms up, measures a normal frame, shows it again and
 * expects no build and a quick first frame. Both passes end with CloseChecks. The frame loops run
 * in the iterator between Step calls, outside any step body, and a setting turned off ends the
 * test after setup.
 */
using BepInEx.Configuration;
namespace FairyRace
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using HarmonyLib;
    using BepInEx;
    using BepInEx.Configuration;
    using Jotunn;
    using Jotunn.Entities;
    using Jotunn.Configs;
    using Jotunn.Managers;
    using UnityEngine;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;

    // v194's check: the inventory is already drawn when it's asked for. Runs with
    // the others: "fef selftest 194" or "fef selftest all".
    //
    // - cold: after a reset the first showing builds the panel, and no frame in
    //   between has the vanilla panel on screen
    // - warm: after the warm-up a showing takes no build at all, and no frame has
    //   the vanilla panel on screen
    // - the first frame of a warm showing is timed against a normal frame here,
    //   with a limit of 50 ms or one and a half normal frames, whichever is more
    // - a photo of the first opening is written, and the close is checked the same
    //   way: nothing of vanilla shows while the window and the Bag of Holding come
    //   down, and they're gone by the end of it
    public static class FefSelfTest194
    {
        /// <summary>
        /// Number of end-of-frame samples taken after each Show.
        /// </summary>
        private const int Frames = 12;

        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        private static string Dir
        {
            // The screenshot folder under BepInEx's root, which is created before the first step.
            get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "inventory"); }
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var wait in Steps(player, Step, Log)) yield return wait;
        }

        /// <summary>
        /// The test's signal that the inventory is on screen is the player panel object being
        /// active in the hierarchy. Visibility alone is not used.
        /// </summary>
        private static bool Drawn(InventoryGui g)
        {
            return g != null && g.m_player != null && g.m_player.gameObject.activeInHierarchy;
        }

        // put it away now, by every route, so one check can't leave the next with
        // the inventory still up
        private static void CloseNow(InventoryGui g)
        {
            if (g == null) return;
            // Hide is called only while the inventory is visible. The two large animator updates
            // push any close animation to its end at once, and any exception from them is ignored.
            if (InventoryGui.IsVisible()) g.Hide();
            try
            {
                if (g.m_animator != null)
                {
                    g.m_animator.Update(1f);
                    g.m_animator.Update(1f);
                }
            }
            catch { }
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            var g = InventoryGui.instance;
            // Set inside the setup lambda and read after that step has yielded. Because the local
            // is captured, the assignment is seen.
            var skip = false;

            yield return Step("v194 setup", () =>
            {
                E(g != null, "no InventoryGui");
                E(FefInventoryUi.Instance != null, "no FefInventoryUi on the InventoryGui");
                // An unbound setting counts as on, so only an explicit off skips the test.
                if (FefInventoryUi.Enabled != null && !FefInventoryUi.Enabled.Value)
                {
                    skip = true;
                    Log("  [UI] CharacterPanel is off: nothing to check");
                    return;
                }
                Log("  one window " + (FefInventoryUi.OneWindow == null || FefInventoryUi.OneWindow.Value) +
                    ", builds so far " + FefInventoryUi.BuildCount + ", last build " + FefInventoryUi.LastBuildMs.ToString("0.0") +
                    " ms (" + FefInventoryUi.LastBuildWhy + "), warm " + FefInventoryUi.Warm);
                // Closes the inventory so the cold check starts from a hidden one.
                CloseNow(g);
            }, 0.4f);

            if (skip)
            {
                yield break;
            }

            // ---- cold ----------------------------------------------------
            yield return Step("v194 cold state", () =>
            {
                E(!Drawn(g), "the inventory is still on screen");
                FefInventoryUi.ResetForTest(false);
                // The panel must not be built after the reset, so the opening below has to build
                // it.
                E(!FefInventoryUi.Built, "the panel is still built after the reset");
            }, 0.3f);

            var cold = new List<string>();
            var builds0 = FefInventoryUi.BuildCount;
            // The stopwatch starts before Show, and coldMs stays at -1 until the first end of
            // frame, which stops it. So it measures from Show to the end of the first frame.
            var swCold = System.Diagnostics.Stopwatch.StartNew();
            double coldMs = -1;
            g.Show(null, 1);
            for (var f = 0; f < Frames; f++)
            {
                yield return new WaitForEndOfFrame();
                if (coldMs < 0)
                {
                    swCold.Stop();
                    coldMs = swCold.Elapsed.TotalMilliseconds;
                }
                // A note is taken every frame. Notes reading "not drawn yet" count as passing.
                cold.Add(FrameNote(g, f));
            }
            yield return Step("v194 cold opening: no vanilla on screen", () =>
            {
                foreach (var n in cold) Log("  " + n);
                Log("  cold opening: show -> end of first frame " + coldMs.ToString("0.0") + " ms, build " +
                    FefInventoryUi.LastBuildMs.ToString("0.0") + " ms (" + FefInventoryUi.LastBuildWhy + ")");
                E(FefInventoryUi.BuildCount > builds0, "the panel wasn't built on opening");
                var bad = cold.Where(s => s.Contains("VANILLA") || s.Contains("NO WINDOW")).ToList();
                E(bad.Count == 0, "vanilla showed on " + bad.Count + " of the first " + Frames +
                    " frames: " + (bad.Count > 0 ? bad[0] : ""));
            }, 0.8f);

            // CloseChecks' frames are yielded inline, so the close is watched before the warm pass
            // starts.
            foreach (var wait in CloseChecks(g, Step, Log, "cold")) yield return wait;

            // ---- warm ----------------------------------------------------
            yield return Step("v194 warm-up", () =>
            {
                FefInventoryUi.ResetForTest(false);
                FefInventoryUi.StartWarmupForTest();
            }, 0.1f);

            // Polls every frame until the panel reports Warm or 6 s of unscaled time pass. The
            // next step fails if it never warmed.
            var until = Time.unscaledTime + 6f;
            while (!FefInventoryUi.Warm && Time.unscaledTime < until) yield return null;

            yield return Step("v194 warmed", () =>
            {
                E(FefInventoryUi.Warm, "the panel didn't finish warming in 6 s (built " + FefInventoryUi.Built + ")");
                Log("  warm-up: build " + FefInventoryUi.LastBuildMs.ToString("0.0") + " ms (" + FefInventoryUi.LastBuildWhy +
                    "), the other steps " + FefInventoryUi.WarmMs.ToString("0.0") + " ms over 5 frames");
                E(!Drawn(g), "the warm-up put the inventory on screen");
            }, 0.3f);

            // a normal frame here: the median of ten
            var dts = new List<float>();
            // Ten unscaled frame times in ms are sorted and the one at index 5, the upper middle,
            // is taken. For example, 16, 16, 17, 17, 17, 18, 18, 18, 19 and 40 give 18, and one
            // slow frame doesn't move it.
            for (var f = 0; f < 10; f++)
            {
                yield return null;
                dts.Add(Time.unscaledDeltaTime * 1000f);
            }
            dts.Sort();
            var frameMs = dts[dts.Count / 2];

            var warm = new List<string>();
            var builds1 = FefInventoryUi.BuildCount;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double warmMs = -1;
            // Same sampling as the cold pass, but with the build count taken just before, so any
            // build during the opening shows up.
            g.Show(null, 1);
            for (var f = 0; f < Frames; f++)
            {
                yield return new WaitForEndOfFrame();
                if (warmMs < 0)
                {
                    sw.Stop();
                    warmMs = sw.Elapsed.TotalMilliseconds;
                }
                warm.Add(FrameNote(g, f));
            }
            yield return Step("v194 warm opening: no vanilla, no build, fast", () =>
            {
                foreach (var n in warm) Log("  " + n);
                Log("  warm opening: show -> end of first frame " + warmMs.ToString("0.0") + " ms (a normal frame here " +
                    frameMs.ToString("0.0") + " ms)");
                var bad = warm.Where(s => s.Contains("VANILLA") || s.Contains("NO WINDOW")).ToList();
                E(bad.Count == 0, "vanilla showed on " + bad.Count + " of the first " + Frames +
                    " frames: " + (bad.Count > 0 ? bad[0] : ""));
                E(FefInventoryUi.BuildCount == builds1,
                    "the panel was built again on opening (" + FefInventoryUi.LastBuildWhy + ", " + FefInventoryUi.LastBuildMs.ToString("0.0") + " ms)");
                // generous enough that a slow machine isn't charged for a steady
                // frame rate
                var limitMs = Mathf.Max(50f, frameMs * 1.5f);
                E(warmMs <= limitMs, "the first opening took " + warmMs.ToString("0.0") + " ms (limit " +
                    limitMs.ToString("0") + ")");
            }, 0.5f);

            var shot = Path.Combine(Dir, "first_open.png");
            // The screen is captured after the end of a frame so the image holds a finished frame.
            // Any failure is kept in shotErr and reported in the next step.
            yield return new WaitForEndOfFrame();
            string shotErr = null;
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(shot, tex.EncodeToPNG());
                // The captured texture is destroyed once its PNG has been written.
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception er)
            {
                shotErr = er.Message;
            }
            yield return Step("v194 photo", () =>
            {
                E(shotErr == null, "screenshot: " + shotErr);
                Log("  " + shot);
                // A rebuild after the opening is only logged here, because the warm step has
                // already checked the build count.
                if (FefInventoryUi.BuildCount != builds1)
                    Log("  note: rebuilt " + (FefInventoryUi.BuildCount - builds1) + "x after opening (" +
                        FefInventoryUi.LastBuildWhy + ", " + FefInventoryUi.LastBuildMs.ToString("0.0") +
                        " ms) - the warm-up's measurement was off");
            }, 0.1f);

            foreach (var wait in CloseChecks(g, Step, Log, "warm")) yield return wait;

            yield return Step("v194 restore", () =>
            {
                CloseNow(g);
                Log("  " + FefInventoryUi.Describe());
            }, 0.2f);
        }

        // hide the inventory while it's up and check the frames while it goes
        // away, and that the window and anything of vanilla's are gone by its end
        private static IEnumerable<object> CloseChecks(InventoryGui g, FefSelfTest120.StepFn Step, Action<string> Log, string tag)
        {
            var notes = new List<string>();
            // The bag's state before Hide is the baseline. Only a bag that was open can be caught
            // closing early.
            var bagBefore = FairyBagOfHolding.IsOpen;
            var bagDropped = false;
            g.Hide();
            var f = 0;
            // Watches for up to 180 frames while the inventory stays drawn. The check after each
            // wait avoids noting a frame in which it has already gone, and f ends as the number of
            // frames the close took.
            for (; f < 180 && Drawn(g); f++)
            {
                yield return new WaitForEndOfFrame();
                if (!Drawn(g)) break;
                notes.Add(FrameNote(g, f));
                if (bagBefore && !FairyBagOfHolding.IsOpen) bagDropped = true;
            }
            yield return Step("v194 " + tag + " closing: no vanilla on screen", () =>
            {
                Log("  close animation " + f + " frames" +
                    (bagBefore ? ", Bag of Holding " + (bagDropped ? "closed early" : "kept to the end") : ""));
                // Only the first six notes are logged, but every note is checked for vanilla.
                foreach (var n in notes.Take(6)) Log("  " + n);
                var bad = notes.Where(s => s.Contains("VANILLA") || s.Contains("NO WINDOW")).ToList();
                E(bad.Count == 0, "vanilla showed on " + bad.Count + " frames of the close: " + (bad.Count > 0 ? bad[0] : ""));
                // If it is still drawn after 180 frames, the step fails.
                E(!Drawn(g), "the inventory is still on screen after " + f + " frames");
                if (bagBefore) E(!bagDropped, "the Bag of Holding blinked out before the window did");
            }, 0.3f);
        }

        private static string FrameNote(InventoryGui g, int f)
        {
            if (!Drawn(g)) return "frame " + f + ": not drawn yet";
            // A non-empty result names the vanilla pieces on screen, and windowUp tells whether
            // the replacement window is up.
            var vanillaOn = FefInventoryUi.VanillaShowing(out var windowUp);
            return "frame " + f + ": " + (vanillaOn.Length > 0 ? "VANILLA " + vanillaOn : "vanilla hidden") +
                (windowUp ? ", window up" : ", NO WINDOW");
        }
    }
}
