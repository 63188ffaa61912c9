/*
 * Checks the on-screen UI layout: the ribbon and its sections, the compact HUD bars, the two-row
 * action-bar grid and the Hero Codex sheet. Run hands the caller the objects that Steps yields,
 * and Steps yields one Step call per check, each with its delay, plus the frame waits of the
 * screenshot helper. It remembers the HUD's hidden flag, closes every section and shows the HUD,
 * then tests the empty screen. It then opens each shown section in turn, opens the inventory over
 * the journal, closes everything and restores the flag. Each check throws through E with a
 * readable message, and PNG screenshots land under Dir.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.9.5's checks: the ribbon, the Hero Codex, the compact HUD, the action-bar grid.
    /// No save edits, everything closed again by the end.
    /// </summary>
    public static class FefSelfTest195
    {
        /// <summary>
        /// A false condition throws an Exception carrying the given text; how the throw is reported
        /// is left to the Step delegate running the lambda.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Recomputed on every read; Steps creates the folder first, so each later Shot call has
        /// somewhere to write.
        /// </summary>
        private static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "mmoui");

        /// <summary>
        /// Passes every object from Steps through unchanged, so the caller gets a plain IEnumerator
        /// it can run as a Unity coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var _ in Steps(player, Step, Log)) yield return _;
        }

        /// <summary>
        /// Comma-joined ids of sections whose Open returns true, or an empty string when none are
        /// open; SafeB counts an Open that throws as closed.
        /// </summary>
        private static string OpenList()
            => string.Join(",", FefRibbon.Sections.Where(s => SafeB(s.Open)).Select(s => s.Id).ToArray());

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Made before any step runs, so the first Shot can write its file.
            Directory.CreateDirectory(Dir);
            // Taken before setup forces the HUD visible, so the restore step can put the player's
            // choice back; it is false when there is no Hud.
            bool hud0 = Hud.instance != null && Hud.instance.m_userHidden;

            // 1. Start with everything closed and the HUD shown.
            yield return Step("v195 setup", () =>
            {
                // A null Enabled setting counts as on.
                E(FefRibbon.Enabled == null || FefRibbon.Enabled.Value, "[UI] Ribbon is off");
                // The same call with null that the later "X closes everything" step uses to close
                // all sections.
                FefRibbon.CloseExcept(null);
                if (Hud.instance != null) Hud.instance.m_userHidden = false;
            }, 0.8f);

            // 2. Nothing open: no ribbon, the compact HUD instead, the item bar back in its own place.
            yield return Step("v195 nothing open, no ribbon; compact HUD", () =>
            {
                E(!FefRibbon.Visible, "the ribbon shows with nothing open (" + OpenList() + ")");
                E(FefCompactHud.Drawing, "the compact HUD isn't drawing");
                var h = Hud.instance;
                // Each vanilla health, stamina and Eitr root must be faded by its own CanvasGroup
                // to an alpha below 0.01; a missing root is skipped, but a root with no
                // CanvasGroup fails.
                foreach (var rt in new[] { h.m_healthBarRoot, h.m_staminaBar2Root, h.m_eitrBarRoot })
                {
                    if (rt == null) continue;
                    var cg = rt.GetComponent<CanvasGroup>();
                    E(cg != null && cg.alpha < 0.01f, rt.name + " still shows");
                }
                var bar = FefHotbarHud.BarRect;
                var r = FefCompactHud.LastRect;
                Log("  compact HUD at " + r + ", action bar " + bar + ", placement " + FefCompactHud.Placement
                    + (FefCompactHud.FallbackReason.Length > 0 ? " (" + FefCompactHud.FallbackReason + ")" : ""));
                // The overlap test runs only when the action bar has a real width, over 10 px.
                if (bar.width > 10f) E(!r.Overlaps(bar), "the bars overlap the action bar");
                // The bottom edge gets 1 px of slack; the top edge is not checked here.
                E(r.xMin >= 0 && r.xMax <= Screen.width && r.yMax <= Screen.height + 1, "the bars are off screen");

                // Three bar rows when the player has Eitr (max above 0.5), otherwise two, so a
                // player with no Eitr must show nothing in the third row.
                int rows = player.GetMaxEitr() > 0.5f ? 3 : 2;
                // All three rows are logged; SlotRects is only read when SlotCount is 3.
                for (int row = 0; row < 3; row++) Log("  row " + (row + 1) + ": food slot "
                    + (FefCompactHud.SlotCount == 3 ? FefCompactHud.SlotRects[row].ToString() : "-")
                    + ", bar " + FefCompactHud.BarRects[row]);
                // Three slots mean the vanilla food slots were found, and then the bars must sit
                // beside them.
                if (FefCompactHud.SlotCount == 3)
                {
                    E(FefCompactHud.Placement == "food", "the bars aren't beside the food slots (" + FefCompactHud.FallbackReason + ")");
                    for (int row = 0; row < 3; row++)
                    {
                        var slot = FefCompactHud.SlotRects[row];
                        var bg = FefCompactHud.BarRects[row];
                        E(!r.Overlaps(slot), "the frame covers food slot " + (row + 1));
                        // The frame's left edge may start at most 1 px left of the food slot's
                        // right edge.
                        E(r.xMin >= slot.xMax - 1, "the frame isn't right of the food column");
                        if (row < rows)
                        {
                            // Each bar's centre must be within 3 px of its slot's centre, and its
                            // height 72% of the slot's, plus or minus 3: a 60 px slot wants a bar
                            // 40 to 46 px tall.
                            E(Mathf.Abs(bg.center.y - slot.center.y) <= 3, "bar " + (row + 1) + " (centre " + bg.center.y.ToString("0") + ") isn't level with food slot " + (row + 1) + " (" + slot.center.y.ToString("0") + ")");
                            E(Mathf.Abs(bg.height - slot.height * 0.72f) <= 3, "bar " + (row + 1) + " is " + bg.height.ToString("0") + " px tall, the slot " + slot.height.ToString("0"));
                        }
                        else E(bg.width < 1, "a bar shows in the Eitr row with no Eitr");
                    }
                }
                else Log("  no vanilla food slots found (" + FefCompactHud.FallbackReason + "): bars beside the action bar");

                // The old stacking under the action bar is not back.
                var last = FefCompactHud.BarRects[rows - 1];
                // Row 2 or 3, whichever is the last used row, must hold a visible bar.
                E(last.height > 1, "no bar in row " + rows);
                bool onFood = FefCompactHud.Placement == "food";
                if (onFood)
                {
                    // The frame sits on the food column's own band; below it would be the meal pips.
                    var band = FefCompactHud.SlotRects[0];
                    var bandBottom = FefCompactHud.SlotRects[2];
                    float pad = FefCompactHud.FramePadY;
                    Log("  food band " + band.yMin.ToString("0") + ".." + bandBottom.yMax.ToString("0")
                        + ", frame " + r.yMin.ToString("0") + ".." + r.yMax.ToString("0")
                        + " (pad " + pad.ToString("0") + ")");
                    // The frame's top must be within 3 px of food slot 1's top less the pad, and
                    // its bottom within 3 px of slot 3's bottom plus the pad.
                    E(Mathf.Abs(r.yMin - (band.yMin - pad)) <= 3,
                      "the frame's top " + r.yMin.ToString("0") + " isn't on the food band's top " + band.yMin.ToString("0"));
                    E(Mathf.Abs(r.yMax - (bandBottom.yMax + pad)) <= 3,
                      "the frame's bottom " + r.yMax.ToString("0") + " isn't on the food band's bottom "
                      + bandBottom.yMax.ToString("0") + " (meal pips?)");
                }
                else
                    E(r.yMax - last.yMax <= 14f * FefImgui.Scale + 1, "something (meal pips?) still sits under the bars (" + (r.yMax - last.yMax).ToString("0") + " px)");

                // The action bar's own two-row block: one item row over the ability row, the rest vanilla.
                if (FefHotbar.ItemRowOn)
                {
                    // With the item row on, the vanilla HotkeyBar must exist and be drawn at an
                    // alpha below 0.01, and exactly 8 item and 10 ability slots must be laid out.
                    var vanilla = FefHotbarHud.VanillaBar;
                    E(vanilla != null, "no vanilla HotkeyBar found");
                    E(ShownAlpha(vanilla.transform) < 0.01f, "the vanilla item bar still shows (alpha " + ShownAlpha(vanilla.transform).ToString("0.00") + ")");
                    E(FefHotbarHud.ItemRowVisible, "the item slots aren't showing");
                    var item = FefHotbarHud.ItemRowRects;
                    var abil = FefHotbarHud.AbilityRects;
                    E(item.Length == 8 && abil.Length == 10, "slots: " + item.Length + " items, " + abil.Length + " abilities");

                    // One grid: slot n of the top row sits over slot n of the bottom row, both in
                    // every column, both rows centred on the one action bar, and the whole block
                    // the BarRect the rest of this mod reads.
                    var cell = new Rect[18];
                    // ItemCell and AbilityCell place the 18 slots in an 18-cell grid: cells 0 to 8
                    // are the top row and 9 to 17 the bottom; a cell neither fills stays an empty
                    // Rect.
                    for (int i = 0; i < 8; i++) cell[FefHotbarHud.ItemCell(i)] = item[i];
                    for (int j = 0; j < 10; j++) cell[FefHotbarHud.AbilityCell(j)] = abil[j];
                    var sb = new System.Text.StringBuilder();
                    // "top:" goes before cell 0 and a new line with "bottom:" before cell 9.
                    for (int c = 0; c < 18; c++) sb.Append(c == 9 ? "\n    bottom: " : c == 0 ? "    top: " : " ")
                        .Append(cell[c].x.ToString("0") + "," + cell[c].y.ToString("0") + " " + cell[c].width.ToString("0"));
                    Log("  hotbar grid (items first: " + FefHotbar.ItemsFirst + ")\n" + sb);

                    // Cell 0 sets the slot size and the top row's y, and cell 9 sets the bottom
                    // row's y, for every later comparison.
                    float s = cell[0].width;
                    float top = cell[0].y, bot = cell[9].y;
                    // The bottom row must start at least one slot height below the top row.
                    E(bot >= top + s, "the second row isn't under the first");
                    for (int c = 0; c < 18; c++)
                    {
                        E(Mathf.Abs(cell[c].width - s) <= 0.5f && Mathf.Abs(cell[c].height - s) <= 0.5f, "slot in cell " + c + " isn't the same size (" + cell[c].width.ToString("0") + " vs " + s.ToString("0") + ")");
                        // Every cell must be within 0.5 px of the reference size and of its row's
                        // y.
                        E(Mathf.Abs(cell[c].y - (c < 9 ? top : bot)) <= 0.5f, "slot in cell " + c + " is off its row");
                        if (c >= 9)
                        {
                            // Each bottom cell must be within 1.5 px of the x of the top cell
                            // above it.
                            E(Mathf.Abs(cell[c].x - cell[c - 9].x) <= 1.5f,
                              "column " + (c - 9 + 1) + " isn't aligned (" + cell[c - 9].x.ToString("0") + " / " + cell[c].x.ToString("0") + ")");
                        }
                        // The first cell of each row is skipped; the rest must keep the step of
                        // cell 0 to cell 1. With cell 0 at 100 and cell 1 at 164, the step is 64,
                        // so cell 10 must be 64 px right of cell 9, plus or minus 1.5.
                        if (c % 9 > 0)
                            E(Mathf.Abs(cell[c].x - cell[c - 1].x - (cell[1].x - cell[0].x)) <= 1.5f, "cell " + c + " isn't evenly spaced");
                    }
                    // With items first, item i must map to cell i and sit in the top row.
                    if (FefHotbar.ItemsFirst)
                        for (int i = 0; i < 8; i++) E(FefHotbarHud.ItemCell(i) == i && Mathf.Abs(item[i].x - cell[i].x) < 0.5f && Mathf.Abs(item[i].y - top) < 0.5f, "item " + (i + 1) + " isn't in top-row slot " + (i + 1));

                    float gridTop = top, gridBottom = bot + s;
                    // BarRect must cover the grid, from cell 0's left to cell 8's right and from
                    // the top row to the bottom row's bottom, with 1 px slack.
                    E(bar.yMin <= gridTop + 1 && bar.yMax >= gridBottom - 1 && bar.xMin <= cell[0].x + 1 && bar.xMax >= cell[8].xMax - 1,
                      "BarRect " + bar + " doesn't cover the grid");

                    float gap = bot - (top + s);
                    Log("  row gap " + gap.ToString("0") + " px (slot " + s.ToString("0") + "), caption 1 " + FefHotbarHud.AbilityCaptionRect(0));
                    // The row gap may be at most 8% of a slot, rounded, plus 2: a 64 px slot
                    // allows 5 + 2 = 7 px.
                    E(gap <= Mathf.Round(s * 0.08f) + 2, "the gap between the rows is " + gap.ToString("0") + " px (names left in it?)");
                    for (int i = 0; i < 10; i++)
                    {
                        E(FefHotbarHud.AbilityNameShown(i), "ability slot " + (i + 1) + " shows no name");
                        var cap = FefHotbarHud.AbilityCaptionRect(i);
                        // Each ability's name caption must lie inside its own slot, with 0.5 px
                        // slack, so no names are left in the gap.
                        E(cap.xMin >= abil[i].xMin - 0.5f && cap.xMax <= abil[i].xMax + 0.5f && cap.yMin >= abil[i].yMin - 0.5f && cap.yMax <= abil[i].yMax + 0.5f,
                          "ability slot " + (i + 1) + "'s name " + cap + " isn't inside its slot " + abil[i]);
                    }

                    if (onFood)
                    {
                        var fitBand = FefHotbarHud.BandRect;
                        Log("  hotbar on the food band: " + FefHotbarHud.BandAligned
                            + (FefHotbarHud.BandClamped ? " (slot size clamped, centred)" : "")
                            + ", band " + fitBand + ", grid " + gridTop.ToString("0") + ".." + gridBottom.ToString("0"));
                        E(FefHotbarHud.BandAligned, "the hotbar isn't laid out on the food band");
                        // Unclamped, the grid's top and bottom must each be within 3 px of the
                        // food band's; when clamped, only its centre must be within 3 px of the
                        // band's centre.
                        if (!FefHotbarHud.BandClamped)
                        {
                            E(Mathf.Abs(gridTop - fitBand.yMin) <= 3, "the top row's top " + gridTop.ToString("0") + " isn't level with food slot 1's top " + fitBand.yMin.ToString("0"));
                            E(Mathf.Abs(gridBottom - fitBand.yMax) <= 3, "the bottom row's bottom " + gridBottom.ToString("0") + " isn't level with food slot 3's bottom " + fitBand.yMax.ToString("0"));
                        }
                        else E(Mathf.Abs((gridTop + gridBottom) * 0.5f - fitBand.center.y) <= 3, "the clamped hotbar isn't centred on the food band");
                    }
                }
                else Log("  [FEFHotbar] ItemRow (or the hotbar) is off: vanilla item bar left as it is");
            }, 0.1f);
            // Captures the HUD check as hud.png.
            foreach (var _ in Shot("hud")) yield return _;

            // The list is fixed here, before any section is opened; a section counts when it has
            // no Shown test or the test returns true.
            var sections = FefRibbon.Sections.Where(s => s.Shown == null || SafeB(s.Shown)).Select(s => s.Id).ToList();
            Log("  ribbon: " + FefRibbon.Describe());
            foreach (var id in sections)
            {
                var sid = id;
                yield return Step("v195 go " + sid, () => FefRibbon.Go(sid), 0.9f);
                yield return Step("v195 " + sid + " is up, alone", () =>
                {
                    E(FefRibbon.Visible, "no ribbon");
                    E(FefRibbon.Active == sid, "the ribbon says " + (FefRibbon.Active ?? "nothing") + " (open: " + OpenList() + ")");
                    var open = OpenList().Split(',').Where(s => s.Length > 0).ToList();
                    var sec = FefRibbon.Sections.First(x => x.Id == sid);
                    // Any other open section fails, except inventory when both it and the tested
                    // section belong to the inventory group.
                    var others = open.Where(o => o != sid
                        && !(sec.InvGroup && FefRibbon.Sections.First(x => x.Id == o).InvGroup && o == "inventory")).ToList();
                    E(others.Count == 0, "also open: " + string.Join(",", others.ToArray()));

                    // Sections outside the inventory group, other than dm, party and companions,
                    // must have closed the inventory.
                    if (!sec.InvGroup && sid != "dm" && sid != "party" && sid != "companions")
                        E(!InventoryGui.IsVisible(), "the inventory stayed up under " + sid);
                    // The inventory: the bags sit under the ribbon, not pushed far down.
                    if (sid == "inventory")
                    {
                        var wc = new Vector3[4];
                        InventoryGui.instance.m_player.GetWorldCorners(wc);
                        // Corner 1 is the grid's top-left, so the screen height minus its y is how
                        // far the bags start under the screen top; the ribbon is 36 px times the
                        // UI scale.
                        float topOfBags = Screen.height - wc[1].y, height = 36f * FefImgui.Scale;
                        Log("  bags: top " + topOfBags.ToString("0") + " px under the screen top (ribbon " + height.ToString("0")
                            + " px), bottom at " + (Screen.height - wc[0].y).ToString("0") + " of " + Screen.height);
                        E(topOfBags >= height, "the top of the bags hides under the ribbon");
                        // At scale 1 the bags' top must lie between 36 and 236 px from the screen
                        // top.
                        E(topOfBags <= height + 200f * FefImgui.Scale, "the bags were pushed far down (" + topOfBags.ToString("0") + " px)");
                    }
                    if (sid == "character" || sid == "spells" || sid == "feats")
                    {
                        E(FairyCharacterSheetPanel.InCodex, "the sheet isn't laid out for the ribbon");
                        E(FairyCharacterSheetPanel.FrameScreenRect(out var frame), "no sheet frame on screen");
                        var want = FefRibbon.CodexPixels();
                        Log("  sheet frame " + frame + ", Codex " + want + ", inventory pieces faded: " + FairyCharacterSheetPanel.InventoryPiecesHidden);
                        // Each edge of the sheet frame must be within 4 px of the Codex rect.
                        E(Mathf.Abs(frame.xMin - want.xMin) <= 4 && Mathf.Abs(frame.yMin - want.yMin) <= 4 && Mathf.Abs(frame.xMax - want.xMax) <= 4 && Mathf.Abs(frame.yMax - want.yMax) <= 4,
                            "the sheet " + frame + " isn't on the Hero Codex " + want);
                        // The vanilla grid under it must not show through.
                        float grid = ShownAlpha(InventoryGui.instance.m_player);
                        // Uses ShownAlpha, so a grid faded by any enabled CanvasGroup above it
                        // also passes.
                        E(grid < 0.01f, "the inventory grid shows behind the sheet (alpha " + grid.ToString("0.00") + ")");
                        if (InventoryGui.instance.m_crafting != null)
                            E(ShownAlpha(InventoryGui.instance.m_crafting) < 0.01f, "the crafting panel shows behind the sheet");
                        // Each entry describes one overlap in the sheet; an empty list passes.
                        var layout = FairyCharacterSheetPanel.LayoutProblems();
                        Log("  sheet layout (" + Screen.width + "x" + Screen.height + "): " + (layout.Count == 0 ? "clean" : string.Join("; ", layout.ToArray())));
                        E(layout.Count == 0, "the " + sid + " tab's layout overlaps: " + string.Join("; ", layout.ToArray()));
                    }
                    // The sections run in list order, so this catches fading left behind by an
                    // earlier sheet tab.
                    if (sid == "inventory" || sid == "crafting")
                    {
                        float grid = ShownAlpha(InventoryGui.instance.m_player);
                        E(grid > 0.99f, "the inventory grid stayed hidden after the sheet (alpha " + grid.ToString("0.00") + ")");
                        E(FairyCharacterSheetPanel.InventoryPiecesHidden == 0, "inventory pieces still faded");
                    }
                    if (!sec.InvGroup)
                    {
                        E(FefInventoryUi.HostRect(out var host), "no Hero Codex rect for hosted windows");
                        var codex = FefRibbon.CodexPixels();
                        // The hosted-window rect's origin must be within 1 px of the Codex's, and
                        // the Codex must start below the 36 px ribbon times the scale.
                        E(Mathf.Abs(host.x - codex.x) < 1f && Mathf.Abs(host.y - codex.y) < 1f, "hosted windows aren't in the Codex");
                        E(codex.yMin >= 36f * FefImgui.Scale, "the Codex is under the ribbon");
                    }
                }, 0.1f);
                // One screenshot per section, named after its id.
                foreach (var _ in Shot(sid)) yield return _;
            }

            // 3. Tab opens the inventory over the journal: the one opened becomes the one up.
            yield return Step("v195 journal up", () => FefRibbon.Go("journal"), 0.6f);
            // Opens the inventory directly while the journal is the active section.
            yield return Step("v195 Tab opens the inventory over it", () => InventoryGui.instance.Show(null, 1), 0.6f);
            yield return Step("v195 the journal closed", () =>
            {
                // Opening the inventory must have closed the journal and made inventory the active
                // section.
                E(!FairyAdventurersLog.IsOpen, "the journal stayed open (" + OpenList() + ")");
                E(FefRibbon.Active == "inventory", "the ribbon says " + FefRibbon.Active);
            }, 0.1f);

            // 4. X closes everything.
            yield return Step("v195 X closes everything", () => FefRibbon.CloseExcept(null), 0.8f);
            yield return Step("v195 all closed", () =>
            {
                // An empty OpenList means no section reports itself open.
                E(OpenList().Length == 0, "still open: " + OpenList());
                E(!FefRibbon.Visible, "the ribbon stayed");
            }, 0.1f);
            yield return Step("v195 restore", () =>
            {
                // Puts back the hidden flag saved before setup.
                if (Hud.instance != null) Hud.instance.m_userHidden = hud0;
                Log("  screenshots in " + Dir);
            }, 0.1f);
        }

        /// <summary>
        /// Any exception from the test counts as false.
        /// </summary>
        private static bool SafeB(Func<bool> f) { try { return f(); } catch { return false; } }

        /// <summary>
        /// The alpha an element ends up drawn at: alphas multiply down the tree, and a subtree
        /// that opted out of its parents' alpha is the top of the chain.
        /// </summary>
        private static float ShownAlpha(Transform t)
        {
            // A null or inactive element counts as fully hidden.
            if (t == null || !t.gameObject.activeInHierarchy) return 0f;
            float a = 1f;
            // Starts at the element itself and walks up. With groups at 0.5 on both parent and
            // child the result is 0.25; if the child ignores parent groups it is 0.5.
            for (Transform ancestor = t; ancestor != null; ancestor = ancestor.parent)
            {
                var cg = ancestor.GetComponent<CanvasGroup>();
                // Missing or disabled groups leave the alpha unchanged.
                if (cg == null || !cg.enabled) continue;
                a *= cg.alpha;
                if (cg.ignoreParentGroups) break;
            }
            return a;
        }

        private static IEnumerable<object> Shot(string name)
        {
            // The capture is taken only after the frame has finished rendering, so the image holds
            // the whole drawn UI.
            yield return new WaitForEndOfFrame();
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Dir, name + ".png"), tex.EncodeToPNG());
                // The texture is destroyed once its PNG is written.
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[v195] screenshot " + name + ": " + e.Message); }
        }
    }
}
