/*
 * Checks two kinds of per-label data that RaceModel serves: fist rows (FistSpec) and hold offsets.
 * Run yields two steps. The first walks seven race labels and checks that each has a fist row with
 * every Finger share in 0..1. It then pins the Lionfolk_M and OrcMale values. The second compares
 * each of four hold offsets against a fixed triple.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v534 closed-fist share rows and hold rows.
    /// </summary>
    public static class FefSelfTest534
    {
        /// <summary>
        /// Every check in the steps reports failure only by this throw, and the message names the
        /// label and value that failed.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// True only when each axis is strictly within 0.05 of its target. For example (10.04, 0,
        /// 45) matches (10, 0, 45), but (10.05, 0, 45) does not, because the comparison is strict.
        /// </summary>
        private static bool Near(Vector3 a, float x, float y, float z)
        {
            return Mathf.Abs(a.x - x) < 0.05f && Mathf.Abs(a.y - y) < 0.05f && Mathf.Abs(a.z - z) < 0.05f;
        }

        [FefScope("holdfix3", "v534",
            Doc = "closed-fist rows and hold rows for Halfling_M, SturdyHalfling_F, DragonbornRed_M, Lionfolk_M")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("holdfix3: fist rows exist for the four bodies and the no-regression ones, shares within 0..1", () =>
            {
                string[] need = { "FEF_Race_Halfling_M", "FEF_Race_SturdyHalfling_F", "FEF_Race_DragonbornRed_M",
                                  "FEF_Race_Lionfolk_M", "FEF_Race_OrcMale", "FEF_Race_OrcFemale", "FEF_Race_Bugbear_M" };
                foreach (string lbl in need)
                {
                    // The E call that follows throws on a null row, so s.Finger below is only read
                    // for a label that has one.
                    FistSpec s = RaceModel.FistSpecFor(lbl);
                    E(s != null, "no fist row for " + lbl);
                    // Both ends are inclusive, so shares of exactly 0 or 1 pass, while 1.01 fails
                    // with the label and value in the message.
                    foreach (float f in s.Finger)
                        E(f >= 0f && f <= 1f, lbl + " share out of range " + f);
                }
                FistSpec lion = RaceModel.FistSpecFor("FEF_Race_Lionfolk_M");
                // Only Finger[0] and Finger[2] are held to the full close; the other shares only
                // need to be in range.
                E(lion.Finger[0] >= 0.99f && lion.Finger[2] >= 0.99f, "Lionfolk_M is not the full close");
                // Tolerance is 0.001, so 0.6005 passes and 0.602 fails.
                E(Mathf.Abs(RaceModel.FistSpecFor("FEF_Race_OrcMale").Finger[2] - 0.6f) < 0.001f, "Orc row changed");
            }, 0.2f);

            yield return Step("holdfix3: hold rows are the photo-proven ones", () =>
            {
                // The failure text appends the actual offset, so the log shows how far the row
                // moved; the Lionfolk_M check reports no vector.
                E(Near(RaceModel.HoldOffsetFor("FEF_Race_Halfling_M"), 10, 0, 45),
                    "Halfling_M hold " + RaceModel.HoldOffsetFor("FEF_Race_Halfling_M"));
                E(Near(RaceModel.HoldOffsetFor("FEF_Race_SturdyHalfling_F"), 0, 20, 45),
                    "SturdyHalfling_F hold " + RaceModel.HoldOffsetFor("FEF_Race_SturdyHalfling_F"));
                E(Near(RaceModel.HoldOffsetFor("FEF_Race_DragonbornRed_M"), -17.4f, 15.7f, 30),
                    "DragonbornRed_M hold " + RaceModel.HoldOffsetFor("FEF_Race_DragonbornRed_M"));
                E(Near(RaceModel.HoldOffsetFor("FEF_Race_Lionfolk_M"), 33.7f, 15.9f, 22.8f),
                    "Lionfolk_M hold changed");
            }, 0.2f);
        }
    }
}
