using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// 1.7.2: the one-navigation-per-screen ribbon. Character, Inventory, Crafting, Spells, Feats, Journal, DM, Bestiary, Party, Companions, World Map,
    /// DM Tools and Settings as one strip across the top, with hotkey chips: only one section is ever open, so switching closes the other windows
    /// before the one asked for opens. The game's own inventory group is shifted up to sit under the ribbon, and the held-item panel is placed in
    /// the clear space beside it, under the ribbon or under the minimap.
    /// </summary>
    public class FefRibbon : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> CompactHud;
        private static FefRibbon s_inst;
        /// <summary>1.7.2: the sections in order. Key is the config key on the Hotkeys page; null for the ones without one. Open reads the window's own
        /// flag live, Shown decides whether the section gets a chip, Go opens it through its own path.</summary>
        public class Section
        {
            public string Id;
            public string Name;
            public string Key;
            public string KeyMod;
            public bool InvGroup;
            public Func<bool> Open;
            public Func<bool> Shown;
            public Action Go;
        }
        public static readonly List<Section> Sections = new List<Section>();
        /// <summary>1.7.0: the section highlighted at the last repaint (Highlighted), and the frame it was drawn in.</summary>
        public static int HighlightedFrame = -1;
        private static readonly Vector3[] s_c = new Vector3[4];
        private readonly HashSet<string> m_wasOpen = new HashSet<string>();
        private readonly List<string> m_rose = new List<string>();
        private float m_invSince = -1f;
        private static bool s_badge;
        private static float s_badgeAt;
        public static string Highlighted;
        private bool m_visible;
        private string m_lastActive;
        private float m_shift;

        /// <summary>1.7.2: the game's held-item panel as PlaceInfo last moved it, with the pose it had before, so it can be put back.</summary>
        private RectTransform m_info;
        private bool m_infoPlaced;
        private Vector2 m_infoPos0;
        private Vector3 m_infoScale0;
        private Vector3 m_infoSetPos;
        private Vector4 m_infoKey;
        private Rect m_infoKeyWin;
        private Rect m_infoKeyMap;
        /// <summary>1.7.2: where the held-item panel ended up, as screen pixels (top left, the OnGUI space).</summary>
        public static Rect InfoPx;
        /// <summary>1.7.2: the inventory group itself, as screen pixels, and the minimap, as of the last placement. Minimap is zero size with the small map off.</summary>
        public static Rect InfoWindowPx;
        public static Rect InfoMapPx;
        /// <summary>1.7.2: true while the held-item panel is in the ribbon's clear space.</summary>
        public static bool InfoPlaced;

        public const float RibbonH = 36f;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 Interface", "Ribbon", true,
                "1.7.2: a navigation ribbon across the top of the screen while any window is open (Character, Inventory, Crafting, Spells, " +
                "Feats, Journal, DM, Bestiary, Party, Companions, World Map, DM Tools, Settings), one section at a time, all in the same place.");
            CompactHud = cfg.Bind("1 Interface", "CompactHud", true,
                "1.7.2: health, stamina and Eitr as three framed bars lined up with the game's food slots (beside the action bar if those can't be found) in " +
                "place of the game's own bars.");
        }

        private static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_Ribbon");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRibbon>();
            go.AddComponent<FefCompactHud>();
        }

        /// <summary>1.7.2: builds the section list once. Open/Shown read the live window flags; nothing here keeps stale copies.</summary>
        private static void BuildSections()
        {
            // The list is built once. Sections[1] must stay inventory, since Active relies on that
            // index.
            if (Sections.Count > 0) return;
            Sections.Add(new Section { Id = "character", Name = "Character", Key = "CharacterSheet", InvGroup = true,
                Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() != 1 && SheetTab() != 2,
                Go = () => FairyCharacterSheetPanel.OpenTab(0) });
            // A key starting with '=' is shown as written (here "Tab") and is not looked up on the
            // Hotkeys page.
            Sections.Add(new Section { Id = "inventory", Name = "Inventory", Key = "=Tab", InvGroup = true,
                Open = () => InvShown() && !FairyCharacterSheetPanel.IsOpen && FefInventoryUi.CurrentTab != "crafting",
                Go = () => { FairyCharacterSheetPanel.Close(); FefInventoryUi.GoTab("inventory"); ShowInv(); } });
            Sections.Add(new Section { Id = "crafting", Name = "Crafting", InvGroup = true,
                Open = () => InvShown() && !FairyCharacterSheetPanel.IsOpen && FefInventoryUi.CurrentTab == "crafting",
                Shown = () => FefInventoryUi.Built,
                Go = () => { FairyCharacterSheetPanel.Close(); FefInventoryUi.GoTab("crafting"); ShowInv(); } });
            Sections.Add(new Section { Id = "spells", Name = "Spells", InvGroup = true,
                Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() == 2,
                Go = () => FairyCharacterSheetPanel.OpenTab(2) });
            Sections.Add(new Section { Id = "feats", Name = "Feats", InvGroup = true,
                Open = () => FairyCharacterSheetPanel.IsOpen && SheetTab() == 1,
                Go = () => FairyCharacterSheetPanel.OpenTab(1) });
            Sections.Add(new Section { Id = "journal", Name = "Journal", Key = "AdventurersLog",
                Open = () => FairyAdventurersLog.LogOpen, Go = () => FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Journal) });
            Sections.Add(new Section { Id = "talk", Name = "DM", Key = "DmTalk",
                Open = () => FefDmTalkWindow.Visible, Go = () => FefDmTalkWindow.Open() });
            Sections.Add(new Section { Id = "bestiary", Name = "Bestiary",
                Open = () => FefBestiaryWindow.IsOpen, Go = () => FefBestiaryWindow.Open() });
            /// 1.7.2: Party opens as the inventory window's own tab when that is built, else as its own window.
            Sections.Add(new Section { Id = "party", Name = "Party", Key = "TogglePartyWindow", KeyMod = "Shift",
                Open = () => FefPartyWindowSettings.IsOpen, Go = () => { if (FefInventoryUi.Built) { FefInventoryUi.GoTab("party"); } else FefPartyWindowSettings.Open(); } });
            Sections.Add(new Section { Id = "companions", Name = "Companions", Key = "CompanionMenu",
                Open = () => FefInventoryUi.CompanionsOpen || FefHirelingWindow.Visible, Shown = () => FefInventoryUi.Built, Go = () => FefInventoryUi.GoTab("companions") });
            Sections.Add(new Section { Id = "map", Name = "World Map", Key = "RealmWorldMap",
                Open = () => FefWorldMap.Visible, Go = () => FefWorldMap.Open(FefWorldMap.Mode.View) });
            /// 1.7.2: DM Tools opens as the inventory window's own tab when that is built, else as its own window.
            Sections.Add(new Section { Id = "dm", Name = "DM Tools", Key = "DmWindow",
                Open = () => FefDmWindow.IsOpen, Shown = () => { try { return FefAdmin.IsAdmin(); } catch { return false; } },
                Go = () => { if (FefInventoryUi.Built) { FefInventoryUi.GoTab("dm"); } else FefDmWindow.OpenWindow(); } });
            Sections.Add(new Section { Id = "settings", Name = "Settings",
                Open = () => FefSettingsWindow.Visible, Go = () => FefSettingsWindow.Open() });
        }

        /// <summary>
        /// This reads 0, the character tab, when the sheet's tab can't be read.
        /// </summary>
        private static int SheetTab() { try { return FairyCharacterSheetPanel.ActiveTab; } catch { return 0; } }

        /// <summary>1.7.2: whether the game's inventory screen is up, read from its animator's visible flag when there is one.</summary>
        public static bool InvUp()
        {
            try
            {
                var g = InventoryGui.instance;
                // The animator's flag is preferred. IsVisible is the fallback only when there is
                // no animator.
                if (g != null && g.m_animator != null) return g.m_animator.GetBool("visible");
                return InventoryGui.IsVisible();
            } catch { return false; }
        }

        private static bool InvShown() { return InvUp(); }

        private static void ShowInv() { try { if (!InvUp()) InventoryGui.instance?.Show(null); } catch { } }

        private static void HideInv() { try { if (InvUp()) InventoryGui.instance?.Hide(); } catch { } }

        /// <summary>
        /// A missing or throwing delegate counts as false, so one broken window can't stop the
        /// ribbon's loops.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f != null && f(); } catch { return false; } }

        /// <summary>The id of the section whose window is open right now, preferring the specific ones (character without the shared inventory group behind it).</summary>
        public static string Active
        {
            get
            {
                BuildSections();
                foreach (var s in Sections)
                    if (s.Id != "inventory" && Safe(s.Open)) return s.Id;
                // Inventory is checked last because its Open is also true behind Crafting or a
                // sheet section. Sections[1] is inventory by the build order.
                return Safe(Sections[1].Open) ? "inventory" : null;
            }
        }

        /// <summary>1.7.2: a level-up point is waiting: shown as a pulsing pip on the Character chip (rechecked every half second, so no read per frame).</summary>
        public static bool CharacterBadge
        {
            get
            {
                // The level-up check runs at most twice a second. Any failure reads as no badge
                // until the next check.
                if (Time.unscaledTime >= s_badgeAt) { s_badgeAt = Time.unscaledTime + 0.5f; try { s_badge = FefLevelUp.Pending(Player.m_localPlayer); } catch { s_badge = false; } }
                return s_badge;
            }
        }

        /// <summary>1.7.2: force a badge re-read on the next frame (after a point is spent elsewhere).</summary>
        public static void RefreshBadge() { s_badgeAt = 0f; }

        /// <summary>
        /// The ribbon counts as on before Init has bound the config.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;
        public static bool Visible => s_inst != null && s_inst.m_visible;

        /// <summary>1.7.2: closes every section's window but the one being kept (all of them for null). The character sheet stays only for the sheet's
        /// own sections, and the game's inventory only for the sections of the inventory group.</summary>
        public static void CloseExcept(Section keep)
        {
            BuildSections();
            try
            {
                // The sheet survives only for Character, Spells and Feats. Inventory and Crafting
                // need it closed, since their Open checks require the sheet to be shut.
                if (keep == null || !keep.InvGroup || keep.Id == "inventory" || keep.Id == "crafting") FairyCharacterSheetPanel.Close();
                if (keep == null || keep.Id != "journal") FairyAdventurersLog.CloseLog();
                if (keep == null || keep.Id != "settings") FefSettingsWindow.Close();
                if (keep == null || keep.Id != "bestiary") FefBestiaryWindow.Close();
                if (keep == null || keep.Id != "party") FefPartyWindowSettings.Close();
                if (keep == null || keep.Id != "dm") FefDmWindow.CloseWindow();
                if (keep == null || keep.Id != "talk") FefDmTalkWindow.Close();
                if (keep == null || keep.Id != "companions") { FefInventoryUi.CloseCompanionsTab(); FefHirelingWindow.Close(); }
                if (keep == null || keep.Id != "map") FefWorldMap.Close();
                // The game's inventory is hidden only for sections outside the inventory group.
                // Sheet sections keep it up behind them.
                if (keep == null || !keep.InvGroup) HideInv();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] close: " + e.Message); }
        }

        /// <summary>1.7.2: Opens one section, after the others are closed.</summary>
        public static void Go(string id)
        {
            BuildSections();
            var s = Sections.Find(x => x.Id == id);
            if (s == null) return;
            CloseExcept(s);
            try { s.Go(); } catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] " + id + ": " + e.Message); }
            // This is recorded even when the section's Go threw, since CloseExcept has already
            // run.
            if (s_inst != null) s_inst.m_lastActive = id;
        }

        /// <summary>1.7.2: switches to a section; a no-op returning false when that section is already active.</summary>
        public static bool Click(string id)
        {
            // Clicking the active section does nothing rather than closing and reopening it.
            if (Active == id) return false;
            Go(id);
            return true;
        }

        /// <summary>1.7.2: the sections whose windows are open right now, in strip order.</summary>
        public static List<string> OpenIds()
        {
            BuildSections();
            var list = new List<string>();
            foreach (var s in Sections)
                if (Safe(s.Open)) list.Add(s.Id);
            return list;
        }

        /// <summary>1.7.2: the sections that get a chip (Crafting and Companions only with the inventory UI built; DM Tools only for admins).</summary>
        public static List<string> ShownIds()
        {
            BuildSections();
            var list = new List<string>();
            foreach (var s in Sections)
                if (s.Shown == null || Safe(s.Shown)) list.Add(s.Id);
            return list;
        }

        private void Awake() { useGUILayout = false; }

        private void LateUpdate()
        {
            try { FairyCharacterSheetPanel.RibbonTick(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] sheet: " + e.Message); }
            Player p = Player.m_localPlayer; bool on = On;
            // With no player or the ribbon off, the rising-edge memory is cleared, so windows open
            // at re-enable don't all count as newly opened.
            if (p == null || !on) { m_visible = false; m_wasOpen.Clear(); PlaceInfo(false); return; }
            BuildSections();
            /// 1.7.2: the ribbon shows one window, by design. When a section opens while other ribbon-managed windows are still up, the others close
            /// and the newly opened one is left (an open container keeps the inventory group as it is).
            m_rose.Clear();
            int shownOpen = 0;
            foreach (var s in Sections)
            {
                bool o = Safe(s.Open);
                if (o) shownOpen++;
                if (o && !m_wasOpen.Contains(s.Id)) m_rose.Add(s.Id);
                if (o) m_wasOpen.Add(s.Id); else m_wasOpen.Remove(s.Id);
            }
            // Only act when something newly opened alongside windows already up. With 3 open of
            // which 1 just rose (3 > 1), the others close; if every open window rose this frame (2
            // of 2), nothing is closed.
            if (m_rose.Count > 0 && shownOpen > m_rose.Count)
            {
                // Opening a sheet section can raise the inventory group in the same frame, so the
                // non-inventory section that rose is kept. Otherwise the last riser in strip order
                // wins.
                string newest = m_rose.Contains("character") || m_rose.Contains("spells") || m_rose.Contains("feats")
                    ? m_rose.Find(x => x != "inventory" && x != "crafting") : m_rose[m_rose.Count - 1];
                var ns = Sections.Find(x => x.Id == newest);
                bool realInventory = false;
                try { realInventory = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer != null; } catch { }
                // With a container open, an inventory-group section is left alone, so looting does
                // not close the sheet or inventory beside it.
                if (ns != null && !(realInventory && ns.InvGroup)) CloseExcept(ns);
            }
            string a = Active;
            if (a != null) m_lastActive = a;
            m_visible = a != null;
            KeepInventoryClear();
            PlaceInfo(true);
        }

        /// <summary>1.7.2: the inventory group gets the ribbon's room: the group is shifted up just enough that its top sits under the
        /// ribbon (at most 90 units), and is shifted back when the ribbon is turned off.</summary>
        private void KeepInventoryClear()
        {
            var g = InventoryGui.instance;
            if (g == null || g.m_inventoryRoot == null || g.m_player == null) return;
            var rt = g.m_inventoryRoot as RectTransform; if (rt == null) return;
            float s = rt.lossyScale.y > 0f ? rt.lossyScale.y : 1f;
            // With the ribbon off, the whole accumulated shift is undone once and reset to zero,
            // so the group returns to the game's pose.
            if (!On) { if (m_shift != 0f) { rt.anchoredPosition += new Vector2(0f, m_shift); m_shift = 0f; } return; }
            /// 1.7.2: the group only counts as up once it has been visible 0.6 s.
            if (!InventoryGui.IsVisible()) { m_invSince = -1f; return; }
            // The 0.6 s wait is timed from the first visible frame. It is reset whenever the group
            // hides, so each opening waits again.
            if (m_invSince < 0f) m_invSince = Time.unscaledTime;
            if (Time.unscaledTime - m_invSince < 0.6f) return;
            g.m_player.GetWorldCorners(s_c);
            // Pixels between the screen top and the player grid's top-left corner (world corners
            // are bottom-up), less a 16-unit margin in screen scale.
            float pixels = Screen.height - s_c[1].y - 16f * s;
            float want = RibbonH * FefImgui.Scale + 6f;
            // The shift is cumulative: the gap is converted to layout units by the lossy scale and
            // added to what is already applied. It is then held within 0 to 90. For example, want
            // 42, pixels 30 and s 1.2 give +10 units.
            float shift = Mathf.Clamp(m_shift + (want - pixels) / s, 0f, 90f);
            // The half-unit dead band keeps the group from jittering between frames when the
            // measured gap wobbles.
            if (Mathf.Abs(shift - m_shift) > 0.5f) { rt.anchoredPosition -= new Vector2(0f, shift - m_shift); m_shift = shift; }
        }

        /// <summary>1.7.2: a RectTransform's rect from its world corners (bottom-left and top-right).</summary>
        private static Rect WorldRect(RectTransform rt)
        {
            rt.GetWorldCorners(s_ic);
            return Rect.MinMaxRect(s_ic[0].x, s_ic[0].y, s_ic[2].x, s_ic[2].y);
        }
        private static readonly Vector3[] s_ic = new Vector3[4];
        private static Rect Union(Rect a, Rect b)
        {
            // An empty accumulator (zero size) is replaced, not merged, so the origin is not
            // pulled into the union.
            if (a.width <= 0f && a.height <= 0f) return b;
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }
        /// <summary>1.7.2: the held-item panel's scale on this frame, 1 unless PlaceInfo fitted it into its clear space.</summary>
        public static float InfoScale = 1f;

        /// <summary>World rect of everything the panel itself paints (enabled, visible graphics with a real size), so where PlaceInfo puts and fits it
        /// tracks the panel's art. Falls back to the panel's own rect when no painted child has a real size.</summary>
        private static Rect InfoBounds(RectTransform info)
        {
            Rect r = new Rect();
            foreach (var g in info.GetComponentsInChildren<Graphic>(false))
            {
                // Nearly transparent graphics (alpha below 0.02) and degenerate ones are left out,
                // so invisible frames don't widen the fit.
                if (g == null || !g.enabled || g.color.a < 0.02f) continue;
                Rect w = WorldRect(g.rectTransform);
                if (w.width < 1f || w.height < 1f) continue;
                r = Union(r, w);
            }
            // An empty union falls back to the panel's own rect.
            return r.width > 1f ? r : WorldRect(info);
        }

        /// <summary>1.7.3: the inventory window's world rect: the custom inventory UI's own when it is fresh, else the union of the game's
        /// player, container and crafting panels that are active.</summary>
        private static Rect InventoryWindowWorld(InventoryGui g)
        {
            // The custom UI's rect is trusted only if it was written within the last 3 frames and
            // is wider than 10 px.
            if (FefInventoryUi.Built && Time.frameCount - FefInventoryUi.WindowFrame < 3 && FefInventoryUi.WindowWorld.width > 10f)
                return FefInventoryUi.WindowWorld;
            Rect r = new Rect();
            foreach (var rt in new[] { g.m_player, g.m_container, g.m_crafting })
                if (rt != null && rt.gameObject.activeInHierarchy) r = Union(r, WorldRect(rt));
            return r;
        }

        /// <summary>1.7.3: fit the panel's visible art into its clear space. The left edge sits past the inventory window (+10 px), the top edge
        /// under the ribbon, and the scale fits the width up to the minimap; when that would shrink it below 0.6, the panel goes under the minimap
        /// across the full width instead. Re-fitted only when the screen, UI scale, window or minimap changes or the panel was moved.
        /// Off, or while the inventory isn't up: the game's own pose.</summary>
        private void PlaceInfo(bool on)
        {
            try
            {
                var g = InventoryGui.instance;
                var info = g != null ? g.m_info : null;
                // When the game replaces its panel, the old one gets its pose back before tracking
                // switches to the new one.
                if (info != m_info) { RestoreInfo(); m_info = info; }
                if (info == null) return;
                bool up = g.m_player != null && g.m_player.gameObject.activeInHierarchy;
                if (!on || !(InvUp() || up) || g.m_player == null)
                {
                    // If the player grid is still active, the placed pose is kept even while the
                    // ribbon reads the inventory as down.
                    if (!up || !on) RestoreInfo();
                    return;
                }
                Rect win = InventoryWindowWorld(g);
                Rect map = new Rect();
                var mm = Minimap.instance;
                if (mm != null && mm.m_smallRoot != null && mm.m_smallRoot.activeInHierarchy && mm.m_mode != Minimap.MapMode.Large)
                    map = WorldRect(mm.m_smallRoot.transform as RectTransform);
                var key = new Vector4(Screen.width, Screen.height, FefImgui.Scale, 0f);
                // If the game moved the panel since the last placement (more than 0.5 world
                // units), the cached key is ignored and the fit is redone.
                bool panelStillPainted = m_infoPlaced && (info.position - m_infoSetPos).sqrMagnitude < 0.25f;
                if (panelStillPainted && key == m_infoKey && Near(win, m_infoKeyWin) && Near(map, m_infoKeyMap)) return;
                // The game's pose is recorded only while not placed, so a refit never takes the
                // ribbon's own pose as the baseline.
                if (!m_infoPlaced) { m_infoPos0 = info.anchoredPosition; m_infoScale0 = info.localScale; }
                /// Fit on top of the game's own layout, not on top of our earlier pose.
                info.localScale = m_infoScale0; info.anchoredPosition = m_infoPos0;
                Rect ap = InfoBounds(info);
                float mgn = 10f * FefImgui.Scale;
                float topS = Screen.height - (RibbonH * FefImgui.Scale + mgn);
                float leftS = (win.width > 10f ? win.xMax : 0f) + mgn;
                // The minimap only bounds the right edge when it lies right of the left edge.
                // Otherwise the screen edge is used. The width floor of 10 keeps the scale
                // division positive.
                float hardR = (map.width > 1f && map.xMin > leftS ? map.xMin : Screen.width) - mgn;
                float avail = Mathf.Max(10f, hardR - leftS);
                // The scale never enlarges the panel (capped at 1). For example, 400 px of art in
                // 300 px of space gives 0.75.
                float s = ap.width > 1f ? Mathf.Min(1f, avail / ap.width) : 1f;
                string mode = "under the ribbon";
                // Below 0.6 the panel is tried under the minimap across the full width to the
                // screen edge. The move is only made if that fits at a larger scale.
                if (s < 0.6f && map.width > 1f && ap.width > 1f)
                {
                    float availM = Mathf.Max(10f, Screen.width - mgn - leftS);
                    float sm = Mathf.Min(1f, availM / ap.width);
                    if (sm > s) { s = sm; avail = availM; topS = map.yMin - mgn; mode = "under the minimap"; }
                }
                // This floor of 0.3 can let the panel overflow its space rather than become
                // unreadable.
                s = Mathf.Max(0.3f, s);
                info.localScale = new Vector3(m_infoScale0.x * s, m_infoScale0.y * s, m_infoScale0.z);
                Vector3 p = info.position;
                // This is the painted art's rect after scaling about the panel's pivot position,
                // so it can be aligned without re-reading corners.
                Rect rc = Rect.MinMaxRect(p.x + (ap.xMin - p.x) * s, p.y + (ap.yMin - p.y) * s,
                    p.x + (ap.xMax - p.x) * s, p.y + (ap.yMax - p.y) * s);
                // The art is centred in the available width when it is narrower, and its top edge
                // is laid on the top limit.
                float x0 = leftS + Mathf.Max(0f, (avail - rc.width) * 0.5f);
                info.position = p + new Vector3(x0 - rc.xMin, topS - rc.yMax, 0f);
                m_infoSetPos = info.position;
                m_infoPlaced = true; InfoPlaced = true; InfoScale = s;
                /// The screen key catches a window resize and the window/map keys catch a window switch or small-map toggle.
                m_infoKey = key; m_infoKeyWin = win; m_infoKeyMap = map;

                InfoPx = Gui(InfoBounds(info));
                InfoWindowPx = win.width > 1f ? Gui(win) : new Rect();
                InfoMapPx = map.width > 1f ? Gui(map) : new Rect();
                if (Time.unscaledTime > s_infoLogAt)
                {
                    s_infoLogAt = Time.unscaledTime + 2f;
                    Jotunn.Logger.LogInfo("[FEF ribbon] Info panel " + mode + " at " + InfoPx + " x" + s.ToString("0.00") + " (plate " + ap.width.ToString("0") + "x" + ap.height.ToString("0") + " px, window " + InfoWindowPx + ", minimap " + InfoMapPx + ", screen " + Screen.width + "x" + Screen.height + ")");
                }
            }
            catch (Exception e) { if (Time.unscaledTime > s_infoWarn) { s_infoWarn = Time.unscaledTime + 10f; Jotunn.Logger.LogWarning("[FEF ribbon] info panel: " + e.Message); } }
        }

        /// <summary>Screen rect (origin bottom left) to top-left GUI pixels, the space the OnGUI rectangles in this assembly share.</summary>
        private static Rect Gui(Rect world) { return Rect.MinMaxRect(world.xMin, Screen.height - world.yMax, world.xMax, Screen.height - world.yMin); }

        private static float s_infoWarn;
        private static float s_infoLogAt;
        private static bool Near(Rect a, Rect b) { return Mathf.Abs(a.xMin - b.xMin) < 1f && Mathf.Abs(a.yMin - b.yMin) < 1f && Mathf.Abs(a.xMax - b.xMax) < 1f && Mathf.Abs(a.yMax - b.yMax) < 1f; }

        private void RestoreInfo()
        {
            if (!m_infoPlaced) return;
            m_infoPlaced = false; InfoPlaced = false; InfoScale = 1f;
            if (m_info == null) return;
            m_info.localScale = m_infoScale0;
            m_info.anchoredPosition = m_infoPos0;
        }

        /// <summary>1.7.2: the codex's panel rectangle in top-left OnGUI pixels over the given UI scale; false while the ribbon is not shown.</summary>
        public static bool CodexRect(float scale, out Rect r)
        {
            r = new Rect();
            if (!Visible || scale <= 0f) return false;
            var p = CodexPixels();
            r = new Rect(p.x / scale, p.y / scale, p.width / scale, p.height / scale);
            return true;
        }

        /// <summary>1.7.2: the codex's panel in raw top-left screen pixels: under the ribbon, above the hotbar or the compact-HUD bars, centred and
        /// at most 1480 wide.</summary>
        public static Rect CodexPixels()
        {
            float scale = FefImgui.Scale;
            float W = Screen.width / scale, H = Screen.height / scale;
            float top = 48f, bottom = 150f;
            var b = FefHotbarHud.BarRect;
            // Bottom room comes from the hotbar rect: its distance from the screen bottom plus 14,
            // held between 90 and 30% of the height.
            if (b.height > 4f && b.y < Screen.height) bottom = Mathf.Clamp((Screen.height - b.y) / scale + 14f, 90f, H * 0.3f);
            var h = FefCompactHud.LastRect;
            // Compact HUD bars count only if they were drawn in the last 3 frames. They can only
            // raise the bottom margin, never past 30%.
            if (Time.frameCount - FefCompactHud.LastFrame < 3 && h.height > 4f && h.yMin > 0f && h.yMin < Screen.height)
                bottom = Mathf.Max(bottom, Mathf.Min((Screen.height - h.yMin) / scale + 10f, H * 0.3f));
            // The width is at most 1480 with 40 free on each side. The height is never below 360,
            // even if that overlaps the bars.
            float w = Mathf.Min(1480f, W - 80f), hp = Mathf.Max(360f, H - top - bottom);
            return new Rect((W - w) * 0.5f * scale, top * scale, w * scale, hp * scale);
        }

        /// <summary>1.7.2: the text of a section's hotkey from its config key (a leading '=' gives the text verbatim), cached for five seconds.</summary>
        private static string KeyText(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (key[0] == '=') return key.Substring(1);
            // The whole cache is dropped every five seconds, so rebound hotkeys show up within
            // that time.
            if (Time.unscaledTime - s_keyAt > 5f) { s_keyText.Clear(); s_keyAt = Time.unscaledTime; }
            string t;
            if (s_keyText.TryGetValue(key, out t)) return t;
            t = "";
            try
            {
                var cfg = FairyRacePlugin.Instance != null ? FairyRacePlugin.Instance.Config : null;
                BepInEx.Configuration.ConfigEntry<KeyboardShortcut> e;
                if (cfg != null && cfg.TryGetEntry("1 Hotkeys", key, out e) && e != null && e.Value.MainKey != KeyCode.None)
                    t = Pretty(e.Value);
            }
            catch { }
            // Unbound or missing keys are cached as empty too, so the config isn't searched every
            // frame.
            s_keyText[key] = t;
            return t;
        }

        private static Dictionary<string, string> s_keyText = new Dictionary<string, string>();
        private static float s_keyAt = -10f;

        /// <summary>1.7.2: the chip text for a section: its hotkey when bound (with its modifier, eg Shift+H). Unbound sections carry no chip.</summary>
        private static string ChipText(Section s)
        {
            string k = KeyText(s.Key);
            // Without a bound key the modifier is not shown either, so the chip stays empty.
            return k.Length <= 0 ? k : (string.IsNullOrEmpty(s.KeyMod) ? k : s.KeyMod + "+" + k);
        }

        /// <summary>1.7.2: a KeyboardShortcut as it reads on a key cap: the key's own name minus the Alpha/Keypad/Left/Right prefixes and Control=Ctrl,
        /// modifiers first, then the main key.</summary>
        public static string Pretty(KeyboardShortcut k)
        {
            Func<KeyCode, string> K = c =>
            {
                string n = c.ToString();
                if (n.StartsWith("Alpha")) return n.Substring(5);
                if (n.StartsWith("Keypad")) return "Num" + n.Substring(6);
                // Left/Right are stripped anywhere in the name, which turns LeftShift into Shift
                // and LeftControl into Ctrl.
                if (n.StartsWith("Left") || n.StartsWith("Right")) n = n.Replace("Left", "").Replace("Right", "");
                return n == "Control" ? "Ctrl" : n;
            };
            var parts = new List<string>();
            foreach (var m in k.Modifiers) parts.Add(K(m));
            parts.Add(K(k.MainKey));
            return string.Join("+", parts.ToArray());
        }

        private static GUIStyle s_item, s_itemOn, s_key, s_strip, s_lbl, s_lblOn;
        private static Texture2D s_gold;
        private static readonly List<Section> s_shown = new List<Section>();

        private static void Styles()
        {
            if (s_item != null) return;
            FefImgui.Ensure();
            s_item = new GUIStyle(FefImgui.Button)
            {
                fontSize = 18, padding = new RectOffset(8, 8, 2, 2), margin = new RectOffset(0, 0, 0, 0), wordWrap = false
            };
            s_itemOn = new GUIStyle(s_item);
            s_itemOn.normal = s_item.onNormal; s_itemOn.hover = s_item.onHover;
            s_itemOn.normal.textColor = FefImgui.Orange; s_itemOn.hover.textColor = FefImgui.Orange;
            s_key = new GUIStyle(FefImgui.Small)
            {
                fontSize = 13, alignment = TextAnchor.MiddleRight, wordWrap = false, margin = new RectOffset(0, 0, 0, 0)
            };
            s_key.normal.textColor = new Color(0.86f, 0.78f, 0.62f);
            s_lbl = new GUIStyle(FefImgui.Body)
            {
                fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false,
                margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0)
            };
            s_lbl.font = FefImgui.Button.font;
            s_lbl.normal.textColor = FefImgui.Beige;
            s_lblOn = new GUIStyle(s_lbl); s_lblOn.normal.textColor = FefImgui.Orange;
            s_strip = new GUIStyle(FefImgui.Panel) { padding = new RectOffset(0, 0, 0, 0) };
            s_gold = new Texture2D(1, 1); s_gold.SetPixel(0, 0, new Color(0.91f, 0.69f, 0.29f)); s_gold.Apply();
        }

        private void OnGUI()
        {
            if (!m_visible) return;
            Styles();
            var prev = FefImgui.Begin();
            try
            {
                float W = FefImgui.W;
                GUI.depth = -50;
                s_shown.Clear();
                foreach (var x in Sections)
                    if (x.Shown == null || Safe(x.Shown)) s_shown.Add(x);
                float total = 0f; var w = new float[s_shown.Count];
                for (int i = 0; i < s_shown.Count; i++)
                {
                    float name = s_lbl.CalcSize(new GUIContent(FefLoc.L(s_shown[i].Name))).x + 16f;
                    string ct = ChipText(s_shown[i]);
                    float key = ct.Length > 0 ? s_key.CalcSize(new GUIContent(ct)).x + 8f : 0f;
                    w[i] = name + key + 6f; total += w[i] + 4f;
                }
                // When the chips exceed the width less 60, all widths and gaps shrink by one
                // factor. For example, 1200 of chips on a 1000 wide screen scales by 940/1200 =
                // 0.78.
                float scale = total > W - 60f ? (W - 60f) / total : 1f;
                GUI.Box(new Rect(0f, 0f, W, RibbonH), GUIContent.none, s_strip);
                GUI.DrawTexture(new Rect(0f, RibbonH - 2f, W, 2f), s_gold);
                float x0 = (W - total * scale) * 0.5f;
                string act = Active;
                // The highlight is only published on Repaint, when layout and input events won't
                // overwrite it mid-frame.
                if (Event.current.type == EventType.Repaint) { Highlighted = act; HighlightedFrame = Time.frameCount; }
                for (int i = 0; i < s_shown.Count; i++)
                {
                    var s = s_shown[i]; float ww = w[i] * scale;
                    var r = new Rect(x0, 3f, ww, 28f);
                    bool on = s.Id == act;
                    string ct = ChipText(s); string nm = FefLoc.L(s.Name);
                    float kw = ct.Length > 0 ? s_key.CalcSize(new GUIContent(ct)).x + 8f : 0f;
                    // A click on the already active chip is ignored.
                    if (GUI.Button(r, GUIContent.none, on ? s_itemOn : s_item) && !on) Click(s.Id);
                    GUI.Label(new Rect(r.x + 8f, r.y, r.width - kw - 8f, r.height), nm, on ? s_lblOn : s_lbl);
                    if (ct.Length > 0) GUI.Label(new Rect(r.xMax - kw - 4f, r.y, kw, r.height), ct, s_key);
                    if (on) GUI.DrawTexture(new Rect(r.x + 6f, r.yMax, r.width - 12f, 3f), s_gold);
                    if (s.Id == "character" && CharacterBadge)
                    {
                        var c0 = GUI.color;
                        GUI.color = new Color(1f, 0.85f, 0.35f, 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)));
                        GUI.DrawTexture(new Rect(r.x + 2f, r.y + 2f, 7f, 7f), s_gold);
                        GUI.DrawTexture(new Rect(r.x + 2f, r.y + r.height - 4f, r.width - 4f, 2f), s_gold);
                        GUI.color = c0;
                    }
                    x0 += ww + 4f * scale;
                }
                // X closes every ribbon window, including the game's inventory.
                if (GUI.Button(new Rect(W - 40f, 3f, 34f, 28f), "X", s_item)) CloseExcept(null);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF ribbon] draw: " + e.Message); }
            FefImgui.End(prev);
        }

        public static string Describe()
        {
            BuildSections();
            var parts = new List<string>();
            foreach (var s in Sections)
                if (s.Shown == null || Safe(s.Shown))
                    parts.Add(s.Id + (Safe(s.Open) ? "*" : "") + (ChipText(s).Length > 0 ? "[" + ChipText(s) + "]" : ""));
            return string.Join(" ", parts.ToArray());
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn_Patch { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Ensure(); } }
    }
}
