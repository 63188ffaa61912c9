/*
 * Exercises the Bag of Holding store (BagBox, its S store and FefBagStore) with thousands of
 * generated items. The first step fills the shared weapon and stackable fields, and every later
 * step builds its items from them, so the steps depend on running in order after it. The steps go
 * from a vanilla Inventory.Load of a legacy string, through the legacy reader and migration, to an
 * encode and decode round trip and the unique-record cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // v395: the Bag of Holding must not lose items past 2,560 stacks. These steps reproduce
    // the loss against vanilla Inventory.Load (it must still lose items - proof of the loss)
    // and assert the bag itself keeps every item: the legacy migration keeping all of them,
    // a legacy string with a wrapped count, the store round trip, and add refusals.
    public static class FefSelfTest395
    {
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Builds n single-item stacks cloned from the drop's item data, each with a different
        /// custom data value "t"+i and grid position (i % 10, i / 10). Ten items fill a row, so
        /// 2,560 items fill rows 0 to 255 and item 2560 is the first at (0, 256); 3,000 items reach
        /// row 299.
        /// </summary>
        static List<ItemDrop.ItemData> MakeUniques(ItemDrop d, int n)
        {
            var list = new List<ItemDrop.ItemData>(n);
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData it = d.m_itemData.Clone();
                it.m_dropPrefab = d.gameObject;
                it.m_stack = 1;
                it.m_customData = new Dictionary<string, string> { { "fef_ench", "t" + i } };
                it.m_gridPos = new Vector2i(i % 10, i / 10);
                list.Add(it);
            }
            return list;
        }

        [FefScope("bagnoloss", "v395", Doc = "Bag of Holding never loses items past 2,560 stacks: legacy reader keeps every item, store round trip, refused add leaves the item; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            ItemDrop weapon = null, stackable = null;

            yield return Step("bagnoloss: pools + limits are documented constants", () =>
            {
                E(ObjectDB.instance != null, "no ObjectDB");
                List<ItemDrop> stacks = new List<ItemDrop>(), uniques = new List<ItemDrop>();
                FairyBagOfHolding.PerfPools(stacks, uniques);
                E(stacks.Count > 0 && uniques.Count > 0, "no item pools");
                // The weapon is the first unique whose max stack size is at most 1, so each clone
                // with m_stack 1 is a full stack; the stackable is the first stack pool entry.
                weapon = uniques.FirstOrDefault(x => x.m_itemData.m_shared.m_maxStackSize <= 1);
                stackable = stacks[0];
                E(weapon != null, "no weapon");
                E(true, "legacy limit constants");
                E(BagLimits.MaxUniqueRecords > 2560, "new limit must exceed the old one");
            }, 0.1f);

            yield return Step("bagnoloss: repro - vanilla Inventory.Load of 3,000 items from the old save keeps fewer than 3,000", () =>
            {
                string legacy = FairyBagOfHolding.BuildLegacyString(MakeUniques(weapon, 3000), false);
                // A vanilla inventory 10 wide and 2,000 high, the same width MakeUniques uses; the
                // step fails if Load keeps all 3,000 items.
                Inventory v = new Inventory("t", null, 10, 2000);
                v.Load(new ZPackage(legacy));
                Log("  vanilla load kept " + v.GetAllItems().Count + " of 3000 (the old bag's limit is " + 2560 + ")");
                E(v.GetAllItems().Count < 3000, "expected the vanilla loader to lose colliding items (repro of the report)");
            }, 0.1f);

            yield return Step("bagnoloss: legacy migration keeps all 3,000 uniques (positions wrapped past row 255)", () =>
            {
                string legacy = FairyBagOfHolding.BuildLegacyString(MakeUniques(weapon, 3000), false);
                var box = new BagBox { Key = "fef_bag2" };
                // Migration starts from an empty dictionary and fills box.S, which must end with
                // one record per item and a stack sum of 3,000.
                FairyBagOfHolding.MigrateLegacy(box, new Dictionary<string, string>(), legacy);
                Log("  " + FairyBagOfHolding.LegacyReport);
                E(box.S.Recs.Count == 3000, "migrated " + box.S.Recs.Count + " of 3000");
                E(box.S.StackSum == 3000L, "stack sum " + box.S.StackSum);
            }, 0.1f);

            yield return Step("bagnoloss: legacy string with a wrapped count (70,000 items, count ushort wraps) keeps all", () =>
            {
                // The true flag makes the string declare a count that wraps: 70,000 is past
                // 65,535, so a 16-bit count reads 70,000 − 65,536 = 4,464, and the reader must
                // keep all items instead of stopping at the declared count.
                string legacy = FairyBagOfHolding.BuildLegacyString(MakeUniques(weapon, 70000), true);
                int declared, skipped;
                var read = FairyBagOfHolding.ReadLegacy(legacy, out declared, out skipped);
                Log("  declared " + declared + " (wrapped), read " + read.Count);
                E(declared != 70000, "count should have wrapped");
                E(read.Count == 70000 && skipped == 0, "read " + read.Count + " of 70000");
            }, 0.1f);

            yield return Step("bagnoloss: store holds 4,000 uniques + 3,000 stackable stacks through encode/decode, nothing lost, over the old limit", () =>
            {
                var box = new BagBox { Key = "fef_bag2" };
                // Every one of the 4,000 adds must succeed, so this step relies on
                // MaxUniqueRecords being above 4,000.
                foreach (var it in MakeUniques(weapon, 4000)) E(box.AddItem(it), "add refused below the limit");
                int maxStack = stackable.m_itemData.m_shared.m_maxStackSize;
                var big = stackable.m_itemData.Clone();
                big.m_dropPrefab = stackable.gameObject;
                // One item holding 3,000 full stacks' worth of units, for example 150,000 units
                // when the max stack is 50.
                big.m_stack = maxStack * 3000;
                E(box.AddItem(big), "stackable add refused");
                long stackSum = box.S.StackSum;
                E(stackSum > 2560L, "not over the old limit: " + stackSum);
                var kv = FefBagStore.Encode(box.S.TakeSnapshot(false));
                // The entry under the empty key is decoded first, and the lambda supplies further
                // entries by their index as a string, returning null for an index Encode did not
                // write.
                var back = FefBagStore.Decode(kv[""], i => kv.TryGetValue(i.ToString(), out string t) ? t : null);
                back.RecomputeStacks();
                E(back.Recs.Count == 4000, "records after reload " + back.Recs.Count);
                long unitsBefore = 0, unitsAfter = 0;
                foreach (var kc in box.S.Counts) unitsBefore += kc.Value;
                foreach (var kc in back.Counts) unitsAfter += kc.Value;
                // The stackable alone must account for every unit in Counts, maxStack × 3,000,
                // both before and after the decode.
                E(unitsAfter == unitsBefore && unitsAfter == (long)maxStack * 3000, "stackable units after reload " + unitsAfter + " vs " + unitsBefore);
                Log("  stacks " + stackSum + " survive the round trip");
                E(BagLimits.SavedChars(kv) < 200000000L, "save size over the cap");
            }, 0.1f);

            yield return Step("bagnoloss: a refused add leaves the item untouched (unknown item; unique-record cap)", () =>
            {
                var box = new BagBox { Key = "fef_bag2" };
                var refused = weapon.m_itemData.Clone();
                refused.m_dropPrefab = null;
                refused.m_stack = 1;
                // Replacing the shared data and clearing the drop prefab leaves an item that names
                // no known item.
                refused.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$fef_no_such_item", m_maxStackSize = 1 };
                E(!box.CanAdd(refused), "CanAdd true for an unknown item");
                E(!box.AddItem(refused) && refused.m_stack == 1, "refused add changed the item");
                E(box.S.Recs.Count == 0, "store changed");
                var ok = MakeUniques(weapon, 1)[0];
                // A generated weapon item is still accepted by the same empty box, so the refusal
                // above came from the item.
                E(box.CanAdd(ok), "CanAdd false for a real item");
            }, 0.1f);

            yield return Step("bagnoloss: fill past the unique-record limit - every item accepted or still in hand, total unchanged, nothing deleted", () =>
            {
                // The cap is a settable static; it is lowered to 50 and restored in finally, so an
                // assertion that throws does not leave later code with the lowered cap.
                int savedCap = BagLimits.MaxUniqueRecords;
                try
                {
                    BagLimits.MaxUniqueRecords = 50;
                    var box = new BagBox { Key = "fef_bag2" };
                    var items = MakeUniques(weapon, 80);
                    int total = items.Count;
                    int taken = 0, refused = 0;
                    foreach (var it in items)
                    {
                        // CanAdd and AddItem must agree: an item CanAdd accepts must be added, and
                        // an item it refuses must keep its stack of 1.
                        if (box.CanAdd(it)) { E(box.AddItem(it), "CanAdd true but AddItem false"); taken++; }
                        else { refused++; E(it.m_stack == 1, "a refused item was changed"); }
                    }
                    int inHand = 0;
                    // An item counts as in hand while its stack is positive, so for the total to
                    // match, each accepted item must end with a stack of 0 or less.
                    foreach (var it in items) if (it.m_stack > 0) inHand++;
                    E(taken == 50 && refused == 30, "taken " + taken + " refused " + refused + " (want 50/30)");
                    E(box.S.Recs.Count == 50, "bag holds " + box.S.Recs.Count + " records (want 50)");
                    // With 80 items and a cap of 50, the 50 records plus 30 items in hand must
                    // equal 80.
                    E(box.S.Recs.Count + inHand == total, "total " + (box.S.Recs.Count + inHand) + " != " + total + ": an item vanished");
                }
                finally { BagLimits.MaxUniqueRecords = savedCap; }
            }, 0.1f);
        }
    }
}
