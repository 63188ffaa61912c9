/*
 * Checks that every Character-page text fits its box and that the game's hotkey hint strip hides
 * while the sheet is open and returns once everything closes. It also checks that the Spells hint
 * uses help-text size and a non-orange colour, that the DM log sits in its own band below the
 * scroll area, and that the level-up ASI action row stays inside its window. Each section opens
 * its window in one step and measures in the next, failing through E. Class and level are saved
 * before being forced to a Wizard or a Fighter and are put back afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// Self-test steps 525: the UI-check sheet's step 10. Every sheet text against its box, the hint
    /// strip hidden under the sheet, the Spells hint at help-text size and the DM log a band of its own.
    /// The level-up ASI panel's action row is checked inside its window.
    public static class FefSelfTest525
    {
        /// <summary>
        /// Turns a false check into an exception carrying the message.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Same close sequence as the other UI steps: the ribbon close is wrapped in try/catch, and
        /// each toggled window is closed only while visible.
        /// </summary>
        static void CloseAll()
        {
            try { FefRibbon.CloseExcept(null); } catch { }
            FefLevelUp.CloseIfOpen();
            FefGameWindow.Close();
            if (FefCombatWindow.Visible) FefCombatWindow.Toggle();
            if (FefDmWindow.Visible) FefDmWindow.Toggle();
        }

        [FefScope("uistep10", "v525", new string[] { },
            Doc = "UI step 10: Character page texts fit their boxes, DM log is its own band, Spells hint at help-text size, "
                + "hotkey strip hidden under our windows, level-up ASI action row inside the window")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // ============ the Character page: every text against its box ============
            yield return Step("uistep10: the Character page opens", () =>
            {
                CloseAll();
                // The sheet is rebuilt before the Character tab opens, so the measurement reads
                // fresh content.
                FairyCharacterSheetPanel.SelfTestSheetRebuild();
                FairyCharacterSheetPanel.OpenTab(0);
            }, 1.2f);
            yield return Step("uistep10: no sheet text needs more height than its box", () =>
            {
                // Emptied before the fit pass. The log line and the failure message below read
                // whatever text the pass names.
                FairyCharacterSheetPanel.LastWorstText = "";
                E(FairyCharacterSheetPanel.SelfTestSheetFit(out float content, out float bottom, out float excess,
                                                            out float resExcess, out int texts), "the sheet content is not up");
                Log("  worst text over its box " + excess.ToString("0.0") + " px: " + FairyCharacterSheetPanel.LastWorstText);
                // Stricter than the step-9 check: any sheet text more than 2 px past its box fails
                // here.
                E(excess <= 2f, "a sheet text runs " + excess + " px past its box: " + FairyCharacterSheetPanel.LastWorstText);
                E(resExcess <= 2f, "the Resistances text runs " + resExcess + " px below its card");
            }, 0.1f);

            // ============ the game's own hotkey strip stands down while our window is up ============
            yield return Step("uistep10: the hotkey hint strip stands down while the sheet is open", () =>
            {
                // The hint patch must want the strip hidden while the sheet is open.
                E(FefKeyHintsHide_Patch.ShouldHide(), "ShouldHide is false with the sheet open");
            }, 0.8f);
            yield return Step("uistep10: all hint objects of the game's strip are off with the sheet open", () =>
            {
                // Besides the gate, every hint object of the strip must actually be inactive.
                // count is logged for reference.
                bool off = FefKeyHintsHide_Patch.AllHintsOff(out int count);
                Log("  hint objects " + count + ", all off " + off);
                E(off, "a game hint object is still active under our window");
            }, 0.1f);
            yield return Step("uistep10: the strip is allowed again after the window closes", () =>
            {
                // Only closes. The check sits in the next step, so the strip's gate is read after
                // the close has taken effect.
                CloseAll();
            }, 1.2f);
            yield return Step("uistep10: ... and the strip's gate is open once every window is closed", () =>
            {
                Log("  active section " + (FefRibbon.Active ?? "none") + ", ribbon visible " + FefRibbon.Visible + ", modal " + FefImgui.ModalUp);
                // With every window closed the gate must report the strip allowed. The log above
                // shows the ribbon and modal state if it does not.
                E(!FefKeyHintsHide_Patch.ShouldHide(), "ShouldHide is still true with every window closed (active " + (FefRibbon.Active ?? "none") + ")");
            }, 0.1f);

            // ============ the Spells hint: help-text size, not orange ============
            string sheetSavedClass = null;
            // Wizard level 5 gives the Spells page rows and a hint. These hold the real values
            // until the next step puts them back.
            int sheetSavedLevel = 0;
            yield return Step("uistep10: the Spells page opens (a level 5 Wizard, so spell rows and the hint show)", () =>
            {
                CloseAll();
                sheetSavedClass = PlayerClass.Get(player); sheetSavedLevel = PlayerLevel.Level(player);
                PlayerClass.Set(player, "Wizard"); PlayerLevel.SetLevel(player, 5);
                FairyCharacterSheetPanel.OpenTab(2);
            }, 1.0f);
            yield return Step("uistep10: the Spells hint is at help-text size and not orange", () =>
            {
                var ok = FairyCharacterSheetPanel.SelfTestSpellHint(out float size, out Color c, out string text);
                // Restored before any check, so a failing check below cannot leave the character a
                // level 5 Wizard.
                if (sheetSavedClass != null) { PlayerClass.Set(player, sheetSavedClass); PlayerLevel.SetLevel(player, sheetSavedLevel); }
                E(ok, "no hint object is up on the Spells page");
                Log("  hint size " + size.ToString("0.0") + " colour " + c + " text " + text.Length + " chars");
                E(text.Length > 0, "the Spells hint is empty for a Wizard with spell rows");
                E(size >= 11.5f, "the Spells hint is drawn at " + size + " px");
                // The hint counts as not orange when its blue channel is above 0.5.
                E(c.b > 0.5f, "the Spells hint is still orange: " + c);
            }, 0.1f);

            // ============ the DM log is a band of its own ============
            yield return Step("uistep10: the DM page opens with an empty log", () =>
            {
                CloseAll();
                FefAdmin.ForceNotAdmin = false;
                FefDmWindow.SelfTestClearLog();
                FefDmWindow.Toggle();
                E(FefDmWindow.Visible, "the DM window did not open");
                FefDmWindow.OpenGroup("Campaign");
            }, 1.0f);
            yield return Step("uistep10: the log is a band of its own under the scroll area", () =>
            {
                // The entries, as the log labels them, are: the scroll columns' bottom, the log
                // heading's top and bottom, and the empty text's top and bottom.
                float[] band = FefDmWindow.LogBand;
                Log("  columns bottom " + band[0].ToString("0") + ", log heading " + band[1].ToString("0") + ".." + band[2].ToString("0")
                    + ", empty text " + band[3].ToString("0") + ".." + band[4].ToString("0"));
                // A heading bottom of 0 or less means the heading was never measured.
                E(band[2] > 0f, "the log heading was not measured");
                // The heading must start at or below the scroll area's bottom, within half a
                // pixel, so the log does not overlap the columns.
                E(band[1] >= band[0] - 0.5f, "the log heading (" + band[1] + ") starts above the scroll area's bottom (" + band[0] + ")");
                E(band[3] >= band[2] - 0.5f, "the empty-log text (" + band[3] + ") is not below the heading (" + band[2] + ")");
                // Closes the DM window before the level-up section.
                FefDmWindow.Toggle();
            }, 0.3f);

            // ============ the level-up ASI panel: the action row fits ============
            string asiSavedClass = null;
            // Saved before the character is forced to Fighter 16, so cleanup can restore it.
            int asiSavedLevel = 0;
            yield return Step("uistep10: the level-up panel on an Ability Score Improvement level opens", () =>
            {
                CloseAll();
                asiSavedClass = PlayerClass.Get(player); asiSavedLevel = PlayerLevel.Level(player);
                // Fighter at level 16, shown as a 15 to 16 level-up, so the panel opens on an ASI
                // level.
                PlayerClass.Set(player, "Fighter"); PlayerLevel.SetLevel(player, 16);
                FefLevelUp.Show(player, 15, 16);
                E(FefLevelUp.IsOpen, "the panel did not open");
            }, 0.8f);
            yield return Step("uistep10: the ASI panel's action row is inside the window", () =>
            {
                Log("  asi " + FefLevelUp.IsAsi + ", rect " + FefLevelUp.LastRect + ", action row bottom "
                    + FefLevelUp.ActionRowBottom.ToString("0") + " of window " + FefLevelUp.WindowH.ToString("0"));
                // Fails early if the panel was not an ASI level, because the fit check below would
                // then not test the ASI layout.
                E(FefLevelUp.IsAsi, "the panel is not an ASI level (the character has no unspent feat pick), the ASI block was not exercised");
                E(Time.frameCount - FefLevelUp.ActionRowFrame < 30, "the action row is not drawn");
                // The action row's bottom may exceed the window height by at most half a pixel.
                E(FefLevelUp.ActionRowBottom <= FefLevelUp.WindowH + 0.5f,
                  "the action row's bottom (" + FefLevelUp.ActionRowBottom + ") is below the window (" + FefLevelUp.WindowH + ")");
                FefLevelUp.CloseIfOpen();
            }, 0.2f);

            // ============ cleanup ============
            yield return Step("uistep10: cleanup (the character's class and level are put back)", () =>
            {
                CloseAll();
                // Restores only when the level-up step recorded a class.
                if (asiSavedClass != null) { PlayerClass.Set(player, asiSavedClass); PlayerLevel.SetLevel(player, asiSavedLevel); }
            }, 0.1f);
        }
    }
}
