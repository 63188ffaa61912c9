/*
 * Lays the character sheet out inside the Hero Codex ribbon area on every tick and puts it back as
 * it was when the ribbon is no longer wanted. RibbonTick is the entry point. While the ribbon is
 * wanted and the panel is open it calls LayoutForRibbon, which runs EnterRibbon on first use to
 * hide decorative children. LayoutForRibbon then sizes the frame to FefRibbon.CodexPixels and
 * places the title, a button row, the scaled content block and an optional spell card. Each
 * RectTransform it moves is first recorded by SaveRt, so RestoreLayout can write the pre-ribbon
 * state back from s_rtSaved. Values are only written when they differ, and the resulting dirty
 * flag schedules extra LayoutFooters passes.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
#pragma warning disable CS0618

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Maps a tab index to its section group: tab 2 is group 2, tab 1 is group 1, and every
        /// other index is group 0.
        /// </summary>
        public static int SectionGroup(int tab)
        {
            switch (tab)
            {
                case 2: return 2;
                case 1: return 1;
                default: return 0;
            }
        }
        /// <summary>
        /// Only group-0 tabs count as members, so the tab buttons appear in the row only while a
        /// group-0 tab is active; for any other group this returns false for every tab.
        /// </summary>
        private static bool SheetTabInGroup(int tab, int group)
        {
            return group == 0 && SectionGroup(tab) == 0;
        }

        /// <summary>
        /// Rate-limits warnings to at most one per ten seconds of unscaled time, so an exception
        /// thrown on every tick does not flood the log.
        /// </summary>
        private static void RibbonWarn(string m)
        {
            if (Time.unscaledTime < s_nextRibbonWarn) return;
            s_nextRibbonWarn = Time.unscaledTime + 10f;
            Jotunn.Logger.LogWarning("[FEF sheet] " + m);
        }
        /// <summary>
        /// Records a transform's state only the first time it is seen, so later calls cannot
        /// overwrite the pre-ribbon values that RestoreLayout writes back.
        /// </summary>
        private static void SaveRt(RectTransform rt)
        {
            if (rt == null || s_rtSaved.ContainsKey(rt)) return;
            s_rtSaved[rt] = new RtSave
            {
                AMin = rt.anchorMin,
                AMax = rt.anchorMax,
                Pivot = rt.pivot,
                Pos = rt.anchoredPosition,
                Size = rt.sizeDelta,
                Scale = rt.localScale
            };
        }

        /// <summary>
        /// True when the two vectors are less than 0.01 apart (squared distance under 0.0001).
        /// </summary>
        private static bool Near(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 0.0001f; }
        /// <summary>
        /// Pins both anchors to one point and sets pivot, position, size and uniform scale, writing
        /// each property only when it differs by more than a small tolerance. Returns whether
        /// anything changed, which feeds the caller's dirty flag.
        /// </summary>
        private static bool Put(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, float scale = 1f)
        {
            if (rt == null) return false;
            SaveRt(rt);
            bool ch = false;
            if (!Near(rt.anchorMin, anchor) || !Near(rt.anchorMax, anchor))
            {
                rt.anchorMin = anchor; rt.anchorMax = anchor; ch = true;
            }
            if (!Near(rt.pivot, pivot)) { rt.pivot = pivot; ch = true; }
            if ((rt.anchoredPosition - pos).sqrMagnitude > 0.01f) { rt.anchoredPosition = pos; ch = true; }
            if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) { rt.sizeDelta = size; ch = true; }
            Vector3 sc = new Vector3(scale, scale, 1f);
            if ((rt.localScale - sc).sqrMagnitude > 1e-6f) { rt.localScale = sc; ch = true; }
            return ch;
        }

        /// <summary>
        /// The frame's target size is the codex rectangle in pixels divided by the parent's world
        /// scale, which gives local units. For example, a 1300 px wide codex under a parent scaled
        /// 1.3 gives pw = 1000.
        /// </summary>
        static void LayoutForRibbon()
        {
            RectTransform frame = s_frameRt;
            RectTransform parent = frame.parent as RectTransform;
            if (parent == null) return;
            float parentSx = parent.lossyScale.x, parentSy = parent.lossyScale.y;
            if (parentSx <= 0.0001f || parentSy <= 0.0001f) return;

            // Captures whether this is the first ribbon pass, because EnterRibbon sets s_ribbonOn
            // and the value is needed again at the end to force footer passes.
            bool entering = !s_ribbonOn;
            if (entering) EnterRibbon();
            // When the spells tab is active and its tier mode disagrees with the ribbon flag, the
            // spells UI is refreshed first, so the tier rows collected below match the current
            // mode.
            if (s_activeTab == 2 && s_spellsTierMode != s_ribbonOn && Player.m_localPlayer != null)
                RefreshSpellsUI(Player.m_localPlayer);

            Rect cp = FefRibbon.CodexPixels();
            float pw = cp.width / parentSx, ph = cp.height / parentSy;
            bool dirty = false;
            SaveRt(frame);
            if (!Near(frame.anchorMin, new Vector2(0.5f, 0.5f)) || !Near(frame.anchorMax, new Vector2(0.5f, 0.5f)))
            {
                frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f); dirty = true;
            }
            if (!Near(frame.pivot, new Vector2(0.5f, 0.5f)))
            {
                frame.pivot = new Vector2(0.5f, 0.5f); dirty = true;
            }
            if ((frame.localScale - Vector3.one).sqrMagnitude > 1e-6f)
            {
                frame.localScale = Vector3.one; dirty = true;
            }
            if ((frame.sizeDelta - new Vector2(pw, ph)).sqrMagnitude > 0.01f)
            {
                frame.sizeDelta = new Vector2(pw, ph); dirty = true;
            }
            // The codex rectangle's y runs from the top of the screen, so it is flipped to
            // bottom-up screen coordinates before setting the frame's world position.
            Vector3 pos = new Vector3(cp.center.x, Screen.height - cp.center.y, frame.position.z);
            if ((frame.position - pos).sqrMagnitude > 0.01f) { frame.position = pos; dirty = true; }
            // The board is created once, and only once its sprite exists. It is the first sibling
            // so it draws behind the sheet, it stretches to fill the frame, and it replaces the
            // frame's own image.
            if (s_ribbonBoard == null)
            {
                Sprite sp = FefBoardArt.Sprite;
                if (sp != null)
                {
                    var go = new GameObject("FEF_SheetBoard", typeof(RectTransform));
                    go.transform.SetParent(frame, false);
                    go.transform.SetAsFirstSibling();
                    RectTransform brt = (RectTransform)go.transform;
                    brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
                    brt.offsetMin = brt.offsetMax = Vector2.zero;
                    s_ribbonBoard = go.AddComponent<Image>();
                    s_ribbonBoard.sprite = sp;
                    s_ribbonBoard.type = Image.Type.Sliced;
                    s_ribbonBoard.raycastTarget = true;
                    if (s_frameImg != null) s_frameImg.enabled = false;
                }
            }
            if (s_ribbonBoard != null)
            {
                if (!s_ribbonBoard.gameObject.activeSelf) s_ribbonBoard.gameObject.SetActive(true);
                Canvas sheetCanvas = s_ribbonBoard.canvas;
                float ppu = sheetCanvas != null ? sheetCanvas.referencePixelsPerUnit : 100f;
                // Sliced borders are scaled by the parent's world scale relative to
                // FefImgui.Scale. For example, parentSx 1.5 with Scale 1.5 and 100 reference
                // pixels per unit gives a multiplier of 1.
                float cs = parentSx / Mathf.Max(0.1f, FefImgui.Scale);
                float wanted = Mathf.Max(0.01f, cs * ppu / 100f);
                if (Mathf.Abs(s_ribbonBoard.pixelsPerUnitMultiplier - wanted) > 1e-4f) s_ribbonBoard.pixelsPerUnitMultiplier = wanted;
                Color light = FefInventoryUi.BoardLight();
                if (s_ribbonBoard.color != light) s_ribbonBoard.color = light;
            }
            RectTransform title = s_sheetTitle != null ? s_sheetTitle.transform as RectTransform : null;
            dirty |= Put(title, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -22f), new Vector2(Mathf.Max(200f, pw - 260f), 40f));
            int group = SectionGroup(s_activeTab);
            // The row lists are rebuilt from scratch on every pass from whichever tab or tier
            // buttons belong to the active group. The three lists stay index-aligned.
            s_rowRts.Clear(); s_rowBtns.Clear(); s_rowOn.Clear();
            for (int i = 0; i < s_tabRts.Count; i++)
            {
                RectTransform tab = s_tabRts[i];
                if (tab == null) continue;
                bool inGroup = SheetTabInGroup(i, group);
                if (tab.gameObject.activeSelf != inGroup) { tab.gameObject.SetActive(inGroup); dirty = true; }
                if (!inGroup) continue;
                s_rowRts.Add(tab);
                s_rowBtns.Add(i < s_tabBtns.Count ? s_tabBtns[i] : null);
                s_rowOn.Add(i == s_activeTab);
            }
            for (int ti = 0; ti < s_tierRts.Count; ti++)
            {
                RectTransform tr = s_tierRts[ti];
                if (tr == null) continue;
                // Tier buttons join the row only on the spells group in tier mode, and only for
                // tiers listed in s_spellTiers; all others are hidden.
                bool inGroup = group == 2 && s_spellsTierMode && s_spellTiers.Contains(ti);
                if (tr.gameObject.activeSelf != inGroup) { tr.gameObject.SetActive(inGroup); dirty = true; }
                if (!inGroup) continue;
                s_rowRts.Add(tr);
                s_rowBtns.Add(ti < s_tierBtns.Count ? s_tierBtns[ti] : null);
                s_rowOn.Add(ti == s_spellTierShown);
            }
            int nRow = s_rowRts.Count;
            if (nRow > 0)
            {
                // Each button is at most 170 wide and at least 60, with 10 between buttons and 160
                // of side margin. For example, pw 1000 with 4 buttons gives min(170, 810/4) = 170,
                // a row width of 710, and left edges at -355, -175, 5 and 185 from the centre.
                float tw = Mathf.Min(170f, (pw - 160f - (nRow - 1) * 10f) / nRow);
                tw = Mathf.Max(60f, tw);
                float rw = nRow * tw + (nRow - 1) * 10f;
                for (int i = 0; i < nRow; i++)
                {
                    dirty |= Put(s_rowRts[i], new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                        new Vector2(-rw * 0.5f + i * (tw + 10f), -68f), new Vector2(tw, 44f));
                    Button rb = s_rowBtns[i];
                    // The active entry's button is made non-interactable and the others
                    // interactable. The comparison is only true when the current state is the
                    // wrong one.
                    if (rb != null && rb.interactable == s_rowOn[i]) rb.interactable = !s_rowOn[i];
                }
            }
            const float headerH = 76f;
            // The content starts 76 below the top, or 128 when a button row is shown beneath the
            // title.
            float headerTop = nRow > 0 ? headerH + 52f : headerH;
            bool cardWanted = s_activeTab == 2 && (FefSpellCardWindow.Show == null || FefSpellCardWindow.Show.Value);
            // slotW is the scale at which 584 units of content fill the height left below the
            // header and the spell row spacing.
            float slotW = (ph - headerTop - SpellRowSpacing) / 584f;
            float budget = pw - 100f;
            const float denseW = 700f;
            float denseCW = denseW;
            float cardW = 0f;
            float s;
            // With a card, the content gets at most 60% of the width budget and the card gets the
            // rest. For example, budget 1200 with slotW 1 gives denseCap 705.6 and denseCW 705.6,
            // and, when FefImgui.Scale equals parentSx, cardW = 1200 - 705.6 - 24 = 470.4, inside
            // its 260..720 clamp.
            if (cardWanted)
            {
                s = Mathf.Clamp(slotW, 0.5f, 1.75f);
                float denseCap = Mathf.Max(200f, (budget - 24f) * 0.6f);
                denseCW = Mathf.Clamp(denseCap / s, 560f, 1100f);
                // When the 560 minimum width would still exceed the cap at this scale, the scale
                // is lowered instead, but not below 0.3.
                if (denseCW * s > denseCap) s = Mathf.Max(0.3f, denseCap / denseCW);
                float cap = 720f * FefImgui.Scale / parentSx;
                float floorW = 260f * FefImgui.Scale / parentSx;
                cardW = Mathf.Clamp(budget - denseCW * s - 24f, Mathf.Min(floorW, budget * 0.4f), cap);
            }
            else
            {
                // Without a card, the scale fits both the height and a 700-wide block. On the
                // character tab the block is then widened to fill the budget: budget 1200 at s 1.2
                // gives denseCW 1000.
                float fit = budget / denseW;
                s = Mathf.Clamp(Mathf.Min(slotW, fit), 0.5f, 1.75f);
                if (s_activeTab == 0) denseCW = Mathf.Clamp(budget / s, 700f, 1500f);
            }
            float cardOX = 0f;
            if (cardWanted)
            {
                // Centres content, gap and card together as one group. With the numbers above the
                // total is 1200, so cardOX = -600 + 352.8 = -247.2.
                float total = denseCW * s + 24f + cardW;
                cardOX = -total * 0.5f + denseCW * s * 0.5f;
            }
            dirty |= Put(s_contentRt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(cardOX, -headerTop),
                new Vector2(denseCW, 520f), s);
            LayoutCharacterColumns(s_activeTab == 0, denseCW, 520f);
            bool prevCard = s_cardOn;
            s_cardOn = cardWanted;
            if (cardWanted)
            {
                // The card's left edge in screen pixels is the frame centre plus cardOX, half the
                // scaled content and the 24 gap, converted by the parent scale. The card runs down
                // to the codex bottom less the row spacing and is never shorter than 100 px.
                float screenCX = cp.x + (pw * 0.5f + cardOX + denseCW * s * 0.5f + 24f) * parentSx;
                float top = cp.y + headerTop * parentSy;
                s_cardPx = new Rect(screenCX, top, cardW * parentSx, Mathf.Max(100f, cp.yMax - top - SpellRowSpacing * parentSy));
            }
            if (s_activeTab == 2)
            {
                LayoutSpellsTab(false);
                if ((prevCard != cardWanted || s_spellCapDirty || s_spellsTierMode != s_ribbonOn) && Player.m_localPlayer != null)
                    RefreshSpellsUI(Player.m_localPlayer);
            }
            LayoutCardPlaceholder(cardWanted, cardOX + denseCW * s * 0.5f + 24f,
                ph * 0.5f - headerTop, cardW, ph - headerTop - SpellRowSpacing);
            // The footer slot is created once under the content, 32 units below its bottom centre,
            // and gives the footers an anchor that scales along with the content.
            if (s_footerAnchor == null && s_contentRt != null)
            {
                var go = new GameObject("FEF_FooterSlot", typeof(RectTransform));
                go.transform.SetParent(s_contentRt, false);
                s_footerAnchor = (RectTransform)go.transform;
                s_footerAnchor.anchorMin = s_footerAnchor.anchorMax = new Vector2(0.5f, 0f);
                s_footerAnchor.pivot = new Vector2(0.5f, 0.5f);
                s_footerAnchor.anchoredPosition = new Vector2(0f, -32f);
                s_footerAnchor.sizeDelta = new Vector2(170f, 44f);
                dirty = true;
            }
            Vector3 sc2 = new Vector3(s, s, 1f);
            // Footers are saved before scaling so that RestoreLayout brings back their original
            // scale as well.
            foreach (GameObject fg in new[] { s_raceFooter, s_classFooter, s_subclassFooter })
            {
                RectTransform frt = fg != null ? fg.transform as RectTransform : null;
                if (frt == null) continue;
                SaveRt(frt);
                if ((frt.localScale - sc2).sqrMagnitude > 1e-6f) { frt.localScale = sc2; dirty = true; }
            }
            if (s_closeButtonRt != null && s_closeButtonRt.gameObject.activeSelf) s_closeButtonRt.gameObject.SetActive(false);
            if (s_chooseSubclassButton != null && s_chooseSubclassButton.gameObject.activeSelf)
            {
                s_chooseSubclassButton.gameObject.SetActive(false);
                dirty = true;
            }
            // Any change, or the first ribbon pass, schedules three footer passes: this one and
            // the next two ticks.
            if (dirty || entering) s_footerFrames = 3;
            if (s_footerFrames > 0)
            {
                s_footerFrames--;
                LayoutFooters();
            }
        }

        /// <summary>
        /// Splits the character text into two linked columns when on is true; when false it undoes
        /// the split, and only if the split was active.
        /// </summary>
        static void LayoutCharacterColumns(bool on, float contentW, float contentH)
        {
            var text = s_contentText as TMP_Text;
            if (text == null) return;
            try
            {
                if (!on)
                {
                    if (!s_colsOn) return;
                    s_colsOn = false;
                    s_colFitText = null;
                    s_colFitW = -1f;
                    if (s_contentText2 != null) s_contentText2.gameObject.SetActive(false);
                    text.linkedTextComponent = null;
                    // Back in single-block mode, the text is refitted between its maximum size and
                    // 10 and its saved alignment is restored.
                    FitTextBlock(text, text.fontSizeMax, 10f, false);
                    text.alignment = s_ctAlign;
                    return;
                }
                var rt1 = text.transform as RectTransform;
                if (rt1 == null)
                {
                    return;
                }
                // The second column is a clone of the first text object, made once and kept. Its
                // raycasts are disabled so it does not block clicks.
                if (s_contentText2 == null)
                {
                    GameObject dup = Object.Instantiate(text.gameObject, text.transform.parent);
                    dup.name = "ContentText2";
                    s_contentText2 = dup.GetComponent<TMP_Text>();
                    Graphic dg = dup.GetComponent<Graphic>();
                    if (dg != null) dg.raycastTarget = false;
                    if (s_contentText2 == null) { Object.Destroy(dup); return; }
                }
                var rt2 = (RectTransform)s_contentText2.transform;
                // Two equal columns with 20 margins and a 36 gap. For example, contentW 1000 gives
                // colW = 924 / 2 = 462, with the second column at x = 518 and colH = 480.
                float colW = Mathf.Max(200f, (contentW - 40f - 36f) * 0.5f);
                float colH = Mathf.Max(100f, contentH - 40f);
                SaveRt(rt1);
                rt1.anchorMin = rt1.anchorMax = rt1.pivot = new Vector2(0f, 1f);
                rt1.anchoredPosition = new Vector2(20f, -20f);
                rt1.sizeDelta = new Vector2(colW, colH);
                rt2.anchorMin = rt2.anchorMax = rt2.pivot = new Vector2(0f, 1f);
                rt2.anchoredPosition = new Vector2(20f + colW + 36f, -20f);
                rt2.sizeDelta = new Vector2(colW, colH);
                rt2.localScale = rt1.localScale;
                if (!s_contentText2.gameObject.activeSelf) s_contentText2.gameObject.SetActive(true);
                // On the switch into columns, the original alignment is stored for restoring.
                // Overflow of the first text is then linked into the second, and only the second
                // truncates.
                if (!s_colsOn)
                {
                    s_colsOn = true;
                    s_ctAlign = text.alignment;
                    s_contentText2.text = string.Empty;
                    text.enableAutoSizing = false;
                    s_contentText2.enableAutoSizing = false;
                    text.enableWordWrapping = true;
                    s_contentText2.enableWordWrapping = true;
                    text.alignment = TextAlignmentOptions.TopLeft;
                    s_contentText2.alignment = TextAlignmentOptions.TopLeft;
                    text.overflowMode = TextOverflowModes.Linked;
                    text.linkedTextComponent = s_contentText2;
                    s_contentText2.overflowMode = TextOverflowModes.Ellipsis;
                }
                string msg = text.text ?? "";
                // Fitting is skipped while the text and column width (within 0.5) are unchanged,
                // because each attempt forces two mesh rebuilds.
                if (msg == s_colFitText && Mathf.Abs(colW - s_colFitW) < 0.5f) return;
                s_colFitText = msg;
                s_colFitW = colW;
                float max = Mathf.Max(12f, text.fontSizeMax);
                float min = 10f, best = min;
                // Tries sizes from the maximum downward in steps of 1 and keeps the first one
                // where the second column no longer overflows. If none fits above 10, size 10 is
                // used. For example, fontSizeMax 8 starts at 12, tries 12 and 11, and falls back
                // to 10.
                for (float sizeTry = max; sizeTry > min; sizeTry -= 1f)
                {
                    text.fontSize = sizeTry;
                    s_contentText2.fontSize = sizeTry;
                    text.ForceMeshUpdate();
                    s_contentText2.ForceMeshUpdate();
                    if (!s_contentText2.isTextOverflowing) { best = sizeTry; break; }
                }
                text.fontSize = s_contentText2.fontSize = Mathf.Max(min, best);
            }
            catch (Exception ex)
            {
                RibbonWarn("character columns: " + ex.Message);
            }
        }
        /// <summary>
        /// Records the frame image and close button state for RestoreLayout, then hides the frame's
        /// unrecognised direct children that look like plain plates.
        /// </summary>
        static void EnterRibbon()
        {
            s_ribbonOn = true;
            RectTransform frame = s_frameRt;

            s_frameImg = frame.GetComponent<Image>();
            s_frameImgWasOn = s_frameImg != null && s_frameImg.enabled;
            // The frame image is only turned off here when the board already exists; otherwise
            // LayoutForRibbon turns it off when it creates the board.
            if (s_frameImg != null && s_ribbonBoard != null) s_frameImg.enabled = false;
            s_closeWasOn = s_closeButtonRt != null && s_closeButtonRt.gameObject.activeSelf;
            s_ribbonDeco.Clear();
            HashSet<Transform> own = new HashSet<Transform>();
            if (s_contentRt != null) own.Add(s_contentRt);
            if (s_sheetTitle != null) own.Add(s_sheetTitle.transform);
            if (s_closeButtonRt != null) own.Add(s_closeButtonRt);
            foreach (RectTransform t in s_tabRts) if (t != null) own.Add(t);
            foreach (RectTransform tr in s_tierRts) if (tr != null) own.Add(tr);
            foreach (GameObject fg in new[] { s_raceFooter, s_classFooter, s_subclassFooter })
                if (fg != null) own.Add(fg.transform);
            if (s_ribbonBoard != null) own.Add(s_ribbonBoard.transform);
            List<string> names = new List<string>();
            for (int i = 0; i < frame.childCount; i++)
            {
                Transform ch = frame.GetChild(i);
                if (own.Contains(ch) || ch.name == "FEF_SheetBoard") continue;
                names.Add(ch.name + (ch.gameObject.activeSelf ? "" : "(off)"));

                // A plate draws a Graphic and has no Selectable on itself or on any child,
                // including inactive ones. Only active plates without a TextMeshPro component are
                // hidden, and each one is remembered so it can be shown again.
                bool plate = ch.GetComponent<Graphic>() != null
                    && ch.GetComponent<Selectable>() == null
                    && ch.GetComponentInChildren<Selectable>(true) == null;
                bool hasText = false;
                foreach (Component c in ch.GetComponents<Component>())
                    if (c != null && c.GetType().Name.StartsWith("TextMeshPro")) { hasText = true; break; }
                if (plate && !hasText && ch.gameObject.activeSelf)
                {
                    s_ribbonDeco.Add(ch.gameObject);
                    ch.gameObject.SetActive(false);
                }
            }
            Jotunn.Logger.LogInfo("[FEF sheet] in the Hero Codex; frame's other children: "
                + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none")
                + "; hidden: " + s_ribbonDeco.Count);
        }
        /// <summary>
        /// Writes every saved transform back and clears the store, so a later ribbon entry records
        /// fresh originals. It then undoes the visibility changes and re-runs the normal footer,
        /// column and spells layouts.
        /// </summary>
        static void RestoreLayout()
        {
            s_ribbonOn = false;
            s_cardOn = false;
            foreach (var kv in s_rtSaved)
            {
                RectTransform rt = kv.Key;
                if (rt == null) continue;
                RtSave s = kv.Value;
                rt.anchorMin = s.AMin;
                rt.anchorMax = s.AMax;
                rt.pivot = s.Pivot;
                rt.sizeDelta = s.Size;
                rt.anchoredPosition = s.Pos;
                rt.localScale = s.Scale;
            }
            s_rtSaved.Clear();
            if (s_ribbonBoard != null) s_ribbonBoard.gameObject.SetActive(false);
            if (s_frameImg != null) s_frameImg.enabled = s_frameImgWasOn;
            foreach (GameObject go in s_ribbonDeco) if (go != null) go.SetActive(true);
            s_ribbonDeco.Clear();
            if (s_closeButtonRt != null && s_closeWasOn) s_closeButtonRt.gameObject.SetActive(true);
            // The choose-subclass button is always re-shown here, whether or not it was visible
            // before the ribbon hid it.
            if (s_chooseSubclassButton != null && !s_chooseSubclassButton.gameObject.activeSelf)
                s_chooseSubclassButton.gameObject.SetActive(true);
            foreach (Button b in s_tabBtns) if (b != null) b.interactable = true;
            foreach (RectTransform t in s_tabRts) if (t != null && !t.gameObject.activeSelf) t.gameObject.SetActive(true);
            foreach (RectTransform tr in s_tierRts) if (tr != null && tr.gameObject.activeSelf) tr.gameObject.SetActive(false);
            if (s_cardPlaceholder != null) s_cardPlaceholder.SetActive(false);
            LayoutFooters();
            LayoutCharacterColumns(false, 0f, 0f);
            LayoutSpellsTab(false);
            if (s_activeTab == 2 && IsOpen && Player.m_localPlayer != null)
                RefreshSpellsUI(Player.m_localPlayer);
        }

        public static bool InCodex => s_ribbonOn;
        private static bool RibbonWanted => FefRibbon.Enabled == null || FefRibbon.Enabled.Value;
        /// <summary>
        /// Gives the last computed card rectangle in top-down screen pixels. The result is only
        /// valid while the card is shown on the open spells tab in the ribbon.
        /// </summary>
        public static bool RibbonCardPixels(out Rect px)
        {
            px = s_cardPx;
            return s_cardOn && s_ribbonOn && IsOpen && s_activeTab == 2;
        }
        /// <summary>
        /// Corner 0 is bottom-left and corner 2 is top-right. The rectangle is returned with y
        /// measured from the top of the screen, treating world positions as screen pixels.
        /// </summary>
        public static bool FrameScreenRect(out Rect px)
        {
            px = default(Rect);
            if (s_frameRt == null || !s_frameRt.gameObject.activeInHierarchy) return false;
            s_frameRt.GetWorldCorners(s_rc);
            px = new Rect(s_rc[0].x, Screen.height - s_rc[2].y, s_rc[2].x - s_rc[0].x, s_rc[2].y - s_rc[0].y);
            return true;
        }

        /// <summary>
        /// Invokes every non-null backdrop button's click handlers and returns how many were
        /// invoked.
        /// </summary>
        public static int SelfTestClickBackdrop()
        {
            int n = 0;
            foreach (Button b in s_backdropBtns)
                if (b != null)
                {
                    b.onClick.Invoke();
                    n++;
                }
            return n;
        }
        public static bool SelfTestCopyMode
        {
            get => s_copyMode;
            // Changing the mode while the sheet is open rebuilds the content and re-runs the
            // ribbon layout right away.
            set
            {
                s_copyMode = value;
                if (IsOpen && Player.m_localPlayer != null)
                {
                    RefreshContent(Player.m_localPlayer);
                    RibbonTick();
                }
            }
        }

        public static int InventoryPiecesHidden => s_invHidden.Count;
        /// <summary>
        /// Per-tick entry point. Without a panel or frame it only clears the hidden-inventory list.
        /// </summary>
        public static void RibbonTick()
        {
            if (s_panel == null || s_frameRt == null) { s_invHidden.Clear(); return; }
            // Layout runs only while wanted and open. Once no longer wanted, the layout is
            // restored once, because s_ribbonOn is cleared by the restore. Closing the panel alone
            // restores nothing.
            bool want = RibbonWanted && Player.m_localPlayer != null;
            try
            {
                if (want && IsOpen) LayoutForRibbon();
                else if (!want && s_ribbonOn) RestoreLayout();
            }
            catch (Exception ex) { RibbonWarn("layout: " + ex.Message); }
            // The inventory update has its own try block, so a layout failure does not stop it.
            try { UpdateInventoryHidden(want); }
            catch (Exception ex) { RibbonWarn("inventory: " + ex.Message); }
        }
    }
}
