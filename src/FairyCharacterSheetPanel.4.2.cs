using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    public static partial class FairyCharacterSheetPanel
    {
        // Can this pick tile be shown for the current character? A row the character already has (their own
        // race or class) is always visible; otherwise it has to be allowed for the world.
        private static bool ClassRowVisible(Player player, string id) =>
            FefAllowed.ClassAllowed(id) || (player != null && PlayerClass.Get(player) == id);

        private static void RefreshRaceUI(Player player)
        {
            if (player == null) return;
            // Drops a selection that the world no longer allows, unless it is the character's own
            // race, so the change and preview buttons cannot act on a hidden row.
            if (s_selectedRaceId != null && !RaceRowVisible(player, s_selectedRaceId)) s_selectedRaceId = null;
            ReflowPickerRows(s_raceRowButtons, 5,
                id => { var o = FindRaceOption(id); return o.HasValue ? Localization.instance.Localize(o.Value.DisplayNameToken) : id; },
                id => RaceRowVisible(player, id));
            foreach (var kvp in s_raceRowButtons)
            {
                var raceOpt = FindRaceOption(kvp.Key);
                if (raceOpt != null)
                    SetTMPText(FindTMPText(kvp.Value.gameObject, "Text"),
                        Localization.instance.Localize(raceOpt.Value.DisplayNameToken));

                bool isSelected = s_selectedRaceId == kvp.Key;
                // Options with no AlreadyHas check are never tinted as current.
                bool isCurrent = raceOpt != null && raceOpt.Value.AlreadyHas != null && raceOpt.Value.AlreadyHas(player);
                SetRowTint(kvp.Value, isSelected, isCurrent);
            }
            ShowCurrentOrSelectedRaceDescription(player);

            if (s_changeRaceButton != null)
            {
                var sel = s_selectedRaceId != null ? FindRaceOption(s_selectedRaceId) : null;
                bool selIsCurrent = sel != null && sel.Value.AlreadyHas != null && sel.Value.AlreadyHas(player);
                // Only a selected race that differs from the current one can be applied; picking
                // your own race again does nothing.
                s_changeRaceButton.interactable = sel != null && !selIsCurrent;
            }

            if (s_previewRaceButton != null)
            {
                SetTMPText(FindTMPText(s_previewRaceButton.gameObject, "Text"),
                    s_racePreviewOn ? "Stop Preview" : "Preview");
                // Stays clickable while a preview runs so it can be stopped, even if the selection
                // was cleared.
                s_previewRaceButton.interactable = s_racePreviewOn || s_selectedRaceId != null;
            }
        }

        private static void RefreshClassUI(Player player)
        {
            if (player == null) return;
            // Same rule as for races: a selection the world no longer allows is dropped unless it
            // is the character's own class.
            if (s_selectedClassId != null && !ClassRowVisible(player, s_selectedClassId)) s_selectedClassId = null;
            ReflowPickerRows(s_classRowButtons, 4,
                id => { var o = FindClassOption(id); return o.HasValue ? Localization.instance.Localize(o.Value.DisplayNameToken) : id; },
                id => ClassRowVisible(player, id));
            foreach (var kvp in s_classRowButtons)
            {
                var classOpt = FindClassOption(kvp.Key);
                if (classOpt != null)
                    SetTMPText(FindTMPText(kvp.Value.gameObject, "Text"),
                        Localization.instance.Localize(classOpt.Value.DisplayNameToken));

                bool isSelected = s_selectedClassId == kvp.Key;
                bool isCurrent = classOpt != null && classOpt.Value.AlreadyHas != null && classOpt.Value.AlreadyHas(player);
                SetRowTint(kvp.Value, isSelected, isCurrent);
            }
            ShowCurrentOrSelectedClassDescription(player);

            if (s_changeClassButton != null)
            {
                var sel = s_selectedClassId != null ? FindClassOption(s_selectedClassId) : null;
                bool selIsCurrent = sel != null && sel.Value.AlreadyHas != null && sel.Value.AlreadyHas(player);
                s_changeClassButton.interactable = sel != null && !selIsCurrent;
            }
        }

        private static List<SubclassDef> SubclassesFor(Player player)
        {
            var pc = player != null ? PlayerClass.Get(player) : null;
            if (pc != null)
                return SubclassDefs.ForClass(pc).Take(SubclassSlots).ToList();
            return new List<SubclassDef>();
        }

        private static SubclassDef SubclassForSlot(Player player, string slotId)
        {
            // Slot ids look like "slot0", "slot1"; anything else, or an index past the class's
            // list, gives null and not an exception.
            if (slotId == null || !slotId.StartsWith("slot"))
                return null;

            if (!int.TryParse(slotId.Substring("slot".Length), out int index))
                return null;

            var defs = SubclassesFor(player);
            if (index < 0 || index >= defs.Count)
                return null;

            return defs[index];
        }

        private static void RefreshSubclassUI(Player player)
        {
            if (player == null) return;
            var defs = SubclassesFor(player);
            string stored = Subclass.GetStored(player);

            // Clears a selection that does not belong to the current class, for example after the
            // class has changed.
            if (s_selectedSubclassId != null && !defs.Any(d => d.Id == s_selectedSubclassId))
                s_selectedSubclassId = null;

            for (int i = 0; i < SubclassSlots; i++)
            {
                if (!s_subclassRowButtons.TryGetValue("slot" + i, out var row) || row == null)
                    continue;

                // Rows past the class's subclass count are hidden, not removed, so they can be
                // used again when the class changes.
                bool used = i < defs.Count;
                if (row.gameObject.activeSelf != used)
                    row.gameObject.SetActive(used);

                if (!used)
                    continue;

                if (row.transform is RectTransform rt)
                {
                    // Two columns of 22-high rows: slot i sits in column i%2 and row i/2. Slot 3,
                    // for instance, lands at x = 20+335 = 355 and y = -46-25 = -71.
                    rt.anchoredPosition = new Vector2(20f + (i % 2) * 335f, -46f - (i / 2) * 25f);
                    rt.sizeDelta = new Vector2(320f, 22f);
                }

                SetTMPText(FindTMPText(row.gameObject, "Text"), defs[i].Name);

                bool isSelected = defs[i].Id == s_selectedSubclassId;
                bool isCurrent = defs[i].Id == stored;

                SetRowTint(row, isSelected, isCurrent);
            }

            if (s_subclassStatusText != null && s_subclassStatusText.transform is RectTransform st)
            {
                // At least one row is reserved so the status text keeps its place when the class
                // has no subclasses.
                float top = PickerStatusY(Mathf.Max(1, defs.Count), 2);
                st.anchoredPosition = new Vector2(20f, top);
                st.sizeDelta = new Vector2(660f, PickerStatusHeight(Mathf.Max(1, defs.Count), 2));
            }

            ShowCurrentOrSelectedSubclassDescription(player, defs, stored);

            if (s_chooseSubclassTabButton != null)
                s_chooseSubclassTabButton.interactable = s_selectedSubclassId != null && s_selectedSubclassId != stored;
        }

        private static void ShowCurrentOrSelectedSubclassDescription(Player player, List<SubclassDef> defs, string stored)
        {
            if (s_subclassStatusText == null) return;

            var sb = new System.Text.StringBuilder();

            string pc = PlayerClass.Get(player);
            if (pc == null)
            {
                SetTMPText(s_subclassStatusText,
                    "You don't have a class yet. Pick one on the Class tab first - each class has its own subclasses.");
                return;
            }

            sb.Append(pc).Append(" subclasses unlock at character level ")
              .Append(SubclassDefs.UnlockLevel(pc)).Append(" (you're level ")
              .Append(PlayerLevel.Level(player)).AppendLine("). The first pick is free; after that only a trader reset changes it.");

            sb.AppendLine(Subclass.Describe(player));

            var currentDef = defs.FirstOrDefault(d => d.Id == stored);
            var selectedDef = defs.FirstOrDefault(d => d.Id == s_selectedSubclassId);

            if (currentDef != null)
            {
                sb.AppendLine();
                sb.Append("Current: ").AppendLine(currentDef.Name);
                sb.AppendLine(currentDef.Description);
            }

            // The selected entry is not listed a second time when it is the current subclass.
            if (selectedDef != null && selectedDef != currentDef)
            {
                sb.AppendLine();
                sb.Append("Selected: ").Append(selectedDef.Name)
                  .AppendLine(currentDef != null ? " (your subclass is set - change it with a trader reset)" : " (click Choose Subclass to follow it)");
                sb.AppendLine(selectedDef.Description);
            }
            else if (currentDef == null)
            {
                sb.AppendLine();
                sb.Append("Click a subclass to read about it, then Choose Subclass to follow it.");
            }

            SetTMPText(s_subclassStatusText, sb.ToString());
        }

        private static void ShowSubclassHoverDescription(string slotId)
        {
            if (s_subclassStatusText == null) return;

            var def = SubclassForSlot(Player.m_localPlayer, slotId);
            if (def == null) return;

            SetTMPText(s_subclassStatusText, def.Name + "\n" + def.Description);
        }

        private static void TryChooseSelectedSubclass()
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_selectedSubclassId == null) return;
            var def = SubclassDefs.Get(s_selectedSubclassId);
            if (def == null) return;
            string reason = Subclass.CanChoose(player, def);
            // an existing subclass is locked until a trader reset
            if (reason == null && ChoiceLock.SubclassLocked(player))
                reason = "Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it.";
            if (reason != null) player.Message(MessageHud.MessageType.Center, FefLoc.L(reason));
            else
            {
                Subclass.Set(player, def.Id);
                player.Message(MessageHud.MessageType.Center, FefLoc.L("You are now following the " + def.Name + "."));
            }
            // Refreshed on both success and refusal, so the tint and the Choose button always
            // match the stored subclass.
            RefreshSubclassUI(player);
        }

        private static FenringOption? FindRaceOption(string id)
        {
            foreach (var o in RaceCatalog.Options)
                if (o.Id == id)
                    return o;
            return null;
        }

        private static FenringOption? FindClassOption(string id)
        {
            foreach (var o in ClassCatalog.Options)
                if (o.Id == id)
                    return o;
            return null;
        }

        private static FenringOption? FindCurrentRaceOption(Player player)
        {
            foreach (var o in RaceCatalog.Options)
                if (o.AlreadyHas != null && o.AlreadyHas(player))
                    return o;
            return null;
        }

        private static FenringOption? FindCurrentClassOption(Player player)
        {
            foreach (var o in ClassCatalog.Options)
                if (o.AlreadyHas != null && o.AlreadyHas(player))
                    return o;
            return null;
        }

        private static void ShowCurrentOrSelectedRaceDescription(Player player)
        {
            if (s_raceStatusText == null)
                return;

            var selected = s_selectedRaceId != null ? FindRaceOption(s_selectedRaceId) : null;
            var current = FindCurrentRaceOption(player);

            var sb = new System.Text.StringBuilder();

            if (s_racePreviewOn)
            {
                var prev = s_racePreviewRaceId != null ? FindRaceOption(s_racePreviewRaceId) : null;
                sb.Append("Previewing ").Append(prev.HasValue ? Localization.instance.Localize(prev.Value.DisplayNameToken) : s_racePreviewRaceId)
                  .AppendLine(" - Left/Right to rotate, Up/Down to zoom. Click Stop Preview to return to normal.");
                sb.AppendLine();
            }

            if (current.HasValue)
            {
                bool isSame = selected.HasValue && selected.Value.Id == current.Value.Id;

                sb.Append("Current race: ").AppendLine(Localization.instance.Localize(current.Value.DisplayNameToken));
                sb.AppendLine(RaceDescription(current.Value.Id));

                if (selected.HasValue && !isSame)
                {
                    sb.AppendLine();
                    sb.Append("Selected: ").Append(Localization.instance.Localize(selected.Value.DisplayNameToken))
                      .AppendLine(" (click Preview to see it; your race is set - change it with a trader reset)");
                    sb.AppendLine(RaceDescription(selected.Value.Id));
                }
            }
            else if (selected.HasValue)
            {
                sb.Append("Selected: ").Append(Localization.instance.Localize(selected.Value.DisplayNameToken))
                  .AppendLine(" (free the first time - click Preview to see it, or Change Race to pick it. After that only a trader reset changes it)");
                sb.AppendLine(RaceDescription(selected.Value.Id));
            }
            else
            {
                sb.Append("No race picked yet. Click a race below to select it, then Preview to see it or Change Race to pick it (free the first time; after that only a trader reset changes it).");
            }

            SetTMPText(s_raceStatusText, sb.ToString());
        }

        private static void ShowCurrentOrSelectedClassDescription(Player player)
        {
            if (s_classStatusText == null)
                return;

            var selected = s_selectedClassId != null ? FindClassOption(s_selectedClassId) : null;
            var current = FindCurrentClassOption(player);

            var sb = new System.Text.StringBuilder();

            if (current.HasValue)
            {
                bool isSame = selected.HasValue && selected.Value.Id == current.Value.Id;

                sb.Append("Current class: ").AppendLine(Localization.instance.Localize(current.Value.DisplayNameToken));
                sb.AppendLine(ClassDescription(current.Value.Id));
                sb.AppendLine(Subclass.Describe(player));

                if (selected.HasValue && !isSame)
                {
                    sb.AppendLine();
                    sb.Append("Selected: ").Append(Localization.instance.Localize(selected.Value.DisplayNameToken))
                      .AppendLine(" (your class is set - change it with a trader reset)");
                    sb.AppendLine(ClassDescription(selected.Value.Id));
                }
            }
            else if (selected.HasValue)
            {
                sb.Append("Selected: ").Append(Localization.instance.Localize(selected.Value.DisplayNameToken))
                  .AppendLine(" (free the first time - click Change Class to pick. After that only a trader reset changes it)");
                sb.AppendLine(ClassDescription(selected.Value.Id));
            }
            else
            {
                sb.Append("No class picked yet. Click a class below to preview it, then Change Class to pick it (free the first time; after that only a trader reset changes it).");
            }

            SetTMPText(s_classStatusText, sb.ToString());
        }

        private static void ShowRaceHoverDescription(string raceId)
        {
            if (s_raceStatusText == null) return;
            var opt = FindRaceOption(raceId);
            if (opt == null) return;
            SetTMPText(s_raceStatusText, Localization.instance.Localize(opt.Value.DisplayNameToken) + " - free\n" + RaceDescription(raceId));
        }

        private static void ShowClassHoverDescription(string classId)
        {
            if (s_classStatusText == null) return;
            var opt = FindClassOption(classId);
            if (opt == null) return;
            SetTMPText(s_classStatusText, Localization.instance.Localize(opt.Value.DisplayNameToken) + " - free\n" + ClassDescription(classId));
        }

        private static void TryChangeSelectedRace()
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_selectedRaceId == null)
                return;

            var opt = FindRaceOption(s_selectedRaceId);
            if (opt == null || opt.Value.Apply == null)
                return;

            // A race turned off for the world can still be re-applied by a player who already has
            // it; only switching to it is refused.
            if (!FefAllowed.RaceAllowed(s_selectedRaceId) && (opt.Value.AlreadyHas == null || !opt.Value.AlreadyHas(player)))
            {
                player.Message(MessageHud.MessageType.Center, FefLoc.L("The DM has turned that off for this world."));
                return;
            }

            // Once the race is locked, re-applying the current race returns quietly; the message
            // only shows when the player asks for a different race.
            if (ChoiceLock.RaceLocked(player))
            {
                if (opt.Value.AlreadyHas == null || !opt.Value.AlreadyHas(player))
                    player.Message(MessageHud.MessageType.Center, FefLoc.L("Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it."));
                return;
            }

            // Apply runs before MarkRace, so the first free pick is what sets the lock; any later
            // change needs the lock cleared.
            opt.Value.Apply(player);
            ChoiceLock.MarkRace(player);

            // Stopping the preview camera ends up in OnRacePreviewCameraStopped, which clears the
            // preview state, so the new race is not hidden by a preview look.
            if (s_racePreviewOn)
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();

            RefreshRaceUI(player);
        }

        private static void ToggleRacePreview()
        {
            if (s_racePreviewOn)
            {
                // The preview flags are not cleared here; that happens in
                // OnRacePreviewCameraStopped when the camera reports it has stopped.
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || s_selectedRaceId == null)
                return;

            // The previewed id is copied from the selection so that later selection changes do not
            // alter the look being shown.
            s_racePreviewRaceId = s_selectedRaceId;
            s_racePreviewOn = true;
            FairyRaceLooks.SetPreviewRace(player, s_racePreviewRaceId);
            FefRaceBody.ApplyPreviewScale(player, s_racePreviewRaceId); // preview the race's body too
            FairyCharacterSheetGui.StartRacePreviewCameraForLocalPlayer();
            RefreshRaceUI(player);
        }

        public static void PreviewStepRace(int dir)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !s_racePreviewOn)
                return;

            // step through the same (possibly DM-trimmed) list the picker shows
            var ids = RaceCatalog.Options.Select(o => o.Id).Where(id => RaceRowVisible(player, id)).ToList();
            if (ids.Count == 0)
                return;
            int i = ids.IndexOf(s_racePreviewRaceId);
            // Wraps in both directions: with 4 ids, stepping -1 from index 0 gives ((0-1)%4+4)%4 =
            // 3 and stepping +1 from 3 gives 0. The extra +Count is needed because C# % keeps the
            // sign of a negative left side. If the previewed id is no longer in the list, IndexOf
            // returns -1 and the preview restarts at the first id.
            i = i < 0 ? 0 : ((i + (dir < 0 ? -1 : 1)) % ids.Count + ids.Count) % ids.Count;
            s_racePreviewRaceId = ids[i];
            // The selection follows the previewed race, so Change Race after stepping applies the
            // race being looked at.
            s_selectedRaceId = ids[i];
            FairyRaceLooks.SetPreviewRace(player, s_racePreviewRaceId);
            FefRaceBody.ApplyPreviewScale(player, s_racePreviewRaceId);
            RefreshRaceUI(player);
        }

        /// <summary>Size text for the race being previewed.</summary>
        public static string RacePreviewSizeText() =>
            s_racePreviewRaceId == null ? "" : FefRaceBody.SizeText(s_racePreviewRaceId);

        /// <summary>Test hook: the race currently being previewed.</summary>
        public static string PreviewRaceIdForTest => s_racePreviewOn ? s_racePreviewRaceId : null;

        /// <summary>
        /// This is the single place where preview state is reset, whatever ended the camera. The
        /// end time is kept as unscaled time so it still advances while the game is paused.
        /// </summary>
        public static void OnRacePreviewCameraStopped()
        {
            s_racePreviewOn = false;
            s_racePreviewRaceId = null;
            s_racePreviewEndedAt = Time.unscaledTime;
            RefreshRaceUI(Player.m_localPlayer);
        }

        public static bool IsOpen => s_panel != null && s_panel.activeInHierarchy;
        public static int ActiveTab => s_activeTab;
        public static FairyAbility? SelectedSpell => s_selectedSpell;

        public static void OpenTab(int tab)
        {
            if (s_panel == null || Player.m_localPlayer == null)
                return;

            var vanillaInv = InventoryGui.instance;
            // Bring up the vanilla inventory (tab 1) if it isn't already open.
            if (!FefRibbon.InvUp() && vanillaInv != null)
                vanillaInv.Show(null, 1);

            // Out-of-range tab numbers are clamped to a real tab.
            s_activeTab = Mathf.Clamp(tab, 0, TabNames.Length - 1);
            // Opening a tab always leaves copy mode.
            s_copyMode = false;
            s_panel.SetActive(true);
            RefreshContent(Player.m_localPlayer);
            RibbonTick();
        }

        public static void Close()
        {
            if (s_panel == null || !s_panel.activeSelf)
                return;

            // Closing while a preview runs stops the preview camera first, so the player is not
            // left in the preview look.
            if (s_racePreviewOn)
                FairyCharacterSheetGui.StopRacePreviewCameraForLocalPlayer();

            s_panel.SetActive(false);
        }

        private static FairySpellDef FindSpellDef(FairyAbility ability)
        {
            foreach (var d in FairySpellDefs.All)
                if (d.Id == ability)
                    return d;
            return null;
        }

        // The ability header line above the status line, then sources, cost and cooldown.
        private static string SpellDescriptionLine(FairySpellDef def, int playerLevel)
        {
            Player cp = Player.m_localPlayer;
            string prep = FefSpellPrep.Active(cp) ? FefSpellPickTab.StateLine(cp, def.Id) : SpellAccess.StatusText(cp, def.Id);
            string header = "";
            // A failure while building the header only leaves it blank; the rest of the
            // description still shows.
            try { header = FefSpellCard.Header(def.Id); } catch { /* never blocks the sheet */ }
            return (header.Length > 0 ? header + "\n" : "") + prep + "\n"
                + SpellAccess.SourcesText(def.Id) + "\n"
                + FifthEd.SpellCostText(Localization.instance.Localize(def.DescriptionToken), def.Id)
                + "\nRecast cooldown: " + FairyTraits.SpellCooldown(def.Id).ToString("0.#") + "s. Can't be cast while wild shaped."
                + (FifthEd.UsesSlots(cp)
                    ? " Targeted, area and healing spells use no slot when there's nothing to affect."
                    : " Targeted, area and healing spells use no Eitr when there's nothing to affect.");
        }

        private static string SpellLabel(FairyAbility a)
        {
            FairySpellDef def = FindSpellDef(a);
            return def != null ? Localization.instance.Localize(def.DisplayNameToken) : a.ToString();
        }

        // Pages in display order: cantrips, ritual spells, then one page per level 1..N.
        // Tier mode: only the given tier.
        private static List<SpellPage> BuildSpellPages(bool tierMode, int tier)
        {
            var pages = new List<SpellPage>();
            List<FairyAbility> visible = s_spellVisible;
            // Tier mode sizes its single page from the grid, with at least 1 so a zero-sized grid
            // still holds a spell.
            int per = tierMode ? Mathf.Max(1, s_spellRows * s_spellCols) : SpellsPerPage;
            if (tierMode)
            {
                AddPage(FefSpellPickTab.TierLabel(tier), visible.Where(a => FifthEd.SpellTier(a) == tier));
                return pages;
            }
            // Ritual spells of level 1 or more appear both on the ritual page and on their own
            // level page. Cantrips never go on the ritual page.
            AddPage("Cantrips", visible.Where(a => SpellAccess.SpellLevel(a) == 0));
            AddPage("Ritual spells", visible.Where(a => SpellAccess.SpellLevel(a) > 0 && FefRitual.IsRitual(a)));
            // With no visible spells maxLevel is 0, so no level pages are added.
            int maxLevel = visible.Count > 0 ? visible.Max(a => SpellAccess.SpellLevel(a)) : 0;
            for (int lv = 1; lv <= maxLevel; lv++)
            {
                // A copy per iteration, so each page's deferred Where sees its own level and not
                // the final value of lv.
                int level = lv; // C# 5 captures the loop variable per whole loop
                AddPage("Level " + level + " spells", visible.Where(a => SpellAccess.SpellLevel(a) == level));
            }
            return pages;
        }

        // Refreshes the pick states and visible set; returns how many visible spells are fixed or class abilities.
        private static int CollectVisibleSpells(Player player)
        {
            // The three collections are rebuilt from scratch on every call; stale entries from the
            // last refresh would show spells that are no longer visible.
            s_spellState.Clear();
            s_spellVisible.Clear();
            s_spellTiers.Clear();
            int free = 0;
            foreach (FairyAbility a in s_spellRowOrder)
            {
                FefSpellPickTab.PickState s = FefSpellPickTab.State(player, a);
                s_spellState[a] = s;
                if (!FefSpellPickTab.Shown(s))
                    continue;
                s_spellVisible.Add(a);
                if (s == FefSpellPickTab.PickState.Fixed || s == FefSpellPickTab.PickState.ClassAbility) free++;
                // Levels are clamped to 0..9, so an out-of-range level is filed under the nearest
                // end.
                int tier = Mathf.Clamp(SpellAccess.SpellLevel(a), 0, 9);
                if (!s_spellTiers.Contains(tier)) s_spellTiers.Add(tier);
            }
            s_spellTiers.Sort();
            // -1 means no tier can be shown because no spell is visible.
            s_spellTierShown = -1;
            if (s_spellTiers.Count > 0)
            {
                s_spellTierShown = s_spellTiers[0];
                // Shows the highest tier at or below the requested s_spellTier, and falls back to
                // the lowest tier there is. With tiers {0,2,5} and a request of 3, tier 2 is
                // shown; with a request below 0, tier 0 is shown.
                foreach (int tier in s_spellTiers)
                    if (tier <= s_spellTier) s_spellTierShown = tier;
            }
            return free;
        }
    }
}
