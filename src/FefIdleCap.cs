using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace FairyRace
{
    // ======================================================
    // Frame cap after idle.
    //
    // After IdleSeconds of no input while playing, the game drops its frame
    // cap to DefaultFps and turns vsync off, so an AFK box mostly stops
    // grinding the GPU. Wake restores the saved targetFps and vsync, so
    // nothing else changes.
    //
    // Only on slot servers (...\ValheimSlots\). A normal player session is
    // never capped.
    //
    // Override: BepInEx/fef-idle-fps.txt = 0-240 (0 = never cap).
    // ======================================================
    public static class FefIdleCap
    {
        public static float IdleSeconds = 20f;   // no input, N seconds, then cap
        public const int DefaultFps = 15;        // default capped frame rate
        public static bool Capped { get; private set; }
        /// <summary>
        /// These hold the pre-cap rate and vsync, and Wake restores them. They are only meaningful
        /// while Capped is true. Enter overwrites them, so a second Enter while capped would save
        /// the cap itself.
        /// </summary>
        static int prevFps, prevVsync;

        // Override file, or the default rate. Override: BepInEx/fef-idle-fps.txt =
        // 0-240 (0 = never cap), read every call.
        static string OverridePath => Path.Combine(Paths.BepInExRootPath, "fef-idle-fps.txt");

        // A slot server (...\ValheimSlots\), compared case-insensitive with either slash.
        public static bool IsSlotGame()
        {
            // Forward slashes become backslashes so a single pattern matches both forms. Any
            // exception counts as not a slot game.
            try { return Paths.BepInExRootPath.Replace('/', '\\').IndexOf(@"\ValheimSlots\", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        public static int Fps()
        {
            try
            {
                // A missing, unreadable or non-numeric file falls back to DefaultFps. A file
                // holding 500 gives 240, and -3 gives 0 (never cap).
                if (File.Exists(OverridePath) &&
                    int.TryParse(File.ReadAllText(OverridePath).Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out var v))
                    return Mathf.Clamp(v, 0, 240);
            }
            catch { }
            return DefaultFps;
        }

        public static void Tick(float idleSeconds)
        {
            // Fps reads the file, so that read only happens once the cheaper checks pass.
            if (Capped || idleSeconds < IdleSeconds || !IsSlotGame()) return;
            var fps = Fps();
            // Zero leaves Capped false, so later ticks read the file again and a changed value
            // takes effect without a restart.
            if (fps <= 0) return;
            Enter(fps);
        }

        public static void Enter(int fps)
        {
            if (Capped) return;
            prevFps = Application.targetFrameRate; prevVsync = QualitySettings.vSyncCount;
            // Vsync goes off first because Unity ignores targetFrameRate while vSyncCount is above
            // zero.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = fps;
            Capped = true;
            Jotunn.Logger.LogInfo($"[LIVE] idle frame cap: {fps} fps, vsync off (was targetFps {prevFps}, vsync {prevVsync})");
        }

        // Restores the saved targetFps and vsync.
        public static void Wake()
        {
            // Uncapped, the saved values are stale, so writing them back would undo later changes.
            if (!Capped) return;
            Application.targetFrameRate = prevFps;
            QualitySettings.vSyncCount = prevVsync;
            Capped = false;
            Jotunn.Logger.LogInfo($"[LIVE] idle frame cap off: targetFps {prevFps}, vsync {prevVsync} restored for the request");
        }

        public static string Status()
        {
            return (Capped ? "capped" : "full rate")
                + ": targetFps " + Application.targetFrameRate
                + ", vsync " + QualitySettings.vSyncCount
                + ", slot game " + IsSlotGame()
                + ", idle rate " + Fps() + " fps after " + IdleSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        // Toggles to 15/0 and back within the frame, the same calls Enter/Wake make.
        public static string SelfTest()
        {
            var before = Application.targetFrameRate;
            var v0 = QualitySettings.vSyncCount;
            var wasCapped = Capped;
            // Waking first makes the Enter below save the real uncapped values instead of the cap.
            if (wasCapped) Wake();
            var restored = Application.targetFrameRate;
            var vRestored = QualitySettings.vSyncCount;
            Enter(DefaultFps);
            var cappedOk = Capped && Application.targetFrameRate == DefaultFps && QualitySettings.vSyncCount == 0;
            Wake();
            var wokeOk = !Capped && Application.targetFrameRate == restored && QualitySettings.vSyncCount == vRestored;
            // Enter saves the restored values as prev again, so the cap is back exactly as it was
            // found.
            if (wasCapped) Enter(before);
            return $"{(cappedOk && wokeOk ? "ok" : "FAIL")} idlecap test: capped to {DefaultFps}/vsync 0 {(cappedOk ? "yes" : "NO")}, restored to {restored}/vsync {vRestored} {(wokeOk ? "yes" : "NO")}; slot game {IsSlotGame()}{(wasCapped ? $" (was capped at {before}, left capped)" : "")}; before: {before}/{v0}";
        }
    }
}
