/*
 * Times self-test scopes and records which classes each one touches. Arm runs once the startup
 * screen wakes. It deletes old output, loads the class-name list and hooks FairySelfTest.Log so
 * that OnLog sees each logged line. A "start scope=" line closes any open scope and opens a new
 * one with a fresh clock, zeroed PASS/FAIL counts and cleared Seen flags; "selftest done" closes
 * it. Closing appends a row to each TSV under the BepInEx root, and Seen index i stands for line i
 * of the class list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace FairyRace
{
    // Scope-timing + class-coverage probe. Written out-of-band (direct file writes), never into
    // the game's Player.log.
    internal static class FefCoverage
    {
        /// <summary>True = that class entry was hit during the current scope.</summary>
        internal static readonly bool[] Seen = new bool[8192];
        /// <summary>
        /// Class names in resource order, so a Seen index maps to a name; without the resource it
        /// stays empty, and no coverage rows are written.
        /// </summary>
        private static string[] s_names = new string[0];
        private static string s_scope;
        private static Stopwatch s_clock;
        private static int s_pass, s_fail;
        private static bool s_armed;

        internal static string TimesPath => Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-scope-times.tsv");
        internal static string CoveragePath => Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-coverage.tsv");

        /// <summary>Marks class entry <paramref name="id"/> as hit in the current scope.</summary>
        public static void Hit(int id) { Seen[id] = true; }

        internal static void Arm()
        {
            // The flag is set before the try, so an arm that fails is not retried on a later
            // startup-screen wake.
            if (s_armed) return;
            s_armed = true;
            try
            {
                foreach (var p in new[] { TimesPath, CoveragePath })
                    if (File.Exists(p)) File.Delete(p);
                using (var s = typeof(FefCoverage).Assembly.GetManifestResourceStream("fef-coverage-classes"))
                    if (s != null) using (var r = new StreamReader(s)) s_names = r.ReadToEnd()
                        .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                var h = new Harmony("fef.coverage");
                var log = AccessTools.Method(typeof(FairySelfTest), nameof(FairySelfTest.Log), new[] { typeof(string) });
                if (log != null) h.Patch(log, postfix: new HarmonyMethod(
                    typeof(FefCoverage).GetMethod(nameof(OnLog), BindingFlags.Static | BindingFlags.NonPublic)));
                Jotunn.Logger.LogInfo("[COVERAGE] scope timing on" + (s_names.Length > 0
                    ? "; first-hit logger on, " + s_names.Length + " classes" : ""));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[COVERAGE] not armed: " + e.Message); }
        }

        // Postfix on FairySelfTest.Log: scope boundaries arrive as lines ("start scope=..." /
        // "selftest done"), and PASS/FAIL lines are counted per scope.
        internal static void OnLog(string line)
        {
            try
            {
                if (line == null) return;
                if (line.StartsWith("start scope="))
                {
                    EndScope();
                    // Twelve is the length of "start scope="; the name runs to the next space or
                    // the end of the line, so "start scope=combat x" gives "combat".
                    int sp = line.IndexOf(' ', 12);
                    s_scope = sp > 0 ? line.Substring(12, sp - 12) : line.Substring(12);
                    s_clock = Stopwatch.StartNew(); s_pass = s_fail = 0;
                    // Cleared only after EndScope has written the previous scope's flags.
                    Array.Clear(Seen, 0, Seen.Length);
                }
                else if (s_scope != null)
                {
                    if (line.StartsWith("PASS ")) s_pass++;
                    else if (line.StartsWith("FAIL ")) s_fail++;
                    else if (line.StartsWith("selftest done")) EndScope();
                }
            }
            catch { /* a profiling probe mustn't be a fault source for the thing it measures */ }
        }

        private static void EndScope()
        {
            if (s_scope == null) return;
            string name = s_scope; s_scope = null;
            double secs = s_clock?.Elapsed.TotalSeconds ?? 0;
            // Invariant culture keeps the decimal point a dot: 12.345 seconds becomes "12.3".
            string ts = secs.ToString("0.0", CultureInfo.InvariantCulture);
            var sb = new List<string>();
            // Only indices inside both the name list and Seen are read, so a hit past the end of
            // the list has no name and is dropped.
            for (int i = 0; i < s_names.Length && i < Seen.Length; i++) if (Seen[i]) sb.Add(s_names[i]);
            try
            {
                // The times row is scope, seconds, pass count and fail count, tab-separated; the
                // coverage row is scope, seconds and the hit names sorted ordinally and
                // comma-joined.
                File.AppendAllText(TimesPath, name + "\t" + ts + "\t" + s_pass + "\t" + s_fail + "\n");
                if (s_names.Length > 0)
                    File.AppendAllText(CoveragePath, name + "\t" + ts + "\t"
                        + string.Join(",", sb.OrderBy(x => x, StringComparer.Ordinal)) + "\n");
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FefCoverage_Arm_Patch
    {
        private static void Postfix() => FefCoverage.Arm();
    }
}
