/*
 * Tracks which party the local character belongs to and carries party traffic between clients as
 * routed calls. A party id is made on the first invite, stored on the player and mirrored, and for
 * other players PartyOf reads the mirrored copy. Every inbound handler drops messages whose id
 * isn't the local party. Chat and console commands both go through Invite, Accept, Decline, Leave,
 * SayToParty and List, which return a reply string. Harmony patches catch chat input, pass every
 * Dice Box log line on to the party, and restore the mirror and party card when the local
 * character spawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace {
    // Parties: the party id rides on the character. Invites, party chat, pings and Dice Box rolls
    // travel as routed RPCs to the other members; chat is /p.
    public static class FefParty {
    /// <summary>
    /// The spawn patch below mirrors the stored value under this same key.
    /// </summary>
    public const string Key = "fef_party";
    public const string RpcInvite = "FEF_PartyInvite", RpcMsg = "FEF_PartyMsg", RpcRoll = "FEF_PartyRoll",
        RpcPing = "FEF_PartyPing", RpcPong = "FEF_PartyPong";
    /// <summary>
    /// Counted in Time.time seconds; Accept refuses an invite older than this.
    /// </summary>
    public const float InviteSeconds = 120f;
    /// <summary>
    /// Only one invite is held at a time; a later OnInvite overwrites an earlier one.
    /// </summary>
    static string s_pendingId, s_pendingFrom; static float s_pendingUntil;
    public static string LastChat;

    public static void Init(ConfigFile cfg) { FefPartyWindow.Init(cfg); }

    /// <summary>
    /// An empty string counts as no party, because SetParty mirrors "" when the id is cleared.
    /// </summary>
    public static string PartyOf(Player p) {
        if (p == null) return null;
        string s = p == Player.m_localPlayer ? CD.Get(p, Key, null) : CD.ReadMirror(p, Key);
        return (s == null || s == "") ? null : s;
    }
    /// <summary>
    /// Roster is emptied on every change so names from an old party don't show in List for the new
    /// one.
    /// </summary>
    static void SetParty(Player p, string id) { CD.Set(p, Key, id); CD.Mirror(p, Key, id ?? ""); Roster.Clear(); }
    public static string MyName { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""; } }

    /// <summary>
    /// Solo calls run the handlers directly with sender 0, so their own-name filters still apply;
    /// the casts assume the argument order the Register calls use.
    /// </summary>
    static void Broadcast(string rpc, params object[] args) {
        if (ZRoutedRpc.instance == null) {
            // Solo: every handler runs locally
            if (rpc == RpcInvite) OnInvite(0, (string)args[0], (string)args[1], (string)args[2]);
            else if (rpc == RpcMsg) OnMsg(0, (string)args[0], (string)args[1], (string)args[2]);
            else if (rpc == RpcRoll) OnRoll(0, (string)args[0], (string)args[1], (string)args[2]);
            else if (rpc == RpcPing) OnPing(0, (string)args[0], (string)args[1]);
            else if (rpc == RpcPong) OnPong(0, (string)args[0], (string)args[1]);
        } else ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, args);
    }
    /// <summary>
    /// Each Register is wrapped on its own, so an ArgumentException on one name doesn't skip the
    /// rest.
    /// </summary>
    public static void RegisterRpcs() {
        if (ZRoutedRpc.instance == null) return;
        try { ZRoutedRpc.instance.Register<string, string, string>(RpcInvite, OnInvite); } catch (System.ArgumentException) {}
        try { ZRoutedRpc.instance.Register<string, string, string>(RpcMsg, OnMsg); } catch (System.ArgumentException) {}
        try { ZRoutedRpc.instance.Register<string, string, string>(RpcRoll, OnRoll); } catch (System.ArgumentException) {}
        try { ZRoutedRpc.instance.Register<string, string>(RpcPing, OnPing); } catch (System.ArgumentException) {}
        try { ZRoutedRpc.instance.Register<string, string>(RpcPong, OnPong); } catch (System.ArgumentException) {}
    }
    // Remembers the last line and shows it translated in chat
    static void Say(string text) { LastChat = text; try { Chat.instance?.AddString(FefLoc.L(text)); } catch {} }

    static string Mine() { return PartyOf(Player.m_localPlayer); }

    // Everyone on the online player list plus anyone in range, without ourselves
    public static string ResolveName(string name) {
        var names = new List<string>();
        try {
            // If a lookup throws, resolution goes on with whatever names were gathered before it.
            if (ZNet.instance != null) names.AddRange(ZNet.instance.GetPlayerList().Select(i => i.m_name).Where(n => !string.IsNullOrEmpty(n)));
            names.AddRange(Player.GetAllPlayers().Where(x => x != null).Select(x => x.GetPlayerName()));
        } catch {}
        // Duplicates are removed ignoring case, and your own name is removed, so you can't invite
        // yourself this way.
        names = names.Distinct(StringComparer.OrdinalIgnoreCase).Where(n => !n.Equals(MyName, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exact, else the first and only starts-with match (lets /party invite ali find Alice)
        string exact = names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // With "Alice" and "Alina" online, "ali" matches two and yields null. A null name has no
        // exact match, and "" matches every name, so it resolves only when one other player is
        // known.
        var prefix = names.Where(n => n.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
        return prefix.Count == 1 ? prefix[0] : null;
    }

    public static string Invite(Player me, string name, bool allowSelfForTest = false) {
        if (me == null) return "no character loaded.";
        // The test flag skips resolution and uses the name verbatim, which also allows your own
        // name.
        string target = allowSelfForTest ? name : ResolveName(name);
        if (target == null) return "no player named " + name + " is online.";
        string id = PartyOf(me);
        // The inviter joins the new id before the invite goes out, so later party messages match
        // on both sides.
        if (id == null) { id = "P" + ZNet.GetUID() + "_" + DateTime.UtcNow.Ticks; SetParty(me, id); }
        // Every client gets the invite; only the one whose name matches the target acts on it.
        Broadcast(RpcInvite, target, me.GetPlayerName(), id);
        return "invited " + target + " to your party.";
    }

    public static string Accept(Player me) {
        if (me == null) return "no character loaded.";
        // An expired invite is cleared here, so a later Decline reports no invite.
        if (s_pendingId == null || Time.time > s_pendingUntil) { s_pendingId = null; return "you have no party invite (they last " + InviteSeconds + " s)."; }
        string id = s_pendingId, from = s_pendingFrom; s_pendingId = null;
        SetParty(me, id);
        // The empty sender keeps the joiner out of receivers' Roster and prints no speaker prefix.
        // It is sent after SetParty, so in solo the joiner's own copy passes the id check.
        Broadcast(RpcMsg, id, "", me.GetPlayerName() + " joined the party.");
        FefCampaign.Log("PARTY", me.GetPlayerName() + " joined " + from + "'s party");
        return "you joined " + from + "'s party.";
    }

    public static string Decline(Player me) {
        // No expiry check: an invite past its time is still reported as declined.
        if (s_pendingId == null) return "you have no party invite.";
        s_pendingId = null; return "invite declined.";
    }

    public static string Leave(Player me) {
        string id = PartyOf(me);
        if (id == null) return "you're not in a party.";
        // Sent before the id is cleared, so in solo the immediate OnMsg still matches the party.
        Broadcast(RpcMsg, id, "", me.GetPlayerName() + " left the party.");
        SetParty(me, null);
        return "you left the party.";
    }

    /// <summary>
    /// Null means success; callers print only a non-null reply.
    /// </summary>
    public static string SayToParty(Player me, string text) {
        string id = PartyOf(me);
        if (id == null) return "you're not in a party (/party invite <name>).";
        if (string.IsNullOrWhiteSpace(text)) return "say what?";
        Broadcast(RpcMsg, id, me.GetPlayerName(), text.Trim());
        return null;
    }

    // Pings the members in live range and reports who the roster read as in the party
    public static string List(Player me) {
        string id = PartyOf(me);
        if (id == null) return "you're not in a party.";
        // Roster is updated before the ping goes out, and the Broadcast only asks; replies from
        // farther members arrive later through OnPong and print in chat.
        Roster[me.GetPlayerName()] = Time.time;
        Broadcast(RpcPing, id, me.GetPlayerName());
        var names = Player.GetAllPlayers().Where(o => o != null && o != me && PartyOf(o) == id).Select(o => o.GetPlayerName()).ToList();
        // With me "Bo", nearby "Cy" and Roster keys "bo" and "Dee", the list reads "Bo, Cy, Dee",
        // because Distinct ignoring case keeps the first spelling.
        return "your party: " + string.Join(", ", new[] { me.GetPlayerName() }.Concat(names).Concat(Roster.Keys).Distinct(StringComparer.OrdinalIgnoreCase)) + " (members farther away answer in chat in a moment).";
    }

    /// <summary>
    /// Member names with the Time.time they were last heard from, keyed ignoring case.
    /// </summary>
    public static readonly Dictionary<string, float> Roster = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

    // ---- Inbound ----
    static void OnInvite(long sender, string target, string from, string id) {
        var me = Player.m_localPlayer;
        if (me == null || !target.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) return;
        // An invite to the party you're already in is ignored.
        if (PartyOf(me) == id) return;
        s_pendingId = id; s_pendingFrom = from; s_pendingUntil = Time.time + InviteSeconds;
        me.Message(MessageHud.MessageType.Center, FefLoc.L(from + " invites you to their party"));
        Say("<color=#7fd0ff>[Party]</color> " + from + " invites you to their party. Type /party accept or /party decline.");
    }
    static void OnMsg(long sender, string id, string from, string text) {
        // Outside a party Mine() is null, so every message is dropped.
        if (id != Mine()) return;
        if (!string.IsNullOrEmpty(from)) Roster[from] = Time.time;
        Say("<color=#7fd0ff>[Party]</color> " + (string.IsNullOrEmpty(from) ? "" : from + ": ") + text);
    }
    static void OnRoll(long sender, string id, string from, string line) {
        // Your own rolls are skipped because they're already in the local log.
        if (id != Mine() || from.Equals(MyName, StringComparison.OrdinalIgnoreCase)) return;
        Roster[from] = Time.time;
        // Straight onto the log, not through Add (that one is also the outbound hook; ShareRoll's
        // echo guard stops the loop, but there's no reason to broadcast a received roll back out)
        FefDiceLog.Lines.Add(DateTime.Now.ToString("HH:mm:ss") + "  [" + from + "] " + line);
        // The log is capped at 80 lines, dropping the oldest first.
        if (FefDiceLog.Lines.Count > 80) FefDiceLog.Lines.RemoveAt(0);
    }
    static void OnPing(long sender, string id, string from) {
        if (id != Mine()) return;
        Roster[from] = Time.time;
        // Only other members' pings get a pong, so your own ping's echo isn't answered.
        if (!from.Equals(MyName, StringComparison.OrdinalIgnoreCase)) Broadcast(RpcPong, id, MyName);
    }
    static void OnPong(long sender, string id, string name) {
        if (id != Mine() || name.Equals(MyName, StringComparison.OrdinalIgnoreCase)) return;
        Roster[name] = Time.time;
        Say("<color=#7fd0ff>[Party]</color> member: " + name);
    }

    // ---- The Dice Box <-> the party ----
    // Called after FefDiceLog.Add. Own guards: the hook can re-enter, and a party can't flood
    // each other's chat (at most four rolls a second).
    static bool s_relaying; static float s_rollWindow; static int s_rollCount;
    /// <summary>
    /// The window opens on the first roll after the last one expired. Rolls at 10.0, 10.2, 10.3,
    /// 10.5 and 10.6 send the first four and drop the fifth; a roll at 11.1 starts a new window.
    /// </summary>
    public static void ShareRoll(string line) {
        if (s_relaying || string.IsNullOrEmpty(line)) return;
        var me = Player.m_localPlayer; string id = PartyOf(me);
        if (id == null) return;
        if (Time.time > s_rollWindow) { s_rollWindow = Time.time + 1f; s_rollCount = 0; }
        if (++s_rollCount > 4) return;
        s_relaying = true;
        // finally resets the flag even if Broadcast throws, or every later roll would be blocked.
        try { Broadcast(RpcRoll, id, me.GetPlayerName(), line); } finally { s_relaying = false; }
    }

    /// <summary>
    /// Console replies get the "fef: " prefix; party say prints only errors.
    /// </summary>
    public static void Commands() {
        FefAdmin.With(FefAdmin.Add("party invite", "Invite a player to your party.", false),
            FefArg.Text, "player", true).Local = a => FefAdmin.Out("fef: " + Invite(Player.m_localPlayer, a[0]));
        FefAdmin.Add("party accept", "Join the party you were invited to.", false).Local = a => FefAdmin.Out("fef: " + Accept(Player.m_localPlayer));
        FefAdmin.Add("party decline", "Turn down a party invite.", false).Local = a => FefAdmin.Out("fef: " + Decline(Player.m_localPlayer));
        FefAdmin.Add("party leave", "Leave your party.", false).Local = a => FefAdmin.Out("fef: " + Leave(Player.m_localPlayer));
        FefAdmin.Add("party list", "Who's in your party.", false).Local = a => FefAdmin.Out("fef: " + List(Player.m_localPlayer));
        FefAdmin.With(FefAdmin.Add("party say", "Party chat (same as /p in chat).", false),
            FefArg.Text, "text", true).Local = a => { string e = SayToParty(Player.m_localPlayer, string.Join(" ", a)); if (e != null) FefAdmin.Out("fef: " + e); };
        FefPartyWindow.Commands();
    }

    // Chat lines: /p <text> (party chat), /pin <text> (party map pin) and /party ...
    public static bool HandleChat(string text) {
        // Returns true when the line was handled here and must not go on as normal chat.
        var me = Player.m_localPlayer;
        if (me == null || string.IsNullOrEmpty(text)) return false;
        string t = text.Trim();
        // 5 and 3 are the lengths of the "/pin " and "/p " prefixes that are cut off.
        if (t.StartsWith("/pin ", StringComparison.OrdinalIgnoreCase)) { Say("<color=#7fd0ff>[Party]</color> " + FefCampaign.PartyPin(t.Substring(5).Trim())); return true; }
        if (t.StartsWith("/p ", StringComparison.OrdinalIgnoreCase)) { string e = SayToParty(me, t.Substring(3)); if (e != null) Say(e); return true; }
        // Only a bare "/party" or "/party " plus text is taken; something like "/partyx" falls
        // through to normal chat.
        if (!t.Equals("/party", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("/party ", StringComparison.OrdinalIgnoreCase)) return false;
        // The limit of 3 keeps multi-word names whole: "/party invite Big Al" gives "/party",
        // "invite", "Big Al".
        var a = t.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "", rest = a.Length > 2 ? a[2] : "";
        string r;
        switch (sub) {
            case "invite": r = rest.Length == 0 ? "usage: /party invite <name>" : Invite(me, rest); break;
            case "accept": r = Accept(me); break;
            case "decline": r = Decline(me); break;
            case "leave": r = Leave(me); break;
            case "list": r = List(me); break;
            case "window": FefPartyWindowSettings.Open(); r = "party window settings opened."; break;
            default: r = "/party invite <name>, /party accept, /party decline, /party leave, /party list, /party window (card settings), /p <message> (party chat), /pin <text> (party map pin)"; break;
        }
        Say("<color=#7fd0ff>[Party]</color> " + r); return true;
    }
    }

    [HarmonyPatch(typeof(Chat), "InputText")]
    public static class FefParty_Chat_Patch {
        /// <summary>
        /// In Harmony a higher priority runs earlier, so this prefix comes before default-priority
        /// prefixes.
        /// </summary>
        [HarmonyPriority(600)]
        static bool Prefix(Chat __instance) {
            // The input field and its text property are read by reflection; a null text makes
            // HandleChat return false and chat runs as usual.
            object msg = Traverse.Create(__instance).Field("m_input").GetValue();
            string text = msg?.GetType().GetProperty("text")?.GetValue(msg, null) as string;
            // Returning false skips the original InputText, so a handled command isn't also sent
            // as chat.
            return !FefParty.HandleChat(text);
        }
    }

    // Every roll the Dice Box makes, outbound to the party
    [HarmonyPatch(typeof(FefDiceLog), nameof(FefDiceLog.Add))]
    public static class FefParty_DiceShare_Patch {
        /// <summary>
        /// Errors are swallowed so a party failure can't break FefDiceLog.Add.
        /// </summary>
        static void Postfix(string line) { try { FefParty.ShareRoll(line); } catch {} }
    }

    // The party id mirror onto the local player instance, and the card, once the character exists
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class FefParty_Spawned_Patch {
        static void Postfix(Player __instance) {
            // Remote player instances are skipped; only the local character has a stored id to
            // mirror.
            if (__instance != Player.m_localPlayer) return;
            // The stored id, or "" when none, is mirrored again, so other clients can read it
            // through PartyOf.
            CD.Mirror(__instance, FefParty.Key, CD.Get(__instance, FefParty.Key, ""));
            // The check keeps a second spawn from adding a second card component.
            if (__instance.GetComponent<FefPartyGui>() == null) __instance.gameObject.AddComponent<FefPartyGui>();
        }
    }
}
