using System.Collections;

namespace FairyRace {
    // v278 bestiary batch B1: four small fliers. Each creature runs the shared batch checks; filter narrows by creature id.
    public static class FefSelfTest278 {
        public static readonly string[] Ids = new[] { "Pseudodragon", "Imp", "Quasit", "Sprite" };

        [FefScope("bestiaryb1", "v278", new string[] { }, Doc = "bestiary batch B1 (Pseudodragon, Imp, Quasit, Sprite): registers, spawn rules, stats, abilities, death; filter = creature ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter) {
            // Creatures run one at a time; each one's steps finish before the next begins.
            foreach (var id in FefBatchSteps.Pick(Ids, filter)) {
                IEnumerator steps = FefBatchSteps.Creature(id, player, Step, Log);
                // Drains each creature's enumerator here so its steps reach the caller one by one
                // instead of as one nested enumerator.
                while (steps.MoveNext())
                    yield return steps.Current;
            }
        }
    }
}
