using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// The character panel in the vanilla inventory frame: a preview of
    /// your character with an orbit camera, an equipment slot per piece of
    /// equipment (click to take it off, drop an item on it to put it on),
    /// four food slots with hunger clocks, stats, and Sort, Stash, Bag of
    /// Holding and Trash.
    ///
    /// With the one-window option the inventory, the panel and the Bag of
    /// Holding share one board with a tab bar on its top edge; otherwise
    /// the panel keeps its own wood background.
    ///
    /// The panel is built lazily: the first time the inventory is on
    /// screen, or, while the client is idle, a moment after login, when a
    /// hidden copy is built and warmed step by step so the first open does
    /// not hitch. It is rebuilt when the height the window asks for changes.
    /// </summary>
    public partial class FefInventoryUi : MonoBehaviour
    {
        /// <summary>
        /// Read on every LateUpdate. When it is false the panel root is hidden and nothing else
        /// runs that frame. A null entry, before Bind has run, counts as on, and ToggleCompanions
        /// uses the same test to choose the companion window instead.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read only inside Build, so a change takes effect on the next build; a null entry counts
        /// as on.
        /// </summary>
        public static ConfigEntry<bool> OneWindow;
        /// <summary>
        /// Set in Awake, and cleared in OnDestroy only while it still points at that component. The
        /// static members below reach the panel through it and return neutral values ("-", 0,
        /// false, "inventory") while it is null.
        /// </summary>
        public static FefInventoryUi Instance;

        /// <summary>
        /// Panel width in the host's units. Build sizes the root to W by H, and the wood background
        /// and click catcher extend 10 units past each side, hence their width of 540 = 520 + 20.
        /// </summary>
        private const float W = 520f;
        /// <summary>
        /// Side of each square equipment slot. A left-column caption starts S + 7 units to the
        /// right of its slot.
        /// </summary>
        private const float S = 60f;
        /// <summary>
        /// Seconds to wait after the player appears, with the inventory closed, before the idle
        /// warm-up build runs.
        /// </summary>
        private const float WarmDelay = 0.75f;
        /// <summary>
        /// The _warmStage value that ends warming. WarmStep runs stages 1 to 5, one per frame, and
        /// reaching 6 stops it and makes Warm true. The log reports WarmDone - 1 = 5 frames.
        /// </summary>
        private const int WarmDone = 6;

        /// <summary>
        /// One controller stop. Rt is both where the focus ring attaches and what PadUsable checks
        /// for visibility. A is run on the A button and X on the X button; when X is null, pressing
        /// X does nothing on that stop.
        /// </summary>
        private class PadEl
        {
            public string Name;
            public RectTransform Rt;
            public Action A;
            public Action X;
        }

        /// <summary>
        /// UI and state of one equipment slot. Item is the item last drawn; RefreshSlots compares
        /// it by reference so that the icon and tooltip are rebuilt only on a change. ShownDur
        /// caches the drawn durability fraction, and -1 forces a redraw.
        /// </summary>
        private class Slot
        {
            public string Key;
            public string Label;
            public string Hint;
            public RectTransform Rt;
            public Image Frame;
            public Image Ghost;
            public Image Icon;
            public Image DurBg;
            public Image Dur;
            public UITooltip Tip;
            public ItemDrop.ItemData Item;
            public float ShownDur = -1f;
        }

        // The panel's controller stops: every focusable thing's name, place
        // and actions.
        private readonly List<PadEl> _padEls = new List<PadEl>();
        /// <summary>
        /// _padFocus is true while the panel, not a vanilla group, owns the controller. _merged
        /// records the one-window setting as it was when Build ran.
        /// </summary>
        private bool _padFocus, _merged;
        /// <summary>
        /// Index into _padEls of the focused stop. It can point past the list after a rebuild, or
        /// at a stop that has been hidden, so each use checks it and falls back to FirstUsable.
        /// </summary>
        private int _padIdx;
        /// <summary>
        /// Scratch lists reused by PadMove: the screen rects of the usable stops and, at the same
        /// index, each stop's index in _padEls.
        /// </summary>
        private readonly List<Rect> _padRects = new List<Rect>();
        private readonly List<int> _padMap = new List<int>();
        /// <summary>
        /// Reused corner buffer for GetWorldCorners, so that no array is allocated on each call.
        /// </summary>
        private readonly Vector3[] _padC = new Vector3[4];
        private Image _padRing;
        /// <summary>
        /// The hint last written to _hint, so that SetPadHint only localizes and assigns text when
        /// the wanted hint changes.
        /// </summary>
        private string _padHint;
        // Drop-armed memory so X dropping needs two presses.
        private ItemDrop.ItemData _padDropArmed;
        /// <summary>
        /// Unscaled time until which a second X press drops the armed item; it is set to three
        /// seconds after the first press.
        /// </summary>
        private float _padDropUntil;

        private InventoryGui _gui;
        private RectTransform _root;
        /// <summary>
        /// _failed stops LateUpdate from trying the build again after Build returned early or
        /// threw; only ResetForTest clears it.
        /// </summary>
        private bool _built, _failed;
        private TMP_FontAsset _norse, _serif, _sans;
        /// <summary>
        /// Sprites taken from vanilla UI in Build, except _white and _ring, which are generated.
        /// Any of them may be null when the vanilla child is missing, and the builders cope: for
        /// example the focus ring falls back to _white, and the trash icon is simply not made.
        /// </summary>
        private Sprite _wood, _sunken, _darken, _slot, _frame, _button, _ring, _white, _foodIcon, _trash;
        private GameObject _tooltipPrefab;
        private TMP_Text _name, _sub, _foodNote, _coins, _trashLabel, _hint;
        private Image _trashBg;
        /// <summary>
        /// The second trash click destroys the item only if the held item is still _trashArmed and
        /// the time is before this value.
        /// </summary>
        private float _trashArmUntil;
        private ItemDrop.ItemData _trashArmed;
        private GameObject _bagButton;
        /// <summary>
        /// Throttle clocks for LateUpdate: food and stats refresh every 0.25 s and the header every
        /// 1 s. Setting either to zero forces a refresh on the next frame the panel is shown.
        /// </summary>
        private float _nextSlow, _nextHeader;
        /// <summary>
        /// Non-default materials copied from vanilla images. Null means the default UI material is
        /// kept.
        /// </summary>
        private Material _woodMat, _sunkenMat, _slotMat;
        /// <summary>
        /// Shared rate limit for warning logs. After one warning is written, further warnings from
        /// LateUpdate and the companions window are dropped for ten seconds.
        /// </summary>
        private static float s_nextErr;

        // ── one window ──
        private Image _oneFrame, _oneDarken;
        /// <summary>
        /// True when the one-window frame uses the board art. In that case UpdateOneWindow also
        /// sets its pixels-per-unit multiplier and its light tint each frame.
        /// </summary>
        private bool _usingBoard;
        private RectTransform _weightRow;
        private TMP_Text _weightText, _bagHint;
        private Image _weightFill;
        /// <summary>
        /// Edge-tracking flags. _wasVisible and _wasVisibleCraft hold last frame's inventory
        /// visibility, so that the frame on which the inventory opens can be detected.
        /// _bagDismissed keeps the bag shut after the player closes it, until the next open.
        /// _craftMoved, with _craftOrig, records that the crafting panel was moved, so that it can
        /// be put back.
        /// </summary>
        private bool _bagDismissed, _bagWasOpen, _wasVisible, _wasVisibleCraft, _craftMoved;
        private Vector2 _craftOrig;
        /// <summary>
        /// 0 before any build, 1 to 5 while warming, and WarmDone once warm. A rebuild after a
        /// re-measure jumps straight to WarmDone.
        /// </summary>
        private int _warmStage;
        /// <summary>
        /// World-space rectangle of the one-window frame as last placed. WindowFrame holds the
        /// frame count of that placement, so readers can tell a stale rectangle; -10 means it has
        /// never been placed.
        /// </summary>
        public static Rect WindowWorld;
        public static int WindowFrame = -10;
        /// <summary>
        /// Brightest light level seen so far. BoardLight raises it and tints the board relative to
        /// it.
        /// </summary>
        public static float BoardDayLight = 0f;
        private float _nextWeight;
        private RectTransform _bar;
        /// <summary>
        /// _haveHost becomes true once the frame has been placed while not on the crafting tab. The
        /// _h* fields then hold that world rectangle, which is used to place the tab bar and by
        /// HostRect.
        /// </summary>
        private bool _haveHost;
        private float _hMinX, _hMinY, _hMaxX, _hMaxY;
        /// <summary>
        /// Keeps the tab bar up while the inventory is closed, as long as a window opened from the
        /// bar (companions, party, DM or a companion's window) is still showing.
        /// </summary>
        private bool _barKeep;

        // ── companions ──
        private bool _compOpen;
        /// <summary>
        /// Set when the companions view is asked for before the panel is built. LateUpdate opens
        /// that tab once a build has run.
        /// </summary>
        private static bool s_pendingCompanions;
        private Vector2 _compScroll;
        private static GUIStyle s_cName, s_cRow;
        private Player _compMe;
        /// <summary>
        /// Player and window rect captured in OnGUI for DrawCompanionsWindow, because GUI.Window
        /// calls that method back with only an id.
        /// </summary>
        private Rect _compWin;

        private static Sprite s_whiteSprite, s_ringSprite, s_discSprite;

        private static readonly Color Title = new Color(0.96f, 0.89f, 0.74f);
        private static readonly Color Beige = new Color(0.93f, 0.86f, 0.72f);
        private static readonly Color Dim = new Color(0.8f, 0.71f, 0.55f);
        private static readonly Color Gold = new Color(0.91f, 0.72f, 0.35f);
        private static readonly Color Warn = new Color(0.88f, 0.33f, 0.25f);
        private static readonly Color Draught = new Color(0.77f, 0.61f, 0.88f);
        /// <summary>
        /// Tint of empty slot backgrounds and of the trash well at rest. Disarm puts the trash well
        /// back to it.
        /// </summary>
        private static readonly Color SlotTint = new Color(0f, 0f, 0f, 0.565f);

        /// <summary>
        /// Example item prefab names for each slot key. GhostSprite takes the first one the item
        /// database knows, so a later name still gives an icon when an earlier one is absent. The
        /// draught entry is also used for the fourth food slot.
        /// </summary>
        private static readonly Dictionary<string, string[]> GhostItems = new Dictionary<string, string[]>
        {
            { "head", new[] { "HelmetLeather", "HelmetBronze" } },
            { "cape", new[] { "CapeDeerHide", "CapeTrollHide" } },
            { "chest", new[] { "ArmorLeatherChest", "ArmorRagsChest" } },
            { "legs", new[] { "ArmorLeatherLegs", "ArmorRagsLegs" } },
            { "feet", new[] { "FEF_SRD_BootsSpeed", "FEF_BootsOfStriding" } },
            { "main", new[] { "SwordBronze", "AxeStone" } },
            { "off", new[] { "ShieldWood", "ShieldBronzeBuckler" } },
            { "ammo", new[] { "ArrowWood", "ArrowFlint" } },
            { "util", new[] { "BeltStrength", "Wishbone" } },
            { "trinket", new[] { "TrinketBronzeHealth", "TrinketBronzeStamina", "TrinketBlackDamageHealth" } },
            { "draught", new[] { "MeadHealthMinor", "MeadStaminaMinor" } },
        };

        public static bool PadFocused => Instance != null && Instance._padFocus;
        /// <summary>How many focusable things the panel currently has.</summary>
        public static int PadCount => Instance != null ? Instance._padEls.Count : 0;
        /// <summary>What the cursor is on, for the diagnostics.</summary>
        public static string PadCurrent
        {
            get
            {
                if (Instance == null) return "-";
                if (!Instance._padFocus || Instance._padIdx >= Instance._padEls.Count) return "-";
                return Instance._padEls[Instance._padIdx].Name;
            }
        }

        /// <summary>
        /// Builds the controller stops in a fixed order. When the character sheet button exists it
        /// comes first. Then come the ten equipment slots in _slots order (left and right
        /// alternating, row by row), the food slots that exist, and Sort, Stash, Bag of Holding and
        /// Trash. It also makes the hidden focus ring and resets the focus state, so it must run
        /// after all those elements exist.
        /// </summary>
        private void BuildPad(Button sheet, Button sort, Button stash, Button bag)
        {
            _padEls.Clear();
            AddPadButton("Character Sheet", sheet);
            foreach (var s in _slots)
            {
                var slot = s;
                _padEls.Add(new PadEl { Name = slot.Key, Rt = slot.Rt,
                    A = () => OnSlotClick(slot, null), X = () => PadDrop(slot) });
            }
            for (int i = 0; i < _food.Length; i++)
            {
                // The for variable is shared by every iteration, so the copy is needed: without it
                // all four lambdas would read the final value, 4.
                int idx = i;
                // A food slot whose UI was never made is skipped, so there can be fewer than four
                // food stops.
                if (_food[i]?.Rt == null) continue;
                _padEls.Add(new PadEl { Name = "food" + i, Rt = _food[i].Rt,
                    A = () => OnFoodClick(idx, null), X = () => PadEat(idx) });
            }
            AddPadButton("Sort", sort);
            AddPadButton("Stash", stash);
            AddPadButton("Bag of Holding", bag);
            if (_trashBg != null)
                _padEls.Add(new PadEl { Name = "Trash", Rt = _trashBg.rectTransform, A = OnTrash });
            // A single ring image serves every stop, and PadShowRing moves it onto the focused
            // element. Without a frame sprite it falls back to a translucent orange square.
            _padRing = Img("PadFocus", _root, 0, 0, 72, 72, _frame != null ? _frame : _white,
                new Color(1f, 0.66f, 0.2f, 1f), true);
            if (_frame == null) _padRing.color = new Color(1f, 0.66f, 0.2f, 0.35f);
            // Not a raycast target, so the ring never takes mouse clicks away from the slot
            // beneath it.
            _padRing.raycastTarget = false;
            _padRing.gameObject.SetActive(false);
            _padFocus = false;
            _padIdx = 0;
            _padHint = null;
        }

        /// <summary>
        /// The A action invokes the button's listeners only while the button is active and
        /// interactable, which matches what a mouse click could do. A null button adds no stop at
        /// all.
        /// </summary>
        private void AddPadButton(string name, Button b)
        {
            if (b == null) return;
            _padEls.Add(new PadEl { Name = name, Rt = (RectTransform)b.transform,
                A = () => { if (b.isActiveAndEnabled && b.interactable) b.onClick.Invoke(); } });
        }

        /// <summary>
        /// A two-press drop for the item in an equipment slot. The first press arms the item and
        /// shows a prompt; so does a press on a different item, or a press after the three-second
        /// window has passed. A second press on the same item within that window drops the whole
        /// stack. An item that is not in the player's inventory is refused, with a hint to take it
        /// off with A first.
        /// </summary>
        private void PadDrop(Slot s)
        {
            var me = Player.m_localPlayer;
            var it = s.Item;
            if (me == null || it == null) return;
            if (!me.GetInventory().ContainsItem(it))
            {
                me.Message(MessageHud.MessageType.Center, FefLoc.L("Take it off first (A)."));
                return;
            }
            if (_padDropArmed != it || Time.unscaledTime > _padDropUntil)
            {
                _padDropArmed = it;
                _padDropUntil = Time.unscaledTime + 3f;
                me.Message(MessageHud.MessageType.Center,
                    FefLoc.L("Press X again to drop " + Localization.instance.Localize(it.m_shared.m_name) + "."));
                return;
            }
            // Disarmed before the drop, so that a third press starts the sequence over.
            _padDropArmed = null;
            me.DropItem(me.GetInventory(), it, it.m_stack);
        }

        /// <summary>
        /// Uses one item from the pouch through the normal use path, and does nothing when the
        /// pouch is empty or its item has left the inventory. Clearing _nextSlow makes the food
        /// ring redraw on the next shown frame.
        /// </summary>
        private void PadEat(int idx)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var inv = me.GetInventory();
            var f = Pouches(me)[idx];
            if (f == null || !inv.ContainsItem(f)) return;
            me.UseItem(inv, f, true);
            _nextSlow = 0f;
        }

        /// <summary>
        /// Puts the controller on the panel: it switches off the vanilla groups, moves the index to
        /// a usable stop if the remembered one has gone, and shows the ring. When there are no
        /// stops it does nothing, so focus can never land on an empty list.
        /// </summary>
        private void PadEnter()
        {
            if (_padEls.Count == 0) return;
            _padFocus = true;
            try
            {
                // Stop the vanilla groups while the panel has the controller.
                foreach (var gh in _gui.m_uiGroups)
                    if (gh != null) gh.SetActive(false);
            }
            catch { }
            // A failure while reading the vanilla groups is swallowed, so entering still
            // completes.
            if (_padIdx >= _padEls.Count || !PadUsable(_padEls[_padIdx]))
                _padIdx = FirstUsable();
            PadShowRing();
        }

        /// <summary>
        /// Hands the controller back to vanilla group `group`. The default is 1, the inventory
        /// grid; PadGroups passes the group the player stepped to. It does nothing without focus,
        /// which keeps repeated calls from PadTick cheap.
        /// </summary>
        private void PadLeave(int group = 1)
        {
            if (!_padFocus) return;
            _padFocus = false;
            if (_padRing != null) _padRing.gameObject.SetActive(false);
            try { _gui.SetActiveGroup(group, false); }
            catch { }
        }

        /// <summary>
        /// A stop counts only while its object is active in the hierarchy. Hidden stops, such as
        /// the Bag button when no bag is carried, are therefore skipped by navigation and by
        /// FirstUsable.
        /// </summary>
        private static bool PadUsable(PadEl e)
        {
            return e != null && e.Rt != null && e.Rt.gameObject.activeInHierarchy;
        }

        /// <summary>The first usable element after the character sheet
        /// button, which stays the fallback when nothing else is on screen.</summary>
        private int FirstUsable()
        {
            for (int i = 1; i < _padEls.Count; i++)
                if (PadUsable(_padEls[i])) return i;
            return 0;
        }

        /// <summary>
        /// Parenting the ring to the stop makes it follow the stop's position and scale without
        /// being placed every frame. Stretched anchors with 6-unit offsets make it 12 units wider
        /// and taller than the stop, and SetAsLastSibling draws it over the stop's icon and frame.
        /// </summary>
        private void PadShowRing()
        {
            if (_padRing == null || _padIdx >= _padEls.Count) return;
            var el = _padEls[_padIdx];
            var ring = _padRing.rectTransform;
            // The ring rides on the focused element, slightly larger.
            if (ring.parent != el.Rt) ring.SetParent(el.Rt, false);
            ring.anchorMin = Vector2.zero;
            ring.anchorMax = Vector2.one;
            ring.pivot = new Vector2(0.5f, 0.5f);
            ring.offsetMin = new Vector2(-6f, -6f);
            ring.offsetMax = new Vector2(6f, 6f);
            ring.SetAsLastSibling();
            if (!_padRing.gameObject.activeSelf) _padRing.gameObject.SetActive(true);
        }

        /// <summary>
        /// Collects the screen rects of the usable stops and asks FefPadGui.Neighbor for the one
        /// lying in direction dir from the current stop. The result is then mapped back to an index
        /// in _padEls. When the focused stop is itself unusable, cur stays 0, so the search starts
        /// from the first usable stop.
        /// </summary>
        private void PadMove(Vector2Int dir)
        {
            _padRects.Clear();
            _padMap.Clear();
            int cur = 0;
            for (int i = 0; i < _padEls.Count; i++)
            {
                if (!PadUsable(_padEls[i])) continue;
                if (i == _padIdx) cur = _padRects.Count;
                _padEls[i].Rt.GetWorldCorners(_padC);
                // Screen rects with a top-left origin.
                _padRects.Add(UnityEngine.Rect.MinMaxRect(_padC[0].x, Screen.height - _padC[1].y,
                    _padC[2].x, Screen.height - _padC[0].y));
                _padMap.Add(i);
            }
            if (_padRects.Count == 0) return;
            int next = FefPadGui.Neighbor(_padRects, cur, dir);
            _padIdx = _padMap[next];
            PadShowRing();
        }

        /// <summary>True when the panel's controller stops take part in the
        /// inventory's group cycling: the one window is built and showing on
        /// the inventory tab, and the inventory group is active.</summary>
        internal bool PadOwnsGroups(InventoryGui gui)
        {
            if (!_built || !_merged || _tab != "inventory"
                || _root == null || !_root.gameObject.activeInHierarchy || _padEls.Count == 0) return false;
            try
            {
                // Touch input, or an inactive inventory group, leaves the cycling to vanilla. An
                // exception while reading either also counts as not owning.
                if (ZInput.IsTouchActive() || !gui.m_inventoryGroup.IsActive) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>The window's own group cycling, redone over the groups we
        /// keep: the container when one is open, the inventory, crafting,
        /// plus our panel at the end.</summary>
        internal void PadGroups(InventoryGui gui)
        {
            bool containerOpen = gui.IsContainerOpen();
            // cur is -1 while the panel has focus, which is the panel's marker in the order list
            // below.
            int cur = _padFocus ? -1 : gui.m_activeGroup;
            // A vanilla group outside this cycle is first forced back to the inventory grid (1).
            // That covers group 3, which PadTab selects for crafting, and any out-of-range index.
            if (!_padFocus && (cur == 3 || cur < 0 || cur >= gui.m_uiGroups.Length))
            {
                gui.SetActiveGroup(1, false);
                cur = 1;
            }
            // Group 0 is in the cycle only while a container is open, so without one it also falls
            // back to 1.
            if (!_padFocus && cur == 0 && !containerOpen)
            {
                gui.SetActiveGroup(1, false);
                cur = 1;
            }
            // Example: with a container open and at least three groups, the order is 0, 1, 2, -1,
            // and stepping right from 2 enters the panel.
            var order = new List<int>(4);
            if (containerOpen) order.Add(0);
            order.Add(1);
            if (gui.m_uiGroups.Length > 2) order.Add(2);
            order.Add(-1); // the character panel
            // Max keeps a cur that is not in the list at index 0.
            int oi = Mathf.Max(0, order.IndexOf(cur));
            int step = (ZInput.GetButtonDown("JoyTabRight") ? 1 : 0)
                - (ZInput.GetButtonDown("JoyTabLeft") ? 1 : 0);
            if (step == 0) return;
            int ni = oi + step;
            // With vanilla's cycling option the step wraps, so right from the panel goes back to
            // the first group. Without it the clamp stops at either end, and ni == oi ends the
            // call.
            if (gui.m_inventoryGroupCycling) ni = (ni + order.Count) % order.Count;
            ni = Mathf.Clamp(ni, 0, order.Count - 1);
            if (ni == oi) return;
            int g = order[ni];
            // Entering the panel switches the vanilla groups off. Leaving it hands the controller
            // straight to the target group. Any other step moves between vanilla groups.
            if (g == -1) { PadEnter(); return; }
            if (_padFocus) { PadLeave(g); return; }
            gui.SetActiveGroup(g, true);
        }

        /// <summary>Vanilla would close the inventory on B; while the character
        /// panel has the controller, B takes the player back to the inventory
        /// grid instead.</summary>
        internal bool PadEatB()
        {
            if (!_padFocus) return false;
            bool press = false;
            try { press = ZInput.GetButtonDown("JoyButtonB"); }
            catch { }
            if (!press) return false;
            PadLeave(1);
            // The button status is reset after the panel takes the press. The true return tells
            // the caller that B was used.
            try { ZInput.ResetButtonStatus("JoyButtonB"); }
            catch { }
            return true;
        }

        /// <summary>Controller input for the panel: the tab buttons step
        /// through the tab bar, B closes our windows while the inventory is
        /// down, and while the panel has focus the stick moves between its
        /// stops, A uses and X drops or eats.</summary>
        private void PadTick(Player player, bool invVisible)
        {
            // Both taps are sampled at the start of every call, before any early return, with a
            // 0.45 s window.
            bool prevT = FairyPad.Tapped(FairyPad.InventoryPrevTab, 0.45f);
            bool nextT = FairyPad.Tapped(FairyPad.InventoryNextTab, 0.45f);
            if (!_built) return;
            // Without an active gamepad, focus goes back to vanilla and the hint returns to the
            // mouse text.
            if (!FairyPad.GamepadActive())
            {
                if (_padFocus) PadLeave(1);
                SetPadHint(null);
                return;
            }
            bool barUp = _bar != null && _bar.gameObject.activeInHierarchy;
            // When both taps arrive in the same frame, the next tab wins.
            if (barUp && (prevT || nextT)) PadTab(nextT ? 1 : -1);
            // B closes our windows opened from the tab bar.
            if (!invVisible && barUp && FairyPad.Pressed("JoyButtonB"))
            {
                try
                {
                    if (FefHirelingWindow.Visible) FefHirelingWindow.Close();
                    else { CloseCompanions(); FefPartyWindowSettings.Close(); FefDmWindow.CloseWindow(); _barKeep = false; }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] pad close: " + e.Message); }
            }
            // The panel's stops are live only while the inventory is shown, the panel root is
            // active and the inventory tab is selected.
            bool padUp = invVisible && _root != null && _root.gameObject.activeInHierarchy && _tab == "inventory";
            if (!padUp)
            {
                if (_padFocus) PadLeave(1);
            }
            else if (_padFocus)
            {
                try
                {
                    // Reasserted on every focused frame, so any vanilla group that has been
                    // switched back on is switched off again.
                    foreach (var gh in _gui.m_uiGroups)
                        if (gh != null && gh.IsActive) gh.SetActive(false);
                }
                catch { }
                if (_padIdx >= _padEls.Count || !PadUsable(_padEls[_padIdx]))
                {
                    _padIdx = FirstUsable();
                    PadShowRing();
                }
                // Vertical movement takes priority when the stick reports both axes.
                var mv = FairyPad.MenuMove();
                if (mv.y != 0) PadMove(new Vector2Int(0, mv.y));
                else if (mv.x != 0) PadMove(new Vector2Int(mv.x, 0));
                // The stop is read after the move, so an A or X press in the same frame acts on
                // the stop just reached.
                var el = _padIdx < _padEls.Count ? _padEls[_padIdx] : null;
                if (el != null && FairyPad.Pressed("JoyButtonA"))
                {
                    try { el.A?.Invoke(); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] pad A: " + e.Message); }
                }
                if (el != null && FairyPad.Pressed("JoyButtonX"))
                {
                    try { el.X?.Invoke(); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] pad X: " + e.Message); }
                }
                // A held item follows the focused stop.
                if (_gui.m_dragGo != null && el != null && el.Rt != null)
                {
                    el.Rt.GetWorldCorners(_padC);
                    // Places the dragged item's icon 32 units above the stop's top-right corner,
                    // using world coordinates as screen pixels.
                    _gui.m_dragGo.transform.position = new Vector3(_padC[2].x, _padC[1].y + 32f, 0f);
                }
            }
            SetPadHint(!padUp ? null
                : _padFocus ? "A: equip / use  ·  X: drop / eat  ·  B: back to the grid"
                : "RB: character panel  ·  " + FairyPad.Describe(FairyPad.InventoryPrevTab) + " / "
                    + FairyPad.Describe(FairyPad.InventoryNextTab) + ": tabs");
        }

        /// <summary>
        /// null selects the mouse hint. Text is localized and assigned only on a change, so PadTick
        /// can call this every frame.
        /// </summary>
        private void SetPadHint(string want)
        {
            if (_hint == null) return;
            if (want == null) want = "drag to turn  ·  scroll to zoom";
            if (want == _padHint) return;
            _padHint = want;
            _hint.text = FefLoc.L(want);
        }

        /// <summary>Steps to the next or previous visible tab, wrapping.</summary>
        private void PadTab(int step)
        {
            var order = new List<string>();
            foreach (var t in _tabs)
                if (t.Cell != null && t.Cell.gameObject.activeSelf) order.Add(t.Id);
            if (order.Count == 0) return;
            // ActiveTab reports an open companions, party or DM window ahead of _tab, so stepping
            // starts from what is actually showing. Example: with tabs inventory, crafting,
            // companions and party, and party active, a step of +1 gives (3 + 1 + 4) % 4 = 0,
            // which is inventory.
            int i = Mathf.Max(0, order.IndexOf(ActiveTab()));
            string id = order[(i + step + order.Count) % order.Count];
            if (_padFocus) PadLeave(1);
            OnTab(id);
            // Put the controller on the group that matches the new tab.
            try
            {
                if (InventoryGui.IsVisible())
                {
                    // Group 3 is selected for crafting only when the inventory has more than three
                    // groups.
                    if (id == "crafting" && _gui.m_uiGroups.Length > 3) _gui.SetActiveGroup(3, false);
                    else if (id == "inventory") _gui.SetActiveGroup(1, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// The ring object itself is destroyed with the root in Teardown; here only references and
        /// state are dropped.
        /// </summary>
        private void PadTeardown()
        {
            _padEls.Clear();
            _padFocus = false;
            _padRing = null;
            _padHint = null;
        }

        /// <summary>
        /// Registers both panel options under the same section, binds the worn-stash settings and
        /// starts FefBoardArt.Prewarm.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 Interface", "CharacterPanel", true,
                "Show the character panel next to the inventory: a live preview of your character, equipment slots, food slots and stats.");
            OneWindow = cfg.Bind("1 Interface", "OneWindow", true,
                "Join the inventory, the character panel and the Bag of Holding into one window reaching down to the crafting panel, with tabs (Inventory, Crafting, Companions, Party, DM) on its top edge. Takes effect next time you load a character.");
            FefWornStash.Bind(cfg);
            FefBoardArt.Prewarm();
        }

        /// <summary>A one-line state summary for the diagnostics.</summary>
        public static string Describe()
        {
            try
            {
                // Also logs the light values that BoardLight works from. Errors in that step are
                // ignored, so the summary is still returned.
                Jotunn.Logger.LogInfo("[FEF inv] light level " + LightLevel().ToString("0.000") + " (day reference "
                    + BoardDayLight.ToString("0.00") + "), day fraction "
                    + (EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.00") : "-"));
            }
            catch { }
            var x = Instance;
            if (x == null) return "no panel component";
            if (!x._built) return x._failed ? "build failed" : "not built yet";
            var sb = new StringBuilder();
            // When _built is true, Build has set _root and Teardown has not yet cleared it, so
            // _root is used without a check.
            sb.Append("active=").Append(x._root.gameObject.activeInHierarchy)
                .Append(" scale=").Append(x._root.localScale.x.ToString("0.00"));
            sb.Append(" layer=").Append(x._layer).Append(" rends=").Append(x._rends.Count);
            foreach (var s in x._slots)
                sb.Append(" | ").Append(s.Key).Append('=')
                    .Append(s.Item != null ? Localization.instance.Localize(s.Item.m_shared.m_name) : "-");
            sb.Append(" | foods=");
            // One digit per food slot: 1 when something is shown in it, otherwise 0.
            for (int i = 0; i < 4; i++) sb.Append(x._food[i]?.Shown != null ? "1" : "0");
            return sb.ToString();
        }

        private void Awake()
        {
            // Registers this component as the single Instance; a component created later would
            // replace it.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Instance is cleared only while it still refers to this component, so destroying a
            // stale copy does not unhook a newer one. The preview rig survives scene loads and the
            // render texture holds GPU memory, so both are disposed of explicitly.
            if (Instance == this) Instance = null;
            if (_rig != null) Destroy(_rig);
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
        }

        private static Material Mat(Transform root, string child)
        {
            // Returns a child image's material only when it differs from the default UI material.
            // Null means there is no child, no image, no material or only the default.
            var t = root != null ? root.Find(child) : null;
            var img = t != null ? t.GetComponent<Image>() : null;
            if (img == null || img.material == null || img.material == Graphic.defaultGraphicMaterial) return null;
            return img.material;
        }

        private static Sprite Spr(Transform root, string child)
        {
            // Null-tolerant: a missing root, child or image gives a null sprite.
            var t = root != null ? root.Find(child) : null;
            var img = t != null ? t.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        /// <summary>
        /// Creates the whole panel. It needs the InventoryGui on this object, its player panel and
        /// the grid element prefab. Without them it sets _failed and returns with _built still
        /// false, which TimedBuild reports as a failure. The panel is created inactive, and
        /// LateUpdate decides when to show it.
        /// </summary>
        private void Build()
        {
            _gui = GetComponent<InventoryGui>();
            if (_gui == null || _gui.m_player == null || _gui.m_playerGrid == null || _gui.m_playerGrid.m_elementPrefab == null)
            {
                _failed = true;
                return;
            }
            var host = _gui.m_player;
            // Art, materials and fonts come from vanilla objects, so the panel matches them. Any
            // that are missing stay null.
            _wood = Spr(host, "Bkg");
            _sunken = Spr(host, "sunken");
            _darken = Spr(host, "Darken");
            _woodMat = Mat(host, "Bkg");
            _sunkenMat = Mat(host, "sunken");
            var element = _gui.m_playerGrid.m_elementPrefab;
            var elementImg = element.GetComponent<Image>();
            _slotMat = elementImg != null && elementImg.material != Graphic.defaultGraphicMaterial ? elementImg.material : null;
            var bkg = host.Find("Bkg")?.GetComponent<Image>();
            Jotunn.Logger.LogInfo("[FEF inv] vanilla Bkg material="
                + (bkg != null && bkg.material != null ? bkg.material.name + "/" + bkg.material.shader.name : "-")
                + " color=" + (bkg != null ? bkg.color.ToString() : "-")
                + " canvas=" + (GetComponentInParent<Canvas>()?.renderMode.ToString() ?? "-"));
            _slot = element.GetComponent<Image>()?.sprite;
            _frame = Spr(element.transform, "selected");
            _foodIcon = Spr(element.transform, "foodicon");
            _tooltipPrefab = element.GetComponent<UITooltip>()?.m_tooltipPrefab;
            _button = _gui.m_craftButton != null ? _gui.m_craftButton.GetComponent<Image>()?.sprite : null;
            _norse = _gui.m_containerName != null ? _gui.m_containerName.font : null;
            _serif = _gui.m_takeAllButton != null ? _gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true)?.font : null;
            _sans = element.transform.Find("amount")?.GetComponent<TMP_Text>()?.font;
            // Font fallbacks: serif falls back to sans and then norse, and sans and norse each
            // fall back to serif. So if any one of the three fonts was found, all three end up
            // set.
            if (_serif == null) _serif = _sans ?? _norse;
            if (_sans == null) _sans = _serif;
            if (_norse == null) _norse = _serif;
            _white = WhiteSprite();
            _ring = RingSprite();
            FefValheimArt.Ensure();
            // The trash sprite covers the whole texture with a centered pivot.
            if (FefValheimArt.Trash != null)
                _trash = Sprite.Create(FefValheimArt.Trash,
                    new Rect(0f, 0f, FefValheimArt.Trash.width, FefValheimArt.Trash.height), new Vector2(0.5f, 0.5f));

            // Gap is the distance from the host's right edge: 24 units when merged onto one board,
            // 92 with separate backgrounds.
            _merged = OneWindow == null || OneWindow.Value;
            Gap = _merged ? 24f : 92f;
            H = 702f;
            // Merged, the height follows the measured distance to the crafting panel's bottom,
            // clamped to 702–1000. extra is the amount above 702: every row below the header moves
            // down by it, and the doll inset grows by it. Example: a measurement of 800 gives
            // extra 98, which puts the food inset at 560 instead of 462.
            if (_merged) H = Mathf.Clamp(MeasureToCraftingBottom(), 702f, 1000f);
            float extra = H - 702f;
            // Time-stamps the measurement. LateUpdate re-measures only when this stamp is older
            // than the current open, so a rebuild during an open is not measured again in that
            // same open.
            _measuredAt = Time.unscaledTime;

            var go = new GameObject("FEF_CharacterPanel", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            // Parented to vanilla's player panel and anchored to its top-right corner with a
            // top-left pivot, so the panel hangs Gap units to the right of the inventory.
            _root.SetParent(host, false);
            _root.anchorMin = _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(Gap, 0f);
            _root.sizeDelta = new Vector2(W, H);
            if (!_merged)
            {
                if (_darken != null)
                    Img("Darken", _root, -50f, -50f, 620f, H + 100f, _darken, Color.white, false).raycastTarget = false;
                var wood = Img("Bkg", _root, -10f, -10f, 540f, H + 20f, _wood, Color.white, true);
                if (_woodMat != null) wood.material = _woodMat;
                wood.raycastTarget = true;
            }
            else
            {
                // Merged, there is no visible background here, but a fully transparent image still
                // catches clicks over the panel's area. The shared board comes from
                // BuildOneWindow.
                Img("ClickCatcher", _root, -10f, -10f, 540f, H + 20f, _white, new Color(0f, 0f, 0f, 0f), false).raycastTarget = true;
                BuildOneWindow();
            }

            _name = Text("Name", _root, 20f, 12f, 300f, 36f, _norse, 30f, Title, TextAlignmentOptions.MidlineLeft);
            _sub = Text("Sub", _root, 20f, 48f, 320f, 24f, _serif, 17f, Dim, TextAlignmentOptions.MidlineLeft);
            var sheet = MakeButton("CharacterSheet", _root, 342f, 18f, 160f, 40f, "Character Sheet", 17f, () =>
            {
                try { FairyCharacterSheetGui.ToggleForLocalPlayer(); }
                catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] sheet: " + e.Message); }
            });

            Sunk("DollInset", _root, 14f, 80f, 492f, 372f + extra, _sunken, Color.white, true);
            // The preview is 332 by 360 + extra units. The render texture made in EnsurePreview is
            // 664 by 720, exactly twice that at the base height.
            _preview = Make<RawImage>("Preview", _root, 94f, 86f, 332f, 360f + extra);
            _preview.color = Color.white;
            _preview.raycastTarget = true;
            _preview.gameObject.AddComponent<FefPreviewInput>().Owner = this;
            _hint = Text("RotateHint", _root, 94f, 420f + extra, 332f, 22f, _sans, 13f, Dim, TextAlignmentOptions.Center);
            _hint.text = FefLoc.L("drag to turn  ·  scroll to zoom");

            var leftKeys = new[] { "head", "cape", "chest", "legs", "feet" };
            var leftLabels = new[] { "Head", "Cape", "Chest", "Legs", "Feet" };
            var rightKeys = new[] { "main", "off", "ammo", "util", "trinket" };
            var rightLabels = new[] { "Main hand", "Off hand", "Ammo", "Utility", "Trinket" };
            // Rows are 72 units apart plus a quarter of extra, so the five rows spread over any
            // added height. Example: extra 98 gives a spacing of 96.5 and puts the fifth row at 92
            // + 4 × 96.5 = 478. _slots ends up alternating left and right: head, main, cape, off
            // and so on.
            for (int i = 0; i < 5; i++)
            {
                float y = 92f + (72f + extra / 4f) * i;
                _slots.Add(MakeSlot(leftKeys[i], leftLabels[i], 26f, y, true));
                _slots.Add(MakeSlot(rightKeys[i], rightLabels[i], 434f, y, false));
            }

            Sunk("FoodInset", _root, 14f, 462f + extra, 492f, 104f, _sunken, Color.white, true);
            for (int i = 0; i < 4; i++)
            {
                // The three food slots sit 82 units apart from x 30, at 30, 112 and 194. The
                // draught slot is at 292, past the separator at 278.
                float x = i < 3 ? 30 + 82 * i : 292;
                _food[i] = MakeFood(i, x, 470f + extra);
            }
            Img("FoodSep", _root, 278f, 474f + extra, 2f, 80f, _white, new Color(1f, 0.86f, 0.66f, 0.2f), false);
            _foodNote = Text("FoodNote", _root, 370f, 470f + extra, 126f, 90f, _sans, 13f, Dim, TextAlignmentOptions.MidlineLeft);
            _foodNote.enableWordWrapping = true;

            Sunk("StatsInset", _root, 14f, 576f + extra, 492f, 62f, _sunken, Color.white, true);
            var statNames = new[] { "HEALTH", "STAMINA", "EITR", "ARMOR", "AC" };
            // Five stat columns share the inset's width of 492: 492 / 5 = 98.4.
            float cw = 98.4f;
            for (int i = 0; i < 5; i++)
            {
                _stat[i] = Text("Stat" + i, _root, 14f + cw * i, 580f + extra, cw, 30f, _serif, 23f, Title, TextAlignmentOptions.Center);
                _stat[i].fontStyle = FontStyles.Bold;
                var cap = Text("StatL" + i, _root, 14f + cw * i, 610f + extra, cw, 20f, _sans, 12f, Dim, TextAlignmentOptions.Center);
                cap.text = FefLoc.L(statNames[i]);
                cap.characterSpacing = 6f;
            }

            var sort = MakeButton("Sort", _root, 14f, 650f + extra, 72f, 40f, "Sort", 17f, SortInventory);
            var stash = MakeButton("Stash", _root, 90f, 650f + extra, 80f, 40f, "Stash", 17f, () =>
            {
                var me = Player.m_localPlayer;
                // The stash result string from FefChestTags is shown as a top-left message.
                if (me != null) me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefChestTags.Stash(me)));
            });
            try
            {
                AddTip(stash.gameObject, "Stash", "Put the items you've assigned to chests (pick an item up and click a chest's name) into those chests nearby. Worn items, food pouches and the hotbar row stay, and you keep one full stack of anything equipped or favorited.");
            }
            catch { }
            // In one-window mode, pressing the button while the bag is open closes it and marks it
            // dismissed, so UpdateOneWindow does not reopen it during this open. Otherwise the
            // button closes any open container, clears the dismissal and opens the bag; without
            // the one window it always takes this opening path.
            _bagButton = MakeButton("Bag", _root, 174f, 650f + extra, 110f, 40f, "Bag of Holding", 15f, () =>
            {
                try
                {
                    if (_merged && FairyBagOfHolding.IsOpen)
                    {
                        _bagDismissed = true;
                        FairyBagOfHolding.Close();
                    }
                    else
                    {
                        _bagDismissed = false;
                        if (_gui.IsContainerOpen()) _gui.CloseContainer();
                        FairyBagOfHolding.Open();
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] bag: " + e.Message); }
            }).gameObject;

            _trashBg = Img("Trash", _root, 290f, 646f + extra, 48f, 48f, _slot, SlotTint, true);
            _trashBg.raycastTarget = true;
            if (_trash != null)
            {
                var icon = Img("TrashIcon", _trashBg.rectTransform, 9f, 7f, 30f, 34f, _trash, Beige, false);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
            }
            // Any click on the trash well runs OnTrash; the pointer data is ignored.
            _trashBg.gameObject.AddComponent<FefUiClick>().OnClick = e => OnTrash();
            AddTip(_trashBg.gameObject, "Trash", "Pick an item up and click here to destroy it (click twice to confirm).");
            // The trash label and the coins text share the row to the right of the trash. OnTrash
            // empties the coins text while the label shows the confirmation, and RefreshHeader
            // leaves the coins alone while the trash is armed.
            _trashLabel = Text("TrashLabel", _root, 344f, 646f + extra, 150f, 48f, _sans, 13f, Warn, TextAlignmentOptions.MidlineLeft);
            _trashLabel.enableWordWrapping = true;
            _coins = Text("Coins", _root, 344f, 650f + extra, 156f, 40f, _serif, 18f, Title, TextAlignmentOptions.MidlineRight);

            // A failure here leaves the panel working with the mouse only.
            try { BuildPad(sheet, sort, stash, _bagButton != null ? _bagButton.GetComponent<Button>() : null); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] controller stops: " + e.Message); }

            // Created inactive; LateUpdate activates it when the inventory frame is up.
            _root.gameObject.SetActive(false);
            _built = true;
            Jotunn.Logger.LogInfo("[FEF inv] character panel built (fonts " + (_norse != null ? _norse.name : "-")
                + ", " + (_serif != null ? _serif.name : "-") + ", wood " + (_wood != null ? _wood.name : "-")
                + ", tooltip " + (_tooltipPrefab != null) + ", one window " + _merged + ", height " + H.ToString("0") + ")");
        }

        /// <summary>
        /// Builds one slot under _root: a background that takes the clicks, a faint ghost of an
        /// example item, the item icon, a 4-unit durability bar along the bottom, and a gold frame
        /// shown only while something is equipped. Draw order follows creation order, so the frame
        /// covers the icon. The caption sits outside the doll, to the right of a left-column slot
        /// and to the left of a right-column one.
        /// </summary>
        private Slot MakeSlot(string key, string label, float x, float y, bool leftCol)
        {
            var s = new Slot { Key = key, Label = label, Hint = HintFor(key) };
            var bg = Img("Slot_" + key, _root, x, y, S, S, _slot, SlotTint, true);
            bg.raycastTarget = true;
            s.Rt = bg.rectTransform;
            s.Ghost = Img("Ghost", s.Rt, 8f, 8f, 44f, 44f, GhostSprite(key), new Color(0.85f, 0.75f, 0.6f, 0.2f), false);
            s.Ghost.preserveAspect = true;
            s.Ghost.raycastTarget = false;
            s.Icon = Img("Icon", s.Rt, 4f, 4f, 52f, 52f, null, Color.white, false);
            s.Icon.preserveAspect = true;
            s.Icon.raycastTarget = false;
            s.Icon.enabled = false;
            s.DurBg = Img("DurBg", s.Rt, 6f, 51f, 48f, 4f, _white, new Color(0f, 0f, 0f, 0.6f), false);
            // With a horizontal fill, fillAmount is the durability fraction drawn from the left.
            s.Dur = Img("Dur", s.DurBg.rectTransform, 0f, 0f, 48f, 4f, _white, Color.green, false);
            s.Dur.type = Image.Type.Filled;
            s.Dur.fillMethod = Image.FillMethod.Horizontal;
            s.DurBg.gameObject.SetActive(false);
            s.Frame = Img("Frame", s.Rt, -3f, -3f, 66f, 66f, _frame, Gold, true);
            s.Frame.raycastTarget = false;
            s.Frame.enabled = false;
            var cap = leftCol
                ? Text("Cap_" + key, _root, x + S + 7f, y + 19f, 90f, 22f, _sans, 13f, Dim, TextAlignmentOptions.MidlineLeft)
                : Text("Cap_" + key, _root, x - 97f, y + 19f, 90f, 22f, _sans, 13f, Dim, TextAlignmentOptions.MidlineRight);
            cap.text = FefLoc.L(label.ToUpperInvariant());
            cap.characterSpacing = 4f;
            cap.fontStyle = FontStyles.Bold;
            s.Tip = AddTip(bg.gameObject, label, s.Hint);
            bg.gameObject.AddComponent<FefUiClick>().OnClick = e => OnSlotClick(s, e);
            return s;
        }

        /// <summary>
        /// Each food slot is a dark track ring with a gold ring on top, filled radially from the
        /// top and anticlockwise to show the time left. A 48-unit disc inside it is the click
        /// target and holds the ghost, the icon and the stack count, and the time text sits below
        /// the ring. Slot 3 uses the draught ghost instead of the food icon.
        /// </summary>
        private FoodUi MakeFood(int i, float x, float y)
        {
            var fu = new FoodUi();
            Img("FoodTrack" + i, _root, x, y, 66f, 66f, _ring, new Color(0f, 0f, 0f, 0.5f), false).raycastTarget = false;
            fu.Ring = Img("FoodRing" + i, _root, x, y, 66f, 66f, _ring, Gold, false);
            fu.Ring.type = Image.Type.Filled;
            fu.Ring.fillMethod = Image.FillMethod.Radial360;
            fu.Ring.fillOrigin = (int)Image.Origin360.Top;
            fu.Ring.fillClockwise = false;
            fu.Ring.raycastTarget = false;
            var disc = Img("Food" + i, _root, x + 9f, y + 9f, 48f, 48f, _ring, Color.clear, false);
            disc.sprite = DiscSprite();
            disc.color = new Color(0f, 0f, 0f, 0.55f);
            disc.raycastTarget = true;
            fu.Rt = disc.rectTransform;
            fu.Ghost = Img("Ghost", disc.rectTransform, 12f, 12f, 24f, 24f, i < 3 ? _foodIcon : GhostSprite("draught"),
                new Color(0.85f, 0.75f, 0.6f, 0.22f), false);
            fu.Ghost.preserveAspect = true;
            fu.Ghost.raycastTarget = false;
            fu.Icon = Img("Icon", disc.rectTransform, 6f, 6f, 36f, 36f, null, Color.white, false);
            fu.Icon.preserveAspect = true;
            fu.Icon.raycastTarget = false;
            fu.Icon.enabled = false;
            fu.Count = Text("Count", disc.rectTransform, 0f, 28f, 46f, 18f, _sans, 14f, Color.white, TextAlignmentOptions.MidlineRight);
            fu.Count.fontStyle = FontStyles.Bold;
            fu.Time = Text("FoodTime" + i, _root, x - 10f, y + 66f + 2f, 86f, 20f, _sans, 14f, Title, TextAlignmentOptions.Center);
            fu.Time.fontStyle = FontStyles.Bold;
            fu.Tip = AddTip(disc.gameObject, i < 3 ? "Food" : "Draught", EmptyFoodHint(i));
            int idx = i;
            disc.gameObject.AddComponent<FefUiClick>().OnClick = e => OnFoodClick(idx, e);
            return fu;
        }

        /// <summary>
        /// Per-frame driver, and its order matters. Building or warming comes first, then
        /// controller input and the companions close check. Next come the re-measure rebuild, the
        /// crafting-tab layout and showing the panel and the one window. The refreshes come last
        /// and run only while the panel is shown.
        /// </summary>
        private void LateUpdate()
        {
            // Ticked before the Enabled check, so the pad helper keeps running even when the panel
            // is switched off.
            FefPadGui.Tick();
            if (Enabled != null && !Enabled.Value)
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (!_built)
            {
                // Without a player, both clocks are reset, so the warm-up waits WarmDelay again
                // after a player appears.
                if (_failed || Player.m_localPlayer == null)
                {
                    _visibleSince = -1f;
                    _warmAt = -1f;
                    return;
                }
                // Vanilla's player panel being active also counts as opening, which covers the
                // frames of its closing animation.
                bool opening = InventoryGui.IsVisible()
                    || (_gui != null && _gui.m_player != null && _gui.m_player.gameObject.activeInHierarchy);
                if (!opening)
                {
                    // Warm-up build while idle, a moment after login.
                    if (_warmAt < 0f) _warmAt = Time.unscaledTime + WarmDelay;
                    if (Time.unscaledTime < _warmAt) return;
                }
                if (!TimedBuild(opening ? "on opening" : "warm-up")) return;
                // A warm-up build ends the frame here, and the warm stages follow one per frame
                // from the next frame. A build on opening carries on, so the panel shows at once,
                // and _measuredAt is cleared so that the height is measured again once the window
                // has settled.
                if (!opening)
                {
                    _warmStage = 1;
                    return;
                }
                _warmStage = 1;
                _measuredAt = -1f;
            }
            else if (_warmStage > 0 && _warmStage < WarmDone && !InventoryGui.IsVisible()
                && !_gui.m_player.gameObject.activeInHierarchy)
                WarmStep(Player.m_localPlayer);

            if (s_pendingCompanions)
            {
                s_pendingCompanions = false;
                try { OnTab("companions"); } catch { }
            }

            var me = Player.m_localPlayer;
            // invVisible means the inventory is open and its frame is on screen. frameUp is only
            // the frame being active, which is also true during the closing animation.
            bool invVisible = me != null && InventoryGui.IsVisible() && _gui.m_player.gameObject.activeInHierarchy;
            bool frameUp = me != null && _gui.m_player.gameObject.activeInHierarchy;

            try { PadTick(me, invVisible); }
            catch (Exception e)
            {
                if (Time.unscaledTime > s_nextErr)
                {
                    s_nextErr = Time.unscaledTime + 10f;
                    Jotunn.Logger.LogWarning("[FEF inv] pad: " + e);
                }
            }

            if (_compOpen)
            {
                bool escDown = false;
                try { escDown = ListEscCloses(FefEscGuard.Pressed()); } catch { }
                // The companions list closes when the inventory opens, when the player is gone, or
                // on Esc while no companion window is up or was closed this frame.
                if (invVisible || me == null || escDown) CloseCompanions();
            }

            if (!invVisible) _visibleSince = -1f;
            else
            {
                if (_visibleSince < 0f) _visibleSince = Time.unscaledTime;
                // Re-measure once the opened window has settled, and rebuild
                // when the height it asks for has changed.
                if (_merged && !_craftMoved && _tab != "crafting" && Time.unscaledTime - _visibleSince > 0.4f
                    && _measuredAt < _visibleSince)
                {
                    _measuredAt = Time.unscaledTime;
                    if (Mathf.Abs(Mathf.Clamp(MeasureToCraftingBottom(), 702f, 1000f) - H) > 24f)
                    {
                        Teardown();
                        // A failed rebuild ends the frame, and _failed then stops any further
                        // attempts. The rebuilt panel skips the warm-up stages.
                        if (!TimedBuild("re-measure")) return;
                        _warmStage = WarmDone;
                    }
                }
            }

            bool covered = frameUp && Covered();

            if (_merged)
            {
                // Opened from closed: the crafting tab at a station, else the inventory.
                if (invVisible && !_wasVisibleCraft)
                    _tab = me.GetCurrentCraftingStation() != null && !_gui.IsContainerOpen() ? "crafting" : "inventory";
                _wasVisibleCraft = invVisible;
                if (_gui.m_crafting != null)
                {
                    var cr = _gui.m_crafting;
                    // The crafting panel shows on the crafting tab. It also shows when another
                    // vanilla window covers the player half, provided the character sheet is
                    // closed or the ribbon is switched off. On the inventory tab with nothing
                    // covering, it is hidden.
                    bool want = frameUp && (_craftTab || covered && (!FairyCharacterSheetPanel.IsOpen
                        || FefRibbon.Enabled != null && !FefRibbon.Enabled.Value));
                    if (cr.gameObject.activeSelf != want) cr.gameObject.SetActive(want);
                    if (frameUp && _craftTab && !covered && _root != null)
                    {
                        // The anchored position is saved once, before the first move, so it can be
                        // restored exactly.
                        if (!_craftMoved) { _craftOrig = cr.anchoredPosition; _craftMoved = true; }
                        cr.GetWorldCorners(_c1);
                        _root.GetWorldCorners(_c2);
                        // Corners are (bottom-left, top-left, top-right,
                        // bottom-right): line the crafting panel's top-left up
                        // with the panel's, 70 units in.
                        var shift = new Vector3(_c2[1].x + 70f * cr.lossyScale.x - _c1[1].x,
                                                _c2[1].y - _c1[1].y, 0f);
                        // The panel is moved only when it is more than half a unit off (a squared
                        // offset of 0.25), so steady frames leave the transform alone.
                        if (shift.sqrMagnitude > 0.25f) cr.position += shift;
                        // Its own background and shadow are hidden while it sits on the shared
                        // board.
                        SetActive(cr, "Bkg", false);
                        SetActive(cr, "Darken", false);
                    }
                    else if (_craftMoved)
                    {
                        // Off the crafting tab, or while covered, the panel goes back to its saved
                        // place with its chrome restored.
                        cr.anchoredPosition = _craftOrig;
                        _craftMoved = false;
                        SetActive(cr, "Bkg", true);
                        SetActive(cr, "Darken", true);
                    }
                }
            }

            // When merged, the panel shows only on the inventory tab; on the crafting tab the
            // moved crafting panel takes its place on the board.
            bool panelShown = frameUp && !covered && (!_merged || _tab == "inventory");
            if (_root.gameObject.activeSelf != panelShown) _root.gameObject.SetActive(panelShown);
            if (_merged)
            {
                // Runs even when the panel is hidden, because it also hides the board, restores
                // vanilla chrome and releases the bag.
                try { UpdateOneWindow(me, invVisible, frameUp && !covered); }
                catch (Exception e)
                {
                    if (Time.unscaledTime > s_nextErr)
                    {
                        s_nextErr = Time.unscaledTime + 10f;
                        Jotunn.Logger.LogWarning("[FEF inv] window: " + e);
                    }
                }
            }

            if (!panelShown) return;

            try
            {
                Fit();
                if (Time.unscaledTime >= _nextHeader) { _nextHeader = Time.unscaledTime + 1f; RefreshHeader(me); }
                RefreshSlots(me);
                // Slot icons and the preview update on every shown frame; the preview limits
                // itself to 30 renders a second.
                if (Time.unscaledTime >= _nextSlow) { _nextSlow = Time.unscaledTime + 0.25f; RefreshFood(me); RefreshStats(me); }
                // A trash arming that has timed out is undone even without another click.
                if (_trashArmed != null && Time.unscaledTime > _trashArmUntil) Disarm();
                RenderPreview(me);
            }
            catch (Exception e) { if (Time.unscaledTime > s_nextErr) { s_nextErr = Time.unscaledTime + 10f; Jotunn.Logger.LogWarning("[FEF inv] " + e); } }
        }

        /// <summary>
        /// Filled by Build in row order, left then right. BuildPad, RefreshSlots and Describe all
        /// walk it in that order.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Indices 0 to 2 are food and index 3 is the draught slot; Teardown sets them back to
        /// null.
        /// </summary>
        private readonly FoodUi[] _food = new FoodUi[4];
        private class FoodUi
        {
            public Image Ring;
            public Image Icon;
            public Image Ghost;
            public RectTransform Rt;
            public TMP_Text Time;
            public TMP_Text Count;
            public UITooltip Tip;
            /// <summary>
            /// What was last drawn: an item, or a status effect for the draught slot. It is
            /// compared by reference, so the icon is reset only on a change.
            /// </summary>
            public object Shown;
        }
        private float H = 702f, Gap = 92f;
        private readonly TMP_Text[] _stat = new TMP_Text[5];
        /// <summary>
        /// Render layer for the preview, chosen once in EnsurePreview; -1 until then.
        /// </summary>
        private int _layer = -1;
        /// <summary>
        /// Multiplies the camera distance that frames the body. Values below 0.95 also lift the aim
        /// point toward the head.
        /// </summary>
        internal float Zoom = 1f;
        /// <summary>
        /// Renderers found by the last scan and, index for index, their layers saved during a
        /// preview render.
        /// </summary>
        private readonly List<Renderer> _rends = new List<Renderer>();
        private readonly List<int> _saved = new List<int>();

        // ── tabs and companions ──
        private string _tab = "inventory";
        private readonly Vector3[] _c1 = new Vector3[4], _c2 = new Vector3[4], _c3 = new Vector3[4], _c4 = new Vector3[4];
        /// <summary>
        /// -1 means unset: not visible, not measured or warm-up not scheduled.
        /// </summary>
        private float _visibleSince = -1f, _measuredAt = -1f, _warmAt = -1f;
        // The DM tab exists only for an admin.
        private bool _dmShown = true;
        /// <summary>
        /// Defaults used when vanilla's crafting tab cannot be measured.
        /// </summary>
        private float _tabW = 170f;
        private float _tabH = 44f;
        private float _tabGap = 4f;
        private class TabUi
        {
            public string Id;
            public RectTransform Cell;
            public Button Btn;
            public TMP_Text Label;
        }
        private readonly List<TabUi> _tabs = new List<TabUi>();

        /// <summary>True once the panel is built and warmed: no first-open
        /// hitch left.</summary>
        public static bool Warm => Instance != null && Instance._built && Instance._warmStage >= WarmDone;

        public static bool Built => Instance != null && Instance._built;
        /// <summary>The inventory's active tab, for diagnostics.</summary>
        public static string CurrentTab => Instance != null ? Instance._tab : "inventory";
        /// <summary>Selects one of the window's tabs from outside, the way a
        /// click would.</summary>
        public static void GoTab(string id)
        {
            if (Instance != null && Instance._built)
            {
                Instance.OnTab(id);
                return;
            }
            // No panel to select in: still open something for the
            // companions tab rather than dropping the wish.
            if (id == "companions") ToggleCompanions();
        }
        /// <summary>Closes the companions list and, unless a companion's
        /// window is still up, lets the tab bar go.</summary>
        public static void CloseCompanionsTab()
        {
            if (Instance != null) { Instance.CloseCompanions(); if (!FefHirelingWindow.Visible) Instance._barKeep = false; }
        }

        /// <summary>Builds the panel, timing the build. False when the build
        /// failed.</summary>
        private bool TimedBuild(string why)
        {
            var sw = Stopwatch.StartNew();
            try { Build(); }
            catch (Exception e)
            {
                _failed = true;
                Jotunn.Logger.LogWarning("[FEF inv] build failed: " + e);
                return false;
            }
            sw.Stop();
            // Build can return early without throwing when vanilla parts are missing. _built is
            // then still false, and that counts as a failure.
            if (!_built) return false;
            LastBuildMs = sw.Elapsed.TotalMilliseconds;
            LastBuildWhy = why;
            BuildCount++;
            Jotunn.Logger.LogInfo("[FEF inv] panel built (" + why + ") in " + LastBuildMs.ToString("0.0") + " ms");
            return true;
        }

        /// <summary>
        /// One step of the warm-up on the hidden panel: the preview, the text
        /// layout, the icon grid and the IMGUI styles each get touched once,
        /// one step per frame, so the first open finds them ready.
        /// </summary>
        private void WarmStep(Player p)
        {
            if (p == null) return;
            var sw = Stopwatch.StartNew();
            try
            {
                var gui = _gui;
                switch (_warmStage)
                {
                    case 1: // preview camera, render target
                        // _nextRender is cleared first so that the render throttle does not skip
                        // this call.
                        if (_preview != null) { EnsurePreview(); _nextRender = 0f; RenderPreview(p); }
                        break;
                    case 2: // text layout and fonts (panel and tab bar)
                        RefreshHeader(p);
                        RefreshSlots(p);
                        RefreshFood(p);
                        RefreshStats(p);
                        // Clearing both clocks makes the first shown frame refresh at once instead
                        // of waiting out the throttle.
                        _nextHeader = _nextSlow = 0f;
                        if (_root != null)
                            foreach (var t in _root.GetComponentsInChildren<TMP_Text>(true)) t.ForceMeshUpdate(true);
                        if (_bar != null)
                            foreach (var t in _bar.GetComponentsInChildren<TMP_Text>(true)) t.ForceMeshUpdate(true);
                        if (_weightText != null) _weightText.ForceMeshUpdate(true);
                        break;
                    case 3: // the icon grid
                        // Running vanilla's grid update on the player's inventory builds its
                        // elements ahead of the first open.
                        if (gui.m_playerGrid != null) gui.m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
                        break;
                    case 4: // IMGUI styles: queue them for the next OnGUI pass
                        // OnGUI sees s_warmGui and calls WarmGui; _warmGuiFrames counts how long
                        // stage 5 has been waiting.
                        s_warmGui = true; s_warmGuiSkin = false; _warmGuiFrames = 0;
                        break;
                    case 5: // wait for that OnGUI pass (and give up looking)
                        // Stage 5 stays put until WarmGui clears the flag, or gives up after 30
                        // calls; the time spent waiting still counts toward WarmMs.
                        if (s_warmGui && ++_warmGuiFrames < 30) { sw.Stop(); WarmMs += sw.Elapsed.TotalMilliseconds; return; }
                        s_warmGui = false;
                        break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] warm-up step " + _warmStage + ": " + e.Message); }
            sw.Stop();
            WarmMs += sw.Elapsed.TotalMilliseconds;
            // The stage advances even after a failed step, so one throwing step never blocks
            // warming.
            if (++_warmStage >= WarmDone)
                Jotunn.Logger.LogInfo("[FEF inv] panel warmed (" + WarmMs.ToString("0.0") + " ms over "
                    + (WarmDone - 1) + " frames, build " + LastBuildMs.ToString("0.0") + " ms)");
        }

        private static bool s_warmGui, s_warmGuiSkin;
        private int _warmGuiFrames;

        /// <summary>The OnGUI half of the IMGUI warm-up: sets the skin up on
        /// the layout pass, then builds the styles on the next event.</summary>
        private static void WarmGui()
        {
            var e = Event.current;
            if (e == null) return;
            try
            {
                FefImguiSkin.Use();
                // The Layout event only sets the skin and marks it. Styles are built on the next
                // event of another type.
                if (e.type == EventType.Layout) { s_warmGuiSkin = true; return; }
                if (!s_warmGuiSkin) return;
                FefImgui.Ensure();
                FairyBagOfHoldingGui.WarmStyles();
            }
            catch (Exception x) { Jotunn.Logger.LogWarning("[FEF inv] warm-up (IMGUI): " + x.Message); }
            // Cleared after a style pass even if it threw, so the IMGUI warm-up runs only once.
            s_warmGui = false;
        }
        /// <summary>
        /// Build and warm-up statistics, reset by ResetForTest.
        /// </summary>
        public static double LastBuildMs, WarmMs;
        public static int BuildCount;
        public static string LastBuildWhy = "";

        /// <summary>Throws the panel away and puts the warm-up clock back
        /// (test harness only).</summary>
        public static void ResetForTest(bool startWarmup)
        {
            var x = Instance;
            if (x == null) return;
            if (x._built) x.Teardown();
            x._failed = false;
            x._warmStage = 0;
            // float.MaxValue keeps the idle warm-up from starting until StartWarmupForTest runs.
            // -1 lets LateUpdate schedule a fresh delay.
            x._warmAt = startWarmup ? -1f : float.MaxValue;
            s_warmGui = false; WarmMs = 0; LastBuildMs = 0; LastBuildWhy = "";
            // Put back the vanilla chrome the one window hid.
            try
            {
                var gui = x._gui;
                if (gui != null && gui.m_player != null)
                {
                    SetActive(gui.m_player, "Bkg", true);
                    SetActive(gui.m_player, "Darken", true);
                    SetActive(gui.m_player, "Armor", true);
                    SetActive(gui.m_player, "Weight", true);
                    if (gui.m_container != null)
                    {
                        SetActive(gui.m_container, "Bkg", true);
                        SetActive(gui.m_container, "Darken", true);
                    }
                    if (gui.m_crafting != null && !gui.m_crafting.gameObject.activeSelf) gui.m_crafting.gameObject.SetActive(true);
                }
            }
            catch { }
        }

        /// <summary>Lets the warm-up run right away (test harness only).</summary>
        public static void StartWarmupForTest()
        {
            var x = Instance;
            if (x != null && !x._built) x._warmAt = Time.unscaledTime;
        }

        /// <summary>True while the inventory is closing but its frame is still
        /// on screen.</summary>
        public static bool ClosingOnScreen
        {
            get
            {
                var x = Instance;
                try
                {
                    return x != null && x._built && x._gui != null && !InventoryGui.IsVisible()
                        && x._gui.m_player.gameObject.activeInHierarchy;
                }
                catch { return false; }
            }
        }

        /// <summary>Which vanilla chrome is still showing under the one
        /// window, for diagnostics.</summary>
        public static string VanillaShowing(out bool windowUp)
        {
            windowUp = false;
            var x = Instance;
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return "no inventory";
            if (!gui.m_player.gameObject.activeInHierarchy) return "";
            var sb = new StringBuilder();
            bool merged = x != null && x._merged;
            windowUp = x != null && x._built && x._root != null
                && (merged ? x._oneFrame != null && x._oneFrame.gameObject.activeInHierarchy
                           : x._root.gameObject.activeInHierarchy);
            if (merged)
            {
                // These are the vanilla children that UpdateOneWindow hides while the board is up.
                foreach (var n in new[] { "Bkg", "Darken", "Armor", "Weight" })
                {
                    var t = gui.m_player.Find(n);
                    if (t != null && t.gameObject.activeInHierarchy) sb.Append("player/").Append(n).Append(' ');
                }
                // The crafting panel counts as stray only on the inventory tab with nothing
                // covering, which is where LateUpdate would hide it.
                if (gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy
                    && (x == null || x._tab == "inventory") && (x == null || !x.Covered()))
                    sb.Append("crafting ");
            }
            if (x == null || !x._built) sb.Append("(panel not built) ");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Undoes Build. It puts the crafting panel back and destroys the root together with the
        /// one-window objects that live outside it: the board, shadow, weight row, bag hint and tab
        /// bar. It drops the slot, tab and stop references and disposes of the preview, so
        /// EnsurePreview recreates it. EmbedScreenRect is cleared so the bag no longer draws into a
        /// rectangle that is gone, and _built false lets LateUpdate build again.
        /// </summary>
        private void Teardown()
        {
            if (_craftMoved && _gui != null && _gui.m_crafting != null)
            {
                _gui.m_crafting.anchoredPosition = _craftOrig;
                _craftMoved = false;
                SetActive(_gui.m_crafting, "Bkg", true);
                SetActive(_gui.m_crafting, "Darken", true);
            }
            if (_root != null) Destroy(_root.gameObject);
            if (_oneFrame != null) Destroy(_oneFrame.gameObject);
            if (_oneDarken != null) Destroy(_oneDarken.gameObject);
            if (_weightRow != null) Destroy(_weightRow.gameObject);
            if (_bagHint != null) Destroy(_bagHint.gameObject);
            if (_bar != null) Destroy(_bar.gameObject);
            _root = null;
            _oneFrame = null;
            _oneDarken = null;
            _weightRow = null;
            _bagHint = null;
            _bar = null;
            _slots.Clear();
            _tabs.Clear();
            PadTeardown();
            for (int i = 0; i < _food.Length; i++) _food[i] = null;
            _preview = null;
            if (_rig != null)
            {
                Destroy(_rig);
                _rig = null;
                _cam = null;
            }
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
                _rt = null;
            }
            _rends.Clear();
            _haveBounds = false;
            FairyBagOfHoldingGui.EmbedScreenRect = null;
            _built = false;
        }

        private bool Covered()
        {
            try
            {
                // The other stand-alone windows of vanilla's frame cover the
                // player half too: leave the panel out of their way.
                if (_gui.IsSkillsPanelOpen || _gui.IsTextPanelOpen || _gui.IsTrophisPanelOpen
                    || _gui.IsAchievementsPanelOpen) return true;
                // The character-sheet panel covers the player half entirely.
                if (FairyCharacterSheetPanel.IsOpen) return true;
                // Without the one window, the Bag of Holding uses the same
                // rectangle the panel would.
                if (!_merged && FairyBagOfHolding.IsOpen) return true;
            }
            catch { }
            // An exception in any of the checks counts as not covered.
            return false;
        }

        // ── one window: board, weight row, bag, tab bar ──

        private void BuildOneWindow()
        {
            var host = _gui.m_player;
            var parent = host.parent;
            if (_darken != null)
            {
                _oneDarken = Make<Image>("FEF_OneWindowShadow", parent, 0f, 0f, 10f, 10f);
                _oneDarken.sprite = _darken;
                _oneDarken.raycastTarget = false;
                _oneDarken.transform.SetSiblingIndex(host.GetSiblingIndex());
            }
            _oneFrame = Make<Image>("FEF_OneWindowFrame", parent, 0f, 0f, 10f, 10f);
            var board = FefBoardArt.Sprite;
            if (board != null)
            {
                _oneFrame.sprite = board;
                _oneFrame.type = Image.Type.Sliced;
                _usingBoard = true;
            }
            else
            {
                _oneFrame.sprite = _wood;
                // Wood without sprite borders stays a simple stretched image.
                if (_wood != null && _wood.border != Vector4.zero) _oneFrame.type = Image.Type.Sliced;
                if (_woodMat != null) _oneFrame.material = _woodMat;
            }
            _oneFrame.raycastTarget = true;
            _oneFrame.transform.SetSiblingIndex(host.GetSiblingIndex());

            _weightRow = Rect("FEF_WeightRow", host, 0f, 0f, 10f, 10f);
            _weightRow.anchorMin = _weightRow.anchorMax = new Vector2(0f, 0f);
            _weightRow.pivot = new Vector2(0f, 1f);
            // A top-left pivot at the host's bottom edge, 6 units down, so the row sits just under
            // the grid.
            _weightRow.anchoredPosition = new Vector2(10f, -6f);
            _weightRow.sizeDelta = new Vector2(host.rect.width - 20f, 28f);
            // The row is inset 10 units from each host edge. The bar takes what is left after 390
            // units of text.
            float rowW = host.rect.width - 20f;
            _weightText = Text("WeightText", _weightRow, 0f, 0f, 380f, 28f, _serif, 17f, Title, TextAlignmentOptions.MidlineLeft);
            Img("WeightBarBg", _weightRow, 390f, 10f, rowW - 390f, 8f, _white, new Color(0f, 0f, 0f, 0.5f), false);
            _weightFill = Img("WeightBar", _weightRow, 390f, 10f, rowW - 390f, 8f, _white, Gold, false);
            _weightFill.type = Image.Type.Filled;
            _weightFill.fillMethod = Image.FillMethod.Horizontal;

            _bagHint = Text("BagHint", host, 0f, 0f, 10f, 10f, _sans, 14f, Dim, TextAlignmentOptions.Center);
            var hintRt = _bagHint.rectTransform;
            hintRt.anchorMin = hintRt.anchorMax = new Vector2(0f, 0f);
            hintRt.pivot = new Vector2(0f, 1f);
            // Placed 60 units below the host's bottom, under the weight row.
            hintRt.anchoredPosition = new Vector2(10f, -60f);
            hintRt.sizeDelta = new Vector2(host.rect.width - 20f, 40f);
            _bagHint.enableWordWrapping = true;
            _bagHint.text = FefLoc.L("The Bag of Holding is closed. Use the Bag of Holding button to open it here.");
            _bagHint.gameObject.SetActive(false);

            BuildTabBar();
        }

        /// <summary>The scene's current light, from the sun and ambient
        /// colors' luminance.</summary>
        public static float LightLevel()
        {
            try
            {
                var sun = Shader.GetGlobalColor("_SunColor");
                var amb = Shader.GetGlobalColor("_AmbientColor");
                // Rec. 709 luma weights applied to the ambient color plus half the sun color.
                // Example: an ambient grey of 0.3 and a sun grey of 0.6 give 0.3 + 0.3 = 0.6.
                return 0.2126f * (amb.r + 0.5f * sun.r) + 0.7152f * (amb.g + 0.5f * sun.g) + 0.0722f * (amb.b + 0.5f * sun.b);
            }
            catch { return BoardDayLight; }
        }

        /// <summary>The board's tint: dimmer at night relative to the
        /// brightest light seen, never below half, in steps of 1/50.</summary>
        internal static Color BoardLight()
        {
            float level = Mathf.Max(0f, LightLevel());
            if (level > BoardDayLight) BoardDayLight = level;
            // The square root softens the dimming, and the 0.05 floor keeps the ratio finite
            // before any light has been seen. Example: against a day reference of 1, level 0.64
            // gives 0.8, while 0.09 gives 0.3, which is clamped to 0.5. Rounding to steps of 1/50
            // keeps small flickers from changing the tint, which UpdateOneWindow compares before
            // assigning.
            float v = Mathf.Round(Mathf.Clamp(Mathf.Sqrt(level / Mathf.Max(0.05f, BoardDayLight)), 0.5f, 1f) * 50f) / 50f;
            return new Color(v, v, v, 1f);
        }

        private static void SetActive(Transform root, string child, bool on)
        {
            var t = root != null ? root.Find(child) : null;
            // The state is written only when it differs, and a missing child is ignored.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        /// <summary>
        /// Per-frame one-window work. While the panel shows, it turns the board on and vanilla's
        /// player and container chrome off. It fits the board around the inventory, the panel or
        /// the moved crafting panel, embeds or releases the Bag of Holding, updates the tab bar and
        /// redraws the weight row.
        /// </summary>
        private void UpdateOneWindow(Player player, bool invVisible, bool panelShown)
        {
            var host = _gui.m_player;
            bool on = panelShown;
            if (_oneFrame.gameObject.activeSelf != on) _oneFrame.gameObject.SetActive(on);
            if (_oneDarken != null && _oneDarken.gameObject.activeSelf != on) _oneDarken.gameObject.SetActive(on);
            SetActive(host, "Bkg", !on);
            SetActive(host, "Darken", !on);
            SetActive(host, "Armor", !on);
            SetActive(host, "Weight", !on);
            if (_gui.m_container != null)
            {
                SetActive(_gui.m_container, "Bkg", !on);
                SetActive(_gui.m_container, "Darken", !on);
            }
            if (_weightRow.gameObject.activeSelf != on) _weightRow.gameObject.SetActive(on);

            // The first frame of an open clears the dismissal, so a bag closed during the last
            // open opens again.
            if (invVisible && !_wasVisible) _bagDismissed = false;
            _wasVisible = invVisible;
            bool containerOpen = _gui.IsContainerOpen();
            bool ownsBag = OwnsBag(player);
            // The bag is embedded only while the board is on, the player carries a bag and no
            // container is open.
            bool embed = on && ownsBag && !containerOpen;

            if (on)
            {
                host.GetWorldCorners(_c1);
                _root.GetWorldCorners(_c2);
                // A 10-unit margin around the content, converted to world units.
                float pad = 10f * host.lossyScale.x;
                float right = Mathf.Max(_c1[2].x, _c2[2].x);
                // On the crafting tab, the right edge comes from the moved crafting panel instead
                // of the character panel.
                if (_craftTab && _craftMoved)
                {
                    _gui.m_crafting.GetWorldCorners(_c3);
                    right = Mathf.Max(_c1[2].x, _c3[2].x);
                }
                float minX = Mathf.Min(_c1[0].x, _c2[0].x) - pad;
                float maxX = right + pad;
                float minY = Mathf.Min(_c1[0].y, _c2[0].y) - pad;
                float maxY = Mathf.Max(_c1[1].y, _c2[1].y) + pad;
                PlaceWorld(_oneFrame.rectTransform, minX, minY, maxX, maxY);
                WindowWorld = UnityEngine.Rect.MinMaxRect(minX, minY, maxX, maxY);
                WindowFrame = Time.frameCount;
                if (_usingBoard)
                {
                    var canvas = _oneFrame.canvas;
                    float refPpu = canvas != null ? canvas.referencePixelsPerUnit : 100f;
                    // Sets the multiplier so that the sliced board's borders keep the same screen
                    // size whatever the host's scale, following only FefImgui.Scale. Example: at
                    // host scale 1, IMGUI scale 1 and 100 reference pixels per unit, the
                    // multiplier is 1.
                    float scale = host.lossyScale.x / Mathf.Max(0.1f, FefImgui.Scale);
                    _oneFrame.pixelsPerUnitMultiplier = Mathf.Max(0.01f, scale * refPpu / 100f);
                    var tint = BoardLight();
                    if (_oneFrame.color != tint) _oneFrame.color = tint;
                }
                // The host rectangle is recorded only off the crafting tab, so the tab bar and
                // HostRect keep the inventory-sized window.
                if (!_craftTab)
                {
                    _hMinX = minX;
                    _hMinY = minY;
                    _hMaxX = maxX;
                    _hMaxY = maxY;
                    _haveHost = true;
                }
                if (_oneDarken != null)
                {
                    // The shadow reaches 50 units beyond the board on every side.
                    float d = 50f * host.lossyScale.x;
                    PlaceWorld(_oneDarken.rectTransform, minX - d, minY - d, maxX + d, maxY + d);
                }
                if (embed)
                {
                    // The bag fills the space between the weight row and the
                    // panel's bottom, under the inventory grid.
                    _weightRow.GetWorldCorners(_c2);
                    // The top is 6 units below the weight row. The rectangle is flipped to a
                    // top-left screen origin and given a height of at least 100 pixels.
                    float top = _c2[0].y - 6f * host.lossyScale.y;
                    _root.GetWorldCorners(_c2);
                    float bottom = _c2[0].y;
                    FairyBagOfHoldingGui.EmbedScreenRect = new Rect(_c1[0].x, Screen.height - top,
                        _c1[2].x - _c1[0].x, Mathf.Max(100f, top - bottom));
                }
            }
            // Without embedding, the bag gets no rectangle to draw into.
            if (!embed) FairyBagOfHoldingGui.EmbedScreenRect = null;

            if (embed)
            {
                // _bagWasOpen remembers that the bag was open while embedded, so seeing it closed
                // afterwards means the player closed it.
                if (FairyBagOfHolding.IsOpen) _bagWasOpen = true;
                else if (_bagWasOpen)
                {
                    // Closed by the player: stays closed until the next open.
                    _bagWasOpen = false;
                    _bagDismissed = true;
                }
                if (!FairyBagOfHolding.IsOpen && !_bagDismissed)
                {
                    FairyBagOfHolding.Open();
                    _bagWasOpen = true;
                }
            }
            else
            {
                // Leaving the embedded state closes the bag only if it was open in the embed; a
                // bag opened elsewhere is left alone.
                if (FairyBagOfHolding.IsOpen && _bagWasOpen) FairyBagOfHolding.Close();
                _bagWasOpen = false;
            }

            UpdateTabBar(invVisible, on);

            bool hint = embed && !FairyBagOfHolding.IsOpen;
            if (_bagHint.gameObject.activeSelf != hint) _bagHint.gameObject.SetActive(hint);

            // Redrawn every 0.25 s. Example: 301.2 carried against a maximum of 300 shows 302 /
            // 300, and the bar is full and drawn in the warning color.
            if (on && Time.unscaledTime >= _nextWeight)
            {
                _nextWeight = Time.unscaledTime + 0.25f;
                float weight = player.GetInventory().GetTotalWeight();
                float max = player.GetMaxCarryWeight();
                bool over = weight > max;
                _weightText.text = FefLoc.L("<color=#CDB48C><size=14>WEIGHT</size></color>  "
                    + Mathf.CeilToInt(weight) + " / " + Mathf.CeilToInt(max));
                // Worn or pouch items that FefWornStash reports as waiting are shown in red after
                // the weight, with singular or plural wording.
                int waiting = FefWornStash.Waiting(player);
                if (waiting > 0)
                    _weightText.text += "   <color=#E0553F><size=14>" + waiting
                        + (waiting == 1 ? " item needs" : " items need") + " a free cell</size></color>";
                _weightFill.fillAmount = max > 0f ? Mathf.Clamp01(weight / max) : 0f;
                _weightFill.color = over ? Warn : Gold;
            }
        }

        private static bool OwnsBag(Player p)
        {
            // Any exception while checking the items counts as not owning a bag.
            try { return p != null && p.GetInventory().GetAllItems().Any(FairyBagOfHolding.IsBagItem); }
            catch { return false; }
        }

        /// <summary>Places a rect on a world-space rectangle, whatever its
        /// parent's scale.</summary>
        private static void PlaceWorld(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            // Center anchors with a bottom-left pivot make position the rect's bottom-left corner.
            // Sizes are divided by the parent's world scale to turn world lengths into local
            // units. Example: a span 600 wide under a parent at scale 0.5 gets a sizeDelta width
            // of 1200. A non-positive scale leaves the rect unchanged.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0f);
            var ps = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            if (ps.x <= 0f || ps.y <= 0f) return;
            rt.position = new Vector3(minX, minY, rt.position.z);
            rt.sizeDelta = new Vector2((maxX - minX) / ps.x, (maxY - minY) / ps.y);
        }

        /// <summary>The screen rect (top-left origin) our windows opened from
        /// the tab bar should fill: the ribbon's codex area, or the one
        /// window's last place while the inventory itself is down.</summary>
        public static bool HostRect(out Rect screen)
        {
            screen = default(Rect);
            // The ribbon's codex area takes priority whenever the ribbon is showing without the
            // inventory.
            if (FefRibbon.Visible && !FefRibbon.InvUp())
            {
                screen = FefRibbon.CodexPixels();
                return true;
            }
            var x = Instance;
            if (x == null || !x._haveHost || !x._barKeep || x._bar == null || !x._bar.gameObject.activeInHierarchy) return false;
            // While the inventory itself is up there is no host rectangle to fill.
            if (InventoryGui.IsVisible()) return false;
            // World y is flipped to a top-left origin. A rectangle 200 pixels or less in either
            // direction counts as unusable.
            screen = new Rect(x._hMinX, Screen.height - x._hMaxY, x._hMaxX - x._hMinX, x._hMaxY - x._hMinY);
            return screen.width > 200f && screen.height > 200f;
        }

        public static bool HostRect(float scale, out Rect r)
        {
            r = default(Rect);
            Rect s;
            if (!HostRect(out s) || scale <= 0f) return false;
            // Divides by the IMGUI scale so the rectangle is in GUI units; a non-positive scale
            // fails.
            r = new Rect(s.x / scale, s.y / scale, s.width / scale, s.height / scale);
            return true;
        }

        /// <summary>
        /// Places visible tabs left to right, each a tab width plus a gap from the last, and hides
        /// the DM tab unless _dmShown is set. The bar is then sized to the row without the trailing
        /// gap. Example: four tabs 170 wide with a gap of 4 give a bar 4 × 174 − 4 = 692 units
        /// wide.
        /// </summary>
        private void LayoutTabs()
        {
            float x = 0f;
            foreach (var t in _tabs)
            {
                bool show = t.Id != "dm" || _dmShown;
                if (t.Cell.gameObject.activeSelf != show) t.Cell.gameObject.SetActive(show);
                if (!show) continue;
                t.Cell.anchoredPosition = new Vector2(x, 0f);
                x += _tabW + _tabGap;
            }
            if (_bar != null) _bar.sizeDelta = new Vector2(Mathf.Max(10f, x - _tabGap), _tabH);
        }

        private void BuildTabBar()
        {
            var canvas = GetComponentInParent<Canvas>();
            // Parented to the root canvas rather than to the inventory, with centered anchors and
            // a bottom-left pivot, so UpdateTabBar can place it by world position.
            Transform parent = canvas != null ? canvas.rootCanvas.transform : transform;
            _bar = Rect("FEF_TabBar", parent, 0f, 0f, 10f, 10f);
            _bar.anchorMin = _bar.anchorMax = new Vector2(0.5f, 0.5f);
            _bar.pivot = new Vector2(0f, 0f);
            // The tabs copy vanilla's crafting tab button, size and spacing.
            var craft = _gui.m_tabCraft;
            var craftRt = craft != null ? craft.transform as RectTransform : null;
            // Vanilla's size is used only when it is plausible: wider than 20 and taller than 10.
            // The gap is the distance between the craft and upgrade tabs in local units minus one
            // tab width, and it is kept only if it lies between 0 and 40.
            if (craftRt != null && craftRt.rect.width > 20f && craftRt.rect.height > 10f)
            {
                _tabW = craftRt.rect.width;
                _tabH = craftRt.rect.height;
                var upRt = _gui.m_tabUpgrade != null ? _gui.m_tabUpgrade.transform as RectTransform : null;
                if (upRt != null)
                {
                    float sx = craftRt.lossyScale.x > 0f ? craftRt.lossyScale.x : 1f;
                    float gap = Mathf.Abs(upRt.position.x - craftRt.position.x) / sx - _tabW;
                    if (gap >= 0f && gap < 40f) _tabGap = gap;
                }
            }
            Jotunn.Logger.LogInfo("[FEF inv] tabs " + (craft != null ? "from " + craft.name : "built") + " "
                + _tabW.ToString("0") + "x" + _tabH.ToString("0") + " gap " + _tabGap.ToString("0.#"));

            var ids = new[] { "inventory", "crafting", "companions", "party", "dm" };
            var labels = new[] { "Inventory", "Crafting", "Companions", "Party", "DM" };
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                var tab = new TabUi { Id = id };
                GameObject go;
                if (craft != null)
                {
                    // The clone copies the look of vanilla's crafting tab. Its controller-hint and
                    // localization components are removed by type name.
                    go = Instantiate(craft.gameObject, _bar, false);
                    go.SetActive(true);
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        string tn = mb.GetType().Name;
                        if (tn == "UIGamePad" || tn == "Localize") Destroy(mb);
                    }
                    tab.Btn = go.GetComponent<Button>();
                    tab.Label = go.GetComponentInChildren<TMP_Text>(true);
                }
                else
                {
                    var img = Img("Tab_" + id, _bar, 0f, 0f, _tabW, _tabH, _button, Color.white, true);
                    go = img.gameObject;
                    tab.Btn = go.AddComponent<Button>();
                    tab.Label = Text("Label", img.rectTransform, 0f, 0f, _tabW, _tabH, _serif, 18f, Beige, TextAlignmentOptions.Center);
                }
                go.name = "Tab_" + id;
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0f);
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
                rt.sizeDelta = new Vector2(_tabW, _tabH);
                if (tab.Btn == null) tab.Btn = go.AddComponent<Button>();
                // A new event object drops the listeners the clone brought with it from vanilla's
                // crafting tab.
                tab.Btn.onClick = new Button.ButtonClickedEvent();
                // id is declared inside the loop, so each listener opens its own tab.
                tab.Btn.onClick.AddListener(() => OnTab(id));
                tab.Btn.interactable = true;
                if (tab.Label != null)
                {
                    tab.Label.text = FefLoc.L(labels[i]);
                    tab.Label.enableWordWrapping = false;
                    // Auto-sizing between the original font size and a minimum of at most 10 lets
                    // long translated labels shrink to fit the tab.
                    float size = tab.Label.fontSize;
                    tab.Label.enableAutoSizing = true;
                    tab.Label.fontSizeMax = size;
                    tab.Label.fontSizeMin = Mathf.Min(10f, size);
                }
                tab.Cell = rt;
                _tabs.Add(tab);
            }
            LayoutTabs();
            // Hidden until UpdateTabBar decides to show it.
            _bar.gameObject.SetActive(false);
        }

        private string ActiveTab()
        {
            try
            {
                // An open window outranks _tab, checked in the order DM, party, companions. If a
                // check throws, the result falls back to _tab.
                if (FefDmWindow.IsOpen) return "dm";
                if (FefPartyWindowSettings.IsOpen) return "party";
                if (_compOpen || FefHirelingWindow.Visible) return "companions";
            }
            catch { }
            return _tab;
        }

        private void UpdateTabBar(bool invVisible, bool frameOn)
        {
            if (_bar == null) return;
            bool listOpen = false;
            try { listOpen = _compOpen || FefPartyWindowSettings.IsOpen || FefDmWindow.IsOpen || FefHirelingWindow.Visible; }
            catch { }
            // _barKeep lapses once neither the inventory nor any list window is up.
            if (!listOpen && !invVisible) _barKeep = false;
            // The bar is never shown before a host rectangle exists, because its position comes
            // from that rectangle.
            bool show = (invVisible || frameOn || _barKeep && listOpen) && _haveHost;
            // The ribbon carries the tabs when it is on.
            if (FefRibbon.Enabled == null || FefRibbon.Enabled.Value) show = false;
            if (_bar.gameObject.activeSelf != show) _bar.gameObject.SetActive(show);
            if (!show) return;
            _bar.SetAsLastSibling();
            bool admin = false;
            try { admin = FefAdmin.IsAdmin(); }
            catch { }
            // Admin status is read every shown frame, but the tabs are laid out again only when it
            // changes.
            if (admin != _dmShown)
            {
                _dmShown = admin;
                LayoutTabs();
            }
            float ps = _bar.parent != null ? _bar.parent.lossyScale.x : 1f;
            if (ps <= 0f) ps = 1f;
            // The bar starts 22 units in from the window's left edge. With its bottom-left pivot,
            // its base sits 3 units below the window's top, so the tabs stand above the board. y
            // is clamped so the tabs' top stays 2 pixels below the top of the screen.
            float x = _hMinX + 22f * ps;
            float y = _hMaxY - 3f * ps;
            float maxY = Screen.height - 2f - _tabH * ps;
            if (y > maxY) y = maxY;
            _bar.position = new Vector3(x, y, _bar.position.z);
            string active = ActiveTab();
            foreach (var t in _tabs)
            {
                bool isActive = t.Id == active;
                // The active tab's button is disabled and the others enabled; interactable is
                // written only where it differs.
                if (t.Btn != null && t.Btn.interactable == isActive) t.Btn.interactable = !isActive;
            }
        }

        /// <summary>
        /// Switches views. Inventory and crafting close every list window and the character sheet,
        /// and open the inventory when it is closed. Companions, party and DM close the other list
        /// windows, hide the inventory and keep the bar up. The companions list is drawn by this
        /// class's OnGUI and blocks game input while open, while party and DM open their own
        /// windows. The selected UI object is cleared at the end.
        /// </summary>
        private void OnTab(string id)
        {
            var gui = _gui;
            try
            {
                switch (id)
                {
                    case "inventory":
                    case "crafting":
                        CloseCompanions();
                        FefPartyWindowSettings.Close();
                        FefDmWindow.CloseWindow();
                        FefHirelingWindow.Close();
                        FairyCharacterSheetPanel.Close();
                        if (!InventoryGui.IsVisible())
                        {
                            gui.Show(null, 1);
                            // Setting _wasVisibleCraft keeps LateUpdate from treating this as a
                            // fresh open, which would replace the tab chosen here.
                            _wasVisibleCraft = true;
                            // Snap finishes the show animation at once, so the frame is in place
                            // this frame.
                            Snap();
                        }
                        _tab = id;
                        break;
                    case "companions":
                        FefPartyWindowSettings.Close();
                        FefDmWindow.CloseWindow();
                        FefHirelingWindow.Close();
                        FairyCharacterSheetPanel.Close();
                        _barKeep = true;
                        if (InventoryGui.IsVisible())
                        {
                            gui.Hide();
                            Snap();
                        }
                        _tab = "inventory";
                        if (!_compOpen)
                        {
                            _compOpen = true;
                            // The input block taken here is released only by CloseCompanions,
                            // which checks _compOpen so the two stay paired.
                            try { GUIManager.BlockInput(true); }
                            catch { }
                        }
                        break;
                    case "party":
                        CloseCompanions();
                        FefDmWindow.CloseWindow();
                        FefHirelingWindow.Close();
                        _barKeep = true;
                        if (InventoryGui.IsVisible())
                        {
                            gui.Hide();
                            Snap();
                        }
                        FefPartyWindowSettings.Open();
                        break;
                    case "dm":
                        CloseCompanions();
                        FefPartyWindowSettings.Close();
                        FefHirelingWindow.Close();
                        _barKeep = true;
                        if (InventoryGui.IsVisible())
                        {
                            gui.Hide();
                            Snap();
                        }
                        FefDmWindow.OpenWindow();
                        break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] tab " + id + ": " + e.Message); }
            try { EventSystem.current?.SetSelectedGameObject(null); }
            catch { }
        }

        /// <summary>Runs the inventory's show/hide animation to its end at once.</summary>
        private void Snap()
        {
            try
            {
                var anim = _gui != null ? _gui.m_animator : null;
                if (anim == null) return;
                anim.Update(1f);
                anim.Update(1f);
            }
            catch { }
        }

        /// <summary>
        /// With no panel (no instance, or the option off) it toggles the nearest companion's own
        /// window instead. Before the panel is built, it queues the tab and opens the inventory,
        /// which starts the build on opening; LateUpdate then opens the tab. Once the panel is
        /// built, a call while the list or a companion window is up closes them and releases the
        /// bar.
        /// </summary>
        public static void ToggleCompanions()
        {
            var x = Instance;
            if (x == null || (Enabled != null && !Enabled.Value))
            {
                // No panel: open the nearest companion's own window instead.
                if (FefHirelingWindow.Visible)
                {
                    FefHirelingWindow.Close();
                    return;
                }
                var me = Player.m_localPlayer;
                var nearest = me != null
                    ? FefHire.Mine(me).OrderBy(h => Vector3.Distance(h.transform.position, me.transform.position)).FirstOrDefault()
                    : null;
                if (nearest != null)
                {
                    FefHirelingWindow.Open(nearest);
                    return;
                }
                me?.Message(MessageHud.MessageType.Center, FefLoc.L("You have no companions nearby."));
                return;
            }
            if (!x._built)
            {
                s_pendingCompanions = true;
                try
                {
                    if (!InventoryGui.IsVisible()) InventoryGui.instance?.Show(null, 1);
                }
                catch { }
                return;
            }
            if (x._compOpen || FefHirelingWindow.Visible)
            {
                x.CloseCompanions();
                FefHirelingWindow.Close();
                x._barKeep = false;
                return;
            }
            x.OnTab("companions");
        }

        public static bool CompanionsOpen => Instance != null && Instance._compOpen;

        /// <summary>Esc closes the companions list, unless a companion's window
        /// is up or closed this same frame.</summary>
        public static bool ListEscCloses(bool escDown)
        {
            return escDown && !FefHirelingWindow.Visible && FefHirelingWindow.ClosedFrame != Time.frameCount;
        }

        /// <summary>
        /// While the ribbon is showing, closing is handed to the ribbon; otherwise the companions
        /// tab's own close path runs.
        /// </summary>
        public static void CloseAllCompanions()
        {
            try { FefHirelingWindow.Close(); }
            catch { }
            bool ribbon = false;
            try { ribbon = FefRibbon.On && FefRibbon.Visible; }
            catch { }
            if (ribbon)
            {
                FefRibbon.CloseExcept(null);
                return;
            }
            CloseCompanionsTab();
        }

        private void CloseCompanions()
        {
            // Does nothing when the list is already closed, so the input block is released only
            // once.
            if (!_compOpen) return;
            _compOpen = false;
            try { GUIManager.BlockInput(false); }
            catch { }
        }

        /// <summary>
        /// Runs any pending IMGUI warm-up first. It then draws the companions list while the list
        /// is open and no companion's own window is up. The list fills the host rectangle when
        /// there is one; otherwise it is centered, at most 640 by 720 GUI units, with at least 20
        /// units to spare on each side.
        /// </summary>
        private void OnGUI()
        {
            if (s_warmGui) WarmGui();
            if (!_built || !_compOpen) return;
            var me = Player.m_localPlayer;
            if (me == null) return;
            try
            {
                if (FefHirelingWindow.Visible) return;
            }
            catch { }
            FefImgui.Ensure();
            var m = FefImgui.Begin();
            Rect r;
            if (!HostRect(FefImgui.Scale, out r))
            {
                float w = Mathf.Min(640f, FefImgui.W - 40f);
                float h = Mathf.Min(720f, FefImgui.H - 40f);
                r = new Rect((FefImgui.W - w) / 2f, (FefImgui.H - h) / 2f, w, h);
            }
            _compMe = me;
            _compWin = r;
            GUI.Window(1178944333, r, DrawCompanionsWindow, "", FefImgui.Panel);
            FefImgui.End(m);
        }

        private void DrawCompanionsWindow(int id)
        {
            try
            {
                FefPadGui.Begin("companions");
                // FefPadGui.End runs in a finally block, so the controller scope is closed even
                // when drawing throws. The error is then logged at most once every ten seconds.
                try { DrawCompanions(_compMe, new Rect(18f, 14f, _compWin.width - 36f, _compWin.height - 30f)); }
                finally { FefPadGui.End(); }
            }
            catch (Exception e)
            {
                if (Time.unscaledTime > s_nextErr)
                {
                    s_nextErr = Time.unscaledTime + 10f;
                    Jotunn.Logger.LogWarning("[FEF inv] companions: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lists companions loaded near the player, with status and action buttons, followed by
        /// roster entries that are not loaded. The scroll view gives each entry 112 units. Example:
        /// three near and two far need 5 × 112 + 8 = 568 units of content, or the box's height if
        /// that is taller.
        /// </summary>
        private void DrawCompanions(Player me, Rect r)
        {
            // The styles are made once, on the first draw inside OnGUI, and reused afterwards.
            if (s_cName == null)
            {
                s_cName = new GUIStyle(FefImgui.Header) { fontSize = 20, wordWrap = false, margin = new RectOffset(0, 0, 0, 0) };
                s_cRow = new GUIStyle(FefImgui.Small) { fontSize = 15, wordWrap = false, margin = new RectOffset(0, 0, 0, 0) };
            }
            float x = r.x + 10f;
            float w = r.width - 20f;
            float y = r.y + 8f;
            GUI.Label(new Rect(x, y, w, 36f), FefLoc.L("Companions"),
                new GUIStyle(FefImgui.Title) { alignment = TextAnchor.MiddleLeft, fontSize = 28 });
            y += 40f;

            var near = FefHire.Mine(me).ToList();
            var roster = FefHire.Roster(me);
            var loadedIds = new HashSet<string>(near.Select(h => h.Id.ToString()));
            // An entry counts as far when its id matches no loaded companion's id, compared as
            // strings.
            var far = roster.Where(e => !loadedIds.Contains(e.Id)).ToList();
            GUI.Label(new Rect(x, y, w, 22f), FefLoc.L(near.Count + " nearby"
                + (far.Count > 0 ? ", " + far.Count + " too far away to reach" : "") + "."), FefImgui.Small);
            y += 26f;

            float footer = 50f;
            var box = new Rect(r.x + 6f, y, r.width - 12f, r.yMax - footer - y - 6f);
            GUI.Box(box, GUIContent.none, FefImgui.Inset);
            int count = near.Count + far.Count;
            var view = new Rect(0f, 0f, box.width - 22f, Mathf.Max(box.height - 4f, count * 112f + 8f));
            _compScroll = GUI.BeginScrollView(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), _compScroll, view);
            FefPadGui.BeginScroll();
            float rowY = 6f;
            if (count == 0)
                GUI.Label(new Rect(10f, 10f, view.width - 20f, 60f),
                    FefLoc.L("You have no companions yet. Hire one at a tavern or in a Realm Forge town."),
                    new GUIStyle(FefImgui.Small) { wordWrap = true });

            foreach (var h in near)
            {
                var row = new Rect(6f, rowY, view.width - 12f, 106f);
                GUI.Label(new Rect(row.x + 6f, row.y + 2f, row.width - 12f, 26f), FefLoc.L(h.Name), s_cName);
                GUI.Label(new Rect(row.x + 6f, row.y + 28f, row.width - 12f, 20f), FefLoc.L(h.Title), s_cRow);
                string status = "";
                try
                {
                    // A failure while reading the status leaves it empty or partly built instead
                    // of breaking the row.
                    float hp = h.Hum != null ? h.Hum.GetHealthPercentage() : 0f;
                    float dist = h.Hum != null ? Vector3.Distance(h.Hum.transform.position, me.transform.position) : -1f;
                    status = (h.Downed ? "<color=#E0553F>Downed</color>" : "Health " + Mathf.RoundToInt(hp * 100f) + "%")
                        + (dist >= 0f ? " · " + Mathf.RoundToInt(dist) + " m away" : "")
                        + (h.Waiting ? " · waiting" : "");
                    string doing = h.Working && h.Worker != null
                        ? (string.IsNullOrEmpty(h.Worker.Status) ? FefJobs.JobWord(h.Worker.Current) : h.Worker.Status)
                        : h.Settings.Stay ? "staying put" : "following you";
                    status += " · " + doing;
                    ItemDrop.ItemData worst;
                    float dur = FefCompanionWorker.WorstGear(h, out worst);
                    // Gear under half durability is named with its percentage, in orange.
                    if (worst != null && dur < 0.5f)
                        status += " · <color=#FFA13D>" + Localization.instance.Localize(worst.m_shared.m_name) + " "
                            + Mathf.RoundToInt(dur * 100f) + "%</color>";
                }
                catch { }
                GUI.Label(new Rect(row.x + 6f, row.y + 48f, row.width - 12f, 20f), FefLoc.L(status), s_cRow);
                // Three equal buttons across the row with 6-unit gaps.
                float bw = (row.width - 12f - 12f) / 3f;
                float by = row.y + 72f;
                var orders = new Rect(row.x + 6f, by, bw, 26f);
                var work = new Rect(row.x + 12f + bw, by, bw, 26f);
                var bring = new Rect(row.x + 18f + bw * 2f, by, bw, 26f);
                // The non-short-circuit | always evaluates GUI.Button, so the button is drawn, and
                // either a click or a controller press at that rect acts.
                if (GUI.Button(orders, FefLoc.L("Orders"), FefImgui.Button) | FefPadGui.At(orders)) OpenCompanion(h, false);
                if (GUI.Button(work, FefLoc.L("Work"), FefImgui.Button) | FefPadGui.At(work)) OpenCompanion(h, true);
                if (GUI.Button(bring, FefLoc.L("Bring here"), FefImgui.Button) | FefPadGui.At(bring))
                    me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefCompanionNav.Recall(me, h)));
                rowY += 112f;
            }
            foreach (var e in far)
            {
                var row = new Rect(6f, rowY, view.width - 12f, 106f);
                GUI.Label(new Rect(row.x + 6f, row.y + 2f, row.width - 12f, 26f), FefLoc.L(e.Name),
                    new GUIStyle(s_cName) { normal = { textColor = FefImgui.Dim } });
                GUI.Label(new Rect(row.x + 6f, row.y + 30f, row.width - 12f, 44f),
                    FefLoc.L("Too far away to reach: the world only keeps companions near a player loaded. Travel back to them, or wait for them to follow you."),
                    new GUIStyle(s_cRow) { wordWrap = true });
                rowY += 112f;
            }
            FefPadGui.EndScroll(ref _compScroll, box.height - 4f);
            GUI.EndScrollView();

            var all = new Rect(x, r.yMax - footer + 4f, w - 136f, 36f);
            var close = new Rect(x + w - 128f, r.yMax - footer + 4f, 128f, 36f);
            // The "Bring everyone" button is drawn only while at least one companion is near.
            if (near.Count > 0 && (GUI.Button(all, FefLoc.L("Bring everyone here"), FefImgui.Button) | FefPadGui.At(all)))
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefCompanionNav.Recall(me, null)));
            if (GUI.Button(close, FefLoc.L("Close"), FefImgui.BigButton) | FefPadGui.At(close)) CloseAllCompanions();
        }

        internal void OpenCompanion(FefHireling h, bool work)
        {
            // Keeps the bar up and hides the inventory before the companion window opens in its
            // place.
            _barKeep = true;
            if (InventoryGui.IsVisible())
            {
                _gui.Hide();
                Snap();
            }
            FefHirelingWindow.Open(h, work);
        }

        // ── placement ──
        private static readonly Vector3[] s_fitCorners = new Vector3[4];
        /// <summary>The panel shrinks (down to 65%) when the crafting panel
        /// to its right leaves it too little room.</summary>
        private void Fit()
        {
            float s = 1f;
            var cr = _gui.m_crafting;
            if (cr != null && cr.gameObject.activeInHierarchy)
            {
                // Corners [0] is the bottom-left and [2] the top-right one.
                var c = s_fitCorners;
                cr.GetWorldCorners(c);
                float crLeft = c[0].x;

                // The scale is reset to 1 before measuring, so the width read is the full-size
                // width; the final scale is set below in the same frame.
                _root.localScale = Vector3.one;
                _root.GetWorldCorners(c);
                float left = c[0].x;
                float h = c[2].x - c[0].x; // width at full scale

                // Keeps a margin of 3% of the width. Example: at full width 520 with 480 available
                // after the margin, the scale becomes 480 / 520 ≈ 0.92. With less than 338
                // available it stays at the 0.65 floor.
                float avail = crLeft - left - h * 0.03f;
                if (h > 1f && avail < h) s = Mathf.Clamp(avail / h, 0.65f, 1f);
            }
            // The scale is written only when it really changes.
            if (Mathf.Abs(_root.localScale.x - s) > 0.001f) _root.localScale = new Vector3(s, s, 1f);
        }

        // ── refresh ──
        private void RefreshHeader(Player p)
        {
            // Runs once a second while shown. Example sub line: race · class 5 · subclass name, or
            // race · Level 5 when there is no class. Any failure leaves the sub line empty.
            string name = p.GetPlayerName();
            _name.text = FefLoc.L(name);
            string sub = "";
            try
            {
                string race = FefHire.RaceName(Race.Get(p));
                string cls = PlayerClass.Get(p);
                int level = PlayerLevel.Level(p);
                string sname = FefHire.SubName(Subclass.Get(p));
                sub = race;
                if (!string.IsNullOrEmpty(cls)) sub += " · " + FefHire.ClassName(cls) + " " + level;
                else sub += " · Level " + level;
                if (!string.IsNullOrEmpty(sname)) sub += " · " + sname;
            }
            catch { }
            _sub.text = FefLoc.L(sub);
            int coins = 0;
            try { coins = p.GetInventory().CountItems("$item_coins", -1, true); } catch { }
            // Not while the Trash wants its "Click again" text on that line.
            if (_trashArmed == null)
                _coins.text = FefLoc.L("<color=#CDB48C><size=14>Coins</size></color>  " + coins.ToString("N0"));
            bool hasBag = false;
            try { hasBag = p.GetInventory().GetAllItems().Any(FairyBagOfHolding.IsBagItem); } catch { }
            // The Bag button shows only while a bag item is carried. Hiding it also removes it
            // from controller navigation through PadUsable.
            if (_bagButton.activeSelf != hasBag) _bagButton.SetActive(hasBag);
        }

        private ItemDrop.ItemData ItemFor(Player p, string key)
        {
            switch (key)
            {
                case "head":  return p.m_helmetItem;
                case "cape":  return p.m_shoulderItem;
                case "chest": return p.m_chestItem;
                case "legs":  return p.m_legItem;
                case "feet":  return FefBootsSlot.Worn(p);
                case "util":  return p.m_utilityItem;
                case "trinket": return p.m_trinketItem;
                case "ammo":  return p.m_ammoItem;
                // Main hand first; a weapon held in the left hand also shows here.
                case "main":
                    if (p.m_rightItem != null) return p.m_rightItem;
                    return p.m_leftItem != null && IsLeftWeapon(p.m_leftItem) ? p.m_leftItem : null;
                // The off slot shows whatever is in m_leftItem unless it is a
                // left-hand weapon already shown in the main slot.
                case "off":
                    if (p.m_leftItem == null || (p.m_rightItem == null && IsLeftWeapon(p.m_leftItem))) return null;
                    return p.m_leftItem;
                default: return null;
            }
        }

        /// <summary>Weapons vanilla holds in the left hand (bows, left-hand
        /// two-handers): shown in the main slot.</summary>
        private static bool IsLeftWeapon(ItemDrop.ItemData it)
        {
            var t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// Runs on every shown frame. Icon, ghost, frame and tooltip change only when the worn item
        /// changes, and the durability bar redraws only when the fraction moves by more than 0.005.
        /// </summary>
        private void RefreshSlots(Player p)
        {
            foreach (var s in _slots)
            {
                var it = ItemFor(p, s.Key);
                if (it != s.Item)
                {
                    s.Item = it;
                    s.ShownDur = -1f;
                    s.Icon.enabled = it != null;
                    s.Icon.sprite = it != null ? it.GetIcon() : null;
                    s.Ghost.enabled = it == null;
                    s.Frame.enabled = it != null && _frame != null;
                    if (it != null)
                        s.Tip.Set(it.m_shared.m_name, it.GetTooltip()
                            + "\n\n<color=#CDB48C>Click to take it off"
                            + (FefWornStash.IsParked(p, it) ? " (it goes back into your inventory)." : ".") + "</color>");
                    else
                        s.Tip.Set(s.Label, s.Hint);
                }
                bool hasDur = it != null && it.m_shared.m_useDurability;
                if (s.DurBg.gameObject.activeSelf != hasDur) s.DurBg.gameObject.SetActive(hasDur);
                if (hasDur)
                {
                    float f = Mathf.Clamp01(it.GetDurabilityPercentage());
                    if (Mathf.Abs(f - s.ShownDur) > 0.005f)
                    {
                        s.ShownDur = f;
                        s.Dur.fillAmount = f;
                        // Below 25% the bar takes the warning color. Above that it blends from
                        // amber at 25% to green at 100%, and the green and the warning color pass
                        // through the accessibility swap. Example: 62.5% lies halfway along the
                        // blend.
                        s.Dur.color = f < 0.25f
                            ? FefAccessibility.Swap(Warn, false)
                            : Color.Lerp(new Color(0.95f, 0.75f, 0.2f), FefAccessibility.Swap(new Color(0.45f, 0.85f, 0.3f), true), (f - 0.25f) / 0.75f);
                    }
                }
            }
        }

        /// <summary>Name hashes of the status effects consumables give that are
        /// not a meal: meads and potions. Built once per session from the item
        /// database.</summary>
        private static HashSet<int> s_draughtHashes;
        private static HashSet<int> DraughtHashes()
        {
            // While the item database is not loaded, an empty uncached set is returned, so a later
            // call still builds the real one.
            if (s_draughtHashes != null || ObjectDB.instance == null) return s_draughtHashes ?? new HashSet<int>();
            var s = new HashSet<int>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var it = go != null ? go.GetComponent<ItemDrop>() : null;
                var sh = it != null ? it.m_itemData.m_shared : null;
                if (sh == null || sh.m_consumeStatusEffect == null) continue;
                if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f) continue; // a meal
                s.Add(sh.m_consumeStatusEffect.NameHash());
            }
            s_draughtHashes = s;
            return s;
        }

        /// <summary>A remaining time in whole minutes, or in seconds for the
        /// last minute.</summary>
        private static string Clock(float sec)
        {
            // Example: 61 s shows as 2m, 60 s as 1m and 59.2 s as 60s.
            sec = Mathf.Max(0f, sec);
            if (sec >= 60f) return Mathf.CeilToInt(sec / 60f) + "m";
            return Mathf.CeilToInt(sec) + "s";
        }

        private static string EmptyFoodHint(int i) =>
            i >= 3
                ? "Drop a mead or potion here to keep it ready (it leaves your grid). Right-click the slot to drink one."
                : "Drop food here to keep it ready in this slot (it leaves your grid). Right-click the slot to eat one.";

        /// <summary>The item held in each of the four pouches, if any.</summary>
        private static ItemDrop.ItemData[] Pouches(Player p)
        {
            var arr = new ItemDrop.ItemData[4];
            foreach (var it in p.GetInventory().m_inventory)
            {
                int idx = FefWornStash.PouchOf(it);
                // The first item found for each pouch wins, and indices outside 0–3 are ignored.
                if (idx >= 0 && idx < 4 && arr[idx] == null) arr[idx] = it;
            }
            return arr;
        }

        /// <summary>What an eaten food gives ("+30 health, +55 stamina").</summary>
        private static string FoodGives(Player.Food f)
        {
            // Zero values are left out, so a food with no gains gives an empty string.
            var parts = new List<string>();
            if (f.m_health > 0f) parts.Add("<color=#ff8080>+" + f.m_health.ToString("0") + " health</color>");
            if (f.m_stamina > 0f) parts.Add("<color=#ffff80>+" + f.m_stamina.ToString("0") + " stamina</color>");
            if (f.m_eitr > 0f) parts.Add("<color=#9090ff>+" + f.m_eitr.ToString("0") + " eitr</color>");
            return string.Join(", ", parts);
        }

        private void RefreshFood(Player p)
        {
            var foods = p.GetFoods();
            var pouch = Pouches(p);
            string ready = null;
            float readyTime = float.MaxValue;
            // Match each pouch to the eaten food of the same name.
            var eat = new Player.Food[3];
            var used = new HashSet<Player.Food>();
            for (int i = 0; i < 3; i++)
                if (pouch[i] != null)
                {
                    // Each eaten food is matched at most once, so two pouches holding the same
                    // food pair with two separate eaten entries.
                    var f = foods.FirstOrDefault(x => x.m_item != null && !used.Contains(x) && x.m_item.m_shared.m_name == pouch[i].m_shared.m_name);
                    if (f != null) { eat[i] = f; used.Add(f); }
                }
            // Any food the pouches do not account for goes to an empty slot
            // (the draught slot never takes food).
            for (int i = 0; i < 3; i++)
            {
                if (pouch[i] != null) continue;
                var f = foods.FirstOrDefault(x => x.m_item != null && !used.Contains(x));
                if (f != null) { eat[i] = f; used.Add(f); }
            }

            for (int i = 0; i < 3; i++)
            {
                var fu = _food[i];
                var it = pouch[i];
                var f = eat[i];
                // The pouch item takes precedence over the eaten food for the icon.
                var shown = it ?? (f != null ? f.m_item : null);
                if (fu.Shown != shown)
                {
                    fu.Shown = shown;
                    fu.Icon.sprite = shown != null ? shown.GetIcon() : null;
                    fu.Icon.enabled = shown != null;
                    fu.Ghost.enabled = shown == null;
                }
                // An eaten food with nothing in the pouch shows faintly.
                fu.Icon.color = (it == null && f != null) ? new Color(1f, 1f, 1f, 0.75f) : Color.white;
                fu.Count.text = FefLoc.L(it != null ? it.m_stack.ToString() : "");
                if (f != null)
                {
                    // The burn time is floored at 1 second so the division cannot be by zero.
                    // Under 180 seconds left, the ring and the clock turn to the warning color.
                    float max = Mathf.Max(1f, f.m_item.m_shared.m_foodBurnTime);
                    fu.Ring.fillAmount = Mathf.Clamp01(f.m_time / max);
                    fu.Ring.color = f.m_time < 180f ? Warn : Gold;
                    fu.Time.text = FefLoc.L(Clock(f.m_time));
                    fu.Time.color = f.m_time < 180f ? Warn : Title;
                    string nm = Localization.instance.Localize(f.m_item.m_shared.m_name);
                    // ready ends up as the shown food closest to running out, for the note below.
                    if (f.m_time < readyTime) { readyTime = f.m_time; ready = nm; }
                }
                else { fu.Ring.fillAmount = 0f; fu.Time.text = ""; }

                if (it != null)
                {
                    string nm = Localization.instance.Localize(it.m_shared.m_name);
                    fu.Tip.Set(nm, it.m_stack + " ready. <color=#F3DFB8>Right-click to eat one.</color> " +
                        "Click to put the stack back in your pack." +
                        (f != null ? "\nEaten: " + FoodGives(f) + ", " + Clock(f.m_time) + " left" + (f.CanEatAgain() ? " (you can eat it again)" : "") : ""));
                }
                else if (f != null)
                    fu.Tip.Set(Localization.instance.Localize(f.m_item.m_shared.m_name),
                        FoodGives(f) + "\n" + Clock(f.m_time) + " left"
                        + (f.CanEatAgain() ? " (you can eat it again)" : "") + "\n\n" + EmptyFoodHint(i));
                else fu.Tip.Set("Food", EmptyFoodHint(i));
            }

            // Draught slot: meads and potions. With several effects up, the
            // soonest-ending one is shown.
            var dfu = _food[3];
            var dit = pouch[3];
            StatusEffect draught = null;
            var draughtHashes = DraughtHashes();
            // Only effects with a positive time to live and a name hash in DraughtHashes count.
            foreach (var se in p.GetSEMan().GetStatusEffects())
                if (se != null && se.m_ttl > 0f && draughtHashes.Contains(se.NameHash())
                    && (draught == null || se.GetDuration() < draught.GetDuration()))
                    draught = se;
            object dshown = dit;
            if (dit == null) dshown = draught;
            if (dfu.Shown != dshown)
            {
                dfu.Shown = dshown;
                Sprite icon = dit != null ? dit.GetIcon() : (draught != null ? draught.m_icon : null);
                dfu.Icon.sprite = icon;
                dfu.Icon.enabled = icon != null;
                dfu.Ghost.enabled = icon == null;
            }
            dfu.Count.text = FefLoc.L(dit != null ? dit.m_stack.ToString() : "");
            if (draught != null)
            {
                float left = draught.GetRemaningTime();
                dfu.Ring.fillAmount = Mathf.Clamp01(left / draught.m_ttl);
                dfu.Ring.color = Draught;
                dfu.Time.text = FefLoc.L(Clock(left));
                dfu.Time.color = Title;
            }
            else { dfu.Ring.fillAmount = 0f; dfu.Time.text = ""; }

            if (dit != null)
                dfu.Tip.Set(Localization.instance.Localize(dit.m_shared.m_name),
                    dit.m_stack + " ready. <color=#F3DFB8>Right-click to drink one.</color> " +
                    "Click to put the stack back in your pack." +
                    (draught != null ? "\n" + Localization.instance.Localize(draught.m_name) + ": "
                        + Clock(draught.GetRemaningTime()) + " left." : ""));
            else if (draught != null)
                dfu.Tip.Set(Localization.instance.Localize(draught.m_name),
                    Clock(draught.GetRemaningTime()) + " left.\n\n" + EmptyFoodHint(3));
            else dfu.Tip.Set("Draught", EmptyFoodHint(3));

            // The player's foods are counted, capped at 3. Example note: "2/3 food + draught",
            // then the soonest-ending food with its time left, then the right-click hint.
            int n = Mathf.Min(3, foods.Count);
            string note = "<color=#F3DFB8>" + n + "/3 food"
                + (draught != null ? " + draught" : "") + "</color>";
            if (ready != null) note += "\n" + ready + ": " + Clock(readyTime) + " left";
            else note += "\nYou haven't eaten.";
            note += "\nRight-click a slot to eat";
            _foodNote.text = FefLoc.L(note);
        }

        private void RefreshStats(Player p)
        {
            // Maxima are rounded up and armor is rounded. AC falls back to 10 when FefArmor
            // throws.
            _stat[0].text = FefLoc.L(Mathf.CeilToInt(p.GetMaxHealth()).ToString());
            _stat[1].text = FefLoc.L(Mathf.CeilToInt(p.GetMaxStamina()).ToString());
            _stat[2].text = FefLoc.L(Mathf.CeilToInt(p.GetMaxEitr()).ToString());
            _stat[3].text = FefLoc.L(Mathf.RoundToInt(p.GetBodyArmor()).ToString());
            int ac = 10;
            try { ac = FefArmor.AC(p); } catch { }
            _stat[4].text = FefLoc.L(ac.ToString());
        }

        private bool _craftTab => _tab == "crafting";

        /// <summary>The height the one window wants, in panel units: from the
        /// inventory's top down to the crafting panel's bottom (806 units when
        /// the crafting panel reads implausibly short), or further down to
        /// just above the hotbar when that sits lower.</summary>
        private float MeasureToCraftingBottom()
        {
            var cr = _gui.m_crafting;
            var player = _gui.m_player;
            if (cr == null || player == null) return 0f;
            float sy = player.lossyScale.y;
            if (sy <= 0f) return 0f;
            player.GetWorldCorners(_c2);
            float windowTop = _c2[1].y;
            float lowest = 0f;
            cr.GetWorldCorners(_c1);
            lowest = _c1[0].y;
            // A crafting bottom less than 300 units below the window top is treated as implausible
            // and replaced by a point 806 units down.
            if (windowTop - lowest < 300f * sy) lowest = windowTop - 806f * sy;
            var hb = FefHotbarHud.BarRect;
            float barTop = -1f;
            if (hb.height > 1f && hb.width > 1f)
            {
                // The hotbar rect has a top-left origin, and 38 units at 1080p, scaled to the
                // screen height, are taken off before flipping it. When the hotbar's top lies
                // above the chosen bottom, the bottom is raised to 6 units above the hotbar.
                barTop = Screen.height - (hb.y - 38f * Screen.height / 1080f);
                if (barTop > lowest) lowest = barTop + 6f * sy;
            }
            // Converted back to panel units. A missing panel gives 0, which the callers' clamp
            // turns into 702.
            float units = (windowTop - lowest) / sy;
            Jotunn.Logger.LogInfo("[FEF inv] window height " + units.ToString("0") + " units (crafting bottom "
                + _c1[0].y.ToString("0") + ", hotbar top " + barTop.ToString("0") + ", screen " + Screen.height + ")");
            return units;
        }

        // ── slots: hints, fitting, clicks ──

        private static string HintFor(string key)
        {
            switch (key)
            {
                case "head": return "Helmets and hats go here.";
                case "cape": return "Capes go here.";
                case "chest": return "Chest armor goes here.";
                case "legs": return "Leg armor goes here.";
                case "feet": return "Boots go here (the mod's Feet slot), so a belt can stay in Utility.";
                case "main": return "Weapons, bows, tools and torches go here.";
                case "off": return "Shields and torches go here.";
                case "ammo": return "Arrows, bolts and other ammo go here.";
                case "util": return "Belts, rings and other utility items go here.";
                case "trinket": return "Trinkets go here.";
                default: return "";
            }
        }

        internal static bool Fits(string key, ItemDrop.ItemData it)
        {
            if (it == null) return false;
            var t = it.m_shared.m_itemType;
            // Boots may share a type with utility items, so the boots check routes them to feet
            // and keeps them out of util. Torches fit either hand.
            bool boots = FefBootsSlot.IsBoots(it);
            switch (key)
            {
                case "head": return t == ItemDrop.ItemData.ItemType.Helmet;
                case "cape": return t == ItemDrop.ItemData.ItemType.Shoulder;
                case "chest": return t == ItemDrop.ItemData.ItemType.Chest;
                case "legs": return t == ItemDrop.ItemData.ItemType.Legs;
                case "feet": return boots;
                case "util": return t == ItemDrop.ItemData.ItemType.Utility && !boots;
                case "trinket": return t == ItemDrop.ItemData.ItemType.Trinket;
                case "ammo": return t == ItemDrop.ItemData.ItemType.Ammo;
                case "main":
                    return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                        || t == ItemDrop.ItemData.ItemType.Bow
                        || t == ItemDrop.ItemData.ItemType.Tool
                        || t == ItemDrop.ItemData.ItemType.Torch;
                case "off": return t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Torch;
                default: return false;
            }
        }

        private static string SlotFor(ItemDrop.ItemData it)
        {
            // The first matching key wins, so a torch goes to main rather than off.
            foreach (var key in new[] { "head", "cape", "chest", "legs", "feet", "main", "off", "ammo", "util", "trinket" })
                if (Fits(key, it)) return key;
            return null;
        }

        /// <summary>Takes the item held on the cursor into the player's own
        /// inventory (from a container if need be) and drops the hold.
        /// Null when there is nothing usable held or no room.</summary>
        private ItemDrop.ItemData TakeDragged(Player p, out Inventory inv)
        {
            inv = p.GetInventory();
            var it = _gui.m_dragItem;
            var from = _gui.m_dragInventory;
            if (it == null || from == null) return null;
            // A hold whose item has left its source inventory is simply dropped.
            if (!from.ContainsItem(it))
            {
                _gui.SetupDragItem(null, null, 1);
                return null;
            }
            if (from != inv)
            {
                if (!inv.CanAddItem(it))
                {
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your inventory."));
                    return null;
                }
                inv.MoveItemToThis(from, it);
                // If the move did not land the item in the player's inventory, the hold is dropped
                // and null is returned.
                if (!inv.ContainsItem(it))
                {
                    _gui.SetupDragItem(null, null, 1);
                    return null;
                }
            }
            _gui.SetupDragItem(null, null, 1);
            return it;
        }

        /// <summary>Equips the held item into the given slot (or the slot it
        /// fits when none is given).</summary>
        internal void EquipDragged(string key)
        {
            var me = Player.m_localPlayer;
            var held = _gui != null ? _gui.m_dragItem : null;
            if (me == null || held == null) return;
            key = key ?? SlotFor(held);
            if (key == null || !Fits(key, held))
            {
                // The refusal names the slot's label, or "any equipment slot" when no slot fits at
                // all.
                string where = key != null ? "the " + _slots.First(s => s.Key == key).Label + " slot" : "any equipment slot";
                me.Message(MessageHud.MessageType.Center,
                    FefLoc.L(Localization.instance.Localize(held.m_shared.m_name) + " doesn't go in " + where + "."));
                return;
            }
            Inventory inv;
            var it = TakeDragged(me, out inv);
            if (it == null) return;
            // The item is used only when it is not already equipped; an equipped item is left as
            // it is.
            if (!me.IsItemEquiped(it)) me.UseItem(inv, it, true);
        }

        /// <summary>
        /// With an item held, a click equips it into this slot. With nothing held, it takes the
        /// worn item off through UseItem, provided FefWornStash reports room for it.
        /// </summary>
        private void OnSlotClick(Slot s, PointerEventData e)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (_gui.m_dragItem != null)
            {
                EquipDragged(s.Key);
                return;
            }
            if (s.Item == null || !me.GetInventory().ContainsItem(s.Item)) return;
            if (!FefWornStash.RoomFor(me, s.Item))
            {
                me.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your inventory to take that off."));
                return;
            }
            me.UseItem(me.GetInventory(), s.Item, true);
        }

        private void OnFoodClick(int idx, PointerEventData e)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var inv = me.GetInventory();
            var inPouch = Pouches(me)[idx];
            // Right-click eats or drinks one.
            if (e != null && e.button == PointerEventData.InputButton.Right)
            {
                if (inPouch != null && inv.ContainsItem(inPouch))
                {
                    me.UseItem(inv, inPouch, true);
                    _nextSlow = 0f;
                }
                return;
            }
            var held = _gui.m_dragItem;
            if (held == null)
            {
                // Click with nothing held: the stack goes back into the pack.
                if (inPouch == null) return;
                if (!FefWornStash.RoomFor(me, inPouch))
                {
                    me.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your inventory to put that back."));
                    return;
                }
                FefWornStash.SetPouch(inPouch, -1);
                FefWornStash.Reconcile(me, true);
                _nextSlow = 0f;
                return;
            }
            var sh = held.m_shared;
            bool isFood = sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
            // Only consumables are accepted. Slots 0–2 take food, meaning anything with a health,
            // stamina or eitr value; slot 3 takes consumables with none of those. Example: a mead
            // dropped on slot 1 is refused.
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable || (idx < 3 && !isFood) || (idx == 3 && isFood))
            {
                me.Message(MessageHud.MessageType.Center, FefLoc.L(idx < 3
                    ? "Only food goes in the food slots." : "Only meads and potions go in the draught slot."));
                return;
            }
            if (!FefWornStash.Active)
            {
                // Without pouches, dropping food on the slot eats it.
                var from = _gui.m_dragInventory;
                // The hold is cleared first, and the item is then used from the inventory it was
                // held from.
                _gui.SetupDragItem(null, null, 1);
                if (from != null && from.ContainsItem(held)) me.UseItem(from, held, true);
                return;
            }
            Inventory mine;
            var it = TakeDragged(me, out mine);
            if (it == null)
            {
                me.Message(MessageHud.MessageType.Center, FefLoc.L("It went into your pack; drop it on the slot again."));
                return;
            }
            // A different item already in the pouch is released first. Reconcile then settles the
            // pack against the new pouch assignment.
            if (inPouch != null && inPouch != it) FefWornStash.SetPouch(inPouch, -1);
            FefWornStash.SetPouch(it, idx);
            FefWornStash.Reconcile(me, true);
            _nextSlow = 0f;
        }

        /// <summary>Destroys the held item on the second click within four
        /// seconds.</summary>
        private void OnTrash()
        {
            var me = Player.m_localPlayer;
            var it = _gui.m_dragItem;
            var from = _gui.m_dragInventory;
            if (me == null || it == null || from == null) return;
            if (_trashArmed != it || Time.unscaledTime > _trashArmUntil)
            {
                _trashArmed = it;
                _trashArmUntil = Time.unscaledTime + 4f;
                _trashBg.color = new Color(0.5f, 0.08f, 0.05f, 0.85f);
                _coins.text = "";
                _trashLabel.text = FefLoc.L("Click again to destroy " + Localization.instance.Localize(it.m_shared.m_name)
                    + (_gui.m_dragAmount > 1 ? " x" + _gui.m_dragAmount : ""));
                return;
            }
            // At least one is removed, even when the held amount reads 0.
            int amount = Mathf.Max(1, _gui.m_dragAmount);
            // Unequipped first, but only when held from the player's own inventory.
            if (from == me.GetInventory() && me.IsItemEquiped(it)) me.UnequipItem(it, false);
            // The hold is cleared before removal, so the drag icon no longer points at a destroyed
            // item.
            _gui.SetupDragItem(null, null, 1);
            if (from.ContainsItem(it)) from.RemoveItem(it, amount);
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Destroyed " + Localization.instance.Localize(it.m_shared.m_name)
                + (amount > 1 ? " x" + amount : "")));
            Disarm();
        }

        private void Disarm()
        {
            // Clearing _nextHeader lets RefreshHeader put the coins text back on the next shown
            // frame.
            _trashArmed = null;
            _trashBg.color = SlotTint;
            _trashLabel.text = "";
            _nextHeader = 0f;
        }

        /// <summary>Sort order groups: weapons, ammo, tools, armor,
        /// consumables, everything else, trophies.</summary>
        private static int Group(ItemDrop.ItemData it)
        {
            // Shields are grouped with the weapons and torches with the tools; any unlisted type
            // sorts just before trophies.
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;
                case ItemDrop.ItemData.ItemType.Ammo:
                    return 1;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return 2;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 3;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 4;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 6;
                default:
                    return 5;
            }
        }

        /// <summary>Sorts everything below the hotbar row by group, name,
        /// quality and stack size. Returns how many stacks were placed.</summary>
        public static int SortInventory(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) return 0;
            int width = inv.GetWidth();
            int height = inv.GetHeight();
            // Row 0, the hotbar, is left out, and the items are then placed row by row from row 1.
            // Example: at width 8 the tenth sorted item (i = 9) goes to column 1 of row 2.
            var items = inv.GetAllItems().Where(i => i.m_gridPos.y >= 1 && i.m_gridPos.y < height).ToList()
                .OrderBy(Group)
                .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name), StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_stack)
                .ToList();
            for (int i = 0; i < items.Count; i++)
                items[i].m_gridPos = new Vector2i(i % width, 1 + i / width);
            // Changed is called once, after all the positions are set.
            inv.Changed(false, false);
            return items.Count;
        }

        private void SortInventory()
        {
            // A held item is released before sorting.
            if (_gui.m_dragItem != null) _gui.SetupDragItem(null, null, 1);
            int n = SortInventory(Player.m_localPlayer);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                FefLoc.L("Sorted " + n + " stacks (the hotbar row stays as it is)."));
        }

        // ── preview ──

        private RawImage _preview;
        private RenderTexture _rt;
        private Camera _cam;
        private Light _key, _rim, _fill;
        private GameObject _rig;
        internal float Yaw;
        private float _nextRender, _nextScan;
        private Bounds _frameBounds;
        private bool _haveBounds;

        /// <summary>
        /// Runs once per build. It picks a render layer, then makes the texture and a disabled
        /// camera that sees only that layer, plus three lights limited to the same layer. The
        /// camera is rendered by hand in RenderPreview.
        /// </summary>
        private void EnsurePreview()
        {
            if (_cam != null) return;
            if (_layer < 0)
            {
                // The highest unnamed user layer.
                for (int i = 31; i >= 8; i--)
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { _layer = i; break; }
                // Falls back to 31 when every layer from 8 to 31 has a name.
                if (_layer < 0) _layer = 31;
                Jotunn.Logger.LogInfo("[FEF inv] preview layer " + _layer);
            }

            // Twice the preview image's base size, with 4× MSAA and a 24-bit depth buffer.
            _rt = new RenderTexture(664, 720, 24, RenderTextureFormat.ARGB32) { name = "FEF_CharacterPreview", antiAliasing = 4 };
            _rt.Create();
            _preview.texture = _rt;

            _rig = new GameObject("FEF_PreviewRig");
            // Kept across scene loads; Teardown and OnDestroy destroy it explicitly.
            DontDestroyOnLoad(_rig);
            _cam = _rig.AddComponent<Camera>();
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.085f, 0.06f, 0.045f, 1f);
            _cam.cullingMask = 1 << _layer;
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 40f;
            _cam.targetTexture = _rt;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            _cam.useOcclusionCulling = false;
            _cam.renderingPath = RenderingPath.Forward;

            _key = MakeLight("Key", new Color(1.0f, 0.93f, 0.82f), 1.25f);
            _rim = MakeLight("Rim", new Color(0.65f, 0.78f, 1.0f), 0.9f);
            _fill = MakeLight("Fill", new Color(1.0f, 0.85f, 0.65f), 0.45f);
        }

        /// <summary>
        /// A directional light without shadows, limited to the preview layer and disabled except
        /// during a render.
        /// </summary>
        private Light MakeLight(string n, Color c, float intensity)
        {
            var go = new GameObject("FEF_Preview" + n);
            go.transform.SetParent(_rig.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = c;
            l.intensity = intensity;
            l.cullingMask = 1 << _layer;
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Limited to 30 renders a second. Every half second, or whenever no renderers are held, it
        /// rescans the player's renderers and eases the framing box toward their bounds. It then
        /// places the camera to fit the box and aims the three lights relative to the view. Finally
        /// it moves the renderers to the preview layer and renders with fog off. A finally block
        /// restores the layers, lights and fog even if rendering throws.
        /// </summary>
        private void RenderPreview(Player p)
        {
            if (Time.unscaledTime < _nextRender) return;
            _nextRender = Time.unscaledTime + 1f / 30f;
            EnsurePreview();

            if (Time.unscaledTime >= _nextScan || _rends.Count == 0)
            {
                _nextScan = Time.unscaledTime + 0.5f;
                _rends.Clear();
                p.GetComponentsInChildren(false, _rends);
                // Leave out UI-layer renderers.
                _rends.RemoveAll(r => r == null || r.gameObject.layer == 5);

                bool haveB = false;
                Bounds b = default;
                foreach (var r in _rends)
                {
                    // Only the body's meshes frame the shot; huge bounds
                    // (effects) are skipped.
                    if (!(r is SkinnedMeshRenderer || r is MeshRenderer) || !r.enabled) continue;
                    var rb = r.bounds;
                    // Bounds whose squared size exceeds 625, a diagonal over 25 units, are
                    // skipped.
                    if (rb.size.sqrMagnitude > 625f) continue;
                    if (!haveB) { b = rb; haveB = true; }
                    else b.Encapsulate(rb);
                }
                if (haveB)
                {
                    // Kept relative to the player's position, eased over scans.
                    b.center -= p.transform.position;
                    if (!_haveBounds) _frameBounds = b;
                    else _frameBounds = new Bounds(Vector3.Lerp(_frameBounds.center, b.center, 0.35f),
                                                   Vector3.Lerp(_frameBounds.size, b.size, 0.35f));
                    _haveBounds = true;
                }
            }
            if (!_haveBounds) return;

            var center = _frameBounds.center + p.transform.position;
            var size = _frameBounds.size;
            float visHeight = Mathf.Max(0.6f, size.y) * 1.08f;
            float visWidth = Mathf.Max(0.5f, Mathf.Max(size.x, size.z)) * 1.05f;
            float tanHalf = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)_rt.width / _rt.height;
            // The distance at which the box fits both the vertical and the horizontal field of
            // view, multiplied by Zoom, plus half the width. Example: a body 2 m tall gives
            // visHeight 2.16, and tan 13° ≈ 0.231, so the vertical fit is 1.08 / 0.231 ≈ 4.68
            // before zoom.
            float dist = Mathf.Max(visHeight * 0.5f / tanHalf,
                                   visWidth * 0.5f / (tanHalf * aspect)) * Zoom
                         + visWidth * 0.5f;

            var fwd = p.transform.forward;
            fwd.y = 0f;
            // Falls back to world forward when the player's forward is almost vertical.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Yaw orbits the camera around the vertical axis, starting from the player's facing.
            var dir = Quaternion.AngleAxis(Yaw, Vector3.up) * fwd;

            // Below 0.95 zoom the aim rises toward the head. Example: at Zoom 0.5 it is lifted by
            // 0.12 × 0.5 × 3 = 0.18 of the visible height.
            var target = center + Vector3.up * (Zoom < 0.95f ? visHeight * 0.12f * (1f - Zoom) * 3f : 0f);
            _cam.transform.position = target + dir * dist + Vector3.up * (visHeight * 0.06f);
            _cam.transform.LookAt(target);

            // Key light from in front and above, rim from behind, soft fill.
            var right = Vector3.Cross(Vector3.up, dir);
            _key.transform.rotation = Quaternion.LookRotation((-dir + right * 0.6f + Vector3.down * 0.7f).normalized);
            _rim.transform.rotation = Quaternion.LookRotation((dir - right * 0.4f + Vector3.down * 0.2f).normalized);
            _fill.transform.rotation = Quaternion.LookRotation((-dir - right * 0.8f + Vector3.down * 0.1f).normalized);

            // Render only the player's own meshes: move them to the preview
            // layer for the render and back afterwards.
            _saved.Clear();
            for (int i = 0; i < _rends.Count; i++)
            {
                var r = _rends[i];
                // A null renderer records -1, which keeps _saved aligned with _rends for the
                // restore.
                if (r == null) { _saved.Add(-1); continue; }
                _saved.Add(r.gameObject.layer);
                r.gameObject.layer = _layer;
            }
            bool fog = RenderSettings.fog;
            try
            {
                RenderSettings.fog = false;
                _key.enabled = _rim.enabled = _fill.enabled = true;
                _cam.Render();
            }
            finally
            {
                _key.enabled = _rim.enabled = _fill.enabled = false;
                RenderSettings.fog = fog;
                for (int i = 0; i < _rends.Count; i++)
                    if (_rends[i] != null && _saved[i] >= 0) _rends[i].gameObject.layer = _saved[i];
            }
        }

        // ── UI helpers ──

        /// <summary>A rect placed from the parent's top-left, y downwards.</summary>
        private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Positive y runs downward from the parent's top-left corner, hence the -y.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private static T Make<T>(string name, Transform parent, float x, float y, float w, float h) where T : Component
        {
            return Rect(name, parent, x, y, w, h).gameObject.AddComponent<T>();
        }

        private Image Sunk(string name, Transform parent, float x, float y, float w, float h, Sprite sp, Color c, bool sliced)
        {
            var img = Img(name, parent, x, y, w, h, sp, c, sliced);
            // The sunken material is applied only when vanilla has one.
            if (_sunkenMat != null) img.material = _sunkenMat;
            return img;
        }

        private static Image Img(string name, Transform parent, float x, float y, float w, float h, Sprite sp, Color c, bool sliced)
        {
            var img = Make<Image>(name, parent, x, y, w, h);
            img.sprite = sp;
            img.color = c;
            img.raycastTarget = false;
            // Sliced only when the sprite has borders. Raycasts are off by default, and the
            // callers turn them on where a click is needed.
            if (sliced && sp != null && sp.border != Vector4.zero) img.type = Image.Type.Sliced;
            return img;
        }

        private TMP_Text Text(string name, Transform parent, float x, float y, float w, float h, TMP_FontAsset font, float size, Color c, TextAlignmentOptions align)
        {
            var t = Make<TextMeshProUGUI>(name, parent, x, y, w, h);
            // The font passes through FefLoc.Font. Wrapping is off and overflow ends in an
            // ellipsis until a caller changes it, and a dark 1.5-unit shadow is added.
            if (font != null) t.font = FefLoc.Font(font);
            t.fontSize = size;
            t.color = c;
            t.alignment = align;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.richText = true;
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        private Button MakeButton(string name, Transform parent, float x, float y, float w, float h, string label, float size, Action onClick)
        {
            var img = Img(name, parent, x, y, w, h, _button, Color.white, true);
            img.raycastTarget = true;
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            var colors = b.colors;
            colors.highlightedColor = new Color(1f, 0.9f, 0.75f);
            colors.pressedColor = new Color(0.8f, 0.7f, 0.55f);
            b.colors = colors;
            // The label is localized once here. The Action is wrapped in a listener lambda.
            b.onClick.AddListener(() => onClick());
            Text("Text", img.rectTransform, 0f, 0f, w, h, _serif, size, Beige, TextAlignmentOptions.Center).text = FefLoc.L(label);
            return b;
        }

        private UITooltip AddTip(GameObject go, string topic, string text)
        {
            var tip = go.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = _tooltipPrefab;
            tip.Set(topic, text);
            return tip;
        }

        private static Sprite WhiteSprite()
        {
            // Cached in a static, so one 4×4 white texture is shared by every panel built.
            if (s_whiteSprite != null) return s_whiteSprite;
            var tex = new Texture2D(4, 4) { name = "fef_inv_white" };
            var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = Color.white;
            tex.SetPixels(px);
            tex.Apply();
            return s_whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>An anti-aliased white disc, or a ring when inner (as a
        /// fraction of the radius) is above zero.</summary>
        private static Sprite RoundSprite(float inner, string name)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color[128 * 128];
            float c = 63.5f;
            float outer = 63f;
            float innerR = outer * inner;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Alpha is 1 inside and fades over about one pixel at each edge. Example:
                    // inner 0.84 gives an inner radius of 52.9 pixels, making the ring about 10
                    // pixels wide. 63.5 is the exact middle of the 128-pixel grid.
                    float a = Mathf.Clamp01(outer - d + 0.5f) * (inner > 0f ? Mathf.Clamp01(d - innerR + 0.5f) : 1f);
                    px[y * 128 + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite RingSprite()
        {
            if (s_ringSprite == null) s_ringSprite = RoundSprite(0.84f, "fef_inv_ring");
            return s_ringSprite;
        }

        private static Sprite DiscSprite()
        {
            if (s_discSprite == null) s_discSprite = RoundSprite(0f, "fef_inv_disc");
            return s_discSprite;
        }

        /// <summary>The faint placeholder icon for an empty slot: the first
        /// of its example items the item database has.</summary>
        private static Sprite GhostSprite(string key)
        {
            string[] names;
            // Null while the item database is not loaded, for an unknown key, or when none of the
            // listed items has an icon.
            if (ObjectDB.instance == null || !GhostItems.TryGetValue(key, out names)) return null;
            foreach (var n in names)
            {
                var go = ObjectDB.instance.GetItemPrefab(n);
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length != 0)
                    return drop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }
    }
}
