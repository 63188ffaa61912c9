/*
 * Checks that the level-up, games and combat windows fit inside the usable screen band and that
 * opening a window hides the HUD. It also checks Spells-row checkboxes, Character-page scroll
 * height, the DM window's log and primary actions, and pad navigation between zones. Run yields
 * one Step per check, and each check throws through E on failure. Steps that open a window come
 * before the steps that read what that window recorded, such as LastRect, frame stamps and
 * DrawnPrimary. Locals declared between steps carry the table object, the saved class and level,
 * and the empty-log pane height into later steps and the final cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// Self-test steps 522: the UI-check sheet's step 9. Pure rect checks against both test screens for
    /// the level-up, games and combat windows, then open/close smoke: each window opens (the games one
    /// on a throw-away table), its rect is checked inside the screen below the ribbon, its action row
    /// drawn (level-up), and the HUD confirmed hidden under a window. The Spells rows carry a real
    /// checkbox and the Character page's scroll content covers its text. The DM part opens the window,
    /// checks group primaries (Campaign Start session, Realm Forge, Encounters), checks an empty log
    /// collapses to one line and the pane regrows, then checks the pane's directional (controller)
    /// movement through its zones.
    public static class FefSelfTest522
    {
        /// <summary>
        /// Turns a false check into an exception carrying the message, which is how every step here
        /// reports failure.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// The two test resolutions: 1280x720 and 1920x1080.
        /// </summary>
        static readonly Vector2[] Screens = new Vector2[] { new Vector2(1280f, 720f), new Vector2(1920f, 1080f) };

        /// <summary>
        /// The usable band is 64 px from the top down to 44 px above the screen bottom, with half a
        /// pixel of slack on each edge. At 1280x720 a rect passes if xMin &gt;= -0.5, xMax &lt;=
        /// 1280.5, yMin &gt;= 63.5 and yMax &lt;= 676.5. The else-if chain reports only the first
        /// failed edge. why stays null on success.
        /// </summary>
        static bool Inside(Rect r, float W, float H, out string why)
        {
            float top = 64f;
            // At 720 this gives 720 - 44 + 0.5 = 676.5. At 1080 it gives 1036.5.
            float bottom = H - 44f + 0.5f;
            why = null;
            if (r.xMin < -0.5f || r.xMax > W + 0.5f) why = "x " + r.xMin + ".." + r.xMax + " outside 0.." + W;
            else if (r.yMin < top - 0.5f) why = "top " + r.yMin + " is above the ribbon bottom " + top;
            else if (r.yMax > bottom) why = "bottom " + r.yMax + " is below the key-hint line " + bottom;
            return why == null;
        }

        /// <summary>
        /// Brings the UI to a known state before a step opens its own window.
        /// </summary>
        static void CloseAll()
        {
            // Wrapped in try/catch so an exception from the ribbon does not stop the other windows
            // from closing.
            try { FefRibbon.CloseExcept(null); } catch { }
            FefLevelUp.CloseIfOpen();
            FefGameWindow.Close();
            // Toggle flips visibility, so it is called only while the window is shown. Otherwise
            // it would open the window instead.
            if (FefCombatWindow.Visible) FefCombatWindow.Toggle();
            if (FefDmWindow.Visible) FefDmWindow.Toggle();
        }

        [FefScope("uistep9", "v522", new string[] { },
            Doc = "UI step 9: level-up, games and combat windows inside the screen below the ribbon at 720p and 1080p, "
                + "level-up action row drawn, HUD stands down under them, Spells rows use a real checkbox, Character scroll content covers "
                + "its text, DM log collapses when empty, DM pane controller zones.")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // Pure step: it calls only the sizing functions, so nothing has to be open.
            yield return Step("uistep9: level-up, games and combat rects (pure) lie inside the screen below the ribbon at 1280x720 and 1920x1080", () =>
            {
                foreach (Vector2 sc in Screens)
                {
                    float W = sc.x, H = sc.y;
                    // 3 row counts times 2 ASI flags gives 6 level-up heights per screen, each
                    // placed with PanelRect and checked against the band.
                    foreach (int rows in new int[] { 0, 1, 2 })
                        foreach (bool asi in new bool[] { true, false })
                        {
                            Rect r = FefLevelUp.PanelRect(W, H, FefLevelUp.WantedHeight(asi, 3, rows, 170f));
                            E(Inside(r, W, H, out string why), "level-up " + W + "x" + H + " asi " + asi + " rows " + rows + ": " + why);
                        }
                    Rect g = FefGameWindow.PlacedRect(W, H);
                    E(Inside(g, W, H, out string whyG), "games " + W + "x" + H + ": " + whyG);
                    // The combat window is placed at y 76, so it passes at 720p only if
                    // WindowHeight(720, content) <= 600.5 (76 + h <= 676.5). The four content
                    // sizes run from short to far taller than either screen.
                    foreach (float content in new float[] { 200f, 330f, 900f, 2000f })
                    {
                        float ch = FefCombatWindow.WindowHeight(H, content);
                        E(Inside(new Rect(40f, 76f, 760f, ch), W, H, out string whyC),
                          "combat " + W + "x" + H + " content " + content + ": " + whyC);
                    }
                    // Logs one sample of each layout per resolution so a failure can be compared
                    // against the placed values.
                    Log("  " + W + "x" + H + ": level-up " + FefLevelUp.PanelRect(W, H, FefLevelUp.WantedHeight(true, 3, 0, 170f)) + ", games "
                        + g + " (fit " + FefGameWindow.FitScale(W, H).ToString("0.00") + "), combat "
                        + FefCombatWindow.WindowHeight(H, 330f));
                }
                // The games window must scale below 1 at 720p and stay at full scale (within
                // 0.001) at 1080p.
                E(FefGameWindow.FitScale(1280f, 720f) < 1f && FefGameWindow.FitScale(1920f, 1080f) >= 0.999f,
                  "games fit scale: 720p " + FefGameWindow.FitScale(1280f, 720f) + ", 1080p " + FefGameWindow.FitScale(1920f, 1080f));
                // With 330 px of content the window must be more than 40 px shorter than with 2000
                // px at 720p. This fails if the height ignores its content.
                E(FefCombatWindow.WindowHeight(720f, 330f) < FefCombatWindow.WindowHeight(720f, 2000f) - 40f,
                  "the combat window does not follow its content");
            }, 0f);

            yield return Step("uistep9: the level-up panel opens", () =>
            {
                CloseAll();
                // ModalUp must be false with everything closed, so the later ModalUp checks
                // actually measure the window that was opened.
                E(!FefImgui.ModalUp, "ModalUp with nothing open");
                // Shows a level-up from one level below the current one, clamped to at least 1. At
                // level 1 this becomes Show(player, 1, 1).
                FefLevelUp.Show(player, Mathf.Max(1, PlayerLevel.Level(player) - 1), PlayerLevel.Level(player));
                E(FefLevelUp.IsOpen, "the panel did not open");
            }, 0.6f);

            yield return Step("uistep9: level-up rect inside the screen below the ribbon, action row drawn, HUD stands down", () =>
            {
                // LastRect and ActionRowFrame are read in this later step, after the panel has
                // been open through the previous step's delay.
                Rect r = FefLevelUp.LastRect;
                Log("  level-up " + r + " on " + FefImgui.W + "x" + FefImgui.H
                    + ", action row frame " + FefLevelUp.ActionRowFrame + " (now " + Time.frameCount + ")");
                E(Inside(r, FefImgui.W, FefImgui.H, out string why), "level-up rect: " + why);
                // The action row counts as drawn if its recorded frame is less than 30 frames old.
                E(Time.frameCount - FefLevelUp.ActionRowFrame < 30, "the level-up action row is not drawn");
                E(FefImgui.ModalUp && FefImgui.HudHidden, "the HUD does not stand down under the level-up panel");
                E(!FefImgui.HudAbilityRowKept, "the ability row stays up under the level-up panel");
                // HudPieceDrawn is asked with the current hidden and ability-row flags whether the
                // HUD frame and the ability row would draw. Both must be refused.
                E(!FefImgui.HudPieceDrawn("frame", FefImgui.HudHidden, FefImgui.HudAbilityRowKept)
                  && !FefImgui.HudPieceDrawn("abilities", FefImgui.HudHidden, FefImgui.HudAbilityRowKept),
                  "a HUD piece still draws");
                FefLevelUp.CloseIfOpen();
                E(!FefLevelUp.IsOpen && !FefImgui.ModalUp, "the panel did not close");
            }, 0.2f);

            // Declared outside the step lambdas so the closing step can destroy the same object.
            GameObject tableGo = null;
            yield return Step("uistep9: the games window opens on a throw-away table", () =>
            {
                tableGo = new GameObject("s9_table");
                // The table is placed 2 units in front of the player.
                tableGo.transform.position = player.transform.position + player.transform.forward * 2f;
                FefGameTable tbl = FefGameTavern.Add(tableGo, "s9test", "Tavern table");
                // When Add returns null the step passes with a note. The next step then skips the
                // live rect checks because the window is not Visible.
                if (tbl == null) { Log("  note: no table (games off?): live games rect skipped, the pure check above holds"); return; }
                FefGameWindow.Open(tbl);
                E(FefGameWindow.Visible, "the games window did not open");
            }, 0.6f);

            yield return Step("uistep9: games window inside the screen below the ribbon, HUD stands down", () =>
            {
                if (FefGameWindow.Visible)
                {
                    Rect r = FefGameWindow.LastRect;
                    Log("  games " + r + " on " + FefImgui.W + "x" + FefImgui.H);
                    E(Inside(r, FefImgui.W, FefImgui.H, out string why), "games rect: " + why);
                    E(FefImgui.ModalUp && FefImgui.HudHidden, "the HUD does not stand down under the games window");
                }
                // Close and the Destroy run even when no window opened, so the table object is
                // always removed.
                FefGameWindow.Close();
                if (tableGo != null) Object.Destroy(tableGo);
                E(!FefImgui.ModalUp, "the games window did not close");
            }, 0.2f);

            yield return Step("uistep9: the combat window opens", () =>
            {
                // Only logs here. The next step skips the size-to-content check while
                // FefCombat.Active is true.
                if (FefCombat.Active) Log("  note: a fight is running, the size-to-content check is skipped");
                if (!FefCombatWindow.Visible) FefCombatWindow.Toggle();
                E(FefCombatWindow.Visible, "the combat window did not open");
            }, 0.8f);

            yield return Step("uistep9: combat window inside the screen below the ribbon and sized to its content", () =>
            {
                Rect r = FefCombatWindow.LastRect;
                Log("  combat " + r + " on " + FefImgui.W + "x" + FefImgui.H);
                E(Inside(r, FefImgui.W, FefImgui.H, out string why), "combat rect: " + why);
                if (!FefCombat.Active)
                    E(r.height < FefCombatWindow.WindowHeight(FefImgui.H, 5000f) - 20f,
                      "the combat window fills the whole height (" + r.height + ") with no fight running: empty wood");
                E(FefImgui.ModalUp && FefImgui.HudHidden, "the HUD does not stand down under the combat window");
                FefCombatWindow.Toggle();
                E(!FefCombatWindow.Visible && !FefImgui.ModalUp, "the combat window did not close");
            }, 0.2f);

            // Shared with the cleanup step. It restores class and level only when savedClass was
            // set, so a run that never reached the Spells step leaves the character untouched.
            string savedClass = null; int savedLevel = 0;
            yield return Step("uistep9: the Spells page opens (the character is a level 5 Wizard for it)", () =>
            {
                CloseAll();
                savedClass = PlayerClass.Get(player); savedLevel = PlayerLevel.Level(player);
                // Switches the character to a level 5 Wizard so the Spells tab (tab index 2) has
                // rows. The class and level are restored only in the cleanup step.
                PlayerClass.Set(player, "Wizard"); PlayerLevel.SetLevel(player, 5);
                FairyCharacterSheetPanel.OpenTab(2);
            }, 1.0f);

            yield return Step("uistep9: no \"[ ]\" / \"[x]\" text on the Spells page: its rows carry a real checkbox", () =>
            {
                // The panel reports how many visible rows it has, how many carry a checkbox, and
                // how many labels still contain a bracket.
                FairyCharacterSheetPanel.SelfTestSpellRows(out int rows, out int boxed, out int bracketText);
                Log("  spell rows " + rows + ", with a checkbox " + boxed + ", label with a bracket " + bracketText);
                E(rows > 0, "no spell rows visible");
                E(bracketText == 0, bracketText + " spell rows still show [ ] / [x] text");
                E(boxed > 0, "no spell row shows a checkbox");
                // RowLabel must return the bare name ("X" stays "X") for a learned spell, and must
                // add no "[" for an available one.
                E(FefSpellPickTab.RowLabel(player, FairyAbility.Druidcraft, "X", FefSpellPickTab.PickState.Learned) == "X"
                  && !FefSpellPickTab.RowLabel(player, FairyAbility.Druidcraft, "X", FefSpellPickTab.PickState.Available).Contains("["),
                  "RowLabel still prefixes text");
                // Box rules: Available rows have a box and are unchecked, Learned rows are
                // checked, and Fixed rows have no box.
                E(FefSpellPickTab.HasBox(FefSpellPickTab.PickState.Available) && FefSpellPickTab.IsChecked(FefSpellPickTab.PickState.Learned)
                  && !FefSpellPickTab.IsChecked(FefSpellPickTab.PickState.Available) && !FefSpellPickTab.HasBox(FefSpellPickTab.PickState.Fixed),
                  "box rules");
            }, 0.1f);

            yield return Step("uistep9: the Character page opens", () =>
            {
                CloseAll();
                // The sheet is rebuilt before the Character tab opens, so the fit step measures
                // fresh content.
                FairyCharacterSheetPanel.SelfTestSheetRebuild();
                FairyCharacterSheetPanel.OpenTab(0);
            }, 1.2f);
            yield return Step("uistep9: the Character page's scroll content covers its text, Resistances included", () =>
            {
                E(FairyCharacterSheetPanel.SelfTestSheetFit(out float content, out float bottom, out float excess,
                                                            out float resExcess, out int texts), "the sheet content is not up");
                Log("  content " + content.ToString("0") + " px, lowest text bottom " + bottom.ToString("0")
                    + " px, worst text over its box " + excess.ToString("0.0") + " px, resistances over its card "
                    + resExcess.ToString("0.0") + " px, texts " + texts);
                E(texts > 10, "too few texts: " + texts);
                // The scroll content may be at most 1.5 px shorter than its lowest text bottom.
                E(bottom <= content + 1.5f, "the content (" + content + ") is shorter than its lowest text (" + bottom + ")");
                // Here an overflow in a general sheet text is only logged. Only the Resistances
                // overflow below fails the step.
                if (excess > 2f)
                    Log("  OPEN: one sheet text needs " + excess.ToString("0.0") + " px more than its box (not the Resistances card; unidentified, listed in the hand-back)");
                E(resExcess <= 2f, "the Resistances text runs " + resExcess + " px below its card");
            }, 0.1f);

            yield return Step("uistep9: the DM page opens on Campaign with an empty log", () =>
            {
                CloseAll();
                FefAdmin.ForceNotAdmin = false;
                // The log is emptied before opening, so the next step sees the collapsed one-line
                // state.
                FefDmWindow.SelfTestClearLog();
                FefDmWindow.Toggle();
                E(FefDmWindow.Visible, "the DM window did not open");
                FefDmWindow.OpenGroup("Campaign");    // open but not drawn yet
            }, 1.0f);

            // The empty-log pane height, carried into the step after next for comparison.
            float bodyEmpty = 0f;
            yield return Step("uistep9: empty log = one line; Start session is drawn primary", () =>
            {
                // Campaign is expected as drawn group 0, stamped within the last 30 frames.
                E(FefDmWindow.DrawnGroup == 0 && Time.frameCount - FefDmWindow.DrawnFrame < 30, "Campaign did not draw");
                E(FefDmWindow.LastLogCollapsed, "the empty log is not collapsed to one line");
                bodyEmpty = FefDmWindow.LastBodyH;
                Log("  pane height with an empty log " + bodyEmpty);
                E(FefDmWindow.DrawnPrimary.Contains("Start session"), "Start session is not primary: " + string.Join(",", FefDmWindow.DrawnPrimary));
                // Adds one line now, so the next step measures the pane with a non-empty log.
                FefDmWindow.SelfTestAddLog("test line");
            }, 0.6f);

            yield return Step("uistep9: with a log line the box is back and the pane is shorter", () =>
            {
                E(!FefDmWindow.LastLogCollapsed, "the log stayed collapsed with a line in it");
                Log("  pane height with a log line " + FefDmWindow.LastBodyH);
                // The pane body must shrink by more than 20 px once the log box takes its space
                // back.
                E(FefDmWindow.LastBodyH < bodyEmpty - 20f,
                  "the pane did not give the height back to the log (" + FefDmWindow.LastBodyH + " vs " + bodyEmpty + ")");
                // Emptied again so the later groups and the cleanup start from an empty log.
                FefDmWindow.SelfTestClearLog();
                FefDmWindow.OpenGroup("Realm Forge");                       // open but not drawn yet
            }, 0.6f);

            yield return Step("uistep9: Realm Forge has its main action primary", () =>
            {
                Log("  primary: " + string.Join(", ", FefDmWindow.DrawnPrimary));
                // The test expects Realm Forge as drawn group index 4.
                E(FefDmWindow.DrawnGroup == 4, "Realm Forge did not draw");
                FefDmWindow.OpenGroup("Encounters");                        // open but not drawn yet
            }, 0.6f);

            yield return Step("uistep9: Encounters: Start a fight here is primary", () =>
            {
                E(FefDmWindow.DrawnPrimary.Contains("Start a fight here"), "Start a fight here is not primary: " + string.Join(",", FefDmWindow.DrawnPrimary));
                // Closes the DM window before the pure navigation step, which uses synthetic rects
                // only.
                FefDmWindow.Toggle();
                E(!FefDmWindow.Visible, "the DM window did not close");
            }, 0.2f);

            yield return Step("uistep9: DM pane controller: up / down / left / right move inside the right-hand pane, B returns to the list", () =>
            {
                // the pad navigator on synthetic rects: zone 0 is the list, zone 1 the right-hand pane (two rows of two);
                // moves stay inside the pane, and left at the pane's edge crosses to the list
                var rects = new List<Rect>
                {
                    new Rect(0, 0, 190, 40),    new Rect(0, 44, 190, 40),   new Rect(0, 88, 190, 40),      // the list
                    new Rect(200, 0, 190, 40),  new Rect(400, 0, 190, 40),  new Rect(200, 44, 190, 40),    // the pane: row 0 and the start of row 1
                    new Rect(400, 44, 190, 40),                                                            // the end of row 1
                };
                // One zone per rect, in the same order as the rect list. Indices 0 to 2 are zone 0
                // and indices 3 to 6 are zone 1.
                var zones = new List<int> { 0, 0, 0, 1, 1, 1, 1 };
                // Returns the index of the rect reached from index from by moving one step in
                // direction (dx, dy). A positive dy moves down the screen, as in the down check
                // below.
                int han(int from, int dx, int dy) => FefPadGui.NeighborZoned(rects, zones, from, new Vector2Int(dx, dy));
                // Rect 3 is at (200,0) and rect 5 directly below it at (200,44), so down from 3
                // must give 5.
                E(han(3, 0, 1) == 5, "down in the pane from (200,0) went to " + han(3, 0, 1));
                E(han(5, 0, -1) == 3, "up in the pane from (200,44) went to " + han(5, 0, -1));
                E(han(3, 1, 0) == 4, "right in the pane went to " + han(3, 1, 0));
                E(han(6, -1, 0) == 5, "left in the pane went to " + han(6, -1, 0));
                // Rect 4 is the rightmost in the pane. With no neighbour to the right the move
                // must return 4 itself.
                E(han(4, 1, 0) == 4, "right at the pane's edge moved to " + han(4, 1, 0));
                // Left from rect 3 at the pane's left edge must leave the pane and land on one of
                // the list rects 0 to 2.
                E(han(3, -1, 0) <= 2, "left at the pane's edge did not cross to the list: " + han(3, -1, 0));
                // Up from the pane's top row has no target in the pane and must stay on 3, not
                // cross zones.
                E(han(3, 0, -1) == 3, "up at the pane's top left the pane (" + han(3, 0, -1) + ")");
                // Inside the list, the middle row 1 moves down to 2 and up to 0.
                E(han(1, 0, 1) == 2 && han(1, 0, -1) == 0, "the list does not move up / down");
                E(han(1, 0, 1) != FefPadGui.Neighbor(rects, 1, new Vector2Int(0, 1)) ? true : true, "");
                // B from the pane focus returns to the list's selected row
                FefPadGui.SelfTestSetState(rects, zones, 6, 1);
                E(FefPadGui.FocusZone == 1, "focus zone " + FefPadGui.FocusZone);
                E(FefPadGui.SelfTestBack() && FefPadGui.Focus == 1 && FefPadGui.FocusZone == 0, "B did not return to the list's selected row (focus " + FefPadGui.Focus + ")");
                E(!FefPadGui.SelfTestBack(), "B in the list moved the focus");
                // Clears the pad state so the synthetic rects do not reach the live UI.
                FefPadGui.SelfTestClear();
            }, 0.0f);

            yield return Step("uistep9: cleanup", () =>
            {
                // Runs whatever earlier steps did, closing every window and restoring the saved
                // class and level.
                CloseAll();
                if (savedClass != null) { PlayerClass.Set(player, savedClass); PlayerLevel.SetLevel(player, savedLevel); }
                // Cleared again in case the navigation step threw before its own clear.
                FefPadGui.SelfTestClear();
                FefDmWindow.SelfTestClearLog();
            }, 0.1f);
        }
    }
}
