/*
 * Refreshes the race, class and subclass tabs of the character sheet from a player's state and
 * handles confirming a subclass pick. Each Refresh method first drops a selection that is no
 * longer valid, then relabels and tints the rows, rewrites the status text, and enables the action
 * button only when the selection differs from what the player already has. Subclass rows use fixed
 * "slotN" ids that map by index into the player's class subclass list. Selection lives in static
 * fields shared with the rest of the panel, so TryChooseSelectedSubclass ends by calling
 * RefreshSubclassUI.
 */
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
            // A selected race whose row is now hidden is cleared, so the Change button can't act
            // on a row the player can no longer see.
            if (s_selectedRaceId != null && !RaceRowVisible(player, s_selectedRaceId)) s_selectedRaceId = null;
            // The label callback falls back to the raw id when no race option matches it; the
            // visibility callback decides which rows stay shown.
            ReflowPickerRows(s_raceRowButtons, 5,
                id => { var o = FindRaceOption(id); return o.HasValue ? Localization.instance.Localize(o.Value.DisplayNameToken) : id; },
                id => RaceRowVisible(player, id));
            foreach (var kvp in s_raceRowButtons)
            {
                var raceOpt = FindRaceOption(kvp.Key);
                // Rows with no matching option keep whatever label they already had.
                if (raceOpt != null)
                    SetTMPText(FindTMPText(kvp.Value.gameObject, "Text"),
                        Localization.instance.Localize(raceOpt.Value.DisplayNameToken));

                bool isSelected = s_selectedRaceId == kvp.Key;
                // An option with no AlreadyHas delegate is never treated as the player's current
                // race.
                bool isCurrent = raceOpt != null && raceOpt.Value.AlreadyHas != null && raceOpt.Value.AlreadyHas(player);
                SetRowTint(kvp.Value, isSelected, isCurrent);
            }
            ShowCurrentOrSelectedRaceDescription(player);

            if (s_changeRaceButton != null)
            {
                var sel = s_selectedRaceId != null ? FindRaceOption(s_selectedRaceId) : null;
                bool selIsCurrent = sel != null && sel.Value.AlreadyHas != null && sel.Value.AlreadyHas(player);
                // Enabled only when a known race is selected and the player doesn't already have
                // it; a null or unknown selection leaves it disabled.
                s_changeRaceButton.interactable = sel != null && !selIsCurrent;
            }

            if (s_previewRaceButton != null)
            {
                SetTMPText(FindTMPText(s_previewRaceButton.gameObject, "Text"),
                    s_racePreviewOn ? "Stop Preview" : "Preview");
                // While a preview is running the button stays usable with no selection, so the
                // preview can always be stopped.
                s_previewRaceButton.interactable = s_racePreviewOn || s_selectedRaceId != null;
            }
        }

        private static void RefreshClassUI(Player player)
        {
            if (player == null) return;
            // Same clearing rule as the race tab, using ClassRowVisible, which keeps the player's
            // own class visible even when the world disallows it.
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
                // A null AlreadyHas delegate means the row is never tinted as current.
                bool isCurrent = classOpt != null && classOpt.Value.AlreadyHas != null && classOpt.Value.AlreadyHas(player);
                SetRowTint(kvp.Value, isSelected, isCurrent);
            }
            ShowCurrentOrSelectedClassDescription(player);

            if (s_changeClassButton != null)
            {
                var sel = s_selectedClassId != null ? FindClassOption(s_selectedClassId) : null;
                bool selIsCurrent = sel != null && sel.Value.AlreadyHas != null && sel.Value.AlreadyHas(player);
                // Mirrors the race button: a known class must be selected and differ from the one
                // the player has.
                s_changeClassButton.interactable = sel != null && !selIsCurrent;
            }
        }

        private static List<SubclassDef> SubclassesFor(Player player)
        {
            var pc = player != null ? PlayerClass.Get(player) : null;
            if (pc != null)
                return SubclassDefs.ForClass(pc).Take(SubclassSlots).ToList();
            // With no player or no class the list is empty, so every slot row is hidden.
            return new List<SubclassDef>();
        }

        private static SubclassDef SubclassForSlot(Player player, string slotId)
        {
            // Slot ids have the form "slot" plus an index, e.g. "slot2" maps to defs[2]; anything
            // else yields null.
            if (slotId == null || !slotId.StartsWith("slot"))
                return null;

            // A non-numeric suffix such as "slotx" fails here; "slot-1" parses but is rejected by
            // the range check below.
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

            // A selection that isn't in the current list, e.g. one left from a class the player no
            // longer has, is dropped.
            if (s_selectedSubclassId != null && !defs.Any(d => d.Id == s_selectedSubclassId))
                s_selectedSubclassId = null;

            for (int i = 0; i < SubclassSlots; i++)
            {
                // Slots without a row object are skipped rather than created.
                if (!s_subclassRowButtons.TryGetValue("slot" + i, out var row) || row == null)
                    continue;

                // Slots past the end of the list are hidden and get no further layout.
                bool used = i < defs.Count;
                if (row.gameObject.activeSelf != used)
                    row.gameObject.SetActive(used);

                if (!used)
                    continue;

                if (row.transform is RectTransform rt)
                {
                    // Two-column grid: even slots at x=20, odd at x=355, each pair 25 units lower;
                    // slot 3 goes to (355, -71).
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
                // Max(1, ...) sizes the status area as if there were at least one row, even when
                // the class has no subclasses.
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
            // Without a class there is nothing to list, so a fixed message replaces the text and
            // the builder is discarded.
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

            // A selection equal to the current subclass isn't repeated; the prompt below appears
            // only when the player has no subclass and none is selected.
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
            // An unknown slot leaves the existing status text unchanged.
            if (def == null) return;

            SetTMPText(s_subclassStatusText, def.Name + "\n" + def.Description);
        }

        private static void TryChooseSelectedSubclass()
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_selectedSubclassId == null) return;
            var def = SubclassDefs.Get(s_selectedSubclassId);
            if (def == null) return;
            // CanChoose returns null when the pick is allowed and a message string otherwise.
            string reason = Subclass.CanChoose(player, def);
            // an existing subclass is locked until a trader reset
            if (reason == null && ChoiceLock.SubclassLocked(player))
                reason = "Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it.";
            // Both the refusal reason and the success line go through FefLoc.L before being shown.
            if (reason != null) player.Message(MessageHud.MessageType.Center, FefLoc.L(reason));
            else
            {
                Subclass.Set(player, def.Id);
                player.Message(MessageHud.MessageType.Center, FefLoc.L("You are now following the " + def.Name + "."));
            }
            // Runs after either outcome so the row tints and the Choose button reflect the stored
            // subclass.
            RefreshSubclassUI(player);
        }

    }
}
