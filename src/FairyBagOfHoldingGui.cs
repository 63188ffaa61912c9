/*
 * Draws and drives the bag-of-holding browser as an IMGUI window, either standalone on the left of
 * the screen or inside a screen rectangle supplied through EmbedScreenRect. Each OnGUI pass asks
 * NeedRebuild whether anything has changed since the last build. If so, RebuildCore scans the
 * store into compact rows, orders them with a packed-key radix sort (or a comparison sort when
 * there are too many prefabs for the key), and gives each row a vertical position. DrawList draws
 * only the rows inside the scroll view and acts on clicks after the view closes. Destroying items
 * goes through a pending request set by AskTrash and settled by the confirm panel; opening the bag
 * spawns a local decorative chest, and Update closes the bag when the inventory context goes away.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// One instance lives on a persistent object created by Ensure, and the static helpers reach it
    /// through s_instance; while no instance exists, most static entry points do nothing or return
    /// a default.
    /// </summary>
    public class FairyBagOfHoldingGui : MonoBehaviour
    {
        private static FairyBagOfHoldingGui s_instance;
        private GameObject _chest;
        private string _search = "";
        private bool _typing;
        private Vector2 _scroll;
        private Rect _windowRect;
        private Rect _trashRect;
        /// <summary>
        /// Screen-pixel rectangle, not GUI units, that switches OnGUI to the embedded layout; OnGUI
        /// divides it by the current scale, and Update also checks it while the inventory is
        /// closing.
        /// </summary>
        public static Rect? EmbedScreenRect;
        private static Texture2D s_starOn;
        private static Texture2D s_starOff;
        /// <summary>
        /// Control name given to the search field, so OnGUI can tell whether IMGUI focus is on it
        /// and take that focus away once typing has ended.
        /// </summary>
        private const string SearchControl = "FEFBagSearch";
        /// <summary>
        /// Height of every list row in GUI units; the embedded layout also uses it as the height of
        /// the trash area below the list.
        /// </summary>
        private const float RowH = 46f;
        /// <summary>
        /// A prefab with more than this many records shows as one collapsed row until it is
        /// expanded.
        /// </summary>
        private const int CollapseOver = 50;
        /// <summary>
        /// Extra space above the first row of each category when sorting by type, where the
        /// category heading is drawn.
        /// </summary>
        private const float HeaderH = 26f;
        /// <summary>
        /// Compact value-type row used for the whole built list. Type 0 is one kind (a KindKey with
        /// a positive count), 1 is a single record identified by Id, 2 stands for a collapsed block
        /// of records, and 255 marks an id whose record was missing during the build. Header is -1,
        /// or the category index whose heading sits above the row, and Y is the row's top in
        /// scroll-view coordinates.
        /// </summary>
        private struct WRow
        {
            public KindKey Key;
            public int Id;
            public int Prefab;
            public int Header;
            public long Total;
            public float Y;
            public byte Type;
        }
        /// <summary>
        /// Reference-type twin of WRow, made only for rows that get drawn so it can keep the label
        /// and count strings between frames; LabelTotal and TextTotal hold the value each cached
        /// string was built for, with -1 meaning nothing is cached yet.
        /// </summary>
        private sealed class Row
        {
            public byte Type;
            public KindKey Key;
            public int Id;
            public int Prefab;
            public long Total;
            public float Y;
            public int Header = -1;
            public string Label;
            public long LabelTotal = -1;
            public string TotalText;
            public long TextTotal = -1;
        }
        /// <summary>
        /// _wr holds the final sorted, laid-out rows, of which the first _wrN are valid; _wrTmp
        /// holds the unsorted rows of the scan; _rowObj runs parallel to _wr with lazily made Row
        /// objects. These arrays are only ever replaced by larger ones, so rebuilds reuse their
        /// storage.
        /// </summary>
        private WRow[] _wr = new WRow[0];
        private WRow[] _wrTmp = new WRow[0];
        private Row[] _rowObj = new Row[0];
        private int _wrN;
        /// <summary>
        /// Total height of the laid-out rows and headings, which sizes the scroll view.
        /// </summary>
        private float _contentH;
        /// <summary>
        /// Snapshot of the inputs the last rebuild used; NeedRebuild compares each one with its
        /// current value. The starting values (_dirty true, the -1 markers, a null search) make the
        /// first pass build the list.
        /// </summary>
        private bool _dirty = true;
        private string _listSearch;
        private FairyBagOfHolding.SortMode _listSort;
        private int _listFavs = -1;
        private int _stackCount;
        private long _unitCount;
        private bool _listLoading;
        private int _listPV = -1;
        private int _listV = -1;
        /// <summary>
        /// Creates the Row for index i from its WRow the first time it is needed and keeps it until
        /// the next rebuild clears the slot, so the per-row string caches last as long as the list
        /// is unchanged.
        /// </summary>
        private Row RowAt(int i)
        {
            Row r = _rowObj[i];
            if (r == null)
            {
                WRow w = _wr[i];
                r = new Row
                {
                    Type = w.Type,
                    Key = w.Key,
                    Id = w.Id,
                    Prefab = w.Prefab,
                    Header = w.Header,
                    Total = w.Total,
                    Y = w.Y
                };
                _rowObj[i] = r;
            }
            return r;
        }
        /// <summary>
        /// PerfRowCount and PerfRow expose the built rows by index; i must be below PerfRowCount,
        /// and the values are the ones captured at build time, not live counts.
        /// </summary>
        public int PerfRowCount => _wrN;
        public void PerfRow(int i, out int prefab, out byte type, out long total)
        {
            WRow w = _wr[i];
            prefab = w.Prefab;
            type = w.Type;
            total = w.Total;
        }
        /// <summary>
        /// Cached summary line, with the stack count, unit count and layout it was made for; a
        /// _countLineStacks of -2 means the cached text is the loading message.
        /// </summary>
        private string _countLine;
        private long _countLineUnits = -1;
        private int _countLineStacks = -1;
        private bool _countLineEmbedded;
        /// <summary>
        /// The store the rows were last built from; HookBag forces a rebuild when a different store
        /// shows up.
        /// </summary>
        private BagBox _hooked;
        /// <summary>
        /// Shared name of the item waiting for destroy confirmation, or an empty string when
        /// nothing is pending or no instance exists.
        /// </summary>
        public static string PendingTrash =>
            s_instance != null && s_instance._trashItem != null ? s_instance._trashItem.m_shared.m_name : "";
        /// <summary>
        /// Creates the single GUI object on the first call and marks it to survive scene loads;
        /// later calls return the same instance.
        /// </summary>
        public static FairyBagOfHoldingGui Ensure()
        {
            if (s_instance == null)
            {
                GameObject go = new GameObject("FEF_BagOfHoldingGui");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<FairyBagOfHoldingGui>();
            }
            return s_instance;
        }

        /// <summary>
        /// Converts the screen-space mouse position (pixels, origin at the bottom left) into the
        /// scaled GUI space (origin at the top left) that the stored rectangles use. Example: at a
        /// screen height of 1080 and scale 1, a mouse at (100, 1000) becomes (100, 80); at scale 2
        /// it becomes (50, 40).
        /// </summary>
        private static Vector2 MouseGui()
        {
            float k = Scale();
            Vector3 m = Input.mousePosition;
            return new Vector2(m.x / k, (Screen.height - m.y) / k);
        }
        /// <summary>
        /// Hit-tests against the rectangles stored by the last OnGUI pass, so it can run outside
        /// OnGUI; this check and MouseOverTrash both report false while the bag is closed.
        /// </summary>
        public static bool MouseOverWindow()
        {
            return s_instance != null && FairyBagOfHolding.IsOpen && s_instance._windowRect.Contains(MouseGui());
        }
        public static bool MouseOverTrash()
        {
            return s_instance != null && FairyBagOfHolding.IsOpen && s_instance._trashRect.Contains(MouseGui());
        }
        /// <summary>
        /// The GUI scale is the screen height relative to 1080, clamped to 0.75..2.5, times the
        /// accessibility factor. Example: 2160 px gives 2.0, and 720 px gives 0.667, which is
        /// clamped to 0.75; either result is then multiplied by UiScale.
        /// </summary>
        private static float Scale()
        {
            return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f) * FefAccessibility.UiScale;
        }
        /// <summary>
        /// Resets the per-open state (empty search, scroll at the top, forced rebuild, no pending
        /// destroy) and then places the decorative chest.
        /// </summary>
        public void OnOpened(Player p)
        {
            _search = "";
            _scroll = Vector2.zero;
            _dirty = true;
            CancelTrash();
            SpawnChest(p);
        }
        /// <summary>
        /// Drops keyboard focus so keystrokes go back to the game, removes the chest, cancels any
        /// pending destroy and leaves favorite-marking mode.
        /// </summary>
        public void OnClosed()
        {
            _typing = false;
            GUIUtility.keyboardControl = 0;
            if (_chest != null)
            {
                Destroy(_chest);
            }
            _chest = null;
            CancelTrash();
            FairyBagOfHolding.FavoriteMode = false;
        }
        /// <summary>
        /// The pending destroy request. A non-null _trashItem means the confirm panel is up and
        /// OnGUI disables the other controls; _trashKind chooses between destroying the whole kind
        /// and destroying _trashAmount from _trashFrom.
        /// </summary>
        private ItemDrop.ItemData _trashItem;
        private Inventory _trashFrom;
        private int _trashAmount;
        private bool _trashKind;
        /// <summary>
        /// Records a destroy request without acting on it; the confirm panel drawn by OnGUI later
        /// calls ConfirmTrash or CancelTrash. A new request replaces any pending one, and the panel
        /// counts an amount of zero or less as the whole stack.
        /// </summary>
        public static void AskTrash(ItemDrop.ItemData item, Inventory from, int amount, bool wholeKind)
        {
            FairyBagOfHoldingGui g = Ensure();
            g._trashItem = item;
            g._trashFrom = from;
            g._trashAmount = amount;
            g._trashKind = wholeKind;
        }
        /// <summary>
        /// Clearing _trashItem is what ends the pending state; the amount and kind flags are left
        /// as they are until the next AskTrash overwrites them.
        /// </summary>
        public static void CancelTrash()
        {
            if (s_instance == null)
            {
                return;
            }
            s_instance._trashItem = null;
            s_instance._trashFrom = null;
        }
        /// <summary>
        /// Carries out the pending request and returns what the destroy call reports, or 0 when
        /// nothing is pending. Afterwards the request is cleared and the list marked dirty, because
        /// destroyed items change which rows exist.
        /// </summary>
        public static int ConfirmTrash()
        {
            FairyBagOfHoldingGui g = s_instance;
            if (g == null || g._trashItem == null)
            {
                return 0;
            }
            int n;
            if (g._trashKind)
            {
                n = FairyBagOfHolding.DestroyKind(g._trashItem);
            }
            else
            {
                n = FairyBagOfHolding.DestroyFromInventory(g._trashItem, g._trashFrom, g._trashAmount);
            }
            CancelTrash();
            g._dirty = true;
            return n;
        }
        /// <summary>
        /// Only a change of store object marks the list dirty, so calling this every pass with the
        /// same store costs a single reference comparison.
        /// </summary>
        private void HookBag(BagBox bag)
        {
            if (ReferenceEquals(_hooked, bag))
            {
                return;
            }
            _hooked = bag;
            _dirty = true;
        }
        /// <summary>
        /// True when anything the list depends on has moved: explicit dirtiness, the search text,
        /// the sort mode, the favorite count, the catalog (prefab) version or the loading state.
        /// The bag's content version counts only under Amount sort, where prefab order depends on
        /// amounts; drawn totals are read live from the store, so the other modes do not rebuild
        /// for count changes alone.
        /// </summary>
        private bool NeedRebuild(BagBox bag)
        {
            return _dirty || _listSearch != _search || _listSort != FairyBagOfHolding.CurrentSort
                || _listFavs != FairyBagOfHolding.FavoriteCount || bag.S.PrefabVersion != _listPV
                || bag.Loading != _listLoading || (_listSort == FairyBagOfHolding.SortMode.Amount && bag.S.Version != _listV);
        }
        /// <summary>
        /// Counts rebuilds since load; RebuildList increments it before each build.
        /// </summary>
        public static int ListRebuilds;
        private void RebuildList(BagBox bag)
        {
            ListRebuilds++;
            using (FefBagMarks.Scope("FefBag.Window"))
            {
                RebuildCore(bag);
            }
        }
        /// <summary>
        /// Grows the scan buffer to at least need entries, adding half its length plus 64 so that
        /// repeated small growths do not resize every time. Example: a length of 100 and a need of
        /// 120 give max(120, 100 + 50 + 64) = 214.
        /// </summary>
        private void GrowTmp(int need)
        {
            if (_wrTmp.Length >= need)
            {
                return;
            }
            int n = Math.Max(need, _wrTmp.Length + _wrTmp.Length / 2 + 64);
            Array.Resize(ref _wrTmp, n);
        }
        /// <summary>
        /// Rebuilds _wr in three phases: scan the store into _wrTmp, sort a permutation of those
        /// rows, then copy them into _wr in sorted order while assigning Y positions and category
        /// headings. The snapshot fields are taken first, so NeedRebuild stays false until
        /// something changes again.
        /// </summary>
        private void RebuildCore(BagBox bag)
        {
            _dirty = false;
            _listSearch = _search;
            _listSort = FairyBagOfHolding.CurrentSort;
            _listFavs = FairyBagOfHolding.FavoriteCount;
            FefBagStore store = bag.S;
            _listPV = store.PrefabVersion;
            _listV = store.Version;
            _listLoading = bag.Loading;
            // Clears only the Row objects of the previous list, so RowAt recreates them from the
            // new rows instead of showing stale labels.
            if (_rowObj.Length != 0)
            {
                Array.Clear(_rowObj, 0, Math.Min(_wrN, _rowObj.Length));
            }
            _wrN = 0;
            _contentH = 0f;
            // While the store is loading, the list stays empty and both counts read zero; DrawList
            // then shows the loading line instead.
            if (bag.Loading)
            {
                _stackCount = 0;
                _unitCount = 0;
                return;
            }
            // The category names are computed once for the nine category indexes 0..8: lower-cased
            // for search matching and localized for headings.
            if (s_catLower == null)
            {
                s_catLower = new string[9];
                s_catLabel = new string[9];
                for (int c = 0; c < 9; c++)
                {
                    s_catLower[c] = FairyBagOfHolding.CategoryName(c).ToLowerInvariant();
                    s_catLabel[c] = FefLoc.L(FairyBagOfHolding.CategoryName(c));
                }
            }
            // The search ignores case and surrounding spaces; an empty search matches every
            // prefab.
            string search = (_search ?? "").Trim().ToLowerInvariant();
            // Each shown prefab contributes its kind rows, then either one
            // collapsed row or a reserved block for its record rows.
            int pos = 0;
            using (FefBagMarks.Scope("FefBag.Window.scan"))
            {
                // s_blk[p] receives the start index in _wrTmp of prefab p's block of record rows,
                // or -1 when it has no block (filtered out, no records, or collapsed); s_blkIds[p]
                // keeps the id list that the block mirrors.
                int n = store.Info.Count;
                if (s_blk.Length < n)
                {
                    s_blk = new int[n + 64];
                    s_blkIds = new List<int>[n + 64];
                }
                int total = 0;
                for (int p = 0; p < n; p++)
                {
                    s_blk[p] = -1;
                    BagPrefabInfo q = store.InfoOf(p);
                    if (q.Keys.Count == 0)
                    {
                        continue;
                    }
                    // A prefab is shown when the search is a substring of its lowered name or of
                    // its category's lowered name; the category index is clamped to the table's
                    // range 0..8.
                    if (search.Length > 0 && !q.Lower.Contains(search) && !s_catLower[Mathf.Clamp(q.Category, 0, 8)].Contains(search))
                    {
                        continue;
                    }
                    int m = q.Ids.Count;
                    // Reserves room for every kind row plus either the whole record block or the
                    // single collapsed row, so the writes that follow stay in bounds.
                    GrowTmp(pos + q.Keys.Count + Math.Max(1, m));
                    List<KindKey> h = q.Keys;
                    for (int j = 0; j < h.Count; j++)
                    {
                        KindKey k = h[j];
                        long count = store.CountOf(k);
                        // A kind whose count is zero or below produces no row.
                        if (count <= 0)
                        {
                            continue;
                        }
                        _wrTmp[pos++] = new WRow
                        {
                            Type = 0,
                            Key = k,
                            Id = 0,
                            Prefab = p,
                            Total = count
                        };
                    }
                    if (m == 0)
                    {
                        continue;
                    }
                    // With more than CollapseOver records and no expansion, the prefab gets one
                    // type-2 row; its Total is the number of records and its Key comes from the
                    // first record, which gives the row an icon. Example: 51 records give one row,
                    // while 50 records give 50 record rows.
                    if (m > CollapseOver && !q.Expanded)
                    {
                        store.TryGet(q.Ids[0], out BagRec r);
                        _wrTmp[pos++] = new WRow
                        {
                            Type = 2,
                            Key = r.Key,
                            Id = 0,
                            Prefab = p,
                            Total = m
                        };
                    }
                    else
                    {
                        // Expanded or small blocks are only reserved here; one of the two passes
                        // below fills in their record rows, and total counts the reserved slots.
                        s_blk[p] = pos;
                        s_blkIds[p] = q.Ids;
                        pos += m;
                        total += m;
                    }
                }
                // When the blocks cover a good share of the records, one pass
                // over the records fills them through each record's kind
                // position; any mismatch falls back to the per-id lookup.
                bool whole = total * 4 >= store.Recs.Count;
                // The threshold is a quarter of all records. With 1000 records, 300 reserved slots
                // take the single pass (1200 >= 1000), while 200 do not (800 < 1000) and go to the
                // per-id lookup.
                if (whole && total > 0)
                {
                    List<BagRec> recs = store.Recs;
                    int kept = 0;
                    for (int i = 0; i < recs.Count; i++)
                    {
                        BagRec r = recs[i];
                        int at = s_blk[r.Prefab];
                        if (at < 0)
                        {
                            continue;
                        }
                        List<int> ids = s_blkIds[r.Prefab];
                        int po = r.KindPos;
                        // A record's KindPos must point at its own id in its prefab's id list, and
                        // the unsigned cast also rejects negative positions. On the first mismatch
                        // the pass stops, and the fallback below overwrites every reserved slot,
                        // so rows already written need no undoing.
                        if ((uint)po >= (uint)ids.Count || ids[po] != r.Id)
                        {
                            whole = false;
                            break;
                        }
                        _wrTmp[at + po] = new WRow
                        {
                            Type = 1,
                            Key = new KindKey(r.Prefab, r.Quality, r.WorldLevel, r.Variant),
                            Id = r.Id,
                            Prefab = r.Prefab,
                            Total = r.Stack
                        };
                        kept++;
                    }
                    // Fewer writes than reserved slots means some slots were never filled, so the
                    // per-id pass runs as well.
                    if (kept != total)
                    {
                        whole = false;
                    }
                }
                bool stale = false;
                if (!whole && total > 0)
                {
                    // The per-id pass writes every reserved slot from a store lookup, in the order
                    // of each block's id list.
                    for (int p = 0; p < n; p++)
                    {
                        int at = s_blk[p];
                        if (at < 0)
                        {
                            continue;
                        }
                        List<int> ids = s_blkIds[p];
                        for (int i = 0; i < ids.Count; i++)
                        {
                            if (store.TryGet(ids[i], out BagRec r))
                            {
                                _wrTmp[at + i] = new WRow
                                {
                                    Type = 1,
                                    Key = r.Key,
                                    Id = r.Id,
                                    Prefab = p,
                                    Total = r.Stack
                                };
                            }
                            else
                            {
                                // Ids without a record are marked and dropped below.
                                _wrTmp[at + i] = new WRow { Type = 255 };
                                stale = true;
                            }
                        }
                    }
                }
                // Compacts _wrTmp in place, keeping the order and dropping the marked slots; pos
                // shrinks by the number of slots dropped.
                if (stale)
                {
                    int keep = 0;
                    for (int i = 0; i < pos; i++)
                    {
                        if (_wrTmp[i].Type != 255)
                        {
                            _wrTmp[keep++] = _wrTmp[i];
                        }
                    }
                    pos = keep;
                }
            }
            // The stack count is capped at int.MaxValue so it fits the int field.
            _stackCount = (int)Math.Min(int.MaxValue, store.StackSum);
            _unitCount = store.Units;
            List<BagPrefabInfo> info = store.Info;
            // rank gives each prefab its position in name order, and both sort paths use it.
            int[] rank = NameRanks(store);
            int cnt = pos;
            if (s_perm.Length < cnt)
            {
                s_perm = new int[cnt + cnt / 4 + 64];
                s_perm2 = new int[s_perm.Length];
            }
            // perm starts as the identity, and the sort rearranges it so that perm[i] is the
            // _wrTmp index of the i-th row. Both sort paths keep equal rows in index order: the
            // radix sort is stable, and the fallback comparer ends on the index.
            int[] perm = s_perm;
            for (int i = 0; i < cnt; i++)
            {
                perm[i] = i;
            }
            bool byCat = _listSort == FairyBagOfHolding.SortMode.Type;
            bool byAmt = _listSort == FairyBagOfHolding.SortMode.Amount;
            using (FefBagMarks.Scope("FefBag.Window.sort"))
            {
                // KeySort returns false only when there are too many prefabs for its packed key;
                // the rows are then sorted with Order, which compares the same fields in the same
                // sequence.
                if (!KeySort(store, _wrTmp, perm, cnt, info, rank, byCat, byAmt))
                {
                    WRow[] tmp = _wrTmp;
                    Array.Sort(perm, 0, cnt, Comparer<int>.Create((int ia, int ib) =>
                    {
                        int s = Order(info, rank, tmp[ia], tmp[ib], byCat, byAmt);
                        return s != 0 ? s : ia.CompareTo(ib);
                    }));
                }
            }
            using (FefBagMarks.Scope("FefBag.Window.layout"))
            {
                if (_wr.Length < cnt)
                {
                    _wr = new WRow[cnt + cnt / 4 + 64];
                }
                if (_rowObj.Length < cnt)
                {
                    _rowObj = new Row[_wr.Length];
                }
                // Rows are laid out top to bottom, RowH apart; under Type sort a HeaderH gap goes
                // before the first row of each new category, and because rows are sorted by
                // category first, each heading appears once. Example: two rows of category 0
                // followed by one of category 3 get Y = 26, 72 and 144, with _contentH = 190.
                float y = 0f;
                int lastCat = -1;
                for (int i = 0; i < cnt; i++)
                {
                    WRow r = _wrTmp[perm[i]];
                    r.Header = -1;
                    if (byCat)
                    {
                        int cat = info[r.Prefab].Category;
                        if (cat != lastCat)
                        {
                            r.Header = cat;
                            y += HeaderH;
                            lastCat = cat;
                        }
                    }
                    r.Y = y;
                    y += RowH;
                    _wr[i] = r;
                }
                _wrN = cnt;
                _contentH = y;
            }
        }
        // LSD radix sort over 11-bit digits; a digit every key shares is skipped.
        private static long[] s_keys;
        private static long[] s_keys2;
        private static readonly int[] s_hist = new int[2048];
        /// <summary>
        /// Sorts keys in ascending order and moves perm along with them. Inputs under 48 entries
        /// use an insertion sort; larger ones take 11-bit passes at shifts 0 to 55, switching back
        /// and forth between the given arrays and the static scratch arrays. Keys are expected to
        /// be non-negative, because a set sign bit would land in the top pass's digit and place
        /// such keys after the positive ones.
        /// </summary>
        private static void RadixSort(long[] keys, int[] perm, int cnt)
        {
            if (cnt < 2)
            {
                return;
            }
            if (cnt < 48)
            {
                for (int i = 1; i < cnt; i++)
                {
                    long k = keys[i];
                    int p = perm[i];
                    int j = i - 1;
                    while (j >= 0 && keys[j] > k)
                    {
                        keys[j + 1] = keys[j];
                        perm[j + 1] = perm[j];
                        j--;
                    }
                    keys[j + 1] = k;
                    perm[j + 1] = p;
                }
                return;
            }
            // The scratch arrays are grown to the input arrays' length, so a pass can write any
            // index below cnt.
            if (s_keys2 == null || s_keys2.Length < keys.Length)
            {
                s_keys2 = new long[keys.Length];
            }
            if (s_perm2.Length < perm.Length)
            {
                s_perm2 = new int[perm.Length];
            }
            long[] k0 = keys;
            long[] k1 = s_keys2;
            int[] p0 = perm;
            int[] p1 = s_perm2;
            int[] cnt2 = s_hist;
            for (int shift = 0; shift < 64; shift += 11)
            {
                Array.Clear(cnt2, 0, cnt2.Length);
                for (int i = 0; i < cnt; i++)
                {
                    cnt2[(int)((k0[i] >> shift) & 2047)]++;
                }
                // When a single digit value holds all cnt keys, the pass could not change the
                // order, so it is skipped. For instance, when every key is below 2^55, the top
                // pass finds digit 0 everywhere.
                bool all = false;
                for (int v = 0; v < cnt2.Length; v++)
                {
                    if (cnt2[v] == cnt)
                    {
                        all = true;
                        break;
                    }
                }
                if (all)
                {
                    continue;
                }
                // Turns the counts into start offsets (an exclusive prefix sum), then scatters the
                // keys in input order; equal digits keep their previous order, which makes each
                // pass stable.
                int pos = 0;
                for (int v = 0; v < cnt2.Length; v++)
                {
                    int c = cnt2[v];
                    cnt2[v] = pos;
                    pos += c;
                }
                for (int i = 0; i < cnt; i++)
                {
                    long k = k0[i];
                    int d = cnt2[(int)((k >> shift) & 2047)]++;
                    k1[d] = k;
                    p1[d] = p0[i];
                }
                long[] tk = k0;
                k0 = k1;
                k1 = tk;
                int[] tp = p0;
                p0 = p1;
                p1 = tp;
            }
            // After an odd number of performed passes, the result sits in the scratch arrays and
            // is copied back; keys are copied too, so callers see them sorted.
            if (p0 != perm)
            {
                Array.Copy(p0, perm, cnt);
                Array.Copy(k0, keys, cnt);
            }
        }
        /// <summary>
        /// Sorts with one 64-bit key per row that encodes the whole Order comparison, then radix
        /// sorts the keys. It returns true when it sorted (or there was nothing to sort), and false
        /// when more than 0x3FFF prefabs leave no room in the key, in which case the caller must
        /// use the comparison sort.
        /// </summary>
        private static bool KeySort(FefBagStore store, WRow[] rows, int[] perm, int cnt,
            List<BagPrefabInfo> info, int[] rank, bool byCategory, bool byAmount)
        {
            int np = info.Count;
            if (np > 0x3FFF || cnt < 2)
            {
                return np <= 0x3FFF;
            }
            // The per-prefab order is cached per store, rank table, sort mode
            // and catalog version (and bag version when sorting by amount).
            int mode = (byCategory ? 1 : 0) | (byAmount ? 2 : 0);
            // prim[p] is prefab p's position in the prefab order: category, then amount
            // descending, then name rank, then index. The index tie-break makes every position
            // unique.
            int[] prim;
            if (s_prim != null && ReferenceEquals(s_primStore, store) && ReferenceEquals(s_primRank, rank)
                && s_primMode == mode && s_prim.Length == np && s_primPV == store.PrefabVersion
                && (!byAmount || s_primV == store.Version))
            {
                prim = s_prim;
            }
            else
            {
                using (FefBagMarks.Scope("FefBag.Window.sort.prim"))
                {
                    int[] order = new int[np];
                    for (int i = 0; i < np; i++)
                    {
                        order[i] = i;
                    }
                    Array.Sort(order, (a, b) =>
                    {
                        BagPrefabInfo pa = info[a];
                        BagPrefabInfo pb = info[b];
                        int c;
                        if (byCategory && (c = pa.Category.CompareTo(pb.Category)) != 0)
                        {
                            return c;
                        }
                        // Amount compares b before a, so larger Units plus UniqueUnits come first.
                        if (byAmount && (c = (pb.Units + pb.UniqueUnits).CompareTo(pa.Units + pa.UniqueUnits)) != 0)
                        {
                            return c;
                        }
                        if ((c = rank[a].CompareTo(rank[b])) != 0)
                        {
                            return c;
                        }
                        return a.CompareTo(b);
                    });
                    // Inverts the sorted list into a position table: order[i] = p becomes prim[p]
                    // = i.
                    prim = new int[np];
                    for (int i = 0; i < np; i++)
                    {
                        prim[order[i]] = i;
                    }
                    s_prim = prim;
                    s_primStore = store;
                    s_primRank = rank;
                    s_primMode = mode;
                    s_primV = store.Version;
                    s_primPV = store.PrefabVersion;
                }
            }
            if (s_keys == null || s_keys.Length < cnt)
            {
                s_keys = new long[cnt + cnt / 4 + 64];
            }
            long[] keys = s_keys;
            for (int i = 0; i < cnt; i++)
            {
                // Counts wider than their field rank at the cap instead of
                // spilling into the bits above.
                long c = Math.Min(rows[i].Total, 0x7FFFFF);
                // Key layout from high bits to low: prefab position in bits 49..62; 255 minus
                // quality in bits 41..48, so higher quality sorts first; variant plus 0x8000 in
                // bits 25..40, which keeps negative variants below positive ones; row type in bits
                // 23..24; and 0x7FFFFF minus the count in bits 0..22, so larger counts sort first.
                // Example: position 3, quality 2, variant 0, type 0 and count 10 give 3<<49 |
                // 253<<41 | 0x8000<<25 | 0x7FFFF5.
                keys[i] = ((long)prim[rows[i].Prefab] << 49)
                    | ((long)(255 - Math.Min(255, (int)rows[i].Key.Quality)) << 41)
                    | ((long)(rows[i].Key.Variant + 0x8000) << 25)
                    | ((long)rows[i].Type << 23)
                    | (0x7FFFFF - c);
            }
            using (FefBagMarks.Scope("FefBag.Window.sort.keys"))
            {
                RadixSort(keys, perm, cnt);
            }
            return true;
        }
        private static string[] s_catLower;
        private static string[] s_catLabel;
        private static GUIContent s_favOn;
        private static GUIContent s_favOff;
        private static GUIContent s_trashTip;
        private static int[] s_prim;
        private static int[] s_primRank;
        private static FefBagStore s_primStore;
        private static int s_primMode;
        private static int s_primV;
        private static int s_primPV;
        private static int[] s_blk = new int[0];
        private static List<int>[] s_blkIds = new List<int>[0];
        private static int[] s_perm = new int[0];
        private static int[] s_perm2 = new int[0];
        private static int[] s_rank;
        private static FefBagStore s_rankStore;
        private static int s_rankFor = -1;
        // One shared tie-break rank per prefab instead of per-comparison
        // string compares; refreshed when the store or its prefab count changes.
        private static int[] NameRanks(FefBagStore s)
        {
            if (s_rank != null && ReferenceEquals(s_rankStore, s) && s_rankFor == s.Info.Count && s_rank.Length == s.Info.Count)
            {
                return s_rank;
            }
            int n = s.Info.Count;
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
            }
            List<BagPrefabInfo> inf = s.Info;
            Array.Sort(order, delegate (int a, int b)
            {
                int c = string.Compare(inf[a].Lower, inf[b].Lower, StringComparison.CurrentCultureIgnoreCase);
                return c != 0 ? c : a.CompareTo(b);
            });
            // Names that compare equal under a current-culture, case-insensitive comparison share
            // a rank, and the rank rises only when the name changes, so later comparisons break
            // such ties by prefab index. Example: "axe", "Axe" and "bow" get ranks 0, 0 and 1.
            int[] rank = new int[n];
            int r = 0;
            for (int i = 0; i < n; i++)
            {
                if (i > 0 && string.Compare(inf[order[i]].Lower, inf[order[i - 1]].Lower, StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    r++;
                }
                rank[order[i]] = r;
            }
            s_rank = rank;
            s_rankStore = s;
            s_rankFor = n;
            return rank;
        }
        /// <summary>
        /// Comparison used when KeySort cannot pack keys, so it must stay in step with the key
        /// layout there: category (Type sort), amount descending (Amount sort), name rank, prefab
        /// index, quality descending, variant ascending, row type, then total descending. Unlike
        /// the key, it does not cap the totals.
        /// </summary>
        private static int Order(List<BagPrefabInfo> info, int[] rank, WRow a, WRow b, bool byCategory, bool byAmount)
        {
            BagPrefabInfo pa = info[a.Prefab];
            BagPrefabInfo pb = info[b.Prefab];
            int c;
            if (byCategory && (c = pa.Category.CompareTo(pb.Category)) != 0)
            {
                return c;
            }
            if (byAmount && (c = (pb.Units + pb.UniqueUnits).CompareTo(pa.Units + pa.UniqueUnits)) != 0)
            {
                return c;
            }
            if ((c = rank[a.Prefab].CompareTo(rank[b.Prefab])) != 0)
            {
                return c;
            }
            if (a.Prefab != b.Prefab)
            {
                return a.Prefab.CompareTo(b.Prefab);
            }
            if ((c = b.Key.Quality.CompareTo(a.Key.Quality)) != 0)
            {
                return c;
            }
            if ((c = a.Key.Variant.CompareTo(b.Key.Variant)) != 0)
            {
                return c;
            }
            if (a.Type != b.Type)
            {
                return a.Type.CompareTo(b.Type);
            }
            return b.Total.CompareTo(a.Total);
        }
        /// <summary>
        /// Builds the row text from the prefab's display name, adding a quality tag only for items
        /// whose maximum quality is above 1, and a record count with a hint on collapsed rows. The
        /// cache is keyed by that count (0 for other rows), so a collapsed row's text follows the
        /// prefab's current number of records.
        /// </summary>
        private string LabelOf(BagBox bag, Row r)
        {
            long collapsed = r.Type == 2 ? bag.S.Info[r.Prefab].Ids.Count : 0;
            if (r.Label != null && r.LabelTotal == collapsed)
            {
                return r.Label;
            }
            BagPrefabInfo info = bag.S.InfoOf(r.Prefab);
            string s = info.Display;
            ItemDrop prefab = info.Tag as ItemDrop;
            if (r.Type != 2 && prefab != null && prefab.m_itemData.m_shared.m_maxQuality > 1)
            {
                s = s + "  <color=#E8B04A>q" + r.Key.Quality + "</color>";
            }
            if (r.Type == 2)
            {
                s = s + "  <color=#9AA0B0>(" + collapsed + " items - click to open)</color>";
            }
            r.Label = FefLoc.L(s);
            r.LabelTotal = collapsed;
            return r.Label;
        }
        /// <summary>
        /// The loading text is cached under the -2 marker. Otherwise the line is rebuilt only when
        /// the stack count, unit count or layout differs from the cached one; the embedded form is
        /// shorter so it fits beside the title.
        /// </summary>
        private string CountLine(BagBox bag, bool embedded)
        {
            if (bag.Loading)
            {
                if (_countLineStacks != -2 || _countLine == null)
                {
                    _countLine = FefLoc.L("Opening the bag...");
                    _countLineStacks = -2;
                }
                return _countLine;
            }
            int stacks = (int)Math.Min(int.MaxValue, bag.S.StackSum);
            long units = bag.S.Units;
            if (_countLine == null || stacks != _countLineStacks || units != _countLineUnits || embedded != _countLineEmbedded)
            {
                _countLineStacks = stacks;
                _countLineUnits = units;
                _countLineEmbedded = embedded;
                _countLine = FefLoc.L(embedded
                    ? stacks + " stacks, " + units + " items, weightless"
                    : stacks + " stacks, " + units + " items. Weightless, and always usable for building and crafting.");
            }
            return _countLine;
        }
        /// <summary>
        /// Lets other code build the shared styles before the window first draws; like EnsureStyles
        /// it reads GUI.skin, so it has to run during a GUI pass.
        /// </summary>
        internal static void WarmStyles()
        {
            EnsureStyles();
        }
        private static GUIStyle s_title;
        private static GUIStyle s_text;
        private static GUIStyle s_small;
        private static GUIStyle s_btn;
        private static GUIStyle s_btnOn;
        private static GUIStyle s_row;
        private static GUIStyle s_count;
        private static GUIStyle s_header;
        private static GUIStyle s_field;
        private static GUIStyle s_center;
        private static GUIStyle s_countRight;
        private static GUIStyle s_titleLeft;
        private static string s_emptyText;
        private string _nothingFor;
        private string _nothingText;
        /// <summary>
        /// Builds all styles once: s_title is set first and stands for the whole set, so later
        /// calls return at once. Derived styles copy their base (s_small from s_text, s_center and
        /// s_countRight from s_small, and so on), so a color set on a base before the copy carries
        /// over.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_title != null)
            {
                return;
            }
            FefValheimArt.Ensure();
            Color beige = FefValheimArt.Beige;
            s_title = new GUIStyle(GUI.skin.label)
            {
                fontSize = 30,
                alignment = TextAnchor.MiddleCenter,
                font = FefLoc.Font(FefValheimArt.Norse)
            };
            s_title.normal.textColor = FefValheimArt.TitleColor;
            s_text = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                font = FefLoc.Font(FefValheimArt.Averia),
                richText = true,
                wordWrap = false
            };
            s_text.normal.textColor = beige;
            s_small = new GUIStyle(s_text)
            {
                fontSize = 14,
                wordWrap = true
            };
            s_small.normal.textColor = FefValheimArt.Dim;
            s_center = new GUIStyle(s_small)
            {
                alignment = TextAnchor.MiddleCenter
            };
            s_countRight = new GUIStyle(s_small)
            {
                alignment = TextAnchor.MiddleRight
            };
            s_header = new GUIStyle(s_text)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold
            };
            s_header.normal.textColor = FefValheimArt.Orange;
            s_row = new GUIStyle(s_text)
            {
                alignment = TextAnchor.MiddleLeft,
                fontSize = 17
            };
            s_count = new GUIStyle(s_text)
            {
                alignment = TextAnchor.LowerRight,
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };
            s_btn = FefValheimArt.ButtonStyle(16, false);
            s_btnOn = FefValheimArt.ButtonStyle(16, true);
            s_field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 16,
                font = FefLoc.Font(FefValheimArt.Averia),
                padding = new RectOffset(8, 8, 5, 5)
            };
            s_field.normal.background = s_field.focused.background = s_field.hover.background = FefValheimArt.Field;
            s_field.border = new RectOffset(3, 3, 3, 3);
            s_field.normal.textColor = beige;
            s_field.focused.textColor = Color.white;
            s_field.hover.textColor = beige;
            // The star textures are made only if missing and are kept for later reuse.
            if (s_starOn == null)
            {
                s_starOn = MakeStar(new Color(1f, 0.8f, 0.2f), new Color(0.35f, 0.22f, 0.02f));
            }
            if (s_starOff == null)
            {
                s_starOff = MakeStar(new Color(0.3f, 0.3f, 0.3f, 0.55f), new Color(0.75f, 0.75f, 0.75f, 0.8f));
            }
        }
        /// <summary>
        /// Runs for each IMGUI event while the bag is open. Every control uses a fixed rectangle,
        /// so the Layout event is skipped. Styles, the store hook and Tab handling come before any
        /// control, and the scale matrix is restored on every exit after it has been set.
        /// </summary>
        private void OnGUI()
        {
            if (!FairyBagOfHolding.IsOpen)
            {
                // A closed window clears the search-focus flag, so no stale value is left behind.
                FairyBagOfHolding.SearchFocused = false;
                return;
            }
            FefImguiSkin.Use();
            BagBox bag = FairyBagOfHolding.Store;
            if (bag == null)
            {
                return;
            }
            Event ev = Event.current;
            if (ev.type == EventType.Layout)
            {
                return;
            }
            EnsureStyles();
            HookBag(bag);
            if (ev.type == EventType.KeyDown)
            {
                // Tab is consumed so IMGUI does not move keyboard focus between controls; when the
                // user is not typing, focus is dropped as well.
                if (ev.keyCode == KeyCode.Tab || ev.character == '\t')
                {
                    ev.Use();
                    if (!_typing)
                    {
                        GUIUtility.keyboardControl = 0;
                    }
                }
            }
            // Favorite stars over the inventory grid.
            if (ev.type == EventType.Repaint)
            {
                // The stars are placed in raw screen coordinates, so they are drawn before the
                // scale matrix is applied.
                DrawInventoryStars();
            }
            float s = Scale();
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float guiW = Screen.width / s;
            float guiH = Screen.height / s;
            // Standalone window: 560 units wide or 34% of the screen width, whichever is smaller,
            // starting a third of the way down, at least 340 tall and otherwise ending 145 units
            // above the bottom. Example: 1920x1080 at scale 1 gives a width of 560, a top of 356.4
            // and a height of 578.6.
            float w = Mathf.Min(560f, guiW * 0.34f);
            float top = guiH * 0.33f;
            float height = Mathf.Max(340f, guiH - top - 145f);
            _windowRect = new Rect(guiW * 0.012f, top, w, height);
            // With an embed rectangle the browser draws inside it and leaves
            // out its own panel art.
            bool embedded = EmbedScreenRect.HasValue;
            if (embedded)
            {
                Rect e = EmbedScreenRect.Value;
                _windowRect = new Rect(e.x / s, e.y / s, e.width / s, e.height / s);
                w = _windowRect.width;
            }
            Vector2 mouse = ev.mousePosition;
            if (!embedded)
            {
                FefValheimArt.DrawPanel(_windowRect);
            }
            float x = _windowRect.x + 22f;
            float innerW = w - 44f;
            float y = _windowRect.y + 14f;
            // While a destroy confirmation is pending, every control below is disabled;
            // GUI.enabled is turned back on before the confirm panel is drawn, so that panel's
            // buttons still work.
            GUI.enabled = _trashItem == null;
            if (embedded)
            {
                x = _windowRect.x + 6f;
                innerW = w - 12f;
                y = _windowRect.y + 2f;
            }
            if (embedded)
            {
                const float titleW = 220f;
                Rect titleR = new Rect(x, y, titleW, 32f);
                string s0 = FefLoc.L(FairyBagOfHolding.StoreTitle);
                GUIStyle left = s_titleLeft ?? (s_titleLeft = new GUIStyle(s_title) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.Max(18, s_title.fontSize - 6) });
                GUI.Label(titleR, s0, left);
                // The embedded header shows counts right away, so the list is rebuilt here; the
                // later check then finds nothing changed.
                if (NeedRebuild(bag))
                {
                    RebuildList(bag);
                }
                GUI.Label(new Rect(x + titleW, y + 8f, innerW - titleW, 20f), CountLine(bag, true), s_countRight);
                y += 2f;
            }
            else
            {
                GUI.Label(new Rect(_windowRect.x, y, w, 40f), FefLoc.L(FairyBagOfHolding.StoreTitle), s_title);
            }
            if (!embedded && GUI.Button(new Rect(_windowRect.xMax - 92f, y + 6f, 70f, 30f), FefLoc.L("Close"), s_btn))
            {
                // Closing returns early, so GUI.enabled and the matrix are restored here as well.
                GUI.enabled = true;
                FairyBagOfHolding.Close();
                InventoryGui.instance?.Hide();
                GUI.matrix = prev;
                return;
            }
            y += embedded ? 34f : 44f;
            if (NeedRebuild(bag))
            {
                RebuildList(bag);
            }
            if (!embedded)
            {
                GUI.Label(new Rect(x, y, innerW, 20f), CountLine(bag, false), s_small);
                y += 24f;
            }
            float splitW = embedded ? innerW * 0.5f : innerW;
            if (!embedded)
            {
                GUI.Label(new Rect(x, y + 4f, 64f, 24f), FefLoc.L("Search"), s_text);
            }
            Rect fieldRect = embedded
                ? new Rect(x, y, splitW - 40f, 30f)
                : new Rect(x + 66f, y, innerW - 66f - 36f, 30f);
            if (ev.type == EventType.MouseDown)
            {
                // Typing starts when you click into the field; a click anywhere
                // else hands plain keystrokes back to the game.
                _typing = fieldRect.Contains(mouse);
            }
            GUI.SetNextControlName(SearchControl);
            // The search text is limited to 40 characters; NeedRebuild already ran earlier in this
            // pass, so a change shows up on the next pass.
            _search = GUI.TextField(fieldRect, _search ?? "", 40, s_field);
            if (GUI.Button(new Rect(fieldRect.xMax + 4f, y, 32f, 30f), "x", s_btn))
            {
                _search = "";
                _typing = false;
                GUI.FocusControl(null);
            }
            if (_typing && ev.type == EventType.KeyDown)
            {
                // Escape, Return and keypad Enter end typing and are marked used, so later IMGUI
                // controls in this pass ignore them.
                if (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    _typing = false;
                    ev.Use();
                }
            }
            // Once typing has ended, focus is taken off the field so it stops receiving
            // keystrokes.
            if (!_typing && GUI.GetNameOfFocusedControl() == SearchControl)
            {
                GUI.FocusControl(null);
            }
            // Published on every pass, so other code can see whether the search field has the
            // keyboard.
            FairyBagOfHolding.SearchFocused = _typing;
            // The embedded field shows a placeholder while empty and unfocused.
            if (embedded && string.IsNullOrEmpty(_search) && !_typing && ev.type == EventType.Repaint)
            {
                GUI.Label(new Rect(fieldRect.x + 8f, fieldRect.y + 4f, fieldRect.width - 10f, 22f), FefLoc.L("Search the bag..."), s_small);
            }
            if (!embedded)
            {
                y += 36f;
            }
            float sortX = embedded ? x + splitW + 6f : x + 66f;
            float sortW = embedded ? innerW - splitW - 6f : innerW - 66f;
            if (!embedded)
            {
                GUI.Label(new Rect(x, y + 4f, 64f, 24f), FefLoc.L("Sort"), s_text);
            }
            FairyBagOfHolding.SortMode cur = FairyBagOfHolding.CurrentSort;
            // The three sort buttons share the width with 4-unit gaps; button v maps straight to
            // SortMode value v, so the labels must follow the enum's numeric order.
            float btnW = (sortW - 8f) / 3f;
            string[] labs = { "Type", "Name", "Amount" };
            for (int v = 0; v < 3; v++)
            {
                FairyBagOfHolding.SortMode mode = (FairyBagOfHolding.SortMode)v;
                if (GUI.Button(new Rect(sortX + v * (btnW + 4f), y, btnW, 30f), FefLoc.L(labs[v]), cur == mode ? s_btnOn : s_btn))
                {
                    FairyBagOfHolding.SetSort(mode);
                }
            }
            y += 36f;
            // Three action buttons span the inner width with 6-unit gaps between them.
            float b3 = (innerW - 12f) / 3f;
            if (GUI.Button(new Rect(x, y, b3, 32f), FefLoc.L("Put in everything"), s_btn))
            {
                FairyBagOfHolding.DepositAll();
            }
            if (GUI.Button(new Rect(x + b3 + 6f, y, b3, 32f), FefLoc.L("Restock"), s_btn))
            {
                FairyBagOfHolding.Restock();
            }
            bool fav = FairyBagOfHolding.FavoriteMode;
            if (GUI.Button(new Rect(x + 2f * (b3 + 6f), y, b3, 32f), FefLoc.L(fav ? "Marking favorites: on" : "Mark favorites"), fav ? s_btnOn : s_btn))
            {
                FairyBagOfHolding.FavoriteMode = !fav;
            }
            y += 38f;
            if (FefPartyBag.InParty)
            {
                // In a party, this button switches between the player's own bag and the shared
                // one; which of the two is showing is read from the current store.
                bool onShared = FefPartyBag.IsParty(FairyBagOfHolding.Store);
                if (GUI.Button(new Rect(x, y, innerW, 30f), FefLoc.L(onShared ? "Back to my bag" : "Chest of Holding"), onShared ? s_btnOn : s_btn))
                {
                    if (onShared)
                    {
                        FairyBagOfHolding.Open();
                    }
                    else
                    {
                        FefPartyBag.Open();
                    }
                }
                y += 36f;
            }
            // A companion's store offers taking everything that fits at once.
            if (FairyBagOfHolding.StoreIsCompanion)
            {
                if (GUI.Button(new Rect(x, y, innerW, 30f), new GUIContent(FefLoc.L("Take all"), FefLoc.L("Everything that fits goes to your inventory. Shift-click a row to take all of that kind.")), s_btn))
                {
                    FairyBagOfHolding.TakeAllFromStore();
                }
                y += 36f;
            }
            if (fav)
            {
                GUI.Label(new Rect(x, y, innerW, 36f), FefLoc.L("<color=#FFD24A>Click items in your inventory to favorite or unfavorite them.</color> You keep one full stack of a favorite (and of anything equipped) when you put everything in or stash; Restock tops it back up."), s_small);
                y += 38f;
            }
            // The favorites summary and its Clear button appear only while at least one favorite
            // exists.
            if (FairyBagOfHolding.FavoriteCount > 0)
            {
                GUI.Label(new Rect(x, y + 3f, innerW - 70f, 22f), FefLoc.L("Favorites: " + FavoriteNames()), s_small);
                if (GUI.Button(new Rect(x + innerW - 64f, y, 64f, 26f), FefLoc.L("Clear"), s_btn))
                {
                    FairyBagOfHolding.ClearFavorites();
                }
                y += 30f;
            }
            // Debug filler, standalone window only.
            if (Player.m_debugMode && !embedded)
            {
                if (GUI.Button(new Rect(x, y, innerW, 28f), FefLoc.L("Debug: add 40 random items"), s_btn))
                {
                    // A failing debug fill is logged instead of breaking the window.
                    try
                    {
                        int added = FairyBagOfHolding.DebugFill(40);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Added " + added + " random items to the bag"), 0, null);
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogWarning("FairyBagOfHolding.DebugFill: " + ex);
                    }
                }
                y += 32f;
            }
            float trashW = embedded ? RowH : 70f;
            // The list takes the space left between the controls above and the trash area below,
            // which is trashW tall plus a 16-unit margin.
            Rect listRect = new Rect(x - 6f, y + 2f, innerW + 12f, _windowRect.yMax - 16f - trashW - (y + 2f));
            FefValheimArt.DrawInset(listRect);
            DrawList(bag, listRect, ev, mouse, cur);
            float ty = listRect.yMax + 8f;
            const float trashSide = 56f;
            float trashSize = embedded ? RowH - 8f : trashSide;
            // The bin rectangle is kept for MouseOverTrash, which tests it outside OnGUI.
            _trashRect = new Rect(x, ty, trashSize, trashSize);
            bool hot = _trashRect.Contains(mouse);
            FefValheimArt.DrawSlot(_trashRect, hot ? (Color?)FefValheimArt.Orange : null);
            // The glyph scales with the trash slot.
            FefValheimArt.DrawTrashIcon(
                new Rect(_trashRect.x + trashSize * 0.18f, _trashRect.y + trashSize * 0.14f,
                        trashSize * 0.64f, trashSize * 0.72f), hot);
            if (embedded)
            {
                GUI.Label(new Rect(_trashRect.xMax + 8f, ty - 2f, innerW - trashSize - 8f, 42f), FefLoc.L("Row: take a stack (Ctrl one, Shift all). Shift+click an inventory item to put it in. Drop on the bin to destroy."), s_small);
            }
            else
            {
                GUI.Label(new Rect(_trashRect.xMax + 10f, ty - 2f, innerW - 66f, 60f), FefLoc.L("Click a row: take a stack. Ctrl: one. Shift: all that fit. Star: favorite.\nShift+click or drag an item from your inventory onto this window to put it in. Drop it on the trash to destroy it."), s_small);
            }
            GUI.enabled = true;
            // The confirm panel is drawn last, so it lies on top of the list.
            if (_trashItem != null)
            {
                DrawTrashConfirm();
            }
            GUI.matrix = prev;
        }
        /// <summary>
        /// Localizes the favorite names, sorts them, and joins them with commas.
        /// </summary>
        private static string FavoriteNames()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string n in FairyBagOfHolding.Favorites.Select(n => Localization.instance.Localize(n)).OrderBy(n => n))
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(n);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Draws only the rows inside the scroll view and records what was clicked; the actions run
        /// after EndScrollView, once the loop has finished. m is in scroll-view coordinates and
        /// mouse in window coordinates, so the hover check also makes sure the pointer is inside
        /// the visible list area.
        /// </summary>
        private void DrawList(BagBox bag, Rect listRect, Event ev, Vector2 mouse, FairyBagOfHolding.SortMode cur)
        {
            Rect inner = new Rect(listRect.x + 4f, listRect.y + 4f, listRect.width - 8f, listRect.height - 8f);
            Rect view = new Rect(0f, 0f, inner.width - 18f, Mathf.Max(_contentH, inner.height - 2f));
            _scroll = GUI.BeginScrollView(inner, _scroll, view, false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            // The empty message tells apart three cases: the store is loading, the bag is empty,
            // or the search filtered everything out.
            if (_wrN == 0)
            {
                Rect none = new Rect(8f, 8f, view.width - 16f, 40f);
                string msg;
                if (bag.Loading)
                {
                    msg = CountLine(bag, false);
                }
                else if (_stackCount == 0)
                {
                    msg = s_emptyText ?? (s_emptyText = FefLoc.L("The bag is empty."));
                }
                else
                {
                    msg = NothingMatches();
                }
                GUI.Label(none, msg, s_small);
            }
            // The shared button contents are made once, after EnsureStyles has created the star
            // textures.
            if (s_favOn == null)
            {
                s_favOn = FefLoc.L(new GUIContent(s_starOn, "Unfavorite"));
                s_favOff = FefLoc.L(new GUIContent(s_starOff, "Favorite"));
                s_trashTip = FefLoc.L(new GUIContent("", "Destroy"));
            }
            Row clicked = null;
            Row favTarget = null;
            Row trashTarget = null;
            int clickAmount = -1;
            ItemDrop.ItemData favItem = null;
            ItemDrop.ItemData clickItem = null;
            ItemDrop.ItemData trashItem = null;
            Vector2 m = ev.mousePosition;
            // Only the rows the view shows are touched; the first visible row
            // comes from a binary search over the row positions.
            int first, hi;
            // Binary search for the first row whose bottom reaches the scroll offset; it works
            // because Y never decreases along the list. Example: rows at 0, 46 and 92 with a
            // scroll of 100 have bottoms at 46, 92 and 138, so drawing starts at the third row.
            for (first = 0, hi = _wrN; first < hi;)
            {
                int mid = (first + hi) >> 1;
                if (_wr[mid].Y + RowH < _scroll.y)
                {
                    first = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            for (int ri = first; ri < _wrN; ri++)
            {
                Row row = RowAt(ri);
                // Stops at the first row whose top lies below the visible height.
                if (row.Y > _scroll.y + inner.height)
                {
                    break;
                }
                if (row.Header >= 0)
                {
                    // The heading sits in the HeaderH gap left above its row.
                    GUI.Label(new Rect(6f, row.Y - HeaderH + 4f, view.width, 22f), s_catLabel[Mathf.Clamp(row.Header, 0, 8)], s_header);
                }
                Rect rr = new Rect(0f, row.Y, view.width, RowH);
                // A record row shows its own record's item, while kind and collapsed rows show a
                // sample of their kind; a row with no item is skipped.
                ItemDrop.ItemData example = row.Type == 1 ? bag.RecordItem(row.Id) : bag.Sample(row.Key);
                if (example == null)
                {
                    continue;
                }
                BagPrefabInfo info = bag.S.Info[row.Prefab];
                // Totals are read live from the store: the kind's count, the record's stack (0
                // once the record is gone), or the number of records for a collapsed row. The
                // built Total only served the sort.
                long total = row.Type == 0
                    ? bag.S.CountOf(row.Key)
                    : row.Type == 1
                        ? (bag.S.TryGet(row.Id, out BagRec stackRec) ? stackRec.Stack : 0)
                        : info.Ids.Count;
                if (rr.Contains(m) && inner.Contains(mouse) && ev.type == EventType.Repaint)
                {
                    FefValheimArt.DrawHighlight(new Rect(rr.x + 30f, rr.y + 2f, rr.width - 30f, rr.height - 4f));
                }
                bool fav = FairyBagOfHolding.IsFavoriteName(info.SharedName);
                if (GUI.Button(new Rect(rr.x + 2f, rr.y + 10f, 26f, 26f), fav ? s_favOn : s_favOff, GUIStyle.none))
                {
                    favTarget = row;
                    favItem = example;
                }
                Rect iconR = new Rect(rr.x + 32f, rr.y + 3f, 40f, 40f);
                if (ev.type == EventType.Repaint)
                {
                    FefValheimArt.DrawSlot(iconR);
                    Sprite sprite = example.GetIcon();
                    if (sprite != null && sprite.texture != null)
                    {
                        Rect tr = sprite.textureRect;
                        Texture2D tex = sprite.texture;
                        GUI.DrawTextureWithTexCoords(new Rect(iconR.x + 3f, iconR.y + 3f, 34f, 34f), tex,
                            new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                    }
                    // Only counts above 1 are drawn; the text is cached per row and remade when
                    // the number changes.
                    if (total > 1)
                    {
                        if (row.TotalText == null || row.TextTotal != total)
                        {
                            row.TotalText = total.ToString();
                            row.TextTotal = total;
                        }
                        FefValheimArt.Shadowed(new Rect(iconR.x, iconR.y, iconR.width - 2f, iconR.height), row.TotalText, s_count);
                    }
                    GUI.Label(new Rect(iconR.xMax + 10f, rr.y, rr.width - 150f, RowH), LabelOf(bag, row), s_row);
                }
                // A collapsed row has no single stack to throw away.
                if (row.Type != 2)
                {
                    // The per-row bin destroys a whole kind, so collapsed rows do not get one.
                    Rect trashR = new Rect(rr.xMax - 40f, rr.y + 8f, 32f, 30f);
                    if (GUI.Button(trashR, s_trashTip, s_btn))
                    {
                        trashTarget = row;
                        trashItem = example;
                    }
                    if (ev.type == EventType.Repaint)
                    {
                        FefValheimArt.DrawTrashIcon(new Rect(trashR.x + 7f, trashR.y + 5f, 18f, 20f), trashR.Contains(m));
                    }
                }
                // The row's click area starts after the star and, except on collapsed rows, stops
                // before the bin.
                if (GUI.Button(new Rect(rr.x + 30f, rr.y, rr.width - 30f - (row.Type != 2 ? RowH : 0f), RowH), GUIContent.none, GUIStyle.none))
                {
                    clicked = row;
                    clickItem = example;
                    // Modifiers come from the event or straight from the keyboard.
                    bool ctrl = ev.control || ev.command || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    bool shift = ev.shift || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Ctrl takes one item, Shift passes -1, and a plain click asks for a full
                    // stack at the item's maximum stack size, at least 1.
                    clickAmount = ctrl ? 1 : shift ? -1 : Mathf.Max(1, example.m_shared.m_maxStackSize);
                }
            }
            GUI.EndScrollView();
            // A pending confirm dialog outranks any click underneath it.
            if (_trashItem != null)
            {
                // No click underneath the confirm panel is applied while it is up.
                return;
            }
            // A favorite toggle, a bin click and a row click are checked in that order; the bin
            // only raises a confirmation for the whole kind and then ends handling.
            if (favTarget != null)
            {
                FairyBagOfHolding.ToggleFavorite(favItem);
            }
            if (trashTarget != null)
            {
                // The row's bin asks before destroying the whole kind.
                AskTrash(trashItem, null, -1, true);
                return;
            }
            if (clicked != null)
            {
                // A collapsed row opens its block: the prefab is marked expanded and the list
                // rebuilt, so its records appear as separate rows.
                if (clicked.Type == 2)
                {
                    bag.S.Info[clicked.Prefab].Expanded = true;
                    _dirty = true;
                }
                else
                {
                    FairyBagOfHolding.WithdrawKind(clickItem, clickAmount);
                }
            }
        }
        /// <summary>
        /// Caches the no-match text per search string, so it is not rebuilt every frame.
        /// </summary>
        private string NothingMatches()
        {
            if (_nothingFor != _search || _nothingText == null)
            {
                _nothingFor = _search;
                _nothingText = FefLoc.L("Nothing matches \"" + _search + "\".");
            }
            return _nothingText;
        }
        /// <summary>
        /// Shows the pending destroy. The count is the whole kind's count, or the requested amount
        /// capped at the stack size, or the whole stack when the amount is zero or less; for
        /// example, an amount of 5 on a stack of 3 shows x3.
        /// </summary>
        private void DrawTrashConfirm()
        {
            int count;
            if (_trashKind)
            {
                count = FairyBagOfHolding.CountKind(_trashItem);
            }
            else
            {
                count = _trashAmount > 0 ? Mathf.Min(_trashAmount, _trashItem.m_stack) : _trashItem.m_stack;
            }
            Rect r = new Rect(_windowRect.x + 30f, _windowRect.y + _windowRect.height * 0.38f, _windowRect.width - 60f, 150f);
            FefValheimArt.DrawPanel(r);
            string what = FairyBagOfHolding.DisplayName(_trashItem) + (count > 1 ? " x" + count : "");
            GUI.Label(new Rect(r.x + 16f, r.y + 18f, r.width - 32f, 30f), FefLoc.L("Destroy " + what + "?"), new GUIStyle(s_header) { alignment = TextAnchor.MiddleCenter, fontSize = 20 });
            GUI.Label(new Rect(r.x + 16f, r.y + 50f, r.width - 32f, 24f), FefLoc.L(_trashKind ? "Every stack of it in the bag is lost for good." : "It is lost for good."), s_center);
            float bw = (r.width - 60f) / 2f;
            if (GUI.Button(new Rect(r.x + 20f, r.yMax - 52f, bw, 34f), FefLoc.L("Destroy"), s_btnOn))
            {
                // The destroy call's result only changes the message: zero is reported as nothing
                // left to destroy.
                int n = ConfirmTrash();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Destroyed " + what + (n > 0 ? "" : " (nothing left to destroy)")), 0, null);
            }
            if (GUI.Button(new Rect(r.x + 40f + bw, r.yMax - 52f, bw, 34f), FefLoc.L("Keep"), s_btn))
            {
                CancelTrash();
            }
        }
        // A local, non-networked chest in front of the player while the bag is
        // open, with its colliders off and a soft purple light.
        private void SpawnChest(Player p)
        {
            // Any chest left over from an earlier open is removed before a new one is placed.
            if (_chest != null)
            {
                Destroy(_chest);
            }
            _chest = null;
            try
            {
                // Tries one chest prefab and then the other; when neither exists, no chest is
                // shown.
                GameObject prefab = PrefabManager.Instance.GetPrefab("piece_chest_private") ?? PrefabManager.Instance.GetPrefab("piece_chest_wood");
                if (prefab == null)
                {
                    return;
                }
                // In front of the player, facing them.
                Vector3 fwd = p.transform.forward;
                // The facing is flattened onto the ground plane; when the player looks almost
                // straight up or down, it falls back to world forward.
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                Vector3 pos = p.transform.position + fwd * 1.4f;
                if (ZoneSystem.instance != null)
                {
                    // Example: with the player at height 30 and the ground at 29, the chest goes
                    // to 29; with the ground at 25, it stays at 30.
                    float ground = ZoneSystem.instance.GetGroundHeight(pos);
                    // Only trust the ground height near the player's own footing;
                    // otherwise stay at the player's height.
                    pos.y = ground > p.transform.position.y - 1.5f && ground < p.transform.position.y + 1.5f
                        ? ground
                        : p.transform.position.y;
                }
                // LookRotation(-fwd) turns the chest back toward the player.
                _chest = NoNetSpawn.Spawn(prefab, pos, Quaternion.LookRotation(-fwd));
                if (_chest == null)
                {
                    return;
                }
                _chest.name = "FEF_BagOfHoldingChest";
                // Colliders are disabled, including those on inactive children, so the chest does
                // not collide with anything.
                foreach (Collider c in _chest.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = false;
                }
                // The light is a child of the chest, so destroying the chest removes the light as
                // well.
                GameObject glow = new GameObject("BagGlow");
                glow.transform.SetParent(_chest.transform, false);
                glow.transform.localPosition = new Vector3(0f, 1f, 0f);
                Light l = glow.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(0.75f, 0.45f, 1f);
                l.range = 4f;
                l.intensity = 1.6f;
            }
            catch (Exception ex)
            {
                // Cosmetic only - a failure here must not break opening the bag.
                Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't show the chest: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs every frame, but only acts while the bag is open.
        /// </summary>
        private void Update()
        {
            if (!FairyBagOfHolding.IsOpen)
            {
                return;
            }
            // While the inventory is closing with an embed rectangle set, the ClosingOnScreen flag
            // keeps the bag open even though the inventory no longer counts as visible.
            Player p = Player.m_localPlayer;
            // Close when the player is gone, the inventory is no longer shown,
            // or a container is open.
            if (p == null || p.IsDead() || InventoryGui.instance == null || (!InventoryGui.IsVisible() && !(FefInventoryUi.ClosingOnScreen && EmbedScreenRect.HasValue)) || InventoryGui.instance.IsContainerOpen())
            {
                FairyBagOfHolding.Close();
            }
        }

        // Five-point star baked into a texture: fill inside the outline and an
        // edge band along it on both sides.
        private static Texture2D MakeStar(Color fill, Color edge)
        {
            // Ten vertices alternate between the outer radius (23.04 px at size 48) and the inner
            // radius (9.6 px), 36 degrees apart, starting straight up along +y.
            int size = 48;
            float cx = size / 2f;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Vector2[] verts = new Vector2[10];
            float[] rad = new float[10];
            for (int i = 0; i < 10; i++)
            {
                float ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
                rad[i] = (i % 2 == 0) ? size * 0.48f : size * 0.2f;
                verts[i] = new Vector2(cx + Mathf.Cos(ang) * rad[i], cx + Mathf.Sin(ang) * rad[i]);
            }
            Color[] pix = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // ray-cast point-in-polygon
                    bool inside = false;
                    for (int i = 0, j = 9; i < 10; j = i++)
                    {
                        // Each edge that crosses the pixel's row to the right of the pixel flips
                        // inside; an odd number of crossings means the pixel is inside.
                        if (((verts[i].y > p.y) != (verts[j].y > p.y)) &&
                            (p.x < (verts[j].x - verts[i].x) * (p.y - verts[i].y) / (verts[j].y - verts[i].y) + verts[i].x))
                        {
                            inside = !inside;
                        }
                    }
                    // Distance from the pixel centre to the nearest outline segment, found by
                    // projecting onto each edge and clamping to its ends.
                    float best = float.MaxValue;
                    for (int i = 0, j = 9; i < 10; j = i++)
                    {
                        Vector2 e = verts[i] - verts[j];
                        float t = Mathf.Clamp01(Vector2.Dot(p - verts[j], e) / e.sqrMagnitude);
                        best = Mathf.Min(best, Vector2.Distance(p, verts[j] + e * t));
                    }
                    // A pixel within 2.2 px of the outline on the inside, or 1.6 px on the
                    // outside, gets the edge color; the rest is fill inside and transparent
                    // outside.
                    pix[y * size + x] = inside ? (best < 2.2f ? edge : fill) : (best < 1.6f ? edge : new Color(0f, 0f, 0f, 0f));
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        // Marks each favorite item in the player's inventory grid with a star
        // in the top-right corner of its slot.
        private void DrawInventoryStars()
        {
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            // Nothing is drawn without the inventory grid, a player or at least one favorite.
            if (gui == null || p == null || gui.m_playerGrid == null || FairyBagOfHolding.FavoriteCount == 0)
            {
                return;
            }
            InventoryGrid grid = gui.m_playerGrid;
            Canvas c = grid.GetComponentInParent<Canvas>();
            // An overlay canvas maps to the screen without a camera; other render modes use the
            // canvas's camera.
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            int width = p.GetInventory().GetWidth();
            var corners = new Vector3[4];
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (!FairyBagOfHolding.IsFavorite(it))
                {
                    continue;
                }
                // Each slot element is looked up by the item's grid position and the inventory
                // width; items without an element are skipped.
                InventoryElement el = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, width);
                if (el == null)
                {
                    continue;
                }
                RectTransform rt = el.transform as RectTransform;
                rt.GetWorldCorners(corners);
                // GetWorldCorners returns the bottom-left corner first and the top-right third, so
                // br is the slot's top-right corner, and its y is flipped into GUI space. The star
                // is 30% of the slot width and at least 10 px, so a 70-px slot gets a 21-px star.
                Vector2 tl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 br = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                float size = Mathf.Max(10f, (br.x - tl.x) * 0.3f);
                GUI.DrawTexture(new Rect(br.x - size - 1f, Screen.height - br.y + 1f, size, size), s_starOn, ScaleMode.ScaleToFit);
            }
        }
        /// <summary>
        /// Removes the chest if the GUI object itself is destroyed while a chest is out.
        /// </summary>
        private void OnDestroy()
        {
            if (_chest != null)
            {
                Destroy(_chest);
            }
        }
    }
}
