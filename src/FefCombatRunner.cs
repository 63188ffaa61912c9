using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Drives the combat engine (server tick, client tick, scans, publish), reads the combat keys and draws
    // the combat HUD: the initiative strip with the round line, the "YOUR TURN" call with its pulsing border,
    // and your turn budget (Action / Bonus / Reaction / Object as ● / ○, then movement left of speed).
    public class FefCombatRunner : MonoBehaviour
    {
        private static FefCombatRunner s_inst;
        private static GUIStyle s_cell, s_big, s_small, s_turn;
        private static string s_head, s_pips;
        private static long s_headKey = long.MinValue, s_pipsKey = long.MinValue;

        public static void Ensure()
        {
            // Keeps one runner only; it survives scene loads, so a second Ensure does nothing.
            if (s_inst != null) return;
            GameObject go = new GameObject("FEF_CombatRunner");
            Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefCombatRunner>();
            FefRoundClockRunner.Ensure();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Called every frame, so Ensure has to return at once when the runner already exists.
            FefFreezeRunner.Ensure();
            // The server half runs only where FefCombat says this peer is the server.
            try { if (FefCombat.IsServer) FefCombat.ServerTick(dt); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat server: " + e); }
            // The client half runs on every peer.
            try
            {
                // Each tick runs inside one try, so an exception stops the rest of this frame's
                // client ticks and key reads, and they run again next frame.
                FefCombat.ClientTick(dt);
                FefCombat.ScanJoin();
                FefCombat.ScanStart();
                FefTurnBudget.ApplyHand();
                FefCombatMarkers.Tick();
                FefCombatPins.Tick();
                FefCombatPlus.TickOpportunity();
                FefCombatPlus.TickReady();
                FefCombatStatus.Publish();
                FefDmControl.Tick();
                FefCombatLogWindow.Ensure();
                Keys();
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef combat: " + e); }
        }

        // True only on the frame a configured key goes down while all of its modifiers are held.
        private static bool Pressed(ConfigEntry<KeyboardShortcut> k)
        {
            if (k == null) return false;
            KeyboardShortcut sc = k.Value;
            // A shortcut with no main key never fires, even when its modifiers are held.
            if (sc.MainKey == KeyCode.None || !FefKeys.Down(sc.MainKey)) return false;
            // Each modifier must be held at once; extra keys held on top of them don't stop the
            // shortcut firing.
            return !sc.Modifiers.Any(m => !FefKeys.Held(m));
        }

        private static void Keys()
        {
            Player me = Player.m_localPlayer;
            // Combat keys are ignored while the hotbar blocks input or the console or chat has
            // focus, so typing can't end a turn or dash.
            if (me == null || FefHotbar.InputBlocked() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
                return;
            if (Pressed(FefCombat.WindowKey) && FefAdmin.IsAdmin()) FefCombatWindow.Toggle();
            if (Pressed(FefCombatPlus.LogKey)) FefCombatLogWindow.Toggle();
            // The window and log toggles above work outside a fight; everything below needs a
            // local budget.
            if (FefTurnBudget.Local == null) return;    // the rest only reads while you're in a fight
            if (Pressed(FefCombatPlus.ReadyKey)) { me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefCombatPlus.ReadyAction())); }
            // End turn only while the turn is yours.
            if (Pressed(FefCombat.EndTurnKey) && FefCombat.MyTurn) me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefCombat.EndMyTurn("key")));
            if (Pressed(FefCombat.DashKey)) me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefTurnBudget.Dash()));
            if (Pressed(FefCombat.DisengageKey)) me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefTurnBudget.Disengage()));
            if (Pressed(FefCombat.DodgeKey)) me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(FefTurnBudget.Dodge()));
        }

        // --- The order strip and the call, top of screen. The strip runs while you're near an active fight;
        // the budget, while you have one.
        private void Awake()
        {
            // We only draw with GUI.Label/GUI.DrawTexture, never GUILayout, so opt out of the layout pass.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // OnGUI gets several events a frame; drawing only on Repaint keeps the cached strings
            // and styles from being rebuilt for layout and input passes.
            if (Event.current.type != EventType.Repaint) return;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            bool show = FefCombat.Active && FefCombat.InFight(me.transform.position);
            FefBudget b = FefTurnBudget.Local;
            // Nothing is drawn unless you're near an active fight or have a budget of your own.
            if (!show && b == null) return;
            FefImgui.Ensure();
            // GUI.skin can only be read inside OnGUI, so the styles are built here on first draw
            // and not in Awake.
            if (s_cell == null)
            {
                s_cell = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                s_big = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                s_small = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            }
            // Every draw sits between Begin and End, with End given the matrix Begin returned, so
            // the GUI transform is put back when drawing ends.
            Matrix4x4 saved = FefImgui.Begin();
            float W = FefImgui.W;
            if (show)
            {
                // The strip: one colored cell per combatant in initiative order, at most ten wide,
                // starting two before the current turn.
                var order = FefCombat.Order;
                // Centers the strip on however many cells are drawn, capped at ten, each 112 px
                // wide.
                float cw = 112f, cx = W / 2f - Mathf.Min(order.Count, 10) * cw / 2f, cy = 8f;
                // The window starts two cells before the current turn but never runs past the end.
                // Example: 14 combatants with Index 13 gives a start of 11 clamped to 4, so the
                // last ten show; fewer than ten always starts at 0.
                int start = Mathf.Clamp(FefCombat.Index - 2, 0, Mathf.Max(0, order.Count - 10));
                for (int j = start; j < Mathf.Min(order.Count, start + 10); j++)
                {
                    FefCombat.Entry e = order[j];
                    // Only the current entry in phase 2 is lit; in phase 1 (the initiative roll)
                    // no cell is marked as on turn.
                    bool onTurn = j == FefCombat.Index && FefCombat.Phase == 2;
                    Rect r = new Rect(cx + (j - start) * cw, cy, cw - 4, 34);
                    // The checks go in order, so the on-turn color beats gone, gone beats player,
                    // and player beats ally.
                    GUI.color = onTurn ? new Color(1f, .75f, .3f, .95f)
                              : e.Gone ? new Color(.3f, .3f, .3f, .6f)
                              : e.IsPlayer ? new Color(.25f, .40f, .60f, .85f)
                              : e.Ally ? new Color(.22f, .45f, .28f, .85f)
                              : new Color(.50f, .20f, .18f, .85f);
                    GUI.DrawTexture(r, FefImgui.White);
                    GUI.color = Color.white;
                    s_cell.normal.textColor = onTurn ? Color.black : FefImgui.Beige;
                    // Names over 13 characters are cut to 12 plus a dot, so a shortened name is 13
                    // wide at most.
                    string nm = e.Name.Length > 13 ? e.Name.Substring(0, 12) + "." : e.Name;
                    GUI.Label(r, FefLoc.L(e.Init + "  " + nm), s_cell);
                }
                // The round line is rebuilt only when phase, round, pause, free roam or the seconds left change.
                int remain = (FefCombat.Remaining > 0f && FefCombat.Phase == 2) ? Mathf.CeilToInt(FefCombat.Remaining) : -1;
                // Packs the round line's inputs into one key: phase in bits 0-7, round in 8-31,
                // pause in bit 32, free roam in bit 33, seconds left from bit 34. remain is -1
                // outside a timed turn, and masking it to 30 bits keeps that apart from every real
                // count, so the line only changes when the countdown starts or stops.
                long headKey = ((long)FefCombat.Phase & 0xFF) | (((long)FefCombat.Round & 0xFFFFFF) << 8)
                             | (((long)(FefCombat.Paused ? 1 : 0)) << 32) | (((long)(FefCombat.FreeRoam ? 1 : 0)) << 33)
                             | (((long)remain & 0x3FFFFFFF) << 34);
                if (s_head == null || headKey != s_headKey)
                {
                    s_headKey = headKey;
                    s_head = FefCombat.Phase == 1 ? "Roll for initiative..."
                           : "Round " + FefCombat.Round + (FefCombat.Paused ? " - paused by the DM" : FefCombat.FreeRoam ? " - free roam" : "");
                    if (remain >= 0) s_head += "   " + remain + " s";
                }
                string head = s_head;
                s_small.normal.textColor = FefImgui.Beige;
                FefImgui.Shadowed(new Rect(W / 2f - 250, 44, 500, 20), head, s_small);
                FefCombat.Entry cur = FefCombat.Current;
                // The DM driving a character gets that character's control line.
                if (FefDmControl.Mine && FefCombat.DriveChar != null)
                {
                    s_small.normal.textColor = FefImgui.Orange;
                    FefImgui.Shadowed(new Rect(W / 2f - 450, FefImgui.H - 345, 900, 22), FefDmControl.HudLine(FefCombat.DriveChar, FefTurnBudget.Of(FefCombat.DriveChar)), s_small);
                }
                else if (FefCombatPlus.LocalReady && !FefCombat.MyTurn)
                {
                    s_small.normal.textColor = new Color(1f, .85f, .4f);
                    FefImgui.Shadowed(new Rect(W / 2f - 300, FefImgui.H - 320, 600, 22), "Attack readied - the first enemy to come into reach takes it", s_small);
                }
                if (FefCombat.MyTurn && FefCombat.Phase == 2 && !FefCombat.Paused)
                {
                    // Your turn: a gold plate saying YOUR TURN and a thin gold screen border, both pulsing.
                    float br = .65f + .35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.6f));
                    Rect wide = new Rect(W / 2f - 170, 66, 340, 40);
                    GUI.color = new Color(0, 0, 0, .55f);
                    GUI.DrawTexture(new Rect(wide.x - 3, wide.y - 3, wide.width + 6, wide.height + 6), FefImgui.White);
                    GUI.color = new Color(1f, .72f, .22f, .92f * br);
                    GUI.DrawTexture(wide, FefImgui.White);
                    GUI.color = Color.white;
                    if (s_turn == null) s_turn = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                    s_turn.normal.textColor = new Color(.12f, .06f, .02f);
                    GUI.Label(wide, FefLoc.L("YOUR TURN"), s_turn);
                    // The border runs the full W × H, 4 px thick on each side, and gets the same
                    // pulse.
                    float sw = FefImgui.H, th = 4f;
                    GUI.color = new Color(1f, .7f, .2f, .55f * br);
                    GUI.DrawTexture(new Rect(0, 0, W, th), FefImgui.White);
                    GUI.DrawTexture(new Rect(0, sw - th, W, th), FefImgui.White);
                    GUI.DrawTexture(new Rect(0, 0, th, sw), FefImgui.White);
                    GUI.DrawTexture(new Rect(W - th, 0, th, sw), FefImgui.White);
                    GUI.color = Color.white;
                }
                // Not shown on your own turn, where the gold plate takes its place.
                if (cur != null && !FefCombat.MyTurn && FefCombat.Phase == 2)
                {
                    // Whose turn it is.
                    s_big.normal.textColor = new Color(.75f, .85f, 1f);
                    // Players listed in DmOut see the DM wording and not the waiting line.
                    FefImgui.Shadowed(new Rect(W / 2f - 300, 64, 600, 28), FefCombat.DmOut.Contains(me.GetPlayerName()) ? cur.Name + "'s turn (you're the DM)" : "Waiting: " + cur.Name + "'s turn", s_big);
                }
            }
            if (b != null)
            {
                float cy = FefImgui.H - 345;
                s_big.normal.textColor = FefImgui.Orange;
                string who = FefCombat.MyTurn ? "Your turn" : "Your turn budget";
                FefImgui.Shadowed(new Rect(W / 2f - 300, cy, 600, 26), who, s_big);
                // The live budget: one pip per action type, filled while it's still there to take, plus
                // movement left of speed. Rebuilt only when one of them changes.
                int ft = Mathf.FloorToInt(b.LeftFt);
                int sp = Mathf.RoundToInt(b.SpeedFt);
                // Bits 0-6 hold the pip and tag flags; the movement left sits in bits 8-31 and the
                // speed from bit 32, each masked to 24 bits. Example: 25 of 30 ft left packs 25 <<
                // 8 | 30 << 32, so a step down to 20 ft gives a new key and rebuilds the line.
                long pipsKey = (b.Actions > 0 ? 1L : 0L) | (b.HasteActions > 0 ? 2L : 0L) | (b.Bonus > 0 ? 4L : 0L)
                             | ((!FefCombat.ReactionUsed || !FefCombat.Active) ? 8L : 0L) | (!b.FreeInteractUsed ? 16L : 0L)
                             | (FefCombatPlus.LocalReady ? 32L : 0L) | (b.Disengaged ? 64L : 0L)
                             | (((long)ft & 0xFFFFFF) << 8) | (((long)sp & 0xFFFFFF) << 32);
                if (s_pips == null || pipsKey != s_pipsKey)
                {
                    s_pipsKey = pipsKey;
                    // The Haste pip only shows while a haste action is left, so it drops out once
                    // spent and doesn't turn hollow.
                    s_pips = "Action " + Dot(b.Actions > 0) + (b.HasteActions > 0 ? "    Haste " + Dot(true) : "")
                           + "    Bonus " + Dot(b.Bonus > 0) + "    Reaction " + Dot(!FefCombat.ReactionUsed || !FefCombat.Active)
                           + "    Object " + Dot(!b.FreeInteractUsed) + "    Move " + ft + " / " + sp + " ft"
                           + (FefCombatPlus.LocalReady ? "    Readied" : "") + (b.Disengaged ? "    Disengaged" : "");
                }
                string pips = s_pips;
                s_small.normal.textColor = FefImgui.Beige;
                FefImgui.Shadowed(new Rect(W / 2f - 350, cy + 26, 700, 22), pips, s_small);
                // The turn's key hints, only while the turn is yours.
                if (FefCombat.MyTurn)
                {
                    string opts = "[" + KeyName(FefCombat.EndTurnKey) + "] end turn"
                                + Opt(FefCombat.DashKey, "Dash") + Opt(FefCombat.DisengageKey, "Disengage")
                                + Opt(FefCombat.DodgeKey, "Dodge") + Opt(FefCombatPlus.ReadyKey, "Ready");
                    s_small.normal.textColor = FefImgui.Dim;
                    FefImgui.Shadowed(new Rect(W / 2f - 350, cy + 46, 700, 20), opts, s_small);
                }
            }
            FefImgui.End(saved);
        }

        // A filled pip while the action is there to take, a hollow one once it's spent.
        private static string Dot(bool on) { return on ? "●" : "○"; }

        // The key as text, or "-" while it's unbound.
        private static string KeyName(ConfigEntry<KeyboardShortcut> k)
        {
            // Shows "-" for a missing entry or one with no main key.
            return k != null && k.Value.MainKey != KeyCode.None ? k.Value.ToString() : "-";
        }

        // The hint line's segment for a bound key (empty when unbound).
        private static string Opt(ConfigEntry<KeyboardShortcut> k, string what)
        {
            return k != null && k.Value.MainKey != KeyCode.None ? "   [" + k.Value + "] " + what : "";
        }
    }
}
