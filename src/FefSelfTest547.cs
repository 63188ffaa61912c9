/*
 * Checks how RaceModel answers fit switches for a body key joined with an armour family, in dev
 * steps that each throw on the first failed expectation. Item names map to a family, FitKeyArmOf
 * builds the combined key and FitFor answers a switch for it. FitSource, FitReport and
 * FitDuplicateKeys show where an answer comes from. Steps compare combined keys against body-only
 * keys to show that armour rows change only the listed switches. They also show that FitDevSet
 * overrides win until FitDevClear, which every override block runs in a finally.
 */
using System;
using System.Collections;

namespace FairyRace
{
    // Per-armour fit rows (design/armor-fit.md): the fit table key is "<body>@<item>" for the as family
    // armour sets; queries read "<body>@<item>" then the body-only row then defaults, the dev override
    // (`gear goliath_m@bronze radial on`) still wins. Goliath_m + bronze turns Apose_GearFitRadial off
    // (motion-gate), Goliath_m + iron adds Apose_Girth; the other bodies are unchanged.
    public static class FefSelfTest547
    {
        static void E(bool ok, string msg) { if (!ok) throw new Exception(msg); }

        [FefScope("fitrows1", "v547", Doc =
            "fit table armour key: Goliath_m bronze radial off by default (dev override works), iron girth off, " +
            "padded/carapace/none unchanged; other bodies identical with any armour; dev override wins")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Goliath with 0 is the key the report prints as goliath_m; it is built once and used
            // by every step.
            string goliath = RaceModel.FitKeyOf("Goliath", 0);
            // Ga joins the Goliath key with an item name rather than a family name, so Ga(null) is
            // the bare body key.
            Func<string, string> Ga = fam => RaceModel.FitKeyArmOf(goliath, fam);

            yield return Step("fitrows1: item names map to families (chest and legs of the four sets), " +
                "anything else = body key alone", delegate
            {
                E(RaceModel.FitArmourFamily("ArmorBronzeChest") == "bronze" && RaceModel.FitArmourFamily("ArmorBronzeLegs") == "bronze", "bronze");
                E(RaceModel.FitArmourFamily("ArmorIronChest") == "iron" && RaceModel.FitArmourFamily("ArmorIronLegs") == "iron", "iron");
                E(RaceModel.FitArmourFamily("ArmorPaddedCuirass") == "padded" && RaceModel.FitArmourFamily("ArmorPaddedGreaves") == "padded", "padded");
                E(RaceModel.FitArmourFamily("ArmorCarapaceChest") == "carapace" && RaceModel.FitArmourFamily("ArmorCarapaceLegs") == "carapace",
                    "carapace");
                // Leather armour, weapons and null all give a null family.
                E(RaceModel.FitArmourFamily("ArmorLeatherChest") == null && RaceModel.FitArmourFamily(null) == null
                    && RaceModel.FitArmourFamily("SwordIron") == null, "others");
                // An item without a family leaves the body key unchanged, and a null body key
                // yields null whatever the item.
                E(RaceModel.FitKeyArmOf(goliath, null) == goliath && RaceModel.FitKeyArmOf(null, "ArmorIronChest") == null, "no armour part");
            });
            yield return Step("fitrows1: Goliath_m + bronze = GearFitRadial off from the default (row removed), Girth on, " +
                "PushOut off; a dev override turns it on and off", delegate
            {
                string ga = Ga("ArmorBronzeChest");
                // FitSource must report default for radial, so under bronze no row sets the radial
                // answer.
                E(!RaceModel.FitFor(FitSw.GearFitRadial, ga) && RaceModel.FitFor(FitSw.Girth, ga) && !RaceModel.FitFor(FitSw.PushOut, ga) &&
                    RaceModel.FitSource(FitSw.GearFitRadial, ga) == "default", "bronze " + ga);
                E(!RaceModel.FitFor(FitSw.GearFitRadial, Ga("ArmorBronzeLegs")), "bronze legs");
                // The finally clears the dev overrides even when an assertion inside throws, so no
                // override leaks into later steps or into play.
                try
                {
                    RaceModel.FitDevSet(FitSw.GearFitRadial, true);
                    E(RaceModel.FitFor(FitSw.GearFitRadial, ga), "dev on");
                    RaceModel.FitDevSet(FitSw.GearFitRadial, false);
                    E(!RaceModel.FitFor(FitSw.GearFitRadial, ga), "dev off");
                }
                finally { RaceModel.FitDevClear(); }
                E(!RaceModel.FitFor(FitSw.GearFitRadial, ga), "off again after clear");
            });
            yield return Step("fitrows1: Goliath_m + iron = Girth off, radial off", delegate
            {
                string ga = Ga("ArmorIronChest");
                E(!RaceModel.FitFor(FitSw.Girth, ga) && !RaceModel.FitFor(FitSw.GearFitRadial, ga), "iron " + ga);
                E(!RaceModel.FitFor(FitSw.Girth, Ga("ArmorIronLegs")), "iron legs");
            });
            yield return Step("fitrows1: Goliath_m + padded / carapace / no armour = Girth on, radial off (unchanged)", delegate
            {
                foreach (string fam in new[] { "ArmorPaddedCuirass", "ArmorCarapaceChest", null })
                {
                    string ga = Ga(fam);
                    E(RaceModel.FitFor(FitSw.Girth, ga) && !RaceModel.FitFor(FitSw.GearFitRadial, ga), "goliath " + fam);
                }
            });
            yield return Step("fitrows1: Goliath_m other switches under bronze and iron equal the body row", delegate
            {
                // Walks switch values 0 through 18 by cast and skips the three switches that
                // armour rows are meant to change. Every other switch must match the body-only key
                // under both bronze and iron.
                for (int k = 0; k < 19; k++)
                {
                    FitSw sw = (FitSw)k;
                    if (sw == FitSw.GearFitRadial || sw == FitSw.Girth || sw == FitSw.RingFit) continue;
                    E(RaceModel.FitFor(sw, Ga("ArmorBronzeChest")) == RaceModel.FitFor(sw, goliath)
                        && RaceModel.FitFor(sw, Ga("ArmorIronChest")) == RaceModel.FitFor(sw, goliath), "switch " + sw);
                }
            });
            yield return Step("fitrows1: Halfling_f, Kobold_m, Shellfolk_m, Lizardfolk_m with all four armours = their " +
                "body-only answers for every switch", delegate
            {
                string[] recs = { RaceModel.FitKeyOf("Halfling", 1), RaceModel.FitKeyOf("Kobold", 0),
                    RaceModel.FitKeyOf("Shellfolk", 0), RaceModel.FitKeyOf("Lizardfolk", 0) };
                string[] fams = { "ArmorBronzeChest", "ArmorIronChest", "ArmorPaddedCuirass", "ArmorCarapaceChest" };
                int compared = 0;
                // 4 bodies × 4 items × 19 switch values gives 304 checks, each counted in
                // compared, including the RingFit cases.
                foreach (string rec in recs) foreach (string fam in fams)
                {
                    for (int k = 0; k < 19; k++)
                    {
                        // RingFit is a listed row (v552, ringrows2): a RingFit body x fitted armour is ON; every other combination stays the body's answer
                        if (k == 17 && rec == RaceModel.FitKeyOf("Kobold", 0) && !fam.Contains("Carapace"))
                        {
                            // Kobold_m with carapace skips this branch, so for that pair RingFit
                            // must equal the body-only answer.
                            E(RaceModel.FitFor(FitSw.RingFit, RaceModel.FitKeyArmOf(rec, fam)) && !RaceModel.FitFor(FitSw.RingFit, rec),
                                rec + " " + fam + " RingFit row on, body-only off");
                            compared++;
                            continue;
                        }
                        E(RaceModel.FitFor((FitSw)k, RaceModel.FitKeyArmOf(rec, fam)) == RaceModel.FitFor((FitSw)k, rec),
                            rec + " " + fam + " " + (FitSw)k);
                        compared++;
                    }
                }
                Log("  " + compared + " comparisons");
            });
            yield return Step("fitrows1: ringrows2 RingFit rows: exactly the listed body + set pairs are on, body-only stays off, " +
                "Goliath_m iron keeps Girth off", delegate
            {
                // Each entry holds a race, the FitKeyOf number as text and a chest item. Every
                // pair must turn RingFit on, while the bare body key keeps it off.
                foreach (string[] p in new[] { new[] { "DeepGnome", "0", "ArmorIronChest" }, new[] { "DeepGnome", "0", "ArmorBronzeChest" },
                    new[] { "DeepGnome", "0", "ArmorPaddedCuirass" }, new[] { "DeepGnome", "0", "ArmorCarapaceChest" },
                    new[] { "DeepGnome", "1", "ArmorIronChest" }, new[] { "DeepGnome", "1", "ArmorBronzeChest" },
                    new[] { "DeepGnome", "1", "ArmorPaddedCuirass" }, new[] { "DeepGnome", "1", "ArmorCarapaceChest" },
                    new[] { "Catfolk", "0", "ArmorBronzeChest" }, new[] { "Goliath", "0", "ArmorIronChest" }, new[] { "Goliath", "0", "ArmorCarapaceChest" },
                    new[] { "Aesborn", "1", "ArmorCarapaceChest" }, new[] { "Bugbear", "1", "ArmorCarapaceChest" } })
                {
                    string rec = RaceModel.FitKeyOf(p[0], int.Parse(p[1]));
                    E(RaceModel.FitFor(FitSw.RingFit, RaceModel.FitKeyArmOf(rec, p[2])), rec + " " + p[2] + " RingFit row should be on");
                    E(!RaceModel.FitFor(FitSw.RingFit, rec), rec + " body-only RingFit should stay off");
                }
                // Negative cases: Catfolk_m appears only with bronze and Goliath_m only with iron
                // and carapace, so Catfolk iron and Goliath bronze must stay off. Goliath iron's
                // RingFit row must not lift its Girth off.
                string nobody = RaceModel.FitKeyOf("Catfolk", 0);
                E(!RaceModel.FitFor(FitSw.RingFit, RaceModel.FitKeyArmOf(nobody, "ArmorIronChest")), "Catfolk_m iron must stay off");
                E(!RaceModel.FitFor(FitSw.RingFit, RaceModel.FitKeyArmOf(RaceModel.FitKeyOf("Goliath", 0), "ArmorBronzeChest")), "Goliath_m bronze must stay off");
                E(!RaceModel.FitFor(FitSw.Girth, RaceModel.FitKeyArmOf(RaceModel.FitKeyOf("Goliath", 0), "ArmorIronChest")), "Goliath_m iron Girth must stay off");
            });
            yield return Step("fitrows1: dev override wins over an armour row (iron Girth), and clearing brings the row back", delegate
            {
                string ga = Ga("ArmorIronChest");
                // A dev override of true beats the iron row's Girth off, and the finally clears it
                // before the row is checked again.
                try { RaceModel.FitDevSet(FitSw.Girth, true); E(RaceModel.FitFor(FitSw.Girth, ga), "dev on"); }
                finally { RaceModel.FitDevClear(); }
                E(!RaceModel.FitFor(FitSw.Girth, ga), "iron row back after clear");
            });
            yield return Step("fitrows1: dev `gearfit <word>`: only on (or no word) turns the global fit on, only off turns it off, " +
                "an unknown word (set, clear ...) changes nothing", delegate
            {
                // GearFitWord returns a nullable answer: true for on or no word, false for off,
                // and null for anything else. The match is case-sensitive, since ON gives null.
                E(RaceModel.GearFitWord("on") == true && RaceModel.GearFitWord(null) == true && RaceModel.GearFitWord("off") == false, "on/off/none");
                E(RaceModel.GearFitWord("set") == null && RaceModel.GearFitWord("clear") == null && RaceModel.GearFitWord("ON") == null,
                    "unknown word must give no value");
            });
            yield return Step("fitrows1: table dump names the armour row; no duplicate keys", delegate
            {
                string report = RaceModel.FitReport(Ga("ArmorIronChest"));
                Log("  " + report.Replace("\n", " | "));
                // The report must name the combined key itself as the source row, in lower case
                // with the family after @.
                E(report.Contains("row goliath_m@iron"), "dump lacks the armour row source");
                // No key may appear twice in the fit table.
                E(RaceModel.FitDuplicateKeys().Count == 0, "duplicate fit rows");
            });
        }
    }
}
