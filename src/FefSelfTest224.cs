/*
 * Tests the table games without a world, using bare GTable objects. It checks that NPC
 * temperaments survive Pack and Unpack, that a read tells something on a pass and nothing on a
 * failure, and that the hand history holds twelve distinct entries. Then NPCs play 40 hands of
 * each game listed in NewGames, and the coins on the table must stay constant across each hand.
 * SimStep moves a table through one transition, either a new deal, an advance when no seat is on
 * turn, or one NPC action, and Money sums the coins the conservation check compares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SE = FairyRace.FefSelfTest120;

namespace FairyRace
{
    /// <summary>
    /// v224: the new games' rules, headless — the NPCs' temperaments and
    /// tells, the hand history, and full games played by NPCs through to
    /// the score, with the coins on the table checked after every hand.
    /// </summary>
    public static class FefSelfTest224
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Outcome labels for the game being played, tallied in its final log line and cleared at
        /// the end of that game's step.
        /// </summary>
        static readonly List<string> s_ends = new List<string>();
        /// <summary>The two v224 games.</summary>
        public static readonly List<string> NewGames = new List<string>
        {
            "wyrm", "tafl",
        };

        public static IEnumerator Run(Player player, SE.StepFn Step, Action<string> Log)
        {
            foreach (var _ in Steps(player, Step, Log)) yield return _;
        }

        /// <summary>
        /// After a showdown or from idle, it clears hands, board, pot and banner, seats NPCs and
        /// deals; with no seat on turn (Turn below 0) it zeroes NextAt and lets SimAdvance move the
        /// table on; otherwise the seat on turn acts. A rejected deal or action throws, naming the
        /// seat, action, game and phase.
        /// </summary>
        static void SimStep(GTable t)
        {
            if (t.Phase == "show" || t.Phase == "idle")
            {
                t.Phase = "idle";
                foreach (int i in t.Occupied()) t.S[i].ClearHand();
                t.Board.Clear();
                t.Pot = 0;
                t.Banner = "";
                GRules.FillNpcs(t);
                string err = GRules.StartHand(t);
                if (err != null) throw new Exception("couldn't start a hand: " + err);
                return;
            }
            if (t.Turn < 0) { t.NextAt = 0f; GRules.SimAdvance(t); return; }
            int seat = t.Turn;
            string act = GRules.NpcAct(t, seat);
            string err2 = GRules.Act(t, seat, act, true);
            if (err2 != null)
                throw new Exception(t.S[seat].Name + " tried \"" + act + "\" in "
                    + t.Game + " (" + t.Phase + "): " + err2);
        }

        /// <summary>
        /// Counts the coins on the table: the stacks of occupied seats plus pot and carry. With
        /// stacks of 190, 210, 200 and 196, a pot of 4 and no carry, the total is 800.
        /// </summary>
        static int Money(GTable t) => t.S.Where(s => !s.Empty).Sum(s => s.Stack) + t.Pot + t.Carry;

        static IEnumerable<object> Steps(Player player, SE.StepFn Step, Action<string> Log)
        {
            // ---- the temperaments travel with the table ----
            yield return Step("v224 the temperaments travel with the table", () =>
            {
                // Four NPCs are seated, yet the unpacked Styles must have length 6, and each
                // occupied seat's style must match the original.
                var t = new GTable { Key = "selftest:tells", Game = "holdem", Npcs = 4, BuyIn = 200, Small = 1, Big = 2, MinBet = 2 };
                GRules.FillNpcs(t);
                GTable back = GTable.Unpack(t.Pack(0L, false));
                E(back.Styles != null && back.Styles.Length == 6, "no temperaments unpacked");
                foreach (int i in t.Occupied())
                    E(back.Styles[i] == t.S[i].Style, "seat " + i + "'s temperament");
                Log("  " + string.Join(", ", t.Occupied().Select(i => t.S[i].Name + " " + FefGameTells.Temper[t.S[i].Style])));
            }, 0.05f);

            // ---- the read, and the failed read ----
            yield return Step("v224 reading an NPC", () =>
            {
                var t = new GTable { Key = "selftest:read", Game = "holdem", Npcs = 4, BuyIn = 200, Small = 1, Big = 2, MinBet = 2 };
                GRules.FillNpcs(t);
                E(GRules.StartHand(t) == null, "no hand");
                int seat = t.Occupied().First();
                // The same seat is read twice: a pass must name the NPC and not say "can't read",
                // and a failure must say "can't read".
                string pass = FefGameTells.Tell(t, seat, true), fail = FefGameTells.Tell(t, seat, false);
                Log("  passed: " + pass + "\n  failed: " + fail);
                E(pass.Contains(t.S[seat].Name) && !pass.Contains("can't read"), "no tell on a pass");
                E(fail.Contains("can't read"), "a failed check told something");
                var bj = new GTable { Key = "selftest:bj", Game = "blackjack", Npcs = 2, BuyIn = 200, MinBet = 2 };
                GRules.FillNpcs(bj);
                GRules.StartHand(bj);
                // Blackjack must answer a passed read with "pure chance" rather than a tell.
                E(FefGameTells.Tell(bj, bj.Occupied().First(), true).Contains("pure chance"), "blackjack has a tell");
            }, 0.05f);

            // ---- the hand history: the last twelve results, once each ----
            yield return Step("v224 the hand history", () =>
            {
                var t = new GTable { Key = "selftest:hist" };
                // Clears any history left under this key, so only these fifteen hands are counted.
                FefGameTells.History.Remove(t.Key);
                // Each hand is noted twice, and the result must be twelve distinct entries ending
                // with hand 15, so a repeated note adds nothing and the list holds at most twelve.
                for (int i = 1; i <= 15; i++) { t.Hand = i; t.Banner = "Astrid wins " + i; FefGameTells.Note(t); FefGameTells.Note(t); }
                var h = FefGameTells.History[t.Key];
                E(h.Count == 12 && h.Last() == "Hand 15: Astrid wins 15"
                    && h.Distinct().Count() == 12, "history " + h.Count + ": " + string.Join(" | ", h));
            }, 0.05f);

            // ---- NPCs play each new game through to its own rules ----
            foreach (string g in GTable.GameIds.Where(NewGames.Contains))
            {
                string game = g;
                yield return Step("v224 NPCs play " + GTable.GameName(game) + " (40 hands)", () =>
                {
                    // MaxBet 0 and Ante 2 are set along with the blinds so the same settings fit
                    // whichever new game is being played.
                    var t = new GTable { Key = "selftest:" + game, Game = game, Npcs = 4, BuyIn = 200, Ante = 2, Small = 1, Big = 2, MinBet = 2, MaxBet = 0 };
                    GRules.FillNpcs(t);
                    int fixedTotal = Money(t);
                    int hands = 0, steps = 0;
                    // The step cap of 30000 stops a table that never reaches a showdown, and the
                    // failure message then reports the phase and turn it was stuck on.
                    while (hands < 40 && steps < 30000)
                    {
                        string before = t.Phase;
                        SimStep(t);
                        steps++;
                        // A hand counts when the phase changes into show; the coins must then
                        // match the total read at that hand's deal.
                        if (t.Phase == "show" && before != "show")
                        {
                            hands++;
                            E(Money(t) == fixedTotal, "coins appeared or vanished in hand " + t.Hand + ": "
                                + Money(t) + " vs " + fixedTotal + " (" + t.Banner + ")");
                            if (hands <= 3) Log("  hand " + t.Hand + ": " + t.Banner);
                            // The first substring found picks the label: "corner" means defenders,
                            // "trapped" attackers, "split" a draw and "hoard (0)" an empty hoard;
                            // anything else counts as won.
                            s_ends.Add(t.Banner.Contains("corner") ? "defenders" : t.Banner.Contains("trapped") ? "attackers"
                                : t.Banner.Contains("split") ? "draw" : t.Banner.Contains("hoard (0)") ? "empty hoard" : "won");
                            fixedTotal = Money(t);
                        }
                        // The next deal happens at once, and the total is read again afterwards
                        // because that SimStep seats NPCs and starts a hand, which may change what
                        // is on the table.
                        if (t.Phase == "show") { SimStep(t); fixedTotal = Money(t); }   // the next deal
                    }
                    E(hands >= 40, "only " + hands + " hands in " + steps + " steps (stuck in "
                        + t.Phase + ", turn " + t.Turn + ")");
                    Log("  " + hands + " hands; results: " + string.Join(", ",
                        s_ends.GroupBy(x => x).Select(x => x.Key + " " + x.Count())));
                    s_ends.Clear();
                }, 0.05f);
            }
        }
    }
}
