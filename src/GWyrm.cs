namespace FairyRace;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Wyrm's Hoard: three flights of cards. Each flight, everyone plays a card; the highest of the suit led
/// takes the flight and leads the next. After the third flight the highest total of cards played takes the hoard.</summary>
public static class GWyrm
{
    public static readonly string[] Colour = { "black", "red", "gold", "green" };
    public static string CardName(int c) => GCard.RankName(c) + " " + Colour[GCard.Suit(c)];

    public static void Start(GTable t)
    {
        t.Deck = GCard.NewDeck(t.Rng, 1);
        foreach (int i in t.Occupied().Where(i => !t.S[i].SitOut).ToList())
        {
            GRules.Ante(t, i);
            var s = t.S[i];
            for (int k = 0; k < 6; k++) s.Cards.Add(GCard.Draw(t.Deck));
            // Hand is kept in ascending rank order, so the bot's index picks rely on it: index 0
            // is the weakest card, Count/2 a middling one.
            s.Cards.Sort((a, b) => GCard.Rank(a).CompareTo(GCard.Rank(b)));
            s.Done = false;
        }
        t.Say($"Everyone antes {Math.Max(1, t.Ante)}. The hoard holds {t.Pot}.");
        // BidQty, BidFace and Bidder hold the flight's lead rank, lead suit and leader; -1 means
        // nobody has led yet. CurrentBet flags whether this flight's tribute has been paid.
        t.Phase = "act"; t.Street = 1; t.BidQty = -1; t.BidFace = -1; t.Bidder = -1; t.CurrentBet = 0;
        // Play starts left of the dealer among those who anted; a seat that sat out has nothing in
        // the pot and is skipped.
        GRules.SetTurn(t, t.Next(t.Dealer, s => s.InPot > 0));
    }

    static List<int> InHand(GTable t) => t.Occupied().Where(i => t.S[i].InPot > 0).ToList();

    /// <summary>Play card at hand position <c>idx</c>.</summary>
    public static string Action(GTable t, int seat, string verb, int idx)
    {
        var me = t.S[seat];
        if (verb != "play") return "Play a card.";
        if (idx < 0 || idx >= me.Cards.Count) return "Pick a card from your hand.";
        int c = me.Cards[idx];
        me.Cards.RemoveAt(idx);
        me.Cards2.Add(c);
        if (t.BidQty < 0) { t.BidQty = GCard.Rank(c); t.BidFace = GCard.Suit(c); t.Bidder = seat; me.Last = "leads " + CardName(c); t.Say($"{me.Name} leads flight {t.Street} with the {CardName(c)}."); }
        else if (GCard.Suit(c) == t.BidFace && GCard.Rank(c) > t.BidQty && t.CurrentBet == 0 && t.Pot > 2 * Math.Max(1, t.Ante / 2))
        {   // beating the lead takes a small tribute from the hoard, once per flight
            int tr = Math.Max(1, t.Ante / 2);
            t.CurrentBet = 1; t.Pot -= tr; me.Stack += tr; me.Last = "tribute " + tr; t.Say($"{me.Name} follows {Colour[t.BidFace]} with the {CardName(c)} - the hoard pays {tr}.");
        }
        else { me.Last = "plays " + CardName(c); t.Say($"{me.Name} plays the {CardName(c)}."); }
        me.Done = true;
        // Null-free end of flight: when no seat in the hand is left undone, Next returns a
        // negative seat and the flight is resolved.
        int nx = t.Next(seat, x => x.InPot > 0 && !x.Done);
        if (nx >= 0) GRules.SetTurn(t, nx); else EndFlight(t);
        return null;
    }

    static void EndFlight(GTable t)	// the highest card of the suit led takes the flight and its player leads the next
    {
        // Starts from the lead card, so the leader keeps the flight unless someone beats its rank
        // in the same suit; an off-suit card never wins however high.
        var ins = InHand(t); int win = t.Bidder, wq = t.BidQty;
        foreach (int i in ins)
        {
            // Each player's last played card is the one from this flight, since every flight adds
            // exactly one card to Cards2.
            int top = t.S[i].Cards2[t.S[i].Cards2.Count - 1];
            if (GCard.Suit(top) == t.BidFace && GCard.Rank(top) > wq) { wq = GCard.Rank(top); win = i; }
        }
        if (t.Street < 3)
        {
            t.Street++;
            foreach (int i in ins) t.S[i].Done = false;
            t.BidQty = -1; t.BidFace = -1; t.Bidder = -1; t.CurrentBet = 0;
            t.Say($"{t.S[win].Name} takes the flight and leads the next.");
            GRules.SetTurn(t, win);
            return;
        }
        // showdown: score = rank+2 summed over every card the player has played
        int Score(int i) => t.S[i].Cards2.Sum(c => GCard.Rank(c) + 2);
        int top2 = ins.Max(Score);
        var tie = ins.Where(i => Score(i) == top2).ToList();
        foreach (int i in ins) t.S[i].Score = Score(i);
        // Odd chips from an even split go to the first tied seat in seat order. Hoard 10 shared
        // three ways pays 4, 3, 3.
        int share = t.Pot / tie.Count, rem = t.Pot - share * tie.Count;
        for (int k = 0; k < tie.Count; k++) { t.S[tie[k]].Stack += share + (k == 0 ? rem : 0); t.S[tie[k]].Last = "wins " + (share + (k == 0 ? rem : 0)); }
        int p = t.Pot; t.Pot = 0;
        GRules.EndHand(t, string.Join(" and ", tie.Select(i => t.S[i].Name)) + (tie.Count > 1 ? " share " : " takes ") + "the hoard (" + p + ") with a flight of " + top2 + ".");
    }

    /// <summary>Greedy: win the flight as cheaply as possible; on the last flight throw the strongest card.</summary>
    public static string Npc(GTable t, int seat)
    {
        var me = t.S[seat];
        if (me.Cards.Count == 0) return "play 0";
        if (t.BidQty < 0) return "play " + (me.Cards.Count / 2);	// lead mid-strong
        int j = -1;
        // Picks the cheapest card that still beats the lead in the led suit; j stays -1 when no
        // card can follow and win.
        for (int k = 0; k < me.Cards.Count; k++) if (GCard.Suit(me.Cards[k]) == t.BidFace && GCard.Rank(me.Cards[k]) > t.BidQty && (j < 0 || GCard.Rank(me.Cards[k]) < GCard.Rank(me.Cards[j]))) j = k;
        // Cautious bots (Style 0) don't spend a winning card on the last flight; they fall through
        // and throw their highest card instead.
        if (j >= 0 && (me.Style >= 1 || t.Street < 3)) return "play " + j;
        if (t.Street == 3) return "play " + Enumerable.Range(0, me.Cards.Count).OrderByDescending(k => GCard.Rank(me.Cards[k])).First();	// last flight: throw strength, you're scored on cards played
        return "play 0";
    }
}
