/*
 * Checks the cape table that maps race keys to cape fitting flags. It saves the five FefGearCape
 * flags and FefGearCapeDefaults.Mode, sets Mode to 0, and runs steps. Those steps call ApplyFor
 * with a race key and read back the flags it set. The steps are inside try/finally, so the saved
 * mode and flags are written back when the iterator ends or is disposed. The steps also change the
 * shared static state in order, so each step's result depends on the flags and Mode left by the
 * one before it.
 */
using System;
using System.Collections;

namespace FairyRace
{
    // FEF_CAPE_ROWS_V1 - the self-test for the cape table: the rows parse
    // with no duplicates, a race without a row resolves to off, and forced
    // off or auto decide the row's effect.
    public static class FefSelfTest511
    {
        [FefScope("caperows", "v511", Doc = "cape table: 17 rows parse with no duplicates; no row = off; Goblin m on+thick+feet; Serpentblood m on+feet+tailcaps; Catfolk m plain on; forced off beats a row and auto restores it")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Read before Mode is changed, so the finally block restores the user's own settings.
            int modeWas = FefGearCapeDefaults.Mode; bool onWas = FefGearCape.CapeFit, thickWas = FefGearCape.Thick,
                taWas = FefGearCape.ThickAuto, feetWas = FefGearCape.Feet, tcWas = FefGearCape.TailCaps;
            // Mode 0 is auto, where the row decides the result; the last step uses 2 for forced
            // off.
            FefGearCapeDefaults.Mode = 0;
            try
            {
                yield return Step("caperows: table parses, 17 rows, no duplicates", delegate()
                {
                    E(FefGearCapeRows.SourceCount == 17, "source lines " + FefGearCapeRows.SourceCount);
                    // A duplicate key would collapse two source lines into one table entry,
                    // leaving Table.Count below SourceCount.
                    E(FefGearCapeRows.Table.Count == FefGearCapeRows.SourceCount,
                        "table " + FefGearCapeRows.Table.Count + " rows for " + FefGearCapeRows.SourceCount + " lines (duplicate key)");
                }, 0.1f);
                yield return Step("caperows: no row (vanilla, empty, Elf m) resolves to off", delegate()
                {
                    // Rows are looked up per race and sex: the Goblin male has a row, but the
                    // Goblin female doesn't and must resolve to off.
                    foreach (string r in new string[] { "", null, "FEF_Race_HighElf_M", "FEF_Race_Goblin_F" })
                    {
                        // CapeFit is set to true first, so the check proves ApplyFor switched it
                        // off and it wasn't already off.
                        FefGearCape.CapeFit = true;
                        FefGearCapeDefaults.ApplyFor(r);
                        E(!FefGearCape.CapeFit, "'" + r + "' should be off: " + St());
                        E(FefGearCapeDefaults.RowText(r) == "no row: off", "text " + FefGearCapeDefaults.RowText(r));
                    }
                }, 0.1f);
                yield return Step("caperows: Goblin m = on thick feet; Serpentblood m = on feet tailcaps, thick off", delegate()
                {
                    FefGearCapeDefaults.ApplyFor("FEF_Race_Goblin_M");
                    // ThickAuto must be false as well, so the row sets thickness explicitly.
                    E(FefGearCape.CapeFit && FefGearCape.Thick && !FefGearCape.ThickAuto && FefGearCape.Feet && !FefGearCape.TailCaps, "Goblin m: " + St());
                    FefGearCapeDefaults.ApplyFor("FEF_Race_Serpentblood_M");
                    E(FefGearCape.CapeFit && !FefGearCape.Thick && !FefGearCape.ThickAuto && FefGearCape.Feet && FefGearCape.TailCaps, "Serpentblood m: " + St());
                }, 0.1f);
                yield return Step("caperows: Catfolk m (round-8 row) = plain on", delegate()
                {
                    FefGearCapeDefaults.ApplyFor("FEF_Race_Catfolk_M");
                    // Plain on means CapeFit alone, with thick, feet and tail caps all off.
                    E(FefGearCape.CapeFit && !FefGearCape.Thick && !FefGearCape.Feet && !FefGearCape.TailCaps, "Catfolk m: " + St());
                }, 0.1f);
                yield return Step("caperows: forced off beats a row, auto restores it", delegate()
                {
                    // Mode 2 forces off even for a race with a row, and going back to Mode 0 must
                    // bring that row's flags back.
                    FefGearCapeDefaults.Mode = 2;
                    FefGearCapeDefaults.ApplyFor("FEF_Race_Goblin_M");
                    E(!FefGearCape.CapeFit, "forced off should win: " + St());
                    FefGearCapeDefaults.Mode = 0;
                    FefGearCapeDefaults.ApplyFor("FEF_Race_Goblin_M");
                    E(FefGearCape.CapeFit && FefGearCape.Thick && FefGearCape.Feet, "auto should restore the Goblin row: " + St());
                }, 0.1f);
            }
            finally
            {
                // Mode is restored before the flags, and each flag gets its saved value back.
                FefGearCapeDefaults.Mode = modeWas;
                FefGearCape.CapeFit = onWas; FefGearCape.Thick = thickWas; FefGearCape.ThickAuto = taWas;
                FefGearCape.Feet = feetWas; FefGearCape.TailCaps = tcWas;
            }
        }

        /// <summary>
        /// Throws with the message when a check fails.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) { throw new Exception(what); } }
        /// <summary>
        /// Formats all five flags so a failure message shows the whole cape state.
        /// </summary>
        static string St() { return "on " + FefGearCape.CapeFit + " thick " + FefGearCape.Thick + " thickAuto " + FefGearCape.ThickAuto +
                " feet " + FefGearCape.Feet + " tailcaps " + FefGearCape.TailCaps; }
    }
}
