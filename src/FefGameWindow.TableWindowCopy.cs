/*
 * Draws and drives a draggable Unity IMGUI window for one card, dice or board game table at a
 * time, and turns the player's clicks into text commands sent through FefGames.Act. Open creates a
 * single persistent component on first use and assigns the static Table; while Table is set, OnGUI
 * runs Draw every frame, which fetches the latest table view from FefGames.ViewOf and lays out the
 * felt and seats, the log, the purse panel, the controls and the overlays. OnState is called with
 * a table key when new state arrives and resets the per-hand and per-turn input drafts kept in
 * instance fields. Update closes the window on Escape, when there is no local player, or when a
 * player who holds no seat walks more than 10 units from the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public partial class FefGameWindow : MonoBehaviour
    {
        /// <summary>
        /// Board index 0..48 of the tafl piece the player has clicked, or -1 when none is selected;
        /// a second click on a non-own square sends the move and resets it to -1.
        /// </summary>
        private int m_taflSel = -1; // piece picked in a fairy tafl

        // ------------------------------------------------ reading the room + the clock
        private int m_readHand = -1;
        /// <summary>
        /// Seats already read this hand; cleared whenever the hand number differs from m_readHand,
        /// so each NPC's Read button comes back once per hand.
        /// </summary>
        private readonly HashSet<int> m_readSeats = new HashSet<int>();
        /// <summary>
        /// Turn and hand the countdown was started for, plus the time it started; -2 differs from
        /// every seat index and from -1, so the first frame always starts a fresh clock.
        /// </summary>
        private int m_clockTurn = -2; private int m_clockHand = -1; private float m_clockAt;
        /// <summary>
        /// Toggled by the History button; while true, DrawExtras paints the finished-hands overlay
        /// on the felt.
        /// </summary>
        private bool m_history;

        /// <summary>
        /// True exactly while a table is assigned; Close makes it false by clearing Table.
        /// </summary>
        public static bool Visible { get { return Table != null; } }
        /// <summary>
        /// Created lazily inside DrawExtras, because GUI.skin can only be read while OnGUI is
        /// running.
        /// </summary>
        private static GUIStyle s_tiny;

        // what's on the table (the plugin sets this), and the one window
        public static FefGameTable Table;
        public static string JustSat;
        /// <summary>
        /// The one window component; Open creates it on first use and keeps reusing it.
        /// </summary>
        private static FefGameWindow s_inst;
        /// <summary>
        /// Window position and size; replaced by GUI.Window's return value every frame so dragging
        /// sticks.
        /// </summary>
        private Rect m_rect;
        private Vector2 m_logScroll;
        /// <summary>
        /// m_raise is the typed raise amount; an empty string tells PokerMoves to refill it with
        /// the minimum legal raise.
        /// </summary>
        private string m_top = "50", m_buy = "50", m_raise = "";
        // the settings panel and the rules
        private bool m_settings, m_rules;
        /// <summary>
        /// Draft values for the settings panel; m_cfgGame == null means the drafts have not been
        /// loaded from the table view yet.
        /// </summary>
        private string m_cfgGame, m_ante, m_small, m_big, m_min, m_max, m_cfgBuy; private int m_npcs;
        // your turn, where it isn't
        private int m_bidQty = 1, m_bidFace = 2;
        /// <summary>
        /// Draft stake for house games and for the between game; empty means the next draw refills
        /// it with a default.
        /// </summary>
        private string m_bet = "";
        /// <summary>
        /// One flag per card position in a five-card draw hand, marking cards to swap; all five are
        /// cleared on each new hand.
        /// </summary>
        private readonly bool[] m_discard = new bool[5];
        /// <summary>
        /// Last hand, turn and serial that OnNewState handled; turn starts at -2 so the first state
        /// always counts as a new turn.
        /// </summary>
        private int m_seenHand = -1, m_seenTurn = -2, m_seenSerial = -1;
        /// <summary>
        /// Short local message, such as a read of an NPC, and the time it was set; DrawSide shows
        /// it for six seconds.
        /// </summary>
        private static string s_note = "";
        private static float s_noteAt;

        // ----------------------------------------------------------------- the table
        private static readonly Color Felt = new Color(0.09f, 0.33f, 0.18f);
        private static readonly Color Rim = new Color(0.33f, 0.20f, 0.10f);
        /// <summary>
        /// Gold marks the active seat, the tafl selection, the chosen liar's face, chips and
        /// banners.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.78f, 0.30f);
        /// <summary>
        /// Shared label styles, built once by Styles and recoloured in place before each use.
        /// </summary>
        private static GUIStyle s_name, s_small, s_center, s_big, s_card, s_cardBig, s_log, s_banner;


        /// <summary>
        /// Opens or switches the window to table t; reopening the table already shown returns early
        /// and keeps the position and drafts.
        /// </summary>
        public static void Open(FefGameTable t)
        {
            // The host GameObject is flagged DontDestroyOnLoad, so the single instance survives
            // scene loads.
            if (s_inst == null)
            {
                var go = new GameObject("FEF_GameWindow"); DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefGameWindow>();
            }
            if (Table == t) return;
            Table = t;
            // Closes the settings panel and forces its drafts to be reloaded from the new table.
            s_inst.m_settings = false; s_inst.m_cfgGame = null;
            // Centres a 1080x690 window while keeping at least 10 px from the top-left edge; on a
            // 1920x1080 screen that gives x = 420, y = 195.
            s_inst.m_rect = new Rect(Mathf.Max(10f, FefImgui.W / 2f - 540f), Mathf.Max(10f, FefImgui.H / 2f - 345f),
                                     1080f, 690f);
            var vv = FefGames.ViewOf(t.Key);
            // The buy-in draft starts at the larger of GRules.Need for this view and the table's
            // own buy-in.
            if (vv != null) s_inst.m_buy = Mathf.Max(GRules.Need(vv), vv.BuyIn).ToString();
            // Stops game input while the window is open; any exception from the call is swallowed
            // so opening still succeeds.
            try { GUIManager.BlockInput(true); } catch { }
        }

        /// <summary>
        /// Clearing Table makes OnGUI and Update return at once; the component itself stays alive
        /// for the next Open.
        /// </summary>
        public static void Close()
        {
            if (Table == null) return;
            Table = null;
            // Gives input back to the game; a failure here is swallowed just as it is in Open.
            try { GUIManager.BlockInput(false); } catch { }
        }

        /// <summary>
        /// Ignores updates when the window is closed or the key belongs to a different table.
        /// </summary>
        public static void OnState(string key)
        {
            if (s_inst == null || Table == null || Table.Key != key) return;
            s_inst.OnNewState(FefGames.ViewOf(key));
        }

        /// <summary>
        /// Resets drafts that only make sense for one hand or one turn; a null view changes
        /// nothing.
        /// </summary>
        void OnNewState(GTable v)
        {
            if (v == null) return;
            // A new hand clears all discard marks and resets the liar's dice draft to "1 x 2".
            if (v.Hand != m_seenHand)
            {
                m_seenHand = v.Hand;
                for (int i = 0; i < 5; i++) m_discard[i] = false;
                m_bidQty = 1; m_bidFace = 2;
            }
            // A new turn empties the raise draft, so PokerMoves recomputes it from the current
            // minimum raise.
            if (v.Turn != m_seenTurn) { m_seenTurn = v.Turn; m_raise = ""; }
            if (m_seenSerial != v.Serial) m_seenSerial = v.Serial;
        }


        // -------------------------------------------------- the action row + the felt's room
        private void ExtraCenter(GTable v, Vector2 c, Rect felt)
        {
            // Wyrm shows the current lead above the centre; BidQty >= 0 means a card has been led.
            if (v.Game == "wyrm")
            {
                s_big.normal.textColor = Gold;
                // The led card is rebuilt as BidFace * 13 + BidQty (face 2 with quantity 5 gives
                // 31) before naming it; the colour index is clamped to 0..3 so an odd face can't
                // index past GWyrm.Colour.
                string lead = v.BidQty >= 0 ? "Flight " + v.Street + " - lead: " + GCard.RankName(v.BidFace * 13 + v.BidQty)
                                            + " " + GWyrm.Colour[Mathf.Clamp(v.BidFace, 0, 3)]
                            : (v.Phase == "act" ? "Flight " + v.Street + " - who leads?" : "");
                // When no lead exists and the phase isn't "act", lead is empty and the label draws
                // nothing visible.
                GUI.Label(new Rect(c.x - 220, c.y - 60, 440, 30), FefLoc.L(lead), s_big);
            }
            else if (v.Game == "tafl" && v.Board.Count == 49)
            {
                // 7x7 grid, 34px squares; you can click one of yours and then somewhere it can go
                float sq = 34f; float board = sq * 7;
                // The 7x7 board is 238 px square, centred on the felt and shifted 20 px up to
                // leave room for the caption underneath.
                Vector2 o = new Vector2(c.x - board / 2, c.y - board / 2 - 20);
                // Clicks are only live when the viewer is seated, it is their turn and the phase
                // is "act".
                int mine = FefGames.MySeat(v);
                bool mymove = mine >= 0 && v.Turn == mine && v.Phase == "act";
                // The seat's Score == 1 flag is passed to GTafl.Mine and also picks the attacking
                // caption in the label below.
                bool king = mine >= 0 && v.S[mine].Score == 1;
                for (int i = 0; i < 49; i++)
                {
                    // Index to grid: column i % 7, row i / 7, so i = 24 is column 3, row 3, the
                    // centre; each square is drawn 2 px smaller than its step to leave a gap.
                    Rect s = new Rect(o.x + (i % 7) * sq, o.y + (i / 7) * sq, sq - 2, sq - 2);
                    // Corners and the centre square get a dark tone; every other square alternates
                    // light and mid by the parity of row + column.
                    GUI.color = GTafl.IsCorner(i) || i == 24 ? new Color(0.45f, 0.32f, 0.18f, .95f)
                              : (((i / 7) + (i % 7)) % 2 == 0 ? new Color(0.78f, 0.66f, 0.45f, .95f)
                                                              : new Color(0.70f, 0.57f, 0.38f, .95f));
                    // The selected square is painted gold over its normal colour.
                    if (i == m_taflSel) GUI.color = Gold;
                    GUI.DrawTexture(s, FefImgui.White);
                    int p = v.Board[i];
                    // Piece code 2 draws a light disc, 1 a dark disc, and any other non-zero code
                    // a gold disc.
                    if (p != 0) GUI.color = p == 2 ? new Color(.92f, .88f, .80f)
                                            : p == 1 ? new Color(.12f, .10f, .10f) : new Color(1f, .82f, .30f);
                    // Pieces are discs inset 5 px from every side of their square.
                    if (p != 0) GUI.DrawTexture(new Rect(s.x + 5, s.y + 5, s.width - 10, s.height - 10), GameGfx.Circle);
                    GUI.color = Color.white;
                    // An invisible button covers each square; clicking one of your own pieces
                    // selects or reselects it, and with a piece selected any other square sends
                    // "move from to".
                    if (mymove && GUI.Button(s, GUIContent.none, GUIStyle.none))
                    {
                        if (GTafl.Mine(p, king)) m_taflSel = i;
                        else if (m_taflSel >= 0) { FefGames.Act(Table.Key, "move " + m_taflSel + " " + i); m_taflSel = -1; }
                    }
                }
                s_small.normal.textColor = FefImgui.Beige;
                // The caption shows the move number out of 80, with the seat's role added only
                // while it is that player's move.
                GUI.Label(new Rect(c.x - 200, o.y + board + 2, 400, 18),
                    FefLoc.L("Move " + v.Street + " of " + 80 + (mymove ? (king ? " - you attack: trap the king"
                                                                                : " - you defend: bring the king to a corner") : "")), s_small);
            }
        }

        /// <summary>
        /// Action-row text and buttons for wyrm and tafl, chosen in place of the other games'
        /// controls.
        /// </summary>
        private void ExtraMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            // Wyrm lists one button per card in hand and sends "play" with that card's index in
            // s.Cards.
            if (v.Game == "wyrm")
            {
                if (!myTurn) Waiting(v);
                else
                {
                    GUILayout.Label(FefLoc.L(v.BidQty < 0
                        ? "Lead a card for flight " + v.Street + "."
                        : "Follow " + GWyrm.Colour[Mathf.Clamp(v.BidFace, 0, 3)] + " with a stronger card and the hoard pays you."), FefImgui.Body);
                    GUILayout.BeginHorizontal();
                    for (int i = 0; i < s.Cards.Count; i++)
                        if (Btn(GWyrm.CardName(s.Cards[i]), 110)) FefGames.Act(key, "play " + i);
                    GUILayout.EndHorizontal();
                }
            }
            else if (v.Game == "tafl")
            {
                // In tafl only seats whose Score is 1 or 2 play; every other seat is told it is
                // watching.
                if (s.Score != 1 && s.Score != 2)
                    GUILayout.Label(FefLoc.L("You're watching this game - the two seats after the dealer play."), FefImgui.Body);
                else if (!myTurn) Waiting(v);
                else
                    GUILayout.Label(FefLoc.L(m_taflSel < 0 ? "Click one of your pieces, then where it goes."
                                                           : "Now click where it goes (or another of your pieces)."), FefImgui.Body);
            }
        }

        /// <summary>
        /// Adds NPC temper tags with a Read button, the turn countdown and the history overlay on
        /// top of the felt DrawFelt has already painted.
        /// </summary>
        private void DrawExtras(GTable v, int mine)
        {
            if (s_tiny == null) s_tiny = new GUIStyle(GUI.skin.label)
            { fontSize = 11, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
            // Same felt rect and radii as Draw and DrawFelt use, so the tags line up with the seat
            // boxes.
            var felt = new Rect(12, 60, 740, 420);
            Vector2 c = felt.center; float rx = felt.width / 2 - 50, ry = felt.height / 2 - 40;
            // Rotates the ring so the viewer's own seat sits at the bottom; a spectator sees seat
            // 0 at the bottom.
            int eye = mine >= 0 ? mine : 0;
            if (v.Hand != m_readHand) { m_readHand = v.Hand; m_readSeats.Clear(); }
            // A hand is under way in every phase except "idle" and "show".
            bool during = v.Phase != "idle" && v.Phase != "show";
            for (int i = 0; i < 6; i++)   // can always read STYLE
            {
                GSeat s = v.S[i];
                if (s.Empty || !s.Npc) continue;
                // Seat offset k = (i - eye + 6) % 6 gives angle k * 60 degrees; with the 740x420
                // felt (rx 320, ry 170, centre 382,270) offset 0 lands at (382,440) at the bottom
                // and offset 3 at (382,100) at the top.
                float a = (i - eye + 6) % 6 * Mathf.PI * 2 / 6;
                Vector2 p = new Vector2(c.x - Mathf.Sin(a) * rx, c.y + Mathf.Cos(a) * ry);
                var tag = new Rect(p.x - 84, p.y - 50, 168, 100);
                // v.Styles may be null or shorter than six entries; a missing entry counts as -1
                // and hides the tag.
                int style = v.Styles != null && i < v.Styles.Length ? v.Styles[i] : -1;
                if (style >= 0)
                {
                    s_tiny.normal.textColor = FefImgui.Dim;
                    // The tag sits just above the seat box and is 46 px narrower, leaving room for
                    // the Read button to its right.
                    GUI.Label(new Rect(tag.x, tag.y - 15, tag.width - 46, 14),
                              FefLoc.L(FefGameTells.Temper[Mathf.Clamp(style, 0, 3)]), s_tiny);
                }
                // Read is offered only to a seated viewer, during a hand, for an NPC that hasn't
                // folded and hasn't been read yet this hand; its result goes through Note.
                if (mine >= 0 && during && !s.Folded && !m_readSeats.Contains(i)
                    && GUI.Button(new Rect(tag.xMax - 46, tag.y - 17, 46, 17), FefLoc.L("Read"), FefImgui.Button))
                { m_readSeats.Add(i); Note(FefGameTells.Read(v, i)); }
            }
            // whose clock and where the last hands went
            if (v.Turn != m_clockTurn || v.Hand != m_clockHand) { m_clockTurn = v.Turn; m_clockHand = v.Hand; m_clockAt = Time.time; }
            // The bar and countdown appear only on your own turn during a hand, and the clock
            // restarts whenever the turn or the hand changes.
            if (mine >= 0 && v.Turn == mine && during)
            {
                // Fraction of a 60 s turn still left; after 45 s it is 0.25, the bar is a quarter
                // wide and orange, and the label reads "15s".
                float left = Mathf.Clamp01(1f - (Time.time - m_clockAt) / 60f);
                // The bar stays the good colour while more than 30% (18 s) remains.
                GUI.color = left > .3f ? FefImgui.Good : FefImgui.Orange;
                GUI.DrawTexture(new Rect(felt.x + 20, felt.yMax - 6, (felt.width - 40) * left, 5), FefImgui.White);
                GUI.color = Color.white;
                s_tiny.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(felt.x, felt.yMax - 22, felt.width, 16),
                          FefLoc.L("Your turn - " + Mathf.CeilToInt(left * 60f) + "s"), s_tiny);
            }
            // The History button sits just left of the Rules and Close buttons in the title strip.
            if (GUI.Button(new Rect(m_rect.width - 296, 10, 92, 28), FefLoc.L(m_history ? "Hide history" : "History"), FefImgui.Button))
                m_history = !m_history;
            if (m_history)
            {
                var h = new Rect(60, 290, 640, 180);
                GUI.color = new Color(0, 0, 0, .85f); GUI.DrawTexture(h, FefImgui.White); GUI.color = Color.white;
                List<string> lines;
                // A table with no stored history shows a placeholder line in place of an empty
                // box.
                if (!FefGameTells.History.TryGetValue(v.Key, out lines)) lines = new List<string>();
                s_tiny.normal.textColor = FefImgui.Beige;
                GUIStyle wrap = new GUIStyle(s_tiny) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal, fontSize = 12 };
                // Stored lines are joined in reverse of their stored order, one per line.
                GUI.Label(new Rect(h.x + 10, h.y + 6, h.width - 20, h.height - 12),
                          FefLoc.L(lines.Count == 0 ? "No hands finished yet." : string.Join("\n", System.Linq.Enumerable.Reverse(lines).ToArray())), wrap);
            }
        }

        /// <summary>
        /// Empty or null text is ignored, so an earlier note keeps showing.
        /// </summary>
        public static void Note(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            s_note = s; s_noteAt = Time.time;
        }

        /// <summary>
        /// Each frame, checks whether the window should stay open.
        /// </summary>
        void Update()
        {
            if (Table == null) return;
            var p = Player.m_localPlayer;
            if (p == null || Table == null || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            var v = FefGames.ViewOf(Table.Key);
            // A seated player may walk away without closing it; anyone not seated, or any view not
            // yet known, closes past 10 units.
            if (Vector3.Distance(p.transform.position, Table.transform.position) > 10f && (v == null || FefGames.MySeat(v) < 0))
                Close();
        }

        void OnGUI()
        {
            if (Table == null) return;
            // Makes sure shared textures and styles exist, then wraps the window in the
            // FefImgui.Begin/End pair.
            FefImgui.Ensure();
            GameGfx.Ensure();
            var m = FefImgui.Begin();
            // Fixed window id; keeping the returned rect is what makes the window draggable.
            m_rect = GUI.Window(1178945352, m_rect, Draw, "", FefImgui.Panel);
            FefImgui.End(m);
        }

        /// <summary>
        /// Builds the label styles once; it must run inside OnGUI because it reads GUI.skin.
        /// </summary>
        static void Styles()
        {
            if (s_name != null) return;
            s_name = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            s_small = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip, wordWrap = false };
            s_center = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            s_big = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            s_card = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, padding = new RectOffset(3, 0, 1, 0) };
            s_cardBig = new GUIStyle(s_card) { fontSize = 17 };
            s_log = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = false };
            s_banner = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        }

        /// <summary>
        /// Window body; later calls paint over earlier ones, so the history and rules overlays come
        /// after the felt and DragWindow comes last so other controls in the title strip take
        /// clicks first.
        /// </summary>
        void Draw(int id)
        {
            Styles();
            // The view can be null until the table has answered; the title then shows only the
            // table's name.
            FefGameTable t = Table; GTable v0 = FefGames.ViewOf(t.Key);
            GUI.Label(new Rect(16, 8, 760, 30), FefLoc.L(t.Title + (v0 != null ? "  -  " + GTable.GameName(v0.Game) : "")), FefImgui.Title);
            // Returns right after Close so the rest of the body is not drawn for a table that is
            // gone.
            if (GUI.Button(new Rect(m_rect.width - 96, 10, 80, 28), FefLoc.L("Close"), FefImgui.Button)) { Close(); return; }
            if (v0 != null && GUI.Button(new Rect(m_rect.width - 196, 10, 92, 28), FefLoc.L(m_rules ? "Hide rules" : "Rules"), FefImgui.Button))
                m_rules = !m_rules;
            var v = v0;
            // With no view yet only a waiting line is shown, and the window can still be dragged
            // by its top 40 px.
            if (v == null)
            {
                GUI.Label(new Rect(20, 60, 700, 40), FefLoc.L("Asking the table who's playing..."), FefImgui.Body);
                GUI.DragWindow(new Rect(0, 0, 10000, 40)); return;
            }
            // Negative when the viewer holds no seat, as every check below assumes.
            int mine = FefGames.MySeat(v);

            // the game and what it costs here = "Poker  -  small blind 1, big blind 2"
            if (v.Stakes() != null)
            {
                s_small.normal.textColor = FefImgui.Dim;
                // The stakes line adds "between hands" when idle and the hand number otherwise.
                GUI.Label(new Rect(16, 36, 700, 20), FefLoc.L(v.Stakes() + (v.Phase == "idle" ? "   (between hands)" : "   Hand " + v.Hand)),
                          new GUIStyle(s_small) { alignment = TextAnchor.UpperLeft });
            }

            // ---- the felt, with the folk around it
            Rect felt = new Rect(12, 60, 740, 420);
            // Felt area shared with DrawExtras; seats, cards and the pot are drawn inside it.
            DrawFelt(v, felt, mine);

            // ---- whoever speaks here
            DrawLog(v, new Rect(764, 52, m_rect.width - 776, 300));

            // ---- your purse, your pot, and what you can say
            DrawSide(v, new Rect(764, 358, m_rect.width - 776, 122), mine);

            // ---- the controls: when it's you, always
            DrawControls(v, new Rect(12, 488, m_rect.width - 24, m_rect.height - 496), mine);

            // ---- reading the room, whose clock it is, the last hands
            DrawExtras(v, mine);

            // Rules overlay, a dark box over the upper felt with the game's name and rules text.
            if (m_rules)
            {
                var r = new Rect(60, 120, 640, 150);
                GUI.color = new Color(0, 0, 0, .85f); GUI.DrawTexture(r, FefImgui.White); GUI.color = Color.white;
                s_center.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(r.x + 12, r.y + 8, r.width - 24, r.height - 16), FefLoc.L(GTable.GameName(v.Game) + "\n" + GTable.GameRules(v.Game)), s_center);
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        /// <summary>
        /// Paints the rim ellipse, then a felt ellipse inset 14 px sideways and 12 px vertically,
        /// then the six seats and the centre.
        /// </summary>
        void DrawFelt(GTable v, Rect felt, int mine)
        {
            GUI.color = Rim; GUI.DrawTexture(felt, GameGfx.Ellipse);
            GUI.color = Felt; GUI.DrawTexture(new Rect(felt.x + 14, felt.y + 12, felt.width - 28, felt.height - 24), GameGfx.Ellipse);
            GUI.color = Color.white;
            // Seat ring radii: 740 / 2 - 50 = 320 across and 420 / 2 - 40 = 170 down.
            Vector2 c = felt.center; float rx = felt.width / 2 - 50, ry = felt.height / 2 - 40;
            int eye = mine >= 0 ? mine : 0;
            for (int i = 0; i < 6; i++)
            {
                // Same rotation as DrawExtras, so the viewer's seat is at the bottom.
                float a = (i - eye + 6) % 6 * Mathf.PI * 2 / 6;
                Vector2 p = new Vector2(c.x - Mathf.Sin(a) * rx, c.y + Mathf.Cos(a) * ry);
                DrawSeat(v, i, p, c, i == mine);
            }
            DrawCenter(v, c, felt);
        }

        /// <summary>
        /// Draws one seat box centred on p, with its bet chip placed part-way toward center.
        /// </summary>
        void DrawSeat(GTable v, int i, Vector2 p, Vector2 center, bool mine)
        {
            GSeat s = v.S[i];
            Rect box = new Rect(p.x - 84, p.y - 50, 168, 100);
            // The seat whose turn it is gets a 3 px gold frame, but only while a hand is running.
            if (v.Turn == i && v.Phase != "idle" && v.Phase != "show")
            { GUI.color = Gold; GUI.DrawTexture(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), FefImgui.White); }
            GUI.color = s.Empty ? new Color(0, 0, 0, 0.25f) : new Color(0.05f, 0.04f, 0.03f, 0.82f);
            GUI.DrawTexture(box, FefImgui.White); GUI.color = Color.white;
            if (s.Empty)
            {
                s_small.normal.textColor = FefImgui.Dim;
                GUI.Label(new Rect(box.x, box.y + 40, box.width, 20), FefLoc.L("empty seat"), s_small);
                return;
            }
            // Your name shows in orange, NPCs in beige and other humans in light blue.
            s_name.normal.textColor = mine ? FefImgui.Orange : (s.Npc ? FefImgui.Beige : new Color(0.6f, 0.85f, 1f));
            GUI.Label(new Rect(box.x + 2, box.y + 2, box.width - 4, 20), FefLoc.L(s.Name + (mine ? " (you)" : "")), s_name);
            // the dealer button: a small white disc with D - shows who pays the blinds / deals
            if (v.Dealer == i && !v.HouseGame)
            {
                // The dealer disc is skipped in house games.
                GUI.color = Color.white; GUI.DrawTexture(new Rect(box.xMax - 20, box.y + 4, 16, 16), GameGfx.Circle);
                s_small.normal.textColor = Color.black;
                GUI.Label(new Rect(box.xMax - 20, box.y + 4, 16, 16), "D", new GUIStyle(s_small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
            }
            // who they are at all: race and trade show under their name
            s_small.normal.textColor = FefImgui.Dim;
            // NPCs add race and class before their coin count; humans show only coins.
            string how = (s.Npc ? FefTownsfolk.RaceName(s.Race) + " " + s.Cls.ToLowerInvariant() + "  " : "")
                       + "coins " + s.Stack;
            GUI.Label(new Rect(box.x + 2, box.y + 20, box.width - 4, 18), FefLoc.L(how), s_small);
            float cy = box.y + 38;
            if (s.Cards.Count > 0)
            {
                // Card step shrinks so both hands fit the box: two cards give min(30, 130 / 1) =
                // 30, while five cards plus a two-card second hand give 130 / 7, about 18.6, so
                // cards overlap.
                float w = 28, h = 40, step = Mathf.Min(w + 2, (box.width - 10 - w) / Mathf.Max(1, s.Cards.Count - 1 + (s.Cards2.Count > 0 ? s.Cards2.Count + 1 : 0)));
                float x = box.x + 6;
                for (int k = 0; k < s.Cards.Count; k++)
                {
                    // A card is greyed and crossed only on your own draw-phase turn and only for
                    // positions flagged in m_discard.
                    Card(new Rect(x, cy, w, h), s.Cards[k], false, mine && v.Game == "draw" && v.Phase == "draw" && v.Turn == i && k < 5 && m_discard[k]);
                    x += step;
                }
                if (s.Cards2.Count > 0)
                {
                    // Leaves 6 px between the first hand and a split second hand.
                    x += 6;
                    for (int k = 0; k < s.Cards2.Count; k++)
                    {
                        Card(new Rect(x, cy, w, h), s.Cards2[k], false, false);
                        x += step;
                    }
                }
            }
            else if (s.Dice.Count > 0)
            {
                float d = 22, x = box.x + 6;
                for (int k = 0; k < s.Dice.Count; k++)
                {
                    // In ship, the first s.Locks dice are drawn gold as kept.
                    Die(new Rect(x, cy + 6, d, d), s.Dice[k], v.Game == "ship" && k < s.Locks);
                    x += d + 3;
                }
            }
            // Status priority is sitting out, then folded, then all in, then the seat's last
            // action.
            string note = s.SitOut ? "sitting out" : s.Folded ? "folded" : (s.AllIn ? "ALL IN" : s.Last);
            // Blackjack replaces the status with the hand totals, both hands after a split, plus
            // the last action.
            if (v.Game == "blackjack" && s.Cards.Count > 0)        // a whole round of twenty-one
                note = Bj(s.Cards) + (s.Cards2.Count > 0 ? " / " + Bj(s.Cards2) : "") + (string.IsNullOrEmpty(s.Last) ? "" : "  " + s.Last);
            // Liar's dice replaces it with the seat's dice count while a round is on.
            if (v.Game == "liars" && s.Rolls > 0 && v.Phase != "idle")   // a whole set of sworn dice
                note = s.Rolls + " dice" + (string.IsNullOrEmpty(s.Last) ? "" : "  " + s.Last);
            // Text starting with "wins" or "blackjack" is green, anything else orange.
            s_small.normal.textColor = s.Last.StartsWith("wins") || s.Last.StartsWith("blackjack") ? FefImgui.Good : FefImgui.Orange;
            GUI.Label(new Rect(box.x + 2, box.yMax - 18, box.width - 4, 18), FefLoc.L(note), s_small);
            // Both bets are added so a split blackjack seat shows one chip for its whole stake.
            int amt = s.Bet + s.Bet2;    // blackjack's second hand is a second bet
            if (amt > 0)
            {
                // The chip sits 42% of the way from the seat toward the felt centre.
                Vector2 m = Vector2.Lerp(p, center, 0.42f);
                Chip(new Rect(m.x - 34, m.y - 11, 68, 22), amt.ToString());
            }
        }

        /// <summary>
        /// Returns "" if any card is face down, "BJ" for a natural, "soft 17" style for soft totals
        /// under 21, a plain total up to 21, or "bust 24" style above.
        /// </summary>
        private static string Bj(List<int> cards)
        {
            if (cards.Any(c => c < 0)) return "";      // someone's cards are face down
            bool soft; int t = GCard.BjTotal(cards, out soft);
            return GCard.Blackjack(cards) ? "BJ" : (t <= 21 ? (soft && t < 21 ? "soft " : "") + t : "bust " + t);
        }

        /// <summary>
        /// Draws the shared cards, the game-specific centre text, the pot and the banner or phase
        /// hint.
        /// </summary>
        void DrawCenter(GTable v, Vector2 c, Rect felt)
        {
            var b = v.Board;
            s_center.normal.textColor = FefImgui.Beige;
            float cw = 46, ch = 66;
            if (v.Game == "holdem" || v.Game == "blackjack" || v.Game == "between")
            {
                // Hold'em always lays out five slots and shades the empty ones; blackjack and
                // between show at least two slots and leave missing ones blank.
                int slots = v.Game == "holdem" ? 5 : Math.Max(2, b.Count);
                // Each slot is 52 px, so hold'em's row is 260 px wide and starts 130 px left of
                // centre.
                float total = slots * (cw + 6);
                float x = c.x - total / 2;
                for (int i = 0; i < slots; i++)
                {
                    var r = new Rect(x + i * (cw + 6), c.y - ch / 2 - 18, cw, ch);
                    if (i < b.Count) Card(r, b[i], true, false);
                    else if (v.Game == "holdem") { GUI.color = new Color(0, 0, 0, .18f); GUI.DrawTexture(r, FefImgui.White); GUI.color = Color.white; }
                }
                if (v.Game == "blackjack" && b.Count > 0)
                {
                    s_small.normal.textColor = FefImgui.Beige;
                    GUI.Label(new Rect(c.x - 100, c.y - ch / 2 - 40, 200, 20),
                              FefLoc.L("Dealer" + (b.All(x2 => x2 >= 0) ? "  " + Bj(b) : "")), s_small);
                }
                if (v.Game == "between" && b.Count >= 2)
                {
                    s_small.normal.textColor = FefImgui.Beige;
                    GUI.Label(new Rect(c.x - 120, c.y - ch / 2 - 40, 240, 20),
                              FefLoc.L(b.Count == 2 ? "Will the next card land between?" : ""), s_small);
                }
            }
            // Liar's dice shows the standing bid, who made it, and the total of every occupied
            // seat's dice.
            if (v.Game == "liars" && v.BidQty > 0)
            {
                s_big.normal.textColor = Gold;
                GUI.Label(new Rect(c.x - 200, c.y - 50, 400, 30), FefLoc.L("Bid: " + v.BidQty + " x"), s_big);
                Die(new Rect(c.x + 60, c.y - 50, 30, 30), v.BidFace, false);
                s_small.normal.textColor = FefImgui.Dim;
                GUI.Label(new Rect(c.x - 200, c.y - 20, 400, 18), FefLoc.L("by " + (v.Bidder >= 0 ? v.S[v.Bidder].Name : "")
                    + " - ones are wild - " + v.Occupied().Sum(i => v.S[i].Rolls) + " dice in play"), s_small);
            }
            // Wyrm and tafl centre art comes after the shared board and liar's bid and before
            // hazard's main.
            ExtraCenter(v, c, felt);
            // Hazard reads the shooter's main from Rolls and the chance from Score; v.Turn must be
            // a valid seat index here.
            if (v.Game == "hazard" && v.Turn >= 0)
            {
                GSeat hm = v.S[v.Turn];
                s_big.normal.textColor = Gold;
                GUI.Label(new Rect(c.x - 200, c.y - 50, 400, 30), FefLoc.L(hm.Rolls > 0
                    ? "Main " + hm.Rolls + (hm.Score > 0 ? "   Chance " + hm.Score : "")
                    : hm.Name + " calls a main..."), s_big);
            }
            int pot = v.Pot + v.Carry;    // gold that rolled over this hand goes in the pot too
            // Player games always show a pot chip, even at 0; house games show it only when
            // something is in it.
            if (pot > 0 || !v.HouseGame) Chip(new Rect(c.x - 60, c.y + 30, 120, 26), "Pot " + pot);
            // A banner takes priority over the idle and betting hints.
            if (!string.IsNullOrEmpty(v.Banner))       // what the room sees - who won this hand
            {
                s_banner.normal.textColor = Gold;
                FefImgui.Shadowed(new Rect(c.x - 250, c.y + 58, 500, 46), v.Banner, s_banner);
            }
            else if (v.Phase == "idle") { s_center.normal.textColor = FefImgui.Dim; GUI.Label(new Rect(c.x - 220, c.y + 60, 440, 40), FefLoc.L(v.Humans == 0 ? "Sit down to play." : "The next hand starts in a moment."), s_center); }
            else if (v.Phase == "bet") { s_center.normal.textColor = FefImgui.Beige; GUI.Label(new Rect(c.x - 220, c.y + 60, 440, 40), FefLoc.L("Place your bets."), s_center); }
        }

        /// <summary>
        /// A dark pill with a gold coin icon and bold gold text.
        /// </summary>
        private static void Chip(Rect r, string text)
        {
            GUI.color = new Color(0.12f, 0.08f, 0.02f, .85f); GUI.DrawTexture(r, FefImgui.White);
            GUI.color = Gold; GUI.DrawTexture(new Rect(r.x + 3, r.y + r.height / 2 - 7, 14, 14), GameGfx.Circle);
            GUI.color = Color.white;
            s_small.normal.textColor = Gold;
            GUI.Label(new Rect(r.x + 16, r.y + r.height / 2 - 9, r.width - 18, 18), FefLoc.L(text), new GUIStyle(s_small) { fontStyle = FontStyle.Bold });
        }

        /// <summary>
        /// Negative values draw a hatched card back; otherwise a framed face with the rank text and
        /// suit icon.
        /// </summary>
        public static void Card(Rect r, int c, bool big, bool marked)
        {
            if (c < 0)   // face down
            {
                GUI.color = new Color(.55f, .10f, .10f); GUI.DrawTexture(r, FefImgui.White);
                GUI.color = new Color(.85f, .7f, .4f);
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), GameGfx.Hatch);
                GUI.color = Color.white; return;
            }
            GUI.color = new Color(.2f, .2f, .2f); GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), FefImgui.White);
            // A marked card gets a grey face and a red X.
            GUI.color = marked ? new Color(.75f, .75f, .75f) : new Color(.98f, .97f, .93f);
            GUI.DrawTexture(r, FefImgui.White);
            int suit = GCard.Suit(c);
            // Suits 1 and 2 are inked red, all others near-black; the suit icon is 55% of the
            // card's smaller side.
            Color ink = suit == 1 || suit == 2 ? new Color(.78f, .08f, .08f) : new Color(.08f, .08f, .10f);
            GUIStyle st = big ? s_cardBig : s_card;
            st.normal.textColor = ink;
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x, r.y, r.width, 22), FefLoc.L(GCard.RankName(c)), st);
            float sz = Mathf.Min(r.width, r.height) * 0.55f;
            GUI.color = ink;
            GUI.DrawTexture(new Rect(r.center.x - sz / 2, r.yMax - sz - 4, sz, sz), GameGfx.Suit[suit]);
            GUI.color = Color.white;
            if (marked)
            {
                s_small.normal.textColor = new Color(.7f, .1f, .1f);
                GUI.Label(new Rect(r.x, r.y + r.height / 2 - 9, r.width, 18), "X", new GUIStyle(s_small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
            }
        }

        /// <summary>
        /// Non-positive values draw a dark die with "?"; locked dice are gold.
        /// </summary>
        public static void Die(Rect r, int v, bool locked)
        {
            GUI.color = new Color(.15f, .10f, .05f); GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), FefImgui.White);
            GUI.color = v <= 0 ? new Color(.35f, .25f, .15f) : locked ? new Color(1f, .85f, .45f) : new Color(.96f, .93f, .85f);
            GUI.DrawTexture(r, FefImgui.White);
            GUI.color = Color.white;
            if (v <= 0)
            {
                s_small.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(r.x, r.y + r.height / 2 - 9, r.width, 18), "?", new GUIStyle(s_small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
                return;
            }
            // Pips are 20% of the die's width; odd values add the centre, 2 and up one diagonal, 4
            // and up the other, and 6 the middle pair, so 5 is the centre plus four corners and 3
            // the centre plus one diagonal.
            float p = r.width * 0.20f;
            void Pip(float fx, float fy) { GUI.color = new Color(.1f, .05f, .05f); GUI.DrawTexture(new Rect(r.x + fx * r.width - p / 2, r.y + fy * r.height - p / 2, p, p), GameGfx.Circle); GUI.color = Color.white; }
            if (v % 2 == 1) Pip(0.5f, 0.5f);
            if (v >= 2) { Pip(.25f, .25f); Pip(.75f, .75f); }
            if (v >= 4) { Pip(.75f, .25f); Pip(.25f, .75f); }
            if (v == 6) { Pip(.25f, .5f); Pip(.75f, .5f); }
        }

        /// <summary>
        /// Table log in a scroll view under a header, one wrapped label per line.
        /// </summary>
        void DrawLog(GTable v, Rect r)
        {
            GUI.color = new Color(0, 0, 0, .35f); GUI.DrawTexture(r, FefImgui.White); GUI.color = Color.white;
            GUILayout.BeginArea(new Rect(r.x + 6, r.y + 4, r.width - 12, r.height - 8));
            GUILayout.Label(FefLoc.L("At the table"), FefImgui.Header);
            m_logScroll = GUILayout.BeginScrollView(m_logScroll);
            s_log.normal.textColor = FefImgui.Beige;
            foreach (string l in v.Log) GUILayout.Label(FefLoc.L(l), s_log);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // On every repaint the scroll is pushed to float.MaxValue, which keeps the view pinned
            // at the last line.
            if (Event.current.type == EventType.Repaint) m_logScroll.y = float.MaxValue;
        }

        /// <summary>
        /// Purse line, a six-second note area and the settings toggle in the side panel.
        /// </summary>
        void DrawSide(GTable v, Rect r, int mine)
        {
            GUILayout.BeginArea(r);
            var me = Player.m_localPlayer;
            // The purse counts coins the local player carries, and it is 0 when there is no
            // player.
            int purse = me != null ? FenringTalk.CountCoins(me) : 0;
            GUILayout.Label(FefLoc.L("Your purse: " + GRules.Coins(purse) + (mine >= 0 ? "    At the table: " + v.S[mine].Stack : "")), FefImgui.Body);
            // A local note wins for six seconds after it is set; otherwise the last server message
            // shows for six seconds.
            string lastNote = (Time.time - s_noteAt) < 6 ? s_note
                            : (Time.time - FefGames.LastMessageAt) < 6 ? FefGames.LastMessage : "";
            if (!string.IsNullOrEmpty(lastNote))
            { var st = new GUIStyle(FefImgui.Body) { wordWrap = true }; st.normal.textColor = FefImgui.Orange;
              GUILayout.Label(FefLoc.L(lastNote), st); }
            bool no_hand = v.Phase == "idle" || v.Phase == "show";
            // Settings can be opened only between hands, and only by a seated player, at a table
            // with no humans, or by an admin.
            if (no_hand && (mine >= 0 || v.Humans == 0 || FefAdmin.IsAdmin())
                && GUILayout.Button(FefLoc.L(m_settings ? "Back to the table" : "Game and stakes..."), FefImgui.Button))
            { m_settings = !m_settings; m_cfgGame = null; }
            // Once a hand starts the settings panel is forced closed.
            if (!no_hand) m_settings = false;
            GUILayout.EndArea();
        }

        // ---------------------------------------------------------------- controls
        static int Num(string s, int def) { int x; return int.TryParse((s ?? "").Trim(), out x) ? x : def; }

        /// <summary>
        /// Names the seat to act when the turn index is a real occupied seat; otherwise it falls
        /// back to a dealer message.
        /// </summary>
        void Waiting(GTable v)
        {
            string who = v.Turn >= 0 && v.Turn < 6 && !v.S[v.Turn].Empty ? v.S[v.Turn].Name : "";
            GUILayout.Label(FefLoc.L(v.Phase == "idle" ? "Waiting for the next hand."
                : v.Phase == "show" ? "Hand over." : who.Length > 0 ? "Waiting for " + who + "..." : "The dealer is working..."), FefImgui.Body);
        }

        /// <summary>
        /// Action button with a fixed height of 36 and a default width of 120.
        /// </summary>
        bool Btn(string text, float w = 120f) { return GUILayout.Button(FefLoc.L(text), FefImgui.Button, GUILayout.Width(w), GUILayout.Height(36)); }

        /// <summary>
        /// Poker controls: a card-swap row in the draw phase, otherwise fold, check or call, a
        /// raise picker and all-in.
        /// </summary>
        void PokerMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (!myTurn) { Waiting(v); return; }
            if (v.Phase == "draw")
            {
                GUILayout.Label(FefLoc.L("Click the cards you want to change (up to 3, or 4 if you keep an ace):"), FefImgui.Body);
                GUILayout.BeginHorizontal();
                // Up to five hand cards, each covered by an invisible toggle button over its
                // discard flag.
                for (int i = 0; i < s.Cards.Count && i < 5; i++)
                {
                    var r = GUILayoutUtility.GetRect(52, 74, GUILayout.Width(52), GUILayout.Height(74));
                    Card(r, s.Cards[i], true, m_discard[i]);
                    if (GUI.Button(r, "", GUIStyle.none)) m_discard[i] = !m_discard[i];
                }
                GUILayout.Space(20);
                // The count only looks at flags for cards actually held; the command sends the
                // flagged positions as space-separated indices.
                int n = m_discard.Take(s.Cards.Count).Count(x => x);
                if (Btn(n == 0 ? "Stand pat" : "Draw " + n, 140))
                    FefGames.Act(key, "draw " + string.Join(" ", Enumerable.Range(0, 5).Where(k => m_discard[k]).Select(k => k.ToString()).ToArray()));
                GUILayout.EndHorizontal();
                return;
            }
            // Example: CurrentBet 10, own Bet 4, MinRaise 5, Stack 30 gives toCall 6, minRaise 15
            // and maxRaise 34; with MaxBet 8 maxRaise drops to 18.
            int toCall = Math.Max(0, v.CurrentBet - s.Bet);
            int minRaise = v.CurrentBet + Math.Max(1, v.MinRaise);
            int maxRaise = s.Bet + s.Stack;
            if (v.MaxBet > 0) maxRaise = Math.Min(maxRaise, v.CurrentBet + v.MaxBet);
            // Empty draft becomes the smaller of the minimum and maximum raise.
            if (m_raise == "") m_raise = Math.Min(maxRaise, minRaise).ToString();
            GUILayout.BeginHorizontal();
            if (Btn("Fold", 90)) FefGames.Act(key, "fold");
            if (toCall == 0) { if (Btn("Check", 100)) FefGames.Act(key, "check"); }
            else if (Btn("Call " + Math.Min(toCall, s.Stack), 120)) FefGames.Act(key, "call");
            GUILayout.Space(14);
            // The raise tools appear only if you can go above the current bet and have more than
            // the call left.
            if (maxRaise > v.CurrentBet && s.Stack > toCall)
            {
                GUILayout.Label(FefLoc.L(toCall == 0 && v.CurrentBet == 0 ? "Bet:" : "Raise to:"), FefImgui.Body, GUILayout.Width(70));
                // The low bound is min(minRaise, maxRaise), so a stack that can't reach the
                // minimum raise collapses the range onto maxRaise; unparsable text counts as
                // minRaise.
                int cur = Mathf.Clamp(Num(m_raise, minRaise), Math.Min(minRaise, maxRaise), maxRaise);
                float f = GUILayout.HorizontalSlider(cur, Math.Min(minRaise, maxRaise), maxRaise, GUILayout.Width(200));
                // The draft is only overwritten when the slider really moves, so typed text
                // survives other frames.
                if (Mathf.RoundToInt(f) != cur) { cur = Mathf.RoundToInt(f); m_raise = cur.ToString(); }
                m_raise = GUILayout.TextField(m_raise, GUILayout.Width(60));
                foreach (var q in new[] { new { l = "1/2 pot", m = 0.5f }, new { l = "pot", m = 1f } })
                    if (GUILayout.Button(FefLoc.L(q.l), FefImgui.Button, GUILayout.Width(66)))
                        m_raise = Mathf.Clamp(v.CurrentBet + Mathf.RoundToInt((v.Pot + toCall) * q.m), Math.Min(minRaise, maxRaise), maxRaise).ToString();
                // The sent amount is clamped again, since the text field may hold anything.
                if (Btn(toCall == 0 && v.CurrentBet == 0 ? "Bet" : "Raise", 90)) FefGames.Act(key, "raise " + Mathf.Clamp(Num(m_raise, minRaise), Math.Min(minRaise, maxRaise), maxRaise));
                if (Btn("All in (" + (s.Bet + s.Stack) + ")", 130)) FefGames.Act(key, "allin");
            }
            GUILayout.EndHorizontal();
            // Hold'em describes the best hand from hole cards plus face-up board cards once five
            // are known; other games need five cards, all face up.
            if (v.Game == "holdem")
            {
                var all = new List<int>(s.Cards); all.AddRange(v.Board.Where(c => c >= 0));
                if (all.Count >= 5) GUILayout.Label(FefLoc.L("You have " + GCard.Describe(GCard.Best(all)) + "."), FefImgui.Small);
            }
            else if (s.Cards.Count == 5 && s.Cards.All(c => c >= 0))
                GUILayout.Label(FefLoc.L("You have " + GCard.Describe(GCard.Best(s.Cards)) + "."), FefImgui.Small);
        }

        /// <summary>
        /// Stake entry for house games; the minus and plus buttons step by MinBet (at least 1)
        /// within MinBet..MaxHouseBet, and the sent amount falls back to MinBet if the text won't
        /// parse.
        /// </summary>
        void BetBox(GTable v, string key, string verb = "bet")
        {
            if (m_bet == "") m_bet = v.MinBet.ToString();
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Your bet (" + v.MinBet + "-" + v.MaxHouseBet + "):"), FefImgui.Body, GUILayout.Width(170));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(32))) m_bet = Math.Max(v.MinBet, Num(m_bet, v.MinBet) - Math.Max(1, v.MinBet)).ToString();
            m_bet = GUILayout.TextField(m_bet, GUILayout.Width(64));
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(32))) m_bet = Math.Min(v.MaxHouseBet, Num(m_bet, v.MinBet) + Math.Max(1, v.MinBet)).ToString();
            GUILayout.Space(10);
            if (Btn("Place bet", 130)) FefGames.Act(key, verb + " " + Num(m_bet, v.MinBet));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Blackjack: a stake box in the betting phase, then hit, stand, double and split on your
        /// turn.
        /// </summary>
        void BjMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (v.Phase == "bet")
            {
                // A positive Bet means this seat has already staked this round.
                if (s.Bet > 0) { GUILayout.Label(FefLoc.L("Your bet is in. Waiting for the others..."), FefImgui.Body); return; }
                BetBox(v, key); return;
            }
            if (!myTurn) { Waiting(v); return; }
            // After a split, the second hand is played once OnSecond is set.
            var hand = s.OnSecond ? s.Cards2 : s.Cards;
            GUILayout.Label(FefLoc.L((s.Split ? (s.OnSecond ? "Second hand: " : "First hand: ") : "Your hand: ") + Bj(hand)
                + "   Dealer shows " + (v.Board.Count > 0 && v.Board[0] >= 0 ? GCard.Name(v.Board[0]) : "?")), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (Btn("Hit", 120)) FefGames.Act(key, "hit");
            if (Btn("Stand", 120)) FefGames.Act(key, "stand");
            // Double is offered only while the current hand has two cards; split only once, on the
            // first hand, when both cards have the same blackjack value.
            if (hand.Count == 2 && Btn("Double down", 140)) FefGames.Act(key, "double");
            if (!s.Split && s.Cards.Count == 2 && GCard.BjValue(s.Cards[0]) == GCard.BjValue(s.Cards[1]) && Btn("Split", 120)) FefGames.Act(key, "split");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Liar's dice: your own dice show at all times, and the bid picker only on your turn.
        /// </summary>
        void LiarsMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (s.Dice.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Your dice:"), FefImgui.Body, GUILayout.Width(80));
                foreach (int d in s.Dice) { Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30), GUILayout.Height(30)), d, false); GUILayout.Space(4); }
                GUILayout.EndHorizontal();
            }
            if (!myTurn) { Waiting(v); return; }
            // The total dice in play caps the bid quantity on the plus button.
            int dice = v.Occupied().Sum(i => v.S[i].Rolls);
            // The draft quantity is raised to at least the standing bid's quantity.
            if (m_bidQty < Math.Max(1, v.BidQty)) m_bidQty = Math.Max(1, v.BidQty);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Bid:"), FefImgui.Body, GUILayout.Width(36));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(30))) m_bidQty = Math.Max(1, m_bidQty - 1);
            GUILayout.Label(FefLoc.L(m_bidQty.ToString()), FefImgui.Header, GUILayout.Width(30));
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(30))) m_bidQty = Math.Min(dice, m_bidQty + 1);
            GUILayout.Label(" x ", FefImgui.Body, GUILayout.Width(24));
            // Only faces 2 to 6 can be bid; the centre text states ones are wild.
            for (int f = 2; f <= 6; f++)
            {
                var r = GUILayoutUtility.GetRect(34, 34, GUILayout.Width(34), GUILayout.Height(34));
                if (m_bidFace == f)
                {
                    GUI.color = Gold; GUI.DrawTexture(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), FefImgui.White);
                    GUI.color = Color.white;
                }
                Die(r, f, false);
                if (GUI.Button(r, "", GUIStyle.none)) m_bidFace = f;
                GUILayout.Space(6);
            }
            GUILayout.Space(10);
            // Sends "bid quantity face"; Liar! is offered only once a bid stands.
            if (Btn("Bid " + m_bidQty + " " + GLiars.FaceName(m_bidFace, m_bidQty), 150)) FefGames.Act(key, "bid " + m_bidQty + " " + m_bidFace);
            if (v.BidQty > 0 && Btn("Liar!", 100)) FefGames.Act(key, "liar");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Ship: roll up to three times, with the sought die named by s.Locks 0..2 and a cargo
        /// choice once all three are locked.
        /// </summary>
        void ShipMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            if (!myTurn) { Waiting(v); return; }
            GUILayout.Label(FefLoc.L(s.Rolls == 0
                ? "Roll for your ship (6), captain (5) and crew (4) - three rolls."
                : "Roll " + s.Rolls + " of 3. " + (s.Locks == 3 ? "Cargo " + GShip.Cargo(s) + ": keep it or roll the cargo again."
                    : "Still looking for the " + new[] { "ship (6)", "captain (5)", "crew (4)" }[s.Locks] + ".")), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (s.Rolls < 3 && Btn(s.Rolls == 0 ? "Roll" : "Roll again", 120)) FefGames.Act(key, "roll");
            // Stop appears after the first roll and becomes Keep cargo once ship, captain and crew
            // are locked.
            if (s.Rolls > 0 && Btn(s.Locks == 3 ? "Keep cargo" : "Stop", 130)) FefGames.Act(key, "stop");
            GUILayout.EndHorizontal();
        }

        void BetweenMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            // Between acts only on your turn with exactly two cards out.
            if (!myTurn || v.Board.Count != 2) { Waiting(v); return; }
            int gap = GBetween.Gap(v), cap = GBetween.MaxBet(v, s);
            GUILayout.Label(FefLoc.L(gap <= 0 ? "Nothing can land between those - pass."
                : gap + " ranks in between (" + Mathf.RoundToInt(gap * 4 / 50f * 100) + "% to land inside). Bet up to " + cap + "."), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (gap > 0 && cap > 0)
            {
                // The draft resets to half the cap, at least 1, when it is empty or above the cap.
                if (m_bet == "" || Num(m_bet, 0) > cap) m_bet = Math.Max(1, cap / 2).ToString();
                m_bet = GUILayout.TextField(m_bet, GUILayout.Width(60));
                if (GUILayout.Button(FefLoc.L("Half"), FefImgui.Button, GUILayout.Width(60))) m_bet = Math.Max(1, cap / 2).ToString();
                if (GUILayout.Button(FefLoc.L("Max"), FefImgui.Button, GUILayout.Width(60))) m_bet = cap.ToString();
                // The stake is clamped to 1..cap before sending, and bad text counts as 1.
                if (Btn("Bet", 120)) FefGames.Act(key, "bet " + Mathf.Clamp(Num(m_bet, 1), 1, cap));
            }
            // Pass is always offered, including when nothing can land between.
            if (Btn("Pass", 120)) FefGames.Act(key, "pass");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Hazard: a stake box in the betting phase, then call a main of 5 to 9, then throw.
        /// </summary>
        void HazardMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            if (v.Phase == "bet")
            {
                if (s.Bet > 0) { GUILayout.Label(FefLoc.L("Your bet is in."), FefImgui.Body); return; }
                BetBox(v, key); return;
            }
            if (!myTurn) { Waiting(v); return; }
            GUILayout.BeginHorizontal();
            // Rolls == 0 means no main has been called yet; afterwards Rolls holds the main and
            // Score the chance.
            if (s.Rolls == 0)
            {
                GUILayout.Label(FefLoc.L("Call your main:"), FefImgui.Body, GUILayout.Width(120));
                for (int m = 5; m <= 9; m++)
                    if (Btn(m.ToString(), 56)) FefGames.Act(key, "main " + m);
            }
            else
            {
                GUILayout.Label(FefLoc.L("Main " + s.Rolls + (s.Score > 0 ? ", chance " + s.Score : "") + "."), FefImgui.Body, GUILayout.Width(170));
                if (Btn("Throw the dice", 160)) FefGames.Act(key, "throw");
                // The last throw's two dice are shown next to the button.
                if (s.Dice.Count == 2)
                {
                    Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30)), s.Dice[0], false);
                    GUILayout.Space(4);
                    Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30)), s.Dice[1], false);
                }
            }
            GUILayout.EndHorizontal();
        }

        // --------------------------------------------------------- settings + buy-in
        void Settings(GTable v, string key)
        {
            // Drafts load from the view once per opening of the panel; Cancel or Set clears
            // m_cfgGame so the next opening reloads them.
            if (m_cfgGame == null)
            {
                m_cfgGame = v.Game; m_ante = v.Ante.ToString(); m_small = v.Small.ToString(); m_big = v.Big.ToString();
                m_min = v.MinBet.ToString(); m_max = v.MaxBet.ToString(); m_cfgBuy = v.BuyIn.ToString(); m_npcs = v.Npcs;
            }
            GUILayout.BeginHorizontal();
            // The game list uses toggles drawn as buttons; picking one only changes the draft.
            foreach (string g in GTable.GameIds)
                if (GUILayout.Toggle(m_cfgGame == g, FefLoc.L(GTable.GameName(g)), FefImgui.Button, GUILayout.Height(30))) m_cfgGame = g;
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(GTable.GameRules(m_cfgGame)), new GUIStyle(FefImgui.Small) { wordWrap = true });
            GUILayout.BeginHorizontal();
            // the box actually in use, and no more
            switch (m_cfgGame)
            {
                // Each game shows only its own fields; hidden fields keep their loaded values and
                // are still sent.
                case "holdem": dbb("Small blind", ref m_small); dbb("Big blind", ref m_big); dbb("Ante", ref m_ante); dbb("Raise cap (0 = none)", ref m_max); break;
                case "draw": dbb("Ante", ref m_ante); dbb("Smallest bet", ref m_min); dbb("Raise cap (0 = none)", ref m_max); break;
                case "blackjack": case "hazard": dbb("Smallest bet", ref m_min); dbb("Largest bet (0 = 50x)", ref m_max); break;
                case "between": dbb("Ante", ref m_ante); dbb("Largest bet (0 = the pot)", ref m_max); break;
                default: dbb("Ante", ref m_ante); break;
            }
            dbb("Buy-in", ref m_cfgBuy);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("NPC players: " + m_npcs), FefImgui.Body, GUILayout.Width(120));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(32))) m_npcs = Math.Max(0, m_npcs - 1);
            // NPC count stays within 0..5.
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(32))) m_npcs = Math.Min(5, m_npcs + 1);
            GUILayout.Space(30);
            if (Btn("Set the table", 160))
            {
                int ante = Num(m_ante, 0);
                // Draw, liars, ship and between never send an ante below 1.
                if (m_cfgGame == "draw" || m_cfgGame == "liars" || m_cfgGame == "ship" || m_cfgGame == "between") { if (ante < 1) ante = 1; }
                // Unparsable fields fall back to small 1, big 2, min 2, max 0, buy-in 50, and ante
                // 0 unless raised above.
                FefGames.Configure(key, m_cfgGame, ante, Num(m_small, 1), Num(m_big, 2), Num(m_min, 2), Num(m_max, 0), Num(m_cfgBuy, 50), m_npcs);
                m_settings = false; m_cfgGame = null;
            }
            if (Btn("Cancel", 100)) { m_settings = false; m_cfgGame = null; }
            GUILayout.EndHorizontal();
            // Shows the stake cap FefGames.Cap reports.
            GUILayout.Label(FefLoc.L("Stakes are capped at " + FefGames.Cap + " by the server ([3 Realm Forge] MaxStake)."), FefImgui.Small);
        }

        /// <summary>
        /// A label plus a text field of width w that edits the caller's draft string in place
        /// through ref, then 12 px of space.
        /// </summary>
        internal static void dbb(string label, ref string val, float w = 54)   // the width of small numbers
        {
            GUILayout.Label(FefLoc.L(label), FefImgui.Body, GUILayout.ExpandWidth(false));
            val = GUILayout.TextField(val, GUILayout.Width(w));
            GUILayout.Space(12);
        }
    }
}
