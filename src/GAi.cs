/*
 * Picks moves for computer-controlled seats in several table games. Each public method reads seat
 * and table state from GTable and returns either a command string such as "call", "raise 120",
 * "draw 0 3" or "bid 4 5", or a bet amount. Hold'em decisions rest on a simulated equity from
 * Equity, draw poker on the hand category from GCard, and the dice and card games on simple
 * expectations. All randomness is drawn from the table's Rng. A seat's Style indexes the three
 * four-entry tables, so it must lie in 0..3.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace;

// Heuristic strength per game (0..1) against the field size, plus a
// style-dependent decision.
public static class GAi
{
    /// <summary>
    /// Subtracted from Hold'em edge: style 0 demands 0.08 more equity, style 3 accepts 0.10 less.
    /// </summary>
    static readonly double[] Tight = { 0.08, 0.00, -0.06, -0.10 };
    /// <summary>
    /// Scales Hold'em raise thresholds and the chance of opening with a bet.
    /// </summary>
    static readonly double[] Aggro = { 0.6, 0.85, 1.0, 1.25 };
    /// <summary>
    /// Chance per decision that a style treats the spot as a bluff.
    /// </summary>
    static readonly double[] Bluff = { 0.03, 0.06, 0.10, 0.16 };

    static double R(GTable t) => t.Rng.NextDouble();

    /// <summary>
    /// Estimates the showdown win chance by simulation. Each of sims trials deals every live
    /// opponent two random unseen cards, completes the board to five and compares GCard.Best
    /// values. A tie for best splits the win, so a tie with one opponent adds 0.5, and 130 wins out
    /// of 260 returns 0.5. With no live opponents it returns 1 without simulating.
    /// </summary>
    public static double Equity(GTable t, int seat, int sims = 260)
    {
        var s = t.S[seat];
        int opp = t.Occupied().Count(i => i != seat && t.S[i].InHand);
        if (opp == 0) return 1;
        var known = new HashSet<int>(s.Cards.Concat(t.Board));
        // The unseen deck is card ids 0..51 minus the seat's hole cards and the board.
        int[] deck = Enumerable.Range(0, 52).Where(c => !known.Contains(c)).ToArray();
        double wins = 0; var rng = t.Rng; var d = new int[deck.Length];
        for (int it = 0; it < sims; it++)
        {
            // Each trial restarts from a fresh copy. Draw is a partial Fisher-Yates: it swaps a
            // random card from pos onward into pos and advances, so no card is dealt twice within
            // a trial.
            Array.Copy(deck, d, deck.Length);
            int pos = 0;
            int Draw() { int j = rng.Next(pos, d.Length); int c = d[j]; d[j] = d[pos]; d[pos] = c; return d[pos++]; }
            var board = new List<int>(t.Board);
            var theirs = new List<int[]>();
            for (int i = 0; i < opp; i++) theirs.Add(new[] { Draw(), Draw() });
            while (board.Count < 5) board.Add(Draw());
            int mine = GCard.Best(new List<int>(board) { s.Cards[0], s.Cards[1] }), best = -1, ties = 0;
            foreach (var o in theirs)
            {
                int v = GCard.Best(new List<int>(board) { o[0], o[1] });
                // ties counts the opponents sharing the best value: a new best resets it to 0 and
                // the equality check just after sets it to 1.
                if (v > best) { best = v; ties = 0; }
                if (v == best) ties++;
            }
            if (mine > best) wins++; else if (mine == best) wins += 1.0 / (ties + 1);
        }
        return wins / sims;
    }

    // betting policy: strength vs pot odds, skewed by style, occasional bluffs
    public static string Holdem(GTable t, int seat)
    {
        var s = t.S[seat];
        int toCall = Math.Max(0, t.CurrentBet - s.Bet);
        int opp = t.Occupied().Count(i => i != seat && t.S[i].InHand);
        // Uses fewer simulations before the flop.
        double eq = Equity(t, seat, t.Board.Count == 0 ? 180 : 260);
        double baseline = 1.0 / (opp + 1);            // everyone folds -> you win
        // value is the equity above the fair share 1/(opp+1), shifted by style. With two
        // opponents, eq 0.55 and style 0 this gives 0.55 - 0.333 - 0.08 = 0.137.
        double value = eq - baseline + Tight[s.Style] * -1;   // tighter styles demand more edge
        int pot = t.Pot;
        // Raise-to size is the larger of the legal minimum (CurrentBet + MinRaise) and the seat's
        // bet plus the call plus frac of the pot. With pot 100, bet 0, toCall 20 and frac 0.6 that
        // is 80, above a minimum of 40.
        int RaiseTo(double frac) => Math.Max(t.CurrentBet + t.MinRaise, s.Bet + (int)Math.Round(pot * frac) + toCall);
        // Calling 20 into 100 costs 20/120 ≈ 0.167 of the final pot; the value is 0 when nothing
        // is owed.
        double potOdds = toCall > 0 ? (double)toCall / (pot + toCall) : 0;
        bool bluffSpot = R(t) < Bluff[s.Style] && opp <= 2;

        // Aggressive branch: very high equity, value above 0.32 × Aggro four times in five, or a
        // bluff facing at most two big blinds.
        if (eq > 0.80 || (value > 0.32 * Aggro[s.Style] && R(t) < 0.8) || (bluffSpot && toCall <= t.Big * 2))
        {
            // A call that already takes the whole stack leaves no room to raise.
            if (s.Stack <= toCall) return "call";
            int target = RaiseTo(eq > 0.85 ? 0.9 : 0.6);
            // When the raise would commit 80% or more of the stack, it shoves only with equity
            // above 0.7 and otherwise just checks or calls.
            if (target - s.Bet >= s.Stack * 0.8)
            {
                if (eq > 0.7) return "allin";
                return toCall <= 0 ? "check" : "call";
            }
            // If this seat made the last raise, it declines to raise again seven times in ten.
            if (t.LastRaiser == seat && R(t) < 0.7) return toCall <= 0 ? "check" : "call";
            return "raise " + target;
        }
        if (toCall == 0)
        {
            // When unopened, it bets half the pot with some edge, at a chance of 45% × Aggro
            // (about 56% at style 3).
            if (value > 0.12 && R(t) < 0.45 * Aggro[s.Style]) return "raise " + RaiseTo(0.5);
            return "check";
        }
        // Calls when equity plus a style bonus clears pot odds by 0.03, so style 0 facing 0.167
        // needs 0.197. A call costing the whole stack or more needs eq above 0.55.
        if (eq + 0.04 * s.Style >= potOdds + 0.03)
            return toCall < s.Stack || eq > 0.55 ? "call" : "fold";
        return "fold";
    }

    /// <summary>
    /// Any card count other than five scores 0.
    /// </summary>
    static int Value5(List<int> c)
    { if (c.Count != 5) return 0; return GCard.Eval5(c[0], c[1], c[2], c[3], c[4]); }

    public static string DrawBet(GTable t, int seat)
    {
        var s = t.S[seat];
        int v = Value5(s.Cards); int cat = GCard.CategoryOf(v);
        int toCall = Math.Max(0, t.CurrentBet - s.Bet);
        // For a pair (category 1) it takes the base-13 digit at 13^4 of the value, 0..12, which
        // adds up to 0.36 to the pair's 0.35 base.
        int kickerBonus = cat == 1 ? (v / (13 * 13 * 13 * 13) % 13) : -1;  // rank of pair
        double strength = cat >= 3 ? 0.9 : cat == 2 ? 0.75 : cat == 1 ? 0.35 + kickerBonus * 0.03 : 0.15;
        // Draw potential counts only at Street 0. Style then shifts strength from -0.05 (style 0)
        // to +0.10 (style 3).
        if (t.Street == 0) strength += Drawish(s.Cards) * 0.25;            // four to a flush, etc
        strength += (s.Style - 1) * 0.05;
        bool bluffSpot = R(t) < Bluff[s.Style];
        int pot = t.Pot;
        // Raises go to at least the minimum raise and at least the larger of MinBet and half the
        // pot over the call. A target needing the whole stack becomes all-in, and the last raiser
        // only checks or calls.
        if (strength > 0.7 || (bluffSpot && toCall == 0))
        {
            int target = Math.Max(t.CurrentBet + t.MinRaise, s.Bet + toCall + Math.Max(t.MinBet, pot / 2));
            if (t.LastRaiser == seat) return toCall <= 0 ? "check" : "call";
            return target - s.Bet >= s.Stack ? "allin" : "raise " + target;
        }
        if (toCall == 0) return "check";
        // Requires a 0.1 margin over pot odds: facing 20 into 60 (odds 0.25), strength must reach
        // 0.35.
        double potOdds = (double)toCall / (pot + toCall);
        return strength >= potOdds + 0.1 ? "call" : "fold";
    }

    // 1 for four to a flush, 0.8 for four to a straight, else 0
    static double Drawish(List<int> c)
    {
        // Only exactly four of a suit scores 1; five or three of a suit fall through to the
        // straight test.
        int flush = c.GroupBy(GCard.Suit).Max(g => g.Count());
        var ranks = c.Select(GCard.Rank).Distinct().OrderBy(x => x).ToList();
        bool gap = false;
        // Among distinct ranks sorted ascending, a four-long window spanning exactly 3 is four
        // consecutive ranks, such as 5, 6, 7, 8. Ranks compare as plain numbers, so nothing wraps
        // around.
        for (int i = 0; i + 3 < ranks.Count; i++) if (ranks[i + 3] - ranks[i] == 3) gap = true;
        return flush == 4 ? 1 : (gap ? 0.8 : 0);
    }

    // keep pairs/trips/flush/straight draw, discard the rest; five-card already = draw (stand pat)
    public static string DrawDiscard(GTable t, int seat)
    {
        var c = t.S[seat].Cards;
        int cat = GCard.CategoryOf(Value5(c));
        // Category 4 and up stands pat with a bare "draw".
        if (cat >= 4) return "draw";
        var keep = new HashSet<int>();
        var pairs = c.Select((x, i) => (r: GCard.Rank(x), i)).GroupBy(p => p.r).ToList();
        // Keeps every card whose rank appears at least twice: one pair keeps 2, two pair 4, trips
        // 3.
        foreach (var g in pairs) if (g.Count() >= 2) foreach (var p in g) keep.Add(p.i);
        if (keep.Count == 0)
        {
            // drawing to a flush: keep the biggest suit; else draw to a straight
            var flushSuit = c.GroupBy(GCard.Suit).OrderByDescending(g => g.Count()).First();
            // Positions come from IndexOf, which relies on the card ids being distinct.
            if (flushSuit.Count() == 4) foreach (int x in flushSuit) keep.Add(c.IndexOf(x));
            else
            {
                var ranks = c.Select((x, i) => (r: GCard.Rank(x), i)).OrderBy(p => p.r).ToList();
                // Keeps the first window of four distinct consecutive ranks in rank order.
                for (int i = 0; i + 3 < ranks.Count && keep.Count == 0; i++)
                    if ((ranks[i + 3]).r - ranks[i].r == 3 && ranks.Skip(i).Take(4).Select(p => p.r).Distinct().Count() == 4)
                        foreach (var p in ranks.Skip(i).Take(4)) keep.Add(p.i);
                if (keep.Count == 0)
                {
                    var byRank = ranks.OrderByDescending(p => p.r).ToList();
                    // With nothing to draw to, it keeps the top card, plus the second when that
                    // ranks 9 or more, unless the top card is rank 12.
                    keep.Add(byRank[0].i); if (byRank[0].r != 12 && byRank[1].r >= 9) keep.Add(byRank[1].i);
                }
            }
        }
        var discards = Enumerable.Range(0, c.Count).Where(i => !keep.Contains(i)).ToList();
        // discard at most 3, or 4 when an ace is kept
        int dMin = keep.Any(i => GCard.Rank(c[i]) == 12) ? 4 : 3;
        // Trims surplus discards by discarding the lowest ranks first. Keeping one non-ace card
        // leaves four discards, cut to the three lowest.
        if (discards.Count > dMin) discards = discards.OrderBy(i => GCard.Rank(c[i])).Take(dMin).ToList();
        return "draw " + string.Join(" ", discards);
    }

    public static int BlackjackBet(GTable t, int seat)
    {
        var s = t.S[seat];
        // Bets 1–4 units of MinBet for styles 2 and up and 1–2 otherwise, clamped to the house
        // maximum and the stack but never under MinBet. MinBet 10 with a draw of 2 bets 30.
        int units = t.MinBet * (1 + (s.Style >= 2 ? t.Rng.Next(0, 4) : t.Rng.Next(0, 2)));
        return Math.Max(t.MinBet, Math.Min(units, Math.Min(t.MaxHouseBet, s.Stack)));
    }

    public static string Blackjack(GTable t, int seat)
    {
        var s = t.S[seat];
        // Once OnSecond is set, the second split hand and its bet are played.
        var hand = s.OnSecond ? s.Cards2 : s.Cards;
        int up = GCard.BjValue(t.Board[0]);
        int tot = GCard.BjTotal(hand, out bool soft);
        bool first = hand.Count == 2;
        int bet = s.OnSecond ? s.Bet2 : s.Bet;
        // Splits only on the first two cards of an unsplit hand, and only when the stack covers
        // another base bet; the pair value and the up value pick the cases.
        if (first && !s.Split && GCard.BjValue(hand[0]) == GCard.BjValue(hand[1]) && s.Stack >= s.Bet)
        {
            int v = GCard.BjValue(hand[0]);
            if (v == 11 || v == 8 || (v == 9 && up != 7 && up < 10) || (v == 7 && up <= 7)
                || (v == 6 && up <= 6) || v == 4 && up is 5 or 6 || v == 3 && up <= 7 || (v == 2 && up <= 7)) return "split";
        }
        // Doubling needs a two-card hand and a stack covering this hand's bet.
        bool canDouble = first && s.Stack >= bet;
        if (soft && tot <= 21)
        {
            if (tot >= 19) return "stand";
            if (tot == 18) return up <= 8 ? (canDouble && up >= 3 && up <= 6 ? "double" : "stand") : "hit";
            if (canDouble && ((tot == 17 && up is >= 3 and <= 6) || (tot is 15 or 16 && up is >= 4 and <= 6) || (tot is 13 or 14 && up is >= 5 and <= 6))) return "double";
            return "hit";
        }
        if (tot >= 17) return "stand";
        if (tot >= 13) return up <= 6 ? "stand" : "hit";
        if (tot == 12) return up is >= 4 and <= 6 ? "stand" : "hit";
        if (tot == 11) return canDouble ? "double" : "hit";
        if (tot == 10) return canDouble && up <= 9 ? "double" : "hit";
        if (tot == 9) return canDouble && up is >= 3 and <= 6 ? "double" : "hit";
        return "hit";
    }

    public static string Liars(GTable t, int seat)
    {
        var s = t.S[seat];
        // Ones are wild, so a die matches a face when it shows that face or 1. Each unknown die
        // matches with chance 2/6, hence unknown/3. With 10 dice in play and two 4s and a 1 among
        // one's own five, Expect(4) = 3 + 5/3 ≈ 4.67.
        int total = Liars_Total(t), unknown = total - s.Dice.Count;
        double Expect(int face) => s.Dice.Count(d => d == face || d == 1) + unknown / 3.0;
        if (t.BidQty > 0)
        {
            double exp = Expect(t.BidFace);
            // The liar margin shrinks from 0.9 at style 0 to 0.6 at style 3.
            double callMargin = 0.6 + 0.3 * (1 - s.Style / 3.0);
            if (t.BidQty > exp + callMargin) return "liar";
        }
        // Picks the face 2..6 with the best expectation plus up to 0.3 of noise. Quantity is the
        // floored expectation after a style lift and a possible bluff bump of 1, never below 1.
        int face2 = Enumerable.Range(2, 5).OrderByDescending(f => Expect(f) + R(t) * 0.3).First();
        int qty = (int)Math.Floor(Expect(face2) - 0.4 + 0.25 * s.Style + (R(t) < Bluff[s.Style] ? 1 : 0));
        qty = Math.Max(1, qty);
        // If that doesn't outbid, it tries the same quantity on a higher face, then one more on
        // its best face, and otherwise calls liar. With BidFace 6 the range is empty and
        // FirstOrDefault yields 0, which the 2..6 check rejects.
        if (t.BidQty > 0 && (qty < t.BidQty || (qty == t.BidQty && face2 <= t.BidFace)))
        {
            int raiseFace = Enumerable.Range(t.BidFace + 1, Math.Max(0, 6 - t.BidFace)).OrderByDescending(Expect).FirstOrDefault();
            if (raiseFace >= 2 && raiseFace <= 6 && Expect(raiseFace) + 0.5 >= t.BidQty) return "bid " + t.BidQty + " " + raiseFace;
            int byQty = Enumerable.Range(2, 5).OrderByDescending(Expect).First();
            if (Expect(byQty) + 0.4 + 0.2 * s.Style >= t.BidQty + 1) return "bid " + (t.BidQty + 1) + " " + byQty;
            return "liar";
        }
        // The bid is capped at the dice on the table.
        qty = Math.Min(qty, total);
        return "bid " + qty + " " + face2;
    }

    static int Liars_Total(GTable t) => GLiars.TotalDice(t);

    public static string Ship(GTable t, int seat)
    {
        var s = t.S[seat];
        if (s.Rolls == 0) return "roll";
        if (s.Locks < 3)
        {   // no mast yet: three rolls and you're done; otherwise keep rolling for a mast
            if (s.Rolls >= 3) return "stop";
            return "roll";
        }
        int verdict = GShip.Cargo(s);
        // The highest Score among other finished seats, or 0 if none.
        int best = t.Occupied().Where(i => i != seat && t.S[i].Done).Select(i => t.S[i].Score).DefaultIfEmpty(0).Max();
        if (s.Rolls >= 3) return "stop";
        // Stops at three rolls, on cargo of 10 or more, or when beating the best finished score
        // with at least 8 - Style (8 at style 0, 5 at style 3).
        if (verdict >= 10 || (verdict > best && verdict >= 8 - s.Style)) return "stop";
        return "roll";
    }

    public static string Between(GTable t, int seat)
    {
        var s = t.S[seat];
        int gap = GBetween.Gap(t);
        if (gap <= 0) return "pass";
        // For gap 8, pDraw is 0.64 and pWin = 0.64 - 0.24 - 0.24 = 0.16; gap 6 gives -0.16.
        double pDraw = gap * 4 / 50.0, pPair = 0.12, pNeg = 2 * pPair;
        double pWin = pDraw - (1 - pDraw - pPair) - pNeg;
        int max = GBetween.MaxBet(t, s);
        // Style 0 needs a positive pWin; style 3 plays down to -0.15.
        if (pWin <= -0.05 * s.Style || max <= 0) return "pass";
        // For gap 8 at style 1, the fraction is 0.31 × 0.85 ≈ 0.26, so 26 of a 100 maximum. The
        // bet is at least 1 and never above the maximum.
        double frac = Math.Min(1.0, (pWin + 0.15) * (0.6 + 0.25 * s.Style));
        int bet = Math.Max(1, (int)Math.Round(max * frac));
        return "bet " + Math.Min(bet, max);
    }

    // hazard: keep it simple
    public static int HazardBet(GTable t, int seat) => BlackjackBet(t, seat);
    public static string Hazard(GTable t, int seat)
    {
        var s = t.S[seat];
        // Calls 7 seven times in ten, otherwise 6 or 8 about evenly; after the main is set it only
        // throws.
        if (s.Rolls == 0) return "main " + (R(t) < 0.7 ? 7 : (R(t) < 0.5 ? 6 : 8));
        return "throw";
    }
}
