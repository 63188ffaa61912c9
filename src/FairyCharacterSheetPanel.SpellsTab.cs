/*
 * Builds and refreshes the spells tab of the character sheet: it pages the visible spells into a
 * button grid, sizes the header, counter, grid, button band and hint to the panel, and offers a
 * scroll-copy mode that swaps the spell rows for up to 12 copy rows. RefreshSpellsUI is the
 * central pass, and the click handlers change shared static state (selected spell, copy mode, copy
 * note) and then call it again. LayoutSpellsTab stores the grid geometry (rows, columns, origin,
 * cell, pitch) that PlaceSpellRow and PlaceCopyRow read, so layout must run before rows are
 * placed. The SelfTest methods only read back the current widgets for checks.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Layout runs before the pages are built so the row and column counts it stores are
        /// current at that point; the capacity-dirty flag it may raise is cleared right after,
        /// because the pages were just rebuilt.
        /// </summary>
        private static void RefreshSpellsUI(Player player)
        {
            if (player == null) return;
            int level = PlayerLevel.Level(player);
            bool tier = s_ribbonOn;
            s_spellsTierMode = tier;
            int visibleCount = CollectVisibleSpells(player);
            // A selection that is no longer among the visible spells is dropped, so the status
            // area and action label never describe a hidden spell.
            if (s_selectedSpell.HasValue && !s_spellVisible.Contains(s_selectedSpell.Value)) s_selectedSpell = null;
            bool canCopy = FefSpellPrep.CanCopyScrolls(player);
            // Copy mode cannot outlive the ability to copy; once scrolls can't be copied, the tab
            // falls back to the normal spell view.
            if (!canCopy) s_copyMode = false;
            bool copy = s_copyMode;
            List<FairyAbility> copyable = canCopy ? FefSpellPrep.CopyableScrollSpells(player) : new List<FairyAbility>();
            LayoutSpellsTab();
            // In copy mode there are no pages, so every spell row is hidden below and the pager
            // stays off.
            s_spellPages = copy ? new List<SpellPage>() : BuildSpellPages(tier, s_spellTierShown);
            s_spellCapDirty = false;
            int pageCount = Mathf.Max(1, s_spellPages.Count);
            // An out-of-range page index resets to the first page, not the last: with 3 pages and
            // s_spellPage 4, the tab shows page 0.
            if (s_spellPage >= pageCount) s_spellPage = 0;
            List<FairyAbility> shown = s_spellPages.Count > 0 ? s_spellPages[s_spellPage].Spells : null;
            // Only rows that are active and not on the current page are hidden; the rows of the
            // current page are activated in the loop below.
            foreach (KeyValuePair<FairyAbility, Button> entry in s_spellRowButtons)
            {
                if (entry.Value == null || !entry.Value.gameObject.activeSelf) continue;
                if (shown == null || !shown.Contains(entry.Key)) entry.Value.gameObject.SetActive(false);
            }
            string pageTitle = "";
            if (s_spellPages.Count > 0)
            {
                SpellPage page = s_spellPages[s_spellPage];
                pageTitle = page.Title;
                for (int i = 0; i < page.Spells.Count; i++)
                {
                    FairyAbility ability = page.Spells[i];
                    Button button;
                    if (!s_spellRowButtons.TryGetValue(ability, out button) || button == null) continue;
                    // The row's index on the page decides its grid slot, so rows from earlier
                    // pages reuse the same positions.
                    PlaceSpellRow(button.transform as RectTransform, i);
                    if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);
                    FairySpellDef def = FindSpellDef(ability);
                    if (def == null) continue;
                    FefSpellPickTab.PickState state;
                    // A cached pick state from s_spellState is preferred; the state is only
                    // computed when no cached entry exists.
                    state = s_spellState.TryGetValue(ability, out state) ? state : FefSpellPickTab.State(player, ability);
                    SetTMPText(FindTMPText(button.gameObject, "Text"), FefSpellPickTab.RowLabel(player, ability, Localization.instance.Localize(def.DisplayNameToken), state));
                    bool selected = s_selectedSpell.HasValue && ability == s_selectedSpell.Value;
                    SetRowTint(button, selected, FefSpellPickTab.Owned(state));
                    SetSpellRowBox(button, state);
                }
            }
            // Prev and next buttons appear only when there is more than one page, and are toggled
            // only when their state differs.
            bool pagerOn = s_spellPages.Count > 1;
            if (s_spellPrevButton != null && s_spellPrevButton.gameObject.activeSelf != pagerOn) s_spellPrevButton.gameObject.SetActive(pagerOn);
            if (s_spellNextButton != null && s_spellNextButton.gameObject.activeSelf != pagerOn) s_spellNextButton.gameObject.SetActive(pagerOn);
            // s_spellPage is zero-based, so the second of three pages reads "Page 2 / 3"; the text
            // is set only in tier mode with the pager shown.
            if (s_spellPageTitle != null) SetTMPText(s_spellPageTitle, tier && pagerOn ? string.Format(FefLoc.L("Page {0} / {1}"), s_spellPage + 1, s_spellPages.Count) : "");
            // In tier mode, or when the page has no title, the sheet title stays "Spells";
            // otherwise the page title is used.
            SetSheetTitle(tier || pageTitle.Length == 0 ? "Spells" : pageTitle);
            if (s_toggleSpellButton != null)
            {
                SetTMPText(FindTMPText(s_toggleSpellButton.gameObject, "Text"), FefSpellPickTab.ActionLabel(player, s_selectedSpell));
                // The learn/forget button shows only while spell preparation is active, some spell
                // is visible and copy mode is off.
                bool isOn = FefSpellPrep.Active(player) && s_spellVisible.Count > 0 && !copy;
                if (s_toggleSpellButton.gameObject.activeSelf != isOn) s_toggleSpellButton.gameObject.SetActive(isOn);
            }
            RefreshSkipButton(player, s_spellVisible.Count > 0 && !copy);
            if (s_spellCounterText != null)
            {
                bool gold;
                // CounterText reports through gold whether to use the gold or beige color; the
                // flag is also kept in s_spellCounterGold.
                SetTMPText(s_spellCounterText, FefSpellPickTab.CounterText(player, visibleCount, out gold));
                s_spellCounterGold = gold;
                TMP_Text t = s_spellCounterText as TMP_Text;
                if (t != null)
                {
                    Color c = gold ? CounterGold : CounterBeige;
                    if (t.color != c) t.color = c;
                }
            }
            RefreshCopyRows(player, copyable, canCopy, copy);
            // The hint is the copy explanation in copy mode, the usage hints when spells are
            // visible, and empty otherwise.
            SetTMPText(s_spellHintText, copy ? FefLoc.L("Copying uses the scroll and the coins. The spell goes into your spellbook, ready to prepare.") : s_spellVisible.Count > 0 ? SpellsTabHints(player) : "");

            if (copy && s_spellStatusText != null)
            {
                SetSpellIcon(null);
                SetTMPText(s_spellStatusText, CopyHeader(player, copyable));
            }
            else if (s_spellStatusText != null)
            {
                string note = FefSpellPickTab.Note;
                // With both the ribbon and the card on, the selected spell is not written into the
                // status area, and the intro is shown instead.
                bool badge = s_ribbonOn && s_cardOn;
                if (s_selectedSpell.HasValue && !badge)
                {
                    FairySpellDef def = FindSpellDef(s_selectedSpell.Value);
                    // The status reads "note", a line break, then "Name - description"; the note
                    // line is left out when there is no note, and the text is empty if the spell
                    // has no definition.
                    SetTMPText(s_spellStatusText, def != null ? (note != null ? note + "\n" : "") + Localization.instance.Localize(def.DisplayNameToken) + " - " + SpellDescriptionLine(def, level) : string.Empty);
                    SetSpellIcon(def);
                }
                else
                {
                    SetSpellIcon(null);
                    SetTMPText(s_spellStatusText, SpellsTabIntro(player));
                }
                // Layout runs again because the status text and icon just changed, and
                // LayoutSpellsTab sizes the header from them.
                LayoutSpellsTab();
            }
            RefreshSpellsTabBadge(player);
        }

        /// <summary>
        /// A second click on the already selected spell while preparation is active picks it; any
        /// other click only selects the spell and refreshes.
        /// </summary>
        private static void OnSpellRowClicked(FairyAbility ability)
        {
            if (s_selectedSpell.HasValue && s_selectedSpell.Value == ability && FefSpellPrep.Active(Player.m_localPlayer))
            {
                PickSelectedSpell(ability);
                return;
            }
            s_selectedSpell = ability;
            RefreshSpellsUI(Player.m_localPlayer);
        }

        private static void RefreshCopyRows(Player player, List<FairyAbility> copyable, bool canCopy, bool copy)
        {
            // Copy rows are limited to the copy grid's capacity and never more than 12: 9 rows by
            // 1 copy column gives 9, and 14 rows by 3 columns gives 42, which is capped to 12.
            int cap = Mathf.Min(12, Mathf.Max(1, s_spellRows * s_copyCols));
            for (int i = 0; i < s_copyRows.Count; i++)
            {
                Button row = s_copyRows[i];
                if (row == null) continue;
                bool on = copy && i < copyable.Count && i < cap;
                if (row.gameObject.activeSelf != on) row.gameObject.SetActive(on);
                if (!on) continue;
                // s_copyRowSpell records which spell each slot shows, so OnCopyRowClicked can
                // resolve a slot index back to its spell.
                s_copyRowSpell[i] = copyable[i];
                PlaceCopyRow(row.transform as RectTransform, i);
                SetTMPText(FindTMPText(row.gameObject, "Text"), FefSpellPrep.CopyLabel(copyable[i]));
                SetRowTint(row, false, false);
            }
            if (s_copyToggleButton != null)
            {
                // The toggle stays visible in copy mode as a way back, and outside it only when
                // there is at least one copyable scroll.
                bool show = canCopy && (copy || copyable.Count > 0);
                if (s_copyToggleButton.gameObject.activeSelf != show) s_copyToggleButton.gameObject.SetActive(show);
                if (show) SetTMPText(FindTMPText(s_copyToggleButton.gameObject, "Text"), copy ? FefLoc.L("Back to spells") : string.Format(FefLoc.L("Copy scrolls ({0})"), copyable.Count));
            }
        }

        private static string CopyHeader(Player player, List<FairyAbility> copyable)
        {
            List<string> lines = new List<string>();
            // The result of the last copy attempt is shown first, until s_copyNoteUntil passes.
            if (s_copyNote != null && Time.unscaledTime < s_copyNoteUntil) lines.Add(s_copyNote);
            lines.Add(string.Format(FefLoc.L("Spellbook: {0} / {1} spells."), FefSpellPrep.BookAll(player).Count, FefSpellPrep.BookCapacity(player)));
            lines.Add(copyable.Count == 0 ? FefLoc.L("Carry a spell scroll to copy it into your spellbook.") : FefLoc.L("Click a scroll to copy its spell into your spellbook."));
            return string.Join("\n", lines.ToArray());
        }

        private static void PlaceCopyRow(RectTransform rt, int i)
        {
            if (rt == null) return;
            int rows = Mathf.Max(1, s_spellRows);
            // Cells fill column by column: with 9 rows, index 10 lands in column 1, row 1.
            int col = i / rows;
            int row = i % rows;
            // s_spellGridOrigin.y holds the grid top negated, so it is negated again here to get a
            // downward offset.
            SetTopLeft(rt, s_spellGridOrigin.x + col * s_copyPitch.x, -s_spellGridOrigin.y + row * s_copyPitch.y, s_copyCell.x, s_copyCell.y);
        }

        private static void OnCopyRowClicked(int slot)
        {
            Player player = Player.m_localPlayer;
            // The bound of 12 matches the cap on copy rows in RefreshCopyRows.
            if (player == null || slot < 0 || slot >= 12) return;
            FairyAbility ability = s_copyRowSpell[slot];
            bool copied;
            // CopyScrollOf's message becomes the copy note, whether or not the copy succeeded.
            s_copyNote = FefSpellPrep.CopyScrollOf(player, ability, out copied);
            // The note lasts 8 seconds of unscaled time, so a paused or slowed game does not
            // stretch or freeze it.
            s_copyNoteUntil = Time.unscaledTime + 8f;
            RefreshSpellsUI(player);
        }

        public static void OpenScrollCopy()
        {
            if (RibbonWanted) FefRibbon.Go("spells");
            else OpenTab(2);
            // Copy mode is set only if the panel actually ended up open on tab 2 after the
            // navigation above.
            s_copyMode = IsOpen && s_activeTab == 2;
            if (s_copyMode && Player.m_localPlayer != null)
            {
                RefreshContent(Player.m_localPlayer);
                RibbonTick();
            }
        }

        public static bool ScrollCopyOpen { get { return s_copyMode && IsOpen && s_activeTab == 2; } }

        private static void PickSelectedSpell(FairyAbility ability)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            FefSpellPickTab.Click(player, ability);
            RefreshSpellsUI(player);
        }

        public static bool SpellsEmptyState(Player p)
        {
            // The tab counts as empty only for a non-caster with no reachable spell source.
            return p != null && !FifthEd.IsCaster(p) && !SpellAccess.HasReachableSpellSource(p);
        }

        public static void SelfTestSpellsFrame(out string header, out string hint, out string counter,
            out int buttonsOn, out int rowsOn, out bool cardColumn, out Vector2 headerSize, out Vector2 boxSize)
        {
            header = SelfTestSpellHeader();
            hint = s_spellHintText != null ? (GetTMPTextForTest(s_spellHintText) ?? "") : "";
            bool gold;
            counter = SelfTestCounter(out gold);
            buttonsOn = 0;
            // buttonsOn counts which of these five buttons are active in the hierarchy; null
            // buttons are skipped.
            Button[] buttons = { s_spellPrevButton, s_spellNextButton, s_toggleSpellButton, s_skipButton, s_copyToggleButton };
            foreach (Button b in buttons)
                if (b != null && b.gameObject.activeInHierarchy) buttonsOn++;
            rowsOn = SelfTestRowsShown().Count;
            cardColumn = s_cardOn;
            headerSize = s_spellStatusRt != null ? s_spellStatusRt.rect.size : Vector2.zero;
            RectTransform box = s_spellsRoot != null ? s_spellsRoot.transform as RectTransform : null;
            boxSize = box != null ? box.rect.size : Vector2.zero;
        }

        public static void SelfTestSpellsGrid(out float gridTop, out Rect headerRect, out Rect boxRect)
        {
            // The stored origin y is the negated grid top, so negating it gives a positive
            // distance down from the panel top.
            gridTop = -s_spellGridOrigin.y;
            // The header rect flips the anchored y, so y measures downward like gridTop.
            headerRect = s_spellStatusRt != null ? new Rect(s_spellStatusRt.anchoredPosition.x, -s_spellStatusRt.anchoredPosition.y, s_spellStatusRt.rect.width, s_spellStatusRt.rect.height) : new Rect();
            RectTransform box = s_spellsRoot != null ? s_spellsRoot.transform as RectTransform : null;
            boxRect = box != null ? new Rect(0f, 0f, box.rect.width, box.rect.height) : new Rect();
        }

        public static string SpellsEmptyMessage(Player p)
        {
            return FefSpellPickTab.EmptyText(p) + "\n" + FefLoc.L("Characters get spells from a caster class, a subclass, a race or a feat.");
        }

        private static string SpellsTabIntro(Player player)
        {
            if (SpellsEmptyState(player)) return SpellsEmptyMessage(player);
            List<string> rows = FefSpellPickTab.SummaryLines(player, s_spellCounterText == null);
            List<string> lines = new List<string>();
            string note = FefSpellPickTab.Note;
            if (note != null) lines.Add(note);
            if (s_spellVisible.Count == 0 && player != null)
            {
                lines.Add(FefSpellPickTab.EmptyText(player));
                // When nothing is visible and the player has no preparation kind, only the note
                // and the empty text are returned.
                if (FefSpellPrep.KindOf(player) == FefSpellPrep.Kind.None) return string.Join("\n", lines.ToArray());
            }
            List<string> others = new List<string>();
            // Short "label: value" lines (at most 40 characters, with a colon after the first
            // character) are joined three spaces apart on one line; any other line first flushes
            // that group. "Slots: 3", "DC: 13", then a long sentence yield "Slots: 3   DC: 13"
            // followed by the sentence.
            foreach (string r in rows)
            {
                if (r != null && r.Length <= 40 && r.IndexOf(':') > 0) others.Add(r);
                else
                {
                    if (others.Count > 0)
                    {
                        lines.Add(string.Join("   ", others.ToArray()));
                        others.Clear();
                    }
                    // Null or empty lines still end a group but add no line of their own.
                    if (!string.IsNullOrEmpty(r)) lines.Add(r);
                }
            }
            if (others.Count > 0) lines.Add(string.Join("   ", others.ToArray()));
            return string.Join("\n", lines.ToArray());
        }

        public static bool SelfTestSpellHint(out float size, out Color color, out string text)
        {
            size = 0f; color = Color.white; text = "";
            TMP_Text t = s_spellHintText as TMP_Text;
            if (t == null || !t.gameObject.activeInHierarchy) return false;
            // The mesh is forced to update first, so the reported font size reflects the current
            // auto-sizing.
            t.ForceMeshUpdate();
            size = t.fontSize;
            color = t.color;
            text = t.text ?? "";
            return true;
        }

        private static string SpellsTabHints(Player player)
        {
            if (player == null) return "";
            // The hint joins three parts: usage wording that depends on whether preparation is
            // active, then the slots or Eitr rest rules, and the Eitr rule line only when the
            // player does not use slots.
            return FefLoc.L(FefSpellPrep.Active(player) ? "Click a spell to see what it does, then click it again (or press Learn) to learn or forget it. Green = ready to cast." : "Click a spell to see what it does and who can learn it. Green = ready to cast.") + " " + FefLoc.L(FifthEd.UsesSlots(player) ? "Leveled spells use spell slots: a short rest by a fire restores Warlock pact slots, a long rest in a bed restores all." : "Leveled spells cost Eitr (Alt + cast to cast one higher): a short rest by a fire restores half, a long rest in a bed all of it.") + (FifthEd.UsesSlots(player) ? "" : " " + FefFeedback2.EitrRuleLine());
        }

        private static void RefreshSpellsTabBadge(Player player)
        {
            if (s_spellsTabText == null || player == null) return;
            // A positive count of open picks shows on the tab label as "Spells (2)"; otherwise the
            // label is plain "Spells".
            int open = FefSpellPrep.OpenPicks(player);
            SetTMPText(s_spellsTabText, open > 0 ? FefLoc.L("Spells") + " (" + open + ")" : "Spells");
        }

        private static void ShowSpellHoverDescription(FairyAbility ability)
        {
            if (s_spellStatusText == null) return;
            Rect r;
            // When a ribbon card area exists and the card window is enabled (an unset Show setting
            // counts as enabled), the hover goes to the card window and the tooltip is hidden.
            if (RibbonCardPixels(out r) && (FefSpellCardWindow.Show == null || FefSpellCardWindow.Show.Value))
            {
                FefSpellCardWindow.Hover = ability;
                FefTipCard.Hide();
                return;
            }
            // Otherwise the tooltip is anchored on the status text, and any exception from it is
            // swallowed.
            try { FefTipCard.Show(SpellHoverCardText(ability), s_spellStatusText.gameObject); } catch { }
        }

        public static void HoverSpellDev(FairyAbility ability)
        {
            ShowSpellHoverDescription(ability);
        }

        public static GameObject SpellStatusOwner()
        {
            return s_spellStatusText != null ? s_spellStatusText.gameObject : null;
        }

        public static string SpellHoverCardText(FairyAbility ability)
        {
            return FefTipCard.Title(FefSpellCard.NameOf(ability)) + "\n" + FefTipCard.Spell(ability, null);
        }

        private static void SetSpellIcon(FairySpellDef def)
        {
            if (s_spellIcon == null) return;
            Sprite sprite = null;
            // A failed icon lookup leaves the sprite null, so the icon is hidden rather than
            // showing a broken image.
            try { if (def != null) sprite = FairyTraits.IconSpriteFor(def.IconName); } catch { }
            s_spellIcon.sprite = sprite;
            s_spellIcon.enabled = sprite != null;
            // Layout runs again because a visible icon shifts the status text to the right.
            LayoutSpellsTab();
        }

        /// <summary>
        /// Anchors and pivot are forced to the parent's top-left, so x runs right and yDown runs
        /// down from the parent's top edge.
        /// </summary>
        private static void SetTopLeft(RectTransform rt, float x, float yDown, float w, float h)
        {
            if (rt == null) return;
            Vector2 tl = new Vector2(0f, 1f);
            if (!Near(rt.anchorMin, tl) || !Near(rt.anchorMax, tl)) { rt.anchorMin = tl; rt.anchorMax = tl; }
            if (!Near(rt.pivot, tl)) rt.pivot = tl;
            Vector2 p = new Vector2(x, -yDown);
            // Position and size are written only when they differ by more than 0.1 units, so
            // unchanged values are not reassigned; negative sizes are clamped to zero.
            if ((rt.anchoredPosition - p).sqrMagnitude > 0.01f) rt.anchoredPosition = p;
            Vector2 sz = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
            if ((rt.sizeDelta - sz).sqrMagnitude > 0.01f) rt.sizeDelta = sz;
        }

        private static void PlaceSpellRow(RectTransform rt, int i)
        {
            if (rt == null) return;
            int rows = Mathf.Max(1, s_spellRows);
            int col = i / rows;
            int row = i % rows;
            // Same column-major placement as PlaceCopyRow, but with the spell grid's pitch and
            // cell size.
            SetTopLeft(rt, s_spellGridOrigin.x + col * s_spellPitch.x, -s_spellGridOrigin.y + row * s_spellPitch.y, s_spellCell.x, s_spellCell.y);
        }

        /// <summary>
        /// Returns true when the grid capacity (rows times columns) changed, which tells callers
        /// the pages must be rebuilt.
        /// </summary>
        private static bool LayoutSpellsTab(bool force = false)
        {
            if (s_spellsRoot == null) return false;
            RectTransform rt = s_spellsRoot.transform as RectTransform;
            if (rt == null) return false;
            Vector2 sz = rt.rect.size;
            // A rect of 100 units or less has not been sized yet, so the defaults of 700 by 520
            // are used.
            float w = sz.x > 100f ? sz.x : 700f;
            float h = sz.y > 100f ? sz.y : 520f;

            bool iconOn = s_spellIcon != null && s_spellIcon.enabled;
            bool blank = SpellsEmptyState(Player.m_localPlayer);
            string status = s_spellStatusText != null ? (GetTMPTextForTest(s_spellStatusText) ?? "") : "";
            bool textEmpty = !blank && !iconOn && string.IsNullOrWhiteSpace(status);
            // The status text hash (0 in the empty state) together with sig decides whether
            // anything needs relayout; without force, an unchanged pair returns early.
            int iconHash = blank ? 0 : status.GetHashCode();
            // The fourth component packs the flags as bits: 1 for ribbon, 2 for empty state, 4 for
            // empty status text.
            Vector4 sig = new Vector4(w, h, iconOn ? 1f : 0f, (s_ribbonOn ? 1f : 0f) + (blank ? 2f : 0f) + (textEmpty ? 4f : 0f));
            if (!force && iconHash == s_spellHeadHash && (sig - s_spellLaidOut).sqrMagnitude < 0.01f) return false;
            s_spellHeadHash = iconHash;

            // The previous empty-state bit is read before sig overwrites it; fonts are refit only
            // when the empty state flips, centered at 26 to 14 when entering it and top-left at 16
            // to 10 when leaving.
            bool wasBlank = ((int)s_spellLaidOut.w & 2) != 0;
            s_spellLaidOut = sig;
            if (blank != wasBlank && s_spellStatusText != null)
            {
                if (blank)
                {
                    FitTextBlock(s_spellStatusText, 26f, 14f, false);
                    TMP_Text st = s_spellStatusText as TMP_Text;
                    if (st != null) st.alignment = TextAlignmentOptions.Center;
                }
                else FitTextBlock(s_spellStatusText, 16f, 10f);
            }

            int capacity = s_spellRows * s_spellCols;
            float spx = 16f;
            float inner = w - 2f * spx;
            // At a height of 520 the counter is 29.12 tall, the header starts at 43.12, and the
            // header height cap is clamp(104, 64, 160) = 104.
            float counterH = Mathf.Clamp(h * 0.056f, 24f, 34f);
            float headerTop = 10f + counterH + 4f;
            float headerH = textEmpty ? 0f : Mathf.Clamp(h * 0.2f, 64f, 160f);
            // The text is measured at its largest font across the inner width, and the font
            // settings are then restored; the header shrinks to the needed height plus 8, kept
            // between 28 and the cap.
            if (!blank && !textEmpty && !iconOn)
            {
                TMP_Text bt = s_spellStatusText as TMP_Text;
                if (bt != null)
                {
                    try
                    {
                        bool auto = bt.enableAutoSizing;
                        float was = bt.fontSize;
                        bt.enableAutoSizing = false;
                        bt.fontSize = bt.fontSizeMax > 0f ? bt.fontSizeMax : 16f;
                        float need = bt.GetPreferredValues(status, inner, 0f).y;
                        bt.fontSize = was;
                        bt.enableAutoSizing = auto;
                        headerH = Mathf.Clamp(need + 8f, 28f, headerH);
                    }
                    catch (Exception ex) { RibbonWarn("header fit: " + ex.Message); }
                }
            }
            // At h = 520, and if SpellRowSpacing is at most 34.32, the buttons are 34.32 tall, the
            // hint is 57.2 tall at 456.8, the button band starts at 418.48 and the grid ends at
            // 410.48.
            float buttonH = Mathf.Clamp(h * 0.066f, SpellRowSpacing, 40f);
            float hintH = Mathf.Clamp(h * 0.11f, 44f, 72f);
            float hintTop = h - 6f - hintH;
            float bandBottom = hintTop - 4f - buttonH;
            float contentTop = headerTop + headerH + 8f;
            float gridBottom = bandBottom - 8f;

            SetTopLeft(s_spellCounterRt, spx, 10f, inner, counterH);
            float iconSize = Mathf.Min(64f, headerH);
            if (s_spellIcon != null) SetTopLeft(s_spellIcon.rectTransform, spx, headerTop, iconSize, iconSize);
            float statusX = iconOn ? spx + iconSize + 10f : spx;
            // In the empty state the status text fills almost the whole panel, and the header and
            // icon positions are ignored.
            if (blank) SetTopLeft(s_spellStatusRt, spx, 10f, inner, h - 20f);
            else SetTopLeft(s_spellStatusRt, statusX, headerTop, spx + inner - statusX, headerH);

            float gap = Mathf.Clamp(inner * 0.02f, 8f, 18f);
            int cols;
            int rows;
            if (s_ribbonOn)
            {
                // With the ribbon, columns come from how many cells of at least MinSpellCellW fit
                // (2 to 6), and rows from how many SpellRowSpacing slots fit in the grid height (4
                // to 14).
                cols = Mathf.Clamp(Mathf.FloorToInt((inner + gap) / (MinSpellCellW + gap)), 2, 6);
                rows = Mathf.Clamp(Mathf.FloorToInt((gridBottom - contentTop) / SpellRowSpacing), 4, 14);
            }
            else
            {
                // Without the ribbon there are always 9 rows and enough columns to hold
                // SpellsPerPage, rounded up.
                rows = Mathf.Max(1, 9);
                cols = Mathf.Max(1, (SpellsPerPage + rows - 1) / rows);
            }
            s_spellRows = rows;
            s_spellCols = cols;
            // For a width of 700, inner is 668 and the gap is 13.36; with 3 columns each cell is
            // (668 - 26.72) / 3 = 213.76 wide.
            float cellW = (inner - (cols - 1) * gap) / cols;
            float slot = Mathf.Max(14f, (gridBottom - contentTop) / rows);
            // Each slot is at least 14 tall, and a cell is its slot minus 3, kept between 12 and
            // 40.
            float cellH = Mathf.Clamp(slot - 3f, 12f, 40f);
            // The origin stores the grid top negated; PlaceSpellRow, PlaceCopyRow and
            // SelfTestSpellsGrid negate it back.
            s_spellGridOrigin = new Vector2(spx, -contentTop);
            s_spellCell = new Vector2(cellW, cellH);
            s_spellPitch = new Vector2(cellW + gap, slot);
            foreach (Button b in s_spellRowButtons.Values)
            {
                RectTransform brt = b != null ? b.transform as RectTransform : null;
                if (brt != null && (brt.sizeDelta - s_spellCell).sqrMagnitude > 0.01f) brt.sizeDelta = s_spellCell;
            }

            // The copy grid uses half as many columns (at least one), so its cells are wider than
            // the spell cells.
            s_copyCols = Mathf.Max(1, cols / 2);
            float copyCellW = (inner - (s_copyCols - 1) * gap) / s_copyCols;
            s_copyCell = new Vector2(copyCellW, cellH);
            s_copyPitch = new Vector2(copyCellW + gap, slot);
            for (int i = 0; i < s_copyRows.Count; i++)
            {
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeSelf) PlaceCopyRow(s_copyRows[i].transform as RectTransform, i);
            }

            // When capacity changes, the current pages no longer fit the grid, so they are marked
            // dirty and their rows are not repositioned here.
            bool geometryChanged = capacity != rows * cols;
            if (geometryChanged) s_spellCapDirty = true;

            if (!geometryChanged && s_spellPages != null && s_spellPage >= 0 && s_spellPage < s_spellPages.Count)
            {
                SpellPage page = s_spellPages[s_spellPage];
                for (int i = 0; i < page.Spells.Count; i++)
                {
                    Button b;
                    if (s_spellRowButtons.TryGetValue(page.Spells[i], out b) && b != null) PlaceSpellRow(b.transform as RectTransform, i);
                }
            }

            // The bottom band runs left to right as prev, next, learn toggle and skip; the copy
            // toggle is right-aligned, and the page title fills the space between skip and copy.
            float barW = Mathf.Clamp(inner * 0.16f, 70f, 130f);
            float toggleW = Mathf.Clamp(inner * 0.3f, 120f, 240f);
            float skipW = Mathf.Clamp(inner * 0.2f, 110f, 190f);
            float copyW = Mathf.Clamp(inner * 0.22f, 120f, 220f);
            SetTopLeft(s_spellPrevButton != null ? s_spellPrevButton.transform as RectTransform : null, spx, bandBottom, barW, buttonH);
            SetTopLeft(s_spellNextButton != null ? s_spellNextButton.transform as RectTransform : null, spx + barW + 10f, bandBottom, barW, buttonH);
            float afterBar = spx + 2f * (barW + 10f);
            SetTopLeft(s_toggleSpellButton != null ? s_toggleSpellButton.transform as RectTransform : null, afterBar, bandBottom, toggleW, buttonH);
            SetTopLeft(s_skipButton != null ? s_skipButton.transform as RectTransform : null, afterBar + toggleW + 10f, bandBottom, skipW, buttonH);
            float afterSkip = afterBar + toggleW + 10f + skipW + 10f;
            SetTopLeft(s_copyToggleButton != null ? s_copyToggleButton.transform as RectTransform : null, spx + inner - copyW, bandBottom, copyW, buttonH);
            SetTopLeft(s_spellPageTitleRt, afterSkip, bandBottom, spx + inner - copyW - 10f - afterSkip, buttonH);
            SetTopLeft(s_spellHintRt, spx, hintTop, inner, hintH);
            return geometryChanged;
        }

        private static void FitTextBlock(Component tmp, float maxSize, float minSize, bool topLeft = true)
        {
            TMP_Text t = tmp as TMP_Text;
            if (t == null) return;
            try
            {
                t.enableWordWrapping = true;
                t.fontSizeMax = maxSize;
                // The minimum font size is never allowed above the maximum.
                t.fontSizeMin = Mathf.Min(minSize, maxSize);
                t.enableAutoSizing = true;
                t.overflowMode = TextOverflowModes.Ellipsis;
                if (topLeft) t.alignment = TextAlignmentOptions.TopLeft;
            }
            catch (Exception ex) { RibbonWarn("text fit: " + ex.Message); }
        }

        private static Rect ScreenRectOf(RectTransform rt)
        {
            rt.GetWorldCorners(s_rc);
            // GetWorldCorners fills s_rc with four corners, and 0 and 2 are opposite; taking the
            // min and max gives an upright bounding rect in world space.
            return Rect.MinMaxRect(Mathf.Min(s_rc[0].x, s_rc[2].x), Mathf.Min(s_rc[0].y, s_rc[2].y), Mathf.Max(s_rc[0].x, s_rc[2].x), Mathf.Max(s_rc[0].y, s_rc[2].y));
        }
    }
}
