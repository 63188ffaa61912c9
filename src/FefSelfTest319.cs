/*
 * Runs as a step-by-step coroutine test over the elf races, with each check handed to Step as an
 * action that throws when it fails. The first step only reads the look definitions. If the Season
 * Elf is selected, the test then checks its four palettes, puts it on the player, and moves
 * FefSeason.TestMonth through one month per season, comparing the player's colours each time. The
 * player's race and the test month are changed from the Season Elf steps on, and the last step
 * puts both back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    // v319 self-test: the elf family from the race generator. Each elf race is
    // a generated look with cut-out ears, and the Season Elf carries four season
    // palettes and follows the game's season (FefSeason.TestMonth).
    public static class FefSelfTest319
    {
        public static readonly string[] Elves = { "HighElf", "WoodElf", "Drow", "SeasonElf", "ShadowElf" };
        private static readonly int[] SeasonMonth = { 0 /*Spring*/, 3 /*Summer*/, 6 /*Fall*/, 9 /*Winter*/ };

        /// <summary>
        /// Throwing is how a step reports failure, and the message carries every problem found.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        private static string Rgb(Color c) { return c.r.ToString("0.00") + " " + c.g.ToString("0.00") + " " + c.b.ToString("0.00"); }
        /// <summary>
        /// Takes the largest per-channel gap and ignores alpha; for example (0.20, 0.50, 0.90)
        /// against (0.25, 0.30, 0.90) gives 0.20.
        /// </summary>
        private static float Diff(Color a, Color b) { return Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b))); }

        [FefScope("elves3d", "v319", Doc =
            "the elf family from the race generator: generated looks with cut-out ears, the Season Elf's palette per season following FefSeason; filter: elf race ids, '+'-separated")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Splits the filter on '+' and matches names after trimming, ignoring case; the result
            // keeps the order of Elves, not of the filter, and drops unknown names, so "drow +
            // woodelf" gives [WoodElf, Drow].
            var want = string.IsNullOrEmpty(filter)
                ? Elves.ToList()
                : Elves.Where(r => filter.Split('+').Any(f => string.Equals(f.Trim(), r, StringComparison.OrdinalIgnoreCase))).ToList();
            // Both values are captured before any step runs so the restore step can put them back.
            var before = Race.Get(player);
            var month0 = FefSeason.TestMonth;

            yield return Step("v319 every elf is a generated look with cut-out ears", () =>
            {
                // An empty selection means the filter named no elf, so it fails here rather than
                // passing with nothing checked.
                E(want.Count > 0, "no elf matches '" + filter + "'");
                var bad = new List<string>();
                foreach (var r in want)
                {
                    var s = RaceLooks.Get(r);
                    if (s == null) { bad.Add(r + ": no look"); continue; }
                    if (!FefSelfTest272.IsGenerated(r)) bad.Add(r + ": not a generated look (shape '" + s.Shape + "')");
                    // Only an ear part with a model counts, and only the first such part is
                    // checked for modelf and the body material.
                    var ear = s.Parts.FirstOrDefault(p => p.Kind == "ear" && !string.IsNullOrEmpty(p.Model));
                    if (ear == null) bad.Add(r + ": no generated ear part");
                    else if (string.IsNullOrEmpty(ear.ModelF) || ear.Mat != "body")
                        bad.Add(r + ": ear part " + ear.Model + " lacks modelf= or mat=body");
                    if (FefSelfTest272.Pending.Contains(r)) bad.Add(r + ": still on FefSelfTest272.Pending");
                    Log("  " + r + ": shape " + s.Shape + ", ear " + (ear != null ? ear.Model + "/" + ear.ModelF : "-") +
                        ", hair " + (s.Hair.HasValue ? Rgb(s.Hair.Value) : "-"));
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            });

            // Nothing has changed the race or month yet, so stopping here needs no restore.
            if (!want.Contains("SeasonElf")) yield break;

            yield return Step("v319 the Season Elf has four distinct season palettes", () =>
            {
                var s = RaceLooks.Get("SeasonElf");
                E(s != null && RaceLooks.HasSeasons(s), "SeasonElf has no season lines");
                for (int i = 0; i < 4; i++)
                {
                    // SeasonSkin, SeasonHair and FefSeason.Names share indexes 0 to 3.
                    E(s.SeasonSkin[i].HasValue && s.SeasonHair[i].HasValue, FefSeason.Names[i] + ": skin or hair missing");
                    Log("  " + FefSeason.Names[i] + ": skin " + Rgb(s.SeasonSkin[i].Value) + ", hair " + Rgb(s.SeasonHair[i].Value));
                }
                // the four lines have to differ
                for (int i = 0; i < 4; i++)
                    for (int j = i + 1; j < 4; j++)
                    {
                        // Six pairs are compared: skins must differ by at least 0.05 on some
                        // channel, hair by at least 0.15.
                        E(Diff(s.SeasonSkin[i].Value, s.SeasonSkin[j].Value) >= 0.05f,
                            FefSeason.Names[i] + " and " + FefSeason.Names[j] + " skins too alike");
                        E(Diff(s.SeasonHair[i].Value, s.SeasonHair[j].Value) >= 0.15f,
                            FefSeason.Names[i] + " and " + FefSeason.Names[j] + " hair too alike");
                    }
                // and no other elf carries them
                foreach (var r in Elves.Where(r => r != "SeasonElf"))
                    E(!RaceLooks.HasSeasons(RaceLooks.Get(r)), r + " has season lines (only the Season Elf should)");
            });

            yield return Step("v319 wear the Season Elf", () => { Race.Set(player, "SeasonElf"); }, 1.5f);

            for (int i = 0; i < 4; i++)
            {
                // The lambdas capture si rather than i, because i is one variable for the whole
                // loop and would read 4 if an action ran after the loop moved on.
                int si = i;
                yield return Step("v319 " + FefSeason.Names[si] + ": set the season", () => { FefSeason.TestMonth = SeasonMonth[si]; }, 1.5f);
                yield return Step("v319 " + FefSeason.Names[si] + ": the Season Elf wears its palette", () =>
                {
                    // Both FefSeason and RaceLooks must report the season just set.
                    E(FefSeason.Index == si && RaceLooks.SeasonNow == si,
                        "season index " + FefSeason.Index + " / " + RaceLooks.SeasonNow + ", want " + si);
                    var s = RaceLooks.Get("SeasonElf");
                    var skin = s.SeasonSkin[si].Value;
                    var hair = s.SeasonHair[si].Value;
                    // This is exact Color equality, so SkinNow and HairNow must return the stored
                    // season colour itself.
                    E(RaceLooks.SkinNow(s) == skin && RaceLooks.HairNow(s) == hair, "SkinNow/HairNow not the season's");
                    var P = player.m_skinColor;
                    var H = player.m_hairColor;
                    Log("  player skin " + P + " (want " + Rgb(skin) + "), hair " + H + " (want " + Rgb(hair) + ")");
                    // The player's colours are Vector3 values, so each tint is compared as a point
                    // within 0.01 of the season colour.
                    E((P - new Vector3(skin.r, skin.g, skin.b)).magnitude < 0.01f, "the player's skin colour is not the " + FefSeason.Names[si] + " tint");
                    E((H - new Vector3(hair.r, hair.g, hair.b)).magnitude < 0.01f, "the player's hair colour is not the " + FefSeason.Names[si] + " tint");
                    // the High Elf carries no season lines: its tint doesn't move
                    var hi = RaceLooks.Get("HighElf");
                    // Without a High Elf look this cross-check is skipped.
                    if (hi != null)
                        E(RaceLooks.SkinNow(hi) == hi.Skin && RaceLooks.HairNow(hi) == hi.Hair, "the High Elf's tint changed with the season");
                },
                0.1f);
            }

            yield return Step("v319 restore", () =>
            {
                // The month is put back first, so the race change that follows runs in the
                // original season.
                FefSeason.TestMonth = month0;
                Race.Set(player, before);
            }, 1.5f);
        }
    }
}
