/*
 * Runs one in-game check that audits the loot of every bestiary creature, passing 200 to each
 * audit, and writes a report. It logs how many creatures the rules changed, the first 12 changes
 * and the first 15 creatures with problems. It fails if any creature has a problem.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest220
    {
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            yield return Step("v220 every creature's loot, rolled and checked", delegate
            {
                List<FefLootRules.Row> rows = FefBestiaryData.All.Select(d => FefLootRules.Audit(d, 200)).ToList();
                string report = FefLootRules.WriteReport(rows);
                // This counts only the creatures whose change list is non-empty.
                int changed = FefLootRules.Changes.Count(kv => kv.Value.Count > 0);
                Log("  " + rows.Count + " creatures, " + changed + " fixed by the rules, " + rows.Sum(r => r.Edge.Count) + " edge cases; report " + report);
                foreach (var kv in FefLootRules.Changes.Take(12)) Log("    " + kv.Key + ": " + string.Join("; ", kv.Value));
                var broken = rows.Where(r => r.Problems.Count > 0).ToList();
                foreach (var r in broken.Take(15)) Log("  BREAK " + r.Def.Id + ": " + string.Join("; ", r.Problems));
                // Any row with a problem fails the step; only the first 15 are logged, and the
                // rest are in the report.
                E(broken.Count == 0, broken.Count + " creatures break the loot rules (see the log and the report)");
            }, 0.1f);
        }
    }
}
