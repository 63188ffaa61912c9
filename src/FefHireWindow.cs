/*
 * Shows an IMGUI window, opened at a trader, where the local player hires a companion: either a
 * randomly rolled spec or one whose name, sex, race, class and subclass they pick. Open creates a
 * single persistent instance on first use, then on every call rolls a fresh spec, centres the
 * window and blocks game input. Update closes it on Escape, when there is no local player, or when
 * the player strays more than 10 units from the trader. OnGUI keeps the window on screen and draws
 * it through Draw, which edits the shared HireSpec and passes it to FefHire.Hire; Grid and Col are
 * the layout helpers it shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace FairyRace
{
    /// Hiring a companion from a trader, for coins. Either anyone willing,
    /// picked at random, or someone specific whose name, sex, race, class and
    /// subclass you choose, which costs more.
    ///
    /// What you choose is the *shape* of them — race, class, sex — not a
    /// stack of numbers.
    public class FefHireWindow : MonoBehaviour
    {
        /// <summary>
        /// Created once by Open and kept across scene loads; later opens reuse it.
        /// </summary>
        static FefHireWindow s_inst;
        /// <summary>
        /// Set by Open and cleared by Close; Update and OnGUI do nothing while it is false.
        /// </summary>
        public static bool Visible;
        /// <summary>
        /// Null skips the distance check in Update, and Draw then places the hire at the player
        /// instead.
        /// </summary>
        static Trader s_trader;          // who you spoke to — they have to stay near it

        /// <summary>
        /// Replaced by Open with a centred rect before the window is first drawn.
        /// </summary>
        Rect m_rect = new Rect(0, 0, 620, 720);
        Vector2 m_scroll;
        /// <summary>
        /// Tracks which of the two top toggles is pressed; copied into m_spec.Custom on every Draw.
        /// </summary>
        bool m_custom;
        HireSpec m_spec;
        /// <summary>
        /// Text returned by the last Hire call; shown only while nothing blocks hiring.
        /// </summary>
        string m_note = "";
        /// <summary>
        /// True when m_note contained "joins you"; picks the good colour over the bad one.
        /// </summary>
        bool m_good;

        internal static GUIStyle Btn, BtnOn, Note;

        /// <summary>
        /// Btn doubles as the built marker, so all three styles are created together, once.
        /// </summary>
        internal static void EnsureStyles()
        {
            if (Btn != null) return;
            FefImgui.Ensure();
            Btn   = new GUIStyle(FefImgui.Button) { fontSize = 18, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            BtnOn = new GUIStyle(FefImgui.BigButton) { fontSize = 18, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            Note  = new GUIStyle(FefImgui.Body) { fontSize = 18 };
        }

        /// <summary>
        /// Splits width into n equal columns after a 6 px margin and 4 px gaps, floored and never
        /// under 40. Example: width 568, n 2 gives (568 - 6 - 4) / 2 = 279.
        /// </summary>
        internal static float Col(float width, int n) { return Mathf.Max(40f, Mathf.Floor((width - 6f - 4f * (n - 1)) / Mathf.Max(1, n))); }

        /// Keeps the window on the screen.
        internal static Rect Clamp(Rect r, float minW, float minH)
        {
            // The minimum sizes are capped at these maxima so the clamp's lower bound never passes
            // its upper. On an 800 by 600 screen a 520 minimum width clamps into 520..790;
            // position is then kept so the whole rect fits.
            float maxW = Mathf.Max(320f, FefImgui.W - 10f), maxH = Mathf.Max(300f, FefImgui.H - 10f);
            r.width = Mathf.Clamp(r.width, Mathf.Min(minW, maxW), maxW);
            r.height = Mathf.Clamp(r.height, Mathf.Min(minH, maxH), maxH);
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, FefImgui.W - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, FefImgui.H - r.height));
            return r;
        }

        /// <summary>
        /// An empty text becomes a single space so the line keeps its height; the shared Note
        /// colour is rewritten on each call.
        /// </summary>
        internal static void NoteLine(string text, bool good)
        {
            EnsureStyles();
            Note.normal.textColor = good ? FefImgui.Good : FefImgui.Bad;
            GUILayout.Label(FefLoc.L(string.IsNullOrEmpty(text) ? " " : text), Note);
        }

        /// <summary>
        /// Each opening discards earlier choices and notes. Example: on 1920 by 1080, w = 640 and h
        /// = 780, giving x = 640 and y = 150.
        /// </summary>
        public static void Open(Trader t)
        {
            if (s_inst == null)
            {
                GameObject go = new GameObject("FEF_HireWindow");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefHireWindow>();
            }
            s_trader = t;
            s_inst.m_spec = FefHire.RandomSpec();
            s_inst.m_spec.Custom = false;
            s_inst.m_custom = false;
            s_inst.m_note = "";
            s_inst.m_scroll = Vector2.zero;
            float w = Mathf.Min(640f, FefImgui.W - 40f), h = Mathf.Min(780f, FefImgui.H - 40f);
            s_inst.m_rect = new Rect((FefImgui.W - w) / 2f, Mathf.Max(20f, (FefImgui.H - h) / 2f), w, h);
            Visible = true;
            // Any exception from blocking input is swallowed so the window still opens.
            try { GUIManager.BlockInput(true); } catch { }
        }

        public static void Close()
        {
            // Calling it while hidden does nothing, so input is unblocked only once.
            if (!Visible) return;
            Visible = false;
            // Drops keyboard focus so the name field stops taking keys.
            GUIUtility.keyboardControl = 0;
            try { GUIManager.BlockInput(false); } catch { }
        }

        void Update()
        {
            if (!Visible) return;
            Player p = Player.m_localPlayer;
            if (p == null || Input.GetKeyDown(KeyCode.Escape)
                || (s_trader != null && Vector3.Distance(p.transform.position, s_trader.transform.position) > 10f))
            {
                Close();
            }
        }

        void OnGUI()
        {
            if (!Visible) return;
            FefImgui.Ensure();
            var m = FefImgui.Begin();

            // Clamped every frame, so a resized screen or a drag past the edge is pulled back.
            m_rect = Clamp(m_rect, 520f, 520f);
            m_rect = GUI.Window(1178945098, m_rect, Draw, "", FefImgui.Panel);

            FefImgui.End(m);
        }

        void Draw(int id)
        {
            EnsureStyles();
            Player p = Player.m_localPlayer;
            // The 52 px leaves room for the window's side padding.
            float innerW = m_rect.width - 52f;
            float colW = innerW - 24f;   // width for content columns; leaves room for the scrollbar
            bool close = false;

            GUILayout.Label(FefLoc.L("Hire a companion"), FefImgui.Title, GUILayout.Height(40f));

            GUILayout.Label(FefLoc.L(
                "A sellsword who travels and fights with you. They match your level, use their class's default ability scores, and start with their class's kit from the lands you've reached. Wage: "
                + (FefHire.Wage != null ? FefHire.Wage.Value : 20).ToString() + " coins a day."),
                FefImgui.Small, GUILayout.Width(innerW));

            // A non-null value is a reason hiring is blocked; it replaces the note and disables
            // the hire button.
            string busy = p != null ? FefHire.CanHireMore(p) : "No player.";
            GUILayout.BeginHorizontal();
            if (GUILayout.Toggle(!m_custom, FefLoc.L("Anyone willing (" + FefHire.Cost(false) + " coins)"),
                    m_custom ? Btn : BtnOn, GUILayout.Width(Col(innerW, 2)), GUILayout.MinHeight(36f)))
            {
                // Going back to random throws away custom picks and rolls a new spec.
                if (m_custom) { m_custom = false; m_spec = FefHire.RandomSpec(); GUIUtility.keyboardControl = 0; }
            }
            if (GUILayout.Toggle(m_custom, FefLoc.L("Someone specific (" + FefHire.Cost(true) + " coins)"),
                    m_custom ? BtnOn : Btn, GUILayout.Width(Col(innerW, 2)), GUILayout.MinHeight(36f)))
            {
                // Going to custom keeps the current random spec as the starting point for edits.
                if (!m_custom) { m_custom = true; m_spec.Custom = true; }
            }
            GUILayout.EndHorizontal();
            FefImgui.Divider();

            m_spec.Custom = m_custom;

            // List + hire (only list scrolls — chrome is always visible)
            float listH = Mathf.Max(120f, m_rect.height - 44f - 40f - 60f - 46f - 14f - 175f);
            // The list height is the window height less 379 px for the fixed rows, at least 120.
            // Example: a 780 px window gives 401.
            m_scroll = GUILayout.BeginScrollView(m_scroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(listH));
            GUILayout.BeginVertical(GUILayout.Width(colW));

            if (!m_custom)
            {
                GUILayout.Label(FefLoc.L(m_spec.Name), FefImgui.Header);
                GUILayout.Label(FefLoc.L((m_spec.Female ? "Female" : "Male") + " " + FefHire.RaceName(m_spec.Race) + " " + FefHire.ClassName(m_spec.Class)), FefImgui.Body);
                if (!string.IsNullOrEmpty(m_spec.Subclass))
                    GUILayout.Label(FefLoc.L("Subclass: " + FefHire.SubName(m_spec.Subclass)), FefImgui.Body);
                GUILayout.Space(6f);
                // Rolls a whole new random spec, not just a new name.
                if (GUILayout.Button(FefLoc.L("Ask someone else"), Btn, GUILayout.Width(Col(colW, 2)), GUILayout.MinHeight(36f)))
                    m_spec = FefHire.RandomSpec();
            }
            else
            {
                // Name
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Name"), FefImgui.Body, GUILayout.Width(80f), GUILayout.Height(30f));
                // Field width leaves room for the 80 px label, the 120 px button and 14 px of
                // gaps.
                m_spec.Name = FefImgui.TextField(m_spec.Name, Mathf.Max(80f, colW - 80f - 120f - 14f), "Their name", 20);
                if (GUILayout.Button(FefLoc.L("Random"), Btn, GUILayout.Width(120f), GUILayout.Height(32f)))
                {
                    // The random name follows the sex currently chosen.
                    m_spec.Name = FefHire.RandomName(m_spec.Female);
                    GUIUtility.keyboardControl = 0;
                }
                GUILayout.EndHorizontal();

                // Sex
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Sex"), FefImgui.Body, GUILayout.Width(80f), GUILayout.Height(30f));
                // 84 is the 80 px label plus a gap.
                float cw = Col(colW - 84f, 2);
                if (GUILayout.Toggle(!m_spec.Female, FefLoc.L("Male"), !m_spec.Female ? BtnOn : Btn, GUILayout.Width(cw), GUILayout.MinHeight(32f))) m_spec.Female = false;
                if (GUILayout.Toggle(m_spec.Female, FefLoc.L("Female"), m_spec.Female ? BtnOn : Btn, GUILayout.Width(cw), GUILayout.MinHeight(32f))) m_spec.Female = true;
                GUILayout.EndHorizontal();

                // Race
                GUILayout.Label(FefLoc.L("Race"), FefImgui.Header);
                Grid(FefHire.Races(), m_spec.Race, FefHire.RaceName, v => m_spec.Race = v, colW, 4);

                // Class
                GUILayout.Label(FefLoc.L("Class"), FefImgui.Header);
                // A new class resets the subclass to that class's first one, or to an empty string
                // if it has none, so no subclass from the old class remains.
                Grid(FefHire.Classes(), m_spec.Class, FefHire.ClassName,
                     v => { m_spec.Class = v; var subs = FefHire.Subclasses(v); m_spec.Subclass = subs.FirstOrDefault()?.Id ?? ""; }, colW, 4);

                // Subclass, where there is one to choose
                var su = FefHire.Subclasses(m_spec.Class);
                // Classes without subclasses show no subclass section.
                if (su.Count > 0)
                {
                    GUILayout.Label(FefLoc.L("Subclass"), FefImgui.Header);
                    Grid(su.Select(s => s.Id).ToList(), m_spec.Subclass, FefHire.SubName, v => m_spec.Subclass = v, colW, 3);
                }
            }

            GUILayout.EndVertical();
            GUILayout.EndScrollView();

            FefImgui.Divider();
            // Without a player the level shown is 1.
            int level = p != null ? PlayerLevel.Level(p) : 1;
            GUILayout.Label(FefLoc.L("Level " + level + ", about " + Mathf.RoundToInt(FefHire.MaxHp(m_spec.Race, m_spec.Class, level, FefHire.Tier())) + " health."), FefImgui.Small);

            // The " of N" part appears only when MaxParty is positive.
            GUILayout.Label(FefLoc.L("Party: " + (p != null ? FefHire.PartySize(p, null) : 0)
                + (FefHire.MaxParty > 0 ? " of " + FefHire.MaxParty : "")
                + ".   Your coins: " + (p != null ? FenringTalk.CountCoins(p) : 0)), FefImgui.Small);
            // A blocking reason wins over the note; green shows only when nothing blocks and the
            // last hire succeeded.
            NoteLine(busy ?? m_note, busy == null && m_good);

            GUILayout.BeginHorizontal();
            // Greys out only the hire button; enabled is reset before Close so that stays usable.
            GUI.enabled = busy == null && p != null;
            if (GUILayout.Button(FefLoc.L("Hire for " + FefHire.Cost(m_custom) + " coins"), FefImgui.BigButton,
                    GUILayout.Width(Col(innerW, 3) * 2f + 4f), GUILayout.Height(44f)) && p != null)
            {
                // A blank or whitespace name is filled with a random one before hiring.
                if (string.IsNullOrWhiteSpace(m_spec.Name)) m_spec.Name = FefHire.RandomName(m_spec.Female);
                // The trader's position is the anchor if known; the companion starts 2 units from
                // the trader toward the player, or else 2 units in front of the player.
                Vector3 apart   = s_trader != null ? s_trader.transform.position : p.transform.position;
                Vector3 goStart = s_trader != null ? s_trader.transform.position + (p.transform.position - s_trader.transform.position).normalized * 2f
                                 : p.transform.position + p.transform.forward * 2f;
                string r = FefHire.Hire(p, m_spec, goStart, apart, false);
                // Success is read from the returned text, not from a separate flag.
                m_good = r.Contains("joins you");
                m_note = r;
                if (m_good)
                {
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(m_spec.Name + " joins you"));
                    // Closing waits until the drag area is also set up at the end of Draw.
                    close = true;
                }
            }
            GUI.enabled = true;
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button,
                    GUILayout.Width(Col(innerW, 3)), GUILayout.Height(44f)))
            {
                close = true;
            }
            GUILayout.EndHorizontal();

            // Only the top 44 px strip drags the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 44f));
            if (close) Close();
        }

        /// Rows of buttons; sets the new value if another one is clicked. The
        /// chosen button is shown as a toggle pushed in, so the choice is
        /// visible.
        static void Grid(List<string> ids, string current, Func<string, string> name, Action<string> set, float width, int cols)
        {
            // Lays out rows of up to cols buttons, the last row possibly shorter and packed left.
            // Example: 7 ids with 4 columns give rows of 4 and 3.
            float w = Col(width, cols);
            for (int i = 0; i < ids.Count; i += cols)
            {
                GUILayout.BeginHorizontal();
                for (int k = i; k < Mathf.Min(ids.Count, i + cols); k++)
                {
                    // The guard stops set from running for the current choice, so clicking the
                    // pressed button leaves it chosen.
                    if (GUILayout.Toggle(ids[k] == current, FefLoc.L(name(ids[k])), ids[k] == current ? BtnOn : Btn, GUILayout.Width(w), GUILayout.MinHeight(32f))
                        && ids[k] != current)
                        set(ids[k]);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }
    }
}
