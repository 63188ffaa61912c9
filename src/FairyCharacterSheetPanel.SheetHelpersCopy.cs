/*
 * Supports the character sheet panel that sits inside the vanilla inventory screen, with one small
 * helper per job. It places a hint label in the Spells tab card area and blanks the vanilla
 * inventory pieces around the panel through CanvasGroups, restoring them afterwards. It opens,
 * closes and resets the panel, exposes self-test accessors that read TMP text by reflection and
 * press buttons by invoking their onClick, commits race and class picks, and builds description
 * text for races, classes and feats. Everything shares static state such as s_panel, s_activeTab,
 * s_invHidden and s_invHideUntilGone. ResetOnInventoryClose sets that latch so the per-tick
 * UpdateInventoryHidden keeps the pieces hidden until the inventory is gone, then RestoreInventory
 * writes back the recorded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        // Hint label shown in the card area of the Spells tab while no spell card window is rendered there.
        private static void LayoutCardPlaceholder(bool card, float leftLocal, float topLocal, float w, float h) {
            // The label shows only when every condition holds: the card area is requested, the
            // ribbon is on, tab index 2 is active, no spell card window is open, the area is over
            // 40 by 40, at least one spell is listed and copy mode is off. For example, w = 300
            // with h = 30 hides it.
            bool rendering = card && s_ribbonOn && s_activeTab == 2 && !FefSpellCardWindow.Current.HasValue && w > 40f && h > 40f && s_spellVisible.Count > 0 && !s_copyMode;
            if (!rendering) {
                // Hides only an existing, active label, so the per-tick call does not issue
                // redundant SetActive calls.
                if (s_cardPlaceholder != null && s_cardPlaceholder.activeSelf) s_cardPlaceholder.SetActive(false);
                return;
            }

            // Built lazily once by cloning the sheet title, so it starts with the title's text
            // component and parent frame and is then restyled as body text.
            if (s_cardPlaceholder == null) {
                if (s_sheetTitle == null || s_frameRt == null) return;  // not built yet - retried next tick
                GameObject ph = UnityEngine.Object.Instantiate(s_sheetTitle.gameObject, s_frameRt);
                ph.name = "FEF_SpellCardPlaceholder";
                Graphic gr = ph.GetComponent<Graphic>();
                // Not a raycast target, so the hint never swallows clicks meant for whatever lies
                // under it.
                if (gr != null) gr.raycastTarget = false;
                TMP_Text ph_tmp = ph.GetComponent<TMP_Text>();
                UseBodyFont(ph_tmp);
                FitTextBlock(ph_tmp, 22f, 12f, false);
                if (ph_tmp != null) {
                    ph_tmp.alignment = TextAlignmentOptions.Center;
                    // White at 55% alpha, so it reads as a dim hint rather than content.
                    ph_tmp.color = new Color(1f, 1f, 1f, 0.55f);
                }
                SetTMPText(ph_tmp, "Pick a spell on the left to see its card here.");
                s_cardPlaceholder = ph;
            }
            if (!s_cardPlaceholder.activeSelf) s_cardPlaceholder.SetActive(true);

            // Assumes the clone has a RectTransform, like the title it was copied from.
            RectTransform rt = (RectTransform)s_cardPlaceholder.transform;
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // Each property is written only when it differs, so running every tick does not keep
            // dirtying the layout. With centre anchors and a top-left pivot, leftLocal and
            // topLocal place the label's top-left corner relative to the centre of the frame.
            if (!Near(rt.anchorMin, mid) || !Near(rt.anchorMax, mid)) { rt.anchorMin = mid; rt.anchorMax = mid; }
            if (!Near(rt.pivot, new Vector2(0f, 1f))) rt.pivot = new Vector2(0f, 1f);
            if ((rt.localScale - Vector3.one).sqrMagnitude > 1e-6f) rt.localScale = Vector3.one;
            Vector2 pos = new Vector2(leftLocal, topLocal);
            // A squared threshold of 0.01 ignores drift under 0.1 units.
            if ((rt.anchoredPosition - pos).sqrMagnitude > 0.01f) rt.anchoredPosition = pos;
            // Height is capped at 200, so h = 350 gives 200 and h = 120 stays 120; width is used
            // as given.
            Vector2 size = new Vector2(w, Mathf.Min(h, 200f));
            if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) rt.sizeDelta = size;
        }

        // Per-frame "Inventory Tab" tick: while the ribbon is on, keeps the vanilla inventory pieces
        // blanked (alpha 0, no raycasts, not interactable); otherwise restores them.
        private static void UpdateInventoryHidden(bool ribbon) {
            InventoryGui gui = InventoryGui.instance;
            bool playerLive = false;
            // Casting to UnityEngine.Object makes the null checks use Unity's equality, so a
            // destroyed player panel counts as null. Any exception while reading it leaves
            // playerLive false.
            try { playerLive = gui != null && (UnityEngine.Object)gui.m_player != (UnityEngine.Object)null && gui.m_player.gameObject.activeInHierarchy; } catch { }
            // Hides while the ribbon is on and either the panel is open, or the close latch is set
            // while the player panel still exists but the inventory reports itself not visible.
            bool hide = ribbon && gui != null && (IsOpen || (s_invHideUntilGone && playerLive && !InventoryGui.IsVisible()));
            // The latch is cleared once the panel is closed and nothing needs hiding, so a later
            // close starts fresh.
            if (!IsOpen && !hide) s_invHideUntilGone = false;
            if (!hide) { RestoreInventory(); return; }
            // While the race preview runs with nothing hidden yet, leave the inventory as it is.
            if (s_racePreviewOn && s_invHidden.Count == 0) return;
            // Pieces are gathered only while the panel is open; during the latched close the list
            // recorded earlier is reused.
            if (IsOpen) CollectInventoryPieces(gui);
            foreach (HiddenGroup h in s_invHidden) {
                if (h.Group == null) continue;
                // Values are written only when they differ from the hidden state, keeping the
                // per-tick cost low.
                if (h.Group.alpha != 0f) h.Group.alpha = 0f;
                if (h.Group.blocksRaycasts) h.Group.blocksRaycasts = false;
                if (h.Group.interactable) h.Group.interactable = false;
            }
        }

        // Gathers the siblings along the panel's parent chain up to the InventoryGui root, plus the
        // player/container/crafting sub-panels, and records a CanvasGroup for each so it can be hidden
        // and later restored.
        private static void CollectInventoryPieces(InventoryGui gui)
        {
            // Shared scratch buffer, emptied on every call.
            s_pieceBuf.Clear();
            Transform p = s_panel.transform;
            Transform chainRoot = gui.transform;
            // The sibling walk runs only when the panel is actually inside the inventory GUI.
            if (p.IsChildOf(chainRoot)) {
                // For each ancestor from the panel upward, every sibling of that ancestor is
                // recorded but not the ancestor itself, so the panel's own chain stays visible.
                // For a panel under A under the root, this records A's other children, then the
                // root's children other than A, then stops.
                for (Transform anc = p; anc != null && anc != chainRoot && anc.parent != null; anc = anc.parent) {
                    Transform par = anc.parent;
                    for (int i = 0; i < par.childCount; i++) {
                        Transform s = par.GetChild(i);
                        if (s != anc) s_pieceBuf.Add(s);
                    }
                    if (par == chainRoot) break;  // hit the inventory root: nothing beyond this is ours
                }
            }
            // Sub-panels that contain the panel or are already listed are left out.
            foreach (Transform sub in new Transform[] { gui.m_player, gui.m_container, gui.m_crafting }) {
                if (sub != null && !p.IsChildOf(sub) && !s_pieceBuf.Contains(sub)) s_pieceBuf.Add(sub);
            }
            foreach (Transform s in s_pieceBuf) {
                // Only UI objects with a RectTransform get a CanvasGroup.
                if (s == null || !(s is RectTransform)) continue;
                CanvasGroup g = s.GetComponent<CanvasGroup>();
                bool already = false;
                // Skips groups already recorded. Repeated calls each tick would otherwise record
                // the zeroed values as the originals and restore to invisible.
                foreach (HiddenGroup h in s_invHidden) if (h.Group == g && g != null) { already = true; break; }
                if (already) continue;
                // When an object has no CanvasGroup, one is added and its starting values are
                // recorded as the values to restore.
                if (g == null) g = s.gameObject.AddComponent<CanvasGroup>();
                if (g == null) continue;
                // Originals are captured here, before the tick zeroes them, so this must run ahead
                // of the hiding loop.
                s_invHidden.Add(new HiddenGroup { Group = g, Alpha = g.alpha, Blocks = g.blocksRaycasts, Interactable = g.interactable });
            }
        }

        private static void RestoreInventory() {
            // Makes the per-tick call cheap when nothing is hidden.
            if (s_invHidden.Count == 0) return;
            // Writes back the recorded values; CanvasGroups added during collection stay attached
            // but return to their starting values.
            foreach (HiddenGroup h in s_invHidden) {
                if (h.Group == null) continue;
                h.Group.alpha = h.Alpha;
                h.Group.blocksRaycasts = h.Blocks;
                h.Group.interactable = h.Interactable;
            }
            // Clearing the list means the next hide collects the pieces again and records fresh
            // originals.
            s_invHidden.Clear();
        }

        // True while the panel is open on the Race tab.
        public static bool IsRaceTabOpenAndActive() {
            // Tab index 3 is the Race tab.
            return s_panel != null && s_panel.activeSelf && s_activeTab == 3;
        }

        public static GameObject PanelObject { get { return s_panel; } }

        // Names of the visible main tabs followed by the labels of the visible spell tier tabs.
        public static List<string> SelfTestTabRow() {
            List<string> names = new List<string>();
            // Bounded by both counts, so a surplus of tab transforms or names is ignored.
            for (int i = 0; i < s_tabRts.Count && i < TabNames.Length; i++) {
                if (s_tabRts[i] != null && s_tabRts[i].gameObject.activeInHierarchy) names.Add(TabNames[i]);
            }
            for (int i = 0; i < s_tierRts.Count; i++) {
                // Reads the label from the tier tab's "Text" child and falls back to
                // FefSpellPickTab.TierLabel(i) when that text cannot be read.
                if (s_tierRts[i] != null && s_tierRts[i].gameObject.activeInHierarchy)
                    names.Add(GetTMPTextForTest(FindTMPText(s_tierRts[i].gameObject, "Text")) ?? FefSpellPickTab.TierLabel(i));
            }
            return names;
        }

        // The spells the Spells tab currently lists - read straight from s_spellVisible.
        public static List<FairyAbility> SelfTestVisibleSpells() {
            // Returns a copy, so callers cannot change the panel's list.
            return new List<FairyAbility>(s_spellVisible);
        }

        public static List<int> SelfTestSpellTiers() { return new List<int>(s_spellTiers); }
        public static int SelfTestShownTier { get { return s_spellTierShown; } }
        public static bool SelfTestTierMode { get { return s_spellsTierMode; } }
        /// <summary>
        /// The setter writes s_spellTier directly and triggers no refresh.
        /// </summary>
        public static int ChosenSpellTier { get { return s_spellTier; } set { s_spellTier = value; } }

        // The spell rows whose buttons are actually active in the hierarchy.
        public static List<FairyAbility> SelfTestRowsShown() {
            // Rows come out in the dictionary's enumeration order.
            return s_spellRowButtons.Where(kv => kv.Value != null && kv.Value.gameObject.activeInHierarchy).Select(kv => kv.Key).ToList();
        }

        // Counter text + whether it's currently gold.
        public static string SelfTestCounter(out bool gold) {
            gold = s_spellCounterGold;
            // Empty string when there is no counter object or its text cannot be read.
            return s_spellCounterText != null ? (GetTMPTextForTest(s_spellCounterText) ?? "") : "";
        }

        // The current spell header caption.
        public static string SelfTestSpellHeader() {
            return s_spellStatusText != null ? (GetTMPTextForTest(s_spellStatusText) ?? "") : "";
        }

        // Invokes the tier tab's onClick directly.
        public static bool SelfTestClickTier(int tier) {
            // Returns false without clicking when the index is out of range or the button is
            // missing or inactive.
            if (tier < 0 || tier >= s_tierBtns.Count || s_tierBtns[tier] == null || !s_tierBtns[tier].gameObject.activeInHierarchy) return false;
            s_tierBtns[tier].onClick.Invoke();
            return true;
        }

        // Copy-mode self-tests: the toggle's label (null when hidden) and the spells on the visible copy rows.
        public static List<FairyAbility> SelfTestCopyRows(out string toggleLabel) {
            // Null when the toggle is missing or hidden.
            toggleLabel = s_copyToggleButton != null && s_copyToggleButton.gameObject.activeInHierarchy
                ? GetTMPTextForTest(FindTMPText(s_copyToggleButton.gameObject, "Text")) : null;
            List<FairyAbility> shown = new List<FairyAbility>();
            for (int i = 0; i < s_copyRows.Count; i++) {
                // s_copyRowSpell is indexed in parallel with s_copyRows, so position i of both
                // lists describes the same row.
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeInHierarchy) shown.Add(s_copyRowSpell[i]);
            }
            return shown;
        }

        public static bool SelfTestClickCopyToggle() {
            if (s_copyToggleButton == null || !s_copyToggleButton.gameObject.activeInHierarchy) return false;
            s_copyToggleButton.onClick.Invoke();
            return true;
        }

        public static string SelfTestClickCopy(FairyAbility a) {
            for (int i = 0; i < s_copyRows.Count; i++) {
                // Clicks only the first visible row holding the spell and returns the note that
                // click left; returns null when no visible row matches.
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeInHierarchy && s_copyRowSpell[i] == a) {
                    s_copyRows[i].onClick.Invoke();
                    return s_copyNote;
                }
            }
            return null;
        }
        public static bool SelfTestChooseSubclassShown {
            // True only when the button exists and is active in the hierarchy.
            get { return s_chooseSubclassButton != null && s_chooseSubclassButton.gameObject.activeInHierarchy; }
        }

        // Rebuilds the content and reapplies the ribbon state while the panel is open; no-op otherwise.
        public static void SelfTestRefresh() {
            // Does nothing without a local player or while the panel is closed.
            if (Player.m_localPlayer != null && IsOpen) {
                RefreshContent(Player.m_localPlayer);
                RibbonTick();
            }
        }

        // ---- Subclass tab self-test exposures ----
        // Switches to the Subclass tab with nothing selected and reports what it shows.
        public static string SelfTestSubclassTab(Player player, out int visibleRows, out bool footerOn, out string status) {
            // Tab index 5 with the selection cleared, then a rebuild. This changes the live panel
            // state; it does not just inspect it.
            s_activeTab = 5;
            s_selectedSubclassId = null;
            RefreshContent(player);
            // Counts rows by activeSelf, so a row whose parent is hidden still counts.
            visibleRows = s_subclassRowButtons.Values.Count(b => b != null && b.gameObject.activeSelf);
            footerOn = s_subclassFooter != null && s_subclassFooter.activeSelf && s_subclassRoot != null && s_subclassRoot.activeSelf;
            status = s_subclassStatusText != null ? (GetTMPTextForTest(s_subclassStatusText) ?? "") : "";
            // Returns the label of the row keyed "slot0", or null when no such row exists.
            return s_subclassRowButtons.TryGetValue("slot0", out Button first) && first != null ? GetTMPTextForTest(FindTMPText(first.gameObject, "Text")) : null;
        }

        public static string SelfTestClickSubclass(Player player, int slot) {
            // Rows are keyed "slot" plus the number, so slot 2 looks up "slot2". The current
            // selection is returned whether or not a click happened.
            if (s_subclassRowButtons.TryGetValue("slot" + slot, out Button b) && b != null) b.onClick.Invoke();
            return s_selectedSubclassId;
        }

        private static string GetTMPTextForTest(Component tmp) {
            if (tmp == null) return null;
            // Looks up a public "text" property on whatever component type is given; null if there
            // is none or its value is not a string.
            PropertyInfo p = tmp.GetType().GetProperty("text");
            return p != null ? p.GetValue(tmp, null) as string : null;
        }

        // Display name of the race currently being previewed.
        public static string RacePreviewDisplayName() {
            // Empty when no race is being previewed.
            if (s_racePreviewRaceId == null) return "";
            FenringOption? o = FindRaceOption(s_racePreviewRaceId);
            // Shows the raw race id when no matching race option is found.
            return o.HasValue ? Localization.instance.Localize(o.Value.DisplayNameToken) : s_racePreviewRaceId;
        }

        // ---- race / class picks -----
        // The previewed race can be committed when it has an Apply action and the player doesn't already have it.
        public static bool CanCommitPreviewedRace() {
            Player player = Player.m_localPlayer;
            if (player == null || s_racePreviewRaceId == null) return false;
            FenringOption? o = FindRaceOption(s_racePreviewRaceId);
            // An option with no AlreadyHas check counts as not yet owned.
            return o.HasValue && o.Value.Apply != null && (o.Value.AlreadyHas == null || !o.Value.AlreadyHas(player));
        }

        public static void CommitPreviewedRace() {
            // Runs the same checks again, so calling this when committing is not possible does
            // nothing.
            if (!CanCommitPreviewedRace()) return;
            s_selectedRaceId = s_racePreviewRaceId;
            TryChangeSelectedRace();
        }

        private static void TryChangeSelectedClass() {
            Player player = Player.m_localPlayer;
            if (player == null || s_selectedClassId == null) return;
            FenringOption? o = FindClassOption(s_selectedClassId);
            if (!o.HasValue || o.Value.Apply == null) return;
            // A class switched off for the world is refused unless it is the player's current
            // class.
            if (!FefAllowed.ClassAllowed(s_selectedClassId) && PlayerClass.Get(player) != s_selectedClassId) {
                player.Message(MessageHud.MessageType.Center, FefLoc.L("The DM has turned that off for this world."));
                return;
            }
            // When choices are locked, re-picking the current class returns silently; only a
            // different class gets the reset hint.
            if (ChoiceLock.ClassLocked(player)) {
                if (o.Value.AlreadyHas == null || !o.Value.AlreadyHas(player))
                    player.Message(MessageHud.MessageType.Center, FefLoc.L("Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it."));
                return;
            }
            // The class is applied, then the lock is marked, then the UI is refreshed; the lock
            // does not block this pick because it was checked above.
            o.Value.Apply(player);
            ChoiceLock.MarkClass(player);
            RefreshClassUI(player);
        }

        // ---- level-up pill ----
        public static bool LevelUpButtonShown { get { return s_levelUpFooter != null && s_levelUpFooter.activeInHierarchy; } }
        /// <summary>
        /// Presses the button through its onClick, doing nothing when the button is missing.
        /// </summary>
        public static void PressLevelUp() { if (s_levelUpButton != null) s_levelUpButton.onClick.Invoke(); }

        // ---- shared building helpers ----------------------------------------------------
        private static void SetSheetTitle(string t) {
            if (s_sheetTitle != null) SetTMPText(s_sheetTitle, t);
        }

        private static int FeatPageCount() {
            // Ceiling division with a minimum of one page: 23 feats at 10 per page gives (23 + 9)
            // / 10 = 3, and 0 feats still gives 1.
            return Mathf.Max(1, (s_featRowOrder.Count + FeatsPerPage - 1) / FeatsPerPage);
        }

        // One plain button cloned from the template, anchored by its top-left corner with an explicit
        // size; its label fills the button and its onClick is replaced by the given action.
        public static Button AddPlainButton(Transform parent, Transform buttonTemplate, string name, string label,
                Vector2 topLeft, Vector2 size, UnityAction onClick) {
            // Returns null when there is no parent or template.
            if (parent == null || buttonTemplate == null) return null;
            GameObject btn = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, parent);
            btn.name = name;
            RectTransform rt = btn.transform as RectTransform;
            // Anchors and pivot at the parent's top-left, so topLeft is the offset of the button's
            // corner from that corner; in Unity, positive y moves up.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = topLeft;
            rt.sizeDelta = size;
            SetTMPText(FindTMPText(btn, "Text"), label);
            // Stretches the label child over the whole button.
            FillParent(btn.transform.Find("Text") as RectTransform);
            Button b = btn.GetComponent<Button>();
            if (b != null) {
                // A fresh event drops every listener copied from the template, so only the given
                // action runs.
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(onClick);
            }
            return b;
        }

        // ---- open / close ---------------------------------------------------------------
        public static bool TryToggle() {
            if (s_panel == null) return false;
            InventoryGui gui = InventoryGui.instance;
            bool vanillaInventoryVisible = InventoryGui.IsVisible();
            // Opens when the panel is inactive or the inventory is hidden; it closes only when
            // both are showing.
            bool opening = !s_panel.activeSelf || !vanillaInventoryVisible;
            if (opening && !vanillaInventoryVisible && gui != null && Player.m_localPlayer != null) {
                // Shows the vanilla inventory first when it is hidden, because the panel lives
                // inside it.
                gui.Show(null);
            }
            // Closing during a race preview also stops the preview camera.
            if (!opening && s_racePreviewOn) FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
            s_panel.SetActive(opening);
            if (opening) RefreshContent(Player.m_localPlayer);
            if (opening) RibbonTick();  // reapply visible/hidden order this same frame, not a frame or two later
            return true;
        }

        // Called from InventoryGui hide-complete so reopening does not show a stale character tab.
        public static void ResetOnInventoryClose() {
            if (s_racePreviewOn) FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
            if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
            if (s_invHidden.Count > 0) s_invHideUntilGone = true;  // keep the inventory hidden until it is gone
            // Back to tab 0 with no selections, first pages and copy mode off, so the next open
            // starts clean.
            s_activeTab = 0;
            s_selectedSpell = null;
            s_selectedFeat = null;
            s_selectedRaceId = null;
            s_selectedClassId = null;
            s_spellPage = 0;
            s_featPage = 0;
            s_copyMode = false;
        }

        // Race description built from the race definitions (flight, size, carry weight, stealth,
        // resistances) plus the race's ability description.
        internal static string RaceDescription(string raceId) {
            // A null or empty id is described as Human.
            if (string.IsNullOrEmpty(raceId) || raceId == "Human")
                return "Size: Medium (100% of human height). No special traits - the vanilla Valheim baseline. A safe, neutral default with none of the other races' bonuses (or restrictions).";
            // Fairy uses fixed text with only the size taken from FefRaceBody.
            if (raceId == "Fairy") {
                return "Size: " + FefRaceBody.SizeText("Fairy") + ". "
                    + "Flight on gossamer wings (toggle with the flight key; they fold along your back on the ground), Small size, pointed ears and a cat-like tail - ear, tail and wing colors can be changed at Fenring. Never takes fall damage. Race abilities: Druidcraft (H) at level 1 and Faerie Fire (J) at level 3. Racial spell on the O/P list: Enlarge/Reduce at level 5 (Shift+P to reduce).";
            }
            RaceDef r = RaceDefs.Get(raceId);
            // Races without a definition get a placeholder sentence.
            if (r == null) return "(no trait data found for this race)";

            List<string> bits = new List<string>();
            if (r.CanFly) {
                // Glidefolk flight is described as gliding; every other flying race gets feathered
                // wings.
                bits.Add(raceId == "Glidefolk"
                    ? "Gliding flight on skin membranes between arms and body (toggle with the flight key)"
                    : "Flight on feathered wings that spread and beat in the air (toggle with the flight key)");
            }
            bits.Add("Size: " + FefRaceBody.SizeText(raceId));
            // The 1.01 threshold hides multipliers of about 1. The format drops a trailing zero,
            // so 1.5 gives "1.5x" and 2.0 gives "2x".
            if (r.CarryWeightMultiplier > 1.01f) bits.Add(string.Format("{0:0.#}x carry weight", r.CarryWeightMultiplier));
            // A fraction becomes a rounded percentage: 0.15 gives "+15%".
            if (r.StealthBonus > 0f) bits.Add(string.Format("+{0}% stealth", Mathf.RoundToInt(r.StealthBonus * 100f)));
            if (r.ResistEffect != RaceDamageEffect.None) {
                // Immune is shown as Immunity; any other non-None effect is shown as a one-tier
                // resistance.
                string ef = r.ResistEffect == RaceDamageEffect.Immune ? "Immunity" : "Resistance (one tier)";
                bits.Add(ef + " to " + r.ResistKind.ToString() + " damage");
            }
            string ability = FairyRaceAbilities.AbilityDescription(raceId);
            if (!string.IsNullOrEmpty(ability)) bits.Add(ability);
            if (bits.Count == 0) bits.Add("No mechanical traits yet - visuals/flavor only.");
            // The parts are joined with commas into one line.
            return string.Join(", ", bits.ToArray());
        }

        // Class description, sourced from the class ability descriptions.
        private static string ClassDescription(string classId) {
            return FairyClassAbilities.ClassAbilityDescription(classId) ?? "(no ability data found for this class)";
        }

        // ---- tints / fonts ---------------------------------------------------
        private static void SetRowTint(Button btn, bool selected, bool owned) {
            if (btn == null) return;
            // Owned wins over selected: owned rows are green, selected rows gold and the rest
            // white.
            Color c = owned ? new Color(0.55f, 0.85f, 0.55f, 1f) : (selected ? new Color(1f, 0.85f, 0.35f, 1f) : Color.white);
            ColorBlock cb = btn.colors;
            cb.normalColor = c;
            cb.highlightedColor = c;
            cb.selectedColor = c;
            // The pressed colour is 85% as bright, with alpha unchanged.
            cb.pressedColor = new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f, c.a);
            cb.disabledColor = c;
            btn.colors = cb;
            // Also sets the graphic colour directly, so the tint shows at once without waiting for
            // a state transition.
            if (btn.targetGraphic != null) btn.targetGraphic.color = c;
        }

        private static void FillParent(RectTransform rt) {
            if (rt == null) return;
            // Stretches to the parent's edges with no offsets.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        // Applies the body font to a TMP text and clears its font style and character spacing.
        private static void UseBodyFont(Component tmp) {
            // No-op when no body font is loaded or the component is not a TMP_Text.
            if (s_bodyFont == null || !(tmp is TMP_Text)) return;
            TMP_Text t = (TMP_Text)tmp;
            t.font = FefLoc.Font(s_bodyFont);
            t.fontStyle = FontStyles.Normal;
            t.characterSpacing = 0f;
        }

        // Body text setup through reflection: body font, word wrapping on, overflow mode "Overflow"
        // (warns if the enum has no such member), then the font size.
        private static void ConfigureBodyText(Component tmp, float fontSize) {
            if (tmp == null) return;
            UseBodyFont(tmp);
            Type t = tmp.GetType();
            // Properties are looked up by name; any that are missing or read-only are skipped.
            PropertyInfo wrap = t.GetProperty("enableWordWrapping", BindingFlags.Public | BindingFlags.Instance);
            if (wrap != null && wrap.CanWrite) wrap.SetValue(tmp, true, null);
            PropertyInfo ow = t.GetProperty("overflowMode", BindingFlags.Public | BindingFlags.Instance);
            if (ow != null && ow.CanWrite && ow.PropertyType.IsEnum) {
                try {
                    // Enum.Parse throws ArgumentException when the enum has no member named
                    // "Overflow"; that case is caught below and logged.
                    object pick = Enum.Parse(ow.PropertyType, "Overflow");
                    ow.SetValue(tmp, pick, null);
                } catch (ArgumentException) {
                    Jotunn.Logger.LogWarning("FairyCharacterSheetPanel: TMP overflowMode enum has no \"Overflow\" member - left at whatever it inherited, text may still get clipped vertically.");
                }
            }
            PropertyInfo fs = t.GetProperty("fontSize", BindingFlags.Public | BindingFlags.Instance);
            // Font size is set last, after the font and wrapping.
            if (fs != null && fs.CanWrite) fs.SetValue(tmp, fontSize, null);
        }

        // ---- feat descriptions; feats not listed here fall back to FeatsExtra.Description.
        internal static string FeatDescription(FairyFeat f) {
            switch (f) {
                case FairyFeat.HeavySwing: return "Toggle Power Attack (shared key) for +50% melee damage at +50% stamina cost.";
                case FairyFeat.SpearDancer: return "Polearm attacks cost 25% less stamina.";
                case FairyFeat.TwinBlades: return "+2 armor while dual-wielding two one-handed weapons.";
                case FairyFeat.Bonebreaker: return "Blunt hits add extra knockback.";
                case FairyFeat.Skewerer: return "+10% damage on the piercing part of a hit.";
                case FairyFeat.SavageAttacker: return "+10% weapon damage on every hit.";
                case FairyFeat.ShieldBearer: return "-20% damage taken while actively blocking.";
                case FairyFeat.Deadeye: return "Toggle Power Attack (shared key) for +50% ranged damage at +50% stamina cost.";
                case FairyFeat.BoltSlinger: return "Crossbow attacks cost 30% less stamina.";
                case FairyFeat.Tough: return "+30 max health.";
                case FairyFeat.Durable: return "-2 flat physical damage taken from every hit.";
                case FairyFeat.Ironclad: return "-3 flat physical damage taken while wearing heavy armor.";
                case FairyFeat.MailAdept: return "+3 armor and no stealth penalty while wearing medium armor.";
                case FairyFeat.Alert: return "+50% damage against targets that haven't noticed you yet.";
                case FairyFeat.Resilient: return "Boosts resistance to one damage type (set in mod config) by one tier.";
                case FairyFeat.FleetFooted: return "+10% move speed.";
                case FairyFeat.Athlete: return "-20% stamina cost on everything.";
                case FairyFeat.BarrowDelver: return "-30% damage from traps and other non-creature sources.";
                case FairyFeat.Observant: return "Every 15 s, pins the 5 closest creatures within 40 m on your map. Pins follow them and clear at the next refresh.";
                case FairyFeat.SharpMind: return "Always-on HUD showing your heading and the in-game time.";
                case FairyFeat.FeyBlessed: return "Short teleport-blink (free once per rest, then costs Eitr).";
                case FairyFeat.UnseenHand: return "Short-range shove on a nearby target (cooldown, no cost).";
                case FairyFeat.MindSpeaker: return "Send a whisper to the nearest player (cooldown, no cost).";
                case FairyFeat.Grappler: return "+25% damage against staggered targets.";
            }
            // Feats not matched above use FeatsExtra.Description, and a null result becomes an
            // empty string.
            return FeatsExtra.Description(f) ?? "";
        }
    }
}
