/*
 * Runs one hand of the dice game against the house. Start resets seats and opens betting; computer
 * seats bet at once through Action. Throws begin either inside Action, once every eligible seat
 * has bet, or in Step, which ends the hand if nobody bet. Seats then throw in turn: each calls a
 * main, kept in Rolls, and keeps throwing until Win or Lose settles it, with the chance kept in
 * Score (-1 for none). Done passes the turn, and Over reports results to GRules.EndHand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace;

// HAZARD: each player bets against the house, calls a main (5 to 9) and throws
// two dice. The main or its nick wins, 2, 3 and the other outs lose; anything
// else becomes the chance, which has to come in before the main does.
public static class GHazard
{
    public static void Start(GTable t)
    {
        t.Phase = "bet"; t.Turn = -1;
        t.NextAt = GRules.Now + 20f;
        // Score -1 makes the next throw be judged by the first-throw rules.
        foreach (int i in t.Occupied()) { t.S[i].Done = false; t.S[i].Rolls = 0; t.S[i].Score = -1; }
        t.Say("Place your bets against the house (" + t.MinBet + " to " + t.MaxHouseBet + ").");
        foreach (int d in t.Occupied())
            if (t.S[d].Npc && !t.S[d].SitOut) Action(t, d, "bet", GAi.HazardBet(t, d));
    }

    public static void Step(GTable t)
    {
        if (t.Phase == "bet")
        {
            // With no bets at all the hand ends; otherwise throws start for whoever did bet.
            if (!t.Occupied().Any(i => t.S[i].Bet > 0)) { GRules.EndHand(t, "No bets - no throw."); return; }
            BeginThrows(t);
        }
    }

    static void BeginThrows(GTable t)
    {
        t.Phase = "act";
        // If t.Next finds no seat with a live bet, the hand settles at once.
        int first = t.Next(t.Dealer - 1, x => x.Bet > 0 && !x.Done);
        if (first < 0) { Over(t); return; }
        GRules.SetTurn(t, first);
    }

    // bet <amount> | main <5..9> | throw
    public static string Action(GTable t, int seat, string verb, int n)
    {
        // Returns null on success and a message for the player when the move is rejected.
        var s = t.S[seat];
        if (t.Phase == "bet")
        {
            if (verb != "bet") return "Place a bet first.";
            if (s.Bet > 0) return "Your bet is in.";
            if (n < t.MinBet || n > t.MaxHouseBet) return "Bets here are " + t.MinBet + " to " + t.MaxHouseBet + ".";
            if (n > s.Stack) return "You don't have that much in front of you.";
            // The stake leaves Stack now and stays in Bet until settled.
            s.Stack -= n; s.Bet = n; s.Last = "bets " + n;
            t.Say(s.Name + " bets " + n + ".");
            // Throws start once every seat that isn't sitting out and can cover MinBet has a bet
            // in.
            if (t.Occupied().Where(i => !t.S[i].SitOut && t.S[i].Stack + t.S[i].Bet >= t.MinBet)
                            .All(i => t.S[i].Bet > 0)) BeginThrows(t);
            return null;
        }
        if (t.Turn != seat) return "It isn't your throw.";
        if (verb == "main")
        {
            if (s.Rolls != 0) return "Your main is " + s.Rolls + ".";
            if (n < 5 || n > 9) return "Call a main from 5 to 9.";
            // Rolls doubles as the called main; 0 means none yet.
            s.Rolls = n; s.Last = "main " + n;
            t.Say(s.Name + " calls a main of " + n + ".");
            return null;
        }
        if (verb != "throw") return "Call a main, then throw.";
        if (s.Rolls == 0) return "Call your main first (5 to 9).";
        int a = t.Rng.Next(1, 7), b = t.Rng.Next(1, 7), sum = a + b;
        s.Dice = new List<int> { a, b };
        int main = s.Rolls;
        if (s.Score < 0)
        {
            // The main nicks, as do 11 on a main of 7 and 12 on 6 or 8; 2, 3 and the other 11s and
            // 12s are out. With main 5, a 5 wins, an 11 loses and an 8 becomes the chance.
            bool nick = sum == main || (main == 7 && sum == 11) || ((main == 6 || main == 8) && sum == 12);
            bool natural = sum is 2 or 3 || (sum == 11 && main != 7) || (sum == 12 && main != 6 && main != 8);
            if (nick) Win(t, seat, sum, "throws " + sum + " - a nick!");
            else if (natural) Lose(t, seat, sum, "throws " + sum + " - out.");
            else { s.Score = sum; s.Last = "chance " + sum; t.Say(s.Name + " throws " + sum + ": the chance is " + sum + ". Throw it again before " + main + "."); }
            return null;
        }
        // The chance wins, the main loses, and anything else means throwing again.
        if (sum == s.Score) Win(t, seat, sum, "throws " + sum + " - the chance comes in!");
        else if (sum == main) Lose(t, seat, sum, "throws " + sum + " - the main. Lost.");
        else { s.Last = "throws " + sum; t.Say(s.Name + " throws " + sum + "."); }
        return null;
    }

    static void Win(GTable t, int seat, int sum, string what)
    {
        // Pays back twice the stake already taken, a net gain of Bet.
        var s = t.S[seat]; s.Stack += s.Bet * 2; s.Last = "wins " + s.Bet;
        t.Say(s.Name + " " + what + " Wins " + s.Bet + "."); Done(t, seat);
    }
    static void Lose(GTable t, int seat, int sum, string what)
    {
        // The stake was already taken when betting, so a loss is only recorded.
        var s = t.S[seat]; s.Last = "loses " + s.Bet; t.Say(s.Name + " " + what); Done(t, seat);
    }
    static void Done(GTable t, int seat)
    {
        // Bet is cleared here, so Over reads results from Last instead.
        var s = t.S[seat]; s.Done = true; s.Bet = 0;
        int next = t.Next(seat, x => x.Bet > 0 && !x.Done);
        if (next < 0) { Over(t); return; }
        GRules.SetTurn(t, next);
    }
    static void Over(GTable t)
    {
        var won = t.Occupied().Where(i => t.S[i].Done && (t.S[i].Last.StartsWith("wins") || t.S[i].Last.StartsWith("loses")))
                   .Select(i => t.S[i].Name + " " + t.S[i].Last).ToList();
        GRules.EndHand(t, won.Count == 0 ? "The house settles up." : "The house settles: " + string.Join(", ", won) + ".");
    }
}
