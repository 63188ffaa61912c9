using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // v.fef485: a RaceMerfolk answers a land player who is in or at the water, even unprovoked, while
    // not SwimAmphibious as usual; the 1.5 m seabed band of the merfolk water hostility and the off
    // switch are the config MerfolkHostileInWater, re-read live; land creatures and a null player
    // never count.
    //   wateralert  merfolk answers a land player in or at the water, land creatures and a null player never do
    //   Usage: spawn&wateralert
    public static class FefSelfTest485
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("wateralert", "v485", Doc = "Merfolk treats a player in or at the water as an intruder (InMerfolkWater); land creatures and a null player never do")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Read before any step changes the setting, and restored in the last step. A missing
            // entry saves false.
            bool saved = FefBestiary.MerfolkHostileInWater != null && FefBestiary.MerfolkHostileInWater.Value;
            yield return Step("MerfolkHostileInWater: default off; with it off InMerfolkWater is false whatever the player does", () =>
            {
                E(FefBestiary.MerfolkHostileInWater != null, "config entry missing");
                E(!FefBestiary.MerfolkHostileInWater.DefaultValue.Equals(true), "default is not off");
                // Forced off so the result does not depend on the user's config.
                FefBestiary.MerfolkHostileInWater.Value = false;
                E(!FefBestiaryBatch.InMerfolkWater(FefBestiary.ById("Merfolk"), player), "hostile with the switch off");
            }, 0.1f);
            yield return Step("InMerfolkWater: a null player or a land creature is never an intruder case", () =>
            {
                // Switched on so that any false result comes from the def or player checks, not
                // the switch.
                FefBestiary.MerfolkHostileInWater.Value = true;
                FefMonsterDef merfolk = FefBestiary.ById("Merfolk");
                FefMonsterDef sahuagin = FefBestiary.ById("Sahuagin");
                E(merfolk != null && sahuagin != null, "defs missing");
                E(!FefBestiaryBatch.InMerfolkWater(merfolk, null), "null player counted");
                E(!FefBestiaryBatch.InMerfolkWater(sahuagin, player), "amphibious Sahuagin counted");
                E(!FefBestiaryBatch.InMerfolkWater(null, player), "null def counted");
            }, 0.1f);
            // The band decision is the player's swimming state and the land height below it against
            // waterLevel+1.5.
            yield return Step("InMerfolkWater: Merfolk answers exactly when the seabed under the player is under 1.5 m above the waterline", () =>
            {
                FefMonsterDef merfolk = FefBestiary.ById("Merfolk");
                ZoneSystem zs = ZoneSystem.instance;
                E(zs != null, "no ZoneSystem");
                // The expectation follows the rule at wherever the player stands. With water level
                // 30, a seabed at 31.2 gives true and one at 31.6 gives false unless the player is
                // swimming. The test checks agreement, not a fixed outcome.
                bool expect = player.IsSwimming() || zs.GetSolidHeight(player.transform.position) < zs.m_waterLevel + 1.5f;
                E(FefBestiaryBatch.InMerfolkWater(merfolk, player) == expect, "InMerfolkWater disagrees with swimming/seabed rule (expect " + expect + ")");
                Log("  merfolk intruder test at the player: " + expect);
            }, 0.1f);
            yield return Step("MerfolkHostileInWater: restore the setting", () => { FefBestiary.MerfolkHostileInWater.Value = saved; }, 0.1f);
        }
    }
}
