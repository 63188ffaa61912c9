/*
 * Builds and refreshes the character sheet's list-detail page for the active tab: a searchable
 * list of rows on the left and a detail card with action buttons on the right. LdPageTick runs
 * every tick. It hides other pages and the older sheet roots, creates the page root on first use,
 * and calls LdBuild on a 0.3 s timer, when the page is dirty, or when the viewport or scale
 * changes. LdBuild gathers rows, the card and the status through the page's members, then compares
 * a signature string with the last build and leaves the UI alone when they match. Row clicks,
 * button clicks and search edits set Dirty so the next tick rebuilds. Counters recorded during the
 * build are read back by SelfTestLd.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        // The subclass card: name, description, class and level requirements, and the
        // reason the choose button is disabled.
        static FairyCharacterSheetPanel.LdCard LdSubclassCard(Player p, string key)
        {
            LdCard card = new LdCard();
            SubclassDef d = SubclassDefs.Get(key);
            // An unknown key returns the fresh card unfilled, so LdBuild gets no title,
            // requirements or reason from here.
            if (d == null) return card;
            string cur = Subclass.GetStored(p);
            card.Title = d.Name;
            LdSplit(d.Description, card);
            int lvl = SubclassDefs.UnlockLevel(d.ClassId);
            // Each requirement's Met flag decides whether LdBuild draws it in the normal colour or
            // in LdRed.
            card.Reqs.Add(new LdReq { Text = FefLoc.L("Class") + ": " + d.ClassId, Met = PlayerClass.Get(p) == d.ClassId });
            card.Reqs.Add(new LdReq { Text = FefLoc.L("Character level") + " " + lvl + " (" + FefLoc.L("you are level") + " " + PlayerLevel.Level(p) + ")", Met = PlayerLevel.Level(p) >= lvl });
            // Null means the subclass can be chosen. The player's current subclass wins first.
            // Otherwise Subclass.CanChoose is asked, and FefSubclassSlots.CanChoose is consulted
            // only when that returns null.
            string why = d.Id == cur ? FefLoc.L("This is your subclass.") : Subclass.CanChoose(p, d) ?? FefSubclassSlots.CanChoose(p, d.ClassId, d);
            card.Primary = FefLoc.L("Choose subclass");
            card.PrimaryOk = why == null;
            // The current-subclass message is already localized, so only the reasons from the
            // CanChoose calls go through FefLoc.L here.
            card.Why = why == null ? null : (d.Id == cur ? why : FefLoc.L(why));
            return card;
        }

        /// <summary>
        /// Only roots that are still active are switched off, and the page passed in is skipped so
        /// the page being shown never flickers.
        /// </summary>
        static void LdHideAll(LdPage except = null)
        {
            foreach (LdPage pg in s_ldPages.Values)
                if (pg != except && pg.Root != null && pg.Root.activeSelf) pg.Root.SetActive(false);
        }
        /// <summary>
        /// Deactivates the separate feats, race, class and subclass roots and footers so they
        /// cannot overlap the list-detail page.
        /// </summary>
        static void LdKillLegacy()
        {
            foreach (GameObject g in new[] { s_featsRoot, s_raceRoot, s_classRoot, s_subclassRoot,
                                              s_raceFooter, s_classFooter, s_subclassFooter })
                if (g != null && g.activeSelf) g.SetActive(false);
        }
        // The list-detail page for the active tab.
        static void LdPageTick(float ux, float contentWUnits, float contentHUnits)
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_contentRt == null) return;
            LdPage pg = LdGet(s_activeTab);
            LdHideAll(pg);
            LdKillLegacy();
            // Hides the plain sheet text and clears s_sheetTextWasOn, which records that the text
            // was on.
            if (s_contentText != null && s_contentText.gameObject.activeSelf)
            { s_contentText.gameObject.SetActive(false); s_sheetTextWasOn = false; }
            if (pg.Root == null)
            {
                // The root is created lazily, once per page, under the content rect and named
                // after the page.
                pg.Root = new GameObject("FEF_ListDetail_" + pg.Name, typeof(RectTransform));
                pg.Root.transform.SetParent(s_contentRt, false);
                RectTransform rt = (RectTransform)pg.Root.transform;
                // Stretched, so the column geometry scales with the content rect.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                // Dirty forces the first build even when the timer has not run out.
                pg.Dirty = true;
            }
            // A page that was hidden and is shown again is marked dirty so its content is rebuilt
            // at once.
            if (!pg.Root.activeSelf) { pg.Root.SetActive(true); pg.Dirty = true; }

            // u converts panel units into content units, with both the divisor and the result
            // clamped. For example, Scale 1.5 and ux 1 give u 1.5, and later a 900-unit content
            // width becomes a 600-unit panel.
            float u = Mathf.Max(0.1f, FefImgui.Scale / Mathf.Max(0.01f, ux));
            // contentW/H ride along so the rebuild (and self-test) use the live viewport.
            bool size = Mathf.Abs(contentWUnits - pg.W) > 0.5f
                     || Mathf.Abs(contentHUnits - pg.H) > 0.5f
                     || Mathf.Abs(u - pg.U) > 0.0001f;
            // A build runs when the 0.3 s timer expires, when the page is dirty, or when the size
            // changed. LdBuild still returns early if its signature is unchanged, so the timer
            // mostly polls for outside changes.
            if ((Time.unscaledTime >= pg.Next || pg.Dirty) | size)
            {
                // Next is pushed forward before the call, so a build that throws is retried on the
                // timer, or on the next tick if Dirty is still set.
                pg.Next = Time.unscaledTime + 0.3f;
                try { LdBuild(p, pg, contentWUnits, contentHUnits, u, size); }
                catch (System.Exception ex) { RibbonWarn("list-detail " + pg.Name + ": " + ex.Message + " " + ex.StackTrace); }
            }
            // Both scroll areas and the pad cursor update every tick, even when no rebuild
            // happens.
            pg.List.Tick(); pg.CardScroll.Tick();
            LdPadTick(pg);
        }

        // LEFT list with a name box, RIGHT detail card with the action buttons.
        // Both columns scroll on their own, and the right one sizes itself to its text.
        static void LdBuild(Player p, LdPage pg, float contentW, float contentH, float u, bool size)
        {
            List<LdRow> allRows = pg.Rows(p);
            // TotalCount and FirstLabel count the unfiltered rows and are kept for the self-test.
            pg.TotalCount = allRows.Count;
            pg.FirstLabel = allRows.Count > 0 ? allRows[0].Label : "";
            string sel = pg.Selected();
            // A missing or vanished selection falls back to the first owned row, or else to the
            // first row. For example, rows A (not owned) and B (owned) select B.
            if (sel == null || !allRows.Any(r => r.Key == sel))
                if (allRows.Count > 0) { sel = (allRows.FirstOrDefault(r => r.Owned) ?? allRows[0]).Key; pg.Select(sel); }

            // The filter is a case-insensitive substring match on Label. The selection is kept
            // even when the filter hides its row.
            string q = (pg.Search ?? "").Trim();
            List<LdRow> rows = q.Length == 0 ? allRows
                : allRows.Where(r => r.Label.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            pg.RowCount = rows.Count;
            pg.ShownKeys.Clear();
            foreach (LdRow r in rows) pg.ShownKeys.Add(r.Key);
            // The pad cursor jumps to the first visible row when the filter hides it, and becomes
            // null when nothing is shown.
            if (pg.PadKey != null && !pg.ShownKeys.Contains(pg.PadKey))
                pg.PadKey = pg.ShownKeys.Count > 0 ? pg.ShownKeys[0] : null;
            if (allRows.Count == 0) { sel = null; pg.Select(null); }

            LdCard card = sel != null ? pg.Card(p, sel) : new LdCard();
            // With no rows at all, the card shows a placeholder title with the page status as its
            // summary.
            if (sel == null && allRows.Count == 0)
            {
                card.Title = FefLoc.L("Nothing here yet");
                card.Summary = pg.Status(p);
            }
            string status = pg.Status(p);
            pg.PrimaryEnabledNow = card.PrimaryOk;

            // The signature covers the tab, selection, pad key, query, status, and each row's key
            // with + for owned and - for dim. It also covers the card's scalar fields, its list
            // counts and its first requirement text. Any difference forces a rebuild.
            string sig = pg.Tab + "|" + sel + "|" + pg.PadKey + "|" + q + "|" + status + "|"
                       + string.Join(",", rows.Select(r => r.Key + (r.Owned ? "+" : "") + (r.Dim ? "-" : "")).ToArray()) + "|"
                       + card.Title + card.Primary + card.PrimaryOk + card.Why + card.Second
                       + card.Reqs.Count + card.Gives.Count + card.Facts.Count + card.Summary
                       + (card.Reqs.Count > 0 ? card.Reqs[0].Text : "");
            if (!size && !pg.Dirty && sig == pg.Sig) return;
            // keyChanged drives the scroll-to-selection step and the reset of the card scroll
            // further down.
            bool keyChanged = pg.LastKey != sel;
            pg.LastKey = sel;
            pg.Sig = sig; pg.Dirty = false;
            pg.W = contentW; pg.H = contentH; pg.U = u;
            // From here to the layout code, values are copied into the page for SelfTestLd to
            // read.
            SetSheetTitle(pg.Title);
            pg.FactCount = card.Facts.Count;
            pg.FactTexts = string.Join(" | ", card.Facts.ToArray());
            pg.StatusText = status;
            pg.CardTitle = card.Title; pg.PrimaryOn = card.PrimaryOk;
            pg.Why = card.Why ?? ""; pg.PrimaryText = card.Primary;

            RectTransform root = (RectTransform)pg.Root.transform;
            // A size change, or a missing Dyn or search field, wipes the whole root, including the
            // search box. The typed query survives in pg.Search and is put back by LdMakeSearch.
            if (size || pg.Dyn == null || pg.Input == null)
            {
                // Children are destroyed from the end with DestroyImmediate, so the indices stay
                // valid and the old objects are gone before the new ones are added.
                for (int i = root.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
                pg.Dyn = null; pg.Input = null;
            }
            // Layout is in panel units. For example, a width of 1000 at u 1 gives innerW 980,
            // leftW round(372.4) = 372, and rightW 980 - 372 - 14 = 594.
            float panelW = contentW / u, panelH = contentH / u;
            float innerW = panelW - 20f;
            float leftW = Mathf.Round(innerW * 0.38f);
            float rightW = innerW - leftW - 14f;
            float top = 48f;
            float bottom = panelH - top - 10f;

            // The search box sits beside Dyn rather than inside it, so ordinary rebuilds that
            // clear Dyn keep the input field and its caret.
            if (pg.Dyn == null)
            {
                GameObject dyn = SheetObj("Dyn", root, 0f, 0f, panelW, panelH, u);
                pg.Dyn = dyn.transform;
                Image bx = SheetPanel("SearchBox", root, 10f, top, leftW, 36f, u,
                    new Color(0f, 0f, 0f, 0.45f), true);
                bx.raycastTarget = true;
                pg.Input = LdMakeSearch(bx.gameObject, leftW, 36f, u, pg);
                // Moving the box last puts it after Dyn in the hierarchy, so it is drawn on top.
                bx.transform.SetAsLastSibling();
            }
            Transform dynT = pg.Dyn;
            for (int i = dynT.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(dynT.GetChild(i).gameObject);
            // The counters start fresh on each build. MinFont starts at 999 so LdCount can lower
            // it.
            pg.ButtonCount = 0; pg.PrevNext = 0; pg.Texts = 0; pg.MinFont = 999f;
            pg.SelRowDim = false; pg.SelRowAlpha = -1f;

            // The status line spans y 12 to 46, just above the search box at top 48.
            SheetText("Status", dynT, status, 14f, 12f, innerW - 8f, 22,
                SheetAccent, u, TextAlignmentOptions.MidlineLeft, 34f);

            // The list starts under the search box: 48 + 36 + 8 = 92.
            float listTop = top + 36f + 8f;
            float listH = panelH - listTop - 10f;
            // 12 units are left for the scroll bar and 4 for a gap. LdMakeScroll adds the bar
            // width back onto the viewport.
            float listRowsW = leftW - 12f - 4f;
            LdScroll ls = LdMakeScroll(dynT, "List", 10f, listTop, listRowsW, listH, 12f, u, pg.List,
                out Transform content);
            // y advances through the list. selY and padY stay at -1 when the selected or pad row
            // is not shown.
            float y = 2f, selY = -1f, padY = -1f;
            string lastGroup = null;
            pg.PadMarks = 0;
            foreach (LdRow r in rows)
            {
                if (r.Key == sel) selY = y;
                if (r.Key == pg.PadKey) padY = y;
                // A header is drawn whenever the group differs from the previous row's, so rows of
                // one group must arrive together to get a single header.
                if (!string.IsNullOrEmpty(r.Group) && r.Group != lastGroup)
                {
                    y += 6f;
                    // The value SheetText returns advances y past the header.
                    float gh = SheetText("Group", content, r.Group.ToUpperInvariant(), 8f, y,
                        listRowsW - 16f, 17, SheetMuted, u, TextAlignmentOptions.MidlineLeft, 22f);
                    y += gh + 2f;
                    // The divider is 1.5 units thick, sits just under the header, and is placed
                    // from the top-left, with y negated and scaled by u.
                    SheetLine(content, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(8f * u, -(y - 1f) * u), new Vector2((listRowsW - 8f) * u, -(y - 1f) * u + 1.5f * u));
                }
                lastGroup = r.Group;
                LdRowButton(pg, content, r, r.Key == sel, y, listRowsW, SpellRowSpacing, u);
                y += SpellRowSpacing;
            }
            // The empty message tells "no rows at all" apart from "the filter matched nothing".
            if (rows.Count == 0)
                y += SheetText("None", content, FefLoc.L(allRows.Count == 0 ? "Nothing here yet." : "Nothing matches."),
                    10f, y + 6f, listRowsW - 20f, 19, SheetMuted, u, TextAlignmentOptions.TopLeft, -1f) + 10f;
            // ContentH stays in panel units, while sizeDelta needs the scaled size.
            ls.ContentH = y + 4f;
            ls.Content.sizeDelta = new Vector2(listRowsW * u, ls.ContentH * u);
            if (keyChanged && selY >= 0f)
            {
                // The list scrolls only when the selection changed and its row is off screen, and
                // then the row lands 30% down. For example, listH 400 and selY 900 give Scroll
                // 780.
                if (selY < ls.Scroll || selY + SpellRowSpacing > ls.Scroll + listH)
                    ls.Scroll = Mathf.Max(0f, selY - listH * 0.3f);
            }
            // The pad request is one-shot. It scrolls just enough to show the row with a 4-unit
            // margin, either above or below.
            if (pg.PadScroll && padY >= 0f)
            {
                pg.PadScroll = false;
                if (padY < ls.Scroll) ls.Scroll = Mathf.Max(0f, padY - 4f);
                else if (padY + SpellRowSpacing > ls.Scroll + listH) ls.Scroll = padY + SpellRowSpacing - listH + 4f;
            }
            // Apply moves the content and the handle to the chosen scroll position.
            ls.Apply();

            // Card pane — its own background, like a SheetPanel section.
            float cardX = 10f + leftW + 14f;
            SheetPanel("Card", dynT, cardX, top, rightW, bottom, u, SheetPanelCol, true);

            // Buttons are pinned under the scroll.
            float actH = 44f;
            // The action row is pinned 10 units above the bottom of the card panel.
            float actY = top + bottom - 10f - actH;
            // The card width minus 20 for padding, 12 for the bar and 4 for a gap.
            float cardInnerW = rightW - 20f - 12f - 4f;
            // The card body ends 10 units above the action row, so long text scrolls instead of
            // covering the buttons.
            LdScroll cs = LdMakeScroll(dynT, "CardBody", cardX + 10f, top + 10f,
                cardInnerW, actY - top - 20f, 12f, u, pg.CardScroll, out Transform cardContent);
            // A newly selected item's card always opens scrolled to the top.
            if (keyChanged) cs.Scroll = 0f;
            float cy = 2f;
            // The sections stack in the order title, summary, gives, facts, requirements. Each one
            // adds its returned height plus spacing to cy.
            cy += SheetText("Title", cardContent, card.Title, 4f, cy, cardInnerW - 8f, 34, SheetBig, u,
                TextAlignmentOptions.TopLeft, -1f) + 6f;
            if (!string.IsNullOrEmpty(card.Summary))
                cy += SheetText("Summary", cardContent, card.Summary, 4f, cy, cardInnerW - 8f, 19, SheetAccent, u,
                    TextAlignmentOptions.TopLeft, -1f) + 12f;
            if (card.Gives.Count > 0)
            {
                cy += SheetText("GivesHead", cardContent, FefLoc.L("What it gives").ToUpperInvariant(), 4f, cy,
                    cardInnerW - 8f, 17, SheetMuted, u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                foreach (string gv in card.Gives)
                    cy += SheetText("Gives", cardContent, "- " + gv, 10f, cy, cardInnerW - 20f, 19,
                        new Color(0.95f, 0.85f, 0.65f, 1f), u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                cy += 8f;
            }
            if (card.Facts.Count > 0)
            {
                cy += SheetText("FactsHead", cardContent, FefLoc.L("Details").ToUpperInvariant(), 4f, cy,
                    cardInnerW - 8f, 17, SheetMuted, u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                foreach (string fv in card.Facts)
                    cy += SheetText("Fact", cardContent, "- " + fv, 10f, cy, cardInnerW - 20f, 19,
                        new Color(0.95f, 0.85f, 0.65f, 1f), u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                cy += 8f;
            }
            if (card.Reqs.Count > 0)
            {
                cy += SheetText("ReqHead", cardContent, FefLoc.L("Requirements").ToUpperInvariant(), 4f, cy,
                    cardInnerW - 8f, 17, SheetMuted, u, TextAlignmentOptions.TopLeft, -1f) + 4f;
                // An unmet requirement is drawn in LdRed and named ReqUnmet, apart from the met
                // ones.
                foreach (LdReq rq in card.Reqs)
                    cy += SheetText(rq.Met ? "Req" : "ReqUnmet", cardContent, "- " + rq.Text, 10f, cy, cardInnerW - 20f, 19,
                        rq.Met ? new Color(0.95f, 0.85f, 0.65f, 1f) : LdRed, u, TextAlignmentOptions.TopLeft, -1f) + 4f;
            }
            cs.ContentH = cy + 6f;
            cs.Content.sizeDelta = new Vector2(cardInnerW * u, cs.ContentH * u);
            cs.Apply();

            // Buttons are laid out left to right, and bx0 moves past each one.
            float bx0 = cardX + 12f, by0 = actY;
            if (!string.IsNullOrEmpty(card.Primary))
            {
                // A disabled primary button is still drawn. Its click runs the page's action and
                // marks the page dirty so the result shows on the next tick.
                LdButton(pg, dynT, "Primary", card.Primary, bx0, by0, 230f, actH, u, true, card.PrimaryOk,
                    () => { pg.Primary(); pg.Dirty = true; });
                bx0 += 230f + 10f;
            }
            if (card.Second != null)
            {
                LdButton(pg, dynT, "Secondary", card.Second, bx0, by0, 170f, actH, u, false, card.SecondOk,
                    () => { pg.Second(); pg.Dirty = true; });
                // Moves past the 170-unit button plus a 10-unit gap.
                bx0 += 180f;
            }
            // The reason appears only while the primary action is disabled, and it fills the width
            // left between the last button and the card's right edge.
            if (!string.IsNullOrEmpty(card.Why) && !card.PrimaryOk)
                SheetText("Why", dynT, card.Why, bx0 + 4f, actY, cardX + rightW - 12f - bx0 - 4f, 17, LdRed, u,
                    TextAlignmentOptions.MidlineLeft, actH);
            // Counting runs only over Dyn, so the search box's texts are not included.
            LdCount(pg, dynT);
        }
        static void LdCount(LdPage pg, Transform root)
        {
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
                if (!string.IsNullOrEmpty(t.text))
                {
                    // MinFont is the smallest font size in UI units. The size is scaled by the
                    // root's world scale and divided by FefImgui.Scale.
                    pg.Texts++;
                    // lossyScale.x is float precision — guard it like the other
                    // user-scale divisor guards.
                    float scale = Mathf.Max(0.01f, pg.Root.transform.lossyScale.x);
                    pg.MinFont = Mathf.Min(pg.MinFont, t.fontSize * scale / Mathf.Max(0.01f, FefImgui.Scale));
                }
            // Counts every transform whose name contains Prev or Next, in any case.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.IndexOf("Prev", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || t.name.IndexOf("Next", System.StringComparison.OrdinalIgnoreCase) >= 0) pg.PrevNext++;
        }

        // A masked, wheel-scrollable container with a drag bar at the right edge.
        // The caller fills the returned content rect and sets ContentH when done.
        static LdScroll LdMakeScroll(Transform parent, string name, float x, float y, float w, float h, float barW,
            float u, LdScroll sc, out Transform content)
        {
            // The viewport is w + barW wide, and RectMask2D clips the content to it.
            GameObject vp = SheetObj(name, parent, x, y, w + barW, h, u);
            vp.AddComponent<RectMask2D>();
            sc.Vp = (RectTransform)vp.transform; sc.U = u;
            // The initial height of 100 is a placeholder that the caller replaces through ContentH
            // and sizeDelta.
            GameObject cont = SheetObj("Content", vp.transform, 0f, 0f, w, 100f, u);
            sc.Content = (RectTransform)cont.transform;
            // The bar is inset by 2 units on each side of its barW strip.
            GameObject bar = SheetObj("Bar", vp.transform, w + 2f, 0f, barW - 4f, h, u);
            sc.Bar = (RectTransform)bar.transform;
            Image barBg = bar.AddComponent<Image>();
            barBg.color = new Color(0f, 0f, 0f, 0.35f);
            // The bar and the handle do not catch raycasts, so pointer events reach what lies
            // beneath them.
            barBg.raycastTarget = false;
            GameObject han = SheetObj("Handle", bar.transform, 0f, 0f, barW - 4f, 40f, u);
            sc.Handle = (RectTransform)han.transform;
            Image hImg = han.AddComponent<Image>();
            hImg.color = SheetAccent;
            hImg.raycastTarget = false;
            content = cont.transform;
            return sc;
        }
        // One selectable row: the label in the list, the tick mark when owned.
        static void LdRowButton(LdPage pg, Transform parent, LdRow r, bool selected, float y, float w, float h, float u)
        {
            GameObject go = SheetObj("Row_" + r.Key, parent, 0f, y, w, h, u);
            Image bg = go.AddComponent<Image>();
            // With a white base graphic, the ColorTint colours are the final colours, so an
            // unselected row stays transparent until it is hovered.
            bg.color = Color.white;
            bg.raycastTarget = true;
            Button b = go.AddComponent<Button>();
            b.targetGraphic = bg;
            b.transition = Selectable.Transition.ColorTint;
            var c = b.colors;
            c.normalColor = selected ? new Color(1f, 0.62f, 0.2f, 0.3f) : new Color(1f, 1f, 1f, 0f);
            c.highlightedColor = selected ? new Color(1f, 0.62f, 0.2f, 0.4f) : new Color(1f, 0.8f, 0.5f, 0.14f);
            c.pressedColor = new Color(1f, 0.62f, 0.2f, 0.5f);
            // The selected and disabled tints copy normal, so focus left behind by a click adds no
            // extra highlight.
            c.selectedColor = c.normalColor; c.disabledColor = c.normalColor;
            c.colorMultiplier = 1f; c.fadeDuration = 0.05f;
            b.colors = c;
            string key = r.Key;
            // The click only records the key and sets Dirty. The highlight moves when LdBuild
            // rebuilds the rows.
            b.onClick.AddListener(() => { pg.Select(key); pg.Dirty = true; });
            // Dim rows are faded unless they are selected.
            Color col = r.Dim && !selected ? new Color(0.85f, 0.72f, 0.5f, 0.58f) : SheetBig;
            SheetText("Label", go.transform, r.Label, 34f, 0f, w - 44f, 19, col, u,
                TextAlignmentOptions.MidlineLeft, h);
            // Records the selected row's dim state and alpha for checks.
            if (selected) { pg.SelRowDim = r.Dim; pg.SelRowAlpha = col.a; }
            // The tick is centred at x 17, left of the label that starts at 34.
            if (r.Owned) LdTickMark(go.transform, 17f, h * 0.5f, u);
            if (pg.PadKey != null && r.Key == pg.PadKey) LdPadMark(pg, go.transform, u);
        }

        // A two-bar checkmark — plain pixel bars rotated 45°, no font glyph to go
        // missing.
        static void LdTickMark(Transform parent, float cx, float cy, float u)
        {
            // The two bars are offset along the diagonals from the point (lx, ly): an 8-unit bar
            // at 45° and a 14-unit bar at -45°.
            float lx = cx - 2f, ly = cy + 5f;
            LdBar(parent, lx - 2.8f, ly - 2.8f, 3f, 8f, 45f, u);
            LdBar(parent, lx + 4.9f, ly - 4.9f, 3f, 14f, -45f, u);
        }
        static void LdBar(Transform parent, float cx, float cy, float w, float h, float rot, float u)
        {
            // SheetObj places the bar by its top-left corner. The pivot is then moved to the
            // centre and the position reset to the centre point, so the rotation turns the bar
            // about its middle.
            GameObject go = SheetObj("Tick", parent, cx - w * 0.5f, cy - h * 0.5f, w, h, u);
            RectTransform rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(cx * u, -cy * u);
            rt.localRotation = Quaternion.Euler(0f, 0f, rot);
            Image im = go.AddComponent<Image>();
            im.color = SheetAccent;
            im.raycastTarget = false;
        }

        static void LdButton(LdPage pg, Transform parent, string name, string label, float x, float y, float w, float h,
            float u, bool primary, bool enabled, UnityEngine.Events.UnityAction click)
        {
            // The primary button gets an orange background, and any other gets translucent black.
            Image bg = SheetPanel(name, parent, x, y, w, h, u, primary ? new Color(0.62f, 0.31f, 0.06f, 0.95f) : new Color(0f, 0f, 0f, 0.5f), true);
            bg.raycastTarget = true;
            Button b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            b.transition = Selectable.Transition.ColorTint;
            var c = b.colors;
            // Normal is slightly darker than white, so hovering visibly brightens the button.
            c.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            c.highlightedColor = Color.white;
            c.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            c.selectedColor = c.normalColor;
            c.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.55f);
            c.colorMultiplier = 1f; c.fadeDuration = 0.05f;
            b.colors = c;
            b.onClick.AddListener(click);
            // A non-interactable button shows disabledColor and ignores clicks, though its
            // listener stays attached.
            b.interactable = enabled;
            // Labels are faded when disabled, cream on an enabled primary button, and SheetBig
            // otherwise.
            Color textCol = enabled ? (primary ? new Color(1f, 0.95f, 0.8f, 1f) : SheetBig) : new Color(0.85f, 0.72f, 0.5f, 0.5f);
            SheetText("Label", bg.transform, label, 0f, 0f, w, primary ? 20 : 19,
                textCol, u, TextAlignmentOptions.Midline, h);
            pg.ButtonCount++;
        }

        // Name search, live-filtered.
        static TMP_InputField LdMakeSearch(GameObject box, float w, float h, float u, LdPage pg)
        {
            // Components added to an inactive object get their Awake and OnEnable only on
            // activation, so the input field starts after its viewport, text and placeholder are
            // assigned.
            box.SetActive(false);    // inactive while the input field is assembled
            GameObject area = SheetObj("TextArea", box.transform, 10f, 2f, w - 20f, h - 4f, u);
            area.AddComponent<RectMask2D>();
            TextMeshProUGUI text = LdFillText(area.transform, "Text",
                19, SheetBig, u, "", false);
            TextMeshProUGUI ph = LdFillText(area.transform, "Placeholder",
                19, SheetMuted, u, FefLoc.L("Search"), true);
            TMP_InputField f = box.AddComponent<TMP_InputField>();
            f.textViewport = (RectTransform)area.transform;
            f.textComponent = text;
            f.placeholder = ph;
            f.targetGraphic = box.GetComponent<Image>();
            f.lineType = TMP_InputField.LineType.SingleLine;
            f.richText = false;
            f.caretColor = SheetAccent;
            f.customCaretColor = true;
            // The old query is restored before the listener is added, so restoring it does not
            // mark the page dirty.
            f.text = pg.Search ?? "";
            // Each edit stores the query and sets Dirty. The filtering happens in LdBuild on the
            // next tick.
            f.onValueChanged.AddListener(v => { pg.Search = v ?? ""; pg.Dirty = true; });
            box.SetActive(true);
            return f;
        }
        // The panel's body font, so a new text matches every label on the panel.
        // A stretched child of a fixed-size box — its size already is UI units.
        static TextMeshProUGUI LdFillText(Transform parent, string name, int size, Color col, float u,
            string text, bool italic)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            TMP_Text src = s_contentText as TMP_Text;
            // The body font is preferred, then the sheet text's font. If neither is set, the
            // TextMeshPro default stays.
            if (s_bodyFont != null) t.font = FefLoc.Font(s_bodyFont);
            else if (src != null) t.font = src.font;
            // The size is multiplied by u because the box itself is laid out in scaled units.
            t.fontSize = size * u;
            t.color = col;
            t.enableAutoSizing = false;
            t.enableWordWrapping = false;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.fontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
            // The text is single-line with no wrapping. Overflow is clipped by the RectMask2D on
            // the search box's text area.
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>
        /// Returns false with default outputs when the tab has no page, or its root was never built
        /// or is not active in the hierarchy. Otherwise it reports the values recorded by the last
        /// LdBuild that passed the signature check.
        /// </summary>
        public static bool SelfTestLd(int tab, out int rows, out int total, out string card, out bool primaryOn,
            out string primaryText, out string why, out string status, out int prevNext, out float minFont, out int buttons)
        {
            rows = total = prevNext = buttons = 0;
            card = primaryText = why = status = "";
            primaryOn = false; minFont = 999f;
            if (!s_ldPages.TryGetValue(tab, out LdPage pg) || pg.Root == null || !pg.Root.activeInHierarchy) return false;
            rows = pg.RowCount; total = pg.TotalCount; card = pg.CardTitle; primaryOn = pg.PrimaryOn;
            primaryText = pg.PrimaryText; why = pg.Why; status = pg.StatusText; prevNext = pg.PrevNext;
            minFont = pg.MinFont; buttons = pg.ButtonCount;
            return true;
        }
        /// <summary>
        /// The facts of the last build, joined with " | ". An unknown tab gives an empty string.
        /// </summary>
        public static string SelfTestLdFactTexts(int tab) => s_ldPages.TryGetValue(tab, out LdPage pg) ? pg.FactTexts : "";
    }
}
