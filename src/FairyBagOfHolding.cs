using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The Bag of Holding: one personal store per player. It is not a
    /// container object: opening it shows a window over a saved store, and
    /// closing it writes the store back.
    ///
    /// Storage is counted, not slot-based: counts per kind plus compact
    /// records for individual items, saved as gzip chunks in the player's
    /// custom data. An older save format is migrated on load, and its backup
    /// is kept until everything in it has moved.
    /// </summary>
    public static class FairyBagOfHolding
    {
        private static BagBox s_bag;
        private static Player s_owner;
        private static BagBox s_store; // non-null while a non-bag container is open

        /// <summary>Sort and favorites are account preferences, not part of
        /// the contents, and are saved beside them.</summary>
        private static SortMode s_sortMode = SortMode.Type;
        private const string SortKey = "fef_bag_sort";
        private const string FavKey = "fef_bag_fav";
        private static readonly string[] CategoryNames = new[]
        {
            "Materials", "Food & potions", "Weapons & shields",
            "Armor & gear", "Ammo", "Tools", "Fish", "Trophies", "Misc",
        };

        /// <summary>
        /// Name-based favorites: you mark a stack type, never a slot, so they
        /// follow the kind around.
        /// </summary>
        private static readonly HashSet<string> s_favorites = new HashSet<string>();

        /// <summary>Nesting depth of crafting-count scopes (see BagCounts).</summary>
        internal static int CraftScope;
        private static string s_coinName;

        public static string LegacyReport = "";

        public enum SortMode
        {
            Type = 0,
            Name = 1,
            Amount = 2,
        }

        /// <summary>Category buckets (indices into CategoryNames) named where a caller needs one.</summary>
        public static class Cat
        {
            public const int Other = 8;
        }

        /// <summary>
        /// Suspends an inventory's change callback for a batch of edits and fires it once on
        /// Dispose. Nested batches fire once: the inner one captures the already-cleared null, so
        /// only the outer Dispose restores and calls the real callback.
        /// </summary>
        internal readonly struct InvBatch : IDisposable
        {
            private readonly Inventory _inv;
            private readonly Action _cb;

            public InvBatch(Inventory inv)
            {
                _inv = inv;
                _cb = inv != null ? inv.m_onChanged : null;
                if (inv != null) inv.m_onChanged = null;
            }

            public void Dispose()
            {
                if (_inv == null) return;
                _inv.m_onChanged = _cb;
                if (_cb != null) _cb();
            }
        }

        // ------------------------------------------------------------------
        // The item
        // ------------------------------------------------------------------

        public const string PrefabName = "FEF_BagOfHolding";
        public const string NameToken = "$fef_item_bagofholding";

        // ------------------------------------------------------------------
        // Access and persistence
        // ------------------------------------------------------------------

        public static BagBox Bag
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return null;
                // A new local player, such as after a character switch, reloads, so one character
                // never sees another's bag.
                if (s_bag == null || s_owner != p) Load(p);
                return s_bag;
            }
        }

        /// <summary>What the open window is showing: the bag, or a chest the player opened.</summary>
        public static BagBox Store => s_store ?? Bag;

        public static void OpenStore(BagBox store, string title)
        {
            if (store == null) return;
            // Open() clears s_store, so the chest must be set after it. It is set only when the
            // window actually opened.
            Open();
            if (!IsOpen) return;                 // open refused (dead, busy, no bag)
            s_store = store;
            s_storeTitle = title ?? "Chest";
            s_store.S.NotifyChanged();           // fresh reader snapshot for the window
        }

        public static bool StoreIsCompanion => s_store != null;

        /// <summary>Header of the open window: the bag reads "Bag of Holding", a
        /// connected chest reads as itself.</summary>
        public static string StoreTitle =>
            s_store == null ? "Bag of Holding" : s_storeTitle;
        private static string s_storeTitle;

        private const string SaveKey = "fef_bag";    // old single-string format
        private const string SaveKey2 = "fef_bag2";  // chunked gzip base64 format
        private const string OldKey = "fef_bag_old"; // verbatim backup of the pre-2.0 item blobs

        /// <summary>
        /// Something in the old backup could not be moved (unresolved prefab or
        /// a full bag), so the backup is kept for a later load.
        /// </summary>
        private static bool s_legacyUnmigrated;

        /// <summary>Load-time perf target; null means the player's own bag.</summary>
        internal static BagBox PerfTarget;

        public static void Load(Player p)
        {
            // Pay the one-time item scan now, at the save-load moment where
            // the player already waits, so the first Open() of the session
            // is instant.
            FefBagWarm.Start();
            using (FefBagMarks.Scope("FefBag.Load")) LoadCore(p);
        }

        private static void LoadCore(Player p)
        {
            // The previous bag is unregistered before it is replaced, so only the current
            // character's bag stays registered.
            if (s_bag != null) FefBagPersist.Unregister(s_bag);

            s_owner = p;
            s_bag = new BagBox
            {
                Title = "Bag of Holding",
                Key = SaveKey2,
                Write = WriteBag,
                MinInterval = 10f,
            };
            // Reset before reading, so a character without saved preferences doesn't inherit the
            // previous one's.
            s_favorites.Clear();
            s_sortMode = SortMode.Type;

            var cd = p != null ? p.m_customData : null;
            if (cd != null)
            {
                if (cd.TryGetValue(FavKey, out var fav) && !string.IsNullOrEmpty(fav))
                    foreach (var n in fav.Split('|'))
                        if (n.Length > 0) s_favorites.Add(n);
                // A saved value outside the enum is clamped: "7" becomes Amount and "-1" becomes
                // Type. Text that isn't a number keeps Type.
                if (cd.TryGetValue(SortKey, out var sortRaw)
                    && int.TryParse(sortRaw, out var sm))
                    s_sortMode = (SortMode)Mathf.Clamp(sm, 0, 2);
            }

            // Registered even when there is no custom data, so a new character's bag can still be
            // saved.
            FefBagPersist.Register(s_bag);

            if (cd == null) return;
            try
            {
                if (cd.TryGetValue(SaveKey2, out var b64) && !string.IsNullOrEmpty(b64))
                {
                    var chunks = new Dictionary<int, string>();
                    const string prefix = SaveKey2 + ":";
                    // Chunk keys are the base key plus ":" and an index. Keys whose suffix isn't
                    // an integer are ignored. If indices 0, 1 and 4 are found, WrittenChunks
                    // becomes 5, so a later smaller save also clears the gap.
                    foreach (var kv in cd)
                        if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)
                            && int.TryParse(kv.Key.Substring(prefix.Length), out var i))
                            chunks[i] = kv.Value;
                    // What's on disk already: replace-writes can then drop the
                    // leftover chunks a smaller save no longer needs.
                    s_bag.WrittenChunks = chunks.Count == 0 ? 0 : chunks.Keys.Max() + 1;
                    // The base key holds the head of the save, and each numbered chunk is looked
                    // up on demand. A missing chunk comes back as null rather than throwing.
                    FefBagPersist.BeginLoad(s_bag, b64, i => chunks.TryGetValue(i, out var c) ? c : null, null);
                }
                else
                {
                    // Older formats: the single-string save, else the
                    // verbatim backup of the item blobs.
                    string boxedB64 = null;
                    // The single-string save wins over the backup when both exist.
                    if (cd.TryGetValue(SaveKey, out var b) && !string.IsNullOrEmpty(b)) boxedB64 = b;
                    else if (cd.TryGetValue(OldKey, out var old) && !string.IsNullOrEmpty(old)) boxedB64 = old;
                    if (boxedB64 != null) MigrateLegacy(s_bag, cd, boxedB64);
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't read the saved bag: " + e.Message);
            }
        }

        internal static void MigrateLegacy(BagBox box, Dictionary<string, string> cd, string b64)
        {
            int inBag = 0, unmoved = 0;
            var items = ReadLegacy(b64, out var declared, out var unresolved);
            box.S.BeginBatch();
            try
            {
                foreach (var it in items)
                {
                    if (box.AddItem(it)) inBag++; else unmoved++;
                }
            }
            finally
            {
                box.S.EndBatch();
            }
            // Anything unresolved or unmoved keeps the old backup around for
            // another attempt on a later load.
            s_legacyUnmigrated = unmoved > 0 || unresolved > 0;
            LegacyReport = "declared " + declared + ", read " + items.Count
                + ", moved " + inBag + ", unmoved " + unmoved + ", unknown prefab " + unresolved;
            // The backup gets the string that was migrated, even when it came from the
            // single-string key.
            cd[OldKey] = b64;
            // With the single-string key gone, a later load that still finds no chunked save
            // migrates from the backup instead.
            cd.Remove(SaveKey);
            // Every part is marked dirty, so the first save after migration writes the whole
            // store.
            box.S.MarkAllDirty();             // single-key writes replace disk outright
            Jotunn.Logger.LogInfo("FairyBagOfHolding: moved the old bag to the new format: " + LegacyReport);
        }

        /// <summary>
        /// Save body: writes the packed chunks into the player's custom data
        /// and drops the chunks a smaller save no longer needs.
        /// </summary>
        private static bool WriteBag(BagBox b, Dictionary<string, string> kv, int chunks)
        {
            // Only the current bag of the current owner may write. A write queued for a replaced
            // bag is dropped.
            if (b != s_bag || s_owner == null) return false;   // closed or another character's bag
            // Refuse a save past the size cap: nothing is removed.
            if (BagLimits.SavedChars(kv) > 200000000L)
            {
                s_owner.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("Your Bag of Holding is too large to save. Nothing was removed; take some items out."));
                Jotunn.Logger.LogWarning("FairyBagOfHolding: save refused, "
                    + BagLimits.SavedChars(kv) + " chars over the " + 200000000L + " cap");
                return false;
            }
            if (s_owner.m_customData == null) s_owner.m_customData = new Dictionary<string, string>();
            var cd = s_owner.m_customData;
            foreach (var kv2 in kv)
                if (kv2.Key.Length > 0) cd[SaveKey2 + ":" + kv2.Key] = kv2.Value;
            // Drops chunks the new save no longer uses. If 5 chunks were written before and this
            // save has 3, keys ":3" and ":4" are removed. This relies on WrittenChunks reflecting
            // what is on disk.
            for (int i = chunks; i < b.WrittenChunks; i++) cd.Remove(SaveKey2 + ":" + i);
            // The head is written after the chunks and stale removals, and WrittenChunks is
            // updated only after that. A refused save returns earlier and leaves disk and the
            // counter untouched.
            cd[SaveKey2] = kv[""];
            b.WrittenChunks = chunks;
            // The pre-2.0 backup is dropped only once a migration moved everything. Otherwise it
            // stays for another attempt on a later load.
            if (!s_legacyUnmigrated) cd.Remove(OldKey);
            SaveMeta();
            return true;
        }

        private static void SaveMeta()
        {
            if (s_owner == null) return;
            if (s_owner.m_customData == null) s_owner.m_customData = new Dictionary<string, string>();
            // An empty favorites set removes the key rather than saving an empty string. Names are
            // joined with '|', which Load splits on.
            if (s_favorites.Count == 0) s_owner.m_customData.Remove(FavKey);
            else s_owner.m_customData[FavKey] = string.Join("|", s_favorites);
            s_owner.m_customData[SortKey] = ((int)s_sortMode).ToString();
        }

        /// <summary>Call this when the container window closes.</summary>
        public static void FlushNow()
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Save"))
            {
                FefBagPersist.FlushNow(s_bag);
            }
            SaveMeta();
        }

        // ------------------------------------------------------------------
        // Categories
        // ------------------------------------------------------------------

        public static SortMode CurrentSort => s_sortMode;
        /// <summary>
        /// The sort is saved immediately, and the open window gets a fresh snapshot.
        /// </summary>
        public static void SetSort(SortMode m) { s_sortMode = m; SaveMeta(); Store?.S.NotifyChanged(); }

        public static int CategoryOf(ItemDrop.ItemData it) => CategoryOfType(it.m_shared.m_itemType);

        /// <summary>
        /// Category bucket for an item type (an index into CategoryNames).
        /// </summary>
        public static int CategoryOfType(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return 0;                           // Materials
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 1;                           // Food & potions
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 2;                           // Weapons & shields
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 3;                           // Armor & gear
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;                           // Ammo
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 5;                           // Tools
                case ItemDrop.ItemData.ItemType.Fish:
                    return 6;                           // Fish
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 7;                           // Trophies
                default:
                    return 8;                           // Misc
            }
        }

        /// <summary>
        /// Out-of-range indices are clamped: -1 reads as "Materials" and 20 as "Misc".
        /// </summary>
        public static string CategoryName(int c) => CategoryNames[Mathf.Clamp(c, 0, CategoryNames.Length - 1)];

        public static string DisplayName(ItemDrop.ItemData it) => Localization.instance.Localize(it.m_shared.m_name);

        // ------------------------------------------------------------------
        // Sort + repack
        // ------------------------------------------------------------------

        public static void Repack()
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Repack"))
            {
                BagBox box = Store;
                if (box == null) return;
                box.S.NotifyChanged();
            }
        }

        /// <summary>Whole-stack add to the player's own bag.</summary>
        public static bool PutInOwnBag(ItemDrop.ItemData item)
        {
            var box = Bag;
            // A zero or negative stack is refused without touching the bag.
            if (box == null || item == null || item.m_stack <= 0) return false;
            return box.AddItem(item);
        }

        // ------------------------------------------------------------------
        // Chest limits: a chest holds a max number of stacks; items that
        // don't fit go to your own bag.
        // ------------------------------------------------------------------

        private static void AddTo(BagBox box, ItemDrop.ItemData item)
        {
            // A CapStacks of 0 means no cap. With a cap of 40, 38 stacks used, and an item needing
            // 3 more, 41 > 40, so the whole item goes to the player's own bag instead.
            bool capFull = box.IsChest && box.CapStacks > 0
                && box.S.StackSum + box.StacksIfAdded(item) > box.CapStacks;
            if (capFull)
            {
                if (PutInOwnBag(item))
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) return;
                    p.Message(MessageHud.MessageType.TopLeft,
                        FefLoc.L("The chest is full (" + box.CapStacks + " stacks): the rest went into your Bag of Holding."));
                    return;
                }
            }
            // Only the cap check above redirects to the own bag. A refusal by the own bag or the
            // box falls back to the inventory, then to the ground.
            if (capFull || !box.AddItem(item))
            {
                // The box refused it (for instance it is already at its cap):
                // put it back in the player's inventory rather than dropping it.
                Player p = Player.m_localPlayer;
                if (p != null && !p.GetInventory().AddItem(item))
                {
                    // Inventory also full: drop it at the player's feet rather
                    // than destroy it.
                    Jotunn.Logger.LogWarning("FairyBagOfHolding: bag refused and inventory full, dropped " + item.m_shared.m_name + " x" + item.m_stack);
                    ItemDrop.DropItem(item, item.m_stack, p.transform.position + Vector3.up, UnityEngine.Quaternion.identity);
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The bag can't take " + DisplayName(item) + " and your inventory is full: it was dropped at your feet."));
                }
            }
        }

        // ------------------------------------------------------------------
        // Favorites: per-name markers; "favorite mode" makes a click toggle
        // the mark instead of moving the item.
        // ------------------------------------------------------------------

        public static bool FavoriteMode { get; set; }

        /// <summary>
        /// Favorites are keyed by shared name, so every quality and world level of a kind shares
        /// one mark.
        /// </summary>
        public static bool IsFavorite(ItemDrop.ItemData it) => it != null && s_favorites.Contains(it.m_shared.m_name);

        public static bool IsFavoriteName(string shared) => s_favorites.Contains(shared);

        public static int FavoriteCount => s_favorites.Count;

        public static IEnumerable<string> Favorites => s_favorites;

        public static void ToggleFavorite(ItemDrop.ItemData it)
        {
            if (it == null) return;
            string n = it.m_shared.m_name;
            // Remove returns false when the name is absent, so one call toggles the mark both
            // ways.
            if (!s_favorites.Remove(n)) s_favorites.Add(n);
            SaveMeta();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                FefLoc.L((s_favorites.Contains(n) ? "Favorited: " : "Unfavorited: ") + DisplayName(it)));
        }

        public static void ClearFavorites() { s_favorites.Clear(); SaveMeta(); }

        /// <summary>
        /// Move an inventory stack into the open store (bag or chest).
        /// </summary>
        public static void Deposit(ItemDrop.ItemData item, int amount = -1)
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Deposit"))
            {
                DepositCore(item, amount);
            }
        }

        private static void DepositCore(ItemDrop.ItemData item, int amount)
        {
            Player p = Player.m_localPlayer;
            BagBox box = Store;
            if (p == null || box == null || item == null) return;
            Inventory inv = p.GetInventory();
            bool contains;
            // The item must still be in the inventory. A stale reference from the window does
            // nothing.
            using (FefBagMarks.Scope("FefBag.Deposit.contains")) contains = inv.ContainsItem(item);
            if (!contains) return;

            // The bag itself can never go inside the bag, and quest items never do either.
            if (item.m_shared.m_questItem || IsBagItem(item))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("That can't go in the Bag of Holding."));
                return;
            }
            // The capacity check comes before unequipping, so a refusal leaves worn gear where it
            // was.
            if (!box.CanAdd(item))
            {
                p.Message(MessageHud.MessageType.Center,
                    FefLoc.L("The bag can't take that (" + BagLimits.MaxUniqueRecords + " unique items at most, or an "
                        + "unknown item). It stays in your inventory."));
                return;
            }
            // Take it off first: a worn piece or an active shield must not be
            // moved out from under the player.
            using (FefBagMarks.Scope("FefBag.Deposit.unequip"))
            {
                // Unequip first: a worn piece or an active shield must not leave the inventory
                // while it is still equipped.
                p.RemoveEquipAction(item);
                p.UnequipItem(item, false);
            }

            // For the shared chest, only a clone is added locally. The original stays in the
            // inventory and is handed to the queue along with the amount.
            if (FefPartyBag.IsParty(box))
            {
                if (FefPartyBag.IsPending(item)) return;   // still pending: hands off
                if (FefPartyBag.Failed)
                {
                    p.Message(MessageHud.MessageType.Center,
                        FefLoc.L("The Chest of Holding could not save. Close and reopen it. Your item stays with you."));
                    return;
                }
                // A negative amount, or one at or above the stack, means the whole stack.
                int n = amount >= 0 && amount < item.m_stack ? amount : item.m_stack;
                var copy = item.Clone();
                copy.m_stack = n;
                AddTo(box, copy); // optimistic local view
                FefPartyBag.QueueDeposit(item, n);
                return;
            }
            // Partial deposit: a clone carries the amount and the original keeps the rest. The
            // inventory is debited before AddTo, whose fallback can put the clone back.
            if (amount >= 0 && amount < item.m_stack)
            {
                var single = item.Clone();
                single.m_stack = amount;
                using (FefBagMarks.Scope("FefBag.Deposit.invRemove"))
                {
                    inv.RemoveItem(item, amount);
                }
                using (FefBagMarks.Scope("FefBag.Deposit.addTo"))
                {
                    AddTo(box, single);
                }
            }
            else
            {
                using (FefBagMarks.Scope("FefBag.Deposit.invRemove"))
                {
                    inv.RemoveItem(item);
                }
                using (FefBagMarks.Scope("FefBag.Deposit.addTo"))
                {
                    AddTo(box, item);
                }
            }
        }

        /// <summary>An item of the row's own kind, at the given stack: a
        /// stored record's own item where there is one, otherwise a fresh
        /// one of its kind.</summary>
        private static ItemDrop.ItemData MakeOut(BagBox box, ItemDrop.ItemData like, int stack)
        {
            // A record comes back as its own stored item, with the requested stack. Anything else
            // is rebuilt from its kind. Null means the item has no kind key, and callers then do
            // nothing.
            if (box.IsRecord(like, out int rid) && box.S.TryGet(rid, out var r))
            {
                r.Stack = stack;
                return box.Make(r);
            }
            return box.TryKeyOf(like, out var k) ? box.Make(k, stack) : null;
        }

        /// <summary>
        /// Take a stack out of the open store (bag or chest) into your
        /// inventory. Only what fits goes; the rest never leaves the store.
        /// </summary>
        public static void Withdraw(ItemDrop.ItemData item, int amount = -1)
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Withdraw"))
            {
                WithdrawCore(item, amount);
            }
        }

        private static void WithdrawCore(ItemDrop.ItemData item, int amount)
        {
            Player p = Player.m_localPlayer;
            // The open chest is used only when it holds this item. Otherwise the item comes out of
            // the player's own bag.
            BagBox box = s_store != null && item != null && s_store.ContainsItem(item)
                ? s_store
                : Bag;
            if (p == null || box == null || item == null || !box.ContainsItem(item)) return;
            Inventory inv = p.GetInventory();
            int have = box.StackOf(item);
            // A negative amount means the whole clicked stack. If the item shows 50, the request
            // is 80 and the store has 30, the result is 50 capped to 30.
            int want = amount < 0 ? item.m_stack : Mathf.Min(amount, item.m_stack);
            want = Mathf.Min(want, have);
            if (want <= 0) return;

            ItemDrop.ItemData copy = MakeOut(box, item, want);
            if (copy == null) return;
            if (!inv.CanAddItem(copy, want))
            {
                // Same room formula as MoveKindToInventory. The copy is shrunk to what fits
                // instead of being refused outright.
                int room = inv.GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize)
                           + FreeStackSpace(inv, item);
                want = Mathf.Min(want, room);
                if (want <= 0)
                {
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("$inventory_full"));
                    return;
                }
                copy.m_stack = want;
            }
            // The store loses the units only after the inventory accepted them.
            if (inv.AddItem(copy)) box.RemoveItem(item, want);
        }

        /// <summary>
        /// Shared withdraw core: move one kind out of the open container into
        /// the player's inventory, up to a count.
        /// </summary>
        private static int MoveKindToInventory(BagBox box, KindKey k, long count)
        {
            Player p = Player.m_localPlayer;
            if (p == null || count <= 0) return 0;
            ItemDrop.ItemData probe;
            using (FefBagMarks.Scope("FefBag.Move.sample")) probe = box.Sample(k);
            if (probe == null) return 0;         // unresolved prefab id
            Inventory inv = p.GetInventory();
            int stack = Mathf.Max(1, probe.m_shared.m_maxStackSize);

            long fits;
            using (FefBagMarks.Scope("FefBag.Move.fits"))
            {
                // Room is empty slots times the max stack, plus top-up space on matching partial
                // stacks. With 2 empty slots, max 50 and one carried stack of 35, that is 100 + 15
                // = 115.
                fits = (long)inv.GetEmptySlots() * stack + FreeStackSpace(inv, probe);
            }
            long want = Math.Min(count, fits);
            if (want <= 0) return 0;

            long moved = 0;
            // Inventory listeners are suspended for the whole move: every
            // AddItem below would otherwise fire its own change callback.
            box.S.BeginBatch();
            // The store batch opens before the inventory callback is suspended. The finally block
            // undoes them in reverse.
            var _inv = new InvBatch(inv);
            try
            {
                while (moved < want)
                {
                    // Moves slot-sized stacks. With want 120 and max stack 50, the loop moves 50,
                    // 50, then 20. It stops at the first stack the inventory won't take.
                    int n = (int)Math.Min((long)stack, want - moved);
                    ItemDrop.ItemData x;
                    using (FefBagMarks.Scope("FefBag.Move.make")) x = box.Make(k, n);
                    bool stored;
                    using (FefBagMarks.Scope("FefBag.Move.invAdd")) stored = x != null && inv.AddItem(x);
                    if (!stored) break;
                    moved += n;
                }
                if (moved > 0)
                {
                    // The count is lowered once, by what actually reached the inventory, so a
                    // stack that failed to add is never removed from the store.
                    using (FefBagMarks.Scope("FefBag.Move.addCount")) box.S.AddCount(k, -moved);
                }
            }
            finally
            {
                // Restore the inventory callback first, then close the store
                // batch.
                using (FefBagMarks.Scope("FefBag.Move.invChanged")) _inv.Dispose();
                using (FefBagMarks.Scope("FefBag.Move.endBatch")) box.S.EndBatch();
            }
            return (int)moved;
        }

        /// <summary>Take a number (or a whole stack, amount &lt; 0) of a kind
        /// out of the open container.</summary>
        public static void WithdrawKind(ItemDrop.ItemData like, int amount)
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.WithdrawKind"))
            {
                WithdrawKindCore(like, amount);
            }
        }

        private static void WithdrawKindCore(ItemDrop.ItemData like, int amount)
        {
            BagBox box = Store;
            Player p = Player.m_localPlayer;
            if (box == null || p == null || like == null) return;
            // Individual pieces move as one, matched by the item itself.
            if (like.m_shared.m_maxStackSize <= 1 || box.IsRecord(like, out _))
            {
                Withdraw(like);
                return;
            }
            if (!box.TryKeyOf(like, out var k)) return;
            // A negative amount takes everything, capped by what is stored.
            long want = amount < 0 ? long.MaxValue : amount;
            long have = box.S.CountOf(k);
            // The full-inventory message shows only when something was stored but nothing moved.
            if (MoveKindToInventory(box, k, Math.Min(want, have)) <= 0 && have > 0)
                p.Message(MessageHud.MessageType.Center, FefLoc.L("$inventory_full"));
        }

        /// <summary>
        /// "Take all" from the open container into the player's inventory.
        /// Counted stacks move a slot's worth at a time; records move
        /// individually. Whatever doesn't fit stays in the box.
        /// </summary>
        public static int TakeAllFromStore()
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.TakeAll"))
            {
                return TakeAllFromStoreCore();
            }
        }

        private static int TakeAllFromStoreCore()
        {
            Player p = Player.m_localPlayer;
            // Works only on an opened chest. With just the own bag open it returns 0.
            BagBox box = s_store;
            if (p == null || box == null) return 0;
            int before = FefChestUse.ItemCount(box);
            // One suspension + one replay over the whole batch instead of
            // one per slot-sized stack per kind.
            box.S.BeginBatch();
            try
            {
                // Counts and records are copied first, because the moves below change both
                // collections.
                foreach (KindKey k in box.S.Counts.Keys.ToList())
                    MoveKindToInventory(box, k, box.S.CountOf(k));
                foreach (BagRec r in box.S.Recs.ToList())
                {
                    Inventory inv = p.GetInventory();
                    // With no empty slot, a record can still top up a matching stack. It is
                    // skipped only when the inventory can't take it at all.
                    if (inv.GetEmptySlots() <= 0 && r.Stack > 0)
                    {
                        // With no empty slot, a record can still top up an
                        // existing matching stack.
                        var probe = box.Make(r);
                        if (probe == null || !inv.CanAddItem(probe, r.Stack)) continue;
                    }
                    ItemDrop.ItemData x = box.Make(r);
                    // A record leaves the store only after the inventory accepted its item.
                    if (x != null && inv.AddItem(x)) box.S.RemoveRecord(r.Id);
                }
            }
            finally
            {
                box.S.EndBatch();
            }
            int after = FefChestUse.ItemCount(box);
            FefChestUse.Report(before, after, after, 0, 0, "Companion's Chest");
            // The return is the drop in the chest's item count, not units requested.
            return before - after;
        }

        // ------------------------------------------------------------------
        // Per-kind actions for the open container
        // ------------------------------------------------------------------

        /// <summary>How many of an inventory kind the open container stores
        /// (counted stacks, or 0/1 for a record).</summary>
        public static int CountKind(ItemDrop.ItemData like)
        {
            BagBox box = Store;
            if (box == null || like == null) return 0;
            if (like.m_shared.m_maxStackSize <= 1 || box.IsRecord(like, out _))
                return box.ContainsItem(like) ? 1 : 0;
            // Counts are long and are clamped to int.MaxValue for callers.
            return box.TryKeyOf(like, out var k)
                ? (int)System.Math.Min(int.MaxValue, box.S.CountOf(k))
                : 0;
        }

        /// <summary>Destroy all of a kind from the open container. Returns
        /// how many.</summary>
        public static int DestroyKind(ItemDrop.ItemData like)
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Trash"))
            {
                return DestroyKindCore(like);
            }
        }

        private static int DestroyKindCore(ItemDrop.ItemData like)
        {
            BagBox box = Store;
            if (box == null || like == null) return 0;
            if (like.m_shared.m_maxStackSize <= 1 || box.IsRecord(like, out _))
            {
                int have = box.StackOf(like);
                if (have > 0) box.RemoveItem(like, -1);
                return have;
            }
            if (!box.TryKeyOf(like, out var k)) return 0;
            // Removes the kind's whole count in one change. The result is clamped to int.
            return (int)System.Math.Min(int.MaxValue, -box.S.AddCount(k, -box.S.CountOf(k)));
        }

        /// <summary>
        /// Destroys an item only when it is really there and really leaves
        /// the inventory (equipped items are unequipped first, same move as
        /// Deposit). Refuses bag and quest items.
        /// </summary>
        public static int DestroyFromInventory(ItemDrop.ItemData item, Inventory from, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || item == null || from == null || !from.ContainsItem(item)) return 0;
            if (item.m_shared.m_questItem || IsBagItem(item))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("That can't be destroyed here."));
                return 0;
            }
            // Unequip only applies to the player's own inventory. Another inventory has nothing
            // equipped by this player.
            if (from == p.GetInventory())
            {
                p.RemoveEquipAction(item);
                p.UnequipItem(item, false);
            }
            // A negative amount, or one at or above the stack, removes the whole stack.
            int n = amount < 0 || amount >= item.m_stack ? item.m_stack : amount;
            if (n >= item.m_stack) from.RemoveItem(item);
            else from.RemoveItem(item, n);
            return n;
        }

        /// <summary>
        /// Matches name, quality and world level. Stacks of 30 and 45 with a max of 50 leave 20 + 5
        /// = 25.
        /// </summary>
        private static int FreeStackSpace(Inventory inv, ItemDrop.ItemData like)
        {
            int space = 0;
            foreach (var i in inv.GetAllItems())
                if (i.m_shared.m_name == like.m_shared.m_name
                    && i.m_quality == like.m_quality
                    && i.m_worldLevel == like.m_worldLevel)
                    space += Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
            return space;
        }

        /// <summary>
        /// Worn, in hand, in a pouch or parked right now: nothing the player
        /// is wearing may count as storable surplus.
        /// </summary>
        public static bool IsWorn(Player p, ItemDrop.ItemData it)
        {
            return p != null && it != null && (p.IsItemEquiped(it) || it.m_equipped
                || FefWornStash.PouchOf(it) >= 0 || FefWornStash.IsParked(p, it));
        }

        /// <summary>
        /// Favorites plus every worn or held item's kind name: the "keep at
        /// least one whole stack" set.
        /// </summary>
        public static HashSet<string> KeepStackKinds(Player p, HashSet<ItemDrop.ItemData> wornOut = null)
        {
            // Starts from a copy, so adding worn kinds never changes the saved favorites.
            var kinds = new HashSet<string>(s_favorites);
            var inv = p != null ? p.GetInventory() : null;
            if (inv != null)
                foreach (var i in inv.GetAllItems())
                    if (i?.m_shared != null && IsWorn(p, i))
                    {
                        kinds.Add(i.m_shared.m_name);
                        // The worn copy itself is never moved.
                        if (wornOut != null) wornOut.Add(i);
                    }
            return kinds;
        }

        /// <summary>
        /// Map of kind name -> units the player carries beyond one full stack
        /// of that kind (what "Deposit all" may move).
        /// </summary>
        public static Dictionary<string, int> ExcessOverOneStack(Inventory inv, HashSet<string> kinds)
        {
            var total = new Dictionary<string, int>();
            var max = new Dictionary<string, int>();
            foreach (var i in inv.GetAllItems())
            {
                if (i?.m_shared == null || !kinds.Contains(i.m_shared.m_name)) continue;
                total.TryGetValue(i.m_shared.m_name, out int t);
                total[i.m_shared.m_name] = t + i.m_stack;
                max[i.m_shared.m_name] = Mathf.Max(1, i.m_shared.m_maxStackSize);
            }
            var excess = new Dictionary<string, int>();
            // Units above one full stack: 120 wood with a max stack of 50 gives 70. Only kinds in
            // the given set are counted.
            foreach (var kv in total) excess[kv.Key] = Mathf.Max(0, kv.Value - max[kv.Key]);
            return excess;
        }

        /// <summary>Move everything carried outside the hotbar into the open
        /// container, keeping one full stack of each favorite or worn kind.
        /// Worn, quest and bag items stay.</summary>
        public static int DepositAll()
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.DepositAll"))
            {
                return DepositAllCore();
            }
        }

        private static int DepositAllCore()
        {
            Player p = Player.m_localPlayer;
            BagBox box = Store;
            if (p == null || box == null) return 0;
            var inv = p.GetInventory();
            HashSet<ItemDrop.ItemData> wornOut = new HashSet<ItemDrop.ItemData>();
            HashSet<string> keep;
            Dictionary<string, int> extra;
            using (FefBagMarks.Scope("FefBag.DepositAll.prep"))
            {
                keep = KeepStackKinds(p, wornOut);
                extra = ExcessOverOneStack(inv, keep);
            }
            int moved = 0;
            // Smallest stacks first, in slot order among equals.
            List<ItemDrop.ItemData> all;
            using (FefBagMarks.Scope("FefBag.DepositAll.order"))
            {
                var invItems = inv.GetAllItems();
                var arr = new ItemDrop.ItemData[invItems.Count];
                var keys = new long[invItems.Count];
                // The sort key puts the stack in the high 32 bits and the list index in the low
                // 32. A stack of 5 at index 3 gives (5 << 32) | 3. The uint cast keeps the index
                // from sign-extending. Ascending order means smaller stacks first, ties in list
                // order.
                for (int k = 0; k < arr.Length; k++) { arr[k] = invItems[k]; keys[k] = ((long)(invItems[k] != null ? invItems[k].m_stack : 0) << 32) | (uint)k; }
                System.Array.Sort(keys, arr); all = new List<ItemDrop.ItemData>(arr);
            }
            // One batched listener cycle across every move below: each
            // Deposit/AddItem would otherwise trigger its own change callback.
            box.S.BeginBatch();
            var _inv = new InvBatch(inv);
            try
            {
            // Iterates the sorted copy, because Deposit removes items from the inventory list
            // during the loop.
            foreach (var i in all)
            {
                // Grid row 0 is the hotbar.
                if (i == null || i.m_gridPos.y == 0) continue; // hotbar stays put
                if (wornOut.Contains(i)) continue; // worn/held: never moved
                if (IsBagItem(i) || i.m_shared.m_questItem) continue;
                // The stack the player is dragging is skipped.
                if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem == i) continue;

                if (keep.Contains(i.m_shared.m_name))
                {
                    // Only the units above one full stack may go. Each deposit lowers what is left
                    // for that kind, so later stacks of the kind stop once it reaches 0.
                    if (!extra.TryGetValue(i.m_shared.m_name, out int left) || left <= 0) continue;
                    int n = Mathf.Min(left, i.m_stack);
                    Deposit(i, n >= i.m_stack ? -1 : n);
                    extra[i.m_shared.m_name] = left - n;
                    moved += n;
                }
                else
                {
                    moved += i.m_stack;
                    Deposit(i);
                }
            }
            }
            finally
            {
                using (FefBagMarks.Scope("FefBag.DepositAll.endBatch")) { _inv.Dispose(); box.S.EndBatch(); }
            }
            if (moved == 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing to put in"));
            return moved;
        }

        /// <summary>Top up each favorite or worn kind to one full stack from
        /// the open container.</summary>
        public static int Restock()
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.Restock"))
            {
                return RestockCore();
            }
        }

        private static int RestockCore()
        {
            Player p = Player.m_localPlayer;
            BagBox box = Store;
            if (p == null || box == null) return 0;
            var inv = p.GetInventory();
            // beforeStacks sums units restocked, across all kinds.
            int beforeStacks = 0, kinds = 0;
            bool full = false;
            var keep = KeepStackKinds(p, null);
            foreach (string name in keep)
            {
                ItemDrop.ItemData proto;
                using (FefBagMarks.Scope("FefBag.Restock.like")) proto = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
                int max = proto?.m_shared.m_maxStackSize ?? 0;
                int likeQ = proto != null ? proto.m_quality : -1;
                // A kind not carried takes its max stack from the store's prefab info. A kind in
                // neither place is skipped.
                if (proto == null) // not carried, but maybe in the chest
                {
                    if (!box.SharedPrefabs.TryGetValue(name, out var any) || any.Count == 0) continue;
                    max = box.S.InfoOf(any[0]).MaxStack;
                }
                // Kinds that don't stack aren't restocked.
                if (max <= 1) continue;
                int have;
                // Carried units of every quality count toward the one full stack.
                using (FefBagMarks.Scope("FefBag.Restock.count")) have = RawCount(inv, name, -1, false);
                int need = max - have;
                if (need <= 0) continue;
                int beforeKind = have;
                if (box.SharedPrefabs.TryGetValue(name, out var ids))
                    foreach (int pi in ids.ToArray())
                    {
                        // The carried stack's own quality first.
                        foreach (var k in box.S.Info[pi].Keys
                                     .OrderByDescending(x => x.Quality == likeQ).ToList())
                        {
                            if (need <= 0) break;
                            int moved = MoveKindToInventory(box, k, Math.Min((long)need, box.S.CountOf(k)));
                            // A failed move with stock still there means the inventory is full.
                            // The flag stops further prefabs for this kind.
                            if (moved <= 0) { if (box.S.CountOf(k) > 0) full = true; continue; }
                            need -= moved;
                        }
                        if (need <= 0 || full) break;
                    }
                // What was gained is measured from the inventory, not summed from move results.
                int got = RawCount(inv, name, -1, false) - beforeKind;
                if (got > 0) { beforeStacks += got; kinds++; }
            }
            if (beforeStacks > 0)
                p.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("Restocked " + beforeStacks + " item" + (beforeStacks == 1 ? "" : "s")
                        + " (" + kinds + " kind" + (kinds == 1 ? "" : "s") + ")" + (full ? " - your inventory is full" : "")));
            else
                p.Message(MessageHud.MessageType.Center, FefLoc.L(full ? "$inventory_full" : "Nothing to restock"));
            return beforeStacks;
        }

        public static int DebugFill(int kinds)
        {
            if (ObjectDB.instance == null || Bag == null) return 0;
            var pool = new List<ItemDrop>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                var idrop = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = idrop != null && idrop.m_itemData != null ? idrop.m_itemData.m_shared : null;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0
                    || shared.m_icons[0] == null || string.IsNullOrEmpty(shared.m_name)
                    || shared.m_questItem || shared.m_name == NameToken) continue;
                pool.Add(idrop);
            }
            System.Random rng = new System.Random();
            int added = 0;
            var box = Store;
            box.S.BeginBatch();
            try
            {
            for (int i = 0; i < kinds && pool.Count > 0; i++)
            {
                var d = pool[rng.Next(pool.Count)];
                ItemDrop.ItemData it = d.m_itemData.Clone();
                it.m_dropPrefab = d.gameObject;
                it.m_worldLevel = (byte)Game.m_worldLevel;
                it.m_quality = 1;
                // The stack is a random value from 1 to the max stack inclusive. The fill goes
                // into the open store, which may be a chest.
                it.m_stack = Mathf.Max(1, rng.Next(1, Mathf.Max(1, it.m_shared.m_maxStackSize) + 1));
                if (it.m_shared.m_useDurability) it.m_durability = it.m_shared.m_maxDurability;
                AddTo(box, it);
                added++;
            }
            }
            finally
            {
                box.S.EndBatch();
            }
            return added;
        }

        // ------------------------------------------------------------------
        // The window
        // ------------------------------------------------------------------

        public static bool IsOpen { get; private set; }
        public static bool SearchFocused { get; internal set; }

        public static void Open()
        {
            Player p = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (p == null || gui == null || Bag == null) return;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return;
            // Any other open container is closed first, so only one store is the target.
            if (gui.IsContainerOpen()) gui.CloseContainer();
            if (!InventoryGui.IsVisible()) gui.Show(null, 1);

            IsOpen = true;
            // Clear the context unconditionally (the bag is then the target).
            s_store = null;
            FairyBagOfHoldingGui.Ensure().OnOpened(p);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            // An open chest is flushed before its reference is cleared. The own bag is flushed
            // last.
            if (s_store != null) FefBagPersist.FlushNow(s_store);
            s_store = null;
            SearchFocused = false;
            FairyBagOfHoldingGui.Ensure().OnClosed();
            FlushNow();
        }

        /// <summary>The hard target: this player's inventory, as itself.</summary>
        internal static bool IsLocalPlayerInventory(Inventory inv)
        {
            return inv != null && Player.m_localPlayer != null
                && inv == Player.m_localPlayer.GetInventory();
        }

        /// <summary>The coins item's resolved shared name, cached from its
        /// prefab at first use, so coin checks can match the exact item.</summary>
        internal static bool IsCoinName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // The coin name is cached only once it resolves. Without ObjectDB the next call tries
            // again.
            if (s_coinName == null && ObjectDB.instance != null)
            {
                var cp = ObjectDB.instance.GetItemPrefab("Coins");
                var ci = cp != null ? cp.GetComponent<ItemDrop>() : null;
                if (ci != null) s_coinName = ci.m_itemData.m_shared.m_name;
            }
            return s_coinName != null && name == s_coinName;
        }

        /// <summary>Whether the counting-time credit applies to this read:
        /// only the player's own inventory, and only inside a crafting count
        /// or for coins.</summary>
        internal static bool BagCounts(Inventory inv, string name)
        {
            // Both conditions must hold: a crafting count or coins, and the local player's own
            // inventory.
            return (CraftScope > 0 || IsCoinName(name)) && IsLocalPlayerInventory(inv);
        }

        /// <summary>Coins stored in the bag.</summary>
        public static int BagCoins(Player p)
        {
            using (FefBagMarks.Mark _fs = FefBagMarks.Scope("FefBag.BagCoins"))
            {
                return BagCoinsCore(p);
            }
        }

        private static int BagCoinsCore(Player p)
        {
            if (p == null || p != Player.m_localPlayer || Bag == null) return 0;
            return Bag.Coins();
        }

        /// <summary>Remove up to amount coins stored in the bag; returns units actually spent.</summary>
        public static int SpendBagCoins(Player p, int amount)
        {
            if (p == null || p != Player.m_localPlayer || Bag == null || amount <= 0) return 0;
            // Called only to fill the coin-name cache. The argument doesn't matter.
            IsCoinName("Coins");
            if (s_coinName == null) return 0;
            int had = Bag.Coins();
            Bag.RemoveItem(s_coinName, Mathf.Min(amount, had), -1, false);
            // Reports what actually left the bag, which can be less than the amount asked for.
            return had - Bag.Coins();
        }

        /// <summary>
        /// Raw count of an inventory, bypassing any counting hook.
        /// </summary>
        internal static int RawCount(Inventory inv, string name, int quality = -1, bool matchWorldLevel = false)
        {
            int sum = 0;
            foreach (var item in inv.GetAllItems())
            {
                if (name != null && item.m_shared.m_name != name) continue;
                if (quality >= 0 && quality != item.m_quality) continue;
                // With matchWorldLevel, items below the current world level aren't counted. A
                // quality of -1 and a null name match anything.
                if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) continue;
                sum += item.m_stack;
            }
            return sum;
        }

        internal static int RawCount(BagBox bag, string name, int quality = -1, bool matchWorldLevel = false)
        {
            return bag != null ? bag.RawCount(name, quality, matchWorldLevel) : 0;
        }

        /// <summary>Move up to amount of a stored kind back into the inventory.</summary>
        internal static void PullToInventory(string name, int amount)
        {
            Player p = Player.m_localPlayer;
            BagBox box = Bag;
            if (p == null || box == null || amount <= 0) return;
            if (!box.SharedPrefabs.TryGetValue(name, out var ids)) return;
            foreach (int pi in ids.ToArray())
                foreach (KindKey k in box.S.Info[pi].Keys.ToList())
                {
                    if (amount <= 0) return;
                    // Each kind lowers the remaining amount by what really moved, and the loop
                    // stops at 0.
                    amount -= MoveKindToInventory(box, k, Math.Min((long)amount, box.S.CountOf(k)));
                }
        }

        // ------------------------------------------------------------------
        // Item
        // ------------------------------------------------------------------

        public static void RegisterItem()
        {
            try
            {
                // Registration runs at most once. A later call finds the prefab and returns.
                if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;

                var config = new ItemConfig
                {
                    Name = NameToken,
                    Description = "$fef_item_bagofholding_desc",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 2,
                    Amount = 1,
                };
                config.AddRequirement(new RequirementConfig("LeatherScraps", 10, 0, true));
                config.AddRequirement(new RequirementConfig("DeerHide", 6, 0, true));
                config.AddRequirement(new RequirementConfig("TrollHide", 2, 0, true));
                config.AddRequirement(new RequirementConfig("GreydwarfEye", 10, 0, true));

                Sprite icon = FairyEmbeddedIcons.GetSprite("icon_item_bagofholding");
                if (icon != null) config.Icons = new[] { icon };

                var item = new CustomItem(PrefabName, "LeatherScraps", config);
                var shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                // A max stack of 1 keeps each bag its own item.
                shared.m_maxStackSize = 1;
                shared.m_weight = 1f;
                shared.m_teleportable = true;
                shared.m_value = 0;
                FefGear.Apply(item, PrefabName);

                ItemManager.Instance.AddItem(item);
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
                {
                    ["fef_item_bagofholding"] = "Bag of Holding",
                    ["fef_item_bagofholding_desc"] =
                        "A small pouch that opens onto a much larger space. Use it to open your personal, "
                        + "bottomless chest: only you can reach inside, it has no slot limit, and anything stored "
                        + "in it can be used for building and crafting from anywhere. Its contents weigh nothing "
                        + "and stay with you on death. It hangs at your hip while you carry it.",
                });
                Jotunn.Logger.LogInfo("FairyBagOfHolding: registered \"FEF_BagOfHolding\".");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't register the item: " + e);
            }
        }

        public static bool IsBagItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == NameToken;
        }

        /// <summary>
        /// Decode the pre-2.0 item-blob format into ItemData (exposed for
        /// testing; the live path reads m_customData). Reports the declared
        /// count and how many items had a prefab that couldn't be resolved.
        /// </summary>
        public static List<ItemDrop.ItemData> ReadLegacy(string b64, out int declared, out int unresolved)
        {
            var result = new List<ItemDrop.ItemData>();
            declared = 0; unresolved = 0;
            var pkg = new ZPackage(b64);
            int size = pkg.Size();
            Version.Item ver = (Version.Item)pkg.ReadInt();
            // Below 108 the blob is a whole saved inventory. From 108 on, it is a ushort count
            // followed by item records until the end of the package.
            if ((int)ver < 108) // older: a whole saved inventory
            {
                // The grid is large enough to hold any saved inventory.
                var old = new Inventory(NameToken, null, 10, 2000);
                // Inventory.Load reads the version itself, so the package is rewound past the
                // version just peeked.
                pkg.SetPos(0);
                old.Load(pkg);
                result.AddRange(old.GetAllItems());
                declared = result.Count;
                return result;
            }
            declared = pkg.ReadUShort();
            int n = 0;
            while (pkg.GetPos() < size)
            {
                int at = pkg.GetPos();
                (int id, ItemDrop.ItemData it) r;
                try { r = ItemDrop.ItemData.Load(pkg, ver); }
                catch (Exception e)
                {
                    // Stop here and keep what decoded.
                    if (n >= declared) break;
                    Jotunn.Logger.LogWarning("FairyBagOfHolding: legacy item " + n
                        + " unreadable at " + at + ": " + e.Message);
                    break;
                }
                n++;
                // A prefab id of 0, or one ObjectDB doesn't know, counts as unresolved. That item
                // is skipped, and the skip keeps the backup alive.
                GameObject prefab = r.id != 0 && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(r.id) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { unresolved++; continue; }
                // Shared data and the drop prefab come from the live prefab. The flag is cleared
                // so a stored item never loads as equipped, and stacks are at least 1.
                r.it.m_shared = drop.m_itemData.m_shared;
                r.it.m_dropPrefab = prefab;
                r.it.m_equipped = false;
                if (r.it.m_stack < 1) r.it.m_stack = 1;
                result.Add(r.it);
            }
            return result;
        }

        internal static string BuildLegacyString(List<ItemDrop.ItemData> items, bool wrapCount)
        {
            var pkg = new ZPackage();
            pkg.Write(110);
            // With wrapCount the count is cast straight to ushort and wraps: 70000 items declare
            // 4464. Without it the count is clamped to 65535.
            pkg.Write((ushort)(wrapCount ? items.Count : Math.Min(items.Count, 65535)));
            foreach (var it in items) it.Save(pkg);
            return pkg.GetBase64();
        }
        // ---- Load-perf harness -------------------------------------------
        public static string PerfModel => "FefBagStore (counts per kind + compact records), gzip chunks fef_bag2";
        /// <summary>The bag perf operates on: the player's own bag, or a
        /// stand-in (PerfTarget).</summary>
        private static BagBox PerfBox => PerfTarget ?? Bag;
        public static void PerfClear()
        {
            var box = Bag;
            if (box == null) return;
            box.RemoveAll();
            // Removes every save key: the head, the chunks, the old single-string key and the
            // backup.
            if (s_owner?.m_customData != null)
                foreach (var k in s_owner.m_customData.Keys
                    .Where(k => k == SaveKey || k == OldKey || k == SaveKey2 || k.StartsWith(SaveKey2 + ":", StringComparison.Ordinal)).ToList())
                    s_owner.m_customData.Remove(k);
            // After the keys are cleared, nothing is on disk, so the next save removes no chunks.
            box.WrittenChunks = 0;
        }
        /// <summary>Stack/unit totals clamp to int; PerfUnits has the exact
        /// long.</summary>
        public static int PerfStacks() { var b = PerfBox; return b == null ? 0 : (int)Math.Min(int.MaxValue, b.S.StackSum); }
        public static long PerfUnits() { var b = PerfBox; return b == null ? 0 : b.S.Units; }
        public static bool PerfLoading => s_bag != null && s_bag.Loading;
        /// <summary>Pools for the perf fillers.</summary>
        public static void PerfPools(List<ItemDrop> stackables, List<ItemDrop> uniques)
        {
            if (ObjectDB.instance == null) return;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                var sh = d != null && d.m_itemData != null ? d.m_itemData.m_shared : null;
                if (sh == null || string.IsNullOrEmpty(sh.m_name) || sh.m_questItem
                    || sh.m_name == NameToken || sh.m_icons == null || sh.m_icons.Length == 0
                    || sh.m_icons[0] == null) continue;
                if (sh.m_maxStackSize > 1) { stackables.Add(d); continue; }
                switch (sh.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Shield:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Tool:
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                        uniques.Add(d); break;
                }
            }
        }
        internal static ItemDrop.ItemData PerfNewItem(ItemDrop d, int stack)
        {
            ItemDrop.ItemData it = d.m_itemData.Clone();
            it.m_dropPrefab = d.gameObject;
            it.m_worldLevel = (byte)Game.m_worldLevel;
            it.m_quality = 1;
            it.m_stack = stack;
            if (it.m_shared.m_useDurability) it.m_durability = it.m_shared.m_maxDurability;
            return it;
        }
        /// <summary>The perf harness may go far past the gameplay cap.</summary>
        public static int PerfMaxStacks => 1000000;
        /// <summary>Perf preserves what it filled up to (and past) the caps.</summary>
        public static bool PerfEnforce => true;
        public static int PerfFillStackables(List<ItemDrop> pool, int stacks, int seed)
        {
            BagBox box = PerfBox;
            if (box == null || pool.Count == 0) return 0;
            var rng = new System.Random(seed);
            var kinds = new Dictionary<ItemDrop, int>();
            for (int i = 0; i < stacks; i++)
            {
                var d = pool[rng.Next(pool.Count)];
                kinds.TryGetValue(d, out int cur); kinds[d] = cur + 1;
            }
            int units = 0;
            box.S.BeginBatch();
            try
            {
            foreach (var kv in kinds)
            {
                int maxStack = Mathf.Max(1, kv.Key.m_itemData.m_shared.m_maxStackSize);
                // Each drawn stack but the last is full, and the last is partial. Three draws of a
                // max-50 kind give 100 plus 1 to 50 units. The return counts draws, not units.
                long n = (long)(kv.Value - 1) * maxStack + rng.Next(1, maxStack + 1);
                int pi = box.S.PrefabIndex(kv.Key.gameObject.name);
                box.S.AddCount(new KindKey(pi, 1, Game.m_worldLevel, 0), n);
                units += kv.Value;
            }
            }
            finally
            {
                box.S.EndBatch();
            }
            return units;
        }
        public static int PerfFillUniques(List<ItemDrop> pool, int n, int seed)
        {
            BagBox box = PerfBox;
            if (box == null || pool.Count == 0) return 0;
            var rng = new System.Random(seed);
            var cd = new Dictionary<string, string>();
            box.S.BeginBatch();
            try
            {
            for (int i = 0; i < n; i++)
            {
                var d = pool[rng.Next(pool.Count)];
                var shared = d.m_itemData.m_shared;
                cd.Clear();
                // Each one carries custom data: round-trips through the blob.
                cd["fef_ench"] = "perf" + rng.Next(1000);
                box.S.AddRecord(new BagRec
                {
                    Prefab = box.S.PrefabIndex(d.gameObject.name),
                    Stack = 1,
                    Quality = (byte)(1 + rng.Next(Mathf.Max(1, shared.m_maxQuality))),
                    WorldLevel = (byte)Game.m_worldLevel,
                    Variant = 0,
                    Durability = shared.m_useDurability ? shared.m_maxDurability * (0.2f + 0.8f * (float)rng.NextDouble()) : 0f,
                    CrafterId = 1000 + rng.Next(50),
                    CrafterName = "Smith" + rng.Next(50),
                    Custom = BagBox.PackCustom(cd),
                });
            }
            }
            finally
            {
                box.S.EndBatch();
            }
            return n;
        }
        public static int PerfSaveNow()
        {
            // A perf target other than the bag reports no stored chars.
            BagBox box = PerfBox;
            FefBagPersist.FlushNow(box);
            // Only the player's own bag reports stored characters.
            return box != s_bag ? 0 : PerfStoredChars();
        }
        public static int PerfStoredChars()
        {
            int chars = 0;
            if (s_owner?.m_customData != null)
                foreach (var kv in s_owner.m_customData)
                    if (kv.Key == SaveKey2 || kv.Key.StartsWith(SaveKey2 + ":", StringComparison.Ordinal))
                        chars += kv.Value.Length;
            return chars;
        }
        /// <summary>Decodes the current stored form.</summary>
        public static FefBagStore PerfDecodeStored()
        {
            var cd = s_owner?.m_customData;
            if (cd == null || !cd.TryGetValue(SaveKey2, out var b64)) return null;
            return FefBagStore.Decode(b64, i => cd.TryGetValue(SaveKey2 + ":" + i, out var c) ? c : null);
        }
        public static void PerfReload() => Load(Player.m_localPlayer);
        public static int PerfWindowRebuild(string search)
        {
            var gui = FairyBagOfHoldingGui.Ensure();
            // Returns -1 when the reflection handles didn't resolve.
            if (gui == null || s_rebuild == null || Bag == null) return -1;
            s_searchField?.SetValue(gui, search ?? "");
            s_rebuild.Invoke(gui, new object[] { Bag });
            return gui.PerfRowCount;
        }
        /// <summary>Same rows as the window.</summary>
        public static List<string[]> PerfWindowRows()
        {
            var gui = FairyBagOfHoldingGui.Ensure();
            var rows = new List<string[]>();
            if (gui == null || Bag == null) return rows;
            var info = Bag.S.Info;
            for (int i = 0; i < gui.PerfRowCount; i++)
            {
                gui.PerfRow(i, out int pi, out byte kind, out long stack);
                BagPrefabInfo pfx = info[pi];
                rows.Add(new string[] { pfx.Category.ToString(), pfx.Lower,
                    (pfx.Units + pfx.UniqueUnits).ToString(), kind.ToString(), stack.ToString(),
                    Bag.S.Names[pi] });
            }
            return rows;
        }
        public static void PerfExpandAll()
        {
            if (Bag == null) return;
            foreach (var pfx in Bag.S.Info) pfx.Expanded = true;
            Bag.S.NotifyChanged();
        }
        /// <summary>The recipe requirement count path: the first N recipes'
        /// resource amounts against the local inventory, inside a crafting
        /// count scope.</summary>
        public static int PerfCraftMenuCounts(int recipes)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return 0;
            Inventory inv = p.GetInventory();
            int calls = 0;
            // The scope makes BagCounts apply to these reads. The finally block lowers it even if
            // a count throws.
            CraftScope++;
            try
            {
                foreach (Recipe r in ObjectDB.instance.m_recipes.Take(recipes))
                {
                    if (r == null || r.m_resources == null) continue;
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        if (req?.m_resItem == null) continue;
                        inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
                        calls++;
                    }
                }
            }
            finally { CraftScope--; }
            return calls;
        }
        /// <summary>Coin count on the player's own inventory; -1 when the
        /// prefab can't resolve.</summary>
        public static int PerfCoinCheck()
        {
            Player p = Player.m_localPlayer;
            var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            // Returns -1 when there is no player or the coins prefab isn't found.
            if (p == null || coins == null) return -1;
            return p.GetInventory().CountItems(
                coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }
        /// <summary>A sample item of the first stored kind.</summary>
        public static ItemDrop.ItemData PerfSample(bool unique)
        {
            BagBox box = PerfBox;
            if (box == null) return null;
            if (unique)
                return box.S.Recs.Count > 0 ? box.RecordItem(box.S.Recs[0].Id) : null;
            foreach (var kv in box.S.Counts) return box.Sample(kv.Key);
            return null;
        }
        /// <summary>Blocking save of the player's bag, as at container close.</summary>
        public static void PerfPlayerSaveFlush() { FlushNow(); }
        /// <summary>Starts the async full repack now, on the perf target, and
        /// returns whether it launched.</summary>
        public static bool PerfStartAsyncSave()
        {
            return FefBagPersist.TryStartSave(PerfBox, true);
        }
        /// <summary>
        /// Blocks for at most 60000 ms.
        /// </summary>
        public static void PerfWaitAsyncSave() { PerfBox.Idle.WaitOne(60000); }
        public static void PerfFinishAsyncSave() { FefBagPersist.Drain(); }
        /// <summary>Forces the next save onto the full-repack path.</summary>
        public static void PerfMarkAllDirty() { PerfBox.S.MarkAllDirty(); }

        /// <summary>
        /// Reflection handles for the window rebuild the perf harness drives.
        /// </summary>
        private static readonly MethodInfo s_rebuild = typeof(FairyBagOfHoldingGui).GetMethod("RebuildList", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo s_searchField = typeof(FairyBagOfHoldingGui).GetField("_search", BindingFlags.Instance | BindingFlags.NonPublic);

    }
}
