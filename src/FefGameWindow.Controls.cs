/*
 * Draws the control strip at the bottom of the game window and shows one of three views, checked
 * in order: the table settings form when m_settings is set, a buy-in row when the local player has
 * no seat (mine < 0), or the game's own move buttons. In the last view, between hands, a row of
 * deal, top-up, sit-out and stand buttons follows the moves. Each button sends a request through
 * FefGames with the table's key, and any message text those calls return goes to Note.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    public partial class FefGameWindow
    {
        /// <summary>
        /// The strip under the felt: the game and stakes form when it's open; a seat and a buy-in
        /// when you aren't playing; otherwise your moves for the game, with the table's own buttons
        /// (deal, top up, sit out, stand up) between hands.
        /// </summary>
        void DrawControls(GTable v, Rect r, int mine)
        {
            string key = Table.Key;
            GUILayout.BeginArea(r);
            // BeginArea must always be matched by EndArea, so each early return closes the area
            // first.
            if (m_settings)
            {
                Settings(v, key);
                GUILayout.EndArea();
                return;
            }
            if (mine < 0)
            {
                // Holds the first empty seat, or -1 when all six are taken. The server takes this
                // index as a wish only and moves the player to another free seat if this one has
                // been filled meanwhile.
                int free = Array.FindIndex(v.S, x => x.Empty);
                if (free < 0)
                {
                    GUILayout.Label(FefLoc.L("Every seat is taken - you're watching."), FefImgui.Body);
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(FefLoc.L("Bring coins:"), FefImgui.Body, GUILayout.Width(110));
                    m_buy = GUILayout.TextField(m_buy, GUILayout.Width(70));
                    GUILayout.Space(10);
                    // The typed text is read with the table's BuyIn passed alongside it. Sit takes
                    // the coins from the pack before sending the request, and its reply text goes
                    // to Note.
                    if (Btn("Sit down", 130)) Note(FefGames.Sit(key, free, Num(m_buy, v.BuyIn)));
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndArea();
                return;
            }
            GSeat s = v.S[mine];
            bool myTurn = v.Turn == mine;
            switch (v.Game)
            {
                // Hold'em and draw share the poker controls. Any game id not listed here falls
                // through to ExtraMoves.
                case "holdem":
                case "draw": PokerMoves(v, s, mine, myTurn, key); break;
                case "blackjack": BjMoves(v, s, mine, myTurn, key); break;
                case "liars": LiarsMoves(v, s, mine, myTurn, key); break;
                case "ship": ShipMoves(v, s, myTurn, key); break;
                case "between": BetweenMoves(v, s, myTurn, key); break;
                case "hazard": HazardMoves(v, s, myTurn, key); break;
                default: ExtraMoves(v, s, myTurn, key); break;
            }
            // These buttons show only when the phase is idle or show. This matches the server,
            // which refuses a top-up from a seat that is in a hand and treats Deal during show as
            // a request to start the next hand early.
            if (v.Phase == "idle" || v.Phase == "show")
            {
                GUILayout.BeginHorizontal();
                if (Btn("Deal", 110)) FefGames.Deal(key);
                m_top = GUILayout.TextField(m_top, GUILayout.Width(60));
                if (Btn("Top up", 110)) Note(FefGames.TopUp(key, Num(m_top, 0)));
                if (Btn(s.SitOut ? "Sit back in" : "Sit out", 120)) FefGames.SitOut(key, !s.SitOut);
                if (Btn("Stand up", 120)) FefGames.Stand(key);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndArea();
        }
    }
}
