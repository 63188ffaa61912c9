/*
 * Turns an NPC gambler's current hand into a spoken hint when a player asks to read them. The
 * local client rolls an Insight check whose difficulty rises with the seat's style, then sends a
 * read request. A prefix on the request handler catches that request, builds the tell from the
 * table state through Strength, and replies to the sender. Styles travel inside the packed table
 * string as an extra "sy=" field, which a Pack postfix appends and an Unpack postfix parses back.
 * The Unpack postfix also records each new banner in a per-table history, so Read only sees real
 * styles once a snapshot for that table has been unpacked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Reading NPC gamblers. Every NPC seat plays in a style, and a successful insight check
    /// turns that seat's hand into a spoken tell. Styles are carried in the table snapshot, and
    /// each table keeps a short history of its banners.
    /// </summary>
    public static class FefGameTells
    {
        public static readonly string[] Temper = { "careful", "steady", "loose", "wild" };

        /// <summary>
        /// How far below the felt's centre the bottom seat's temperament label starts, for a felt
        /// of that side: the seat sits ry = side/2 - 56 below the centre, its 100-high box starts
        /// 50 above that, and the label 23 above the box (as FefGameWindow draws them).
        /// </summary>
        public static float TemperTopBelowCentre(float felt)
        {
            // For a 400 felt this gives 200 - 56 - 50 - 23 = 71 below the centre.
            return felt / 2f - 56f - 50f - 23f;
        }

        /// <summary>A gentle tell about an NPC's hand, or the reason there is none to read.</summary>
        public static string Tell(GTable t, int seat, bool ok)
        {
            // The factual refusals come before the insight result, so a failed roll on an empty,
            // player or folded seat still gets the true reason.
            if (seat < 0 || seat >= 6) return "Nobody sits there.";
            GSeat s = t.S[seat];
            if (s.Empty) return "Nobody sits there.";
            if (!s.Npc)
                return s.Name + " is a player - read them yourself.";
            if (t.Game == "blackjack" || t.Game == "hazard" || t.Game == "ship" || t.Game == "between")
                return "In a game of pure chance there's nothing in " + s.Name + "'s face to read.";
            if (s.Folded) return s.Name + " is out of this hand.";
            if (!ok) return "You can't read " + s.Name + " - their face gives nothing away.";

            // The sign of the strength picks one of three phrasings, and in liars the wording
            // speaks of dice and the bid instead of cards.
            int str = Strength(t, seat);
            string he = s.Female ? "she" : "he";
            if (str > 0)
                return s.Name + " sits a little too still. " + Cap(he) + " likes " +
                       (t.Game == "liars" ? "the dice under that cup" : "those cards") + ".";
            if (str < 0)
                return s.Name + "'s eyes flick to the pot and away. " + Cap(he) + "'s " +
                       (t.Game == "liars" ? "not as sure of that bid as " + he + " sounds"
                                          : "holding less than " + he + " wants you to think") + ".";
            return s.Name + " is hard to read - " + he + " could go either way.";
        }

        private static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>+1 strong hand, -1 weak hand, judged by the game in front of them.</summary>
        public static int Strength(GTable t, int seat)
        {
            GSeat st = t.S[seat];
            switch (t.Game)
            {
                case "holdem":
                {
                    double e = GAi.Equity(t, seat, 200);
                    // Equity above 0.6 counts as strong and below 0.36 as weak, so 0.5 gives 0.
                    return e > 0.6 ? 1 : (e < 0.36 ? -1 : 0);
                }
                case "draw":
                    if (st.Cards.Count < 5) return 0;
                    // The quotient r counts as strong at 2 or more, weak at 0 and neutral at 1; a
                    // seat holding fewer than five cards is always neutral.
                    int r = GCard.Eval5(st.Cards[0], st.Cards[1], st.Cards[2], st.Cards[3], st.Cards[4]) / 371293;
                    return r >= 2 ? 1 : (r == 0 ? -1 : 0);
                case "liars":
                    if (t.BidQty <= 0) return 0;
                    // A die counts toward the bid if it shows the bid face or a 1.
                    int hits = st.Dice.Count(d => d == t.BidFace || d == 1);
                    // The other seats' Rolls values, floored at 0, are summed, and a third of that
                    // total is expected to match.
                    int rest = t.Occupied().Where(i => i != seat).Sum(i => Math.Max(0, t.S[i].Rolls));
                    double est = hits + rest / 3.0;
                    // With 2 hits and rest 6, est is 4: a bid of 3 reads strong (4 >= 3.5), a bid
                    // of 5 reads weak (4 < 4.5) and a bid of 4 reads neutral.
                    return est >= t.BidQty + 0.5 ? 1 : (est < t.BidQty - 0.5 ? -1 : 0);
            }
            return 0;
        }

        internal static bool Handle(long sender, string[] f)
        {
            // "read|<viewKey>|<reader name>|<seat>|<insight ok>"
            if (f.Length < 5) return true;
            GTable v = FefGames.Get(f[1]);
            string text = Tell(v, GTable.Int(f[3]), f[4] == "1");
            LastTell = text;
            // Reply is looked up by name through reflection and called with the sender, the text
            // and 0.
            AccessTools.Method(typeof(FefGames), "Reply")
                .Invoke(null, new object[] { sender, text, 0 });
            return true;
        }

        /// <summary>Local client: roll insight against the seat's style and ask the server for a tell.</summary>
        public static string Read(GTable v, int seat)
        {
            Player me = Player.m_localPlayer;
            if (me == null || v == null || seat < 0) return "";
            // With no known snapshot, or a seat past the style array, the style is 1, so
            // difficulty is 12; style 3 gives 16.
            int style = Styles.TryGetValue(v.Key, out int[] s) && seat < s.Length ? s[seat] : 1;
            int diff = 10 + 2 * style;
            bool ok = FefSkills.Check(me, Skill.Insight, diff, "reading " + v.S[seat].Name, out string msg);
            // Only the pass or fail of the roll is sent, and the server works out the tell. The
            // returned text is the check's message, while the tell arrives in the reply.
            FefGames.Send("read|" + v.Key + "|" + FefGames.MyName + "|" + seat + "|" + (ok ? "1" : "0"));
            return msg;
        }

        /// <summary>Last read result.</summary>
        public static string LastTell = "";

        /// <summary>NPC styles per table key, as carried in the table snapshot.</summary>
        public static readonly Dictionary<string, int[]> Styles = new Dictionary<string, int[]>();

        /// <summary>Per-table banner history, newest last, capped at 12.</summary>
        public static readonly Dictionary<string, List<string>> History = new Dictionary<string, List<string>>();
        /// <summary>
        /// Remembers the last hand and banner for each table key, so unpacking the same snapshot
        /// again adds nothing to the history.
        /// </summary>
        private static readonly Dictionary<string, (int hand, string txt)> s_lastBanner
            = new Dictionary<string, (int, string)>();

        /// <summary>Called on every unpack; notes a new banner once.</summary>
        public static void Note(GTable v)
        {
            if (v == null || string.IsNullOrEmpty(v.Banner)) return;
            // The same banner text on a new hand number is recorded again.
            if (s_lastBanner.TryGetValue(v.Key, out var last) && last.hand == v.Hand && last.txt == v.Banner) return;
            s_lastBanner[v.Key] = (v.Hand, v.Banner);
            List<string> list;
            if (!History.TryGetValue(v.Key, out list)) History[v.Key] = list = new List<string>();
            list.Add("Hand " + v.Hand + ": " + v.Banner);
            while (list.Count > 12) list.RemoveAt(0);
        }
    }

    /// <summary>NPC styles ride along in the table snapshot; player and empty seats show as 1.</summary>
    [HarmonyPatch(typeof(GTable), "Pack")]
    public static class FefGameTells_Pack_Patch
    {
        private static void Postfix(GTable __instance, ref string __result)
        {
            // Writes one value per seat, in seat order, with invariant culture so the
            // comma-separated numbers parse back the same way.
            string st = string.Join(",", __instance.S.Select(
                s => s.Empty || !s.Npc ? "1" : s.Style.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The \x1E separator ends the field, which lets Unpack find its end.
            __result = __result + "sy=" + st + "\x1E";
        }
    }

    [HarmonyPatch(typeof(GTable), "Unpack")]
    public static class FefGameTells_Unpack_Patch
    {
        private static void Postfix(string data, GTable __result)
        {
            try
            {
                if (__result == null || data == null) return;
                int at = data.IndexOf("sy=", StringComparison.Ordinal);
                if (at >= 0)
                {
                    // The field runs to the next separator, or to the end of the string if there
                    // is none.
                    int iz = data.IndexOf('\x1E', at);
                    if (iz < 0) iz = data.Length;
                    __result.Styles = data.Substring(at + 3, iz - at - 3)
                        .Split(',').Select(GTable.Int).ToArray();
                    // Styles are only stored by key when the table has a key.
                    if (!string.IsNullOrEmpty(__result.Key))
                        FefGameTells.Styles[__result.Key] = __result.Styles;
                }
                // Banners are noted even when the snapshot carries no sy field.
                FefGameTells.Note(__result);
            }
            catch { /* tells are decoration */ }
        }
    }

    /// <summary>Answers read| requests ahead of the usual request handling.</summary>
    [HarmonyPatch(typeof(FefGames), "OnRequest")]
    public static class FefGameTells_Request_Patch
    {
        private static bool Prefix(long sender, string line)
        {
            // Returning true lets the regular OnRequest run. Read lines return false and skip it,
            // even when Handle throws.
            if (line == null || !line.StartsWith("read|")) return true;
            try { FefGameTells.Handle(sender, line.Split('|')); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Game tells: " + e.Message); }
            return false;
        }
    }
}
