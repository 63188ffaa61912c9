/*
 * Runs a party-shared bag over routed RPCs, with the client and server halves in one class.
 * AskOpen sends an open request. The server answers in one or more RpcOpened parts, which
 * OnOpenedBody reassembles into a BagBox whose saves go through WriteParty. Each save is sent as
 * RpcCommit parts stamped with the client's base version. The server buffers the parts per sender,
 * commits them and answers with RpcAck, and only then does Settle take deposited stacks out of the
 * inventory. A per-frame pump calls Tick, which releases the bag when it closes or the party
 * changes, sends queued deposits and sends a keep message every 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FairyRace
{


    /// <summary>
    /// One shared bag per party.
    ///
    /// The bag opens locally; the block strings the host sends are shown at
    /// once. Every change is sent to the host, which decides which change
    /// ran first.
    /// </summary>
    public static class FefPartyBag
    {
        /// <summary>
        /// Both sides register these names, and each handler reads the package fields in exactly
        /// the order the sending method wrote them.
        /// </summary>
        public const string RpcOpen = "FEF_PB_Open";
        public const string RpcOpened = "FEF_PB_Opened";
        public const string RpcCommit = "FEF_PB_Commit";
        public const string RpcAck = "FEF_PB_Ack";
        public const string RpcClose = "FEF_PB_Close";
        public const string RpcKeep = "FEF_PB_Keep";

        /// <summary>
        /// The bag this client has open; it is null when none is open, and every client-side step
        /// checks it first.
        /// </summary>
        static BagBox s_box;
        /// <summary>
        /// The party whose bag s_box shows; Tick releases the bag once PartyNow no longer matches
        /// it.
        /// </summary>
        static string s_party;
        /// <summary>
        /// WriteParty stamps this value on each commit and then raises it by one, so writes are not
        /// held back waiting for an ack.
        /// </summary>
        static int s_ver;               // version the server holds
        /// <summary>
        /// Set by a refused ack or a failed flush; once set, WriteParty and Flush send nothing more
        /// until the bag is reopened.
        /// </summary>
        static bool s_failed;
        /// <summary>
        /// Time of the last keep message; Tick sends the next one 15 seconds later.
        /// </summary>
        static float s_keep;
        /// <summary>
        /// Set by AskOpen and cleared when the last open part arrives, so an answer nobody asked
        /// for is dropped.
        /// </summary>
        static bool s_asked;

        // Some numbers of the League bench (see FefLeague): bytes and packets,
        // how long the server spent answering a part, how long a client spent
        // taking one kept. Only this mod's numbers, measured on real packages.
        public static long StatOpenBytes, StatOpenPkgs, StatCommitBytes, StatCommitPkgs, StatMaxPkg;
        /// <summary>
        /// Counts only the time spent inside FefPartyBagServer.Commit, not the buffering of commit
        /// parts.
        /// </summary>
        public static double StatServerMs;
        /// <summary>ms the server spent answering open requests: building the
        /// reply packages and sending them.</summary>
        public static double StatOpenServerMs;
        /// <summary>
        /// Time spent inside OnOpenedBody, summed over all parts of an open.
        /// </summary>
        public static double StatOpenClientMs;

        /// <summary>League bench only: opens another party's bag so the personal
        /// League and the two-step World League can each show their own. Null
        /// everywhere else, which means this client's own party.</summary>
        internal static string PartyOverride = null;
        /// <summary>
        /// Gets a fresh dictionary at part 0 or when parts for another party arrive, and is set
        /// back to null after the last part.
        /// </summary>
        static Dictionary<string, string> s_openKv;   // blocks arriving in chunks
        static string s_openParty;
        /// <summary>
        /// The highest version the server has confirmed; a deposit settles once its AckVer is at or
        /// below this.
        /// </summary>
        static int s_acked;
        static string s_ackParty;                     // the party the acked version belongs to
        /// <summary>
        /// Created once by EnsurePump and kept across scene loads.
        /// </summary>
        static GameObject s_pumpGo;

        /// <summary>
        /// Compares references, so only the exact box opened here counts.
        /// </summary>
        public static bool IsParty(BagBox b) { return b != null && b == s_box; }

        // ---- content ----
        public static bool InParty
        {
            get
            {
                // Null-safe check that the local player exists and has a party.
                return Player.m_localPlayer != null && FefParty.PartyOf(Player.m_localPlayer) != null;
            }
        }

        // Wall clock: the per-player cutoff.
        static float Now { get { return Time.realtimeSinceStartup; } }

        /// <summary>
        /// Any exception is swallowed, so a failed message can never break the RPC handler that
        /// called Say.
        /// </summary>
        static void Say(string t)
        {
            try
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, FefLoc.L(t));
            }
            catch { }
        }

        // ---- League bench: counters for one round ----

        public static void StatReset()
        {
            // Zeroes every bench counter before a round.
            StatOpenBytes = StatOpenPkgs = StatCommitBytes = StatCommitPkgs = StatMaxPkg = 0;
            StatServerMs = 0;
            StatOpenServerMs = StatOpenClientMs = 0;
        }

        /// <summary>
        /// Every package passes through here. StatMaxPkg covers all RPCs, but only open replies and
        /// commit parts add to the byte and package totals.
        /// </summary>
        static void Stat(string rpc, ZPackage pkg)
        {
            long n = pkg.Size();
            if (n > StatMaxPkg) StatMaxPkg = n;
            if (rpc == RpcOpened) { StatOpenBytes += n; StatOpenPkgs++; }
            else if (rpc == RpcCommit) { StatCommitBytes += n; StatCommitPkgs++; }
        }

        /// <summary>Splits blocks into packages of at most 300000 characters each.</summary>
        public static List<List<KeyValuePair<string, string>>> Split(IEnumerable<KeyValuePair<string, string>> kv, out bool tooBig)
        {
            // Sizes are estimated as key length plus value length plus 16. For example, two
            // 200000-character blocks become two packages: the second would bring the running
            // total to about 400034, which is over 300000. Input with no blocks still yields one
            // empty list, so an empty bag gets one reply or commit part.
            tooBig = false;
            var outs = new List<List<KeyValuePair<string, string>>> { new List<KeyValuePair<string, string>>() };
            long n = 0;
            foreach (KeyValuePair<string, string> p in kv)
            {
                long sz = p.Key.Length + (p.Value == null ? 0 : p.Value.Length) + 16;
                // A single block over the limit still gets a package of its own; the caller must
                // refuse it on seeing tooBig.
                if (sz > 300000) tooBig = true;
                // The n > 0 test keeps an oversized first block from leaving an empty package in
                // front of it.
                if (n > 0 && n + sz > 300000) { outs.Add(new List<KeyValuePair<string, string>>()); n = 0; }
                outs[outs.Count - 1].Add(p);
                n += sz;
            }
            return outs;
        }

        // ---- wire ----

        static void ToServer(string rpc, ZPackage pkg)
        {
            // When there is no ZRoutedRpc, the matching handler is called directly with sender 0.
            // SetPos(0) rewinds the package, since it was just written and the handler must read
            // it from the start.
            Stat(rpc, pkg);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(rpc, new object[] { pkg });
                return;
            }
            pkg.SetPos(0);
            if (rpc == RpcOpen) OnOpen(0, pkg);
            else if (rpc == RpcCommit) OnCommit(0, pkg);
            else if (rpc == RpcClose) OnClose(0, pkg);
            else if (rpc == RpcKeep) OnKeep(0, pkg);
        }

        /// <summary>
        /// Same local fallback for replies; only the open and ack handlers exist on the client
        /// side.
        /// </summary>
        static void ToClient(long peer, string rpc, ZPackage pkg)
        {
            Stat(rpc, pkg);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, new object[] { pkg });
                return;
            }
            pkg.SetPos(0);
            if (rpc == RpcOpened) OnOpened(0, pkg);
            else if (rpc == RpcAck) OnAck(0, pkg);
        }

        /// <summary>Registered beside the server's own handlers (FefPartyBagServer.RegisterRpcs); the runner's handlers are registered once.</summary>
        public static void RegisterRpcs()
        {
            // A registration that throws ArgumentException, as a repeated one can, is ignored, so
            // calling this more than once is harmless.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcOpen, OnOpen); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcOpened, OnOpened); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcCommit, OnCommit); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcAck, OnAck); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcClose, OnClose); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<ZPackage>(RpcKeep, OnKeep); } catch (ArgumentException) { }
        }

        // ---- content ----

        static bool IsServer { get { return ZNet.instance == null || ZNet.instance.IsServer(); } }

        // ---- server side ----

        static void OnOpen(long sender, ZPackage pkg)
        {
            // Only the server answers; a client that receives a routed open does nothing.
            if (!IsServer) return;
            // Time spent inside ToClientTimed is subtracted. On the local path that time includes
            // the client's own OnOpened work, which StatOpenClientMs already counts.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            long inClient = 0;                               // the nested ToClient's time, counted by it
            try { OnOpenBody(sender, pkg, ref inClient); }
            finally
            {
                // Inside finally, so the time is recorded even when reading the package throws.
                StatOpenServerMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0 - inClient) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Adds the time of one send to inClient, also when the send throws.
        /// </summary>
        static void ToClientTimed(long peer, string rpc, ZPackage pkg, ref long inClient)
        {
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            try { ToClient(peer, rpc, pkg); }
            finally { inClient += System.Diagnostics.Stopwatch.GetTimestamp() - t1; }
        }

        static void OnOpenBody(long sender, ZPackage pkg, ref long inClient)
        {
            // The party is read first and the name second, the order AskOpen writes them.
            string party = pkg.ReadString();
            string name = pkg.ReadString();
            FefPartyBagServer.Rec rec; string err;
            bool ok = FefPartyBagServer.Open(party, sender, name, Now, out rec, out err);
            // A block bigger than one package is sent in pieces.
            List<List<KeyValuePair<string, string>>> pieces = null;
            if (ok)
            {
                bool tooBig;
                pieces = Split(rec.Kv, out tooBig);
                // The server-side record is closed again, so a refused opener does not keep
                // holding the bag.
                if (tooBig) { ok = false; err = "The Chest of Holding holds a block too large to send."; FefPartyBagServer.Close(party, sender); }
            }
            if (!ok)
            {
                // denial is a single package, so a refused open can never hang half-way
                ZPackage b = new ZPackage();
                // The denial uses the same layout as a success. Because it is part 0 of 1 with no
                // blocks, OnOpenedBody treats it as complete at once.
                b.Write(party); b.Write(false); b.Write(err); b.Write(0);
                b.Write(0); b.Write(1); b.Write(0);           // part, of parts, count
                ToClientTimed(sender, RpcOpened, b, ref inClient);
                return;
            }
            // Every part carries rec.Ver, its own index and the part total, so the client can tell
            // which part is the last.
            for (int i = 0; i < pieces.Count; i++)
            {
                ZPackage b = new ZPackage();
                b.Write(party); b.Write(true); b.Write(""); b.Write(rec.Ver);
                b.Write(i); b.Write(pieces.Count);
                b.Write(pieces[i].Count);
                foreach (KeyValuePair<string, string> p in pieces[i]) { b.Write(p.Key); b.Write(p.Value); }
                ToClientTimed(sender, RpcOpened, b, ref inClient);
            }
        }

        static void OnCommit(long sender, ZPackage pkg)
        {
            // Only the server buffers and sequences commits.
            if (!IsServer) return;
            string party = pkg.ReadString();
            // baseVer is the writer's s_ver when it saved, and chunks is the new chunk count of
            // the bag.
            int baseVer = pkg.ReadInt();
            int chunks = pkg.ReadInt();
            int index = pkg.ReadInt(), parts = pkg.ReadInt(), count = pkg.ReadInt();
            // Keying by party and sender keeps uploads from two clients in the same party from
            // mixing.
            string key = party + "|" + sender;
            // Part 0 always replaces any partly received upload from the same sender.
            if (index == 0) s_commitBuf[key] = new CommitBuf();            // a restart: whatever came before is dropped
            CommitBuf buf;
            // A later part with no buffer, a skipped index or a bad part total is refused and the
            // buffer is dropped. For example, if parts 0 and 2 arrive, part 2 finds Next == 1 and
            // is refused, and any further part finds no buffer.
            if (!s_commitBuf.TryGetValue(key, out buf) || buf.Next != index || parts < 1 || index >= parts)
            {
                s_commitBuf.Remove(key);
                ZPackage b = new ZPackage(); b.Write(party); b.Write(false);
                b.Write("a commit part arrived out of order"); b.Write(0);
                ToClient(sender, RpcAck, b);
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // The blocks of this part go into the buffer, and their value lengths are added to
                // the running character count.
                string k = pkg.ReadString(), v = pkg.ReadString();
                buf.Kv[k] = v;
                buf.Chars += v.Length;
            }
            buf.Next = index + 1;
            // The cap is checked after every part, so an oversized upload is stopped before its
            // last part arrives.
            if (buf.Chars > FefPartyBagServer.MaxChars)
            {
                // refused while still buffering: nothing reaches the sequenced state
                s_commitBuf.Remove(key);
                ZPackage b = new ZPackage(); b.Write(party); b.Write(false);
                b.Write("the Chest of Holding would be too large to save (the cap is "
                    + FefPartyBagServer.MaxChars + " characters)"); b.Write(0);
                ToClient(sender, RpcAck, b);
                return;
            }
            // Nothing is committed until the final part has been buffered.
            if (index + 1 < parts) return;                                   // the rest is still coming down the wire
            s_commitBuf.Remove(key);
            long t0 = Stopwatch.GetTimestamp();
            int ver; string err;
            // FefPartyBagServer.Commit decides whether baseVer is still current and returns the
            // version it assigns.
            bool ok = FefPartyBagServer.Commit(party, sender, baseVer, buf.Kv, chunks, Now, out ver, out err);
            StatServerMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // The ack carries the outcome, the error text and the version Commit returned.
            ZPackage a = new ZPackage(); a.Write(party); a.Write(ok); a.Write(err); a.Write(ver);
            ToClient(sender, RpcAck, a);
        }

        static void OnClose(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            // Only the party is read; the sender identifies whose hold is closed.
            FefPartyBagServer.Close(pkg.ReadString(), sender);
        }

        static void OnKeep(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            // Tells the server the sender still holds the bag, at the current time.
            FefPartyBagServer.Keep(pkg.ReadString(), sender, Now);
        }

        // ---- client side ----

        public static void Open()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string party = FefParty.PartyOf(p);
            // Without a party the request is never sent; the player is told instead.
            if (party == null) { Say("You are not in a party."); return; }
            AskOpen(party, p.GetPlayerName());
        }

        internal static void AskOpen(string id, string name)
        {
            // If this bag is already on screen, nothing is requested, so no fresh copy replaces
            // the one being edited.
            if (s_box != null && FairyBagOfHolding.Store == s_box) return;      // already open: no fresh copy
            s_asked = true;
            ZPackage pkg = new ZPackage();
            // A null name is sent as an empty string.
            pkg.Write(id); pkg.Write(name ?? "");
            ToServer(RpcOpen, pkg);
        }

        /// <summary>The party this client is currently judged to be in.</summary>
        static string PartyNow()
        {
            // The bench override takes priority over the player's real party.
            string over = PartyOverride;
            if (over != null) return over;
            if (Player.m_localPlayer == null) return null;
            return FefParty.PartyOf(Player.m_localPlayer);
        }

        /// <summary>The open party bag (League bench only), or null.</summary>
        internal static BagBox CurrentBox { get { return s_box; } }
        /// <summary>
        /// Bench hooks that run the private release and tick steps directly.
        /// </summary>
        internal static void ReleaseNow() { Release(); }
        internal static void TickNow() { Tick(); }

        static void OnOpened(long sender, ZPackage pkg)
        {
            // The client-side timing covers every part, not only the last one.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try { OnOpenedBody(sender, pkg); }
            finally
            {
                StatOpenClientMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            }
        }

        static void OnOpenedBody(long sender, ZPackage pkg)
        {
            // The fields are read in the order OnOpenBody wrote them.
            string party = pkg.ReadString();
            bool ok = pkg.ReadBool();
            string err = pkg.ReadString();
            int ver = pkg.ReadInt();
            int index = pkg.ReadInt(), parts = pkg.ReadInt(), count = pkg.ReadInt();
            // A part 0, or a part for a different party, starts a fresh collection.
            if (index == 0 || s_openKv == null || s_openParty != party)
            {
                s_openKv = new Dictionary<string, string>();
                s_openParty = party;
            }
            Dictionary<string, string> kv = s_openKv;
            for (int i = 0; i < count; i++)
            {
                string k = pkg.ReadString();
                kv[k] = pkg.ReadString();
            }
            if (index + 1 < parts) return;                                   // the rest is still coming down the wire
            // Cleared before the checks below, so the next open always starts empty.
            s_openKv = null;
            // The reply is dropped if no request is waiting, for example when this one was already
            // answered.
            if (!s_asked) return;                                            // no longer asking
            s_asked = false;
            if (!ok) { Say(err); return; }
            // The bag UI was closed while the parts were arriving, so the server hold is released
            // rather than left in place.
            if (!FairyBagOfHolding.IsOpen)
            {
                // the bag was closed before the answer came: release it, or this
                // client would keep pumping a party bag it cannot act on
                ZPackage c = new ZPackage();
                c.Write(party);
                ToServer(RpcClose, c);
                return;
            }
            // A bag still held from earlier is flushed and closed on the server before it is
            // replaced.
            if (s_box != null) Release();
            BagBox b = new BagBox
            {
                Title = "Chest of Holding",
                Key = "fef_pb",                   // one bag key: the format is FefBagPersist's
                MinInterval = 0.5f,               // WriteParty writes no file, so nothing else paces it
                Write = WriteParty,
            };
            s_box = b;
            s_party = party;
            s_ver = ver;
            s_failed = false;
            // Starts the keep clock, so the first keep message goes out 15 seconds after opening.
            s_keep = Now;
            s_lens.Clear();
            // The lengths of every block the server holds; WriteParty uses them to work out the
            // bag's total size after a change.
            foreach (KeyValuePair<string, string> p in kv) s_lens[p.Key] = p.Value == null ? 0 : p.Value.Length;
            // blocks already waiting from an earlier open of this bag: a server
            // version newer than this client's has superseded them
            s_ackParty = party;
            // If deposits are waiting from an earlier open and the server's version is older,
            // s_acked stays as it is. For example, with s_acked 7 and a deposit stamped 8, an open
            // at version 9 raises s_acked to 9 and Settle takes the deposit out of the inventory.
            if (ver > s_acked || s_pending.Count == 0) s_acked = ver;
            Settle();
            // The box is registered before loading, so the load goes through FefBagPersist with
            // this box known.
            FefBagPersist.Register(b);
            // Counts the consecutive numeric keys from "0". For example, keys "", "0", "1" and "2"
            // give 3; a gap ends the count.
            int n = 0;
            while (kv.ContainsKey(n.ToString())) n++;
            b.WrittenChunks = n;
            string meta;
            // The block under the empty key holds the metadata. Without it the bag opens empty and
            // nothing is loaded.
            if (kv.TryGetValue("", out meta) && meta.Length > 0)
            {
                // The reader hands out block i by its index string and returns null when that
                // block is missing.
                try { FefBagPersist.BeginLoad(b, meta, delegate(int i) { string v; return kv.TryGetValue(i.ToString(), out v) ? v : null; }, null); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("PartyBag: couldn't read the store: " + e.Message);
                    Say("The Chest of Holding could not be read. Nothing was changed.");
                    // Releasing here keeps this unreadable copy from being saved back over the
                    // shared bag.
                    Release();              // a stale version that left would overwrite the shared bag
                    return;
                }
            }
            // The pump starts before the bag is shown, so Tick sees it from the first frame.
            EnsurePump();
            FairyBagOfHolding.OpenStore(b, "Chest of Holding");
        }

        /// <summary>Persist path for the party bag: sends only the chunks whose text changed, each its own index, and drops every row at or beyond the new count, so the shared row count moves both ways.</summary>
        static bool WriteParty(BagBox b, Dictionary<string, string> kv, int chunks)
        {
            // Writes for a replaced box, or after a refusal, are turned down.
            if (b != s_box || s_failed) return false;                          // dying path: the sequenced commit is the one that lands
            // The size check uses a copy of the lengths; s_lens itself changes only after the
            // commit has been sent.
            Dictionary<string, int> newLens = new Dictionary<string, int>(s_lens);
            foreach (string k in new List<string>(newLens.Keys))
            {
                int i;
                // Numeric blocks at or beyond the new count are dropped. For example, with blocks
                // 0 to 4 and chunks 3, blocks 3 and 4 no longer count. The empty-key metadata
                // block is never dropped.
                if (k.Length > 0 && int.TryParse(k, out i) && i >= chunks) newLens.Remove(k);  // chunks above the new count: gone
            }
            foreach (KeyValuePair<string, string> p in kv) newLens[p.Key] = p.Value == null ? 0 : p.Value.Length;
            long total = 0;
            foreach (int n in newLens.Values) total += n;
            bool tooBig;
            // Only the changed blocks are split and sent.
            List<List<KeyValuePair<string, string>>> pieces = Split(kv, out tooBig);
            // The cap is checked here as well as on the server, so a save that would be refused is
            // never sent.
            if (total > FefPartyBagServer.MaxChars || tooBig)
            {
                // The message is shown at most once every 5 seconds; because s_capSaid starts at
                // -999, the first refusal always shows it.
                if (Now - s_capSaid > 5f)
                {
                    s_capSaid = Now;
                    Say("Your Chest of Holding is too large to save. Nothing was removed; take some items out.");
                }
                Jotunn.Logger.LogWarning("PartyBag: save refused, " + total + " chars over the " + FefPartyBagServer.MaxChars + " cap" + (tooBig ? " (one block over " + 300000 + ")" : ""));
                return false;
            }
            // Each part carries the party, base version, chunk count, index and part total, in the
            // order OnCommit reads them.
            for (int i = 0; i < pieces.Count; i++)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(s_party); pkg.Write(s_ver);
                pkg.Write(chunks);
                pkg.Write(i); pkg.Write(pieces.Count);
                pkg.Write(pieces[i].Count);
                // A null value is sent as an empty string.
                foreach (KeyValuePair<string, string> p in pieces[i]) { pkg.Write(p.Key); pkg.Write(p.Value ?? ""); }
                ToServer(RpcCommit, pkg);
            }
            s_lens.Clear();
            foreach (KeyValuePair<string, int> p in newLens) s_lens[p.Key] = p.Value;
            // The next commit is stamped with a version one past this one's base, and Flush stamps
            // waiting deposits with the raised value.
            s_ver++;
            // The chunk count is recorded without waiting for the ack.
            b.WrittenChunks = chunks;                  // the chunks this client holds, local commit included
            return true;
        }

        static void OnAck(long sender, ZPackage pkg)
        {
            // The fields are read in the order OnCommit writes them.
            string party = pkg.ReadString();
            bool ok = pkg.ReadBool();
            string err = pkg.ReadString();
            int ver = pkg.ReadInt();
            // Acks for any party other than the last one opened are ignored.
            if (party != s_ackParty) return;                                 // about a bag this client is no longer in
            if (ok)
            {
                // s_acked is only ever raised, so an ack that arrives late cannot move it back.
                if (ver > s_acked) s_acked = ver;
                Settle();
                return;
            }
            // refused: the shared bag moved on underneath, or a second client won
            // that version first. Turning intake off is what keeps the failure
            // whole — without it the items are in the bag and in this inventory.
            if (s_box == null) return;                                   // already released
            // Once failed, WriteParty and Flush send nothing more for this bag.
            s_failed = true;
            // Dropping the waiting deposits leaves those items in the inventory; nothing is
            // removed for a change the server refused.
            s_pending.Clear();
            Say("Chest of Holding: your last change was not saved (" + err + "). Items you just put in are still in your inventory. Close and reopen it.");
            Jotunn.Logger.LogWarning("PartyBag: commit refused: " + err);
        }

        /// <summary>
        /// Server-side commit parts that have arrived but are not yet committed, keyed by party and
        /// sender.
        /// </summary>
        static readonly Dictionary<string, CommitBuf> s_commitBuf = new Dictionary<string, CommitBuf>();
        /// <summary>
        /// Block lengths as last sent or received, keyed by block name.
        /// </summary>
        static readonly Dictionary<string, int> s_lens = new Dictionary<string, int>();
        /// <summary>
        /// Time of the last size-cap message.
        /// </summary>
        static float s_capSaid = -999;
        /// <summary>
        /// Next is the part index expected next, and Chars is the running total of value characters
        /// received.
        /// </summary>
        sealed class CommitBuf { public int Next; public long Chars;
            public Dictionary<string, string> Kv = new Dictionary<string, string>(); }

        // ---- deposits: stay put until the server has the matching version ----
        sealed class Pending
        {
            /// <summary>
            /// Settle compares the item by reference and removes it only if it is still in the
            /// inventory.
            /// </summary>
            public ItemDrop.ItemData Item;         // reference only: used if removal turns out safe
            public int Amount;
            /// <summary>
            /// Stays at -1 until Flush stamps the version of the commit that carried this deposit.
            /// </summary>
            public int AckVer = -1;
        }
        /// <summary>
        /// Deposits whose stacks are still in the inventory.
        /// </summary>
        static readonly List<Pending> s_pending = new List<Pending>();

        /// <summary>Cosmetic, for the optimist line in the panel.</summary>
        public static int PendingCount { get { return s_pending.Count; } }

        /// <summary>Intake must not eat deposits still waiting: the item is being
        /// sent, and the answer decides which copy it ends up in.</summary>
        public static bool IsPending(ItemDrop.ItemData it)
        {
            // Matches by reference, not by item kind.
            foreach (Pending q in s_pending) if (q.Item == it) return true;
            return false;
        }
        public static bool Failed { get { return s_failed; } }

        /// <summary>Called by the writer when it puts an item into the bag. The stack is removed from the inventory only after the server confirms, and only if the item is still there in full.</summary>
        public static void QueueDeposit(ItemDrop.ItemData item, int amount)
        {
            // Queued unstamped; Flush stamps it once the bag's change has been written.
            s_pending.Add(new Pending { Item = item, Amount = amount });
        }

        static void Settle()
        {
            // With no local player, every confirmed deposit takes the branch that keeps both
            // copies.
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            // Runs backwards so that RemoveAt does not skip entries.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                Pending q = s_pending[i];
                // A deposit waits while it is unstamped or stamped above the confirmed version.
                if (q.AckVer < 0 || q.AckVer > s_acked) continue;            // not committed yet
                s_pending.RemoveAt(i);
                // For example, if 20 were deposited but the stack now holds 12, nothing is
                // removed, and both the chest's 20 and the inventory's 12 remain.
                if (inv != null && inv.ContainsItem(q.Item) && q.Item.m_stack >= q.Amount)
                    inv.RemoveItem(q.Item, q.Amount);
                else
                {
                    // Moved on its own while it waited: leave the inventory's copy alone and tell the truth: the party bag keeps BOTH.
                    Jotunn.Logger.LogWarning("PartyBag: a deposited stack was moved before the server confirmed it; the party bag keeps its copy.");
                    Say("Chest of Holding: an item you put in was moved before it was confirmed; the chest keeps a copy.");
                }
            }
        }

        /// <summary>Nothing else may be sent until the last change of the bag has been written: the answer can refuse a queued change, and the bag would not know.</summary>
        static void Flush()
        {
            // Only deposits not yet stamped make a flush worth trying.
            bool want = false;
            foreach (Pending q in s_pending) if (q.AckVer < 0) want = true;
            if (!want || s_box == null || s_failed) return;
            // While a write is in flight, the version it will end at is not yet settled.
            if (s_box.InFlight != 0) return;          // the last change is still being written: nothing may be stamped against it
            // The change must be out before deposits are stamped with its version.
            FefBagPersist.FlushNow(s_box);           // the change must be out before it is stamped
            // A bag that is still dirty or still writing after the flush means the change did not
            // go out this time.
            if (s_box.S.Dirty || s_box.InFlight != 0)
            {
                // s_failed can be set during FlushNow, because the local path delivers the ack
                // synchronously; a bag that stays dirty means the write was refused.
                if (s_failed || s_box.S.Dirty)        // a refused write sends the panel to read-only instead of waiting on a retry that cannot happen
                {
                    s_failed = true;
                    s_pending.Clear();
                    Say("Chest of Holding: the change could not be sent. Items you just put in are still in your inventory.");
                }
                return;                              // not sent yet
            }
            // s_ver has already been raised by WriteParty, so deposits settle once the server
            // confirms that version.
            foreach (Pending q in s_pending) if (q.AckVer < 0) q.AckVer = s_ver;
            // Settles at once in case the ack has already arrived, as it does on the local path.
            Settle();
        }

        static void Release()
        {
            // Does nothing when no bag is held, so repeated calls are harmless.
            if (s_box == null) return;
            // Deposits are stamped before the final write, so a close still carries them.
            Flush();                                        // whatever can still go, goes
            FefBagPersist.FlushNow(s_box);
            ZPackage pkg = new ZPackage();
            pkg.Write(s_party);
            // The server drops this client's hold on the bag.
            ToServer(RpcClose, pkg);
            FefBagPersist.Unregister(s_box);
            // s_ackParty is left as it is, so acks for this party still raise s_acked after the
            // bag is released.
            s_box = null; s_party = null;
        }

        static void EnsurePump()
        {
            // Only one pump ever exists.
            if (s_pumpGo != null) return;
            s_pumpGo = new GameObject("FEF_PartyBagPump");
            // Kept across scene loads, so Tick keeps running.
            UnityEngine.Object.DontDestroyOnLoad(s_pumpGo);
            s_pumpGo.AddComponent<FefPartyBagPump>();
        }

        /// <summary>Runs every frame from the pump; whatever can still go goes out.</summary>
        internal static void Tick()
        {
            // Does nothing when no bag is held.
            if (s_box == null) return;
            // The bag is released when its panel closes, shows another store, the player is gone
            // or the party changes.
            if (!FairyBagOfHolding.IsOpen || FairyBagOfHolding.Store != s_box
                || Player.m_localPlayer == null
                || PartyNow() != s_party)   // League bench: the World League is the trust line; the personal League only changes which party is opened
            {
                Release();
                return;
            }
            Flush();
            // The keep message goes out at most once every 15 seconds.
            if (Now - s_keep > 15f)
            {
                s_keep = Now;
                ZPackage pkg = new ZPackage();
                pkg.Write(s_party);
                ToServer(RpcKeep, pkg);
            }
        }
    }

    /// <summary>Drives the party bag: writes when a change is due and checks the party.</summary>
    public class FefPartyBagPump : MonoBehaviour
    {
        /// <summary>
        /// Runs the party bag step once per frame.
        /// </summary>
        void Update() { FefPartyBag.Tick(); }
    }
}
