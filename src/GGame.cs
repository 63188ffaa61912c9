using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

// The rules engine: one shared table with six seats shared among whoever sits at it. Each game
// is a state machine that the engine drives - NPCs act at human pace, and humans get generous
// timeouts so a distracted player never wedges the table.
namespace FairyRace
{
    public static class GRules
    {
        public const float NpcThinkMin = 1.1f;
        public const float NpcThinkMax = 2.6f;
        public const float HumanTurnSeconds = 60f;
        public const float BetweenHands = 7f;

        public static float Now => Time.time;
        private static float Think(GTable t) => NpcThinkMin + (float)(t.Rng.NextDouble() * (NpcThinkMax - NpcThinkMin));

        /// <summary>Deal a new hand at whatever game is running, collecting the antes/bets.</summary>
        public static string StartHand(GTable t)
        {
            if (t.Phase != "idle") return "A hand is already being played.";
            int need = Need(t);
            // Everyone who can cover the stakes plays this hand; those who busted out sit as
            // spectators until they rebuy.
            List<int> ready = t.Occupied().Where(i => !t.S[i].SitOut && t.S[i].Stack >= need).ToList();
            foreach (var i in t.Occupied()) t.S[i].ClearHand();
            // House games, which are played against the dealer, need one player who can cover the
            // stakes. Player-versus-player games need two.
            if (t.HouseGame ? ready.Count < 1 : ready.Count < 2)
                return t.HouseGame ? "Nobody at the table can cover the minimum bet." : "Need at least two players who can cover the stakes.";
            foreach (var i in t.Occupied())
                if (!ready.Contains(i)) t.S[i].SitOut = t.S[i].SitOut || t.S[i].Stack < need;
            t.Hand++;
            t.Board.Clear();
            // A Carry left from an earlier hand opens this hand's pot and is then cleared, so it
            // is paid out only once.
            t.Pot = t.Carry; t.Carry = 0;
            t.CurrentBet = 0;
            t.MinRaise = Math.Max(1, t.Big);
            t.LastRaiser = -1;
            t.Street = 0;
            t.BidQty = 0; t.BidFace = 0; t.Bidder = -1;
            // Rotate the button to the next seat really in the hand, so coming back from a
            // rebuy waits its orbit instead of collecting a blind straight away.
            t.Dealer = t.Next(t.Dealer, s => !s.Empty && !s.SitOut && s.Stack >= need);
            t.Banner = "";
            t.Say($"- Hand {t.Hand}: {GTable.GameName(t.Game)} -");
            switch (t.Game)
            {
                case "holdem": GHoldem.Start(t); break;
                case "draw": GDraw.Start(t); break;
                case "blackjack": GBj.Start(t); break;
                case "liars": GLiars.Start(t); break;
                case "ship": GShip.Start(t); break;
                case "between": GBetween.Start(t); break;
                case "hazard": GHazard.Start(t); break;
                case "wyrm": GWyrm.Start(t); break;
                case "tafl": GTafl.Start(t); break;
            }
            t.TurnStart = Now;
            return null;
        }

        /// <summary>What it costs to sit down and play <paramref name="t"/>'s game.</summary>
        public static int Need(GTable t)
        {
            switch (t.Game)
            {
                // Hold'em needs the big blind plus the ante, so the seat posting the big blind can
                // cover both.
                case "holdem": return Math.Max(1, t.Big + t.Ante);   // the big blind
                case "blackjack":
                case "hazard": return Math.Max(1, t.MinBet);
                default: return Math.Max(1, t.Ante);
            }
        }

        public static void Ante(GTable t, int seat)
        {
            int a = Math.Max(1, t.Ante);
            var s = t.S[seat];
            // An ante is capped at the stack, so a short seat pays what it has and is not marked
            // all in.
            int paid = Math.Min(a, s.Stack);
            s.Stack -= paid;
            s.InPot += paid;
            t.Pot += paid;
        }

        /// <summary>Close a hand with a banner, then pause so everyone can read the result.</summary>
        public static void EndHand(GTable t, string banner)
        {
            t.Phase = "show"; t.Turn = -1;
            if (!string.IsNullOrEmpty(banner)) { t.Banner = banner; t.Say(banner); }
            t.NextAt = Now + BetweenHands;
            t.Serial++;
        }

        /// <summary>Called a few times a second: plays NPC turns at human pace, enforces the
        /// clock on a silent human, and starts the next hand once everyone has seen the result.</summary>
        public static void Tick(GTable t)
        {
            float now = Now;
            if (t.Phase == "show")
            {
                if (now < t.NextAt) return;
                t.Phase = "idle"; t.Serial++;
                foreach (var i in t.Occupied()) t.S[i].ClearHand();
                t.Board.Clear(); t.Pot = 0; t.Banner = "";
                FillNpcs(t);
                // After the result pause, a failed start tries again every 4 seconds while a human
                // is seated.
                if (t.Humans > 0 && StartHand(t) != null) t.NextAt = now + 4f;   // retry while a player is waiting to sit
                return;
            }
            if (t.Phase == "idle")
            {
                // Keep the floor populated, and if somebody is waiting deal them in.
                FillNpcs(t);
                // In idle, NextAt of 0 means no start is scheduled, so a hand is dealt only after
                // something has set a future time.
                if (t.Humans > 0 && now >= t.NextAt && t.NextAt > 0f)
                {
                    var why = StartHand(t);
                    if (why != null) t.NextAt = now + 4f;
                }
                return;
            }
            // If no seat holds the turn, the game moves on by itself, through a dealer step, a
            // resumed round, or a 1-second wait.
            if (t.Turn < 0 || t.Turn >= 6) { if (now >= t.NextAt) Advance(t); return; }
            var cur = t.S[t.Turn];
            if (cur.Empty) { Advance(t); return; }

            if (cur.Npc)
            {
                // An NPC's think time is drawn once per turn, somewhere between 1.1 and 2.6
                // seconds, and then reset to 0 after it acts.
                if (t.NextAt <= 0f) t.NextAt = now + Think(t);
                if (now < t.NextAt) return;
                t.NextAt = 0f;
                int seat = t.Turn;
                string action = NpcAct(t, seat);
                string err = action != null ? Act(t, seat, action, npc: true) : "no move";
                if (err != null)
                {
                    Jotunn.Logger.LogInfo($"Gaming table: {cur.Name} tried \"{action}\" ({err}) - plays it safe");
                    // If the NPC's own choice fails, it falls back to the timeout move. If that
                    // also fails, it is folded out so the table never stalls on it.
                    if (t.Turn == seat) err = Act(t, seat, TimeoutAction(t, seat), npc: true);
                    if (err != null && t.Turn == seat) { cur.Folded = true; cur.Done = true; t.Say(cur.Name + " sits this one out."); t.Turn = -1; t.NextAt = now + 1f; }
                }
            }
            else if (now - t.TurnStart > HumanTurnSeconds)
            {
                string a = TimeoutAction(t, t.Turn);
                t.Say($"{cur.Name} takes too long.");
                // A timed-out human plays the timeout move without the usual checks of a player
                // action. If that move is refused, the seat is folded and given no turn.
                if (Act(t, t.Turn, a, npc: true) != null) { cur.Folded = true; cur.Done = true; t.Turn = -1; t.NextAt = now + 1f; }
            }
        }

        private static string TimeoutAction(GTable t, int i)
        {
            switch (t.Game)
            {
                // Betting games check when nothing is owed and fold only when a bet is pending, so
                // a timeout never costs chips.
                case "holdem": case "draw": return t.Phase == "draw" ? "draw" : (t.S[i].Bet < t.CurrentBet ? "fold" : "check");
                case "blackjack": return t.Phase == "bet" ? "bet " + t.MinBet : "stand";
                case "hazard": return t.Phase == "bet" ? "bet " + t.MinBet : (t.S[i].Rolls == 0 ? "main 7" : "throw");
                case "liars": return t.BidQty == 0 ? "bid 1 2" : "liar";
                case "ship": return t.S[i].Rolls < 3 && !(t.S[i].Locks == 3 && t.S[i].Rolls > 0) ? "roll" : "stop";
                case "between": return "pass";
                default: return "fold";
            }
        }

        // --- the seats themselves -------------------------------------------------------

        /// <summary>Sits and stands NPCs so the table always has the wanted number of
        /// companions at it.</summary>
        public static void FillNpcs(GTable t)
        {
            // Never reseat people in the middle of a hand; do it between hands.
            if (t.Phase != "idle" && t.Phase != "show") return;
            int want = Math.Max(0, t.Npcs);
            int npcs = t.S.Count(x => !x.Empty && x.Npc);
            // Busted-out NPCs get up.
            for (int i = 0; i < 6; i++)
            {
                var s = t.S[i];
                // NPCs that cannot cover the current game's stake leave before the seat count is
                // balanced.
                if (!s.Empty && s.Npc && s.Stack < Need(t)) { t.Say($"{s.Name} is cleaned out and leaves the table."); t.S[i] = new GSeat(); npcs--; }
            }
            while (npcs > want)
            {
                // Extra NPCs leave starting from the highest seat number. New NPCs fill the lowest
                // empty seat.
                int i = Array.FindLastIndex(t.S, x => !x.Empty && x.Npc);   // the highest seat is first away
                if (i < 0) break;
                t.Say($"{t.S[i].Name} gets up from the table."); t.S[i] = new GSeat(); npcs--;
            }
            while (npcs < want)
            {
                int free = Array.FindIndex(t.S, x => x.Empty);
                if (free < 0) break;
                var p = NewNpc(t);
                t.S[free] = p; npcs++;
                t.Say($"{p.Name} sits down ({p.Stack} coins).");
            }
        }

        private static readonly string[] Races = { "Human", "Human", "Human", "Dwarf", "HighElf", "WoodElf", "Halfling", "Gnome", "HalfOrc", "Tiefling", "DragonbornRed", "Goliath", "Firbolg", "Catfolk", "Aesborn", "Satyr", "Goblin", "Lizardfolk", "Tuskfolk", "Minotaur" };
        private static readonly string[] Classes = { "Fighter", "Rogue", "Bard", "Wizard", "Ranger", "Barbarian", "Cleric", "Warlock", "Sorcerer", "Paladin", "Monk", "Druid" };

        private static GSeat NewNpc(GTable t)
        {
            var rng = t.Rng;
            bool k = rng.NextDouble() < 0.5;
            string name = null;
            // The name is tried up to 20 times to avoid a duplicate. After that the last name
            // drawn is kept, even if it repeats.
            for (int a = 0; a < 20; a++)
            {
                name = FefHire.RandomName(k);
                if (!t.S.Any(x => x.Name == name)) break;
            }
            return new GSeat
            {
                Name = name, Npc = true, Female = k,
                Race = Races[rng.Next(Races.Length)], Cls = Classes[rng.Next(Classes.Length)],
                Style = rng.Next(4),
                Stack = Math.Max(Need(t) * 10, (int)(t.BuyIn * (0.7 + rng.NextDouble() * 0.8))),
            };
        }

        /// <summary>Apply a player's (or NPC's) action. Returns null on success, an error otherwise.</summary>
        public static string Act(GTable t, int seat, string action, bool npc = false)
        {
            if (seat < 0 || seat >= 6 || t.S[seat].Empty) return "You aren't at the table.";
            var s = t.S[seat];
            var tok = (action ?? "").Trim().Split(' ');
            int A(int i) => tok.Length > i ? GTable.Int(tok[i]) : 0;
            string what = tok[0].ToLowerInvariant();
            // Anyone can step away between hands without losing their place.
            if (what == "sitout") { s.SitOut = A(1) != 0; t.Serial++; return null; }   // away, or holding the seat for a rebuy
            if (t.Phase == "idle" || t.Phase == "show") return "Wait for the next hand.";
            // Blackjack and hazard take bets from every seat at once during their bet phase.
            // Everywhere else only the seat whose turn it is may act.
            if (!(t.Game == "blackjack" && t.Phase == "bet") && !(t.Game == "hazard" && t.Phase == "bet") && t.Turn != seat) return "It isn't your turn.";
            string r;
            switch (t.Game)
            {
                case "holdem": r = t.Phase == "act" ? GPoker.Action(t, seat, what, A(1)) : "Wait."; break;
                case "draw": r = t.Phase == "draw" ? GDraw.Discard(t, seat, tok.Skip(1).Select(GTable.Int).ToList()) : (t.Phase == "act" ? GPoker.Action(t, seat, what, A(1)) : "Wait."); break;
                case "blackjack": r = GBj.Action(t, seat, what, A(1)); break;
                case "liars": r = GLiars.Action(t, seat, what, A(1), A(2)); break;
                case "ship": r = GShip.Action(t, seat, what); break;
                case "between": r = GBetween.Action(t, seat, what, A(1)); break;
                case "hazard": r = GHazard.Action(t, seat, what, A(1)); break;
                case "wyrm": r = GWyrm.Action(t, seat, what, A(1)); break;
                case "tafl": r = GTafl.Action(t, seat, what, A(1), A(2)); break;
                default: r = "Unknown game."; break;
            }
            // A successful action restarts the human clock, so the timeout counts from the latest
            // action.
            if (r == null) { t.Serial++; t.TurnStart = Now; }
            return r;
        }

        // --- progress after actions ------------------------------------------------------
        // Steps that play on by themselves (a dealer draw, a resumed round) come through here.
        public static void SimAdvance(GTable t) => Advance(t);
        private static void Advance(GTable t)
        {
            switch (t.Game)
            {
                case "blackjack": GBj.DealerStep(t); break;
                case "hazard": GHazard.Step(t); break;
                case "liars": GLiars.Resume(t); break;
                default: t.NextAt = Now + 1f; break;
            }
            t.Serial++;
        }

        public static string NpcAct(GTable t, int seat)
        {
            try
            {
                switch (t.Game)
                {
                    case "holdem": return GAi.Holdem(t, seat);
                    case "draw": return t.Phase == "draw" ? GAi.DrawDiscard(t, seat) : GAi.DrawBet(t, seat);
                    case "blackjack": return GAi.Blackjack(t, seat);
                    case "liars": return GAi.Liars(t, seat);
                    case "ship": return GAi.Ship(t, seat);
                    case "between": return GAi.Between(t, seat);
                    case "hazard": return GAi.Hazard(t, seat);
                    case "wyrm": return GWyrm.Npc(t, seat);
                    case "tafl": return GTafl.Npc(t, seat);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Gaming table NPC: " + e); }
            // If an NPC throws an error or the game is unknown, it falls back to the same move a
            // timed-out human would make.
            return TimeoutAction(t, seat);
        }

        /// <summary>Whose move it is now, starting that player's wait for the clock.</summary>
        public static void SetTurn(GTable t, int seat) { t.Turn = seat; t.TurnStart = Now; t.NextAt = 0f; t.Serial++; }

        public static string Coins(int n) => n + " coin" + (n == 1 ? "" : "s");
    }

    // --- poker core, shared by hold'em and draw -------------------------------------------

    public static class GPoker
    {
        /// <summary>How many seats are still in the hand.</summary>
        public static int Live(GTable t) => t.Occupied().Count(i => t.S[i].InHand);

        public static int CanAct(GTable t) => t.Occupied().Count(i => t.S[i].InHand && !t.S[i].AllIn);

        public static void Put(GTable t, int seat, int amount)
        {
            var s = t.S[seat];
            amount = Math.Max(0, Math.Min(amount, s.Stack));
            s.Stack -= amount; s.Bet += amount; s.InPot += amount; t.Pot += amount;
            if (s.Stack == 0) s.AllIn = true;
        }

        /// <summary>Open a round of betting and move to the first seat that can act.</summary>
        public static void NewRound(GTable t, int first)
        {
            foreach (var i in t.Occupied()) { t.S[i].Bet = 0; t.S[i].Acted = false; }
            t.CurrentBet = 0;
            t.MinRaise = Math.Max(1, t.Game == "holdem" ? t.Big : t.MinBet);
            t.LastRaiser = -1;
            t.Phase = "act";
            // If the first seat asked for cannot act, the turn goes to the next live seat that is
            // not all in. A first seat of -1 also takes this path.
            int first2 = (first >= 0 && t.S[first].InHand && !t.S[first].AllIn) ? first
                       : t.Next(first, s => s.InHand && !s.AllIn);
            GRules.SetTurn(t, first2);
            // The new round is skipped straight to its end when no seat can act, or when at most
            // one seat can and no bet is owed.
            if (first2 < 0 || (CanAct(t) <= 1 && t.Occupied().All(i => !t.S[i].InHand || t.S[i].AllIn || t.S[i].Bet >= t.CurrentBet)))
                RoundOver(t);
        }

        /// <summary>One betting action: fold, check, call, bet, raise, all-in.</summary>
        public static string Action(GTable t, int seat, string verb, int amount)
        {
            var s = t.S[seat];
            if (!s.InHand || s.AllIn) return "You're not in this hand.";
            int toCall = t.CurrentBet - s.Bet;
            int cap = t.MaxBet > 0 ? t.MaxBet : int.MaxValue;
            switch (verb)
            {
                case "fold": s.Folded = true; s.Last = "fold"; t.Say(s.Name + " folds."); break;
                case "check":
                    if (toCall > 0) return "You can't check - " + GRules.Coins(toCall) + " to call.";
                    s.Last = "check"; t.Say(s.Name + " checks."); break;
                case "call":
                    if (toCall <= 0) { s.Last = "check"; t.Say(s.Name + " checks."); break; }
                    int call = Math.Min(toCall, s.Stack);
                    Put(t, seat, call);
                    s.Last = s.AllIn ? "all in" : "call " + call;
                    t.Say(s.Name + (s.AllIn ? " calls all in (" + call + ")." : " calls " + call + ".")); break;
                case "bet": case "raise": case "allin":
                    int target = verb == "allin" ? s.Bet + s.Stack : amount;
                    int minTo = t.CurrentBet + t.MinRaise;
                    if (verb != "allin")
                    {
                        // Reaching or passing the stack turns a bet into an all-in held under the
                        // cap, and this check comes before the minimum-raise and cap checks.
                        if (target - s.Bet >= s.Stack) target = t.MaxBet > 0 ? Math.Min(s.Bet + s.Stack, t.CurrentBet + cap) : s.Bet + s.Stack;  // going all in is always allowed, under the cap
                        else if (target < minTo) return "The smallest raise is to " + minTo + ".";
                        else if (target - t.CurrentBet > cap) return "Raises are capped at " + cap + " here.";
                    }
                    else if (t.MaxBet > 0 && target - t.CurrentBet > cap)
                        target = Math.Min(s.Bet + s.Stack, t.CurrentBet + cap);  // all-in stays all-in, under the cap
                    // A target that does not beat the current bet, such as an all-in shorter than
                    // the call, is handled as a call.
                    if (target <= t.CurrentBet) return Action(t, seat, "call", 0);
                    int put = target - s.Bet;
                    int raise = target - t.CurrentBet;
                    Put(t, seat, put);
                    // A short all-in that is less than a full raise leaves MinRaise alone and only
                    // reopens the action for seats that now owe chips. Seats already matched and
                    // acted stay closed.
                    if (raise >= t.MinRaise)
                    {
                        // A full raise reopens the action for everyone still in.
                        t.MinRaise = raise;
                        foreach (var i in t.Occupied()) if (i != seat) t.S[i].Acted = false;
                    }
                    else foreach (var i in t.Occupied()) if (i != seat && t.S[i].Bet < target) t.S[i].Acted = false;
                    t.CurrentBet = Math.Max(t.CurrentBet, target);
                    t.LastRaiser = seat;
                    // A "bet" label needs nothing owed to call and a raise equal to the target,
                    // which means the round's current bet was 0.
                    s.Last = (s.AllIn ? "all in " : toCall == 0 && t.Street >= 0 && raise == target ? "bet " : "raise to ") + target;
                    t.Say(s.Name + (s.AllIn ? " goes all in (" + target + ")." : toCall == 0 && raise == target ? " bets " + target + "." : " raises to " + target + ".")); break;
                default: return "Fold, check, call, bet or raise.";
            }
            s.Acted = true;
            AfterAction(t, seat);
            return null;
        }

        private static void AfterAction(GTable t, int seat)
        {
            if (Live(t) == 1) { Showdown(t); return; }
            // The round ends once every seat still able to bet has acted and matched CurrentBet.
            // All-in and folded seats do not count.
            bool done = t.Occupied().All(i => !t.S[i].InHand || t.S[i].AllIn || (t.S[i].Acted && t.S[i].Bet == t.CurrentBet));
            if (done) { RoundOver(t); return; }
            int next = t.Next(seat, s => s.InHand && !s.AllIn && (!s.Acted || s.Bet < t.CurrentBet));
            if (next < 0) { RoundOver(t); return; }
            GRules.SetTurn(t, next);
        }

        private static void RoundOver(GTable t)
        {
            // Gather the streets' chips into the pot before opening the next round.
            foreach (var i in t.Occupied()) t.S[i].Bet = 0;
            t.CurrentBet = 0;
            if (Live(t) <= 1) { Showdown(t); return; }
            if (t.Game == "holdem") GHoldem.NextStreet(t);
            else GDraw.NextStep(t);
        }

        /// <summary>Settle the pot: award the whole thing to the lone survivor, or to the
        /// best dealt hand with remainders going to the seat left of the dealer.</summary>
        public static void Showdown(GTable t)
        {
            var inHand = t.Occupied().Where(i => t.S[i].InHand).ToList();
            if (inHand.Count == 1)
            {
                var win = t.S[inHand[0]];
                // "everyone else folded" is added only when the board is short, or when the game
                // is draw.
                win.Stack += t.Pot; var line = $"{win.Name} takes the pot of {GRules.Coins(t.Pot)}" + ((t.Game == "holdem" && t.Board.Count < 5) || t.Game == "draw" ? " - everyone else folded." : ".");
                t.Pot = 0; win.Last = "wins";
                GRules.EndHand(t, line);
                return;
            }
            // A hand can finish with the board only partly dealt. Deal the rest of the board
            // before settling.
            if (t.Game == "holdem") while (t.Board.Count < 5) t.Board.Add(GCard.Draw(t.Deck));
            var value = new Dictionary<int, int>();
            foreach (var i in inHand)
            {
                var h = new List<int>(t.S[i].Cards);
                if (t.Game == "holdem") h.AddRange(t.Board);
                value[i] = GCard.Best(h);
                t.S[i].Score = value[i];
                t.Say(t.S[i].Name + " shows " + string.Join(" ", t.S[i].Cards.Select(GCard.Name)) + ": " + GCard.Describe(value[i]) + ".");
            }
            // Pots in layers by what each player put in, so a short stack can only win
            // what it could have matched.
            var contrib = t.Occupied().ToDictionary(i => i, i => t.S[i].InPot);
            var levels = contrib.Values.Where(v => v > 0).Distinct().OrderBy(v => v).ToList();
            int prev = 0; var won = new Dictionary<int, int>();
            int placed = 0;
            foreach (var lv in levels)
            {
                // Each layer takes from every contributor, folded seats included, only the slice
                // between the previous level and this one. For example, with InPot of 10, 30 and
                // 30 the levels are 10 and 30: the first layer is 10+10+10=30 and the second is
                // 20+20=40.
                int m = contrib.Values.Sum(c => Math.Max(0, Math.Min(c, lv) - prev));
                placed += m;
                // Only seats still in the hand who reached this level can win the layer, so a
                // short all-in stack is never paid from chips it could not have matched.
                var elig = inHand.Where(i => contrib[i] >= lv).ToList();
                prev = lv;
                if (m <= 0) continue;
                // Nobody still in the hand reached this level, so the layer is split evenly among
                // the contributors who did, and integer division drops the odd coins here.
                if (elig.Count == 0)
                {
                    foreach (var i in contrib.Keys.Where(i => contrib[i] >= lv))
                    {
                        won.TryGetValue(i, out var had);
                        won[i] = had + m / Math.Max(1, contrib.Keys.Count(k => contrib[k] >= lv));
                    }
                    continue;
                }
                int best = elig.Max(i => value[i]);
                var winners = elig.Where(i => value[i] == best).ToList();
                // The odd coins of a tied layer go to one winner. For example, 25 split between
                // two winners is 12 each, with 1 left over.
                int share = m / winners.Count, rem = m - share * winners.Count;
                foreach (var i in winners) { won.TryGetValue(i, out var had); won[i] = had + share; }
                if (rem > 0)
                {
                    // The odd coin goes to the first winner clockwise from the seat after the
                    // dealer; the "(i - first + 6) % 6" distance wraps around the six seats.
                    int first = t.Next(t.Dealer, s => true);
                    var f = winners.OrderBy(i => (i - first + 6) % 6).First();
                    won[f] = won[f] + rem;
                }
            }
            // Whatever the layers did not place goes to the best hand still in, so every
            // copper is paid out.
            int left = t.Pot - placed;
            if (left > 0 && won.Count > 0)
            {
                // A seat paid only from an uncontested layer has no entry in value, so it ranks as
                // -1 here and loses to any seat that showed a hand.
                int best = won.Keys.OrderByDescending(i => value.TryGetValue(i, out var v) ? v : -1).First();
                won[best] = won[best] + left;
            }
            var lines = new List<string>();
            foreach (var kv in won.OrderByDescending(kv => kv.Value))
            {
                t.S[kv.Key].Stack += kv.Value;
                t.S[kv.Key].Last = "wins " + kv.Value;
                lines.Add($"{t.S[kv.Key].Name} wins {GRules.Coins(kv.Value)}" + (value.TryGetValue(kv.Key, out var v) ? " with " + GCard.Describe(v) : ""));
            }
            t.Pot = 0;
            GRules.EndHand(t, string.Join("; ", lines) + ".");
        }
    }

    // --- six-seat hold'em -------------------------------------------------------------------

    public static class GHoldem
    {
        public static void Start(GTable t)
        {
            t.Deck = GCard.NewDeck(t.Rng, 1);   // one deck
            // Only seats not sitting out are dealt cards and post the ante.
            var seats = t.Occupied().Where(i => !t.S[i].SitOut).ToList();   // away players post nothing
            if (t.Ante > 0) foreach (var i in seats) GRules.Ante(t, i);
            int sb, bb;
            // Heads-up, the dealer posts the small blind and the other player posts the big blind.
            // With three or more players, the two seats after the button post them.
            if (seats.Count == 2) { sb = t.Dealer; bb = t.Next(t.Dealer, s => !s.Empty && !s.SitOut); }
            else { sb = t.Next(t.Dealer, s => !s.Empty && !s.SitOut); bb = t.Next(sb, s => !s.Empty && !s.SitOut); }
            foreach (var i in seats) { t.S[i].Cards.Add(GCard.Draw(t.Deck)); }
            foreach (var i in seats) { t.S[i].Cards.Add(GCard.Draw(t.Deck)); }
            t.Phase = "act"; t.Street = 0;
            foreach (var i in t.Occupied()) { t.S[i].Bet = 0; t.S[i].Acted = false; }
            GPoker.Put(t, sb, t.Small);
            t.S[sb].Last = "small blind " + t.S[sb].Bet;
            GPoker.Put(t, bb, t.Big);
            t.S[bb].Last = "big blind " + t.S[bb].Bet;
            t.CurrentBet = Math.Max(t.S[sb].Bet, t.S[bb].Bet);
            t.MinRaise = Math.Max(1, t.Big);
            t.Say($"{t.S[sb].Name} posts the small blind ({t.S[sb].Bet}), {t.S[bb].Name} the big blind ({t.S[bb].Bet}).");
            // Preflop action starts left of the big blind, so the big blind acts last in the first
            // round.
            int first = t.Next(bb, s => s.InHand && !s.AllIn);
            if (first < 0 || GPoker.CanAct(t) == 0) { GPoker.Showdown(t); return; }
            GRules.SetTurn(t, first);
            // When the blinds have put every other player all in and this seat owes nothing, no
            // betting is possible. The board then runs out street by street.
            if (GPoker.CanAct(t) == 1 && t.S[first].Bet >= t.CurrentBet)
            {
                // Everyone else all in and this one has the betting closed: run it out.
                foreach (var i in t.Occupied()) t.S[i].Bet = 0;
                t.CurrentBet = 0;
                NextStreet(t);
            }
        }

        public static void NextStreet(GTable t)
        {
            t.Street++;
            if (t.Street == 1)
            {
                // One card is burned before each of the flop, turn and river, so the deck order
                // decides the board.
                GCard.Draw(t.Deck);  // burn
                for (int i = 0; i < 3; i++) t.Board.Add(GCard.Draw(t.Deck));
                t.Say("The flop: " + string.Join(" ", t.Board.Select(GCard.Name)) + ".");
            }
            else if (t.Street == 2)
            {
                GCard.Draw(t.Deck); t.Board.Add(GCard.Draw(t.Deck));
                t.Say("The turn: " + GCard.Name(t.Board[3]) + ".");
            }
            else if (t.Street == 3)
            {
                GCard.Draw(t.Deck); t.Board.Add(GCard.Draw(t.Deck));
                t.Say("The river: " + GCard.Name(t.Board[4]) + ".");
            }
            else { GPoker.Showdown(t); return; }
            // When at most one seat can still bet, each street is dealt through recursion with no
            // betting until the showdown at street 4.
            if (GPoker.CanAct(t) <= 1) { NextStreet(t); return; }   // nobody left able to bet: run the board out
            GPoker.NewRound(t, t.Next(t.Dealer, s => s.InHand && !s.AllIn));
        }
    }
}
