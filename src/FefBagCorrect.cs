using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Scripted tests. Operations are applied to the Bag store and, where
    /// a test keeps one, to a brute-force model of plain lists, and the
    /// two are compared afterwards. Both sides feed one canon so a
    /// difference names the exact record or count that moved.
    ///
    /// Raw counts are compared per name with quality -1, so a reversed
    /// index entry fails. The amount each RemoveItem returns is compared
    /// with the model.
    ///
    /// Each test is seeded; a failure throws with the detail.
    /// </summary>
    public static class FefBagCorrect
    {
        /// <summary>
        /// Every check in these tests goes through here, so the first failed condition ends the
        /// test with its message.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Byte-exact text form of a store's content: kinds as
        /// prefab|quality|worldlevel|variant|units and every record as
        /// prefab|quality|worldlevel|variant|stack|durability(R)|crafterId|
        /// crafterName|custom, sorted. Both sides of a comparison go
        /// through this one function.
        /// </summary>
        public static List<string> Canon(FefBagStore s)
        {
            var lines = new List<string>();
            // Zero counts are skipped, so a kind that dropped to zero and a kind never added
            // produce the same canon.
            foreach (var kv in s.Counts)
                if (kv.Value != 0)
                    lines.Add("C|" + s.Names[kv.Key.Prefab] + "|" + kv.Key.Quality + "|" +
                        kv.Key.WorldLevel + "|" + kv.Key.Variant + "|" + kv.Value);
           // Record ids are not part of a line, so a store and its reload may number records
           // differently and still match.
           foreach (var r in s.Recs)
                lines.Add("R|" + s.Names[r.Prefab] + "|" + r.Quality + "|" + r.WorldLevel + "|" + r.Variant + "|" +
                    r.Stack + "|" + r.Durability.ToString("R") + "|" + r.CrafterId + "|" + r.CrafterName + "|" +
                    r.Custom);
            // Ordinal sort makes the result independent of culture and of the order the store
            // holds things in.
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        /// <summary>
        /// Returns "" when the lists are equal, and callers test for exactly that. A length
        /// mismatch is reported before any line.
        /// </summary>
        private static string FirstDiff(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return "counts differ: " + a.Count + " vs " + b.Count;
            for (var i = 0; i < a.Count; i++)
                if (a[i] != b[i]) return "'" + a[i] + "' vs '" + b[i] + "'";
            return "";
        }

        /// <summary>
        /// A bag item with everything random about it: quality, durability,
        /// crafter. Used where the test needs records.
        /// </summary>
        private static ItemDrop.ItemData Unique(ItemDrop d, System.Random rng)
        {
            var it = FairyBagOfHolding.PerfNewItem(d, 1);
            it.m_crafterID = 1000 + rng.Next(40);
            it.m_crafterName = "Smith" + rng.Next(40);
            // Quality runs from 1 to maxQuality. A maxQuality of 0 or less still gives quality 1.
            it.m_quality = 1 + rng.Next(Mathf.Max(1, it.m_shared.m_maxQuality));
            if (it.m_shared.m_useDurability)
                it.m_durability = it.m_shared.m_maxDurability * (0.1f + 0.9f * (float)rng.NextDouble());
            return it;
        }

        /// <summary>
        /// Long random history against a brute-force model: per-(prefab,
        /// quality) counts and a record count per prefab. Every removal's
        /// returned amount is compared with the model; the mismatches are
        /// counted and checked at the end.
        /// </summary>
        public static string ModelMatch(List<ItemDrop> stack, List<ItemDrop> uniq)
        {
            var bag = new BagBox();
            var rng = new System.Random(4242);
            var model = new Dictionary<string, long>();          // name|quality -> units
            var recModel = new Dictionary<string, int>();        // name -> surviving records
            // Maps the prefab object name to the shared item name, because RawCount is queried by
            // the shared name.
            var recName = new Dictionary<string, string>();
            var recStack = new Dictionary<string, int>();
            var pool = stack.Take(40).ToList();
            var pool2 = uniq.Take(25).ToList();
            foreach (var d in pool.Concat(pool2))
            {
                recName[d.gameObject.name] = d.m_itemData.m_shared.m_name;
                // The floor of 1 keeps the ceiling division below from dividing by zero when an
                // item has a max stack size of 0.
                recStack[d.gameObject.name] = Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize);
            }
            var mismatches = 0;
            for (var step = 0; step < 5000; step++)
            {
                // The op ranges are 0-49 add (50%), 50-71 remove (22%), 72-89 record add (18%) and
                // 90-99 record removal (10%). The last one does nothing while the bag holds no
                // records.
                var op = rng.Next(100);
                if (op < 50)
                {
                    var d = pool[rng.Next(pool.Count)];
                    // Qualities 1..3 split one prefab into several kinds.
                    var q = 1 + rng.Next(3);
                    // Amounts go up to twice the max stack, so adds cross stack boundaries. For
                    // example, a max of 50 gives 1..100.
                    var stack2 = 1 + rng.Next(recStack[d.gameObject.name] * 2);
                    var it = FairyBagOfHolding.PerfNewItem(d, stack2);
                    it.m_quality = q;
                    E(bag.AddItem(it), "add refused");
                    var key = d.gameObject.name + "|" + q;
                    model.TryGetValue(key, out var m0);
                    model[key] = m0 + stack2;
                }
                else if (op < 72)
                {
                    var d = pool[rng.Next(pool.Count)];
                    var q = 1 + rng.Next(3);
                    var want = 1 + rng.Next(recStack[d.gameObject.name] * 2);
                    var probe = FairyBagOfHolding.PerfNewItem(d, want);
                    probe.m_quality = q;
                    var key = d.gameObject.name + "|" + q;
                    model.TryGetValue(key, out var have);
                    // A removal may ask for more than is held; the expected return is min(want,
                    // have). A mismatch is tallied instead of thrown so the run continues.
                    var got = bag.RemoveItem(probe, want);
                    if (got != Math.Min(want, have)) mismatches++;
                    // The model is updated with the expected amount, not with what the bag
                    // returned.
                    model[key] = have - Math.Min(want, have);
                }
                else if (op < 90)
                {
                    var d = pool2[rng.Next(pool2.Count)];
                    E(bag.AddItem(Unique(d, rng)), "unique add refused");
                    recModel.TryGetValue(d.gameObject.name, out var c0);
                    recModel[d.gameObject.name] = c0 + 1;
                }
                else if (bag.S.Recs.Count > 0)
                {
                    // The record is picked from the bag itself, because the model keeps only a
                    // count per prefab.
                    var r = bag.S.Recs[rng.Next(bag.S.Recs.Count)];
                    var name = bag.S.Names[r.Prefab];
                    var item = bag.RecordItem(r.Id);
                    E(item != null, "record item missing");
                    // For a record item, -1 must remove the whole record and return its stack.
                    var got = bag.RemoveItem(item, -1);
                    E(got == r.Stack, "record removal returned a wrong amount");
                    recModel[name] = recModel[name] - 1;
                }
            }
            E(mismatches == 0, mismatches + " removals returned a different amount than the model");
            // Each record counts as one unit because Unique always builds a stack of 1.
            var counted = model.Values.Sum() + recModel.Values.Sum();
            E(bag.Units() == counted, "units " + bag.Units() + " vs model " + counted);
            long modelStacks = recModel.Values.Sum();
            foreach (var kv in model)
                if (kv.Value > 0)
                    modelStacks += (kv.Value + recStack[kv.Key.Substring(0, kv.Key.IndexOf('|'))] - 1) /
                        recStack[kv.Key.Substring(0, kv.Key.IndexOf('|'))];
            E(bag.S.StackSum == modelStacks, "stacks " + bag.S.StackSum + " vs model " + modelStacks);
            foreach (var name in recName.Keys)
            {
                // The "|" suffix with an ordinal match keeps a prefab whose name is a prefix of
                // another from absorbing that one's counts.
                var part = model.Where(p => p.Key.StartsWith(name + "|", StringComparison.Ordinal))
                    .Sum(p => p.Value) + (recModel.TryGetValue(name, out var r) ? r : 0);
                // Quality -1 sums every quality of the name, so a wrongly filed index entry fails
                // here.
                E(bag.RawCount(recName[name], -1, false) == part,
                    name + ": RawCount " + bag.RawCount(recName[name], -1, false) + " vs model " + part);
            }
            return bag.S.Counts.Count + " kinds, " + bag.S.Recs.Count + " records, " + counted +
                " units after 5000 operations";
        }

        /// <summary>
        /// Round-trip through chunks and back, and the dirty bookkeeping
        /// around it: a full snapshot must equal the live store and leave
        /// it clean, and a few changes afterwards must rewrite between one
        /// and all three chunks.
        /// </summary>
        public static string SaveReload(List<ItemDrop> stack, List<ItemDrop> uniq)
        {
            var bag = new BagBox();
            var rng = new System.Random(77);
            bag.S.BeginBatch();
            for (var i = 0; i < 400; i++)
                bag.AddItem(FairyBagOfHolding.PerfNewItem(stack[rng.Next(stack.Count)], 1 + rng.Next(40)));
            for (var i = 0; i < 2500; i++)
                bag.AddItem(Unique(uniq[rng.Next(uniq.Count)], rng));
            bag.S.EndBatch();
            var full = bag.S.TakeSnapshot(true);
            var kv = FefBagStore.Encode(full);
            E(full.ChunkTotal == 3, "2500 records should be 3 chunks, got " + full.ChunkTotal);
            // The header sits under the key "" and the chunks under "0", "1", ...; a chunk that
            // isn't there is passed on as null.
            var reloaded = FefBagStore.Decode(kv[""], i => kv.TryGetValue(i.ToString(), out var v) ? v : null);
            var diff = FirstDiff(Canon(bag.S), Canon(reloaded));
            E(diff == "", "reloaded store differs: " + diff);
            // This is checked after Encode, so the clean flag comes from TakeSnapshot itself.
            E(!bag.S.Dirty, "the store is still dirty after a full snapshot");
            var last = bag.S.Recs[bag.S.Recs.Count - 1];
            bag.S.SetRecordStack(last.Id, 1);
            bag.RecordItem(bag.S.Recs[bag.S.Recs.Count - 1].Id);
            bag.RemoveItem(bag.RecordItem(bag.S.Recs[0].Id), -1);
            var inc = bag.S.TakeSnapshot(false);
            E(inc != null, "no snapshot after a change");
            // The empty key is the header, so only chunk keys are counted.
            var written = FefBagStore.Encode(inc).Keys.Count(k => k.Length > 0);
            // The exact number depends on where the changed records fall, so only the range 1..3
            // is fixed.
            E(written >= 1 && written <= 3, "unexpected chunk count written: " + written);
            return "3 chunks round-trip identical; a removal near the front rewrote " + written + " of 3 chunks";
        }

        /// <summary>
        /// The full migration step against an old-format string: many
        /// stacks and unique records, a count before the migration and a
        /// count after.
        /// </summary>
        public static string Migration(List<ItemDrop> stack, List<ItemDrop> uniq)
        {
            // A 10 x 2000 grid leaves room for all 72 adds.
            var inv = new Inventory("x", null, 10, 2000);
            var rng = new System.Random(5);
            var counts = new Dictionary<string, long>();
            for (var i = 0; i < 60; i++)
            {
                var d = stack[rng.Next(stack.Count)];
                // Each add stays within one max stack, from 1 to m_maxStackSize.
                var n = 1 + rng.Next(Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize));
                inv.AddItem(d.gameObject.name, n, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                counts.TryGetValue(d.m_itemData.m_shared.m_name, out var c0);
                counts[d.m_itemData.m_shared.m_name] = c0 + n;
            }
            for (var i = 0; i < 12; i++)
            {
                var d = uniq[rng.Next(uniq.Count)];
                var it = Unique(d, rng);
                it.m_gridPos = new Vector2i(-1, -1);
                inv.AddItem(it);
                counts.TryGetValue(d.m_itemData.m_shared.m_name, out var c0);
                counts[d.m_itemData.m_shared.m_name] = c0 + 1;
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            var old = pkg.GetBase64();
            // The total is taken from the inventory itself, while the per-name counts come from
            // the test's own tally.
            var before = inv.GetAllItems().Sum(i => (long)i.m_stack);

            var bag = new BagBox();
            // Migration must move the old string from fef_bag to fef_bag_old and leave the store
            // dirty.
            var fields = new Dictionary<string, string> { { "fef_bag", old } };
            FairyBagOfHolding.MigrateLegacy(bag, fields, old);
            E(bag.Units() == before, "migrated " + bag.Units() + " units, the old bag held " + before);
            foreach (var kv in counts)
                E(bag.RawCount(kv.Key, -1, false) == kv.Value,
                    kv.Key + ": " + bag.RawCount(kv.Key, -1, false) + " vs " + kv.Value);
            E(fields.ContainsKey("fef_bag_old") && !fields.ContainsKey("fef_bag"),
                "the old string wasn't kept as fef_bag_old");
            E(bag.S.Dirty, "the migrated store isn't marked for saving");
            return before + " units from " + inv.GetAllItems().Count + " old stacks, old string kept as fef_bag_old";
        }

        /// <summary>
        /// A prefab that no longer exists (a mod removed): its stacks and
        /// records must survive unchanged and the kind marked missing.
        /// </summary>
        public static string MissingPrefab()
        {
            var bag = new BagBox();
            // This name matches no prefab, so resolving must flag it as missing.
            var idx = bag.S.PrefabIndex("ZZ_RemovedModItem_Selftest");
            bag.S.AddCount(new KindKey(idx, 1, 0, 0), 37);
            bag.S.AddRecord(new BagRec { Prefab = idx, Stack = 1, Quality = 2, Durability = 5f, CrafterId = 9,
                CrafterName = "Gone", Custom = "" });
            bag.ResolveAll();
            E(bag.S.Info[idx].Missing, "the unknown prefab isn't marked missing");
            var kv = FefBagStore.Encode(bag.S.TakeSnapshot(true));
            var reloaded = FefBagStore.Decode(kv[""], i => kv.TryGetValue(i.ToString(), out var v) ? v : null);
            var d = FirstDiff(Canon(bag.S), Canon(reloaded));
            E(d == "", "the missing prefab changed through save/load: " + d);
            // The result is 37 counted units plus one record.
            E(reloaded.Counts.Values.Sum() == 37 && reloaded.Recs.Count == 1, "the missing kind lost units");
            return "37 + 1 units of an unknown prefab kept through save/load";
        }

        public static string SortParity()
        {
            // Three sort modes on the same content must list the same
            // rows, and each mode must come out in its own order.
            var orig = FairyBagOfHolding.CurrentSort;
            try
            {
                var sets = new List<List<string>>();
                foreach (var mode in new[] { FairyBagOfHolding.SortMode.Type, FairyBagOfHolding.SortMode.Name,
                             FairyBagOfHolding.SortMode.Amount })
                {
                    FairyBagOfHolding.SetSort(mode);
                    E(FairyBagOfHolding.PerfWindowRebuild("") > 0, "no rows in sort mode " + mode);
                    var rows = FairyBagOfHolding.PerfWindowRows();
                    if (mode == FairyBagOfHolding.SortMode.Name)
                        for (var i = 1; i < rows.Count; i++)
                            E(string.Compare(rows[i - 1][1], rows[i][1], StringComparison.CurrentCultureIgnoreCase) <= 0,
                                "Name sort out of order at row " + i + ": " + rows[i - 1][1] + " > " + rows[i][1]);
                    if (mode == FairyBagOfHolding.SortMode.Amount)
                        for (var i = 1; i < rows.Count; i++)
                            E(long.Parse(rows[i - 1][2]) >= long.Parse(rows[i][2]),
                                "Amount sort (by the kind total) out of order at row " + i);
                    // Columns 5, 3 and 4 identify a row. The ordinal sort removes each mode's
                    // order, so only membership is compared.
                    var set = rows.Select(r => r[5] + "|" + r[3] + "|" + r[4]).ToList();
                    set.Sort(StringComparer.Ordinal);
                    sets.Add(set);
                }
                E(FirstDiff(sets[0], sets[1]) == "" && FirstDiff(sets[1], sets[2]) == "",
                    "the sort modes show different rows: " + FirstDiff(sets[0], sets[1]) + " / " +
                    FirstDiff(sets[1], sets[2]));
                return sets[0].Count + " rows in each of the three sort modes";
            }
            finally
            {
                FairyBagOfHolding.SetSort(orig);
                // Rebuilds after the restore so the window shows the restored order.
                FairyBagOfHolding.PerfWindowRebuild("");
            }
        }

        /// <summary>
        /// Counts read off the name tally match a full walk of the live
        /// bag, for up to the given number of sample names.
        /// </summary>
        public static string CraftCounts(int samples)
        {
            // This reads the live bag and changes nothing.
            var bag = FairyBagOfHolding.Bag;
            var all = bag.GetAllItems();
            var full = new Dictionary<string, long>();
            foreach (var it in all)
            {
                full.TryGetValue(it.m_shared.m_name, out var c0);
                full[it.m_shared.m_name] = c0 + it.m_stack;
            }
            var checked_ = 0;
            foreach (var kv in full.Take(samples))
            {
                var idx = FairyBagOfHolding.RawCount(bag, kv.Key, -1, false);
                E(idx == kv.Value, kv.Key + ": index " + idx + " vs full count " + kv.Value);
                checked_++;
            }
            E(bag.Units() == full.Values.Sum(), "total units " + bag.Units() + " vs " + full.Values.Sum());
            return checked_ + " item names match a full count";
        }

        /// <summary>
        /// Edits land during a background save; after the player save is
        /// flushed the stored bag must equal the live store and the bag
        /// must be clean.
        /// </summary>
        public static string ConcurrentSave(List<ItemDrop> stack, List<ItemDrop> uniq)
        {
            // The live bag is used, and the items added here stay in it.
            var bag = FairyBagOfHolding.Bag;
            var rng = new System.Random(99);
            bag.AddItem(FairyBagOfHolding.PerfNewItem(stack[0], 5));
            // Everything added after this point lands while the save is in flight.
            E(FairyBagOfHolding.PerfStartAsyncSave(), "no save started");
            for (var i = 0; i < 200; i++)
                bag.AddItem(FairyBagOfHolding.PerfNewItem(stack[rng.Next(stack.Count)], 1 + rng.Next(20)));
            for (var i = 0; i < 30; i++)
                bag.AddItem(Unique(uniq[rng.Next(uniq.Count)], rng));
            FairyBagOfHolding.PerfPlayerSaveFlush();

            // This is null when nothing was stored.
            var s = FairyBagOfHolding.PerfDecodeStored();
            E(s != null, "nothing stored");
            var diff = FirstDiff(Canon(bag.S), Canon(s));
            E(diff == "", "stored bag differs from the live bag after save + Player.Save: " + diff);
            E(!bag.S.Dirty, "the bag is still dirty after the flush");
            return "stored bag == live bag (" + s.Recs.Count + " records, " + s.Counts.Count +
                " kinds) after an overlapping save";
        }

        public static string ChestChunks(ZDO zdo, BagBox store, int stacks)
        {
            // The flush comes first so the ZDO holds the store's current state.
            FefBagPersist.FlushNow(store);
            var header = zdo.GetString(FefCompanionChest.ZHeader, "");
            E(header.Length > 0, "no chest header on the ZDO");
            var chunks = 0;
            long bytes = 0;
            var kv = new Dictionary<string, string>();
            // Reading stops at the first empty chunk, so chunks after a gap are never read.
            for (var i = 0; ; i++)
            {
                var v = zdo.GetString(FefCompanionChest.ChunkHash(i), "");
                if (v.Length == 0) break;
                kv[i.ToString()] = v;
                chunks++;
                bytes += v.Length;
            }
            // A second client reading the same ZDO sees the same bag.
            var second = FefBagStore.Decode(header, i => kv.TryGetValue(i.ToString(), out var v) ? v : null);
            var diff = FirstDiff(Canon(store.S), Canon(second));
            E(diff == "", "a second client reads a different chest: " + diff);
            E(store.S.StackSum <= 20000L,
                "the chest holds " + store.S.StackSum + " stacks, over its cap of " + 20000);
            // The size counts string characters, and /1024 truncates. For example, 3000 characters
            // shows as 2 KB.
            return chunks + " chunks (" + (bytes / 1024) + " KB) for " + store.S.StackSum + " stacks read back identical";
        }
    }
}
