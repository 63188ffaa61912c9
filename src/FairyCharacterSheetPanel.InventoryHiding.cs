/*
 * Hides the game's inventory UI behind the character sheet and also holds assorted sheet helpers
 * that share the partial class's static state. CollectInventoryPieces gathers the UI transforms
 * around the panel plus the player, container and crafting roots, gives each a CanvasGroup and
 * records its original alpha, raycast and interactable values in s_invHidden.
 * UpdateInventoryHidden then zeroes those groups while hiding is wanted, and RestoreInventory
 * writes the recorded values back and empties the list. ResetOnInventoryClose sets
 * s_invHideUntilGone so recorded pieces stay hidden after the sheet closes until the inventory
 * itself is gone. The rest toggles the panel, commits race and class choices, builds description
 * strings and exposes self-test accessors that read widget state or invoke button clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Shows a hint text in the spell card area and hides it whenever the conditions below
        /// fail. It is built lazily by cloning the sheet title, so it inherits the title's styling,
        /// and later calls only reposition it.
        /// </summary>
        private static void LayoutCardPlaceholder(bool card, float leftLocal, float topLocal,
            float w, float h)
        {
            bool show;
            // Shown only with the ribbon on, tab index 2 active, no spell card window open, an
            // area larger than 40 by 40, at least one visible spell and copy mode off; for example
            // w=300 and h=30 keeps it hidden.
            if (card && s_ribbonOn && s_activeTab == 2 && !FefSpellCardWindow.Current.HasValue && w > 40f && h > 40f && s_spellVisible.Count > 0 && !s_copyMode)
            { show = true; } else { show = false; }
            if (!show)
            {
                if ((s_cardPlaceholder != null) && s_cardPlaceholder.activeSelf)
                { s_cardPlaceholder.SetActive(false); }
                return;
            }
            if (s_cardPlaceholder == null)
            {
                // With no title to clone or no frame to parent it to, nothing is created and the
                // next call tries again.
                if ((s_sheetTitle == null) || (s_frameRt == null)) return;
                GameObject ph = Object.Instantiate(s_sheetTitle.gameObject, s_frameRt);
                ph.name = "FEF_SpellCardPlaceholder";
                Graphic phg = ph.GetComponent<Graphic>();
                // Raycasts are turned off so the clone never catches clicks aimed at the area
                // beneath it.
                if (phg != null) phg.raycastTarget = false;
                TMP_Text ptxt = ph.GetComponent<TMP_Text>();
                UseBodyFont(ptxt);
                FitTextBlock(ptxt, 22f, 12f, false);
                if (ptxt != null)
                {
                    ptxt.alignment = TextAlignmentOptions.Center;
                    ptxt.color = new Color(1f, 1f, 1f, 0.55f);
                }
                SetTMPText(ptxt, "Pick a spell on the left to see its card here.");
                s_cardPlaceholder = ph;
            }
            // Every property below is written only when it differs, so calling this each frame
            // leaves an already placed placeholder untouched.
            if (!s_cardPlaceholder.activeSelf) s_cardPlaceholder.SetActive(true);
            RectTransform ph2 = (RectTransform)s_cardPlaceholder.transform;
            Vector2 center = new Vector2(0.5f, 0.5f);
            // Anchors at the frame centre with a top-left pivot make leftLocal and topLocal
            // offsets from the frame centre to the placeholder's top-left corner.
            if (!(Near(ph2.anchorMin, center) && Near(ph2.anchorMax, center)))
            { ph2.anchorMin = center; ph2.anchorMax = center; }
            if (!Near(ph2.pivot, new Vector2(0f, 1f))) ph2.pivot = new Vector2(0f, 1f);
            if ((ph2.localScale - Vector3.one).sqrMagnitude > 1e-06f) ph2.localScale = Vector3.one;
            Vector2 pos = new Vector2(leftLocal, topLocal);
            if ((ph2.anchoredPosition - pos).sqrMagnitude > 0.01f) ph2.anchoredPosition = pos;
            // Height is capped at 200, so h=350 gives 200 while h=120 stays 120; the width is used
            // as passed.
            Vector2 sz = new Vector2(w, Mathf.Min(h, 200f));
            if ((ph2.sizeDelta - sz).sqrMagnitude > 0.01f) ph2.sizeDelta = sz;
        }

        /// <summary>
        /// Decides each call whether the recorded inventory pieces should be hidden, and either
        /// zeroes them or restores them.
        /// </summary>
        private static void UpdateInventoryHidden(bool ribbon)
        {
            InventoryGui gui = InventoryGui.instance;
            bool guiOpen = false;
            // Any exception while reading the player inventory object leaves guiOpen false.
            try { guiOpen = gui != null && gui.m_player != null && gui.m_player.gameObject.activeInHierarchy; }
            catch { }
            // Hiding is wanted while the sheet is open, or, after a close has set
            // s_invHideUntilGone, while the player inventory object is still active but
            // InventoryGui no longer reports itself visible.
            bool wantHidden = ribbon && gui != null && (IsOpen || (s_invHideUntilGone && guiOpen && !InventoryGui.IsVisible()));
            // Once the sheet is closed and hiding is no longer wanted, the lingering flag is
            // cleared so a later close starts fresh.
            if (!IsOpen && !wantHidden) s_invHideUntilGone = false;
            if (!wantHidden) { RestoreInventory(); return; }
            // During race preview, hiding does not begin if nothing has been recorded yet.
            if (s_racePreviewOn && s_invHidden.Count == 0) return;
            // New pieces are collected only while the sheet is open; after a close, only the
            // groups already recorded are kept hidden.
            if (IsOpen) CollectInventoryPieces(gui);
            foreach (HiddenGroup hg in s_invHidden)
            {
                if (hg.Group == null) continue;
                // Each value is written only when it is not already off, so repeated calls cost
                // nothing once hidden.
                if (hg.Group.alpha != 0f) hg.Group.alpha = 0f;
                if (hg.Group.blocksRaycasts) hg.Group.blocksRaycasts = false;
                if (hg.Group.interactable) hg.Group.interactable = false;
            }
        }

        /// <summary>
        /// Fills s_invHidden with CanvasGroups for every UI piece around the panel, never the panel
        /// or its own ancestors.
        /// </summary>
        private static void CollectInventoryPieces(InventoryGui gui)
        {
            s_pieceBuf.Clear();
            Transform panel = s_panel.transform;
            Transform guiRoot = gui.transform;
            // The climb adds each sibling along the path from the panel up to the inventory root.
            // For example, with guiRoot > A > panel, where A has siblings B and C and the panel
            // has sibling D, the buffer gets D, then B and C.
            if (panel.IsChildOf(guiRoot))
            {
                Transform walk = panel;
                // The parent check stops the climb at a scene root if the walk never meets
                // guiRoot.
                while (walk != null && walk != guiRoot && walk.parent != null)
                {
                    Transform par = walk.parent;
                    for (int i = 0; i < par.childCount; i++)
                    { Transform ch = par.GetChild(i); if (ch != walk) s_pieceBuf.Add(ch); }
                    if (par == guiRoot) break;
                    walk = par;
                }
            }
            // The three named roots are added unless they contain the panel, since hiding one of
            // those would hide the sheet too. Roots already in the buffer are not added again.
            foreach (Transform root in new Transform[] { gui.m_player, gui.m_container, gui.m_crafting })
            {
                if (root == null) continue;
                if (panel.IsChildOf(root)) continue;
                if (!s_pieceBuf.Contains(root)) s_pieceBuf.Add(root);
            }
            foreach (Transform t in s_pieceBuf)
            {
                // Only RectTransforms are taken, so only UI elements get hidden.
                if (t == null || !(t is RectTransform)) continue;
                CanvasGroup cg = t.GetComponent<CanvasGroup>();
                // A group that is already recorded is skipped. Re-recording it after it was zeroed
                // would store alpha 0 as its original and leave it invisible after restore.
                bool dup = false;
                foreach (HiddenGroup hg in s_invHidden)
                    if (hg.Group == cg && cg != null) { dup = true; break; }
                if (dup) continue;
                // A CanvasGroup is added when the piece has none; it stays on the object after
                // restore with its recorded defaults.
                if (cg == null) cg = t.gameObject.AddComponent<CanvasGroup>();
                if (cg == null) continue;
                // Original state is captured here, before UpdateInventoryHidden zeroes it, and
                // RestoreInventory relies on it.
                s_invHidden.Add(new HiddenGroup { Group = cg, Alpha = cg.alpha,
                    Blocks = cg.blocksRaycasts, Interactable = cg.interactable });
            }
        }

        /// <summary>
        /// Writes the recorded state back to each surviving group and clears the list, so the next
        /// collection records fresh originals. Destroyed groups are skipped.
        /// </summary>
        private static void RestoreInventory()
        {
            if (s_invHidden.Count == 0) return;
            foreach (HiddenGroup hg in s_invHidden)
            { if (hg.Group == null) continue; hg.Group.alpha = hg.Alpha;
              hg.Group.blocksRaycasts = hg.Blocks; hg.Group.interactable = hg.Interactable; }
            s_invHidden.Clear();
        }

        /// <summary>
        /// True only when the panel exists, is active and tab index 3 is selected.
        /// </summary>
        public static bool IsRaceTabOpenAndActive()
        { return s_panel != null && s_panel.activeSelf && s_activeTab == 3; }

        public static GameObject PanelObject { get { return s_panel; } }

        /// <summary>
        /// Lists the labels of active tab buttons, then of active tier buttons; a tier whose text
        /// cannot be read falls back to FefSpellPickTab.TierLabel.
        /// </summary>
        public static List<string> SelfTestTabRow()
        {
            List<string> outList = new List<string>();
            // The loop stops at the shorter of the button list and TabNames, so the two never
            // index out of range.
            for (int i = 0; i < s_tabRts.Count && i < TabNames.Length; i++)
            {
                if (s_tabRts[i] != null && s_tabRts[i].gameObject.activeInHierarchy)
                { outList.Add(TabNames[i]); }
            }
            for (int i = 0; i < s_tierRts.Count; i++)
            {
                if (s_tierRts[i] != null && s_tierRts[i].gameObject.activeInHierarchy)
                {
                    string lab = GetTMPTextForTest(FindTMPText(s_tierRts[i].gameObject, "Text"));
                    outList.Add(lab != null ? lab : FefSpellPickTab.TierLabel(i));
                }
            }
            return outList;
        }

        /// <summary>
        /// The spell and tier accessors return copies, so callers cannot change the panel's own
        /// lists.
        /// </summary>
        public static List<FairyAbility> SelfTestVisibleSpells() { return new List<FairyAbility>(s_spellVisible); }
        public static List<int> SelfTestSpellTiers() { return new List<int>(s_spellTiers); }
        public static int SelfTestShownTier { get { return s_spellTierShown; } }
        public static bool SelfTestTierMode { get { return s_spellsTierMode; } }
        public static int ChosenSpellTier { get { return s_spellTier; } set { s_spellTier = value; } }
        public static List<FairyAbility> SelfTestRowsShown()
        {
            // Returns the spells whose row button exists and is active in the hierarchy.
            return s_spellRowButtons.Where(kv => kv.Value != null && kv.Value.gameObject.activeInHierarchy)
                .Select(kv => kv.Key).ToList();
        }
        public static string SelfTestCounter(out bool gold)
        {
            gold = s_spellCounterGold;
            // Returns an empty string rather than null when the counter or its text is missing.
            return s_spellCounterText != null ? (GetTMPTextForTest(s_spellCounterText) ?? "") : "";
        }
        public static string SelfTestSpellHeader()
        {
            return s_spellStatusText != null ? (GetTMPTextForTest(s_spellStatusText) ?? "") : "";
        }
        public static bool SelfTestClickTier(int tier)
        {
            // Returns false for an out-of-range tier or a missing or inactive button; otherwise it
            // simulates the click and returns true.
            if (tier < 0 || tier >= s_tierBtns.Count || s_tierBtns[tier] == null
                || !s_tierBtns[tier].gameObject.activeInHierarchy) return false;
            s_tierBtns[tier].onClick.Invoke();
            return true;
        }
        public static List<FairyAbility> SelfTestCopyRows(out string toggleLabel)
        {
            toggleLabel = s_copyToggleButton != null && s_copyToggleButton.gameObject.activeInHierarchy
                ? GetTMPTextForTest(FindTMPText(s_copyToggleButton.gameObject, "Text")) : null;
            List<FairyAbility> shown = new List<FairyAbility>();
            // s_copyRows and s_copyRowSpell are parallel lists read by the same index.
            for (int i = 0; i < s_copyRows.Count; i++)
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeInHierarchy) shown.Add(s_copyRowSpell[i]);
            return shown;
        }
        public static bool SelfTestClickCopyToggle()
        {
            if (s_copyToggleButton == null || !s_copyToggleButton.gameObject.activeInHierarchy) return false;
            s_copyToggleButton.onClick.Invoke();
            return true;
        }
        public static string SelfTestClickCopy(FairyAbility a)
        {
            // Clicks the first active row bound to the spell and returns s_copyNote as it stands
            // after the click. Returns null when no active row matches.
            for (int i = 0; i < s_copyRows.Count; i++)
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeInHierarchy &&
                    s_copyRowSpell[i] == a)
                { s_copyRows[i].onClick.Invoke(); return s_copyNote; }
            return null;
        }
        public static bool SelfTestChooseSubclassShown
        { get { return s_chooseSubclassButton != null && s_chooseSubclassButton.gameObject.activeInHierarchy; } }
        public static void SelfTestRefresh()
        {
            // Refreshes only when there is a local player and the sheet is open.
            if (Player.m_localPlayer != null && IsOpen)
            { RefreshContent(Player.m_localPlayer); RibbonTick(); }
        }

        /// <summary>
        /// Switches the sheet to tab index 5 and clears the selected subclass before refreshing, so
        /// calling this changes the live tab.
        /// </summary>
        public static string SelfTestSubclassTab(Player player, out int visibleRows,
            out bool footerOn, out string status)
        {
            s_activeTab = 5; s_selectedSubclassId = null;
            RefreshContent(player);
            LdPage lp;
            // With the ribbon on and a built page 5, its values come through SelfTestLd; otherwise
            // the plain subclass rows are read directly.
            if (s_ribbonOn && s_ldPages.TryGetValue(5, out lp) && lp.Root != null)
            {
                string firstL; int wave; bool rowsOnL; string textA, textB; int numA; float numB; int numC;
                SelfTestLd(5, out visibleRows, out wave, out firstL, out rowsOnL,
                    out textA, out textB, out status, out numA, out numB, out numC);
                // The footer counts as on only when the page root is active and at least one row
                // is visible; the first line is appended to status after " | ".
                footerOn = lp.Root.activeInHierarchy && visibleRows > 0;
                status = status + " | " + firstL;
                return lp.FirstLabel;
            }
            visibleRows = s_subclassRowButtons.Values.Count(b => b != null && b.gameObject.activeSelf);
            footerOn = s_subclassFooter != null && s_subclassFooter.activeSelf && s_subclassRoot != null && s_subclassRoot.activeSelf;
            status = s_subclassStatusText != null ? (GetTMPTextForTest(s_subclassStatusText) ?? "") : "";
            // Returns the label of the "slot0" button, or null when there is no such button.
            return s_subclassRowButtons.TryGetValue("slot0", out Button b0) && b0 != null
                ? GetTMPTextForTest(FindTMPText(b0.gameObject, "Text")) : null;
        }
        public static string SelfTestClickSubclass(Player player, int slot)
        {
            // Slot N maps to the key "slot"+N. The selected id is returned unchanged when no
            // button matches.
            if (s_subclassRowButtons.TryGetValue("slot" + slot, out Button b) && b != null)
                b.onClick.Invoke();
            return s_selectedSubclassId;
        }

        /// <summary>
        /// Reads any public "text" property by reflection. Returns null for a null component, a
        /// type without that property, or a non-string value.
        /// </summary>
        private static string GetTMPTextForTest(Component tmp)
        {
            if (tmp == null) return null;
            PropertyInfo p = tmp.GetType().GetProperty("text");
            return p != null ? p.GetValue(tmp, null) as string : null;
        }

        public static string RacePreviewDisplayName()
        {
            // Returns an empty string with no preview, the raw id when no option matches it, and
            // otherwise the localized display name.
            if (s_racePreviewRaceId == null) return "";
            FenringOption? ro = FindRaceOption(s_racePreviewRaceId);
            if (ro == null) return s_racePreviewRaceId;
            return Localization.instance.Localize(ro.Value.DisplayNameToken);
        }

        public static bool CanCommitPreviewedRace()
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_racePreviewRaceId == null) return false;
            FenringOption? ro = FindRaceOption(s_racePreviewRaceId);
            // Committing needs a local player, a previewed id, and an option with Apply that the
            // player does not already have.
            return ro != null && ro.Value.Apply != null
                && !(ro.Value.AlreadyHas != null && ro.Value.AlreadyHas(p));
        }

        public static void CommitPreviewedRace()
        {
            if (!CanCommitPreviewedRace()) return;
            // The preview id is copied into the selection first, because TryChangeSelectedRace
            // acts on s_selectedRaceId.
            s_selectedRaceId = s_racePreviewRaceId;
            TryChangeSelectedRace();
        }

        /// <summary>
        /// Applies the selected class through a chain of gates, each of which returns early.
        /// </summary>
        private static void TryChangeSelectedClass()
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_selectedClassId == null) return;
            FenringOption? co = FindClassOption(s_selectedClassId);
            if (co == null || co.Value.Apply == null) return;
            // A class the world has turned off is refused, unless it is the player's current
            // class.
            if (!FefAllowed.ClassAllowed(s_selectedClassId) && PlayerClass.Get(p) != s_selectedClassId)
            {
                p.Message(MessageHud.MessageType.Center,
                    FefLoc.L("The DM has turned that off for this world."), 0, null, false);
                return;
            }
            // A locked choice blocks any change. The message is skipped when the player already
            // has this class, so reselecting it is silent.
            if (ChoiceLock.ClassLocked(p))
            {
                if (!(co.Value.AlreadyHas != null && co.Value.AlreadyHas(p)))
                {
                    p.Message(MessageHud.MessageType.Center,
                        FefLoc.L("Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it."),
                        0, null, false);
                }
                return;
            }
            // Apply runs before MarkClass, so the lock is set only after the class was actually
            // applied.
            co.Value.Apply(p);
            ChoiceLock.MarkClass(p);
            RefreshClassUI(p);
        }

        public static bool LevelUpButtonShown
        { get { return s_levelUpFooter != null && s_levelUpFooter.activeInHierarchy; } }

        public static void PressLevelUp()
        {
            // Simulates the level-up click when the button exists; it does nothing otherwise.
            if (s_levelUpButton != null) s_levelUpButton.onClick.Invoke();
        }

        private static void SetSheetTitle(string t)
        {
            if (s_sheetTitle == null) return;
            // The font switch happens only with a body font set and a TMP_Text title, and the font
            // is reassigned only when it differs. The text is set in every case.
            if (s_bodyFont != null)
            {
                if (s_sheetTitle is TMP_Text tt)
                {
                    TMP_FontAsset f = FefLoc.Font(s_bodyFont);
                    if (f != null && tt.font != f) tt.font = f;
                    tt.fontStyle = FontStyles.Bold;
                    tt.characterSpacing = 0f;
                }
            }
            SetTMPText(s_sheetTitle, t);
        }
        public static string SelfTestTitleInfo()
        {
            if (!(s_sheetTitle is TMP_Text tt)) return "no title";
            // Returns the quoted text, the font name and each character's UTF-16 code,
            // comma-separated; returns "no title" when the title is not a TMP_Text.
            return "'" + tt.text + "' font=" + (tt.font != null ? tt.font.name : "null")
                + " chars=" + string.Join(",", (tt.text ?? "").Select(c => ((int)c).ToString()).ToArray());
        }

        private static int FeatPageCount()
        {
            // Ceiling division with a floor of one page. No feats still gives 1 page; 17 feats
            // with FeatsPerPage of 8 gives (17+7)/8 = 3.
            return Mathf.Max(1, (s_featRowOrder.Count + FeatsPerPage - 1) / FeatsPerPage);
        }

        /// <summary>
        /// Clones the template under the parent and anchors it top-left, so topLeft is an offset
        /// from the parent's top-left corner and a negative y moves down.
        /// </summary>
        public static Button AddPlainButton(Transform parent, Transform buttonTemplate, string name,
            string label, Vector2 topLeft, Vector2 size, UnityEngine.Events.UnityAction onClick)
        {
            // Returns null on a missing parent or template, and also when the clone has no Button,
            // though the clone is still created then.
            if (parent == null || buttonTemplate == null) return null;
            GameObject go = Object.Instantiate(buttonTemplate.gameObject, parent);
            go.name = name;
            RectTransform rt = go.transform as RectTransform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f); rt.anchoredPosition = topLeft; rt.sizeDelta = size;
            SetTMPText(FindTMPText(go, "Text"), label);
            FillParent(go.transform.Find("Text") as RectTransform);
            Button b = go.GetComponent<Button>();
            if (b != null)
            { b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(onClick); }
            return b;
        }

        public static bool TryToggle()
        {
            if (s_panel == null) return false;
            InventoryGui gui = InventoryGui.instance;
            bool guiVisible = InventoryGui.IsVisible();
            // Show unless both the panel and the inventory are visible. With the panel active but
            // the inventory closed, show is true: the inventory opens and the panel stays up and
            // is refreshed.
            bool show = (!s_panel.activeSelf) || (!guiVisible);
            if (show && !guiVisible && gui != null && Player.m_localPlayer != null)
            { gui.Show(null, 1); }
            // The preview camera is stopped before the panel is hidden.
            if (!show && s_racePreviewOn) { FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer(); }
            s_panel.SetActive(show);
            if (show) RefreshContent(Player.m_localPlayer);
            if (show) RibbonTick();
            return true;
        }

        public static void ResetOnInventoryClose()
        {
            if (s_racePreviewOn) { FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer(); }
            if ((s_panel != null) && s_panel.activeSelf) s_panel.SetActive(false);
            // If anything was hidden, the flag keeps it hidden until UpdateInventoryHidden sees
            // the inventory gone.
            if (s_invHidden.Count > 0) s_invHideUntilGone = true;
            // Tab, selections, pages and copy mode reset, so the next open starts on tab 0.
            s_activeTab = 0;
            s_selectedSpell = null; s_selectedFeat = null;
            s_selectedRaceId = null; s_selectedClassId = null;
            s_spellPage = 0; s_featPage = 0; s_copyMode = false;
        }

        internal static string RaceDescription(string raceId)
        {
            // Null, empty and "Human" share one fixed text, and "Fairy" has its own; every other
            // race is built from its RaceDef.
            if (string.IsNullOrEmpty(raceId) || raceId == "Human")
                return "Size: Medium (100% of human height). No special traits - the vanilla Valheim baseline. A safe, neutral default with none of the other races' bonuses (or restrictions).";
            if (raceId == "Fairy") return "Size: " + FefRaceBody.SizeText("Fairy") + ". Flight on gossamer wings (toggle with the flight key; they fold along your back on the ground), Small size, pointed ears and a cat-like tail - ear, tail and wing colors can be changed at Fenring. Never takes fall damage. Race abilities: Druidcraft (H) at level 1 and Faerie Fire (J) at level 3. Racial spell on the O/P list: Enlarge/Reduce at level 5 (Shift+P to reduce).";
            RaceDef d = RaceDefs.Get(raceId);
            if (d == null) return "(no trait data found for this race)";
            List<string> parts = new List<string>();
            if (d.CanFly) parts.Add(raceId == "Glidefolk"
                ? "Gliding flight on skin membranes between arms and body (toggle with the flight key)"
                : "Flight on feathered wings that spread and beat in the air (toggle with the flight key)");
            parts.Add("Size: " + FefRaceBody.SizeText(raceId));
            // Only multipliers above 1.01 are listed, so 1.5 reads "1.5x carry weight"; a stealth
            // bonus of 0.15 reads "+15% stealth".
            if (d.CarryWeightMultiplier > 1.01f)
                parts.Add(string.Format("{0:0.#}x carry weight", d.CarryWeightMultiplier));
            if (d.StealthBonus > 0f) parts.Add(string.Format("+{0}% stealth", Mathf.RoundToInt(d.StealthBonus * 100f)));
            if (d.ResistEffect != RaceDamageEffect.None)
                parts.Add((d.ResistEffect == RaceDamageEffect.Immune ? "Immunity" : "Resistance (one tier)")
                    + " to " + d.ResistKind.ToString() + " damage");
            string raceAbility = FairyRaceAbilities.AbilityDescription(raceId);
            if (!string.IsNullOrEmpty(raceAbility)) parts.Add(raceAbility);
            if (parts.Count == 0) parts.Add("No mechanical traits yet - visuals/flavor only.");
            // The parts are joined with ", " into one line.
            return string.Join(", ", parts.ToArray());
        }

        private static string ClassDescription(string classId)
        {
            string d = FairyClassAbilities.ClassAbilityDescription(classId);
            // Falls back to a fixed note when no description is found.
            if (d != null) return d;
            return "(no ability data found for this class)";
        }

        private static void SetRowTint(Button btn, bool selected, bool owned)
        {
            if (btn == null) return;
            // Owned wins over selected, so an owned row is green even when selected, a selected
            // row is gold, and any other row is white.
            Color tint = owned ? new Color(0.55f, 0.85f, 0.55f, 1f)
                : selected ? new Color(1f, 0.85f, 0.35f, 1f) : Color.white;
            ColorBlock cb = btn.colors;
            cb.normalColor = tint; cb.highlightedColor = tint; cb.selectedColor = tint;
            // Pressed is the tint at 85%, so gold (1, 0.85, 0.35) presses to (0.85, 0.7225,
            // 0.2975) with alpha kept.
            cb.pressedColor = new Color(tint.r * 0.85f, tint.g * 0.85f, tint.b * 0.85f, tint.a);
            cb.disabledColor = tint; btn.colors = cb;
            // The target graphic is tinted too, so the colour shows even without a state
            // transition.
            if (btn.targetGraphic != null) btn.targetGraphic.color = tint;
        }
        private static void FillParent(RectTransform rt)
        {
            if (rt == null) return;
            // Stretches the rect to its parent's full bounds with zero margins.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        private static void UseBodyFont(Component tmp)
        {
            // Changes only a TMP_Text, and only when a body font is set; it also resets the style
            // to normal with no extra spacing.
            if (s_bodyFont == null || !(tmp is TMP_Text txt)) return;
            txt.font = FefLoc.Font(s_bodyFont);
            txt.fontStyle = FontStyles.Normal;
            txt.characterSpacing = 0f;
        }

        /// <summary>
        /// Sets wrapping, overflow and size by reflection, so a component missing any of those
        /// properties is left unchanged in that respect.
        /// </summary>
        private static void ConfigureBodyText(Component tmp, float fontSize)
        {
            if (tmp == null) return;
            UseBodyFont(tmp);
            Type t = tmp.GetType();
            PropertyInfo wrap = t.GetProperty("enableWordWrapping", BindingFlags.Instance | BindingFlags.Public);
            if (wrap != null && wrap.CanWrite) wrap.SetValue(tmp, true, null);
            PropertyInfo ovf = t.GetProperty("overflowMode", BindingFlags.Instance | BindingFlags.Public);
            if (ovf != null && ovf.CanWrite && ovf.PropertyType.IsEnum)
            {
                // Enum.Parse throws ArgumentException when the enum has no "Overflow" name; a
                // warning is logged and the font size is still set.
                try { ovf.SetValue(tmp, Enum.Parse(ovf.PropertyType, "Overflow"), null); }
                catch (ArgumentException)
                { Jotunn.Logger.LogWarning("FairyCharacterSheetPanel: TMP overflowMode enum has no \"Overflow\" member - left at whatever it inherited, text may still get clipped vertically."); }
            }
            PropertyInfo fs = t.GetProperty("fontSize", BindingFlags.Instance | BindingFlags.Public);
            if (fs != null && fs.CanWrite) fs.SetValue(tmp, fontSize, null);
        }
    }
}
