/*
 * Draws and runs an immediate-mode card table window for the table held in the static Table field.
 * Open creates one persistent host component the first time and points Table at a crate's table.
 * Close clears Table, and Update closes the window on Escape, when there is no local player, or
 * when the player is more than 10 units away without a seat. Each OnGUI scales a fixed 1080x690
 * logical canvas to the screen and hands off to Draw. Draw reads the current view from
 * FefGames.ViewOf and lays out the felt, log, side panel, controls and overlays by the view's Game
 * string. Player choices go out as text commands through FefGames.Act, and OnState clears per-hand
 * and per-turn input buffers when new state arrives for the open table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // The card table window: the felt with its seats, the table log and the
    // player's own controls.
    public partial class FefGameWindow : MonoBehaviour
    {
        /// <summary>
        /// Whether the hand-history overlay is showing; DrawExtras flips it from its History
        /// button.
        /// </summary>
        bool m_history;
        /// <summary>
        /// Time.time when the current Turn/Hand pair was first seen; the action clock counts 60
        /// seconds down from it.
        /// </summary>
        float m_clockAt;
        /// <summary>
        /// Created lazily at the top of DrawExtras, because GUI.skin can only be read inside an
        /// OnGUI pass.
        /// </summary>
        static GUIStyle s_tiny;
        /// <summary>
        /// While this is non-null the window counts as visible, and Update and OnGUI do their work;
        /// Close sets it back to null.
        /// </summary>
        public static FefGameTable Table;            // which crate's table is open (shared with SittingUI)
        public static string JustSat;                // key of the crate we just sat at
        /// <summary>
        /// The single window component, made by Open on a DontDestroyOnLoad object; the static
        /// OnState forwards to it.
        /// </summary>
        static FefGameWindow s_inst;
        /// <summary>
        /// Window position and size in logical canvas units, before scaling; OnGUI resets the size
        /// to the logical size every frame.
        /// </summary>
        Rect m_rect;
        /// <summary>
        /// Log scroll offset; DrawLog pushes it to the bottom on every repaint.
        /// </summary>
        Vector2 m_logScroll;
        /// <summary>
        /// True while the game-and-stakes panel replaces the normal controls; Open and DrawSide
        /// turn it off.
        /// </summary>
        bool m_settings;
        bool m_rules;
        /// <summary>
        /// Edit buffers for the Settings panel. A null m_cfgGame marks them stale, and Settings
        /// then reloads all of them from the current view.
        /// </summary>
        string m_cfgGame, m_ante, m_small, m_big, m_min, m_max, m_cfgBuy;
        /// <summary>
        /// NPC count being edited; the panel's buttons keep it between 0 and 5.
        /// </summary>
        int m_npcs;
        /// <summary>
        /// Selected tafl square, 0 to 48, or -1 when no piece is picked.
        /// </summary>
        int m_taflSel = -1;
        /// <summary>
        /// Hand number for which m_readSeats is valid; a new hand clears the set, so each NPC can
        /// be read once per hand.
        /// </summary>
        int m_readHand = -1;
        readonly HashSet<int> m_readSeats = new HashSet<int>();
        /// <summary>
        /// Turn and hand last seen by the action clock; a change in either restarts m_clockAt.
        /// </summary>
        int m_clockTurn = -2, m_clockHand = -1;
        /// <summary>
        /// Buy-in text; Open fills it with the larger of GRules.Need(v) and the table's BuyIn.
        /// </summary>
        string m_buy = "50";
        /// <summary>
        /// Raise-to text. An empty string means "fill with the default" in PokerMoves, and
        /// OnNewState empties it whenever the turn changes.
        /// </summary>
        string m_raise = "";
        /// <summary>
        /// Bet text shared by BetBox and BetweenMoves; empty means it gets refilled with that
        /// game's default.
        /// </summary>
        string m_bet = "";
        string m_top = "50";
        /// <summary>
        /// Liar's dice bid being composed, as quantity and face; both reset to 1 and 2 at each new
        /// hand.
        /// </summary>
        int m_bidQty = 1, m_bidFace = 2;
        /// <summary>
        /// Draw-poker discard marks, indexed like the player's cards; cleared at each new hand.
        /// </summary>
        readonly bool[] m_discard = new bool[5];
        /// <summary>
        /// Hand, turn and serial of the last state handled by OnNewState; a change in hand or turn
        /// triggers the matching reset.
        /// </summary>
        int m_seenHand = -1, m_seenTurn = -2, m_seenSerial = -1;
        /// <summary>
        /// Short note text and the time it was set; DrawSide shows it for 6 seconds after it was
        /// set.
        /// </summary>
        static string s_note = "";
        static float s_noteAt;

        /// <summary>
        /// Tint the rim and felt over the Ellipse texture in DrawFelt. Gold marks the seat to act,
        /// selections, the pot chip and headlines.
        /// </summary>
        static readonly Color Felt = new Color(0.09f, 0.33f, 0.18f);
        static readonly Color Rim = new Color(0.33f, 0.2f, 0.1f);
        static readonly Color Gold = new Color(1f, 0.78f, 0.3f);

        /// Logical canvas. The window is laid out at this size and scaled down as
        /// a whole when the screen is too small for it.
        public const float LogicalW = 1080f, LogicalH = 690f;
        /// <summary>
        /// Cleared by Open so the next OnGUI centres the window horizontally once; after that, only
        /// clamping moves it.
        /// </summary>
        bool m_placed;

        /// Where the table window is on screen, in real pixels, for SittingUI to
        /// line its own controls up under it. Written at the end of OnGUI.
        public static Rect LastRect;

        // One hard point size per element for the whole window: the previous pass
        // scaled label, small, center, big, card, cardBig and log all in one style
        // set and got overlapping bands of text with the scale factor between them.
        static GUIStyle s_name, s_small, s_center, s_big, s_card, s_cardBig, s_log, s_banner;

        /// <summary>
        /// Centre graphics for wyrm and tafl, called by DrawCenter. For wyrm it shows the lead
        /// card, or asks who leads. For tafl it draws a clickable 7x7 board and turns two clicks
        /// into a move command.
        /// </summary>
        void ExtraCenter(GTable v, Vector2 c, Rect felt)
        {
            if (v.Game == "wyrm")
            {
                s_big.normal.textColor = Gold;
                // With a lead (BidQty >= 0), the card is named from BidFace*13+BidQty; face 2 and
                // qty 5, for example, give RankName(31). The colour index is clamped to 0..3
                // before indexing GWyrm.Colour. Outside the act phase with no lead, the headline
                // is empty.
                string head = v.BidQty >= 0
                    ? "Flight " + v.Street + " - lead: " + GCard.RankName(v.BidFace * 13 + v.BidQty) + " " + GWyrm.Colour[Mathf.Clamp(v.BidFace, 0, 3)]
                    : (v.Phase == "act" ? "Flight " + v.Street + " - who leads?" : "");
                GUI.Label(new Rect(c.x - 220, c.y - 60, 440, 30), FefLoc.L(head), s_big);
                return;
            }
            // The board is drawn only when the view carries all 49 squares.
            if (v.Game == "tafl" && v.Board.Count == 49)
            {
                // 7x7 board of squares on the green, centred above the pot line.
                float sq = 34f;
                // 7 squares of 34 px give a 238 px board. Its top-left sits half that left and up
                // from the centre, plus 20 px higher; with the felt centre at (382, 270) that is
                // (263, 131).
                float side = sq * 7;
                Vector2 o = new Vector2(c.x - side / 2f, c.y - side / 2f - 20f);
                int me = FefGames.MySeat(v);
                // A seat Score of 1 makes the player the attacking side, which GTafl.Mine and the
                // move caption both rely on.
                bool attacker = me >= 0 && v.S[me].Score == 1;
                // Squares act as buttons only during the player's own act turn; otherwise the
                // board is display only.
                bool mine = me >= 0 && v.Turn == me && v.Phase == "act";
                for (int i = 0; i < 49; i++)
                {
                    // Square i sits at column i % 7 and row i / 7, with a 2 px gap; square 24 is
                    // row 3, column 3, the middle of the board.
                    var r = new Rect(o.x + (i % 7) * sq, o.y + (i / 7) * sq, sq - 2, sq - 2);
                    // Corners and the middle square get the dark wood colour. Other squares
                    // alternate light and medium by the parity of row plus column.
                    GUI.color = GTafl.IsCorner(i) || i == 24 ? new Color(0.45f, 0.32f, 0.18f, 0.95f)
                        : ((i / 7 + i % 7) % 2 == 0 ? new Color(0.78f, 0.66f, 0.45f, 0.95f) : new Color(0.70f, 0.57f, 0.38f, 0.95f));
                    if (i == m_taflSel) GUI.color = Gold;
                    GUI.DrawTexture(r, FefImgui.White);
                    // Any non-zero board value is drawn as a disc. Values 2 and 1 get their own
                    // colours, and every other value is drawn gold.
                    int p = v.Board[i];
                    if (p != 0)
                    {
                        GUI.color = p == 2 ? new Color(0.92f, 0.88f, 0.8f) : (p == 1 ? new Color(0.12f, 0.1f, 0.1f) : new Color(1f, 0.82f, 0.3f));
                        GUI.DrawTexture(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), GameGfx.Circle);
                    }
                    GUI.color = Color.white;
                    if (mine && GUI.Button(r, GUIContent.none, GUIStyle.none))
                    {
                        // Clicking one of the player's own pieces selects it, or moves the
                        // selection to it. Clicking any other square while something is selected
                        // sends "move from to" and clears the selection. Clicking with nothing
                        // selected does nothing.
                        if (GTafl.Mine(p, attacker)) m_taflSel = i;
                        else if (m_taflSel >= 0) { FefGames.Act(Table.Key, "move " + m_taflSel + " " + i); m_taflSel = -1; }
                    }
                }
                s_small.normal.textColor = FefImgui.Beige;
                // The caption shows the move count out of a fixed 80 and, on the player's turn,
                // the goal for their side.
                GUI.Label(new Rect(c.x - 200, o.y + side + 2, 400, 18), FefLoc.L("Move " + v.Street + " of " + 80 + (mine ? (attacker ? " - you attack: trap the king" : " - you defend: bring the king to a corner") : "")), s_small);
            }
        }

        /// <summary>
        /// Text and buttons for wyrm and tafl in the control strip; any other game draws nothing
        /// here.
        /// </summary>
        void ExtraMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            if (v.Game == "wyrm")
            {
                // The prompt depends on whether a lead exists yet for this flight (BidQty < 0
                // means none).
                if (!myTurn) { Waiting(v); return; }
                GUILayout.Label(FefLoc.L(v.BidQty < 0 ? "Lead a card for flight " + v.Street + "." : "Follow " + GWyrm.Colour[Mathf.Clamp(v.BidFace, 0, 3)] + " with a stronger card and the hoard pays you."), FefImgui.Body);
                GUILayout.BeginHorizontal();
                // One button per card in hand; the command carries the card's index in the hand,
                // not the card value.
                for (int i = 0; i < s.Cards.Count; i++) if (Btn(GWyrm.CardName(s.Cards[i]), 110)) FefGames.Act(key, "play " + i);
                GUILayout.EndHorizontal();
                return;
            }
            if (v.Game == "tafl")
            {
                // Only seats whose Score is 1 or 2 take part; anyone else seated gets a spectator
                // note.
                if (s.Score != 1 && s.Score != 2) { GUILayout.Label(FefLoc.L("You're watching this game - the two seats after the dealer play."), FefImgui.Body); return; }
                if (!myTurn) { Waiting(v); return; }
                // Only instructions are shown here, because moves are made by clicking the board
                // drawn in ExtraCenter.
                GUILayout.Label(FefLoc.L(m_taflSel < 0 ? "Click one of your pieces, then where it goes." : "Now click where it goes (or another of your pieces)."), FefImgui.Body);
            }
        }

        /// <summary>
        /// Overlays painted after the rest of the window so they sit on top: temper labels and Read
        /// buttons over NPC seats, the player's action clock, and the history panel. The felt rect
        /// and radii must match DrawFelt, or the labels drift off their seats.
        /// </summary>
        void DrawExtras(GTable v, int mine)
        {
            if (s_tiny == null) s_tiny = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic };
            var felt = new Rect(12f, 60, 740, 420);
            var c = felt.center;
            float rx = felt.width / 2f - 50, ry = felt.height / 2f - 56;
            // Spectators (mine < 0) are laid out as if sitting in seat 0.
            int me = mine >= 0 ? mine : 0;
            if (v.Hand != m_readHand) { m_readHand = v.Hand; m_readSeats.Clear(); }
            // A hand counts as live in any phase other than idle and show.
            bool live = v.Phase != "idle" && v.Phase != "show";
            for (int i = 0; i < 6; i++)
            {
                var s = v.S[i];
                if (s.Empty || !s.Npc) continue;
                // Seat angles step by 60 degrees from the player's seat, which lands at the bottom
                // centre (c.y + ry). With rx 320 and ry 154, the next seat sits about 277 px left
                // and 77 px down from the centre. The rest follow round through upper left, top,
                // upper right and lower right.
                float a = ((i - me + 6) % 6) * Mathf.PI * 2f / 6;
                var p = new Vector2(c.x - Mathf.Sin(a) * rx, c.y + Mathf.Cos(a) * ry);
                // A box smaller than DrawSeat's 200x108; only its top edge is used, to put labels
                // just above the seat.
                var box = new Rect(p.x - 84, p.y - 50, 168, 100);
                // Temper is -1 when Styles is missing or too short, and then no label is drawn;
                // otherwise it is clamped to 0..3 for the lookup.
                int temper = v.Styles != null && i < v.Styles.Length ? v.Styles[i] : -1;
                if (temper >= 0)
                {
                    s_tiny.normal.textColor = FefImgui.Dim;
                    GUI.Label(new Rect(box.x, box.y - 23, box.width - 50, 22), FefLoc.L(FefGameTells.Temper[Mathf.Clamp(temper, 0, 3)]), s_tiny);
                }
                // The Read button appears for a seated player during a live hand, on NPCs who
                // haven't folded and haven't been read this hand. Clicking records the seat and
                // shows FefGameTells.Read's text as a note.
                if (mine >= 0 && live && !s.Folded && !m_readSeats.Contains(i) && GUI.Button(new Rect(box.xMax - 46, box.y - 17, 46, 17), FefLoc.L("Read"), FefImgui.Button))
                {
                    m_readSeats.Add(i);
                    Note(FefGameTells.Read(v, i));
                }
            }
            // Action clock: a bar along the bottom of the felt while it is the player's turn.
            if (v.Turn != m_clockTurn || v.Hand != m_clockHand) { m_clockTurn = v.Turn; m_clockHand = v.Hand; m_clockAt = Time.time; }
            // The clock restarts whenever the turn or hand changes, even on turns that aren't the
            // player's. The bar is drawn only on the player's own turn.
            if (mine >= 0 && v.Turn == mine && live)
            {
                // Fraction of 60 seconds left. After 15 seconds, f is 0.75, so the bar spans 525
                // of 700 px and reads "45s". It turns orange below 0.3, and after a minute it
                // stays empty; the clock sends nothing itself.
                float f = Mathf.Clamp01(1f - (Time.time - m_clockAt) / 60f);
                var bar = new Rect(felt.x + 20, felt.yMax - 6, (felt.width - 40) * f, 5f);
                GUI.color = f > 0.3f ? FefImgui.Good : FefImgui.Orange;
                GUI.DrawTexture(bar, FefImgui.White);
                GUI.color = Color.white;
                s_tiny.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(felt.x, felt.yMax - 28, felt.width, 22), FefLoc.L("Your turn - " + Mathf.CeilToInt(f * 60) + "s"), s_tiny);
            }
            // Sits left of the Rules and Close buttons that Draw puts in the same title strip.
            if (GUI.Button(new Rect(m_rect.width - 296, 10, 92, 28), FefLoc.L(m_history ? "Hide history" : "History"), FefImgui.Button)) m_history = !m_history;
            if (m_history)
            {
                var box = new Rect(60f, 290, 640, 180);
                GUI.color = new Color(0, 0, 0, 0.85f);
                GUI.DrawTexture(box, FefImgui.White);
                GUI.color = Color.white;
                // Finished-hand lines are kept per table key. A missing key shows the empty
                // message, and the list is reversed so its last entry prints first.
                var lines = FefGameTells.History.TryGetValue(v.Key, out var h) ? h : new List<string>();
                s_tiny.normal.textColor = FefImgui.Beige;
                var st = new GUIStyle(s_tiny) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal, fontSize = 12 };
                GUI.Label(new Rect(box.x + 10, box.y + 6, box.width - 20, box.height - 12), FefLoc.L(lines.Count == 0 ? "No hands finished yet." : string.Join("\n", lines.AsEnumerable().Reverse().ToArray())), st);
            }
        }

        /// <summary>
        /// The window is shown exactly while a table is open.
        /// </summary>
        public static bool Visible { get { return Table != null; } }

        /// <summary>
        /// Opening the table that is already open returns early and keeps position and panels.
        /// Switching tables resets the settings panel, its buffers, the size and centring, and the
        /// buy-in default. BlockInput is wrapped in try so a failure there doesn't stop the window
        /// opening.
        /// </summary>
        public static void Open(FefGameTable t)
        {
            if (s_inst == null)
            {
                var go = new GameObject("FEF_GameWindow");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefGameWindow>();
            }
            if (Table == t) return;
            Table = t;
            s_inst.m_settings = false;
            s_inst.m_cfgGame = null;
            s_inst.m_placed = false;                 // centre it again at the next frame
            // The window starts at the fixed logical size; the user can still drag
            // it.
            s_inst.m_rect = new Rect(0f, 0f, LogicalW, LogicalH);
            var v = FefGames.ViewOf(t.Key);
            // For example, if the table needs 40 and its buy-in is 50, the buy-in box starts at
            // "50".
            if (v != null) s_inst.m_buy = Mathf.Max(GRules.Need(v), v.BuyIn).ToString();
            try { GUIManager.BlockInput(true); } catch { }
        }

        /// <summary>
        /// Clearing Table makes Update and OnGUI return at once; the host object stays alive for
        /// the next Open.
        /// </summary>
        public static void Close()
        {
            if (Table == null) return;
            Table = null;
            try { GUIManager.BlockInput(false); } catch { }
        }

        /// <summary>
        /// States for other tables, or arriving when no window exists, are ignored.
        /// </summary>
        public static void OnState(string key)
        {
            if (s_inst == null || Table == null || Table.Key != key) return;
            s_inst.OnNewState(FefGames.ViewOf(key));
        }

        /// <summary>
        /// Clears inputs that belong to a hand or a turn: discards and bid at a new hand, the raise
        /// text at a new turn. Serial is only recorded.
        /// </summary>
        void OnNewState(GTable v)
        {
            if (v == null) return;
            if (v.Hand != m_seenHand)
            {
                m_seenHand = v.Hand;
                for (int i = 0; i < 5; i++) m_discard[i] = false;
                m_bidQty = 1; m_bidFace = 2;
            }
            if (v.Turn != m_seenTurn)
            {
                m_seenTurn = v.Turn;
                m_raise = "";
            }
            if (m_seenSerial != v.Serial)
            {
                m_seenSerial = v.Serial;
            }
        }

        /// A short written note under the status line - small things (tells)
        /// land here; the tavern chat is kept for conversation.
        public static void Note(string s) { if (!string.IsNullOrEmpty(s)) { s_note = s; s_noteAt = Time.time; } }

        /// <summary>
        /// Runs every frame while a table is open and decides when to close the window.
        /// </summary>
        void Update()
        {
            if (Table == null) return;
            var p = Player.m_localPlayer;
            if (p == null || Table == null || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            var v = FefGames.ViewOf(Table.Key);
            // The window stays open away from the crate while the player holds a seat.
            if (Vector3.Distance(p.transform.position, Table.transform.position) > 10f && (v == null || FefGames.MySeat(v) < 0)) Close();
        }

        /// <summary>
        /// FefImgui.Begin returns the matrix that End restores. The extra scale makes all drawing
        /// below run in logical units. Screen width and the 76 px top and 44 px bottom margins are
        /// divided by the scale to match. On a 1280x720 screen the scale is 600/690, about 0.87,
        /// giving a 1472 logical-unit width, a window x of 196 and a y of about 87.
        /// </summary>
        void OnGUI()
        {
            if (Table == null) return;
            FefImgui.Ensure();
            GameGfx.Ensure();
            Matrix4x4 saved = FefImgui.Begin();
            float s = FitScale(FefImgui.W, FefImgui.H);
            GUI.matrix *= Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = FefImgui.W / s;
            float top = 76f / s;
            float bottom = (FefImgui.H - 44f) / s;
            // Width and height are forced each frame, so the window cannot change size.
            m_rect.width = LogicalW;
            m_rect.height = LogicalH;
            if (!m_placed)
            {
                m_rect.x = (w - LogicalW) * 0.5f;
                m_rect.y = top;
                m_placed = true;
            }
            // Clamping happens both before and after GUI.Window, because dragging inside Draw
            // changes the returned rect. The window stays within the screen width and between the
            // top and bottom margins, whenever it fits.
            m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, w - LogicalW));
            m_rect.y = Mathf.Clamp(m_rect.y, top, Mathf.Max(top, bottom - LogicalH));
            m_rect = GUI.Window(1178945352, m_rect, Draw, "", FefImgui.Panel);
            m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, w - LogicalW));
            m_rect.y = Mathf.Clamp(m_rect.y, top, Mathf.Max(top, bottom - LogicalH));
            // Converts back to real pixels by multiplying by the scale, for FefSittingUI.
            LastRect = new Rect(m_rect.x * s, m_rect.y * s, LogicalW * s, LogicalH * s);
            FefImgui.End(saved);
        }

        /// Uniform factor that keeps the whole canvas on a small screen; never
        /// enlarges, so big screens render at native resolution.
        public static float FitScale(float W, float H)
        {
            // 76 px are kept at the top and 44 px at the bottom, with 40 px of width margin. At
            // 800x600 the factors are 480/690 ≈ 0.696 and 760/1080 ≈ 0.704, giving 0.696. The
            // result stays between 0.5 and 1, so below half size the canvas may not fit.
            float availH = H - 76 - 44f;      // clear of the bottom-left HUD
            float availW = W - 40;
            return Mathf.Clamp(Mathf.Min(1f, availW / LogicalW, availH / LogicalH), 0.5f, 1f);
        }

        /// Placed rect on the logical canvas, used by FefSittingUI to line the
        /// hand-side controls up under the table.
        public static Rect PlacedRect(float W, float H)
        {
            // The centred starting spot worked out from screen size alone, at 76 px from the top;
            // LastRect gives the dragged position instead.
            float s = FitScale(W, H);
            return new Rect((W - LogicalW * s) * 0.5f, 76f, LogicalW * s, LogicalH * s);
        }

        /// <summary>
        /// Builds every derived style in one go from FefImgui.Body, so a non-null s_name means all
        /// of them exist.
        /// </summary>
        static void Styles()
        {
            if (s_name != null) return;
            FefImgui.Ensure();
            var b = FefImgui.Body;
            s_name = new GUIStyle(b) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip, wordWrap = false, margin = new RectOffset(), padding = new RectOffset() };
            s_small = new GUIStyle(b) { fontSize = 17, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip, wordWrap = false, margin = new RectOffset(), padding = new RectOffset() };
            s_center = new GUIStyle(b) { fontSize = 19, alignment = TextAnchor.MiddleCenter, wordWrap = true, margin = new RectOffset() };
            s_big = new GUIStyle(b) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, margin = new RectOffset() };
            s_card = new GUIStyle(b) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, wordWrap = false, margin = new RectOffset(), padding = new RectOffset(3, 0, 1, 0) };
            s_cardBig = new GUIStyle(s_card) { fontSize = 19 };
            s_log = new GUIStyle(b) { fontSize = 17, wordWrap = true, richText = false, margin = new RectOffset() };
            s_banner = new GUIStyle(b) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, margin = new RectOffset() };
        }

        /// <summary>
        /// The window function. The order matters: felt, log, side panel and controls first, then
        /// extras and the rules overlay so they paint over them. Dragging is set up last, on the 40
        /// px title strip, after its buttons.
        /// </summary>
        void Draw(int id)
        {
            Styles();
            var v = FefGames.ViewOf(Table.Key);
            GUI.Label(new Rect(20, 4, 760, 40), FefLoc.L(Table.Title + (v != null ? "  -  " + GTable.GameName(v.Game) : "")), FefImgui.Title);
            if (GUI.Button(new Rect(m_rect.width - 96, 10, 80, 28), FefLoc.L("Close"), FefImgui.Button)) { Close(); return; }
            if (v != null && GUI.Button(new Rect(m_rect.width - 196, 10, 92, 28), FefLoc.L(m_rules ? "Hide rules" : "Rules"), FefImgui.Button)) m_rules = !m_rules;
            // Until the first view arrives, only a waiting line and the drag strip are shown.
            if (v == null)
            {
                GUI.Label(new Rect(20, 60, 700, 40), FefLoc.L("Asking the table who's playing..."), FefImgui.Body);
                GUI.DragWindow(new Rect(0, 0, 10000, 40));
                return;
            }
            int mine = FefGames.MySeat(v);
            // The stakes line appears only when the view reports stakes, and it shows the hand
            // number during play.
            if (v.Stakes() != null) { s_small.normal.textColor = FefImgui.Dim; GUI.Label(new Rect(24, 40, 700, 22), FefLoc.L(v.Stakes() + (v.Phase == "idle" ? "   (between hands)" : "   Hand " + v.Hand)), new GUIStyle(s_small) { alignment = TextAnchor.UpperLeft }); }
            var felt = new Rect(12f, 60, 740, 420f);
            DrawFelt(v, felt, mine);
            DrawLog(v, new Rect(764, 52, m_rect.width - 776, 300));
            DrawSide(v, new Rect(764, 358, m_rect.width - 776, 122), mine);
            DrawControls(v, new Rect(12, 488, m_rect.width - 24, m_rect.height - 496), mine);
            DrawExtras(v, mine);
            if (m_rules)
            {
                var box = new Rect(60f, 120f, 640f, 150f);
                GUI.color = new Color(0, 0, 0, 0.85f);
                GUI.DrawTexture(box, FefImgui.White);
                GUI.color = Color.white;
                s_center.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(box.x + 12, box.y + 8, box.width - 24, box.height - 16),
                    FefLoc.L(GTable.GameName(v.Game) + "\n" + GTable.GameRules(v.Game)), s_center);
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        // ---------- felt ----------

        void DrawFelt(GTable v, Rect felt, int mine)
        {
            // Rim ellipse first, then the green felt inset 14 px by 12 px inside it. Seat
            // positions use the same angle rule as DrawExtras, so the player's seat lands at the
            // bottom.
            GUI.color = Rim;
            GUI.DrawTexture(felt, GameGfx.Ellipse);
            GUI.color = Felt;
            GUI.DrawTexture(new Rect(felt.x + 14, felt.y + 12, felt.width - 28, felt.height - 24), GameGfx.Ellipse);
            GUI.color = Color.white;
            var c = felt.center;
            float rx = felt.width / 2f - 50, ry = felt.height / 2f - 56;
            int me = mine >= 0 ? mine : 0;                // spectators see seat 0 at the bottom
            for (int i = 0; i < 6; i++)
            {
                float a = ((i - me + 6) % 6) * Mathf.PI * 2f / 6;
                var p = new Vector2(c.x - Mathf.Sin(a) * rx, c.y + Mathf.Cos(a) * ry);
                DrawSeat(v, i, p, c, i == mine);
            }
            DrawCenter(v, c, felt);
        }

        /// <summary>
        /// Draws one seat box: a gold frame when the seat is to act in a live hand, an outline and
        /// "empty seat" for empty seats, and otherwise the name, a dealer badge, race/class/stack,
        /// cards or dice, a status line and a bet chip between the seat and the centre.
        /// </summary>
        void DrawSeat(GTable v, int i, Vector2 p, Vector2 center, bool mine)
        {
            var s = v.S[i];
            var box = new Rect(p.x - 100, p.y - 54, 200, 108);
            if (v.Turn == i && v.Phase != "idle" && v.Phase != "show") { GUI.color = Gold; GUI.DrawTexture(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), FefImgui.White); }
            if (s.Empty)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.05f);
                GUI.DrawTexture(box, FefImgui.White);
                GUI.color = new Color(0.78f, 0.72f, 0.62f, 0.55f);
                GUI.DrawTexture(new Rect(box.x, box.y, box.width, 2), FefImgui.White);
                GUI.DrawTexture(new Rect(box.x, box.yMax - 2, box.width, 2), FefImgui.White);
                GUI.DrawTexture(new Rect(box.x, box.y, 2, box.height), FefImgui.White);
                GUI.DrawTexture(new Rect(box.xMax - 2, box.y, 2, box.height), FefImgui.White);
                GUI.color = Color.white;
                s_small.normal.textColor = FefImgui.Dim;
                GUI.Label(new Rect(box.x, box.y + 40, box.width, 24), FefLoc.L("empty seat"), s_small);
                return;
            }
            GUI.color = new Color(0.05f, 0.04f, 0.03f, 0.82f);
            GUI.DrawTexture(box, FefImgui.White);
            GUI.color = Color.white;
            // The player's own name is orange, NPC names are beige, and other players are light
            // blue.
            s_name.normal.textColor = mine ? FefImgui.Orange : (s.Npc ? FefImgui.Beige : new Color(0.6f, 0.85f, 1f));
            GUI.Label(new Rect(box.x + 2, box.y + 2, box.width - 4, 22), FefLoc.L(s.Name + (mine ? " (you)" : "")), s_name);
            // The dealer badge is drawn only at tables that are not house games.
            if (v.Dealer == i && !v.HouseGame)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(box.xMax - 20, box.y + 4, 16, 16), GameGfx.Circle);
                s_small.normal.textColor = Color.black;
                GUI.Label(new Rect(box.xMax - 20, box.y + 4, 16, 16), "D", new GUIStyle(s_small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
            }
            s_small.normal.textColor = FefImgui.Dim;
            string detail = (s.Npc ? FefTownsfolk.RaceName(s.Race) + " " + s.Cls.ToLowerInvariant() + "  " : "") + "coins " + s.Stack;
            // If race, class and coins don't fit the 192 px line, the race name is dropped.
            if (s_small.CalcSize(new GUIContent(FefLoc.L(detail))).x > box.width - 8f)
                detail = (s.Npc ? s.Cls.ToLowerInvariant() + "  " : "") + "coins " + s.Stack;
            GUI.Label(new Rect(box.x + 2, box.y + 24, box.width - 4, 22), FefLoc.L(detail), s_small);
            float cardY = box.y + 46;
            if (s.Cards.Count > 0)
            {
                // Cards fan edge to edge: neighbours are `step` px apart so the
                // spread covers the whole box instead of leaving a strip of felt.
                float cw = 28f, ch = 40f;
                // Slots count the first hand, plus the second hand and one gap slot when split.
                // With 3 cards the step is min(30, 162/2) = 30; with 7 cards it is 162/6 = 27, so
                // the cards overlap to fit the box.
                int seen = s.Cards.Count + (s.Cards2.Count > 0 ? s.Cards2.Count + 1 : 0);
                float step = Mathf.Min(cw + 2f, (box.width - 10f - cw) / Mathf.Max(1, seen - 1));
                float x = box.x + 6;
                for (int k = 0; k < s.Cards.Count; k++)
                {
                    // The discard mark shows only on the player's own cards, in the draw game's
                    // draw phase on their turn, and only for the first five.
                    Card(new Rect(x, cardY, cw, ch), s.Cards[k], false, mine && v.Game == "draw" && v.Phase == "draw" && v.Turn == i && k < 5 && m_discard[k]);
                    x += step;
                }
                // The second (split) hand sits to the right of a gap, so the two are
                // two fans rather than one run that looks like a straight.
                if (s.Cards2.Count > 0)
                {
                    x += 6;
                    for (int k = 0; k < s.Cards2.Count; k++) { Card(new Rect(x, cardY, cw, ch), s.Cards2[k], false, false); x += step; }
                }
            }
            else if (s.Dice.Count > 0)
            {
                float ds = 22f;
                float x = box.x + 6;
                // In the ship game, the first Locks dice are drawn in the locked (gold) colour.
                for (int k = 0; k < s.Dice.Count; k++) { Die(new Rect(x, cardY + 6, ds, ds), s.Dice[k], v.Game == "ship" && k < s.Locks); x += ds + 3; }
            }
            // Sitting out beats folded, which beats all in; otherwise the seat's Last text is
            // shown. Blackjack and liar's dice then replace it with hand totals or a dice count.
            string status = s.SitOut ? "sitting out" : s.Folded ? "folded" : s.AllIn ? "ALL IN" : s.Last;
            if (v.Game == "blackjack" && s.Cards.Count > 0) status = Bj(s.Cards) + (s.Cards2.Count > 0 ? " / " + Bj(s.Cards2) : "") + (string.IsNullOrEmpty(s.Last) ? "" : "  " + s.Last);
            if (v.Game == "liars" && s.Rolls > 0 && v.Phase != "idle") status = s.Rolls + " dice" + (string.IsNullOrEmpty(s.Last) ? "" : "  " + s.Last);
            // Green when Last starts with "wins" or "blackjack", orange for everything else.
            s_small.normal.textColor = s.Last.StartsWith("wins") || s.Last.StartsWith("blackjack") ? FefImgui.Good : FefImgui.Orange;
            GUI.Label(new Rect(box.x + 2, box.yMax - 22, box.width - 4, 22), FefLoc.L(status), s_small);
            int last = s.Bet + s.Bet2;
            if (last > 0)
            {
                // The bet chip sits 42% of the way from the seat to the felt centre and shows both
                // bets added together.
                var spot = Vector2.Lerp(p, center, 0.42f);
                Chip(new Rect(spot.x - 34, spot.y - 11, 68, 22), last.ToString());
            }
        }

        /// <summary>
        /// Returns an empty string if any card is face down (negative). Otherwise it gives "BJ" for
        /// a blackjack, "bust N" over 21, "soft N" for a soft total under 21, or just the total.
        /// </summary>
        static string Bj(List<int> cards)
        {
            if (cards.Any(c => c < 0)) return "";
            int t = GCard.BjTotal(cards, out bool soft);
            return GCard.Blackjack(cards) ? "BJ" : (t > 21 ? "bust " + t : (soft && t < 21 ? "soft " : "") + t);
        }

        /// <summary>
        /// Centre of the felt. It shows the card row for hold'em, blackjack and in-between, the
        /// liar's dice bid, the per-game extras, the hazard main, the pot chip, and one line of
        /// banner or phase text.
        /// </summary>
        void DrawCenter(GTable v, Vector2 c, Rect felt)
        {
            var board = v.Board;
            s_center.normal.textColor = FefImgui.Beige;
            if (v.Game == "holdem" || v.Game == "blackjack" || v.Game == "between")
            {
                // Hold'em reserves 5 slots and fills undealt ones with shaded placeholders; the
                // other games size the row to their cards, with at least 2. For 5 cards the row is
                // 5*52/2 = 130 px each side of centre.
                int n = v.Game == "holdem" ? 5 : Math.Max(2, board.Count);
                float cw = 46, ch = 66, left = c.x - n * (cw + 6) / 2f;
                for (int k = 0; k < n; k++)
                {
                    var r = new Rect(left + k * (cw + 6), c.y - ch / 2f - 18, cw, ch);
                    if (k < board.Count) Card(r, board[k], true, false);
                    else if (v.Game == "holdem") { GUI.color = new Color(0, 0, 0, 0.18f); GUI.DrawTexture(r, FefImgui.White); GUI.color = Color.white; }
                }
                if (v.Game == "blackjack" && board.Count > 0)
                {
                    s_small.normal.textColor = FefImgui.Beige;
                    // The dealer's total appears only once every dealer card is face up.
                    GUI.Label(new Rect(c.x - 100, c.y - ch / 2f - 40, 200, 20), FefLoc.L("Dealer" + (board.All(x => x >= 0) ? "  " + Bj(board) : "")), s_small);
                }
                if (v.Game == "between" && board.Count >= 2)
                {
                    s_small.normal.textColor = FefImgui.Beige;
                    // The question shows while exactly two cards are out; the third card clears
                    // it.
                    GUI.Label(new Rect(c.x - 120, c.y - ch / 2f - 40, 240, 20), FefLoc.L(board.Count == 2 ? "Will the next card land between?" : ""), s_small);
                }
            }
            if (v.Game == "liars" && v.BidQty > 0)
            {
                s_big.normal.textColor = Gold;
                GUI.Label(new Rect(c.x - 200, c.y - 50, 400, 30), FefLoc.L("Bid: " + v.BidQty + " x"), s_big);
                Die(new Rect(c.x + 60, c.y - 50, 30, 30), v.BidFace, false);
                s_small.normal.textColor = FefImgui.Dim;
                // Dice in play is the sum of Rolls over occupied seats, because this game keeps
                // each seat's dice count in Rolls.
                GUI.Label(new Rect(c.x - 200, c.y - 20, 400, 18), FefLoc.L("by " + (v.Bidder >= 0 ? v.S[v.Bidder].Name : "") + " - ones are wild - " + v.Occupied().Sum(i => v.S[i].Rolls) + " dice in play"), s_small);
            }
            // Runs after the liar's dice line and before the hazard line, so wyrm and tafl draw in
            // between.
            ExtraCenter(v, c, felt);
            if (v.Game == "hazard" && v.Turn >= 0)
            {
                var sh = v.S[v.Turn];
                s_big.normal.textColor = Gold;
                // For the shooter, Rolls holds the called main and Score the chance point, once
                // there is one.
                GUI.Label(new Rect(c.x - 200, c.y - 50, 400, 30), FefLoc.L(sh.Rolls > 0 ? "Main " + sh.Rolls + (sh.Score > 0 ? "   Chance " + sh.Score : "") : sh.Name + " calls a main..."), s_big);
            }
            int pot = v.Pot + v.Carry;
            // Carry-over counts toward the pot. House games hide the chip while the pot is zero;
            // other games show it even at zero.
            if (pot > 0 || !v.HouseGame) Chip(new Rect(c.x - 60, c.y + 30, 120, 26), "Pot " + pot);
            if (!string.IsNullOrEmpty(v.Banner))
            {
                s_banner.normal.textColor = Gold;
                FefImgui.Shadowed(new Rect(c.x - 250, c.y + 58, 500, 46), v.Banner, s_banner);
            }
            else if (v.Phase == "idle")
            {
                s_center.normal.textColor = FefImgui.Dim;
                GUI.Label(new Rect(c.x - 220, c.y + 56, 440, 24), FefLoc.L(v.Humans == 0 ? "Sit down to play." : "The next hand starts in a moment."), s_center);
            }
            else if (v.Phase == "bet")
            {
                s_center.normal.textColor = FefImgui.Beige;
                GUI.Label(new Rect(c.x - 220, c.y + 56, 440, 24), FefLoc.L("Place your bets."), s_center);
            }
        }

        /// <summary>
        /// A dark bar with a gold disc at the left and bold gold text; the style copy is made on
        /// each call.
        /// </summary>
        static void Chip(Rect r, string text)
        {
            GUI.color = new Color(0.12f, 0.08f, 0.02f, 0.85f);
            GUI.DrawTexture(r, FefImgui.White);
            GUI.color = Gold;
            GUI.DrawTexture(new Rect(r.x + 3, r.y + r.height / 2f - 7, 14, 14), GameGfx.Circle);
            GUI.color = Color.white;
            s_small.normal.textColor = Gold;
            GUI.Label(new Rect(r.x + 16, r.y + r.height / 2f - 9, r.width - 18, 18), FefLoc.L(text), new GUIStyle(s_small) { fontStyle = FontStyle.Bold });
        }

        public static void Card(Rect r, int c, bool big, bool marked)
        {
            // Negative card values are drawn as a face-down back, so hidden cards never reach the
            // rank and suit lookups.
            if (c < 0)
            {
                GUI.color = new Color(0.55f, 0.1f, 0.1f);
                GUI.DrawTexture(r, FefImgui.White);
                GUI.color = new Color(0.85f, 0.7f, 0.4f);
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), GameGfx.Hatch);
                GUI.color = Color.white;
                return;
            }
            GUI.color = new Color(0.2f, 0.2f, 0.2f);
            GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), FefImgui.White);
            GUI.color = marked ? new Color(0.75f, 0.75f, 0.75f) : new Color(0.98f, 0.97f, 0.93f);
            GUI.DrawTexture(r, FefImgui.White);
            int s = GCard.Suit(c);
            // Suit indices 1 and 2 get red ink and every other suit near-black; the same ink
            // colours both the rank label and the suit icon.
            Color ink = s == 1 || s == 2 ? new Color(0.78f, 0.08f, 0.08f) : new Color(0.08f, 0.08f, 0.1f);
            var st = big ? s_cardBig : s_card;
            st.normal.textColor = ink;
            GUI.color = Color.white;
            GUI.Label(new Rect(r.x, r.y, r.width, 22), FefLoc.L(GCard.RankName(c)), st);
            // The suit icon takes 55% of the card's shorter side, so about 15 px on a 28x40 seat
            // card, and sits 4 px above the bottom edge.
            float sz = Mathf.Min(r.width, r.height) * 0.55f;
            GUI.color = ink;
            GUI.DrawTexture(new Rect(r.center.x - sz / 2f, r.yMax - sz - 4, sz, sz), GameGfx.Suit[s]);
            GUI.color = Color.white;
            if (marked)
            {
                s_small.normal.textColor = new Color(0.7f, 0.1f, 0.1f);
                GUI.Label(new Rect(r.x, r.y + r.height / 2f - 9, r.width, 18), "X", new GUIStyle(s_small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
            }
        }

        /// <summary>
        /// Values of 0 or below are drawn as an unknown "?" die. Locked dice get a gold face.
        /// </summary>
        public static void Die(Rect r, int v, bool locked)
        {
            GUI.color = new Color(0.15f, 0.1f, 0.05f);
            GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), FefImgui.White);
            GUI.color = v <= 0 ? new Color(0.35f, 0.25f, 0.15f) : (locked ? new Color(1f, 0.85f, 0.45f) : new Color(0.96f, 0.93f, 0.85f));
            GUI.DrawTexture(r, FefImgui.White);
            GUI.color = Color.white;
            if (v <= 0) { s_small.normal.textColor = FefImgui.Beige; GUI.Label(new Rect(r.x, r.y + r.height / 2f - 9, r.width, 18), "?", new GUIStyle(s_small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }); return; }
            float pip = r.width * 0.2f;
            void Pip(float fx, float fy) { GUI.color = new Color(0.1f, 0.05f, 0.05f); GUI.DrawTexture(new Rect(r.x + fx * r.width - pip / 2f, r.y + fy * r.height - pip / 2f, pip, pip), GameGfx.Circle); GUI.color = Color.white; }
            // The pips build up by value: odd values add the centre, 2 and up the main diagonal, 4
            // and up the other diagonal, and 6 the two middle side pips. For example, 5 gives the
            // centre plus four corners.
            if (v % 2 == 1) Pip(0.5f, 0.5f);
            if (v >= 2) { Pip(0.25f, 0.25f); Pip(0.75f, 0.75f); }
            if (v >= 4) { Pip(0.75f, 0.25f); Pip(0.25f, 0.75f); }
            if (v == 6) { Pip(0.25f, 0.5f); Pip(0.75f, 0.5f); }
        }

        /// <summary>
        /// Dark panel with a header and a scrolling list of the table's log lines.
        /// </summary>
        void DrawLog(GTable v, Rect r)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(r, FefImgui.White);
            GUI.color = Color.white;
            GUILayout.BeginArea(new Rect(r.x + 6, r.y + 4, r.width - 12, r.height - 8));
            GUILayout.Label(FefLoc.L("At the table"), FefImgui.Header);
            m_logScroll = GUILayout.BeginScrollView(m_logScroll);
            s_log.normal.textColor = FefImgui.Beige;
            foreach (var line in v.Log) GUILayout.Label(FefLoc.L(line), s_log);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // Pushing the offset to the maximum on every repaint keeps the newest line in view,
            // and it overrides any manual scrolling.
            if (Event.current.type == EventType.Repaint) m_logScroll.y = float.MaxValue;
        }
        /// <summary>
        /// Purse and table stack, a transient orange note, and the settings toggle.
        /// </summary>
        void DrawSide(GTable v, Rect r, int mine)
        {
            GUILayout.BeginArea(r);
            var local = Player.m_localPlayer;
            int purse = local != null ? FenringTalk.CountCoins(local) : 0;
            GUILayout.Label(FefLoc.L("Your purse: " + GRules.Coins(purse) + (mine >= 0 ? "    At the table: " + v.S[mine].Stack : "")), FefImgui.Body);
            // A local note set within the last 6 seconds wins; otherwise FefGames' last message
            // shows for its own 6 seconds.
            string note = Time.time - s_noteAt < 6f ? s_note : (Time.time - FefGames.LastMessageAt < 6f ? FefGames.LastMessage : "");
            if (!string.IsNullOrEmpty(note))
            {
                var os = new GUIStyle(FefImgui.Body) { wordWrap = true };
                os.normal.textColor = FefImgui.Orange;
                GUILayout.Label(FefLoc.L(note), os);
            }
            bool idle = v.Phase == "idle" || v.Phase == "show";
            // Between hands, the settings toggle is offered to seated players, to anyone when no
            // humans sit, and to admins. Toggling clears m_cfgGame so the buffers reload from the
            // view.
            if (idle && (mine >= 0 || v.Humans == 0 || FefAdmin.IsAdmin()) && GUILayout.Button(FefLoc.L(m_settings ? "Back to the table" : "Game and stakes..."), FefImgui.Button))
            {
                m_settings = !m_settings;
                m_cfgGame = null;
            }
            // Once a hand is live, the settings panel is forced shut.
            if (!idle) m_settings = false;
            GUILayout.EndArea();
        }

        /// <summary>
        /// Parses trimmed text and treats null as empty: " 40 " gives 40, while "abc" or an empty
        /// box gives the default.
        /// </summary>
        static int Num(string s, int def) { return int.TryParse((s ?? "").Trim(), out int n) ? n : def; }

        void Waiting(GTable v)
        {
            // Names the seat to act only when Turn is a valid, occupied seat; otherwise the dealer
            // text is used.
            string who = v.Turn >= 0 && v.Turn < 6 && !v.S[v.Turn].Empty ? v.S[v.Turn].Name : "";
            GUILayout.Label(FefLoc.L(v.Phase == "idle" ? "Waiting for the next hand." : v.Phase == "show" ? "Hand over." : (who.Length > 0 ? "Waiting for " + who + "..." : "The dealer is working...")), FefImgui.Body);
        }

        /// <summary>
        /// Standard 36 px high localised button, 120 px wide unless a width is given.
        /// </summary>
        bool Btn(string text, float w = 120) { return GUILayout.Button(FefLoc.L(text), FefImgui.Button, GUILayout.Width(w), GUILayout.Height(36)); }

        /// <summary>
        /// Controls for hold'em and draw. In the draw phase, clicking cards marks discards;
        /// otherwise it offers fold, check or call, and a raise amount with slider, text and pot
        /// buttons.
        /// </summary>
        void PokerMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (!myTurn) { Waiting(v); return; }
            if (v.Phase == "draw")
            {
                GUILayout.Label(FefLoc.L("Click the cards you want to change (up to 3, or 4 if you keep an ace):"), FefImgui.Body);
                GUILayout.BeginHorizontal();
                for (int k = 0; k < s.Cards.Count && k < 5; k++)
                {
                    var r = GUILayoutUtility.GetRect(52, 74, GUILayout.Width(52), GUILayout.Height(74));
                    Card(r, s.Cards[k], true, m_discard[k]);
                    if (GUI.Button(r, "", GUIStyle.none)) m_discard[k] = !m_discard[k];
                }
                GUILayout.Space(20);
                // Counts marks only over cards actually held. The command lists the marked
                // indices, so standing pat sends "draw" followed by a single space.
                int n = m_discard.Take(s.Cards.Count).Count(x => x);
                if (Btn(n == 0 ? "Stand pat" : "Draw " + n, 140)) FefGames.Act(key, "draw " + string.Join(" ", Enumerable.Range(0, 5).Where(k => m_discard[k])));
                GUILayout.EndHorizontal();
                return;
            }
            // For example, with the current bet at 10, the seat's bet 4, a minimum raise of 10, a
            // stack of 50 and no cap: call costs 6, raise-to runs 20 to 54, and an empty raise box
            // becomes "20".
            int callCost = Math.Max(0, v.CurrentBet - s.Bet);
            int minTo = v.CurrentBet + Math.Max(1, v.MinRaise);
            int maxTo = s.Bet + s.Stack;
            if (v.MaxBet > 0) maxTo = Math.Min(maxTo, v.CurrentBet + v.MaxBet);
            if (m_raise == "") m_raise = Math.Min(maxTo, minTo).ToString();
            GUILayout.BeginHorizontal();
            if (Btn("Fold", 90)) FefGames.Act(key, "fold");
            if (callCost == 0) { if (Btn("Check", 100)) FefGames.Act(key, "check"); }
            else if (Btn("Call " + Math.Min(callCost, s.Stack), 120)) FefGames.Act(key, "call");
            GUILayout.Space(14);
            // Raise controls appear only if the seat can go above the current bet and has more
            // than the call cost behind.
            if (maxTo > v.CurrentBet && s.Stack > callCost)
            {
                GUILayout.Label(callCost == 0 && v.CurrentBet == 0 ? FefLoc.L("Bet:") : FefLoc.L("Raise to:"), FefImgui.Body, GUILayout.Width(70));
                // The low bound is min(minTo, maxTo), so a short stack's range collapses to
                // exactly maxTo.
                int amt = Mathf.Clamp(Num(m_raise, minTo), Math.Min(minTo, maxTo), maxTo);
                float sl = GUILayout.HorizontalSlider(amt, Math.Min(minTo, maxTo), maxTo, GUILayout.Width(200));
                // The slider overwrites the text only when dragged to a different integer, so
                // typed amounts survive the frame.
                if (Mathf.RoundToInt(sl) != amt) { amt = Mathf.RoundToInt(sl); m_raise = amt.ToString(); }
                m_raise = GUILayout.TextField(m_raise, GUILayout.Width(60));
                foreach (var p in new[] { ("1/2 pot", .5f), ("pot", 1f) })
                {
                    // The target is the current bet plus a fraction of (pot + call cost), clamped
                    // to range. With a pot of 30, a call of 6 and a current bet of 10, "pot" gives
                    // 46 and "1/2 pot" gives 28.
                    if (GUILayout.Button(FefLoc.L(p.Item1), FefImgui.Button, GUILayout.Width(66)))
                        m_raise = Mathf.Clamp(v.CurrentBet + Mathf.RoundToInt((v.Pot + callCost) * p.Item2), Math.Min(minTo, maxTo), maxTo).ToString();
                }
                if (Btn(callCost == 0 && v.CurrentBet == 0 ? "Bet" : "Raise", 90)) FefGames.Act(key, "raise " + Mathf.Clamp(Num(m_raise, minTo), Math.Min(minTo, maxTo), maxTo));
                if (Btn("All in (" + (s.Bet + s.Stack) + ")", 130)) FefGames.Act(key, "allin");
            }
            GUILayout.EndHorizontal();
            // Hand strength is shown once 5 known cards exist: hole cards plus face-up board in
            // hold'em, or otherwise five fully face-up cards.
            if (v.Game == "holdem")
            {
                var all = new List<int>(s.Cards); all.AddRange(v.Board.Where(c => c >= 0));
                if (all.Count >= 5) GUILayout.Label(FefLoc.L("You have " + GCard.Describe(GCard.Best(all)) + "."), FefImgui.Small);
            }
            else if (s.Cards.Count == 5 && s.Cards.All(c => c >= 0)) GUILayout.Label(FefLoc.L("You have " + GCard.Describe(GCard.Best(s.Cards)) + "."), FefImgui.Small);
        }

        /// <summary>
        /// Stake entry for house games. Minus and plus step by MinBet (at least 1), with minus held
        /// at MinBet and plus at MaxHouseBet. With a MinBet of 5, "12" steps to 7 or 17. The button
        /// sends the parsed text, falling back to MinBet.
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
        /// During betting it offers the bet box until a bet is in; on the player's turn it offers
        /// hit, stand, double and split for the hand in play.
        /// </summary>
        void BjMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (v.Phase == "bet") { if (s.Bet > 0) GUILayout.Label(FefLoc.L("Your bet is in. Waiting for the others..."), FefImgui.Body); else BetBox(v, key); return; }
            if (!myTurn) { Waiting(v); return; }
            var cs = s.OnSecond ? s.Cards2 : s.Cards;
            GUILayout.Label(FefLoc.L((s.Split ? (s.OnSecond ? "Second hand: " : "First hand: ") : "Your hand: ") + Bj(cs) + "   Dealer shows " + (v.Board.Count > 0 && v.Board[0] >= 0 ? GCard.Name(v.Board[0]) : "?")), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (Btn("Hit", 120)) FefGames.Act(key, "hit");
            if (Btn("Stand", 120)) FefGames.Act(key, "stand");
            // Double is offered only on a two-card hand; split only once, when the first two cards
            // share a blackjack value.
            if (cs.Count == 2 && Btn("Double down", 140)) FefGames.Act(key, "double");
            if (!s.Split && s.Cards.Count == 2 && GCard.BjValue(s.Cards[0]) == GCard.BjValue(s.Cards[1]) && Btn("Split", 120)) FefGames.Act(key, "split");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shows the player's own dice, and on their turn the bid builder and the Liar! call.
        /// </summary>
        void LiarsMoves(GTable v, GSeat s, int mine, bool myTurn, string key)
        {
            if (s.Dice.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L("Your dice:"), FefImgui.Body, GUILayout.Width(80));
                foreach (var d in s.Dice) { Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30), GUILayout.Height(30)), d, false); GUILayout.Space(4); }
                GUILayout.EndHorizontal();
            }
            if (!myTurn) { Waiting(v); return; }
            int total = v.Occupied().Sum(i => v.S[i].Rolls);
            // The quantity is raised to at least the standing bid; if the bid is 3, a leftover 1
            // becomes 3. Plus is capped at the total dice in play.
            if (m_bidQty < Math.Max(1, v.BidQty)) m_bidQty = Math.Max(1, v.BidQty);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Bid:"), FefImgui.Body, GUILayout.Width(36));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(30))) m_bidQty = Math.Max(1, m_bidQty - 1);
            GUILayout.Label(FefLoc.L(m_bidQty.ToString()), FefImgui.Header, GUILayout.Width(30));
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(30))) m_bidQty = Math.Min(total, m_bidQty + 1);
            GUILayout.Label(" x ", FefImgui.Body, GUILayout.Width(24));
            // Faces 2 to 6 can be picked; ones are not offered.
            for (int f = 2; f <= 6; f++)
            {
                var r = GUILayoutUtility.GetRect(34, 34, GUILayout.Width(34), GUILayout.Height(34));
                if (m_bidFace == f) { GUI.color = Gold; GUI.DrawTexture(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), FefImgui.White); GUI.color = Color.white; }
                Die(r, f, false);
                if (GUI.Button(r, "", GUIStyle.none)) m_bidFace = f;
                GUILayout.Space(6);
            }
            GUILayout.Space(10);
            if (Btn("Bid " + m_bidQty + " " + GLiars.FaceName(m_bidFace, m_bidQty), 150)) FefGames.Act(key, "bid " + m_bidQty + " " + m_bidFace);
            // Liar! is available only once someone has bid.
            if (v.BidQty > 0 && Btn("Liar!", 100)) FefGames.Act(key, "liar");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Up to three rolls. Locks says which of ship, captain and crew is still sought, and at 3
        /// the cargo can be kept or rerolled.
        /// </summary>
        void ShipMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            if (!myTurn) { Waiting(v); return; }
            // The prompt indexes the sought-item list only when Locks is below 3; the cargo branch
            // covers 3.
            GUILayout.Label(FefLoc.L(s.Rolls == 0 ? "Roll for your ship (6), captain (5) and crew (4) - three rolls." : "Roll " + s.Rolls + " of 3. " + (s.Locks == 3 ? "Cargo " + GShip.Cargo(s) + ": keep it or roll the cargo again." : "Still looking for the " + new[] { "ship (6)", "captain (5)", "crew (4)" }[s.Locks] + ".")), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (s.Rolls < 3 && Btn(s.Rolls == 0 ? "Roll" : "Roll again", 120)) FefGames.Act(key, "roll");
            if (s.Rolls > 0 && Btn(s.Locks == 3 ? "Keep cargo" : "Stop", 130)) FefGames.Act(key, "stop");
            GUILayout.EndHorizontal();
        }

        void BetweenMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            // Betting needs exactly the two posts on the board; any other count shows the waiting
            // text.
            if (!myTurn || v.Board.Count != 2) { Waiting(v); return; }
            int gap = GBetween.Gap(v);
            int mx = GBetween.MaxBet(v, s);
            // The chance shown is gap*4/50; a gap of 5 gives 20/50, printed as 40%.
            GUILayout.Label(FefLoc.L(gap <= 0 ? "Nothing can land between those - pass." : gap + " ranks in between (" + Mathf.RoundToInt(gap * 4 / 50f * 100) + "% to land inside). Bet up to " + mx + "."), FefImgui.Body);
            GUILayout.BeginHorizontal();
            if (gap > 0 && mx > 0)
            {
                // The bet text resets to half the maximum, at least 1, when empty or above the
                // current maximum; the bet sent is clamped to 1..mx.
                if (m_bet == "" || Num(m_bet, 0) > mx) m_bet = Math.Max(1, mx / 2).ToString();
                m_bet = GUILayout.TextField(m_bet, GUILayout.Width(60));
                if (GUILayout.Button(FefLoc.L("Half"), FefImgui.Button, GUILayout.Width(60))) m_bet = Math.Max(1, mx / 2).ToString();
                if (GUILayout.Button(FefLoc.L("Max"), FefImgui.Button, GUILayout.Width(60))) m_bet = mx.ToString();
                if (Btn("Bet", 120)) FefGames.Act(key, "bet " + Mathf.Clamp(Num(m_bet, 1), 1, mx));
            }
            if (Btn("Pass", 120)) FefGames.Act(key, "pass");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// During betting it takes a stake. Then, with no main yet, it offers mains 5 to 9; after
        /// that it offers throws, showing the last two dice.
        /// </summary>
        void HazardMoves(GTable v, GSeat s, bool myTurn, string key)
        {
            if (v.Phase == "bet")
            {
                if (s.Bet > 0) GUILayout.Label(FefLoc.L("Your bet is in."), FefImgui.Body);
                else BetBox(v, key);
                return;
            }
            if (!myTurn) { Waiting(v); return; }
            GUILayout.BeginHorizontal();
            if (s.Rolls == 0)
            {
                GUILayout.Label(FefLoc.L("Call your main:"), FefImgui.Body, GUILayout.Width(120));
                for (int k = 5; k <= 9; k++) if (Btn(k.ToString(), 56)) FefGames.Act(key, "main " + k);
            }
            else
            {
                GUILayout.Label(FefLoc.L("Main " + s.Rolls + (s.Score > 0 ? ", chance " + s.Score : "") + "."), FefImgui.Body, GUILayout.Width(170));
                if (Btn("Throw the dice", 160)) FefGames.Act(key, "throw");
                if (s.Dice.Count == 2)
                {
                    Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30)), s.Dice[0], false);
                    GUILayout.Space(4);
                    Die(GUILayoutUtility.GetRect(30, 30, GUILayout.Width(30)), s.Dice[1], false);
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Game-and-stakes editor. Buffers load from the view while m_cfgGame is null, and the
        /// fields shown depend on the chosen game. On submit, text that won't parse falls back to
        /// ante 0, blinds 1 and 2, smallest bet 2, cap 0 and buy-in 50.
        /// </summary>
        void Settings(GTable v, string key)
        {
            if (m_cfgGame == null)
            {
                m_cfgGame = v.Game; m_ante = v.Ante.ToString(); m_small = v.Small.ToString(); m_big = v.Big.ToString();
                m_min = v.MinBet.ToString(); m_max = v.MaxBet.ToString(); m_cfgBuy = v.BuyIn.ToString(); m_npcs = v.Npcs;
            }
            GUILayout.BeginHorizontal();
            // Toggle buttons used as a radio group: whichever one reports on sets m_cfgGame, so
            // clicking another game switches the selection.
            foreach (string g in GTable.GameIds)
                if (GUILayout.Toggle(m_cfgGame == g, FefLoc.L(GTable.GameName(g)), FefImgui.Button, GUILayout.Height(30))) m_cfgGame = g;
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L(GTable.GameRules(m_cfgGame)), new GUIStyle(FefImgui.Small) { wordWrap = true });
            GUILayout.BeginHorizontal();
            switch (m_cfgGame)
            {
                case "holdem":
                    gpn("Small blind", ref m_small);
                    gpn("Big blind", ref m_big);
                    gpn("Ante", ref m_ante);
                    gpn("Raise cap (0 = none)", ref m_max, 54);
                    break;
                case "draw":
                    gpn("Ante", ref m_ante);
                    gpn("Smallest bet", ref m_min, 54);
                    gpn("Raise cap (0 = none)", ref m_max, 54);
                    break;
                case "blackjack":
                case "hazard":
                    gpn("Smallest bet", ref m_min, 54);
                    gpn("Largest bet (0 = 50x)", ref m_max, 54);
                    break;
                case "between":
                    gpn("Ante", ref m_ante);
                    gpn("Largest bet (0 = the pot)", ref m_max, 54);
                    break;
                default:
                    gpn("Ante", ref m_ante);
                    break;
            }
            gpn("Buy-in", ref m_cfgBuy);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("NPC players: " + m_npcs), FefImgui.Body, GUILayout.Width(120));
            if (GUILayout.Button("-", FefImgui.Button, GUILayout.Width(32))) m_npcs = Math.Max(0, m_npcs - 1);
            // At most 5 NPCs can be asked for here.
            if (GUILayout.Button("+", FefImgui.Button, GUILayout.Width(32))) m_npcs = Math.Min(5, m_npcs + 1);
            GUILayout.Space(30);
            if (Btn("Set the table", 160))
            {
                int a = Num(m_ante, 0);
                if (m_cfgGame == "draw" || m_cfgGame == "liars" || m_cfgGame == "ship" || m_cfgGame == "between") { if (a < 1) a = 1; }   // forced bet has to exist
                FefGames.Configure(key, m_cfgGame, a, Num(m_small, 1), Num(m_big, 2), Num(m_min, 2), Num(m_max, 0), Num(m_cfgBuy, 50), m_npcs);
                // Submitting or cancelling clears m_cfgGame, so the next opening reloads from the
                // table's current state.
                m_settings = false; m_cfgGame = null;
            }
            if (Btn("Cancel", 100)) { m_settings = false; m_cfgGame = null; }
            GUILayout.EndHorizontal();
            // The cap shown is FefGames.Cap, read each frame.
            GUILayout.Label(FefLoc.L("Stakes are capped at " + FefGames.Cap + " by the server ([3 Realm Forge] MaxStake)."), FefImgui.Small);
        }

        /// <summary>
        /// A label, a fixed-width text field and 12 px of spacing laid out in the current row,
        /// writing the edited text back through the ref.
        /// </summary>
        internal static void gpn(string label, ref string val, float w = 54)
        {
            GUILayout.Label(FefLoc.L(label), FefImgui.Body, GUILayout.ExpandWidth(false));
            val = GUILayout.TextField(val, GUILayout.Width(w));
            GUILayout.Space(12);
        }
    }
}
