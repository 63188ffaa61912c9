using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>Badges on inventory slots. Two separate cues: the gold
    /// border means equipped; the corner gem means magical, and "+N" shows
    /// the item's enchantment plus. Gem and plus text take the rarity
    /// colour.</summary>
    public static class FefItemBadges
    {
        private static readonly Color Gold = new Color(1f, 0.78f, 0.25f, 0.95f);
        private const string RootName = "FEF_Badges";

        /// <summary>Colour per rarity, used by the corner gem and the plus
        /// text.</summary>
        public static Color RarityColor(string rarity)
        {
            // A null rarity and any unknown name both fall to the default grey.
            switch ((rarity ?? "").ToLowerInvariant())
            {
                case "uncommon": return new Color(0.35f, 0.9f, 0.35f);
                case "rare": return new Color(0.35f, 0.65f, 1f);
                case "very rare": return new Color(0.78f, 0.45f, 1f);
                case "legendary": return new Color(1f, 0.6f, 0.15f);
                case "artifact": return new Color(1f, 0.35f, 0.3f);
                default: return new Color(0.85f, 0.85f, 0.85f);
            }
        }

        private class Parts
        {
            public GameObject Root;
            public Image[] Frame;  // four edge strips
            public Image Gem;      // corner shape, tinted per rarity
            public Component PlusText;
        }

        /// <summary>The element's own quality text, read by reflection.</summary>
        private static Component QualityText(Component element)
        {
            // The field is looked up once from the first element's type and reused for every later
            // element.
            if (s_qualityField == null)
                s_qualityField = AccessTools.Field(element.GetType(), "m_quality");
            return s_qualityField?.GetValue(element) as Component;
        }
        private static FieldInfo s_qualityField;
        private static void SetLeftAligned(Component tmp)
        {
            try
            {
                var prop = tmp.GetType().GetProperty("alignment");
                if (prop != null && prop.PropertyType.IsEnum)
                    prop.SetValue(tmp, Enum.ToObject(prop.PropertyType, 0x401), null);
            }
            catch { /* the clone's own alignment stands */ }
        }

        /// <summary>Finds or builds the badge object for one slot; it is
        /// built once and reused afterwards.</summary>
        private static Parts GetParts(Component element)
        {
            // The badge root is found by name, so the name must stay unique among the slot's
            // children.
            Transform existing = element.transform.Find(RootName);
            Parts p = new Parts();
            if (existing == null)
            {
                GameObject root = new GameObject(RootName, typeof(RectTransform));
                root.transform.SetParent(element.transform, false);
                RectTransform rr = (RectTransform)root.transform;
                rr.anchorMin = Vector2.zero;
                rr.anchorMax = Vector2.one;
                rr.offsetMin = Vector2.zero;
                rr.offsetMax = Vector2.zero;
                // Last sibling so the badges draw over the slot's own icon and text.
                root.transform.SetAsLastSibling();
                for (int s = 0; s < 4; s++)
                {
                    GameObject strip = new GameObject("Edge" + s, typeof(RectTransform));
                    strip.transform.SetParent(root.transform, false);
                    RectTransform er = (RectTransform)strip.transform;
                    const float t = 2f;
                    switch (s)
                    {
                        // Edges 0 to 3 are top, bottom, left and right, each stretched along its
                        // side and 2px thick; the lookup after the build relies on these names.
                        case 0: er.anchorMin = new Vector2(0f, 1f); er.anchorMax = new Vector2(1f, 1f); er.pivot = new Vector2(0.5f, 1f); er.sizeDelta = new Vector2(0f, t); break;
                        case 1: er.anchorMin = new Vector2(0f, 0f); er.anchorMax = new Vector2(1f, 0f); er.pivot = new Vector2(0.5f, 0f); er.sizeDelta = new Vector2(0f, t); break;
                        case 2: er.anchorMin = new Vector2(0f, 0f); er.anchorMax = new Vector2(0f, 1f); er.pivot = new Vector2(0f, 0.5f); er.sizeDelta = new Vector2(t, 0f); break;
                        default: er.anchorMin = new Vector2(1f, 0f); er.anchorMax = new Vector2(1f, 1f); er.pivot = new Vector2(1f, 0.5f); er.sizeDelta = new Vector2(t, 0f); break;
                    }
                    er.anchoredPosition = Vector2.zero;
                    Image simg = strip.AddComponent<Image>();
                    simg.color = Gold;
                    simg.raycastTarget = false;
                }
                // Corner gem: a small rotated square with a thin dark
                // outline.
                GameObject gem = new GameObject("Gem", typeof(RectTransform));
                gem.transform.SetParent(root.transform, false);
                RectTransform gr = (RectTransform)gem.transform;
                // Anchored to the bottom-left corner and rotated 45 degrees so the square shows as
                // a diamond.
                gr.anchorMin = gr.anchorMax = new Vector2(0f, 0f);  // bottom-left corner
                gr.pivot = new Vector2(0.5f, 0.5f);
                gr.anchoredPosition = new Vector2(9f, 13f);
                gr.sizeDelta = new Vector2(8f, 8f);
                gr.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image gimg = gem.AddComponent<Image>();
                gimg.raycastTarget = false;
                Outline gol = gem.AddComponent<Outline>();
                gol.effectColor = new Color(0f, 0f, 0f, 0.8f);
                gol.effectDistance = new Vector2(1f, -1f);

                // When the element has no quality text, no plus label is built and PlusText stays
                // null on later reuse.
                Component qualText = QualityText(element);
                if (qualText != null)
                {
                    // The plus label is a clone of the element's quality text.
                    GameObject plus = UnityEngine.Object.Instantiate(qualText.gameObject, root.transform);
                    plus.name = "Plus";
                    RectTransform pr = (RectTransform)plus.transform;
                    pr.anchorMin = pr.anchorMax = new Vector2(0f, 0f);
                    pr.pivot = new Vector2(0f, 0f);
                    pr.anchoredPosition = new Vector2(PlusX(true), PlusY);
                    pr.sizeDelta = new Vector2(34f, 18f);
                    // The clone keeps the source's alignment; pin it left so
                    // the text starts at the pivot.
                    foreach (Component c in plus.GetComponents<Component>())
                        if (c != null && c.GetType().Name.Contains("TextMeshPro"))
                            SetLeftAligned(c);
                    Graphic pg = plus.GetComponent<Graphic>();
                    if (pg != null) pg.raycastTarget = false;
                    // The source quality text may be inactive, so the clone is switched on
                    // explicitly.
                    plus.SetActive(true);
                }
                existing = root.transform;
            }
            // Parts are looked up fresh each call, both for a new root and for one found from an
            // earlier build.
            p.Root = existing.gameObject;
            p.Frame = new Image[4];
            for (int s = 0; s < 4; s++)
                p.Frame[s] = existing.Find("Edge" + s)?.GetComponent<Image>();
            p.Gem = existing.Find("Gem")?.GetComponent<Image>();
            Transform pl = existing.Find("Plus");
            if (pl != null)
                foreach (Component c in pl.GetComponents<Component>())
                    if (c != null && c.GetType().Name.Contains("TextMeshPro")) { p.PlusText = c; break; }
            return p;
        }

        /// <summary>Vertical offset of the plus label from the slot's
        /// bottom edge.</summary>
        public const float PlusY = 5f;

        /// <summary>Magical items leave room for the gem; plain ones sit in
        /// the corner.</summary>
        public static float PlusX(bool magical) { return magical ? 17f : 3f; }

        /// <summary>Writes text and colour to a TextMeshPro component by
        /// reflection and makes sure it shows.</summary>
        private static void SetText(Component tmp, string text, Color color)
        {
            if (tmp == null) return;
            var t = tmp.GetType();
            // The text passes through FefLoc.L before it is set.
            t.GetProperty("text")?.SetValue(tmp, FefLoc.L(text), null);
            t.GetProperty("color")?.SetValue(tmp, color, null);
            Behaviour b = tmp as Behaviour;
            if (b != null) b.enabled = true;
            // Plus text is hidden by deactivating its object, so showing it must reactivate it.
            if (!tmp.gameObject.activeSelf) tmp.gameObject.SetActive(true);
        }

        /// <summary>Shows/hides badges for one grid render pass: equipped
        /// items get a gold frame, magical items (a non-plain enchantment
        /// or a worn item definition) get a corner gem, and an enchantment
        /// plus shows as "+N". Elements are reused across renders, so
        /// badges no item wants are hidden.</summary>
        public static void Update(InventoryGrid grid, Player player)
        {
            Inventory inv = grid.GetInventory();
            if (inv == null)
                return;
            // Skip grids whose badge inputs have not changed.
            if (!FefGridRefresh.Due(grid, player))
                return;
            int w = inv.GetWidth();
            s_want.Clear();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null) continue;
                bool equipped = player != null && (it.m_equipped || player.IsItemEquiped(it));
                SrdEnch def = FefSrdItems.EnchOf(it);
                SrdItemDef plan = FefSrdItems.Of(it);
                // && binds before ||, so an item is magical if its enchantment is not a plain
                // plus, or its definition is Worn.
                bool magical = def != null && !FefSrdItems.IsPlainPlus(def)
                    || plan != null && plan.Kind == SrdKind.Worn;
                int plus = def != null ? def.Plus : 0;
                // Items needing no badge are skipped; their slots are hidden by the sweep below.
                if (!equipped && !magical && plus <= 0)
                    continue;
                Component element = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, w);
                if (element == null)
                    continue;
                var p = GetParts(element);
                // Recorded so the sweep after the loop leaves this slot's badges showing.
                s_want.Add(element.transform);
                if (!p.Root.activeSelf)
                    p.Root.SetActive(true);
                // Moved to last again each pass so it stays on top of children the grid adds
                // later.
                p.Root.transform.SetAsLastSibling();
                foreach (Image im in p.Frame)
                    if (im != null) im.enabled = equipped;
                // Gem and plus text share the rarity colour.
                Color rc = RarityColor(def != null ? def.Rarity : plan != null ? plan.Rarity : null);
                if (p.Gem != null)
                {
                    p.Gem.enabled = magical;
                    p.Gem.color = rc;
                }
                if (p.PlusText != null)
                {
                    // The label moves right of the gem on magical items; e.g. plus 2 on a plain
                    // enchantment sits at x 3, on a magical one at x 17.
                    if (plus > 0)
                    {
                        SetText(p.PlusText, "+" + plus, rc);
                        RectTransform pr = p.PlusText.transform as RectTransform;
                        if (pr != null) pr.anchoredPosition = new Vector2(PlusX(magical), PlusY);
                    }
                    else if (p.PlusText.gameObject.activeSelf)
                    {
                        p.PlusText.gameObject.SetActive(false);
                    }
                }
            }
            // Badges stay on the reused elements, so hide every one that no
            // item wanted this pass.
            RectTransform gridRoot =
                grid.m_gridRoot != null ? grid.m_gridRoot : (RectTransform)grid.transform;
            // Covers every slot under the grid root, including ones whose item moved away.
            foreach (Transform c in gridRoot)
            {
                Transform pooled = c.Find(RootName);
                if (pooled != null && pooled.gameObject.activeSelf && !s_want.Contains(c))
                    pooled.gameObject.SetActive(false);
            }
            s_want.Clear();
        }

        private static readonly HashSet<Transform> s_want = new HashSet<Transform>();
    }

    /// <summary>Per-grid refresh gate for the badges: answered once per
    /// frame, and due when the grid was not drawn last frame, its badge
    /// inputs changed, or half a second has passed.</summary>
    internal static class FefGridRefresh
    {
        // Each grid (storage / workbench / container) keeps its own memo.
        private static readonly Dictionary<InventoryGrid, GridMemo> s_memo =
            new Dictionary<InventoryGrid, GridMemo>();

        private class GridMemo
        {
            public bool Due;
            public int Key;
            public float Next;
            public int RefreshFrame = -10;
        }

        public static bool Due(InventoryGrid grid, Player player)
        {
            GridMemo m;
            if (!s_memo.TryGetValue(grid, out m))
            {
                // Entries for destroyed grids are pruned only when the table grows past 32, and
                // only when adding a new grid.
                if (s_memo.Count > 32)
                {
                    List<InventoryGrid> dead = new List<InventoryGrid>();
                    foreach (KeyValuePair<InventoryGrid, GridMemo> kv in s_memo)
                        if (kv.Key == null) dead.Add(kv.Key);
                    foreach (InventoryGrid g in dead) s_memo.Remove(g);
                }
                m = new GridMemo();
                s_memo[grid] = m;
            }
            int frame = Time.frameCount;
            // Repeat calls in one frame return the first answer, so every grid render that frame
            // agrees.
            if (m.RefreshFrame == frame)
                return m.Due;
            // A gap of one frame or more since the last call counts as newly shown and forces a
            // refresh.
            bool first = m.RefreshFrame != frame - 1; // not drawn last frame
            m.RefreshFrame = frame;
            int key = Sig(grid, player);
            float now = Time.unscaledTime;
            // The half-second timer catches changes the hash does not cover, such as edits inside
            // custom data.
            bool due = first || key != m.Key || now >= m.Next;
            if (due) { m.Key = key; m.Next = now + 0.5f; }
            m.Due = due;
            return due;
        }

        /// <summary>Hash over the badge inputs: inventory identity, player,
        /// the marks setting, the element list, the grid width and every
        /// item's identity, slot, equipped state, stack, quality and custom
        /// data count.</summary>
        private static int Sig(InventoryGrid grid, Player player)
        {
            Inventory inv = grid.GetInventory();
            int h = 17;
            // Identity hashes so distinct inventories and items differ even when their own
            // GetHashCode matches.
            h = unchecked(h * 31 + (inv != null ? RuntimeHelpers.GetHashCode(inv) : 0));
            h = unchecked(h * 31 + (player != null ? 1 : 0));
            // A missing Marks setting counts the same as enabled.
            h = unchecked(h * 31 + (FefItemCompat.Marks == null || FefItemCompat.Marks.Value ? 1 : 0));
            List<InventoryElement> el = grid.m_elements;
            h = unchecked(h * 31 + (el != null ? el.Count : -1));
            // The first element's instance id changes when the grid rebuilds its elements, forcing
            // a refresh.
            h = unchecked(h * 31 + (el != null && el.Count > 0 && el[0] != null
                ? el[0].GetInstanceID() : 0));
            if (inv == null) return h;
            h = unchecked(h * 31 + inv.GetWidth());
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            h = unchecked(h * 31 + items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                // A null item still shifts the hash so its position in the list counts.
                if (it == null) { h = unchecked(h * 31); continue; }
                h = unchecked(h * 31 + RuntimeHelpers.GetHashCode(it));
                h = unchecked(h * 31 + it.m_gridPos.x);
                h = unchecked(h * 31 + it.m_gridPos.y);
                h = unchecked(h * 31 + (it.m_equipped ? 1 : 0));
                h = unchecked(h * 31 + it.m_stack);
                h = unchecked(h * 31 + it.m_quality);
                h = unchecked(h * 31 + (it.m_customData != null ? it.m_customData.Count : 0));
            }
            return h;
        }
    }

    /// <summary>Refreshes the badges after each grid render pass; the first
    /// error turns them off for the session.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class FefItemBadges_UpdateGui_Patch
    {
        private static bool s_failed;

        private static void Postfix(InventoryGrid __instance, Player player)
        {
            // After the first failure badges are not updated again this session; ones already
            // shown stay as they were.
            if (s_failed)
                return;
            try { FefItemBadges.Update(__instance, player); }
            catch (Exception ex)
            {
                s_failed = true;
                Jotunn.Logger.LogWarning("Inventory badges turned off: " + ex?.ToString());
            }
        }
    }
}
