/*
 * Adds chest controls to the container panel of the inventory screen. After each
 * InventoryGui.UpdateContainer, Update calls Ensure, which builds under the container-name label
 * an invisible hit area carrying FefChestNameDrop, plus a row for item icons with a hint text
 * beside it. Update then shows or hides these, and rewrites the label text and colour, the hint
 * and the icons only when their inputs change, comparing against the cached s_ fields.
 * FefChestNameDrop sets the shared Hovering flag and, on click, either starts a rename or toggles
 * the dragged item's assignment. Clicking an icon in the row unassigns that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace FairyRace
{
    /// <summary>
    /// All state is static, so there is one set of controls at a time. Ensure rebuilds it when the
    /// label it hangs under changes.
    /// </summary>
    public static class FefChestPanel
    {
        private static GameObject s_drop;           // name recipient (for drop)
        private static RectTransform s_row;         // icon host (full width, below name)
        /// <summary>
        /// Parented to the icon row, so it hides and shows with it.
        /// </summary>
        private static TextMeshProUGUI s_hint;
        /// <summary>
        /// Together with s_shownItems, this decides whether the icon row needs rebuilding.
        /// </summary>
        private static Container s_for;

        // values last painted, so the panel doesn't rebuild itself every frame
        private static string s_nameSrc, s_nameL, s_hintL, s_hintItems, s_nIconsFor;
        private static Container s_nameFor, s_hintFor;
        private static bool s_hintHover;
        /// <summary>
        /// Compared by reference, so dragging a different item of the same kind still refreshes the
        /// hint.
        /// </summary>
        private static ItemDrop.ItemData s_hintDrag;
        /// <summary>
        /// The icon count used to place the hint. It is recomputed only when the items string
        /// differs from s_nIconsFor.
        /// </summary>
        private static int s_nIcons;
        /// <summary>
        /// White until Ensure captures the label's own colour.
        /// </summary>
        private static Color s_nameCol = Color.white;
        private static string s_shownItems;

        private static readonly List<Image> s_iconImgs = new List<Image>();

        /// <summary>Whether the pointer is over the chest's name.</summary>
        public static bool Hovering;

        public static void Warn(Exception e)
        {
            // At most one warning per 10 seconds of unscaled time. Exceptions in between are
            // dropped without a log.
            if (Time.unscaledTime < s_warnAt) return;
            s_warnAt = Time.unscaledTime + 10f;
            Jotunn.Logger.LogWarning("[FEF chest] panel: " + e.Message);
        }
        private static float s_warnAt;

        /// <param name="gui">the instance whose UpdateContainer ran</param>
        public static void Update(InventoryGui gui)
        {
            Container c = gui.m_currentContainer;
            TMP_Text label = gui.m_containerName;
            if (label == null) return;

            // Controls show only for chests, and only while the container panel is active in the
            // hierarchy.
            bool chest = c != null && FefChestTags.IsChest(c)
                      && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;

            // Ensure runs before the chest test, so the controls exist, though hidden, even for
            // other containers.
            Ensure(label);
            if (s_drop != null && s_drop.activeSelf != chest) s_drop.SetActive(chest);
            if (s_row != null && s_row.gameObject.activeSelf != chest) s_row.gameObject.SetActive(chest);

            // Clearing these makes the next chest, even the same one reopened, recompute its name,
            // hint and icons.
            if (!chest)
            {
                s_for = null;
                s_nameFor = null;
                s_hintFor = null;
                // Restores the colour only after Ensure has captured it, which is the case once
                // s_drop exists.
                if (label.color != s_nameCol && s_drop != null) label.color = s_nameCol;
                return;
            }

            string shown = FefChestTags.Shown(c);
            ItemDrop.ItemData drag = gui.m_dragItem;
            if (shown != s_nameSrc || c != s_nameFor)
            {
                s_nameSrc = shown;
                s_nameFor = c;
                s_nameL = FefLoc.L(shown);
            }
            // Sets the label every call, overriding whatever vanilla just wrote into it.
            if (label.text != s_nameL) label.text = s_nameL;
            // An empty string stands for no items when the chest's ZNetView is invalid.
            string items = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetString(FefChestTags.ZItems) : "";

            Color want = Hovering ? new Color(1f, 0.63f, 0.24f) : s_nameCol;
            if (label.color != want) label.color = want;

            // The hint is recomputed when the hover state, dragged item or chest changes. It is
            // also recomputed when the items change while an item is held over the name, because
            // the wording then depends on whether that item is assigned.
            if (s_hintL == null || Hovering != s_hintHover || drag != s_hintDrag || c != s_hintFor
                || (Hovering && drag != null && items != s_hintItems))
            {
                s_hintHover = Hovering;
                s_hintDrag = drag;
                s_hintFor = c;
                s_hintItems = items;
                string raw;
                if (Hovering && drag != null)
                {
                    string p = FefChestTags.PrefabOf(drag);
                    // had means the click will unassign. If the prefab can't be resolved, the hint
                    // offers "assign".
                    bool had = p != null && FefChestTags.ItemsOf(c).Contains(p);
                    raw = "<color=#FFA13D>Click to " + (had ? "unassign " : "assign ") + Localization.instance.Localize(drag.m_shared.m_name) +
                          (had ? " from" : " to") + " this chest</color>";
                }
                else if (Hovering) raw = "Click the name to rename this chest";
                else if (drag != null) raw = "Drop on the chest's name to assign it here";
                else
                {
                    // Neither hovering nor dragging leaves the hint empty.
                    raw = "";
                }
                s_hintL = FefLoc.L(raw);
            }
            if (s_nIconsFor == null || items != s_nIconsFor)
            {
                s_nIconsFor = items;
                s_nIcons = FefChestTags.Parse(items).Count;
            }
            if (s_hint != null)
            {
                if (s_hint.text != s_hintL) s_hint.text = s_hintL;
                // Each 28-pixel icon takes 31 pixels, plus an 8-pixel gap when there are any.
                // Three icons put the hint at x = 101.
                Vector2 p2 = new Vector2(s_nIcons * 31f + (s_nIcons > 0 ? 8f : 0f), -2f);
                if (s_hint.rectTransform.anchoredPosition != p2) s_hint.rectTransform.anchoredPosition = p2;
            }

            // The icon row is rebuilt only when the items string or the chest changes.
            if (items == s_shownItems && s_for == c) return;
            s_shownItems = items;
            s_for = c;
            foreach (Image im in s_iconImgs) if (im != null) UnityEngine.Object.Destroy(im.gameObject);
            s_iconImgs.Clear();

            List<string> lst = FefChestTags.Parse(items);
            for (int i = 0; i < lst.Count; i++)
            {
                // Unlike the chest face, the panel has no eight-icon cap. Each icon sits at i × 31
                // pixels from the row's left edge.
                GameObject go = new GameObject("FEF_ChestItem" + i, typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(s_row, false);
                rt.anchorMax = rt.anchorMin = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(28f, 28f);
                rt.anchoredPosition = new Vector2(i * 31f, 0f);

                Image im = go.GetComponent<Image>();
                im.sprite = FefChestTags.IconOf(lst[i]);
                im.preserveAspect = true;
                im.raycastTarget = true;

                // Copied into a local so each click handler keeps its own item.
                string id = lst[i];
                go.AddComponent<FefUiClick>().OnClick = e =>
                {
                    // The chest is read at click time, not taken from the chest the row was built
                    // for.
                    Container g = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
                    if (g == null) return;
                    List<string> l = FefChestTags.ItemsOf(g);
                    l.Remove(id);
                    // The message shows only when SetItems reports success. The row itself
                    // refreshes on a later Update, once the stored string differs.
                    if (FefChestTags.SetItems(g, l))
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefChestTags.NiceName(id) + " is no longer assigned to " + FefChestTags.Shown(g)));
                };
                UITooltip tip = go.AddComponent<UITooltip>();
                // Borrows the player grid's tooltip prefab. If any link in that chain is missing,
                // the tooltip keeps its default.
                try { tip.m_tooltipPrefab = InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab; } catch {}
                tip.Set(FefChestTags.NiceName(id), "Assigned to this chest. Click to unassign.");
                s_iconImgs.Add(im);
            }
        }

        private static void Ensure(TMP_Text label)
        {
            // already built under this label
            if (s_drop != null && s_drop.transform.parent == label.transform) return;
            // A new label means a new GUI, so the old controls are destroyed first.
            if (s_drop != null) UnityEngine.Object.Destroy(s_drop);
            if (s_row != null) UnityEngine.Object.Destroy(s_row.gameObject);
            s_iconImgs.Clear();
            // Resetting this forces Update to rebuild the icons under the new row.
            s_shownItems = null;
            // Turned off so pointer events reach the hit area instead of the label.
            label.raycastTarget = false;

            s_drop = new GameObject("FEF_ChestNameDrop", typeof(RectTransform), typeof(Image));
            RectTransform dr = (RectTransform)s_drop.transform;
            dr.SetParent(label.transform, false);
            dr.anchorMin = Vector2.zero;
            dr.anchorMax = Vector2.one;
            // The hit area extends 6 pixels beyond the label on each side and 4 pixels above and
            // below.
            dr.offsetMin = new Vector2(-6f, -4f);
            dr.offsetMax = new Vector2(6f, 4f);
            Image cap = s_drop.GetComponent<Image>();
            // Fully transparent, but it still catches raycasts.
            cap.color = new Color(1f, 1f, 1f, 0f);
            cap.raycastTarget = true;
            s_drop.AddComponent<FefChestNameDrop>();

            // icon row hangs BELOW the name
            GameObject row = new GameObject("FEF_ChestItems", typeof(RectTransform));
            s_row = (RectTransform)row.transform;
            s_row.SetParent(label.transform, false);
            // Anchored to the label's bottom-left with a top pivot, so the row hangs 3 pixels
            // below the name.
            s_row.anchorMin = s_row.anchorMax = new Vector2(0f, 0f);
            s_row.pivot = new Vector2(0f, 1f);
            s_row.sizeDelta = new Vector2(260f, 30f);
            s_row.anchoredPosition = new Vector2(0f, -3f);

            // the name's own colour, to go back to when not hovered
            s_nameCol = label.color;

            // Placed to the right of the icons by Update, which sets its x offset from the icon
            // count.
            GameObject hgo = new GameObject("FEF_ChestHint", typeof(RectTransform));
            s_hint = hgo.AddComponent<TextMeshProUGUI>();
            RectTransform hr = s_hint.rectTransform;
            hr.SetParent(s_row, false);
            hr.anchorMin = hr.anchorMax = new Vector2(0f, 0.5f);    // to the right of the icons
            hr.pivot = new Vector2(0f, 0.5f);
            hr.sizeDelta = new Vector2(520f, 24f);
            // the font of the Take All button's label
            try
            {
                // If the Take All button or its text is missing, TextMeshPro's default font stays.
                TMP_Text vt = InventoryGui.instance.m_takeAllButton.GetComponentInChildren<TMP_Text>(true);
                if (vt != null) s_hint.font = FefLoc.Font(vt.font);
            }
            catch {}

            s_hint.fontSize = 15f;
            s_hint.richText = true;
            s_hint.enableWordWrapping = false;
            // Doesn't block clicks on the icons beneath or beside it.
            s_hint.raycastTarget = false;
            s_hint.color = new Color(0.8f, 0.7f, 0.55f);
            s_hint.alignment = TextAlignmentOptions.MidlineLeft;
        }
    }

    public class FefChestNameDrop : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public void OnPointerEnter(PointerEventData e) { FefChestPanel.Hovering = true; }
        public void OnPointerExit(PointerEventData e) { FefChestPanel.Hovering = false; }
        /// <summary>
        /// Hiding the panel fires no pointer exit, so the flag is cleared here to avoid a stuck
        /// hover.
        /// </summary>
        private void OnDisable() { FefChestPanel.Hovering = false; }

        public void OnPointerClick(PointerEventData e)
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                Player p = Player.m_localPlayer;
                Container c = gui != null ? gui.m_currentContainer : null;
                // Only a chest open in the inventory screen, with a local player, reacts to
                // clicks.
                if (c == null || p == null || !FefChestTags.IsChest(c)) return;

                ItemDrop.ItemData drag = gui != null ? gui.m_dragItem : null;
                if (drag == null)
                {
                    // Nothing dragged: the click renames the chest.
                    FefChestTags.AskRename(c);
                    // Returns here so the rename never also toggles an item.
                    return;
                }
                string prefab = FefChestTags.PrefabOf(drag);
                string why;
                // A positive result means assigned, a negative one means unassigned, and zero
                // means refused, with the reason in why shown at screen centre.
                int t = FefChestTags.Toggle(c, prefab, out why);
                string name = Localization.instance.Localize(drag.m_shared.m_name);
                if (t > 0)
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(name + " assigned to " + FefChestTags.Shown(c) + " - painted on the chest"));
                else if (t < 0)
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(name + " is no longer assigned to " + FefChestTags.Shown(c)));
                else
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
            }
            catch (Exception ex) { FefChestPanel.Warn(ex); }
        }
    }
}
