/*
 * Gives players a party: a party id string stored on each member and presented to other clients,
 * so membership can be checked locally. Invites, party chat, shared dice-log lines and roster
 * pings are broadcast to every peer, and each receiver keeps only lines whose party id matches its
 * own. Harmony patches catch /party, /p and /pin before they become public chat, share each new
 * dice-log line, and republish the id and add the party card when the local player spawns. On the
 * server, each party id maps to one shared chest record that a member must lock with Open before
 * Commit will accept a versioned save. Every save rewrites a tab-separated file next to the world,
 * and the first Get after startup or a path change loads that file.
 */
namespace FairyRace
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Parties. A party is an id string ("P"+uid+"_"+ticks) replicated with CD.Mirror onto
    /// every member, so other code can ask "who am I in a party with?" without an RPC.
    /// Invite / chat / dice-log / ping lines are sent to every peer and every client
    /// filters them by party id.
    /// </summary>
    public static class FefParty
    {
        /// <summary>
        /// The same key is read back from a peer's character ZDO in DefaultMember, and the spawn
        /// patch spells it out literally, so all three uses must stay equal.
        /// </summary>
        public const string Key = "fef_party";
        public const string RpcInvite = "FEF_PartyInvite"; // (target name, from name, id)
        public const string RpcMsg = "FEF_PartyMsg"; // (party id, from name, text); empty from = system line
        public const string RpcRoll = "FEF_PartyRoll"; // (party id, roller name, dice line)
        public const string RpcPing = "FEF_PartyPing"; // (party id, member name)
        public const string RpcPong = "FEF_PartyPong"; // (party id, member name)
        /// <summary>
        /// Measured in Time.time seconds: an invite received at t=300 can be accepted until t=420.
        /// </summary>
        public const float InviteSeconds = 120f;

        /// <summary>
        /// Only one pending invite is kept; a newer invite overwrites the sender and expiry of an
        /// older one.
        /// </summary>
        private static string s_pendingId;
        private static string s_pendingFrom;
        private static float s_pendingUntil;
        /// <summary>
        /// Holds the text of the last Say call, set even when no chat window could show it.
        /// </summary>
        public static string LastChat;
        /// <summary>
        /// Maps a member name to the Time.time it was last heard from, case-insensitively. Only
        /// SetParty clears it, so List shows everyone heard since the last join or leave.
        /// </summary>
        public static readonly Dictionary<string, float> Roster =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // ---- config ----

        /// <summary>Binds the party window settings.</summary>
        public static void Init(ConfigFile cfg)
        {
            FefPartyWindow.Init(cfg);
        }

        // ---- the party id on any player ----

        /// <summary>Party id replicated onto any player (local truth for locals,
        /// mirror for remotes), or null if unaffiliated.</summary>
        public static string PartyOf(Player p)
        {
            if (p == null) return null;
            // The local player and remote players are read through different calls; in both cases
            // an empty value becomes null on the next line, so "" and null both mean no party.
            string v = p == Player.m_localPlayer ? CD.Get(p, Key, null) : CD.ReadMirror(p, Key);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Leaving passes null, which is stored as is but published as "", which PartyOf on any
        /// client turns back into null.
        /// </summary>
        private static void SetParty(Player p, string id)
        {
            CD.Set(p, Key, id); // the field is the truth; the mirror presents it
            CD.Mirror(p, Key, id ?? "");
            Roster.Clear(); // a new party means a new circle
        }

        public static string MyName
        {
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""; }
        }

        /// <summary>
        /// The args must be in the order each handler takes them, because the direct-delivery
        /// branch casts them by position.
        /// </summary>
        private static void Broadcast(string rpc, params object[] args)
        {
            if (ZRoutedRpc.instance == null)
            {
                // No routed-RPC manager this session: deliver on the spot.
                if (rpc == RpcInvite) OnInvite(0L, (string)args[0], (string)args[1], (string)args[2]);
                else if (rpc == RpcMsg) OnMsg(0L, (string)args[0], (string)args[1], (string)args[2]);
                else if (rpc == RpcRoll) OnRoll(0L, (string)args[0], (string)args[1], (string)args[2]);
                else if (rpc == RpcPing) OnPing(0L, (string)args[0], (string)args[1]);
                else if (rpc == RpcPong) OnPong(0L, (string)args[0], (string)args[1]);
                return;
            }
            // Everybody includes this client, so the sender also runs its own handler; OnRoll,
            // OnPing and OnPong skip lines from the local name for that reason.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, args);
        }

        /// <summary>
        /// Does nothing without a routed-RPC manager. Each registration has its own try, so an
        /// ArgumentException from one doesn't stop the others.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string, string, string>(RpcInvite, new Action<long, string, string, string>(OnInvite));
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string, string, string>(RpcMsg, new Action<long, string, string, string>(OnMsg));
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string, string, string>(RpcRoll, new Action<long, string, string, string>(OnRoll));
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string, string>(RpcPing, new Action<long, string, string>(OnPing));
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string, string>(RpcPong, new Action<long, string, string>(OnPong));
            }
            catch (ArgumentException) { }
        }

        private static void Say(string text)
        {
            // LastChat is set before the chat call, so it holds the text even if the chat window
            // is missing or throws.
            LastChat = text;
            try { Chat.instance?.AddString(FefLoc.L(text)); }
            catch { } // no chat window yet (client still booting)
        }

        private static string Mine()
        {
            return PartyOf(Player.m_localPlayer);
        }

        /// <summary>Resolve a typed name against everyone this client can see: first
        /// an exact match, then a unique prefix. Null when nobody, or several, fit.</summary>
        public static string ResolveName(string name)
        {
            // Example: visible names Astrid, Asta and Bjorn. "bjorn" matches exactly, "bj" is a
            // unique prefix giving Bjorn, and "ast" fits two names and gives null. A null name
            // matches no exact entry, and every name starts with "", so the result is the only
            // other visible player if there is exactly one.
            List<string> names = new List<string>();
            try
            {
                // ZNet.GetPlayerList covers players beyond the local loader's range;
                // Player.GetAllPlayers covers the loaded characters.
                if (ZNet.instance != null)
                    names.AddRange(ZNet.instance.GetPlayerList().Select(i => i.m_name).Where(n => !string.IsNullOrEmpty(n)));
                // If either source throws, the catch keeps whatever names were gathered before it.
                names.AddRange(Player.GetAllPlayers().Where(x => x != null).Select(x => x.GetPlayerName()));
            }
            catch { }
            // Merges both sources case-insensitively and drops the local player, so you can never
            // resolve your own name; Invite's test flag skips resolution for that case.
            names = names.Distinct(StringComparer.OrdinalIgnoreCase)
                         .Where(n => !n.Equals(MyName, StringComparison.OrdinalIgnoreCase)).ToList();
            string exact = names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            List<string> fuzzy = names.Where(n => n.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            return fuzzy.Count == 1 ? fuzzy[0] : null;
        }

        // ---- invite / accept / decline / leave ----

        public static string Invite(Player me, string name, bool allowSelfForTest = false)
        {
            // Inviting while not in a party founds one first, so the inviter is a member before
            // anyone can accept.
            if (me == null) return "no character loaded.";
            string target = allowSelfForTest ? name : ResolveName(name);
            if (target == null) return "no player named " + name + " is online.";
            string id = PartyOf(me);
            if (id == null)
            {
                // The ticks make a second party founded by the same uid get a new id.
                id = "P" + ZNet.GetUID() + "_" + DateTime.UtcNow.Ticks; // founding the party
                SetParty(me, id);
            }
            // The resolved name is sent, and every client compares it against its own name in
            // OnInvite.
            Broadcast(RpcInvite, target, me.GetPlayerName(), id);
            return "invited " + target + " to your party.";
        }

        public static string Accept(Player me)
        {
            if (me == null) return "no character loaded.";
            // An expired invite is also cleared here, so a later Decline reports that no invite
            // exists.
            if (s_pendingId == null || Time.time > s_pendingUntil)
            {
                s_pendingId = null;
                return "you have no party invite (they last " + InviteSeconds + " s).";
            }
            // Both values are copied first because the pending id is cleared before SetParty.
            string id = s_pendingId, from = s_pendingFrom;
            s_pendingId = null;
            // Any previous party id is simply replaced; the old party receives no leave line.
            SetParty(me, id);
            // Sent after SetParty, so the joiner's own copy passes the id filter in OnMsg and
            // prints too.
            Broadcast(RpcMsg, id, "", me.GetPlayerName() + " joined the party."); // everyone, the joiner included
            FefCampaign.Log("PARTY", me.GetPlayerName() + " joined " + from + "'s party");
            return "you joined " + from + "'s party.";
        }

        public static string Decline(Player me)
        {
            // Expiry isn't checked here, so an invite that timed out but was never cleared still
            // reports "invite declined."
            if (s_pendingId == null) return "you have no party invite.";
            s_pendingId = null;
            return "invite declined.";
        }

        public static string Leave(Player me)
        {
            // A null player gives a null party id, so this returns "you're not in a party." rather
            // than touching the player.
            string id = PartyOf(me);
            if (id == null) return "you're not in a party.";
            // Broadcast while the old id is still set; with direct delivery the leaver's own OnMsg
            // runs now and still matches, so they see the line.
            Broadcast(RpcMsg, id, "", me.GetPlayerName() + " left the party.");
            SetParty(me, null);
            return "you left the party.";
        }

        /// <summary>Party chat (/p <text>): a normal RPC line, filtered on every
        /// client. Null on success.</summary>
        public static string SayToParty(Player me, string text)
        {
            // Text is checked only after membership, so a non-member gets the membership hint even
            // for empty text.
            string id = PartyOf(me);
            if (id == null) return "you're not in a party (/party invite <name>).";
            if (string.IsNullOrWhiteSpace(text)) return "say what?";
            Broadcast(RpcMsg, id, me.GetPlayerName(), text.Trim());
            return null;
        }

        public static string List(Player me)
        {
            string id = PartyOf(me);
            if (id == null) return "you're not in a party.";
            // The caller records themselves in the roster before pinging, so the reply always
            // lists them.
            Roster[me.GetPlayerName()] = Time.time;
            Broadcast(RpcPing, id, me.GetPlayerName()); // members farther away answer in chat
            // Members among the loaded characters are found directly by party id; farther members
            // show up only through Roster entries filled in by pongs.
            List<string> lan = new List<string> { me.GetPlayerName() };
            lan.AddRange(Player.GetAllPlayers()
                .Where(o => o != null && o != me && PartyOf(o) == id)
                .Select(o => o.GetPlayerName()));
            // Example: loaded members Me and Ann, roster holding Me and Bo, gives "Me, Ann, Bo",
            // with duplicates merged case-insensitively.
            return "your party: " + string.Join(", ", lan.Concat(Roster.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
                   + " (members farther away answer in chat in a moment).";
        }

        // ---- rpc handlers ----

        private static void OnInvite(long sender, string target, string from, string id)
        {
            Player me = Player.m_localPlayer;
            // Every client receives every invite; only the client whose player name matches the
            // target goes on.
            if (me == null || !target.Equals(me.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) return;
            // An invite to the party you are already in is ignored, so no pending invite is set.
            if (PartyOf(me) == id) return;
            s_pendingId = id;
            s_pendingFrom = from;
            s_pendingUntil = Time.time + InviteSeconds;
            me.Message(MessageHud.MessageType.Center, FefLoc.L(from + " invites you to their party"));
            Say("<color=#7fd0ff>[Party]</color> " + from + " invites you to their party. Type /party accept or /party decline.");
        }

        private static void OnMsg(long sender, string id, string from, string text)
        {
            // System lines arrive with an empty sender and don't touch the roster.
            if (id != Mine()) return; // every client hears every line; only members print it
            if (!string.IsNullOrEmpty(from)) Roster[from] = Time.time;
            Say("<color=#7fd0ff>[Party]</color> " + (string.IsNullOrEmpty(from) ? "" : from + ": ") + text);
        }

        private static void OnRoll(long sender, string id, string from, string line)
        {
            // The local player's own rolls were already logged by FefDiceLog.Add before ShareRoll
            // broadcast them.
            if (id != Mine() || from.Equals(MyName, StringComparison.OrdinalIgnoreCase)) return; // yours already logged
            Roster[from] = Time.time;
            // Appends to Lines directly, not through FefDiceLog.Add, so the share postfix doesn't
            // fire and a received roll is never rebroadcast.
            FefDiceLog.Lines.Add(DateTime.Now.ToString("HH:mm:ss") + "  [" + from + "] " + line);
            // Keeps at most 80 lines: the 81st append removes the oldest.
            if (FefDiceLog.Lines.Count > 80) FefDiceLog.Lines.RemoveAt(0);
        }

        private static void OnPing(long sender, string id, string from)
        {
            if (id != Mine()) return;
            // Members record the pinger, and the pinger's own ping, which returns to it, only
            // refreshes its own entry.
            Roster[from] = Time.time;
            // Each other member answers with its own name. Every member of the party receives
            // every pong, not only the one who asked.
            if (!from.Equals(MyName, StringComparison.OrdinalIgnoreCase)) Broadcast(RpcPong, id, MyName);
        }

        private static void OnPong(long sender, string id, string name)
        {
            // Pongs carrying the local name are skipped; each other name is recorded and printed
            // as a member line.
            if (id != Mine() || name.Equals(MyName, StringComparison.OrdinalIgnoreCase)) return;
            Roster[name] = Time.time;
            Say("<color=#7fd0ff>[Party]</color> member: " + name);
        }

        // ---- the shared dice log ----

        private static bool s_relaying;
        /// <summary>
        /// Rate window for ShareRoll: s_rollWindow is the Time.time when the current one-second
        /// window ends, and s_rollCount counts lines sent in it.
        /// </summary>
        private static float s_rollWindow;
        private static int s_rollCount;

        /// <summary>Post a dice-log line to the roller's party, at most four
        /// lines per second.</summary>
        public static void ShareRoll(string line)
        {
            // s_relaying makes any ShareRoll reached while a broadcast is in progress return at
            // once.
            if (s_relaying || string.IsNullOrEmpty(line)) return;
            Player me = Player.m_localPlayer;
            string id = PartyOf(me);
            if (id == null) return;
            // Example: rolls at t=10.0, 10.1, 10.2, 10.3 and 10.4 open a window ending at 11.0;
            // counts 1 to 4 go out and the fifth is dropped. A roll at 11.05 opens a new window.
            if (Time.time > s_rollWindow) { s_rollWindow = Time.time + 1f; s_rollCount = 0; }
            if (++s_rollCount > 4) return;
            // The flag is cleared in finally, so a throwing broadcast can't block sharing for
            // good.
            s_relaying = true;
            try { Broadcast(RpcRoll, id, me.GetPlayerName(), line); }
            finally { s_relaying = false; }
        }

        // ---- conversational invocation: /party ... and /p ... ----

        public static bool HandleChat(string text)
        {
            // Returning true means the line was handled here and must not be sent as public chat.
            Player me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(text)) return false;
            // The text is trimmed first, so "/p " becomes "/p", matches none of the prefixes
            // below, and goes out as normal chat.
            string t = text.Trim();
            if (t.StartsWith("/pin ", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) skips "/pin "; the rest goes to FefCampaign.PartyPin and its reply
                // is printed as a party line.
                Say("<color=#7fd0ff>[Party]</color> " + FefCampaign.PartyPin(t.Substring(5).Trim()));
                return true; // command eaten: nothing goes out as public chat
            }
            if (t.StartsWith("/p ", StringComparison.OrdinalIgnoreCase))
            {
                string err = SayToParty(me, t.Substring(3));
                if (err != null) Say(err);
                return true;
            }
            if (!t.Equals("/party", StringComparison.OrdinalIgnoreCase)
                && !t.StartsWith("/party ", StringComparison.OrdinalIgnoreCase)) return false;

            // Splits into at most three pieces so the argument keeps its spaces: "/party invite
            // Old Man" gives "/party", "invite", "Old Man".
            string[] a = t.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // Only the subcommand is lowercased; the argument keeps its case for name matching.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            string arg = a.Length > 2 ? a[2] : "";
            string reply;
            switch (sub)
            {
                case "invite":
                    // An empty argument shows usage instead of calling Invite, so ResolveName is
                    // never called with an empty prefix from chat.
                    reply = arg.Length > 0 ? Invite(me, arg) : "usage: /party invite <name>";
                    break;
                case "accept":
                    reply = Accept(me);
                    break;
                case "decline":
                    reply = Decline(me);
                    break;
                case "leave":
                    reply = Leave(me);
                    break;
                case "list":
                    reply = List(me);
                    break;
                case "window":
                    FefPartyWindowSettings.Open();
                    reply = "party window settings opened.";
                    break;
                default:
                    reply = "/party invite <name>, /party accept, /party decline, /party leave, /party list, "
                            + "/party window (card settings), /p <message> (party chat), /pin <text> (party map pin)";
                    break;
            }
            // Every /party form prints a reply, including the help text for unknown subcommands,
            // and is always consumed.
            Say("<color=#7fd0ff>[Party]</color> " + reply);
            return true;
        }

        // ---- console surface: party invite/accept/decline/leave/list/say ----
        public static void Commands()
        {
            // Console versions of the chat commands: each runs on the local player and prints the
            // returned reply with a "fef: " prefix.
            FefAdmin.With(FefAdmin.Add("party invite", "Invite a player to your party.", false),
                    FefArg.Text, "player", true)
                .Local = a => FefAdmin.Out("fef: " + Invite(Player.m_localPlayer, a[0]));
            FefAdmin.Add("party accept", "Join the party you were invited to.", false)
                .Local = a => FefAdmin.Out("fef: " + Accept(Player.m_localPlayer));
            FefAdmin.Add("party decline", "Turn down a party invite.", false)
                .Local = a => FefAdmin.Out("fef: " + Decline(Player.m_localPlayer));
            FefAdmin.Add("party leave", "Leave your party.", false)
                .Local = a => FefAdmin.Out("fef: " + Leave(Player.m_localPlayer));
            FefAdmin.Add("party list", "Who's in your party.", false)
                .Local = a => FefAdmin.Out("fef: " + List(Player.m_localPlayer));
            FefAdmin.With(FefAdmin.Add("party say", "Party chat (same as /p in chat).", false),
                    FefArg.Text, "text", true).Local = a =>
                {
                    // The text arguments are joined with single spaces; on success SayToParty
                    // returns null and nothing is printed.
                    string err = SayToParty(Player.m_localPlayer, string.Join(" ", a));
                    if (err != null) FefAdmin.Out("fef: " + err);
                };
            FefPartyWindow.Commands();
        }
    }

    /// <summary>Intercept /party, /p and /pin before they go out as public chat.</summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    public static class FefParty_Chat_Patch
    {
        /// <summary>
        /// Reads the chat input's m_input field and its text property by reflection, so no
        /// input-field type is named. A null or missing text makes HandleChat return false, and the
        /// original InputText runs.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static bool Prefix(Chat __instance)
        {
            object input = Traverse.Create(__instance).Field("m_input").GetValue();
            string text = input?.GetType().GetProperty("text")?.GetValue(input, null) as string;
            return !FefParty.HandleChat(text); // eat /party and /p, pass the rest through
        }
    }

    /// <summary>Share every dice-log line with the roller's party.</summary>
    [HarmonyPatch(typeof(FefDiceLog), "Add")]
    public static class FefParty_DiceShare_Patch
    {
        /// <summary>
        /// Runs after every FefDiceLog.Add. Any exception from sharing is swallowed so the roll
        /// itself always completes.
        /// </summary>
        private static void Postfix(string line)
        {
            try { FefParty.ShareRoll(line); }
            catch { } // sharing is courtesy, never a crash in the roll path
        }
    }

    /// <summary>Mirror the local player's party id when they spawn, and add the
    /// party card component.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefParty_Spawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player republishes its stored id, with "" as the default when none is
            // stored, so remote clients can read it after a spawn.
            if (__instance != Player.m_localPlayer) return;
            CD.Mirror(__instance, "fef_party", CD.Get(__instance, "fef_party", ""));
            // The component is added only when missing, so later spawns of the same object don't
            // stack cards.
            if (__instance.GetComponent<FefPartyGui>() == null) __instance.gameObject.AddComponent<FefPartyGui>();
        }
    }

    /// <summary>The Chest of Holding on the server: one shared capped save per
    /// party, locked to one holder at a time; a crashed holder's hold times out.
    /// Records carry the key/value set the client serializes (header, content,
    /// overflow shards), and every successful commit rewrites the world file.</summary>
    public static class FefPartyBagServer
    {
        /// <summary>A crashed holder's lock frees after this long.</summary>
        public const float LockSeconds = 60f;
        /// <summary>Payload chars per overflow shard.</summary>
        public const int PartChars = 300000;

        /// <summary>
        /// One party's chest. Kv holds the client's serialized key/value set, where "" is the
        /// manifest and numeric keys are shards. Ver counts successful commits, Holder is the
        /// locking uid or 0, and LockT is the last Open, Keep or Commit time.
        /// </summary>
        public sealed class Rec
        {
            public Dictionary<string, string> Kv = new Dictionary<string, string>();
            public int Ver;
            public long Holder; // 0 free
            public float LockT;
            public string HolderName = "";
        }
        /// <summary>
        /// Keyed by party id; filled lazily by EnsureLoaded and entirely replaced when the file
        /// path changes.
        /// </summary>
        public static readonly Dictionary<string, Rec> Recs = new Dictionary<string, Rec>();
        /// <summary>Cap on what we will save (chars).</summary>
        public static long MaxChars = 200000000;
        /// <summary>
        /// When set, replaces the world-based path, and EnsureLoaded reloads because the path
        /// differs.
        /// </summary>
        public static string FilePathOverride;
        /// <summary>
        /// Statistics from the last successful Save: write count, milliseconds spent and file size
        /// in bytes.
        /// </summary>
        public static int FileWrites;
        public static double LastSaveMs;
        public static long LastSaveBytes;

        /// <summary>
        /// Replaceable checks used by Open, Commit and Free; the defaults consult ZNet peers and
        /// character ZDOs.
        /// </summary>
        public static Func<long, bool> Alive =
            new Func<long, bool>(DefaultAlive);
        public static Func<long, string, bool> Member =
            new Func<long, string, bool>(DefaultMember);
        private static bool s_loaded;
        private static string s_loadedPath;

        private static bool DefaultAlive(long uid)
        {
            // uid 0, no network, or the server's own uid always count as present, so such a
            // holder's lock frees only by timeout or Close.
            if (uid == 0 || ZNet.instance == null || uid == ZNet.GetUID()) return true;
            return ZNet.instance.GetPeer(uid) != null;
        }

        public static string FilePath()
        {
            if (FilePathOverride != null) return FilePathOverride;
            if (ZNet.World == null) return null;
            // Null when no world is loaded; Save then writes nothing and reports success.
            return Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + "/worlds_local" + "/" + ZNet.World.m_name + ".fef_partybag";
        }

        private static bool DefaultMember(long uid, string party)
        {
            if (string.IsNullOrEmpty(party)) return false;
            // The server's own character, and a one-process test.
            if (uid == 0 || ZNet.instance == null || uid == ZNet.GetUID())
                return Player.m_localPlayer != null && FefParty.PartyOf(Player.m_localPlayer) == party;
            // A remote uid is a member only if its peer is connected and its character ZDO holds
            // exactly this party id under the hashed key.
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo != null && zdo.GetString(CD.Hash(FefParty.Key), "") == party;
        }

        private static bool Free(Rec r, long uid, float now)
        {
            // Example: holder 42 locked at LockT=100; at now=161, 61 > 60, so another member may
            // take it. The holder reopening always succeeds and refreshes the lock.
            return r.Holder == 0 || r.Holder == uid || now - r.LockT > LockSeconds || !Alive(r.Holder);
        }

        public static Rec Get(string party, bool create)
        {
            EnsureLoaded();
            Rec r;
            // With create false, an unknown party gives null, which Keep, Close and Commit treat
            // as no chest.
            if (!Recs.TryGetValue(party, out r) && create) Recs[party] = r = new Rec();
            return r;
        }

        public static bool Open(string party, long uid, string name, float now, out Rec rec, out string why)
        {
            why = ""; rec = null;
            if (string.IsNullOrEmpty(party)) { why = "You are not in a party."; return false; }
            if (!Member(uid, party)) { why = "You are not a member of that party."; return false; }
            // Opening creates an empty record for a new party; Save skips it until a commit fills
            // Kv.
            Rec r = Get(party, true);
            if (!Free(r, uid, now))
            {
                why = "The Chest of Holding is in use by "
                      + (r.HolderName.Length > 0 ? r.HolderName : "another member") + ".";
                return false;
            }
            // The lock is taken on success; on refusal rec stays null and why names the holder
            // when a name is known.
            r.Holder = uid; r.HolderName = name ?? ""; r.LockT = now;
            rec = r;
            return true;
        }

        /// <summary>The holder is still there: push their hold out.</summary>
        public static void Keep(string party, long uid, float now)
        {
            Rec r = Get(party, false);
            // Only the current holder's call refreshes the lock; anyone else's is ignored without
            // error.
            if (r != null && r.Holder == uid) r.LockT = now;
        }

        public static void Close(string party, long uid)
        {
            Rec r = Get(party, false);
            // Only the holder can release; the version and contents are untouched.
            if (r != null && r.Holder == uid) { r.Holder = 0; r.HolderName = ""; }
        }

        /// <summary>The save: header+content+shards; kv[""] is the manifest and is
        /// required. Numbered parts at or beyond chunkTotal are dropped so parts
        /// from an earlier, longer save never linger. The record is swapped, the
        /// version bumped and the file written via a temp file; on a write error
        /// the record is restored.</summary>
        public static bool Commit(string party, long uid, int baseVer, Dictionary<string, string> kv,
                                  int chunkTotal, float now, out int ver, out string why)
        {
            why = ""; ver = 0;
            Rec r = Get(party, false);
            if (r == null) { why = "no such Chest of Holding"; return false; }
            // Once the record exists, ver carries the server's current version even on refusal, so
            // a stale caller learns what to reload.
            ver = r.Ver;
            if (!Member(uid, party)) { why = "not a party member"; return false; }
            // A lock taken over after timeout makes the old holder's commit fail here, before any
            // version check.
            if (r.Holder != uid) { why = "you no longer hold the Chest of Holding (it was released or timed out)"; return false; }
            if (baseVer != r.Ver) { why = "stale version " + baseVer + " (server has " + r.Ver + ")"; return false; }
            if (kv == null || !kv.ContainsKey("")) { why = "no header"; return false; }

            // Drop every old numbered part at or beyond the new part count.
            Dictionary<string, string> next = new Dictionary<string, string>(r.Kv);
            // Example: old keys "", 0, 1, 2, 3 with chunkTotal 2 drop 2 and 3; new shards 0 and 1
            // then overwrite. Non-numeric keys are kept.
            foreach (string k in new List<string>(next.Keys))
            {
                int idx;
                if (k.Length > 0 && int.TryParse(k, out idx) && idx >= chunkTotal) next.Remove(k);
            }
            foreach (KeyValuePair<string, string> kvp in kv)
                if (kvp.Key.Length > 0) next[kvp.Key] = kvp.Value;
            // The manifest is always taken from the incoming set, never kept from the old record.
            next[""] = kv[""];
            // The cap is checked on the merged set, so retained old keys count too.
            long saved = BagLimits.SavedChars(next);
            if (saved > MaxChars)
            {
                why = "the Chest of Holding would be too large to save (" + saved + " characters, the cap is " + MaxChars + ")";
                return false;
            }
            // The record is swapped before Save because Save serializes Recs as they stand; the
            // old contents and version are held for rollback.
            var saveKv = r.Kv; var saveVer = r.Ver;
            r.Kv = next;
            r.Ver++; // the authority counter: bumped once per successful save
            if (!Save())
            {
                r.Kv = saveKv; r.Ver = saveVer; // the file never changed: stay put
                why = "could not write the world file";
                ver = saveVer;
                return false;
            }
            // A successful commit also refreshes the lock, so a holder saving often never times
            // out.
            r.LockT = now;
            ver = r.Ver;
            return true;
        }

        public static bool Save()
        {
            // The whole table is rewritten on each call, not just the changed party.
            string path = FilePath();
            if (path == null) return true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new System.Text.StringBuilder();
                foreach (var rec in Recs)
                {
                    // Records with an empty Kv, such as one made by Open but never committed, are
                    // skipped.
                    if (rec.Value.Kv.Count == 0) continue;
                    // Format per record: a P line with id and version, one K line per non-manifest
                    // key, then a K line with key "-" holding the manifest, which the loader
                    // treats as the record's end.
                    sb.Append("P\t").Append(rec.Key).Append('\t').Append(rec.Value.Ver).Append('\n');
                    foreach (var kv in rec.Value.Kv)
                        if (kv.Key.Length > 0)
                            sb.Append("K\t").Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                    sb.Append("K\t-\t").Append(rec.Value.Kv[""]).Append('\n');
                }
                // The text is written to a .tmp file first, then the old file is deleted and the
                // temp file moved into its place.
                string tmp = path + ".tmp";
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                LastSaveMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                LastSaveBytes = new FileInfo(path).Length;
                FileWrites++;
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("PartyBag: write failed: " + e.Message);
                return false;
            }
        }

        public static void EnsureLoaded()
        {
            string path = FilePath();
            // The cache is tied to the path, so a new world or override triggers a fresh read.
            if (s_loaded && s_loadedPath == path) return;
            s_loaded = true;
            s_loadedPath = path;
            // Clearing also drops every in-memory lock, since locks are never written to the file.
            Recs.Clear();
            if (path == null || !File.Exists(path)) return;
            try
            {
                Rec cur = null;
                Dictionary<string, string> curKv = null;
                string curId = null;
                int curVer = 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only lines with exactly three tab-separated fields are used; lines before
                    // the first P line are ignored because curKv is still null.
                    string[] f = line.Split('\t');
                    if (f.Length == 3 && f[0] == "P")
                    {
                        curId = f[1];
                        // An unparsable version leaves curVer at 0.
                        int.TryParse(f[2], out curVer);
                        curKv = new Dictionary<string, string>();
                        cur = null;
                    }
                    else if (f.Length == 3 && f[0] == "K" && curKv != null)
                    {
                        // A record is published only when its "-" line arrives; a record cut off
                        // before it is never added to Recs.
                        if (f[1] == "-") { curKv[""] = f[2]; Recs[curId] = cur = new Rec { Kv = curKv, Ver = curVer }; curKv = null; }
                        else curKv[f[1]] = f[2];
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("PartyBag: read failed: " + e.Message);
                Recs.Clear();
                s_loaded = false; // try the file again next time; never save over it from a partial read
            }
        }

        /// <summary>Forget the cached load and read the file again.</summary>
        public static void Reload() { s_loaded = false; EnsureLoaded(); }
    }

}
