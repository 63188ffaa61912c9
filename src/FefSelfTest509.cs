/*
 * Checks that the Character page, drawn as a tabletop sheet, shows numbers that match the
 * character's own rules. The steps turn the player into a level 8 Wizard, open the page, and then
 * read a snapshot from FairyCharacterSheetPanel.SelfTestSheet. Each check step takes its own
 * snapshot and compares it with values worked out from FifthEd, FefArmor and PlayerLevel. The
 * class and level read before the first step are shared by every step and put back in the last
 * one. Any failed check throws through E.
 */
using System;
using System.Collections;

namespace FairyRace
{
    // FEF_CHARACTER_SHEET_V1 - the self-test. The Character page laid out as
    // a tabletop sheet: ability boxes, tiles, skill rows and text sizes are
    // checked against the character, and any layout problem fails the test.
    public static class FefSelfTest509
    {
        [FefScope("uisheet", "v509", Doc = "Character page as a tabletop sheet: six ability boxes with the right scores, AC and hit-dice tiles match the old text, 18 skill rows, no inner tab row, no text under 17")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Read before any step changes them, so the last step can restore them; a null class
            // is left as the test set it.
            string cls0 = PlayerClass.Get(player);
            int lvl0 = PlayerLevel.Level(player);

            yield return Step("uisheet: a Wizard of level 8, the Character page open", delegate()
            {
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 8);
                // The sheet is rebuilt before the ribbon goes to the page, so the page shows the
                // new class and level.
                FairyCharacterSheetPanel.SelfTestSheetRebuild();
                FefRibbon.Go("character");
            }, 1.5f);

            yield return Step("uisheet: six ability boxes with the character's scores", delegate()
            {
                System.Collections.Generic.List<string[]> boxes, tiles;
                int skillRows;
                float minFont;
                bool scrolls;
                int texts;
                // SelfTestSheet returns false when the page is not up. Each box is [ability name,
                // score, signed modifier] and each tile is [label, value].
                E(FairyCharacterSheetPanel.SelfTestSheet(out boxes, out tiles, out skillRows, out minFont, out scrolls, out texts),
                    "the sheet page is not up");
                Log("  boxes " + string.Join(" ", System.Linq.Enumerable.Select(boxes, a => a[0] + "=" + a[1] + "(" + a[2] + ")"))
                    + "; tiles " + string.Join(" ", System.Linq.Enumerable.Select(tiles, t => t[0] + "=" + t[1]))
                    + "; skill rows " + skillRows + "; min font " + minFont + "; texts " + texts + "; scrolls " + scrolls);
                // Box i must be ability (Abil)i, so the boxes keep the order of the Abil enum and
                // FifthEd.AbilNames.
                E(boxes.Count == 6, "ability boxes " + boxes.Count);
                for (int i = 0; i < 6; i++)
                {
                    int score = FifthEd.Score(player, (Abil)i);
                    E(boxes[i][0] == FifthEd.AbilNames[i], "box " + i + " is " + boxes[i][0]);
                    // The comparison is on text, so a score of 14 must show exactly "14", and the
                    // modifier must match the string Signed(Mod(score)) builds.
                    E(boxes[i][1] == score.ToString(), boxes[i][0] + " shows " + boxes[i][1] + ", the score is " + score);
                    E(boxes[i][2] == FifthEd.Signed(FifthEd.Mod(score)), boxes[i][0] + " modifier " + boxes[i][2]);
                }
            }, 0.1f);

            yield return Step("uisheet: tiles show the old text's numbers", delegate()
            {
                System.Collections.Generic.List<string[]> boxes, tiles;
                int skillRows;
                float minFont;
                bool scrolls;
                int texts;
                // A fresh snapshot is taken, so this step does not depend on the previous step's
                // locals.
                FairyCharacterSheetPanel.SelfTestSheet(out boxes, out tiles, out skillRows, out minFont, out scrolls, out texts);
                // Tiles are found by their label passed through FefLoc.L, so the lookup matches
                // the page in any language; a tile that is not found gives null and the message
                // says "missing".
                string[] ac = System.Linq.Enumerable.FirstOrDefault(tiles, t => t[0] == FefLoc.L("Armor class"));
                E(ac != null && ac[1] == FefArmor.AC(player, null).ToString(), "AC tile " + (ac != null ? ac[1] : "missing") + " vs " + FefArmor.AC(player, null));
                string[] hd = System.Linq.Enumerable.FirstOrDefault(tiles, t => t[0] == FefLoc.L("Hit dice"));
                // Hit dice read as remaining/level, for example "6/8" for six dice left at level
                // 8.
                E(hd != null && hd[1] == FifthEd.HitDiceLeft(player) + "/" + PlayerLevel.Level(player), "hit dice tile " + (hd != null ? hd[1] : "missing"));
                string[] dc = System.Linq.Enumerable.FirstOrDefault(tiles, t => t[0] == FefLoc.L("Spell save DC"));
                E(dc != null && dc[1] == FifthEd.SpellSaveDC(player).ToString(), "spell save DC tile " + (dc != null ? dc[1] : "missing"));
                string[] sa = System.Linq.Enumerable.FirstOrDefault(tiles, t => t[0] == FefLoc.L("Spell attack"));
                E(sa != null && sa[1] == FifthEd.Signed(FifthEd.SpellAttackBonus(player)), "spell attack tile " + (sa != null ? sa[1] : "missing"));
                // The HP tile is only checked for being there, not for its value.
                E(System.Linq.Enumerable.Any(tiles, t => t[0] == FefLoc.L("Hit points")), "no HP tile");
            }, 0.1f);

            yield return Step("uisheet: 18 skill rows, no inner tab row, no text under 17", delegate()
            {
                System.Collections.Generic.List<string[]> boxes, tiles;
                int skillRows;
                float minFont;
                bool scrolls;
                int texts;
                FairyCharacterSheetPanel.SelfTestSheet(out boxes, out tiles, out skillRows, out minFont, out scrolls, out texts);
                E(skillRows == 18, "skill rows " + skillRows);
                System.Collections.Generic.List<string> tabRow = FairyCharacterSheetPanel.SelfTestTabRow();
                E(tabRow.Count == 0, "inner tab row " + string.Join(",", tabRow.ToArray()));
                // More than 40 texts makes sure a nearly empty page can't pass the font check by
                // having few texts.
                E(texts > 40, "only " + texts + " texts on the page");
                // 16.95 rather than 17 allows for float rounding of font sizes that are meant to
                // be 17.
                E(minFont >= 16.95f, "smallest text is " + minFont + " px, the shared minimum is 17");
                // LayoutProblems is called a second time only to build the failure message.
                E(FairyCharacterSheetPanel.LayoutProblems().Count == 0, "layout problems: " + string.Join("; ", FairyCharacterSheetPanel.LayoutProblems().ToArray()));
            }, 0.1f);

            yield return Step("uisheet: class and level put back", delegate()
            {
                if (cls0 != null) { PlayerClass.Set(player, cls0); }
                PlayerLevel.SetLevel(player, lvl0);
                // CloseExcept(null) leaves no ribbon window up after the test.
                FefRibbon.CloseExcept(null);
            }, 0.2f);
        }

        /// <summary>
        /// Turns a failed check into an exception that carries the message, so a step stops at its
        /// first failing check.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) { throw new Exception(what); }
        }
    }
}
