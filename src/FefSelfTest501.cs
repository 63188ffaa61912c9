/*
 * Checks the table that gives each race body its wrapped-circlet lift, without touching the world.
 * The first step matches every table key against the male and female body names of each race row,
 * spot-checks three entries and the entry count. The later steps set the shared static flags on
 * FefGearModels and read WrapLiftFor, which is expected to report its source as "table", "dev" or
 * "default". The dev flag and value are saved first and written back after the last step.
 */
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Wrapped-circlet per-body lift: a TABLE (race keys -> lift) that a dev value
    /// can override. Pure, no world: checks that every key resolves to a race body,
    /// that the table value is used, that the circlet signature changes with the
    /// body, the dev override and its reset, and zero for a body with no entry.
    /// </summary>
    public static class FefSelfTest501
    {
        /// <summary>
        /// Throws with the given message when a check fails, which is how each step reports a
        /// failure; nothing is logged on success.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("circletlift", "v501",
            Doc = "wrapped circlet per-body lift table: keys resolve to race bodies, table value used, dev value overrides, 'table' returns, no entry = 0")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // save and restore the lift so the suite leaves the tree as it found it
            bool devWas = FefGearModels.WrapLiftDev;
            // Both values are static and shared with the live game, so they are captured before
            // any step changes them.
            float liftWas = FefGearModels.WrapLift;

            yield return Step("circletlift: every table key is a known race body", delegate
            {
                var bodies = new HashSet<string>();
                // A set of every male and female body name across all race rows; rows that share a
                // body name collapse into one entry.
                foreach (RaceModel.Row r in RaceModel.Rows) { bodies.Add(r.Male); bodies.Add(r.Female); }
                var unknown = new List<string>();
                foreach (string k in FefGearModels.WrapLiftRows.Keys)
                    if (k != "none" && !bodies.Contains(k)) unknown.Add(k);
                Log("  table keys " + FefGearModels.WrapLiftRows.Count + ", unresolved " + unknown.Count
                    + (unknown.Count > 0 ? ": " + string.Join(", ", unknown.ToArray()) : ""));
                E(unknown.Count == 0, "keys that are no race body: " + string.Join(", ", unknown.ToArray()));
                // These are raw table entries compared as whole numbers, not the lift WrapLiftFor
                // returns for the same body.
                E(FefGearModels.WrapLiftRows["FEF_Race_Runeforged_M"] == 75
                    && FefGearModels.WrapLiftRows["FEF_Race_Serpentblood_F"] == 60
                    && FefGearModels.WrapLiftRows["FEF_Race_DragonbornRed_F"] == 50,
                    "retry rows (Runeforged m 75, Serpentblood f 60, DragonbornRed f 50) not in the table");
                // An exact count, so a row added to or dropped from the table fails this step even
                // when every key resolves.
                E(FefGearModels.WrapLiftRows.Count == 84, "expected 84 entries, got " + FefGearModels.WrapLiftRows.Count);
            }, 0f);

            yield return Step("circletlift: the table value is used with no dev value", delegate
            {
                // The dev flag is cleared first so WrapLiftFor must take its value from the table.
                FefGearModels.WrapLiftDev = false;
                string src;
                float v = FefGearModels.WrapLiftFor("FEF_Race_Harefolk_F", out src);
                // Float results are compared within 1e-5 rather than with ==.
                E(Math.Abs(v - 0.25f) < 1e-5f && src == "table", "Harefolk f gave " + v + " " + src);
                v = FefGearModels.WrapLiftFor("FEF_Race_DragonbornBlue_F", out src);
                E(Math.Abs(v - -0.05f) < 1e-5f && src == "table", "DragonbornBlue f gave " + v + " " + src);
                // A null body is expected to get a table value too, not the zero default.
                v = FefGearModels.WrapLiftFor(null, out src);
                E(Math.Abs(v - 0.025f) < 1e-5f && src == "table", "vanilla (none) gave " + v + " " + src);
                v = FefGearModels.WrapLiftFor("FEF_Race_OrcFemale", out src);
                E(Math.Abs(v - 0.05f) < 1e-5f && src == "table", "Orc f gave " + v + " " + src);
                // the sig must carry the lift so a change refreshes the worn mesh
                E(FefGearModels.CircletSig("FEF_Race_Harefolk_F") != FefGearModels.CircletSig("FEF_Race_Serpentblood_F")
                    || !FefGearModels.CircletWrap,
                    "sig does not carry the lift");
            }, 0f);

            yield return Step("circletlift: a dev value overrides, 'table' returns to the table", delegate
            {
                // The value is written before the flag is raised.
                FefGearModels.WrapLift = 0.01f;
                FefGearModels.WrapLiftDev = true;
                string src;
                float v = FefGearModels.WrapLiftFor("FEF_Race_Harefolk_F", out src);
                E(Math.Abs(v - 0.01f) < 1e-5f && src == "dev", "dev value not used: " + v + " " + src);
                // WrapLift is still 0.01 here; clearing only the flag must be enough to send the
                // lookup back to the table.
                FefGearModels.WrapLiftDev = false;
                v = FefGearModels.WrapLiftFor("FEF_Race_Harefolk_F", out src);
                E(Math.Abs(v - 0.25f) < 1e-5f && src == "table", "table not back: " + v + " " + src);
            }, 0f);

            yield return Step("circletlift: a body with no entry gets 0", delegate
            {
                FefGearModels.WrapLiftDev = false;
                string src;
                // This body must stay absent from the table: an entry for it would turn the
                // expected "default" source into "table" and fail the step.
                float v = FefGearModels.WrapLiftFor("FEF_Race_Catfolk_M", out src);
                E(v == 0f && src == "default", "no-entry body gave " + v + " " + src);
            }, 0f);

            // The saved flag and lift are written back after the last step.
            FefGearModels.WrapLiftDev = devWas;
            FefGearModels.WrapLift = liftWas;
        }
    }
}
