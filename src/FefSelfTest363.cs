/*
 * Runs a Bag of Holding benchmark as a coroutine of ordered steps and writes a report of timed
 * rows, value rows, skipped rows and correctness notes. It resets the report, reads the filter,
 * checks the character and builds the item pools. It then takes a vanilla crafting reference, runs
 * correctness checks on an empty bag and then on a filled one, and for each shape and size times
 * fill, save, load, memory, single moves, bulk moves and window builds. Companion chest rows
 * follow, then the report is written. Locals and the Ctx object carry values between steps, while
 * the static s_warmed and s_cold keep their state across runs in the same session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest363
    {
        /// <summary>
        /// Set the first time a single-move step runs and never reset, so the untimed warm-up
        /// deposit and withdrawal happen once per session, not once per run.
        /// </summary>
        private static bool s_warmed;
        /// <summary>
        /// Target for every single-item move row: deposit one, withdraw one, WithdrawKind and the
        /// chest deposit through the window.
        /// </summary>
        private const double SingleMoveTarget = 0.7; // ms
        /// <summary>
        /// Used only as the target for saving a whole chest to its ZDO.
        /// </summary>
        private const double ZdoAccepted = 3; // ms, main thread
        // Shapes (and the chest) whose first call in the session has already been measured as a cold row.
        private static readonly HashSet<string> s_cold = new HashSet<string>();
        /// <summary>
        /// Holds the state of one shape and size pair across its steps. Unique selects the pool,
        /// DepositMs and Slow decide whether the bulk step runs, and Last is the deposit row handed
        /// to FrameProbe.
        /// </summary>
        private sealed class Ctx
        {
            public string Shape;
            public bool Unique;
            public int Size;
            public List<ItemDrop> Pool;
            public bool Slow;
            public double DepositMs;
            public FefBagPerf.Row Last;
        }

        /// <summary>
        /// Throws a plain Exception whose message is what when the check fails; every precondition
        /// in the steps below goes through it.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("bagperf", "v363", new string[] { }, Doc = "Bag of Holding performance: 1k/10k/20k/100k stacks, stackables and uniques, every bag operation timed; report in BepInEx/fef-perf-bag.txt")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Rows, notes and marks are static, so they are cleared first to keep rows from an
            // earlier run out of this report.
            FefBagPerf.Rows.Clear();
            FefBagPerf.Notes.Clear();
            FefBagMarks.Reset();

            // Default run: every size below for both shapes, unless the filter replaces them.
            var sizes = new List<int> { 1000, 10000, 20000, 100000 };
            var shapes = new List<string> { "stackables", "uniques" };
            if (!string.IsNullOrEmpty(filter))
            {
                // Tokens are split on comma, space or semicolon. For example,
                // "sizes=1000+20000;shape=uniques" runs 1000 and 20000 uniques only. Size values
                // that are not numbers or are not positive are dropped, and if all are dropped no
                // per-size or chest steps run.
                foreach (var tok in filter.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (tok.StartsWith("sizes="))
                    {
                        sizes = tok.Substring(6).Split(new[] { '+', '/', ':' })
                            .Select(x => { int v; return int.TryParse(x, out v) ? v : 0; })
                            .Where(v => v > 0).ToList();
                    }
                    else if (tok.StartsWith("shape="))
                    {
                        // Substring(6) skips the six characters of "shape=" (and "sizes=" above).
                        // Any name other than "uniques" runs with the stackable pool, because
                        // Unique compares against that one word.
                        shapes = new List<string> { tok.Substring(6) };
                    }
                }
            }
            // Filled by PerfPools in the first step; every later step lambda reads these same two
            // lists.
            var stack = new List<ItemDrop>();
            var uniq = new List<ItemDrop>();
            yield return Step("bagperf: the test character, the item pools", () =>
            {
                // The bag gets filled and emptied, so the run only goes ahead on a test character
                // or on a profile named HelperAlt.
                E(FefTestInventory.IsTestCharacter() || (Game.instance != null && Game.instance.GetPlayerProfile() != null
                    && Game.instance.GetPlayerProfile().GetName() == "HelperAlt"), "not a test character - the scope fills and empties the bag");
                E(FairyBagOfHolding.Bag != null, "no bag");
                FairyBagOfHolding.PerfPools(stack, uniq);
                Log("  warm-up: " + (FefBagWarm.Disabled() ? "OFF (cold run, fef-bag-nowarm.txt)"
                    : FefBagWarm.Done ? "done, " + FefBagWarm.Prepared + " methods in " + FefBagWarm.Ms.ToString("0") + " ms, " + FefBagWarm.Failed + " failed" : "still running"));
                Log("  pools: " + stack.Count + " stackable kinds, " + uniq.Count + " unique kinds; model: " + FairyBagOfHolding.PerfModel + "; alloc: " + FefBagPerf.AllocSource);
                // Each pool needs at least 21 kinds. The bulk step takes up to 24 stackables, so
                // with 21 to 23 kinds it fills fewer stacks, and its row label reports the real
                // count.
                E(stack.Count > 20 && uniq.Count > 20, "item pools too small");
                // Starts with an empty inventory and an empty bag, so no earlier contents end up
                // in the measurements.
                player.GetInventory().RemoveAll();
                FairyBagOfHolding.PerfClear();
            }, 0.2f);

            // The vanilla reference: building the crafting list with an EMPTY bag, so every
            // crafting-menu row below can carry its delta.
            FefBagPerf.Row vanillaCraft = null;
            yield return Step("bagperf: reference - the crafting menu counts with an empty bag", () =>
            {
                // The untimed call with 20 recipes runs the code once before the 120-recipe call
                // is measured. Target -1 marks the reference row as info only.
                FairyBagOfHolding.PerfCraftMenuCounts(20);
                vanillaCraft = FefBagPerf.Measure("-", 0, "craft-menu counts (120 recipes), empty bag",
                    () => FairyBagOfHolding.PerfCraftMenuCounts(120), -1, "");
            }, 0.1f);

            // Each check returns a result string that is both logged and kept as a report note;
            // these checks run while the bag is still empty.
            var checks = new (string Name, Func<string> Run)[]
            {
                ("random operations match a model", () => FefBagCorrect.ModelMatch(stack, uniq)),
                ("save and reload are identical (3 chunks)", () => FefBagCorrect.SaveReload(stack, uniq)),
                ("the old fef_bag migrates", () => FefBagCorrect.Migration(stack, uniq)),
                ("a missing prefab is kept", () => FefBagCorrect.MissingPrefab()),
            };
            foreach (var ck in checks)
            {
                yield return Step("bagperf correct: " + ck.Name, () =>
                {
                    string result = ck.Run();
                    Log("  " + ck.Name + ": " + result);
                    FefBagPerf.Notes.Add(ck.Name + ": " + result);
                }, 0.05f);
            }

            // The next group of checks needs a populated bag, so it is filled here with stackables
            // and uniques.
            yield return Step("bagperf correct: fill the bag (3,000 stacks + 300 uniques)", () =>
            {
                FairyBagOfHolding.PerfClear();
                FairyBagOfHolding.PerfFillStackables(stack, 3000, 3);
                FairyBagOfHolding.PerfFillUniques(uniq, 300, 3);
            }, 0.05f);

            var core = new (string Name, Func<string> Run)[]
            {
                ("sort-mode parity", () => FefBagCorrect.SortParity()),
                ("crafting counts match a full count", () => FefBagCorrect.CraftCounts(200)),
                ("a save overlapping edits, then Player.Save", () => FefBagCorrect.ConcurrentSave(stack, uniq)),
            };
            foreach (var cc in core)
            {
                yield return Step("bagperf correct: " + cc.Name, () =>
                {
                    string result = cc.Run();
                    Log("  " + cc.Name + ": " + result);
                    FefBagPerf.Notes.Add(cc.Name + ": " + result);
                }, 0.05f);
            }
            // Emptied again so that every size below starts its fill from zero.
            FairyBagOfHolding.PerfClear();

            foreach (var shape in shapes)
            {
                foreach (var size in sizes)
                {
                    // Shape names other than "uniques" count as stackable here.
                    var probe = new Ctx { Shape = shape, Unique = shape == "uniques", Size = size };
                    probe.Pool = probe.Unique ? uniq : stack;
                    var tag = "bagperf " + shape + " " + size + ": ";
                    // Sizes above the model's capacity get a single Skip row covering all
                    // operations, and none of their steps run.
                    if (size > FairyBagOfHolding.PerfMaxStacks)
                    {
                        FefBagPerf.Skip(shape, size, "all", "the model holds at most " + FairyBagOfHolding.PerfMaxStacks + " stacks (doesn't fit)");
                        Log("  " + tag + "doesn't fit (max " + FairyBagOfHolding.PerfMaxStacks + ")");
                        continue;
                    }
                    // mem0 is taken before the fill and mem1 after the reload; their difference is
                    // the bag memory row.
                    long mem0 = 0, mem1 = 0;
                    bool loadOk = false;
                    yield return Step(tag + "fill, save, load", () =>
                    {
                        FairyBagOfHolding.PerfClear();
                        mem0 = FefBagPerf.Settled();
                        // The fill must report more than zero added, or the size is aborted before
                        // any timing.
                        E((probe.Unique ? FairyBagOfHolding.PerfFillUniques(probe.Pool, size, 7) : FairyBagOfHolding.PerfFillStackables(probe.Pool, size, 7)) > 0, "nothing was added");
                        int chars = 0;
                        // The save is timed in parts: the snapshot start on the main thread, then
                        // an untimed wait for the worker, then applying the strings. The snapshot
                        // target is 1.5 ms at 100,000 stacks and 1 ms below that.
                        FefBagPerf.Measure(shape, size, "save: snapshot (main-thread time)", () => FairyBagOfHolding.PerfStartAsyncSave(),
                            size >= 100000 ? 1.5 : 1, "the worker encodes and compresses");
                        FairyBagOfHolding.PerfWaitAsyncSave();
                        FefBagPerf.Measure(shape, size, "save: apply the strings (main-thread time)", () => FairyBagOfHolding.PerfFinishAsyncSave(), 1, "after the worker is done");
                        // Read only after the finish step, when the stored strings are in place.
                        chars = FairyBagOfHolding.PerfStoredChars();
                        // Marking every chunk dirty makes the following synchronous flush write
                        // all of them, which is the worst case named in its row.
                        FairyBagOfHolding.PerfMarkAllDirty();
                        FefBagPerf.Measure(shape, size, "save: synchronous flush of every chunk (Player.Save)", () => FairyBagOfHolding.PerfSaveNow(),
                            probe.Unique ? 150 : 20, "worst case, once per save");
                        // The label divides as integers, so 51,300 chars shows "50 KB". The limit
                        // is 3,145,728 chars for uniques and 51,200 for stackables.
                        FefBagPerf.Value(shape, size, "save size (chars of the stored string)", chars, (chars / 1024) + " KB", probe.Unique ? 3145728 : 51200);
                        // Only the start of the reload is timed; the loop below measures the rest.
                        FefBagPerf.Measure(shape, size, "load: start (main-thread time)", () => FairyBagOfHolding.PerfReload(), 5, "the decode runs on a worker");
                    }, 0.1f);

                    // The load finishes on a worker; wait for it frame by frame, at most 120 s.
                    var sw = Stopwatch.StartNew();
                    int frames = 0;
                    // Reset before polling, so the worst slice covers this load alone.
                    FefBagPersist.WorstMainMs = 0;
                    // Yields one frame per pass while the bag is loading and counts the frames. It
                    // gives up after 120 s, and the next step then fails on loadOk.
                    while (FairyBagOfHolding.PerfLoading && sw.Elapsed.TotalSeconds < 120)
                    {
                        yield return null;
                        frames++;
                    }
                    double worst = FefBagPersist.WorstMainMs;
                    FefBagPerf.Value(shape, size, "load: wall time until usable (ms)", (long)sw.Elapsed.TotalMilliseconds, frames + " frames", 1000);
                    // Stored times 100 as a whole number to keep two decimals. For example, 3.456
                    // ms becomes 345, and the limit of 500 means 5 ms.
                    FefBagPerf.Value(shape, size, "load: worst main-thread slice per frame (ms x100)", (long)(worst * 100), worst.ToString("0.00") + " ms", 500);
                    // Stays false when the loop stopped on the 120 s limit instead of on the load
                    // finishing.
                    loadOk = !FairyBagOfHolding.PerfLoading;

                    yield return Step(tag + "after the reload: memory", () =>
                    {
                        E(loadOk, "the bag never finished loading");
                        E(FairyBagOfHolding.PerfStacks() > 0, "the bag is empty after the reload");
                        mem1 = FefBagPerf.Settled();
                        // Memory limits are 45 MiB for uniques at 100,000 stacks or more, 40 MiB
                        // for smaller unique sizes, and 1 MiB for stackables.
                        FefBagPerf.Value(shape, size, "bag memory (bytes, after load minus before fill)", mem1 - mem0, ((mem1 - mem0) / 1048576.0).ToString("0.0") + " MB", probe.Unique ? (size >= 100000 ? 45L : 40L) * 1048576 : 1048576);
                        Log("  " + tag + FairyBagOfHolding.PerfStacks() + " stacks, " + FairyBagOfHolding.PerfUnits() + " units, memory " + ((mem1 - mem0) / 1048576.0).ToString("0.0") + " MB");
                    }, 0.05f);
                    // Gives one frame between steps, as after each step that follows.
                    yield return null;

                    yield return Step(tag + "one deposit and one withdrawal", () =>
                    {
                        var inv = player.GetInventory();
                        inv.RemoveAll();
                        // Every single-move measurement uses the first kind of the pool for this
                        // shape.
                        var go0 = probe.Pool[0].gameObject;
                        inv.AddItem(go0, 1);
                        // Before the first timed move of the session, one deposit and one
                        // withdrawal run untimed. The inventory is then reset to one item, so the
                        // timed deposit starts from the same state either way.
                        if (!s_warmed)
                        {
                            // The first call of the session JIT-compiles; run it once outside the measurement.
                            s_warmed = true;
                            inv.AddItem(go0, 1);
                            var again = inv.GetAllItems().LastOrDefault();
                            if (again != null) { FairyBagOfHolding.Deposit(again, 1); var wb = FairyBagOfHolding.PerfSample(probe.Unique); if (wb != null) FairyBagOfHolding.Withdraw(wb, 1); }
                            inv.RemoveAll(); inv.AddItem(go0, 1);
                        }
                        var item = inv.GetAllItems().First();
                        // Kept in probe.Last because FrameProbe reads it after this step has
                        // ended.
                        probe.Last = FefBagPerf.Measure(shape, size, "deposit one", () => FairyBagOfHolding.Deposit(item, 1), SingleMoveTarget, "vanilla Inventory.RemoveItem/AddItem");
                        probe.DepositMs = probe.Last.Ms;
                        // PerfSample can return null, and in that case the withdrawal row is left
                        // out.
                        var taken = FairyBagOfHolding.PerfSample(probe.Unique);
                        if (taken != null)
                            FefBagPerf.Measure(shape, size, "withdraw one", () => FairyBagOfHolding.Withdraw(taken, 1), SingleMoveTarget, "vanilla Inventory.RemoveItem/AddItem");
                        // A single deposit over 3,000 ms marks the size as slow, and the bulk step
                        // then writes only extrapolated Skip rows.
                        probe.Slow = probe.DepositMs > 3000;
                        if (probe.Slow)
                            Log("  " + tag + "one deposit took " + (probe.DepositMs / 1000.0).ToString("0.0") + " s - the bulk steps below are extrapolated, not run");
                    }, 0.1f);
                    yield return null;

                    FefBagPerf.FrameProbe(probe.Last);
                    yield return Step(tag + "Put in everything, WithdrawKind, Restock, trash", () =>
                    {
                        if (probe.Slow)
                        {
                            var ms = probe.DepositMs;
                            // The estimate is 24 times one deposit: a deposit of 4,000 ms gives
                            // "about 96 s".
                            FefBagPerf.Skip(shape, size, "put in everything (24 stacks)", "extrapolated from one deposit: about " + (24 * ms / 1000).ToString("0") + " s (every deposit repacks the whole bag)");
                            FefBagPerf.Skip(shape, size, "WithdrawKind / Restock / trash", "the same repack per call; not run");
                            return;
                        }
                        var inv = player.GetInventory();
                        // Fill 24 stacks, then move them all into the bag in one call.
                        inv.RemoveAll();
                        var filled2 = 0;
                        foreach (var it in stack.Take(24))
                        {
                            // Each stack gets up to 10 items but at least 1: a kind whose max
                            // stack is 50 gets 10, and one whose max is 1 or 0 gets 1.
                            inv.AddItem(it.gameObject, Mathf.Min(10, Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize)));
                            filled2++;
                        }
                        int moved = 0;
                        // The first call of a method in the session runs the JIT: measure it once as a cold row and refill.
                        if (s_cold.Add(shape))
                        {
                            FefBagPerf.Measure(shape, size, "put in everything, FIRST call of the session (cold)", () => FairyBagOfHolding.DepositAll(), -1, "info only");
                            // The cold DepositAll used up the 24 stacks, so the inventory is
                            // refilled before the cold WithdrawKind and Restock.
                            inv.RemoveAll(); filled2 = 0; foreach (var it in stack.Take(24)) { inv.AddItem(it.gameObject, Mathf.Min(10, Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize))); filled2++; }
                            var likeC = FairyBagOfHolding.PerfSample(probe.Unique);
                            if (likeC != null)
                            {
                                FefBagPerf.Measure(shape, size, "WithdrawKind, FIRST call of the session (cold)", () => FairyBagOfHolding.WithdrawKind(likeC, 1), -1, "info only");
                                // Restock is timed with this one kind marked favourite, and
                                // favourites are cleared afterwards so the timed run below starts
                                // the same way.
                                FairyBagOfHolding.ToggleFavorite(likeC);
                                FefBagPerf.Measure(shape, size, "Restock, FIRST call of the session (cold)", () => FairyBagOfHolding.Restock(), -1, "info only");
                                FairyBagOfHolding.ClearFavorites();
                            }
                            // Refilled once more so the timed DepositAll gets the same stacks as
                            // on a warm run.
                            inv.RemoveAll(); filled2 = 0; foreach (var it in stack.Take(24)) { inv.AddItem(it.gameObject, Mathf.Min(10, Mathf.Max(1, it.m_itemData.m_shared.m_maxStackSize))); filled2++; }
                        }
                        // moved is set inside the measured lambda and then put at the front of the
                        // row's note.
                        var batch = FefBagPerf.Measure(shape, size, "put in everything (" + filled2 + " stacks)", () => { moved = FairyBagOfHolding.DepositAll(); }, 3, "");
                        batch.Note = "moved " + moved + " items; " + batch.Note;
                        var like = FairyBagOfHolding.PerfSample(probe.Unique);
                        if (like != null)
                        {
                            // Withdraws up to 40 of one kind in one call, with the single-move
                            // target.
                            FefBagPerf.Measure(shape, size, "WithdrawKind", () => FairyBagOfHolding.WithdrawKind(like, 40), SingleMoveTarget, "vanilla Inventory.AddItem + Changed (it is one withdrawal)");
                            FairyBagOfHolding.ToggleFavorite(like);
                            FefBagPerf.Measure(shape, size, "Restock", () => { FairyBagOfHolding.Restock(); }, 0.5, "");
                            FairyBagOfHolding.ClearFavorites();
                            // Sampled again because the withdrawal and the restock have changed
                            // the bag.
                            var again = FairyBagOfHolding.PerfSample(probe.Unique);
                            if (again != null)
                                FefBagPerf.Measure(shape, size, "trash (DestroyKind)", () => FairyBagOfHolding.DestroyKind(again), 0.5, "");
                        }
                        inv.RemoveAll();
                    }, 0.1f);
                    yield return null;

                    yield return Step(tag + "window: open, search iron; crafting counts; coins", () =>
                    {
                        // Untimed calls to the filtered build and the coin check come first. Then
                        // the first unfiltered build is recorded as a cold info row, because it
                        // allocates the rows for the full list.
                        FairyBagOfHolding.PerfWindowRebuild("iron");
                        FairyBagOfHolding.PerfCoinCheck();
                        FefBagPerf.Measure(shape, size, "open the window, FIRST list of this size (cold: allocates the rows)", () => FairyBagOfHolding.PerfWindowRebuild(""), -1, "info only");
                        FefBagPerf.Measure(shape, size, "open the window (list build)", () => FairyBagOfHolding.PerfWindowRebuild(""), 2, "");
                        FefBagPerf.Measure(shape, size, "search \"iron\" (list build)", () => FairyBagOfHolding.PerfWindowRebuild("iron"), 2, "");
                        // Puts the list back to unfiltered after the "iron" search.
                        FairyBagOfHolding.PerfWindowRebuild("");
                        FefBagPerf.Skip(shape, size, "scroll top to bottom", "IMGUI draw cannot run in a selftest step; B2 draws only the rows on screen (probe: visible-range lookup, see the B2 rows)");
                        // The target is the empty-bag reference plus 0.2 ms, so 0.85 ms gives 1.05
                        // ms. If the reference was never set, the row becomes info only.
                        FefBagPerf.Measure(shape, size, "craft-menu counts (120 recipes), full bag", () => FairyBagOfHolding.PerfCraftMenuCounts(120), vanillaCraft != null ? vanillaCraft.Ms + 0.2 : -1, "vanilla (empty bag) " + (vanillaCraft != null ? vanillaCraft.Ms.ToString("0.00") : "?") + " ms");
                        FefBagPerf.Measure(shape, size, "coin check", () => FairyBagOfHolding.PerfCoinCheck(), 0.1, "");
                    }, 0.1f);
                    yield return null;
                }
            }

            // The companion chest - fill, save to the ZDO, deposit through the window.
            foreach (var size in sizes.Where(s => s <= 20000))
            {
                // Only sizes up to 20,000 are tried in the chest. Each one uses its own new ZDO,
                // which is destroyed again in the finally block.
                var tag = "bagperf chest " + size + ": ";
                ZDO zdo = null;
                yield return Step(tag + "companion chest: fill, save to the ZDO, deposit through the window", () =>
                {
                    // Created at the player's position with the stable hash of "FEF_Companion",
                    // and removed in the finally block even when a check throws.
                    zdo = ZDOMan.instance.CreateNewZDO(player.transform.position, "FEF_Companion".GetStableHashCode());
                    var store = FefCompanionChest.StoreOf(zdo.m_uid);
                    E(store != null, "no chest store from the ZDO");
                    // Pointed at the chest store while this step runs and reset to null in
                    // finally, so later steps don't fill the chest.
                    FairyBagOfHolding.PerfTarget = store;
                    try
                    {
                        FairyBagOfHolding.PerfFillStackables(stack, size, 11);
                        FefBagPerf.Measure("chest", size, "save to the ZDO (one change)", () => FefBagPersist.FlushNow(store), ZdoAccepted, "accepted: ZDO format (the whole chest is one string; a delta format is out of scope)");
                        // Measures the length of the string stored under ZHeader, with a limit of
                        // 4,194,304 chars.
                        FefBagPerf.Value("chest", size, "ZDO string length (chars)", zdo.GetString(FefCompanionChest.ZHeader, "").Length, "", 4194304L);
                        Inventory inv = player.GetInventory();
                        inv.RemoveAll();
                        inv.AddItem(stack[0].gameObject, 3);
                        ItemDrop.ItemData it = inv.GetAllItems().First();
                        FairyBagOfHolding.OpenStore(store, "bagperf chest");
                        // With at least 3 in the stack, one deposit runs before the timed one,
                        // either cold-measured on the session's first chest pass or untimed later.
                        // That still leaves items for the timed deposit: 3 become 2, then 1.
                        if (it.m_stack >= 3)
                        {
                            if (s_cold.Add("chest"))
                                FefBagPerf.Measure("chest", size, "deposit one through the window, FIRST call of the session (cold)", () => FairyBagOfHolding.Deposit(it, 1), -1, "info only");
                            else
                                FairyBagOfHolding.Deposit(it, 1);
                        }
                        // Reuses the same ItemData reference as the deposit before it.
                        FefBagPerf.Measure("chest", size, "deposit one through the window", () => FairyBagOfHolding.Deposit(it, 1), SingleMoveTarget, "vanilla Inventory.RemoveItem/AddItem");
                        FairyBagOfHolding.Close();
                        inv.RemoveAll();
                    }
                    finally { FairyBagOfHolding.PerfTarget = null; if (zdo != null) ZDOMan.instance.DestroyZDO(zdo); }
                }, 0.1f);
                yield return null;
            }

            // Runs only when the filter kept both the 20,000 size and the uniques shape.
            if (sizes.Contains(20000) && shapes.Contains("uniques"))
            {
                ZDO czdo = null;
                yield return Step("bagperf correct: Companion's Chest at 20,000 stacks - chunked save, read back as a second client", () =>
                {
                    czdo = ZDOMan.instance.CreateNewZDO(player.transform.position, "FEF_Companion".GetStableHashCode());
                    var store = FefCompanionChest.StoreOf(czdo.m_uid);
                    E(store != null, "no chest store from the ZDO");
                    FairyBagOfHolding.PerfTarget = store;
                    try
                    {
                        FairyBagOfHolding.PerfFillUniques(uniq, 20000, 21);
                        FefBagPerf.Measure("chest", 20000, "chunked save of 20,000 uniques", () => FefBagPersist.FlushNow(store), 50, "main-thread time");
                        // Checks the chunked chest data through the ZDO and returns a result
                        // string that is logged and kept as a note.
                        string result = FefBagCorrect.ChestChunks(czdo, store, 20000);
                        Log("  chest 20,000: " + result);
                        FefBagPerf.Notes.Add("chest 20,000: " + result);
                    }
                    finally { FairyBagOfHolding.PerfTarget = null; if (czdo != null) ZDOMan.instance.DestroyZDO(czdo); }
                }, 0.1f);
            }

            yield return Step("bagperf: clean up and write the report", () =>
            {
                player.GetInventory().RemoveAll();
                FairyBagOfHolding.PerfClear();
                string path = FefBagPerf.Write(FairyBagOfHolding.PerfModel);
                // A row counts as a miss when Pass is false. Only the first 80 are logged: value
                // rows print their value, and timed rows print milliseconds with the target.
                var miss = FefBagPerf.Rows.Where(r => !r.Pass).ToList();
                Log("  bagperf report: " + path + " (" + FefBagPerf.Rows.Count + " rows, " + miss.Count + " over target)");
                foreach (var r in miss.Take(80))
                    Log("    MISS " + r.Shape + " " + r.Size + " " + r.Op + ": "
                        + (r.Value >= 0 ? r.Value.ToString() : (r.Ms.ToString("0.00") + " ms (target " + r.Target.ToString("0.0") + ")"))
                        + (r.Note.Length > 0 ? " [" + r.Note + "]" : ""));
                // The report is already written before this check, so enforcement fails the step
                // only after the file exists.
                if (FairyBagOfHolding.PerfEnforce)
                    E(miss.Count == 0, miss.Count + " targets missed - see " + path);
            }, 0.1f);
        }
    }
}
