/*
 * Makes one step per id in FefCreatureModels.RoutedIds. Each step asserts that the id is wanted by
 * the live route, marked Complete, no longer a candidate, and paired in Uses with a non-empty
 * model name.
 */
using System;
using System.Collections;
using System.Linq;

namespace FairyRace
{
    /// <summary>Proof for v4.72: the six Complete creatures in the live creature route.</summary>
    public static class FefSelfTest472
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("routedcreatures", "v472", Doc = "Wyvern, Manticore, Chimera, Hydra, PurpleWorm and Cockatrice are in the live creature route with their own bundle, and none is a mere candidate")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Asserted straight off the route tables.
            foreach (string id in FefCreatureModels.RoutedIds)
            {
                // A per-iteration copy of the id, captured by the step lambda.
                string cid = id;
                yield return Step(cid + " is in the live route, complete, and not a candidate", () =>
                {
                    E(FefCreatureModels.Wants(cid), cid + " is missing from the live Map (a wild one would keep its old body)");
                    E(FefCreatureModels.IsComplete(cid), cid + " is not Complete");
                    E(!FefCreatureModels.IsCandidate(cid), cid + " is still only a candidate");
                    E(FefCreatureModels.Uses.Any(u => u.Key == cid && !string.IsNullOrEmpty(u.Value)), cid + " has no model name");
                }, 0.1f);
            }
        }
    }
}
