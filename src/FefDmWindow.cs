/*
 * Builds "fef" command lines from buttons, text fields and pick grids, and sends each through Run
 * to FefAdmin.Run. Output comes back through the FefAdmin.OnOut hook into a shared, capped log
 * that the window shows at its bottom. Init must run first: it binds the hotkey, creates one
 * persistent host object and stores the component in s_inst, which every static entry point
 * checks. Update watches the hotkey and Esc, and SetOpen lets only FefAdmin.IsAdmin open the
 * window and blocks game input while it is open. OnGUI places the window in a host rect or as a
 * free, clamped, resizable rect, then Draw lays out the current tab. Creature, item and command
 * searches use squeezed, lowercased matching over cached indexes, which are rebuilt when the
 * game's prefab or item counts change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // The DM's own window (F9 for the host): a thin front over the existing fef commands,
    // so the campaign can be run entirely in the game instead of at the console. Same gating
    // as the console - the host, a listed server admin, or a single-player world.
    public class FefDmWindow : MonoBehaviour
    {
        /// <summary>
        /// Hotkey config entry. It stays null until Init binds it, and Update does nothing with the
        /// hotkey while it is null.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Key;
        /// <summary>
        /// The single component created by Init. Every static entry point does nothing while this
        /// is null.
        /// </summary>
        static FefDmWindow s_inst;

        /// <summary>
        /// Whether the window is shown. It is only changed through SetOpen, which also blocks or
        /// releases game input.
        /// </summary>
        bool m_open = false;
        /// <summary>
        /// Current window rect, in the same units as FefImgui.W and FefImgui.H. While hosted it is
        /// overwritten with the host rect every frame.
        /// </summary>
        Rect m_rect;
        /// <summary>
        /// The free-floating rect saved on the first hosted frame and restored when hosting ends,
        /// so docking does not lose the user's own placement.
        /// </summary>
        Rect m_freeRect;
        /// <summary>
        /// The previous frame's hosted state. OnGUI uses it to notice the switch into or out of the
        /// host rect.
        /// </summary>
        bool m_wasHosted = false;
        /// <summary>
        /// Index into Tabs. DrawBody sends 4 and any other unmatched value to the Everything tab.
        /// </summary>
        int m_tab = 0;
        Vector2 m_scroll;
        /// <summary>
        /// Log scroll position. Log and Run set y to float.MaxValue, which the scroll view clamps
        /// to its end, so new output stays in sight.
        /// </summary>
        Vector2 m_logScroll;

        /// <summary>
        /// The order must match the switch in DrawBody: index 0 is CampaignTab, and index 4 falls
        /// to the default EverythingTab.
        /// </summary>
        static readonly string[] Tabs = { "Campaign", "Encounters", "Players", "World", "Everything" };
        /// <summary>
        /// Static, so the log is shared by every caller and kept while the window is closed. Log
        /// trims it to the newest 300 lines. Run appends its echo line without trimming, so the cap
        /// takes effect at the next Log call.
        /// </summary>
        static readonly List<string> s_log = new List<string>();

        const float Pad = 26f;       // window padding, each side
        const float LW = 130f;       // field label width
        const float MinW = 700f;     // smallest size: a short screen gets a wider, shorter window
        const float MinH = 460f;
        float m_cw = 800f;           // content width inside the current rect (set each frame)

        // Player targeting: all, or one named online player.
        string m_target = "all";
        /// <summary>
        /// Form inputs live on the component, which is never destroyed, so typed text survives
        /// closing and reopening the window. Fields that submit text are cleared after a successful
        /// send.
        /// </summary>
        string m_announce = "";
        string m_npcName = "Stranger";
        string m_npcText = "";
        string m_quest = "";
        string m_choice = "";
        string m_note = "";
        string m_pin = "";
        string m_seed = "";
        string m_creatureSearch = "";
        string m_creature = "";
        string m_itemSearch = "";
        string m_item = "";
        string m_cmdSearch = "";
        string m_chName = "";
        /// <summary>
        /// Campaign build settings. The Step editors keep the level within 1..PlayerLevel.MaxLevel
        /// and the chapter count within 3..12.
        /// </summary>
        int m_buildLevel = 3;
        int m_buildChapters = 5;
        /// <summary>
        /// Spawn count (1..20) and star level (1..10), both bounded by their Step editors in
        /// EncounterTab.
        /// </summary>
        int m_count = 1;
        int m_level = 1;
        /// <summary>
        /// Check DC bounded to 1..30. Reward XP runs 10..100000 and steps by 50, or by 500 once it
        /// reaches 1000.
        /// </summary>
        int m_dc = 12;
        int m_xp = 100;
        /// <summary>
        /// Give amount, 1..999. It steps by 1 below 20 and by 10 from 20 on.
        /// </summary>
        int m_amount = 1;
        int m_waves = 3;
        /// <summary>
        /// Skill challenge needs: successes 1..12, failures 1..6, DC 5..30. The same DC also feeds
        /// the set-piece buttons.
        /// </summary>
        int m_chS = 4;
        int m_chF = 3;
        int m_chDc = 13;
        /// <summary>
        /// First click on "End campaign" only arms this flag, and the second click sends the
        /// remove. SetOpen clears it on every open.
        /// </summary>
        bool m_confirmRemove = false;
        /// <summary>
        /// Holds either a Skill enum name or one of the Abils abbreviations. Both grids in
        /// PlayersTab write to it, so picking in one clears the selection in the other.
        /// </summary>
        string m_skill = "Perception";
        /// <summary>
        /// Siege difficulty picked locally. No command is sent until the start button is pressed.
        /// </summary>
        string m_siege = "medium";

        // Everything tab: a searchable list of every fef command, and a form per command.
        FefCmd m_cmd = null;
        /// <summary>
        /// One text slot per argument of m_cmd. EverythingTab reallocates it whenever its length no
        /// longer matches the command's argument count.
        /// </summary>
        string[] m_cmdArgs = new string[0];

        // Search results, recomputed on the layout pass when the query or the index changes.
        string m_crQ;
        /// <summary>
        /// The index list the shown results came from, compared by reference. CreatureIndex returns
        /// a new list only when it rebuilds, so a new reference means the cache is stale.
        /// </summary>
        List<Entry> m_crIdx;
        /// <summary>
        /// Total hit count from the last search, which can exceed the number kept in m_crShown.
        /// </summary>
        int m_crCount;
        List<Entry> m_crShown = new List<Entry>();
        string m_itQ;
        List<Entry> m_itIdx;
        int m_itCount;
        List<Entry> m_itShown = new List<Entry>();
        string m_cmQ;
        /// <summary>
        /// Command count at the last search. Starting at -1 forces the first Layout pass to compute
        /// the list.
        /// </summary>
        int m_cmN = -1;
        List<FefCmd> m_cmShown = new List<FefCmd>();

        // Log panel (fixed at the bottom of the window).
        bool m_logHidden = false;

        // Bottom-right grip drag, merged into the frame like the other windows.
        bool m_hasResize = false;
        /// <summary>
        /// Resize target, mouse position at grab time, and window size at grab time. ResizeGrip
        /// sets them inside the window callback and OnGUI applies them afterwards.
        /// </summary>
        Vector2 m_resizeTo, m_resizeFrom, m_resizeSize;

        /// <summary>
        /// The six ability abbreviations. They are a pick grid, and membership in this array
        /// decides whether a saving-throw button replaces the passive one.
        /// </summary>
        static readonly string[] Abils = { "STR", "DEX", "CON", "INT", "WIS", "CHA" };
        /// <summary>
        /// Weather names are sent verbatim after "weather". WorldTab adds "auto" to the end of this
        /// list when drawing it.
        /// </summary>
        static readonly string[] Weathers =
        {
            "Clear", "Twilight_Clear", "Misty", "Rain", "LightRain", "ThunderStorm", "Snow",
            "SnowStorm", "DeepForest Mist", "Ashrain", "Darklands_dark"
        };

        /// <summary>
        /// True only while an instance exists and is open. IsOpen below computes the same thing.
        /// </summary>
        public static bool Visible => s_inst != null && s_inst.m_open;

        /// <summary>
        /// Must be called once before anything else: it creates the host object, and without it
        /// every static entry point does nothing and the hotkey is never checked.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // The default shortcut is F9, changeable through the config file.
            Key = FefHotkeys.Bind(cfg, "DmWindow", new KeyboardShortcut(KeyCode.F9),
                "Opens the DM window (host, single player or server admin): run the campaign, " +
                "encounters, players and the world from one place.");
            var go = new GameObject("FEF_DmWindow");
            // The object survives scene loads, so the window and its form state persist across
            // world changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefDmWindow>();
            // Routes every FefAdmin output line into the log panel.
            FefAdmin.OnOut += Log;
        }

        // Commands only the window can conjure: a Player as the target.
        public static void Commands()
        {
            // Both commands take one required Player argument. Apply receives the resolved Player
            // and returns Heal's message as the command's result text.
            FefAdmin.With(FefAdmin.Add("heal", "DM: heal a player fully (health and stamina); a downed player gets back up.", true),
                FefArg.Player, "player", true).Apply = (p, a) => Heal(p, false);
            FefAdmin.With(FefAdmin.Add("revive", "DM: get a downed player back up with a quarter of their health.", true),
                FefArg.Player, "player", true).Apply = (p, a) => Heal(p, true);
        }

        /// <summary>
        /// With reviveOnly set, it only stands a downed player up at 0.25 and does nothing to
        /// anyone else. Otherwise it stands a downed player up at 1, then fills health and stamina
        /// to their maximum and tells the player.
        /// </summary>
        static string Heal(Player p, bool reviveOnly)
        {
            // A player without a FifthEdDowned component counts as not downed, so fd is only used
            // after downed is true.
            var fd = p.GetComponent<FifthEdDowned>();
            bool downed = fd != null && fd.Downed;
            if (reviveOnly)
            {
                if (!downed) return p.GetPlayerName() + " isn't downed.";
                fd.GetUp(0.25f, "The DM gets you back on your feet.");
                return p.GetPlayerName() + " is back up.";
            }
            if (downed) fd.GetUp(1f, "The DM heals you back onto your feet.");
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The DM healed you."));
            return p.GetPlayerName() + " healed to full.";
        }

        /// <summary>Command output for the log panel, keeping the last 300 lines.</summary>
        public static void Log(string text)
        {
            // Null or empty output adds nothing.
            if (string.IsNullOrEmpty(text)) return;
            // Multi-line output becomes one log line per line, with trailing whitespace and '\r'
            // removed: "a\r\nb" adds "a" and "b".
            foreach (var l in text.Split('\n')) s_log.Add(l.TrimEnd());
            // Drops the oldest lines beyond 300. At 350 lines, the first 50 are removed.
            if (s_log.Count > 300) s_log.RemoveRange(0, s_log.Count - 300);
            if (s_inst != null) s_inst.m_logScroll.y = float.MaxValue;
        }

        /// <summary>
        /// The most recent line handed to Run, without the "fef " prefix.
        /// </summary>
        public static string LastRun = "";

        /// <summary>
        /// Echoes the line into the log before running it, so any output FefAdmin reports through
        /// OnOut appears under its command.
        /// </summary>
        public static void Run(string line)
        {
            LastRun = line;
            s_log.Add("> fef " + line);
            if (s_inst != null) s_inst.m_logScroll.y = float.MaxValue;
            // The text is split into tokens by FefAdmin.Tokens, so callers build one
            // space-separated string and use underscores inside single-word values.
            FefAdmin.Run(FefAdmin.Tokens(line));
        }

        public static void Toggle() { if (s_inst != null) s_inst.SetOpen(!s_inst.m_open); }

        public static bool IsOpen => s_inst != null && s_inst.m_open;

        public static void OpenWindow() { if (s_inst != null) s_inst.SetOpen(true); }

        /// <summary>
        /// Only closes when open, so calling it on a closed window does not reset focus.
        /// </summary>
        public static void CloseWindow() { if (s_inst != null && s_inst.m_open) s_inst.SetOpen(false); }

        /// <summary>
        /// Only opening is checked against FefAdmin.IsAdmin. Closing is always allowed, so a player
        /// who loses admin rights can still dismiss the window.
        /// </summary>
        void SetOpen(bool open)
        {
            if (open && !FefAdmin.IsAdmin())
            {
                // Uses the null-conditional, so a refused open with no local player shows nothing.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    FefLoc.L("The DM window is for the host or a server admin."));
                return;
            }
            // A repeated request changes nothing, so an open window is not re-centred and input
            // blocking is not applied twice.
            if (open == m_open) return;
            m_open = open;
            // Any exception from GUIManager.BlockInput is swallowed, so the open or close still
            // takes effect.
            try { GUIManager.BlockInput(open); } catch { }
            if (open)
            {
                // Re-centres on every open at up to 1000 by 900, with 20 units kept clear on each
                // side. For example, 1280 by 720 gives 1000 by 680 at (140, 20).
                var w = Mathf.Min(1000f, FefImgui.W - 40f);
                var h = Mathf.Min(900f, FefImgui.H - 40f);
                m_rect = new Rect((FefImgui.W - w) / 2f, (FefImgui.H - h) / 2f, w, h);
                m_confirmRemove = false;
            }
            // Drops keyboard focus from any text field so the next keystroke does not land in a
            // stale field.
            GUIUtility.keyboardControl = 0;
        }

        void Update()
        {
            // Esc closes the window, and so does the local player disappearing when the world is
            // left. The early return stops the same frame from toggling it straight back.
            if (m_open)
            {
                // Esc closes it, and so does leaving the world.
                if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null) { SetOpen(false); return; }
            }
            if (Key == null) return;
            var sc = Key.Value;
            // A main key of None disables the hotkey.
            if (sc.MainKey == KeyCode.None || !FefKeys.Down(sc.MainKey)) return;
            // Every configured modifier must be held as well, or the press is ignored.
            foreach (var m in sc.Modifiers) if (!FefKeys.Held(m)) return;
            // Toggles. Opening still goes through the admin check in SetOpen.
            SetOpen(!m_open);
        }

        void OnGUI()
        {
            if (!m_open) return;
            // Begin returns GUI state that End restores at the end of this method.
            var saved = FefImgui.Begin();
            // Hosted by the console panel when one is open, else a free window with its own drag bar.
            bool hosted = FefInventoryUi.HostRect(FefImgui.Scale, out var hosted_rect);
            if (hosted)
            {
                // On the first hosted frame, the free rect is saved so it can be restored when
                // hosting ends.
                if (!m_wasHosted) { m_freeRect = m_rect; m_wasHosted = true; }
                m_rect = hosted_rect;
            }
            else
            {
                // Returning to free mode restores the saved rect, then clamps it to the screen.
                if (m_wasHosted) { m_rect = m_freeRect; m_wasHosted = false; }
                ClampRect();
            }
            // Draw runs inside this call. The rect it returns includes any drag from
            // GUI.DragWindow.
            m_rect = GUI.Window(0x46454644, m_rect, Draw, "", FefImgui.Panel);
            // A size set during Draw would be overwritten by the assignment above, so the grip
            // stores it in m_resizeTo and it is applied here.
            if (m_hasResize)
            {
                m_rect.width = m_resizeTo.x;
                m_rect.height = m_resizeTo.y;
                m_hasResize = false;
            }
            // After the drag, a hosted window snaps back to the host rect and a free one is
            // clamped again, so a drag or resize cannot leave it off-screen.
            if (hosted) m_rect = hosted_rect; else ClampRect();
            FefImgui.End(saved);
        }

        /// <summary>
        /// Size is capped at the screen minus 10, but never below 320 by 260. The minimum is MinW
        /// by MinH unless the screen is smaller. On a 640-wide screen, the maximum is 630 and the
        /// minimum is min(700, 630) = 630, so the width becomes exactly 630.
        /// </summary>
        void ClampRect()
        {
            var maxW = Mathf.Max(320f, FefImgui.W - 10f);
            var maxH = Mathf.Max(260f, FefImgui.H - 10f);
            m_rect.width = Mathf.Clamp(m_rect.width, Mathf.Min(MinW, maxW), maxW);
            m_rect.height = Mathf.Clamp(m_rect.height, Mathf.Min(MinH, maxH), maxH);
            // Position is clamped so the whole rect stays on screen. The Max(0, ...) handles a
            // rect as wide as the screen.
            m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, FefImgui.W - m_rect.width));
            m_rect.y = Mathf.Clamp(m_rect.y, 0f, Mathf.Max(0f, FefImgui.H - m_rect.height));
        }

        /// <summary>
        /// Styles for wrapped buttons, for highlighted or primary buttons, and for orange count
        /// lines.
        /// </summary>
        static GUIStyle s_btn, s_btnOn, s_count;

        static void EnsureStyles()
        {
            // Built once, on the first draw, from the base styles that FefImgui.Ensure prepares.
            if (s_btn != null) return;
            FefImgui.Ensure();
            s_btn = new GUIStyle(FefImgui.Button)
            {
                fontSize = 17, wordWrap = true,
                padding = new RectOffset(8, 8, 6, 6),
            };
            s_btnOn = new GUIStyle(FefImgui.BigButton)
            {
                fontSize = 17, wordWrap = true, padding = new RectOffset(8, 8, 6, 6),
            };
            s_count = new GUIStyle(FefImgui.Small) { normal = { textColor = FefImgui.Orange } };
        }

        // ------------------------------------------------------------ Layout

        // Even-column buttons: rows wrap, and a short window gets fewer columns. Column widths
        // are whole pixels computed from the content width of this frame's rect.
        float Col(int n) => Mathf.Max(40f, Mathf.Floor((m_cw - 6f - 4f * (n - 1)) / Mathf.Max(1, n)));

        // One row's buttons: BeginHorizontal + flexible space + EndHorizontal, wrapping to a
        // fresh row every `cols`.
        int m_bCols, m_bI;

        /// <summary>
        /// Opens a row group for Bt. Every BRow must be closed by BEnd, or the layout groups end up
        /// unbalanced.
        /// </summary>
        void BRow(int cols)
        {
            m_bCols = Mathf.Max(1, cols);
            m_bI = 0;
            GUILayout.BeginHorizontal();
        }

        /// <summary>
        /// Wraps to a new horizontal group each time m_bCols buttons have been placed. Nine buttons
        /// with four columns give rows of 4, 4 and 1.
        /// </summary>
        bool Bt(string label, bool on = false)
        {
            if (m_bI > 0 && m_bI % m_bCols == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
            }
            m_bI++;
            // The single | evaluates FefPadGui.Layout() for every button, whether or not it was
            // clicked. The width comes from Col: with m_cw = 800 and four columns, that is
            // floor((800 - 6 - 12) / 4) = 195.
            return GUILayout.Button(FefLoc.L(label), on ? s_btnOn : s_btn,
                GUILayout.Width(Col(m_bCols)), GUILayout.MinHeight(34f)) | FefPadGui.Layout();
        }

        /// <summary>
        /// The flexible space keeps a short last row left-aligned, and then the row opened by BRow
        /// or Bt is closed.
        /// </summary>
        static void BEnd() { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); }

        /// <summary>
        /// A fixed-width button for hand-built rows, outside the BRow and Bt column count.
        /// </summary>
        static bool BW(string label, float w, bool on = false) =>
            GUILayout.Button(FefLoc.L(label), on ? s_btnOn : s_btn, GUILayout.Width(w), GUILayout.MinHeight(34f))
            | FefPadGui.Layout();

        /// <summary>
        /// A section heading with 10 units of space above it.
        /// </summary>
        static void H(string text)
        {
            GUILayout.Space(10f);
            GUILayout.Label(FefLoc.L(text), FefImgui.Header);
        }

        static void S(string text) => GUILayout.Label(FefLoc.L(text), FefImgui.Small);

        /// <summary>
        /// The label takes LW and the field fills the rest of the content width, never less than
        /// 80.
        /// </summary>
        string LField(string label, string v, string placeholder)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(label), FefImgui.Small, GUILayout.Width(LW), GUILayout.Height(30f));
            v = FefImgui.TextField(v, Mathf.Max(80f, m_cw - LW - 12f), placeholder);
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// Returns the button click only. Callers check that the text is non-empty before sending
        /// anything.
        /// </summary>
        bool FieldButton(ref string v, string placeholder, string button, float bw = 200f)
        {
            GUILayout.BeginHorizontal();
            v = FefImgui.TextField(v, Mathf.Max(80f, m_cw - bw - 12f), placeholder);
            bool go = BW(button, bw);
            GUILayout.EndHorizontal();
            return go;
        }

        // A small count editor: label, minus, value, plus.
        static int Step(string label, int v, int min, int max, int step = 1)
        {
            // Draws no horizontal group of its own, so callers wrap a run of Steps in
            // BeginHorizontal. The value is clamped at each end: Step("XP", 100, 10, 100000, 50)
            // gives 50 after "-".
            GUILayout.Label(FefLoc.L(label), FefImgui.Small, GUILayout.Width(84f), GUILayout.Height(30f));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(30f), GUILayout.Height(30f))
                | FefPadGui.Layout()) v = Mathf.Max(min, v - step);
            GUILayout.Label(FefLoc.L(v.ToString(CultureInfo.InvariantCulture)), FefImgui.Value,
                GUILayout.Width(50f), GUILayout.Height(30f));
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(30f), GUILayout.Height(30f))
                | FefPadGui.Layout()) v = Mathf.Min(max, v + step);
            GUILayout.Space(8f);
            return v;
        }

        // Command arguments take words joined by spaces: newlines become spaces, trim. One-token
        // values (a creature, a skill, a chapter name) drop the spaces too, so a typed
        // "giant rat" works like the console's "giant_rat".
        static string Q(string s) => (s ?? "").Replace('\n', ' ').Trim();
        /// <summary>
        /// Makes a value a single token: "giant rat\n" becomes "giant_rat".
        /// </summary>
        static string One(string s) => Q(s).Replace(' ', '_');

        // "Grid": one pick from `items`, in a grid of up to `maxCols`. Value is the pick, not index.
        string Grid(IList<string> items, string selected, int maxCols, float minW = 150f,
            Func<string, string> label = null)
        {
            // Returns the clicked item, or null when nothing was clicked or the list is null or
            // empty.
            if (items == null || items.Count == 0) return null;
            // Fits as many columns of at least minW as the width allows, capped at maxCols. With
            // m_cw = 800 and minW = 150, 804 / 154 gives 5, clamped to 4 columns of 195.
            int cols = Mathf.Clamp(Mathf.FloorToInt((m_cw + 4f) / (minW + 4f)), 1, Mathf.Max(1, maxCols));
            float w = Col(cols);
            string picked = null;
            for (int i = 0; i < items.Count; i += cols)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(items.Count, i + cols); j++)
                {
                    // Highlighting compares by string, so a selected value that is not in the list
                    // highlights nothing.
                    var it = items[j];
                    if (GUILayout.Button(FefLoc.L(label != null ? label(it) : it),
                        it == selected ? s_btnOn : s_btn, GUILayout.Width(w), GUILayout.MinHeight(32f))
                        | FefPadGui.Layout()) picked = it;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            return picked;
        }

        /// <summary>
        /// "all" becomes "me" for commands that need a place, so group spawns and encounters appear
        /// in front of the DM.
        /// </summary>
        string TargetOrMe => m_target == "all" ? "me" : m_target;

        // Picks the target player: everyone, self, or any online player in reach right now.
        void TargetBar()
        {
            // "me" is removed from the names. The local player's name is inserted second, after
            // the first name returned, or first when the list is empty.
            var names = FefAdmin.PlayerNames(true).Where(n => n != "me").ToList();
            var me = Player.m_localPlayer;
            if (me != null && !names.Contains(me.GetPlayerName()))
                names.Insert(names.Count > 0 ? 1 : 0, me.GetPlayerName());
            // A target who is no longer listed, for example after leaving, falls back to "all".
            if (!names.Contains(m_target)) m_target = "all";
            GUILayout.Label(FefLoc.L("Target player: " + (m_target == "all" ? "everyone" : m_target)),
                FefImgui.Small);
            var picked = Grid(names, m_target, 4, 150f, n => n == "all" ? "Everyone" : n);
            if (picked != null) m_target = picked;
        }

        // ------------------------------------------------------------ Search

        /// <summary>Lowercase, with spaces, tabs, underscores, dashes, apostrophes and '|'
        /// squeezed out: "Giant_Rat" -> "giantrat".</summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // For example, "Orc-Chief's Axe" becomes "orcchiefsaxe".
            var b = new StringBuilder(s.Length);
            foreach (var c in s)
                switch (c)
                {
                    case ' ': case '_': case '-': case '\'': case '\t': break;
                    case '|': break; // a collected index joins its parts with this
                    default: b.Append(char.ToLowerInvariant(c)); break;
                }
            return b.ToString();
        }

        /// <summary>
        /// Splits on spaces, tabs and commas, then squeezes each word, so "giant rat, wolf" gives
        /// "giant", "rat" and "wolf". Words that squeeze to nothing are dropped.
        /// </summary>
        static string[] Terms(string query) =>
            (query ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Norm).Where(t => t.Length > 0).ToArray();

        /// <summary>True when every word in the query appears, squeezed, in any of the texts.</summary>
        public static bool Matches(string query, params string[] texts)
        {
            var terms = Terms(query);
            // An empty query matches everything.
            if (terms.Length == 0) return true;
            // Terms are squeezed and never contain '|', so no term can match across two joined
            // texts.
            var all = string.Join("|", (texts ?? new string[0]).Select(Norm));
            foreach (var t in terms) if (all.IndexOf(t, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>One creature or item: what to spawn or hand over, and what it's called.</summary>
        public class Entry
        {
            /// <summary>
            /// The value sent to commands: a prefab or bestiary id.
            /// </summary>
            public string Id;
            public string Name;
            public string NId;    // normalized id, e.g. "giantrat"
            public string NName;  // normalized name, e.g. "rottenmeat"
            /// <summary>
            /// Built by MakeEntry from the squeezed id, the squeezed name and, for bestiary
            /// creatures, the squeezed prefab name.
            /// </summary>
            public string Key;    // everything matchable, normalized, '|'-separated

            /// <summary>
            /// Shows the name alone when it squeezes to the id, otherwise the name with the id in
            /// brackets: Name "Giant Rat" with Id "Rat_Big" gives "Giant Rat (Rat_Big)". An empty
            /// name shows the id.
            /// </summary>
            public string Label =>
                string.IsNullOrEmpty(Name) ? Id :
                (NName == NId ? Name : Name + " (" + Id + ")");
        }

        /// <summary>
        /// Runs a token through the game's Localization. It returns the token itself when no
        /// instance exists or localizing throws, and an empty string for an empty token.
        /// </summary>
        static string Loc(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        static Entry MakeEntry(string id, string name, string prefab = null)
        {
            // A name that is empty or still begins with "$" (not localized) is replaced by the id.
            if (string.IsNullOrEmpty(name) || name.StartsWith("$")) name = id;
            var e = new Entry { Id = id, Name = name, NId = Norm(id), NName = Norm(name) };
            // The prefab part is added only when one is given, so a bestiary creature is also
            // found by its prefab name.
            e.Key = e.NId + "|" + e.NName + (string.IsNullOrEmpty(prefab) ? "" : "|" + Norm(prefab));
            return e;
        }

        // The collected lists, keyed by what they were built from, so a rebuild
        // is picked up the next time the window asks.
        static int s_creatureScene = -2, s_itemCount = -2;
        /// <summary>
        /// The -2 starting counts match no real count. -1 is used for "no scene" and "no item
        /// database".
        /// </summary>
        static List<Entry> s_creatureIndex, s_itemIndex;

        /// <summary>Every creature to spawn: the bestiary's (our names) plus anything else
        /// the game carries, named by the game or by its id.</summary>
        public static List<Entry> CreatureIndex()
        {
            // The prefab count is the cache key: the index is rebuilt whenever ZNetScene's prefab
            // count changes, or becomes available.
            int scene = -1;
            try { if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null) scene = ZNetScene.instance.m_prefabs.Count; }
            catch { }
            // Returns the same list object while the cache holds, which lets callers detect a
            // rebuild by reference.
            if (s_creatureIndex != null && scene == s_creatureScene) return s_creatureIndex;
            s_creatureScene = scene;

            // Bestiary entries go in first, keyed case-insensitively, so they win over a game
            // prefab with the same id.
            var byPrefab = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in FefBestiaryData.All)
                if (m != null && !string.IsNullOrEmpty(m.Id) && !byPrefab.ContainsKey(m.Id))
                    byPrefab[m.Id] = MakeEntry(m.Id, m.Name, m.PrefabName);
            try
            {
                if (scene >= 0)
                    foreach (var p in ZNetScene.instance.m_prefabs)
                    {
                        // Skips null prefabs, prefabs named with "FEF_", and ids already listed.
                        if (p == null || p.name.StartsWith("FEF_") || byPrefab.ContainsKey(p.name)) continue;
                        var ch = p.GetComponent<Character>();
                        // Only prefabs with a Character component that are not players are kept.
                        if (ch == null || p.GetComponent<Player>() != null) continue;
                        byPrefab[p.name] = MakeEntry(p.name, Loc(ch.m_name));
                    }
            }
            catch { }
            // Sorted by id, case-insensitively. An empty query in Search shows the first entries
            // in this order.
            s_creatureIndex = byPrefab.Values.OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase).ToList();
            return s_creatureIndex;
        }

        /// <summary>Every item the game carries, by its prefab name, worded by its own name.</summary>
        public static List<Entry> ItemIndex()
        {
            // The item count is the cache key. It is -1 while ObjectDB or its item list is
            // missing.
            var db = ObjectDB.instance;
            int count = db != null && db.m_items != null ? db.m_items.Count : -1;
            if (s_itemIndex != null && count == s_itemCount) return s_itemIndex;
            s_itemCount = count;

            var list = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no items, the cached index is an empty list until the count changes.
            if (count > 0)
                foreach (var go in db.m_items)
                {
                    // Null objects are skipped, and repeat names are skipped case-insensitively,
                    // so ToDictionary on shown ids never sees a duplicate.
                    if (go == null || !seen.Add(go.name)) continue;
                    var drop = go.GetComponent<ItemDrop>();
                    // Only objects with an ItemDrop count as items.
                    if (drop == null) continue;
                    var name = drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? Loc(drop.m_itemData.m_shared.m_name) : "";
                    list.Add(MakeEntry(go.name, name));
                }
            s_itemIndex = list.OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase).ToList();
            return s_itemIndex;
        }

        /// <summary>Every term has to appear in the entry. Exact matches first, then prefix
        /// matches, then the rest, each by name.</summary>
        public static List<Entry> Search(List<Entry> index, string query, int max, out int total)
        {
            // A null index gives an empty result with a total of 0.
            total = 0;
            if (index == null) return new List<Entry>();
            var terms = Terms(query);
            // An empty query returns the first max entries in index order, with the total set to
            // the whole index size.
            if (terms.Length == 0) { total = index.Count; return index.Take(max).ToList(); }
            // The whole query squeezed, used for ranking: "giant rat" becomes "giantrat".
            var whole = Norm(query);
            var hits = new List<KeyValuePair<int, Entry>>();
            foreach (var e in index)
            {
                bool ok = true;
                foreach (var t in terms) if (e.Key.IndexOf(t, StringComparison.Ordinal) < 0) { ok = false; break; }
                if (!ok) continue;
                // Rank 0 is an exact id or name match, 1 a prefix match, 2 anything else. For the
                // query "wolf", id "Wolf" ranks 0, "Wolf_Cub" ranks 1, and "Hill_Wolf" ranks 2.
                int rank = e.NId == whole || e.NName == whole ? 0
                    : e.NId.StartsWith(whole, StringComparison.Ordinal)
                      || e.NName.StartsWith(whole, StringComparison.Ordinal) ? 1 : 2;
                hits.Add(new KeyValuePair<int, Entry>(rank, e));
            }
            // The total counts every hit before max is applied, so MatchLine can say how many were
            // cut.
            total = hits.Count;
            // Within a rank, entries sort by name case-insensitively, and only the first max are
            // returned.
            return hits.OrderBy(h => h.Key).ThenBy(h => h.Value.Name, StringComparer.OrdinalIgnoreCase)
                       .Take(max).Select(h => h.Value).ToList();
        }

        public static List<Entry> SearchCreatures(string query, int max, out int total) =>
            Search(CreatureIndex(), query, max, out total);

        public static List<Entry> SearchItems(string query, int max, out int total) =>
            Search(ItemIndex(), query, max, out total);

        /// <summary>Every command whose words or help text match, prefix matches first.</summary>
        public static List<FefCmd> SearchCommands(string query)
        {
            // An empty query returns every command in FefAdmin.Cmds order.
            if (Terms(query).Length == 0) return FefAdmin.Cmds.ToList();
            var whole = Norm(query);
            // Matches against the command words and help text together. Commands whose words start
            // with the whole squeezed query come first, and OrderBy keeps the original order
            // within each group.
            return FefAdmin.Cmds.Where(c => Matches(query, string.Join(" ", c.Words), c.Help ?? ""))
                .OrderBy(c => Norm(string.Join(" ", c.Words)).StartsWith(whole, StringComparison.Ordinal) ? 0 : 1)
                .ToList();
        }

        /// <summary>The line under a search field: "N matches (showing M - type more to narrow it
        /// down)." or "No ... match.".</summary>
        static string MatchLine(int total, int shown, string what)
        {
            // For example, total 60 with 48 shown gives "60 matches (showing 48 - type more to
            // narrow it down).". When shown equals total, the bracket is left out.
            switch (total)
            {
                case 1: return "1 match.";
                case 0: return "No " + what + " match.";
            }
            return total + " matches" + (shown < total
                ? " (showing " + shown + " - type more to narrow it down)." : ".");
        }

        /// <summary>
        /// The window callback. The finally ensures FefPadGui.End runs even when DrawBody throws.
        /// </summary>
        void Draw(int id)
        {
            FefPadGui.Begin("dm");
            try { DrawBody(); }
            finally { FefPadGui.End(); }
        }

        void DrawBody()
        {
            EnsureStyles();
            // Content width for this frame, set before any layout so every row in the window
            // sizes to the actual rect.
            m_cw = Mathf.Max(300f, m_rect.width - 2f * Pad - 24f);
            // Close is only recorded here and acted on at the end of DrawBody, so the rest of the
            // window finishes laying out this frame.
            bool close = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Dungeon Master"), FefImgui.Title, GUILayout.Height(40f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L("Close (F9)"), FefImgui.Button, GUILayout.Width(LW),
                GUILayout.Height(36f)) | FefPadGui.Layout()) close = true;
            GUILayout.EndHorizontal();

            // Tabs: even widths from the window's width.
            float tabW = Mathf.Floor((m_rect.width - 2f * Pad - 6f - 4f * (Tabs.Length - 1)) / Tabs.Length);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // | binds tighter than &&, so Layout() runs for every tab and only a click on a
                // different tab switches. Switching resets the content scroll and drops text
                // focus.
                if (GUILayout.Toggle(m_tab == i, FefLoc.L(Tabs[i]), m_tab == i ? FefImgui.BigButton : FefImgui.Button,
                    GUILayout.Width(tabW), GUILayout.Height(38f)) | FefPadGui.Layout() && m_tab != i)
                {
                    m_tab = i;
                    m_scroll = Vector2.zero;
                    GUIUtility.keyboardControl = 0;
                }
            }
            GUILayout.EndHorizontal();

            // The tab's content scrolls; the log below it has its own scroll view.
            float logH = Mathf.Clamp(m_rect.height * 0.18f, 80f, 160f);
            // Content height is what is left after the title, tabs, log header, margins and, when
            // shown, the log. At height 680: logH = 122.4 and scrollH = 680 - 196 - 130.4 = 353.6,
            // never below 140.
            float scrollH = Mathf.Max(140f, m_rect.height - 44f - 48f - 48f - 44f - (m_logHidden ? 0f : logH + 8f) - 12f);
            m_scroll = GUILayout.BeginScrollView(m_scroll, false, true, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.Height(scrollH));
            FefPadGui.BeginScroll();
            // Fixes the content column at m_cw, which every row helper sizes against.
            GUILayout.BeginVertical(GUILayout.Width(m_cw));
            try
            {
                switch (m_tab)
                {
                    case 0: CampaignTab(); break;
                    case 1: EncounterTab(); break;
                    case 2: PlayersTab(); break;
                    case 3: WorldTab(); break;
                    default: EverythingTab(); break;
                }
            }
            catch (Exception e) { GUILayout.Label(FefLoc.L("(" + e.Message + ")"), FefImgui.Small); }
            GUILayout.Space(8f);
            GUILayout.EndVertical();
            FefPadGui.EndScroll(ref m_scroll, scrollH);
            GUILayout.EndScrollView();

            // Log: command output, copied to the clipboard on demand.
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Log"), FefImgui.Header, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L(m_logHidden ? "Show" : "Hide"), FefImgui.Button,
                GUILayout.Width(90f), GUILayout.Height(30f)) | FefPadGui.Layout()) m_logHidden = !m_logHidden;
            // Copy takes the whole stored log, not just the lines drawn below.
            if (GUILayout.Button(FefLoc.L("Copy"), FefImgui.Button, GUILayout.Width(90f), GUILayout.Height(30f)))
                GUIUtility.systemCopyBuffer = string.Join("\n", s_log);
            if (GUILayout.Button(FefLoc.L("Clear"), FefImgui.Button, GUILayout.Width(90f), GUILayout.Height(30f)))
                s_log.Clear();
            GUILayout.EndHorizontal();
            if (!m_logHidden)
            {
                m_logScroll = GUILayout.BeginScrollView(m_logScroll, false, true, GUIStyle.none,
                    GUI.skin.verticalScrollbar, GUILayout.Height(logH));
                // Draws at most the newest 120 of the stored lines.
                for (int i = Mathf.Max(0, s_log.Count - 120); i < s_log.Count; i++)
                    GUILayout.Label(FefLoc.L(s_log[i]), FefImgui.Small);
                GUILayout.EndScrollView();
            }

            // The grip sits in the bottom-right corner, inside the window padding.
            ResizeGrip(new Rect(m_rect.width - Pad, m_rect.height - Pad, 22f, 22f));
            // The top 44 units act as a drag bar. This is called after the title-row buttons so
            // they keep their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 44));
            // Closing here, after all drawing, leaves this frame's layout complete.
            if (close) SetOpen(false);
        }

        /// <summary>
        /// The grip takes hot control on a left press inside it, so later drags reach it even once
        /// the mouse leaves the grip.
        /// </summary>
        void ResizeGrip(Rect grip)
        {
            var e = Event.current;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && grip.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        // Records the mouse position and window size at the press. Every drag
                        // measures from these, not from the previous frame.
                        m_resizeFrom = e.mousePosition;
                        m_resizeSize = new Vector2(m_rect.width, m_rect.height);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        var delta = e.mousePosition - m_resizeFrom;
                        // New size = size at the press + mouse movement. Starting at 1000 by 680
                        // and dragging (+50, -30) gives 1050 by 650, which ClampRect then bounds.
                        m_resizeTo = m_resizeSize + delta;
                        m_hasResize = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Releasing ends the drag, but only for the grip's own press.
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    var old = GUI.color;
                    GUI.color = new Color(FefImgui.Orange.r, FefImgui.Orange.g, FefImgui.Orange.b, 0.75f);
                    // Draws six 3-unit dots in a stepped triangle (1 + 2 + 3) toward the corner,
                    // at 75% opacity, then restores the GUI colour.
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j <= i; j++)
                            GUI.DrawTexture(new Rect(grip.xMax - 5f - (i - j) * 6f, grip.yMax - 5f - j * 6f, 3f, 3f),
                                FefImgui.White);
                    GUI.color = old;
                    break;
            }
        }

        // ------------------------------------------------------------ Tabs

        void CampaignTab()
        {
            // With a campaign that has chapters, it shows management buttons. Otherwise it shows
            // the build form. The session, quest, narration, challenge and milestone sections
            // follow in both cases.
            var camp = FefRealmPlus.Campaign;
            if (camp != null && camp.Chapters.Count > 0)
            {
                GUILayout.Label(FefLoc.L(camp.Name + (string.IsNullOrEmpty(camp.Villain) ? "" : "  -  against " + camp.Villain)),
                    FefImgui.Header);
                // The chapter number is capped at the chapter count. With Current = 5 of 5 it
                // shows "Chapter 5 of 5 (finished)".
                S("Chapter " + Mathf.Min(camp.Current + 1, camp.Chapters.Count) + " of " + camp.Chapters.Count
                  + (camp.Current >= camp.Chapters.Count ? " (finished)" : ""));
                for (int i = 0; i < camp.Chapters.Count; i++)
                {
                    var ch = camp.Chapters[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(FefLoc.L(ch.Done ? "done" : i == camp.Current ? "NOW" : ""),
                        i == camp.Current ? s_count : FefImgui.Small, GUILayout.Width(50f));
                    GUILayout.Label(FefLoc.L((i + 1) + ". " + ch.Title + (string.IsNullOrEmpty(ch.Goal) ? "" : "  -  " + ch.Goal)),
                        FefImgui.Body, GUILayout.Width(Mathf.Max(100f, m_cw - 50f - 150f - 14f)));
                    // Chapter numbers in commands are 1-based, so row i sends i + 1.
                    if (BW("Send party", 150f)) Run("campaign goto " + (i + 1));
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4f);
                BRow(4);
                if (Bt("Advance (chapter won)", true)) Run("campaign advance");
                if (Bt("Back one chapter")) Run("campaign back");
                if (Bt("Party to the hub")) Run("campaign goto hub");
                if (Bt("Party to this chapter")) Run("campaign goto");
                BEnd();
                S("Win this chapter by:");
                BRow(4);
                foreach (var outcome in new[] { "killed", "spared", "recruited", "bribed" })
                    if (Bt(outcome)) Run("campaign outcome " + outcome);
                BEnd();
                S("Look at:");
                BRow(4);
                if (Bt("Status")) Run("campaign status");
                if (Bt("Session planner")) Run("campaign plan");
                if (Bt("Doom clock")) Run("campaign doom");
                if (Bt("Prophecy")) Run("campaign prophecy");
                if (Bt("Choices")) Run("campaign choices");
                if (Bt("Campaign map")) Run("campaign map");
                BEnd();
                GUILayout.BeginHorizontal();
                // Two clicks are needed: the first arms m_confirmRemove and relabels the button,
                // the second sends "campaign remove".
                if (BW(m_confirmRemove ? "Really end the campaign?" : "End campaign", 280f, m_confirmRemove))
                {
                    if (m_confirmRemove) { Run("campaign remove"); m_confirmRemove = false; }
                    else m_confirmRemove = true;
                }
                if (m_confirmRemove && BW("No, keep it", 160f)) m_confirmRemove = false;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            else
            {
                H("Start a campaign");
                S("A hub tavern and a chain of Realm Forge places ending in the villain's lair. Same seed = same campaign.");
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Seed"), FefImgui.Small, GUILayout.Width(LW), GUILayout.Height(30f));
                // Leaves room for the label on the left and the Random button on the right. Input
                // is limited to 40 characters.
                m_seed = FefImgui.TextField(m_seed, Mathf.Max(80f, m_cw - LW - LW - 14f), "Any word, e.g. dragonfall", 40);
                if (BW("Random", LW))
                {
                    // Produces "camp" plus a number from 1000 to 99998, then drops focus so the
                    // field shows the new value.
                    m_seed = "camp" + UnityEngine.Random.Range(1000, 99999);
                    GUIUtility.keyboardControl = 0;
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                m_buildLevel = Step("level", m_buildLevel, 1, PlayerLevel.MaxLevel);
                m_buildChapters = Step("chapters", m_buildChapters, 3, 12);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The seed is sent as one token, so "dragon fall" becomes "dragon_fall".
                bool hasSeed = One(m_seed).Length > 0;
                BRow(4);
                // The button is always drawn, so the row layout does not change. Without a seed, a
                // click does nothing.
                if (Bt(hasSeed ? "Preview" : "Preview (type a seed)") & hasSeed)
                    Run("campaign roll " + One(m_seed) + " " + m_buildLevel + " " + m_buildChapters);
                if (Bt(hasSeed ? "Build it" : "Build (type a seed)", true) & hasSeed)
                    Run("campaign build " + One(m_seed) + " " + m_buildLevel + " " + m_buildChapters);
                if (Bt("Hand-written files")) Run("campaign files");
                if (Bt("Past campaigns")) Run("campaign legacy");
                BEnd();
            }

            H("Session");
            BRow(4);
            if (Bt("Start session")) Run("session start");
            if (Bt("End session")) Run("session end");
            if (Bt("Recap (copies it)")) Run("recap");
            if (Bt("Journal")) Run("journal");
            if (Bt("Previously...")) Run("previously");
            BEnd();

            H("Quests");
            // Loops over a copy, so the quest list can change during the loop when Done or Remove
            // runs.
            foreach (var q in FefCampaign.Quests.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L((q.Done ? "[done] " : "") + "#" + q.Id + "  " + q.Text),
                    q.Done ? FefImgui.Small : FefImgui.Body, GUILayout.Width(Mathf.Max(100f, m_cw - 208f - 14f)));
                if (!q.Done)
                {
                    if (BW("Done", 100f)) Run("quest done " + q.Id);
                }
                else GUILayout.Space(104f);
                if (BW("Remove", 100f)) Run("quest remove " + q.Id);
                GUILayout.EndHorizontal();
            }
            if (FefCampaign.Quests.Count == 0) S("No quests yet.");
            if (FieldButton(ref m_quest, "New quest, e.g. Find the lost hammer", "Add quest") && Q(m_quest).Length > 0)
            {
                Run("quest add " + Q(m_quest));
                m_quest = "";
            }
            BRow(4);
            if (Bt("Refresh the list")) Run("quest list");
            BEnd();

            H("Narration");
            GUILayout.BeginHorizontal();
            m_announce = FefImgui.TextArea(m_announce, Mathf.Max(80f, m_cw - 200f - 12f),
                "Narration: shown on every player's screen, as long as you like", 2, 6);
            // The click is stored and the row closed before Run, so the horizontal group is
            // balanced either way.
            bool announce = BW("Announce to all", 200f);
            GUILayout.EndHorizontal();
            if (announce && Q(m_announce).Length > 0)
            {
                Run("announce " + Q(m_announce));
                m_announce = "";
            }
            GUILayout.BeginHorizontal();
            m_npcName = FefImgui.TextField(m_npcName, 170f, "NPC name", 30);
            m_npcText = FefImgui.TextArea(m_npcText, Mathf.Max(80f, m_cw - 170f - 200f - 16f), "What they say", 2, 6);
            bool speak = BW("Speak as NPC", 200f);
            GUILayout.EndHorizontal();
            // The NPC name is one token and the text can be several words. Only the text is
            // cleared, so the same NPC can keep talking.
            if (speak && One(m_npcName).Length > 0 && Q(m_npcText).Length > 0)
            {
                Run("npc " + One(m_npcName) + " " + Q(m_npcText));
                m_npcText = "";
            }
            if (FieldButton(ref m_choice, "A choice the party made", "Write a choice") && Q(m_choice).Length > 0)
            {
                Run("campaign choice " + Q(m_choice));
                m_choice = "";
            }
            if (FieldButton(ref m_note, "A note for everyone's journal", "Journal note") && Q(m_note).Length > 0)
            {
                Run("note " + Q(m_note));
                m_note = "";
            }
            if (FieldButton(ref m_pin, "Map pin label (placed where you stand)", "Pin here for all") && Q(m_pin).Length > 0)
            {
                Run("pin " + Q(m_pin));
                m_pin = "";
            }

            H("Skill challenges and set pieces");
            GUILayout.BeginHorizontal();
            m_chS = Step("successes", m_chS, 1, 12);
            m_chF = Step("failures", m_chF, 1, 6);
            m_chDc = Step("DC", m_chDc, 5, 30);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            m_chName = LField("Challenge name", m_chName, "Optional, e.g. Cross the bog");
            BRow(3);
            if (Bt("Start challenge", true))
                Run("challenge start " + m_chS + " " + m_chF + " " + m_chDc
                    + (Q(m_chName).Length > 0 ? " " + Q(m_chName) : ""));
            if (Bt("Status")) Run("challenge");
            if (Bt("End")) Run("challenge end");
            BEnd();
            S("Set pieces (at the DC above):");
            BRow(3);
            foreach (var piece in new[] { "trial", "heist", "chase" })
                if (Bt(piece)) Run("setpiece " + piece + " " + m_chDc);
            BEnd();

            H("Milestone (Milestone leveling)");
            TargetBar();
            BRow(2);
            // Sends the target name as it stands, including the literal "all".
            if (Bt("Milestone: " + (m_target == "all" ? "everyone" : m_target) + " gains a level", true))
                Run("milestone " + m_target);
            BEnd();
        }

        void EncounterTab()
        {
            // Difficulty buttons come from FefDm.Difficulties. "medium" is highlighted and each
            // label gets a capital first letter: "deadly" shows as "Deadly".
            TargetBar();
            S("Encounters and spawns appear in front of the player picked (Everyone = in front of you).");
            H("Rules encounter (2014 budget for the players near them)");
            BRow(4);
            foreach (var d in FefDm.Difficulties)
                if (Bt(char.ToUpper(d[0]) + d.Substring(1), d == "medium"))
                    Run("encounter " + TargetOrMe + " " + d);
            if (Bt("Rate the fight")) Run("encounter rate");
            BEnd();

            H("Spawn a creature");
            m_creatureSearch = FefImgui.SearchField(m_creatureSearch, m_cw - 6f,
                "Search creatures: name or id (greyd, wolf, giant rat...)");
            var creatures = CreatureIndex();
            // Results are only recomputed on the Layout event, so the grid has the same buttons
            // for the Layout pass and the events that follow in the same frame.
            if (Event.current.type == EventType.Layout && (m_crQ != m_creatureSearch || m_crIdx != creatures))
            {
                m_crQ = m_creatureSearch;
                m_crIdx = creatures;
                // Shows 24 entries when the query is empty and up to 48 when searching.
                m_crShown = SearchCreatures(m_creatureSearch, Q(m_creatureSearch).Length == 0 ? 24 : 48, out m_crCount);
            }
            bool searching = Q(m_creatureSearch).Length != 0;
            GUILayout.Label(FefLoc.L(searching
                    ? MatchLine(m_crCount, m_crShown.Count, "creatures")
                    : "Type to search " + creatures.Count + " creatures (the bestiary and the game's own)."),
                searching ? s_count : FefImgui.Small);
            // Maps each shown id to its display label. Ids are unique case-insensitively, so
            // ToDictionary does not meet a duplicate key.
            var byId = m_crShown.ToDictionary(e => e.Id, e => e.Label, StringComparer.OrdinalIgnoreCase);
            // The grid works on ids, so m_creature holds the id that gets spawned, while the
            // button shows the label.
            var picked = Grid(m_crShown.Select(e => e.Id).ToList(), m_creature, 4, 170f,
                x => byId.TryGetValue(x, out var l) ? l : x);
            if (picked != null) m_creature = picked;
            GUILayout.BeginHorizontal();
            m_count = Step("count", m_count, 1, 20);
            m_level = Step("stars", m_level, 1, 10);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(2);
            // Without a picked creature, the primary button only prompts and sends nothing.
            if (Bt(m_creature.Length > 0 ? "Spawn " + m_count + " x " + m_creature : "Pick a creature above", true)
                && m_creature.Length > 0)
                Run("spawn " + TargetOrMe + " " + m_creature + " " + m_count + " " + m_level);
            if (Bt("Despawn all DM spawns")) Run("despawn");
            BEnd();

            H("The wilds");
            BRow(3);
            if (Bt("Wild encounter now")) Run("wild encounter");
            if (Bt("Clear the wild")) Run("wild clear");
            if (Bt("Wild status")) Run("wild");
            BEnd();
            GUILayout.BeginHorizontal();
            m_waves = Step("siege waves", m_waves, 1, 10);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(3);
            foreach (var s in new[] { "easy", "medium", "hard" })
                if (Bt("Siege: " + s, m_siege == s)) m_siege = s;
            BEnd();
            BRow(2);
            if (Bt("Start a " + m_siege + " siege (" + m_waves + " waves)", true))
                Run("siege start " + m_waves + " " + m_siege);
            if (Bt("End siege")) Run("siege end");
            BEnd();

            H("Turn-based fights");
            BRow(4);
            if (Bt("Start a fight here", true)) Run("combat start");
            if (Bt("DM combat window")) Run("combat window");
            if (Bt("Initiative order")) Run("combat list");
            if (Bt("Add my target")) Run("combat add target");
            if (Bt("Play monster turns: on")) Run("combat control on");
            if (Bt("Play monster turns: off")) Run("combat control off");
            if (Bt("Free roam: on")) Run("combat freeroam on");
            if (Bt("Free roam: off")) Run("combat freeroam off");
            if (Bt("+30 s this turn")) Run("combat addtime 30");
            BEnd();
            S("Turn-based fights happen in:");
            BRow(3);
            if (Bt("No fights")) Run("combat mode off");
            if (Bt("Realm places")) Run("combat mode realms");
            if (Bt("Everywhere")) Run("combat mode everywhere");
            BEnd();

            H("Freeze");
            BRow(4);
            if (Bt("Freeze my target")) Run("freeze target");
            if (Bt("Unfreeze my target")) Run("unfreeze target");
            if (Bt("Freeze all creatures")) Run("freeze creatures");
            if (Bt("Unfreeze creatures")) Run("unfreeze creatures");
            if (Bt("Timestop on")) Run("timestop on");
            if (Bt("Timestop off")) Run("timestop off");
            if (Bt("What's frozen")) Run("freeze status");
            BEnd();
        }

        void PlayersTab()
        {
            TargetBar();
            // t can be "all" and is sent as it stands. Only Info swaps "all" for "me".
            var t = m_target;
            H("The player");
            var me = Player.m_localPlayer;
            BRow(4);
            if (Bt("Info")) Run("info " + TargetOrMe);
            if (Bt("Party sheets")) Run("sheet");
            if (Bt("Heal", true)) Run("heal " + t);
            if (Bt("Revive")) Run("revive " + t);
            if (Bt("Freeze")) Run("freeze " + t);
            if (Bt("Unfreeze")) Run("unfreeze " + t);
            // For "all" it sends gather. For one player it teleports them 2 units in front of the
            // DM and 0.5 up. Invariant culture keeps '.' as the decimal point: standing at (10, 5,
            // 3) facing +z gives "teleport Name 10.0 5.5 5.0".
            if (Bt("Bring to me") && me != null)
            {
                if (t == "all") Run("gather");
                else
                {
                    var pos = me.transform.position + me.transform.forward * 2f;
                    Run(string.Format(CultureInfo.InvariantCulture, "teleport {0} {1:0.0} {2:0.0} {3:0.0}",
                        t, pos.x, pos.y + 0.5f, pos.z));
                }
            }
            if (Bt("Go to them") && me != null && t != "all")
            {
                // Looks the player up case-insensitively among the players this client can see. If
                // they are not found, a log hint is written instead.
                var them = Player.GetAllPlayers().FirstOrDefault(p =>
                    p != null && p.GetPlayerName().Equals(t, StringComparison.OrdinalIgnoreCase));
                if (them == null)
                    Log("fef: " + t + " is too far away to see from here - use Bring to me instead.");
                else
                {
                    // Lands the DM 2 units behind the target and 0.5 up.
                    var pos = them.transform.position - them.transform.forward * 2f;
                    Run(string.Format(CultureInfo.InvariantCulture, "teleport me {0:0.0} {1:0.0} {2:0.0}",
                        pos.x, pos.y + 0.5f, pos.z));
                }
            }
            if (Bt("Give Inspiration")) Run("inspire " + t);
            if (Bt("Take Inspiration")) Run("uninspire " + t);
            BEnd();

            H("Checks and saves");
            S("Skill:");
            // Skill names come straight from the Skill enum, so they are valid arguments to check
            // and passive.
            var skill = Grid(Enum.GetNames(typeof(Skill)).ToList(), m_skill, 4, 150f);
            if (skill != null) m_skill = skill;
            S("Ability (checks and saving throws):");
            var abil = Grid(Abils, m_skill, 6, 80f);
            if (abil != null) m_skill = abil;
            GUILayout.BeginHorizontal();
            m_dc = Step("DC", m_dc, 1, 30);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // An ability offers a saving throw. A skill offers its passive score instead.
            bool isAbility = Abils.Contains(m_skill);
            BRow(2);
            if (Bt("Call a " + m_skill + " check (DC " + m_dc + ")", true))
                Run("check " + t + " " + m_skill + " " + m_dc);
            if (isAbility)
            {
                if (Bt(m_skill + " saving throw (DC " + m_dc + ")"))
                    Run("save " + t + " " + m_skill + " " + m_dc);
            }
            else if (Bt("Passive " + m_skill)) Run("passive " + t + " " + m_skill);
            BEnd();

            H("Rewards");
            GUILayout.BeginHorizontal();
            // Steps by 500 from 1000 up, else by 50. So 950 goes to 1000 with "+", then 1500. From
            // 1000, "-" gives 500.
            m_xp = Step("XP", m_xp, 10, 100000, m_xp >= 1000 ? 500 : 50);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(4);
            if (Bt("Give " + m_xp + " XP", true)) Run("xp give " + t + " " + m_xp);
            if (Bt("Level +1")) Run("level add " + t + " 1");
            if (Bt("Level -1")) Run("level remove " + t + " 1");
            if (Bt("Milestone")) Run("milestone " + t);
            BEnd();
            S("Reward books (one each):");
            // No selection is kept: a click gives one book straight away.
            var book = Grid(new[] { "level", "feat", "str", "dex", "con", "int", "wis", "cha" }, null, 4, 120f);
            if (book != null) Run("token " + t + " " + book + " 1");
            S("Coins:");
            BRow(4);
            foreach (var n in new[] { 10, 50, 100, 500 })
                if (Bt("+" + n + " coins")) Run("give " + t + " Coins " + n);
            BEnd();

            S("Give an item:");
            m_itemSearch = FefImgui.SearchField(m_itemSearch, m_cw - 6f, "Search items: name or id (sword, wood, mead...)");
            var items = ItemIndex();
            if (Event.current.type == EventType.Layout && (m_itQ != m_itemSearch || m_itIdx != items))
            {
                m_itQ = m_itemSearch;
                m_itIdx = items;
                // An empty query shows no items, unlike creatures. The item count is then left
                // unchanged but not displayed.
                m_itShown = Q(m_itemSearch).Length == 0 ? new List<Entry>() : SearchItems(m_itemSearch, 40, out m_itCount);
            }
            bool searching = Q(m_itemSearch).Length > 0;
            GUILayout.Label(FefLoc.L(searching
                    ? MatchLine(m_itCount, m_itShown.Count, "items")
                    : "Type to search " + items.Count + " items by name or prefab id (Wood, SwordIron, MeadHealthMinor...)."),
                searching ? s_count : FefImgui.Small);
            if (searching)
            {
                // Same id-to-label mapping as the creature grid, so m_item holds the prefab id.
                var byId = m_itShown.ToDictionary(e => e.Id, e => e.Label, StringComparer.OrdinalIgnoreCase);
                var picked = Grid(m_itShown.Select(e => e.Id).ToList(), m_item, 4, 170f,
                    x => byId.TryGetValue(x, out var l) ? l : x);
                if (picked != null) m_item = picked;
            }
            GUILayout.BeginHorizontal();
            // Steps by 10 once the amount reaches 20, else by 1.
            m_amount = Step("amount", m_amount, 1, 999, m_amount >= 20 ? 10 : 1);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(2);
            if (Bt(m_item.Length > 0 ? "Give " + m_amount + " x " + m_item : "Pick an item above", true)
                && m_item.Length > 0)
                Run("give " + t + " " + m_item + " " + m_amount);
            BEnd();

            H("Companions and the party");
            BRow(3);
            if (Bt("Every companion")) Run("companion all");
            if (Bt("Purge offline players' companions")) Run("companion purge offline");
            if (Bt("Party list")) Run("party list");
            BEnd();
            BRow(4);
            foreach (var max in new[] { 4, 6, 8, 0 })
                if (Bt("Party max " + (max == 0 ? "no limit" : max.ToString()))) Run("party max " + max);
            BEnd();
        }

        void WorldTab()
        {
            H("Time of day");
            // The grid keeps no selection: a click sends the time command at once.
            var time = Grid(FefDm.Times, null, 4, 120f);
            if (time != null) Run("time " + time);

            H("Weather");
            // Adds "auto" to the end of the weather list, for returning to the world's own
            // weather.
            var weather = Grid(Weathers.Concat(new[] { "auto" }).ToList(), null, 4, 150f);
            if (weather != null) Run("weather " + weather);
            S("auto = the world's own weather again.");

            H("Realm Forge places");
            if (FefRealm.Records.Count == 0) S("No places built yet (fef realm build, or start a campaign).");
            // Loops over a copy, since the realm commands can change Records.
            foreach (var r in FefRealm.Records.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L((string.IsNullOrEmpty(r.Name) ? r.Seed : r.Name) + "  (level " + r.Level + ")"),
                    FefImgui.Body, GUILayout.Width(Mathf.Max(100f, m_cw - 342f - 14f)));
                // Realms are addressed by record Key. The extra "party" word sends the whole party
                // rather than only the DM.
                if (BW("Party in", 110f)) Run("realm open " + r.Key + " party");
                if (BW("Me in", 110f)) Run("realm open " + r.Key);
                if (BW("DM sheet", 110f)) Run("realm info " + r.Key);
                GUILayout.EndHorizontal();
            }
            BRow(3);
            if (Bt("World map")) Run("realm worldmap");
            if (Bt("Where am I")) Run("realm here");
            if (Bt("Send everyone back")) Run("realm close");
            if (Bt("Wandering monsters: on")) Run("realm wander on");
            if (Bt("Wandering monsters: off")) Run("realm wander off");
            BEnd();

            H("Server");
            BRow(3);
            if (Bt("Who's online")) Run("players");
            if (Bt("Check characters")) Run("server check");
            if (Bt("Races offered")) Run("race list");
            if (Bt("Classes offered")) Run("class list");
            if (Bt("Date and festivals")) Run("date");
            if (Bt("Season")) Run("season");
            BEnd();
        }

        void EverythingTab()
        {
            // While a command is picked, the tab shows its argument form in place of the list and
            // returns without drawing the list.
            if (m_cmd != null)
            {
                GUILayout.Label(m_cmd.Usage, FefImgui.Header);
                S(m_cmd.Help);
                // Reallocating when the argument count differs clears every typed value.
                if (m_cmdArgs.Length != m_cmd.Args.Length) m_cmdArgs = new string[m_cmd.Args.Length];
                for (int i = 0; i < m_cmd.Args.Length; i++)
                {
                    GUILayout.Space(4f);
                    var argName = m_cmd.ArgNames[i];
                    // The first Required arguments are mandatory. The rest are labelled optional.
                    m_cmdArgs[i] = LField(argName + (i < m_cmd.Required ? "" : " (optional)"), m_cmdArgs[i],
                        m_cmd.Args[i] == FefArg.Text ? "type the text" : "type, or pick below");
                    // Suggestions: complete the command line as typed so far.
                    var line = m_cmd.Words.Concat(m_cmdArgs.Take(i)
                        .Select(a => string.IsNullOrEmpty(a) ? "-" : a.Trim().Replace(' ', '_'))).ToList();
                    line.Add(m_cmdArgs[i] ?? "");
                    var completions = FefAdmin.Complete(line.ToArray());
                    var cur = (m_cmdArgs[i] ?? "").Trim();
                    // Keeps up to 16 completions that contain every word typed in this box.
                    var options = completions.Where(o => Matches(cur, o)).Take(16).ToList();
                    // No grid when the only option is exactly what is already typed.
                    if (options.Count > 0 && !(options.Count == 1 && options[0] == cur))
                    {
                        var pick = Grid(options, cur, 4, 140f);
                        if (pick != null)
                        {
                            m_cmdArgs[i] = pick;
                            // Drops focus so the text field shows the picked value rather than its
                            // own edit buffer.
                            GUIUtility.keyboardControl = 0;
                        }
                    }
                }
                GUILayout.Space(6f);
                // Ready when every required box holds non-blank text.
                bool ready = m_cmdArgs.Take(m_cmd.Required).All(a => !string.IsNullOrEmpty(a) && a.Trim().Length > 0);
                BRow(2);
                if (Bt(ready ? "Run" : "Fill in the required boxes", true) & ready)
                {
                    var parts = new List<string>(m_cmd.Words);
                    // Stops at the first blank box, so an optional value after a gap is not sent.
                    for (int j = 0; j < m_cmdArgs.Length; j++)
                    {
                        var v = (m_cmdArgs[j] ?? "").Trim();
                        if (v.Length == 0) break;
                        // Only a Text argument in the last slot keeps its spaces. Every other
                        // value has spaces turned into underscores so it stays one token.
                        parts.Add(m_cmd.Args[j] == FefArg.Text && j == m_cmdArgs.Length - 1 ? v : v.Replace(' ', '_'));
                    }
                    Run(string.Join(" ", parts));
                }
                if (Bt("Back to the list"))
                {
                    m_cmd = null;
                    GUIUtility.keyboardControl = 0;
                }
                BEnd();
                return;
            }

            m_cmdSearch = FefImgui.SearchField(m_cmdSearch, m_cw - 6f,
                "Search commands: words or what they do (heal, weather, quest...)");
            // Recomputed on the Layout event when the query or the number of registered commands
            // changes.
            if (Event.current.type == EventType.Layout && (m_cmQ != m_cmdSearch || m_cmN != FefAdmin.Cmds.Count))
            {
                m_cmQ = m_cmdSearch;
                m_cmN = FefAdmin.Cmds.Count;
                m_cmShown = SearchCommands(m_cmdSearch);
            }
            bool searching = Q(m_cmdSearch).Length > 0;
            GUILayout.Label(FefLoc.L(searching
                    ? MatchLine(m_cmShown.Count, m_cmShown.Count, "commands")
                    : FefAdmin.Cmds.Count + " commands. Ones without options run when clicked; the rest open a form."),
                searching ? s_count : FefImgui.Small);
            // Command names take 34% of the width, up to 240.
            float nameW = Mathf.Min(240f, m_cw * 0.34f);
            foreach (var c in m_cmShown)
            {
                var words = string.Join(" ", c.Words);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(words, s_btn, GUILayout.Width(nameW), GUILayout.MinHeight(34f)) | FefPadGui.Layout())
                {
                    // A command with no arguments runs at once. Otherwise its form opens with
                    // empty boxes, scrolled to the top.
                    if (c.Args.Length == 0) Run(words);
                    else
                    {
                        m_cmd = c;
                        m_cmdArgs = new string[c.Args.Length];
                        GUIUtility.keyboardControl = 0;
                        m_scroll = Vector2.zero;
                    }
                }
                GUILayout.Label(FefLoc.L(c.Help ?? ""), FefImgui.Small, GUILayout.Width(Mathf.Max(80f, m_cw - nameW - 14f)));
                GUILayout.EndHorizontal();
            }
        }
    }
}
