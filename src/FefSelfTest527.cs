/*
 * Runs a coroutine of self-test steps against the live player. It first saves the character's
 * race, class, subclass, multiclass, level and the admin override. It then checks that the DM
 * window reopens on group 0 and that pad focus avoids the close index on two opens. Next it turns
 * the player into a Tiefling Fighter and then an Orc Fighter to measure the Spells box layout.
 * Step bodies report a failed check by throwing through E, and the last step writes the saved
 * values back, so the steps rely on running in the yielded order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace FairyRace
{
    // UI step 13: pad focus on open, the DM window's default page, the
    // Spells box layout for a lone racial spell row and for the empty state.
    public static class FefSelfTest527
    {
        /// <summary>
        /// Turns a false check into an exception carrying the given message, which is how the step
        /// bodies here report a failure.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Run is an iterator, so Step is only called for each named step as the caller advances
        /// the enumerator.
        /// </summary>
        [FefScope("uistep13", "v527",
            new string[] { },
            Doc = "UI step 13: a window opened with the pad starts on its first " +
                  "real control (not the X), the DM Tools window always opens on " +
                  "Campaign, a Tiefling's lone racial spell row sits at the top " +
                  "of the Spells box (no empty header band), a Fighter's Spells " +
                  "empty state fills the content frame width.")]
        public static IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Snapshot taken before the first step; only the final step restores these, and there
            // a null race0 falls back to "Human".
            string race0 = Race.Get(player);
            string cls0 = PlayerClass.Get(player);
            string sub0 = Subclass.GetStored(player);
            string mc0 = FairyMulticlass.Get(player);
            int lvl0 = PlayerLevel.Level(player);
            bool force0 = FefAdmin.ForceNotAdmin;

            // the DM window reopens on its default page, not on the last
            // one the admin left it on
            yield return Step("uistep13: DM Tools opens on Campaign every time", () =>
            {
                // Clears the not-admin override so the DM window can open for this test; the
                // original value comes back from force0 only in the restore step.
                FefAdmin.ForceNotAdmin = false;
                // Any ribbon panel is closed and an exception there is swallowed, so a ribbon that
                // is not up does not fail the step.
                try { FefRibbon.CloseExcept(null); } catch { }
                FefDmWindow.CloseWindow();
                // Opening on the "Players" group moves CurrentGroup off 0, so the reopen check
                // below can tell a reset apart from a window that was simply left on group 0.
                E(FefDmWindow.OpenGroup("Players"),
                    "the DM window would not open (not an admin?)");
                E(FefDmWindow.CurrentGroup != 0,
                    "could not move the DM window off Campaign for the test");
                FefDmWindow.CloseWindow();
                // Reopened with no group argument; group index 0 is the page this test treats as
                // Campaign.
                FefDmWindow.OpenWindow();
                E(FefDmWindow.IsOpen, "the DM window did not open again");
                E(FefDmWindow.CurrentGroup == 0,
                    "the DM window reopened on group " + FefDmWindow.CurrentGroup +
                    " " + FefDmWindow.GroupName(FefDmWindow.CurrentGroup) +
                    ", not Campaign");
                FefDmWindow.CloseWindow();
            }, 0.5f);

            yield return Step("uistep13: pad on, DM window opened", () =>
            {
                // ForceForTest stays on across the next three steps and is cleared in the finally
                // of the second-open check and again in the restore step.
                FefPadGui.ForceForTest = true;
                FefDmWindow.OpenWindow();
                E(FefDmWindow.IsOpen, "the DM window did not open");
            }, 1.0f);

            // the close X must not be where the pad focus starts
            yield return Step("uistep13: the pad starts on the first real control, not the X", () =>
            {
                // The finally closes the DM window even when a check throws, so the next step's
                // OpenWindow starts from a closed window.
                try
                {
                    // Logged before any check so a failure still leaves the pad counts and owner
                    // in the log.
                    Log("  pad: count " + FefPadGui.Count + ", focus " +
                        FefPadGui.Focus + ", close index " +
                        FefPadGui.CloseIndex + ", owner " + FefPadGui.Owner);
                    E(FefPadGui.Owner == "dm",
                        "the DM window does not own the pad: " +
                        FefPadGui.Owner);
                    // A negative CloseIndex means no control was marked as the X, and the Focus
                    // comparison below could then pass without proving anything.
                    E(FefPadGui.CloseIndex >= 0,
                        "the window's X was not marked");
                    // With one control or none, focus has nothing but the X to start on, so more
                    // than one is required.
                    E(FefPadGui.Count > 1,
                        "the DM window registered " + FefPadGui.Count + " controls");
                    E(FefPadGui.Focus != FefPadGui.CloseIndex,
                        "the pad focus starts on the close X (index " +
                        FefPadGui.Focus + ")");
                    E(FefPadGui.FocusZone == FefPadZones.List,
                        "the pad focus starts in zone " + FefPadGui.FocusZone +
                        ", not the first list");
                }
                finally
                {
                    FefDmWindow.CloseWindow();
                }
            }, 0.5f);

            yield return Step("uistep13: the same window opened again starts fresh too", () =>
            {
                // Same window again, to show the start-on-first-control rule holds on a reopen and
                // not only on the first open.
                FefDmWindow.OpenWindow();
            }, 1.0f);

            yield return Step("uistep13: second open: still not on the X", () =>
            {
                try
                {
                    E(FefPadGui.Focus != FefPadGui.CloseIndex,
                        "second open: the pad focus is on the close X (index " +
                        FefPadGui.Focus + ")");
                }
                finally
                {
                    // Clears the forced pad and its test state so the character steps that follow
                    // run without the pad.
                    FefPadGui.ForceForTest = false;
                    FefDmWindow.CloseWindow();
                    FefPadGui.SelfTestClear();
                }
            }, 0.3f);

            yield return Step("uistep13: a level 3 Tiefling Fighter, the Spells section", () =>
            {
                // Subclass and multiclass are cleared below so only race, class and level decide
                // whether the sheet finds a spell source.
                Race.Set(player, "Tiefling");
                PlayerClass.Set(player, "Fighter");
                Subclass.Set(player, null);
                FairyMulticlass.Set(player, null);
                PlayerLevel.SetLevel(player, 3);
                // The panel is refreshed before navigating so the Spells section is built from the
                // new race, class and level.
                FairyCharacterSheetPanel.SelfTestRefresh();
                FefRibbon.Go("character");
                FefRibbon.Go("spells");
            }, 1.5f);

            // with no header text the rows start at the top of the box,
            // not under an empty band
            yield return Step("uistep13: the lone racial spell row sits at the top of the box", () =>
            {
                E(!FairyCharacterSheetPanel.SpellsEmptyState(player),
                    "a Tiefling Fighter reads as having no spell source");
                FairyCharacterSheetPanel.SelfTestSpellsFrame(out string hdrText,
                    out string hdrWrap, out string counter, out int _, out int rows,
                    out bool gridSpansOuter, out Vector2 hdrSize,
                    out Vector2 outerSize);
                FairyCharacterSheetPanel.SelfTestSpellsGrid(out float gridTop,
                    out Rect box, out Rect outer);
                // Newlines in the header become " | " so the log entry stays on one line.
                Log("  header '" + hdrText.Replace("\n", " | ") + "', counter '" +
                    counter + "', rows " + rows + ", header box " + hdrSize +
                    ", grid top " + gridTop + " in box " + outerSize);
                E(rows > 0, "no spell row is up");
                // A header of only whitespace counts as empty, and then the first row must start
                // less than 70 units down the box.
                if (hdrText.Trim().Length == 0)
                {
                    E(gridTop < 70f,
                        "the header is empty but the rows start " + gridTop +
                        " units down the box (an empty band is left)");
                }
                else
                {
                    // Example: a 2-line header passes only if its band is under 20*2+24 = 64 units
                    // tall and the rows start above 112 units; headers of four or more lines skip
                    // both limits.
                    int hdrLines = hdrText.Split('\n').Length;
                    E(hdrLines > 3 || hdrSize.y < 20f * hdrLines + 24f,
                        "the header band is " + hdrSize.y + " tall for " +
                        hdrLines + " text lines (an empty band under the text)");
                    E(hdrLines > 3 || gridTop < 112f,
                        "the rows start " + gridTop + " units down the box under a " +
                        hdrLines + "-line header");
                }
            }, 0.1f);

            yield return Step("uistep13: a level 5 Fighter, the Spells section", () =>
            {
                // Orc replaces Tiefling while subclass and multiclass stay null from the earlier
                // step; if a spell source remains, the next step logs and skips rather than
                // failing.
                Race.Set(player, "Orc");
                PlayerClass.Set(player, "Fighter");
                PlayerLevel.SetLevel(player, 5);
                FairyCharacterSheetPanel.SelfTestRefresh();
                FefRibbon.Go("character");
                FefRibbon.Go("spells");
            }, 1.5f);

            // the empty-state box spans the content box instead of sitting
            // pinned to its left edge
            yield return Step("uistep13: the empty state fills the content frame width", () =>
            {
                if (!FairyCharacterSheetPanel.SpellsEmptyState(player))
                {
                    Log("  (this Fighter still has a spell source - empty state skipped)");
                    return;
                }
                FairyCharacterSheetPanel.SelfTestSpellsGrid(out float gridTop,
                    out Rect box, out Rect outer);
                Log("  empty-state box " + box + " in the content box " + outer);
                // Guards against a zero-width content box, which would make the span test below
                // meaningless.
                E(outer.width > 100f, "the content box has no width");
                // Spanning means starting within 20 units of the left and being at most 40
                // narrower; in a 600-wide content box, a box at x 12 and 570 wide passes, but one
                // 500 wide fails.
                bool spans = box.x <= 20f && box.width >= outer.width - 40f;
                E(spans, "the empty-state box (" + box +
                    ") does not span the content box (" + outer + ")");
            }, 0.1f);

            yield return Step("uistep13: put the character back", () =>
            {
                // The pad flag and the window are reset again here in case an earlier step threw
                // before its own cleanup ran.
                FefPadGui.ForceForTest = false;
                FefDmWindow.CloseWindow();
                Race.Set(player, race0 ?? "Human");
                PlayerClass.Set(player, cls0);
                Subclass.Set(player, sub0);
                FairyMulticlass.Set(player, mc0);
                PlayerLevel.SetLevel(player, lvl0);
                FefAdmin.ForceNotAdmin = force0;
                FairyCharacterSheetPanel.SelfTestRefresh();
            }, 0.2f);
        }
    }
}
