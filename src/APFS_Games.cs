using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// §79 - side bets on a game table's next hand.
    ///
    /// Bets go to the host as "bet|<key>|<who>|<seat name>|<amount>". When a hand starts we record what
    /// each seat holds; when it ends we work out who gained and by how much, and pay the bets laid on it.
    /// </summary>
    public static class FefTableBets
    {
        /// <summary>One bet laid on a seat for a hand.</summary>
        public class Bet
        {
            public long Peer;
            public string Who;
            public string On;
            public int Amount;
            public int Hand;   // the table's hand counter when it was laid, so a bet made mid-hand waits for the next one
        }

        private static readonly Dictionary<string, List<Bet>> s_bets = new Dictionary<string, List<Bet>>();

        /// <summary>What each seat held at the start of the hand.</summary>
        private static readonly Dictionary<string, Dictionary<string, int>> s_start =
            new Dictionary<string, Dictionary<string, int>>();

        private static string s_amount = "10";

        /// <summary>A game window asked to bet. Returns false if this isn't a bet line at all.</summary>
        public static bool OnRequest(long sender, string line)
        {
            string[] f = (line ?? "").Split('|');
            if (f.Length < 5 || f[0] != "bet")
            {
                return false;
            }
            GTable t = FefGames.Get(f[1]);
            int amount = GTable.Int(f[4]);
            // the bettor is whoever sent the line: a peer's own name, never the one the line claims
            string who = sender == FefGames.MyUid ? f[2] : ZNet.instance != null ? ZNet.instance.GetPeer(sender)?.m_playerName : null;
            if (t == null || amount <= 0 || string.IsNullOrEmpty(who))
            {
                return true;
            }
            Bet b = new Bet
            {
                Peer = sender, Who = who, On = f[3], Amount = amount,
                Hand = t.Hand + 1
            };
            if (!s_bets.TryGetValue(t.Key, out List<Bet> l))
            {
                s_bets[t.Key] = l = new List<Bet>();
            }
            l.Add(b);
            t.Say(b.Who + " bets " + GRules.Coins(amount) + " on " + b.On + ".");
            return true;
        }

        /// <summary>Called from the game master's StartHand. Records what each seat holds right now.</summary>
        public static void HandStarted(GTable t)
        {
            Dictionary<string, int> s = new Dictionary<string, int>();
            foreach (int i in t.Occupied())
            {
                s[t.S[i].Name] = t.S[i].Stack + t.S[i].InPot;
            }
            s_start[t.Key] = s;
        }

        /// <summary>Called from EndHand. Pays out the bets that were laid on this hand.</summary>
        public static void HandEnded(GTable t)
        {
            if (!s_bets.TryGetValue(t.Key, out List<Bet> list) || list.Count == 0)
            {
                return;
            }
            s_start.TryGetValue(t.Key, out Dictionary<string, int> start);

            // What each seat gained this hand.
            Dictionary<string, int> now = new Dictionary<string, int>();
            foreach (int i in t.Occupied())
            {
                GSeat x = t.S[i];
                int was = start != null && start.TryGetValue(x.Name, out int w) ? w : x.Stack;
                now[x.Name] = x.Stack - was;
            }
            int biggest = now.Count > 0 ? now.Values.Max() : 0;
            int size = Math.Max(2, start != null ? start.Count : 2);

            foreach (Bet b in list.Where(x => x.Hand <= t.Hand).ToList())
            {
                list.Remove(b);
                bool won = now.TryGetValue(b.On, out int g) && g > 0 && (t.HouseGame || g == biggest);
                int paid = won ? Mathf.FloorToInt(b.Amount * (t.HouseGame ? 2 : size) * 0.9f) : 0;   // rake
                t.Say(won ? b.Who + "'s bet on " + b.On + " pays " + GRules.Coins(paid) + "!" : b.Who + " loses " + GRules.Coins(b.Amount) + " on " + b.On + ".");
                if (paid > 0)
                {
                    PayTo(b.Peer, paid, "Your bet on " + b.On + " pays " + paid + " coins!");
                }
            }
        }

        private static void PayTo(long peer, int amount, string msg)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance != null && peer == ZNet.GetUID())
            {
                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    FefGames.GiveCoins(me, amount);
                    me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg));
                }
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "FEF_GamePay", amount, msg);
        }

        // ------------------------- the little panel ---------------------------

        /// <summary>
        /// The betting row in a game table's window: a stake and a button per seated player.
        /// </summary>
        public static void DrawRow(GTable v, string key)
        {
            if (v == null || FefRealmPlus.TableBets != null && !FefRealmPlus.TableBets.Value)
            {
                return;
            }
            List<string> names = v.Occupied().Select(i => v.S[i].Name).ToList();
            if (names.Count == 0)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Bet on the next hand:"), FefImgui.Body, GUILayout.Width(170));
            s_amount = GUILayout.TextField(s_amount, GUILayout.Width(50));
            foreach (string n in names.Take(6))
            {
                if (GUILayout.Button(FefLoc.L(n.Length > 12 ? n.Substring(0, 11) + "." : n), FefImgui.Button, GUILayout.Width(100)))
                {
                    int amount = GTable.Int(s_amount);
                    if (amount <= 0)
                    {
                        FefGameWindow.Note("Choose a stake.");
                    }
                    else if (FenringTalk.CountCoins(p) < amount)
                    {
                        FefGameWindow.Note("You only have " + GRules.Coins(FenringTalk.CountCoins(p)) + ".");
                    }
                    else if (FenringTalk.SpendCoins(p, amount))
                    {
                        FefGames.Send("bet|" + key + "|" + FefGames.MyName + "|" + n.Replace("|", "/") + "|" + amount);
                        FefGameWindow.Note("You bet " + GRules.Coins(amount) + " on " + n + ".");
                    }
                }
            }
            GUILayout.EndHorizontal();
        }
    }

    [HarmonyPatch(typeof(FefGames), nameof(FefGames.OnRequest))]
    public static class FefTableBets_Request_Patch
    {
        private static bool Prefix(long sender, string line)
        {
            try
            {
                return !FefTableBets.OnRequest(sender, line);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GRules), nameof(GRules.StartHand))]
    public static class FefTableBets_Start_Patch
    {
        private static void Prefix(GTable t)
        {
            try
            {
                FefTableBets.HandStarted(t);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(GRules), nameof(GRules.EndHand))]
    public static class FefTableBets_End_Patch
    {
        private static void Postfix(GTable t)
        {
            try
            {
                FefTableBets.HandEnded(t);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("table bets: " + ex.Message);
            }
        }
    }
}
