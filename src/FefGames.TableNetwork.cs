/*
 * Runs the gaming tables over routed RPCs, with the server as the only authority over seats,
 * stacks and hands. Clients build |-separated request lines (watch, sit, stand, topup, sitout,
 * deal, act, cfg) and pass them to Send. On the server, or with no network, OnRequest applies them
 * to the Tables dictionary, and GRules carries out the game rules. ServerTick, called every frame
 * by FefGamesRunner, plays out abandoned turns, advances each table, sends changed state to
 * watchers and seated players, and stands up players who left. Clients keep received state in
 * View, and coins are taken from the pack in Sit and TopUp and added back only in OnPay.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Gaming tables: poker, blackjack, dice, hazard bank, liar's dice and other stakes games.
    /// The server deals, decides and pays; clients send actions and hand them the coins. Nothing about one
    /// hand is saved. NPC players keep a table lively. Money is real coins.</summary>
    public static class FefGames
    {
        /// <summary>
        /// Requests travel from client to server. State and payouts travel from the server to a
        /// single peer.
        /// </summary>
        public const string RpcReq = "FEF_GameReq";
        public const string RpcState = "FEF_GameState";
        public const string RpcPay = "FEF_GamePay";

        public static ConfigEntry<bool> Enabled, BuildableTable;
        public static ConfigEntry<int> DefaultNpcs, MaxStake;
        /// <summary>
        /// Running totals: PaidIn grows with sit and topup, and PaidOut grows with stacks paid by
        /// StandUp. Neither is ever reduced.
        /// </summary>
        public static int PaidIn, PaidOut;

        public static void Init(ConfigFile cfg)
        {
            // All four settings are admin-only and sit in the "3 Realm Forge" section.
            Enabled = cfg.Bind("3 Realm Forge", "GamingTables", true, FairyRacePlugin.AdminOnly("Taverns and inns have a gaming table (cards and dice for coins)."));
            BuildableTable = cfg.Bind("3 Realm Forge", "BuildableTable", true,
                FairyRacePlugin.AdminOnly("A gaming table you can build with the hammer (furniture) to play at home."));
            DefaultNpcs = cfg.Bind("3 Realm Forge", "DefaultNpcPlayers", 2, FairyRacePlugin.AdminOnly("NPC players a new table starts with (0-5). Anyone at the table can change it."));
            MaxStake = cfg.Bind("3 Realm Forge", "MaxStake", 1000, FairyRacePlugin.AdminOnly("The highest ante, blind, bet or buy-in a table may be set to."));
        }

        /// <summary>
        /// Before Init the entries are null, so tables count as on and the cap is 1000. A
        /// configured cap never drops below 10.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;
        public static int Cap => MaxStake == null ? 1000 : Mathf.Max(10, MaxStake.Value);

        // ---------------- topology ----------------

        public static readonly Dictionary<string, GTable> Tables = new Dictionary<string, GTable>();
        /// <summary>
        /// Per table key, maps each watching peer to the Time.time of its last watch request.
        /// ServerTick prunes entries older than 15 s.
        /// </summary>
        static readonly Dictionary<string, Dictionary<long, float>> s_watch = new Dictionary<string, Dictionary<long, float>>(); // who's looking, by peer
        /// <summary>
        /// The Serial last broadcast for each table, so state goes out only after a change.
        /// </summary>
        static readonly Dictionary<string, int> s_sent = new Dictionary<string, int>();
        /// <summary>
        /// Keys ignore case, matching the case-insensitive seat lookup, so coins owed under a name
        /// are found however the name is cased.
        /// </summary>
        static readonly Dictionary<string, int> s_owed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // coins waiting for a name that left
        /// <summary>
        /// Keyed by table key + "#" + seat index. Holds the Time.time at which a seated player was
        /// first seen offline.
        /// </summary>
        static readonly Dictionary<string, float> s_gone = new Dictionary<string, float>(); // key+seat -> when they stopped showing up
        /// <summary>
        /// With no ZNet, this process counts as the server and sends requests to itself.
        /// </summary>
        public static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();
        public static long MyUid => ZNet.instance == null ? 0L : ZNet.GetUID();

        public static void RegisterRpcs()
        {
            FefGamesRunner.Ensure();
            if (ZRoutedRpc.instance == null) return;
            // A repeat registration of the same name throws ArgumentException, which is swallowed
            // here. Requests are handled only where IsServer holds.
            try { ZRoutedRpc.instance.Register<string>(RpcReq, (long sender, string line) => { if (IsServer) OnRequest(sender, line); }); }
            catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string, string>(RpcState, (long sender, string key, string data) => { OnState(key, data); }); }
            catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<int, string>(RpcPay, (long sender, int amount, string msg) => { OnPay(amount, msg); }); }
            catch (ArgumentException) { }
        }

        public static void Send(string line)
        { if (ZRoutedRpc.instance == null || IsServer) OnRequest(MyUid, line); else ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, line); }

        /// <summary>
        /// Replaces | so that a name or title can't split into extra fields. Null becomes empty.
        /// </summary>
        static string C(string s) => (s ?? "").Replace("|", "/"); // names and titles ride inside a |-line

        public static GTable Get(string key, string title = null)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (!Tables.TryGetValue(key, out GTable t))
            {
                // A new table takes the given title or the default one, starts with the default
                // NPC count clamped to 0-5 (2 before Init), and FillNpcs runs on it at once.
                t = new GTable { Key = key, Title = string.IsNullOrEmpty(title) ? "Gaming table" : title,
                    Npcs = DefaultNpcs == null ? 2 : Mathf.Clamp(DefaultNpcs.Value, 0, 5) };
                Tables[key] = t;
                GRules.FillNpcs(t);
            }
            else if (!string.IsNullOrEmpty(title) && t.Title == "Gaming table") t.Title = title;
            return t;
        }

        static void Reply(long peer, string msg, int pay = 0)
        {
            // For the local requester, or with no routed RPC, the payout and message go straight
            // to OnPay in this process.
            if (peer == MyUid || ZRoutedRpc.instance == null) { OnPay(pay, msg); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcPay, pay, msg ?? "");
        }
        static int SeatOf(GTable t, string name, long peer)
            => Array.FindIndex(t.S, (GSeat s) => !s.Empty && !s.Npc && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (s.Peer == peer || peer == 0));

        // ---------------- the dealer ----------------

        public static void OnRequest(long sender, string line)
        {
            // Lines read verb|key|fields. A line with fewer than two fields is ignored, and while
            // tables are off every verb gets the closed reply.
            string[] f = (line ?? "").Split('|');
            if (f.Length < 2) return;
            if (!On) { Reply(sender, "The gaming tables are closed on this server."); return; }
            string key = f[1];
            switch (f[0])
            {
                case "watch":
                {
                    GTable t = Get(key, f.Length > 2 ? f[2] : null);
                    if (!s_watch.TryGetValue(key, out Dictionary<long, float> w)) s_watch[key] = w = new Dictionary<long, float>();
                    // Only a peer's first watch, or its first after being pruned, gets the full
                    // state at once. Later watches only refresh the timestamp.
                    bool fresh = !w.ContainsKey(sender);
                    w[sender] = Time.time;
                    if (fresh) SendTo(t, sender);
                    // coins a name had here while they were away
                    string name = f.Length > 3 ? f[3] : "";
                    // Owed coins go to whoever watches under that name, and the entry is removed,
                    // so they are paid once.
                    if (name.Length > 0 && s_owed.TryGetValue(name, out int owed) && owed > 0)
                    { s_owed.Remove(name); Reply(sender, "Your stack from last time: " + GRules.Coins(owed) + ".", owed); }
                    break;
                }
                case "sit":
                {
                    GTable t = Get(key);
                    int seat = IntField(2, f);
                    string name = Field(3, f);
                    int buyIn = IntField(4, f);
                    // The client has already taken the coins for a sit, so every refusal below
                    // passes buyIn back with the reply. A zero buy-in costs nothing and is refused
                    // without a refund.
                    if (SeatOf(t, name, sender) >= 0) { Reply(sender, "You're already at this table.", buyIn); break; }
                    if (buyIn <= 0) { Reply(sender, "Bring some coins to the table."); break; }
                    // A bad or occupied seat index falls back to the first empty seat.
                    if (seat < 0 || seat >= 6 || !t.S[seat].Empty) seat = Array.FindIndex(t.S, (GSeat s) => s.Empty);
                    if (seat < 0) // full - between hands an NPC makes room
                    {
                        // When the table is full between hands, the last NPC seat is given up and
                        // the NPC count is lowered by one. Mid-hand, or with no NPC to move, the
                        // sit is refused and the coins are refunded.
                        if (t.Phase == "idle" || t.Phase == "show") seat = Array.FindLastIndex(t.S, (GSeat s) => s.Npc);
                        if (seat < 0) { Reply(sender, "The table is full.", buyIn); break; }
                        t.Say(t.S[seat].Name + " makes room.");
                        t.Npcs = Math.Max(0, t.Npcs - 1);
                    }
                    // Sitting down mid-hand only changes the announcement text here.
                    bool joining = t.Phase != "idle" && t.Phase != "show";
                    t.S[seat] = new GSeat { Name = name, Peer = sender, Stack = buyIn };
                    PaidIn += buyIn;
                    t.Say(name + " sits down with " + GRules.Coins(buyIn) + (joining ? " (plays from the next hand)." : "."));
                    // Joining an idle table with no next hand scheduled starts one 4 s later.
                    if (t.Phase == "idle" && t.NextAt <= 0) t.NextAt = Time.time + 4f;
                    break;
                }
                case "stand":
                {
                    GTable t = Get(key);
                    int i = SeatOf(t, Field(2, f), sender);
                    if (i < 0) break;
                    StandUp(t, i, "gets up");
                    break;
                }
                case "topup":
                {
                    GTable t = Get(key);
                    int i = SeatOf(t, Field(2, f), sender);
                    int coins = IntField(3, f);
                    // An unknown seat or a non-positive amount refunds the positive part: 50 coins
                    // come back if the name isn't seated, and nothing comes back for −5.
                    if (i < 0 || coins <= 0) { Reply(sender, "", Math.Max(0, coins)); break; }
                    // During a hand, a top-up is refused with a refund only for a seat with cards,
                    // dice or a bet. A seat outside the hand may top up.
                    if (t.Phase != "idle" && t.Phase != "show" && (t.S[i].Cards.Count > 0 || t.S[i].Dice.Count > 0 || t.S[i].Bet > 0))
                    { Reply(sender, "Top up between hands.", coins); break; }
                    t.S[i].Stack += coins;
                    // Topping up also brings a player who was sitting out back in.
                    t.S[i].SitOut = false;
                    PaidIn += coins;
                    t.Say(t.S[i].Name + " adds " + GRules.Coins(coins) + " (" + t.S[i].Stack + ").");
                    break;
                }
                case "sitout":
                {
                    GTable t = Get(key);
                    int i = SeatOf(t, Field(2, f), sender);
                    if (i < 0) break;
                    t.S[i].SitOut = IntField(3, f) != 0;
                    t.Say(t.S[i].Name + (t.S[i].SitOut ? " sits out." : " is back in."));
                    break;
                }
                case "deal":
                {
                    GTable t = Get(key);
                    if (SeatOf(t, Field(2, f), sender) < 0) { Reply(sender, "Sit down first."); break; }
                    // During show, deal only clears NextAt, as the inline note says. Otherwise
                    // StartHand runs, and its error text, if any, goes back to the sender.
                    if (t.Phase == "show") { t.NextAt = 0; break; } // ask for the next hand early
                    string err = GRules.StartHand(t);
                    if (err != null) Reply(sender, err);
                    break;
                }
                case "act":
                {
                    GTable t = Get(key);
                    int i = SeatOf(t, Field(2, f), sender);
                    if (i < 0) { Reply(sender, "Sit down first."); break; }
                    // The client's Act split the action's words on |. Fields from index 3 on are
                    // rejoined with spaces, so act|key|name|raise|50 becomes "raise 50".
                    string[] rest = new string[Math.Max(0, f.Length - 3)];
                    Array.Copy(f, 3, rest, 0, rest.Length);
                    string err = GRules.Act(t, i, string.Join(" ", rest));
                    if (err != null) Reply(sender, err);
                    break;
                }
                case "cfg":
                {
                    GTable t = Get(key);
                    int i = SeatOf(t, Field(2, f), sender);
                    // Counts as admin when the request is local and FefAdmin.IsAdmin says so, or
                    // when the sending peer's host is on the server's admin list.
                    bool admin = sender == MyUid && FefAdmin.IsAdmin() || IsAdminPeer(sender);
                    // Anyone may set up a table with no humans at it. Once humans sit, only they
                    // or an admin can.
                    if (i < 0 && t.Humans > 0 && !admin) { Reply(sender, "Only the players at the table can change the game."); break; }
                    if (t.Phase != "idle" && t.Phase != "show") { Reply(sender, "Change the game between hands."); break; }
                    string ng = Field(3, f);
                    // An unknown game id keeps the current game, and the remaining settings still
                    // apply.
                    if (!Array.Exists(GTable.GameIds, g => g == ng)) ng = t.Game;
                    // changing the game strands the old pot - share it out before the rules switch
                    if (ng != t.Game && t.Carry > 0)
                    {
                        var seated = new List<int>(t.Occupied());
                        if (seated.Count > 0)
                        {
                            // The pot is split evenly with integer division: 10 among three seats
                            // gives 3 each.
                            int each = t.Carry / seated.Count;
                            foreach (int s in seated) t.S[s].Stack += each;
                            t.Say("The old pot of " + t.Carry + " is shared out.");
                        }
                        t.Carry = 0;
                    }
                    // Every stake is clamped against Cap: ante 0..cap, small blind 1..cap, big
                    // blind at least the small blind, min bet 1..cap, max bet 0..10×cap, buy-in
                    // 1..10×cap, NPCs 0-5. A max bet of 0 is kept, and any other max bet below
                    // MinBet is raised to MinBet. For example, small 50 with big 20 gives big 50.
                    int cap = Cap;
                    t.Game = ng;
                    t.Ante = Mathf.Clamp(IntField(4, f), 0, cap);
                    t.Small = Mathf.Clamp(IntField(5, f), 1, cap);
                    t.Big = Mathf.Clamp(Math.Max(IntField(6, f), t.Small), 1, cap);
                    t.MinBet = Mathf.Clamp(Math.Max(1, IntField(7, f)), 1, cap);
                    t.MaxBet = Mathf.Clamp(IntField(8, f), 0, cap * 10);
                    if (t.MaxBet > 0 && t.MaxBet < t.MinBet) t.MaxBet = t.MinBet;
                    t.BuyIn = Mathf.Clamp(Math.Max(1, IntField(9, f)), 1, cap * 10);
                    t.Npcs = Mathf.Clamp(IntField(10, f), 0, 5);
                    // A new setup brings every sitting-out human back in.
                    foreach (GSeat s in t.S) if (!s.Empty && !s.Npc) s.SitOut = false; // new game, new interest
                    t.Say((i >= 0 ? t.S[i].Name : "The DM") + " sets the table: " + GTable.GameName(t.Game) + ", " + t.Stakes() + ".");
                    // FillNpcs runs with the new count. An idle table with humans schedules a hand
                    // 4 s later.
                    GRules.FillNpcs(t);
                    if (t.Phase == "idle" && t.Humans > 0) t.NextAt = Time.time + 4f;
                    break;
                }
            }
        }

        static bool IsAdminPeer(long peer)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                ZNetPeer p = net.GetPeer(peer);
                // Checks admin status by the peer's socket host name. Any exception counts as not
                // admin.
                return p != null && net.IsAdmin(p.m_socket.GetHostName());
            }
            catch { return false; }
        }

        // ---------------- leaving ----------------

        public static void StandUp(GTable t, int i, string how)
        {
            GSeat s = t.S[i];
            // A seat counts as in the hand only while a hand runs and the seat has cards, dice or
            // a bet.
            bool inHand = t.Phase != "idle" && t.Phase != "show" && (s.Cards.Count > 0 || s.Dice.Count > 0 || s.Bet > 0);
            if (inHand)
            {
                // On the seat's own turn, both Done flags are also set.
                if (t.Turn == i) { s.Folded = true; s.Done = true; s.Done2 = true; }
                s.Folded = true;
            }
            // Only the stack is paid. A bet already placed is kept out of the stack and stays in
            // the hand.
            int paid = s.Stack;
            t.Say(s.Name + " " + how + " with " + GRules.Coins(paid) + ".");
            if (paid > 0)
            {
                PaidOut += paid;
                // A connected peer gets the coins by RPC at once. A peer of 0, or one no longer
                // connected, has the coins added under its name in s_owed, to be paid on that
                // name's next watch.
                if (s.Peer != 0 && PeerOnline(s.Peer)) Reply(s.Peer, "You cash out " + GRules.Coins(paid) + ".", paid);
                else
                {
                    if (s_owed.TryGetValue(s.Name, out int owed)) s_owed[s.Name] = owed + paid; else s_owed[s.Name] = paid;
                }
            }
            if (inHand)
            {
                // finish their plays for them so the hand can end; the bank keeps their bet
                s.Stack = 0;
                // Peer −1 marks an abandoned seat. ServerTick plays its turns and empties it once
                // the phase is idle or show.
                s.SitOut = true;
                s.Peer = -1;
                if (t.Turn == i) ForceMoveOn(t, i);
            }
            else t.S[i] = new GSeat();
            // Bumping Serial makes the next ServerTick broadcast the change.
            t.Serial++;
        }

        static void ForceMoveOn(GTable t, int i)
        {
            switch (t.Game)
            {
                // For poker, the flags are cleared so GRules accepts a move, then the seat draws
                // during the draw phase or folds otherwise, and SitOut is set again. Blackjack
                // stands. Hazard clears the turn and skips the seat. Liar's dice sends "bid 1 2"
                // when no bid stands, otherwise calls liar. Ship rolls if it hasn't rolled yet,
                // otherwise stops, and stops again if the turn is still on it.
                case "holdem": case "draw": t.S[i].Folded = false; t.S[i].SitOut = false;
                    if (t.Phase == "draw") GRules.Act(t, i, "draw"); else GRules.Act(t, i, "fold"); t.S[i].SitOut = true; break;
                case "blackjack": GRules.Act(t, i, "stand"); break;
                case "hazard": t.Turn = -1; GHazardSkip(t, i); break;
                case "liars": t.S[i].Folded = false; GRules.Act(t, i, t.BidQty == 0 ? "bid 1 2" : "liar"); break;
                case "ship": GRules.Act(t, i, t.S[i].Rolls == 0 ? "roll" : "stop"); if (t.Turn == i) GRules.Act(t, i, "stop"); break;
                case "between": GRules.Act(t, i, "pass"); break;
            }
        }

        static void GHazardSkip(GTable t, int i)
        {
            // Clears the seat's bet and marks it done. The turn passes to the next seat with an
            // open bet, or the hand ends if none is left.
            t.S[i].Bet = 0;
            t.S[i].Done = true;
            int o = t.Next(i, x => x.Bet > 0 && !x.Done);
            if (o < 0) GRules.EndHand(t, "The house settles up.");
            else GRules.SetTurn(t, o);
        }

        // ---------------- ticking & broadcasting ----------------

        static bool PeerOnline(long peer)
        {
            // The local peer always counts as online, and so does every peer when there is no
            // network.
            if (peer == MyUid) return true;
            ZNet net = ZNet.instance;
            if (net == null) return true;
            return net.GetPeer(peer) != null;
        }

        /// <summary>
        /// A reused copy of the tables, iterated each tick so the dictionary may change while
        /// tables tick.
        /// </summary>
        static readonly List<GTable> s_tickBuf = new List<GTable>();

        public static void ServerTick()
        {
            if (Tables.Count == 0) return;
            float now = Time.time;
            s_tickBuf.Clear();
            s_tickBuf.AddRange(Tables.Values);
            foreach (GTable t in s_tickBuf)
            {
                // a seat whose player left mid-hand is played out for them
                if (t.Turn >= 0 && t.Turn < 6 && t.S[t.Turn].Peer == -1 && t.Phase != "idle" && t.Phase != "show")
                { try { ForceMoveOn(t, t.Turn); } catch { } }
                // A failing Tick is logged, and the table is forced into show with no turn and
                // NextAt 3 s later, so other tables keep running.
                try { GRules.Tick(t); } catch (Exception e) { Jotunn.Logger.LogWarning("Gaming table " + t.Key + ": " + e); t.Phase = "show"; t.NextAt = now + 3f; t.Turn = -1; }
                // State goes out only when Serial differs from the last one sent. A table never
                // sent before is always sent once.
                if (!s_sent.TryGetValue(t.Key, out int sent) || sent != t.Serial) { s_sent[t.Key] = t.Serial; Broadcast(t); }
            }
            // Cleanup runs at most every 3 s. It first drops watchers silent for over 15 s
            // (copying the keys lets them be removed during the loop), then checks seats.
            if (now < s_nextClean) return;
            s_nextClean = now + 3f;
            // watchers who stopped asking, and seats whose people left the server
            foreach (KeyValuePair<string, Dictionary<long, float>> kv in s_watch)
                foreach (long p in new List<long>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(kv.Value, x => now - x.Value > 15f), x => x.Key))) kv.Value.Remove(p);
            foreach (GTable t in Tables.Values)
                for (int i = 0; i < 6; i++)
                {
                    GSeat s = t.S[i];
                    // Empty and NPC seats are skipped. An abandoned seat (Peer −1) is emptied once
                    // the phase is idle or show.
                    if (s.Empty || s.Npc || s.Peer == -1)
                    { if (s.Peer == -1 && (t.Phase == "idle" || t.Phase == "show")) t.S[i] = new GSeat(); continue; }
                    string sk = t.Key + "#" + i;
                    // A human's offline time starts at the first cleanup that finds them gone. The
                    // first cleanup more than 30 s after that stands them up, and their stack is
                    // owed.
                    if (PeerOnline(s.Peer)) { s_gone.Remove(sk); continue; }
                    if (!s_gone.TryGetValue(sk, out float since)) s_gone[sk] = now;
                    else if (now - since > 30f) { s_gone.Remove(sk); StandUp(t, i, "has left the game"); }
                }
        }
        static float s_nextClean;

        static void Broadcast(GTable t)
        {
            // Recipients are the current watchers plus every seated human with a positive peer id.
            // The set removes duplicates.
            HashSet<long> to = new HashSet<long>();
            if (s_watch.TryGetValue(t.Key, out Dictionary<long, float> w)) foreach (long p in w.Keys) to.Add(p);
            foreach (GSeat s in t.S) if (!s.Empty && !s.Npc && s.Peer > 0) to.Add(s.Peer);
            foreach (long p in to) SendTo(t, p);
        }

        static void SendTo(GTable t, long peer)
        {
            // Pack is called separately for each recipient, with that recipient's peer id.
            string line = t.Pack(peer, false);
            if (peer == MyUid || ZRoutedRpc.instance == null) { OnState(t.Key, line); return; }
            // Skips peers that are offline, and routes the state to that one peer only.
            if (!PeerOnline(peer)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcState, t.Key, line);
        }

        // ---------------- client ----------------

        public static readonly Dictionary<string, GTable> View = new Dictionary<string, GTable>();
        /// <summary>
        /// The Time.time at which each view arrived.
        /// </summary>
        public static readonly Dictionary<string, float> ViewAt = new Dictionary<string, float>(); // local seconds, for the clock between updates
        public static string LastMessage = "";
        public static float LastMessageAt;

        static void OnState(string key, string data)
        {
            // A failed unpack is logged, and the previous view stays in place.
            try { View[key] = GTable.Unpack(data); ViewAt[key] = Time.time; FefGameWindow.OnState(key); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Gaming table state: " + e.Message); }
        }

        // Coins only ever change hands HERE, on the client they belong to.
        static void OnPay(int amount, string msg)
        {
            Player p = Player.m_localPlayer;
            if (amount > 0 && p != null) GiveCoins(p, amount);
            // A message is kept in LastMessage with its time and shown top-left.
            if (!string.IsNullOrEmpty(msg)) { LastMessage = msg; LastMessageAt = Time.time; if (p != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg)); }
        }

        public static void GiveCoins(Player p, int amount)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            // Nothing is given without the Coins prefab or a positive amount.
            if (prefab == null || amount <= 0) return;
            int left = amount;
            Inventory inv = p.GetInventory();
            while (left > 0)
            {
                // Coins go in piles of at most 999, so 2500 becomes 999, 999 and 502. A pile the
                // pack can't take is spawned in front of the player instead.
                int pile = Math.Min(left, 999);
                if (inv == null || !inv.CanAddItem(prefab, pile) || !inv.AddItem(prefab, pile))
                {
                    GameObject drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    ItemDrop d = drop.GetComponent<ItemDrop>(); if (d != null) d.SetStack(pile);
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("Your pack is full - " + pile + " coins at your feet"));
                }
                left -= pile;
            }
        }

        // ---------------- views ----------------

        public static GTable ViewOf(string key) => key != null && View.TryGetValue(key, out GTable t) ? t : null;
        /// <summary>
        /// Finds the local player's seat by name alone, ignoring case. The peer id is not checked.
        /// </summary>
        public static int MySeat(GTable t)
        {
            Player p = Player.m_localPlayer;
            if (t == null || p == null) return -1;
            string n = p.GetPlayerName();
            return Array.FindIndex(t.S, (GSeat s) => !s.Empty && !s.Npc && s.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Passed through C so the name can ride inside a request line.
        /// </summary>
        public static string MyName => Player.m_localPlayer != null ? C(Player.m_localPlayer.GetPlayerName()) : "";

        public static void Watch(string key, string title)
        { Send("watch|" + key + "|" + C(title) + "|" + MyName); }

        /// <summary>
        /// Checks and removes the coins here before sending. If the server refuses the seat, it
        /// returns the buy-in with its reply. The success text is returned before the server has
        /// answered.
        /// </summary>
        public static string Sit(string key, int seat, int buyIn)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "";
            if (buyIn <= 0) return "Choose how many coins to bring.";
            if (FenringTalk.CountCoins(p) < buyIn) return "You only have " + GRules.Coins(FenringTalk.CountCoins(p)) + ".";
            if (!FenringTalk.SpendCoins(p, buyIn)) return "Couldn't take the coins.";
            Send("sit|" + key + "|" + seat + "|" + MyName + "|" + buyIn);
            return "You sit down with " + GRules.Coins(buyIn) + ".";
        }
        public static string TopUp(string key, int coins)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "";
            // Zero or negative amounts do nothing and return empty text.
            if (coins <= 0) return "";
            if (FenringTalk.CountCoins(p) < coins) return "You only have " + GRules.Coins(FenringTalk.CountCoins(p)) + ".";
            if (!FenringTalk.SpendCoins(p, coins)) return "Couldn't take the coins.";
            Send("topup|" + key + "|" + MyName + "|" + coins);
            return "";
        }
        public static void Stand(string key) { Send("stand|" + key + "|" + MyName); }
        /// <summary>
        /// Spaces in the action become field separators, and the server joins them back with
        /// spaces.
        /// </summary>
        public static void Act(string key, string action) { Send("act|" + key + "|" + MyName + "|" + action.Replace(' ', '|')); }
        public static void Deal(string key) { Send("deal|" + key + "|" + MyName); }
        public static void SitOut(string key, bool on) { Send("sitout|" + key + "|" + MyName + "|" + (on ? 1 : 0)); }
        public static void Configure(string key, string game, int ante, int small, int big, int min, int max, int buyin, int npcs)
        {
            Send("cfg|" + key + "|" + MyName + "|" + game + "|" + ante + "|" + small + "|" + big + "|" + min + "|" + max + "|" + buyin + "|" + npcs);
        }

        /// <summary>
        /// A missing field reads as 0 or empty. GTable.Int parses the number.
        /// </summary>
        static int IntField(int i, string[] f) => f.Length > i ? GTable.Int(f[i]) : 0;
        static string Field(int i, string[] f) => f.Length > i ? f[i] : "";

        // ---------------- admin ----------------

        public static void Commands()
        {
            // Lists every table the host holds. NPC names carry a * mark, followed by each stack.
            FefAdmin.Add("table list", "The gaming tables this server knows, who sits at them and what they play.", false).Local = (string[] a) =>
            {
                if (!IsServer) { FefAdmin.Out("Ask on the server (the host)."); return; }
                if (Tables.Count == 0) { FefAdmin.Out("No gaming tables in use yet."); return; }
                foreach (GTable t in Tables.Values)
                    FefAdmin.Out(t.Title + " [" + t.Key + "]: " + GTable.GameName(t.Game) + ", " + t.Stakes() + ", " + t.Phase + ", hand " + t.Hand + " - "
                        + string.Join(", ", System.Linq.Enumerable.Select(t.Occupied(), i => t.S[i].Name + (t.S[i].Npc ? "*" : "") + " " + t.S[i].Stack)));
            };
            FefAdmin.With(FefAdmin.Add("table reset", "Ends the hand at the table you're looking at (or every table with all) and pays everyone their stacks.", true),
                FefArg.Text, "all", false).Local = (string[] a) =>
            {
                if (!IsServer) { FefAdmin.Out("Run this on the host."); return; }
                // Without "all", only the table within 12 m of the admin is reset.
                bool all = a.Length > 0 && a[0] == "all";
                FefGameTable near = FefGameTable.Nearest(Player.m_localPlayer, 12f);
                int n = 0;
                foreach (GTable t in System.Linq.Enumerable.ToList(Tables.Values))
                {
                    if (!all && (near == null || near.Key != t.Key)) continue;
                    // A live hand's stake goes back (a poker bet is also counted in InPot); a shown hand is already paid.
                    for (int i = 0; i < 6; i++)
                        if (!t.S[i].Empty && !t.S[i].Npc) { if (t.Phase != "idle" && t.Phase != "show") t.S[i].Stack += Math.Max(t.S[i].Bet, t.S[i].InPot) + t.S[i].Bet2; StandUp(t, i, "is paid out by the DM"); }
                    // Each human first gets back any live stake, then StandUp pays or owes their
                    // stack. The table is then dropped, so the next request for this key starts a
                    // fresh table through Get.
                    Tables.Remove(t.Key);
                    n++;
                }
                FefAdmin.Out(n == 0 ? "No table here (stand at one, or fef table reset all)." : n + " table(s) reset.");
            };
        }
    }
}
