/*
 * Builds the character sheet's UGUI objects inside the inventory screen, once per inventory, and
 * keeps them in the partial class's static fields so the other layouts can work on them. Build
 * clears those statics first, then BuildPanel makes the frame, a click catcher, a hidden button
 * template, the title, the tab and tier rows, the content box with one root per tab, Close and the
 * footers, and leaves the panel inactive. Clicks change shared state such as s_activeTab,
 * s_spellTier, s_spellPage, s_featPage and the selected entries, then call RefreshContent or a
 * per-tab refresh. RefreshContent decides which pieces show for the tab and for the
 * codex-or-classic mode, fills texts, and hands placement to RibbonTick when the ribbon is on.
 * Every button is cloned from s_btnTemplate, so the template must exist before the first Btn call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Building the sheet's own UGUI pieces inside the inventory screen, and refreshing them for
    /// the open tab. Everything else (the codex layout, the list-detail pages, the sheet page,
    /// the spells grid layout) works on the objects made here.
    /// </summary>
    public static partial class FairyCharacterSheetPanel
    {
        // The classic (non-codex) window: the frame, with the title and tab row above a content
        // box of 700 x 520 and the Close button under it.
        private const float FrameW = 760f;
        /// <summary>
        /// Worked through the classic layout: the tab row runs from 58 to 92 below the frame top
        /// and the content box from 100 to 620. The Close button is 44 tall and sits 16 above the
        /// bottom, so it spans 640 to 684, leaving a 20 gap under the content.
        /// </summary>
        private const float FrameH = 700f;
        private const float ClassicContentTop = 100f;
        private const float ClassicContentW = 700f;
        private const float ClassicContentH = 520f;
        // Feats on the classic Feats tab: three columns of 14 rows fill one page of 42.
        private const int FeatRowsPerColumn = 14;

        /// <summary>
        /// Lives under an inactive holder, so it never shows or takes a click itself; it is null
        /// until BuildPanel makes it, and ForgetBuilt resets it.
        /// </summary>
        private static Transform s_btnTemplate;

        /// <summary>
        /// Builds the sheet inside the inventory screen. Runs from InventoryGui.Awake; a second
        /// call for the same inventory does nothing, and a new inventory (a new scene) gets a
        /// fresh sheet, since the old objects went with the old one.
        /// </summary>
        public static void Build(InventoryGui gui)
        {
            // With no inventory there is no parent to build under, so nothing is made.
            if (gui == null) return;
            // A panel destroyed with an old scene compares equal to null through Unity's
            // overloaded operator, so only a live panel under this very inventory stops the build.
            if (s_panel != null && s_panel.transform.IsChildOf(gui.transform)) return;
            try
            {
                // Runs before BuildPanel so the Add calls start from empty lists; otherwise index
                // i in s_tabBtns would still point at a button of the old inventory.
                ForgetBuilt();
                BuildPanel(gui);
            }
            catch (Exception e)
            {
                // Passing the exception object logs its full text, stack trace included, and it is
                // not rethrown, so the inventory's own Awake carries on.
                Jotunn.Logger.LogWarning("[FEF sheet] building the character sheet failed: " + e);
            }
        }

        /// The statics still point at the objects of an inventory that is gone; they are
        /// cleared so nothing acts on a destroyed object.
        private static void ForgetBuilt()
        {
            // Every reference to an object is nulled and every flag is set back to its starting
            // value, so the first refresh after a rebuild runs as if the sheet had never been
            // shown.
            s_panel = null; s_frameRt = null; s_contentRt = null; s_footerAnchor = null;
            s_ribbonBoard = null; s_frameImg = null; s_ribbonOn = false; s_cardOn = false;
            s_frameImgWasOn = false; s_closeWasOn = false; s_invHideUntilGone = false;
            s_contentText = null; s_contentText2 = null; s_colsOn = false; s_colFitText = null; s_colFitW = -1f;
            s_cardPlaceholder = null; s_sheetTitle = null; s_closeButtonRt = null;
            s_featsRoot = null; s_spellsRoot = null; s_raceRoot = null; s_classRoot = null; s_subclassRoot = null;
            s_raceFooter = null; s_classFooter = null; s_subclassFooter = null; s_levelUpFooter = null;
            s_featStatusText = null; s_raceStatusText = null; s_classStatusText = null; s_subclassStatusText = null;
            s_takeFeatButton = null; s_featPrevButton = null; s_featNextButton = null;
            s_changeRaceButton = null; s_previewRaceButton = null; s_changeClassButton = null;
            s_chooseSubclassButton = null; s_chooseSubclassTabButton = null; s_levelUpButton = null;
            s_spellStatusText = null; s_spellStatusRt = null; s_spellHintText = null; s_spellHintRt = null;
            s_spellPageTitle = null; s_spellPageTitleRt = null; s_spellCounterText = null; s_spellCounterRt = null;
            s_spellIcon = null; s_spellPrevButton = null; s_spellNextButton = null; s_toggleSpellButton = null;
            s_skipButton = null; s_copyToggleButton = null; s_spellsTabText = null;
            s_sheetPage = null; s_sheetViewport = null; s_sheetContent = null; s_sheetBar = null; s_sheetBarHandle = null;
            // The -1 sizes and the dirty flag can't match any real measurement, so the sheet page
            // is laid out again on its next pass.
            s_sheetSig = null; s_sheetDirty = true; s_sheetW = -1f; s_sheetH = -1f; s_sheetTextWasOn = true;
            // A rect of -1s never equals a real one, so the spell grid is laid out anew; the zero
            // hash and null page list force the pages to be built again.
            s_spellLaidOut = new Vector4(-1f, -1f, -1f, -1f); s_spellHeadHash = 0; s_spellPages = null;
            s_btnTemplate = null;
            // The collections keep their instances and only lose their entries, so code holding
            // them keeps working while the indices start again from 0.
            s_rowRts.Clear(); s_rowBtns.Clear(); s_rowOn.Clear();
            s_tabRts.Clear(); s_tabBtns.Clear(); s_tierRts.Clear(); s_tierBtns.Clear();
            s_ribbonDeco.Clear(); s_rtSaved.Clear(); s_invHidden.Clear(); s_backdropBtns.Clear();
            s_subclassRowButtons.Clear(); s_featRowButtons.Clear(); s_raceRowButtons.Clear(); s_classRowButtons.Clear();
            s_spellRowButtons.Clear(); s_spellRowOrder.Clear(); s_copyRows.Clear(); s_featRowOrder.Clear();
            s_ldPages.Clear();
        }

        /// <summary>
        /// Builds in a fixed order: the font, then the frame and catcher, then the template, then
        /// everything cloned from it. The panel is switched off at the end.
        /// </summary>
        private static void BuildPanel(InventoryGui gui)
        {
            // Falls back to the inventory screen's own transform when it has no inventory root
            // assigned.
            Transform host = gui.m_inventoryRoot != null ? (Transform)gui.m_inventoryRoot : gui.transform;
            // Must run before any MakeText call, since MakeText reads s_bodyFont.
            s_bodyFont = PickBodyFont(gui);

            // The frame is the panel itself: the codex layout moves and sizes it, and its parent
            // (the inventory root) gives the canvas scale.
            GameObject panel = new GameObject("FEF_CharacterSheet", typeof(RectTransform));
            // Passing false keeps local values, so the anchors and size set next are measured in
            // the host's space.
            panel.transform.SetParent(host, false);
            s_panel = panel;
            s_frameRt = (RectTransform)panel.transform;
            // Centre anchors, centre pivot and a zero position put the 760 x 700 frame in the
            // middle of the host.
            s_frameRt.anchorMin = s_frameRt.anchorMax = s_frameRt.pivot = new Vector2(0.5f, 0.5f);
            s_frameRt.anchoredPosition = Vector2.zero;
            s_frameRt.sizeDelta = new Vector2(FrameW, FrameH);
            Image frameImg = panel.AddComponent<Image>();
            frameImg.color = new Color(0.10f, 0.08f, 0.06f, 0.96f);
            // The frame takes raycasts, so a click on its empty board is eaten instead of passing
            // through.
            frameImg.raycastTarget = true;

            // A clear catcher under everything on the sheet: a click that misses the sheet's own
            // pieces stops here instead of reaching the world or the hidden inventory below. It
            // only drops a hover card; the sheet stays up. RefreshContent turns it on with the
            // codex layout only, so the classic window never blocks the inventory beside it.
            GameObject catcher = new GameObject("FEF_ClickCatcher", typeof(RectTransform));
            catcher.transform.SetParent(panel.transform, false);
            RectTransform crt = (RectTransform)catcher.transform;
            crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one;
            // The anchors stretch to the frame and the offsets push each edge 6000 further out.
            // Added before the other children, it draws under them, so every later piece still
            // gets its own clicks.
            crt.offsetMin = new Vector2(-6000f, -6000f); crt.offsetMax = new Vector2(6000f, 6000f);
            Image cimg = catcher.AddComponent<Image>();
            cimg.color = new Color(0f, 0f, 0f, 0f);
            // An Image with zero alpha still takes raycasts in UGUI, so a fully clear catcher
            // still stops clicks.
            cimg.raycastTarget = true;
            Button cb = catcher.AddComponent<Button>();
            // The default colour tint on a clear graphic stays clear.
            cb.targetGraphic = cimg;
            // A stray click only clears the hovered spell and the tip card; it never closes the
            // panel.
            cb.onClick.AddListener(() =>
            {
                FefSpellCardWindow.Hover = null;
                FefTipCard.Hide();
            });
            // Listed so RefreshContent can switch it with the codex flag.
            s_backdropBtns.Add(cb);

            GameObject holder = new GameObject("FEF_Templates", typeof(RectTransform));
            holder.transform.SetParent(panel.transform, false);
            // Inactive before the template goes in, so the template never renders or takes input.
            holder.SetActive(false);
            // Made before the first Btn call, because Btn clones from it.
            s_btnTemplate = MakeButtonTemplate(gui, holder.transform);

            // Title, top centre.
            TextMeshProUGUI title = MakeText(panel.transform, "Title", 26f, SheetBig, TextAlignmentOptions.Center);
            // Anchored at the top centre, 14 below the top edge, 600 wide (760 - 160) and 38 tall.
            RectTransform trt = title.rectTransform;
            trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.anchoredPosition = new Vector2(0f, -14f);
            trt.sizeDelta = new Vector2(FrameW - 160f, 38f);
            title.fontStyle = FontStyles.Bold;
            // The title stays on one line, so a long title runs past its box instead of pushing
            // into the tab row.
            title.enableWordWrapping = false;
            s_sheetTitle = title;

            // The classic tab row. The codex hides it and lets the ribbon pick the tab.
            float tabW = 110f, tabGap = 6f;
            // Centres the row in the frame. For example, six names span 6 * 110 + 5 * 6 = 690,
            // leaving (760 - 690) / 2 = 35 on each side; a row wider than 760 makes tabLeft
            // negative.
            float tabLeft = (FrameW - (TabNames.Length * tabW + (TabNames.Length - 1) * tabGap)) * 0.5f;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // A per-iteration copy, since a lambda capturing i directly would see its final
                // value.
                int tab = i;
                Button b = Btn(panel.transform, "Tab_" + TabNames[i], TabNames[i],
                    new Vector2(tabLeft + i * (tabW + tabGap), -58f), new Vector2(tabW, 34f), () => SelectTab(tab));
                // A button that failed to clone is skipped, so it is never listed or tinted.
                if (b == null) continue;
                s_tabBtns.Add(b);
                s_tabRts.Add((RectTransform)b.transform);
                // Index 2 is the Spells tab, the one RefreshContent fills with the spells root;
                // its label is kept for RefreshSpellsTabBadge.
                if (i == 2) s_spellsTabText = FindTMPText(b.gameObject, "Text");
            }

            // The spell tier row (cantrips, 1st ... 9th). The codex shows the tiers the listed
            // spells are at; the classic window never does.
            for (int i = 0; i <= MaxSpellTier; i++)
            {
                int tier = i;
                // Runs from 0 to MaxSpellTier inclusive, so there are MaxSpellTier + 1 buttons,
                // with tier 0 the cantrips. All of them start at the same spot and are hidden.
                Button b = Btn(panel.transform, "Tier_" + i, FefSpellPickTab.TierLabel(i),
                    new Vector2(0f, -58f), new Vector2(100f, 34f), () => ClickTier(tier));
                if (b == null) continue;
                b.gameObject.SetActive(false);
                s_tierBtns.Add(b);
                s_tierRts.Add((RectTransform)b.transform);
            }

            // The content box.
            GameObject content = new GameObject("Content", typeof(RectTransform));
            // The content box is anchored top centre, 100 below the frame top, 700 x 520.
            content.transform.SetParent(panel.transform, false);
            s_contentRt = (RectTransform)content.transform;
            s_contentRt.anchorMin = s_contentRt.anchorMax = new Vector2(0.5f, 1f);
            s_contentRt.pivot = new Vector2(0.5f, 1f);
            s_contentRt.anchoredPosition = new Vector2(0f, -ClassicContentTop);
            s_contentRt.sizeDelta = new Vector2(ClassicContentW, ClassicContentH);

            // Fills the box with a 20 inset on each side, leaving a 660 x 480 text area; that 660
            // matches the widths used for the headers and picker rows.
            TextMeshProUGUI ct = MakeText(content.transform, "ContentText", 18f, SheetBig, TextAlignmentOptions.TopLeft);
            RectTransform ctr = ct.rectTransform;
            ctr.anchorMin = Vector2.zero; ctr.anchorMax = Vector2.one;
            ctr.offsetMin = new Vector2(20f, 20f); ctr.offsetMax = new Vector2(-20f, -20f);
            s_contentText = ct;
            FitTextBlock(ct, 18f, 10f, true);
            // Read after FitTextBlock, so it holds the alignment the text has once fitted.
            s_ctAlign = ct.alignment;

            // Each root fills the content box and starts inactive; RefreshContent switches on the
            // one for the open tab.
            s_featsRoot = Root(content.transform, "FeatsRoot");
            s_spellsRoot = Root(content.transform, "SpellsRoot");
            s_raceRoot = Root(content.transform, "RaceRoot");
            s_classRoot = Root(content.transform, "ClassRoot");
            s_subclassRoot = Root(content.transform, "SubclassRoot");

            // The roots must exist first, because each builder reads its s_*Root field.
            BuildFeatsRoot();
            BuildSpellsRoot();
            // Race, class and subclass also get the frame, so their footers fill the whole frame
            // rather than the content box.
            BuildRaceRoot(panel.transform);
            BuildClassRoot(panel.transform);
            BuildSubclassRoot(panel.transform);

            // Close, bottom centre. The footers sit beside it (LayoutFooter).
            Button close = Btn(panel.transform, "Close", "Close", Vector2.zero, new Vector2(170f, 44f), () => Close());
            // The zero position passed to Btn is replaced here: the button is anchored bottom
            // centre and lifted 16 off the bottom.
            if (close != null)
            {
                s_closeButtonRt = (RectTransform)close.transform;
                s_closeButtonRt.anchorMin = s_closeButtonRt.anchorMax = new Vector2(0.5f, 0f);
                s_closeButtonRt.pivot = new Vector2(0.5f, 0f);
                s_closeButtonRt.anchoredPosition = new Vector2(0f, 16f);
                s_closeButtonRt.sizeDelta = new Vector2(170f, 44f);
            }

            // Built hidden on the frame; RefreshContent shows it only on tab 0 while a level-up is
            // pending.
            s_levelUpFooter = Footer(panel.transform, "LevelUpFooter");
            // After the level-up window is shown the sheet refreshes, so the footer hides once
            // nothing is pending any more.
            s_levelUpButton = Btn(s_levelUpFooter.transform, "LevelUp", "Level up!", Vector2.zero, new Vector2(SpellRowWidth, 44f), () =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                FefLevelUp.Show(p);
                RefreshContent(p);
            });

            // A new sheet opens on tab 0, the character summary.
            s_activeTab = 0;
            LayoutFooters();
            // Built hidden, so nothing appears until the sheet is opened.
            panel.SetActive(false);
        }

        // ---- the pieces --------------------------------------------------------------------

        private static TMP_FontAsset PickBodyFont(InventoryGui gui)
        {
            // Tries the Take All button's text, then the Craft button's, then the first text
            // anywhere under the inventory, inactive ones included. It stays null when none has a
            // font, and MakeText then leaves TMP's default.
            TMP_FontAsset f = null;
            try
            {
                if (gui.m_takeAllButton != null)
                {
                    TMP_Text t = gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true);
                    if (t != null) f = t.font;
                }
                if (f == null && gui.m_craftButton != null)
                {
                    TMP_Text t = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
                    if (t != null) f = t.font;
                }
                if (f == null)
                    foreach (TMP_Text t in gui.GetComponentsInChildren<TMP_Text>(true))
                        if (t != null && t.font != null) { f = t.font; break; }
            }
            catch (Exception e) { RibbonWarn("font: " + e.Message); }
            return f;
        }

        /// The button every sheet button is cloned from (AddPlainButton): a plain board-coloured
        /// box with a "Text" child, wearing the inventory's own button sprite when it has one.
        private static Transform MakeButtonTemplate(InventoryGui gui, Transform holder)
        {
            // Without a craft button sprite it is a plain brown box.
            GameObject go = new GameObject("ButtonTemplate", typeof(RectTransform));
            go.transform.SetParent(holder, false);
            Image img = go.AddComponent<Image>();
            img.color = new Color(0.30f, 0.22f, 0.14f, 0.95f);
            Image src = gui.m_craftButton != null ? gui.m_craftButton.GetComponent<Image>() : null;
            // Borrows the craft button's sprite and image type, and sets the colour to white so
            // the sprite shows its own colours instead of being tinted brown.
            if (src != null && src.sprite != null)
            {
                img.sprite = src.sprite;
                img.type = src.type;
                img.color = Color.white;
            }
            img.raycastTarget = true;
            Button b = go.AddComponent<Button>();
            b.targetGraphic = img;
            b.transition = Selectable.Transition.ColorTint;
            TextMeshProUGUI t = MakeText(go.transform, "Text", 17f, new Color(1f, 0.93f, 0.8f, 1f), TextAlignmentOptions.Center);
            FillParent(t.rectTransform);
            t.enableWordWrapping = false;
            // The label shrinks from 17 down to 9 to fit, and ends in an ellipsis when even 9 is
            // too wide.
            t.enableAutoSizing = true;
            t.fontSizeMax = 17f;
            t.fontSizeMin = 9f;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return go.transform;
        }

        /// <summary>
        /// Top-left anchors and pivot mean any position given later is measured from the parent's
        /// top-left corner. The text starts empty, wraps, and takes no raycasts, so clicks land on
        /// the graphic beneath it.
        /// </summary>
        private static TextMeshProUGUI MakeText(Transform parent, string name, float size, Color col, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (s_bodyFont != null) t.font = FefLoc.Font(s_bodyFont);
            t.fontSize = size;
            t.color = col;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.raycastTarget = false;
            t.text = "";
            return t;
        }

        /// <summary>
        /// Returns null when AddPlainButton yields none, and every caller checks that. A clone is
        /// forced active and interactable, so it starts usable whatever state the template was in;
        /// callers hide it afterwards when needed.
        /// </summary>
        private static Button Btn(Transform parent, string name, string label, Vector2 topLeft, Vector2 size,
            UnityEngine.Events.UnityAction click)
        {
            Button b = AddPlainButton(parent, s_btnTemplate, name, label, topLeft, size, click);
            if (b == null) return null;
            if (!b.gameObject.activeSelf) b.gameObject.SetActive(true);
            b.interactable = true;
            return b;
        }

        /// <summary>
        /// Fills its parent and starts inactive.
        /// </summary>
        private static GameObject Root(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            FillParent((RectTransform)go.transform);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Same as Root, but it is parented to the frame, so a footer covers the whole window
        /// rather than the content box.
        /// </summary>
        private static GameObject Footer(Transform frame, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(frame, false);
            FillParent((RectTransform)go.transform);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Returned as a Component so the status fields can hold it without a TMP type.
        /// </summary>
        private static Component StatusText(Transform parent, string name, float size)
        {
            TextMeshProUGUI t = MakeText(parent, name, size, SheetBig, TextAlignmentOptions.TopLeft);
            ConfigureBodyText(t, size);
            SetTopAlignment(t);
            return t;
        }

        /// <summary>
        /// Attaches a FefSheetHover; its enter and exit run the given actions.
        /// </summary>
        private static void Hover(GameObject go, Action enter, Action exit)
        {
            FefSheetHover h = go.AddComponent<FefSheetHover>();
            h.Enter = enter;
            h.Exit = exit;
        }

        /// <summary>
        /// Makes one row per FairyFeat value, all hidden at a placeholder spot; RefreshFeatsUI
        /// places, labels and shows the ones on the current page.
        /// </summary>
        private static void BuildFeatsRoot()
        {
            Transform root = s_featsRoot.transform;
            foreach (FairyFeat f in (FairyFeat[])Enum.GetValues(typeof(FairyFeat)))
            {
                FairyFeat feat = f;
                Button b = Btn(root, "Feat_" + f, PrettyName(f.ToString()), new Vector2(20f, -40f),
                    new Vector2(SpellRowWidth, 22f), () => { s_selectedFeat = feat; RefreshFeatsUI(Player.m_localPlayer); });
                // A clicked feat becomes s_selectedFeat and the tab redraws with its description.
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                b.gameObject.SetActive(false);
                s_featRowButtons[f] = b;
            }
            s_featStatusText = StatusText(root, "FeatStatus", 15f);
            // Rows start at 40 and step 24, so the 14th row ends at 40 + 13 * 24 + 22 = 374. The
            // status starts at 40 + 14 * 24 + 8 = 384 and, at 80 tall, ends at 464, just above the
            // buttons at 470.
            SetTopLeft(s_featStatusText.transform as RectTransform, 20f, 40f + FeatRowsPerColumn * 24f + 8f, 660f, 80f);
            s_featPrevButton = Btn(root, "FeatPrev", "< Prev", new Vector2(20f, -470f), new Vector2(100f, 34f), () => StepFeatPage(-1));
            s_featNextButton = Btn(root, "FeatNext", "Next >", new Vector2(130f, -470f), new Vector2(100f, 34f), () => StepFeatPage(1));
            s_takeFeatButton = Btn(root, "TakeFeat", "Take this feat", new Vector2(470f, -470f), new Vector2(210f, 34f), TryTakeSelectedFeat);
        }

        /// <summary>
        /// Only the buttons get a position here; the counter, icon, status, hint and page title are
        /// placed by the spells layout.
        /// </summary>
        private static void BuildSpellsRoot()
        {
            Transform root = s_spellsRoot.transform;
            TextMeshProUGUI counter = MakeText(root, "Counter", 18f, CounterBeige, TextAlignmentOptions.MidlineLeft);
            counter.enableWordWrapping = false;
            s_spellCounterText = counter;
            s_spellCounterRt = counter.rectTransform;

            GameObject icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(root, false);
            s_spellIcon = icon.AddComponent<Image>();
            s_spellIcon.preserveAspect = true;
            s_spellIcon.raycastTarget = false;
            // The icon image stays disabled until a spell with an icon is shown.
            s_spellIcon.enabled = false;

            TextMeshProUGUI status = MakeText(root, "Status", 16f, SheetBig, TextAlignmentOptions.TopLeft);
            FitTextBlock(status, 16f, 10f);
            s_spellStatusText = status;
            s_spellStatusRt = status.rectTransform;

            TextMeshProUGUI hint = MakeText(root, "Hint", 13f, SheetMuted, TextAlignmentOptions.TopLeft);
            FitTextBlock(hint, 13f, 9f);
            s_spellHintText = hint;
            s_spellHintRt = hint.rectTransform;

            TextMeshProUGUI pageTitle = MakeText(root, "PageTitle", 16f, SheetBig, TextAlignmentOptions.Center);
            pageTitle.enableWordWrapping = false;
            s_spellPageTitle = pageTitle;
            s_spellPageTitleRt = pageTitle.rectTransform;

            s_spellPrevButton = Btn(root, "SpellPrev", "< Prev", new Vector2(16f, -460f), new Vector2(100f, 34f), () => StepSpellPage(-1));
            s_spellNextButton = Btn(root, "SpellNext", "Next >", new Vector2(126f, -460f), new Vector2(100f, 34f), () => StepSpellPage(1));
            s_toggleSpellButton = Btn(root, "SpellLearn", "Learn", new Vector2(236f, -460f), new Vector2(200f, 34f), () =>
            {
                if (s_selectedSpell.HasValue) PickSelectedSpell(s_selectedSpell.Value);
            });
            // Shares the same template, then is forced on and interactable like a Btn clone.
            BuildSkipButton(root, s_btnTemplate);
            if (s_skipButton != null) { s_skipButton.gameObject.SetActive(true); s_skipButton.interactable = true; }
            s_copyToggleButton = Btn(root, "CopyToggle", "Copy scrolls", new Vector2(500f, -460f), new Vector2(180f, 34f), () =>
            {
                s_copyMode = !s_copyMode;
                RefreshSpellsUI(Player.m_localPlayer);
            });
            // The copy toggle starts hidden.
            if (s_copyToggleButton != null) s_copyToggleButton.gameObject.SetActive(false);

            // A fixed pool of CopyRowSlots buttons; each click passes its slot index, not an
            // entry.
            for (int i = 0; i < CopyRowSlots; i++)
            {
                int slot = i;
                Button b = Btn(root, "CopyRow" + i, "", new Vector2(16f, -80f), s_copyCell, () => OnCopyRowClicked(slot));
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                b.gameObject.SetActive(false);
                s_copyRows.Add(b);
            }

            // A duplicate spell Id would overwrite its dictionary entry and appear twice in
            // s_spellRowOrder, so only the first definition with a given Id gets a button.
            HashSet<FairyAbility> seen = new HashSet<FairyAbility>();
            foreach (FairySpellDef def in FairySpellDefs.All)
            {
                if (def == null || !seen.Add(def.Id)) continue;
                FairyAbility ability = def.Id;
                // Falls back to the enum name when localisation isn't up yet.
                string label = Localization.instance != null ? Localization.instance.Localize(def.DisplayNameToken) : ability.ToString();
                Button b = Btn(root, "Spell_" + ability, label, new Vector2(16f, -80f), s_spellCell, () => OnSpellRowClicked(ability));
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                // On exit the hovered spell is cleared only if it is still this one, so a newer
                // hover on another row isn't wiped.
                Hover(b.gameObject, () => ShowSpellHoverDescription(ability), () =>
                {
                    if (FefSpellCardWindow.Hover == ability) FefSpellCardWindow.Hover = null;
                    FefTipCard.Hide();
                });
                b.gameObject.SetActive(false);
                s_spellRowButtons[ability] = b;
                // The order list keeps FairySpellDefs.All order for layout, which the dictionary
                // does not promise.
                s_spellRowOrder.Add(ability);
            }
        }

        /// <summary>
        /// Race tiles stay active here; ReflowPickerRows later decides which show and where.
        /// </summary>
        private static void BuildRaceRoot(Transform frame)
        {
            Transform root = s_raceRoot.transform;
            TextMeshProUGUI head = MakeText(root, "Header", 16f, SheetMuted, TextAlignmentOptions.MidlineLeft);
            SetTopLeft(head.rectTransform, 20f, 10f, 660f, 30f);
            head.text = FefLoc.L("Pick a race to read about it; Preview shows it on you, Change Race takes it.");
            foreach (FenringOption o in RaceCatalog.Options)
            {
                string id = o.Id;
                // The label is the localised display name, or the raw id before localisation
                // exists.
                Button b = Btn(root, "Race_" + id, Localization.instance != null ? Localization.instance.Localize(o.DisplayNameToken) : id,
                    new Vector2(20f, -46f), new Vector2(127f, 22f), () => { s_selectedRaceId = id; RefreshRaceUI(Player.m_localPlayer); });
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                // Leaving a tile brings back the description of the character's race or the picked
                // one.
                Hover(b.gameObject, () => ShowRaceHoverDescription(id), () => ShowCurrentOrSelectedRaceDescription(Player.m_localPlayer));
                s_raceRowButtons[id] = b;
            }
            s_raceStatusText = StatusText(root, "RaceStatus", 15f);
            // The footer holds Change Race and Preview on the frame, where LayoutFooters places
            // them.
            s_raceFooter = Footer(frame, "RaceFooter");
            s_changeRaceButton = Btn(s_raceFooter.transform, "ChangeRace", "Change Race", Vector2.zero, new Vector2(SpellRowWidth, 44f), TryChangeSelectedRace);
            s_previewRaceButton = Btn(s_raceFooter.transform, "PreviewRace", "Preview", Vector2.zero, new Vector2(SpellRowWidth, 44f), ToggleRacePreview);
        }

        /// <summary>
        /// Built like the race picker, with wider 160 tiles and no preview.
        /// </summary>
        private static void BuildClassRoot(Transform frame)
        {
            Transform root = s_classRoot.transform;
            TextMeshProUGUI head = MakeText(root, "Header", 16f, SheetMuted, TextAlignmentOptions.MidlineLeft);
            SetTopLeft(head.rectTransform, 20f, 10f, 660f, 30f);
            head.text = FefLoc.L("Pick a class to read about it; Change Class takes it.");
            foreach (FenringOption o in ClassCatalog.Options)
            {
                string id = o.Id;
                Button b = Btn(root, "Class_" + id, Localization.instance != null ? Localization.instance.Localize(o.DisplayNameToken) : id,
                    new Vector2(20f, -46f), new Vector2(160f, 22f), () => { s_selectedClassId = id; RefreshClassUI(Player.m_localPlayer); });
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                Hover(b.gameObject, () => ShowClassHoverDescription(id), () => ShowCurrentOrSelectedClassDescription(Player.m_localPlayer));
                s_classRowButtons[id] = b;
            }
            s_classStatusText = StatusText(root, "ClassStatus", 15f);
            s_classFooter = Footer(frame, "ClassFooter");
            s_changeClassButton = Btn(s_classFooter.transform, "ChangeClass", "Change Class", Vector2.zero, new Vector2(SpellRowWidth, 44f), TryChangeSelectedClass);
            // Jumps straight to tab 5, the subclass tab.
            s_chooseSubclassButton = Btn(s_classFooter.transform, "ToSubclass", "Choose Subclass", Vector2.zero, new Vector2(SpellRowWidth, 44f), () => SelectTab(5));
        }

        /// <summary>
        /// Subclass rows are fixed slots, not one per subclass; each slot maps to an entry of
        /// SubclassesFor(player) at click time.
        /// </summary>
        private static void BuildSubclassRoot(Transform frame)
        {
            Transform root = s_subclassRoot.transform;
            TextMeshProUGUI head = MakeText(root, "Header", 16f, SheetMuted, TextAlignmentOptions.MidlineLeft);
            SetTopLeft(head.rectTransform, 20f, 10f, 660f, 30f);
            head.text = FefLoc.L("Your class's subclasses. Pick one to read about it, then Choose Subclass.");
            for (int i = 0; i < SubclassSlots; i++)
            {
                int slot = i;
                // Two columns 335 apart, with a new row every 25: for example, slot 3 sits at x =
                // 20 + 335 = 355 and y = -46 - 25 = -71. Labels start empty.
                Button b = Btn(root, "Subclass" + i, "", new Vector2(20f + (i % 2) * 335f, -46f - (i / 2) * 25f), new Vector2(320f, 22f), () =>
                {
                    Player p = Player.m_localPlayer;
                    List<SubclassDef> defs = SubclassesFor(p);
                    // A click on a slot past the class's subclass count changes nothing but still
                    // redraws.
                    if (slot < defs.Count) s_selectedSubclassId = defs[slot].Id;
                    RefreshSubclassUI(p);
                });
                if (b == null) continue;
                FitTMPText(FindTMPText(b.gameObject, "Text"), 9f);
                // The "slot" key format here matches the dictionary key below.
                Hover(b.gameObject, () => ShowSubclassHoverDescription("slot" + slot), () => RefreshSubclassUI(Player.m_localPlayer));
                s_subclassRowButtons["slot" + i] = b;
            }
            s_subclassStatusText = StatusText(root, "SubclassStatus", 15f);
            s_subclassFooter = Footer(frame, "SubclassFooter");
            s_chooseSubclassTabButton = Btn(s_subclassFooter.transform, "ChooseSubclass", "Choose Subclass", Vector2.zero, new Vector2(SpellRowWidth, 44f), TryChooseSelectedSubclass);
        }

        // ---- clicks ------------------------------------------------------------------------

        private static void SelectTab(int tab)
        {
            // Out-of-range tabs are clamped, so 99 becomes LdLastTab. Copy mode belongs to the
            // spells tab and is dropped on any other tab.
            s_activeTab = Mathf.Clamp(tab, 0, LdLastTab);
            if (s_activeTab != 2) s_copyMode = false;
            Player p = Player.m_localPlayer;
            // The tab is recorded even with no local player; the redraw waits for one.
            if (p == null) return;
            RefreshContent(p);
            RibbonTick();
        }

        private static void ClickTier(int tier)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            s_spellTier = tier;
            // A new tier starts on its first page, since the old page number may not exist there.
            s_spellPage = 0;
            RefreshSpellsUI(p);
            RibbonTick();
        }

        private static void StepSpellPage(int dir)
        {
            Player p = Player.m_localPlayer;
            int n = s_spellPages != null ? s_spellPages.Count : 0;
            if (p == null || n <= 1) return;
            // Wraps both ways, since C# % keeps the dividend's sign. With n = 3 and page 0, Prev
            // gives (-1 % 3 + 3) % 3 = 2.
            s_spellPage = ((s_spellPage + dir) % n + n) % n;
            RefreshSpellsUI(p);
        }

        private static void StepFeatPage(int dir)
        {
            Player p = Player.m_localPlayer;
            int n = FeatPageCount();
            if (p == null || n <= 1) return;
            // Uses the same wrap as the spell pages; with n = 3 and page 2, Next gives (3 % 3 + 3)
            // % 3 = 0.
            s_featPage = ((s_featPage + dir) % n + n) % n;
            RefreshFeatsUI(p);
        }

        /// The Feats page's Take button (and the classic Feats tab's): spends a pick on the
        /// selected feat, or says why it can't.
        private static void TryTakeSelectedFeat()
        {
            // Needs both a local player with a FairyFeatState and a selected feat; otherwise the
            // click does nothing.
            Player p = Player.m_localPlayer;
            if (p == null || !s_selectedFeat.HasValue) return;
            FairyFeatState fs = p.GetComponent<FairyFeatState>();
            if (fs == null) return;
            FairyFeat f = s_selectedFeat.Value;
            if (fs.TryTakeFeat(f, out string why))
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Feat taken") + ": " + FefLoc.L(PrettyName(f.ToString())));
            else if (!string.IsNullOrEmpty(why))
                p.Message(MessageHud.MessageType.Center, Localization.instance != null ? Localization.instance.Localize(FefLoc.L(why)) : why);
            // Whether the take worked or failed, page 1's list-detail view is marked dirty so the
            // codex redraws it. The classic tab redraws only while it is open, and a badge failure
            // is ignored.
            if (s_ldPages.TryGetValue(1, out LdPage pg)) pg.Dirty = true;
            if (s_activeTab == 1) RefreshFeatsUI(p);
            try { FefRibbon.RefreshBadge(); } catch { }
        }

        // ---- refreshing --------------------------------------------------------------------

        /// <summary>
        /// Brings the open tab up to date: which pieces show, the title, the tab's own rows and
        /// texts, and the Level up button. The codex layout then places them (RibbonTick).
        /// </summary>
        private static void RefreshContent(Player player)
        {
            // Requires a built panel.
            if (player == null || s_panel == null) return;
            // A hover left over from before is dropped, so the card area shows the picked spell.
            FefSpellCardWindow.Hover = null;
            int tab = s_activeTab;
            // Counts as codex when the ribbon is wanted but not yet on, so the first refresh
            // already hides the classic-only pieces.
            bool codex = s_ribbonOn || RibbonWanted;
            bool page = LdIsPageTab(tab);

            // The spells root serves both layouts; the feats, race, class and subclass pieces
            // belong to the classic window only.
            SetOn(s_spellsRoot, tab == 2);
            SetOn(s_featsRoot, tab == 1 && !codex);
            SetOn(s_raceRoot, tab == 3 && !codex);
            SetOn(s_raceFooter, tab == 3 && !codex);
            SetOn(s_classRoot, tab == 4 && !codex);
            SetOn(s_classFooter, tab == 4 && !codex);
            SetOn(s_subclassRoot, tab == 5 && !codex);
            SetOn(s_subclassFooter, tab == 5 && !codex);
            foreach (Button b in s_backdropBtns) if (b != null) SetOn(b.gameObject, codex);

            // The plain text block: the character summary on tab 0, and the classic window's
            // stand-in for the pages that only the codex lays out. Empty elsewhere, since the
            // codex turns it back on whenever it leaves the sheet page.
            string text = "";
            // Tabs 0 to 5 other than 0 get empty text; the classic fallback applies to tabs 6 and
            // up only.
            if (tab == 0) text = BuildCharacterTabText(player);
            else if (!codex && tab >= 6) text = ClassicPageText(player, tab);
            SetTMPText(s_contentText, text);
            if (!codex && s_contentText != null)
            {
                // In the classic window the text shows on tab 0 and tabs 6 and up; the codex
                // controls it otherwise.
                SetOn(s_contentText.gameObject, tab == 0 || tab >= 6);
                s_sheetTextWasOn = true;
            }

            // Tab 0 only marks the sheet page dirty, so the codex rebuilds it; in the classic
            // window, tab 1 sets its own paged title inside RefreshFeatsUI.
            switch (tab)
            {
                case 0: SetSheetTitle(FefLoc.L("Character")); s_sheetDirty = true; break;
                case 1: if (!codex) RefreshFeatsUI(player); else SetSheetTitle(FefLoc.L("Feats")); break;
                case 2: RefreshSpellsUI(player); break;
                case 3: RefreshRaceUI(player); SetSheetTitle(FefLoc.L("Race")); break;
                case 4: RefreshClassUI(player); SetSheetTitle(FefLoc.L("Class")); break;
                case 5: RefreshSubclassUI(player); SetSheetTitle(FefLoc.L("Subclass")); break;
                // Tabs past 5 take their title from their list-detail page, or an empty one when
                // it has none.
                default: SetSheetTitle(FefLoc.L(LdGet(tab).Title ?? "")); break;
            }
            if (page && s_ldPages.TryGetValue(tab, out LdPage pg)) pg.Dirty = true;

            // Shown only on tab 0 while FefLevelUp reports a pending level.
            bool levelUp = tab == 0 && FefLevelUp.Pending(player);
            SetOn(s_levelUpFooter, levelUp);
            // The classic window puts the Level up button where Close is, so Close gives way
            // while it shows; the codex has no Close.
            if (!codex && s_closeButtonRt != null) SetOn(s_closeButtonRt.gameObject, !levelUp);

            // Tints only the tab that is open, matching its index in s_tabBtns.
            for (int i = 0; i < s_tabBtns.Count; i++) SetRowTint(s_tabBtns[i], i == tab, false);
            RefreshSpellsTabBadge(player);
            s_footerFrames = 3;
            LayoutFooters();
            // The codex lays the page out now, so what was just refreshed is in place (and a
            // list-detail page exists) before anything reads it.
            if (s_ribbonOn) RibbonTick();
        }

        /// <summary>
        /// Tolerates null, and calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetOn(GameObject go, bool on)
        {
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        /// The classic Feats tab: every feat as a row, 42 to a page, with the selected feat's
        /// description and the Take button under them.
        private static void RefreshFeatsUI(Player player)
        {
            // Builds its order from LdFeatRows, the codex's own list, so both layouts list feats
            // the same way.
            if (player == null) return;
            List<LdRow> rows = LdFeatRows(player);
            s_featRowOrder.Clear();
            Dictionary<FairyFeat, LdRow> byFeat = new Dictionary<FairyFeat, LdRow>();
            foreach (LdRow r in rows)
                if (Enum.TryParse(r.Key, out FairyFeat f) && !byFeat.ContainsKey(f)) { byFeat[f] = r; s_featRowOrder.Add(f); }
            int pages = FeatPageCount();
            // A page that no longer exists, for example after the list shrank, goes back to the
            // first page.
            if (s_featPage >= pages || s_featPage < 0) s_featPage = 0;
            int first = s_featPage * FeatsPerPage;
            HashSet<FairyFeat> shown = new HashSet<FairyFeat>();
            for (int i = first; i < s_featRowOrder.Count && i < first + FeatsPerPage; i++)
            {
                // Shows the slice from first up to first + FeatsPerPage; at 42 a page, page 1
                // covers indices 42 to 83.
                FairyFeat f = s_featRowOrder[i];
                if (!s_featRowButtons.TryGetValue(f, out Button b) || b == null) continue;
                shown.Add(f);
                int k = i - first;
                // Column k / 14, row k % 14: for k = 15 that is column 1, row 1, at x = 20 +
                // SpellRowWidth + SpellColGap and y = 40 + 24 = 64.
                SetTopLeft(b.transform as RectTransform, 20f + (k / FeatRowsPerColumn) * (SpellRowWidth + SpellColGap),
                    40f + (k % FeatRowsPerColumn) * 24f, SpellRowWidth, 22f);
                SetOn(b.gameObject, true);
                LdRow r = byFeat[f];
                SetTMPText(FindTMPText(b.gameObject, "Text"), r.Label);
                SetRowTint(b, s_selectedFeat.HasValue && s_selectedFeat.Value == f, r.Owned);
            }
            // Hides every row not placed on this page, including feats that LdFeatRows left out.
            foreach (KeyValuePair<FairyFeat, Button> kv in s_featRowButtons)
                if (kv.Value != null && !shown.Contains(kv.Key)) SetOn(kv.Value.gameObject, false);

            bool pager = pages > 1;
            if (s_featPrevButton != null) SetOn(s_featPrevButton.gameObject, pager);
            if (s_featNextButton != null) SetOn(s_featNextButton.gameObject, pager);
            // Page numbers are shown counting from 1, so page index 1 of 3 reads "2 / 3".
            SetSheetTitle(pager ? string.Format(FefLoc.L("Feats (page {0} / {1})"), s_featPage + 1, pages) : FefLoc.L("Feats"));

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(LdFeatStatus(player));
            bool ok = false;
            if (s_selectedFeat.HasValue)
            {
                LdCard c = LdFeatCard(player, s_selectedFeat.Value.ToString());
                // The Take button is enabled only when the card's primary action is allowed.
                ok = c.PrimaryOk;
                sb.Append(PrettyName(s_selectedFeat.Value.ToString())).Append(" - ").AppendLine(FeatDescription(s_selectedFeat.Value));
                // Unmet requirements are prefixed with "(!) "; the card's reason is added only
                // when taking is blocked.
                foreach (LdReq q in c.Reqs) sb.AppendLine((q.Met ? "" : "(!) ") + q.Text);
                if (!ok && !string.IsNullOrEmpty(c.Why)) sb.AppendLine(c.Why);
            }
            else sb.AppendLine(FefLoc.L("Click a feat to read about it, then Take this feat to spend a pick on it."));
            // TrimEnd removes the last AppendLine's newline.
            SetTMPText(s_featStatusText, sb.ToString().TrimEnd());
            if (s_takeFeatButton != null) s_takeFeatButton.interactable = ok;
        }

        /// The classic window's text for a tab that only the codex lays out as a list-detail
        /// page: its status, the picked (or first) entry's card, and the whole list.
        private static string ClassicPageText(Player p, int tab)
        {
            // Builds a read-only text view of a list-detail page for the classic window.
            LdPage pg = LdGet(tab);
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine(pg.Status(p));
                List<LdRow> rows = pg.Rows(p);
                string sel = pg.Selected();
                // A selection that isn't among the rows falls back to the first owned row, then
                // the first row, and is null for an empty list.
                if (sel == null || !rows.Any(r => r.Key == sel))
                    sel = rows.Count > 0 ? (rows.FirstOrDefault(r => r.Owned) ?? rows[0]).Key : null;
                if (sel != null)
                {
                    LdCard c = pg.Card(p, sel);
                    sb.AppendLine();
                    sb.AppendLine(c.Title);
                    if (!string.IsNullOrEmpty(c.Summary)) sb.AppendLine(c.Summary);
                    foreach (string g in c.Gives) sb.AppendLine(g);
                    foreach (string f in c.Facts) sb.AppendLine(f);
                }
                if (rows.Count > 0)
                {
                    sb.AppendLine();
                    // Owned entries are bracketed in the comma-separated list.
                    sb.AppendLine(string.Join(", ", rows.Select(r => r.Owned ? "[" + r.Label + "]" : r.Label).ToArray()));
                }
                sb.AppendLine();
                sb.Append(FefLoc.L("Choosing here needs the Hero Codex layout (the ribbon setting)."));
            }
            catch (Exception e) { RibbonWarn("classic page " + tab + ": " + e.Message); }
            // When a page call throws, the error is logged and whatever text was built so far is
            // returned.
            return sb.ToString();
        }

        /// <summary>
        /// Whether a race's pick tile shows: a race the world allows, or the character's own
        /// race whatever the world says.
        /// </summary>
        internal static bool RaceRowVisible(Player player, string id)
        {
            // An empty id never shows; the character's own race stays visible even where the world
            // disallows it.
            if (string.IsNullOrEmpty(id)) return false;
            if (FefAllowed.RaceAllowed(id)) return true;
            return player != null && Race.Get(player) == id;
        }

        /// <summary>
        /// Lays the visible pick tiles out in a grid of `cols` columns under the header, hides
        /// the others, relabels them, and moves the tab's status text under the last row.
        /// Returns how many tiles show.
        /// </summary>
        private static int ReflowPickerRows(Dictionary<string, Button> rows, int cols,
            Func<string, string> label, Func<string, bool> visible)
        {
            // At least one column is used, which also avoids a division by zero.
            cols = Mathf.Max(1, cols);
            const float inner = 660f, gap = 5f;
            // Splits the 660 width between columns with 5 gaps; three columns give (660 - 10) / 3
            // = 216.67 each.
            float w = (inner - (cols - 1) * gap) / cols;
            int n = 0;
            foreach (KeyValuePair<string, Button> kv in rows)
            {
                Button b = kv.Value;
                if (b == null) continue;
                bool on = visible == null || visible(kv.Key);
                SetOn(b.gameObject, on);
                if (!on) continue;
                // The n-th visible tile goes to column n % cols, row n / cols. With three columns,
                // n = 4 lands at x = 20 + 216.67 + 5 = 241.67 and y = 46 + 25 = 71; hidden tiles
                // take no slot.
                SetTopLeft(b.transform as RectTransform, 20f + (n % cols) * (w + gap), 46f + (n / cols) * 25f, w, 22f);
                if (label != null) SetTMPText(FindTMPText(b.gameObject, "Text"), label(kv.Key));
                n++;
            }
            Component status = rows == s_raceRowButtons ? s_raceStatusText : rows == s_classRowButtons ? s_classStatusText : null;
            // The status is chosen by which dictionary was passed in; for any other dictionary
            // none is moved. Its place and height come from the visible count and the column
            // count.
            if (status != null)
                SetTopLeft(status.transform as RectTransform, 20f, -PickerStatusY(n, cols), inner, PickerStatusHeight(n, cols));
            return n;
        }
    }

    /// Pointer enter/exit on a sheet row, for the hover card and descriptions.
    public class FefSheetHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by the Hover helper.
        /// </summary>
        public Action Enter;
        public Action Exit;
        /// <summary>
        /// True between an enter and its exit, so OnDisable sends an exit only for a pointer that
        /// actually entered.
        /// </summary>
        private bool _over;

        public void OnPointerEnter(PointerEventData e)
        {
            _over = true;
            // A throwing callback is logged rather than left to escape into the event system.
            try { Enter?.Invoke(); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF sheet] hover: " + ex.Message); }
        }

        public void OnPointerExit(PointerEventData e) { Leave(); }

        // A row hidden under the pointer never gets its exit event.
        private void OnDisable() { if (_over) Leave(); }

        /// <summary>
        /// The flag is cleared first, so a later disable doesn't send the exit a second time.
        /// </summary>
        private void Leave()
        {
            _over = false;
            try { Exit?.Invoke(); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF sheet] hover: " + ex.Message); }
        }
    }
}
