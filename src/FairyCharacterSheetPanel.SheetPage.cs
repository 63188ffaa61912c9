/*
 * Builds the character sheet as a masked, scrollable page and runs the spell list's skip button,
 * row checkboxes and paging. BuildSheetPage deletes the old page and lays out a header, then three
 * columns: ability cards with saves, stat tiles with stacked info cards, and skill rows. Below
 * them come feature cards in balanced columns and a spells block. It records what it built in
 * static fields and ends with SheetApplyScroll, which SheetScrollTick reuses to clamp the scroll
 * and place the scrollbar. The SelfTest methods read those fields and the live text objects, so
 * they only report after a build while the page is active. CollectVisibleSpells fills the
 * visible-spell and tier lists that BuildSpellPages groups into named pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Draws a 12-unit square rotated 45 degrees, so it shows as a diamond centred on (cx, cy).
        /// The filled colour is SheetAccent and the empty one is a faint tint.
        /// </summary>
        private static void SheetDot(Transform parent, float cx, float cy, float u, bool filled)
        {
            GameObject d = SheetObj("Dot", parent, cx - 6f, cy - 6f, 12f, 12f, u);
            Image im = d.AddComponent<Image>(); im.raycastTarget = false;
            im.color = filled ? SheetAccent : new Color(0.85f, 0.72f, 0.5f, 0.3f);
            d.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // The pivot is moved to the centre and the position is reset to the centre point,
            // whatever SheetObj set. This makes the 45-degree turn happen about (cx, cy) and not
            // about a corner.
            d.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);
            d.GetComponent<RectTransform>().anchoredPosition = new Vector2(cx * u, -cy * u);
        }
        /// <summary>
        /// Returns the card's height in units. Head text is always drawn, and a null or empty body
        /// is skipped. Example: a head 22 tall and a body 40 tall give h = 8 + 22 + 2 + 40 + 8 =
        /// 80.
        /// </summary>
        private static float SheetBlockCard(Transform parent, float x, float y, float w, string head, string body, float u, string name = "Card")
        {
            // The background is made first with a placeholder height of 40, so it sits behind the
            // texts added after it as siblings. It is resized at the end, once the real text
            // heights are known.
            Image bg = SheetPanel(name, parent, x, y, w, 40f, u, SheetPanelCol, true);
            float py = y + 8f;
            py += SheetText("Head", parent, head, x + 12f, py, w - 24f, 19, SheetAccent, u, TextAlignmentOptions.TopLeft, -1f) + 2f;
            if (!string.IsNullOrEmpty(body)) py += SheetText("Body", parent, body, x + 12f, py, w - 24f, 17, new Color(0.95f, 0.82f, 0.6f, 1f), u, TextAlignmentOptions.TopLeft, -1f);
            float h = py - y + 8f;
            bg.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(w * u, h * u);
            return h;
        }
        private static float SheetHeading(Transform parent, string text, float x, float y, float w, float u)
        {
            return SheetText("Heading", parent, text, x, y, w, 22, SheetAccent, u, TextAlignmentOptions.TopLeft, -1f);
        }
        /// <summary>
        /// contentWUnits and contentHUnits are pixel sizes and u is pixels per unit; all layout
        /// below works in units. Example: a panel 1200 units wide gives C = 1200 - 36 = 1164. The
        /// viewport is then 1176 wide: content width C plus the scrollbar at C + 2, which is 8
        /// wide.
        /// </summary>
        private static void BuildSheetPage(SheetData d, float contentWUnits, float contentHUnits, float u)
        {
            RectTransform page = s_sheetPage.transform as RectTransform;
            // Children are destroyed immediately, last to first, so the indices stay valid while
            // childCount shrinks. The old objects are gone before new ones with the same names are
            // created.
            for (int i = page.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(page.GetChild(i).gameObject);
            // Resets the built-item records that SelfTestSheet reports. They are refilled only by
            // the non-NotChosen branch.
            s_sheetAbilBuilt.Clear(); s_sheetTilesBuilt.Clear(); s_sheetSkillRows = 0;
            float panelW = contentWUnits / u, panelH = contentHUnits / u;
            float C = panelW - 20f - 12f - 4f;
            GameObject vp = SheetObj("Viewport", page, 10f, 10f, C + 12f, panelH - 20f, u);
            vp.AddComponent<RectMask2D>();
            s_sheetViewport = vp.transform as RectTransform;
            // The content height of 100 is a placeholder. It is replaced from s_sheetContentH once
            // layout finishes.
            GameObject cont = SheetObj("Content", vp.transform, 0f, 0f, C, 100f, u);
            s_sheetContent = cont.transform as RectTransform;
            Transform ct = cont.transform;
            float Y;
            // When NotChosen is set, the page shows only that message, with no columns or
            // scrolling content.
            if (d.NotChosen != null)
            {
                Y = SheetText("NotChosen", ct, d.NotChosen, 8f, 8f, C - 16f, 19, SheetBig, u, TextAlignmentOptions.TopLeft, -1f) + 16f;
            }
            else
            {
                float Y0 = 4f;
                Y0 += SheetText("Header", ct, d.Header, 4f, Y0, C - 8f, 19, SheetBig, u, TextAlignmentOptions.TopLeft, -1f) + 10f;
                // Columns: the left one is 232 wide at x 0, the middle one starts at 248, and the
                // right one is 352 wide against the right edge. Example with C = 1164: midW =
                // max(300, 548) = 548, so the middle ends at 796 and the right column starts at
                // 812, leaving a 16-unit gap on each side. The 300 minimum lets narrow pages
                // overlap the columns.
                const float colW = 232f, rightW = 352f;
                float midW = Mathf.Max(300f, C - colW - rightW - 32f);
                float rightX = C - rightW;
                float midX = colW + 16f;
                const float carW = 112f, carH = 124f, carGap = 8f;
                float carY = Y0;
                // Ability cards fill two columns of 112 plus an 8 gap, which is exactly colW.
                // Index i goes to column i % 2 and row i / 2.
                for (int i = 0; i < d.Abil.Count; i++)
                {
                    float cx = (i % 2) * (carW + carGap);
                    float cy = carY + (i / 2) * carH;
                    // Each ability entry holds the label, score, modifier and an optional race
                    // note, in that order. An empty race note skips its line.
                    string[] a = d.Abil[i];
                    GameObject car = SheetObj("Abil_" + a[0], ct, cx, cy, carW, carH - 8f, u);
                    SheetPanel("Bg", car.transform, 0f, 0f, carW, carH - 8f, u, SheetPanelCol, true);
                    SheetText("Label", car.transform, a[0], 0f, 6f, carW, 17, SheetMuted, u, TextAlignmentOptions.Top, 24f);
                    SheetText("Score", car.transform, a[1], 0f, 28f, carW, 34, SheetBig, u, TextAlignmentOptions.Top, 42f);
                    SheetText("Mod", car.transform, a[2], 0f, 70f, carW, 19, SheetAccent, u, TextAlignmentOptions.Top, 26f);
                    if (a[3].Length > 0) SheetText("Race", car.transform, a[3], 0f, 92f, carW, 17, SheetMuted, u, TextAlignmentOptions.Top, 22f);
                    s_sheetAbilBuilt.Add(a);
                }
                // The proficiency box is placed after exactly three card rows, which is room for
                // six abilities.
                float pbY = Y0 + 3 * carH;
                SheetPanel("ProfBg", ct, 0f, pbY, 232f, 52f, u, SheetPanelCol, true);
                SheetText("ProfLabel", ct, FefLoc.L("Proficiency bonus"), 12f, pbY + 15f, 140f, 17, SheetMuted, u, TextAlignmentOptions.TopLeft, 24f);
                SheetText("ProfValue", ct, d.Prof, 232f - 80f, pbY + 6f, 68f, 34, SheetBig, u, TextAlignmentOptions.TopRight, 42f);
                pbY += 60f;
                pbY += SheetHeading(ct, FefLoc.L("Saving throws"), 4f, pbY, colW, u) + 4f;
                foreach (string[] sv in d.Saves)
                {
                    // Each save entry holds the name, the value and a flag; "1" draws a filled
                    // dot.
                    SheetDot(ct, 12f, pbY + 13f, u, sv[2] == "1");
                    SheetText("Save", ct, sv[0], 28f, pbY, colW - 90f, 17, SheetBig, u, TextAlignmentOptions.TopLeft, 26f);
                    SheetText("SaveVal", ct, sv[1], colW - 58f, pbY, 52f, 19, SheetAccent, u, TextAlignmentOptions.TopRight, 26f);
                    pbY += 26f;
                }
                const float TH = 112f, TG = 8f;
                float leftY = pbY;
                // Three tiles per row share midW, with two gaps between them. Example: midW 548
                // gives tw = (548 - 16) / 3 ≈ 177.3.
                float tw = (midW - 2 * TG) / 3f;
                float tileY = Y0;
                for (int i = 0; i < d.Tiles.Count; i++)
                {
                    string[] t = d.Tiles[i];
                    float tx = midX + (i % 3) * (tw + TG);
                    float ty = Y0 + (i / 3) * TH;
                    GameObject tile = SheetObj("Tile_" + t[0], ct, tx, ty, tw, TH - TG, u);
                    SheetPanel("Bg", tile.transform, 0f, 0f, tw, TH - TG, u, SheetPanelCol, true);
                    SheetText("Label", tile.transform, t[0], 4f, 6f, tw - 8f, 17, SheetMuted, u, TextAlignmentOptions.Top, 24f);
                    SheetText("Value", tile.transform, t[1], 4f, SpellRowSpacing, tw - 8f, 34, SheetBig, u, TextAlignmentOptions.Top, 42f);
                    if (t[2].Length > 0)
                    {
                        // Sub-text longer than 24 characters starts at 64 with a 40-tall box
                        // instead of at 74 with a 26-tall box. This keeps it inside the tile's
                        // 104-unit panel.
                        bool longer = t[2].Length > 24;
                        SheetText("Sub", tile.transform, t[2], 4f, longer ? 64f : 74f, tw - 8f, 17, SheetMuted, u, TextAlignmentOptions.Top, longer ? 40f : 26f);
                    }
                    s_sheetTilesBuilt.Add(t);
                    // tileY ends as the bottom of the last tile's row. With no tiles it falls back
                    // to Y0.
                    tileY = ty + TH;
                }
                if (d.Tiles.Count == 0) tileY = Y0;
                float midY = tileY + 4f;
                if (d.Slots.Length > 0) midY += SheetBlockCard(ct, midX, midY, midW, d.SlotsHead, d.Slots, u, "SlotsCard") + 8f;
                if (d.Resources.Length > 0) midY += SheetBlockCard(ct, midX, midY, midW, FefLoc.L("Class resources"), d.Resources, u, "ResCard") + 8f;
                // The resistances card is always drawn. The other middle cards appear only when
                // their text is non-empty.
                midY += SheetBlockCard(ct, midX, midY, midW, FefLoc.L("Resistances"), d.Resist, u, "ResistCard") + 8f;
                if (d.Alignment.Length > 0) midY += SheetBlockCard(ct, midX, midY, midW, FefLoc.L("Alignment"), d.Alignment, u, "AlignCard") + 8f;
                float rightY = midY;
                float sy = Y0;
                sy += SheetHeading(ct, FefLoc.L("Skills"), rightX + 4f, sy, rightW, u) + 2f;
                if (d.SkillsNote.Length > 0) sy += SheetText("SkillsNote", ct, d.SkillsNote, rightX + 4f, sy, rightW - 8f, 17, SheetMuted, u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                int skillRow = 0;
                foreach (string[] sk in d.Skills)
                {
                    // Each skill entry holds the name, bonus, a tag shown in parentheses and a
                    // state. Even rows get a dark stripe.
                    GameObject r = SheetObj("Skill_" + sk[0], ct, rightX, sy, rightW, 26f, u);
                    if ((skillRow % 2) == 0)
                        SheetPanel("Stripe", r.transform, 0f, 0f, rightW, 26f, u, new Color(0f, 0f, 0f, 0.18f), false);
                    // The state must be an integer string, or int.Parse throws and the build
                    // stops. A state of 1 or more fills the first dot, and a state of 2 adds a
                    // second filled dot.
                    int state = int.Parse(sk[3]);
                    SheetDot(r.transform, 12f, 13f, u, state >= 1);
                    if (state == 2) SheetDot(r.transform, 28f, 13f, u, true);
                    SheetText("Name", r.transform, sk[0] + "  (" + sk[2] + ")", 42f, 0f, rightW - 100f, 17, SheetBig, u, TextAlignmentOptions.TopLeft, 26f);
                    SheetText("Bonus", r.transform, sk[1], rightW - 58f, 0f, 52f, 19, SheetAccent, u, TextAlignmentOptions.TopRight, 26f);
                    s_sheetSkillRows++;
                    skillRow++;
                    sy += 26f;
                }
                sy += 8f;
                sy += SheetBlockCard(ct, rightX, sy, rightW, d.Passive, null, u, "PassiveCard") + 8f;
                sy += SheetBlockCard(ct, rightX, sy, rightW, d.Languages, d.Tools, u, "LangCard") + 8f;
                float rightEndY = sy;
                // The next section starts 14 units below the tallest of the three columns.
                Y = Mathf.Max(leftY, Mathf.Max(midY, rightEndY)) + 14f;
                if (d.Cards.Count > 0)
                {
                    Y += SheetHeading(ct, FefLoc.L("Features and feats"), 4f, Y, C, u) + 6f;
                    // Feature cards use three columns when C is at least 1000, otherwise two. Each
                    // card goes to the currently shortest column, with ties going to the leftmost.
                    // Example with C = 1164: cwf = (1164 - 20) / 3 ≈ 381.3.
                    int cols = C >= 1000f ? 3 : 2;
                    float cwf = (C - (cols - 1) * 10f) / cols;
                    float[] cy = new float[cols];
                    for (int ci = 0; ci < cols; ci++) cy[ci] = Y;
                    foreach (string[] c in d.Cards)
                    {
                        int ci = 0;
                        for (int k = 1; k < cols; k++) if (cy[k] < cy[ci]) ci = k;
                        float ch = SheetBlockCard(ct, ci * (cwf + 10f), cy[ci], cwf, c[0], c[1], u, "FeatureCard");
                        cy[ci] += ch + 10f;
                    }
                    // Continues below the tallest column.
                    Y = cy.Max() + 4f;
                }
                if (d.Spells.Length > 0)
                {
                    Y += SheetHeading(ct, FefLoc.L("Spells known"), 4f, Y, C, u) + 6f;
                    Y += SheetBlockCard(ct, 0, Y, C, "", d.Spells, u, "SpellsCard") + 8f;
                }
            }
            // The content height is stored in units, then applied in pixels. SheetApplyScroll
            // clamps against this stored height.
            s_sheetContentH = Y + 8f;
            s_sheetContent.sizeDelta = new Vector2(C * u, s_sheetContentH * u);
            // The scrollbar track lives inside the viewport, just right of the content, at full
            // viewport height. The 40-unit handle is resized by SheetApplyScroll.
            GameObject bar = SheetObj("Bar", vp.transform, C + 2f, 0f, 8f, panelH - 20f, u);
            s_sheetBar = bar.transform as RectTransform;
            Image bi = bar.AddComponent<Image>();
            bi.color = new Color(0f, 0f, 0f, 0.35f); bi.raycastTarget = false;
            GameObject handle = SheetObj("Handle", bar.transform, 0f, 0f, 8f, 40f, u);
            s_sheetBarHandle = handle.transform as RectTransform;
            Image hi = handle.AddComponent<Image>();
            hi.color = SheetAccent; hi.raycastTarget = false;
            SheetApplyScroll();
        }
        /// <summary>
        /// Clamps the scroll to [0, content height - view height] and moves the content up by that
        /// many units. viewH turns pixels back into units with s_sheetU, so s_sheetU must match the
        /// u the page was built with. Example: content 1500 and view 900 give max 600, so a scroll
        /// of 700 becomes 600.
        /// </summary>
        private static void SheetApplyScroll()
        {
            if (s_sheetContent == null || s_sheetViewport == null) return;
            float u = s_sheetU;
            float viewH = s_sheetViewport.sizeDelta.y / u;
            float max = Mathf.Max(0f, s_sheetContentH - viewH);
            s_sheetScroll = Mathf.Clamp(s_sheetScroll, 0f, max);
            s_sheetContent.anchoredPosition = new Vector2(0f, s_sheetScroll * u);
            if (s_sheetBar != null)
            {
                // The bar is hidden unless there is more than half a unit to scroll.
                s_sheetBar.gameObject.SetActive(max > 0.5f);
                if (max > 0.5f && s_sheetBarHandle != null)
                {
                    float barH = s_sheetBar.sizeDelta.y;
                    // The handle height is the track height scaled by the visible fraction, with a
                    // floor of 30 units; it moves down in proportion to scroll / max. Example (u =
                    // 1): track 900, view 900, content 1500 give h = 540. A scroll of 300 then
                    // places the handle at -(360 × 0.5) = -180.
                    float h = Mathf.Max(30f * u, barH * viewH / s_sheetContentH);
                    s_sheetBarHandle.sizeDelta = new Vector2(s_sheetBarHandle.sizeDelta.x, h);
                    s_sheetBarHandle.anchoredPosition = new Vector2(0f, -(barH - h) * (s_sheetScroll / max));
                }
            }
        }
        /// <summary>
        /// The wheel scrolls only while the pointer is over the viewport, 70 units per notch;
        /// wheel-up lowers the offset, toward the top. SheetApplyScroll runs even without input, so
        /// a changed content height is re-clamped.
        /// </summary>
        private static void SheetScrollTick()
        {
            if (s_sheetViewport == null) return;
            float dy = Input.mouseScrollDelta.y;
            if (Mathf.Abs(dy) > 0.01f)
            {
                Canvas cv = s_sheetViewport.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen-point test; other render
                // modes use the canvas's world camera.
                Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                if (RectTransformUtility.RectangleContainsScreenPoint(s_sheetViewport, Input.mousePosition, cam))
                    s_sheetScroll -= dy * 70f;
            }
            SheetApplyScroll();
        }
        /// <summary>
        /// The out values are filled before the activity check, so the built lists come back even
        /// when it returns false. minFont stays 999 if no text is found. Text sizes are scaled by
        /// the page's lossy scale and divided by FefImgui.Scale, and both factors are floored at
        /// 0.01 to avoid dividing by zero.
        /// </summary>
        public static bool SelfTestSheet(out List<string[]> abil, out List<string[]> tiles,
            out int skillRows, out float minFont, out bool scrolls, out int texts)
        {
            abil = new List<string[]>(s_sheetAbilBuilt);
            tiles = new List<string[]>(s_sheetTilesBuilt);
            skillRows = s_sheetSkillRows;
            minFont = 999f;
            scrolls = false;
            texts = 0;
            if (s_sheetPage == null || !s_sheetPage.activeInHierarchy) return false;
            float scale = Mathf.Max(0.01f, s_sheetPage.transform.lossyScale.x);
            foreach (TMP_Text t in s_sheetPage.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                texts++;
                minFont = Mathf.Min(minFont, t.fontSize * scale / Mathf.Max(0.01f, FefImgui.Scale));
            }
            scrolls = s_sheetBar != null && s_sheetBar.gameObject.activeSelf;
            return true;
        }
        /// <summary>
        /// Only sets the dirty flag; no rebuild happens here.
        /// </summary>
        public static void SelfTestSheetRebuild() { s_sheetDirty = true; }
        /// <summary>
        /// Measures every non-empty text in content space, flipping y so it grows downward;
        /// GetWorldCorners gives bottom-left then top-left first. over is the preferred height
        /// minus the box height. lowestPx is the deepest point reached by either. LastWorstText
        /// changes only when a text overflows more than all earlier ones, so it is left as is when
        /// nothing overflows.
        /// </summary>
        public static bool SelfTestSheetFit(out float contentPx, out float lowestPx,
            out float worstOverPx, out float resistOverPx, out int texts)
        {
            worstOverPx = resistOverPx = lowestPx = contentPx = 0f;
            texts = 0;
            if (s_sheetContent == null || !s_sheetContent.gameObject.activeInHierarchy) return false;
            contentPx = s_sheetContent.rect.height;
            Vector3[] c = new Vector3[4];
            foreach (TMP_Text t in s_sheetContent.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null || string.IsNullOrEmpty(t.text)) continue;
                texts++;
                RectTransform rt = t.rectTransform;
                rt.GetWorldCorners(c);
                float xBot = -s_sheetContent.InverseTransformPoint(c[0]).y;
                float xTop = -s_sheetContent.InverseTransformPoint(c[1]).y;
                float boxH = xBot - xTop;
                float needed = t.GetPreferredValues(t.text, rt.rect.width, 0f).y;
                float over = needed - rt.rect.height;
                lowestPx = Mathf.Max(lowestPx, xTop + Mathf.Max(needed, boxH));
                if (over > worstOverPx) LastWorstText = "\"" + t.text.Replace("\n", "|") + "\" box " + rt.rect.width.ToString("0") + "x" + rt.rect.height.ToString("0") + " need " + needed.ToString("0") + " top " + xTop.ToString("0") + " parent " + (rt.parent != null ? rt.parent.name : "");
                worstOverPx = Mathf.Max(worstOverPx, over);
            }
            // The loop bound keeps index i + 2 in range. The first child named ResistCard is
            // paired with the text object two siblings after it. resistOverPx is that text's top
            // plus its preferred height minus the card's bottom edge, so a positive value means
            // the text reaches past the card. The loop stops after the first match, and also
            // stops, leaving 0, if that sibling has no text.
            Transform col = s_sheetContent;
            for (int i = 0; i < col.childCount - 2; i++)
            {
                if (col.GetChild(i).name != "ResistCard") continue;
                RectTransform card = col.GetChild(i) as RectTransform;
                TMP_Text cardHead = col.GetChild(i + 2).GetComponent<TMP_Text>();
                if (cardHead == null) break;
                card.GetWorldCorners(c);
                float cardTop = -s_sheetContent.InverseTransformPoint(c[0]).y;
                RectTransform hr = cardHead.rectTransform;
                hr.GetWorldCorners(c);
                float hBot = -s_sheetContent.InverseTransformPoint(c[1]).y;
                float hNeeded = cardHead.GetPreferredValues(cardHead.text, hr.rect.width, 0f).y;
                resistOverPx = hBot + hNeeded - cardTop;
                break;
            }
            return true;
        }
        public static string SelfTestSheetHeader(Player p) { return CollectSheetData(p).Header; }
        /// <summary>
        /// Returns an empty string when the key does not parse as a FairyFeat. Enum.TryParse is
        /// case-sensitive here and also accepts numeric strings.
        /// </summary>
        public static string SelfTestFeatGroup(string key)
        {
            FairyFeat f;
            if (!Enum.TryParse(key, out f)) return "";
            return LdFeatGroup(f);
        }
        private static void BuildSkipButton(Transform parent, Transform buttonTemplate)
        {
            // Clicking flips the skipped flag of the selected spell for the local player, then
            // refreshes the spell UI. It does nothing when there is no player or no selected
            // spell.
            s_skipButton = AddPlainButton(parent, buttonTemplate, "SpellSkipRotation", "Skip in rotation",
                new Vector2(470f, -436f), new Vector2(170f, 34f),
                new UnityAction(() =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || !s_selectedSpell.HasValue) return;
                    FefFeedback2.SetSkipped(player, s_selectedSpell.Value, !FefFeedback2.Skipped(player, s_selectedSpell.Value));
                    RefreshSpellsUI(player);
                }));
            GameObject skipHost = s_skipButton != null ? s_skipButton.gameObject : null;
            FitTMPText(skipHost != null ? FindTMPText(skipHost, "Text") : null, 9f);
        }
        /// <summary>
        /// The button is shown only when the caller asks and both a selected spell and a player
        /// exist. SetActive is called only on a change. The label reflects the current skipped
        /// state.
        /// </summary>
        private static void RefreshSkipButton(Player player, bool show)
        {
            if (s_skipButton == null) return;
            show = show && s_selectedSpell.HasValue && player != null;
            if (s_skipButton.gameObject.activeSelf != show) s_skipButton.gameObject.SetActive(show);
            if (!show) return;
            bool skipped = FefFeedback2.Skipped(player, s_selectedSpell.Value);
            GameObject skipHost = s_skipButton != null ? s_skipButton.gameObject : null;
            SetTMPText(FindTMPText(skipHost, "Text"), FefLoc.L(skipped ? "Skipped in rotation (click to include)" : "Skip in rotation"));
        }
        public static string SkipButtonLabelForTest()
        {
            // Returns null when the button is missing or not active in the hierarchy.
            if (s_skipButton == null || !s_skipButton.gameObject.activeInHierarchy) return null;
            GameObject skipHost = s_skipButton != null ? s_skipButton.gameObject : null;
            return GetTMPTextForTest(FindTMPText(skipHost, "Text"));
        }
        /// <summary>
        /// Counts active spell-row buttons, how many of them show a CheckBox, and how many labels
        /// contain "[".
        /// </summary>
        public static void SelfTestSpellRows(out int rows, out int boxes, out int bracketed)
        {
            rows = boxes = bracketed = 0;
            foreach (Button b in s_spellRowButtons.Values)
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                rows++;
                Transform cb = b.transform.Find("CheckBox");
                if (cb != null && cb.gameObject.activeSelf) boxes++;
                TMP_Text t = FindTMPText(b.gameObject, "Text") as TMP_Text;
                if (t != null && t.text.Contains("[")) bracketed++;
            }
        }
        /// <summary>
        /// The CheckBox image is created on the first call for a row and reused afterwards. It is
        /// 22 units square, vertically centred and 8 units from the left. While it shows, the
        /// label's left offset is 34 (8 + 22 + 4) so the text clears it; when hidden the offset is
        /// 0.
        /// </summary>
        private static void SetSpellRowBox(Button rb, FefSpellPickTab.PickState st)
        {
            if (rb == null) return;
            Transform cb = rb.transform.Find("CheckBox");
            RawImage ri;
            if (cb == null)
            {
                GameObject go = new GameObject("CheckBox", typeof(RectTransform));
                go.transform.SetParent(rb.transform, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(22f, 22f);
                rt.anchoredPosition = new Vector2(8f, 0f);
                ri = go.AddComponent<RawImage>();
                ri.raycastTarget = false;
            }
            else ri = cb.GetComponent<RawImage>();
            bool box = FefSpellPickTab.HasBox(st);
            if (ri.gameObject.activeSelf != box) ri.gameObject.SetActive(box);
            if (box) ri.texture = FefImgui.CheckBoxTexture(FefSpellPickTab.IsChecked(st));
            RectTransform txt = rb.transform.Find("Text") as RectTransform;
            if (txt != null) txt.offsetMin = new Vector2(box ? 34f : 0f, 0f);
        }
        /// <summary>
        /// A linear search over all definitions that returns null when none matches.
        /// </summary>
        private static FairySpellDef FindSpellDef(FairyAbility ability)
        {
            foreach (FairySpellDef def in FairySpellDefs.All)
                if (def.Id == ability) return def;
            return null;
        }
        /// <summary>
        /// Joins these lines: the card header (empty if Header throws), a status line, the sources,
        /// and the cost text with the description. Last comes a cooldown and rules note. The status
        /// line comes from the pick tab while preparation is active and from SpellAccess otherwise.
        /// The last sentence names slots or Eitr depending on UsesSlots.
        /// </summary>
        private static string SpellDescriptionLine(FairySpellDef def, int playerLevel)
        {
            Player p = Player.m_localPlayer;
            string kind = "";
            try { kind = FefSpellCard.Header(def.Id); } catch { }
            string status = FefSpellPrep.Active(p) ? FefSpellPickTab.StateLine(p, def.Id) : SpellAccess.StatusText(p, def.Id);
            return (kind.Length > 0 ? kind + "\n" : "") + status + "\n" + SpellAccess.SourcesText(def.Id) + "\n" + FifthEd.SpellCostText(Localization.instance.Localize(def.DescriptionToken), def.Id) + "\nRecast cooldown: " + FairyTraits.SpellCooldown(def.Id).ToString("0.#") + "s. Can't be cast while wild shaped." + (FifthEd.UsesSlots(p) ? " Targeted, area and healing spells use no slot when there's nothing to affect." : " Targeted, area and healing spells use no Eitr when there's nothing to affect.");
        }
        private static string SpellLabel(FairyAbility a)
        {
            FairySpellDef d = FindSpellDef(a);
            // Falls back to the enum name when no definition exists.
            if (d == null) return a.ToString();
            return Localization.instance.Localize(d.DisplayNameToken);
        }
        /// <summary>
        /// Tier mode makes one group for the chosen tier, paged by rows × cols (at least 1).
        /// Otherwise the groups are Cantrips, Ritual spells (level above 0), then every level from
        /// 1 to the highest. A ritual spell therefore shows both under rituals and under its level.
        /// </summary>
        private static List<SpellPage> BuildSpellPages(bool tierMode, int tier)
        {
            List<SpellPage> pages = new List<SpellPage>();
            List<FairyAbility> list = s_spellVisible;
            int per = tierMode ? Mathf.Max(1, s_spellRows * s_spellCols) : SpellsPerPage;
            void Emit(string name, IEnumerable<FairyAbility> src)
            {
                IEnumerable<FairyAbility> q = src.Where(a => list.Contains(a));
                // Every group gives at least one page, even when empty. Example: 13 spells with 6
                // per page give (13 + 5) / 6 = 3 pages, named with (1) to (3).
                int n = q.Count(), pgs = Mathf.Max(1, (n + per - 1) / per);
                for (int p = 0; p < pgs; p++)
                {
                    SpellPage pg = new SpellPage();
                    pg.Name = name + (pgs > 1 ? " (" + (p + 1) + ")" : "");
                    pg.Spells = q.Skip(p * per).Take(per).ToList();
                    pages.Add(pg);
                }
            }
            if (tierMode)
            {
                Emit(FefSpellPickTab.TierLabel(tier), list.Where(a => Mathf.Clamp(SpellAccess.SpellLevel(a), 0, 9) == tier));
                return pages;
            }
            Emit("Cantrips", list.Where(a => SpellAccess.SpellLevel(a) == 0));
            Emit("Ritual spells", list.Where(a => SpellAccess.SpellLevel(a) > 0 && FefRitual.IsRitual(a)));
            int maxLvl = list.Count == 0 ? 0 : list.Max(a => SpellAccess.SpellLevel(a));
            for (int lvl = 1; lvl <= maxLvl; lvl++)
            {
                // The lambda captures lv, a per-iteration copy, so it never sees a later value of
                // lvl.
                int lv = lvl;
                Emit("Level " + lv + " spells", list.Where(a => SpellAccess.SpellLevel(a) == lv));
            }
            return pages;
        }
        /// <summary>
        /// Walks s_spellRowOrder, records every spell's state, and keeps only the shown spells, in
        /// order. It returns how many of those are Fixed or ClassAbility. Tiers are spell levels
        /// clamped to 0 to 9, deduplicated and sorted.
        /// </summary>
        private static int CollectVisibleSpells(Player player)
        {
            s_spellState.Clear();
            s_spellVisible.Clear();
            s_spellTiers.Clear();
            int fixedCount = 0;
            for (int i = 0; i < s_spellRowOrder.Count; i++)
            {
                FairyAbility ability = s_spellRowOrder[i];
                FefSpellPickTab.PickState st = FefSpellPickTab.State(player, ability);
                s_spellState[ability] = st;
                if (!FefSpellPickTab.Shown(st)) continue;
                s_spellVisible.Add(ability);
                if (st == FefSpellPickTab.PickState.Fixed || st == FefSpellPickTab.PickState.ClassAbility) fixedCount++;
                int tier = Mathf.Clamp(SpellAccess.SpellLevel(ability), 0, 9);
                if (!s_spellTiers.Contains(tier)) s_spellTiers.Add(tier);
            }
            s_spellTiers.Sort();
            // The shown tier is the highest visible tier not above s_spellTier. If every tier is
            // above it, the lowest is used, and -1 means nothing is visible. Example: tiers [0, 1,
            // 3] with s_spellTier 2 give 1, and tiers [2, 3] with s_spellTier 1 give 2.
            s_spellTierShown = -1;
            if (s_spellTiers.Count > 0)
            {
                s_spellTierShown = s_spellTiers[0];
                foreach (int t in s_spellTiers) if (t <= s_spellTier) s_spellTierShown = t;
            }
            return fixedCount;
        }
    }
}
