/*
 * A single IMGUI settings window that lists the entries of one BepInEx ConfigFile as editable
 * rows, tabbed by page and searchable across pages. Init puts the component on a GameObject that
 * persists across scene loads; its static entry points do nothing until Awake has set the
 * instance. Each OnGUI call picks the window rect, either pinned to the inventory host or free and
 * clamped to the screen, then GUI.Window calls Draw, which lays out DrawBody: the search field,
 * the tab list, either one page or the search results, and a hint line. Every row goes through
 * DrawRow and Widget, and every change goes through Apply to FefAdmin.SetConfig. Keybind capture
 * runs in Update while an entry is being rebound, and the measurements other code reads (drawn
 * rows, tabs, rects, frame numbers) are written only on Repaint events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The in-game settings window: one window with every setting in it,
    /// tabbed by page, with a search across all pages.</summary>
    public class FefSettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; Toggle, Open, Close, SelfTestClickX and the embedded draws do nothing
        /// while it is null.
        /// </summary>
        private static FefSettingsWindow s_inst;
        /// <summary>
        /// The ConfigFile given to Init, read by Pages, PageShown, the page draws and Conflicts; it
        /// is null before Init.
        /// </summary>
        private static ConfigFile s_cfg;

        /// <summary>
        /// Changed only through SetOpen; Update and OnGUI return at once while it is false.
        /// </summary>
        public static bool Visible;
        /// <summary>True when the window was drawn inside the inventory host.</summary>
        public static bool Hosted;
        /// <summary>The frame the window last painted.</summary>
        public static int DrawnFrame = -1;
        /// <summary>The frame the Character page last painted.</summary>
        public static int CharacterDrawnFrame = -1;
        /// <summary>Tabs the window actually drew this frame.</summary>
        public static readonly List<FefSettingsCatalog.Page> DrawnPages = new List<FefSettingsCatalog.Page>();
        /// <summary>Keys of the rows drawn this frame.</summary>
        public static readonly List<string> DrawnRows = new List<string>();
        /// <summary>The heading's text on the last frame it was drawn.</summary>
        public static string DrawnTitle;
        /// <summary>
        /// The tab drawn while the search is empty; SetOpen moves it back to Interface if its tab
        /// would not be shown.
        /// </summary>
        public static FefSettingsCatalog.Page Current = FefSettingsCatalog.Page.Interface;
        /// <summary>
        /// A search that is not blank once trimmed replaces the current page with matching rows
        /// from every shown page.
        /// </summary>
        public static string Search = "";
        /// <summary>
        /// Set through Say and drawn under the hint line for 8 seconds of unscaled time after
        /// s_statusAt.
        /// </summary>
        public static string Status = "";
        private static float s_statusAt;
        /// <summary>Last page bottom logged, so the measurement is logged only when it changes.</summary>
        private static float s_lastLoggedBottom = -999f;
        /// <summary>
        /// Written on Repaint by DrawPresetsImpl, which happens only when the viewer is an admin.
        /// </summary>
        public static int PresetsDrawnFrame = -1;

        /// <summary>
        /// The window rect in the FefImgui.W by FefImgui.H space; while hosted it is overwritten
        /// with the host's rect on every call.
        /// </summary>
        private Rect m_rect;
        /// <summary>
        /// The free rect saved on the first hosted call and put back when the host goes away, so
        /// the free window reopens where it was.
        /// </summary>
        private Rect m_freeRect;
        private bool m_wasHosted;
        private Vector2 m_scroll, m_sideScroll;

        /// <summary>
        /// The widest the body column may get when hosted; flexible space on both sides centres it
        /// in the host.
        /// </summary>
        private const float HostedMaxW = 1240f;
        /// <summary>The tab list's, page's and footer's rects, set on Repaint.</summary>
        public static Rect SideRect;
        /// <summary>
        /// Because these rects are measured on Repaint, the layout and input passes of a frame use
        /// the values from the previous Repaint.
        /// </summary>
        public static Rect PageRect;
        public static Rect FootRect;
        /// <summary>The window's height minus the panel's bottom padding.</summary>
        public static float InnerBottom;
        /// <summary>The height of one tab button in the tab list.</summary>
        public static float SideBtnH;
        /// <summary>The tab list's content bottom plus the inset's vertical padding.</summary>
        public static float SideContentBottom;
        /// <summary>Tab buttons with tighter padding, used when the tabs would not fit at full height.</summary>
        private static GUIStyle s_btnTight, s_selTight, s_btnBase;
        /// <summary>The hint line's style, clipping instead of wrapping.</summary>
        private static GUIStyle s_hintClip, s_hintBase;
        /// <summary>Rows drawn by the last embedded page; they are taken back out of DrawnRows.</summary>
        public static int EmbedRowsDrawn;
        /// <summary>
        /// DrawnRows.Count when EmbedBegin ran, marking where the embedded page's rows begin.
        /// </summary>
        private static int s_embedFrom;

        /// <summary>The preset awaiting confirmation ("Apply ... ? N rules change").</summary>
        public static FefHouseRules.Preset AskingPreset;

        // keybind capture state
        private static ConfigEntry<KeyboardShortcut> s_capture;
        /// <summary>
        /// Start time of the capture, used by UpdateCapture to skip presses for 0.15 s.
        /// </summary>
        private static float s_captureAt;
        /// <summary>
        /// The first modifier pressed during a capture with no other key; releasing it commits it
        /// as the main key.
        /// </summary>
        private static KeyCode s_soloMod;

        // text fields being edited, by entry key
        private static readonly Dictionary<string, string> s_text = new Dictionary<string, string>();

        /// <summary>
        /// Must run before the other static entry points; AddComponent triggers Awake, which
        /// records the instance, and a second call would make s_inst point at the newer object.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            s_cfg = cfg;

            GameObject go = new GameObject("FEF_Settings");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FefSettingsWindow>();
        }

        /// <summary>
        /// Null until Init has run.
        /// </summary>
        public static ConfigFile Config { get { return s_cfg; } }

        private void Awake() { s_inst = this; }

        // ---- open / close ------------------------------------------------

        public static void Toggle()
        {
            // Flips the open state through SetOpen, so its recentring and input blocking apply.
            if (s_inst != null) s_inst.SetOpen(!Visible);
        }

        public static void Open()
        {
            // Does nothing when already open, so the window keeps its current rect.
            if (s_inst != null && !Visible) s_inst.SetOpen(true);
        }

        public static void Close()
        {
            if (s_inst != null && Visible) s_inst.SetOpen(false);
        }

        /// <summary>K. With the ribbon up this goes through it; otherwise it toggles
        /// the standalone window.</summary>
        public static void KeyToggle()
        {
            // Without the ribbon, or with no local player, K toggles the standalone window;
            // otherwise it closes the settings view if the ribbon shows it, or asks the ribbon to
            // show it.
            if (!FefRibbon.On || Player.m_localPlayer == null) { Toggle(); return; }
            if (FefRibbon.Active == "settings") Close(); else FefRibbon.Go("settings");
        }

        /// <summary>Presses the window's close button, as a self test would.</summary>
        public static void SelfTestClickX() { if (s_inst != null) s_inst.m_close = true; }

        /// <summary>
        /// The early return means input is blocked or released only on a real change of state.
        /// </summary>
        private void SetOpen(bool on)
        {
            if (on == Visible) return;
            Visible = on;
            // Closing drops the hosted flag and abandons any unfinished keybind capture.
            if (!on) { Hosted = false; s_capture = null; }
            // A failure to block or release game input is swallowed so the window still opens or
            // closes.
            try { GUIManager.BlockInput(on); } catch { }
            if (on)
            {
                // The window is recentred on each open; on a 1920 by 1080 space it is 1100 by 800
                // at (410, 140), and on 1000 by 700 it is 960 by 640 at (20, 30).
                float w = Mathf.Min(1100f, FefImgui.W - 40f);
                float h = Mathf.Min(800f, FefImgui.H - 60f);
                m_rect = new Rect((FefImgui.W - w) / 2f, (FefImgui.H - h) / 2f, w, h);
                // A tab left over from a session as admin must not reopen on a page there is no tab for.
                if (!PageShown(Current)) Current = FefSettingsCatalog.Page.Interface;
            }
            // Clears keyboard focus so no text field keeps it across opening or closing.
            GUIUtility.keyboardControl = 0;
        }

        // ---- update / ui -------------------------------------------------

        private void Update()
        {
            if (!Visible) return;
            // With no local player the window closes itself.
            if (Player.m_localPlayer == null) { SetOpen(false); return; }

            // While capturing, UpdateCapture owns Escape, so the Escape check below is skipped and
            // Escape cancels the capture instead of closing the window.
            if (s_capture != null) { UpdateCapture(); return; }

            if (FefEscGuard.Pressed()) SetOpen(false);
        }

        private void OnGUI()
        {
            if (!Visible) return;
            FefImgui.Ensure();
            FefImguiSkin.Use();
            FefSettingsWidgets.Styles();
            // Begin returns the previous GUI matrix, which End restores after the window is drawn.
            Matrix4x4 prev = FefImgui.Begin();

            // HostRect reports whether the inventory host is present and, if so, the rect the
            // window must fill at the current scale.
            bool hosted = FefInventoryUi.HostRect(FefImgui.Scale, out Rect hostRect);
            if (hosted)
            {
                // Only the first hosted call saves the free rect, so later hosted calls cannot
                // overwrite it with the host's rect.
                if (!m_wasHosted) { m_freeRect = m_rect; m_wasHosted = true; }
                m_rect = hostRect;
            }
            else if (m_wasHosted)
            {
                m_rect = m_freeRect;
                m_wasHosted = false;
            }
            // Hosted and DrawnFrame are updated only on Repaint, so they describe frames that
            // actually painted.
            if (Event.current.type == EventType.Repaint)
            {
                Hosted = hosted;
                DrawnFrame = Time.frameCount;
            }
            // GUI.Window calls Draw for the window's contents and returns the rect, moved if the
            // user dragged it.
            m_rect = GUI.Window(1178948436, m_rect, Draw, "", FefImgui.Panel);

            // A hosted window ignores any drag and stays on the host's rect.
            if (hosted) m_rect = hostRect;
            else
            {
                // Max(0, ...) keeps the clamp range valid when the window is wider than the
                // screen; a width of 1100 on a width of 1000 pins x to 0.
                m_rect.x = Mathf.Clamp(m_rect.x, 0, Mathf.Max(0, FefImgui.W - m_rect.width));
                m_rect.y = Mathf.Clamp(m_rect.y, 0, Mathf.Max(0, FefImgui.H - m_rect.height));
            }

            FefImgui.End(prev);
            // The close request set in Draw or by SelfTestClickX is acted on after the window is
            // drawn and the matrix restored.
            if (m_close)
            {
                m_close = false;
                // Hosted, the ribbon closes it.
                if (m_wasHosted) FefRibbon.CloseExcept(null); else SetOpen(false);
            }
        }

        private bool m_close;

        /// <summary>
        /// The finally makes FefPadGui.End run even if drawing the body throws.
        /// </summary>
        private void Draw(int id)
        {
            FefPadGui.Begin("settings");
            try
            {
                // Hosted, the body sits between two flexible spaces with a capped width; free, the
                // top 40 points act as a drag handle.
                if (m_wasHosted)
                {
                    GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
                    GUILayout.FlexibleSpace();
                    GUILayout.BeginVertical(GUILayout.MaxWidth(HostedMaxW), GUILayout.ExpandHeight(true));
                }
                DrawBody();
                if (m_wasHosted)
                {
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                else GUI.DragWindow(new Rect(0, 0, 10000, 40));
            }
            finally { FefPadGui.End(); }
        }

        /// <summary>Tabs that can show. Server is the host's or a server admin's
        /// alone; Other shows only when it has entries.</summary>
        public static List<FefSettingsCatalog.Page> Pages()
        {
            // Tabs come in the Page enum's order, filtered by PageShown.
            List<FefSettingsCatalog.Page> pages = new List<FefSettingsCatalog.Page>();
            foreach (FefSettingsCatalog.Page p in Enum.GetValues(typeof(FefSettingsCatalog.Page)))
                if (PageShown(p)) pages.Add(p);
            return pages;
        }

        /// <summary>
        /// Server shows only to admins, Other only while it has entries, and every other page
        /// always.
        /// </summary>
        public static bool PageShown(FefSettingsCatalog.Page p)
        {
            if (p == FefSettingsCatalog.Page.Server) return IsAdmin();
            return p != FefSettingsCatalog.Page.Other || FefSettingsCatalog.Entries(s_cfg, p).Count > 0;
        }

        /// <summary>
        /// Any exception from the admin check counts as not an admin.
        /// </summary>
        private static bool IsAdmin() { try { return FefAdmin.IsAdmin(); } catch { return false; } }

        /// <summary>
        /// IMGUI calls this several times a frame, for layout, input and repaint; the bookkeeping
        /// lists are cleared and filled only on Repaint, so each counts one pass.
        /// </summary>
        private void DrawBody()
        {
            bool rows = Event.current.type == EventType.Repaint;
            // DrawRow fills m_hoverNext during the Repaint pass, and it is copied into m_hover
            // after the rows, so the hint always shows what the last Repaint found.
            if (rows) { DrawnRows.Clear(); DrawnPages.Clear(); m_hoverNext = ""; }
            DrawnTitle = FefLoc.L("Settings");

            DrawnTitle = FefLoc.L("Settings");
            // A true result from FrameBegin requests a close, handled after the window in OnGUI.
            if (FefImgui.FrameBegin("Settings", "Every setting in one place. Hover a row to see what it does.", m_rect))
                m_close = true;
            GUILayout.BeginHorizontal();
            string s = FefImgui.SearchField(Search, 420f, "Search the settings...");
            // A new search scrolls the page back to the top.
            if (s != Search) { Search = s; m_scroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            // Dark backing behind the tab list and the page.
            if (rows && PageRect.height > 10f)
            {
                // The backing uses the rects from the previous Repaint and is skipped until the
                // page has been measured taller than 10 points, so the first painted frame has
                // none.
                Color pprev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(SideRect, Texture2D.whiteTexture);
                GUI.DrawTexture(PageRect, Texture2D.whiteTexture);
                GUI.color = pprev;
            }

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            // ----- tab list -----
            m_sideScroll = GUILayout.BeginScrollView(m_sideScroll, FefImgui.Inset, GUILayout.Width(300f), GUILayout.ExpandHeight(true));
            // Recomputed on every pass, so a change in admin state or in Other's entries changes
            // the tabs at once.
            List<FefSettingsCatalog.Page> sidePages = Pages();
            // The tight styles are rebuilt whenever FefSettingsWidgets.Btn is a different style
            // object, so they follow a restyled button.
            if (s_btnTight == null || s_btnBase != FefSettingsWidgets.Btn)
            {
                s_btnBase = FefSettingsWidgets.Btn;
                s_btnTight = new GUIStyle(FefSettingsWidgets.Btn) { padding = new RectOffset(8, 8, 1, 1) };
                s_selTight = new GUIStyle(FefSettingsWidgets.Sel) { padding = new RectOffset(8, 8, 1, 1) };
            }
            // Tab buttons shrink from 34 down to 24 points so every tab fits the list.
            float sideH = 34f;
            // Example: a 600-point list with 16 points of inset padding, 8 of inset margin and a
            // 4-point button margin gives 34 at 10 tabs ((600-16-16-8)/10-4 = 52, clamped) and 24
            // at 20 tabs; before the first measurement the height is 34.
            if (SideRect.height > 50f && sidePages.Count > 0)
            {
                float mar = Mathf.Max(FefSettingsWidgets.Btn.margin.top, FefSettingsWidgets.Btn.margin.bottom);
                sideH = Mathf.Clamp((SideRect.height - FefImgui.Inset.padding.vertical - 16f
                    - FefImgui.Inset.margin.vertical) / sidePages.Count - mar, 24f, 34f);
            }
            // Below 31 points the tight styles with 1-point vertical padding are used so the label
            // still fits.
            bool tight = sideH < 31f;
            SideBtnH = sideH;
            foreach (FefSettingsCatalog.Page p in sidePages)
            {
                if (rows) DrawnPages.Add(p);
                // No tab is highlighted while a search is shown.
                bool sel = Search.Length == 0 && p == Current;
                // The non-short-circuit | makes FefPadGui.Layout() run for every button, whether
                // or not the mouse clicked it.
                if (GUILayout.Button(FefLoc.L(FefSettingsCatalog.Name(p)), sel ? (tight ? s_selTight : FefSettingsWidgets.Sel)
                    : (tight ? s_btnTight : FefSettingsWidgets.Btn), GUILayout.Height(sideH) ) | FefPadGui.Layout())
                {
                    // Picking a tab clears the search, scrolls to the top and drops keyboard
                    // focus.
                    Current = p;
                    Search = "";
                    m_scroll = Vector2.zero;
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.Space(16f);
            // GetLastRect here is the 16-point spacer, so this is the bottom of the last tab plus
            // the inset's padding.
            if (rows) SideContentBottom = GUILayoutUtility.GetLastRect().yMax + FefImgui.Inset.padding.vertical;
            GUILayout.EndScrollView();
            // After EndScrollView the last rect is the whole tab list's scroll view.
            if (rows) SideRect = GUILayoutUtility.GetLastRect();
            GUILayout.Space(8f);

            // ----- rows -----
            m_scroll = GUILayout.BeginScrollView(m_scroll, FefImgui.Inset, GUILayout.ExpandHeight(true));
            // An exception while drawing a page is shown as a label instead of ending the window's
            // drawing.
            try
            {
                // A search of only spaces counts as empty and shows the current page.
                if (Search.Trim().Length > 0) DrawSearch(Search.Trim());
                else DrawPage(Current);
            }
            catch (Exception e)
            {
                GUILayout.Label(FefLoc.L("Error: " + e.Message), FefSettingsWidgets.Small);
            }
            GUILayout.Space(16f);
            GUILayout.EndScrollView();
            // The page's scroll view rect, used for the backing and logged below.
            if (rows) PageRect = GUILayoutUtility.GetLastRect();

            GUILayout.EndHorizontal();

            if (rows) m_hover = m_hoverNext;

            // The hint line keeps a fixed height and clips instead of wrapping.
            if (s_hintClip == null || s_hintBase != FefSettingsWidgets.Hint)
            {
                // Rebuilt whenever FefSettingsWidgets.Hint is a different style object.
                s_hintBase = FefSettingsWidgets.Hint;
                s_hintClip = new GUIStyle(s_hintBase) { clipping = TextClipping.Clip };
            }
            // A single space keeps the 44-point line in the layout when nothing is hovered.
            GUILayout.Label(m_hover.Length > 0 ? FefLoc.L(m_hover) : " ", s_hintClip, GUILayout.Height(44f));
            if (rows)
            {
                FootRect = GUILayoutUtility.GetLastRect();
                InnerBottom = m_rect.height - FefImgui.Panel.padding.bottom;
                // The measurement is logged only when the page's bottom moves by more than half a
                // point.
                if (Mathf.Abs(PageRect.yMax - s_lastLoggedBottom) > 0.5f)
                {
                    s_lastLoggedBottom = PageRect.yMax;
                    Jotunn.Logger.LogInfo("[settings-measure] window " + m_rect + " innerBottom " + InnerBottom
                        + " side " + SideRect + " page " + PageRect + " foot " + FootRect + " hosted " + m_wasHosted);
                }
            }
            // Unscaled time keeps the 8-second timeout running even while the game's time scale is
            // zero.
            if (Status.Length > 0 && Time.unscaledTime - s_statusAt < 8f)
                GUILayout.Label(FefLoc.L(Status), FefSettingsWidgets.Small);
        }

        /// <summary>
        /// Character and Hotkeys draw their own block and then fall through to the catalog's rows;
        /// House Rules and Server return because they draw their own entries.
        /// </summary>
        private void DrawPage(FefSettingsCatalog.Page p)
        {
            switch (p)
            {
                case FefSettingsCatalog.Page.Character: DrawCharacter(); break;
                case FefSettingsCatalog.Page.HouseRules: DrawHouseRules(); return;
                case FefSettingsCatalog.Page.Server: DrawServer(); return;
                case FefSettingsCatalog.Page.Hotkeys:
                    GUILayout.Label(FefLoc.L("Click a key, then press the new one (with Shift, Ctrl or Alt held if you like). Escape cancels, Backspace or Delete clears it."),
                        FefSettingsWidgets.Small);
                    break;
            }
            foreach (ConfigEntryBase e in FefSettingsCatalog.Entries(s_cfg, p))
                DrawRow(e);
        }

        /// <summary>Every page at once, rows grouped under their page's name.</summary>
        private void DrawSearch(string q)
        {
            // Pages with no matching row get no heading; the count decides whether the no-match
            // line is shown.
            int shown = 0;
            foreach (FefSettingsCatalog.Page p in Pages())
            {
                var hits = FefSettingsCatalog.Entries(s_cfg, p).Where(e => Matches(e, q)).ToList();
                if (hits.Count == 0) continue;
                GUILayout.Label(FefLoc.L(FefSettingsCatalog.Name(p)), FefSettingsWidgets.H);
                foreach (ConfigEntryBase e in hits) { DrawRow(e); shown++; }
            }
            if (shown == 0)
                GUILayout.Label(FefLoc.L("No setting matches \"" + q + "\"."), FefSettingsWidgets.Small);
        }

        /// <summary>The matching DrawSearch asks of each row: label, key or description.</summary>
        public static bool Matches(ConfigEntryBase e, string q)
        {
            // A case-insensitive substring match against the label, the raw config key or the
            // description; any one is enough.
            return FefSettingsCatalog.Label(e).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Definition.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || FefSettingsCatalog.Description(e).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The frame is recorded before the null check, so the page counts as drawn even when there
        /// is no local player.
        /// </summary>
        private void DrawCharacter()
        {
            Player p = Player.m_localPlayer;
            if (Event.current.type == EventType.Repaint) CharacterDrawnFrame = Time.frameCount;
            if (p == null) return;

            GUILayout.Label(FefLoc.L("This character"), FefSettingsWidgets.H);
            bool beginner = FairyBeginnerMode.On(p);
            GUILayout.Label(FefLoc.L("Beginner mode: " + (beginner ? "ON" : "off") + ". You know up to " + FairyBeginnerMode.Allowance(p).ToString()
                + " spells at your level while it's on (lowest-level spells first)."), FefSettingsWidgets.Body);
            if (FefSpellPrep.Active(p))
                GUILayout.Label(FefLoc.L("Your class picks its spells on the Spells section, so beginner mode doesn't hide any of them."), FefSettingsWidgets.Small);
            if (GUILayout.Button(FefLoc.L(beginner ? "Turn beginner mode off" : "Turn beginner mode on"), FefSettingsWidgets.Btn, GUILayout.Width(280), GUILayout.Height(32)) | FefPadGui.Layout())
                FairyBeginnerMode.Set(p, !beginner);

            DrawSpellMode(p);

            GUILayout.Space(10f);
            GUILayout.Label(FefLoc.L("Stats"), FefSettingsWidgets.H);
            // The flight time is divided by 60 and floored, so 150 shows as 2 min.
            GUILayout.Label(FefLoc.L(
                "Creatures defeated: " + CD.GetInt(p, "fef_kills") +
                "\nSpells cast: " + CD.GetInt(p, "fef_casts") +
                "\nTime flying: " + Mathf.FloorToInt(CD.GetFloat(p, "fef_flytime") / 60f) + " min" +
                "\nNatural 20s: " + CD.GetInt(p, "fef_nat20") +
                "\nBounties completed: " + CD.GetInt(p, "fef_bounties_done")), FefSettingsWidgets.Body);

            GUILayout.Space(10f);
            // The rows under this heading are the Character page's catalog entries, drawn by
            // DrawPage after this returns.
            GUILayout.Label(FefLoc.L("For every new character"), FefSettingsWidgets.H);
        }

        /// <summary>The character's spell system: Eitr Casting or spell slots. A server
        /// that forces one only says which; otherwise the switch lands on the next long rest.</summary>
        private static void DrawSpellMode(Player p)
        {
            GUILayout.Space(10f);
            string forced = FefEitrCasting.Forced;
            bool eitr = FefEitrCasting.Picked(p);
            // When the server forces a mode only a label is shown, with no button to switch.
            if (forced != null)
            {
                GUILayout.Label(FefLoc.L("Spells: " + (forced == "Eitr" ? "Eitr Casting" : "spell slots")
                    + " for everyone on this server (House Rules > SpellSystem)."), FefSettingsWidgets.Body);
                return;
            }
            // A pending value of "eitr" means Eitr Casting at the next long rest; any other
            // non-null value means spell slots.
            string pending = FefEitrCasting.Pending(p);
            GUILayout.Label(FefLoc.L("Spells: " + (eitr
                    ? "Eitr Casting - an Eitr pool, 10-45 Eitr per spell level, Alt + cast (D-pad Up in the spell wheel) to cast higher."
                    : "spell slots (the 2014 tables).")
                + (pending != null ? " Switching to " + (pending == "eitr" ? "Eitr Casting" : "spell slots") + " on your next long rest." : "")),
                FefSettingsWidgets.Body);
            if (GUILayout.Button(FefLoc.L(SpellModeButton(p)), FefSettingsWidgets.Btn, GUILayout.Width(360f), GUILayout.Height(32f)) | FefPadGui.Layout())
                ClickSpellMode(p);
        }

        /// <summary>
        /// The next mode is the pending one if there is one, else the current one; if it differs
        /// the button offers to keep the current mode, so picked Eitr with slots pending reads
        /// "Keep Eitr Casting".
        /// </summary>
        internal static string SpellModeButton(Player p)
        {
            bool eitr = FefEitrCasting.Picked(p);
            string pending = FefEitrCasting.Pending(p);
            bool next = pending != null ? pending == "eitr" : eitr;
            if (next != eitr) return "Keep " + (eitr ? "Eitr Casting" : "spell slots");
            return eitr ? "Switch to spell slots (next long rest)" : "Switch to Eitr Casting (next long rest)";
        }

        /// <summary>
        /// Sets the opposite of the next mode; with Eitr picked and slots pending this sets Eitr
        /// again, matching the "Keep" label, and with nothing pending it queues the other mode.
        /// </summary>
        internal static void ClickSpellMode(Player p)
        {
            string pending = FefEitrCasting.Pending(p);
            bool next = pending != null ? pending == "eitr" : FefEitrCasting.Picked(p);
            FefEitrCasting.SetNext(p, !next);
        }

        /// <summary>The house rules page: presets, then the rules by group with their
        /// text, then any other house-rule settings.</summary>
        private void DrawHouseRules()
        {
            GUILayout.Label(FefLoc.L(IsAdmin()
                ? "The table's rules on this server. RAW is what the 2014 books say; House is what Fifth Edition Fantasy does. Changes reach everyone."
                : "The table's rules on this server (the host or a server admin sets them). RAW is what the 2014 books say; House is what Fifth Edition Fantasy does."), FefSettingsWidgets.Small);
            DrawPresets();

            // Groups come in enum order; groups with no rules and rules with no config entry are
            // skipped, and each rule's row is followed by its text.
            foreach (FefHouseRules.Group g in Enum.GetValues(typeof(FefHouseRules.Group)))
            {
                var rules = FefHouseRules.All.Where(r => r.G == g).ToList();
                if (rules.Count == 0) continue;
                GUILayout.Label(FefLoc.L(FefHouseRules.GroupNames[(int)g]), FefSettingsWidgets.H);
                foreach (FefHouseRules.Rule rule in rules)
                {
                    ConfigEntryBase entry = FefHouseRules.Entry(rule);
                    if (entry == null) continue;
                    DrawRow(entry);
                    GUILayout.Label(FefLoc.L(FefHouseRules.Text(rule)), FefSettingsWidgets.Small);
                }
            }

            // Entries on the House Rules page that belong to no rule are gathered under a "More"
            // heading.
            var more = FefSettingsCatalog.Entries(s_cfg, FefSettingsCatalog.Page.HouseRules).Where(e => FefHouseRules.Of(e) == null).ToList();
            if (more.Count > 0)
            {
                GUILayout.Label(FefLoc.L("More"), FefSettingsWidgets.H);
                foreach (ConfigEntryBase e in more) DrawRow(e);
            }
        }

        /// <summary>Presets, an admin's tool: picking one lists what it would change
        /// and asks before applying.</summary>
        private void DrawPresetsImpl()
        {
            // Non-admins see no presets, and any question still open is dropped.
            if (!IsAdmin()) { AskingPreset = null; return; }
            if (Event.current.type == EventType.Repaint) PresetsDrawnFrame = Time.frameCount;
            GUILayout.Label(FefLoc.L("Presets"), FefSettingsWidgets.H);
            GUILayout.BeginHorizontal();
            foreach (FefHouseRules.Preset p in FefHouseRules.Presets)
                if (GUILayout.Button(FefLoc.L(p.Name), AskingPreset == p ? FefSettingsWidgets.Sel : FefSettingsWidgets.Btn, GUILayout.Width(220f), GUILayout.Height(32f)) | FefPadGui.Layout())
                    AskPreset(p);
            GUILayout.EndHorizontal();

            if (AskingPreset == null) { GUILayout.Space(6f); return; }

            var pr = AskingPreset;
            // The list of changes is recomputed on every pass, so it follows rule edits made while
            // the question is open.
            var changes = FefHouseRules.Changes(pr);
            GUILayout.Label(FefLoc.L(pr.Blurb), FefSettingsWidgets.Small);
            // When nothing would change, only an OK button is offered, which closes the question.
            if (changes.Count == 0)
            {
                GUILayout.Label(FefLoc.L("No changes: every rule is already at " + pr.Name + "."), FefSettingsWidgets.Body);
                if (GUILayout.Button(FefLoc.L("OK"), FefSettingsWidgets.Btn, GUILayout.Width(120f), GUILayout.Height(30f)) | FefPadGui.Layout()) CancelPreset();
                GUILayout.Space(6f);
                return;
            }
            // Example: one change reads "1 rule changes:", three read "3 rules change:".
            GUILayout.Label(FefLoc.L("Apply " + pr.Name + "? " + changes.Count + (changes.Count == 1 ? " rule changes:" : " rules change:")), FefSettingsWidgets.Body);
            foreach (var c in changes)
                GUILayout.Label(FefLoc.L("  " + FefHouseRules.Label(c.Rule) + ": " + c.From + " -> " + c.To), FefSettingsWidgets.Small);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L("Apply"), FefSettingsWidgets.Btn, GUILayout.Width(140f), GUILayout.Height(30f)) | FefPadGui.Layout()) ConfirmPreset();
            if (GUILayout.Button(FefLoc.L("Cancel"), FefSettingsWidgets.Btn, GUILayout.Width(140f), GUILayout.Height(30f)) | FefPadGui.Layout()) CancelPreset();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        private void DrawPresets() { DrawPresetsImpl(); }

        /// <summary>
        /// A heading is written whenever the section differs from the previous row's, so a section
        /// whose entries are not consecutive gets its heading twice.
        /// </summary>
        private void DrawServer()
        {
            GUILayout.Label(FefLoc.L("Server settings: the same for everyone on this server. Your changes are sent to the server and reach every player."), FefSettingsWidgets.Small);
            string section = null;
            foreach (ConfigEntryBase e in FefSettingsCatalog.Entries(s_cfg, FefSettingsCatalog.Page.Server))
            {
                if (e.Definition.Section != section)
                {
                    section = e.Definition.Section;
                    // When Short leaves the name unchanged it is shown whole; otherwise the text
                    // after the first space is shown, so "Alpha Beta" shows as "Beta", and a name
                    // with no space is shown whole.
                    GUILayout.Label(FefLoc.L(FefCfg.Short(section) == section ? section : section.Substring(section.IndexOf(' ') + 1)), FefSettingsWidgets.H);
                }
                DrawRow(e);
            }
        }

        // ---- actions (the UI does these; the dev drive calls the same ones) ----

        private static void Say(string msg) { Status = msg ?? ""; s_statusAt = Time.unscaledTime; }

        // ---- embedding: the same pages drawn inside another window ----------

        /// <summary>Label column width, narrowed for embedded pages.</summary>
        private static float LabelW = 330f;

        /// <summary>
        /// The label column becomes 42% of the width within 170 to 330 points: 500 gives 210, 300
        /// gives 170 and 1000 gives 330.
        /// </summary>
        private static void EmbedBegin(float width)
        {
            FefImgui.Ensure();
            FefSettingsWidgets.Styles();
            LabelW = Mathf.Clamp(width * 0.42f, 170f, 330f);
            s_embedFrom = DrawnRows.Count;
        }

        /// <summary>
        /// Restores the full label width for the window's own rows.
        /// </summary>
        private static void EmbedEnd()
        {
            LabelW = 330f;
            if (Event.current.type == EventType.Repaint)
            {
                // The embedded rows are counted, then taken back out of DrawnRows.
                int n = DrawnRows.Count - s_embedFrom;
                EmbedRowsDrawn = n;
                // The bounds check skips the removal when DrawnRows has shrunk below the mark, for
                // example after DrawBody cleared it in between.
                if (s_embedFrom >= 0 && s_embedFrom <= DrawnRows.Count)
                    DrawnRows.RemoveRange(s_embedFrom, DrawnRows.Count - s_embedFrom);
            }
        }

        /// <summary>
        /// Embedded drawing uses the window instance's methods and hover state, so it needs Init to
        /// have run.
        /// </summary>
        public static void DrawHouseRulesEmbedded(float width)
        {
            if (s_inst == null) { GUILayout.Label(FefLoc.L("The Settings window is not ready yet."), FefImgui.Small); return; }
            EmbedBegin(width);
            try { s_inst.DrawHouseRules(); } finally { EmbedEnd(); }
        }

        public static void DrawServerEmbedded(float width)
        {
            if (s_inst == null) { GUILayout.Label(FefLoc.L("The Settings window is not ready yet."), FefImgui.Small); return; }
            EmbedBegin(width);
            try { s_inst.DrawServer(); } finally { EmbedEnd(); }
        }

        /// <summary>Opens the window on the given page.</summary>
        public static void OpenOn(FefSettingsCatalog.Page p) { Open(); Current = p; }

        /// <summary>Puts a preset up for confirmation.</summary>
        public static void AskPreset(FefHouseRules.Preset p) { AskingPreset = p; }
        /// <summary>
        /// Clears the open question without applying anything.
        /// </summary>
        public static void CancelPreset() { AskingPreset = null; }

        /// <summary>Confirms the open question; returns the host's answer.</summary>
        public static string ConfirmPreset()
        {
            // The question is cleared before applying, so it closes even when the apply fails.
            var p = AskingPreset; AskingPreset = null;
            if (p == null) return null;
            string err = FefHouseRules.ApplyPreset(p);
            // A null answer means success; otherwise the answer, without its "fef:" prefix, goes
            // to the status line.
            Say(err != null ? err.Replace("fef:", "").Trim() : p.Name + " applied.");
            return err;
        }

        /// <summary>
        /// "Section.Key" names a row in DrawnRows and keys its text buffer in s_text.
        /// </summary>
        private static string KeyOf(ConfigEntryBase e) { return e.Definition.Section + "." + e.Definition.Key; }

        /// <summary>
        /// An admin-only entry is editable only for admins; others see its value as plain text.
        /// </summary>
        public static bool Editable(ConfigEntryBase e) { return !FefAdmin.IsAdminOnly(e) || IsAdmin(); }

        public static bool IsDefault(ConfigEntryBase e)
        {
            // If comparing the values throws, the entry counts as default and no Reset button is
            // shown.
            try { return FefHouseRules.Same(e, e.GetSerializedValue(), FefAdmin.DefaultRaw(e)); }
            catch { return true; }
        }

        /// <summary>
        /// A row is the label column, the value column, and either a Reset button or an 84-point
        /// spacer, so the columns line up whether or not Reset shows.
        /// </summary>
        private void DrawRow(ConfigEntryBase e)
        {
            if (e == null) return;
            bool editable = Editable(e);
            // Rows are recorded only on Repaint so each frame lists every row once.
            if (Event.current.type == EventType.Repaint) DrawnRows.Add(KeyOf(e));
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(FefSettingsCatalog.Label(e) + (FefSettingsCatalog.NeedsRestart(e) ? "  (restart)" : "")),
                editable ? FefSettingsWidgets.Body : FefSettingsWidgets.Dim,
                GUILayout.Width(LabelW), GUILayout.MinHeight(32f));
            GUILayout.BeginVertical();
            if (!editable)
                GUILayout.Label(FefLoc.L(Shown(e)), FefSettingsWidgets.Value, GUILayout.MinHeight(32f));
            else
                Widget(e);
            GUILayout.EndVertical();
            if (editable && !IsDefault(e))
            {
                if (GUILayout.Button(FefLoc.L("Reset"), FefSettingsWidgets.Btn, GUILayout.Width(80), GUILayout.Height(30)) | FefPadGui.Layout())
                    Reset(e);
            }
            else GUILayout.Space(84f);
            GUILayout.EndHorizontal();

            // After EndHorizontal the last rect is the whole row, so hovering anywhere on it picks
            // its hint.
            if (Event.current.type == EventType.Repaint)
            {
                // The hint names the console key and the default under the description.
                if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                    m_hoverNext = FefSettingsCatalog.Label(e) + ": " + FefSettingsCatalog.Description(e)
                        + "   (" + FefAdmin.ConsoleKey(e) + ", default " + FefAdmin.DefaultRaw(e) + ")";
            }
        }

        // --------------------------------------------------------------------

        /// <summary>Text shown for a setting's value: On/Off, the key's name, or the number.</summary>
        public static string Shown(ConfigEntryBase e)
        {
            // Booleans read On or Off, an unbound shortcut reads "-", and anything else falls back
            // to the serialized value.
            if (e.BoxedValue is bool b) return b ? "On" : "Off";
            if (e.BoxedValue is KeyboardShortcut k) return k.MainKey == KeyCode.None ? "-" : FairyKeybinds.Describe((ConfigEntry<KeyboardShortcut>)e);
            // Up to three decimals in invariant culture: 0.5 shows as "0.5" and 1.23456 as
            // "1.235".
            if (e.BoxedValue is float f)
                return f.ToString("0.###", CultureInfo.InvariantCulture);
            return e.GetSerializedValue();
        }

        /// <summary>
        /// The widget is chosen in order: toggle, key capture, option list, number, then free text.
        /// </summary>
        private void Widget(ConfigEntryBase e)
        {
            Type t = e.SettingType;

            if (t == typeof(bool))
            {
                bool cur = (bool)e.BoxedValue;
                bool n = FefSettingsWidgets.Toggle(cur);
                if (n != cur) SetBool(e, n);
                return;
            }
            if (t == typeof(KeyboardShortcut))
            {
                KeyWidget((ConfigEntry<KeyboardShortcut>)e);
                return;
            }
            var options = Options(e);
            if (options != null)
            {
                string curStr = e.GetSerializedValue();
                // Six options or fewer are drawn with Choice, more with Cycle.
                string n = options.Count <= 6
                    ? FefSettingsWidgets.Choice(curStr, options, null, null)
                    : FefSettingsWidgets.Cycle(curStr, options);
                if (n != curStr) Choose(e, n);
                return;
            }
            if (IsNumberType(t))
            {
                NumberWidget(e);
                return;
            }

            // Text being edited is kept in s_text under the row's key until it is set, reset or
            // matches the stored value again.
            string ek = KeyOf(e);
            string raw = e.GetSerializedValue();
            if (!s_text.TryGetValue(ek, out string buf)) buf = raw;
            bool shown = buf != raw;   // as before this event, so layout and input draw the same controls
            GUILayout.BeginHorizontal();
            buf = FefImgui.TextField(buf, 0f, null, 500);
            bool changed = buf != raw;
            // The Set button exists only if the buffer already differed before this event;
            // clicking it applies the text and drops the buffer.
            if (shown && (GUILayout.Button(FefLoc.L("Set"), FefSettingsWidgets.Btn, GUILayout.Width(60), GUILayout.Height(30)) | FefPadGui.Layout()))
            {
                Apply(e, buf);
                s_text.Remove(ek);
            }
            else if (changed) s_text[ek] = buf;
            else s_text.Remove(ek);
            GUILayout.EndHorizontal();
        }

        // ---- shared by the widget and the dev drive ------------------------

        /// <summary>The choices of an enum or an acceptable-values list, as their
        /// serialized strings; null when the setting has none.</summary>
        public static List<string> Options(ConfigEntryBase e)
        {
            // Enums offer their names; other types offer an AcceptableValueList's values or
            // nothing.
            if (e.SettingType.IsEnum) return Enum.GetNames(e.SettingType).ToList();
            AcceptableValueBase av = e.Description?.AcceptableValues;
            if (av == null) return null;
            Type t = av.GetType();
            // Walks up the base types to find AcceptableValueList<>, then reads its values by
            // reflection.
            while (t != null && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueList<>)))
                t = t.BaseType;
            if (t == null) return null;
            Array arr = t.GetProperty("AcceptableValues")?.GetValue(av, null) as Array;
            if (arr == null) return null;
            var res = new List<string>();
            // Converted with TomlTypeConverter so the options compare equal to GetSerializedValue.
            foreach (var o in arr) res.Add(TomlTypeConverter.ConvertToString(o, e.SettingType));
            return res;
        }

        public static bool IsNumberType(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long)
                || t == typeof(uint) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte)
                || t == typeof(sbyte) || t == typeof(ulong) || t == typeof(decimal);
        }

        /// <summary>
        /// True for any type other than float, double and decimal; callers use it only on number
        /// types.
        /// </summary>
        public static bool IsWholeType(Type t)
        {
            return t != typeof(float) && t != typeof(double) && t != typeof(decimal);
        }

        /// <summary>Reads the entry's range, reflecting over generics so settings
        /// of any numeric type work.</summary>
        public static bool Range(AcceptableValueBase av, out float min, out float max, out bool whole)
        {
            min = max = 0f; whole = false;
            // Float and int ranges are read directly; other numeric ranges go through reflection
            // below.
            if (av is AcceptableValueRange<float> rf) { min = rf.MinValue; max = rf.MaxValue; return true; }
            if (av is AcceptableValueRange<int> ri) { min = ri.MinValue; max = ri.MaxValue; whole = true; return true; }
            if (av == null) return false;

            Type t = av.GetType();
            while (t != null && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>)))
                t = t.BaseType;
            if (t == null) return false;

            // A range over a non-numeric type is not treated as a range.
            Type gt = t.GetGenericArguments()[0];
            if (!IsNumberType(gt)) return false;
            try
            {
                // A bound that cannot convert to float makes the whole range unknown.
                min = Convert.ToSingle(t.GetProperty("MinValue").GetValue(av, null), CultureInfo.InvariantCulture);
                max = Convert.ToSingle(t.GetProperty("MaxValue").GetValue(av, null), CultureInfo.InvariantCulture);
            }
            catch { return false; }
            whole = IsWholeType(gt);
            return true;
        }

        /// <summary>Stepper increment: a fraction of the range, or of the magnitude
        /// when the range is open.</summary>
        public static float StepFor(float cur, bool whole, bool hasRange, float min, float max)
        {
            // Ranged: a twentieth of the span, so whole 0 to 100 steps by 5 and float 0 to 1 by
            // 0.05; open: a tenth of the value, so whole 250 steps by 25 and float 0 by the 0.05
            // minimum.
            if (hasRange)
                return whole ? Mathf.Max(1f, Mathf.Round((max - min) / 20f))
                             : Mathf.Max(0.05f, (max - min) / 20f);
            return whole ? Mathf.Max(1f, Mathf.Round(Mathf.Abs(cur) / 10f))
                         : Mathf.Max(0.05f, Mathf.Abs(cur) / 10f);
        }

        /// <summary>
        /// A known range gets a slider; anything else gets a stepper whose step depends on the
        /// current value.
        /// </summary>
        private void NumberWidget(ConfigEntryBase e)
        {
            Type t = e.SettingType;
            bool hasRange = Range(e.Description != null ? e.Description.AcceptableValues : null, out float min, out float max, out bool whole);
            // Without a range, only the setting's own type decides whether values are whole.
            if (!hasRange) whole = IsWholeType(t);
            float cur = Convert.ToSingle(e.BoxedValue, CultureInfo.InvariantCulture);

            if (hasRange)
            {
                GUILayout.BeginHorizontal();
                float v = GUILayout.HorizontalSlider(cur, min, max, FefImgui.SliderTrack, FefImgui.SliderThumb,
                    GUILayout.ExpandWidth(true), GUILayout.MinHeight(30f));
                // Gamepad input moves the slider by 1 for whole values or a twentieth of the span
                // otherwise.
                v = FefPadGui.Adjust(v, min, max, whole ? 1f : (max - min) / 20f);
                GUILayout.Label(whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) :
                    v.ToString("0.##", CultureInfo.InvariantCulture), FefSettingsWidgets.Value, GUILayout.Width(70f), GUILayout.Height(30f));
                GUILayout.EndHorizontal();
                // A change is written only past half a unit for whole values or 1/400 of the span
                // otherwise; a 0 to 2 range needs a move over 0.005.
                if (Mathf.Abs(v - cur) > (whole ? 0.5f : (max - min) / 400f)) Slide(e, v);
            }
            else
            {
                // No range known: stepper instead of a slider.
                float step = StepFor(cur, whole, false, 0f, 0f);
                // The stepper is unbounded, so the value can go anywhere a float can hold.
                float v = FefImgui.Stepper(cur, step, whole ? "0" : "0.##", float.MinValue, float.MaxValue);
                // Whole values are rounded before writing; others keep up to three decimals.
                if (Mathf.Abs(v - cur) > 0.0001f)
                    Apply(e, whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                                   : v.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>One write path for everything this window changes. A "fef:"
        /// answer is shown in the status line.</summary>
        public static string Apply(ConfigEntryBase e, string raw)
        {
            // Returns SetConfig's answer as is; only answers starting "fef:" reach the status
            // line.
            string err = FefAdmin.SetConfig(e, raw);
            if (err != null && err.StartsWith("fef:")) Say(err.Substring(4).Trim());
            return err;
        }

        /// <summary>
        /// Booleans are written as "true" or "false".
        /// </summary>
        public static string SetBool(ConfigEntryBase e, bool v) { return Apply(e, v ? "true" : "false"); }
        public static string Choose(ConfigEntryBase e, string option) { return Apply(e, option); }
        public static string Slide(ConfigEntryBase e, float v)
        {
            // The range is read again, so calls from outside the widget round the same way.
            Range(e.Description != null ? e.Description.AcceptableValues : null, out float min, out float max, out bool whole);
            if (whole) return Apply(e, Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture));
            // Rounded to a step that suits the range's size.
            float step = max - min <= 2.5f ? 0.05f : max - min <= 25f ? 0.5f : 1f;
            // Example on a 0 to 10 range: the step is 0.5, and 3.27 becomes round(6.54) = 7 steps,
            // 3.5, before clamping.
            v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
            return Apply(e, v.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Dropping the text buffer first stops the field showing stale text after the reset.
        /// </summary>
        public static string Reset(ConfigEntryBase e)
        {
            s_text.Remove(KeyOf(e));
            return Apply(e, FefAdmin.DefaultRaw(e));
        }

        // ---- keybind capture -----------------------------------------------

        public static bool Capturing { get { return Visible && s_capture != null; } }

        /// <summary>The entry now being rebound, or null.</summary>
        public static ConfigEntry<KeyboardShortcut> CapturingEntry { get { return s_capture; } }

        /// <summary>Starts a rebinding: the next key pressed becomes the entry's value.</summary>
        public static void BeginCapture(ConfigEntry<KeyboardShortcut> e) { s_capture = e; s_captureAt = Time.unscaledTime; s_soloMod = KeyCode.None; }
        /// <summary>
        /// Ends the capture without writing anything.
        /// </summary>
        public static void CancelCapture() { s_capture = null; }

        /// <summary>Commits a key plus whatever modifiers are listed; KeyCode.None clears the binding.</summary>
        public static string CommitCapture(KeyCode main, IEnumerable<KeyCode> mods)
        {
            // The capture is cleared before writing, so it ends even if the write fails.
            ConfigEntry<KeyboardShortcut> e = s_capture;
            s_capture = null;
            if (e == null) return null;
            var shortcut = main == KeyCode.None ? KeyboardShortcut.Empty
                : new KeyboardShortcut(main, (mods ?? Enumerable.Empty<KeyCode>()).Where(m => m != main).Distinct().ToArray());
            return Apply(e, TomlTypeConverter.ConvertToString(shortcut, e.SettingType));
        }

        private void UpdateCapture()
        {
            // Presses within 0.15 s of starting are ignored.
            if (Time.unscaledTime - s_captureAt < 0.15f) return;   // ignore the press that opened this

            if (Input.GetKeyDown(KeyCode.Escape)) { CancelCapture(); return; }
            // Backspace or Delete clears the binding.
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete)) { CommitCapture(KeyCode.None, null); return; }

            // Modifier keys are skipped here; the first other candidate pressed becomes the main
            // key, and every modifier held at that moment joins it.
            foreach (KeyCode key in FairyKeybinds.Candidates)
            {
                if (Array.IndexOf(s_mods, key) >= 0) continue;
                if (Input.GetKeyDown(key)) { CommitCapture(key, s_mods.Where(Input.GetKey)); return; }
            }

            // A modifier pressed and released with nothing else becomes the key.
            foreach (KeyCode m in s_mods)
            {
                // Only the first modifier pressed is remembered, and only releasing that same key
                // commits it alone.
                if (Input.GetKeyDown(m) && s_soloMod == KeyCode.None) s_soloMod = m;
                if (Input.GetKeyUp(m) && s_soloMod == m) { CommitCapture(m, null); return; }
            }
        }

        /// <summary>
        /// The modifier keys, both sides each of Shift, Control and Alt.
        /// </summary>
        private static readonly KeyCode[] s_mods = { KeyCode.LeftShift, KeyCode.RightShift,
                                                     KeyCode.LeftControl, KeyCode.RightControl,
                                                     KeyCode.LeftAlt, KeyCode.RightAlt };

        /// <summary>
        /// The hint shown this pass, taken from the last Repaint's hover.
        /// </summary>
        private string m_hover = "";
        /// <summary>
        /// The hint collected during the current Repaint, copied to m_hover after the rows.
        /// </summary>
        private string m_hoverNext = "";

        private void KeyWidget(ConfigEntry<KeyboardShortcut> e)
        {
            // Only the entry being rebound shows "press a key..."; clicking it again cancels.
            bool capturing = s_capture == e;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L(capturing ? "press a key..." : (e.Value.MainKey == KeyCode.None ? "-" : FairyKeybinds.Describe(e))),
                capturing ? FefSettingsWidgets.Sel : FefSettingsWidgets.Btn, GUILayout.Width(240), GUILayout.Height(30)) | FefPadGui.Layout())
            {
                if (capturing) CancelCapture(); else BeginCapture(e);
            }
            // The x button clears the binding by starting a capture and committing KeyCode.None at
            // once.
            if (e.Value.MainKey != KeyCode.None && !capturing && (GUILayout.Button("x", FefSettingsWidgets.Btn, GUILayout.Width(32), GUILayout.Height(30)) | FefPadGui.Layout()))
            {
                BeginCapture(e);
                CommitCapture(KeyCode.None, null);
            }
            // Other hotkeys on the same key and modifiers are named in the "also" label.
            var dupes = Conflicts(e).ToList();
            if (dupes.Count > 0)
                GUILayout.Label(FefLoc.L("also: " + string.Join(", ", dupes.Select(c => FefSettingsCatalog.Label(c)).ToArray())), FefSettingsWidgets.Bad);
            GUILayout.EndHorizontal();
        }

        /// <summary>Other hotkeys bound to the same key and modifiers. Item slot keys
        /// count only while item hotkeys are on.</summary>
        public static IEnumerable<ConfigEntry<KeyboardShortcut>> Conflicts(ConfigEntry<KeyboardShortcut> e)
        {
            // An iterator: nothing is checked until it is enumerated, and an unbound key or
            // missing config yields nothing.
            if (e == null || e.Value.MainKey == KeyCode.None || s_cfg == null) yield break;

            // Item slot keys have no conflicts while item hotkeys are off.
            if (e.Definition.Key.StartsWith("ItemSlot") && !FefItemHotkeys.On) yield break;

            foreach (ConfigEntry<KeyboardShortcut> c in FefHotkeys.All(s_cfg).OfType<ConfigEntry<KeyboardShortcut>>())
            {
                if (ReferenceEquals(c, e)) continue;
                if (c.Value.MainKey != e.Value.MainKey) continue;
                // Modifiers are compared sorted, so their order in the shortcut does not matter.
                if (!c.Value.Modifiers.OrderBy(k => k).SequenceEqual(e.Value.Modifiers.OrderBy(k => k))) continue;
                // Item slot entries are also left out as conflicts while item hotkeys are off.
                if (c.Definition.Key.StartsWith("ItemSlot") && !FefItemHotkeys.On) continue;
                yield return c;
            }
        }
    }
}
