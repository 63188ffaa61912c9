// FefBag, ADR 20: the write-behind store.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace FairyRace
{
    // ---- The store: the authoritative contents, ADR 20 SS3.3.2 --------------------
    public sealed class FefBagStore
    {
        /// <summary>
        /// Raised once per mutation, or once when the outermost batch ends if anything changed
        /// inside it.
        /// </summary>
        public event Action Changed;
        // The chest writes these back only on reset; per-record edits go through SetRecordStack/RemoveRecord.
        public event Action Reset;
        /// <summary>
        /// Names[i], NameIdx[Names[i]] == i and Info[i] describe the same prefab. Entries are only
        /// appended, except in CopyFrom, which rebuilds all three together.
        /// </summary>
        public readonly List<string> Names = new List<string>();
        public readonly Dictionary<string, int> NameIdx = new Dictionary<string, int>();
        public readonly List<BagPrefabInfo> Info = new List<BagPrefabInfo>();
        /// <summary>
        /// Counts holds anonymous units per kind. Totals adds the unique records' stacks on top.
        /// Keys whose value falls to zero or below are removed from both.
        /// </summary>
        public Dictionary<KindKey, long> Counts = new Dictionary<KindKey, long>();
        public Dictionary<KindKey, long> Totals = new Dictionary<KindKey, long>();
        /// <summary>
        /// One stack per unique record plus ceil(units / cap) per anonymous kind. For example, 250
        /// units at cap 100 count as 3 stacks.
        /// </summary>
        public long StackSum;
        // The field: every record, in file order. Chunking only matters on disk; a replicated chest travels whole.
        public List<BagRec> Recs = new List<BagRec>();
        /// <summary>
        /// Maps record id to its position in Recs. Swap-removal keeps it in step.
        /// </summary>
        Dictionary<int, int> _idIndex = new Dictionary<int, int>();
        /// <summary>
        /// Ids start at 1 and only increase, so an id is never reused within one store. Ids are not
        /// written to disk, so Decode renumbers them on every load.
        /// </summary>
        int _nextId = 1;
        /// <summary>
        /// Chunk numbers are record index / ChunkSize.
        /// </summary>
        readonly HashSet<int> _dirtyChunks = new HashSet<int>();
        bool _dirtyHeader;
        // Version counts content changes (interface parity). Rev is the save's own decision (ADR 20
        // SS3.4.1): only the snapshot advances it, and the chest compares it to the zdo copy - not
        // to Version - to know whether what it holds is current.
        public int Version;
        // The resolver queue hook: run once per prefab, on first ask (ADR 20 SS3.3.6).
        public System.Action<int> Resolver;
        // PrefabVersion counts changes a GROUPING MODE depends on but the row list doesn't: a prefab's
        // category arrives late, so records carried in uninterpreted and regrouping has to redraw.
        public int PrefabVersion;
        public int Rev;
        /// <summary>
        /// The Rev the decoded save carried.
        /// </summary>
        public int LoadedRev;
        public bool Dirty => _dirtyHeader || _dirtyChunks.Count > 0;
        /// <summary>
        /// Ceiling division: 1025 records make 2 chunks, and 0 records make 0 chunks.
        /// </summary>
        public int ChunkCount => (Recs.Count + ChunkSize - 1) / ChunkSize;
        public int UniqueCount => Recs.Count;
        /// <summary>
        /// Sums Totals, so unique record stacks are included. The cost is O(distinct keys) on every
        /// read.
        /// </summary>
        public long Units
        {
            get
            {
                long s = 0;
                foreach (long v in Totals.Values) s += v;
                return s;
            }
        }
        // --- Batching ---
        // A bag operation is one change, but it is composed of several small ones. Inside a batch the
        // Changed notifications are deferred, so the chest sees one change.
        int _batch;
        bool _batchChanged;
        public bool InBatch { get { return _batch > 0; } }
        /// <summary>
        /// Batches nest. Only the outermost EndBatch can fire.
        /// </summary>
        public void BeginBatch() { _batch++; }
        public void EndBatch()
        {
            // An unmatched EndBatch clamps the depth back to zero instead of leaving it negative.
            if (--_batch > 0) return;
            _batch = 0;
            if (_batchChanged) { _batchChanged = false; Fire(); }
        }
        /// <summary>
        /// Forces the next snapshot to rewrite the header and every chunk that currently exists.
        /// </summary>
        public void MarkAllDirty()
        {
            _dirtyHeader = true;
            for (int c = 0; c < ChunkCount; c++) _dirtyChunks.Add(c);
        }
        /// <summary>
        /// Marks nothing dirty, so on its own it never causes a save.
        /// </summary>
        public void NotifyChanged()
        {
            Version++;
            PrefabVersion++;
            if (_batch > 0) { _batchChanged = true; return; }
            Fire();
        }
        // Every mutation bumps Version and marks exactly the chunks it touched.
        void Touch(bool header, int chunk = -1)
        {
            Version++;
            if (header) _dirtyHeader = true;
            if (chunk >= 0) _dirtyChunks.Add(chunk);
            if (_batch > 0) { _batchChanged = true; return; }
            Fire();
        }
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot null it.
        /// </summary>
        void Fire() { var ev = Changed; if (ev != null) ev(); }
        // --- name interning ------------------------------------------------------
        public int PrefabIndex(string name)
        {
            int idx;
            if (NameIdx.TryGetValue(name, out idx)) return idx;
            idx = Names.Count;
            Names.Add(name);
            NameIdx[name] = idx;
            Info.Add(new BagPrefabInfo());
            PrefabVersion++;
            _dirtyHeader = true;
            return idx;
        }
        /// <summary>
        /// Resolved is set before the resolver runs. A resolver that asks for the same prefab again
        /// therefore does not re-enter, and each prefab is resolved at most once.
        /// </summary>
        public BagPrefabInfo InfoOf(int prefab)
        {
            var info = Info[prefab];
            if (!info.Resolved)
            {
                info.Resolved = true;
                var r = Resolver;
                if (r != null) r(prefab);
            }
            return info;
        }
        /// <summary>
        /// An unset or zero MaxStack counts as 1, which keeps Stacks from dividing by zero.
        /// </summary>
        int CapOf(int prefab)
        {
            var info = InfoOf(prefab);
            return info.MaxStack >= 1 ? info.MaxStack : 1;
        }
        /// <summary>
        /// Rounds up: 250 units at cap 100 gives 3. Zero or negative units give 0.
        /// </summary>
        static long Stacks(long units, int cap) { return units <= 0 ? 0 : (units + cap - 1) / cap; }
        public void RecomputeStacks()
        {
            long s = Recs.Count;
            foreach (var kv in Counts) s += Stacks(kv.Value, CapOf(kv.Key.Prefab));
            StackSum = s;
        }
        /// <summary>
        /// Keeps Info[prefab].Keys listing exactly the keys with a positive total. A key is added
        /// when its total crosses above zero and removed when the total drops back.
        /// </summary>
        void AddTotal(KindKey k, long delta)
        {
            long cur;
            Totals.TryGetValue(k, out cur);
            long v = cur + delta;
            if (v <= 0) { if (cur > 0) { Totals.Remove(k); Info[k.Prefab].Keys.Remove(k); PrefabVersion++; } }
            else { Totals[k] = v; if (cur <= 0) { Info[k.Prefab].Keys.Add(k); PrefabVersion++; } }
        }
        // --- anonymous stacks ----------------------------------------------------
        public long AddCount(KindKey k, long n)
        {
            if (n == 0) return 0;
            long cur;
            Counts.TryGetValue(k, out cur);
            // A removal is clamped to what is held: with 5 units held and n = -8, n becomes -5.
            // The caller gets back the delta actually applied.
            if (n < 0 && -n > cur) n = -cur;
            if (n == 0) return 0;
            int cap = CapOf(k.Prefab);
            long before = Stacks(cur, cap);
            long next = cur + n;
            long after = Stacks(next, cap);
            if (next <= 0) Counts.Remove(k); else Counts[k] = next;
            StackSum += after - before;
            Info[k.Prefab].Units += n;
            AddTotal(k, n);
            // Anonymous counts live in the header, so no chunk is marked.
            Touch(true);
            return n;
        }
        public long CountOf(KindKey k)
        {
            long c;
            Counts.TryGetValue(k, out c);
            return c;
        }
        public long TotalOf(KindKey k)
        {
            long t;
            Totals.TryGetValue(k, out t);
            return t;
        }
        // --- unique records ------------------------------------------------------
        // Each part of the record insert gets its own profiling mark.
        public int AddRecord(BagRec r)
        {
            r.Id = _nextId++;
            var info = InfoOf(r.Prefab);
            int chunk;
            using (FefBagMarks.Scope("FefBag.Rec.lists"))
            {
            // KindPos is the record's slot in info.Ids. RemoveRecord relies on it for O(1)
            // removal.
            r.KindPos = info.Ids.Count;
            info.Ids.Add(r.Id);
            // This is the record's index in Recs, not yet a chunk number.
            chunk = Recs.Count;
            Recs.Add(r);
            _idIndex[r.Id] = chunk; }
            if (info.Expanded) PrefabVersion++;
            // Each unique record is one stack, whatever its Stack.
            StackSum++;
            info.UniqueUnits += r.Stack;
            using (FefBagMarks.Scope("FefBag.Rec.total"))
            { AddTotal(r.Key, r.Stack); }
            using (FefBagMarks.Scope("FefBag.Rec.touch"))
            { Touch(true, chunk / ChunkSize); }
            return r.Id;
        }
        public bool TryGet(int id, out BagRec r)
        {
            int i;
            if (_idIndex.TryGetValue(id, out i)) { r = Recs[i]; return true; }
            r = default(BagRec);
            return false;
        }
        // Swap-with-the-last removal (store SS3.3.4): the moved record's id is in hand already, so its
        // index entry and kind list entry are updated directly - no scan of either list.
        public bool RemoveRecord(int id)
        {
            int idx;
            if (!_idIndex.TryGetValue(id, out idx)) return false;
            var rec = Recs[idx];
            var info = Info[rec.Prefab];
            // The removed id's slot in the kind list takes that list's last id.
            int last = info.Ids.Count - 1;
            int movedId = info.Ids[last];
            info.Ids[rec.KindPos] = movedId;
            info.Ids.RemoveAt(last);
            int j;
            // Skipped when the removed record was itself last in its kind list.
            if (movedId != id && _idIndex.TryGetValue(movedId, out j))
            {
                var moved = Recs[j];
                moved.KindPos = rec.KindPos;
                Recs[j] = moved;
            }
            int lastChunk = Recs.Count - 1;
            // The last record fills the hole. Its old chunk loses an entry and its new chunk gains
            // it, so both are dirtied.
            if (idx != lastChunk)
            {
                var moved = Recs[lastChunk];
                Recs[idx] = moved;
                _idIndex[moved.Id] = idx;
                _dirtyChunks.Add(lastChunk / ChunkSize);
            }
            Recs.RemoveAt(lastChunk);
            _idIndex.Remove(id);
            if (info.Expanded) PrefabVersion++;
            StackSum--;
            info.UniqueUnits -= rec.Stack;
            AddTotal(rec.Key, -rec.Stack);
            Touch(true, idx / ChunkSize);
            return true;
        }
        /// <summary>
        /// An unknown id is ignored. StackSum does not change, because the record is still one
        /// stack.
        /// </summary>
        public void SetRecordStack(int id, int stack)
        {
            int idx;
            if (!_idIndex.TryGetValue(id, out idx)) return;
            var rec = Recs[idx];
            int delta = stack - rec.Stack;
            if (delta == 0) return;
            rec.Stack = stack;
            Recs[idx] = rec;
            Info[rec.Prefab].UniqueUnits += delta;
            AddTotal(rec.Key, delta);
            Touch(true, idx / ChunkSize);
        }
        // ADR 19.1: Stackable is whatever the anonymous units grouped by - a plain sum. World level cuts the union.
        public long CountByPrefabs(List<int> prefabs, int quality, bool matchWorldLevel, int worldLevel)
        {
            long s = 0;
            for (int i = 0; i < prefabs.Count; i++)
            {
                var keys = Info[prefabs[i]].Keys;
                for (int k = 0; k < keys.Count; k++)
                {
                    var key = keys[k];
                    if (quality >= 0 && key.Quality != quality) continue;
                    if (matchWorldLevel && key.WorldLevel < worldLevel) continue;
                    long t;
                    Totals.TryGetValue(key, out t);
                    s += t;
                }
            }
            return s;
        }

        // --- snapshot (saver thread reads this; no lock needed: main thread never mutates it) ---
        // Capture is O(dirty) for chunks plus O(names + distinct-keys) to copy the dictionaries the
        // main thread keeps mutating.
        public FefBagStore.Snapshot TakeSnapshot(bool everything = false)
        {
            // Returns null when nothing is pending, unless a full capture is asked for.
            if (!Dirty && !everything) return null;
            // Each capture advances Rev, and the snapshot carries the new value.
            var s = new FefBagStore.Snapshot { RecCount = Recs.Count, ChunkTotal = ChunkCount, Rev = ++Rev };
            // Names are only appended, so a copy of the same length has the same contents.
            // CopyFrom nulls the cache when it rebuilds.
            if (_namesCopy == null || _namesCopy.Length != Names.Count) _namesCopy = Names.ToArray();
            s.Names = _namesCopy;
            s.CountKeys = new KindKey[Counts.Count];
            s.CountVals = new long[Counts.Count];
            int ii = 0;
            foreach (var kv in Counts) { s.CountKeys[ii] = kv.Key; s.CountVals[ii] = kv.Value; ii++; }
            var which = new List<int>();
            if (everything) { for (int i = 0; i < ChunkCount; i++) which.Add(i); }
            else which.AddRange(_dirtyChunks);
            foreach (int c in which)
            {
                // Removals may have shrunk Recs below a chunk that was marked dirty earlier.
                if (c >= ChunkCount) continue;
                // The last chunk may be partial. With 2500 records, chunk 2 starts at 2048 and
                // holds 452.
                int start = c * ChunkSize, n = Math.Min(ChunkSize, Recs.Count - start);
                var copy = new BagRec[n];
                Recs.CopyTo(start, copy, 0, n);
                s.Chunks.Add(new KeyValuePair<int, BagRec[]>(c, copy));
            }
            // Cleared at capture time. Anything changed after this point dirties its chunks again.
            _dirtyHeader = false;
            _dirtyChunks.Clear();
            return s;
        }

        public sealed class Snapshot
        {
            public string[] Names;
            public KindKey[] CountKeys;
            public long[] CountVals;
            public readonly List<KeyValuePair<int, BagRec[]>> Chunks = new List<KeyValuePair<int, BagRec[]>>();
            public int RecCount, Rev, ChunkTotal;
        }
        string[] _namesCopy;

        // --- serialise / deserialise ---------------------------------------------
        static void WV(System.IO.BinaryWriter w, ulong v)
        {
            // 7 bits per byte, low bits first, with the high bit meaning more follows. For
            // example, 300 is written as 0xAC 0x02.
            while (v >= 0x80) { w.Write((byte)(v | 0x80)); v >>= 7; }
            w.Write((byte)v);
        }
        static ulong RV(System.IO.BinaryReader r)
        {
            ulong v = 0; int s = 0;
            while (true) { byte b = r.ReadByte(); v |= (ulong)(b & 0x7f) << s; if (b < 0x80) break; s += 7; }
            return v;
        }
        /// <summary>
        /// Zigzag encoding keeps small values of either sign short: 0→0, -1→1, 1→2, -2→3.
        /// </summary>
        static ulong Zig(long v) { return (ulong)((v << 1) ^ (v >> 63)); }
        static long Unzig(ulong v) { return (long)(v >> 1) ^ -((long)(v & 1)); }

        /// <summary>
        /// Records 0..1023 go to chunk 0, records 1024..2047 to chunk 1, and so on.
        /// </summary>
        public const int ChunkSize = 1024;
        /// <summary>
        /// Decode rejects any other version.
        /// </summary>
        public const int FormatVersion = 2;

        /// <summary>
        /// The key "" holds the header. The other keys are decimal chunk numbers, and only the
        /// captured chunks appear.
        /// </summary>
        public static Dictionary<string, string> Encode(FefBagStore.Snapshot s)
        {
            var data = new Dictionary<string, string>();
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
                // Field order here must match the reads in Decode.
                WV(w, FormatVersion); WV(w, (ulong)s.Rev); WV(w, (ulong)s.RecCount); WV(w, (ulong)s.ChunkTotal);
                WV(w, (ulong)s.Names.Length);
                foreach (var n in s.Names) w.Write(n);
                WV(w, (ulong)s.CountKeys.Length);
                for (int i = 0; i < s.CountKeys.Length; i++)
                {
                    var k = s.CountKeys[i];
                    WV(w, (ulong)k.Prefab); w.Write(k.Quality); w.Write(k.WorldLevel); WV(w, Zig(k.Variant)); WV(w, (ulong)s.CountVals[i]);
                }
                byte[] gz = Gz(ms);
                data[""] = Convert.ToBase64String(gz);
            }
            // Chunk blobs share nothing, so they are encoded in parallel; output order is preserved.
            var enc = new string[s.Chunks.Count];
            // Each task writes only its own slot of enc.
            System.Threading.Tasks.Parallel.For(0, s.Chunks.Count, ci => { enc[ci] = EncodeChunk(s.Chunks[ci].Value); });
            for (int ci = 0; ci < enc.Length; ci++) data[s.Chunks[ci].Key.ToString()] = enc[ci];
            return data;
        }

        // One chunk's columnar record blob (string table shared within the chunk).
        static string EncodeChunk(BagRec[] recs)
        {
            int n = recs.Length;
            var strs = new List<string>(); var si = new Dictionary<string, int>();
            var crIdx = new int[n]; var cuIdx = new int[n];
            // Crafter names and custom strings share one table.
            for (int i = 0; i < n; i++) { crIdx[i] = Intern(recs[i].CrafterName, strs, si); cuIdx[i] = Intern(recs[i].Custom, strs, si); }
            using (var ms = new System.IO.MemoryStream(n * 16 + 256))
            using (var w = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
                WV(w, (ulong)n); WV(w, (ulong)strs.Count);
                foreach (var s in strs) w.Write(s);
                for (int i = 0; i < n; i++) WV(w, (ulong)recs[i].Prefab);
                for (int i = 0; i < n; i++) WV(w, (ulong)recs[i].Stack);
                for (int i = 0; i < n; i++) w.Write(recs[i].Quality);
                for (int i = 0; i < n; i++) w.Write(recs[i].WorldLevel);
                for (int i = 0; i < n; i++) WV(w, Zig(recs[i].Variant));
                for (int i = 0; i < n; i++) w.Write(recs[i].Durability);
                for (int i = 0; i < n; i++) WV(w, Zig(recs[i].CrafterId));
                for (int i = 0; i < n; i++) WV(w, (ulong)crIdx[i]);
                for (int i = 0; i < n; i++) WV(w, (ulong)cuIdx[i]);
                byte[] gz = Gz(ms);
                return Convert.ToBase64String(gz);
            }
        }

        // Deflate dominates the encode cost, so every blob is compressed at the fastest level.
        static byte[] Gz(System.IO.MemoryStream raw)
        {
            using (var op = new System.IO.MemoryStream(Math.Max(256, (int)raw.Length / 3)))
            {
                // leaveOpen: the output is read after the gzip stream has flushed and closed.
                using (var gz = new System.IO.Compression.GZipStream(op, System.IO.Compression.CompressionLevel.Fastest, true))
                    gz.Write(raw.GetBuffer(), 0, (int)raw.Length);
                // Read after the gzip stream is disposed, so its trailer has been written.
                return op.ToArray();
            }
        }

        /// <summary>
        /// Table indices are 1-based, and 0 stands for null or empty. An empty string therefore
        /// decodes as null.
        /// </summary>
        static int Intern(string v, List<string> strs, Dictionary<string, int> idx)
        {
            if (string.IsNullOrEmpty(v)) return 0; // 0 = null or empty, 1.. = table
            int i;
            if (!idx.TryGetValue(v, out i)) { strs.Add(v); i = strs.Count; idx[v] = i; }
            return i;
        }

        public static FefBagStore Decode(string header, Func<int, string> chunk)
        {
            var st = new FefBagStore();
            int chunkTotal;
            bool shifted = false;
            using (var mh = Gunz(header))
            using (var r = new System.IO.BinaryReader(mh, System.Text.Encoding.UTF8))
            {
                int ver = (int)RV(r);
                if (ver != FormatVersion) throw new System.IO.InvalidDataException("bag format " + ver);
                st.LoadedRev = (int)RV(r);
                st.Rev = st.LoadedRev;
                // The stored record count is skipped, because the chunks themselves supply the
                // records.
                RV(r); chunkTotal = (int)RV(r);
                int nn = ReadLen(r);
                // Re-interning in file order reproduces the indices that keys and records refer
                // to.
                for (int i = 0; i < nn; i++) st.PrefabIndex(r.ReadString());
                int nc = ReadLen(r);
                for (int i = 0; i < nc; i++)
                {
                    var k = new KindKey { Prefab = (int)RV(r), Quality = r.ReadByte(), WorldLevel = r.ReadByte(), Variant = (short)Unzig(RV(r)) };
                    if (k.Prefab < 0 || k.Prefab >= st.Info.Count) throw new System.IO.InvalidDataException("bag prefab " + k.Prefab);
                    long cnt = (long)RV(r);
                    // Totals start as the anonymous counts, and the records below add their stacks
                    // on top.
                    st.Counts[k] = cnt; st.Totals[k] = cnt; st.Info[k.Prefab].Units += cnt; st.Info[k.Prefab].Keys.Add(k);
                }
            }
            for (int c = 0; c < chunkTotal; c++)
            {
                string xml = chunk(c);
                // A missing chunk is skipped, and the records after it move up to fill its place.
                if (string.IsNullOrEmpty(xml)) { shifted = true; continue; }
                using (var ms = Gunz(xml))
                using (var rd = new System.IO.BinaryReader(ms, System.Text.Encoding.UTF8))
                {
                    int n = ReadLen(rd);
                    int sn = ReadLen(rd);
                    var strs = new string[sn + 1]; // 0 = null, 1..sn = table
                    for (int i = 1; i <= sn; i++) strs[i] = rd.ReadString();
                    var recs = new BagRec[n];
                    for (int i = 0; i < n; i++) recs[i].Prefab = (int)RV(rd);
                    for (int i = 0; i < n; i++) recs[i].Stack = (int)RV(rd);
                    for (int i = 0; i < n; i++) recs[i].Quality = rd.ReadByte();
                    for (int i = 0; i < n; i++) recs[i].WorldLevel = rd.ReadByte();
                    for (int i = 0; i < n; i++) recs[i].Variant = (short)Unzig(RV(rd));
                    for (int i = 0; i < n; i++) recs[i].Durability = rd.ReadSingle();
                    for (int i = 0; i < n; i++) recs[i].CrafterId = Unzig(RV(rd));
                    for (int i = 0; i < n; i++) recs[i].CrafterName = StrAt(strs, RV(rd));
                    for (int i = 0; i < n; i++) recs[i].Custom = StrAt(strs, RV(rd));
                    for (int i = 0; i < n; i++)
                    {
                        if (recs[i].Prefab < 0 || recs[i].Prefab >= st.Info.Count) { shifted = true; continue; } // torn chunk, header hadn't landed
                        var rec = recs[i];
                        // Ids are not saved, so they are assigned fresh in load order.
                        rec.Id = st._nextId++;
                        var inf = st.Info[rec.Prefab];
                        rec.KindPos = inf.Ids.Count;
                        inf.Ids.Add(rec.Id);
                        inf.UniqueUnits += rec.Stack;
                        st._idIndex[rec.Id] = st.Recs.Count;
                        st.Recs.Add(rec);
                        KindKey tk = rec.Key;
                        long cu; st.Totals.TryGetValue(tk, out cu);
                        if (cu <= 0) inf.Keys.Add(tk);
                        st.Totals[tk] = cu + rec.Stack;
                    }
                }
            }
            st.Reserve();
            // Every capacity above is sized for the chest we loaded, and the player is about to start
            // adding to it: grow each list ONCE now rather than in the middle of a user's first gather.
            st._dirtyHeader = false;
            // Nothing loaded is pending a write, including the header that PrefabIndex marked
            // dirty, unless records moved to other chunks; then everything is rewritten.
            st._dirtyChunks.Clear();
            if (shifted) st.MarkAllDirty();
            return st;
        }
        // A count of entries that each take at least one byte cannot exceed the bytes left.
        static int ReadLen(System.IO.BinaryReader r)
        {
            ulong v = RV(r);
            var bs = r.BaseStream;
            // This check runs before the narrowing cast to int.
            if (v > (ulong)(bs.Length - bs.Position)) throw new System.IO.InvalidDataException("bag length " + v);
            return (int)v;
        }
        static string StrAt(string[] strs, ulong i)
        {
            if (i >= (ulong)strs.Length) throw new System.IO.InvalidDataException("bag string " + i);
            return strs[(int)i];
        }
        static System.IO.MemoryStream Gunz(string b64)
        {
            var m = new System.IO.MemoryStream();
            using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(b64)))
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            { var buf = new byte[65536]; int n; while ((n = gz.Read(buf, 0, buf.Length)) > 0) m.Write(buf, 0, n); }
            // The stream is rewound so the reader starts at the first decompressed byte.
            m.Position = 0;
            return m;
        }
        // One decode -> one Reserve. _idIndex was rebuilt with default growth, so it doubled through
        // many passes over its final size, each one a full rehash. A fresh sized dictionary is the
        // same contents at final capacity.
        void Reserve()
        {
            // Headroom is at least 2048 or an eighth of the record count. For example, 40000
            // records give a capacity of 45000.
            Recs.Capacity = Recs.Count + Math.Max(2048, Recs.Count / 8);
            var fresh = new Dictionary<int, int>(Recs.Count + Math.Max(2048, Recs.Count / 8));
            foreach (var kv in _idIndex) fresh[kv.Key] = kv.Value;
            _idIndex = fresh;
            // Per-prefab id lists: reserve the big ones.
            foreach (var pi in Info) if (pi.Ids.Count > 64) pi.Ids.Capacity = pi.Ids.Count + Math.Max(256, pi.Ids.Count / 4);
        }

        // --- instance side ---
        public void CopyFrom(FefBagStore o)
        {
            // clear-and-copy, not `st = o`: the BagBox holds references to these objects.
            Names.Clear(); NameIdx.Clear(); Info.Clear(); _namesCopy = null;
            // Re-interning creates fresh Info objects in the same order as o.
            foreach (var n in o.Names) PrefabIndex(n);
            Counts = o.Counts; Totals = o.Totals;
            for (int i = 0; i < o.Info.Count; i++)
            {
                var dst = Info[i]; var src = o.Info[i];
                dst.Units = src.Units; dst.UniqueUnits = src.UniqueUnits;
                dst.Ids = src.Ids; dst.Keys = src.Keys;
            }
            Recs = o.Recs; _idIndex = o._idIndex; _nextId = o._nextId;
            Rev = o.Rev; LoadedRev = o.LoadedRev;
            // The copied state counts as matching its save, unless the source was marked for a
            // rewrite (a load whose records moved to other chunks).
            _dirtyHeader = o._dirtyHeader; _dirtyChunks.Clear(); _dirtyChunks.UnionWith(o._dirtyChunks);
            Version++; PrefabVersion++;
            // Raises Reset, not Changed, so listeners rebuild rather than patch.
            var ev = Reset; if (ev != null) ev();
        }

    }
}
