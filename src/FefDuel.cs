/*
 * Runs one-on-one duels between two players, or between a player and a creature, keeping each
 * side's claim (opponent id, start time, strikes-first flag) in that character's ZDO so every
 * machine agrees. A challenge to a player travels as an ask line over the FEF_Duel routed RPC, and
 * accepting calls Begin. Begin rolls initiative, marks both sides and broadcasts a go line. The
 * two Harmony prefixes at the end use Allows to refuse blows across duel lines and Cap to stop the
 * finishing blow at 1 health and call End. End clears the claims and broadcasts an end line, on
 * which the server settles the bets that bet lines added to the pot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace FairyRace;

// fef duel - a formal one-on-one fight between two players, or a player and a creature.
//
// A challenge is declared, everyone nearby sees it begin, and it ends when one side yields or is beaten.
//
// HOW. The two fight with ordinary damage; the duel only decides which blows may land:
//
//   - Character.Damage prefix: a hit between the two contestants is made to ignore the PvP setting, a hit
//     from a contestant on anyone else (or on a contestant by anyone else) is refused, and the one who does
//     not strike first must wait out a short grace period. Anything else passes unchanged.
//
//   - Character.ApplyDamage prefix: the blow that would kill the loser is capped to leave them on 1 health
//     and the duel ends there.
//
// They are DUELLING when both carry a claim naming the other - written into the ZDO, so every machine reads
// the same claim.
public static class FefDuel
{
    /// <summary>
    /// Name of the routed RPC that carries every pipe-separated duel message handled by On.
    /// </summary>
    public const string Rpc = "FEF_Duel";
    /// <summary>
    /// ZDO key holding the opponent's ZDO uid as a string; an empty value means no claim.
    /// </summary>
    public const string ZVs = "fef_duel_vs";
    /// <summary>
    /// ZDO key holding the network time in seconds when the claim was written; the grace period
    /// counts from it.
    /// </summary>
    public const string ZStart = "fef_duel_start";
    /// <summary>
    /// ZDO key that is true on the side that strikes first.
    /// </summary>
    public const string ZFirst = "fef_duel_first";

    // How long the one who does not strike first must wait before their first blow lands.
    public const float FirstBlowWait = 3.0f;

    /// <summary>
    /// Local counters of duels begun, duels ended, blows refused by Allows, and finishing blows
    /// capped by Cap.
    /// </summary>
    public static int Started;
    public static int Ended;
    public static int Blocked;
    public static int Yields;
    /// <summary>
    /// Text of the last begin or end announcement, which Yield also returns.
    /// </summary>
    public static string LastLine = "";
    public static string LastWinner = "";
    public static string LastLoser = "";

    private static ZDO Z(Character c)
    {
        // Null unless the character has a valid network view, so a character without one is
        // treated as having no claim.
        return c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
    }

    private static string Id(Character c)
    {
        ZDO z = Z(c);
        // The ZDO uid string is the form ZVs stores, so both sides of a claim are compared in it.
        return z == null ? "" : z.m_uid.ToString();
    }

    // Who is this character fighting. Null when nobody is - a claim that names someone who is no longer there is
    // treated as no claim, so a duel cannot be left stuck on a character.
    public static Character OpponentOf(Character c)
    {
        ZDO z = Z(c);
        if (z == null) return null;
        string vs = z.GetString(ZVs);
        if (vs.Length == 0) return null;
        // A match needs the claim to point both ways: the other character must carry this
        // character's id in its own ZVs. If A names B but B has cleared its claim, the result is
        // null and A counts as free even though its ZDO still holds B's id.
        return Character.GetAllCharacters().FirstOrDefault(o => o != null && o != c && Id(o) == vs && Z(o)?.GetString(ZVs) == Id(c));
    }

    public static bool InDuel(Character c) => OpponentOf(c) != null;

    public static bool Duelling(Character a, Character b)
    {
        return a != null && b != null && OpponentOf(a) == b;
    }

    // The claim is written straight into the ZDO; ownership is claimed first so the write carries to other machines.
    private static void Mark(Character c, Character vs, bool first)
    {
        ZDO z = Z(c);
        if (z == null) return;
        // Ownership is taken before the Set calls so the writes are made by the owning peer.
        if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
        // Passing null for vs clears the claim, leaving an empty opponent id, a start time of zero
        // and a false first flag.
        z.Set(ZVs, vs != null ? Id(vs) : "");
        z.Set(ZStart, vs != null ? (float)ZNet.instance.GetTimeSeconds() : 0f);
        z.Set(ZFirst, first);
    }

    private static string NameOf(Character c)
    {
        // These names are what RPC lines, bets and settlement are matched on.
        return c is Player p ? p.GetPlayerName() : Localization.instance == null ? c.m_name : Localization.instance.Localize(c.m_name);
    }

    // fef duel <player or creature> - challenge someone.
    public static string Challenge(Player me, string who)
    {
        if (me == null) return "fef: no character loaded.";
        if (InDuel(me)) return "You're already in a duel.";
        who = (who ?? "").Trim();
        if (who.Length == 0) return "Challenge whom? fef duel <player or creature nearby>.";
        // Player names must match exactly, ignoring case, and players are tried before any
        // creature.
        Player other = Player.GetAllPlayers().FirstOrDefault(p => p != me && p.GetPlayerName().Equals(who, StringComparison.OrdinalIgnoreCase));
        if (other != null)
        {
            // A player must be within 30 units; the ask line goes to every peer and waits for
            // acceptance, so nothing is marked yet.
            if (Vector3.Distance(other.transform.position, me.transform.position) > 30f) return other.GetPlayerName() + " is too far away to hear the challenge.";
            Send("ask|" + me.GetPlayerName() + "|" + other.GetPlayerName());
            return "You throw down the gauntlet before " + other.GetPlayerName() + ".";
        }
        // Otherwise the nearest creature whose name contains it.
        Character creature = Character.GetAllCharacters()
            .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, me.transform.position) < 15f && NameOf(c).IndexOf(who, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault();
        // Creatures are matched by name fragment within 15 units, nearest first, and the duel
        // begins at once with no acceptance.
        if (creature == null) return "Nobody called " + who + " is near enough to duel.";
        if (InDuel(creature)) return NameOf(creature) + " is already duelling.";
        return Begin(me, creature);
    }

    // The fight itself. Initiative: d20 + Dexterity (a creature counts +2), and the higher strikes first.
    public static string Begin(Character a, Character b)
    {
        // Both dice come from RollD20 with a zero bonus, and the Dexterity modifier or a flat 2 is
        // added here. Ties go to a: rolls of 12 and 10 with +1 and +3 give 13 against 13, so a
        // strikes first.
        int da = FifthEdCombat.RollD20(0, out _), db = FifthEdCombat.RollD20(0, out _);
        int ia = da + (a is Player pa ? FifthEd.Mod(pa, Abil.DEX) : 2);
        int ib = db + (b is Player pb ? FifthEd.Mod(pb, Abil.DEX) : 2);
        bool aFirst = ia >= ib;
        // Only a character this machine owns, or any creature, is marked here; a remote player's
        // own machine marks it when the go line arrives.
        if (a.m_nview.IsOwner() || a is not Player) Mark(a, b, aFirst);
        if (b.m_nview.IsOwner() || b is not Player) Mark(b, a, !aFirst);
        Started++;
        LastLine = "A duel! " + NameOf(a) + " (initiative " + ia + ") against " + NameOf(b) + " (initiative " + ib + ")"
                   + " - " + (aFirst ? NameOf(a) : NameOf(b)) + " strikes first.";
        FefDiceLog.Add(LastLine);
        // Between two players the go line lets the remote machine mark its side and announce
        // everywhere; with a creature both sides were already marked above, so the announcement
        // stays local.
        if (a is Player && b is Player) Send("go|" + NameOf(a) + "|" + NameOf(b) + "|" + (aFirst ? "1" : "0") + "|" + LastLine);
        else Announce(LastLine);
        // A new duel starts with an empty pot.
        lock (s_pot) s_pot.Clear();
        return LastLine;
    }

    // Accept or decline a pending challenge.
    public static string Accept(Player me, bool yes)
    {
        // Only the player named in the last ask line that reached this machine can answer, and the
        // pending challenge is cleared before either answer, so it can be answered once.
        if (s_challenged != me.GetPlayerName() || s_challenger == null) return "Nobody has challenged you.";
        Player other = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == s_challenger);
        string was = s_challenger;
        s_challenged = null; s_challenger = null;
        // A decline is sent as a say line that only the challenger's machine displays.
        if (!yes) { Send("say|" + was + "|" + me.GetPlayerName() + " declines your challenge."); return "You decline."; }
        if (other == null) return was + " is gone.";
        // The accepting player is passed as a, so a tie in initiative goes to them.
        return Begin(me, other);
    }

    public static void End(Character winner, Character loser, string how)
    {
        Ended++;
        LastWinner = NameOf(winner);
        LastLoser = NameOf(loser);
        LastLine = LastLoser + " " + how + " - " + LastWinner + " wins the duel!";
        // Each claim is cleared here only where this machine owns it or it is a creature; the end
        // line lets the other player's machine clear its own.
        if (winner.m_nview.IsOwner() || winner is not Player) Mark(winner, null, false);
        if (loser.m_nview.IsOwner() || loser is not Player) Mark(loser, null, false);
        // Tell every machine; the server pays the bets.
        Send("end|" + LastWinner + "|" + LastLoser + "|" + LastLine);
        FefCampaign.Log("DUEL", LastLine);
    }

    // fef duel yield - give the duel to the opponent.
    public static string Yield(Player me)
    {
        // Yielding ends the duel with the opponent as winner.
        Character other = OpponentOf(me);
        if (other == null) return "You're not in a duel.";
        End(other, me, "yields");
        return LastLine;
    }

    // ------------------------------------------------------------------ The stopping

    // True if this blow may land. A blow between the two duellists is also made to ignore the PvP setting.
    public static bool Allows(Character target, HitData hit)
    {
        Character a = hit == null ? null : hit.GetAttacker();
        // Blows with no attacker, and self-inflicted blows, always land.
        if (a == null || a == target) return true;
        // When neither side is in any duel, the blow is left untouched, PvP rules included.
        bool targetDuels = InDuel(target), attackerDuels = InDuel(a);
        if (!targetDuels && !attackerDuels) return true;
        // A contestant's blows land only on their opponent, and only the opponent's blows land on them.
        if (!Duelling(a, target)) { Blocked++; return false; }
        // The one who does not strike first waits out the grace period after the duel began.
        ZDO z = Z(a);
        // The grace check reads the attacker's own claim. A second striker whose duel began at
        // network time 100 has blows refused until 103, while a first striker's ZFirst is true and
        // is never held.
        if (z != null && !z.GetBool(ZFirst) && ZNet.instance.GetTimeSeconds() < z.GetFloat(ZStart) + FirstBlowWait)
        {
            Blocked++;
            return false;
        }
        // Set only between the two duellists, so their blows land even where the PvP setting would
        // otherwise stop them.
        hit.m_ignorePVP = true;
        return true;
    }

    // A blow that would take the loser below 1 health is scaled down to leave them on 1, and the duel is then
    // ENDED as beaten - a yield, not a death.
    public static void Cap(Character target, HitData hit)
    {
        Character a = hit == null ? null : hit.GetAttacker();
        // Only blows between the two current duellists are capped.
        if (a == null || !Duelling(a, target)) return;
        // The target's received-rate multiplier is already applied by the time ApplyDamage runs, so the
        // finishing blow is estimated in the same damage it will actually resolve as.
        float dmg = hit.GetTotalDamage(), hp = target.GetHealth() - 1f;
        // hp is the health above 1, and a smaller blow leaves the duel running. With 20 health and
        // a 30-point blow, hp is 19 and the blow is scaled by 19/30 to 19, leaving exactly 1.
        if (dmg < hp) return;
        // A target already at or below 1 health, or a non-positive total, zeroes the blow instead
        // of dividing.
        hit.ApplyModifier(hp <= 0f || dmg <= 0f ? 0f : hp / dmg);
        Yields++;
        // The attacker whose blow was capped is recorded as the winner.
        End(a, target, "is beaten and yields");
    }

    // ------------------------------------------------------------------ The wagers

    public static int Pot
    {
        // Sum of the stakes currently held in this machine's pot.
        get { lock (s_pot) return s_pot.Sum(b => b.Coins); }
    }

    public static string PlaceBet(Player me, string side, int coins)
    {
        // The side is the first duelling character whose name contains the text, ignoring case; an
        // empty or null side matches any duellist.
        Character duellist = Character.GetAllCharacters().Where(c => c != null && InDuel(c)).ToList().FirstOrDefault(c => NameOf(c).IndexOf(side ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        if (duellist == null) return "There's no duel with " + side + " in it.";
        if (InDuel(me)) return "Duellists don't bet on their own fight.";
        if (coins <= 0) return "Bet how many coins?";
        // Coins are taken from the bettor here, before the bet line is sent; the self-test skips
        // the spend.
        if (!FairySelfTest.Running && !FenringTalk.SpendCoins(me, coins)) return "You don't have " + coins + " coins.";
        // The bet names the duellist by NameOf, and only the server's handler adds it to a pot.
        Send("bet|" + me.GetPlayerName() + "|" + NameOf(duellist) + "|" + coins);
        return "You put " + coins + " coins on " + NameOf(duellist) + ".";
    }

    public static void AddBet(string bettor, string side, int coins, long peer)
    {
        // Peer is the sender of the bet line and is used later to route the payout.
        lock (s_pot) s_pot.Add(new Bet { Bettor = bettor, Side = side, Coins = coins, Peer = peer });
    }

    // A bet on the winner is paid double; every other bet is lost.
    public static Dictionary<string, int> Settle(string winner)
    {
        var paid = new Dictionary<string, int>();
        List<Bet> pot;
        // The pot is copied and emptied under the lock, so each bet is settled at most once.
        lock (s_pot) { pot = s_pot.ToList(); s_pot.Clear(); }
        // Side is compared with the winner's name exactly, so the name in the end line must equal
        // the name recorded with the bet.
        foreach (Bet b in pot.Where(b => b.Side == winner))
        {
            // Winnings are totalled per bettor: two 5-coin bets on the winner give that bettor 20.
            paid[b.Bettor] = (paid.TryGetValue(b.Bettor, out int p) ? p : 0) + b.Coins * 2;
            string msg = "Your bet on " + winner + " pays " + b.Coins * 2 + " coins!";
            if (!FairySelfTest.Running)
            {
                // A bet placed from this machine, or any bet when networking is absent, is paid to
                // the local player; other bets are paid to the betting peer through FEF_GamePay.
                if (ZRoutedRpc.instance == null || ZNet.instance == null || b.Peer == ZNet.GetUID()) { if (Player.m_localPlayer != null) FefGames.GiveCoins(Player.m_localPlayer, b.Coins * 2); }
                else ZRoutedRpc.instance.InvokeRoutedRPC(b.Peer, "FEF_GamePay", b.Coins * 2, msg);
            }
        }
        return paid;
    }

    // ------------------------------------------------------------------ Networking

    public static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null) return;
        // An ArgumentException from Register is swallowed, so a repeated call does not throw;
        // exceptions inside a handler are logged, not thrown.
        try { ZRoutedRpc.instance.Register<string>(Rpc, (sender, line) => { try { On(sender, line); } catch (Exception e) { Jotunn.Logger.LogWarning("duel: " + e); } }); } catch (ArgumentException) { }
    }

    private static void Send(string line)
    {
        // Without routed RPC the line is handled directly as if this peer sent it, so play on one
        // machine still works.
        if (ZRoutedRpc.instance == null) { On(ZNet.instance != null ? ZNet.GetUID() : 0, line); return; }
        // Target 0 sends to everybody, and each machine's On decides by name whether the line
        // concerns it.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, line);
    }

    /// <summary>
    /// The pending challenge on this machine: who challenged and who was challenged, set by an ask
    /// line and cleared by Accept.
    /// </summary>
    private static string s_challenger, s_challenged;

    /// <summary>
    /// With no ZNet at all this machine counts as the server, so it keeps the pot and settles bets.
    /// </summary>
    private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();
    private static string MyName => Player.m_localPlayer == null ? "" : Player.m_localPlayer.GetPlayerName();

    private static void On(long sender, string line)
    {
        // Field 0 picks the message kind; each case checks the field count before reading, and
        // unknown kinds are ignored.
        string[] f = line.Split('|');
        switch (f[0])
        {
            case "ask":
                // Only the challenged player's machine stores the challenge and shows the prompt.
                if (f.Length > 2 && f[2] == MyName)
                {
                    s_challenger = f[1]; s_challenged = f[2];
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, FefLoc.L(f[1] + " challenges you to a duel! fef duel accept, or fef duel decline."), 0, null);
                }
                break;
            case "go":
                if (f.Length > 4)
                {
                    if (f[1] == MyName || f[2] == MyName)
                    {
                        Player mineP = Player.m_localPlayer;
                        Player other = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == (f[1] == MyName ? f[2] : f[1]));
                        // The local player marks itself against the other player and strikes first
                        // when named first with flag 1, or named second with flag 0; a player
                        // already holding a mutual claim is left as is.
                        if (other != null && OpponentOf(mineP) == null) Mark(mineP, other, (f[1] == MyName) == (f[3] == "1"));
                    }
                    Announce(f[4]);
                    // The server empties its pot when a duel between players starts, as Begin does
                    // locally.
                    if (IsServer) lock (s_pot) s_pot.Clear();
                }
                break;
            case "end":
                if (f.Length > 3)
                {
                    Player m = Player.m_localPlayer;
                    // Clears the local player's claim only if that player is named in the end line
                    // and still holds a claim.
                    if (m != null && (f[1] == MyName || f[2] == MyName) && Z(m)?.GetString(ZVs).Length > 0)
                        Mark(m, null, false);
                    Announce(f[3]);
                    // The server settles bets by the winner's name in field 1.
                    if (IsServer) Settle(f[1]);
                }
                break;
            case "bet":
                // An unparsable amount records a zero-coin bet, and sender becomes the bet's Peer.
                if (IsServer && f.Length > 3) AddBet(f[1], f[2], int.TryParse(f[3], out int c) ? c : 0, sender);
                break;
            case "say":
                // A say line is shown only on the machine of the player named in field 1.
                if (f.Length > 2 && f[1] == MyName) Player.m_localPlayer.Message(MessageHud.MessageType.Center, FefLoc.L(f[2]), 0, null);
                break;
        }
    }

    private static void Announce(string line)
    {
        Player p = Player.m_localPlayer;
        if (p != null && !FairySelfTest.Running) p.Message(MessageHud.MessageType.Center, FefLoc.L(line), 0, null);
        // Errors from the chat window are swallowed so they cannot interrupt the caller.
        try { Chat.instance?.AddString(FefLoc.L("<color=#ffc864>[Duel]</color> " + line)); } catch { }
    }

    public static string Status(Player me)
    {
        // Every duel nearby, each pair listed once.
        var shown = Character.GetAllCharacters().Where(c => c != null && InDuel(c)).ToList();
        if (shown.Count == 0) return "No duel is being fought nearby. fef duel <name> issues a challenge.";
        // Both sides are marked as done, so each pair is listed once: after A is listed against B,
        // B is skipped.
        var done = new HashSet<Character>();
        var parts = new List<string>();
        foreach (Character c in shown)
        {
            if (done.Contains(c)) continue;
            Character o = OpponentOf(c);
            done.Add(c); done.Add(o);
            parts.Add(NameOf(c) + " (" + c.GetHealth().ToString("0") + " hp) against " + NameOf(o) + " (" + o.GetHealth().ToString("0") + " hp)");
        }
        return string.Join("\n", parts) + (Pot > 0 ? "\nThe pot: " + Pot + " coins." : "");
    }

    /// <summary>
    /// One stake: the bettor's name, the name of the duellist backed, the coins, and the peer id to
    /// pay.
    /// </summary>
    private class Bet { public string Bettor, Side; public int Coins; public long Peer; }
    /// <summary>
    /// Touched by both RPC handlers and commands, so every access takes a lock on it.
    /// </summary>
    private static readonly List<Bet> s_pot = new List<Bet>();

    public static void Commands()
    {
        FefAdmin.With(FefAdmin.Add("duel", "Formal duels: fef duel <name> | accept | decline | yield | bet <duellist> <coins> | status.", false),
                FefArg.Text, "what", false, FefArg.Text, "more", false)
            .Local = a =>
            {
                Player me = Player.m_localPlayer;
                if (me == null) { FefAdmin.Out("fef: no character loaded."); return; }
                // No argument shows status; the subcommand word is lowercased, but names keep
                // their case.
                string sub = a.Length == 0 ? "status" : a[0].ToLowerInvariant();
                if (sub == "status") { FefAdmin.Out(Status(me)); return; }
                if (sub == "accept") { FefAdmin.Out(Accept(me, true)); return; }
                if (sub == "decline") { FefAdmin.Out(Accept(me, false)); return; }
                if (sub == "yield") { FefAdmin.Out(Yield(me)); return; }
                if (sub == "bet")
                {
                    // The last argument is the coin count and everything between bet and it is the
                    // duellist's name, so "bet Big Troll 10" puts 10 coins on Big Troll.
                    if (a.Length < 3 || !int.TryParse(a[a.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int coins)) { FefAdmin.Out("fef duel bet <duellist> <coins>"); return; }
                    FefAdmin.Out(PlaceBet(me, string.Join(" ", a.Skip(1).Take(a.Length - 2)), coins));
                    return;
                }
                // Any other first word is taken as the start of a name to challenge, with all the
                // arguments joined.
                FefAdmin.Out(Challenge(me, string.Join(" ", a)));
            };
    }
}

// A contestant's blow on anything but the other is stopped before it lands - so a challenged creature is
// hit only by its duellist.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefDuel_Damage_Patch
{
    /// <summary>
    /// High priority orders this before default-priority prefixes on Damage.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Character __instance, HitData hit)
    {
        // An exception lets the blow land rather than blocking it.
        try { return FefDuel.Allows(__instance, hit); }
        catch (Exception e) { Jotunn.Logger.LogWarning("duel: " + e.Message); return true; }
    }
}

// When the blow that would BEAT a duellist arrives, it is capped to 1 health so they are beaten
// rather than killed - only then, so no other damage is moved.
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class FefDuel_Yield_Patch
{
    /// <summary>
    /// Runs before ApplyDamage resolves the hit, so the scaled HitData is what gets applied.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
        // On an exception the blow is logged and applied unscaled.
        try { FefDuel.Cap(__instance, hit); }
        catch (Exception e) { Jotunn.Logger.LogWarning("duel: " + e.Message); }
    }
}
