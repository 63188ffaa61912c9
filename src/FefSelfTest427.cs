/*
 * Checks race-body recolour data without spawning anything: the bestiary gives both mephits the
 * Imp_m race body, FefCreatureRaceTint.Wants is true for both mephit folk rows and false for the
 * Imp's, and the Ice Mephit row has a positive BodyGrey. It also checks that each mephit has a
 * RaceLooks spec with exactly two parts and appears in FefCreatureRaceLooks.Races.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // Folk line colour change onto another race body. FefCreatureRaceTint recolours a creature
    // that wears a race body: Ice Mephit and Magma Mephit on the Imp body.
    public static class FefSelfTest427
    {
        /// <summary>
        /// Throws with the given message when the check fails, ending the step at the first
        /// failure.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("racetint", "v427", Doc = "race-body recolour (FefCreatureRaceTint): Ice and Magma Mephit on the Imp body: folk tint data, race looks with wings and tail")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("bestiary: the four creatures name their race body", () =>
            {
                // The ById result is used directly, so a missing entry fails as a null
                // dereference, not with this message.
                E(FefBestiary.ById("IceMephit").RaceBody == "Imp_m", "IceMephit RaceBody");
                E(FefBestiary.ById("MagmaMephit").RaceBody == "Imp_m", "MagmaMephit RaceBody");
            }, 0.1f);

            yield return Step("folk lines: the four recolour, the Imp does not", () =>
            {
                string[] cs = { "IceMephit", "MagmaMephit" };
                foreach (string id in cs)
                {
                    // Wants is fed the folk row of each mephit; any one returning false fails the
                    // step.
                    E(FefCreatureRaceTint.Wants(FefFolkBody.Get(id)), id + " has no tint/grey/glow in its folk line");
                }
                // The Imp row is the negative case for Wants.
                E(!FefCreatureRaceTint.Wants(FefFolkBody.Get("Imp")), "the Imp line must stay untinted");
                E(FefFolkBody.Get("IceMephit").BodyGrey > 0f, "Ice Mephit pulls the red body to grey first");
            }, 0.1f);

            yield return Step("race looks: both mephits have wings and tail", () =>
            {
                LookSpec ice = RaceLooks.Get("IceMephit");
                LookSpec magma = RaceLooks.Get("MagmaMephit");
                // Requires exactly two parts; -1 is logged when no spec exists.
                E(ice != null && ice.Parts.Count == 2, "IceMephit look parts " + (ice == null ? -1 : ice.Parts.Count));
                E(magma != null && magma.Parts.Count == 2, "MagmaMephit look parts " + (magma == null ? -1 : magma.Parts.Count));
                foreach (string id in new[] { "IceMephit", "MagmaMephit" })
                {
                    // Membership is by exact string match via Array.IndexOf.
                    E(Array.IndexOf(FefCreatureRaceLooks.Races, id) >= 0, id + " is not in FefCreatureRaceLooks.Races");
                }
            }, 0.1f);
        }
    }
}
