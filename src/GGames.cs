/*
 * Runs five table games as static classes that all work on one shared GTable: five-card draw,
 * blackjack against the dealer's hand, liar's dice, ship captain and crew, and between the sheets.
 * Each Start antes or takes bets, deals or rolls, and hands the first turn to a seat through
 * GRules.SetTurn or GPoker.NewRound. Seats then call an Action or Discard method, which returns a
 * message string when the move is refused and null once it is applied. Each accepted move passes
 * the turn on through t.Next, and the hand ends through GRules.EndHand, GPoker.Showdown or a pot
 * carried into t.Carry. Blackjack's dealer and the liar's-dice reveal run on a timer: they set
 * t.Phase and t.NextAt, and DealerStep or Resume picks the hand up again from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>Five-card draw. Ante, five cards, draw once.</summary>
    public static class GDraw
    {
        public static void Start(GTable t)
        {
            t.Deck = GCard.NewDeck(t.Rng, 1);
            // Seats sitting out are left out here, so they neither ante nor get cards; the list is
            // built once and keeps the same seat order for every pass of the deal.
            var players = t.Occupied().Where(i => !t.S[i].SitOut).ToList();
            foreach (var i in players)
            {
                GRules.Ante(t, i);
            }
            // Deals one card to each player per pass, five passes in all, instead of five cards to
            // one player at a time.
            for (int k = 0; k < 5; k++)
            {
                foreach (var i in players)
                    t.S[i].Cards.Add(GCard.Draw(t.Deck));
            }
            t.Say("Everyone antes " + Math.Max(1, t.Ante) + ". Five cards each.");
            t.Street = 0; // bet before the draw
            // The first betting round goes to the seat t.Next finds from the dealer that is still
            // in the hand and not all-in.
            GPoker.NewRound(t, t.Next(t.Dealer, x => x.InHand && !x.AllIn));
        }

        public static void NextStep(GTable t)
        {
            // Street 0 is the betting before the draw, 1 is the draw, 2 is the betting after it,
            // and any later call goes to the showdown.
            t.Street++;
            switch (t.Street)
            {
                case 1:
                    t.Phase = "draw";
                    // Done is cleared here so Discard can use it to mark who has already drawn.
                    foreach (var i in t.Occupied())
                        t.S[i].Done = false;
                    GRules.SetTurn(t, t.Next(t.Dealer, x => x.InHand));
                    t.Say("The draw.");
                    break;
                case 2:
                    // If at most one player can still act, a second betting round has nothing to
                    // settle, so the hand goes straight to the showdown.
                    if (GPoker.CanAct(t) <= 1)
                    {
                        GPoker.Showdown(t);
                        break;
                    }
                    GPoker.NewRound(t, t.Next(t.Dealer, x => x.InHand && !x.AllIn));
                    break;
                default:
                    GPoker.Showdown(t);
                    break;
            }
        }

        public static string Discard(GTable t, int seat, List<int> idx)
        {
            var s = t.S[seat];
            // Out-of-range and repeated indexes are dropped first, so with five cards [4, 4, 7]
            // becomes [4] and counts as one card changed.
            idx = idx.Where(i => i >= 0 && i < s.Cards.Count).Distinct().ToList();
            // keeping an ace allows a fourth card to be changed
            bool ace = s.Cards.Any(c => GCard.Rank(c) == 12) &&
                       !idx.Any(i => GCard.Rank(s.Cards[i]) == 12);
            // The ace allowance holds only while an ace stays in the hand: discarding four
            // non-aces next to a kept ace passes, but discarding an ace plus three others gives
            // ace false, a limit of 3, and the request is refused.
            int limit = ace ? 4 : 3;
            if (idx.Count > limit)
                return "You can change at most " + limit + " cards" + (ace ? "" : " (four if you keep an ace)") + ".";
            // Removal goes from the highest index down, so each removal leaves the lower indexes
            // still waiting to be removed in place.
            foreach (var i in idx.OrderByDescending(i => i))
                s.Cards.RemoveAt(i);
            for (int k = 0; k < idx.Count; k++)
                s.Cards.Add(t.Deck.Count > 0 ? GCard.Draw(t.Deck) : 0);
            s.Done = true;
            s.Last = idx.Count == 0 ? "stands pat" : "draws " + idx.Count;
            t.Say(s.Name + (idx.Count == 0 ? " stands pat." : " draws " + idx.Count + "."));
            // The search skips seats that have drawn; when it finds none, everyone still in the
            // hand has drawn and the game moves to the second betting round.
            int next = t.Next(seat, x => x.InHand && !x.Done);
            if (next < 0)
            {
                // The Done flags from the draw are cleared before the next street starts.
                foreach (var i in t.Occupied())
                    t.S[i].Done = false;
                NextStep(t);
            }
            else
            {
                GRules.SetTurn(t, next);
            }
            return null;
        }
    }

    /// <summary>Blackjack against the dealer's hand. No players versus players.</summary>
    public static class GBj
    {
        public static void Start(GTable t)
        {
            // a fresh shoe once the old one runs low
            if (t.Deck.Count < 6 * 13)
            {
                // The reshuffle point is 6 * 13 = 78 cards, and the new shoe is built from six
                // decks.
                t.Deck = GCard.NewDeck(t.Rng, 6);
                t.Say("The dealer shuffles a fresh shoe.");
            }
            t.Phase = "bet";
            t.Turn = -1;
            // Nobody has the turn while bets come in; t.NextAt sets how long the bet phase lasts
            // before DealerStep acts on it.
            t.NextAt = GRules.Now + 20;
            foreach (var i in t.Occupied())
                t.S[i].Done = false;
            t.Say("Place your bets (" + t.MinBet + " to " + t.MaxHouseBet + ").");
            foreach (var i in t.Occupied())
            {
                // NPC bets go through Action like any player's, so the last one of them can
                // complete the round of bets and start Deal from inside this loop.
                if (t.S[i].Npc && !t.S[i].SitOut)
                    Action(t, i, "bet", GAi.BlackjackBet(t, i));
            }
        }

        public static string Action(GTable t, int seat, string verb, int amount)
        {
            var s = t.S[seat];
            if (t.Phase == "bet")
            {
                if (verb != "bet") return "Place a bet first.";
                if (s.SitOut) return "You're sitting out.";
                // Each seat places one bet per hand, and the amount leaves the stack at once; Pay
                // later hands back the stake together with any winnings.
                if (s.Bet > 0) return "Your bet is in.";
                if (amount < t.MinBet || amount > t.MaxHouseBet)
                    return "Bets here are " + t.MinBet + " to " + t.MaxHouseBet + ".";
                if (amount > s.Stack) return "You don't have that much in front of you.";
                s.Stack -= amount;
                s.Bet = amount;
                s.Last = "bets " + amount;
                t.Say(s.Name + " bets " + amount + ".");
                // everyone at the table with chips has bet - deal
                var sitting = t.Occupied().Where(i => !t.S[i].SitOut && t.S[i].Stack + t.S[i].Bet >= t.MinBet).ToList();
                if (sitting.All(i => t.S[i].Bet > 0)) Deal(t);
                return null;
            }
            if (t.Phase != "act" || t.Turn != seat) return "It isn't your turn.";
            // After a split, OnSecond points every move below at the second hand.
            var hand = s.OnSecond ? s.Cards2 : s.Cards;
            switch (verb)
            {
                case "hit":
                    hand.Add(GCard.Draw(t.Deck));
                    bool soft;
                    int total = GCard.BjTotal(hand, out soft);
                    s.Last = "hit (" + total + ")";
                    t.Say(s.Name + " hits: " + GCard.Name(hand[hand.Count - 1]) + " (" + total + ").");
                    // A bust or a total of exactly 21 ends the hand without waiting for a stand.
                    if (total > 21)
                    {
                        t.Say(s.Name + " busts.");
                        FinishHand(t, seat);
                    }
                    else if (total == 21)
                    {
                        FinishHand(t, seat);
                    }
                    break;
                case "stand":
                    s.Last = "stands on " + GCard.BjTotal(hand, out soft);
                    t.Say(s.Name + " stands on " + GCard.BjTotal(hand, out soft) + ".");
                    FinishHand(t, seat);
                    break;
                case "double":
                {
                    // Doubling matches the bet of the hand being played, draws exactly one card
                    // and ends that hand, whether or not the card busts it.
                    if (hand.Count != 2) return "You can only double on your first two cards.";
                    int bet = s.OnSecond ? s.Bet2 : s.Bet;
                    if (s.Stack < bet) return "Not enough in front of you to double.";
                    s.Stack -= bet;
                    if (s.OnSecond) { s.Bet2 += bet; s.Doubled2 = true; }
                    else { s.Bet += bet; s.Doubled = true; }
                    hand.Add(GCard.Draw(t.Deck));
                    int t2 = GCard.BjTotal(hand, out soft);
                    s.Last = "doubles (" + t2 + ")";
                    t.Say(s.Name + " doubles down: " + GCard.Name(hand[2]) + " (" + t2 + ")" + (t2 > 21 ? " - bust." : "."));
                    FinishHand(t, seat);
                    break;
                }
                case "split":
                    // The pair test compares GCard.BjValue, not rank, and s.Split allows only one
                    // split per seat.
                    if (s.Split || s.Cards.Count != 2 || GCard.BjValue(s.Cards[0]) != GCard.BjValue(s.Cards[1]))
                        return "You can split a pair once.";
                    // A split costs a second stake equal to the first, which becomes Bet2.
                    if (s.Stack < s.Bet) return "Not enough in front of you to split.";
                    s.Stack -= s.Bet;
                    s.Bet2 = s.Bet;
                    s.Split = true;
                    // The second card moves to Cards2, and each hand then gets one fresh card.
                    s.Cards2.Add(s.Cards[1]);
                    s.Cards.RemoveAt(1);
                    s.Cards.Add(GCard.Draw(t.Deck));
                    s.Cards2.Add(GCard.Draw(t.Deck));
                    s.Last = "splits";
                    t.Say(s.Name + " splits.");
                    // split aces draw one card and stand
                    if (GCard.Rank(s.Cards[0]) == 12)
                    {
                        s.Done = true; s.Done2 = true;
                        t.Say("Split aces get one card each.");
                        NextPlayer(t, seat);
                    }
                    break;
                default:
                    return "Hit, stand, double or split.";
            }
            return null;
        }

        private static void FinishHand(GTable t, int seat)
        {
            var s = t.S[seat];
            // Ending the first hand of a split switches to the second hand; if that hand already
            // totals 21 or more it is closed at once and play moves on.
            if (s.Split && !s.OnSecond)
            {
                // the second hand plays next, but this stays the seat's turn
                s.Done = true;
                s.OnSecond = true;
                t.Serial++;
                bool soft;
                if (GCard.BjTotal(s.Cards2, out soft) >= 21) { s.Done2 = true; NextPlayer(t, seat); }
                return;
            }
            if (s.OnSecond) s.Done2 = true;
            else s.Done = true;
            NextPlayer(t, seat);
        }

        private static void Deal(GTable t)
        {
            // Only seats with a bet get cards; sitting out or being too short to bet leaves a seat
            // out of the hand.
            var players = t.Occupied().Where(i => t.S[i].Bet > 0).ToList();
            if (players.Count == 0) { GRules.EndHand(t, "No bets - no hand."); return; }
            t.Board.Clear();
            // Cards go one to each player, one to the dealer, then a second round; t.Board is the
            // dealer's hand, with Board[0] face up and Board[1] the hole card.
            foreach (var i in players) t.S[i].Cards.Add(GCard.Draw(t.Deck));
            t.Board.Add(GCard.Draw(t.Deck));
            foreach (var i in players) t.S[i].Cards.Add(GCard.Draw(t.Deck));
            t.Board.Add(GCard.Draw(t.Deck));
            t.Say("The dealer shows " + GCard.Name(t.Board[0]) + ".");
            // A dealer blackjack settles the hand before anyone acts, so players never get a
            // chance to double or split against it.
            if (GCard.Blackjack(t.Board))
            {
                t.Say("The dealer has blackjack.");
                t.Phase = "dealer";
                Settle(t);
                return;
            }
            foreach (var i in players)
            {
                // A player blackjack is marked done so it is skipped in play order; Pay settles it
                // at 3:2.
                if (GCard.Blackjack(t.S[i].Cards))
                {
                    t.S[i].Done = true;
                    t.S[i].Last = "blackjack!";
                    t.Say(t.S[i].Name + " has blackjack!");
                }
            }
            t.Phase = "act";
            // OrderOf gives the dealer's own seat order 0, and the search starts one seat before
            // it.
            int start = t.Next(t.Dealer - 1, x => x.Bet > 0 && !x.Done);
            // If every bettor already has blackjack, nobody acts and the dealer phase begins after
            // a short delay.
            if (start < 0) { t.Phase = "dealer"; t.Turn = -1; t.NextAt = GRules.Now + 1f; }
            else GRules.SetTurn(t, start);
        }

        // play order after a deal: left of the dealer, then around
        private static void NextPlayer(GTable t, int seat)
        {
            // find the next player in table order that still owes a play
            int next = t.Next(seat, x => x.Bet > 0 && !x.Done);
            // wrap: if the next found is before us in the order, the table is done
            if (next >= 0 && OrderOf(t, next) <= OrderOf(t, seat)) next = -1;
            // With no one left to act, the hole card is announced and DealerStep takes over once
            // t.NextAt passes.
            if (next < 0)
            {
                t.Phase = "dealer";
                t.Turn = -1;
                t.NextAt = GRules.Now + 1.2f;
                bool soft;
                t.Say("The dealer turns over " + GCard.Name(t.Board[1]) + " (" + GCard.BjTotal(t.Board, out soft) + ").");
            }
            else
            {
                GRules.SetTurn(t, next);
            }
        }

        private static int OrderOf(GTable t, int i)
        {
            // The extra + 6 and % 6 are needed because C#'s % keeps the sign: with dealer 4 and
            // seat 1, (1 - 4) % 6 is -3, and (-3 + 6) % 6 gives order 3.
            return ((i - t.Dealer) % 6 + 6) % 6;
        }

        /// <summary>Dealer draws to 17 and stands on soft 17.</summary>
        public static void DealerStep(GTable t)
        {
            // When the bet timer runs out, whoever has bet is dealt in; with no bets the hand
            // ends.
            if (t.Phase == "bet")
            {
                if (t.Occupied().Any(i => t.S[i].Bet > 0)) Deal(t);
                else GRules.EndHand(t, "No bets - no hand.");
                return;
            }
            if (t.Phase != "dealer") return;
            // The dealer only needs to draw while some hand can still lose to him: a main hand
            // that is neither bust nor a blackjack, or a split second hand that is not bust.
            bool anyLive = t.Occupied().Any(i => t.S[i].Bet > 0 &&
                (GCard.BjTotal(t.S[i].Cards, out _) <= 21 && !GCard.Blackjack(t.S[i].Cards) ||
                 (t.S[i].Split && !(GCard.BjTotal(t.S[i].Cards2, out _) > 21))));
            int total = GCard.BjTotal(t.Board, out _);
            // Every total below 17 draws and every 17 or more stands; the soft flag is not used.
            // Each call draws a single card and waits before the next.
            if (anyLive && total < 17)
            {
                t.Board.Add(GCard.Draw(t.Deck));
                t.Say("The dealer draws " + GCard.Name(t.Board[t.Board.Count - 1]) + " (" + GCard.BjTotal(t.Board, out _) + ").");
                t.NextAt = GRules.Now + 1.1f;
                return;
            }
            Settle(t);
        }

        private static void Settle(GTable t)
        {
            int dealer = GCard.BjTotal(t.Board, out _);
            bool dealerBj = GCard.Blackjack(t.Board);
            var lines = new List<string>();
            foreach (var i in t.Occupied())
            {
                var s = t.S[i];
                if (s.Bet <= 0) continue;
                int net = 0;
                // Blackjack counts only on an unsplit hand, so 21 on two cards after a split pays
                // as an ordinary win.
                net += Pay(t, s, s.Cards, s.Bet, dealer, dealerBj, !s.Split);
                if (s.Split) net += Pay(t, s, s.Cards2, s.Bet2, dealer, dealerBj, false);
                s.Last = net > 0 ? "wins " + net : net < 0 ? "loses " + (-net) : "push";
                lines.Add(s.Name + (net > 0 ? " +" + net : net < 0 ? " -" + (-net) : " push"));
                // Both bets are cleared so the next hand starts with nothing staked.
                s.Bet = s.Bet2 = 0;
            }
            GRules.EndHand(t, "Dealer " + (dealerBj ? "blackjack" : dealer > 21 ? "busts (" + dealer + ")" : "has " + dealer) +
                ". " + string.Join(", ", lines) + ".");
        }

        /// <summary>Pays one hand; returns the net (negative is a loss).</summary>
        private static int Pay(GTable t, GSeat s, List<int> hand, int bet, int dealer, bool dealerBj, bool canBj)
        {
            bool soft;
            int total = GCard.BjTotal(hand, out soft);
            bool bj = canBj && GCard.Blackjack(hand);
            if (bj && !dealerBj)
            {
                // Integer maths rounds down: a bet of 10 wins 15 and returns 25 to the stack, and
                // a bet of 5 wins 7.
                int win = bet * 3 / 2;
                s.Stack += bet + win;
                return win;
            }
            if (bj && dealerBj) { s.Stack += bet; return 0; }
            // A dealer blackjack beats every hand that is not itself a blackjack, and a bust loses
            // even when the dealer also busts, because these checks come first.
            if (dealerBj) return -bet;
            if (total > 21) return -bet;
            // A winning hand gets back its stake plus an equal amount, so the stack rises by twice
            // the bet and net is +bet.
            if (dealer > 21 || total > dealer) { s.Stack += bet * 2; return bet; }
            if (total == dealer) { s.Stack += bet; return 0; }
            return -bet;
        }
    }

    /// <summary>Liar's dice: roll, bid, call. Everyone starts with five dice.</summary>
    public static class GLiars
    {
        public static void Start(GTable t)
        {
            foreach (var i in t.Occupied().Where(i => !t.S[i].SitOut).ToList())
            {
                GRules.Ante(t, i);
                // Rolls counts the dice a seat still holds in this game.
                t.S[i].Rolls = 5; // dice left for this hand
            }
            t.Say("Everyone antes " + Math.Max(1, t.Ante) + " and takes five dice.");
            NewRound(t, t.Next(t.Dealer - 1, x => x.Rolls > 0 && x.InPot > 0));
        }

        /// <summary>
        /// Seats still in the game: those holding at least one die and with chips in the pot.
        /// </summary>
        private static IEnumerable<int> In(GTable t) =>
            t.Occupied().Where(i => t.S[i].Rolls > 0 && t.S[i].InPot > 0);

        public static int TotalDice(GTable t) => In(t).Sum(i => t.S[i].Rolls);

        private static void NewRound(GTable t, int starter)
        {
            foreach (var i in t.Occupied())
            {
                var s = t.S[i];
                s.Dice.Clear();
                // Every occupied seat re-rolls its own dice count, so a seat with no dice ends up
                // with an empty Dice list; each die is 1 to 6.
                for (int k = 0; k < s.Rolls; k++) s.Dice.Add(t.Rng.Next(1, 7));
            }
            t.BidQty = 0;
            t.BidFace = 0;
            t.Bidder = -1;
            t.Phase = "act";
            // If the chosen starter has run out of dice, the turn passes to the next seat still
            // holding dice.
            if (starter < 0 || t.S[starter].Rolls == 0)
                starter = t.Next(starter, x => x.Rolls > 0 && x.InPot > 0);
            GRules.SetTurn(t, starter);
        }

        /// <summary>Bid a quantity of a face, or call the last bid.</summary>
        public static string Action(GTable t, int seat, string verb, int qty, int face)
        {
            var s = t.S[seat];
            if (verb == "bid")
            {
                if (face < 2 || face > 6) return "Bid on twos to sixes (ones are wild).";
                if (qty < 1 || qty > TotalDice(t)) return "There are only " + TotalDice(t) + " dice on the table.";
                // A new bid must raise the old one: after 3 fours, 3 fives or 4 twos are accepted
                // but 3 threes is refused.
                if (t.BidQty > 0 && qty <= t.BidQty)
                {
                    if (!(qty == t.BidQty && face > t.BidFace))
                        return "Raise the bid: more dice, or the same number of a higher face.";
                }
                t.BidQty = qty;
                t.BidFace = face;
                t.Bidder = seat;
                s.Last = qty + " x " + face + "s";
                t.Say(s.Name + " bids " + qty + " " + FaceName(face, qty) + ".");
                GRules.SetTurn(t, t.Next(seat, x => x.Rolls > 0 && x.InPot > 0));
                return null;
            }
            if (verb == "liar")
            {
                if (t.BidQty == 0) return "There's no bid to call yet.";
                // Ones count toward any face, and only seats still in the game are counted.
                int count = In(t).Sum(i => t.S[i].Dice.Count(d => d == t.BidFace || d == 1));
                var bidder = t.S[t.Bidder];
                t.Say(s.Name + " calls Liar! on " + bidder.Name + ". There are " + count + " " +
                      FaceName(t.BidFace, count) + " (ones wild).");
                // show everyone's dice
                foreach (var i in In(t))
                    t.Say("  " + t.S[i].Name + ": " + string.Join(" ", t.S[i].Dice));
                // The bid stands when the count reaches it, so the caller loses the die; a bid of
                // 4 fives with exactly 4 counted goes against the caller.
                int loser = count >= t.BidQty ? seat : t.Bidder;
                var l = t.S[loser];
                l.Rolls--;
                l.Last = "loses a die";
                t.Say(l.Name + " loses a die" + (l.Rolls == 0 ? " and is out." : " (" + l.Rolls + " left)."));
                s.Last = loser == seat ? "wrong call" : "caught them";
                // the last player standing scoops the pot
                var alive = In(t).ToList();
                // The die just lost may leave only one seat with dice, and that seat takes the
                // whole pot.
                if (alive.Count <= 1)
                {
                    var w = t.S[alive[0]];
                    w.Stack += t.Pot;
                    w.Last = "wins";
                    string line = w.Name + " is the last with dice and takes " + GRules.Coins(t.Pot) + ".";
                    t.Pot = 0;
                    GRules.EndHand(t, line);
                    return null;
                }
                // Play pauses in "reveal" so the dice can be seen; the starter for the next round
                // is kept in PendingStarter until Resume uses it after the delay.
                t.Phase = "reveal";
                t.Turn = -1;
                t.Serial++;
                // The loser opens the next round if they still have dice, otherwise the next seat
                // that does.
                int starter = l.Rolls > 0 ? loser : t.Next(loser, x => x.Rolls > 0 && x.InPot > 0);
                t.NextAt = GRules.Now + 3.5f;
                PendingStarter[t.Key] = starter;
                return null;
            }
            return "Bid or call Liar!";
        }

        /// <summary>
        /// Shared across all tables and keyed by t.Key, so each table's pending starter is kept
        /// apart.
        /// </summary>
        public static readonly Dictionary<string, int> PendingStarter = new Dictionary<string, int>();

        public static void Resume(GTable t)
        {
            // Does nothing until the reveal delay has passed, so it can be polled repeatedly.
            if (t.Phase != "reveal" || GRules.Now < t.NextAt) return;
            int starter;
            PendingStarter.TryGetValue(t.Key, out starter);
            NewRound(t, starter);
        }

        public static string FaceName(int face, int qty)
        {
            string[] names = { "", "ones", "twos", "threes", "fours", "fives", "sixes" };
            string[] one = { "", "one", "two", "three", "four", "five", "six" };
            // Arrays are indexed by face, with slot 0 unused; a quantity of one gives the singular
            // word.
            return qty == 1 ? one[face] : names[face];
        }
    }

    /// <summary>Ship, captain and crew: roll five dice, keep a six, a five and a four; the other two are the cargo.</summary>
    public static class GShip
    {
        public static void Start(GTable t)
        {
            var players = t.Occupied().Where(i => !t.S[i].SitOut).ToList();
            foreach (var i in players)
            {
                GRules.Ante(t, i);
                // Here Rolls counts rolls taken this hand, Locks counts the six, five and four
                // kept so far, and Score -1 marks a seat that has not finished.
                t.S[i].Rolls = 0;
                t.S[i].Locks = 0;
                t.S[i].Dice.Clear();
                t.S[i].Score = -1;
            }
            // Any pot above this hand's antes is reported as carried over from a hand nobody won.
            t.Say("Everyone antes " + Math.Max(1, t.Ante) + "." +
                (t.Pot > players.Count * Math.Max(1, t.Ante) ? " The pot carries " +
                 (t.Pot - players.Count * Math.Max(1, t.Ante)) + " from before." : ""));
            t.Phase = "roll";
            GRules.SetTurn(t, t.Next(t.Dealer - 1, x => x.InPot > 0));
        }

        /// <summary>Cargo is the sum of the two dice beyond the six, five and four.</summary>
        public static int Cargo(GSeat s)
        {
            if (s.Locks < 3 || s.Dice.Count < 5) return 0;
            // Kept dice sit first in order six, five, four, so the cargo is always at indexes 3
            // and 4.
            return s.Dice[3] + s.Dice[4];
        }

        public static string Action(GTable t, int seat, string verb)
        {
            var s = t.S[seat];
            if (verb == "stop")
            {
                // Stopping is allowed only after at least one roll.
                if (s.Rolls == 0) return "Roll first.";
                Finish(t, seat);
                return null;
            }
            if (verb != "roll") return "Roll or stop.";
            if (s.Rolls >= 3) return "That was your last roll.";
            // The locked dice stay as they are and every other die is re-rolled, which means cargo
            // dice are re-rolled too once the crew is complete.
            var kept = s.Dice.Take(s.Locks).ToList();
            var fresh = new List<int>();
            for (int i = kept.Count; i < 5; i++) fresh.Add(t.Rng.Next(1, 7));
            s.Rolls++;
            // drop in a six, a five then a four for whatever's missing
            int want = 6 - s.Locks;
            // The dice lock only in order, six first, then five, then four: fresh [5, 6, 2, 4, 1]
            // locks all three, leaves [2, 1], and gives cargo 3, while a five with no six stays
            // loose.
            while (s.Locks < 3 && fresh.Contains(want))
            {
                fresh.Remove(want);
                kept.Add(want);
                s.Locks++;
                want = 6 - s.Locks;
            }
            s.Dice = kept.Concat(fresh).ToList();
            string tag = s.Locks == 3 ? "cargo " + Cargo(s) : s.Locks == 2 ? "ship and captain" : s.Locks == 1 ? "a ship" : "nothing";
            s.Last = "roll " + s.Rolls + ": " + tag;
            t.Say(s.Name + " rolls " + string.Join(" ", fresh) + " - " + tag + ".");
            // The third roll ends the turn on its own.
            if (s.Rolls >= 3) Finish(t, seat);
            return null;
        }

        private static void Finish(GTable t, int seat)
        {
            var s = t.S[seat];
            // Score is 0 without a full crew, so a missing crew never beats a real cargo.
            s.Score = Cargo(s);
            s.Done = true;
            s.Last = s.Locks == 3 ? "cargo " + s.Score : "no crew";
            int next = t.Next(seat, x => x.InPot > 0 && !x.Done);
            if (next >= 0) { GRules.SetTurn(t, next); return; }
            var seated = t.Occupied().Where(i => t.S[i].InPot > 0).ToList();
            int best = seated.Max(i => t.S[i].Score);
            // With no crew anywhere, the whole pot moves to t.Carry.
            if (best <= 0)
            {
                // nobody made a crew - the pot rides on
                t.Carry = t.Pot;
                t.Pot = 0;
                GRules.EndHand(t, "Nobody gets a full crew. The pot of " + GRules.Coins(t.Carry) + " rides to the next hand.");
                return;
            }
            var winners = seated.Where(i => t.S[i].Score == best).ToList();
            // Tied winners share equally and any remainder goes to t.Carry: a pot of 25 between
            // two winners pays 12 each and carries 1.
            int each = t.Pot / winners.Count;
            int spare = t.Pot - each * winners.Count;
            foreach (var i in winners)
            {
                t.S[i].Stack += each;
                t.S[i].Last = "wins " + each;
            }
            if (spare > 0) t.Carry = spare;
            string names = string.Join(" and ", winners.Select(w => t.S[w].Name));
            string line = names + (winners.Count > 1 ? " split " : " takes ") + GRules.Coins(t.Pot - spare) +
                          " with a cargo of " + best + ".";
            t.Pot = 0;
            GRules.EndHand(t, line);
        }
    }

    /// <summary>Between the Sheets: a card lands between two, or it doesn't.</summary>
    public static class GBetween
    {
        public static void Start(GTable t)
        {
            // A fresh single deck starts every hand.
            t.Deck = GCard.NewDeck(t.Rng, 1);
            foreach (var i in t.Occupied().Where(i => !t.S[i].SitOut).ToList())
            {
                GRules.Ante(t, i);
                t.S[i].Done = false;
            }
            t.Say("Everyone antes " + Math.Max(1, t.Ante) + ". The pot is " + t.Pot + ".");
            t.Phase = "act";
            Turn(t, t.Next(t.Dealer, x => x.InPot > 0));
        }

        private static void Turn(GTable t, int seat)
        {
            if (seat < 0) { Over(t); return; }
            // A turn needs two post cards and possibly a third to bet on, so the deck is renewed
            // below three cards.
            if (t.Deck.Count < 3) t.Deck = GCard.NewDeck(t.Rng, 1);
            t.Board.Clear();
            int a = GCard.Draw(t.Deck), b = GCard.Draw(t.Deck);
            // The posts are sorted so Board[0] holds the lower rank and Board[1] the higher one.
            if (GCard.Rank(a) > GCard.Rank(b)) { int x = a; a = b; b = x; }
            t.Board.Add(a);
            t.Board.Add(b);
            GRules.SetTurn(t, seat);
            t.Say(t.S[seat].Name + " gets " + GCard.Name(a) + " and " + GCard.Name(b) + ".");
        }

        public static int Gap(GTable t)
        {
            if (t.Board.Count < 2) return 0;
            // Gap is the count of ranks strictly between the posts: 4 and 9 give 4, while
            // neighbouring ranks give 0 and a pair gives -1.
            return GCard.Rank(t.Board[1]) - GCard.Rank(t.Board[0]) - 1;
        }

        public static int MaxBet(GTable t, GSeat s)
        {
            // The bet is capped at the pot, at half the stack so a post hit at double can still be
            // paid, and at t.MaxBet when that is positive; it never goes below 0.
            return Math.Max(0, Math.Min(Math.Min(t.Pot, s.Stack / 2),
                                        t.MaxBet > 0 ? t.MaxBet : int.MaxValue));
        }

        public static string Action(GTable t, int seat, string verb, int amount)
        {
            var s = t.S[seat];
            // A bet of zero or less counts as a pass.
            if (verb == "pass" || (verb == "bet" && amount <= 0))
            {
                s.Last = "passes";
                t.Say(s.Name + " passes.");
                Next(t, seat);
                return null;
            }
            if (verb != "bet") return "Bet or pass.";
            if (Gap(t) <= 0) return "Nothing fits between those - you have to pass.";
            int most = MaxBet(t, s);
            if (amount > most) return "You can bet at most " + most + " (the pot, and you must be able to cover a post).";
            int card = GCard.Draw(t.Deck);
            t.Board.Add(card);
            int lo = GCard.Rank(t.Board[0]), hi = GCard.Rank(t.Board[1]), mid = GCard.Rank(card);
            // A card strictly between the posts is paid from the pot; a card equal to either post
            // costs double, capped at the seat's stack; anything else loses the bet into the pot.
            if (mid > lo && mid < hi)
            {
                s.Stack += amount;
                t.Pot -= amount;
                s.Last = "wins " + amount;
                t.Say(GCard.Name(card) + " - in between! " + s.Name + " wins " + amount + ".");
            }
            else if (mid == lo || mid == hi)
            {
                int hit = Math.Min(s.Stack, amount * 2);
                s.Stack -= hit;
                t.Pot += hit;
                s.Last = "hits the post";
                t.Say(GCard.Name(card) + " hits the post! " + s.Name + " pays " + hit + ".");
            }
            else
            {
                s.Stack -= amount;
                t.Pot += amount;
                s.Last = "loses " + amount;
                t.Say(GCard.Name(card) + " - outside. " + s.Name + " loses " + amount + ".");
            }
            t.Serial++;
            // If the pot runs dry the hand ends at once, and nobody gets a further turn.
            if (t.Pot <= 0)
            {
                t.Pot = 0;
                GRules.EndHand(t, s.Name + " empties the pot!");
                return null;
            }
            Next(t, seat);
            return null;
        }

        private static void Next(GTable t, int seat)
        {
            // Each seat gets one turn per hand; once every seat in the pot is done, the hand ends.
            t.S[seat].Done = true;
            int next = t.Next(seat, x => x.InPot > 0 && !x.Done);
            if (next < 0) Over(t);
            else Turn(t, next);
        }

        private static void Over(GTable t)
        {
            // Whatever is left in the pot is kept in t.Carry rather than paid out.
            t.Carry = t.Pot;
            t.Pot = 0;
            GRules.EndHand(t, "Round done. " + GRules.Coins(t.Carry) + " stay in the pot.");
        }
    }
}
