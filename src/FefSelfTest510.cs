/*
 * Checks when HUD pieces are drawn and where windows sit on screen, for no window, a ribbon
 * window, the inventory and the Bag of Holding. The first step tests the rule
 * FefImgui.HudPieceDrawn directly. Then a level 5 Fighter is set up and Settings, the inventory
 * and the bag are opened one after another. Each stage reads the live draw flags and rects from
 * FefCompactHud, FefHotbarHud, FefXpBar, FefImgui and FefInventoryUi. The original class and level
 * are kept in static fields between the setup step and the restore step, and the steps depend on
 * running in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // FEF_BAG_DOCKING_V1 - the self-test. HUD pieces hide while anything is
    // up and the ability row stays with the inventory, the standard window
    // is taller, the Sort row is clear of the HUD, the bag panel docks under
    // the inventory grid, and a class without Eitr has no third bar.
    public static class FefSelfTest510
    {
        /// <summary>
        /// Static so the setup step's delegate can store them and the final step's delegate can
        /// read them; null or 0 means there is nothing to restore.
        /// </summary>
        static string cls0; static int lvl0;

        [FefScope("uihud", "v510", Doc = "HUD pieces hide behind ribbon windows and the inventory (only the ability row stays there), taller standard window rect, Sort row clear of the HUD, bag docks under the grid, no third bar without Eitr, no cut hotbar captions")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("uihud: the rule per piece (pure)", delegate()
            {
                // From the messages, the second argument is "a window is up" and the third is "the
                // inventory is up". With nothing up every piece draws, under a window none draws,
                // and with the inventory up only "abilities" draws.
                foreach (string piece in new string[] { "frame", "items", "line", "xp", "abilities" })
                {
                    E(FefImgui.HudPieceDrawn(piece, false, false), piece + " must draw with nothing up");
                    E(!FefImgui.HudPieceDrawn(piece, true, false), piece + " must hide under a window");
                    E(piece == "abilities" ? FefImgui.HudPieceDrawn(piece, true, true) : !FefImgui.HudPieceDrawn(piece, true, true),
                        piece + " rule with the inventory up");
                }
            }, 0f);

            yield return Step("uihud: setup, a caster with an Eitr-less class, nothing open", delegate()
            {
                cls0 = PlayerClass.Get(player);
                lvl0 = PlayerLevel.Level(player);
                // A Fighter is used because the next step expects no Eitr pool and no third bar.
                PlayerClass.Set(player, "Fighter");
                PlayerLevel.SetLevel(player, 5);
                FefRibbon.CloseExcept(null);
                FairyBagOfHolding.Close();
            }, 2.0f);

            yield return Step("uihud: nothing open - the HUD pieces are drawn, no third bar for a Fighter", delegate()
            {
                E(!FefImgui.HudHidden, "HudHidden with nothing open");
                E(FefCompactHud.Drawing, "the HP / stamina frame isn't drawn");
                E(FefHotbarHud.UiBarVisible, "the hotbar isn't drawn");
                // The item row and the XP line are only required when their features are switched
                // on.
                if (FefHotbar.ItemRowOn) { E(FefHotbarHud.ItemRowVisible, "the item row isn't drawn"); }
                if (FefXpBar.Show != null && FefXpBar.Show.Value && FefXp.On) { E(FefXpBar.Drawn, "the XP line isn't drawn"); }
                Log("  drawn: frame " + FefCompactHud.Drawing + ", hotbar " + FefHotbarHud.UiBarVisible
                    + ", items " + FefHotbarHud.ItemRowVisible + ", line " + FefHotbarHud.LineDrawn + ", xp " + FefXpBar.Drawn);
                // Anything above 0.5 counts as an Eitr pool.
                E(player.GetMaxEitr() <= 0.5f, "a Fighter has an Eitr pool (" + player.GetMaxEitr() + ")");
                // The third bar counts as absent when its rect is less than 1 px wide.
                E(FefCompactHud.BarRects[2].width < 1f, "a third bar shows for a class with no Eitr");
                // Only in the "food" placement with three slots: the frame's bottom may reach at
                // most the second slot's bottom plus FramePadY plus 3 px. For example, a slot
                // bottom of 500 with padding 6 allows a frame bottom up to 509.
                if (FefCompactHud.Placement == "food" && FefCompactHud.SlotCount == 3)
                {
                    Rect frame = FefCompactHud.LastRect;
                    Rect s2 = FefCompactHud.SlotRects[1];
                    E(frame.yMax <= s2.yMax + FefCompactHud.FramePadY + 3f,
                        "the frame still has a third row: bottom " + frame.yMax.ToString("0") + ", slot 2 bottom " + s2.yMax.ToString("0"));
                }
            }, 0f);

            yield return Step("uihud: hotbar cells - whole captions only, unavailable cells empty", delegate()
            {
                int captioned = 0, iconOnly = 0, emptyCells = 0;
                // For the ten ability cells, a non-null caption must equal the full name. A null
                // caption with a name counts as icon only, and both null count as empty. The three
                // counts are only logged.
                for (int i = 0; i < 10; i++)
                {
                    string cap = FefHotbarHud.AbilityCaption(i);
                    string full = FefHotbarHud.AbilityFullName(i);
                    if (cap != null) { captioned++; E(cap == full, "ability slot " + (i + 1) + " shows a cut caption '" + cap + "' (full '" + full + "')"); }
                    else if (full != null) { iconOnly++; }
                    else { emptyCells++; }
                }
                Log("  ability cells: " + captioned + " with a whole caption, " + iconOnly + " icon only (name on hover), " + emptyCells + " empty");
            }, 0f);

            yield return Step("uihud: open Settings", delegate() { FefRibbon.Go("settings"); }, 1.2f);

            yield return Step("uihud: a ribbon window up - no HUD piece is drawn, the window is taller", delegate()
            {
                E(FefRibbon.Visible && FefImgui.HudHidden, "Settings up but HudHidden is " + FefImgui.HudHidden);
                E(!FefCompactHud.Drawing, "the HP frame is drawn under a window");
                E(!FefHotbarHud.UiBarVisible, "the hotbar is drawn under a window");
                E(!FefHotbarHud.ItemRowVisible, "the item row is drawn under a window");
                E(!FefHotbarHud.LineDrawn, "the spell slot line is drawn under a window");
                E(!FefHotbarHud.EditRowDrawn, "the ability row is drawn under a window");
                E(!FefXpBar.Drawn, "the XP line is drawn under a window");
                float sw = FefImgui.W, sh = FefImgui.H;
                // The old height is the screen height less 76 at the top and 150 below, but at
                // least 360. At 1080 high that is 854, so the new rect must be at least 944 tall
                // and end by 1050. Screens under 600 high skip the height check.
                Rect standard = FefImgui.StandardRect(sw, sh, 76f, 44f);
                float oldH = Mathf.Max(360f, sh - 76f - 150f);
                Log("  standard rect " + standard.height.ToString("0") + " tall (was " + oldH.ToString("0") + ") at " + sw.ToString("0") + "x" + sh.ToString("0"));
                E(standard.height >= oldH + 90f || sh < 600f, "the standard rect is not taller: " + standard.height + " vs " + oldH);
                E(standard.yMax <= sh - 30f, "the standard rect runs into the key-hint line: bottom " + standard.yMax + " of " + sh);
                // CodexPixels is in pixels, so it is divided by Scale to compare it in the same
                // units as StandardRect.
                Rect hosted = FefRibbon.CodexPixels();
                float sc = FefImgui.Scale;
                Log("  hosted window " + (hosted.height / sc).ToString("0") + " tall (units)");
                E(hosted.height / sc >= oldH + 90f || sh < 600f, "the hosted window is not taller: " + (hosted.height / sc) + " vs " + oldH);
                E(hosted.yMax / sc <= sh - 30f, "the hosted window runs into the key-hint line");
            }, 0f);

            yield return Step("uihud: open the inventory", delegate() { FefRibbon.Go("inventory"); }, 1.5f);

            yield return Step("uihud: inventory up - only the ability row stays, Sort row clear of every HUD rect", delegate()
            {
                E(FefImgui.HudHidden, "inventory up but HudHidden is false");
                E(!FefCompactHud.Drawing, "the HP frame is drawn over the inventory");
                E(!FefHotbarHud.ItemRowVisible, "the item row is drawn over the inventory's Sort row");
                E(!FefHotbarHud.LineDrawn, "the spell slot line is drawn over the inventory");
                E(!FefXpBar.Drawn, "the XP line is drawn over the inventory");
                E(!FefHotbarHud.UiBarVisible, "the hotbar's UI-object bar is up over the inventory");
                // The ability row is only expected when the hotbar feature is on.
                if (FefHotbar.On) { E(FefHotbarHud.EditRowDrawn, "the ability row (the edit row) isn't drawn under the inventory"); }
                Rect footer;
                E(FefInventoryUi.FooterRowPx(out footer), "no inventory footer row");
                List<Rect> used = new List<Rect>();
                // A passing run has already failed here if the frame or item row were drawn, so in
                // practice only the ability rects reach the list. The other branches still cover
                // every HUD rect.
                if (FefCompactHud.Drawing) { used.Add(FefCompactHud.LastRect); }
                if (FefHotbarHud.ItemRowVisible) { used.AddRange(FefHotbarHud.ItemRowRects); }
                if (FefHotbarHud.EditRowDrawn) { used.AddRange(FefHotbarHud.AbilityRects); }
                Log("  footer row " + footer + "; HUD rects in play: " + used.Count);
                foreach (Rect r in used)
                {
                    // Rect.Overlaps counts shared area, so a HUD rect that only touches the
                    // footer's edge still passes.
                    E(!footer.Overlaps(r), "the Sort / Stash / trash / coins row " + footer + " is covered by a HUD rect " + r);
                }
            }, 0f);

            yield return Step("uihud: open the Bag of Holding", delegate() { FairyBagOfHolding.Open(); }, 1.5f);

            yield return Step("uihud: the bag docks under the grid, never on the grid or the character panel", delegate()
            {
                E(FairyBagOfHolding.IsOpen, "the bag didn't open");
                // No embed rect means the bag is drawn as its own window instead of docked.
                Rect? dock = FairyBagOfHoldingGui.EmbedScreenRect;
                E(dock.HasValue, "the bag isn't docked (no embed rect): it is a standalone window over the grid");
                Rect grid, panel;
                E(FefInventoryUi.GridAndPanelPx(out grid, out panel), "no inventory panel");
                Rect d = dock.GetValueOrDefault();
                Log("  dock " + d + ", grid " + grid + ", character panel " + panel);
                E(!d.Overlaps(grid), "the bag dock " + d + " overlaps the inventory grid " + grid);
                E(!d.Overlaps(panel), "the bag dock " + d + " overlaps the character panel " + panel);
                // 1 px of slack is allowed: with the grid's bottom at 700, the dock may start at
                // 699.
                E(d.yMin >= grid.yMax - 1f, "the bag dock starts above the grid's bottom (" + d.yMin + " < " + grid.yMax + ")");
            }, 0f);

            yield return Step("uihud: close everything, restore the class", delegate()
            {
                FairyBagOfHolding.Close();
                FefRibbon.CloseExcept(null);
                // Guarded so an unread class or level is not written back.
                if (!string.IsNullOrEmpty(cls0)) { PlayerClass.Set(player, cls0); }
                if (lvl0 > 0) { PlayerLevel.SetLevel(player, lvl0); }
            }, 1.0f);
        }

        static void E(bool ok, string what)
        {
            if (!ok) { throw new Exception(what); }
        }
    }
}
