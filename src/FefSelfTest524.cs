using System.Collections;
using System.Collections.Generic;

namespace FairyRace
{
    /// Self-test step 524: the FitRows armour switch table. A duplicate body key silently
    /// keeps only the last row, so the pure check asserts no body key lands in two FitRows lines.
    public static class FefSelfTest524
    {
        [FefScope("fitrowsdup", "v524", new string[] { },
            Doc = "FitRows armour switch table has no duplicate body key (a duplicate silently drops a row)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            yield return Step("fitrowsdup: no body key in two FitRows lines", () =>
            {
                // Each key returned appears in more than one FitRows line. An empty list passes.
                List<string> dupes = RaceModel.FitDuplicateKeys();
                // The count is logged before the throw, so the log has it even on failure.
                Log("  duplicate keys " + dupes.Count + (dupes.Count > 0 ? ": " + string.Join(", ", dupes.ToArray()) : ""));
                if (dupes.Count > 0)
                    throw new System.Exception("duplicate FitRows keys (the last row wins, the earlier is dropped): "
                                               + string.Join(", ", dupes.ToArray()));
            }, 0f);
        }
    }
}
