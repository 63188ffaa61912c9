/*
 * Runs one self-test step that writes the mod's catalogues to FefDataExport.DefaultDir and checks
 * the counts the export reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // ---------------------------------------------------------------------------
    // 6. DATA EXPORT
    //
    // The mod's catalogues, written as CSV; the self-test checks that the
    // export holds enough spells and monsters.
    // ---------------------------------------------------------------------------

    public static class FefSelfTest251
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v251 export the mod's data", () =>
            {
                // Export returns a count for each catalogue, keyed by name. The step logs them all
                // and fails unless there are at least 150 spells and at least 60 monsters; a
                // missing key also fails.
                var counts = FefDataExport.Export(FefDataExport.DefaultDir);
                Log("  " + FefDataExport.DefaultDir + ": " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value).ToArray()));
                int spells, monsters;
                E(counts.TryGetValue("spells", out spells) && spells >= 150 && counts.TryGetValue("monsters", out monsters) && !(monsters < 60), "the export is short");
            }, 0.2f);
        }
    }
}
