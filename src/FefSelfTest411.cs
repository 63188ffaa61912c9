using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v411 (2026-12-03): armour shell audit, v412 (2026-12-05): the
    /// feet audit lives here too now. The vanilla paint share of a
    /// triangle is measured against a known paint test; the row tail
    /// reads yes at a share of 0.5 or more, no below, and na with no
    /// known area. The same test pins the shell audit's eleven columns
    /// and the feet audit's twenty-seven.
    /// </summary>
    public static class FefSelfTest411
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("shellaudit", "v411", Doc =
            "armour-shell audit ground truth: paint share of a triangle in a known " +
            "texture, the yes/no/na tail and the 11 named columns")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            yield return Step("shellaudit: paint share is 1 on painted, 0 on bare, " +
                "between on a split triangle", () =>
                {
                    // The triangle has legs of 0.3 on u and v. Its part right of u 0.2 is similar
                    // at scale 2/3, which gives 4/9 of the area. The left share is 5/9, about
                    // 0.56, inside the 0.2 to 0.8 window.
                    Vector2 a = new Vector2(0.1f, 0.1f), b = new Vector2(0.4f, 0.1f),
                        c = new Vector2(0.1f, 0.4f);
                    // everything painted, then nothing painted
                    E(Mathf.Approximately(RaceModel.VanillaPaintShare(a, b, c,
                        uv => true), 1f), "all painted should be 1");
                    // Approximately allows for float error in the summed share.
                    E(Mathf.Approximately(RaceModel.VanillaPaintShare(a, b, c,
                        uv => false), 0f), "none painted should be 0");
                    // left part of the same triangle (x < 0.2)
                    float half = RaceModel.VanillaPaintShare(a, b, c, uv => uv.x < 0.2f);
                    E(half > 0.2f && half < 0.8f, "split triangle share " + half);
                }, 0.1f);

            yield return Step("shellaudit: row tail says yes at >= 0.5, no below, " +
                "na with no known area", () =>
                {
                    // 8 of 10 gives 0.800 (three decimals) and yes. 2 of 10 gives no. A zero area
                    // gives na. Each tail has four tab-separated columns.
                    string yes = RaceModel.ShellAuditTail(8f, 10f);
                    string no = RaceModel.ShellAuditTail(2f, 10f);
                    string na = RaceModel.ShellAuditTail(0f, 0f);
                    string[] y = yes.Split('\t'), nn = no.Split('\t'), n = na.Split('\t');
                    E(y.Length == 4 && nn.Length == 4 && n.Length == 4, "tail must have 4 columns");
                    E(y[0] == "yes" && y[1] == "0.800" && nn[0] == "no" && n[0] == "na",
                        "tail values " + string.Join("|", y) + " / " + string.Join("|", nn) + " / " + string.Join("|", n));
                }, 0.1f);

            yield return Step("shellaudit: eleven named columns, the original " +
                "seven first and in place", () =>
                {
                    string[] cols = RaceModel.ShellAuditColumns;
                    E(cols.Length == 11, "columns " + cols.Length);
                    // Positions 3 to 7 are pinned because rows are read by column position.
                    E(cols[3] == "region" && cols[4] == "reason" && cols[5] == "triangles" &&
                        cols[6] == "area_cm2" && cols[7] == "vanilla_painted",
                        "column order " + string.Join(",", cols));
                }, 0.1f);

            yield return Step("shellaudit: feet audit names 27 columns (race and " +
                "vanilla foot box, toe bones, boot coverage)", () =>
                {
                    string[] cols = RaceModel.ShellAuditFeetColumns;
                    // Only four positions are pinned. The length of 27 catches any added or
                    // dropped column.
                    E(cols.Length == 27 && cols[3] == "side" && cols[4] == "race_len_cm" &&
                        cols[19] == "paint_where_none_cm2" && cols[26] == "mid_height_ratio",
                        "feet columns " + cols.Length);
                }, 0.1f);
        }
    }
}
