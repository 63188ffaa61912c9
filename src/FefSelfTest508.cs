/*
 * Runs as a coroutine of named steps: each Step call runs one lambda, and the plain yield returns
 * between them give the game a frame. Locals declared in Run (the temp path, saved server hooks,
 * memory samples, hashes, cap baselines) carry results from one step to the next, so the steps
 * must run in order. Server and client halves run in one process: the client's open and commit
 * calls reach FefPartyBagServer directly, and server timings are read back from FefPartyBag
 * statistics. Rows and values collected in FefBagPerf become the report, and any row that has lost
 * its pass mark fails the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // FEF self test (chestperf): the Chest of Holding's performance for real: 1k/10k/20k/100k
    // stackables and uniques, opening, a single deposit and the commit that follows it, the
    // whole-store commit, package size against the Steam message limit, server file write,
    // and memory. Writes its measurements to BepInEx/fef-perf-chest.txt and names any missed
    // targets.
    //
    // Filters: `sizes=1000+10000` `shape=stackables|uniques`.
    // Afterwards a store under the cap commits, a client commit over the cap is refused and
    // sends nothing, the server refuses an over-cap commit on its own, and the server keeps
    // exactly what it had.
    //
    // Everything the scenario changed is put back: the chest is closed, the server's member
    // veto, alive veto and cap are restored, the party override and the file override are
    // restored (the temporary chest file is removed), and the inventory is emptied. The
    // personal bag's saved data must be unchanged at the end.
    public static class FefSelfTest508
    {
        /// <summary>The fake party name the scenario uses to open the chest.</summary>
        private const string Party = "Pchestperf_1";

        /// <summary>Single-deposit target (ms), the same as the personal bag's deposit one.</summary>
        private const double SingleMoveTarget = 0.7;

        /// <summary>The first deposit of a session is measured once, cold, as info only.</summary>
        static bool s_warmed;

        /// <summary>
        /// Throws on failure, which aborts the rest of the current step's lambda; the message is
        /// the only description of what went wrong.
        /// </summary>
        static void Check(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>A negative target means report only.</summary>
        static FefBagPerf.Row Ms(string shape, int size, string op, double ms, double target, string note)
        {
            // Pass is only ever cleared here, never set, so a row keeps whatever pass state it was
            // created with unless it misses. Example: 0.9 ms against target 0.7 clears Pass; the
            // same 0.9 ms with target -1 leaves it.
            var row = new FefBagPerf.Row
            { Shape = shape, Size = size, Op = op, Ms = ms, Target = target, Note = note };
            if (target >= 0 && ms > target) row.Pass = false;
            FefBagPerf.Rows.Add(row);
            return row;
        }

        /// <summary>A deterministic fingerprint of a string store, independent of key order:
        /// only a hash that ignores the order can say whether what the server holds is what
        /// was committed.</summary>
        static string Hash(Dictionary<string, string> kv)
        {
            // Starts at 17 and folds in the key's hash, then the value's hash, with multiplier 31;
            // long arithmetic wraps silently on overflow. Only value lengths are added to bytes,
            // not key lengths. Example: two keys with values of 3 and 5 chars give "2:8:" followed
            // by the folded hash.
            long h = 17; long bytes = 0;
            // Sorting the keys ordinally makes the result the same whatever order the dictionary
            // was filled in.
            foreach (var k in kv.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                h = h * 31 + k.GetHashCode();
                h = h * 31 + kv[k].GetHashCode();
                bytes += kv[k].Length;
            }

            return kv.Count + ":" + bytes + ":" + h;
        }

        /// <summary>A fingerprint of the personal bag's saved custom data.</summary>
        static string BagDataFingerprint(Player player)
        {
            // A null custom data dictionary counts as empty and gives an empty fingerprint. Each
            // value is reduced to its hash code, so large saved strings are compared without being
            // kept.
            return string.Join(";", (player.m_customData ?? new Dictionary<string, string>())
                .Where(k => k.Key.StartsWith("fef_bag2", StringComparison.Ordinal))
                .OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value.GetHashCode()));
        }

        [FefScope("chestperf", "v508", new string[] { },
            Doc = "Chest of Holding (party store) performance: 1k/10k/20k/100k stacks, open, deposit+commit, bytes per open/commit, package size vs the Steam limit, server file write; over-cap commit refused whole on client and server; report in BepInEx/fef-perf-chest.txt")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // These collections are static and shared, so they are cleared first; otherwise rows
            // from an earlier run would land in this report and could fail it.
            FefBagPerf.Rows.Clear();
            FefBagPerf.Notes.Clear();
            FefBagMarks.Reset();

            // Defaults run every shape at every size; the filter can narrow both. Tokens are
            // separated by commas, spaces or semicolons, so "sizes=1000+10000 shape=uniques" is
            // two tokens.
            List<int> sizes = new List<int> { 1000, 10000, 20000, 100000 };
            List<string> shapes = new List<string> { "stackables", "uniques" };
            if (!string.IsNullOrEmpty(filter))
                foreach (var tok in filter.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Sizes are split on '+', '/' or ':'; entries that do not parse or are not
                    // positive are dropped, so "sizes=1000+abc+0+20000" gives 1000 and 20000, and
                    // a list with nothing valid runs no sizes. A shape value other than "uniques"
                    // uses the stackables pool, but its rows carry the given name.
                    if (tok.StartsWith("sizes=")) { sizes = tok.Substring(6).Split(new[] { '+', '/', ':' }).Select(x => { int v; return int.TryParse(x, out v) ? v : 0; }).Where(v => v > 0).ToList(); }
                    else if (tok.StartsWith("shape=")) shapes = new List<string> { tok.Substring(6) };
                }

            // A fresh random name per run, so the server half of this scenario writes to its own
            // file and the deletes below only touch that file.
            string tmp = Path.Combine(Path.GetTempPath(), "fef_chestperf_" + Guid.NewGuid().ToString("N") + ".fef_partybag");
            // The server's hooks and cap are captured before the first step changes them; the
            // clean-up step puts these exact values back.
            Func<long, string, bool> memberWas = FefPartyBagServer.Member;
            Func<long, bool> aliveWas = FefPartyBagServer.Alive;
            long capWas = FefPartyBagServer.MaxChars;
            var stack = new List<ItemDrop>();
            var uniq = new List<ItemDrop>();

            // Finish any save of the personal bag still in flight before the fingerprint is taken.
            void Drain()
            {
                // Errors are swallowed: the drain is best effort, and only the fingerprint
                // comparison at the end decides whether the personal bag changed.
                try { FairyBagOfHolding.PerfWaitAsyncSave(); FairyBagOfHolding.PerfFinishAsyncSave(); FairyBagOfHolding.PerfSaveNow(); } catch { }
            }

            // Filled in by the first step and compared in the clean-up step.
            string cdBefore = null;
            yield return Step("chestperf: the test character, the item pools, the server half", () =>
            {
                Check(FefTestInventory.IsTestCharacter()
                      || (Game.instance != null && Game.instance.GetPlayerProfile() != null
                          && Game.instance.GetPlayerProfile().GetName() == "TesterBee"),
                      "not a test character");
                Check(FairyBagOfHolding.Bag != null, "no bag");
                FairyBagOfHolding.PerfPools(stack, uniq);
                Check(stack.Count > 20 && uniq.Count > 20, "item pools too small");
                // The file override is set before the records are cleared and reloaded, so the
                // reload already sees the override.
                FefPartyBagServer.FilePathOverride = tmp;
                FefPartyBagServer.Recs.Clear();
                FefPartyBagServer.Reload();
                // Both vetoes are replaced by accept-everything lambdas, and the cap is raised far
                // above any size measured, so only performance is measured until the cap section
                // lowers it.
                FefPartyBagServer.Member = (id, nm) => true;
                FefPartyBagServer.Alive = id => true;
                FefPartyBag.PartyOverride = Party;
                FefPartyBagServer.MaxChars = 200000000L;
                // The inventory is emptied and pending bag saves drained before the fingerprint,
                // so the baseline holds no half-written state.
                player.GetInventory().RemoveAll();
                Drain();
                cdBefore = BagDataFingerprint(player);

                // The constant is read by reflection; if the type or field is missing the text
                // stays "unreadable", and on an exception the message is appended.
                string limit = "unreadable";
                try
                {
                    Type constants = Type.GetType("Steamworks.Constants, com.rlabrecque.steamworks.net");
                    FieldInfo field = constants != null ? constants.GetField("k_cbMaxSteamNetworkingSocketsMessageSizeSend") : null;
                    if (field != null) limit = field.GetRawConstantValue().ToString();
                }
                catch (Exception ex) { limit = "unreadable (" + ex.Message + ")"; }
                string limits = "Steam message limit k_cbMaxSteamNetworkingSocketsMessageSizeSend = " + limit
                    + " bytes (read from the game's Steamworks constants); ZSocket2 limit 10485760 (ZSocket2.cs:187,283); chest part size "
                    + 300000 + " chars; chest cap " + FefPartyBagServer.MaxChars + " chars";
                Log("  " + limits);
                FefBagPerf.Notes.Add(limits);
                long limitBytes;
                // A limit that is not a plain number is recorded as -1; the -1 target makes it a
                // report-only value.
                FefBagPerf.Value("limits", 0, "Steam message limit (bytes)", long.TryParse(limit, out limitBytes) ? limitBytes : -1, "read from Steamworks constants", -1);
            }, 0.2f);

            // ---- each shape, each size ------------------------------------------------
            foreach (var shape in shapes)
                foreach (var size in sizes)
                {
                    var unique = shape == "uniques";
                    var pool = unique ? uniq : stack;
                    var tag = "chestperf " + shape + " " + size + ": ";
                    // memA is sampled before the chest opens, mem0 after it opens but before the
                    // fill, and memS is the growth the server copy adds; the memory step subtracts
                    // them from each other.
                    long mem0 = 0, memA = 0, memS = 0;
                    long unitsFilled = 0, stacksFilled = 0;
                    bool loadOk = false; string hashFilled = null;

                    // ===== open an empty chest, fill it, commit it
                    yield return Step(tag + "open an empty chest, fill, commit the whole store, file write", () =>
                    {
                        // Each size starts from an empty server: records cleared, file deleted
                        // (errors ignored), then reloaded.
                        FefPartyBagServer.Recs.Clear();
                        try { File.Delete(tmp); } catch { }
                        FefPartyBagServer.Reload();
                        memA = FefBagPerf.Settled();
                        FairyBagOfHolding.Open(); Check(FairyBagOfHolding.IsOpen, "the bag window did not open (InventoryGui " + (InventoryGui.instance != null) + ")");
                        FefPartyBag.AskOpen(Party, "perf");
                        var box = FefPartyBag.CurrentBox;
                        Check(box != null, "the chest did not open (no store came back)");
                        mem0 = FefBagPerf.Settled();
                        // PerfTarget sends the fill into the chest's store rather than the
                        // personal bag; it is cleared again before every close.
                        FairyBagOfHolding.PerfTarget = box;
                        Check((unique ? FairyBagOfHolding.PerfFillUniques(pool, size, 7) : FairyBagOfHolding.PerfFillStackables(pool, size, 7)) > 0, "nothing was added");
                        // Units and stack sum are remembered so the reopen can prove the round
                        // trip kept the same contents.
                        unitsFilled = box.S.Units; stacksFilled = box.S.StackSum;
                        // Every chunk is marked dirty so the flush below commits the whole store,
                        // not only what changed.
                        box.S.MarkAllDirty();
                        // Statistics are reset so bytes, packages and server time below belong to
                        // this one commit.
                        FefPartyBag.StatReset();
                        var c = FefBagPerf.Measure(shape, size, "commit of the whole store: total ms (client encode + send + server commit + file write + ack)", () => FefBagPersist.FlushNow(box), -1, "in-process: server work runs inside this call");
                        Check(!box.S.Dirty, "the whole-store commit left the store dirty (refused?)");
                        double sv = FefPartyBag.StatServerMs;
                        Ms(shape, size, "  of which the server's commit (cap check, file write)", sv, -1, "server handler time");
                        // Client time is the total minus the server's share, clamped at zero.
                        // Example: total 30 ms, server 12 ms gives 18 ms, inside the stackables
                        // target of 20; uniques are allowed 150.
                        Ms(shape, size, "commit of the whole store: client encode and send ms (total minus server)", Math.Max(0, c.Ms - sv), unique ? 150 : 20, "target = the personal bag's flush of every chunk");
                        FefBagPerf.Value(shape, size, "commit of the whole store: bytes sent", FefPartyBag.StatCommitBytes, FefPartyBag.StatCommitPkgs + " packages, largest " + FefPartyBag.StatMaxPkg + " bytes", -1);
                        // This check fails the step outright, unlike a missed target, which only
                        // clears the row's pass mark.
                        Check(FefPartyBag.StatMaxPkg < 524288, "a package of " + FefPartyBag.StatMaxPkg + " bytes is over the Steam message limit");
                        Ms(shape, size, "server file write (whole file rewritten on every commit)", FefPartyBagServer.LastSaveMs, -1,
                            "file " + (FefPartyBagServer.LastSaveBytes / 1024) + " KB");
                        FefBagPerf.Value(shape, size, "server file size (bytes)", FefPartyBagServer.LastSaveBytes, (FefPartyBagServer.LastSaveBytes / 1024) + " KB", -1);
                        var rec = FefPartyBagServer.Get(Party, false); Check(rec != null, "the server has no record");
                        long savedChars = BagLimits.SavedChars(rec.Kv);
                        // Kept for the next step, which compares the file read back against it.
                        hashFilled = Hash(rec.Kv);
                        // Uniques get a larger save-size target than stackables.
                        FefBagPerf.Value(shape, size, "save size (chars of the stored strings on the server)", savedChars, (savedChars/1024) + " KB", unique ? 3145728 : 51200);
                        Log("  " + tag + "committed " + FefPartyBag.StatCommitBytes + " bytes in " + FefPartyBag.StatCommitPkgs + " packages, server " + sv.ToString("0.0") + " ms, file " + (FefPartyBagServer.LastSaveBytes / 1024) + " KB");
                    }, 0.1f);
                    // A frame between steps so the game can run before the next measurement.
                    yield return null;

                    // ===== close, and let the server read its file back
                    yield return Step(tag + "close the chest, the server forgets memory and reads the file", () =>
                    {
                        FairyBagOfHolding.PerfTarget = null;
                        FairyBagOfHolding.Close();
                        // Released right after closing, so the next open asks the server again
                        // instead of reusing a held chest.
                        FefPartyBag.ReleaseNow();
                        FefBagPerf.Measure(shape, size, "server start: read the world file back", () => FefPartyBagServer.Reload(), -1, "no target (server side)");
                        // Growth since memA, the sample taken before the chest opened. Example:
                        // 100 MB before and 130 MB after the reload gives memS 30 MB, which the
                        // memory row of the reopen subtracts.
                        memS = FefBagPerf.Settled() - memA;
                        var back = FefPartyBagServer.Get(Party, false);
                        // The content hash, not a key-set equality check, says whether the file is right.
                        Check(back != null && Hash(back.Kv) == hashFilled, "the file read back differs from what was committed");
                        FefBagPerf.Value(shape, size, "server store memory (bytes, strings + file read)", memS, (memS/1048576.0).ToString("0.0") + " MB", -1);
                    }, 0.1f);
                    yield return null;

                    // ===== reopen from the server
                    FefBagPerf.Row openRow = null;
                    var wall = Stopwatch.StartNew();
                    int frames = 0;
                    yield return Step(tag + "open: the server sends the store, the client receives it", () =>
                    {
                        FairyBagOfHolding.Open();
                        FefPartyBag.StatReset();
                        openRow = FefBagPerf.Measure(shape, size, "open: total main-thread ms (server pack + client receive and apply; report only)",
                            () => FefPartyBag.AskOpen(Party, "perf"), -1,
                            "in one process the server's packing runs inside this call; the two rows below split it");
                        Check(FefPartyBag.CurrentBox != null, "the chest did not open the second time");
                        Ms(shape, size, "open: server pack ms (read the record, split, write the packages)", FefPartyBag.StatOpenServerMs, -1, "report only (server side)");
                        Ms(shape, size, "open: client receive + apply ms (start of the decode)", FefPartyBag.StatOpenClientMs, 5, "target = the bag's load start (load: start)");
                        FefBagPerf.Value(shape, size, "open: bytes sent", FefPartyBag.StatOpenBytes, FefPartyBag.StatOpenPkgs + " packages, largest " + FefPartyBag.StatMaxPkg + " bytes", -1);
                        Check(FefPartyBag.StatMaxPkg < 524288, "an open package of " + FefPartyBag.StatMaxPkg + " bytes is over the Steam message limit");
                        // The worst-slice figure and the wall clock are reset at the end of the
                        // open step, so both measure only the loading that follows the open call.
                        FefBagPersist.WorstMainMs = 0;
                        wall.Restart();
                    }, 0.05f);

                    var box2 = FefPartyBag.CurrentBox;
                    // One frame per iteration, capped at 120 seconds of wall time; if the cap is
                    // hit the next step fails with "never finished loading".
                    while (box2 != null && box2.Loading && wall.Elapsed.TotalSeconds < 120)
                    {
                        yield return null;
                        frames++;
                    }

                    yield return Step(tag + "open: usable; contents equal what was committed; memory", () =>
                    {
                        loadOk = box2 != null && !box2.Loading;
                        Check(loadOk, "the chest never finished loading");
                        double worst = FefBagPersist.WorstMainMs;
                        // Target 1000 ms from the end of the open call until the chest stops
                        // loading.
                        FefBagPerf.Value(shape, size, "open: wall time until usable (ms)", (long)wall.Elapsed.TotalMilliseconds, frames + " frames", 1000);
                        // Stored times 100 as a long so two decimals survive. Example: a worst
                        // slice of 3.456 ms is stored as 345 and passes the target of 500, which
                        // is 5 ms.
                        FefBagPerf.Value(shape, size, "open: worst main-thread slice per frame (ms x100)", (long)(worst * 100), worst.ToString("0.00") + " ms", 500);
                        Check(box2.S.Units == unitsFilled && box2.S.StackSum == stacksFilled,
                            "contents differ after the round trip: units " + box2.S.Units + " vs " + unitsFilled + ", stacks " + box2.S.StackSum + " vs " + stacksFilled);
                        // Client memory is the settled sample minus the sample before the fill
                        // minus the server's copy. Example: 400 MB now, 350 MB at mem0 and memS 30
                        // MB gives 20 MB. Uniques may use 45 MB at 100k and over, 40 MB below
                        // that; stackables 1 MB.
                        long chestMem = FefBagPerf.Settled() - mem0 - memS;
                        FefBagPerf.Value(shape, size, "chest memory (bytes, client store after open minus before fill, server copy taken out)", chestMem,
                            (chestMem / 1048576.0).ToString("0.0") + " MB", unique ? (size >= 100000 ? 45L : 40L) * 1048576L : 1048576L);
                        Log("  " + tag + box2.S.StackSum + " stacks, open " + openRow.Ms.ToString("0.0") + " ms, usable after " + wall.ElapsedMilliseconds + " ms, memory " + (chestMem / 1048576.0).ToString("0.0") + " MB");
                    }, 0.05f);
                    yield return null;

                    // ===== one deposit and its commit
                    yield return Step(tag + "one deposit, then the commit that follows it", () =>
                    {
                        var inv = player.GetInventory();
                        inv.RemoveAll();
                        FairyBagOfHolding.PerfTarget = FefPartyBag.CurrentBox;
                        // A single item of the pool's first kind is the item deposited.
                        inv.AddItem(pool[0].gameObject, 1);
                        // s_warmed is static, so only the first shape and size of a session pay
                        // this cold measurement; the inventory is then refilled so the timed
                        // deposit below starts from the same one-item state.
                        if (!s_warmed)
                        {
                            s_warmed = true;
                            var first = inv.GetAllItems().First();
                            FefBagPerf.Measure(shape, size, "deposit one + commit, FIRST call of the session (cold)", () =>
                            {
                                FairyBagOfHolding.Deposit(first, 1);
                                FefPartyBag.TickNow();
                            }, -1, "info only");
                            inv.RemoveAll();
                            inv.AddItem(pool[0].gameObject, 1);
                        }
                        var it = inv.GetAllItems().First();
                        FefPartyBag.StatReset();
                        // Measured against the personal bag's deposit target; the pending count of
                        // exactly 1 then shows the deposit was queued, not committed.
                        FefBagPerf.Measure(shape, size, "deposit one (client side: copy into the chest, queue)", () => FairyBagOfHolding.Deposit(it, 1), SingleMoveTarget, "target = the bag's deposit one");
                        Check(FefPartyBag.PendingCount == 1, "the deposit is not pending");
                        // The tick sends the queued commit; afterwards nothing may remain pending
                        // and the commit must not have failed.
                        FefBagPerf.Measure(shape, size, "commit after one deposit (encode dirty chunks, send, server write, ack, original leaves inventory)", () => FefPartyBag.TickNow(), -1, "no target (network and file)");
                        Check(FefPartyBag.PendingCount == 0 && !FefPartyBag.Failed,
                            "the commit after one deposit did not settle (pending " + FefPartyBag.PendingCount + ", failed " + FefPartyBag.Failed + ")");
                        FefBagPerf.Value(shape, size, "commit after one deposit: bytes sent", FefPartyBag.StatCommitBytes, FefPartyBag.StatCommitPkgs + " packages, largest " + FefPartyBag.StatMaxPkg + " bytes", -1);
                        Ms(shape, size, "  of which the server's commit (cap check, file write)", FefPartyBag.StatServerMs, -1,
                            "file write " + FefPartyBagServer.LastSaveMs.ToString("0.0") + " ms, file " + (FefPartyBagServer.LastSaveBytes / 1024) + " KB");
                        // Emptied so the next size starts with an empty inventory.
                        inv.RemoveAll();
                    }, 0.1f);
                    yield return null;

                    yield return Step(tag + "close", () =>
                    {
                        FairyBagOfHolding.PerfTarget = null;
                        FairyBagOfHolding.Close();
                        FefPartyBag.ReleaseNow();
                    }, 0.05f);
                    yield return null;
                }

            // ---- the cap: over-cap commits are refused whole on client and server ------------
            long chars0 = 0;
            string hash0 = null;
            int ver0 = 0;
            long units0 = 0;
            int writes0 = 0;
            ItemDrop.ItemData held = null;
            yield return Step("chestperf cap: a store under the cap commits; remember what the server holds", () =>
            {
                // A fresh empty server store again, so the baseline holds only this small fill.
                FefPartyBagServer.Recs.Clear();
                try { File.Delete(tmp); } catch { }
                FefPartyBagServer.Reload();
                FairyBagOfHolding.Open();
                FefPartyBag.AskOpen(Party, "perf");
                var box = FefPartyBag.CurrentBox;
                Check(box != null, "no chest");
                FairyBagOfHolding.PerfTarget = box;
                // The fill counts here are small, so the store commits well under the cap that is
                // still raised.
                FairyBagOfHolding.PerfFillUniques(uniq, 300, 5);
                FairyBagOfHolding.PerfFillStackables(stack, 500, 5);
                FefBagPersist.FlushNow(box);
                Check(!box.S.Dirty && !FefPartyBag.Failed, "the under-cap commit did not go through");
                var rec = FefPartyBagServer.Get(Party, false);
                chars0 = BagLimits.SavedChars(rec.Kv);
                hash0 = Hash(rec.Kv);
                ver0 = rec.Ver;
                units0 = box.S.Units;
                // The file write count is the proof that a refused commit never reached the disk.
                writes0 = FefPartyBagServer.FileWrites;
                Check(chars0 > 0, "empty server store");
                Log("  chestperf cap: server holds " + chars0 + " chars, ver " + ver0);
            }, 0.1f);

            yield return Step("chestperf cap: client over the cap refuses, sends nothing, keeps the store whole and the item in the inventory", () =>
            {
                var box = FefPartyBag.CurrentBox;
                // The cap is set to exactly what the server holds, so any growth of the store goes
                // over it. Example: chars0 of 50000 makes any larger commit too large.
                FefPartyBagServer.MaxChars = chars0;
                FefPartyBag.StatReset();
                FairyBagOfHolding.PerfFillUniques(uniq, 200, 99);
                long unitsNow = box.S.Units;
                Check(unitsNow > units0, "the fill added nothing");
                // The flush must be refused on the client: no packages sent, the store still
                // dirty, and no units lost.
                FefBagPersist.FlushNow(box);
                Check(FefPartyBag.StatCommitPkgs == 0, "the client sent " + FefPartyBag.StatCommitPkgs + " package(s) over the cap");
                Check(box.S.Dirty, "the refused store is no longer dirty");
                Check(box.S.Units == unitsNow, "the store lost items on a refused commit");
                var rec = FefPartyBagServer.Get(Party, false);
                // The server's content hash, version and file write count must all match the
                // baseline.
                Check(Hash(rec.Kv) == hash0 && rec.Ver == ver0 && FefPartyBagServer.FileWrites == writes0, "the server changed on a refused commit");
                var inv = player.GetInventory();
                inv.RemoveAll();
                // A deposit is then tried under the same cap: the item must stay in the inventory,
                // nothing may stay pending, and the store must still be dirty.
                inv.AddItem(uniq[0].gameObject, 1);
                held = inv.GetAllItems().First();
                FairyBagOfHolding.Deposit(held, 1);
                FefPartyBag.TickNow();
                Check(inv.ContainsItem(held), "the deposited item left the inventory although the commit was refused");
                Check(FefPartyBag.StatCommitPkgs == 0, "a refused deposit still sent a commit");
                Check(FefPartyBag.PendingCount == 0, "the refused deposit is still pending");
                Check(box.S.Dirty, "the store is not dirty after the refused deposit");
            }, 0.1f);

            yield return Step("chestperf cap: the server refuses an over-cap commit on its own (called directly) and changes nothing", () =>
            {
                var rec = FefPartyBagServer.Get(Party, false);
                // The record's own holder and version are passed, so the size of the data is the
                // case under test, and the refusal reason must say "too large".
                long holder = rec.Holder;
                // Built from the record's values under the keys "" and "0", so the record must
                // hold both keys; the value under "0" is made 64 chars longer.
                var over = new Dictionary<string, string> { { "", rec.Kv[""] }, { "0", rec.Kv["0"] + new string('A', 64) } };
                int newVer;
                string reason;
                Check(!FefPartyBagServer.Commit(Party, holder, rec.Ver, over, 1, 1f, out newVer, out reason) && reason.Contains("too large"),
                    "over-cap server commit accepted or wrong reason: " + reason);
                Log("  chestperf cap: server reason: " + reason);
                // The refused call must leave hash, version and file write count exactly at the
                // baseline.
                Check(Hash(rec.Kv) == hash0 && rec.Ver == ver0 && FefPartyBagServer.FileWrites == writes0, "the server changed on a refused commit");
                // The cap is raised by 1000000 chars and a copy of the record is committed; it
                // must now be accepted. Its contents equal the baseline, so the char count checked
                // in the next step is unchanged.
                FefPartyBagServer.MaxChars = chars0 + 1000000L;
                var under = new Dictionary<string, string>(rec.Kv);
                under["0"] = rec.Kv["0"];
                int underVer;
                Check(FefPartyBagServer.Commit(Party, holder, rec.Ver, under, 1000000, 2f, out underVer, out reason),
                    "an under-cap commit was refused after the cap was raised: " + reason);
            }, 0.1f);

            yield return Step("chestperf cap: close, reopen: the server still has exactly what it had; restore the cap", () =>
            {
                FairyBagOfHolding.PerfTarget = null;
                FairyBagOfHolding.Close();
                FefPartyBag.ReleaseNow();
                // The cap is restored before the reload, and the reload from the file must give
                // back the same char count as the baseline.
                FefPartyBagServer.MaxChars = capWas;
                FefPartyBagServer.Reload();
                var back = FefPartyBagServer.Get(Party, false);
                Check(back != null && BagLimits.SavedChars(back.Kv) == chars0,
                    "the server contents changed (" + (back != null ? BagLimits.SavedChars(back.Kv) : -1L) + " vs " + chars0 + " chars)");
                // A final open confirms the chest still opens from the reloaded store.
                FairyBagOfHolding.Open();
                FefPartyBag.AskOpen(Party, "perf");
                Check(FefPartyBag.CurrentBox != null, "reopen failed");
                FairyBagOfHolding.Close();
                FefPartyBag.ReleaseNow();
            }, 0.1f);
            yield return null;

            // ---- clean up and report ---------------------------------------------------------
            yield return Step("chestperf: clean up and write the report", () =>
            {
                // Restored in this order: overrides and hooks back to their saved values, then
                // records cleared, temp file deleted and a reload, so the server leaves the run
                // with its own store.
                player.GetInventory().RemoveAll();
                FairyBagOfHolding.PerfTarget = null;
                FefPartyBag.PartyOverride = null;
                FefPartyBagServer.Member = memberWas;
                FefPartyBagServer.Alive = aliveWas;
                FefPartyBagServer.MaxChars = capWas;
                FefPartyBagServer.FilePathOverride = null;
                FefPartyBagServer.Recs.Clear();
                try { File.Delete(tmp); } catch { }
                FefPartyBagServer.Reload();
                // Compared after the inventory is emptied, against the fingerprint taken before
                // the first fill.
                Check(BagDataFingerprint(player) == cdBefore, "the personal bag's saved data changed during the chest run");
                string reportPath = Path.Combine(Paths.BepInExRootPath, "fef-perf-chest.txt");
                File.WriteAllText(reportPath, FefBagPerf.Report(
                    "Chest of Holding: party store on the server, strings of FefBagStore.Encode, parts of at most " + 300000 + " chars per package, whole file rewritten per commit",
                    "FEF Chest of Holding perf (chestperf)"));
                // Only the first 80 misses are logged; a row shows its Value when it is zero or
                // more, otherwise its ms and target.
                var misses = FefBagPerf.Rows.Where(r => !r.Pass).ToList();
                Log("  chestperf report: " + reportPath + " (" + FefBagPerf.Rows.Count + " rows, " + misses.Count + " over target)");
                foreach (var r in misses.Take(80))
                    Log("    MISS " + r.Shape + " " + r.Size + " " + r.Op + ": "
                        + (r.Value >= 0 ? r.Value.ToString() : r.Ms.ToString("0.00") + " ms (target " + r.Target.ToString("0.0") + ")")
                        + (r.Note.Length > 0 ? " [" + r.Note + "]" : ""));
                // Runs after the report is written, so the file exists even when targets were
                // missed.
                Check(misses.Count == 0, misses.Count + " targets missed - see " + reportPath);
            }, 0.1f);
        }
    }
}
