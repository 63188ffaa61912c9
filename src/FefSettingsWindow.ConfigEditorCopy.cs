/*
 * Lists the mod's BepInEx config entries in an IMGUI window and lets the player edit them. Init
 * builds one persistent component, and the static Open, Close, Toggle and KeyToggle act on it.
 * Each OnGUI pass picks a rect, either its own or the inventory host's backdrop, and draws a
 * window whose body shows the page buttons and then either search hits or the current page.
 * DrawRow picks a widget by entry type, and every edit goes through Apply, which writes through
 * FefAdmin.SetConfig and shows any "fef:" reply on the status line. Hotkey capture is polled in
 * Update, not OnGUI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // The settings window, drawn with IMGUI under one scaled matrix. Every config entry is listed by section;
    // the search box matches a setting's label, key and description. Admin-only entries are read-only for
    // everyone but an admin. While the inventory hosts the window it fills the host's backdrop.
    public class FefSettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The static entry points do nothing while it is null, which is the case
        /// until Init has run.
        /// </summary>
        private static FefSettingsWindow s_inst;
        /// <summary>
        /// The file handed to Init. Pages, search and conflict checks read their entries from it,
        /// and Conflicts yields nothing while it is null.
        /// </summary>
        private static ConfigFile s_cfg;
        /// <summary>
        /// Flipped by SetOpen. Update and OnGUI return at once while it is false.
        /// </summary>
        public static bool Visible;
        // True while the window is sized to the inventory backdrop.
        public static bool Hosted;
        // The window's own title as drawn, localized.
        public static string DrawnTitle;
        /// <summary>
        /// Unscaled time keeps the fade running even when game time is paused.
        /// </summary>
        private static float s_statusAt;     // when the last Say() landed (the status line fades after 8 s)

        // Unity frame index of the last repaint of this window.
        public static int DrawnFrame = -1;
        // Frame when the Character page last repainted.
        public static int CharacterDrawnFrame = -1;

        /// <summary>
        /// Window rect in the space sized by FefImgui.W and H. It is re-centred on every open and
        /// kept on screen each frame while not hosted.
        /// </summary>
        private Rect m_rect;
        private Rect m_freeRect;          // the standalone window rect kept while hosted, restored afterwards
        /// <summary>
        /// True from the first hosted frame until the first unhosted one. It centres the body,
        /// disables dragging, and makes the X close through the ribbon.
        /// </summary>
        private bool m_wasHosted;
        private bool m_close;             // set for the one frame the title-row X was clicked
        private Vector2 m_scroll;
        private Vector2 m_sideScroll;
        private const float HostedMaxW = 1240f;   // hosted: the body is centred, at most this wide
        /// <summary>
        /// Fixed width of every row's label column, so the widgets of all rows line up.
        /// </summary>
        private const float LabelW = 330f;

        /// <summary>
        /// Preset whose change list is waiting for Apply or Cancel, or null. ConfirmPreset and
        /// CancelPreset clear it, and so does a non-admin drawing the presets.
        /// </summary>
        public static FefHouseRules.Preset AskingPreset;

        /// <summary>
        /// Page shown while the search is blank. It stays set across closing, and SetOpen falls
        /// back to Interface if the page is hidden.
        /// </summary>
        public static FefSettingsCatalog.Page Current = FefSettingsCatalog.Page.Interface;
        /// <summary>
        /// A query that is still non-empty after trimming replaces the page with search hits and
        /// un-highlights every page button.
        /// </summary>
        public static string Search = "";
        public static string Status = "";    // last say/error from a button (database write, server call)

        // Frame the presets last repainted.
        public static int PresetsDrawnFrame = -1;

        // Pages and rows drawn in the last repaint.
        public static readonly List<FefSettingsCatalog.Page> DrawnPages = new List<FefSettingsCatalog.Page>();
        /// <summary>
        /// Keys are "section.key". Both lists are cleared and refilled only on Repaint events, so
        /// they describe the last painted frame rather than a layout pass.
        /// </summary>
        public static readonly List<string> DrawnRows = new List<string>();

        /// <summary>
        /// An entry is removed after Set or Reset, or once its text matches the stored value again.
        /// </summary>
        private static readonly Dictionary<string, string> s_text = new Dictionary<string, string>();  // pending text-entry values, by "section.key"
        private string m_hover = "";       // description line under the main area
        private string m_hoverNext = "";   // collected while drawing, swapped in at the next repaint

        /// <summary>
        /// Hotkey entry waiting for a new key. While it is set, Update polls capture instead of the
        /// Escape check, and closing the window drops it without writing.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> s_capture;
        /// <summary>
        /// Capture start time, used to ignore input for the first 0.15 s.
        /// </summary>
        private static float s_captureAt;
        /// <summary>
        /// First modifier pressed on its own during capture. It becomes the binding if it is
        /// released before any other key goes down.
        /// </summary>
        private static KeyCode s_soloMod;
        /// <summary>
        /// Modifier keys. They never count as a main key, and the ones held at commit time become
        /// the shortcut's modifiers.
        /// </summary>
        private static readonly KeyCode[] s_mods =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        // ---- lifecycle ----

        public static void Init(ConfigFile cfg)
        {
            s_cfg = cfg;
            GameObject go = new GameObject("FEF_Settings");
            // Keeps the window's object alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Adding the component runs Awake, which stores s_inst. Only after this do the static
            // calls reach a window.
            go.AddComponent<FefSettingsWindow>();
        }

        public static ConfigFile Config { get { return s_cfg; } }

        private void Awake()
        {
            s_inst = this;
        }

        // With the ribbon on and a player in the world the key goes through the ribbon's settings tab
        // (closing it when it is already the active one); otherwise the standalone window toggles.
        public static void KeyToggle()
        {
            // Without a local player (main menu) the ribbon is skipped and the standalone window
            // toggles.
            if (FefRibbon.On && Player.m_localPlayer != null)
            {
                if (FefRibbon.Active == "settings") Close();
                else FefRibbon.Go("settings");
                return;
            }
            Toggle();
        }

        public static void Toggle()
        {
            if (s_inst != null) s_inst.SetOpen(!Visible);
        }

        /// <summary>
        /// Both guards make a repeat call a no-op, so an open window is not re-centred.
        /// </summary>
        public static void Open()
        { if (s_inst != null && !Visible) s_inst.SetOpen(true); }
        public static void Close()
        { if (s_inst != null && Visible) s_inst.SetOpen(false); }

        // The ribbon forwards a click on the title row's X here.
        public static void SelfTestClickX()
        {
            // Only raises the flag. It is acted on at the end of the next OnGUI pass that draws
            // the window.
            if (s_inst != null) s_inst.m_close = true;
        }

        private void SetOpen(bool on)
        {
            // Re-opening an open window would re-centre it and reset the input block, so
            // same-state calls stop here.
            if (on == Visible) return;
            Visible = on;
            // Closing drops the hosted state and abandons any hotkey capture without writing.
            if (!on) Hosted = false;
            if (!on) s_capture = null;
            // Any exception from the input block is swallowed, so the window still opens or
            // closes.
            try { Jotunn.Managers.GUIManager.BlockInput(on); } catch { }
            if (on)
            {
                // Centred, up to 1100 x 800.
                float w0 = Mathf.Min(1100f, FefImgui.W - 40f), h0 = Mathf.Min(800f, FefImgui.H - 60f);
                // Example: a 1920 x 1080 space gives a 1100 x 800 window at (410, 140). A
                // 1000-wide space gives a width of 960 and x = 20.
                m_rect = new Rect((FefImgui.W - w0) / 2f, (FefImgui.H - h0) / 2f, w0, h0);
                // Server needs admin. If that is lost between openings, the remembered page would
                // be hidden, so Interface is shown instead.
                if (!PageShown(Current)) Current = FefSettingsCatalog.Page.Interface;
            }
            GUIUtility.keyboardControl = 0;   // no leftover focused text field keeping input (the game's keys) off
        }

        private void Update()
        {
            if (!Visible) return;
            // Logging out or back to the menu must not leave the window open.
            if (Player.m_localPlayer == null) { SetOpen(false); return; }
            // While capturing, Escape belongs to the capture (cancel), so the close check below is
            // skipped.
            if (s_capture != null) { UpdateCapture(); return; }
            // Escape closes the standalone window here, not from OnGUI.
            if (FefEscGuard.Pressed()) SetOpen(false);
        }

        // ---- drawing ----

        private void OnGUI()
        {
            if (!Visible) return;
            // Skin and styles are set before Begin. Begin returns the previous GUI matrix, which
            // End restores.
            FefImgui.Ensure();
            FefImguiSkin.Use();
            FefSettingsWidgets.Styles();
            Matrix4x4 prev = FefImgui.Begin();

            // FefInventoryUi: while embedded in someone else's window, resize to its backdrop instead.
            bool hosted = FefInventoryUi.HostRect(FefImgui.Scale, out Rect host);
            // The standalone rect is saved only on the first hosted frame, so later frames do not
            // overwrite it with the host rect.
            if (hosted)
            {
                if (!m_wasHosted) { m_freeRect = m_rect; m_wasHosted = true; }
                m_rect = host;
            }
            else if (m_wasHosted)
            {
                // Back from hosting: the saved standalone position and size return.
                m_rect = m_freeRect;
                m_wasHosted = false;
            }
            // Hosted and DrawnFrame change only on Repaint, so they report what was actually
            // painted.
            if (Event.current.type == EventType.Repaint)
            {
                Hosted = hosted;
                DrawnFrame = Time.frameCount;
            }

            // GUI.Window calls Draw and returns the rect after any drag. The id stays the same
            // every frame so IMGUI keeps the window's identity.
            m_rect = GUI.Window(1178948436, m_rect, Draw, "", FefImgui.Panel);

            if (hosted) m_rect = host;   // the host restates every frame anyway; freeRect keeps the standalone spot
            else
            {
                // Example: W = 1920, width 1100, dragged to x = 900, is clamped to x = 820. Max(0)
                // pins a window wider than the space to 0.
                m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, FefImgui.W - m_rect.width));
                m_rect.y = Mathf.Clamp(m_rect.y, 0f, Mathf.Max(0f, FefImgui.H - m_rect.height));
            }
            // The matrix is restored before the close handling below, which may open or close
            // other UI.
            FefImgui.End(prev);

            // (runs after End, with the matrix restored)
            if (m_close)
            {
                // Cleared first, so one click closes once even if the close path leads back here.
                m_close = false;
                if (m_wasHosted) FefRibbon.CloseExcept(null);   // opened from the ribbon: the X closes the inventory too
                else SetOpen(false);
            }
        }

        private void Draw(int id)
        {
            // The finally makes FefPadGui.End run even when drawing the body throws.
            FefPadGui.Begin("settings");
            try
            {
                // Flexible space on both sides centres a column no wider than HostedMaxW inside
                // the host backdrop.
                if (m_wasHosted) { GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); }
                if (m_wasHosted) GUILayout.BeginVertical(GUILayout.MaxWidth(HostedMaxW));
                DrawBody();
                // Standalone only: the top 40 units drag the window. The 10000 width covers any
                // window width.
                if (m_wasHosted) { GUILayout.EndVertical(); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); }
                else GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
            }
            finally { FefPadGui.End(); }
        }

        // The pages, in menu order; Other only when something is actually there.
        public static List<FefSettingsCatalog.Page> Pages()
        {
            // Pages come in ascending order of the Page enum's values, minus any PageShown
            // rejects.
            List<FefSettingsCatalog.Page> l = new List<FefSettingsCatalog.Page>();
            foreach (FefSettingsCatalog.Page p in Enum.GetValues(typeof(FefSettingsCatalog.Page)))
                if (PageShown(p)) l.Add(p);
            return l;
        }

        public static bool PageShown(FefSettingsCatalog.Page p)
        {
            // Server is listed only for admins.
            if (p == FefSettingsCatalog.Page.Server) return IsAdmin();
            // Other is listed only when it has entries. Every remaining page is always listed.
            return p != FefSettingsCatalog.Page.Other || FefSettingsCatalog.Entries(s_cfg, p).Count > 0;
        }

        private static bool IsAdmin()
        {
            // An exception from the admin check counts as not admin, which hides admin-only
            // controls.
            try { return FefAdmin.IsAdmin(); } catch { return false; }
        }

        private void DrawBody()
        {
            // Row, page and hover bookkeeping restart only on Repaint, when rects are final.
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint)
            {
                DrawnRows.Clear(); DrawnPages.Clear();
                m_hoverNext = "";
            }
            DrawnTitle = FefLoc.L("Settings");
            GUILayout.BeginHorizontal();
            GUILayout.Label(DrawnTitle, FefImgui.Title, GUILayout.Height(40f));
            GUILayout.Space(20f);
            GUILayout.BeginVertical();
            GUILayout.Space(5f);
            string q = FefImgui.SearchField(Search, 360f, "Search the settings...");
            // A changed query scrolls the results back to the top.
            if (q != Search) { Search = q; m_scroll = Vector2.zero; }
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // The single | calls FefPadGui.Layout() for this button on every event, even after a
            // mouse click. Its result also counts as a press. The same pattern follows each button
            // below.
            if (GUILayout.Button("X", FefImgui.Button, GUILayout.Width(36f), GUILayout.Height(32f)) | FefPadGui.Layout())
                m_close = true;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            // Section list
            m_sideScroll = GUILayout.BeginScrollView(m_sideScroll, FefImgui.Inset, GUILayout.Width(230f), GUILayout.ExpandHeight(true));
            foreach (FefSettingsCatalog.Page p in Pages())
            {
                if (repaint) DrawnPages.Add(p);
                // No page is highlighted while a search is active.
                bool sel = Search.Length == 0 && p == Current;
                // Picking a page clears the search and scroll and drops keyboard focus, so the
                // search field stops taking keystrokes.
                if (GUILayout.Button(FefLoc.L(FefSettingsCatalog.Name(p)), sel ? FefSettingsWidgets.Sel : FefSettingsWidgets.Btn, GUILayout.Height(34f))
                    | FefPadGui.Layout())
                { Current = p; Search = ""; m_scroll = Vector2.zero; GUIUtility.keyboardControl = 0; }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(8f);

            m_scroll = GUILayout.BeginScrollView(m_scroll, FefImgui.Inset, GUILayout.ExpandHeight(true));
            try
            {
                // A query of only spaces counts as empty and shows the current page.
                if (Search.Trim().Length > 0) DrawSearch(Search.Trim());
                else DrawPage(Current);
            }
            catch (Exception ex)
            {
                // A page that throws shows its message in place of the rows instead of breaking
                // the whole window.
                GUILayout.Label(FefLoc.L("Error: " + ex.Message), FefSettingsWidgets.Small);
            }
            GUILayout.EndScrollView();

            GUILayout.EndHorizontal();

            // The hover line is taken from the finished repaint, so it lags the mouse by one frame
            // but never flickers during layout passes.
            if (repaint) m_hover = m_hoverNext;
            GUILayout.Label(m_hover.Length > 0 ? FefLoc.L(m_hover) : " ", FefSettingsWidgets.Hint, GUILayout.MinHeight(44f));
            // The status line disappears 8 seconds after the last Say.
            if (Status.Length > 0 && Time.unscaledTime - s_statusAt < 8f)
                GUILayout.Label(FefLoc.L(Status), FefSettingsWidgets.Small);
        }

        private void DrawPage(FefSettingsCatalog.Page p)
        {
            // Character draws its own block and then falls through to its config rows. HouseRules
            // and Server draw all their rows themselves, so they return.
            if (p == FefSettingsCatalog.Page.Character) DrawCharacter();
            else if (p == FefSettingsCatalog.Page.HouseRules) { DrawHouseRules(); return; }
            else if (p == FefSettingsCatalog.Page.Server) { DrawServer(); return; }

            if (p == FefSettingsCatalog.Page.Hotkeys)
                GUILayout.Label(FefLoc.L("Click a key, then press the new one (with Shift, Ctrl or Alt held if you like). Escape cancels, Backspace or Delete clears it."), FefSettingsWidgets.Small);
            foreach (ConfigEntryBase e in FefSettingsCatalog.Entries(s_cfg, p))
                DrawRow(e);
        }

        private void DrawSearch(string q)
        {
            // Counts hits on every page, so one "no match" message covers the whole search.
            int n = 0;
            foreach (FefSettingsCatalog.Page p in Pages())
            {
                List<ConfigEntryBase> hits = FefSettingsCatalog.Entries(s_cfg, p).Where(e => Matches(e, q)).ToList();
                // Pages without a hit get no heading.
                if (hits.Count == 0) continue;
                GUILayout.Label(FefLoc.L(FefSettingsCatalog.Name(p)), FefSettingsWidgets.H);
                foreach (ConfigEntryBase e in hits) { DrawRow(e); n++; }
            }
            if (n == 0) GUILayout.Label(FefLoc.L("No setting matches \"" + q + "\"."), FefSettingsWidgets.Small);
        }

        /// <summary>
        /// Case-insensitive substring test on the label, the raw config key and the description.
        /// DrawSearch passes the query already trimmed.
        /// </summary>
        public static bool Matches(ConfigEntryBase e, string q)
        {
            return FefSettingsCatalog.Label(e).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Definition.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || FefSettingsCatalog.Description(e).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void DrawCharacter()
        {
            Player p = Player.m_localPlayer;
            // The frame is recorded before the player check, so it is marked even when nothing
            // below is drawn.
            if (Event.current.type == EventType.Repaint) CharacterDrawnFrame = Time.frameCount;
            if (p == null) return;
            GUILayout.Label(FefLoc.L("This character"), FefSettingsWidgets.H);

            // Beginner mode
            bool beg = FairyBeginnerMode.On(p);
            // The spell allowance comes from FairyBeginnerMode and is shown whether the mode is on
            // or off.
            GUILayout.Label(FefLoc.L("Beginner mode: " + (beg ? "ON" : "off") + ". You know up to " + FairyBeginnerMode.Allowance(p) + " spells at your level while it's on (lowest-level spells first)."), FefSettingsWidgets.Body);
            if (FefSpellPrep.Active(p))
                GUILayout.Label(FefLoc.L("Your class picks its spells on the Spells section, so beginner mode doesn't hide any of them."), FefSettingsWidgets.Small);
            if (GUILayout.Button(FefLoc.L(beg ? "Turn beginner mode off" : "Turn beginner mode on"), FefSettingsWidgets.Btn, GUILayout.Width(280f), GUILayout.Height(32f)) | FefPadGui.Layout())
                FairyBeginnerMode.Set(p, !beg);

            DrawSpellMode(p);

            // Stats
            GUILayout.Space(10f);
            GUILayout.Label(FefLoc.L("Stats"), FefSettingsWidgets.H);
            // Flight time is divided by 60 and floored: 150 shows as 2 min.
            GUILayout.Label(FefLoc.L(
                "Creatures defeated: " + CD.GetInt(p, "fef_kills") + "\n" +
                "Spells cast: " + CD.GetInt(p, "fef_casts") + "\n" +
                "Time flying: " + Mathf.FloorToInt(CD.GetFloat(p, "fef_flytime") / 60f) + " min\n" +
                "Natural 20s: " + CD.GetInt(p, "fef_nat20") + "\n" +
                "Bounties completed: " + CD.GetInt(p, "fef_bounties_done")),
                FefSettingsWidgets.Body);

            GUILayout.Space(10f);
            // This heading is followed by the page's config rows, which DrawPage draws after this
            // method returns.
            GUILayout.Label(FefLoc.L("For every new character"), FefSettingsWidgets.H);
        }

        // The spell system on this character: Eitr Casting or spell slots. A server-wide pick overrides the
        // character's; otherwise a switch takes effect on the next long rest.
        private static void DrawSpellMode(Player p)
        {
            GUILayout.Space(10f);
            string forced = FefEitrCasting.Forced;
            bool eitr = FefEitrCasting.Picked(p);
            // A non-null server choice hides the button, since the character's own pick does not
            // apply.
            if (forced != null)
            {
                GUILayout.Label(FefLoc.L("Spells: " + (forced == "Eitr" ? "Eitr Casting" : "spell slots") + " for everyone on this server (House Rules > SpellSystem)."), FefSettingsWidgets.Body);
                return;
            }
            string pend = FefEitrCasting.Pending(p);
            // The pending note appears only while a switch is queued for the next long rest.
            GUILayout.Label(FefLoc.L("Spells: " + (eitr ? "Eitr Casting - an Eitr pool, 10-45 Eitr per spell level, Alt + cast (D-pad Up in the spell wheel) to cast higher." : "spell slots (the 2014 tables).")
                + (pend != null ? " Switching to " + (pend == "eitr" ? "Eitr Casting" : "spell slots") + " on your next long rest." : "")), FefSettingsWidgets.Body);
            if (GUILayout.Button(FefLoc.L(SpellModeButton(p)), FefSettingsWidgets.Btn, GUILayout.Width(360f), GUILayout.Height(32f)) | FefPadGui.Layout())
                ClickSpellMode(p);
        }
        // A queued switch away from the current mode reads as "keep".
        internal static string SpellModeButton(Player p)
        {
            bool eitr = FefEitrCasting.Picked(p);
            string pend = FefEitrCasting.Pending(p);
            // The next mode is the queued one, or the current one when nothing is queued. Example:
            // on Eitr with spell slots queued, next is false and differs from true, so the button
            // reads "Keep Eitr Casting".
            if ((pend != null ? pend == "eitr" : eitr) != eitr)
                return "Keep " + (eitr ? "Eitr Casting" : "spell slots");
            return eitr ? "Switch to spell slots (next long rest)" : "Switch to Eitr Casting (next long rest)";
        }
        internal static void ClickSpellMode(Player p)
        {
            string pend = FefEitrCasting.Pending(p);
            // Example: on spell slots with nothing queued, eitr is false, so SetNext(true) queues
            // Eitr. A second click sees "eitr" pending and calls SetNext(false), which is a switch
            // back to the current mode.
            bool eitr = pend != null ? pend == "eitr" : FefEitrCasting.Picked(p);   // click again while queued = keep
            FefEitrCasting.SetNext(p, !eitr);
        }

        // ---- House Rules page, Fifth Edition Fantasy's presets over FefHouseRules's curated knobs ----

        private void DrawHouseRules()
        {
            GUILayout.Label(FefLoc.L(IsAdmin() ? "The table's rules on this server. RAW is what the 2014 books say; House is what Fifth Edition Fantasy does. Changes reach everyone." : "The table's rules on this server (the host or a server admin sets them). RAW is what the 2014 books say; House is what Fifth Edition Fantasy does."), FefSettingsWidgets.Small);
            DrawPresets();
            // Groups are drawn in enum order, and a group without rules gets no heading.
            foreach (FefHouseRules.Group gr in Enum.GetValues(typeof(FefHouseRules.Group)))
            {
                List<FefHouseRules.Rule> rs = FefHouseRules.All.Where(r => r.G == gr).ToList();
                if (rs.Count == 0) continue;
                GUILayout.Label(FefLoc.L(FefHouseRules.GroupNames[(int)gr]), FefSettingsWidgets.H);
                foreach (FefHouseRules.Rule r in rs)
                {
                    // A rule without a config entry is skipped entirely, including its description
                    // line.
                    ConfigEntryBase e = FefHouseRules.Entry(r);
                    if (e == null) continue;
                    DrawRow(e);
                    // The rule's explanation sits under its row, in the small style.
                    GUILayout.Label(FefLoc.L(FefHouseRules.Text(r)), FefSettingsWidgets.Small);
                }
            }
            // any other House Rules entry not already covered by a curated rule above
            List<ConfigEntryBase> rest = FefSettingsCatalog.Entries(s_cfg, FefSettingsCatalog.Page.HouseRules)
                .Where(e => FefHouseRules.Of(e) == null).ToList();
            if (rest.Count > 0)
            {
                GUILayout.Label(FefLoc.L("More"), FefSettingsWidgets.H);
                foreach (ConfigEntryBase e in rest) DrawRow(e);
            }
        }

        private void DrawPresetsImpl()
        {
            if (!IsAdmin()) { AskingPreset = null; return; }   // no preset buttons without admin
            // Recorded only after the admin check, so the frame marks presets actually shown.
            if (Event.current.type == EventType.Repaint) PresetsDrawnFrame = Time.frameCount;
            GUILayout.Label(FefLoc.L("Presets"), FefSettingsWidgets.H);
            GUILayout.BeginHorizontal();
            // The preset awaiting confirmation is highlighted. Clicking another one replaces the
            // question.
            foreach (FefHouseRules.Preset p in FefHouseRules.Presets)
                if (GUILayout.Button(FefLoc.L(p.Name), ReferenceEquals(AskingPreset, p) ? FefSettingsWidgets.Sel : FefSettingsWidgets.Btn,
                    GUILayout.Width(220f), GUILayout.Height(32f)) | FefPadGui.Layout())
                    AskPreset(p);
            GUILayout.EndHorizontal();
            if (AskingPreset == null) { GUILayout.Space(6f); return; }

            // every row the chosen preset would actually change, shown before anything touches the config
            FefHouseRules.Preset p2 = AskingPreset;
            // The change list is recomputed every event, so it follows any edit made meanwhile.
            List<FefHouseRules.Change> cs = FefHouseRules.Changes(p2);
            GUILayout.Label(FefLoc.L(p2.Blurb), FefSettingsWidgets.Small);
            // With nothing to change, only an OK button is offered, and it just dismisses the
            // question.
            if (cs.Count == 0)
            {
                GUILayout.Label(FefLoc.L("No changes: every rule is already at " + p2.Name + "."), FefSettingsWidgets.Body);
                if (GUILayout.Button(FefLoc.L("OK"), FefSettingsWidgets.Btn, GUILayout.Width(120f), GUILayout.Height(30f)) | FefPadGui.Layout()) CancelPreset();
                GUILayout.Space(6f);
                return;
            }
            // Example: 1 gives "1 rule changes:", and 3 gives "3 rules change:".
            GUILayout.Label(FefLoc.L("Apply " + p2.Name + "? " + cs.Count + (cs.Count == 1 ? " rule changes:" : " rules change:")), FefSettingsWidgets.Body);
            foreach (FefHouseRules.Change c in cs)
                GUILayout.Label(FefLoc.L("  " + FefHouseRules.Label(c.Rule) + ": " + c.From + " -> " + c.To), FefSettingsWidgets.Small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L("Apply"), FefSettingsWidgets.Btn, GUILayout.Width(140f), GUILayout.Height(30f)) | FefPadGui.Layout()) ConfirmPreset();
            if (GUILayout.Button(FefLoc.L("Cancel"), FefSettingsWidgets.Btn, GUILayout.Width(140f), GUILayout.Height(30f)) | FefPadGui.Layout()) CancelPreset();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        private void DrawPresets() { DrawPresetsImpl(); }

        // ---- Server page ----

        private void DrawServer()
        {
            GUILayout.Label(FefLoc.L("Server settings: the same for everyone on this server. Your changes are sent to the server and reach every player."), FefSettingsWidgets.Small);
            // A heading is printed whenever the section differs from the previous entry's, so a
            // section met again later gets a second heading.
            string sec = null;
            foreach (ConfigEntryBase e in FefSettingsCatalog.Entries(s_cfg, FefSettingsCatalog.Page.Server))
            {
                if (e.Definition.Section != sec)
                {
                    sec = e.Definition.Section;
                    // When Short changes the name, the text after the first space is shown.
                    // Without a space, IndexOf gives -1 and Substring(0) keeps the whole name.
                    GUILayout.Label(FefLoc.L(FefCfg.Short(sec) == sec ? sec : sec.Substring(sec.IndexOf(' ') + 1)), FefSettingsWidgets.H);
                }
                DrawRow(e);
            }
        }

        // ---- actions ----

        private static void Say(string msg) { Status = msg ?? ""; s_statusAt = Time.unscaledTime; }

        public static void AskPreset(FefHouseRules.Preset p) { AskingPreset = p; }
        public static void CancelPreset() { AskingPreset = null; }
        /// <summary>
        /// The question is cleared before applying, so the prompt closes even if the apply reports
        /// an error. The raw message is returned, and the status drops any "fef:" prefix or falls
        /// back to "&lt;name&gt; applied.".
        /// </summary>
        public static string ConfirmPreset()
        {
            FefHouseRules.Preset p = AskingPreset;
            AskingPreset = null;
            if (p == null) return null;
            string msg = FefHouseRules.ApplyPreset(p);
            Say(msg != null ? msg.Replace("fef:", "").Trim() : p.Name + " applied.");
            return msg;
        }

        /// <summary>
        /// Identifies an entry as "section.key" in the pending-text map and DrawnRows.
        /// </summary>
        private static string KeyOf(ConfigEntryBase e) { return e.Definition.Section + "." + e.Definition.Key; }

        // Editable for this player: only admins touch AdminOnly entries, everyone else reads the server's value.
        public static bool Editable(ConfigEntryBase e) { return !FefAdmin.IsAdminOnly(e) || IsAdmin(); }

        // True when the entry sits at its default, so no Reset button.
        public static bool IsDefault(ConfigEntryBase e)
        {
            // Compares the current serialized value with the default through FefHouseRules.Same. A
            // throw counts as default, so no Reset button is shown.
            try { return FefHouseRules.Same(e, e.GetSerializedValue(), FefAdmin.DefaultRaw(e)); }
            catch { return true; }   // value that won't serialize: nothing to reset to
        }

        // one setting row: bool toggle, enum picker when small, slider for numeric ranges, text box otherwise
        private void DrawRow(ConfigEntryBase e)
        {
            if (e == null) return;
            // A read-only row shows its value as text with a dimmed label instead of a widget.
            bool editable = Editable(e);

            if (Event.current.type == EventType.Repaint) DrawnRows.Add(KeyOf(e));

            GUILayout.BeginHorizontal();
            // Entries flagged by NeedsRestart get "(restart)" after the label.
            GUILayout.Label(FefLoc.L(FefSettingsCatalog.Label(e) + (FefSettingsCatalog.NeedsRestart(e) ? "  (restart)" : "")), editable ? FefSettingsWidgets.Body : FefSettingsWidgets.Dim,
                GUILayout.Width(LabelW), GUILayout.MinHeight(32f));
            GUILayout.BeginVertical();
            if (!editable)
                GUILayout.Label(FefLoc.L(Shown(e)), FefSettingsWidgets.Value, GUILayout.MinHeight(32f));
            else
                Widget(e);
            GUILayout.EndVertical();
            // Without a Reset button, 84 units of space (80 width plus margin) keep the columns
            // aligned across rows.
            if (editable && !IsDefault(e))
            {
                if (GUILayout.Button(FefLoc.L("Reset"), FefSettingsWidgets.Btn, GUILayout.Width(80f), GUILayout.Height(30f)) | FefPadGui.Layout())
                    Reset(e);
            }
            else GUILayout.Space(84f);
            GUILayout.EndHorizontal();
            // GetLastRect is the row's horizontal group and is only meaningful on Repaint, so the
            // hover is tested there.
            if (Event.current.type == EventType.Repaint)
                if (GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                    m_hoverNext = FefSettingsCatalog.Label(e) + ": " + FefSettingsCatalog.Description(e) + "   (" + FefAdmin.ConsoleKey(e) + ", default " + FefAdmin.DefaultRaw(e) + ")";
        }

        // What a read-only row shows: On/Off for a bool, the key description for a hotkey ("-" when unbound),
        // a float with trailing zeros cut, the serialized text otherwise.
        public static string Shown(ConfigEntryBase e)
        {
            // Reads BoxedValue, so the text follows the live value, including one set by the
            // server.
            object v = e.BoxedValue;
            if (v is bool) return (bool)v ? "On" : "Off";
            // Goes through object because a ConfigEntryBase cannot be cast straight to
            // ConfigEntry<KeyboardShortcut>.
            if (v is KeyboardShortcut) return (((KeyboardShortcut)v).MainKey == KeyCode.None) ? "-" : FairyKeybinds.Describe((ConfigEntry<KeyboardShortcut>)(object)e);   // key name only
            // Example: 1.5 gives "1.5" and 2.0 gives "2". The invariant culture writes a dot in
            // every locale.
            if (v is float) return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
            return e.GetSerializedValue();
        }

        private void Widget(ConfigEntryBase e)
        {
            Type t = e.SettingType;
            AcceptableValueBase av = e.Description != null ? e.Description.AcceptableValues : null;

            if (t == typeof(bool))
            {
                bool v = (bool)e.BoxedValue;
                bool n = FefSettingsWidgets.Toggle(v);
                if (n != v) SetBool(e, n);
                return;
            }

            // Hotkeys get the capture button instead of any of the generic widgets below.
            if (t == typeof(KeyboardShortcut)) { KeyWidget((ConfigEntry<KeyboardShortcut>)(object)e); return; }

            List<string> options = Options(e);
            if (options != null)
            {
                string cur = e.GetSerializedValue();
                // Six options or fewer show as a choice row, and more than six as a cycler. A
                // different pick is written at once.
                string n = options.Count <= 6 ? FefSettingsWidgets.Choice(cur, options) : FefSettingsWidgets.Cycle(cur, options);
                if (n != cur) Choose(e, n);
                return;
            }

            float min, max; bool whole;
            if (Range(av, out min, out max, out whole))
            {
                // Convert.ToSingle reads both int and float settings for the one slider.
                float cur = Convert.ToSingle(e.BoxedValue, CultureInfo.InvariantCulture);
                GUILayout.BeginHorizontal();
                float v = GUILayout.HorizontalSlider(cur, min, max, FefImgui.SliderTrack, FefImgui.SliderThumb, GUILayout.ExpandWidth(true), GUILayout.MinHeight(30f));
                // Pad steps are 1 for ints and a twentieth of the range for floats. Example: 0 to
                // 10 gives steps of 0.5.
                v = FefPadGui.Adjust(v, min, max, whole ? 1f : (max - min) / 20f);   // whole steps / ~5% steps
                GUILayout.Label(whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                                      : v.ToString("0.##", CultureInfo.InvariantCulture),
                    FefSettingsWidgets.Value, GUILayout.Width(70f), GUILayout.Height(30f));
                GUILayout.EndHorizontal();
                // A write needs a move of over half a unit for ints, or over 1/400 of the range
                // for floats (0.025 on 0 to 10), so tiny drift does not rewrite the config.
                if (Mathf.Abs(v - cur) > (whole ? 0.5f : (max - min) / 400f)) Slide(e, v);
                return;
            }

            // free text (numbers outside their range, serialized lists, vectors, whatever)
            string key = KeyOf(e);
            // The stored value is used unless a half-typed value is held under this key.
            string serialized = e.GetSerializedValue();
            string pending;
            if (!s_text.TryGetValue(key, out pending)) pending = serialized;
            bool shown = pending != serialized;
            GUILayout.BeginHorizontal();
            // Entry text is capped at 500 characters.
            pending = FefImgui.TextField(pending, 0f, null, 500);
            bool dirty = pending != serialized;
            // The && means the Set button is drawn only while the text, as it stood before this
            // event, differs from the stored value.
            if (shown && (GUILayout.Button(FefLoc.L("Set"), FefSettingsWidgets.Btn, GUILayout.Width(60f), GUILayout.Height(30f)) | FefPadGui.Layout()))
            { Apply(e, pending); s_text.Remove(key); }
            else if (dirty) s_text[key] = pending;   // keep a half-typed value across frames
            else s_text.Remove(key);
            GUILayout.EndHorizontal();
        }

        // Option list for a setting: the enum's own member names, else an AcceptableValueList's values,
        // else null (a number or free text).
        public static List<string> Options(ConfigEntryBase e)
        {
            // An enum setting lists all its member names, whatever acceptable values it declares.
            if (e.SettingType.IsEnum) return Enum.GetNames(e.SettingType).ToList();
            AcceptableValueBase av = e.Description != null ? e.Description.AcceptableValues : null;
            if (av == null) return null;
            Type gt = av.GetType();
            // Walks up the base types, so a subclass of AcceptableValueList<T> is recognised too.
            while (gt != null && !(gt.IsGenericType && gt.GetGenericTypeDefinition() == typeof(AcceptableValueList<>)))
                gt = gt.BaseType;
            if (gt == null) return null;
            // The generic type argument is unknown here, so the values are read through reflection
            // as a plain Array.
            Array arr = gt.GetProperty("AcceptableValues") != null ? gt.GetProperty("AcceptableValues").GetValue(av, null) as Array : null;
            if (arr == null) return null;
            List<string> o = new List<string>();
            // Each value is written in the same TOML form as GetSerializedValue, so Widget can
            // compare the current value against the list.
            foreach (object x in arr) o.Add(TomlTypeConverter.ConvertToString(x, e.SettingType));
            return o;
        }

        /// <summary>
        /// Only float and int ranges give a slider. Any other type returns false, and Widget falls
        /// back to the text box.
        /// </summary>
        public static bool Range(AcceptableValueBase av, out float min, out float max, out bool whole)
        {
            min = max = 0f; whole = false;
            AcceptableValueRange<float> f = av as AcceptableValueRange<float>;
            if (f != null) { min = f.MinValue; max = f.MaxValue; return true; }
            AcceptableValueRange<int> i = av as AcceptableValueRange<int>;
            if (i != null) { min = i.MinValue; max = i.MaxValue; whole = true; return true; }
            return false;
        }

        public static string Apply(ConfigEntryBase e, string raw)
        {
            // Every edit in the window ends here. Only replies starting with "fef:" reach the
            // status line, without the prefix. Other replies are only returned.
            string msg = FefAdmin.SetConfig(e, raw);
            if (msg != null && msg.StartsWith("fef:")) Say(msg.Substring(4).Trim());
            return msg;
        }

        /// <summary>
        /// Writes "true" or "false" in lowercase.
        /// </summary>
        public static string SetBool(ConfigEntryBase e, bool v) { return Apply(e, v ? "true" : "false"); }
        public static string Choose(ConfigEntryBase e, string option) { return Apply(e, option); }

        // Slider move: snap to round steps (0.05, 0.5 or 1 by range width; whole numbers for ints).
        public static string Slide(ConfigEntryBase e, float v)
        {
            float min, max; bool whole;
            Range(e.Description != null ? e.Description.AcceptableValues : null, out min, out max, out whole);
            if (whole) return Apply(e, Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture));
            // The step depends on range width. Example: on 0 to 2 the step is 0.05, so 0.3337
            // becomes round(6.674) = 7 steps, which is 0.35. On 0 to 20 the step is 0.5, and on 0
            // to 100 it is 1.
            float step = (max - min) <= 2.5f ? 0.05f : (max - min) <= 25f ? 0.5f : 1f;
            // The clamp keeps the rounded value from landing past either end of the range.
            v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
            return Apply(e, v.ToString("0.###", CultureInfo.InvariantCulture));
        }

        public static string Reset(ConfigEntryBase e)
        {
            // Dropping any half-typed text first lets the text box show the default straight away.
            s_text.Remove(KeyOf(e));
            return Apply(e, FefAdmin.DefaultRaw(e));
        }

        // ---- hotkey capture ----

        // True while the open window waits for a new key.
        public static bool Capturing { get { return Visible && s_capture != null; } }
        public static ConfigEntry<KeyboardShortcut> CapturingEntry { get { return s_capture; } }

        /// <summary>
        /// Only one entry can be captured at a time, and starting another replaces it. The
        /// timestamp arms the 0.15 s delay, and the solo modifier is cleared.
        /// </summary>
        public static void BeginCapture(ConfigEntry<KeyboardShortcut> e)
        {
            s_capture = e;
            s_captureAt = Time.unscaledTime;
            s_soloMod = KeyCode.None;
        }

        public static void CancelCapture() { s_capture = null; }
        public static string CommitCapture(KeyCode main, IEnumerable<KeyCode> mods)
        {
            // Capture ends before writing, so a failing write still leaves capture mode.
            ConfigEntry<KeyboardShortcut> e = s_capture;
            s_capture = null;
            if (e == null) return null;
            // KeyCode.None means unbind (KeyboardShortcut.Empty). Otherwise modifiers lose
            // duplicates and any copy of the main key. Example: F with LeftControl held binds F
            // plus LeftControl.
            KeyboardShortcut ks = main == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(main, (mods ?? Enumerable.Empty<KeyCode>()).Where(m => m != main).Distinct().ToArray());
            return Apply(e, TomlTypeConverter.ConvertToString(ks, typeof(KeyboardShortcut)));
        }

        private void UpdateCapture()
        {
            if (Time.unscaledTime - s_captureAt < 0.15f) return;   // ignore the Enter/click that opened it
            // Escape cancels and leaves the binding unchanged.
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelCapture(); return; }
            // Backspace or Delete commits None, which clears the binding.
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete)) { CommitCapture(KeyCode.None, null); return; }
            // The first non-modifier candidate pressed this frame becomes the main key, with
            // whichever modifiers are held right now.
            foreach (KeyCode c in FairyKeybinds.Candidates)
                if (Array.IndexOf(s_mods, c) < 0 && Input.GetKeyDown(c))
                { CommitCapture(c, s_mods.Where(Input.GetKey)); return; }
            foreach (KeyCode m in s_mods)   // a bare modifier commits when it is released
            {
                // Only the first modifier pressed is remembered as the possible bare binding.
                if (Input.GetKeyDown(m) && s_soloMod == KeyCode.None) s_soloMod = m;
                // That same modifier released, with no main key pressed meanwhile, becomes the
                // whole binding and has no modifiers.
                if (Input.GetKeyUp(m) && s_soloMod == m) { CommitCapture(m, null); return; }
            }
        }

        private void KeyWidget(ConfigEntry<KeyboardShortcut> e)
        {
            // Reference comparison: only the row whose entry is being captured shows "press a
            // key...". Clicking it again cancels.
            bool capturing = s_capture == e;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L(capturing ? "press a key..." : (e.Value.MainKey == KeyCode.None ? "-" : FairyKeybinds.Describe(e))),
                capturing ? FefSettingsWidgets.Sel : FefSettingsWidgets.Btn, GUILayout.Width(240f), GUILayout.Height(30f)) | FefPadGui.Layout())
            { if (capturing) CancelCapture(); else BeginCapture(e); }
            // The small x clears the binding through the capture path, so the write and messages
            // match those of a captured key.
            if (e.Value.MainKey != KeyCode.None && !capturing && (GUILayout.Button("x", FefSettingsWidgets.Btn, GUILayout.Width(32f), GUILayout.Height(30f)) | FefPadGui.Layout()))
            { BeginCapture(e); CommitCapture(KeyCode.None, null); }
            // Clashes are listed next to the button in the warning style but do not block the
            // binding.
            List<ConfigEntry<KeyboardShortcut>> dup = Conflicts(e).ToList();
            if (dup.Count > 0)
                GUILayout.Label(FefLoc.L("also: " + string.Join(", ", dup.Select(c => FefSettingsCatalog.Label(c)).ToArray())), FefSettingsWidgets.Bad);
            GUILayout.EndHorizontal();
        }

        // Other hotkeys bound to the same key with the same modifiers.
        public static IEnumerable<ConfigEntry<KeyboardShortcut>> Conflicts(ConfigEntry<KeyboardShortcut> e)
        {
            // Unbound keys, a null entry or no config file report no clashes.
            if (e == null || e.Value.MainKey == KeyCode.None || s_cfg == null) yield break;
            // item slot keys don't count while item hotkeys are off
            if (e.Definition.Key.StartsWith("ItemSlot") && !FefItemHotkeys.On) yield break;
            foreach (ConfigEntry<KeyboardShortcut> c in FefHotkeys.All(s_cfg).OfType<ConfigEntry<KeyboardShortcut>>())
            {
                if (ReferenceEquals(c, e)) continue;
                if (c.Value.MainKey != e.Value.MainKey) continue;
                // Modifiers are sorted before comparing, so Ctrl+Shift and Shift+Ctrl count as the
                // same shortcut.
                if (!c.Value.Modifiers.OrderBy(k => k).SequenceEqual(e.Value.Modifiers.OrderBy(k => k))) continue;
                // An item-slot binding on another entry is ignored while item hotkeys are off.
                if (c.Definition.Key.StartsWith("ItemSlot") && !FefItemHotkeys.On) continue;
                yield return c;
            }
        }
    }
}
