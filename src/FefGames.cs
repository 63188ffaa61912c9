/*
 * Provides the card and table model for the gaming tables: a shuffled deck of integer cards, poker
 * hand ranking, blackjack totals, and the seat and table state that the host keeps. GCard works on
 * plain card numbers, and GSeat and GTable hold those numbers in lists. Pack turns a table into
 * one delimited string for a given peer, hiding cards and dice that peer must not see. Unpack
 * rebuilds a fresh GTable from that string. Fields that Pack does not write, such as Deck, Rng,
 * Watchers, NextAt and TurnStart, keep their defaults on the receiving side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The shared deck - one fifty-two-card pack, suits shdc, rank = card % 13 (0 two ... 12 ace).</summary>
    public static class GCard
    {
        /// <summary>
        /// Rank r maps to Ranks[r], so index 8 is 'T'; RankName shows that rank as "10".
        /// </summary>
        public const string Ranks = "23456789TJQKA";
        public static readonly string[] RankWords = { "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "jack", "queen", "king", "ace" };
        public static readonly string[] RankPlural = { "twos", "threes", "fours", "fives", "sixes", "sevens", "eights", "nines", "tens", "jacks", "queens", "kings", "aces" };
        public static readonly string[] Category = { "high card", "a pair", "two pair", "three of a kind", "a straight", "a flush", "a full house", "four of a kind", "a straight flush" };
        public static int Rank(int c) => c % 13;
        public static int Suit(int c) => c / 13;
        /// <summary>
        /// Card 21 has rank 21 % 13 = 8 and suit 1, so RankName gives "10" and Name gives "10h".
        /// </summary>
        public static string RankName(int c) => Rank(c) == 8 ? "10" : Ranks[Rank(c)].ToString();

        /// <summary>
        /// The suit letter is taken from "shdc" at c / 13, so card 51 (rank 12, suit 3) becomes
        /// "Ac".
        /// </summary>
        public static string Name(int c) => RankName(c) + "shdc"[Suit(c)];

        /// <summary>
        /// Adds every value 0..51 once per deck, then runs a Fisher-Yates shuffle in which
        /// rng.Next(i + 1) picks j in [0, i]. With decks = 2 each card value appears twice, and
        /// with decks = 0 the list is empty.
        /// </summary>
        public static List<int> NewDeck(System.Random rng, int decks = 1)
        {
            var cards = new List<int>(52 * decks);
            for (var d = 0; d < decks; d++) for (var i = 0; i < 52; i++) cards.Add(i);
            for (var i = cards.Count - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }
            return cards;
        }

        /// <summary>
        /// Takes the last card so the removal is O(1). An empty deck makes deck[-1] throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int Draw(List<int> deck)
        {
            var c = deck[deck.Count - 1];
            deck.RemoveAt(deck.Count - 1);
            return c;
        }

        // --- hand ranking ---

        private struct Span5
        {
            private readonly int a;
            private readonly int b;
            private readonly int c;
            private readonly int d;
            private readonly int e;

            public Span5(int a, int b, int c, int d, int e) { this.a = a; this.b = b; this.c = c; this.d = d; this.e = e; }

            /// <summary>
            /// Any index other than 0 to 3 returns the fifth card.
            /// </summary>
            public int this[int i]
            {
                get
                {
                    switch (i) { case 0: return a; case 1: return b; case 2: return c; case 3: return d; }
                    return e;
                }
            }
        }

        /// <summary>Value of exactly five cards: a comparable integer, higher wins. Category then rank kickers.</summary>
        public static int Eval5(int c0, int c1, int c2, int c3, int c4)
        {
            // count holds how many cards share each rank, and bits has one bit per rank present.
            // flush stays true only while every suit matches the first card's suit.
            var c = new Span5(c0, c1, c2, c3, c4);
            var count = new int[13];
            var bits = 0;
            var flush = true;
            var s0 = Suit(c[0]);
            for (var i = 0; i < 5; i++)
            {
                var r = Rank(c[i]);
                count[r]++;
                if (Suit(c[i]) != s0) flush = false;
                bits |= 1 << r;
            }
            // Ace-high run is 8..12; ace-low run (A 2 3 4 5) is bits 0,1,2,3,12.
            var straightHigh = -1;
            // A straight needs five distinct ranks, so any hand with a pair skips the search.
            if (PopCount(bits) == 5)
            {
                for (var hi = 12; hi >= 4; hi--)
                {
                    // At hi = 12 the mask covers bits 8 to 12, which is ten through ace; the loop
                    // stops at the highest matching run.
                    var mask = 0b11111 << (hi - 4);
                    if ((bits & mask) == mask) { straightHigh = hi; break; }
                }
                // A wheel records rank 3 as its top card, so it ranks below a six-high straight,
                // whose top card is rank 4.
                if (straightHigh < 0 && (bits & 0b1000000001111) == 0b1000000001111) straightHigh = 3; // five-high
            }

            // ranks sorted by multiplicity then value, descending: drives both the category and the kickers
            var ranked = new List<(int count, int rank)>();
            // Ranks are added high to low, and the comparer orders by count and then rank. Every
            // rank appears once, so the sorted order is fully determined.
            for (var r = 12; r >= 0; r--) if (count[r] > 0) ranked.Add((count[r], r));
            ranked.Sort((x, y) => x.count != y.count ? y.count.CompareTo(x.count) : y.rank.CompareTo(x.rank));

            // The checks run from strongest to weakest, so a straight flush is never scored as a
            // plain flush. The ranked.Count > 1 guards keep ranked[1] in range.
            int category;
            if (straightHigh >= 0 && flush) category = 8;
            else if (ranked[0].count == 4) category = 7;
            else if (ranked[0].count == 3 && ranked.Count > 1 && ranked[1].count == 2) category = 6;
            else if (flush) category = 5;
            else if (straightHigh >= 0) category = 4;
            else if (ranked[0].count == 3) category = 3;
            else if (ranked[0].count == 2 && ranked.Count > 1 && ranked[1].count == 2) category = 2;
            else if (ranked[0].count == 2) category = 1;
            else category = 0;

            // The result is a base-13 number with six digits: the category, then five rank digits.
            // The largest value, 8,12,12,12,12,12, is below 13^6, about 4.8 million, so it fits in
            // an int.
            var v = category;
            if (category == 8 || category == 4) // straights only ever have one kicker-free top card
            {
                // A nine-high straight stores rank 7 and then four zero digits, so two straights
                // compare only by their top card.
                v = v * 13 + straightHigh;
                for (var i = 0; i < 4; i++) v *= 13;
                return v;
            }
            var used = 0;
            // The pairs or sets come first, then the kickers high to low. Zeros pad the number to
            // five digits. Example: K K A 9 4 gives ranked (2,11),(1,12),(1,7),(1,2), so the
            // digits are 1,11,12,7,2,0.
            foreach (var (_, r) in ranked) { v = v * 13 + r; used++; }
            while (used < 5) { v = v * 13; used++; }
            return v;
        }

        /// <summary>
        /// Counts set bits by shifting right. The rank masks passed here are non-negative.
        /// </summary>
        private static int PopCount(int x) { var n = 0; while (x != 0) { n += x & 1; x >>= 1; } return n; }

        /// <summary>Value of the best five of the cards; -1 when there are fewer than five.</summary>
        public static int Best(IList<int> cards)
        {
            // Evaluates every 5-card combination, which is 21 for seven cards, and keeps the
            // highest value. The loop bounds keep the indices strictly increasing, so each
            // combination is tried once.
            var n = cards.Count;
            var best = -1;
            if (n < 5) return -1;
            for (var a = 0; a < n - 4; a++)
            for (var b = a + 1; b < n - 3; b++)
            for (var c = b + 1; c < n - 2; c++)
            for (var d = c + 1; d < n - 1; d++)
            for (var e = d + 1; e < n; e++)
            {
                var v = Eval5(cards[a], cards[b], cards[c], cards[d], cards[e]);
                if (v > best) best = v;
            }
            return best;
        }

        /// <summary>
        /// Dividing five times by 13 drops the five rank digits and leaves the category digit.
        /// </summary>
        public static int CategoryOf(int value)
        {
            var v = value;
            for (var i = 0; i < 5; i++) v /= 13;
            return v;
        }

        public static string Describe(int value)
        {
            if (value < 0) return "";
            var cat = CategoryOf(value);
            // After the loop, r[0] is the most significant rank digit: the straight top, the quad
            // or trip rank, or the highest pair.
            var k = value; // five base-13 digits, most significant first
            var r = new int[5];
            for (var i = 4; i >= 0; i--) { r[i] = k % 13; k /= 13; }
            switch (cat)
            {
                // A straight flush whose top rank is 12 (ace) is named a royal flush.
                case 8: return r[0] == 12 ? "a royal flush" : "a straight flush, " + RankWords[r[0]] + " high";
                case 7: return "four " + RankPlural[r[0]];
                // For a full house, r[0] is the three-card rank and r[1] the pair rank, because
                // the sort puts higher counts first.
                case 6: return "a full house, " + RankPlural[r[0]] + " over " + RankPlural[r[1]];
                case 5: return "a flush, " + RankWords[r[0]] + " high";
                case 4: return "a straight, " + RankWords[r[0]] + " high";
                case 3: return "three " + RankPlural[r[0]];
                case 2: return "two pair, " + RankPlural[r[0]] + " and " + RankPlural[r[1]];
                case 1: return "a pair of " + RankPlural[r[0]];
            }
            return RankWords[r[0]] + " high";
        }

        // --- blackjack values ---

        public static int BjValue(int c) => Rank(c) == 12 ? 11 : (Rank(c) < 8 ? Rank(c) + 2 : 10);

        /// <summary>
        /// Each ace first counts 11. While the total is over 21, one ace at a time drops to 1.
        /// Example: A, A, 9 gives 31, then 21 with one ace still at 11, so soft is true.
        /// </summary>
        public static int BjTotal(IList<int> hand, out bool soft)
        {
            var total = 0;
            var aces = 0;
            foreach (var card in hand)
            {
                var v = BjValue(card);
                total += v;
                if (v == 11) aces++;
            }
            while (total > 21 && aces > 0) { total -= 10; aces--; }
            soft = aces > 0;
            return total;
        }

        /// <summary>
        /// Only a two-card 21 counts.
        /// </summary>
        public static bool Blackjack(IList<int> hand) => hand.Count == 2 && BjTotal(hand, out _) == 21;
    }

    // ============================================================
    // tables, seats, state
    // ============================================================

    /// <summary>One seat at a table: a player or a table-run character, with cards, dice and bets.</summary>
    public class GSeat
    {
        /// <summary>
        /// A seat counts as empty when it has no Name, so clearing Name frees the seat.
        /// </summary>
        public bool Empty => string.IsNullOrEmpty(Name);
        /// <summary>
        /// A seat is in the hand only if it is seated, not sitting out, not folded, and holds at
        /// least one card or die.
        /// </summary>
        public bool InHand => !Empty && !SitOut && !Folded && (Cards.Count + Dice.Count) > 0;

        /// <summary>The deal is done: back to empty hands and no bets.</summary>
        public void ClearHand()
        {
            // Resets only the per-deal fields. Name, Npc, Peer, Stack, SitOut and appearance stay
            // as they are.
            Cards.Clear();
            Cards2.Clear();
            Dice.Clear();
            Bet = Bet2 = InPot = 0;
            Folded = AllIn = Acted = Done = Done2 = Split = Doubled = Doubled2 = OnSecond = false;
            Locks = 0;
            Rolls = 0;
            // -1 matches the field default and the value Best returns for fewer than five cards.
            Score = -1;
            Last = "";
        }
        public string Name = "";
        public bool Npc;
        public long Peer;
        public int Stack;
        public string Race = "Human";
        public string Cls = "";
        public bool Female;
        public int Style;

        public List<int> Cards = new List<int>();
        public List<int> Cards2 = new List<int>(); // the second hand, after a split
        public List<int> Dice = new List<int>();

        public int Bet;
        public int Bet2;
        public int InPot;
        public bool Folded;
        public bool AllIn;
        public bool Acted;
        public bool SitOut;
        public int Score = -1;
        public string Last = "";

        public bool Done;
        public bool Done2;
        public bool Split;
        public bool Doubled;
        public bool Doubled2;
        public bool OnSecond;
        public int Locks;
        public int Rolls;
    }

    /// <summary>The state a client is shown. The host owns the truth and sends versions.</summary>
    public class GTable
    {
        /// <summary>
        /// Unpack reads seat keys with a single digit, so Seats must stay at 10 or fewer.
        /// </summary>
        public const int Seats = 6;
        public static readonly string[] GameIds = { "holdem", "draw", "blackjack", "liars", "ship", "between", "hazard", "wyrm", "tafl" };

        public string Key = "";
        public string Title = "Gaming table";
        public string Game = "holdem";
        public int Ante;
        public int Small = 1;
        public int Big = 2;
        public int MinBet = 2;
        public int MaxBet;          // 0 = none
        public int BuyIn = 50;
        public int Npcs = 2;

        /// <summary>
        /// The constructor fills every slot, so seats are never null, only Empty.
        /// </summary>
        public readonly GSeat[] S = new GSeat[Seats];

        public string Phase = "idle";
        public int Dealer = -1;
        public int Turn = -1;        // whose go it is
        public int LastRaiser = -1;
        public int Bidder = -1;
        public int Hand;
        public int Pot;
        /// <summary>Between: a pot nobody could split - the winner carries it into the next deal.</summary>
        public int Carry;
        public int CurrentBet;
        public int MinRaise;
        public int Street;
        public List<int> Board = new List<int>();
        public List<int> Deck = new List<int>();

        public int BidQty;
        public int BidFace;

        /// <summary>
        /// Say trims Log to its 14 newest lines.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        public string Banner = "";
        public float NextAt;
        public float TurnStart;
        /// <summary>
        /// Say increments Serial, and Pack sends it as "sr".
        /// </summary>
        public int Serial;
        public int[] Styles;

        /// <summary>
        /// Pack does not send Rng, Watchers, Culture, Deck, NextAt, TurnStart or Styles, so an
        /// unpacked table holds defaults for them and clients never receive the deck.
        /// </summary>
        public System.Random Rng = new System.Random();
        public HashSet<long> Watchers = new HashSet<long>();
        public string Culture = "";

        public GTable()
        {
            for (var i = 0; i < Seats; i++) S[i] = new GSeat();
        }

        public IEnumerable<int> Occupied()
        {
            for (var s = 0; s < Seats; s++) if (!S[s].Empty) yield return s;
        }

        public IEnumerable<int> Playing()
        {
            for (var s = 0; s < Seats; s++)
                if (!S[s].Empty && !S[s].SitOut && (S[s].Cards.Count > 0 || S[s].Dice.Count > 0 || S[s].Bet > 0 || S[s].InPot > 0)) yield return s;
        }

        public int Humans => S.Count(x => !x.Empty && !x.Npc);
        public bool HouseGame => Game == "blackjack" || Game == "hazard";

        /// <summary>
        /// Adds the line, drops the oldest lines beyond 14, then bumps Serial.
        /// </summary>
        public void Say(string line)
        {
            Log.Add(line);
            while (Log.Count > 14) Log.RemoveAt(0);
            Serial++;
        }

        /// <summary>
        /// Checks seats after from in order, wrapping around, and tests from itself last; it
        /// returns -1 when no seat passes. The double modulo keeps the index in range when from is
        /// negative: from = -1 with i = 1 gives seat 0.
        /// </summary>
        public int Next(int from, Func<GSeat, bool> ok)
        {
            for (var i = 1; i <= Seats; i++)
            {
                var s = ((from + i) % Seats + Seats) % Seats;
                if (ok(S[s])) return s;
            }
            return -1;
        }

        // --- names, rules, stakes, and the wire. The table is sent whole. ---

        public static string GameName(string id) => id switch
        {
            "holdem" => "Texas Hold'em",
            "draw" => "Five-Card Draw",
            "blackjack" => "Blackjack",
            "liars" => "Liar's Dice",
            "ship" => "Ship, Captain & Crew",
            "between" => "In-Between",
            "hazard" => "Hazard",
            _ => GExtra.Name(id)
        };

        /// <summary>
        /// Unknown ids, including the extra games listed in GameIds, fall through to GExtra.Rules.
        /// </summary>
        public static string GameRules(string id) => id switch
        {
            "holdem" => "Two cards each, five shared. Blinds go in, then bet, call, raise or fold before the flop, after the flop (3 cards), the turn and the river. Best five of seven wins.",
            "draw" => "Ante, five cards each, a round of betting, then swap up to three cards (four with an ace) and bet again. Best hand wins.",
            "blackjack" => "Beat the dealer without going over 21. Hit, stand, double down on two cards, or split a pair. Dealer stands on 17. Blackjack pays 3 to 2.",
            "liars" => "Everyone antes and rolls five hidden dice; ones are wild. Raise the bid (more dice, or the same number of a higher face) or call Liar! The loser of a challenge loses a die. Last with dice takes the pot.",
            "ship" => "Everyone antes. Three rolls to lock a 6 (ship), then a 5 (captain), then a 4 (crew); the last two dice are your cargo. Highest cargo takes the pot.",
            "between" => "Everyone antes. You get two cards up: bet (up to the pot) that the third lands between them. Hit a post and you pay double. The pot carries until someone empties it.",
            "hazard" => "Against the house. Call a main of 5 to 9 and throw two dice: your main wins (a nick); 2 or 3 loses; 11 and 12 win or lose by your main; anything else becomes your chance - throw it again before the main to win.",
            _ => GExtra.Rules(id)
        };

        /// <summary>
        /// Builds the stakes line for the table. Ante is shown as at least 1. For house games with
        /// no MaxBet, the shown ceiling is MinBet * 50.
        /// </summary>
        public string Stakes()
        {
            return Game switch
            {
                "holdem" => $"Blinds {Small}/{Big}" + (Ante > 0 ? $", ante {Ante}" : "") + (MaxBet > 0 ? $", raises up to {MaxBet}" : ", no limit"),
                "draw" => $"Ante {Math.Max(1, Ante)}, bets from {MinBet}" + (MaxBet > 0 ? $" up to {MaxBet}" : ", no limit"),
                "blackjack" or "hazard" => $"Bets {MinBet} to " + (MaxBet > 0 ? MaxBet : MinBet * 50),
                "between" => $"Ante {Math.Max(1, Ante)}, bets up to the pot" + (MaxBet > 0 ? $" (at most {MaxBet})" : ""),
                _ => "Ante " + Math.Max(1, Ante)
            };
        }

        /// <summary>The bet ceiling that applies when there is no pot to bet into.</summary>
        public int MaxHouseBet => MaxBet > 0 ? MaxBet : Math.Max(MinBet, 1) * 50;

        // Fixed-key map on the wire: extending the game cannot change a field's position.
        public string Pack(long forPeer, bool everything)
        {
            var sb = new StringBuilder();
            void F(string m, object v) => sb.Append(m).Append('=').Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).Append('\u001E');
            F("k", Key);
            F("t", Title);
            F("g", Game);
            F("an", Ante);
            F("sm", Small);
            F("bg", Big);
            F("mn", MinBet);
            F("mx", MaxBet);
            F("bi", BuyIn);
            F("np", Npcs);
            F("ph", Phase);
            F("h", Hand);
            F("dl", Dealer);
            F("tu", Turn);
            F("po", Pot);
            F("ca", Carry);
            F("cb", CurrentBet);
            F("mr", MinRaise);
            F("st", Street);
            F("bq", BidQty);
            F("bf", BidFace);
            F("bd", Bidder);
            F("sr", Serial);

            // Cards are revealed to everyone at the show phase, or whenever the caller asks for
            // everything.
            var openDown = Phase == "show" || everything;
            var board = new List<int>(Board);
            // In blackjack the second board card is sent as -1, except in the dealer and show
            // phases or when everything is requested.
            if (Game == "blackjack" && board.Count >= 2 && Phase != "dealer" && Phase != "show" && !everything) board[1] = -1;
            F("bo", string.Join(",", board));
            // Clean removes the separator characters so free text cannot break the field layout.
            F("bn", Clean(Banner));
            F("lg", string.Join("\u001F", Log.Select(Clean)));

            for (var s = 0; s < Seats; s++)
            {
                var x = S[s];
                if (x.Empty) { F("s" + s, ""); continue; }
                // A seat counts as the viewer's own only for a non-NPC seat whose Peer equals
                // forPeer.
                var mine = !x.Npc && x.Peer == forPeer;
                // && binds tighter than ||, so this reads: mine, or (openDown and not folded), or
                // the game is blackjack or between.
                var showCards = mine || openDown && !x.Folded || Game == "blackjack" || Game == "between";
                var showDice = mine || everything || Phase == "show" || Phase == "reveal" || Game == "ship" || Game == "hazard";
                // Hidden cards are sent as -1 and hidden dice as 0, one entry each, so clients
                // still see how many there are.
                var cards = showCards ? string.Join(",", x.Cards) : string.Join(",", x.Cards.Select(_ => -1));
                var dice = showDice ? string.Join(",", x.Dice) : string.Join(",", x.Dice.Select(_ => 0));

                // The order of these 18 fields must match the f[0] to f[17] indices in Unpack.
                // Cards2 is always sent face up.
                var f = new[]
                {
                    Clean(x.Name), x.Npc ? "1" : "0", x.Peer.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    x.Stack.ToString(System.Globalization.CultureInfo.InvariantCulture), Clean(x.Race), Clean(x.Cls),
                    x.Female ? "1" : "0", cards, string.Join(",", x.Cards2), dice,
                    x.Bet.ToString(System.Globalization.CultureInfo.InvariantCulture), x.Bet2.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    x.InPot.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Flags(x), x.Locks.ToString(System.Globalization.CultureInfo.InvariantCulture), x.Rolls.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    x.Score.ToString(System.Globalization.CultureInfo.InvariantCulture), Clean(x.Last)
                };
                F("s" + s, string.Join("\u001D", f));
            }
            return sb.ToString();
        }

        /// <summary>
        /// One letter per flag; Unpack sets each flag by testing whether its letter is present.
        /// </summary>
        private static string Flags(GSeat s)
            => (s.Folded ? "f" : "") + (s.AllIn ? "a" : "") + (s.Acted ? "c" : "") + (s.SitOut ? "o" : "")
               + (s.Done ? "d" : "") + (s.Done2 ? "e" : "") + (s.Split ? "p" : "") + (s.Doubled ? "x" : "") + (s.Doubled2 ? "y" : "") + (s.OnSecond ? "s" : "");

        /// <summary>
        /// Turns null into "" and replaces '|' with '/'.
        /// </summary>
        public static string Clean(string s) => (s ?? "").Replace("\u001E", " ").Replace("\u001D", " ").Replace("\u001F", " ").Replace("|", "/");

        /// <summary>
        /// Starts from a new GTable, so missing keys keep the constructor defaults. Unknown keys
        /// are ignored, and pieces without '=' are skipped, such as the empty piece after the final
        /// separator.
        /// </summary>
        public static GTable Unpack(string data)
        {
            var t = new GTable();
            foreach (var part in (data ?? "").Split('\u001E'))
            {
                var eq = part.IndexOf('=');
                if (eq < 0) continue;
                var m = part.Substring(0, eq);
                var v = part.Substring(eq + 1);
                // Any value that fails to parse becomes 0.
                int I() => int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
                switch (m)
                {
                    case "k": t.Key = v; break;
                    case "t": t.Title = v; break;
                    case "g": t.Game = v; break;
                    case "an": t.Ante = I(); break;
                    case "sm": t.Small = I(); break;
                    case "bg": t.Big = I(); break;
                    case "mn": t.MinBet = I(); break;
                    case "mx": t.MaxBet = I(); break;
                    case "bi": t.BuyIn = I(); break;
                    case "np": t.Npcs = I(); break;
                    case "ph": t.Phase = v; break;
                    case "h": t.Hand = I(); break;
                    case "dl": t.Dealer = I(); break;
                    case "tu": t.Turn = I(); break;
                    case "po": t.Pot = I(); break;
                    case "ca": t.Carry = I(); break;
                    case "cb": t.CurrentBet = I(); break;
                    case "mr": t.MinRaise = I(); break;
                    case "st": t.Street = I(); break;
                    case "bq": t.BidQty = I(); break;
                    case "bf": t.BidFace = I(); break;
                    case "bd": t.Bidder = I(); break;
                    case "sr": t.Serial = I(); break;
                    case "bo": t.Board = Ints(v); break;
                    case "bn": t.Banner = v; break;
                    case "lg":
                        t.Log.Clear();
                        // RemoveEmptyEntries drops empty log lines, so an empty log stays empty.
                        t.Log.AddRange(v.Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    default:
                        if (m.Length == 2 && m[0] == 's' && char.IsDigit(m[1]))
                        {
                            // Seat keys s0 to s9 give the index from the digit; an index of Seats
                            // or more is ignored.
                            var si = m[1] - '0';
                            if (si >= Seats) break;
                            var x = new GSeat();
                            // The seat is always replaced, so an empty value leaves an Empty seat.
                            t.S[si] = x;
                            if (v.Length == 0) break;
                            var f = v.Split(new[] { '\u001D' });
                            // A value with fewer than 18 fields leaves the new seat blank, which
                            // makes it Empty.
                            if (f.Length >= 18)
                            {
                                x.Name = f[0];
                                x.Npc = f[1] == "1";
                                // If the peer id fails to parse, TryParse sets Peer to 0.
                                long.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out x.Peer);
                                x.Stack = Int(f[3]);
                                x.Race = f[4];
                                x.Cls = f[5];
                                x.Female = f[6] == "1";
                                x.Cards = Ints(f[7]);
                                x.Cards2 = Ints(f[8]);
                                x.Dice = Ints(f[9]);
                                x.Bet = Int(f[10]);
                                x.Bet2 = Int(f[11]);
                                x.InPot = Int(f[12]);
                                var fl = f[13];
                                x.Folded = fl.Contains('f');
                                x.AllIn = fl.Contains('a');
                                x.Acted = fl.Contains('c');
                                x.SitOut = fl.Contains('o');
                                x.Done = fl.Contains('d');
                                x.Done2 = fl.Contains('e');
                                x.Split = fl.Contains('p');
                                x.Doubled = fl.Contains('x');
                                x.Doubled2 = fl.Contains('y');
                                x.OnSecond = fl.Contains('s');
                                x.Locks = Int(f[14]);
                                x.Rolls = Int(f[15]);
                                x.Score = Int(f[16]);
                                x.Last = f[17];
                            }
                        }
                        break;
                }
            }
            return t;
        }

        /// <summary>
        /// Returns 0 for null, empty or non-numeric text.
        /// </summary>
        public static int Int(string v) => int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

        /// <summary>
        /// Null or empty text gives an empty list, and any entry that does not parse becomes 0.
        /// </summary>
        public static List<int> Ints(string v)
            => (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Int).ToList();
    }
}
