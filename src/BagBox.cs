using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The bag. A facade over <see cref="FefBagStore"/> (the engine-free store), binding the native bag-hook API,
    /// the plugin identity (<see cref="Title"/>, <see cref="Key"/>) and the write throttle.
    /// <c>IsChest</c>+<c>CapStacks&gt;0</c>: a capped container.</summary>
    public sealed class BagBox
    {
        public BagBox()
        {
            S.Resolver = Resolve;                 // the store's resolve hook-up
            // Changed is copied to a local before the null check, so an unsubscribe in between
            // cannot make the call fail.
            S.Changed += () => { Action a = Changed; if (a != null) a(); };
            // The caches are keyed by kinds and record ids of the old contents, so they are
            // cleared whenever the store resets.
            S.Reset += () => { _samples.Clear(); _recSamples.Clear(); _recOf.Clear(); _all = null; SharedPrefabs.Clear(); };
        }

        /// <summary>The store — never mutate the collections behind it from outside (<see cref="FefBagStore"/>).</summary>
        public readonly FefBagStore S = new FefBagStore();
        /// <summary>Fired whenever the store reports a change.</summary>
        public event Action Changed;

        public string Title = "Bag of Holding";
        public string Key = "fef_bag2";
        public bool IsChest;
        public int CapStacks;
        /// <summary>shared-name → prefab indices (cleared on store reset).</summary>
        public readonly Dictionary<string, List<int>> SharedPrefabs = new Dictionary<string, List<int>>();
        public float MinInterval = 10f;
        internal float LastWrite = -999f;
        /// <summary>The map writer handed to the saver.</summary>
        public Func<BagBox, Dictionary<string, string>, int, bool> Write;
        /// <summary>Signalled while no save is running.</summary>
        internal System.Threading.ManualResetEvent Idle = new System.Threading.ManualResetEvent(true);
        internal int WrittenChunks;
        internal int InFlight;
        /// <summary>True while the box is loading — finished on first access.</summary>
        public bool Loading;
        public int ResolveCursor;
        internal Action OnReady;
        private readonly Dictionary<ItemDrop.ItemData, int> _recOf = new Dictionary<ItemDrop.ItemData, int>();

        /// <summary>Total stack count, clamped to int.</summary>
        public int NrOfItems()                                   // native-hook signature (int; the store's StackSum is long)
        {
            EnsureLoaded();
            // StackSum is a long, so it is clamped to fit the int hook signature.
            return (int)Math.Min(int.MaxValue, S.StackSum);
        }
        /// <summary>The store's running unit total as a long.</summary>
        public long Units()
        {
            EnsureLoaded();
            return S.Units;
        }

        private readonly Dictionary<KindKey, ItemDrop.ItemData> _samples = new Dictionary<KindKey, ItemDrop.ItemData>();
        private readonly Dictionary<int, ItemDrop.ItemData> _recSamples = new Dictionary<int, ItemDrop.ItemData>();
        private List<ItemDrop.ItemData> _all;
        private int _allVersion = -1;
        #region item helpers

        /// <summary>Stamps a prefab's info (Tag/MaxStack/Category/Display/Lower) from the game prefab, indexes SharedPrefabs,
        /// and flags Missing if the prefab is absent. Called by the store as it resolves, or forced via <see cref="ResolveAll"/>.</summary>
        private void Resolve(int p)
        {
            BagPrefabInfo inf = S.Info[p];
            ItemDrop drop = FefBagItems.DropOf(S.Names[p]);
            // Without ObjectDB, only a provisional name is stamped and Resolved stays false, so
            // the prefab can be resolved properly later.
            if (ObjectDB.instance == null)                       // provisional display, nothing cached as resolved
            {
                inf.Resolved = false;
                inf.Display = S.Names[p];
                inf.Lower = inf.Display.ToLowerInvariant();
                return;
            }
            // An absent prefab still gets usable values, but Tag stays unset, so Make returns null
            // for it and listings skip it.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                inf.Missing = true;
                inf.MaxStack = 1000000;
                inf.Category = FairyBagOfHolding.Cat.Other;
                inf.Display = S.Names[p];
                inf.Lower = inf.Display.ToLowerInvariant();
                inf.SharedName = "";
                return;
            }
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            inf.Tag = drop;
            // Kept at least 1, because StacksIfAdded divides by MaxStack and the GetAllItems split
            // loop would never end at 0.
            inf.MaxStack = Mathf.Max(1, sh.m_maxStackSize);
            inf.Category = FairyBagOfHolding.CategoryOfType(sh.m_itemType);
            inf.SharedName = sh.m_name;
            inf.Display = Localization.instance.Localize(sh.m_name);
            inf.Lower = inf.Display.ToLowerInvariant().TrimStart('[', '$', ' ');
            if (!SharedPrefabs.TryGetValue(sh.m_name, out List<int> byShared))
                SharedPrefabs[sh.m_name] = byShared = new List<int>();
            // Resolve can run again for the same prefab, so the index is only added once.
            if (!byShared.Contains(p)) byShared.Add(p);
        }

        /// <summary>Resolve every prefab now — for callers that need Tags/Displays complete before they read.</summary>
        public void ResolveAll()
        {
            for (int i = 0; i < S.Info.Count; i++) S.InfoOf(i);
            // Marks everything as resolved, so RawCount only forces another pass once new prefabs
            // have been added.
            ResolveCursor = S.Info.Count;
        }

        public void EnsureLoaded()
        {
            // A pending load is finished on the first access that needs the contents.
            if (Loading) FefBagPersist.FinishLoad(this);
        }

        /// <summary>true: stackable, no custom data, no crafter, full durability.</summary>
        public static bool IsPlain(ItemDrop.ItemData it)
        {
            // Durability within 0.01 of the maximum counts as full, so float rounding does not
            // turn a plain item into a record.
            return it.m_shared.m_maxStackSize > 1 && (it.m_customData == null || it.m_customData.Count == 0) && it.m_crafterID == 0
                   && (!it.m_shared.m_useDurability || it.m_durability >= it.m_shared.m_maxDurability - 0.01f);
        }

        public int PrefabOf(ItemDrop.ItemData it)
        {
            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : FefBagItems.PrefabNameByShared(it.m_shared.m_name);
            return string.IsNullOrEmpty(name) ? -1 : S.PrefabIndex(name);
        }

        /// <summary>Name → dict index, no alloc, no mutation.</summary>
        public bool TryKeyOf(ItemDrop.ItemData it, out KindKey k)
        {
            k = default(KindKey);
            string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : FefBagItems.PrefabNameByShared(it.m_shared.m_name);
            // Looks up NameIdx only, so an unknown name returns false.
            if (string.IsNullOrEmpty(name) || !S.NameIdx.TryGetValue(name, out int p)) return false;
            k = new KindKey(p, it.m_quality, it.m_worldLevel, it.m_variant);
            return true;
        }

        /// <summary>Custom map → string (key 0x1F value, pairs 0x1E) or null for an empty map.</summary>
        public static string PackCustom(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return null;
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> kv in d) sb.Append(kv.Key).Append('\u001F').Append(kv.Value).Append('\u001E');
            return sb.ToString();
        }

        public static Dictionary<string, string> UnpackCustom(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string pair in s.Split('\u001E'))
            {
                int c = pair.IndexOf('\u001F');
                if (c > 0) d[pair.Substring(0, c)] = pair.Substring(c + 1);
            }
            return d;
        }

        /// <summary>Cached sample per material cell.</summary>
        public ItemDrop.ItemData Sample(KindKey k)
        {
            // One sample with stack 1 per kind. It is kept until the store resets.
            if (!_samples.TryGetValue(k, out ItemDrop.ItemData sample))
                _samples[k] = sample = Make(k, 1);
            return sample;
        }

        /// <summary>The cached full-state sample of a record (rebuilt when the record's stack changed).</summary>
        public ItemDrop.ItemData RecordItem(int id)
        {
            if (_recSamples.TryGetValue(id, out ItemDrop.ItemData hit))
            {
                // A cached sample is reused only while its record still exists with the same
                // stack. Otherwise both the sample and its reverse entry are dropped, so the old
                // object stops counting as this bag's stub.
                if (S.TryGet(id, out BagRec cached) && hit.m_stack == cached.Stack) return hit;
                _recOf.Remove(hit);
                _recSamples.Remove(id);
            }
            if (!S.TryGet(id, out BagRec r)) return null;
            // Both maps are cleared together, so _recOf never keeps samples that _recSamples no
            // longer holds.
            if (_recSamples.Count > 600)                             // churn cap (records die, the cache outlives them)
            {
                foreach (ItemDrop.ItemData old in _recSamples.Values) _recOf.Remove(old);
                _recSamples.Clear();
            }
            ItemDrop.ItemData sample = Make(r);
            if (sample == null) return null;
            _recSamples[id] = sample;
            _recOf[sample] = id;
            return sample;
        }

        /// <summary>If <paramref name="it"/> is a record stub of THIS bag: its record index.</summary>
        public bool IsRecord(ItemDrop.ItemData it, out int id) { return _recOf.TryGetValue(it, out id); }

        /// <summary>Builds a full item from a material cell: prefab clone + quality/world/variant, default numbers.</summary>
        public ItemDrop.ItemData Make(KindKey k, int stack)
        {
            var tag = S.InfoOf(k.Prefab).Tag as ItemDrop;
            if (tag == null) return null;
            ItemDrop.ItemData it = tag.m_itemData.Clone();
            it.m_dropPrefab = tag.gameObject;
            it.m_stack = stack;
            it.m_quality = k.Quality;
            it.m_variant = k.Variant;
            it.m_worldLevel = k.WorldLevel;
            // Every built item starts with its own empty custom map and no crafter.
            it.m_customData = new Dictionary<string, string>();
            it.m_crafterID = 0;
            it.m_crafterName = "";
            if (it.m_shared.m_useDurability) it.m_durability = it.m_shared.m_maxDurability;
            return it;
        }

        /// <summary>Builds a full item from a record: prefab clone + all numbers/metadata.</summary>
        public ItemDrop.ItemData Make(BagRec r)
        {
            ItemDrop.ItemData it = Make(r.Key, r.Stack);
            if (it == null) return null;
            it.m_durability = r.Durability;
            it.m_crafterID = r.CrafterId;
            it.m_crafterName = r.CrafterName ?? "";
            it.m_customData = UnpackCustom(r.Custom);
            return it;
        }

        private BagRec ToRec(ItemDrop.ItemData it, int prefab, int stack)
        {
            return new BagRec
            {
                Prefab = prefab, Stack = stack, Quality = (byte)it.m_quality, WorldLevel = (byte)it.m_worldLevel,
                Variant = (short)it.m_variant, Durability = it.m_durability, CrafterId = it.m_crafterID,
                CrafterName = string.IsNullOrEmpty(it.m_crafterName) ? null : it.m_crafterName, Custom = PackCustom(it.m_customData)
            };
        }

        /// <summary>How many stacks a capped chest would gain if <paramref name="it"/> were added.</summary>
        public int StacksIfAdded(ItemDrop.ItemData it)
        {
            // A unique item always takes one stack of its own.
            if (!IsPlain(it)) return 1;
            int p = PrefabOf(it);
            // An item without a resolvable prefab adds no stacks.
            if (p < 0) return 0;                                  // no prefab
            var k = new KindKey(p, it.m_quality, it.m_worldLevel, it.m_variant);
            int max = S.InfoOf(p).MaxStack;
            long c = S.CountOf(k);
            // Ceiling division counts the stacks before and after adding. With max 50, 70 held and
            // 40 added: (70+40+49)/50 = 3 and (70+49)/50 = 2, so the chest gains 1 stack.
            return (int)((c + it.m_stack + max - 1) / max - (c + max - 1) / max);
        }

        /// <summary>Native hook shape: AddItem(prefab, amount).</summary>
        public bool AddItem(GameObject prefab, int amount)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || amount <= 0) return false;
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = amount;
            it.m_quality = 1;
            // The world level is stored as a byte.
            it.m_worldLevel = (byte)Game.m_worldLevel;
            if (it.m_shared.m_useDurability) it.m_durability = it.m_shared.m_maxDurability;
            return AddItem(it);
        }

        /// <summary>Native hook shape: CountItems(name) → units of that shared name (any quality).</summary>
        public int CountItems(string shared) { return RawCount(shared, -1, false); }

        /// <summary>Native hook shape: removes any quality/variant of the shared name.</summary>
        public bool RemoveItem(string shared, int amount) { return RemoveItem(shared, amount, -1, false); }

        /// <summary>Whether <paramref name="it"/> fits as-is: a plain item, or a unique one while there is record room.</summary>
        public bool CanAdd(ItemDrop.ItemData it)
        {
            if (it == null || it.m_stack <= 0) return false;
            EnsureLoaded();
            if (PrefabOf(it) < 0) return false;
            // Uses the same conditions as AddItem, so CanAdd true means AddItem will take the
            // item.
            return IsPlain(it) || S.Recs.Count < BagLimits.MaxUniqueRecords;
        }

        /// <summary>The native contract: fold the stack into the bag, return true only when it took ALL of it (m_stack=0). Plain → Counts, else a record.</summary>
        public bool AddItem(ItemDrop.ItemData it)
        {
            if (it == null || it.m_stack <= 0) return false;
            EnsureLoaded();
            int p;
            using (FefBagMarks.Scope("FefBag.Add.prefab")) p = PrefabOf(it);
            if (p < 0) return false;
            bool plain;
            using (FefBagMarks.Scope("FefBag.Add.plain")) plain = IsPlain(it);
            // The record cap is checked before anything changes, so a refused unique item leaves
            // the bag and the item untouched.
            if (!plain && S.Recs.Count >= BagLimits.MaxUniqueRecords) return false;
            if (plain)
            {
                var k = new KindKey(p, it.m_quality, it.m_worldLevel, it.m_variant);
                using (FefBagMarks.Scope("FefBag.Add.count")) S.AddCount(k, it.m_stack);
            }
            else
            {
                BagRec r;
                using (FefBagMarks.Scope("FefBag.Add.toRec")) r = ToRec(it, p, it.m_stack);
                using (FefBagMarks.Scope("FefBag.Add.record")) S.AddRecord(r);
            }
            // A stack of 0 tells the caller the whole stack was taken.
            it.m_stack = 0;
            return true;
        }

        /// <summary>The native contract: is THIS item part of this bag. Record stubs are matched by reference, plain items by value.</summary>
        public bool ContainsItem(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            // Stubs are matched by reference, and one whose record has since been removed no
            // longer counts as contained.
            if (_recOf.TryGetValue(it, out int id)) return S.TryGet(id, out BagRec r);
            // Only plain items live in Counts, so a unique item that is not a known stub is never
            // reported as contained.
            return IsPlain(it) && TryKeyOf(it, out KindKey k) && S.CountOf(k) > 0;
        }

        /// <summary>Bag quantity of <paramref name="it"/> by its precise state; 0 when it is no part of this bag.</summary>
        public int StackOf(ItemDrop.ItemData it)
        {
            if (it == null) return 0;
            if (_recOf.TryGetValue(it, out int id)) return S.TryGet(id, out BagRec r) ? r.Stack : 0;
            return IsPlain(it) && TryKeyOf(it, out KindKey k) ? (int)Math.Min(int.MaxValue, S.CountOf(k)) : 0;
        }

        /// <summary>Removes (amount &lt; 1 = the whole stack) and returns what actually left. A record stub removes from its record.</summary>
        public int RemoveItem(ItemDrop.ItemData it, int amount = -1)
        {
            if (it == null) return 0;
            if (_recOf.TryGetValue(it, out int id))
            {
                if (!S.TryGet(id, out BagRec r)) return 0;
                // An amount below 1, or at least the record's stack, takes the whole record.
                // Removing the record also drops the stub's reverse entry.
                int n = amount < 1 || amount >= r.Stack ? r.Stack : amount;
                if (n >= r.Stack) { S.RemoveRecord(id); _recOf.Remove(it); }
                else S.SetRecordStack(id, r.Stack - n);
                return n;
            }
            if (IsPlain(it) && TryKeyOf(it, out KindKey k))
            {
                int n = amount < 1 ? it.m_stack : amount;
                // AddCount's signed result is negated to report how many units actually left.
                return (int)-S.AddCount(k, -n);
            }
            return 0;
        }

        /// <summary>Empties the bag and marks everything for writing.</summary>
        public void RemoveAll()
        {
            // Cleared first, so no later EnsureLoaded runs FinishLoad over the emptied store.
            Loading = false;
            S.CopyFrom(new FefBagStore());
            SharedPrefabs.Clear();
            ResolveCursor = 0;
            _recOf.Clear();
            _all = null;
            S.StackSum = 0;
            // Everything is marked dirty so the next save writes the emptiness too.
            S.MarkAllDirty();
            S.NotifyChanged();
        }

        /// <summary>All items as game stacks, cached until the store's version changes.</summary>
        public List<ItemDrop.ItemData> GetAllItems()
        {
            EnsureLoaded();
            if (_all != null && _allVersion == S.Version) return _all;
            // Stubs from earlier listings pile up here. Past 50000 they are all forgotten, and
            // older stubs then no longer resolve to records.
            if (_recOf.Count > 50000) _recOf.Clear();
            var list = new List<ItemDrop.ItemData>();
            // Sorted so the list order does not depend on dictionary enumeration order.
            foreach (KeyValuePair<KindKey, long> kv in S.Counts.OrderBy(c => c.Key.Prefab).ThenBy(c => c.Key.Quality))
            {
                long c = kv.Value;
                int maxStackOf = S.InfoOf(kv.Key.Prefab).MaxStack;
                // Counts are split into game-sized stacks. For example, 250 units with MaxStack
                // 100 give 100, 100 and 50.
                while (c > 0)
                {
                    int stack = (int)Math.Min(c, maxStackOf);
                    ItemDrop.ItemData sample = Make(kv.Key, stack);
                    // Without a prefab every chunk would fail, so the rest of this kind is
                    // skipped.
                    if (sample == null) break;
                    list.Add(sample);
                    c -= stack;
                }
            }
            foreach (BagRec r in S.Recs)
            {
                ItemDrop.ItemData sample = Make(r);
                if (sample == null) continue;             // missing prefab
                _recOf[sample] = r.Id;                      // RemoveItem(stub) resolves to the record
                list.Add(sample);
            }
            _all = list;
            _allVersion = S.Version;
            return list;
        }

        /// <summary>Units of the shared name (all units when no name is given), filtered by quality (-1 = any) and optionally the world level.</summary>
        public int RawCount(string shared, int quality, bool matchWorldLevel)
        {
            if (Loading) EnsureLoaded();
            // An empty name means every unit in the bag, clamped to int.
            if (string.IsNullOrEmpty(shared)) return S.Units > int.MaxValue ? int.MaxValue : (int)S.Units;
            if (!SharedPrefabs.TryGetValue(shared, out List<int> prefabs))
            {
                // An unknown shared name may belong to a prefab not yet resolved. Resolve
                // everything once, then look it up again before answering 0.
                if (S.Info.Count > ResolveCursor) { ResolveAll(); if (!SharedPrefabs.TryGetValue(shared, out prefabs)) return 0; }
                else return 0;
            }
            long c = S.CountByPrefabs(prefabs, quality, matchWorldLevel, Game.m_worldLevel);
            return c > int.MaxValue ? int.MaxValue : (int)c;
        }

        /// <summary>Removes units of the shared name (quality -1 = any), plain material cells first, then records. True when all of it was removed.</summary>
        public bool RemoveItem(string shared, int amount, int quality, bool worldLevelBased)
        {
            if (Loading) EnsureLoaded();
            // Removing nothing always succeeds.
            if (amount <= 0) return true;
            if (!SharedPrefabs.TryGetValue(shared, out List<int> prefabs)) return false;
            int left = amount;
            // The batch groups all changes of one removal. It is ended in finally even when a step
            // throws.
            S.BeginBatch();
            try
            {
                // Copies are iterated because the loop changes the store these collections come
                // from.
                foreach (int p in prefabs.ToArray())
                {
                    foreach (KindKey k in S.Info[p].Keys.ToArray())                // materials
                    {
                        if (left <= 0) break;
                        if (quality >= 0 && k.Quality != quality) continue;
                        // With worldLevelBased, kinds below the current world level are left
                        // alone.
                        if (worldLevelBased && k.WorldLevel < Game.m_worldLevel) continue;
                        long have = S.CountOf(k);
                        if (have <= 0) continue;
                        // Never asks for more than the cell holds or than is still owed.
                        left -= (int)-S.AddCount(k, -Math.Min(have, left));
                    }
                    List<int> ids = S.Info[p].Ids;                             // records
                    // Walks backward, so indices stay valid if removing a record shrinks the list.
                    for (int i = ids.Count - 1; i >= 0 && left > 0; i--)
                    {
                        if (!S.TryGet(ids[i], out BagRec r)) continue;
                        if (quality >= 0 && r.Quality != quality) continue;
                        if (worldLevelBased && r.WorldLevel < Game.m_worldLevel) continue;
                        int n = Math.Min(r.Stack, left);
                        if (n >= r.Stack) S.RemoveRecord(r.Id);
                        else S.SetRecordStack(r.Id, r.Stack - n);
                        left -= n;
                    }
                }
            }
            finally
            {
                S.EndBatch();
            }
            // Partial removals are not rolled back. False means some units were removed, but not
            // all.
            return left <= 0;
        }

        /// <summary>Amount of Coins in this bag (0 when none).</summary>
        public int Coins()
        {
            if (Loading) EnsureLoaded();
            // Both plain units and units held in records are counted.
            return S.NameIdx.TryGetValue("Coins", out int p) ? (int)Math.Min(int.MaxValue, S.Info[p].Units + S.Info[p].UniqueUnits) : 0;
        }

        #endregion
    }

    public static class FefBagItems
    {
        public static ItemDrop DropOf(string prefab)
        {
            if (ObjectDB.instance == null) return null;
            GameObject o = ObjectDB.instance.GetItemPrefab(prefab);
            return o != null ? o.GetComponent<ItemDrop>() : null;
        }

        // Prefab names by shared name, built from ObjectDB.m_items; an empty index is rebuilt on the next call.
        private static Dictionary<string, string> s_prefabByShared;
        /// <summary>The first item prefab name carrying that shared name, or null.</summary>
        public static string PrefabNameByShared(string shared)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(shared)) return null;
            // An empty index is rebuilt, so a lookup made before ObjectDB is filled does not stay
            // empty.
            if (s_prefabByShared == null || s_prefabByShared.Count == 0)       // never cache the emptiness
            {
                s_prefabByShared = new Dictionary<string, string>();
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData sh = d != null && d.m_itemData != null ? d.m_itemData.m_shared : null;
                    // When several prefabs share a name, the first one in m_items wins.
                    if (sh != null && !string.IsNullOrEmpty(sh.m_name) && !s_prefabByShared.ContainsKey(sh.m_name))
                        s_prefabByShared[sh.m_name] = go.name;
                }
            }
            return s_prefabByShared.TryGetValue(shared, out string n) ? n : null;
        }
    }
}
