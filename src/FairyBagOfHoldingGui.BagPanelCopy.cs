/*
 * An IMGUI window for the bag inventory exposed as FairyBagOfHolding.Store, hosted by one
 * persistent MonoBehaviour that Ensure creates and the bag drives through OnOpened and OnClosed.
 * Each non-layout OnGUI pass lays the window out either as a left-edge panel or inside
 * EmbedScreenRect. It rebuilds a cached, filtered, merged and sorted row list only when the bag
 * changes or the search, sort or favorite count differ from the last build. Row clicks are
 * gathered inside the scroll view and applied only after it closes. Destroying goes through a
 * confirm step: AskTrash stores a pending request that disables the window until ConfirmTrash or
 * CancelTrash, while a decorative chest stands in front of the player and Update closes the bag
 * when its conditions fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace FairyRace
{
    /// <summary>
    /// The Bag of Holding's interface, in Valheim's own look: a narrow panel down the left edge with
    /// a search box, a row of sort tabs, item rows with their favorite star, and a trash slot at the bottom.
    /// </summary>
    public class FairyBagOfHoldingGui : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Ensure; the static helpers check it for null and return quietly before
        /// any instance exists.
        /// </summary>
        private static FairyBagOfHoldingGui s_instance;

        /// <summary>
        /// Current filter text; a rebuild happens whenever it differs from _listSearch.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Chest spawned on open; removed on close, on OnDestroy, and before a new one is spawned.
        /// </summary>
        private UnityEngine.GameObject _chest;
        /// <summary>
        /// True while the search field owns the keyboard. A mouse-down inside the field sets it, a
        /// mouse-down anywhere else clears it, and the x button, Escape and Return clear it too.
        /// </summary>
        private bool _typing;

        private Vector2 _scroll;
        /// <summary>
        /// Set on every non-layout OnGUI pass in scaled coordinates; MouseOverWindow compares it
        /// with MouseGui, which converts the mouse into the same space.
        /// </summary>
        private Rect _windowRect; // 1080 space
        private Rect _trashRect; // 1080 space, the trash slot

        // Embedded: instead of a panel, the window fills this rect (in screen pixels).
        public static Rect? EmbedScreenRect;
        /// <summary>
        /// Filled once in EnsureStyles; s_starOn also marks favorites on the player's inventory
        /// grid.
        /// </summary>
        private static Texture2D s_starOn, s_starOff; // real star cut-outs, not the font's glyphs

        /// <summary>
        /// Lets the code find the search field through GetNameOfFocusedControl and drop its focus.
        /// </summary>
        private const string SearchControl = "FEFBagSearch";
        /// <summary>
        /// Height of every item row; it also sets the embedded trash band and the width kept free
        /// for the destroy button at each row's end.
        /// </summary>
        private const float RowH = 46f;

        /// <summary>
        /// The inventory that currently has MarkDirty attached to m_onChanged; HookBag keeps
        /// exactly one such subscription.
        /// </summary>
        private Inventory _hooked;
        /// <summary>
        /// When non-null, a destroy is waiting for confirmation: the dialog shows and every other
        /// control is disabled.
        /// </summary>
        private ItemDrop.ItemData _trashItem;
        /// <summary>
        /// Inventory to remove from when only part of one stack is destroyed.
        /// </summary>
        private Inventory _trashFrom;
        /// <summary>
        /// Units to destroy from _trashItem; zero or less counts as the whole stack in the confirm
        /// text.
        /// </summary>
        private int _trashAmount;
        /// <summary>
        /// True means every stack of the kind in the bag goes through DestroyKind.
        /// </summary>
        private bool _trashKind;

        /// <summary>
        /// One entry per displayed card; for merged kinds the entry is the first stack met while
        /// merging.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _shown = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Combined unit count per card, keyed by the representative stack in _shown.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, int> _totals = new Dictionary<ItemDrop.ItemData, int>();
        /// <summary>
        /// Cached row text with its quality tag, so the Repaint pass skips rebuilding strings.
        /// </summary>
        private readonly Dictionary<ItemDrop.ItemData, string> _labels = new Dictionary<ItemDrop.ItemData, string>();
        /// <summary>
        /// Runs parallel to _shown: the category index to draw as a header above that row, or -1
        /// for none.
        /// </summary>
        private readonly List<int> _headerBefore = new List<int>();
        /// <summary>
        /// Starts true so the first drawn pass builds the list.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Favorite count at the last rebuild; a different current count forces a rebuild.
        /// </summary>
        private int _listFavs = -1;

        /// <summary>
        /// Game-side name of the item awaiting a destroy confirm, or an empty string when none is
        /// pending or no instance exists.
        /// </summary>
        public static string PendingTrash => s_instance != null && s_instance._trashItem != null ? s_instance._trashItem.m_shared.m_name : "";

        /// <summary>
        /// The host object is kept across scene loads, so later calls return the same component.
        /// AskTrash goes through here, so a request can be stored before the window is ever drawn.
        /// </summary>
        public static FairyBagOfHoldingGui Ensure()
        {
            if (s_instance == null)
            {
                var go = new GameObject("FEF_BagOfHoldingGui");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<FairyBagOfHoldingGui>();
            }
            return s_instance;
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom-left in pixels; this flips y and
        /// divides by the scale. At 1080 px tall with scale 1, a mouse at (100, 1000) becomes (100,
        /// 80).
        /// </summary>
        private static Vector2 MouseGui()
        {
            var s = Scale();
            Vector3 m = Input.mousePosition;
            return new Vector2(m.x / s, (Screen.height - m.y) / s);
        }

        /// <summary>
        /// Uses the rect stored by the last OnGUI pass, so it answers false while the bag is closed
        /// even if the rect is stale.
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
        /// The clamp runs before the accessibility multiplier: 2160 px tall gives 2.0, and 720 px
        /// gives 0.667, which is raised to 0.75; both are then multiplied by UiScale.
        /// </summary>
        private static float Scale()
        {
            return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f) * FefAccessibility.UiScale;
        }

        /// <summary>
        /// Each open starts with an empty filter at the top of the list, a forced rebuild and no
        /// pending destroy.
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
        /// Clearing keyboardControl keeps no IMGUI control holding keys after closing;
        /// favorite-marking mode also ends with the window.
        /// </summary>
        public void OnClosed()
        {
            _typing = false;
            GUIUtility.keyboardControl = 0;
            if (_chest != null) Destroy(_chest);
            _chest = null;
            CancelTrash();
            FairyBagOfHolding.FavoriteMode = false;
        }

        /// <summary>
        /// Only records the request; nothing is destroyed until ConfirmTrash. A second call
        /// replaces any earlier pending request.
        /// </summary>
        public static void AskTrash(ItemDrop.ItemData item, Inventory from, int amount, bool wholeKind)
        {
            var g = Ensure();
            g._trashItem = item;
            g._trashFrom = from;
            g._trashAmount = amount;
            g._trashKind = wholeKind;
        }

        /// <summary>
        /// Only item and source are cleared; amount and kind are read only while _trashItem is set.
        /// </summary>
        public static void CancelTrash()
        {
            if (s_instance == null) return;
            s_instance._trashItem = null;
            s_instance._trashFrom = null;
        }

        /// <summary>
        /// Returns the number removed by DestroyKind or DestroyFromInventory, or 0 with no request
        /// pending. Marking dirty makes the next pass rebuild even if the bag raises no change
        /// event.
        /// </summary>
        public static int ConfirmTrash()
        {
            var g = s_instance;
            if (g == null || g._trashItem == null) return 0;
            var removed = g._trashKind ? FairyBagOfHolding.DestroyKind(g._trashItem) : FairyBagOfHolding.DestroyFromInventory(g._trashItem, g._trashFrom, g._trashAmount);
            CancelTrash();
            g._dirty = true;
            return removed;
        }

        /// <summary>
        /// Calling again with the same bag does nothing; switching bags moves the subscription and
        /// forces a rebuild.
        /// </summary>
        private void HookBag(Inventory bag)
        {
            if (_hooked == bag) return;
            if (_hooked != null) _hooked.m_onChanged -= MarkDirty;
            _hooked = bag;
            if (bag != null) bag.m_onChanged += MarkDirty;
            _dirty = true;
        }

        /// <summary>
        /// Attached to the bag's m_onChanged by HookBag.
        /// </summary>
        private void MarkDirty() { _dirty = true; }

        // OnGUI runs a pass per event type; rebuild the list only when the bag, the filter,
        // the sort or the favorites change.
        public static int ListRebuilds;
        /// <summary>
        /// Inputs of the last rebuild, compared each pass to decide whether the list is stale.
        /// </summary>
        private string _listSearch;
        private FairyBagOfHolding.SortMode _listSort;
        /// <summary>
        /// Whole-bag counts taken before filtering, so the header line describes the bag rather
        /// than the matches.
        /// </summary>
        private int _stackCount, _unitCount;

        /// <summary>
        /// Records the inputs that built the list, counts the bag, filters by the search, merges
        /// same-kind stacks, sorts, then derives headers and labels in sorted order.
        /// </summary>
        private void RebuildList(Inventory bag)
        {
            ListRebuilds++;
            _dirty = false;
            _listSearch = _search; _listSort = FairyBagOfHolding.CurrentSort;
            _listFavs = FairyBagOfHolding.FavoriteCount;
            var all = bag.GetAllItems();
            _stackCount = all.Count; _unitCount = 0;
            foreach (var it in all) _unitCount += it.m_stack;
            // A blank or whitespace-only search leaves q empty, and every item passes.
            string q = (_search ?? "").Trim().ToLowerInvariant();
            var merged = new List<ItemDrop.ItemData>();
            _totals.Clear();
            foreach (var it in all) // merge same-kind stacks: one card, combined count
            {
                // Case-insensitive substring match against the display name or the category name;
                // either one keeps the item.
                if (q.Length > 0)
                {
                    string name = FairyBagOfHolding.DisplayName(it).ToLowerInvariant();
                    string cat = FairyBagOfHolding.CategoryName(FairyBagOfHolding.CategoryOf(it)).ToLowerInvariant();
                    if (!name.Contains(q) && !cat.Contains(q)) continue;
                }
                ItemDrop.ItemData same = null;
                // Only stackable kinds merge, matching on name, quality, variant and world level;
                // unstackable items keep one row each. Stacks of 50 and 30 of the same kind make
                // one card totalling 80, keyed by the 50 stack if it came first.
                if (it.m_shared.m_maxStackSize > 1)
                    foreach (var m in merged)
                        if (m.m_shared.m_name == it.m_shared.m_name && m.m_quality == it.m_quality && m.m_variant == it.m_variant && m.m_worldLevel == it.m_worldLevel) { same = m; break; }
                if (same == null) { merged.Add(it); _totals[it] = it.m_stack; }
                else _totals[same] += it.m_stack;
            }
            _shown.Clear();
            // Order comes from Sorted; headers are computed afterwards so they follow the final
            // order.
            _shown.AddRange(FairyBagOfHolding.Sorted(merged));
            _labels.Clear();
            _headerBefore.Clear();
            int prev = -1;
            foreach (var it in _shown)
            {
                int cat0 = FairyBagOfHolding.CategoryOf(it);
                // Headers appear only in Type sort, wherever a row's category differs from the
                // previous row's: categories A, A, B give headers at rows 0 and 2 and -1 at row 1.
                _headerBefore.Add(_listSort == FairyBagOfHolding.SortMode.Type && cat0 != prev ? cat0 : -1);
                prev = cat0;
                string label = FairyBagOfHolding.DisplayName(it);
                // The quality tag is added only for kinds that have quality levels; s_row inherits
                // richText from s_text, so the color tag renders.
                if (it.m_shared.m_maxQuality > 1) label += "  <color=#E8B04A>q" + it.m_quality + "</color>";
                _labels[it] = label;
            }
        }

        /// <summary>
        /// Built once by EnsureStyles and shared for the process lifetime.
        /// </summary>
        private static GUIStyle s_title, s_text, s_small, s_btn, s_btnOn, s_row, s_count, s_header, s_field, s_center;

        // Builds the styles ahead of the first open.
        internal static void WarmStyles() { EnsureStyles(); }
        /// <summary>
        /// s_title serves as the built-once marker since all styles are assigned together. Derived
        /// styles copy their base, so s_text must exist before s_small, s_header, s_row and
        /// s_count, and s_small before s_center.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_title != null) return;
            FefValheimArt.Ensure();
            Color beige = FefValheimArt.Beige;
            s_title = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter, font = FefLoc.Font(FefValheimArt.Norse) };
            s_title.normal.textColor = FefValheimArt.TitleColor;
            s_text = new GUIStyle(GUI.skin.label) { fontSize = 16, font = FefLoc.Font(FefValheimArt.Averia), richText = true, wordWrap = false };
            s_text.normal.textColor = beige;
            s_small = new GUIStyle(s_text) { fontSize = 14, wordWrap = true };
            s_small.normal.textColor = FefValheimArt.Dim;
            s_center = new GUIStyle(s_small) { alignment = TextAnchor.MiddleCenter };
            s_header = new GUIStyle(s_text) { fontSize = 15, fontStyle = FontStyle.Bold };
            s_header.normal.textColor = FefValheimArt.Orange;
            s_row = new GUIStyle(s_text) { alignment = TextAnchor.MiddleLeft, fontSize = 17 };
            s_count = new GUIStyle(s_text) { alignment = TextAnchor.LowerRight, fontSize = 13, fontStyle = FontStyle.Bold };
            s_btn = FefValheimArt.ButtonStyle(16, false);
            s_btnOn = FefValheimArt.ButtonStyle(16, true);
            s_field = new GUIStyle(GUI.skin.textField) { fontSize = 16, font = FefLoc.Font(FefValheimArt.Averia), padding = new RectOffset(8, 8, 5, 5) };
            // Normal, focused and hover share the field texture so the box looks the same when
            // focused; the 3 px border keeps its frame edges from stretching.
            s_field.normal.background = s_field.focused.background = s_field.hover.background = FefValheimArt.Field;
            s_field.border = new RectOffset(3, 3, 3, 3);
            s_field.normal.textColor = beige; s_field.focused.textColor = Color.white; s_field.hover.textColor = beige;
            // Stars are made only once even if the styles are rebuilt.
            if (s_starOn == null) s_starOn = MakeStar(new Color(1f, 0.8f, 0.2f), new Color(0.35f, 0.22f, 0.02f));
            if (s_starOff == null) s_starOff = MakeStar(new Color(0.3f, 0.3f, 0.3f, 0.55f), new Color(0.75f, 0.75f, 0.75f, 0.8f));
        }

        /// <summary>
        /// Per pass: bail out when closed or empty, handle Tab, draw inventory stars unscaled, then
        /// draw the whole window under a scale matrix and restore the old matrix on every exit
        /// below.
        /// </summary>
        private void OnGUI()
        {
            // While closed, the search must not report focus, or key handling elsewhere would
            // still treat typing as going to the search field.
            if (!FairyBagOfHolding.IsOpen) { FairyBagOfHolding.SearchFocused = false; return; }
            FefImguiSkin.Use();
            var inv = FairyBagOfHolding.Store;
            if (inv == null) return;

            var ev = Event.current;
            // Only fixed-rect GUI calls are used, never GUILayout, so the Layout pass has nothing
            // to do.
            if (ev.type == EventType.Layout) return;
            EnsureStyles();
            // Called each pass so the change subscription follows Store if it returns a different
            // inventory.
            HookBag(inv);

            // Tab never moves focus between the controls; outside the search it drops the keyboard.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Tab || ev.character == '\t'))
            {
                ev.Use();
                // Inside the search Tab is swallowed but focus stays; outside, any focused control
                // loses the keyboard.
                if (!_typing) GUIUtility.keyboardControl = 0;
            }
            // Drawn before the scale matrix is set, so the stars are placed in raw screen pixels,
            // matching WorldToScreenPoint.
            if (ev.type == EventType.Repaint) DrawInventoryStars();

            // Everything is drawn at scale s, so measure in scaled coordinates.
            float s = Scale();
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float pw = Screen.width / s, ph = Screen.height / s;
            // At 1920x1080 with scale 1: width is min(560, 652.8) = 560, the top is at 356.4 and
            // the height is max(340, 1080 - 356.4 - 145) = 578.6. panelBottom is used as the
            // rect's height.
            float width = Mathf.Min(560f, pw * 0.34f);
            float topOfPanel = ph * 0.33f;
            float panelBottom = Mathf.Max(340f, ph - topOfPanel - 145f);
            _windowRect = new Rect(pw * 0.012f, topOfPanel, width, panelBottom);
            bool embedded = EmbedScreenRect.HasValue;
            if (embedded)
            {
                // Embedded: the window fills the screen's rect, with no panel and no Close button of its own.
                var er = EmbedScreenRect.Value;
                // The embed rect is in screen pixels, so dividing by s places it in the scaled
                // space used by everything else.
                _windowRect = new Rect(er.x / s, er.y / s, er.width / s, er.height / s);
                width = _windowRect.width;
            }
            var mouse = ev.mousePosition;

            if (!embedded) FefValheimArt.DrawPanel(_windowRect);
            float contentX = _windowRect.x + 22f, contentW = width - 44f;
            float y = _windowRect.y + 14f;
            // Disables every control drawn until GUI.enabled is restored near the end of the pass;
            // the confirm dialog is drawn after that restore, so it stays active.
            GUI.enabled = _trashItem == null; // everything waits on the trash confirm
            if (embedded)
            {
                contentX = _windowRect.x + 6f; contentW = width - 12f;
                y = _windowRect.y + 2f;
            }

            if (embedded)
            {
                GUI.Label(new Rect(contentX, y, 220f, 32f), FefLoc.L(FairyBagOfHolding.StoreTitle),
                    new GUIStyle(s_title) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.Max(18, s_title.fontSize - 6) });
                // Embedded, the counts appear on the title row, so the list is rebuilt here first;
                // the later check then finds nothing changed.
                if (_dirty || _listSearch != _search || _listSort != FairyBagOfHolding.CurrentSort || _listFavs != FairyBagOfHolding.FavoriteCount)
                    RebuildList(inv);
                GUI.Label(new Rect(contentX + 220f, y + 8f, contentW - 220f, 20f), FefLoc.L(_stackCount + " stacks, " + _unitCount + " items, weightless"),
                    new GUIStyle(s_small) { alignment = TextAnchor.MiddleRight });
                y += 2f;
            }
            else
                GUI.Label(new Rect(_windowRect.x, y, width, 40f), FefLoc.L(FairyBagOfHolding.StoreTitle), s_title);
            // The early return skips the restores at the end of the pass, so enabled and the
            // matrix are reset here.
            if (!embedded && GUI.Button(new Rect(_windowRect.xMax - 92f, y + 6f, 70f, 30f), FefLoc.L("Close"), s_btn))
            {
                GUI.enabled = true;
                FairyBagOfHolding.Close();
                InventoryGui.instance?.Hide();
                GUI.matrix = oldMatrix;
                return;
            }

            y += embedded ? 34f : 44f;
            if (_dirty || _listSearch != _search || _listSort != FairyBagOfHolding.CurrentSort || _listFavs != FairyBagOfHolding.FavoriteCount)
                RebuildList(inv);
            if (!embedded)
            {
                GUI.Label(new Rect(contentX, y, contentW, 20f), FefLoc.L(_stackCount + " stacks, " + _unitCount + " items. Weightless, and always usable for building and crafting."), s_small);
                y += 24f;
            }

            float half = embedded ? contentW * 0.5f : contentW; // embedded, the search shares its row with the sort tabs
            if (!embedded) GUI.Label(new Rect(contentX, y + 4f, 64f, 24f), FefLoc.L("Search"), s_text);
            Rect field = embedded ? new Rect(contentX, y, half - 40f, 30f) : new Rect(contentX + 66f, y, contentW - 66f - 36f, 30f);
            // Any mouse-down decides typing: true inside the field, false anywhere else.
            if (ev.type == EventType.MouseDown) _typing = field.Contains(mouse);
            GUI.SetNextControlName(SearchControl);
            // Input is capped at 40 characters.
            _search = GUI.TextField(field, _search ?? "", 40, s_field);
            if (GUI.Button(new Rect(field.xMax + 4f, y, 32f, 30f), "x", s_btn))
            {
                _search = "";
                _typing = false;
                GUI.FocusControl(null);
            }
            // Escape or Return ends typing, and the event is consumed.
            if (_typing && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Escape || ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                _typing = false;
                ev.Use();
            }
            // When not typing, leftover focus on the field is dropped so keystrokes cannot land in
            // it.
            if (!_typing && GUI.GetNameOfFocusedControl() == SearchControl) GUI.FocusControl(null);
            FairyBagOfHolding.SearchFocused = _typing;
            // Placeholder text while the embedded search is empty.
            if (embedded && string.IsNullOrEmpty(_search) && !_typing && ev.type == EventType.Repaint)
                GUI.Label(new Rect(field.x + 8f, field.y + 4f, field.width - 10f, 22f), FefLoc.L("Search the bag..."), s_small);
            if (!embedded) y += 36f;
            float tabX = embedded ? contentX + half + 6f : contentX + 66f;
            float tabW = embedded ? contentW - half - 6f : contentW - 66f;

            // Sorting: three tabs in a row, the chosen one lit.
            if (!embedded) GUI.Label(new Rect(contentX, y + 4f, 64f, 24f), FefLoc.L("Sort"), s_text);
            var cur = FairyBagOfHolding.CurrentSort;
            // Three tabs with two 4 px gaps: a tabW of 472 gives 154.67 each. The cast needs
            // SortMode values 0, 1 and 2 to be Type, Name and Amount, matching names.
            float tw = (tabW - 8f) / 3f;
            var names = new[] { "Type", "Name", "Amount" };
            for (int i = 0; i < 3; i++)
            {
                var mode = (FairyBagOfHolding.SortMode)i;
                if (GUI.Button(new Rect(tabX + i * (tw + 4f), y, tw, 30f), FefLoc.L(names[i]), cur == mode ? s_btnOn : s_btn)) FairyBagOfHolding.SetSort(mode);
            }
            y += 36f;

            // Three action buttons share the width with two 6 px gaps.
            float bw = (contentW - 12f) / 3f;
            if (GUI.Button(new Rect(contentX, y, bw, 32f), FefLoc.L("Put in everything"), s_btn)) FairyBagOfHolding.DepositAll();
            if (GUI.Button(new Rect(contentX + bw + 6f, y, bw, 32f), FefLoc.L("Restock"), s_btn)) FairyBagOfHolding.Restock();
            bool fav = FairyBagOfHolding.FavoriteMode;
            if (GUI.Button(new Rect(contentX + 2 * (bw + 6f), y, bw, 32f), FefLoc.L(fav ? "Marking favorites: on" : "Mark favorites"), fav ? s_btnOn : s_btn)) FairyBagOfHolding.FavoriteMode = !fav;
            y += 38f;
            if (fav)
            {
                GUI.Label(new Rect(contentX, y, contentW, 36f), FefLoc.L("<color=#FFD24A>Click items in your inventory to favorite or unfavorite them.</color> You keep one full stack of a favorite (and of anything equipped) when you put everything in or stash; Restock tops it back up."), s_small);
                y += 38f;
            }
            // The favorites line and its Clear button appear only when at least one favorite
            // exists.
            if (FairyBagOfHolding.FavoriteCount > 0)
            {
                GUI.Label(new Rect(contentX, y + 3f, contentW - 70f, 22f), FefLoc.L("Favorites: " + FavoriteNames()), s_small);
                if (GUI.Button(new Rect(contentX + contentW - 64f, y, 64f, 26f), FefLoc.L("Clear"), s_btn)) FairyBagOfHolding.ClearFavorites();
                y += 30f;
            }
            // The debug filler appears only in debug mode and only in the panel layout; its
            // failures are logged, not thrown.
            if (Player.m_debugMode && !embedded)
            {
                if (GUI.Button(new Rect(contentX, y, contentW, 28f), FefLoc.L("Debug: add 40 random items"), s_btn))
                {
                    try
                    {
                        int added = FairyBagOfHolding.DebugFill(40);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Added " + added + " random items to the bag"));
                    }
                    catch (Exception exDbg) { Jotunn.Logger.LogWarning("FairyBagOfHolding.DebugFill: " + exDbg); }
                }
                y += 32f;
            }

            // The list.
            float trashBand = embedded ? RowH : 70f; // embedded, one row high
            // The list takes whatever height remains between the controls above and the trash
            // band, less a 16 px bottom margin.
            var listRect = new Rect(contentX - 6f, y + 2f, contentW + 12f, _windowRect.yMax - 16f - trashBand - (y + 2f));
            FefValheimArt.DrawInset(listRect);
            // DrawList may withdraw, favorite or queue a destroy after its scroll view closes.
            DrawList(listRect, ev, mouse, cur);

            // Trash slot.
            float trashY = listRect.yMax + 8f;
            float trashSize = embedded ? 38f : 56f;
            // Stored so MouseOverTrash can test drops from the inventory against the slot.
            _trashRect = new Rect(contentX, trashY, trashSize, trashSize);
            bool over = _trashRect.Contains(mouse);
            FefValheimArt.DrawSlot(_trashRect, over ? (Color?)FefValheimArt.Orange : null);
            FefValheimArt.DrawTrashIcon(new Rect(_trashRect.x + trashSize * 0.18f, _trashRect.y + trashSize * 0.14f, trashSize * 0.64f, trashSize * 0.72f), over);
            if (embedded)
                GUI.Label(new Rect(_trashRect.xMax + 8f, trashY - 2f, contentW - trashSize - 8f, 42f), FefLoc.L("Row: take a stack (Ctrl one, Shift all). Shift+click an inventory item to put it in. Drop on the bin to destroy."), s_small);
            else
                GUI.Label(new Rect(_trashRect.xMax + 10f, trashY - 2f, contentW - 66f, 60f), FefLoc.L("Click a row: take a stack. Ctrl: one. Shift: all that fit. Star: favorite.\nShift+click or drag an item from your inventory onto this window to put it in. Drop it on the trash to destroy it."), s_small);
            // Re-enabled here so the confirm dialog's buttons work while the rest stays greyed.
            GUI.enabled = true;

            // Drawn last so it sits above the list and the trash slot.
            if (_trashItem != null) DrawTrashConfirm();

            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Localizes each stored favorite name, sorts the results with the default string order and
        /// joins them with commas.
        /// </summary>
        private static string FavoriteNames()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var n in FairyBagOfHolding.Favorites.Select(n => Localization.instance.Localize(n)).OrderBy(n => n))
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(n);
            }
            return sb.ToString();
        }

        private void DrawList(Rect listRect, Event ev, Vector2 mouse, FairyBagOfHolding.SortMode cur)
        {
            // The whole list sits in one scroll view, scrolled by the wheel or the thumb.
            float totalH = 0f;
            // Must mirror the increments in the drawing loop below, 26 per header plus RowH per
            // row: three rows with two headers give 3*46 + 52 = 190.
            for (int j = 0; j < _shown.Count; j++) totalH += RowH + (_headerBefore[j] >= 0 ? 26f : 0f);
            var viewRect = new Rect(listRect.x + 4f, listRect.y + 4f, listRect.width - 8f, listRect.height - 8f);
            // 18 px is kept for the always-shown vertical scrollbar, and the height never drops
            // below the view height.
            var content = new Rect(0f, 0f, viewRect.width - 18f, Mathf.Max(totalH, viewRect.height - 2f));
            _scroll = GUI.BeginScrollView(viewRect, _scroll, content, false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            // _stackCount covers the whole bag, which tells an empty bag apart from a search with
            // no matches.
            if (_shown.Count == 0)
                GUI.Label(new Rect(8, 8, content.width - 16, 40), FefLoc.L(_stackCount == 0 ? "The bag is empty." : "Nothing matches \"" + _search + "\"."), s_small);

            // Clicks are only collected here and acted on after the scroll view closes,
            // so the bag never changes in the middle of a pass.
            ItemDrop.ItemData pending = null, toggle = null, trashNow = null;
            int pendingAmount = -1;
            float y = 0f;
            // Inside BeginScrollView, ev.mousePosition is in content coordinates, while mouse is
            // still in window coordinates.
            var local = ev.mousePosition; // inside the scroll view, in its own coordinates
            for (int i = 0; i < _shown.Count; i++)
            {
                var it = _shown[i];
                if (_headerBefore[i] >= 0)
                {
                    // Headers are drawn only when part of them lies in the visible band.
                    if (y + 26 >= _scroll.y && y <= _scroll.y + viewRect.height)
                        GUI.Label(new Rect(6, y + 4, content.width, 22), FefLoc.L(FairyBagOfHolding.CategoryName(_headerBefore[i])), s_header);
                    y += 26;
                }
                var row = new Rect(0, y, content.width, RowH);
                y += RowH;
                // Rows outside the visible band get neither drawing nor buttons, so only visible
                // rows can be clicked.
                if (row.yMax < _scroll.y || row.y > _scroll.y + viewRect.height) continue; // off screen: nothing to draw or click
                // The row test uses content coordinates, which can also match a row clipped out of
                // view, so the mouse must also lie inside the view rect.
                if (row.Contains(local) && viewRect.Contains(mouse) && ev.type == EventType.Repaint) FefValheimArt.DrawHighlight(new Rect(row.x + 30, row.y + 2, row.width - 30f, row.height - 4));
                bool fav = FairyBagOfHolding.IsFavorite(it);
                if (GUI.Button(new Rect(row.x + 2, row.y + 10, 26, 26), FefLoc.L(new GUIContent(fav ? s_starOn : s_starOff, fav ? "Unfavorite" : "Favorite")), GUIStyle.none)) toggle = it;
                var box = new Rect(row.x + 32, row.y + 3, 40, 40);
                if (ev.type == EventType.Repaint)
                {
                    FefValheimArt.DrawSlot(box, null);
                    var sprite = it.GetIcon();
                    if (sprite != null && sprite.texture != null)
                    {
                        var tr = sprite.textureRect; var tex = sprite.texture;
                        // The sprite's pixel rect in its atlas is converted to 0..1 texture
                        // coordinates.
                        GUI.DrawTextureWithTexCoords(new Rect(box.x + 3, box.y + 3, 34, 34), tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                    }
                    // Merged cards show their combined total; otherwise the stack's own size is
                    // used.
                    int count = _totals.TryGetValue(it, out var total) ? total : it.m_stack;
                    // Quiet count with a dark outline, like the game's inventory grid.
                    if (count > 1) FefValheimArt.Shadowed(new Rect(box.x, box.y, box.width - 2, box.height), count.ToString(), s_count);
                    GUI.Label(new Rect(box.xMax + 10, row.y, row.width - 150f, RowH), FefLoc.L(_labels.TryGetValue(it, out var lbl) ? lbl : FairyBagOfHolding.DisplayName(it)), s_row);
                }
                // The row button stops RowH short of the row's end, so this button does not
                // overlap it.
                var destroy = new Rect(row.xMax - 40f, row.y + 8, 32f, 30);
                if (GUI.Button(destroy, FefLoc.L(new GUIContent("", "Destroy")), s_btn)) trashNow = it;
                if (ev.type == EventType.Repaint) FefValheimArt.DrawTrashIcon(new Rect(destroy.x + 7, destroy.y + 5, 18, 20), destroy.Contains(local));
                if (GUI.Button(new Rect(row.x + 30, row.y, row.width - 30 - RowH, RowH), GUIContent.none, GUIStyle.none))
                {
                    pending = it;
                    // Modifiers are read from both the event and live key state. Ctrl or Command
                    // gives 1, Shift gives -1 for everything that fits, otherwise one full stack
                    // of at least 1, so a kind stacking to 50 withdraws 50.
                    bool one = ev.control || ev.command || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    bool all = ev.shift || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    pendingAmount = one ? 1 : all ? -1 : Mathf.Max(1, it.m_shared.m_maxStackSize);
                }
            }

            GUI.EndScrollView();

            // While a confirm is pending, clicks gathered this pass are ignored.
            if (_trashItem != null) return;
            if (toggle != null) FairyBagOfHolding.ToggleFavorite(toggle);
            // A row's bin always asks to destroy the whole kind from the bag; returning skips any
            // withdraw from the same pass.
            if (trashNow != null) { AskTrash(trashNow, FairyBagOfHolding.Store, -1, true); return; }
            if (pending != null) FairyBagOfHolding.WithdrawKind(pending, pendingAmount);
        }

        /// <summary>
        /// Amount shown: for a kind, CountKind over the bag; otherwise the request capped at the
        /// stack, or the whole stack when the request is 0 or less. A request of 5 on a stack of 3
        /// shows 3, and -1 on a stack of 20 shows 20.
        /// </summary>
        private void DrawTrashConfirm()
        {
            int count;
            if (_trashKind) count = FairyBagOfHolding.CountKind(_trashItem);
            else count = _trashAmount > 0 ? Mathf.Min(_trashAmount, _trashItem.m_stack) : _trashItem.m_stack;
            var rect = new Rect(_windowRect.x + 30f, _windowRect.y + _windowRect.height * 0.38f, _windowRect.width - 60f, 150f);
            FefValheimArt.DrawPanel(rect);
            // Built before ConfirmTrash clears the request, so the message can still name the
            // item.
            string what = FairyBagOfHolding.DisplayName(_trashItem) + (count > 1 ? " x" + count : "");
            GUI.Label(new Rect(rect.x + 16f, rect.y + 18f, rect.width - 32f, 30f), FefLoc.L("Destroy " + what + "?"), new GUIStyle(s_header) { alignment = TextAnchor.MiddleCenter, fontSize = 20 });
            GUI.Label(new Rect(rect.x + 16f, rect.y + 50f, rect.width - 32f, 24f), FefLoc.L(_trashKind ? "Every stack of it in the bag is lost for good." : "It is lost for good."), s_center);
            float half = (rect.width - 60f) / 2f;
            if (GUI.Button(new Rect(rect.x + 20f, rect.yMax - 52f, half, 34f), FefLoc.L("Destroy"), s_btnOn))
            {
                int gone = ConfirmTrash();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Destroyed " + what + (gone > 0 ? "" : " (nothing left to destroy)")));
            }
            if (GUI.Button(new Rect(rect.x + 40f + half, rect.yMax - 52f, half, 34f), FefLoc.L("Keep"), s_btn)) CancelTrash();
        }

        // A chest in front of you while the bag is open, lit by a violet glow. Its colliders
        // are off, so it never gets in the way.
        private void SpawnChest(Player p)
        {
            // Any previous chest is removed first, so at most one exists.
            if (_chest != null) Destroy(_chest);
            _chest = null;
            try
            {
                // The private chest is tried first and the wood chest second; with neither, no
                // chest appears.
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_private") ?? Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood");
                if (prefab == null) return;
                Vector3 dir = p.transform.forward;
                // Forward is flattened to the ground plane; a near-zero result falls back to world
                // forward.
                dir.y = 0f; dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                Vector3 pos = p.transform.position + dir * 1.4f;
                if (ZoneSystem.instance != null)
                {
                    float g = ZoneSystem.instance.GetGroundHeight(pos);
                    // Ground height is used only within 1.5 of the player's height: at y 30,
                    // ground at 29 gives 29, ground at 20 keeps 30.
                    if (g > p.transform.position.y - 1.5f && g < p.transform.position.y + 1.5f) pos.y = g; else pos.y = p.transform.position.y;
                }
                // Rotated by -dir so the chest's front faces back toward the player.
                _chest = NoNetSpawn.Spawn(prefab, pos, Quaternion.LookRotation(-dir));
                if (_chest == null) return;
                _chest.name = "FEF_BagOfHoldingChest";
                // The true argument also reaches colliders on inactive children.
                foreach (var c in _chest.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                var lightGo = new GameObject("BagGlow");
                // Parented to the chest, so the light goes away when the chest is destroyed.
                lightGo.transform.SetParent(_chest.transform, false);
                lightGo.transform.localPosition = new Vector3(0f, 1.0f, 0f);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.75f, 0.45f, 1f);
                light.range = 4f;
                light.intensity = 1.6f;
            }
            catch (Exception exChest)
            {
                Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't show the chest: " + exChest.Message);
            }
        }

        /// <summary>
        /// Checked every frame only while the bag is open.
        /// </summary>
        private void Update()
        {
            if (!FairyBagOfHolding.IsOpen) return;
            // Close when the player is gone or dead, the inventory closes, or another container opens.
            var p = Player.m_localPlayer;
            // Close when the player is gone or dead, the inventory GUI is missing, another
            // container is open, or the inventory is hidden, except while it is closing on screen
            // in the embedded layout.
            if (p == null || p.IsDead() || InventoryGui.instance == null || (!InventoryGui.IsVisible() && !(FefInventoryUi.ClosingOnScreen && EmbedScreenRect.HasValue))
                || (InventoryGui.instance.IsContainerOpen())) FairyBagOfHolding.Close();
        }

        // A five-pointed star drawn as a polygon into a 48px texture: the fill inside,
        // a thin edge along the outline, clear everywhere else.
        private static Texture2D MakeStar(Color fill, Color edge)
        {
            // The star is built in a 48 px texture: fill inside the polygon, a thin edge along the
            // outline, clear everywhere else.
            const int size = 48;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            // Ten corners, alternating between the outer and inner radius, the first pointing up.
            var pts = new Vector2[10];
            float mid = size / 2f;
            for (int i = 0; i < pts.Length; i++)
            {
                // Starting at pi/2 and stepping 36 degrees puts the first outer point straight up,
                // since texture rows count from the bottom; outer radius 23.04, inner 9.6.
                float angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float radius = i % 2 == 0 ? size * 0.48f : size * 0.2f;
                pts[i] = new Vector2(mid + Mathf.Cos(angle) * radius, mid + Mathf.Sin(angle) * radius);
            }
            var pixels = new Color[size * size];
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    // Pixel centers are sampled, so shapes stay symmetric about the texture
                    // middle.
                    var pt = new Vector2(px + 0.5f, py + 0.5f);
                    bool inside = false;
                    float dist = float.MaxValue;
                    for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                    {
                        Vector2 a = pts[i], b = pts[j];
                        // Even-odd crossing test: each polygon side crossed by a ray toward +x
                        // flips inside.
                        if ((a.y > pt.y) != (b.y > pt.y) && pt.x < (b.x - a.x) * (pt.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                        Vector2 side = a - b;
                        // Projection onto the side, clamped to 0..1, gives the nearest point on
                        // that segment.
                        float t = Mathf.Clamp01(Vector2.Dot(pt - b, side) / side.sqrMagnitude);
                        dist = Mathf.Min(dist, Vector2.Distance(pt, b + side * t));
                    }
                    // The outline straddles the polygon edge: 2.2 px inward and 1.6 px outward.
                    pixels[py * size + px] = inside ? (dist < 2.2f ? edge : fill) : (dist < 1.6f ? edge : Color.clear);
                }
            }
            tex.SetPixels(pixels);
            // Uploads the pixels to the GPU; without it the texture stays blank.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Runs on Repaint in raw screen pixels, before the scale matrix is applied.
        /// </summary>
        private void DrawInventoryStars()
        {
            var inv = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (inv == null || p == null || inv.m_playerGrid == null || FairyBagOfHolding.FavoriteCount == 0) return;
            // A star in the corner of each favorite in the player's inventory grid.
            var grid = inv.m_playerGrid;
            var canvas = grid.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for WorldToScreenPoint; other modes use the
            // canvas camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            int width = p.GetInventory().GetWidth();
            var corners = new Vector3[4];
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (!FairyBagOfHolding.IsFavorite(it)) continue;
                // Looks the slot up by grid position and inventory width; missing elements are
                // skipped.
                var element = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, width);
                if (element == null) continue;
                (element.transform as RectTransform).GetWorldCorners(corners);
                // GetWorldCorners gives corners[0] at the bottom-left and corners[2] at the
                // top-right.
                Vector2 tl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 br = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // 30% of the slot width, at least 10 px: a 70 px slot gives 21.
                float size = Mathf.Max(10f, (br.x - tl.x) * 0.3f);
                // Screen.height minus br.y flips to GUI's top-down y, placing the star in the
                // slot's top-right corner.
                GUI.DrawTexture(new Rect(br.x - size - 1, Screen.height - br.y + 1, size, size), s_starOn, ScaleMode.ScaleToFit);
            }
        }

        private void OnDestroy()
        {
            // Keeps the chest from outliving the window.
            if (_chest != null) Destroy(_chest);
        }
    }
}
