/*
 * Tests the optional class features rule as steps that flip the rule's setting and the player's
 * class, then read back the features by id. The test starts with the rule off and a ranger, then
 * turns the rule on for Deft Explorer, Primal Awareness and Tireless. It then switches to cleric
 * and paladin for Harness Divine Power, and turns the rule off again to see the paladin lose it.
 * Class, the setting and exhaustion level are recorded first and restored in the last step,
 * followed by a long rest. Several checks apply only from a given level and pass unchecked below
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    /// <summary>The optional class features ("Optional Rule: Optional Class Features"):
    /// ranger, cleric and paladin at a level, off by default and back out with the rule.
    /// Run via <c>fef selftest244</c>.</summary>
    public static class FefSelfTest244
    {
        /// <summary>
        /// A false check throws with its text, and that exception ends the step as a failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        private static List<string> Feats(Player p)
        {
            // Reduces the current features to their ids, the form every check below compares
            // against.
            return FefClassFeatures.Features(p).Select(f => f.Id).ToList();
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string cls0 = PlayerClass.Get(player);
            bool on0 = FefOptionalFeatures.Enabled.Value;
            int exh0 = FefExhaustion.Level(player);

            yield return Step("v244 off by default: the book's ranger", () =>
            {
                /* The rule lists in House Rules, off. */
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".OptionalClassFeatures") && r.RawValue == "false"), "House Rules doesn't list it (off)");
                // Forced off, so the rest of the step sees the book ranger whatever the saved
                // setting was.
                FefOptionalFeatures.Enabled.Value = false;
                PlayerClass.Set(player, "Ranger");
                List<string> f = Feats(player);
                Log("  ranger " + PlayerLevel.Level(player) + ": " + string.Join(", ", f.ToArray()));
                // With the rule off, the ranger must have Primeval and not Primal Awareness, and
                // Roving and Deft Explorer must both read as off.
                E(f.Contains("PrimevalAwareness") && !f.Contains("PrimalAwareness"), "the optional features are on by default");
                E(FefOptionalFeatures.RovingBonus(player) == 0f && !FefOptionalFeatures.DeftExplorer(player), "Deft Explorer while off");
            }, 0.2f);

            yield return Step("v244 on: Deft Explorer and Primal Awareness", () =>
            {
                FefOptionalFeatures.Enabled.Value = true;
                // The long rest after turning the rule on means the once-a-rest Primal Awareness
                // starts unused.
                FifthEd.LongRest(player);
                List<string> f = Feats(player);
                E(f.Contains("PrimalAwareness") && !f.Contains("PrimevalAwareness"), "Primal Awareness didn't replace Primeval");
                E(FefSkills.Proficient(player, Skill.Survival) && FefSkills.KnowledgeExpert(player, Skill.Survival), "no Canny expertise in Survival");
                /* Deft Explorer replaces Natural Explorer's favored terrain. */
                E(!FefClassFeatures.InFavoredTerrain(player), "Natural Explorer's terrain still counts");
                // Roving is checked only from level 6, where it must be 0.17; below that level the
                // check passes as it stands.
                E(PlayerLevel.Level(player) < 6 || Mathf.Approximately(FefOptionalFeatures.RovingBonus(player), 0.17f),
                    "no Roving at level " + PlayerLevel.Level(player));
                // Primal counts uses: the first call must succeed and add exactly one, and a
                // second call in the same rest must fail.
                int p0 = FefOptionalFeatures.Primal;
                E(FefOptionalFeatures.PrimalAwareness(player) && FefOptionalFeatures.Primal == p0 + 1, "Primal Awareness didn't work");
                /* Once a long rest. */
                E(!FefOptionalFeatures.PrimalAwareness(player), "Primal Awareness twice in a rest");
            }, 0.2f);

            yield return Step("v244 ... Tireless: a short rest eases exhaustion", () =>
            {
                /* Exhaustion 1+ so the short rest has something to ease. */
                FefExhaustion.Set(player, 2, "selftest");
                // Tireless is checked only from level 10, where exhaustion 2 must drop to 1 after
                // a short rest; below that the result is only logged.
                string r = FefOptionalFeatures.OnShortRest(player);
                Log("  " + r + "; exhaustion " + FefExhaustion.Level(player));
                E(PlayerLevel.Level(player) < 10 || FefExhaustion.Level(player) == 1, "Tireless didn't ease it");
            }, 0.2f);

            yield return Step("v244 Harness Divine Power gives back a spell slot", () =>
            {
                PlayerClass.Set(player, "Cleric");
                // The long rest as a cleric fills the slots before one is spent.
                FifthEd.LongRest(player);
                E(Feats(player).Contains("HarnessDivinePower"), "no Harness Divine Power for a cleric");
                int maxHarness = FefOptionalFeatures.HarnessLevel(player);
                int slots0 = FifthEd.SlotsLeft(player, 1);
                int slot;
                // One 1st-level slot is spent; harnessing must then bring the count back to where
                // it started, and slots1 and maxHarness are only logged.
                E(FifthEd.TrySpendSlot(player, 1, out slot, 1), "couldn't spend a 1st-level slot");
                int slots1 = FifthEd.SlotsLeft(player, 1);
                E(FefOptionalFeatures.Harness(player), "harnessing failed");
                Log("  1st-level slots " + slots0 + " -> " + slots1 + " -> " + FifthEd.SlotsLeft(player, 1) + " (harness up to level " + maxHarness + ")");
                E(FifthEd.SlotsLeft(player, 1) == slots0, "the slot didn't come back");
            }, 0.2f);

            yield return Step("v244 ... a paladin has the Channel Divinity for it", () =>
            {
                PlayerClass.Set(player, "Paladin");
                // With the rule on, the paladin must have exactly one Channel Divinity use and the
                // feature. With the rule off, it must have zero uses and no feature.
                E(FifthEd.ResourceMax(player, "ChannelDivinity") == 1 && Feats(player).Contains("HarnessDivinePower"), "the paladin can't harness");
                /* And with the rule off, the paladin is back to a book paladin. */
                FefOptionalFeatures.Enabled.Value = false;
                E(FifthEd.ResourceMax(player, "ChannelDivinity") == 0 && !Feats(player).Contains("HarnessDivinePower"), "the paladin keeps it with the rule off");
            }, 0.2f);

            yield return Step("v244 clean up", () =>
            {
                // The rule, class and exhaustion are restored before the long rest, so the rest
                // refills resources under the restored class.
                FefOptionalFeatures.Enabled.Value = on0;
                PlayerClass.Set(player, cls0);
                FefExhaustion.Set(player, exh0, "selftest");
                FifthEd.LongRest(player);
            }, 0.2f);
        }
    }
}
