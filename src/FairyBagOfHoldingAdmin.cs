using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>How the bag keeps itself arranged.</summary>
        public enum SortMode { Type = 0, Name = 1, Amount = 2 }

        /// <summary>
        /// Type is the default and also the fallback whenever a saved mode is missing.
        /// </summary>
        private static SortMode s_sortMode = SortMode.Type;

        /// <summary>Human-readable labels for the type categories CategoryOf/Sorted emit (index = the category number: 0-8 by item type).</summary>
        private static readonly string[] CategoryNames =
            { "Materials", "Food & potions", "Weapons & shields", "Armor & gear", "Ammo", "Tools", "Fish", "Trophies", "Misc" };

        /// <summary>Starred item names.</summary>
        private static readonly HashSet<string> s_favorites = new HashSet<string>();
        /// <summary>
        /// Saved keys for the sort mode and the '|'-joined favourite names; a '|' inside a name
        /// would split it on the next load.
        /// </summary>
        private const string SortKey = "fef_bag_sort", FavKey = "fef_bag_fav";

        /// <summary>Nonzero while a craft or upgrade lets the bag's contents count toward the local player's resources.</summary>
        internal static int CraftScope;
        /// <summary>
        /// Coin item's internal name, cached by IsCoinName once ObjectDB can supply it.
        /// </summary>
        private static string s_coinName;

        /// <summary>The bag's current sort mode.</summary>
        public static SortMode CurrentSort => s_sortMode;

        /// <summary>Switches the sort mode and re-sorts the open store.</summary>
        public static void SetSort(SortMode m)
        {
            s_sortMode = m;
            // Re-sorting happens at once; the new mode is saved on the next change to the bag.
            Repack();
        }

        /// <summary>The type category (an index into CategoryNames) an item sorts under.</summary>
        public static int CategoryOf(ItemDrop.ItemData it)
        {
            // Returned numbers must stay in step with CategoryNames; any type not listed falls to
            // 8, "Misc".
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return 0;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 1;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 2;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 5;
                case ItemDrop.ItemData.ItemType.Fish:
                    return 6;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 7;
                default:
                    return 8;
            }
        }

        /// <summary>The label of a type category.</summary>
        public static string CategoryName(int c) => CategoryNames[Mathf.Clamp(c, 0, CategoryNames.Length - 1)];

        /// <summary>The item's localized name.</summary>
        public static string DisplayName(ItemDrop.ItemData it) => Localization.instance.Localize(it.m_shared.m_name);

        /// <summary>
        /// Leading '[', '$' and spaces are trimmed so untranslated tokens still sort by their words
        /// instead of gathering at the top.
        /// </summary>
        private static string NameKey(ItemDrop.ItemData it) => DisplayName(it).TrimStart('[', '$', ' ');

        /// <summary>Orders items by the current sort mode, then by quality (high first), variant and stack size (large first).</summary>
        public static List<ItemDrop.ItemData> Sorted(IEnumerable<ItemDrop.ItemData> items)
        {
            IOrderedEnumerable<ItemDrop.ItemData> ordered;
            switch (s_sortMode)
            {
                case SortMode.Name:
                    ordered = items.OrderBy(i => NameKey(i), StringComparer.CurrentCultureIgnoreCase);
                    break;
                case SortMode.Amount:
                    // Amount mode ranks by the whole bag's total of the name, so every stack of
                    // one kind stays together, largest total first.
                    ordered = items.OrderByDescending(i => TotalOf(i.m_shared.m_name)).ThenBy(i => NameKey(i), StringComparer.CurrentCultureIgnoreCase);
                    break;
                default:
                    ordered = items.OrderBy(i => CategoryOf(i)).ThenBy(i => NameKey(i), StringComparer.CurrentCultureIgnoreCase);
                    break;
            }
            // Tie-breakers keep the order stable: e.g. two stacks of 50 and 20 of one item at
            // equal quality come out 50 first.
            return ordered.ThenByDescending(i => i.m_quality).ThenBy(i => i.m_variant).ThenByDescending(i => i.m_stack).ToList();
        }

        /// <summary>
        /// Counts only s_bag, so Amount mode ranks a companion chest by what the personal bag
        /// holds.
        /// </summary>
        private static int TotalOf(string name)
        {
            int n = 0;
            foreach (var it in s_bag.GetAllItems()) if (it.m_shared.m_name == name) n += it.m_stack;
            return n;
        }

        /// <summary>Merges partial stacks of the open store, sorts it and lays it out row by row.</summary>
        public static void Repack()
        {
            var store = Store;
            if (store == null) return;
            // The item list is edited directly and positions are reassigned, bypassing the game's
            // grid placement.
            var list = store.m_inventory;
            var merged = new List<ItemDrop.ItemData>();
            foreach (var it in list)
            {
                if (it == null || it.m_stack <= 0) continue;
                foreach (var into in merged)
                {
                    if (it.m_stack <= 0) break;
                    // Items are merged into earlier kept stacks up to the stack cap; e.g. stacks
                    // of 30 and 40 with cap 50 become 50 and 20.
                    if (SameKind(into, it) && into.m_stack < into.m_shared.m_maxStackSize)
                    {
                        int n = Mathf.Min(it.m_stack, into.m_shared.m_maxStackSize - into.m_stack);
                        into.m_stack += n;
                        it.m_stack -= n;
                    }
                }
                // Stacks emptied by merging are dropped here, leaving no zero-count items in the
                // store.
                if (it.m_stack > 0) merged.Add(it);
            }
            var sorted = Sorted(merged);
            // Positions are renumbered densely in rows of BagWidth; e.g. the 23rd item (index 22)
            // goes to column 2, row 2.
            for (int i = 0; i < sorted.Count; i++) sorted[i].m_gridPos = new Vector2i(i % BagWidth, i / BagWidth);
            list.Clear();
            list.AddRange(sorted);
            // Firing the change event is what saves the personal bag.
            store.Changed(false, false);
        }

        /// <summary>
        /// Always aims at Store, which may be a companion chest rather than the personal bag.
        /// </summary>
        private static void AddToBag(ItemDrop.ItemData item) => AddTo(Store, item);

        /// <summary>Puts an item straight into the personal bag (not a bound companion chest).</summary>
        public static bool PutInOwnBag(ItemDrop.ItemData item)
        {
            var bag = Bag;
            if (bag == null || item == null || item.m_stack <= 0) return false;
            AddTo(bag, item);
            bag.Changed(false, false);
            return true;
        }

        /// <summary>Tops up matching partial stacks first, then places the rest in the first free slot.</summary>
        private static void AddTo(Inventory bag, ItemDrop.ItemData item)
        {
            foreach (var it in bag.m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (SameKind(it, item) && it.m_stack < it.m_shared.m_maxStackSize)
                {
                    int n = Mathf.Min(item.m_stack, it.m_shared.m_maxStackSize - it.m_stack);
                    it.m_stack += n;
                    item.m_stack -= n;
                }
            }
            if (item.m_stack > 0)
            {
                var used = new HashSet<int>();
                // Slots are numbered row by row (y * BagWidth + x) to find the lowest free index;
                // nothing checks it against BagHeight.
                foreach (var it in bag.m_inventory) used.Add(it.m_gridPos.y * BagWidth + it.m_gridPos.x);
                int slot = 0;
                while (used.Contains(slot)) slot++;
                item.m_gridPos = new Vector2i(slot % BagWidth, slot / BagWidth);
                bag.m_inventory.Add(item);
            }
        }

        /// <summary>True while clicks in the panel toggle favorites.</summary>
        public static bool FavoriteMode { get; set; }

        public static bool IsFavorite(ItemDrop.ItemData it) => it != null && s_favorites.Contains(it.m_shared.m_name);

        public static int FavoriteCount => s_favorites.Count;

        public static IEnumerable<string> Favorites => s_favorites;

        /// <summary>Stars or unstars the item's kind and reports it.</summary>
        public static void ToggleFavorite(ItemDrop.ItemData it)
        {
            if (it == null) return;
            string name = it.m_shared.m_name;
            // Favourites are stored by item name, so starring one stack stars every quality and
            // variant of it.
            if (!s_favorites.Remove(name)) s_favorites.Add(name);
            Save();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L((s_favorites.Contains(name) ? "Favorited: " : "Unfavorited: ") + DisplayName(it)), 0, null);
        }

        public static void ClearFavorites()
        {
            s_favorites.Clear();
            Save();
        }

        /// <summary>True when this inventory belongs to the local player.</summary>
        internal static bool IsLocalPlayerInventory(Inventory inv) =>
            inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();

        /// <summary>True when <paramref name="name"/> is the coin item's name; that name is cached on first lookup, and retried on the next call while
        /// ObjectDB isn't up.</summary>
        internal static bool IsCoinName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (s_coinName == null && ObjectDB.instance != null)
            {
                // Looked up by the prefab name "Coins" to learn the coin item's display token.
                var p = ObjectDB.instance.GetItemPrefab("Coins");
                var id = p != null ? p.GetComponent<ItemDrop>() : null;
                if (id != null) s_coinName = id.m_itemData.m_shared.m_name;
            }
            return s_coinName != null && name == s_coinName;
        }

        /// <summary>True when bag-held copies of <paramref name="name"/> should count for <paramref name="inv"/>: only for the local player's own inventory,
        /// and only while CraftScope is active or for coins.</summary>
        internal static bool BagCounts(Inventory inv, string name) => (CraftScope > 0 || IsCoinName(name)) && IsLocalPlayerInventory(inv);

        /// <summary>The coins held in the bag - for the local player only.</summary>
        public static int BagCoins(Player p)
        {
            if (p == null || p != Player.m_localPlayer || Bag == null) return 0;
            int n = 0;
            // Items with a drop prefab are matched by prefab name; only those without one fall
            // back to the shared-name test.
            foreach (var it in Bag.GetAllItems()) if (it.m_dropPrefab != null ? it.m_dropPrefab.name == "Coins" : IsCoinName(it.m_shared.m_name)) n += it.m_stack;
            return n;
        }

        /// <summary>Pays up to <paramref name="amount"/> from the bag's coin stacks and returns what was actually paid.</summary>
        public static int SpendBagCoins(Player p, int amount)
        {
            if (p == null || p != Player.m_localPlayer || Bag == null || amount <= 0) return 0;
            int paid = 0;
            // Iterates a copy because RemoveItem changes the bag's list during the loop.
            foreach (var it in Bag.GetAllItems().ToList())
            {
                if (paid >= amount) break;
                if (it.m_dropPrefab != null ? it.m_dropPrefab.name == "Coins" : IsCoinName(it.m_shared.m_name))
                {
                    // Never takes more than still owed, so the result is at most amount and is
                    // less when the bag runs short.
                    int take = Mathf.Min(it.m_stack, amount - paid);
                    Bag.RemoveItem(it, take);
                    paid += take;
                }
            }
            return paid;
        }

    }
}
