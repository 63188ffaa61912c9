using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace;

public static partial class FairyCharacterSheetPanel
{
    public static int SectionGroup(int tab)
    {
        if (tab == 2) return 2;
        if (tab == 1) return 1;
        return 0;
    }

    private static bool SheetTabInGroup(int tab, int group)
    {
        return false;
    }

    private static bool RibbonWanted =>
        FefRibbon.Enabled == null || FefRibbon.Enabled.Value;

    /// In the codex right now.
    public static bool InCodex => s_ribbonOn;

    /// <summary>The desired screen-pixel rect for the Ontos card frame, updated
    /// by each codex layout pass. False when the window is closed, the codex
    /// layout is off, or another tab is showing.</summary>
    public static bool RibbonCardPixels(out Rect px)
    {
        px = s_cardPx;
        // px holds the last computed rect even when this returns false.
        return s_cardOn && s_ribbonOn && IsOpen && s_activeTab == 2;
    }

    /// Screen rect (top-down y, px) of the sheet frame while the window is open.
    public static bool FrameScreenRect(out Rect px)
    {
        px = default;
        if (s_frameRt == null || !s_frameRt.gameObject.activeInHierarchy) return false;
        s_frameRt.GetWorldCorners(s_rc);
        px = new Rect(s_rc[0].x, Screen.height - s_rc[2].y,
            s_rc[2].x - s_rc[0].x,
            s_rc[2].y - s_rc[0].y);
        return true;
    }

    /// Invokes the backdrop dismiss buttons exactly as their click event would;
    /// returns how many ran.
    public static int SelfTestClickBackdrop()
    {
        int n = 0;
        foreach (Button b in s_backdropBtns)
            if (b != null) { b.onClick.Invoke(); n++; }
        return n;
    }

    /// Switches the sheet into copy mode and refreshes it while it is open.
    /// Self-tests only.
    public static bool SelfTestCopyMode
    {
        get => s_copyMode;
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

    /// Once per frame: commit or lift the wide layout and show/hide the card.
    public static void RibbonTick()
    {
        // Without a panel or frame, nothing is hidden and the count reads zero.
        if (s_panel == null || s_frameRt == null) { s_invHidden.Clear(); return; }

        // The layout is also lifted when there is no local player.
        bool want = RibbonWanted && Player.m_localPlayer != null;

        // Layout and inventory hiding have separate try blocks, so a layout failure still lets the
        // inventory state update.
        try
        {
            if (want && IsOpen) LayoutForRibbon();
            else if (!want && s_ribbonOn) RestoreLayout();
        }
        catch (System.Exception e) { RibbonWarn("layout: " + e.Message); }

        try { UpdateInventoryHidden(want); }
        catch (System.Exception e) { RibbonWarn("inventory: " + e.Message); }
    }

    /// The tick runs every frame from last frame's geometry; a hook change can
    /// make one throw every frame - say it once every few seconds, not never.
    private static void RibbonWarn(string m)
    {
        // Logs at most one warning per 10 s of unscaled time, so warnings still come while the
        // game is paused.
        if (Time.unscaledTime < s_nextRibbonWarn) return;
        s_nextRibbonWarn = Time.unscaledTime + 10f;
        Jotunn.Logger.LogWarning("[FEF sheet] " + m);
    }
    private static void SaveRt(RectTransform rt)
    {
        // Only the first capture of each transform is kept, so RestoreLayout returns to the layout
        // from before the codex, not to an earlier codex pass.
        if (rt == null || s_rtSaved.ContainsKey(rt)) return;
        s_rtSaved[rt] = new RtSave
        {
            AMin = rt.anchorMin, AMax = rt.anchorMax, Pivot = rt.pivot,
            Pos = rt.anchoredPosition, Size = rt.sizeDelta, Scale = rt.localScale
        };
    }

    /// <summary>
    /// True when the squared distance is under 0.0001, which means within about 0.01 on each axis.
    /// </summary>
    private static bool Near(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 0.0001f;

    /// Apply a layout, reporting whether anything actually changed.
    private static bool Put(RectTransform rt, Vector2 anchor, Vector2 pivot,
        Vector2 pos, Vector2 size, float scale = 1f)
    {
        if (rt == null) return false;
        SaveRt(rt);
        bool changed = false;
        // Values are written only when they differ beyond a small tolerance. The returned flag is
        // what re-arms the footer passes.
        if (!Near(rt.anchorMin, anchor) || !Near(rt.anchorMax, anchor)) { rt.anchorMin = anchor; rt.anchorMax = anchor; changed = true; }
        if (!Near(rt.pivot, pivot)) { rt.pivot = pivot; changed = true; }
        if ((rt.anchoredPosition - pos).sqrMagnitude > 0.01f) { rt.anchoredPosition = pos; changed = true; }
        if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) { rt.sizeDelta = size; changed = true; }
        Vector3 s = new Vector3(scale, scale, 1f);
        if ((rt.localScale - s).sqrMagnitude > 0.000001f) { rt.localScale = s; changed = true; }
        return changed;
    }

    /// Lays the open sheet out inside the codex frame: the window on the codex
    /// panel, its board backing, the title, the tab/tier rows, the content
    /// stage, the Ontos card space and the footers.
    private static void LayoutForRibbon()
    {
        RectTransform frame = s_frameRt;
        RectTransform canvasRt = frame.parent as RectTransform;
        if (canvasRt == null) return;
        float uiSX = canvasRt.lossyScale.x;
        float uiSY = canvasRt.lossyScale.y;
        // A zero canvas scale would divide by zero in the sizes below.
        if (uiSX <= 0.0001f || uiSY <= 0.0001f) return;

        // Only the first codex pass after entering captures the frame's children; later passes
        // just re-lay them.
        bool commit = !s_ribbonOn;
        if (commit) EnterRibbon();
        // The spells tab rebuilds when its tier mode doesn't match the codex state yet.
        if (s_activeTab == 2 && s_spellsTierMode != s_ribbonOn
            && Player.m_localPlayer != null)
            RefreshSpellsUI(Player.m_localPlayer);
        Rect codex = FefRibbon.CodexPixels();
        // The window's logical size = its scaled size / the canvas scale.
        float w = codex.width / uiSX;
        float h = codex.height / uiSY;

        bool changed = false;
        SaveRt(frame);

        // The window, centered where the codex panel is and sized to it
        if (!Near(frame.anchorMin, new Vector2(.5f, .5f)) || !Near(frame.anchorMax, new Vector2(.5f, .5f)))
        { frame.anchorMin = frame.anchorMax = new Vector2(.5f, .5f); changed = true; }
        if (!Near(frame.pivot, new Vector2(.5f, .5f))) { frame.pivot = new Vector2(.5f, .5f); changed = true; }
        if ((frame.localScale - Vector3.one).sqrMagnitude > 0.000001f)
        { frame.localScale = Vector3.one; changed = true; }

        if ((frame.sizeDelta - new Vector2(w, h)).sqrMagnitude > 0.01f)
        { frame.sizeDelta = new Vector2(w, h); changed = true; }
        // CodexPixels uses top-down y, like FrameScreenRect, so the centre is flipped back to
        // bottom-up before it is compared with the frame's world position.
        Vector3 gridPos = new Vector3(codex.center.x, Screen.height - codex.center.y, frame.position.z);
        if ((frame.position - gridPos).sqrMagnitude > 0.01f)
        { frame.position = gridPos; changed = true; }

        // Its own board backing, behind everything else in the frame, in place
        // of the frame's own image.
        if (s_ribbonBoard == null)
        {
            Sprite ps = FefBoardArt.Sprite;
            if (ps != null)
            {
                GameObject go = new GameObject("FEF_SheetBoard", typeof(RectTransform));
                go.transform.SetParent(frame, false);
                // As the first sibling, the board draws behind every other child of the frame.
                go.transform.SetAsFirstSibling();
                RectTransform grt = (RectTransform)go.transform;
                grt.anchorMin = Vector2.zero; grt.anchorMax = Vector2.one;
                grt.offsetMin = Vector2.zero; grt.offsetMax = Vector2.zero;
                s_ribbonBoard = go.AddComponent<Image>();
                s_ribbonBoard.sprite = ps;
                s_ribbonBoard.type = Image.Type.Sliced;
                // Raycast target on, so pointer events over empty board space stop at the board.
                s_ribbonBoard.raycastTarget = true;
                // When the board is created after the codex was entered, the frame image is turned
                // off here rather than in EnterRibbon.
                if (s_frameImg != null) s_frameImg.enabled = false;
            }
        }
        if (s_ribbonBoard != null)
        {
            if (!s_ribbonBoard.gameObject.activeSelf) s_ribbonBoard.gameObject.SetActive(true);
            // Keep the sliced border at the chosen style's pixel size whatever
            // the canvas scale.
            Canvas boardCanvas = s_ribbonBoard.canvas;
            float basis = boardCanvas != null ? boardCanvas.referencePixelsPerUnit : 100f;
            float wanted = uiSX / Mathf.Max(0.1f, FefImgui.Scale);
            // For example, uiSX 1.5 with Scale 1 and reference pixels per unit 100 gives a
            // multiplier of 1.5.
            float mult = Mathf.Max(0.01f, wanted * basis / 100f);
            if (Mathf.Abs(s_ribbonBoard.pixelsPerUnitMultiplier - mult) > 0.0001f)
                s_ribbonBoard.pixelsPerUnitMultiplier = mult;
            // Tinted by the same light as the inventory board
            Color boardTint = FefInventoryUi.BoardLight();
            if (s_ribbonBoard.color != boardTint) s_ribbonBoard.color = boardTint;
        }

        // The header: title top-center.
        RectTransform titleRt = s_sheetTitle != null ? s_sheetTitle.transform as RectTransform : null;
        changed |= Put(titleRt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -22f), new Vector2(Mathf.Max(200f, w - 260f), 40f));

        int g = SectionGroup(s_activeTab);
        // The row lists are rebuilt on every pass from what is visible in the current group.
        s_rowRts.Clear(); s_rowBtns.Clear(); s_rowOn.Clear();
        // Section tab rows first, then the spell tier rows while the spells
        // group is in tier mode.
        for (int i = 0; i < s_tabRts.Count; i++)
        {
            RectTransform rt = s_tabRts[i];
            if (rt == null) continue;
            bool inG = SheetTabInGroup(i, g);
            if (rt.gameObject.activeSelf != inG) { rt.gameObject.SetActive(inG); changed = true; }
            if (!inG) continue;
            s_rowRts.Add(rt);
            s_rowBtns.Add(i < s_tabBtns.Count ? s_tabBtns[i] : null);
            s_rowOn.Add(i == s_activeTab);
        }
        for (int i = 0; i < s_tierRts.Count; i++)
        {
            RectTransform rt = s_tierRts[i];
            if (rt == null) continue;
            bool inG = g == 2 && s_spellsTierMode && s_spellTiers.Contains(i);
            if (rt.gameObject.activeSelf != inG) { rt.gameObject.SetActive(inG); changed = true; }
            if (!inG) continue;
            s_rowRts.Add(rt);
            s_rowBtns.Add(i < s_tierBtns.Count ? s_tierBtns[i] : null);
            s_rowOn.Add(i == s_spellTierShown);
        }

        // The buttons' own strip, centered under the title; each one's width
        // adapts to its count
        int n = s_rowRts.Count;
        if (n > 0)
        {
            // Button width is clamped to 60–170 with 10 px gaps. For example, w = 1280 and n = 4
            // gives (1280 − 160 − 30) / 4 = 272.5, capped to 170. totalW is then 710 and the first
            // button's left edge sits at −355. With many rows the 60 px floor can make the strip
            // wider than w − 160.
            float bw = Mathf.Min(170f, (w - 160f - (n - 1) * 10f) / n);
            bw = Mathf.Max(60f, bw);
            float totalW = n * bw + (n - 1) * 10f;
            for (int i = 0; i < n; i++)
            {
                changed |= Put(s_rowRts[i], new Vector2(0.5f, 1f), new Vector2(0f, 1f),
                    new Vector2(-totalW * 0.5f + i * (bw + 10f), -68f), new Vector2(bw, 44f));
                Button b = s_rowBtns[i];
                // The row that is already showing is made non-interactable.
                if (b != null && b.interactable != !s_rowOn[i]) b.interactable = !s_rowOn[i];
            }
        }

        // Content stage, clear of the header rows: 128px below the top while
        // any row is shown, else 76.
        float contentTop = (n > 0 ? 128f : 76f);
        bool ontos = s_activeTab == 2
                     && (FefSpellCardWindow.Show == null || FefSpellCardWindow.Show.Value)
                     && !SpellsEmptyState(Player.m_localPlayer);
        float cardFitScale = (h - contentTop - SpellRowSpacing) / 584f;
        float cardW = w - 100f;
        float ccw = 700f;
        float cardReserve = 0f;
        float cs;
        if (ontos)
        {
            cs = Mathf.Clamp(cardFitScale, 0.5f, 1.75f);
            float cardBudget = Mathf.Max(200f, (cardW - 24f) * 0.60f);
            ccw = Mathf.Clamp(cardBudget / cs, 560f, 1100f);
            // If even the 560 minimum content width overflows the card budget, the scale drops
            // below the usual 0.5 floor, down to 0.30.
            if (ccw * cs > cardBudget) cs = Mathf.Max(0.30f, cardBudget / ccw);
            float reserveCap = 720f * FefImgui.Scale / uiSX;
            float reserveMin = 260f * FefImgui.Scale / uiSX;
            float reserveFloor = Mathf.Min(reserveMin, cardW * 0.40f);
            // The reserve floor and cap are set in screen-style pixels scaled by FefImgui.Scale,
            // then converted to logical units.
            cardReserve = Mathf.Clamp(cardW - ccw * cs - 24f, reserveFloor, reserveCap);
        }
        else
        {
            float widthScale = cardW / 700f;
            cs = Mathf.Clamp(Mathf.Min(cardFitScale, widthScale), 0.5f, 1.75f);
            if (s_activeTab == 0 || (s_activeTab == 2 && SpellsEmptyState(Player.m_localPlayer)))
                ccw = Mathf.Clamp(cardW / cs, 700f, 1500f);
        }

        // With the card shown, the content sits left of the card's reserve.
        float ctr = 0f;
        // This centres content, gap and reserve together, with content on the left. For example,
        // ccw·cs = 600 and a 400 reserve give ctr = −(600 + 24 + 400) / 2 + 300 = −212.
        if (ontos) { ctr = -(ccw * cs + 24f + cardReserve) * 0.5f + ccw * cs * 0.5f; }
        float cch = 520f;
        bool cn = s_activeTab == 0;
        bool isPage = LdIsPageTab(s_activeTab);
        // The character and page tabs ignore the card sizing: scale 1, full width less 60, height
        // down to the frame bottom.
        if (cn) { cs = 1f; ccw = Mathf.Max(400f, w - 60f);
            bool lv = Player.m_localPlayer != null && FefLevelUp.Pending(Player.m_localPlayer);
            // 64 px are kept free below the content while a level-up is pending.
            cch = Mathf.Max(200f, h - contentTop - 20f - (lv ? 64f : 0f)); }
        else if (isPage) { cs = 1f; ccw = Mathf.Max(400f, w - 60f);
            cch = Mathf.Max(200f, h - contentTop - 20f); }
        changed |= Put(s_contentRt, new Vector2(.5f, 1f), new Vector2(.5f, 1f),
            new Vector2(ctr, -contentTop), new Vector2(ccw, cch), cs);
        LayoutCharacterColumns(false, ccw, cch);

        if (cn) SheetPageTick(uiSX, ccw, cch);
        else if (isPage)
        {
            if (s_sheetPage != null && s_sheetPage.activeSelf) s_sheetPage.SetActive(false);
        }
        else SheetPageHide();
        if (isPage) LdPageTick(uiSX, ccw, cch);
        else LdHideAll(null);

        // The emptied right side becomes a placeholder stage, where Ontos draws.
        bool cOnBefore = s_cardOn;
        s_cardOn = ontos;
        // Ontos' screen pixel rect, right of the content column
        if (ontos)
        {
            // These are logical offsets from the codex centre, moved to the left edge by w/2 and
            // turned into pixels by the canvas scale. y counts down from the codex top.
            float cardLeft = codex.x + (w * 0.5f + ctr + ccw * cs * 0.5f + 24f) * uiSX;
            float btm = codex.y + contentTop * uiSY;
            s_cardPx = new Rect(cardLeft, btm, cardReserve * uiSX, Mathf.Max(100f, codex.yMax - btm - SpellRowSpacing * uiSY));
        }

        if (s_activeTab == 2)
        {
            LayoutSpellsTab(false);
            // The spells UI rebuilds when the card appears or disappears, when the cap is marked
            // dirty, or when the tier mode lags the codex state.
            if (cOnBefore != ontos || s_spellCapDirty || s_spellsTierMode != s_ribbonOn)
                if (Player.m_localPlayer != null)
                    RefreshSpellsUI(Player.m_localPlayer);
        }
        LayoutCardPlaceholder(ontos, ctr + ccw * cs * 0.5f + 24f, h * 0.5f - contentTop, cardReserve, h - contentTop - SpellRowSpacing);

        // Footer: a slot under the content, the footers scaled with the content,
        // Close and Choose Subclass hidden
        if (s_footerAnchor == null && s_contentRt != null)
        {
            GameObject anchorGo = new GameObject("FEF_FooterSlot", typeof(RectTransform));
            anchorGo.transform.SetParent(s_contentRt, false);
            s_footerAnchor = (RectTransform)anchorGo.transform;
            s_footerAnchor.anchorMin = s_footerAnchor.anchorMax = new Vector2(.5f, 0f);
            s_footerAnchor.pivot = new Vector2(.5f, .5f);
            s_footerAnchor.anchoredPosition = new Vector2(0f, -32f);
            s_footerAnchor.sizeDelta = new Vector2(170f, 44f);
            changed = true;
        }
        Vector3 footScale = new Vector3(cs, cs, 1f);
        foreach (GameObject fo in new[] { s_raceFooter, s_classFooter, s_subclassFooter })
        {
            RectTransform rt = fo != null ? fo.transform as RectTransform : null;
            if (rt == null) continue;
            SaveRt(rt);
            if ((rt.localScale - footScale).sqrMagnitude > 0.000001f)
            { rt.localScale = footScale; changed = true; }
        }
        if (s_closeButtonRt != null && s_closeButtonRt.gameObject.activeSelf)
            s_closeButtonRt.gameObject.SetActive(false);
        if (s_chooseSubclassButton != null && s_chooseSubclassButton.gameObject.activeSelf)
        { s_chooseSubclassButton.gameObject.SetActive(false); changed = true; }

        // LayoutFooters runs on this pass and the next two after any change or entry, then stops
        // until something changes again.
        if (changed || commit) s_footerFrames = 3;
        if (s_footerFrames > 0)
        {
            s_footerFrames--;
            LayoutFooters();
        }
    }

    // ---- the character glances: two side by side --
    /// Splits the content text into two linked columns side by side (on), or
    /// hands it back to the single block (off).
    private static void LayoutCharacterColumns(bool on, float contentW, float contentH)
    {
        TMP_Text t1 = s_contentText as TMP_Text;
        if (t1 == null) return;
        try
        {
            if (!on)
            {
                // Turning columns off when they are not on does nothing, so RestoreLayout can call
                // this with zero sizes.
                if (!s_colsOn) return;
                s_colsOn = false; s_colFitText = null; s_colFitW = -1f;
                if (s_contentText2 != null) s_contentText2.gameObject.SetActive(false);
                t1.linkedTextComponent = null;
                FitTextBlock(t1, t1.fontSizeMax, 10f, false);
                t1.alignment = s_ctAlign;
                return;
            }
            RectTransform rt1 = t1.transform as RectTransform;
            if (rt1 == null) return;
            if (s_contentText2 == null)
            {
                GameObject g2 = Object.Instantiate(((Component)t1).gameObject, t1.transform.parent);
                g2.name = "ContentText2";
                s_contentText2 = g2.GetComponent<TMP_Text>();
                // The second column never takes raycasts.
                Graphic cg = g2.GetComponent<Graphic>();
                if (cg != null) cg.raycastTarget = false;
                // A clone without TMP_Text is destroyed. s_contentText2 then stays null, and the
                // next pass tries again.
                if (s_contentText2 == null) { Object.Destroy(g2); return; }
            }
            RectTransform rt2 = (RectTransform)s_contentText2.transform;
            // Two columns with 20 px margins and a 36 px gutter. For example, contentW 1000 gives
            // (1000 − 76) / 2 = 462 per column.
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

            if (!s_colsOn)
            {
                s_colsOn = true;
                // The alignment is captured only on the switch to columns, so turning columns off
                // restores the pre-column value.
                s_ctAlign = t1.alignment;
                s_contentText2.text = string.Empty;
                // No autosizing on either column: one shared size is fitted below.
                t1.enableAutoSizing = false;
                s_contentText2.enableAutoSizing = false;
                t1.enableWordWrapping = true;
                s_contentText2.enableWordWrapping = true;
                t1.alignment = TextAlignmentOptions.TopLeft;
                s_contentText2.alignment = TextAlignmentOptions.TopLeft;
                // The first column overflows into the second.
                t1.overflowMode = TextOverflowModes.Linked;
                t1.linkedTextComponent = s_contentText2;
                s_contentText2.overflowMode = TextOverflowModes.Ellipsis;
            }
            // One shared font size for both columns, refitted only when the text
            // or the column width changes.
            string text = t1.text ?? "";
            // The shared size is refitted only when the text changes or the column width moves by
            // half a unit or more.
            if (text == s_colFitText && Mathf.Abs(colW - s_colFitW) < 0.5f) return;
            s_colFitText = text;
            s_colFitW = colW;
            float maxSize = Mathf.Max(12f, t1.fontSizeMax);
            float minSize = 10f;
            float size = maxSize;
            // Sizes step down by 1 from max(12, fontSizeMax). The first size at which the second
            // column stops overflowing is kept. If none fits, the size ends at 10 and the second
            // column's ellipsis cuts the rest.
            for (; size > minSize; size--)
            {
                t1.fontSize = size;
                s_contentText2.fontSize = size;
                t1.ForceMeshUpdate();
                s_contentText2.ForceMeshUpdate();
                if (!s_contentText2.isTextOverflowing) break;
            }
            t1.fontSize = s_contentText2.fontSize = Mathf.Max(minSize, size);
        }
        catch (System.Exception e) { RibbonWarn("character columns: " + e.Message); }
    }

    // ---- codex capture + unwind -----------------------

    private static void EnterRibbon()
    {
        s_ribbonOn = true;
        RectTransform rt = s_frameRt;
        s_frameImg = rt.GetComponent<Image>();
        s_frameImgWasOn = s_frameImg != null && s_frameImg.enabled;
        // The frame image is hidden here only if the board already exists.
        if (s_frameImg != null && s_ribbonBoard != null) s_frameImg.enabled = false;
        s_closeWasOn = s_closeButtonRt != null && s_closeButtonRt.gameObject.activeSelf;
        s_ribbonDeco.Clear();
        var keep = new System.Collections.Generic.HashSet<Transform>();
        if (s_contentRt != null) keep.Add(s_contentRt);
        if (s_sheetTitle != null) keep.Add(s_sheetTitle.transform);
        if (s_closeButtonRt != null) keep.Add(s_closeButtonRt);
        foreach (RectTransform trt in s_tabRts) if (trt != null) keep.Add(trt);
        foreach (RectTransform trt in s_tierRts) if (trt != null) keep.Add(trt);
        foreach (GameObject fgo in new[] { s_raceFooter, s_classFooter, s_subclassFooter })
            if (fgo != null) keep.Add(fgo.transform);
        if (s_ribbonBoard != null) keep.Add(s_ribbonBoard.transform);
        // Diagnostic: what else the frame has, and what we mothball below
        var names = new System.Collections.Generic.List<string>();
        for (int i = 0; i < rt.childCount; i++)
        {
            Transform c = rt.GetChild(i);
            // Kept pieces and the board are neither listed nor hidden.
            if (keep.Contains(c) || c.name == "FEF_SheetBoard") continue;
            names.Add(c.name + (c.gameObject.activeSelf ? "" : "(off)"));
            // Cosmetic decoration: a Graphic with no clickable anywhere in its
            // subtree and no TextMeshPro label.
            bool holder = c.GetComponent<Graphic>() != null && c.GetComponent<Selectable>() == null
                && c.GetComponentInChildren<Selectable>(true) == null;
            bool hasLabel = false;
            foreach (Component other in c.GetComponents<Component>())
                if (other != null && other.GetType().Name.StartsWith("TextMeshPro"))
                { hasLabel = true; break; }
            // Only children that are active now are recorded, so RestoreLayout re-enables just
            // what this hid.
            if (holder && !hasLabel && c.gameObject.activeSelf)
            { s_ribbonDeco.Add(c.gameObject); c.gameObject.SetActive(false); }
        }
        Jotunn.Logger.LogInfo("[FEF sheet] in the Hero Codex; frame's other children: "
            + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "none")
            + "; hidden: " + s_ribbonDeco.Count);
    }

    private static void RestoreLayout()
    {
        s_ribbonOn = false;
        s_cardOn = false;
        // Every transform saved during the codex passes is put back, then the store is cleared so
        // the next entry captures fresh values.
        foreach (var kv in s_rtSaved)
        {
            RectTransform rt = kv.Key;
            if (rt == null) continue;
            RtSave sv = kv.Value;
            rt.anchorMin = sv.AMin; rt.anchorMax = sv.AMax; rt.pivot = sv.Pivot;
            rt.sizeDelta = sv.Size; rt.anchoredPosition = sv.Pos; rt.localScale = sv.Scale;
        }
        s_rtSaved.Clear();
        if (s_ribbonBoard != null) s_ribbonBoard.gameObject.SetActive(false);
        if (s_frameImg != null) s_frameImg.enabled = s_frameImgWasOn;
        foreach (GameObject g in s_ribbonDeco) if (g != null) g.SetActive(true);
        s_ribbonDeco.Clear();
        if (s_closeButtonRt != null && s_closeWasOn) s_closeButtonRt.gameObject.SetActive(true);
        if (s_chooseSubclassButton != null && !s_chooseSubclassButton.gameObject.activeSelf)
            s_chooseSubclassButton.gameObject.SetActive(true);
        // Outside the codex, every tab button is clickable and shown, and the tier rows are
        // hidden.
        foreach (Button b in s_tabBtns) if (b != null) b.interactable = true;
        foreach (RectTransform trt in s_tabRts)
            if (trt != null && !trt.gameObject.activeSelf) trt.gameObject.SetActive(true);
        foreach (RectTransform trt in s_tierRts)
            if (trt != null && trt.gameObject.activeSelf) trt.gameObject.SetActive(false);
        if (s_cardPlaceholder != null) s_cardPlaceholder.SetActive(false);
        LayoutFooters();
        LayoutCharacterColumns(false, 0f, 0f);
        SheetPageHide();
        LdHideAll(null);
        // Pages built for the codex layout are rebuilt for the restored one.
        if (LdIsPageTab(s_activeTab) && IsOpen && Player.m_localPlayer != null) RefreshContent(Player.m_localPlayer);
        LayoutSpellsTab(false);
        if (s_activeTab == 2 && IsOpen && Player.m_localPlayer != null)
            RefreshSpellsUI(Player.m_localPlayer);
    }
}
