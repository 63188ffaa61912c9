/*
 * An in-game admin panel built with Unity's immediate-mode GUI. Its buttons and forms turn into
 * command lines for FefAdmin.Run, and whatever FefAdmin reports comes back into a shared log
 * through Log. Init creates the single persistent instance. Update opens and closes it by hotkey
 * or Escape. OnGUI either pins the window to a host rectangle or lets it float, clamped to the
 * screen, and then calls Draw. Draw lays out the tab column, the page that m_tab selects, the log
 * and a resize grip. Creature, item and command searches are cached and recomputed only on Layout
 * events. Risky buttons share one static two-click arming state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// DM WINDOW: press the key (F9 by default, hosts and admins only) to run the whole session from one place:
    /// the campaign, encounters, the party, the world and the time of day, the Realm Forge places, house rules,
    /// the server, and every command in the game as a form with its own boxes. It is its own window, dragged
    /// by its title bar and resized by its corner. What the buttons report shows in the log underneath.
    /// </summary>
    public class FefDmWindow : MonoBehaviour
    {
        /// <summary>
        /// Bound in Init. Update reads it every frame, and while it is still null Update skips
        /// hotkey handling entirely.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// The window's inner margin. It also places the resize grip in from the corner and is the
        /// smallest height a tab button can shrink to in DrawGroupList.
        /// </summary>
        const float Pad = 26f;
        /// <summary>
        /// Label width for LField and the seed row; the seed row's Random button uses the same
        /// width.
        /// </summary>
        const float LW = 130f;
        /// <summary>
        /// ClampRect's smallest width. When the screen is narrower than this, the limit drops to
        /// the screen width less 10.
        /// </summary>
        const float MinW = 700f;
        const float MinH = 460f;
        const float ListW = 190f;              // the tabs column down the window's left edge
        /// <summary>
        /// How long a first click on a two-click button stays armed, measured in unscaled seconds.
        /// </summary>
        const float ArmSeconds = 6f;

        /// <summary>
        /// The one instance created in Init. Every static entry point checks it and does nothing,
        /// or returns false or -1, while it is null.
        /// </summary>
        static FefDmWindow s_inst;

        bool m_open;
        Rect m_rect;            // the panel's rectangle, moved by its title bar; centred on the screen at first
        Rect m_freeRect;        // the floating window's own rectangle, kept while an attached panel takes over m_rect
        bool m_wasHosted;       // last frame's hosting state, so an attach and a detach both put the window back where it was
        /// <summary>
        /// Index into Tabs; DrawBody's switch picks the page from it. SetOpen resets it to 0 each
        /// time the window opens.
        /// </summary>
        int m_tab;
        /// <summary>
        /// Scroll position of the page column. It is zeroed on a tab change, on OpenGroup and when
        /// a command form opens.
        /// </summary>
        Vector2 m_scroll;
        /// <summary>
        /// Log and Run set its y to float.MaxValue, which pushes the log view to its newest line on
        /// the next draw.
        /// </summary>
        Vector2 m_logScroll;
        /// <summary>
        /// First click on End campaign sets this and the second click runs the removal. It has no
        /// timeout, and SetOpen clears it on every open.
        /// </summary>
        bool m_confirmRemove;

        string m_seed = "";     // Realm Forge build by hand
        string m_creatureSearch = "", m_creature = "";
        /// <summary>
        /// Values behind the Step counters in the Encounters and Players tabs, each kept inside the
        /// min and max passed to Step.
        /// </summary>
        int m_count = 1, m_level = 1, m_dc = 12, m_xp = 100, m_amount = 1;
        string m_item = "";
        string m_itemSearch = "", m_cmdSearch = "";
        string[] m_cmdArgs = new string[0];   // whatever the box currently holds, one entry per argument of the command in hand
        FefCmd m_cmd;                         // the command in hand (null = showing the list)
        string m_announce = "", m_npcName = "Stranger", m_npcText = "";
        string m_quest = "", m_choice = "", m_note = "", m_pin = "", m_chName = "";
        /// <summary>
        /// Either "all" or a player name. TargetBar puts it back to "all" whenever the name is no
        /// longer in its list.
        /// </summary>
        string m_target = "all";
        int m_buildLevel = 3, m_buildChapters = 5;
        string m_skill = "Perception";
        int m_waves = 3, m_chS = 4, m_chF = 3, m_chDc = 13;
        /// <summary>
        /// One of easy, medium or hard, picked by the siege buttons and sent with "siege start".
        /// </summary>
        string m_siege = "medium";
        /// <summary>
        /// Fight pace in minutes, kept between 1 and 120 by its Step counter.
        /// </summary>
        int m_autoPace = 15;
        /// <summary>
        /// Drawn as a button grid, and also used to tell an ability from a skill in m_skill, which
        /// decides whether the Players tab offers a saving throw or a passive score.
        /// </summary>
        static readonly string[] Abils = new[] { "STR", "DEX", "CON", "INT", "WIS", "CHA" };
        /// <summary>
        /// Sent verbatim after "weather"; WorldTab adds "auto" to the end of this list.
        /// </summary>
        static readonly string[] Weathers = new[] { "Clear", "Twilight_Clear", "Misty", "Rain", "LightRain", "ThunderStorm", "Snow", "SnowStorm", "DeepForest Mist", "Ashrain", "Darklands_dark" };

        // The log can be hidden once it isn't being read, which gives its height back to the page above.
        bool m_logHidden;
        /// <summary>
        /// Set by ResizeGrip while the grip is dragged. OnGUI copies m_resizeTo into m_rect after
        /// GUI.Window returns and then clears the flag.
        /// </summary>
        bool m_hasResize;
        Vector2 m_resizeTo;
        Vector2 m_resizeFrom, m_resizeSize;     // mouse position and window size when the corner drag started

        /// <summary>
        /// Built once by EnsureStyles and shared by every draw. s_count is the orange small style
        /// used for match counts and the current chapter.
        /// </summary>
        static GUIStyle s_btn, s_btnOn, s_btnP, s_count;
        int m_bCols, m_bI;      // BRow's shape for the button being drawn now

        float m_cw = 800f;      // the width of the page column

        // The searches are run on the layout pass only, and again only when the query or the index changed.
        string m_crQ;
        /// <summary>
        /// The index list the shown creatures came from. A new list reference means the index was
        /// rebuilt, so the search runs again.
        /// </summary>
        List<Entry> m_crIdx;
        /// <summary>
        /// Total creature matches, which can exceed the number shown.
        /// </summary>
        int m_crCount;
        List<Entry> m_crShown = new List<Entry>();
        string m_itQ;
        List<Entry> m_itIdx;
        int m_itCount;
        List<Entry> m_itShown = new List<Entry>();
        string m_cmQ;
        /// <summary>
        /// Starts at -1 so the first Layout pass of the Everything tab always builds the command
        /// list.
        /// </summary>
        int m_cmN = -1;
        List<FefCmd> m_cmShown = new List<FefCmd>();

        /// <summary>
        /// Cached lists, rebuilt only when the scene's prefab count or the ObjectDB item count
        /// changes.
        /// </summary>
        static List<Entry> s_creatureIndex;
        static List<Entry> s_itemIndex;
        /// <summary>
        /// Starts at -2, a value neither count can take because they are -1 or more, so the first
        /// call always builds its index.
        /// </summary>
        static int s_creatureScene = -2;
        static int s_itemCount = -2;

        /// <summary>
        /// Shared by every window and capped at its newest 300 lines by Log.
        /// </summary>
        static readonly List<string> s_log = new List<string>();
        /// <summary>
        /// The last line passed to Run, without the "&gt; fef " prefix.
        /// </summary>
        public static string LastRun = "";
        /// <summary>
        /// Cleared at the start of each page repaint and set to the message of any exception a page
        /// throws.
        /// </summary>
        public static string LastError;
        public static float LastBodyH;
        public static bool LastLogCollapsed;

        // Dangerous buttons need a second click within ArmSeconds.
        static string s_armed;
        /// <summary>
        /// Only one id can be armed at a time. Arming another button replaces it, so the first
        /// button then needs two clicks again.
        /// </summary>
        static float s_armedAt;

        /// <summary>
        /// Refreshed on each repaint of the page: the tab that was drawn, the frame it was drawn
        /// on, and for every two-click button its id or label mapped to its command line.
        /// </summary>
        public static int DrawnGroup = -1;
        public static int DrawnFrame = -1;
        public static readonly Dictionary<string, string> DrawnControls = new Dictionary<string, string>();
        /// <summary>
        /// Vertical positions in window coordinates, taken on repaint. Slot 0 is the bottom of the
        /// tabs-and-page row, 1 and 2 are the top and bottom of the log header, and 3 and 4 are the
        /// top and bottom of the empty-log hint.
        /// </summary>
        public static readonly float[] LogBand = new float[5];
        /// <summary>
        /// Labels of BtP buttons drawn on the current repaint, untranslated.
        /// </summary>
        public static readonly List<string> DrawnPrimary = new List<string>();

        /// <summary>
        /// Order must match the switch in DrawBody. OpenGroup looks names up here
        /// case-insensitively.
        /// </summary>
        static readonly string[] Tabs = { "Campaign", "Encounters", "Players", "World and time", "Realm Forge", "House rules", "Server and settings", "Everything" };

        /// <summary>One searchable creature or item: its id, its shown name and their search forms.</summary>
        public class Entry
        {
            /// <summary>
            /// The prefab or bestiary id; this is what goes into spawn and give commands.
            /// </summary>
            public string Id;
            public string Name;
            /// <summary>
            /// Norm forms of Id and Name, compared against the whole query when ranking.
            /// </summary>
            public string NId;
            public string NName;
            /// <summary>
            /// The normalised id, name and, when given, prefab, joined with '|'. Norm strips '|'
            /// from every search term, so a term can never match across two of the joined texts.
            /// </summary>
            public string Key;

            public string Label
            {
                get
                {
                    // With no name, the label falls back to the id.
                    if (string.IsNullOrEmpty(Name)) return Id;
                    // The id is shown only when it differs from the name after normalising. Id
                    // "Troll" with name "Cave troll" gives "Cave troll (Troll)", while id "Wolf"
                    // with name "wolf" gives just "wolf".
                    return NName == NId ? Name : Name + " (" + Id + ")";
                }
            }
        }

        /// <summary>
        /// True only when the instance exists and is open.
        /// </summary>
        public static bool Visible { get { return s_inst != null && s_inst.m_open; } }
        public static bool IsOpen { get { return s_inst != null && s_inst.m_open; } }
        public static bool IsOpenNow { get { return s_inst != null && s_inst.m_open; } }

        /// <summary>
        /// Binds the hotkey and creates a GameObject that survives scene loads, holding the single
        /// instance. It also subscribes Log to FefAdmin output, so command results land in the
        /// window's log.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Key = FefHotkeys.Bind(cfg, "DmWindow", new KeyboardShortcut(KeyCode.F9),
                "Opens the DM window (host, single player or server admin): run the campaign, encounters, players and the world from one place.");
            GameObject go = new GameObject("FEF_DmWindow");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefDmWindow>();
            FefAdmin.OnOut += Log;
        }

        /// <summary>
        /// Registers "heal" and "revive" with FefAdmin, each with a player argument. The string
        /// Heal returns is what the command reports.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("heal", "DM: heal a player fully (health and stamina); a downed player gets back up.", true), FefArg.Player, "player", true)
                .Apply = (Player p, string[] a) => Heal(p, false);
            FefAdmin.With(FefAdmin.Add("revive", "DM: get a downed player back up with a quarter of their health.", true), FefArg.Player, "player", true)
                .Apply = (Player p, string[] a) => Heal(p, true);
        }

        /// <summary>
        /// Revive-only refuses anyone who isn't downed and gets a downed player up at a quarter
        /// health. A full heal first gets a downed player up at full, then sets health and stamina
        /// to their maxima and messages the player.
        /// </summary>
        private static string Heal(Player p, bool reviveOnly)
        {
            FifthEdDowned downed = p.GetComponent<FifthEdDowned>();
            // A player without the FifthEdDowned component counts as not downed. In that case
            // revive reports "isn't downed" and never touches the null reference.
            bool isDown = downed != null && downed.Downed;
            if (reviveOnly)
            {
                if (!isDown) return p.GetPlayerName() + " isn't downed.";
                downed.GetUp(0.25f, "The DM gets you back on your feet.");
                return p.GetPlayerName() + " is back up.";
            }
            if (isDown) downed.GetUp(1f, "The DM heals you back onto your feet.");
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The DM healed you."), 0, null, false);
            return p.GetPlayerName() + " healed to full.";
        }

        public static void Log(string text)
        {
            // Null or empty text is ignored. Each '\n'-separated line is stored with trailing
            // whitespace trimmed, which also drops the '\r' of "\r\n".
            if (string.IsNullOrEmpty(text)) return;
            foreach (string line in text.Split('\n')) s_log.Add(line.TrimEnd());
            // Trims from the front, so the newest lines survive. At 305 lines the oldest 5 are
            // removed.
            if (s_log.Count > 300) s_log.RemoveRange(0, s_log.Count - 300);
            if (s_inst != null) s_inst.m_logScroll.y = float.MaxValue;
        }

        public static void Run(string line)
        {
            // Echoes the command into the log before running it. The command's own output arrives
            // afterwards through FefAdmin.OnOut, which Init routed into Log.
            LastRun = line;
            s_log.Add("> fef " + line);
            if (s_inst != null) s_inst.m_logScroll.y = float.MaxValue;
            FefAdmin.Run(FefAdmin.Tokens(line));
        }

        public static void Toggle()
        {
            if (s_inst != null) s_inst.SetOpen(!s_inst.m_open);
        }

        public static void OpenWindow()
        {
            if (s_inst != null) s_inst.SetOpen(true);
        }

        public static void CloseWindow()
        {
            if (s_inst != null && s_inst.m_open) s_inst.SetOpen(false);
        }

        /// <summary>
        /// Opening is refused with a centre-screen message unless FefAdmin.IsAdmin allows it. A
        /// call that doesn't change the state returns early, so a window that is already open is
        /// not recentred.
        /// </summary>
        void SetOpen(bool open)
        {
            if (open && !FefAdmin.IsAdmin())
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L("The DM window is for the host or a server admin."), 0, null, false);
                return;
            }
            if (open == m_open) return;
            m_open = open;
            // Any exception from the input block is swallowed, so opening and closing still
            // finish.
            try { Jotunn.Managers.GUIManager.BlockInput(open); } catch { }
            if (open)
            {
                // Up to 1000 by 900, at least 40 smaller than the screen, and centred. On a 1920
                // by 1080 screen this gives a 1000 by 900 window at 460, 90.
                float w = Mathf.Min(1000f, FefImgui.W - 40f);
                float h = Mathf.Min(900f, FefImgui.H - 40f);
                m_rect = new Rect((FefImgui.W - w) / 2f, (FefImgui.H - h) / 2f, w, h);
                m_confirmRemove = false;
                m_tab = 0;
                m_scroll = Vector2.zero;
            }
            // Clears keyboard focus both ways, so no text box keeps typing focus across an open or
            // close.
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// The early return after Escape, or after the local player is lost, stops the same frame's
        /// hotkey check from reopening the window.
        /// </summary>
        void Update()
        {
            if (m_open)
            {
                if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null)
                {
                    SetOpen(false);
                    return;
                }
            }

            if (Key == null) return;
            KeyboardShortcut sc = Key.Value;
            // A shortcut with no main key never fires. The main key must go down this frame, and
            // every modifier must be held.
            if (sc.MainKey == KeyCode.None || !FefKeys.Down(sc.MainKey)) return;
            foreach (KeyCode mod in sc.Modifiers) if (!FefKeys.Held(mod)) return;
            // Goes through SetOpen, so the hotkey cannot open the window for someone who isn't an
            // admin.
            SetOpen(!m_open);
        }

        void OnGUI()
        {
            if (!m_open) return;
            Matrix4x4 matrix = FefImgui.Begin();

            Rect host;
            // While a host rectangle exists, the window is pinned to it. On the frame it attaches,
            // the floating rectangle is saved, and it is restored on the frame it detaches.
            bool attached = FefInventoryUi.HostRect(FefImgui.Scale, out host);
            if (attached)
            {
                if (!m_wasHosted) { m_freeRect = m_rect; m_wasHosted = true; }
                m_rect = host;
            }
            else
            {
                if (m_wasHosted) { m_rect = m_freeRect; m_wasHosted = false; }
                ClampRect();
            }

            // GUI.Window returns the rectangle with any title-bar drag already applied. The id is
            // a fixed constant, so the window keeps the same identity from frame to frame.
            m_rect = GUI.Window(0x46454644, m_rect, Draw, "", FefImgui.Panel);

            // A grip drag moved the size; applied between windows, like m_rect above.
            if (m_hasResize) { m_rect.width = m_resizeTo.x; m_rect.height = m_resizeTo.y; m_hasResize = false; }
            // Pinning or clamping again after the resize means a drag can neither move an attached
            // window off its host nor push a floating one off screen.
            if (attached) m_rect = host; else ClampRect();
            FefImgui.End(matrix);
        }

        void ClampRect()
        {
            // The largest size is the screen less 10, but at least 320 by 260. On a 600-wide
            // screen, maxW is 590, so the minimum also drops to 590 and the width is forced to
            // 590.
            float maxW = Mathf.Max(320, FefImgui.W - 10), maxH = Mathf.Max(260, FefImgui.H - 10);
            m_rect.width = Mathf.Clamp(m_rect.width, Mathf.Min(MinW, maxW), maxW);
            m_rect.height = Mathf.Clamp(m_rect.height, Mathf.Min(MinH, maxH), maxH);
            // Keeps the whole window on screen. A window wider than the screen sits at x = 0.
            m_rect.x = Mathf.Clamp(m_rect.x, 0, Mathf.Max(0, FefImgui.W - m_rect.width));
            m_rect.y = Mathf.Clamp(m_rect.y, 0, Mathf.Max(0, FefImgui.H - m_rect.height));
        }

        private static void EnsureStyles()
        {
            // Builds the styles once, on the first DrawBody. They copy the shared FefImgui styles
            // with a 17-point font, word wrapping and the same padding.
            if (s_btn != null) return;
            FefImgui.Ensure();
            s_btn = new GUIStyle(FefImgui.Button) { fontSize = 17, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            s_btnOn = new GUIStyle(FefImgui.BigButton) { fontSize = 17, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            FefImgui.FrameStyles();
            s_btnP = new GUIStyle(FefImgui.PrimaryBtn) { fontSize = 17, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            s_count = new GUIStyle(FefImgui.Small) { normal = { textColor = FefImgui.Orange } };
        }

        // The width of one of n buttons across the page column.
        private float Col(int n)
        {
            // With a 800-wide column and 4 buttons: (800 - 6 - 3 * 4) / 4 = 195.5, floored to 195.
            // No button is ever narrower than 40.
            return Mathf.Max(40, Mathf.Floor((m_cw - 6 - 4 * (n - 1)) / Mathf.Max(1, n)));
        }

        // Starts a button row of the given number of columns.
        private void BRow(int cols)
        {
            // Resets the count of buttons placed in this row and opens the first horizontal group,
            // which BEnd closes.
            m_bCols = Mathf.Max(1, cols);
            m_bI = 0;
            GUILayout.BeginHorizontal();
        }

        // A row passes its shape to each button as it's drawn: BRow(2) then three Bts makes 2 + 1. The
        // break falls between two calls, by the row itself.
        bool Bt(string label, bool on = false, bool primary = false)
        {
            // After every m_bCols buttons the current row closes and a new one opens. BRow(4)
            // followed by six buttons gives rows of 4 and 2.
            if (m_bI > 0 && m_bI % m_bCols == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            m_bI++;
            // The single '|' evaluates FefPadGui.Layout() for every button, even when the mouse
            // already pressed it, and a true result from it also counts as a press.
            return GUILayout.Button(FefLoc.L(label),
                primary ? s_btnP : (on ? s_btnOn : s_btn),
                GUILayout.Width(Col(m_bCols)), GUILayout.MinHeight(34)) | FefPadGui.Layout();
        }
        // A button that draws in the accent; its label is recorded on each repaint.
        bool BtP(string label)
        {
            // Records the label before translation, and only on repaint, so each primary button
            // appears once per frame.
            if (Event.current.type == EventType.Repaint) DrawnPrimary.Add(label);
            return Bt(label, false, true);
        }
        private static void BEnd() { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); }
        // A fixed-size button on its own (name boxes, add-then-do pairs).
        private static bool BW(string label, float w, bool on = false)
        {
            // Translates the label and sizes the button to exactly w, at least 34 high.
            return GUILayout.Button(FefLoc.L(label), on ? s_btnOn : s_btn, GUILayout.Width(w), GUILayout.MinHeight(34)) | FefPadGui.Layout();
        }
        // A heading above a group.
        private static void H(string text)
        { GUILayout.Space(10); GUILayout.Label(FefLoc.L(text), FefImgui.Header); }
        private static void S(string text) { GUILayout.Label(FefLoc.L(text), FefImgui.Small); }

        // A labelled box; returns the new text.
        private string LField(string label, string v, string placeholder)
        {
            // Draws a label of width LW followed by a text box filling the rest of the column, at
            // least 80 wide.
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L(label), FefImgui.Small, GUILayout.Width(LW), GUILayout.Height(30));
            v = FefImgui.TextField(v, Mathf.Max(80f, m_cw - LW - 12), placeholder, 0);
            GUILayout.EndHorizontal();
            return v;
        }
        // A box with a button at its right.
        private bool FieldButton(ref string v, string placeholder, string button, float bw = 200)
        {
            GUILayout.BeginHorizontal();
            // The box takes the column less the button width and a gap, at least 80.
            v = FefImgui.TextField(v, Mathf.Max(80f, m_cw - bw - 12), placeholder, 0);
            bool go = BW(button, bw);
            GUILayout.EndHorizontal();
            return go;
        }

        // A - value + row; returns the new value.
        private static int Step(string label, int v, int min, int max, int step = 1)
        {
            // Each press clamps into [min, max]; the incoming value is not clamped. The step is
            // chosen by the caller, so the size of a step can depend on the current value.
            GUILayout.Label(FefLoc.L(label), FefImgui.Small, GUILayout.Width(84), GUILayout.Height(30));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(30), GUILayout.Height(30)) | FefPadGui.Layout()) v = Mathf.Max(min, v - step);
            GUILayout.Label(FefLoc.L(v.ToString(CultureInfo.InvariantCulture)), FefImgui.Value, GUILayout.Width(50), GUILayout.Height(30));
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(30), GUILayout.Height(30)) | FefPadGui.Layout()) v = Mathf.Min(max, v + step);
            GUILayout.Space(8);
            return v;
        }

        // What a chat line can carry: newlines become spaces, and One makes a single word of it with underscores.
        private static string Q(string s) { return (s ?? "").Replace('\n', ' ').Trim(); }
        /// <summary>
        /// Q turns null into "" and collapses newlines. One then replaces spaces with underscores,
        /// so " Old Tom " becomes "Old_Tom" and stays one word in the command line.
        /// </summary>
        private static string One(string s) { return Q(s).Replace(' ', '_'); }

        // The options drawn as a grid of buttons; returns the one clicked, or null.
        private string Grid(IList<string> items, string selected, int maxCols, float minW = 150, Func<string, string> label = null)
        {
            // Columns are as many minW-wide cells as fit, capped at maxCols. At an 800 column with
            // minW 150: floor(804 / 154) = 5, capped to 4, each 195 wide. It returns the clicked
            // item, or null if nothing was clicked this event.
            if (items == null || items.Count == 0) return null;
            int cols = Mathf.Clamp(Mathf.FloorToInt((m_cw + 4) / (minW + 4)), 1, Mathf.Max(1, maxCols));
            float w = Col(cols);
            string chosen = null;
            for (int start = 0; start < items.Count; start += cols)
            {
                GUILayout.BeginHorizontal();
                for (int i = start; i < Mathf.Min(items.Count, start + cols); i++) {
                    string it = items[i];
                    if (GUILayout.Button(FefLoc.L(label != null ? label(it) : it), it == selected ? s_btnOn : s_btn,
                        GUILayout.Width(w), GUILayout.MinHeight(32))
                        | FefPadGui.Layout()) chosen = it;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            return chosen;
        }

        // Who the buttons act on: someone's name or `all`; a placed encounter and spawn go in front of `me` for `all`.
        private string TargetOrMe { get { return m_target == "all" ? "me" : m_target; } }

        private void TargetBar()
        {
            // The player list without "me". The local player's name is added at position 1, or at
            // 0 in an empty list, when it is missing.
            List<string> names = FefAdmin.PlayerNames(true).Where(n => n != "me").ToList();
            Player local = Player.m_localPlayer;
            if (local != null && !names.Contains(local.GetPlayerName())) names.Insert(names.Count > 0 ? 1 : 0, local.GetPlayerName());
            // If the chosen player is no longer listed, the target falls back to "all".
            if (!names.Contains(m_target)) m_target = "all";
            GUILayout.Label(FefLoc.L("Target player: " + (m_target == "all" ? "everyone" : m_target)), FefImgui.Small);
            string chosen = Grid(names, m_target, 4, 150, n => n == "all" ? "Everyone" : n);
            if (chosen != null) m_target = chosen;
        }

        /// <summary>
        /// The search form of a string, for matching only: lower-cased, with spaces, underscores, dashes,
        /// apostrophes, tabs and bars dropped, so `ice_golem`, `ice-golem` and `ice golem` all match.
        /// </summary>
        public static string Norm(string s)
        {
            // Lower-cases and drops the listed separators, so "Ice-Golem's" becomes "icegolems".
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (c != ' ' && c != '_' && c != '-' && c != '\'' && c != '\t' && c != '|')
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>The search forms of a query's words. Splits on spaces, tabs and commas.</summary>
        private static string[] Terms(string query)
        {
            // "ice golem, wolf" gives ice, golem and wolf. A word that normalises to nothing, such
            // as "-", is dropped.
            return (query ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Norm).Where(t => t.Length > 0).ToArray();
        }

        /// <summary>
        /// The filter for the searchable pickers: every term must appear in the texts, in any order.
        /// An empty query matches everything.
        /// </summary>
        public static bool Matches(string query, params string[] texts)
        {
            // Every term must appear somewhere in the normalised texts, in any order. An empty or
            // all-separator query matches everything.
            string[] terms = Terms(query);
            if (terms.Length == 0) return true;
            string all = string.Join("|", (texts ?? new string[0]).Select(Norm));
            foreach (string t in terms) if (all.IndexOf(t, StringComparison.Ordinal) < 0) return false; // AND
            return true;
        }

        /// <summary>
        /// An empty name, or one that starts with '$' and so is still in token form, falls back to
        /// the id.
        /// </summary>
        private static Entry MakeEntry(string id, string name, string prefab = null)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("$")) name = id;
            Entry e = new Entry { Id = id, Name = name, NId = Norm(id), NName = Norm(name) };
            // When a prefab name is given, it joins the key, so a search for the prefab finds the
            // entry too.
            e.Key = e.NId + "|" + e.NName + (string.IsNullOrEmpty(prefab) ? "" : "|" + Norm(prefab));
            return e;
        }

        // The game's own translation of a token, or the token itself.
        private static string Loc(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            // Without a Localization instance, or if localising throws, the token comes back
            // unchanged.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        /// <summary>Searches an index: exact id or name first, then ones that start with the query, then the
        /// rest, each by name. total is how many matched; at most max are returned.</summary>
        public static List<Entry> Search(List<Entry> index, string query, int max, out int total)
        {
            // With no terms, it returns the first max entries in index order and total is the
            // index size. Otherwise every term must appear in the entry's key.
            total = 0;
            if (index == null) return new List<Entry>();
            string[] terms = Terms(query);
            if (terms.Length == 0)
            {
                total = index.Count;
                return index.Take(max).ToList();
            }
            // The whole query normalised as one piece, so "ice golem" is compared as "icegolem"
            // against the id and name.
            string whole = Norm(query);
            List<KeyValuePair<int, Entry>> hits = new List<KeyValuePair<int, Entry>>();
            foreach (Entry e in index)
            {
                bool ok = true;
                foreach (string t in terms)
                    if (e.Key.IndexOf(t, StringComparison.Ordinal) < 0) { ok = false; break; }
                if (!ok) continue;
                // The query "wolf" ranks id "Wolf" at 0, "WolfCub" at 1 because it starts with
                // wolf, and "DireWolf" at 2 because it only contains it.
                int rank = e.NId == whole || e.NName == whole ? 0
                    : e.NId.StartsWith(whole, StringComparison.Ordinal) || e.NName.StartsWith(whole, StringComparison.Ordinal) ? 1 : 2;
                hits.Add(new KeyValuePair<int, Entry>(rank, e));
            }
            total = hits.Count;
            // Sorted by rank, then by name ignoring case. total counts every hit, even those cut
            // off by max.
            return hits.OrderBy(h => h.Key).ThenBy(h => h.Value.Name, StringComparer.OrdinalIgnoreCase)
                .Take(max).Select(h => h.Value).ToList();
        }

        /// <summary>The bestiary's creatures and the game's own, rebuilt when the scene's prefab count changes.</summary>
        public static List<Entry> CreatureIndex()
        {
            // Uses the scene's prefab count as the cache key; it is -1 when there is no scene or
            // the read throws.
            int prefabs = -1;
            try
            {
                if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null) prefabs = ZNetScene.instance.m_prefabs.Count;
            }
            catch { }
            if (s_creatureIndex != null && prefabs == s_creatureScene) return s_creatureIndex;
            s_creatureScene = prefabs;
            Dictionary<string, Entry> byId = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // Bestiary entries go in first, so a scene prefab with the same id, ignoring case,
            // never replaces one. Duplicate bestiary ids keep the first.
            foreach (FefMonsterDef d in FefBestiaryData.All)
                if (d != null && !string.IsNullOrEmpty(d.Id) && !byId.ContainsKey(d.Id))
                    byId[d.Id] = MakeEntry(d.Id, d.Name, d.PrefabName);
            try
            {
                if (prefabs >= 0)
                {
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        // Skips prefabs whose names start with FEF_, prefabs already listed,
                        // prefabs without a Character and player prefabs. The game's own name for
                        // the creature is localised for the label.
                        if (go == null || go.name.StartsWith("FEF_") || byId.ContainsKey(go.name)) continue;
                        Character ch = go.GetComponent<Character>();
                        if (ch == null || go.GetComponent<Player>() != null) continue;
                        byId[go.name] = MakeEntry(go.name, Loc(ch.m_name));
                    }
                }
            }
            catch { }
            // Sorted by id ignoring case; this order is what an empty search shows.
            s_creatureIndex = byId.Values.OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase).ToList();
            return s_creatureIndex;
        }

        /// <summary>Every item the ObjectDB holds, rebuilt when its count changes.</summary>
        public static List<Entry> ItemIndex()
        {
            ObjectDB db = ObjectDB.instance;
            // The count is -1 without an ObjectDB. With a count of 0 or less, the cached list is
            // empty.
            int count = db != null && db.m_items != null ? db.m_items.Count : -1;
            if (s_itemIndex != null && count == s_itemCount) return s_itemIndex;
            s_itemCount = count;
            List<Entry> list = new List<Entry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (count > 0)
            {
                foreach (GameObject go in db.m_items)
                {
                    // The first object with a given name wins, ignoring case. A name is marked
                    // seen even if that object has no ItemDrop and is then skipped.
                    if (go == null || !seen.Add(go.name)) continue;
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    // Items without shared data get an empty name, which MakeEntry turns into the
                    // id.
                    string name = drop.m_itemData != null && drop.m_itemData.m_shared != null ? Loc(drop.m_itemData.m_shared.m_name) : "";
                    list.Add(MakeEntry(go.name, name));
                }
            }
            s_itemIndex = list.OrderBy(e => e.Id, StringComparer.OrdinalIgnoreCase).ToList();
            return s_itemIndex;
        }

        public static List<Entry> SearchCreatures(string query, int max, out int total)
        {
            return Search(CreatureIndex(), query, max, out total);
        }

        public static List<Entry> SearchItems(string query, int max, out int total)
        {
            return Search(ItemIndex(), query, max, out total);
        }

        /// <summary>Commands: matched on their words and what they do, those starting with the query first.</summary>
        public static List<FefCmd> SearchCommands(string query)
        {
            // An empty query returns every command in registration order. Otherwise only commands
            // whose words and help contain every term are kept, and those whose words start with
            // the whole query come first. The stable ordering keeps registration order within each
            // group.
            if (Terms(query).Length == 0) return FefAdmin.Cmds.ToList();
            string whole = Norm(query);
            return FefAdmin.Cmds.Where(c => Matches(query, string.Join(" ", c.Words), c.Help ?? ""))
                .OrderBy(c => Norm(string.Join(" ", c.Words)).StartsWith(whole, StringComparison.Ordinal) ? 0 : 1)
                .ToList();
        }

        private static string MatchLine(int total, int shown, string what)
        {
            // With 120 matches and 48 shown: "120 matches (showing 48 - type more to narrow it
            // down)."
            if (total == 1) return "1 match.";
            return total == 0 ? "No " + what + " match."
                : total + " matches" + (shown < total ? " (showing " + shown + " - type more to narrow it down)." : ".");
        }

        void Draw(int id)
        {
            // The finally pairs FefPadGui.Begin with End even if the body throws past the page's
            // own catch.
            FefPadGui.Begin("dm");
            try { DrawBody(); } finally { FefPadGui.End(); }
        }

        void DrawBody()
        {
            EnsureStyles();
            // The page column is the window less both insets, the 24 margin, the tab column and
            // its gap. A 1000-wide window gives 1000 - 52 - 24 - 190 - 12 = 722, and never less
            // than 300.
            m_cw = Mathf.Max(300, m_rect.width - Pad * 2 - 24 - ListW - 12);  // window, its inset, the tabs + its gap
            bool close = false;
            FefPadGui.Zone(2);
            if (FefImgui.FrameBegin("Dungeon Master", "Run the session: scenes, rewards, the party and the world.", m_rect)) close = true;

            // The log area is 12% of the window height, between 56 and 140; a 900-high window
            // gives 108.
            float logH = Mathf.Clamp(m_rect.height * 0.12f, 56, 140);
            bool empty = s_log.Count == 0;
            bool show = !m_logHidden && !empty;
            // The page height is the window less the 44-high title band and the other fixed rows,
            // less the log when it shows, and at least 140. At 900 high with the log shown: 900 -
            // 44 - 30 - 52 - 116 - 24 = 634.
            float body = Mathf.Max(140, m_rect.height - 44 - 30 - (empty ? 88 : 52) - (show ? logH + 8 : 0) - 24);
            LastBodyH = body;
            LastLogCollapsed = empty;

            GUILayout.BeginHorizontal();
            DrawGroupList(body);
            GUILayout.Space(8);
            GUILayout.BeginVertical(GUILayout.Width(m_cw + 8));
            m_scroll = GUILayout.BeginScrollView(m_scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.Height(body));
            FefPadGui.BeginScroll();
            GUILayout.BeginVertical(GUILayout.Width(m_cw));
            try
            {
                // What each clickable row under this group means, gathered as it's drawn.
                if (Event.current.type == EventType.Repaint) { DrawnGroup = m_tab; DrawnFrame = Time.frameCount; DrawnControls.Clear(); DrawnPrimary.Clear(); LastError = null; }
                switch (m_tab)
                {
                    case 0: CampaignTab(); break;
                    case 1: EncounterTab(); break;
                    case 2: PlayersTab(); break;
                    case 3: WorldTab(); break;
                    case 4: RealmTab(); break;
                    case 5: HouseRulesTab(); break;
                    case 6: ServerTab(); break;
                    case 7: EverythingTab(); break;
                }
            }
            catch (Exception e) { LastError = e.Message; GUILayout.Label(FefLoc.L("(" + e.Message + ")"), FefImgui.Small); }
            GUILayout.Space(8);
            GUILayout.EndVertical();
            FefPadGui.EndScroll(ref m_scroll, body);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Recorded only on repaint, because GetLastRect holds real sizes only after layout.
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) LogBand[0] = UnityEngine.GUILayoutUtility.GetLastRect().yMax;
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Log"), FefImgui.Header, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (!empty)
            {
                // Hide, Copy and Clear appear only when the log has lines. Copy takes the whole
                // log, not just the lines shown.
                if (GUILayout.Button(FefLoc.L(m_logHidden ? "Show" : "Hide"), FefImgui.Button, GUILayout.Width(90), GUILayout.Height(30))
                    | FefPadGui.Layout()) { m_logHidden = !m_logHidden; }
                if (GUILayout.Button(FefLoc.L("Copy"), FefImgui.Button, GUILayout.Width(90), GUILayout.Height(30))) GUIUtility.systemCopyBuffer = string.Join("\n", s_log);
                if (GUILayout.Button(FefLoc.L("Clear"), FefImgui.Button, GUILayout.Width(90), GUILayout.Height(30))) s_log.Clear();
            }
            GUILayout.EndHorizontal();
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
            {
                Rect fb = UnityEngine.GUILayoutUtility.GetLastRect();
                LogBand[1] = fb.yMin; LogBand[2] = fb.yMax;
            }
            if (empty) GUILayout.Label(FefLoc.L("Nothing yet: what a button reports shows here."), FefImgui.Small);
            if (empty && UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
            {
                Rect fb = UnityEngine.GUILayoutUtility.GetLastRect();
                LogBand[3] = fb.yMin; LogBand[4] = fb.yMax;
            }
            if (show)
            {
                m_logScroll = GUILayout.BeginScrollView(m_logScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
                    GUILayout.Height(logH));
                // The last 120 lines only: the window repaints on every mouse move.
                for (int i = Mathf.Max(0, s_log.Count - 120); i < s_log.Count; i++) GUILayout.Label(FefLoc.L(s_log[i]), FefImgui.Small);
                GUILayout.EndScrollView();
            }

            // The bottom-right grip drags the corner and the size with it.
            ResizeGrip(new Rect(m_rect.width - Pad, m_rect.height - Pad, 22, 22));

            // Called after every other control, so buttons in the 44-high title band get the mouse
            // before a drag can start.
            GUI.DragWindow(new Rect(0, 0, 10000, 44));
            // Closing waits until the whole layout has been drawn and its groups closed.
            if (close) SetOpen(false);
        }

        /// <summary>Dragging the grip sets the size (clamped to the space the window has); the drag runs
        /// between windows, like the title-bar drag, and applies after the window is drawn.</summary>
        void ResizeGrip(Rect grip)
        {
            // MouseDown on the grip takes the hot control and records the mouse position and the
            // current size. Later drags keep working even when the pointer leaves the grip.
            Event e = Event.current;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && grip.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        m_resizeFrom = e.mousePosition;
                        m_resizeSize = new Vector2(m_rect.width, m_rect.height);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        // The new size is the starting size plus how far the mouse moved. Starting
                        // at 1000 by 900 and dragging +50, -30 gives 1050 by 870, which OnGUI then
                        // applies and ClampRect bounds.
                        Vector2 d = e.mousePosition - m_resizeFrom;
                        m_resizeTo = m_resizeSize + d;
                        m_hasResize = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // An amber three-line corner grip.
                    Color was = GUI.color;
                    GUI.color = new Color(FefImgui.Orange.r, FefImgui.Orange.g, FefImgui.Orange.b, 0.75f);
                    // Six 3-pixel dots, 1 + 2 + 3, stepped 6 pixels apart in a triangle pointing
                    // into the corner.
                    for (int t = 0; t < 3; t++) for (int u = 0; u <= t; u++)
                            GUI.DrawTexture(new Rect(grip.xMax - 5 - (t - u) * 6, grip.yMax - 5 - u * 6, 3, 3), FefImgui.White);
                    GUI.color = was;
                    break;
            }
        }

        /// <summary>
        /// These clear the log and add to it directly, without Log's 300-line cap or its scroll to
        /// the end.
        /// </summary>
        public static void SelfTestClearLog() { s_log.Clear(); }
        public static void SelfTestAddLog(string line) { s_log.Add(line); }

        public static int GroupCount { get { return Tabs.Length; } }

        /// <summary>
        /// Returns null for an index outside Tabs.
        /// </summary>
        public static string GroupName(int i)
        {
            if (i < 0 || i >= Tabs.Length) return null;
            return Tabs[i];
        }

        /// <summary>
        /// Returns -1 before Init has created the instance.
        /// </summary>
        public static int CurrentGroup { get { return s_inst != null ? s_inst.m_tab : -1; } }

        /// <summary>Opens the window on the group of that name (underscores for spaces); an unknown name opens the first.</summary>
        public static bool OpenGroup(string name)
        {
            // Returns false without an instance, or when SetOpen refused to open. "world_and_time"
            // opens "World and time"; an unknown name opens tab 0.
            if (s_inst == null) return false;
            name = (name ?? "").Replace('_', ' ');
            int i = Array.FindIndex(Tabs, t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = 0;
            s_inst.SetOpen(true);
            if (!s_inst.m_open) return false;
            s_inst.m_tab = i;
            s_inst.m_scroll = Vector2.zero;
            return true;
        }

        /// <summary>The groups as a column down the window's left edge.</summary>
        private void DrawGroupList(float h)
        {
            GUILayout.BeginVertical(GUILayout.Width(ListW), GUILayout.Height(h));
            // Tab buttons share the height equally, between Pad and 40. At 634 high: 634 / 8 - 6 =
            // 73.25, clamped to 40.
            float bh = Mathf.Clamp(h / Tabs.Length - 6, Pad, 40);
            FefPadGui.Zone(0);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Only a click on a different tab counts as a pick, so clicking the current tab
                // changes nothing.
                bool pick = (GUILayout.Toggle(m_tab == i, FefLoc.L(Tabs[i]), m_tab == i ? s_btnOn : s_btn, GUILayout.Width(ListW), GUILayout.Height(bh))
                    | FefPadGui.Layout()) && m_tab != i;
                if (m_tab == i) FefPadGui.Home();
                // Clears keyboard focus so a text box on the old page doesn't keep typing focus.
                if (pick) { m_tab = i; m_scroll = Vector2.zero; GUIUtility.keyboardControl = 0; }
            }
            FefPadGui.Zone(1);
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
        }

        public static string ArmedId { get { return s_armed; } }

        /// <summary>The first press arms the id; a second press of the same id within ArmSeconds goes through.</summary>
        public static bool DangerGate(string id, float now)
        {
            // A press at 10.0 arms; a second press at 14.0 returns true and disarms. A second
            // press at 17.0 instead re-arms from 17.0 and returns false.
            if (s_armed == id && now - s_armedAt <= ArmSeconds)
            {
                s_armed = null;
                return true;
            }
            s_armed = id;
            s_armedAt = now;
            return false;
        }

        public static void Disarm() { s_armed = null; }

        private static bool IsArmed(string id)
        {
            // Read only to switch the button's label and style while it waits for the second
            // click.
            return s_armed == id && Time.unscaledTime - s_armedAt <= ArmSeconds;
        }

        // A row button that needs two clicks, and runs its command itself.
        private bool BtD(string label, string cmd)
        {
            // The label itself is the arming id. While armed, the button reads "Sure? Click again"
            // in the highlighted style, and it reverts on its own once ArmSeconds pass.
            if (Event.current.type == EventType.Repaint) DrawnControls[label] = cmd;
            bool armed = IsArmed(label);
            if (Bt(armed ? "Sure? Click again" : label, armed) && DangerGate(label, Time.unscaledTime))
            {
                Run(cmd);
                return true;
            }
            return false;
        }

        // A fixed-size button that needs two clicks, and runs its command itself.
        private bool BWD(string id, string label, string cmd, float w)
        {
            // Keeps the id separate from the label, so buttons with the same label, such as one
            // Remove per place, arm independently.
            if (Event.current.type == EventType.Repaint) DrawnControls[id] = cmd;
            bool armed = IsArmed(id);
            if (BW(armed ? "Sure?" : label, w, armed) && DangerGate(id, Time.unscaledTime))
            {
                Run(cmd);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Presses the gate with the current unscaled time, as a button would.
        /// </summary>
        public static bool SelfTestPressDanger(string id)
        {
            return DangerGate(id, Time.unscaledTime);
        }

        private void CampaignTab()
        {
            // With a campaign that has chapters, this shows its chapters and controls. Otherwise
            // it shows the builder. The sections after the if/else draw either way.
            RCampaign scenes = FefRealmPlus.Campaign;
            if (scenes != null && scenes.Chapters.Count > 0)
            {
                GUILayout.Label(FefLoc.L(scenes.Name + (string.IsNullOrEmpty(scenes.Villain) ? "" : "  -  against " + scenes.Villain)), FefImgui.Header);
                // Current is 0-based. Capping at the chapter count makes a finished campaign with
                // Current equal to the count read "Chapter 5 of 5 (finished)".
                GUILayout.Label(FefLoc.L("Chapter " + Mathf.Min(scenes.Current + 1, scenes.Chapters.Count) + " of " + scenes.Chapters.Count
                    + (scenes.Current >= scenes.Chapters.Count ? " (finished)" : "")), FefImgui.Small);
                for (int i = 0; i < scenes.Chapters.Count; i++)
                {
                    RChapter x = scenes.Chapters[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(FefLoc.L(x.Done ? "done" : i == scenes.Current ? "NOW" : ""),
                        i == scenes.Current ? s_count : FefImgui.Small, GUILayout.Width(50));
                    GUILayout.Label(FefLoc.L((i + 1) + ". " + x.Title + (string.IsNullOrEmpty(x.Goal) ? "" : "  -  " + x.Goal)), FefImgui.Body,
                        GUILayout.Width(Mathf.Max(100f, m_cw - 50 - 150 - 14)));
                    // Chapters are sent 1-based, so the first row runs "campaign goto 1".
                    if (BW("Send party", 150)) Run("campaign goto " + (i + 1));
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(4);
                BRow(4);
                if (BtP("Advance (chapter won)")) Run("campaign advance");
                if (Bt("Back one chapter")) Run("campaign back");
                if (Bt("Party to the hub")) Run("campaign goto hub");
                if (Bt("Party to this chapter")) Run("campaign goto");
                BEnd();
                S("Win this chapter by:");
                BRow(4);
                foreach (string o in new[] { "killed", "spared", "recruited", "bribed" }) if (Bt(o)) Run("campaign outcome " + o);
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
                if (BW(m_confirmRemove ? "Really end the campaign?" : "End campaign", 280, m_confirmRemove))
                {
                    if (m_confirmRemove) { Run("campaign remove"); m_confirmRemove = false; } else m_confirmRemove = true;
                }
                if (m_confirmRemove && BW("No, keep it", 160)) { m_confirmRemove = false; }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            else
            {
                H("Start a campaign");
                S("A hub tavern and a chain of Realm Forge places ending in the villain's lair. Same seed = same campaign.");
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Seed"), FefImgui.Small, GUILayout.Width(LW), GUILayout.Height(30));
                m_seed = FefImgui.TextField(m_seed, Mathf.Max(80f, m_cw - LW - LW - 14), "Any word, e.g. dragonfall", 40);
                // Range with int arguments excludes the maximum, so seeds run from camp1000 to
                // camp99998. Focus is cleared so the seed box shows the new text.
                if (BW("Random", LW)) { m_seed = "camp" + UnityEngine.Random.Range(1000, 99999); GUIUtility.keyboardControl = 0; }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // Level goes up to PlayerLevel.MaxLevel, and chapters from 3 to 12.
                m_buildLevel = Step("level", m_buildLevel, 1, PlayerLevel.MaxLevel);
                m_buildChapters = Step("chapters", m_buildChapters, 3, 12);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                bool has = One(m_seed).Length > 0;
                BRow(4);
                // Both buttons always draw but do nothing without a seed. "Dragon Fall" at level 3
                // with 5 chapters builds with "campaign build Dragon_Fall 3 5".
                if (Bt(has ? "Preview" : "Preview (type a seed)") && has) Run("campaign roll " + One(m_seed) + " " + m_buildLevel + " " + m_buildChapters);
                if (BtP(has ? "Build it" : "Build (type a seed)") && has) Run("campaign build " + One(m_seed) + " " + m_buildLevel + " " + m_buildChapters);
                if (Bt("Hand-written files")) Run("campaign files");
                if (Bt("Past campaigns")) Run("campaign legacy");
                BEnd();
            }

            H("Session");
            BRow(4);
            if (BtP("Start session")) Run("session start");
            BtD("End session", "session end");
            if (Bt("Recap (copies it)")) Run("recap");
            if (Bt("Journal")) Run("journal");
            if (Bt("Previously...")) Run("previously");
            BEnd();

            H("Quests");
            // Iterates a copy, so a Done or Remove run from inside the loop can change the quest
            // list without disturbing the enumeration.
            foreach (FefCampaign.Quest q in FefCampaign.Quests.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L((q.Done ? "[done] " : "" ) + "#" + q.Id + "  " + q.Text), q.Done ? FefImgui.Small : FefImgui.Body,
                    GUILayout.Width(Mathf.Max(100f, m_cw - 208 - 14)));
                if (!q.Done) { if (BW("Done", 100)) Run("quest done " + q.Id); }
                else GUILayout.Space(104);
                if (BW("Remove", 100)) Run("quest remove " + q.Id);
                GUILayout.EndHorizontal();
            }
            if (FefCampaign.Quests.Count == 0) S("No quests yet.");
            // The box is emptied only after a non-blank quest was sent.
            if (FieldButton(ref m_quest, "New quest, e.g. Find the lost hammer", "Add quest") && Q(m_quest).Length > 0) { Run("quest add " + Q(m_quest)); m_quest = ""; }
            BRow(4);
            if (Bt("Refresh the list")) Run("quest list");
            BEnd();

            H("Narration");
            GUILayout.BeginHorizontal();
            m_announce = FefImgui.TextArea(m_announce, Mathf.Max(80f, m_cw - 200 - 12), "Narration: shown on every player's screen, as long as you like", 2, 6);
            bool an = BW("Announce to all", 200);
            GUILayout.EndHorizontal();
            // The click is acted on after the row is closed. Newlines in the narration become
            // spaces, so it goes out as one line.
            if (an && Q(m_announce).Length > 0) { Run("announce " + Q(m_announce)); m_announce = ""; }
            GUILayout.BeginHorizontal();
            m_npcName = FefImgui.TextField(m_npcName, 170, "NPC name", 30);
            m_npcText = FefImgui.TextArea(m_npcText, Mathf.Max(80f, m_cw - 170 - 200 - 16), "What they say", 2, 6);
            bool nn = BW("Speak as NPC", 200);
            GUILayout.EndHorizontal();
            // The NPC name becomes one word and the speech stays as typed, flattened. Only the
            // speech box is cleared, so the name stays for the next line.
            if (nn && One(m_npcName).Length > 0 && Q(m_npcText).Length > 0) { Run("npc " + One(m_npcName) + " " + Q(m_npcText)); m_npcText = ""; }
            if (FieldButton(ref m_choice, "A choice the party made", "Write a choice") && Q(m_choice).Length > 0) { Run("campaign choice " + Q(m_choice)); m_choice = ""; }
            if (FieldButton(ref m_note, "A note for everyone's journal", "Journal note") && Q(m_note).Length > 0) { Run("note " + Q(m_note)); m_note = ""; }
            if (FieldButton(ref m_pin, "Map pin label (placed where you stand)", "Pin here for all") && Q(m_pin).Length > 0) { Run("pin " + Q(m_pin)); m_pin = ""; }

            H("Skill challenges and set pieces");
            GUILayout.BeginHorizontal();
            m_chS = Step("successes", m_chS, 1, 12);
            m_chF = Step("failures", m_chF, 1, 6);
            m_chDc = Step("DC", m_chDc, 5, 30);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            m_chName = LField("Challenge name", m_chName, "Optional, e.g. Cross the bog");
            BRow(3);
            // The optional name goes last, as free words. Four successes, three failures, DC 13
            // and "Cross the bog" send "challenge start 4 3 13 Cross the bog".
            if (BtP("Start challenge")) Run("challenge start " + m_chS + " " + m_chF + " " + m_chDc + (Q(m_chName).Length > 0 ? " " + Q(m_chName) : ""));
            if (Bt("Status")) Run("challenge");
            if (Bt("End")) Run("challenge end");
            BEnd();
            S("Set pieces (at the DC above):");
            BRow(3);
            // Set pieces use the same DC counter as the skill challenge.
            foreach (string k in new[] { "trial", "heist", "chase" }) if (Bt(k)) Run("setpiece " + k + " " + m_chDc);
            BEnd();

            H("Milestone (Milestone leveling)");
            TargetBar();
            BRow(2);
            if (BtP("Milestone: " + (m_target == "all" ? "everyone" : m_target) + " gains a level")) Run("milestone " + m_target);
            BEnd();

            AutoDmSection();
        }

        private void AutoDmSection()
        {
            H("Automated DM");
            S("Takes over the running campaign (or builds one) and runs the scenes, fights and rewards by itself.");
            BRow(4);
            if (Bt("Start the automated DM", true)) Run("autodm start");
            if (Bt("Status")) Run("autodm status");
            BtD("Step away (end session)", "autodm stop");
            BtD("Close the session (wrap up)", "autodm wrapup");
            BEnd();
            GUILayout.BeginHorizontal();
            // The step grows to 5 from 30 minutes up. At 29, plus gives 30 and plus again gives
            // 35, while minus at 30 gives 25.
            m_autoPace = Step("minutes", m_autoPace, 1, 120, m_autoPace >= 30 ? 5 : 1);
            if (BW("Set fight pace", 170)) Run("autodm pace " + m_autoPace);
            GUILayout.EndHorizontal();
            S("Who does the talking:");
            BRow(2);
            if (Bt("Director (built in, offline)")) Run("autodm brain director");
            if (Bt("AI (needs the host's API key)")) Run("autodm brain ai");
            BEnd();
            S("How it talks:");
            BRow(5);
            foreach (string st in new[] { "storyteller", "bard", "sage", "menace", "gritty" }) if (Bt(st)) Run("autodm style " + st);
            BEnd();
            BRow(3);
            if (Bt("Talk to the DM")) Run("talk");
            if (Bt("Awards so far")) Run("awards");
            if (Bt("Past sessions")) Run("past");
            BEnd();
        }

        private void EncounterTab()
        {
            TargetBar();
            S("Encounters and spawns appear in front of the player picked (Everyone = in front of you).");
            H("Rules encounter (2014 budget for the players near them)");
            BRow(4);
            // Difficulty names are shown capitalised, with medium drawn highlighted. The encounter
            // is placed by TargetOrMe.
            foreach (string d in FefDm.Difficulties) if (Bt(char.ToUpper(d[0]) + d.Substring(1), d == "medium")) Run("encounter " + TargetOrMe + " " + d);
            if (Bt("Rate the fight")) Run("encounter rate");
            BEnd();

            H("Spawn a creature");
            m_creatureSearch = FefImgui.SearchField(m_creatureSearch, m_cw - 6, "Search creatures: name or id (greyd, wolf, giant rat...)");
            List<Entry> all = CreatureIndex();
            // The search runs only on Layout, and only when the query or index list changed. The
            // Repaint pass then draws the same buttons the Layout pass measured.
            if (Event.current.type == EventType.Layout && (m_crQ != m_creatureSearch || !ReferenceEquals(m_crIdx, all)))
            {
                m_crQ = m_creatureSearch; m_crIdx = all;
                // Shows 24 creatures while the box is empty and up to 48 once something is typed.
                m_crShown = SearchCreatures(m_creatureSearch, Q(m_creatureSearch).Length == 0 ? 24 : 48, out m_crCount);
            }
            string sCr = Q(m_creatureSearch).Length == 0 ? "Type to search " + all.Count + " creatures (the bestiary and the game's own)." : MatchLine(m_crCount, m_crShown.Count, "creatures");
            GUILayout.Label(FefLoc.L(sCr), Q(m_creatureSearch).Length == 0 ? FefImgui.Small : s_count);
            // Creature ids are unique ignoring case, because the index was built through a
            // case-insensitive dictionary, so this mapping never hits a duplicate key.
            Dictionary<string, string> names = m_crShown.ToDictionary(e => e.Id, e => e.Label, StringComparer.OrdinalIgnoreCase);
            string go = Grid(m_crShown.Select(e => e.Id).ToList(), m_creature, 4, 170, x => names.TryGetValue(x, out string n) ? n : x);
            if (go != null) m_creature = go;
            GUILayout.BeginHorizontal();
            m_count = Step("count", m_count, 1, 20);
            m_level = Step("stars", m_level, 1, 10);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(2);
            // Three two-star wolves with Everyone targeted send "spawn me Wolf 3 2".
            if (Bt(m_creature.Length > 0 ? "Spawn " + m_count + " x " + m_creature : "Pick a creature above", true) && m_creature.Length > 0)
                Run("spawn " + TargetOrMe + " " + m_creature + " " + m_count + " " + m_level);
            BtD("Despawn all DM spawns", "despawn");
            BEnd();

            H("The wilds");
            BRow(3);
            if (Bt("Wild encounter now")) Run("wild encounter");
            BtD("Clear the wild", "wild clear");
            if (Bt("Wild status")) Run("wild");
            BEnd();

            GUILayout.BeginHorizontal();
            m_waves = Step("siege waves", m_waves, 1, 10);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(3);
            foreach (string d in new[] { "easy", "medium", "hard" }) if (Bt("Siege: " + d, m_siege == d)) m_siege = d;
            BEnd();
            BRow(2);
            if (BtP("Start a " + m_siege + " siege (" + m_waves + " waves)")) Run("siege start " + m_waves + " " + m_siege);
            BtD("End siege", "siege end");
            BEnd();

            H("Turn-based fights");
            BRow(4);
            if (BtP("Start a fight here")) Run("combat start");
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

        private void PlayersTab()
        {
            TargetBar();
            // The raw target, which may be "all". Info uses TargetOrMe instead.
            string who = m_target;

            H("The player");
            Player me = Player.m_localPlayer;
            BRow(4);
            if (Bt("Info")) Run("info " + TargetOrMe);
            if (Bt("Party sheets")) Run("sheet");
            if (BtP("Heal")) Run("heal " + who);
            if (Bt("Revive")) Run("revive " + who);
            if (Bt("Freeze")) Run("freeze " + who);
            if (Bt("Unfreeze")) Run("unfreeze " + who);
            if (Bt("Bring to me") && me != null)
            {
                // With Everyone targeted, the gather command runs. Otherwise the player is
                // teleported 2 m ahead of you and 0.5 m up, written with one decimal in invariant
                // culture so the decimal point is always '.'.
                if (who == "all") Run("gather");
                else
                {
                    Vector3 at = me.transform.position + me.transform.forward * 2f;
                    Run(string.Format(CultureInfo.InvariantCulture, "teleport {0} {1:0.0} {2:0.0} {3:0.0}", who, at.x, at.y + 0.5f, at.z));
                }
            }
            if (Bt("Go to them") && me != null && who != "all")
            {
                // Only finds players present in Player.GetAllPlayers here, and lands 2 m behind
                // them. Anyone else gets a log line instead.
                Player target = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerName().Equals(who, StringComparison.OrdinalIgnoreCase));
                if (target == null) Log("fef: " + who + " is too far away to see from here - use Bring to me instead.");
                else { Vector3 at = target.transform.position - target.transform.forward * 2f; Run(string.Format(CultureInfo.InvariantCulture, "teleport me {0:0.0} {1:0.0} {2:0.0}", at.x, at.y + 0.5f, at.z)); }
            }
            if (Bt("Give Inspiration")) Run("inspire " + who);
            if (Bt("Take Inspiration")) Run("uninspire " + who);
            BEnd();

            H("Checks and saves");
            S("Skill:");
            // Skill and ability grids share m_skill, so picking one replaces the other.
            string gs = Grid(Enum.GetNames(typeof(Skill)), m_skill, 4);
            if (gs != null) m_skill = gs;
            S("Ability (checks and saving throws):");
            string ga = Grid(Abils, m_skill, 6, 80);
            if (ga != null) m_skill = ga;
            GUILayout.BeginHorizontal();
            m_dc = Step("DC", m_dc, 1, 30);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // An ability gets a saving throw button; a skill gets a passive-score button instead.
            bool isAbility = Abils.Contains(m_skill);
            BRow(2);
            if (BtP("Call a " + m_skill + " check (DC " + m_dc + ")")) Run("check " + who + " " + m_skill + " " + m_dc);
            if (isAbility)
            {
                if (Bt(m_skill + " saving throw (DC " + m_dc + ")")) Run("save " + who + " " + m_skill + " " + m_dc);
            }
            else if (Bt("Passive " + m_skill)) Run("passive " + who + " " + m_skill);
            BEnd();

            H("Rewards");
            GUILayout.BeginHorizontal();
            // The step is 500 from 1000 XP up and 50 below. At 950, plus gives 1000, plus again
            // gives 1500, and minus at 1000 gives 500.
            m_xp = Step("XP", m_xp, 10, 100000, m_xp >= 1000 ? 500 : 50);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(4);
            if (BtP("Give " + m_xp + " XP")) Run("xp give " + who + " " + m_xp);
            if (Bt("Level +1")) Run("level add " + who + " 1");
            BtD("Level -1", "level remove " + who + " 1");
            if (Bt("Milestone")) Run("milestone " + who);
            BEnd();
            S("Reward books (one each):");
            // No button is highlighted, and a click gives one book of that kind at once.
            string gt = Grid(new[] { "level", "feat", "str", "dex", "con", "int", "wis", "cha" }, null, 4, 120);
            if (gt != null) Run("token " + who + " " + gt + " 1");
            S("Coins:");
            BRow(4);
            foreach (int c in new[] { 10, 50, 100, 500 }) if (Bt("+" + c + " coins")) Run("give " + who + " Coins " + c);
            BEnd();
            S("Give an item:");
            m_itemSearch = FefImgui.SearchField(m_itemSearch, m_cw - 6, "Search items: name or id (sword, wood, mead...)");
            // Items are only searched for once the box has something typed.
            List<Entry> items = ItemIndex();
            // Cached like the creature search. An empty box yields no results, and a query shows
            // up to 40.
            if (Event.current.type == EventType.Layout && (m_itQ != m_itemSearch || !ReferenceEquals(m_itIdx, items)))
            {
                m_itQ = m_itemSearch; m_itIdx = items;
                m_itShown = Q(m_itemSearch).Length == 0 ? new List<Entry>() : SearchItems(m_itemSearch, 40, out m_itCount);
            }
            bool hasIt = Q(m_itemSearch).Length > 0;
            string sIt = hasIt ? MatchLine(m_itCount, m_itShown.Count, "items")
                : "Type to search " + items.Count + " items by name or prefab id (Wood, SwordIron, MeadHealthMinor...).";
            GUILayout.Label(FefLoc.L(sIt), hasIt ? s_count : FefImgui.Small);
            if (hasIt)
            {
                Dictionary<string, string> ibyId = m_itShown.ToDictionary(e => e.Id, e => e.Label, StringComparer.OrdinalIgnoreCase);
                string gi = Grid(m_itShown.Select(e => e.Id).ToList(), m_item, 4, 170, x => ibyId.TryGetValue(x, out string n) ? n : x);
                if (gi != null) m_item = gi;
            }
            GUILayout.BeginHorizontal();
            // Steps by 10 from 20 up and by 1 below, within 1 to 999.
            m_amount = Step("amount", m_amount, 1, 999, m_amount >= 20 ? 10 : 1);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            BRow(2);
            if (Bt(m_item.Length > 0 ? "Give " + m_amount + " x " + m_item : "Pick an item above", true) && m_item.Length > 0) Run("give " + who + " " + m_item + " " + m_amount);
            BEnd();

            H("Companions and the party");
            BRow(3);
            if (Bt("Every companion")) Run("companion all");
            BtD("Purge offline players' companions", "companion purge offline");
            if (Bt("Party list")) Run("party list");
            BEnd();
            BRow(4);
            // Zero is labelled "no limit" and sent as 0.
            foreach (int n in new[] { 4, 6, 8, 0 }) if (Bt("Party max " + (n == 0 ? "no limit" : n.ToString(CultureInfo.InvariantCulture)))) Run("party max " + n.ToString(CultureInfo.InvariantCulture));
            BEnd();
        }

        private void WorldTab()
        {
            H("Time of day");
            // A click runs at once; nothing stays selected.
            string gt = Grid(FefDm.Times, null, 4, 120);
            if (gt != null) Run("time " + gt);
            H("Weather");
            string gw = Grid(Weathers.Concat(new[] { "auto" }).ToList(), null, 4);
            if (gw != null) Run("weather " + gw);
            S("auto = the world's own weather again.");
            H("Calendar");
            BRow(3);
            if (Bt("Date and festivals")) Run("date");
            if (Bt("Season")) Run("season");
            BEnd();
        }

        /// <summary>
        /// Every command in the game under its words, with its options as boxes. A command without options
        /// runs when clicked; the rest open a form whose boxes offer the matching completions as buttons
        /// (at most 16 per box).
        /// </summary>
        private void EverythingTab()
        {
            // With a command in hand, this draws its form and returns. Otherwise it draws the
            // searchable command list.
            if (m_cmd != null)
            {
                GUILayout.Label(m_cmd.Usage, FefImgui.Header);
                S(m_cmd.Help);
                // One entry per argument, and the ones typed here are kept.
                if (m_cmdArgs.Length != m_cmd.Args.Length) m_cmdArgs = new string[m_cmd.Args.Length];
                for (int i = 0; i < m_cmd.Args.Length; i++)
                {
                    GUILayout.Space(4);
                    string box = m_cmd.ArgNames[i];
                    m_cmdArgs[i] = LField(box + (i < m_cmd.Required ? "" : " (optional)"), m_cmdArgs[i], m_cmd.Args[i] == FefArg.Text ? "type the text" : "type, or pick below");
                    // Completions are asked for with the command words and earlier boxes, blanks
                    // written as "-" and spaces as underscores, then this box's raw text. For box
                    // 1 after "Old Tom" that is the words, then Old_Tom, then the current text.
                    List<string> line = m_cmd.Words.Concat(m_cmdArgs.Take(i)
                        .Select(a => string.IsNullOrEmpty(a) ? "-" : a.Trim().Replace(' ', '_'))).ToList();
                    line.Add(m_cmdArgs[i] ?? "");
                    List<string> hits = FefAdmin.Complete(line.ToArray());
                    string cur = (m_cmdArgs[i] ?? "").Trim(); // the box's text, so a single button in the box's own form still reads as done
                    List<string> ok = hits.Where(h => Matches(cur, h)).Take(16).ToList();
                    // At most 16 completions that match the box's text are offered. The grid is
                    // hidden when the only one left equals the box exactly.
                    if (ok.Count > 0 && !(ok.Count == 1 && ok[0] == cur))
                    {
                        string go2 = Grid(ok, cur, 4, 140);
                        if (go2 != null) { m_cmdArgs[i] = go2; GUIUtility.keyboardControl = 0; }
                    }
                }
                GUILayout.Space(6);
                // Ready once every required box has non-blank text; optional boxes may stay empty.
                bool ready = m_cmdArgs.Take(m_cmd.Required).All(a => !string.IsNullOrEmpty(a) && a.Trim().Length > 0);
                BRow(2);
                if (Bt(ready ? "Run" : "Fill in the required boxes", true) && ready)
                {
                    // The boxes in order up to the first empty one; only a free-text last box keeps its spaces.
                    List<string> sent = new List<string>(m_cmd.Words);
                    for (int i = 0; i < m_cmdArgs.Length; i++)
                    {
                        string piece = (m_cmdArgs[i] ?? "").Trim();
                        // Stops at the first empty box, so a filled box after an empty one is not
                        // sent.
                        if (piece.Length == 0) break;
                        // Spaces become underscores except in a free-text last box. There, "Find
                        // the hammer" goes out with its spaces.
                        sent.Add((m_cmd.Args[i] == FefArg.Text && i == m_cmdArgs.Length - 1 ? piece : piece.Replace(' ', '_')));
                    }
                    Run(string.Join(" ", sent));
                }
                if (Bt("Back to the list")) { m_cmd = null; GUIUtility.keyboardControl = 0; }
                BEnd();
                return;
            }
            m_cmdSearch = FefImgui.SearchField(m_cmdSearch, m_cw - 6, "Search commands: words or what they do (heal, weather, quest...)");
            // Rebuilt on Layout when the query or the number of registered commands changes.
            if (Event.current.type == EventType.Layout && (m_cmQ != m_cmdSearch || m_cmN != FefAdmin.Cmds.Count))
            {
                m_cmQ = m_cmdSearch; m_cmN = FefAdmin.Cmds.Count;
                m_cmShown = SearchCommands(m_cmdSearch);
            }
            bool srchC = Q(m_cmdSearch).Length > 0;
            // The command list isn't capped, so shown and total are the same.
            GUILayout.Label(FefLoc.L(srchC ? MatchLine(m_cmShown.Count, m_cmShown.Count, "commands")
                : FefAdmin.Cmds.Count + " commands. Ones without options run when clicked; the rest open a form."), srchC ? s_count : FefImgui.Small);
            // The command buttons are 34% of the column, at most 240. Their help text fills the
            // rest.
            float width = Mathf.Min(240, m_cw * 0.34f);
            foreach (FefCmd c in m_cmShown)
            {
                string row = string.Join(" ", c.Words);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(row, s_btn, GUILayout.Width(width), GUILayout.MinHeight(34)) | FefPadGui.Layout())
                {
                    // A command with no arguments runs its words at once. Any other opens a fresh
                    // form at the top of the page.
                    if (c.Args.Length == 0) Run(row);
                    else { m_cmd = c; m_cmdArgs = new string[c.Args.Length]; GUIUtility.keyboardControl = 0; m_scroll = Vector2.zero; }
                }
                GUILayout.Label(FefLoc.L(c.Help ?? ""), FefImgui.Small, GUILayout.Width(Mathf.Max(80f, m_cw - width - 14)));
                GUILayout.EndHorizontal();
            }
        }

        private void RealmTab()
        {
            H("Places");
            if (FefRealm.Records.Count == 0) S("No places built yet (fef realm build, or start a campaign).");
            // Iterates a copy, so Remove or Open running inside the loop doesn't disturb the
            // enumeration.
            foreach (RealmRecord r in FefRealm.Records.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L((string.IsNullOrEmpty(r.Name) ? r.Seed : r.Name) + "  (level " + r.Level + ")"), FefImgui.Body,
                    GUILayout.Width(Mathf.Max(100f, m_cw - 416 - 18)), GUILayout.Height(34));
                if (BW("Party in", 100)) Run("realm open " + r.Key + " party");
                if (BW("Me in", 100)) Run("realm open " + r.Key);
                if (BW("DM sheet", 100)) Run("realm info " + r.Key);
                // Arms on "realm remove" plus the key, so each place's Remove button needs its own
                // two clicks.
                BWD("realm remove " + r.Key, "Remove", "realm remove " + r.Key, 100);
                GUILayout.EndHorizontal();
            }

            H("The realm");
            BRow(3);
            if (Bt("List the places")) Run("realm list");
            if (Bt("World map")) Run("realm worldmap");
            if (Bt("Where am I")) Run("realm here");
            BtD("Send everyone back", "realm close");
            if (Bt("Wandering monsters: on")) Run("realm wander on");
            if (Bt("Wandering monsters: off")) Run("realm wander off");
            BEnd();

            H("Repair");
            BRow(3);
            BtD("Refurnish this place", "realm refurnish");
            BtD("Clean up old campaign places", "campaign cleanup");
            BEnd();
        }

        private void HouseRulesTab()
        {
            S("The table's rules for this server. The presets and every rule below are the Settings window's House Rules page (same code, same server command).");
            int differ = 0;
            // If counting deviations throws, it shows 0.
            try { differ = FefHouseRules.Deviations().Count(); } catch { }
            S(FefLoc.L("Rules that differ from the 2014 books:") + " " + differ);
            BRow(3);
            if (Bt("Table rules card (chat)")) Run("houserules");
            if (Bt("Post the card to Discord")) Run("houserules discord");
            if (Bt("Open in Settings")) FefSettingsWindow.OpenOn(FefSettingsCatalog.Page.HouseRules);
            BEnd();
            // The settings page draws its own controls into this column at the page width.
            FefSettingsWindow.DrawHouseRulesEmbedded(m_cw);
        }

        private void ServerTab()
        {
            H("Who and what");
            BRow(3);
            if (Bt("Who's online")) Run("players");
            if (Bt("Check characters")) Run("server check");
            if (Bt("Races offered")) Run("race list");
            if (Bt("Classes offered")) Run("class list");
            if (Bt("Open in Settings")) FefSettingsWindow.OpenOn(FefSettingsCatalog.Page.Server);
            BEnd();

            H("Server settings");
            // Draws the server settings inline at the page column's width.
            FefSettingsWindow.DrawServerEmbedded(m_cw);
        }
    }
}
