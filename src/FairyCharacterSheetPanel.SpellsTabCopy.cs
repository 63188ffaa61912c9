/*
 * Drives the Spells tab of the character sheet: it lays out the tab's rects from the panel size,
 * fills the paged spell grid and the scroll-copy grid, and sends row clicks back into a redraw.
 * RefreshSpellsUI is the hub. It drops a stale selection and settles copy mode, then calls
 * LayoutSpellsTab, which stores grid rows, columns, cell size, pitch and origin in shared static
 * fields. It then rebuilds pages and shows, places and labels the rows, buttons, counter, hint and
 * status text. Every placement goes through SetTopLeft, so positions are an x and a downward y
 * from the content's top-left. The click handlers change state and then call RefreshSpellsUI,
 * which makes each change visible.
 */
namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        /// <summary>
        /// Reads world corners 0 and 2, which are opposite corners (bottom-left and top-right), and
        /// builds the rect from their min and max. A flipped transform therefore still yields a
        /// positive width and height. The corners land in the shared s_rc buffer, so only the
        /// returned rect should be kept.
        /// </summary>
        private static UnityEngine.Rect ScreenRectOf(UnityEngine.RectTransform rt)
        {
            rt.GetWorldCorners(s_rc);

            return UnityEngine.Rect.MinMaxRect(
                UnityEngine.Mathf.Min(s_rc[0].x, s_rc[2].x), UnityEngine.Mathf.Min(s_rc[0].y, s_rc[2].y),
                UnityEngine.Mathf.Max(s_rc[0].x, s_rc[2].x), UnityEngine.Mathf.Max(s_rc[0].y, s_rc[2].y));
        }

        /// <summary>
        /// Appends one LayoutItem to into for each direct child that is active, at least one unit
        /// on each side, and is a Button, a TMP label with enabled non-empty text, or an enabled
        /// Image with a sprite. Grandchildren are not visited. A Button is recorded by its own
        /// rect, even if it also carries text or an image. Root is copied onto every item
        /// unchanged. Nothing is added when parent is null or inactive.
        /// </summary>
        private static void CollectLayoutItems(UnityEngine.Transform parent, bool root,
            System.Collections.Generic.List<LayoutItem> into)
        {
            if (parent == null || !parent.gameObject.activeInHierarchy)
            {
                return;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                UnityEngine.RectTransform rt = parent.GetChild(i) as UnityEngine.RectTransform;
                if (rt == null || !rt.gameObject.activeInHierarchy)
                {
                    continue;
                }

                UnityEngine.Rect r = ScreenRectOf(rt);
                // Children under one unit wide or tall count as collapsed. The check uses the
                // plain rect, before any text bounds are merged in.
                if (r.width < 1f || r.height < 1f)
                {
                    continue;
                }

                if (rt.GetComponent<UnityEngine.UI.Button>() != null)
                {
                    into.Add(new LayoutItem { Name = rt.name, R = r, Root = root });
                }
                else
                {
                    TMPro.TMP_Text tmp = rt.GetComponent<TMPro.TMP_Text>();
                    if (tmp != null)
                    {
                        if (tmp.enabled && !string.IsNullOrEmpty(tmp.text))
                        {
                            // A label's glyphs can run past its rect: take the union of the rect and
                            // the text's own bounds.
                            try
                            {
                                // textBounds come from the generated mesh, so the mesh is rebuilt
                                // first to match the current text.
                                tmp.ForceMeshUpdate();
                                UnityEngine.Bounds b = tmp.textBounds;
                                // Near-zero bounds would drag the union toward the label's local
                                // origin, so they are ignored.
                                if (b.size.x > 0.01f && b.size.y > 0.01f)
                                {
                                    // textBounds are in the label's local space and are taken into
                                    // world space here. Min and max are taken again to cover
                                    // flips. Example: a rect spanning x 100 to 200, with glyphs
                                    // reaching world x 230, becomes 100 to 230.
                                    UnityEngine.Vector3 w0 = rt.TransformPoint(b.min);
                                    UnityEngine.Vector3 w1 = rt.TransformPoint(b.max);
                                    r = UnityEngine.Rect.MinMaxRect(
                                        UnityEngine.Mathf.Min(r.xMin, UnityEngine.Mathf.Min(w0.x, w1.x)),
                                        UnityEngine.Mathf.Min(r.yMin, UnityEngine.Mathf.Min(w0.y, w1.y)),
                                        UnityEngine.Mathf.Max(r.xMax, UnityEngine.Mathf.Max(w0.x, w1.x)),
                                        UnityEngine.Mathf.Max(r.yMax, UnityEngine.Mathf.Max(w0.y, w1.y)));
                                }
                            }
                            catch
                            {
                            }

                            // If measuring throws, the label is still added with its plain rect.
                            into.Add(new LayoutItem { Name = rt.name, R = r, Root = root });
                        }
                    }
                    else
                    {
                        UnityEngine.UI.Image img = rt.GetComponent<UnityEngine.UI.Image>();
                        if (img != null && img.enabled && img.sprite != null)
                        {
                            into.Add(new LayoutItem { Name = rt.name, R = r, Root = root });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the whole tab for player in a fixed order. The selection check reads
        /// s_spellVisible, so it runs after CollectVisibleSpells. LayoutSpellsTab runs before any
        /// row is placed, because PlaceSpellRow reads the rows, pitch and origin it stores. Nothing
        /// happens for a null player.
        /// </summary>
        private static void RefreshSpellsUI(Player player)
        {
            if (player == null)
            {
                return;
            }

            int level = PlayerLevel.Level(player);
            bool ribbon = s_ribbonOn;
            s_spellsTierMode = ribbon;

            int known = CollectVisibleSpells(player);
            // Clears a selection that is no longer in s_spellVisible, so the status text and
            // action label never describe a spell that has no row.
            if (s_selectedSpell.HasValue && !s_spellVisible.Contains(s_selectedSpell.Value))
            {
                s_selectedSpell = null;
            }

            // The scroll tab is only there when scrolls can be copied. Leaving copy mode on when they
            // cannot would strand the panel on a tab with nothing in it.
            bool canCopy = FefSpellPrep.CanCopyScrolls(player);
            if (!canCopy)
            {
                s_copyMode = false;
            }

            bool copyMode = s_copyMode;
            // Without copying, copyable is an empty list rather than null, so RefreshCopyRows and
            // CopyHeader can read its Count.
            System.Collections.Generic.List<FairyAbility> copyable = canCopy
                ? FefSpellPrep.CopyableScrollSpells(player)
                : new System.Collections.Generic.List<FairyAbility>();

            LayoutSpellsTab();
            // In copy mode the page list is empty, so shown becomes null and every spell row is
            // hidden below. The capacity flag is cleared because pages were just rebuilt.
            s_spellPages = copyMode ? new System.Collections.Generic.List<SpellPage>() : BuildSpellPages(ribbon, s_spellTierShown);
            s_spellCapDirty = false;
            // pageCount is at least one, so an out-of-range page resets to 0 even when there are
            // no pages. Example: viewing page index 3, then the rebuild yields 2 pages, so 3 >= 2
            // and the page resets to 0.
            int pageCount = UnityEngine.Mathf.Max(1, s_spellPages.Count);
            if (s_spellPage >= pageCount)
            {
                s_spellPage = 0;
            }

            System.Collections.Generic.List<FairyAbility> shown = s_spellPages.Count > 0
                ? s_spellPages[s_spellPage].Spells
                : null;

            // Hide every row that is not on the shown page.
            foreach (System.Collections.Generic.KeyValuePair<FairyAbility, UnityEngine.UI.Button> kv in s_spellRowButtons)
            {
                // Only rows that are active and not on the shown page are switched off. Like the
                // other buttons here, SetActive is called only on an actual change.
                if (kv.Value != null && kv.Value.gameObject.activeSelf
                    && (shown == null || !shown.Contains(kv.Key)))
                {
                    kv.Value.gameObject.SetActive(false);
                }
            }

            string pageTitle = "";
            if (s_spellPages.Count > 0)
            {
                SpellPage page = s_spellPages[s_spellPage];
                pageTitle = page.Title;
                // slot is the spell's index within the page, and it picks the spell's grid cell.
                for (int slot = 0; slot < page.Spells.Count; slot++)
                {
                    FairyAbility ability = page.Spells[slot];
                    if (!s_spellRowButtons.TryGetValue(ability, out UnityEngine.UI.Button row) || row == null)
                    {
                        continue;
                    }

                    // Placed every refresh: a fast carry-weight refresh never relays, and a stale cell
                    // size means a row landing off its grid slot.
                    PlaceSpellRow(row.transform as UnityEngine.RectTransform, slot);
                    if (!row.gameObject.activeSelf)
                    {
                        row.gameObject.SetActive(true);
                    }

                    // A row without a definition stays visible and placed, but keeps its previous
                    // label and tint.
                    FairySpellDef den = FindSpellDef(ability);
                    if (den == null)
                    {
                        continue;
                    }

                    // Uses the cached pick state when s_spellState has one. Otherwise the state is
                    // computed from the player and is not stored here.
                    FefSpellPickTab.PickState state = s_spellState.TryGetValue(ability, out FefSpellPickTab.PickState cached)
                        ? cached
                        : FefSpellPickTab.State(player, ability);
                    SetTMPText(FindTMPText(row.gameObject, "Text"),
                        FefSpellPickTab.RowLabel(player, ability, Localization.instance.Localize(den.DisplayNameToken), state));
                    bool selected = s_selectedSpell.HasValue && ability == s_selectedSpell.Value;
                    SetRowTint(row, selected, FefSpellPickTab.Owned(state));
                }
            }

            // The paging buttons appear only when there is more than one page.
            bool pages = s_spellPages.Count > 1;
            if (s_spellPrevButton != null && s_spellPrevButton.gameObject.activeSelf != pages)
            {
                s_spellPrevButton.gameObject.SetActive(pages);
            }

            if (s_spellNextButton != null && s_spellNextButton.gameObject.activeSelf != pages)
            {
                s_spellNextButton.gameObject.SetActive(pages);
            }

            if (s_spellPageTitle != null)
            {
                // The page counter shows only in ribbon mode with several pages. s_spellPage is
                // zero-based, so one is added for display.
                SetTMPText(s_spellPageTitle, ribbon && pages ? string.Format(FefLoc.L("Page {0} / {1}"), s_spellPage + 1, s_spellPages.Count) : "");
            }

            // Ribbon mode, or a page without a title, shows the fixed title. Otherwise the sheet
            // shows the page's own title.
            SetSheetTitle(ribbon || pageTitle.Length == 0 ? "Spells" : pageTitle);

            if (s_toggleSpellButton != null)
            {
                SetTMPText(FindTMPText(s_toggleSpellButton.gameObject, "Text"),
                    FefSpellPickTab.ActionLabel(player, s_selectedSpell));
                // The label is updated even while hidden. The button appears only while picks are
                // active, at least one spell is visible, and copy mode is off.
                bool toggleShown = FefSpellPrep.Active(player) && s_spellVisible.Count > 0 && !copyMode;
                if (s_toggleSpellButton.gameObject.activeSelf != toggleShown)
                {
                    s_toggleSpellButton.gameObject.SetActive(toggleShown);
                }
            }

            if (s_spellCounterText != null)
            {
                // CounterText reports through full whether the count is at its limit. That flag is
                // stored and picks gold or beige, and the colour is written only when it differs.
                SetTMPText(s_spellCounterText, FefSpellPickTab.CounterText(player, known, out bool full));
                s_spellCounterGold = full;
                TMPro.TMP_Text g = s_spellCounterText as TMPro.TMP_Text;
                if (g != null)
                {
                    UnityEngine.Color want = full ? CounterGold : CounterBeige;
                    if (g.color != want)
                    {
                        g.color = want;
                    }
                }
            }

            // Copy rows are refreshed after the spell rows. Outside copy mode this call hides
            // them.
            RefreshCopyRows(player, copyable, canCopy, copyMode);

            // The hint explains copying in copy mode, shows picking hints when spells are visible,
            // and is otherwise empty.
            SetTMPText(s_spellHintText, copyMode
                ? FefLoc.L("Copying uses the scroll and the coins. The spell goes into your spellbook, ready to prepare.")
                : s_spellVisible.Count > 0
                    ? SpellsTabHints(player)
                    : "");

            // In copy mode the icon is cleared and the status text shows the copy header instead
            // of spell details.
            if (copyMode && s_spellStatusText != null)
            {
                SetSpellIcon(null);
                SetTMPText(s_spellStatusText, CopyHeader(player, copyable));
            }
            else if (s_spellStatusText != null)
            {
                string note = FefSpellPickTab.Note;
                // With both the ribbon and the card on, selected-spell details are not written
                // here, and the intro is shown instead.
                bool ribbonDetails = s_ribbonOn && s_cardOn;
                if (s_selectedSpell.HasValue && !ribbonDetails)
                {
                    FairySpellDef selDef = FindSpellDef(s_selectedSpell.Value);
                    // The status text is an optional note line, then the localized name, " - ",
                    // and the description at the player's level. The text is empty when the
                    // definition is missing.
                    SetTMPText(s_spellStatusText, selDef != null
                        ? ((note != null ? note + "\n" : "")
                            + Localization.instance.Localize(selDef.DisplayNameToken)
                            + " - " + SpellDescriptionLine(selDef, level))
                        : string.Empty);
                    SetSpellIcon(selDef);
                }
                else
                {
                    SetSpellIcon(null);
                    SetTMPText(s_spellStatusText, SpellsTabIntro(player));
                }
            }

            // The tab badge is updated last, from the open pick count.
            RefreshSpellsTabBadge(player);
        }
        // The first click selects a spell; a second click on the selected row, while picks are
        // open, learns or forgets it.
        private static void OnSpellRowClicked(FairyAbility ability)
        {
            // When picks are not active, clicking the selected row just reselects it and redraws.
            if (s_selectedSpell.HasValue && s_selectedSpell.Value == ability
                && FefSpellPrep.Active(Player.m_localPlayer))
            {
                // PickSelectedSpell redraws by itself, so this method returns without a second
                // refresh.
                PickSelectedSpell(ability);
                return;
            }

            s_selectedSpell = ability;
            RefreshSpellsUI(Player.m_localPlayer);
        }
        // The scroll tab: row k is copyable[k] and nothing else. Rows are placed on every refresh,
        // like the spell rows.
        private static void RefreshCopyRows(Player player,
            System.Collections.Generic.List<FairyAbility> copyable, bool canCopy, bool copy)
        {
            // Never more rows than the slots and the grid hold.
            int most = UnityEngine.Mathf.Min(CopyRowSlots, UnityEngine.Mathf.Max(1, s_spellRows * s_copyCols));
            // Example: s_spellRows 9 and s_copyCols 2 allow up to 18 rows, further capped by
            // CopyRowSlots. Copyable spells beyond that limit get no row.
            for (int i = 0; i < s_copyRows.Count; i++)
            {
                UnityEngine.UI.Button row = s_copyRows[i];
                if (row == null)
                {
                    continue;
                }

                bool show = copy && i < copyable.Count && i < most;
                if (row.gameObject.activeSelf != show)
                {
                    row.gameObject.SetActive(show);
                }

                if (!show)
                {
                    continue;
                }

                // Records which spell slot i stands for. OnCopyRowClicked reads this back, so it
                // is written on every refresh that shows the row.
                s_copyRowSpell[i] = copyable[i];
                PlaceCopyRow(row.transform as UnityEngine.RectTransform, i);
                SetTMPText(FindTMPText(row.gameObject, "Text"), FefSpellPrep.CopyLabel(copyable[i]));
                // Copy rows never show the selected or off tint.
                SetRowTint(row, selected: false, off: false);
            }

            // The toggle shows whenever there is anything to copy, and always while copying so the
            // way back is on screen.
            if (s_copyToggleButton != null)
            {
                bool toggleShown = canCopy && (copy || copyable.Count > 0);
                if (s_copyToggleButton.gameObject.activeSelf != toggleShown)
                {
                    s_copyToggleButton.gameObject.SetActive(toggleShown);
                }

                if (toggleShown)
                {
                    SetTMPText(FindTMPText(s_copyToggleButton.gameObject, "Text"),
                        copy ? FefLoc.L("Back to spells") : string.Format(FefLoc.L("Copy scrolls ({0})"), copyable.Count));
                }
            }
        }

        /// <summary>
        /// Builds the status text for copy mode. It shows the last copy result while its timer
        /// runs, then the spellbook's count against its capacity, then an instruction that depends
        /// on whether anything is copyable.
        /// </summary>
        private static string CopyHeader(Player player,
            System.Collections.Generic.List<FairyAbility> copyable)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            // The note uses unscaled time, so it expires even if game time is paused or scaled.
            // Example: a note set at 100 stays on screen until 108.
            if (s_copyNote != null && UnityEngine.Time.unscaledTime < s_copyNoteUntil)
            {
                lines.Add(s_copyNote);
            }
            lines.Add(string.Format(FefLoc.L("Spellbook: {0} / {1} spells."),
                FefSpellPrep.BookAll(player).Count, FefSpellPrep.BookCapacity(player)));
            lines.Add(copyable.Count == 0
                ? FefLoc.L("Carry a spell scroll to copy it into your spellbook.")
                : FefLoc.L("Click a scroll to copy its spell into your spellbook."));
            return string.Join("\n", lines.ToArray());
        }

        // Copy rows run down a column, then across, from the spell grid's origin.
        private static void PlaceCopyRow(UnityEngine.RectTransform rt, int i)
        {
            if (rt == null)
            {
                return;
            }

            // Example: with 9 rows, i = 11 gives column 1, row 2. The origin's y is stored
            // negative, so negating it gives the positive downward top of the grid.
            int rows = UnityEngine.Mathf.Max(1, s_spellRows);
            int col = i / rows;
            int row = i % rows;
            SetTopLeft(rt,
                s_spellGridOrigin.x + col * s_copyPitch.x,
                -s_spellGridOrigin.y + row * s_copyPitch.y,
                s_copyCell.x, s_copyCell.y);
        }

        /// <summary>
        /// Copies the spell recorded for slot, keeps the returned message as the note for eight
        /// seconds, and redraws so the header and list reflect the copy. Slots outside 0 to
        /// CopyRowSlots, or a missing local player, do nothing.
        /// </summary>
        private static void OnCopyRowClicked(int slot)
        {
            Player player = Player.m_localPlayer;
            if (player == null || slot < 0 || slot >= CopyRowSlots)
            {
                return;
            }

            FairyAbility wanted = s_copyRowSpell[slot];
            s_copyNote = FefSpellPrep.CopyScrollOf(player, wanted, out _);
            s_copyNoteUntil = UnityEngine.Time.unscaledTime + 8f;
            RefreshSpellsUI(player);
        }

        /// <summary>
        /// Opens the Spells tab straight in scroll-copy mode, through the ribbon when the ribbon is
        /// wanted and as a sheet tab otherwise.
        /// </summary>
        public static void OpenScrollCopy()
        {
            if (RibbonWanted)
            {
                FefRibbon.Go("spells");
            }
            else
            {
                OpenTab(2);
            }

            // Copy mode stays on only if the sheet actually opened on tab 2. Otherwise the flag is
            // cleared here.
            s_copyMode = IsOpen && s_activeTab == 2;
            if (s_copyMode && Player.m_localPlayer != null)
            {
                // Redraws the content for the new mode, then ticks the ribbon.
                RefreshContent(Player.m_localPlayer);
                RibbonTick();
            }
        }

        /// <summary>
        /// The flag alone can stay set after the sheet closes, so this also checks that the sheet
        /// is open on tab 2.
        /// </summary>
        public static bool ScrollCopyOpen { get { return s_copyMode && IsOpen && s_activeTab == 2; } }
        /// <summary>
        /// Hands the click to FefSpellPickTab.Click, which learns or forgets the spell, then
        /// redraws. Nothing happens without a local player.
        /// </summary>
        private static void PickSelectedSpell(FairyAbility ability)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            FefSpellPickTab.Click(player, ability);
            RefreshSpellsUI(player);
        }

        /// <summary>
        /// Builds the status text shown when no spell detail is shown. It puts the pick note first,
        /// then the empty-list text when no spell is visible, then the summary lines. SummaryLines
        /// is passed true when the tab has no counter text element.
        /// </summary>
        private static string SpellsTabIntro(Player player)
        {
            // Short "label: value" lines are joined side by side; longer lines stand alone.
            System.Collections.Generic.List<string> summary = FefSpellPickTab.SummaryLines(player, s_spellCounterText == null);
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();

            string note = FefSpellPickTab.Note;
            if (note != null)
            {
                parts.Add(note);
            }

            if (s_spellVisible.Count == 0 && player != null)
            {
                parts.Add(FefSpellPickTab.EmptyText(player));
            }

            System.Collections.Generic.List<string> pair = new System.Collections.Generic.List<string>();
            foreach (string line in summary)
            {
                // A line of at most 40 characters, with a colon after its first character, joins
                // the current run. Example: "Level: 3" and "Slots: 2" become "Level: 3   Slots:
                // 2".
                if (line != null && line.Length <= 40 && line.IndexOf(':') > 0)
                {
                    pair.Add(line);
                }
                else
                {
                    // The pending run is flushed before a long line, so the original order of
                    // lines is kept.
                    if (pair.Count > 0)
                    {
                        parts.Add(string.Join("   ", pair.ToArray()));
                        pair.Clear();
                    }

                    // Null or empty lines still end a run, but add no line of their own.
                    if (!string.IsNullOrEmpty(line))
                    {
                        parts.Add(line);
                    }
                }
            }

            // Flushes a run left over at the end of the summary.
            if (pair.Count > 0)
            {
                parts.Add(string.Join("   ", pair.ToArray()));
            }

            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// Returns two sentences, each localized separately and joined with a space. The first
        /// depends on whether picks are active, the second on whether the player uses spell slots
        /// or Eitr.
        /// </summary>
        private static string SpellsTabHints(Player player)
        {
            if (player == null)
            {
                return "";
            }

            // How picking works, then how leveled spells are paid for and restored.
            return FefLoc.L(FefSpellPrep.Active(player)
                    ? "Click a spell to see what it does, then click it again (or press Learn) to learn or forget it. Green = ready to cast."
                    : "Click a spell to see what it does and who can learn it. Green = ready to cast.")
                + " " + FefLoc.L(FifthEd.UsesSlots(player)
                    ? "Leveled spells use spell slots: a short rest by a fire restores Warlock pact slots, a long rest in a bed restores all."
                    : "Leveled spells cost Eitr (Alt + cast to cast one higher): a short rest by a fire restores half, a long rest in a bed all of it.");
        }

        /// <summary>
        /// Shows the open pick count on the tab label when it is above zero. Example: 2 open picks
        /// give "Spells (2)".
        /// </summary>
        private static void RefreshSpellsTabBadge(Player player)
        {
            if (s_spellsTabText == null || player == null)
            {
                return;
            }

            int open = FefSpellPrep.OpenPicks(player);
            SetTMPText(s_spellsTabText,
                open > 0 ? FefLoc.L("Spells") + " (" + open + ")" : "Spells");
        }

        /// <summary>
        /// Writes the hovered spell's name and description into the status text and shows its icon,
        /// with no pick note in front. Level 1 is used when there is no local player. Nothing
        /// changes when the definition is missing.
        /// </summary>
        private static void ShowSpellHoverDescription(FairyAbility ability)
        {
            if (s_spellStatusText == null)
            {
                return;
            }

            FairySpellDef def = FindSpellDef(ability);
            if (def == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            int level = player != null ? PlayerLevel.Level(player) : 1;
            SetTMPText(s_spellStatusText, Localization.instance.Localize(def.DisplayNameToken)
                + " - " + SpellDescriptionLine(def, level));
            SetSpellIcon(def);
        }

        /// <summary>
        /// A lookup that throws, or a null def, leaves the sprite null, and the image is then
        /// disabled. The layout is rerun because icon visibility is part of its signature and moves
        /// the status text. When visibility did not change, that rerun is a no-op.
        /// </summary>
        private static void SetSpellIcon(FairySpellDef def)
        {
            if (s_spellIcon == null)
            {
                return;
            }

            UnityEngine.Sprite sprite = null;
            try { if (def != null) sprite = FairyTraits.IconSpriteFor(def.IconName); } catch { }
            s_spellIcon.sprite = sprite;
            s_spellIcon.enabled = sprite != null;
            LayoutSpellsTab();
        }

        // A rect from a TOP-LEFT corner, in the panel's content-space convention (y grows downward).
        // One RectTransform convention per panel instead of one per anchor case.
        private static void SetTopLeft(UnityEngine.RectTransform rt, float x, float yDown, float w, float h)
        {
            if (rt == null)
            {
                return;
            }

            UnityEngine.Vector2 tl = new UnityEngine.Vector2(0f, 1f);
            // Each property is written only when it differs by more than a small tolerance.
            if (!Near(rt.anchorMin, tl) || !Near(rt.anchorMax, tl)) { rt.anchorMin = tl; rt.anchorMax = tl; }
            if (!Near(rt.pivot, tl)) { rt.pivot = tl; }

            // With a top-left anchor, a positive anchored y moves up, so the downward y is
            // negated. Example: yDown 50 gives an anchored y of -50.
            UnityEngine.Vector2 pos = new UnityEngine.Vector2(x, -yDown);
            if ((rt.anchoredPosition - pos).sqrMagnitude > 0.01f) { rt.anchoredPosition = pos; }

            // Negative widths or heights are clamped to zero, for example a squeezed page title.
            UnityEngine.Vector2 size = new UnityEngine.Vector2(UnityEngine.Mathf.Max(0f, w), UnityEngine.Mathf.Max(0f, h));
            if ((rt.sizeDelta - size).sqrMagnitude > 0.01f) { rt.sizeDelta = size; }
        }

        // Rows run down a column, columns run across.
        private static void PlaceSpellRow(UnityEngine.RectTransform rt, int i)
        {
            if (rt == null)
            {
                return;
            }

            // Example: with 9 rows, i = 20 gives column 2, row 2. The x position steps by the
            // pitch, which is the cell width plus the gap.
            int rows = UnityEngine.Mathf.Max(1, s_spellRows);
            int col = i / rows;
            int row = i % rows;
            SetTopLeft(rt,
                s_spellGridOrigin.x + col * s_spellPitch.x,
                -s_spellGridOrigin.y + row * s_spellPitch.y,
                s_spellCell.x, s_spellCell.y);
        }

        // Places every Spells-tab rect from the current panel size. Unless forced, it does nothing
        // while the size, the icon and the ribbon are unchanged since the last run. Returns true when
        // the grid's capacity changed, so the pages need rebuilding.
        private static bool LayoutSpellsTab(bool force = false)
        {
            if (s_spellsRoot == null)
            {
                return false;
            }

            UnityEngine.RectTransform spt = s_spellsRoot.transform as UnityEngine.RectTransform;
            if (spt == null)
            {
                return false;
            }

            UnityEngine.Vector2 s = spt.rect.size;
            float PW = s.x > 100f ? s.x : 700f; // canonical panel 700x520; fall back before first layout
            float PH = s.y > 100f ? s.y : 520f;
            bool iconOn = s_spellIcon != null && s_spellIcon.enabled;
            // Signature of the inputs this layout depends on: width, height, icon shown, and
            // ribbon on.
            UnityEngine.Vector4 sig = new UnityEngine.Vector4(PW, PH, iconOn ? 1f : 0f, s_ribbonOn ? 1f : 0f);
            if (!force)
            {
                // Size unchanged AND nothing this layout cares about toggled (icon show/hide, ribbon
                // on/off) since the last run: nothing is placed, so the caller carries on.
                if ((sig - s_spellLaidOut).sqrMagnitude < 0.01f)
                {
                    return false;
                }
            }

            s_spellLaidOut = sig;
            // want is the grid capacity before this run. It is compared with the new capacity at
            // the end.
            int want = s_spellRows * s_spellCols;

            float margin = 16f;
            float w = PW - 2f * margin;
            float gapX = UnityEngine.Mathf.Clamp(w * 0.02f, 8f, 18f);
            float gapY = 4f;
            // Vertical stack: the counter at y 10, the icon and status band at titleY, the grid
            // between cellTop and cellBot, then the buttons, then the hint. Example at PH 520:
            // titleH 29.12, titleY 43.12, iconBand 104, cellTop 155.12, hintY 475. With buttonH
            // 34.32 (when SpellRowSpacing is not above it), btnY is 436.68 and cellBot is 428.68.
            float titleH = UnityEngine.Mathf.Clamp(PH * 0.056f, 24f, 34f);
            float titleY = 10f + titleH + 4f;

            float iconBand = UnityEngine.Mathf.Clamp(PH * 0.2f, 64f, 160f);
            float hintH = UnityEngine.Mathf.Clamp(PH * 0.075f, 28f, 54f);
            float buttonH = UnityEngine.Mathf.Clamp(PH * 0.066f, SpellRowSpacing, 40f);
            float bottom = PH - 6f; // the hint row keeps the panel's bottom margin
            float hintY = bottom - hintH;
            float btnY = hintY - gapY - buttonH;
            float cellTop = titleY + iconBand + 8f;
            float cellBot = btnY - 8f;

            SetTopLeft(s_spellCounterRt, margin, 10f, w, titleH);
            float iconSize = UnityEngine.Mathf.Min(64f, iconBand);
            if (s_spellIcon != null)
            {
                SetTopLeft(s_spellIcon.rectTransform, margin, titleY, iconSize, iconSize);
            }

            // The status text starts right of the icon only while the icon is shown.
            float textX = iconOn ? margin + iconSize + 10f : margin;
            SetTopLeft(s_spellStatusRt, textX, titleY, margin + w - textX, iconBand);

            int rows, cols;
            if (s_ribbonOn)
            {
                // Columns from the width, rows from the height left for the grid.
                cols = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((w + gapX) / (MinSpellCellW + gapX)), 2, 6);
                rows = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((cellBot - cellTop) / SpellRowSpacing), 4, 14);
            }
            else
            {
                // Outside ribbon mode there are 9 rows, and the columns are the ceiling of
                // SpellsPerPage over rows. Example: 20 spells per page give 3 columns.
                rows = UnityEngine.Mathf.Max(1, 9);
                cols = UnityEngine.Mathf.Max(1, (SpellsPerPage + rows - 1) / rows);
            }
            s_spellRows = rows;
            s_spellCols = cols;
            // Example: w 668, gapX 13.36 and 3 columns give cells (668 - 26.72) / 3 = 213.76 wide.
            // A grid 273.56 tall with 9 rows gives a pitch of 30.40 and a cell height of 27.40.
            float cellW = (w - (cols - 1) * gapX) / cols;
            float pitch = UnityEngine.Mathf.Max(14f, (cellBot - cellTop) / rows);
            float cellH = UnityEngine.Mathf.Clamp(pitch - 3f, 12f, 40f);
            // The origin's y is stored negative. PlaceSpellRow and PlaceCopyRow negate it back
            // into a downward offset.
            s_spellGridOrigin = new UnityEngine.Vector2(margin, -cellTop);
            s_spellCell = new UnityEngine.Vector2(cellW, cellH);
            s_spellPitch = new UnityEngine.Vector2(cellW + gapX, pitch);

            // Every row button is one cell in size.
            foreach (UnityEngine.UI.Button row in s_spellRowButtons.Values)
            {
                UnityEngine.RectTransform rt = row != null ? row.transform as UnityEngine.RectTransform : null;
                if (rt != null && (rt.sizeDelta - s_spellCell).sqrMagnitude > 0.01f)
                {
                    rt.sizeDelta = s_spellCell;
                }
            }

            // The scroll tab's rows: half as many columns, the same cell height and the same grid
            // origin as the spell rows.
            s_copyCols = UnityEngine.Mathf.Max(1, cols / 2);
            float copyCellW = (w - (s_copyCols - 1) * gapX) / s_copyCols;
            s_copyCell = new UnityEngine.Vector2(copyCellW, cellH);
            s_copyPitch = new UnityEngine.Vector2(copyCellW + gapX, pitch);
            for (int i = 0; i < s_copyRows.Count; i++)
            {
                // Only shown copy rows are moved here. Hidden rows are placed when RefreshCopyRows
                // shows them.
                if (s_copyRows[i] != null && s_copyRows[i].gameObject.activeSelf)
                {
                    PlaceCopyRow(s_copyRows[i].transform as UnityEngine.RectTransform, i);
                }
            }

            // A capacity change makes the current pages stale. RefreshSpellsUI clears this flag
            // after it rebuilds them.
            bool capChanged = want != rows * cols;
            if (capChanged)
            {
                s_spellCapDirty = true; // page count follows the cell count; next RefreshSpellsUI rebuilds pages
            }

            // When the capacity is unchanged, the current page's rows are moved to their new cells
            // right away. Otherwise placement waits for the rebuild.
            if (!capChanged && s_spellPages != null && s_spellPage >= 0 && s_spellPage < s_spellPages.Count)
            {
                SpellPage cur = s_spellPages[s_spellPage];
                for (int i = 0; i < cur.Spells.Count; i++)
                {
                    if (s_spellRowButtons.TryGetValue(cur.Spells[i], out UnityEngine.UI.Button row) && row != null)
                    {
                        PlaceSpellRow(row.transform as UnityEngine.RectTransform, i);
                    }
                }
            }

            // The button row runs prev, next and toggle from the left with 10-unit gaps, and the
            // copy toggle sits at the right edge. Example with w 668: the page buttons are 106.88
            // wide and the toggle is 200.4 wide at x 249.76. The copy button is 146.96 wide, which
            // leaves the page title 66.88 wide.
            float pgBW = UnityEngine.Mathf.Clamp(w * 0.16f, 70f, 130f);
            float togBW = UnityEngine.Mathf.Clamp(w * 0.3f, 120f, 240f);
            SetTopLeft(s_spellPrevButton != null ? s_spellPrevButton.transform as UnityEngine.RectTransform : null,
                margin, btnY, pgBW, buttonH);
            SetTopLeft(s_spellNextButton != null ? s_spellNextButton.transform as UnityEngine.RectTransform : null,
                margin + pgBW + 10f, btnY, pgBW, buttonH);
            float togX = margin + 2f * (pgBW + 10f);
            SetTopLeft(s_toggleSpellButton != null ? s_toggleSpellButton.transform as UnityEngine.RectTransform : null,
                togX, btnY, togBW, buttonH);
            float toggleEdge = togX + togBW + 10f; // the page title starts just right of the toggle

            // The copy toggle sits at the right edge of the button row.
            float copyBW = UnityEngine.Mathf.Clamp(w * 0.22f, 120f, 220f);
            SetTopLeft(s_copyToggleButton != null ? s_copyToggleButton.transform as UnityEngine.RectTransform : null,
                margin + w - copyBW, btnY, copyBW, buttonH);

            // The page title fills the gap between the toggle and the copy button.
            SetTopLeft(s_spellPageTitleRt, toggleEdge, btnY,
                margin + w - copyBW - 10f - toggleEdge, buttonH);

            SetTopLeft(s_spellHintRt, margin, hintY, w, hintH);
            return capChanged;
        }

        // Lets TMP shrink the text between the two sizes to fit its rect, wrapping words and ending
        // with an ellipsis when even the smallest size overflows.
        private static void FitTextBlock(UnityEngine.Component tmp, float maxSize, float minSize, bool topLeft = true)
        {
            TMPro.TMP_Text text = tmp as TMPro.TMP_Text;
            if (text is null)
            {
                return;
            }

            try
            {
                text.enableWordWrapping = true;
                text.fontSizeMax = maxSize;
                // The minimum is capped at the maximum, so swapped arguments still give a valid
                // range. When topLeft is false, the current alignment is kept.
                text.fontSizeMin = UnityEngine.Mathf.Min(minSize, maxSize);
                text.enableAutoSizing = true;
                text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                if (topLeft)
                {
                    text.alignment = TMPro.TextAlignmentOptions.TopLeft;
                }
            }
            catch (System.Exception ex)
            {
                // If a setter throws, the settings before it remain applied, and the message goes
                // to RibbonWarn.
                RibbonWarn("text fit: " + ex.Message);
            }
        }
    }
}
