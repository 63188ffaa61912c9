/*
 * Two self-test coroutines for the character sheet and the wing model; each yields a series of
 * labelled Step calls, and every check goes through E, which throws with its message when a
 * condition is false. FefSelfTest515 saves the player's class, level, background, deity and
 * alignment, makes a level-12 Wizard, and walks seven picker pages in array order, changing level
 * or class before some of them. It reads each page through FairyCharacterSheetPanel's SelfTest
 * hooks, then checks race/class dimming, feat details, search focus, feature buttons, level text,
 * feat groups and the Settings layout, and finally restores the saved state. Steps are ordered:
 * one step selects, focuses or rebuilds something that the next step reads, and s_first carries a
 * card name between two of them. FefSelfTest516 checks the Skyfolk fold rows, that ApplyFoldPitch
 * turns only the folded rows and that pitch 0 gives back the original table, the forward weight,
 * and the dev override fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// UI v5.15.
    /// </summary>
    public static class FefSelfTest515
    {
        /// <summary>
        /// A false condition throws, so the failing step stops at its first broken check and
        /// reports that message; later checks in the same step are not run.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>UI v5.15: the picker pages (skills, background, deity, alignment,
        /// multiclass, features, reactions) are list + detail pages now. Each must build:
        /// row count equals the data's, selecting a row fills the card, a greyed button has a
        /// reason, and no old grid is left behind. Settings' category index and page scroll
        /// panels must end on the same line and on the footer, and the footer must sit on the
        /// window's inner bottom.</summary>
        [FefScope("uipick2", "v515",
            Doc = "Skills, Background, Deity, Alignment, Multiclass, Features, Reactions are list + detail pages: build, row count equals the data source, selecting fills the card, primary greyed with a reason, no old grid; race/class rows not dimmed by the lock; feat card details; search focus guard; settings scroll panels end on the footer")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The player's current class, level, background, deity and alignment are captured
            // before anything is changed, so the last step can put them back.
            string cls0 = PlayerClass.Get(player);
            int lvl0 = PlayerLevel.Level(player);
            string bg0 = FairyBackgrounds.Get(player);
            string dei0 = FairyDeities.Get(player);
            // Null here means no alignment was ever chosen; the restore step then clears the
            // alignment key instead of setting a value.
            string al0 = FefAlignment.HasChosen(player) ? FefAlignment.Get(player) : null;

            // tab, a name that cannot pass its own gate (one the character already has, where
            // that gate exists)
            Pg[] pages = new Pg[]
            {
                new Pg { Id = "skills", Tab = 6, Primary = "Choose proficiency", OffKey = "Athletics" },
                new Pg { Id = "background", Tab = 7, Primary = "Choose background", OffKey = "Sage" },
                new Pg { Id = "deity", Tab = 8, Primary = "Swear faith", OffKey = "Thor" },
                new Pg { Id = "alignment", Tab = 9, Primary = "Choose alignment", OffKey = "NG" },
                new Pg { Id = "multiclass", Tab = 10, Primary = "Add class", OffKey = "Fighter" },
                new Pg { Id = "features", Tab = 11, Primary = null, OffKey = null },
                new Pg { Id = "reactions", Tab = 12, Primary = "Switch on", OffKey = "UncannyDodge" }
            };

            // The setup sets the class, the level and an alignment of NG. A background or god is
            // added only when the character has none, so that the final step knows to clear only
            // what this test added. The alignment OffKey is also NG, so the alignment page later
            // selects the alignment the character already holds.
            yield return Step("uipick2: a Wizard of level 12 with a background, a god and an alignment", () =>
            {
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 12);
                if (bg0 == null) FairyBackgrounds.Set(player, "Soldier");
                if (dei0 == null) FairyDeities.Set(player, "Odin");
                FefAlignment.Set(player, "NG", true);
            }, 0.5f);
            // The pages run in array order, and the level and class changes below carry over from
            // one page to the next: the multiclass page runs at level 1, features runs as a
            // level-12 Fighter, and reactions runs as a Wizard again.
            foreach (Pg g in pages)
            {
                // These extra steps run before the page is opened, so the page is built from the
                // changed character.
                if (g.Id == "multiclass")
                    yield return Step("uipick2: multiclass: level 1 (too low to add a class)", () =>
                    { PlayerLevel.SetLevel(player, 1); }, 0.3f);
                if (g.Id == "features")
                    yield return Step("uipick2: features: level 12 again", () =>
                    { PlayerLevel.SetLevel(player, 12); }, 0.3f);
                if (g.Id == "features")
                    yield return Step("uipick2: features: a Fighter (it has a fighting style)", () =>
                    { PlayerClass.Set(player, "Fighter"); }, 0.3f);
                if (g.Id == "reactions")
                    yield return Step("uipick2: reactions: a Wizard again", () =>
                    { PlayerClass.Set(player, "Wizard"); }, 0.3f);

                // The search is cleared and the page rebuilt so that the list shows every row; the
                // row-count check in the next step relies on an empty filter.
                yield return Step("uipick2: open the " + g.Id + " page from the ribbon", () =>
                {
                    FefRibbon.GoPage(g.Id);
                    FairyCharacterSheetPanel.SelfTestLdSearch(g.Tab, "");
                    FairyCharacterSheetPanel.SelfTestLdRebuild();
                }, 1.3f);

                yield return Step("uipick2: " + g.Id + " builds: rows equal the data, a card, one primary, no old grid, no Log window", () =>
                {
                    // The sheet must be open and showing this page's tab number, or every later
                    // read would describe some other page.
                    E(FairyCharacterSheetPanel.IsOpen && FairyCharacterSheetPanel.ActiveTab == g.Tab,
                        g.Id + ": the sheet is on tab " + FairyCharacterSheetPanel.ActiveTab);
                    // SelfTestLd returns false when the page is not built. The out values are the
                    // listed and total row counts, the card name, whether the primary button is
                    // on, its label, its reason, the status line, a count of Prev/Next objects,
                    // the smallest font size and a count of buttons.
                    int total, all; string card; bool prim; string primLbl, primWhy, status;
                    int objs; float minFont; int kinds;
                    E(FairyCharacterSheetPanel.SelfTestLd(g.Tab, out total, out all, out card, out prim,
                        out primLbl, out primWhy, out status, out objs, out minFont, out kinds), g.Id + " page is not up");
                    int src = FairyCharacterSheetPanel.SelfTestLdSourceCount(g.Tab);
                    Log.Invoke("  " + g.Id + " rows " + total + "/" + all + " source " + src + "; card '"
                        + card + "'; primary '" + primLbl + "' on " + prim + " why '" + primWhy + "'; status '" + status + "'; min font " + minFont);
                    // The shown and total row counts must both equal the data source count, and
                    // that count must not be zero; for example, a source of 18 needs 18/18 rows.
                    E(src > 0 && total == src && all == src, g.Id + " rows " + total + " total " + all + " source " + src);
                    E(card.Length > 0, g.Id + " card has no name");
                    E(status.Length > 0, g.Id + " has no status line");
                    // The primary label may also read "Remove proficiency" or "Switch off", since
                    // the selected row can be one the character already has. The features page has
                    // no Primary and skips this check.
                    if (g.Primary != null)
                        E(primLbl == FefLoc.L(g.Primary) || primLbl == FefLoc.L("Remove proficiency") || primLbl == FefLoc.L("Switch off"),
                            g.Id + " primary reads '" + primLbl + "'");
                    E(objs == 0, g.Id + ": Prev/Next objects " + objs);
                    // The smallest text on the page must be at least 16.95 px.
                    E(minFont >= 16.95f, g.Id + ": smallest text " + minFont + " px");
                    E(!FairyCharacterSheetPanel.SelfTestLegacyRootsActive(), g.Id + ": an old picker grid is still up");
                    E(!FairyAdventurersLog.LogOpen, g.Id + ": the Adventurer's Log window is up");
                    // The skills page's status line must begin with the localized "Skill picks".
                    if (g.Id == "skills") E(status.StartsWith(FefLoc.L("Skill picks")), "skills status '" + status + "'");
                }, 0.2f);

                yield return Step("uipick2: " + g.Id + " selecting a row fills the card", () =>
                {
                    // At least two row keys are needed so that selecting the last one can change
                    // the card.
                    string[] keys = FairyCharacterSheetPanel.SelfTestLdKeys(g.Tab);
                    E(keys.Length > 1, g.Id + " has only " + keys.Length + " rows");
                    int total, all; string card; bool prim; string lbl, why, st; int o; float m; int k;
                    FairyCharacterSheetPanel.SelfTestLd(g.Tab, out total, out all, out card, out prim, out lbl, out why, out st, out o, out m, out k);
                    // The card shown before the new selection goes into the shared s_first field;
                    // the next step fails if the card still reads this name.
                    s_first = card;
                    string other = keys[keys.Length - 1];
                    // The last row key is selected here, but the card is read in the following
                    // step, after the Step call's delay.
                    FairyCharacterSheetPanel.SelfTestLdSelect(g.Tab, other);
                }, 0.9f);
                yield return Step("uipick2: " + g.Id + " card changed to the chosen row", () =>
                {
                    int total, all; string card; bool prim; string lbl, why, st; int o; float m; int k;
                    E(FairyCharacterSheetPanel.SelfTestLd(g.Tab, out total, out all, out card, out prim, out lbl, out why, out st, out o, out m, out k), "page not up");
                    E(card.Length > 0 && card != s_first, g.Id + " card is still '" + card + "'");
                    // The OffKey row is selected now so the greyed-button step that follows reads
                    // that row's card; pages with no OffKey select nothing.
                    if (g.OffKey != null) FairyCharacterSheetPanel.SelfTestLdSelect(g.Tab, g.OffKey);
                }, 0.9f);

                // This runs only for pages that have an OffKey, which excludes features. The
                // selected row must show a card, its primary button must be off, and there must be
                // a non-empty reason.
                if (g.OffKey != null)
                    yield return Step("uipick2: " + g.Id + " " + g.OffKey + ": primary greyed with a reason", () =>
                    {
                        int total, all; string card; bool prim; string lbl, why, st; int o; float m; int k;
                        E(FairyCharacterSheetPanel.SelfTestLd(g.Tab, out total, out all, out card, out prim, out lbl, out why, out st, out o, out m, out k), "page not up");
                        Log.Invoke("  " + g.Id + " " + g.OffKey + ": card '" + card + "' primary on " + prim + " why '" + why + "'");
                        E(card.Length > 0, g.Id + ": no card for " + g.OffKey);
                        E(!prim, g.Id + ": the primary button is on for " + g.OffKey);
                        E(why.Length > 0, g.Id + ": no reason beside the greyed button");
                        // the selected row must read bright: dimmed (the lock) colours and the
                        // selection colours must not stack on one row (UI v5.15)
                        bool sel; float selAlpha;
                        // sel reports whether the selected row carries dimmed data, and selAlpha
                        // is its text alpha; a value below 0.99 means dimming and selection were
                        // applied together.
                        FairyCharacterSheetPanel.SelfTestLdSelRow(g.Tab, out sel, out selAlpha);
                        Log.Invoke("  " + g.Id + " selected row: dimmed data " + sel + ", text alpha " + selAlpha);
                        E(selAlpha >= 0.99f, g.Id + ": the selected row's text alpha is " + selAlpha);
                        // Only on the skills page must the selected row be a dimmed one. Without
                        // this, the alpha check could pass without any dimmed row ever being
                        // selected.
                        if (g.Id == "skills")
                            E(sel, "skills: Athletics should be a dimmed row for a Wizard (the test must show a dimmed selected row)");
                    }, 0.1f);
            }

            yield return Step("uipick2: the Race page opens (race is set)", () =>
            {
                // The race page is tab 3 on the character sheet. Its search is cleared and the
                // page rebuilt before the next step counts dimmed rows on tabs 3 and 4.
                FefRibbon.Go("character");
                FairyCharacterSheetPanel.OpenTab(3);
                FairyCharacterSheetPanel.SelfTestLdSearch(3, "");
                FairyCharacterSheetPanel.SelfTestLdRebuild();
            }, 1.2f);
            yield return Step("uipick2: Race and Class rows are not dimmed by the lock", () =>
            {
                int raceDim = FairyCharacterSheetPanel.SelfTestLdDimmed(3);
                int classDim = FairyCharacterSheetPanel.SelfTestLdDimmed(4);
                Log.Invoke("  dimmed rows: race " + raceDim + ", class " + classDim + "; race locked " + ChoiceLock.RaceLocked(player)
                    + "; title " + FairyCharacterSheetPanel.SelfTestTitleInfo());
                // At least one of race or class must be locked; otherwise zero dimmed rows would
                // prove nothing about the lock.
                E(ChoiceLock.RaceLocked(player) || ChoiceLock.ClassLocked(player),
                    "neither race nor class is locked: the test cannot show the lock does not dim");
                E(raceDim == 0, raceDim + " race rows dimmed though they can be chosen");
                E(classDim == 0, classDim + " class rows dimmed though they can be chosen");
            }, 0.1f);
            yield return Step("uipick2: the Feats page carries details beyond its sentence", () =>
            {
                // The Tough feat is selected on tab 1 and the page rebuilt before the next step
                // reads its detail lines.
                FefRibbon.GoPage("feats");
                FairyCharacterSheetPanel.SelfTestLdSelect(1, "Tough");
                FairyCharacterSheetPanel.SelfTestLdRebuild();
            }, 1.2f);
            yield return Step("uipick2: the Tough card has a Details block", () =>
            {
                int facts = FairyCharacterSheetPanel.SelfTestLdFacts(1);
                string ft = FairyCharacterSheetPanel.SelfTestLdFactTexts(1);
                Log.Invoke("  feat facts " + facts + ": " + ft);
                // The Tough card needs at least two detail lines, must have no line containing
                // "Numbers in its text", and must still have a Category line; the text matches
                // ignore case.
                E(facts >= 2, "the feat card has " + facts + " detail lines");
                // the description filler that doubled the description must be gone; the
                // structured lines must still be there
                E(ft.IndexOf("Numbers in its text", StringComparison.OrdinalIgnoreCase) < 0,
                    "the Details block carries the filler line: " + ft);
                E(ft.IndexOf("Category", StringComparison.OrdinalIgnoreCase) >= 0,
                    "the Details block lost its Category line: " + ft);
            }, 0.1f);

            yield return Step("uipick2: focus the search box", () =>
            {
                // The search box on tab 1 is focused in its own step, and the next step reads the
                // focus flags after the step delay.
                FairyCharacterSheetPanel.SelfTestLdFocusSearch(1, true);
            }, 0.6f);
            yield return Step("uipick2: a focused search box counts as typing (no hotkeys, no inventory close keys)", () =>
            {
                bool foc = FairyCharacterSheetPanel.SearchFocused;
                Log.Invoke("  search focused " + foc + "; typing guard: '" + FefKeys.Why() + "'");
                E(foc, "the search box did not take focus");
                // While the search box has focus, FefKeys.Typing must be on; FefKeys.Why() is
                // logged to show what the guard reports.
                E(FefKeys.Typing, "the typing guard is off while the search box has focus");
                // Focus is released once both flags have been read, so the later steps do not run
                // with the typing guard on.
                FairyCharacterSheetPanel.SelfTestLdFocusSearch(1, false);
            }, 0.3f);

            // a card that cannot be picked must not carry a primary button with one greyed
            // row per choice (UI v5.15)
            yield return Step("uiclean1: a Wizard of level 12, the Features page", () =>
            {
                // The Features page (tab 11) is rebuilt with an empty search for a level-12
                // Wizard, so its own card is checked rather than the Fighter card from the loop.
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 12);
                FefRibbon.GoPage("features");
                FairyCharacterSheetPanel.SelfTestLdSearch(11, "");
                FairyCharacterSheetPanel.SelfTestLdRebuild();
            }, 1.3f);
            yield return Step("uiclean1: an empty or choice-less card has no primary button box", () =>
            {
                int total, all; string card; bool prim; string lbl, why, st; int o; float m; int k;
                E(FairyCharacterSheetPanel.SelfTestLd(11, out total, out all, out card, out prim, out lbl, out why, out st, out o, out m, out k), "features page not up");
                Log.Invoke("  wizard 12 features: rows " + total + "/" + all + " card '" + card + "' primary '" + lbl + "' buttons " + k);
                // A button count above zero is allowed only when the primary label is non-empty;
                // when no features are listed at all, there must be no buttons.
                E(lbl.Length > 0 || k == 0, "an empty primary label still built a button (" + k + ")");
                if (all == 0) E(k == 0, "no features to list but " + k + " buttons drawn");
                // the Overview card has nothing to pick either; it must not show a button
                if (FairyCharacterSheetPanel.SelfTestLdKeys(11).Contains("overview"))
                {
                    FairyCharacterSheetPanel.SelfTestLdSelect(11, "overview");
                    FairyCharacterSheetPanel.SelfTestLdRebuild();
                }
            }, 0.9f);
            yield return Step("uiclean1: the Overview card (nothing to do) has no button", () =>
            {
                int total, all; string card; bool prim; string lbl, why, st; int o; float m; int k;
                E(FairyCharacterSheetPanel.SelfTestLd(11, out total, out all, out card, out prim, out lbl, out why, out st, out o, out m, out k), "features page not up");
                string[] ks = FairyCharacterSheetPanel.SelfTestLdKeys(11);
                Log.Invoke("  overview: card '" + card + "' primary '" + lbl + "' buttons " + k + " keys " + ks.Length);
                if (ks.Contains("overview"))
                    E(lbl.Length == 0 && k == 0, "the Overview card drew " + k + " buttons (primary '" + lbl + "')");
            }, 0.1f);

            // one level source for the whole sheet (UI v5.15; V1). The header line and the XP
            // line each read the level separately; they must agree, and the header's next level
            // must be the XP line's.
            yield return Step("uiclean1: sheet header level and XP line read one level source (5 / admin bonus)", () =>
            {
                // After level 5 is set, the level is read back once and that value is handed to
                // both XpHeaderText and the header checks.
                PlayerLevel.SetLevel(player, 5);
                int lvl = PlayerLevel.Level(player);
                string hdr = FairyCharacterSheetPanel.SelfTestSheetHeader(player);
                string line = FairyCharacterSheetPanel.XpHeaderText(player, lvl);
                Log.Invoke("  level " + lvl + " xpLevel " + FefXp.XpLevel(player) + " header '" + hdr + "' xpline '" + line + "'");
                E(lvl == 5, "level is " + lvl);
                // The header must begin with the localized "Level {0} / {1}", filled with the
                // level and PlayerLevel.MaxLevel.
                E(hdr.StartsWith(FefLoc.F("Level {0} / {1}", lvl, PlayerLevel.MaxLevel)), "header '" + hdr + "'");
                // When the XP level differs from the set level, the XP line must not name any "to
                // level". Otherwise it must name the next one; for example, level 5 needs "to
                // level 6".
                if (FefXp.XpLevel(player) != lvl)
                    E(line.IndexOf("to level", StringComparison.OrdinalIgnoreCase) < 0,
                        "the XP line names another level: " + line);
                else E(line.Contains("to level " + (lvl + 1)), "the XP line names the wrong next level: " + line);
                // the header's "to level N" must be the same N as the XP line's
                var hm = System.Text.RegularExpressions.Regex.Match(hdr, @"to level (\d+)");
                // The header is checked only when it contains "to level N", and then N must be the
                // level plus one (6 for level 5).
                if (hm.Success) E(int.Parse(hm.Groups[1].Value) == lvl + 1, "the header names level " + hm.Groups[1].Value + " as next");
            }, 0.2f);

            // every feat sits in a named group now; a new feat that needs a group must be put in
            // one (UI v5.15 says: add the feat to a feature group). The test walks every feat.
            yield return Step("uiclean1: feat groups follow each feat's text, none left in Other", () =>
            {
                int other = 0;
                // Every FairyFeat value is walked and each one still grouped as "Other" is logged,
                // so a failure lists all of them, not just the first.
                foreach (FairyFeat f in (FairyFeat[])Enum.GetValues(typeof(FairyFeat)))
                {
                    string grp = FairyCharacterSheetPanel.SelfTestFeatGroup(f.ToString());
                    if (grp == "Other") { other++; Log.Invoke("  Other: " + f); }
                }
                E(other == 0, other + " feats are still in Other");
                // spot checks against the other groups
                E(FairyCharacterSheetPanel.SelfTestFeatGroup("WitchHunter") == "Defense",
                    "WitchHunter (less damage taken) is in " + FairyCharacterSheetPanel.SelfTestFeatGroup("WitchHunter"));
                E(FairyCharacterSheetPanel.SelfTestFeatGroup("FortunesFavored") == "Defense",
                    "FortunesFavored is in " + FairyCharacterSheetPanel.SelfTestFeatGroup("FortunesFavored"));
                E(FairyCharacterSheetPanel.SelfTestFeatGroup("Venomcrafter") == "Melee",
                    "Venomcrafter is in " + FairyCharacterSheetPanel.SelfTestFeatGroup("Venomcrafter"));
                E(FairyCharacterSheetPanel.SelfTestFeatGroup("SeasonedRider") == "Mobility",
                    "SeasonedRider is in " + FairyCharacterSheetPanel.SelfTestFeatGroup("SeasonedRider"));
            }, 0.1f);

            // On the Settings page the left category index and the right page of settings are
            // scroll panels; their bottoms must sit on the same line, on the footer, and the
            // footer on the window's inner bottom.
            yield return Step("uipick2: open Settings", () =>
            {
                // The checks in the next step need the Settings window to be Visible after the
                // step delay.
                FefRibbon.GoPage("settings");
            }, 1.6f);
            yield return Step("uipick2: the settings scroll panels end on the footer and the footer on the window's inner bottom", () =>
            {
                E(FefSettingsWindow.Visible, "settings not visible");
                Rect side = FefSettingsWindow.SideRect;
                Rect page = FefSettingsWindow.PageRect;
                Rect foot = FefSettingsWindow.FootRect;
                float inner = FefSettingsWindow.InnerBottom;
                Log.Invoke("  settings: side " + side + " page " + page + " foot " + foot
                    + " innerBottom " + inner);
                // The page panel must be taller than 100, and the two panel bottoms (yMax) may
                // differ by at most 1.
                E(page.height > 100f, "page panel has no height: " + page);
                E(Mathf.Abs(page.yMax - side.yMax) <= 1f,
                    "the two panels end at different lines: side " + side.yMax + " page " + page.yMax);
                // The panel bottom may sit at most 1 below the footer top and at most 12 above it.
                // For example, a panel bottom of 600 passes with a footer top of 606 and fails
                // with 615.
                E(page.yMax <= foot.yMin + 1f && foot.yMin - page.yMax <= 12f,
                    "the panels do not end on the footer: panel bottom " + page.yMax + " footer top " + foot.yMin);
                // The footer bottom must be within 4 of InnerBottom.
                E(Mathf.Abs(foot.yMax - inner) <= 4f,
                    "the footer ends " + (inner - foot.yMax) + " px from the window's inner bottom (" + inner + ")");
                // the footer keeps a fixed height, and the category list must fit inside its panel
                Log.Invoke("  settings categories: button height " + FefSettingsWindow.SideBtnH
                    + ", content bottom " + FefSettingsWindow.SideContentBottom + " of panel " + side.height);
                // The footer height must be 44 within 0.5, and the category content bottom may
                // exceed the side panel height by at most 1.
                E(Mathf.Abs(foot.height - 44f) <= 0.5f,
                    "the footer height is " + foot.height + " (fixed 44 expected: it must not change with the hover text)");
                E(FefSettingsWindow.SideContentBottom <= side.height + 1f,
                    "the category list is " + FefSettingsWindow.SideContentBottom + " tall in a " + side.height + " panel with buttons of " + FefSettingsWindow.SideBtnH);
            }, 0.2f);

            yield return Step("uipick2: everything put back", () =>
            {
                // CloseExcept(null) closes the open windows before the character is restored.
                FefRibbon.CloseExcept(null);
                if (cls0 != null) PlayerClass.Set(player, cls0);
                // The level is always restored; the class is restored only if one was read at the
                // start.
                PlayerLevel.SetLevel(player, lvl0);
                // A background or god is cleared only when the test added one. A value that was
                // already there was never overwritten, so it needs no restoring.
                if (bg0 == null) FairyBackgrounds.Set(player, null);
                if (dei0 == null) FairyDeities.Set(player, null);
                // A saved alignment is set back. When none had been chosen, the alignment key is
                // passed as null to both CD.Set and CD.Mirror.
                if (al0 != null) FefAlignment.Set(player, al0, true);
                else { CD.Set(player, FefAlignment.Key, null); CD.Mirror(player, FefAlignment.Key, null); }
            }, 0.2f);
        }
        /// <summary>
        /// This field is shared between the select step and the card-changed step of the same page,
        /// and each page overwrites it before it is read.
        /// </summary>
        private static string s_first = "";
        /// <summary>
        /// Each entry holds the ribbon page id, its sheet tab number, the expected primary label
        /// (null where the page has none) and the row key to select for the greyed check.
        /// </summary>
        private sealed class Pg { public string Id; public int Tab; public string Primary; public string OffKey; }
    }

    /// <summary>UI v5.16: the Skyfolk wing's folded pose. The folded rows turn about the outward
    /// axis by the pitch, the rest and spread rows stay, a body without a row is untouched, and
    /// the pitch 0 restores the table.</summary>
    public static class FefSelfTest516
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Two vectors count as equal when their squared distance is under 1e-8, that is, when they
        /// are less than 1e-4 apart.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude < 1e-8f;
        }

        [FefScope("skyfold", "v516", Doc = "Skyfolk folded wing: both bodies have a fold row, the fold pitch turns the folded rows by exactly the angle about the outward axis and leaves rest and spread alone, pitch 0 restores the table, the root offset is full folded and gone spread, bodies without a row are untouched")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Both prefab names go through the same checks, one pair of steps each.
            string[] prefabs = new string[] { "FEF_Race_Skyfolk_M", "FEF_Race_Skyfolk_F" };
            yield return Step("skyfold: both Skyfolk bodies have a fold row, the dev override is unset", () =>
            {
                // NaN marks a dev override as unset; if a leftover value were present, FoldFixFor
                // would return it instead of the body's own row.
                E(float.IsNaN(RaceModel.FoldPitchDev) && float.IsNaN(RaceModel.FoldFwdDev), "dev override left set");
                foreach (string name in prefabs)
                {
                    float p, f;
                    // Each body must have a fold row with a pitch between 5 and 40 degrees and a
                    // forward value from 0 up to but not including 0.2. The log prints the forward
                    // value times 100 as cm.
                    bool has = RaceModel.FoldFixFor(name, out p, out f);
                    Log.Invoke("  " + name + " pitch " + p + " deg, forward " + (f * 100f) + " cm");
                    E(has, name + " has no fold row");
                    E(p >= 5f && p <= 40f, name + " pitch " + p);
                    E(f >= 0f && f < 0.2f, name + " forward " + f);
                }
            }, 0f);
            foreach (string name in prefabs)
            {
                // The lambda captures this local copy of the loop name.
                string body = name;
                yield return Step("skyfold: " + body + " fold pitch turns the folded rows by the angle, rest and spread unchanged", () =>
                {
                    RaceModel.WingTable t = RaceModel.WingsFor(body);
                    E(t != null, "no wing table for " + body);
                    float pitch, fwd;
                    // The body's configured pitch is read here so it can be applied again at the
                    // end of the step.
                    RaceModel.FoldFixFor(body, out pitch, out fwd);
                    // Pitch 0 brings back the unturned table, and that is cloned as the baseline.
                    // Clone copies the Vector3 values, so later changes to the table do not alter
                    // the copies.
                    RaceModel.ApplyFoldPitch(t, 0f);
                    Vector3[][] rest0 = new Vector3[t.Folded.Length][];
                    Vector3[][] spread0 = new Vector3[t.Folded.Length][];
                    Vector3[][] fold0 = new Vector3[t.Folded.Length][];
                    for (int i = 0; i < t.Folded.Length; i++)
                    {
                        if (t.Folded[i] != null) fold0[i] = (Vector3[])t.Folded[i].Clone();
                        if (t.Rest[i] != null) rest0[i] = (Vector3[])t.Rest[i].Clone();
                        if (t.Spread[i] != null) spread0[i] = (Vector3[])t.Spread[i].Clone();
                    }
                    // Index 0 is the Upper bone, and the direction check below reads it.
                    E(fold0[0] != null, "Upper has no folded row");
                    RaceModel.ApplyFoldPitch(t, 30f);
                    // the pose must be idempotent: a second apply at the same pitch changes nothing
                    RaceModel.ApplyFoldPitch(t, 30f);
                    int count = 0;
                    for (int i = 0; i < t.Folded.Length; i++)
                    {
                        if (fold0[i] == null) continue;
                        // Only rows 0 and 1 of each folded bone are compared.
                        for (int row = 0; row < 2; row++)
                        {
                            Vector3 s = fold0[i][row];
                            Vector3 d = t.Folded[i][row];
                            count++;
                            // each row keeps its length and its outward component
                            E(Mathf.Abs(d.x - s.x) < 1e-5f, body + " bone " + i + " outward component changed");
                            E(Mathf.Abs(d.magnitude - s.magnitude) < 1e-4f, body + " bone " + i + " length changed");
                            // the part of the row across the outward axis turns by the angle
                            Vector3 sy = new Vector3(0f, s.y, s.z);
                            Vector3 dy = new Vector3(0f, d.y, d.z);
                            // Only rows whose y-z part is longer than 0.05 get the angle check.
                            // For example, s = (0.5, 0.6, 0) has a y-z part of length 0.6, so its
                            // y-z direction must turn by 30 degrees within 0.1.
                            if (sy.magnitude > 0.05f)
                                E(Mathf.Abs(Vector3.Angle(sy, dy) - 30f) < 0.1f,
                                    body + " bone " + i + " row " + row + " turned " + Vector3.Angle(sy, dy) + " not " + 30f);
                        }
                        // For each folded bone, the rest and spread rows at that index must match
                        // their baseline within Near.
                        E(Near(t.Rest[i][0], rest0[i][0]) && Near(t.Rest[i][1], rest0[i][1]),
                            body + " bone " + i + " rest row changed");
                        E(Near(t.Spread[i][0], spread0[i][0]) && Near(t.Spread[i][1], spread0[i][1]),
                            body + " bone " + i + " spread row changed");
                    }
                    // the pose must move Upper's first folded row toward the body
                    Vector3 before = fold0[0][0];
                    Vector3 after = t.Folded[0][0];
                    Log.Invoke("  " + body + " Upper folded dir (" + before.x.ToString("0.00") + "," + before.y.ToString("0.00") + "," + before.z.ToString("0.00") + ") -> ("
                        + after.x.ToString("0.00") + "," + after.y.ToString("0.00") + "," + after.z.ToString("0.00") + ") at " + 30f + " deg, " + count + " rows checked");
                    // At 30 degrees, Upper's first folded row must have a lower y than its
                    // baseline.
                    E(after.y < before.y, body + " the upper arm did not move toward the body");
                    // pitch 0 restores the table exactly
                    RaceModel.ApplyFoldPitch(t, 0f);
                    for (int i = 0; i < t.Folded.Length; i++)
                    {
                        if (fold0[i] == null) continue;
                        E(Near(t.Folded[i][0], fold0[i][0]) && Near(t.Folded[i][1], fold0[i][1]),
                            body + " pitch 0 did not restore bone " + i);
                    }
                    // Applying the body's own pitch again leaves the table as it was before the
                    // step.
                    RaceModel.ApplyFoldPitch(t, pitch);
                }, 0f);
            }
            yield return Step("skyfold: the root offset is full folded, half half open, none spread; a body without a row has no fix", () =>
            {
                // The forward weight is checked at three points: 1 when folded (0), 0.5 at 0.5,
                // and 0 when spread (1).
                E(Mathf.Abs(RaceModel.FoldFwdWeight(0f) - 1f) < 1e-6f, "folded weight");
                E(Mathf.Abs(RaceModel.FoldFwdWeight(0.5f) - 0.5f) < 1e-6f, "half weight");
                E(Mathf.Abs(RaceModel.FoldFwdWeight(1f)) < 1e-6f, "spread weight");
                float p, f;
                // A body without a row must report false and give both outputs as zero.
                E(!RaceModel.FoldFixFor("FEF_Race_Owlkin_M", out p, out f) && p == 0f && f == 0f,
                    "Owlkin has a fold row");
                // With both dev overrides set, FoldFixFor must return them even for Owlkin. Both
                // fields go back to NaN before any check runs, so a failed check cannot leave them
                // set.
                RaceModel.FoldPitchDev = 12f;
                RaceModel.FoldFwdDev = 0.05f;
                bool has = RaceModel.FoldFixFor("FEF_Race_Owlkin_M", out p, out f);
                RaceModel.FoldPitchDev = float.NaN;
                RaceModel.FoldFwdDev = float.NaN;
                E(has && Mathf.Abs(p - 12f) < 1e-6f && Mathf.Abs(f - 0.05f) < 1e-6f, "dev override ignored");
                // Once the overrides are NaN again, Owlkin must once more report that it has no
                // fix.
                E(!RaceModel.FoldFixFor("FEF_Race_Owlkin_M", out p, out f), "dev override not cleared");
            }, 0f);
        }
    }
}
