/*
 * Tests the madness rule by failing saves at DC 40 and reading back which madness each failure
 * count produced. The rule's setting and god mode are recorded first and restored at the end. The
 * steps must run in order, because the failure count builds from two up to five across them. The
 * first step cures and long-rests so the count starts at zero. The last step does both again and
 * removes the Frightened and Stunned conditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace FairyRace
{
    /// <summary>Optional rule: Madness. Two failed saves in a day give short-term
    /// madness, a third gives long-term, a fifth indefinite. Run via
    /// <c>fef selftest246</c>.</summary>
    public static class FefSelfTest246
    {
        /// <summary>
        /// A false check throws with its text, and that exception ends the step as a failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            bool on0 = FefMadness.Enabled.Value;
            bool god0 = player.InGodMode();

            yield return Step("v246 off by default", () =>
            {
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".Madness") && r.RawValue == "false"), "House Rules doesn't list Madness (off)");
                // With the rule off, there must be no WIS disadvantage, and the status must say
                // madness isn't in play.
                FefMadness.Enabled.Value = false;
                E(!FefMadness.WisDisadvantage(player) && FefMadness.Status(player).Contains("isn't in play"), "madness while off");
                FefMadness.Enabled.Value = true;
                // Cure and a long rest leave no madness or earlier failures behind, so the
                // counting below starts at zero.
                FefMadness.Cure(player);
                FefMadness.OnLongRest(player);
                player.SetGodMode(true);
                string cause;
                int dc;
                // The dread cause at the current spot is only logged; nothing here checks it.
                cause = FefMadness.Dread(player, out dc);
                Log("  dread at the spawn: " + (cause ?? "none"));
            }, 0.2f);

            /* The first two failures are short-term madness; nothing lasting yet. */
            yield return Step("v246 two failed saves: short-term madness", () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    // Each save at DC 40 must fail, and after the second the last line must start
                    // with Short-term.
                    E(!FefMadness.Save(player, "a selftest horror", 40), "a DC 40 save held");
                    Log("  " + FefMadness.LastLine);
                }
                E(FefMadness.LastLine.StartsWith("Short-term"), "not short-term: " + FefMadness.LastLine);
                E(FefMadness.LongFlaw(player) == null, "long-term too soon");
            }, 0.2f);

            yield return Step("v246 the third: long-term, disadvantage on WIS saves", () =>
            {
                // The third failure's return value is not checked; the step checks only the
                // long-term flaw and the WIS disadvantage that follow.
                FefMadness.Save(player, "a selftest horror", 40);
                Log("  " + FefMadness.LastLine);
                E(FefMadness.LongFlaw(player) != null && FefMadness.WisDisadvantage(player), "no long-term madness");
                string line;
                // An ordinary WIS save at DC 10 must mention the madness in its result line.
                FefSaves.PlayerSave(player, Abil.WIS, 10, false, "selftest", out line);
                Log("  a WIS save: " + line);
                E(line.Contains("madness"), "the WIS save didn't show the madness");
            }, 0.2f);

            /* A character "babbles": the spell abilities fail for the minute. */
            yield return Step("v246 babbling blocks spells", () =>
            {
                // The babble end time is written straight into the player's data, 60 s past
                // network time, instead of coming from a failed save; the key is set to null again
                // at the end.
                CD.SetFloat(player, "fef_mad_babble", (float)(ZNet.instance.GetTimeSeconds() + 60));
                E(FefMadness.Babbling(player), "not babbling");
                FairyTraits t = player.GetComponent<FairyTraits>();
                // With babbling set, the player's traits must exist and must refuse to spend Magic
                // Missile.
                E(t != null && !t.TrySpend(FairyAbility.MagicMissile, 0f), "a spell went off while babbling");
                CD.Set(player, "fef_mad_babble", null);
            }, 0.2f);

            yield return Step("v246 the fifth: indefinite, in the journal", () =>
            {
                // Failures four and five; after them, indefinite madness must be set.
                FefMadness.Save(player, "a selftest horror", 40);
                FefMadness.Save(player, "a selftest horror", 40);
                Log("  " + FefMadness.LastLine + "; " + FefMadness.Status(player));
                E(FefMadness.Indefinite(player) != null, "no indefinite madness after five failures");
            }, 0.2f);

            /* A long rest clears the short-term and long-term madness, not the
             * indefinite type, and indefinite disadvantage is on WIS saves. */
            yield return Step("v246 a long rest clears all but the indefinite; the cure clears that", () =>
            {
                FefMadness.OnLongRest(player);
                // FailsToday must also drop to 0, so a new day's count starts fresh.
                E(FefMadness.FailsToday(player) == 0 && FefMadness.LongFlaw(player) == null && FefMadness.Indefinite(player) != null,
                    "the long rest cleared the wrong things");
                E(FefMadness.WisDisadvantage(player), "indefinite madness gives no WIS disadvantage");
                // Cure alone must remove the indefinite madness, and with it the last WIS
                // disadvantage.
                FefMadness.Cure(player);
                E(FefMadness.Indefinite(player) == null && !FefMadness.WisDisadvantage(player), "the cure didn't work");
            }, 0.2f);

            yield return Step("v246 clean up", () =>
            {
                // Cure and a long rest clear whatever the steps left before the setting goes back
                // to its recorded value; Frightened and Stunned are removed as well.
                FefMadness.Cure(player);
                FefMadness.OnLongRest(player);
                FefMadness.Enabled.Value = on0;
                FefCond.Remove(player, Cond.Frightened);
                FefCond.Remove(player, Cond.Stunned);
                player.SetGodMode(god0);
            }, 0.2f);
        }
    }
}
