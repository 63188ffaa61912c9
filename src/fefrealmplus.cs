/*
 * Keeps a shared memory of Realm Forge places on the server: per-realm flags, daily tavern quests,
 * monster objectives and one running campaign. Clients send short pipe-separated command lines
 * through Send. On handles them on the server, changes the lists and calls Dirty. ServerTick later
 * saves the whole state to a file and broadcasts it as an "S|" snapshot, and Unpack replaces every
 * client's cache with it. ClientTick reports arrivals and watches escorts, OnKilled turns deaths
 * into kill, hunt and counter messages, and NpcButtons draws the Talk UI panes that accept,
 * deliver and turn in jobs. Server handlers call ServerLoad first so the saved file is read once
 * per world, until ResetForWorld allows another load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Collaborative realm life. Realms remember themselves (threats dealt with, chests, tavern brawls,
    /// generated tavern quest boards), survivors may come back for revenge, and the DM composes
    /// multi-realm campaigns, rolled from a seed or loaded from a hand-written file.
    ///
    /// Everything server-side lives in one blob: FEF_RealmPlus RPC switch over
    /// memory|quest|objective|campaign lines and a state file beside the realm list.
    /// Clients cache the blob and use it for quest boards, jobs and campaign text.
    /// </summary>
    public static class FefRealmPlus
    {
        /// <summary>
        /// One routed RPC name carries traffic in both directions. Every message is a single string
        /// whose first pipe-separated field picks the handler in On or OnClient.
        /// </summary>
        public const string Rpc = "FEF_RealmPlus";
        /// <summary>
        /// ZDO key stamped with the realm key on every monster spawned for an objective. OnKilled
        /// reads it back to send "kill" for that realm.
        /// </summary>
        public const string ZObjective = "fef_obj";

        /// <summary>
        /// NpcButtons reads Quests, FastTravel and Brawls each frame to decide which Talk UI
        /// buttons appear.
        /// </summary>
        public static ConfigEntry<bool> FastTravel, RealmMap, Shops, Quests, Brawls, TableBets;

        /// <summary>
        /// RevengeChance is a percentage read by MaybeRevenge, which falls back to 25 when the
        /// entry has not been bound.
        /// </summary>
        public static ConfigEntry<int> FastTravelCost, RevengeChance;

        public static ConfigEntry<KeyboardShortcut> WorldMapKey;

        /// <summary>
        /// Null when no campaign is running. A campaign whose Current equals its chapter count has
        /// been won.
        /// </summary>
        public static RCampaign Campaign;

        /// <summary>
        /// StateSerial goes up on every Dirty and Unpack, so readers can tell that the cached state
        /// changed. Received counts "S" snapshots handled by OnClient; EscortTick uses it to learn
        /// that a client has heard from the server at least once.
        /// </summary>
        public static int StateSerial, Received;

        /// <summary>
        /// Binds every setting under the "3 Realm Forge" section, then sets up cleanup and
        /// sub-quests and makes sure the campaign files exist. NpcButtons dereferences Quests,
        /// FastTravel and Brawls without a null check, so this has to run before any Talk UI is
        /// drawn.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            FastTravel = cfg.Bind("3 Realm Forge", "FastTravel", true, FairyRacePlugin.AdminOnly("Innkeepers and tavern keepers sell passage to the realms the party has already found."));
            // Only stored here. The travel price is computed by the travel code that reads this
            // entry.
            FastTravelCost = cfg.Bind("3 Realm Forge", "FastTravelCost", 5, FairyRacePlugin.AdminOnly("Coins per level of the realm you travel to (at least 10)."));
            RealmMap = cfg.Bind("3 Realm Forge", "RealmMap", true, "Inside a Realm Forge place the map and minimap show that place (buildings, roads, people) instead of the world.");
            Shops = cfg.Bind("3 Realm Forge", "Shops", true, FairyRacePlugin.AdminOnly("Traders, smiths, fletchers and herbalists in Realm Forge places sell gear and buy valuables."));
            Quests = cfg.Bind("3 Realm Forge", "QuestBoard", true, FairyRacePlugin.AdminOnly("Tavern keepers have a quest board: hunts, places to clear, things to fetch and letters to deliver."));
            Brawls = cfg.Bind("3 Realm Forge", "TavernBrawls", true, FairyRacePlugin.AdminOnly("Tavern regulars will start a brawl if you ask for one: nobody dies, the winners take the pot."));
            // Zero turns revenge off: MaybeRevenge returns early when the chance is 0 or less.
            RevengeChance = cfg.Bind("3 Realm Forge", "RevengeChance", 25, FairyRacePlugin.AdminOnly("Percent chance, when the party comes back to a place they cleared (a day or more later), that survivors return for revenge (0 = never)."));
            // Goes through FefHotkeys rather than cfg.Bind directly. It has no key by default, so
            // the map opens only once a player assigns one.
            WorldMapKey = FefHotkeys.Bind(cfg, "RealmWorldMap", new KeyboardShortcut(KeyCode.None), "Open the Realm Forge world map: every Realm Forge place, campaign or not.");
            TableBets = cfg.Bind("3 Realm Forge", "SpectatorBets", true, FairyRacePlugin.AdminOnly("People watching a gaming table can bet coins on who wins the next hand."));

            // Dependent modules bind their own settings after this class's, and EnsureFiles
            // prepares the campaign file folder that campaign load and export use.
            FefRealmCleanup.Init(cfg);
            FefSubQuests.Init(cfg);
            FefCampaignFile.EnsureFiles();
        }

        /// <summary>
        /// Also true when no ZNet exists, so offline or menu-time calls take the server branches
        /// and act on the local lists directly.
        /// </summary>
        public static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// Falls back to day 0 when no environment manager exists. Board rollover and revenge
        /// timing both compare against this value.
        /// </summary>
        public static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        /// <summary>Realm power tier from its level: every 3 levels is one more tier, capped at 6.</summary>
        public static int TierOf(int level) => Mathf.Clamp(1 + (Mathf.Max(1, level) - 1) / 3, 1, 6);

        #region ---------- RPC plumbing ----------

        /// <summary>
        /// Makes sure the runner exists, then registers the string handler. A second registration
        /// raises ArgumentException; it is caught, so the first handler stays in place.
        /// </summary>
        public static void RegisterRpcs()
        {
            FefRealmPlusRunner.Ensure();
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // A handler exception is logged as a warning instead of escaping into the RPC
                // dispatcher.
                ZRoutedRpc.instance.Register<string>(Rpc, (sender, line) =>
                {
                    try { On(sender, line); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("realm+: " + e); }
                });
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// On a server or with no routed RPC, the line is handled in-process with the local UID as
        /// sender, so any To reply comes straight back to OnClient here. Otherwise the line is
        /// routed to the server.
        /// </summary>
        public static void Send(string line)
        {
            if (ZRoutedRpc.instance == null || IsServer)
                On(ZNet.instance != null ? ZNet.GetUID() : 0L, line);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, line);
        }

        /// <summary>
        /// Sends a reply to one peer. When that peer is this machine, or no RPC exists, OnClient
        /// runs directly so local play needs no network.
        /// </summary>
        private static void To(long peer, string line)
        {
            if (ZRoutedRpc.instance == null || (ZNet.instance != null && peer == ZNet.GetUID()))
                OnClient(line);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, line);
        }

        /// <summary>
        /// Makes free text safe for the protocol: '|' separates fields and '\n' separates state
        /// lines, so both are replaced. Example: "a|b\nc" becomes "a/b c". Null becomes "".
        /// </summary>
        private static string C(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ");

        /// <summary>
        /// Server-side dispatcher for lines sent through Send. Client-bound tags are forwarded to
        /// OnClient, and every other tag only runs on the server after the saved state has been
        /// loaded.
        /// </summary>
        private static void On(long sender, string line)
        {
            // Arg returns "" for a missing field, so short or malformed lines fall through with
            // empty arguments instead of throwing.
            string[] f = (line ?? "").Split('|');
            string Arg(int i) => f.Length > i ? f[i] : "";
            // Client-bound messages share the RPC name, so a machine receiving "S", "msg", "spawn"
            // or "escort" handles them before the server check. This also lets a hosting server
            // act as its own client.
            if (f[0] == "S" || f[0] == "msg" || f[0] == "spawn" || f[0] == "escort") { OnClient(line); return; }
            if (!IsServer) return;
            // Loading before any change matters: if a handler dirtied an empty state first,
            // ServerTick would overwrite the saved file with it.
            ServerLoad();
            switch (f[0])
            {
                // Only the asking peer gets the full snapshot. Everyone else receives it through
                // ServerTick's broadcast when something changes.
                case "state": To(sender, "S|" + PackState()); break;
                case "set": SetFlag(Arg(1), Arg(2), Arg(3)); break;
                // Increments a counter flag directly rather than through SetFlag, so no first-time
                // log line is written. The stored text is parsed with RQuest.I and one is added.
                // Example: "kills" at "4" becomes "5".
                case "inc":
                {
                    var m = Mem(Arg(1)); string v; m.TryGetValue(Arg(2), out v);
                    m[Arg(2)] = (RQuest.I(v) + 1).ToString(CultureInfo.InvariantCulture);
                    Dirty();
                    // Every realm kill counter change is also passed to sub-quests with the realm
                    // key.
                    if (Arg(2) == "kills") FefSubQuests.OnKill(Arg(1));
                    break;
                }
                case "arrive": ServerArrive(sender, Arg(1), Arg(2)); break;
                case "kill": ServerObjectiveKill(Arg(1)); break;
                // Board hunts always get the creature id. Campaign sub-quest hunts also need the
                // realm key in the third field, which OnKilled adds only when the kill happened
                // inside a realm.
                case "killed": ServerHuntKill(Arg(1)); if (Arg(2).Length > 0) FefSubQuests.OnHunt(Arg(1), Arg(2)); break;
                case "board": ServerEnsureBoard(Arg(1)); break;
                case "accept":
                    // The reply is a "msg" with 0 gold, no item and 0 quantity, so the client only
                    // shows the text.
                    To(sender, "msg|" + C(ServerAccept(Arg(1), Arg(2))) + "|0||0");
                    // An escort traveller is spawned only for the peer whose name was recorded as
                    // AcceptedBy. A second player whose accept was refused gets the refusal text
                    // and no traveller.
                    var qa = QuestList.FirstOrDefault(x => x.Id == Arg(1));
                    if (qa != null && qa.Type == "escort" && qa.Status == "accepted" && qa.AcceptedBy == Arg(2))
                        To(sender, "escort|" + qa.Id + "|" + qa.Target);
                    break;
                case "escorted": ServerEscorted(sender, Arg(1)); break;
                case "escortlost": ServerEscortLost(Arg(1)); break;
                // A third field of "1" means items were handed over for a fetch job. ServerTurnIn
                // then fills its progress.
                case "turnin": ServerTurnIn(sender, Arg(1), Arg(2), Arg(3) == "1"); break;
                case "deliver": ServerDeliver(sender, Arg(1), Arg(2)); break;
                case "brawl":
                    // Adds one on a win and nothing on a loss, and goes through SetFlag so the
                    // first win is logged. Example: "brawl_won" at "1" and a won brawl gives "2";
                    // a loss writes the same text back, and SetFlag ignores an unchanged value.
                    SetFlag(Arg(1), "brawl_won", (RQuest.I(Get(Arg(1), "brawl_won")) + (Arg(2) == "1" ? 1 : 0)).ToString(CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>
        /// Handles server-to-client messages. It runs for routed RPCs and also locally through To
        /// when the receiver is this machine.
        /// </summary>
        private static void OnClient(string line)
        {
            string[] f = (line ?? "").Split('|');
            string Arg(int i) => f.Length > i ? f[i] : "";
            switch (f[0])
            {
                // The server skips Unpack because its lists are already the source; Substring(2)
                // removes the "S|" prefix. Received still goes up on every machine.
                case "S": if (!IsServer) Unpack(line.Substring(2)); Received++; break;
                case "spawn": if (f.Length >= 3) SpawnObjective(f[1], f[2]); break;
                // Everything after the quest id is joined back, so the whole target string
                // "realm:name:0/1" reaches SpawnEscort unchanged.
                case "escort": if (f.Length >= 3) SpawnEscort(f[1], string.Join("|", f.Skip(2))); break;
                // Message layout is text|gold|item|qty. Missing numbers count as 0, and an empty
                // item or zero quantity gives nothing.
                case "msg":
                {
                    var p = Player.m_localPlayer;
                    string text = Arg(1);
                    int gold = f.Length > 2 ? RQuest.I(f[2]) : 0;
                    string item = Arg(3);
                    int qty = f.Length > 4 ? RQuest.I(f[4]) : 0;
                    // Rewards need a local player. Without one the coins and item are skipped, but
                    // the text is still kept in LastMessage.
                    if (p != null && gold > 0) FefGames.GiveCoins(p, gold);
                    if (p != null && item.Length > 0 && qty > 0) GiveItem(p, item, qty);
                    if (text.Length > 0)
                    {
                        LastMessage = text;
                        p?.Message(MessageHud.MessageType.Center, FefLoc.L(text));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// An unknown prefab or a quantity of 0 or less does nothing. The items go into the
        /// inventory when they fit; otherwise one stack of qty drops one unit in front of the
        /// player and one unit up.
        /// </summary>
        public static void GiveItem(Player p, string prefab, int qty = 1)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null || qty <= 0) return;
            var inv = p.GetInventory();
            if (inv != null && inv.CanAddItem(go, qty) && inv.AddItem(go, qty)) return;
            var drop = UnityEngine.Object.Instantiate(go, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity)
                .GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(qty);
        }
        #endregion

        #region ---------- state ----------

        /// <summary>
        /// Realm key to flag name to string value. Has treats "0" and empty as unset, and counters
        /// such as visits and kills are stored as invariant-culture integers.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Memory =
            new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Quest Status moves from "open" to "accepted", then to "claimed" or "failed". Boards only
        /// list "open" and "accepted" quests.
        /// </summary>
        public static readonly List<RQuest> QuestList = new List<RQuest>();
        /// <summary>
        /// Each realm holds at most one objective, because AddObjective removes that realm's
        /// existing objectives before adding.
        /// </summary>
        public static readonly List<RObjective> Objectives = new List<RObjective>();

        /// <summary>
        /// Last message text received through OnClient, kept for display elsewhere.
        /// </summary>
        public static string LastMessage = "";

        /// <summary>
        /// The state file sits beside the realm list; its path swaps ".realms" for ".realmplus" in
        /// the list path.
        /// </summary>
        private static string StatePath => FefRealm.ListPath.Replace(".realms", ".realmplus");

        /// <summary>
        /// Writes one line per record with a one-letter tag: M|realm|k=v;k=v, then Q|quest,
        /// O|objective and an optional C|campaign. Flag values are escaped so they can't break the
        /// list: '|'→'/', newline→space, ';'→',' and '='→':'. Example: an "if" value "a=b;c" is
        /// stored as "a:b,c". Keys are not escaped.
        /// </summary>
        public static string PackState()
        {
            var sb = new StringBuilder();
            foreach (var kv in Memory)
                sb.Append("M|").Append(kv.Key).Append('|')
                  .Append(string.Join(";", kv.Value.Select(x => x.Key + "=" + C(x.Value).Replace(";", ",").Replace("=", ":")))).Append('\n');
            // Quest, objective and campaign packing is done by their own Pack methods. The
            // matching Unpack calls must read the same field order.
            foreach (var q in QuestList) sb.Append("Q|").Append(q.Pack()).Append('\n');
            foreach (var o in Objectives) sb.Append("O|").Append(o.Pack()).Append('\n');
            if (Campaign != null) sb.Append("C|").Append(Campaign.Pack()).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every cache at once, including Campaign, so a snapshot always wins over
        /// anything local. Lines shorter than two characters are skipped, and unknown tags are
        /// ignored.
        /// </summary>
        public static void Unpack(string s)
        {
            Memory.Clear(); QuestList.Clear(); Objectives.Clear(); Campaign = null;
            foreach (var line in (s ?? "").Split('\n'))
            {
                if (line.Length < 2) continue;
                // Every tag is one letter followed by '|', so the body starts at index 2.
                string body = line.Substring(2);
                switch (line[0])
                {
                    default: break;
                    case 'M':
                    {
                        // The realm key runs up to the first bar. Because PackState escapes bars
                        // in values, the rest is only the flag list.
                        int bar = body.IndexOf('|');
                        if (bar < 0) break;
                        var flags = new Dictionary<string, string>();
                        foreach (var kv in body.Substring(bar + 1).Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int e = kv.IndexOf('=');
                            // Entries with no '=' or an empty key are dropped. The value is
                            // everything after the first '=', which is why PackState turns '=' in
                            // values into ':'.
                            if (e > 0) flags[kv.Substring(0, e)] = kv.Substring(e + 1);
                        }
                        Memory[body.Substring(0, bar)] = flags;
                        break;
                    }
                    case 'Q':
                    {
                        // Records the unpackers reject come back null and are skipped, so one bad
                        // line does not abort the load.
                        var q = RQuest.Unpack(body);
                        if (q != null) QuestList.Add(q);
                        break;
                    }
                    case 'O':
                    {
                        var o = RObjective.Unpack(body);
                        if (o != null) Objectives.Add(o);
                        break;
                    }
                    // If a blob held several campaign lines, the last one would win.
                    case 'C': Campaign = RCampaign.Unpack(body); break;
                }
            }
            // Any reader comparing StateSerial sees the snapshot as a change even when its content
            // is identical.
            StateSerial++;
        }

        /// <summary>
        /// s_loaded allows one file load per world, s_dirty marks state waiting to be saved and
        /// sent, and s_nextSend holds the earliest time of the next save.
        /// </summary>
        private static bool s_loaded, s_dirty;
        private static float s_nextSend;

        public static void ServerLoad()
        {
            // Returns without loading when already loaded, not the server, or no network exists
            // yet. The flag is set before reading, so a failed read is logged once and never
            // retried this world.
            if (s_loaded || !IsServer || ZNet.instance == null) return;
            s_loaded = true;
            try { if (File.Exists(StatePath)) Unpack(File.ReadAllText(StatePath)); }
            catch (Exception e) { Jotunn.Logger.LogWarning("realm+: load: " + e.Message); }
        }

        /// <summary>
        /// Cheap enough to call after every change. The actual save and broadcast happen later in
        /// ServerTick, batched.
        /// </summary>
        public static void Dirty() { s_dirty = true; StateSerial++; }

        /// <summary>Drop one realm's remembered quests, objectives and clear progress.</summary>
        public static void Forget(string realm)
        {
            // An empty key is ignored so the "" memory entry made by Mem(null) is never dropped
            // here.
            if (string.IsNullOrEmpty(realm)) return;
            bool changed = Memory.Remove(realm);
            int before = Objectives.Count;
            Objectives.RemoveAll(o => o.Realm == realm);
            changed |= Objectives.Count != before;
            before = QuestList.Count;
            // Only accepted clear jobs tied to this realm are dropped. Open, claimed or other
            // accepted jobs that point at the realm are kept.
            QuestList.RemoveAll(q => q.Realm == realm && q.Type == "clear" && q.Status == "accepted");
            changed |= QuestList.Count != before;
            // Dirty only when something was actually removed, so forgetting an unknown realm sends
            // nothing.
            if (changed) Dirty();
        }

        /// <summary>
        /// Runs at most every half second and only when dirty. Many changes within one window
        /// become a single file write and a single broadcast.
        /// </summary>
        public static void ServerTick()
        {
            if (!IsServer || !s_dirty || Time.time < s_nextSend) return;
            // The dirty flag clears before the write, so a failed write is logged and not retried
            // until the next change.
            s_dirty = false; s_nextSend = Time.time + 0.5f;
            string state = PackState();
            try { File.WriteAllText(StatePath, state); } catch (Exception e) { Jotunn.Logger.LogWarning("realm+: save: " + e.Message); }
            // Target 0L sends the snapshot to every peer. The server also receives it, but
            // OnClient skips Unpack there.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, "S|" + state);
        }

        /// <summary>
        /// Called between worlds. It empties the caches and re-arms both the one-time server load
        /// and the client's one-time state request.
        /// </summary>
        public static void ResetForWorld()
        {
            s_loaded = false;
            Memory.Clear(); QuestList.Clear(); Objectives.Clear(); Campaign = null; s_asked = false;
        }

        private static bool s_asked;

        /// <summary>
        /// A client asks the server for the full state once per world. Later updates come from
        /// ServerTick broadcasts.
        /// </summary>
        public static void ClientAsk()
        {
            // The server never asks, since its own lists are the source.
            if (s_asked || IsServer || ZRoutedRpc.instance == null) return;
            s_asked = true;
            Send("state");
        }
        #endregion

        #region ---------- realm memory ----------

        /// <summary>
        /// Creates an empty flag map on first use, so callers can write without checking. A null
        /// realm maps to the "" key.
        /// </summary>
        public static Dictionary<string, string> Mem(string realm)
        {
            if (!Memory.TryGetValue(realm ?? "", out var m)) Memory[realm ?? ""] = m = new Dictionary<string, string>();
            return m;
        }

        /// <summary>
        /// Returns null when the realm is null or unknown, or the flag is missing.
        /// </summary>
        public static string Get(string realm, string flag)
            => realm != null && Memory.TryGetValue(realm, out var m) && m.TryGetValue(flag, out var v) ? v : null;

        /// <summary>
        /// Example: "0" and "" count as unset, while "1" and "3" count as set.
        /// </summary>
        public static bool Has(string realm, string flag)
        {
            string v = Get(realm, flag);
            return !string.IsNullOrEmpty(v) && v != "0";
        }

        /// <summary>
        /// Ignores an empty realm or flag and returns before Dirty when the value is unchanged. A
        /// first-time log line is written when the flag was absent or "0" and the new value is not
        /// "0".
        /// </summary>
        public static void SetFlag(string realm, string flag, string value)
        {
            if (string.IsNullOrEmpty(realm) || string.IsNullOrEmpty(flag)) return;
            var m = Mem(realm);
            bool first = !m.ContainsKey(flag) || m[flag] == "0";
            // Writing the same value again changes nothing, so it never triggers a log, a save or
            // ServerRealmCleared.
            if (m.TryGetValue(flag, out var cur) && cur == value) return;
            m[flag] = value;
            if (first && value != "0" && FirstText.TryGetValue(flag, out var line))
                FefCampaign.Log("REALM", string.Format(line, RealmName(realm)));
            Dirty();
            // A realm turning cleared completes its accepted clear jobs and any campaign chapter
            // placed there.
            if (flag == "cleared" && value == "1") ServerRealmCleared(realm);
        }

        /// <summary>
        /// Tries the stored record's name first, then a live instance's realm name, and finally
        /// "realm " plus the key.
        /// </summary>
        public static string RealmName(string key)
            => FefRealm.Records.FirstOrDefault(r => r.Key == key)?.Name ?? (FefRealm.Find(key)?.Realm?.Name ?? "realm " + key);

        /// <summary>One tiny remembering line for a tavern keeper, based on what the party remembers about this realm.</summary>
        public static string RememberLine(string realm)
        {
            // Checks are ordered from strongest memory to weakest, and only the first match is
            // returned. A realm whose revenge was beaten never gets the plain "cleared" greeting.
            if (RQuest.I(Get(realm, "revenge_beaten")) > 0) return "They came back for you and you beat them again! Drinks are on the house in spirit, if not in coin. ";
            if (Has(realm, "cleared")) return "Word travels fast - you're the ones who dealt with the trouble here. ";
            if (RQuest.I(Get(realm, "brawl_won")) > 0) return "Still sore from that brawl, friend? ";
            if (Has(realm, "quest_done")) return "Good to see you again - that job you did is still the talk of the place. ";
            // ServerArrive sets visits to 1 on the first arrival, so this greets only returning
            // parties. An empty string means no greeting.
            if (RQuest.I(Get(realm, "visits")) >= 2) return "Back again? ";
            return "";
        }

        public static string MemoryText(string realm)
        {
            // Flags valued "1" are shown by name only, and others show their value too. Example:
            // "Oakford: visits 3, visited, kills 12".
            if (!Memory.TryGetValue(realm, out var m) || m.Count == 0) return RealmName(realm) + ": nothing remembered yet.";
            return RealmName(realm) + ": " + string.Join(", ", m.Select(kv => kv.Key + (kv.Value == "1" ? "" : " " + kv.Value)));
        }

        /// <summary>
        /// A realm counts as found when the party has been there or a quest or campaign unlocked
        /// it. Deliver and escort jobs prefer found realms as destinations.
        /// </summary>
        public static bool Discovered(string realm) => Has(realm, "visited") || Has(realm, "unlocked");

        /// <summary>
        /// First-time log templates, with {0} replaced by the realm name. Only these five flags
        /// write a log line when first set.
        /// </summary>
        private static readonly Dictionary<string, string> FirstText = new Dictionary<string, string>
        {
            { "visited", "The party reaches {0} for the first time." },
            { "cleared", "The threat at {0} is dealt with." },
            { "chest", "The treasure of {0} is found." },
            { "brawl_won", "The party wins a tavern brawl in {0}." },
            { "quest_done", "A job for {0} is done." },
        };
        #endregion

        #region ---------- arrival, objectives ----------

        /// <summary>
        /// Counts the visit, marks the realm visited, rolls for revenge, then spawns the first
        /// objective that hasn't spawned yet. Revenge is rolled before the lookup, so a revenge
        /// objective created now spawns on this same arrival.
        /// </summary>
        private static void ServerArrive(long sender, string realm, string who)
        {
            var m = Mem(realm);
            string v; m.TryGetValue("visits", out v);
            m["visits"] = (RQuest.I(v) + 1).ToString(CultureInfo.InvariantCulture);
            SetFlag(realm, "visited", "1");
            // Needed because the visits counter was written directly and bypassed SetFlag's Dirty.
            Dirty();
            MaybeRevenge(realm);
            // Spawned is set on the server before the client is told. Only the arriving peer
            // spawns the monsters, and only once, even when several players arrive.
            var obj = Objectives.FirstOrDefault(x => x.Realm == realm && !x.Spawned);
            if (obj == null) return;
            obj.Spawned = true;
            Dirty();
            To(sender, "spawn|" + realm + "|" + obj.Spec);
        }

        /// <summary>
        /// Places the objective's monsters in a fan in front of the realm entry, facing back toward
        /// it. Each one is stamped with the realm key so its death counts.
        /// </summary>
        private static void SpawnObjective(string realm, string spec)
        {
            var me = Player.m_localPlayer;
            var inst = FefRealm.Find(realm);
            if (me == null || inst == null) return;
            int slot = 0;
            Vector3 camp = inst.Entry;
            Vector3 dir = inst.Anchor - camp; dir.y = 0;
            // When the anchor is within one unit of the entry on the ground plane, the player's
            // facing is used instead.
            Vector3 baseDir = dir.sqrMagnitude > 1 ? dir.normalized : me.transform.forward;
            // The spec is "Id*count" pairs joined by commas. A pair without exactly one '*' is
            // dropped.
            var spawns = spec.Split(',').Select(t => t.Split('*')).Where(t => t.Length == 2).ToList();
            int total = spawns.Sum(t => RQuest.I(t[1]));
            foreach (var t in spawns)
            {
                for (int n = 0; n < RQuest.I(t[1]); n++)
                {
                    var prefab = FefDm.CreaturePrefab(t[0]);
                    // An unknown creature still takes its slot, so the others keep their planned
                    // spacing.
                    if (prefab == null) { slot++; continue; }
                    // Spreads the monsters over an arc from -50° to just under +50°. Example: with
                    // 4 monsters, slots 0–3 get -50°, -25°, 0° and 25°.
                    float step = ((float)slot / Mathf.Max(1, total) - 0.5f) * 100f;
                    // Each one stands 16 to 22 units out from the entry, at a random distance.
                    Vector3 pos = camp + Quaternion.Euler(0, step, 0) * baseDir * UnityEngine.Random.Range(16f, 22f);
                    // Stand each monster on the realm's own ground height at its spot.
                    var local = pos - inst.Anchor;
                    pos.y = inst.Anchor.y + inst.Ground(local.x, local.z) + 0.5f;
                    // Each monster is rotated to face -baseDir, back toward the entry where the
                    // party stands.
                    var go = FefDm.SpawnOne(prefab, pos, Quaternion.LookRotation(-baseDir), 1);
                    var view = go != null ? go.GetComponent<ZNetView>() : null;
                    if (view != null && view.IsValid()) view.GetZDO().Set(ZObjective, realm);
                    slot++;
                }
            }
            me.Message(MessageHud.MessageType.Center, FefLoc.L("Danger ahead in " + inst.Realm.Name + "!"));
            FefCombatLog.Local("head", "The threat of " + inst.Realm.Name + " shows itself.");
        }

        /// <summary>
        /// Counts one objective kill for the realm's first spawned objective that still needs
        /// kills. Clearing it records the day and either ends a revenge or marks the realm cleared.
        /// </summary>
        private static void ServerObjectiveKill(string realm)
        {
            var o = Objectives.FirstOrDefault(x => x.Realm == realm && x.Spawned && x.Kills < x.Need);
            if (o == null) return;
            o.Kills++;
            Dirty();
            // Returns until the kill count reaches Need.
            if (o.Kills < o.Need) return;
            // The clear day is stored for MaybeRevenge, which waits at least one day after it.
            Mem(realm)["cleared_day"] = Day.ToString(CultureInfo.InvariantCulture);
            // An owner starting with "r:" marks a revenge objective. Beating it removes the
            // objective and raises revenge_beaten instead of setting "cleared" again, so no quest
            // or chapter completes a second time.
            if ((o.Owner ?? "").StartsWith("r:"))
            {
                var m = Mem(realm);
                string v; m.TryGetValue("revenge_beaten", out v);
                m["revenge_beaten"] = (RQuest.I(v) + 1).ToString(CultureInfo.InvariantCulture);
                Objectives.Remove(o);
                FefCampaign.Log("REALM", "The survivors' revenge at " + RealmName(realm) + " is beaten back.");
                Banner(RealmName(realm), "The survivors' revenge is beaten back.");
                Dirty();
                return;
            }
            // Any other owner marks the realm cleared, which fills its accepted clear jobs and may
            // complete a campaign chapter.
            SetFlag(realm, "cleared", "1");
        }

        /// <summary>
        /// Rolls revenge only for a cleared realm with no unfinished objective. At least a day must
        /// have passed since cleared_day.
        /// </summary>
        private static void MaybeRevenge(string realm)
        {
            if (!Has(realm, "cleared") || Objectives.Any(x => x.Realm == realm && x.Kills < x.Need)) return;
            int chance = RevengeChance != null ? RevengeChance.Value : 25;
            int since = Day - RQuest.I(Get(realm, "cleared_day"));
            // Random.Range(0, 100) returns 0 to 99. Example: with a chance of 25, revenge happens
            // on 0–24, one time in four.
            if (chance <= 0 || since < 1 || UnityEngine.Random.Range(0, 100) >= chance) return;
            StartRevenge(realm);
        }

        /// <summary>
        /// Adds an "easy" objective owned by "r:" plus the realm key and logs it. Returns false
        /// when the realm has no record or no objective could be planned.
        /// </summary>
        public static bool StartRevenge(string realm)
        {
            var rec = FefRealm.Records.FirstOrDefault(r => r.Key == realm);
            if (rec == null) return false;
            AddObjective(rec, "r:" + realm, "easy", false);
            // AddObjective can return without adding anything when the plan is empty, and this
            // check catches that case.
            if (!Objectives.Any(o => o.Realm == realm && o.Owner == "r:" + realm)) return false;
            // Resets the clock, so another revenge needs at least one more day after this one.
            Mem(realm)["cleared_day"] = Day.ToString(CultureInfo.InvariantCulture);
            FefCampaign.Log("REALM", "Survivors return to " + RealmName(realm) + " looking for revenge.");
            Dirty();
            return true;
        }

        /// <summary>
        /// Fills every accepted clear job for this realm and completes the campaign chapter placed
        /// there, unless it is already done.
        /// </summary>
        private static void ServerRealmCleared(string realm)
        {
            foreach (var q in QuestList.Where(q => q.Type == "clear" && q.Realm == realm && q.Status == "accepted"))
                q.Progress = q.Count;
            if (Campaign != null)
            {
                // Only the first chapter in this realm is considered.
                int i = Campaign.Chapters.FindIndex(c => c.Realm == realm);
                if (i >= 0 && !Campaign.Chapters[i].Done) CompleteChapter(i);
            }
            Dirty();
        }
        #endregion

        #region ---------- quests ----------

        /// <summary>
        /// One row per tier, 1 to 6, read as FetchByTier[tier - 1]. Each entry is
        /// "ItemPrefab:count".
        /// </summary>
        private static readonly string[][] FetchByTier =
        {
            new[] { "LeatherScraps:10", "DeerHide:6", "Resin:15", "Honey:5", "Feathers:10" },
            new[] { "TrollHide:3", "Thistle:8", "Copper:10", "Bronze:5", "Blueberries:15" },
            new[] { "Guck:6", "Iron:10", "Entrails:10", "Bloodbag:6", "Chitin:6" },
            new[] { "WolfPelt:5", "Silver:6", "Obsidian:10", "FreezeGland:6", "Onion:10" },
            new[] { "Barley:20", "Flax:20", "BlackMetalScrap:10", "Needle:10", "LoxPelt:3" },
            new[] { "Carapace:6", "Sap:6", "Eitr:5", "Softtissue:10", "Mandible:4" },
        };

        /// <summary>
        /// Keeps three open jobs per tavern for the current day, seeded so a given tavern, day and
        /// realm seed roll the same sequence. Open jobs from earlier days are dropped; accepted
        /// ones stay.
        /// </summary>
        private static void ServerEnsureBoard(string tavern)
        {
            var rec = FefRealm.Records.FirstOrDefault(r => r.Key == tavern);
            if (rec == null) return;
            int day = Day;
            int old = QuestList.RemoveAll(q => q.Giver == tavern && q.Status == "open" && q.Day != day);
            int have = QuestList.Count(q => q.Giver == tavern && q.Status == "open" && q.Day == day);
            // A full board returns early and only saves when stale jobs were removed.
            if (have >= 3) { if (old > 0) Dirty(); return; }
            var r = FefRealm.Gen(rec);
            // Uses the game's stable string hash, so every machine computes the same seed for the
            // same tavern, day and realm seed.
            var rng = new System.Random(StringExtensionMethods.GetStableHashCode(tavern + "/" + day + "/" + rec.Seed));
            // Kinds are drawn without repeats, so one board never shows two jobs of the same kind.
            var kinds = new List<string> { "hunt", "clear", "fetch", "deliver", "escort" };
            int tier = TierOf(rec.Level);
            for (int i = have; i < 3; i++)
            {
                string kind = kinds[rng.Next(kinds.Count)];
                kinds.Remove(kind);
                if (kinds.Count == 0) kinds.AddRange(new[] { "hunt", "fetch" });
                // The id joins the day, tavern key, slot index and a random number below 1000, so
                // quests from different boards and days get different ids.
                var q = new RQuest { Id = "q" + day + tavern + "_" + i + "_" + rng.Next(1000), Type = kind, Giver = tavern, Day = day, Tier = tier };
                switch (kind)
                {
                    case "hunt":
                    {
                        // Hunt targets come from the realm biome's creatures with Cr no higher
                        // than max(1, level/2 + 1). Example: level 6 allows up to 4. With none
                        // under the cap, the whole list is used.
                        var pool = r.Biome.Creatures.Where(c => c.Cr <= Mathf.Max(1f, rec.Level / 2f + 1f)).ToList();
                        if (pool.Count == 0) pool = r.Biome.Creatures.ToList();
                        // A biome without creatures skips this slot, so the board has fewer than
                        // three jobs until it is ensured again.
                        if (pool.Count == 0) continue;
                        var m = pool[rng.Next(pool.Count)];
                        // Asks for 3 to 6 kills, since Next(4) returns 0 to 3.
                        q.Count = 3 + rng.Next(4);
                        q.Target = m.Id + ":" + m.Name;
                        q.Title = "Hunt: " + q.Count + " " + m.Name + (q.Count > 1 ? "s" : "");
                        q.Desc = "\"" + m.Name + "s have been bold lately. Bring down " + q.Count + " of them, anywhere you find them, and I'll pay.\"";
                        // Example: tier 1 and 3 kills pay 20·1 + 12 = 32 coins.
                        q.Reward = Mathf.RoundToInt(20 * Mathf.Pow(tier, 1.3f) + q.Count * 4);
                        break;
                    }
                    case "clear":
                    {
                        // "ruin" appears twice, so half of all clear jobs ask for a ruin.
                        string[] kind2 = { "ruin", "camp", "ruin", "castle" };
                        q.Title = "Clear the trouble";
                        q.Count = 1;
                        q.Desc = "\"" + r.Story.Hook + " Somebody has to deal with it - the place is marked on this map.\"";
                        // Target holds the place kind. ServerAccept builds a new place of that
                        // kind when the job is taken.
                        q.Target = kind2[rng.Next(kind2.Length)];
                        // Example: tier 2 pays 45·2^1.3 ≈ 110.8, rounded to 111 coins.
                        q.Reward = Mathf.RoundToInt(45 * Mathf.Pow(tier, 1.3f));
                        break;
                    }
                    case "fetch":
                    {
                        var opts = FetchByTier[tier - 1];
                        string[] t = opts[rng.Next(opts.Length)].Split(':');
                        // An item missing from ObjectDB skips the slot. Without an ObjectDB at all
                        // the job is kept.
                        if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(t[0]) == null) continue;
                        q.Target = t[0];
                        q.Count = RQuest.I(t[1]);
                        string name = ItemName(t[0]);
                        q.Title = "Fetch: " + q.Count + " " + name;
                        q.Desc = "\"I need " + q.Count + " " + name.ToLowerInvariant() + " and nobody here will go and get it. Bring it to me.\"";
                        // Example: tier 1 and 10 leather scraps pay 15 + 10 = 25 coins.
                        q.Reward = Mathf.RoundToInt(15 * Mathf.Pow(tier, 1.3f) + q.Count);
                        break;
                    }
                    case "deliver":
                    {
                        // Found realms are preferred, falling back to any other realm. With no
                        // other realm at all the slot is skipped.
                        var others = FefRealm.Records.Where(x => x.Key != tavern && Discovered(x.Key)).ToList();
                        if (others.Count == 0) others = FefRealm.Records.Where(x => x.Key != tavern).ToList();
                        if (others.Count == 0) continue;
                        var dest = others[rng.Next(others.Count)];
                        var m2 = FefRealm.Gen(dest);
                        if (m2.Npcs.Count == 0) continue;
                        var who = m2.Npcs[rng.Next(m2.Npcs.Count)];
                        // Target "realmKey:NpcName" must equal what NpcButtons builds from the
                        // realm and NPC name to offer the letter.
                        q.Target = dest.Key + ":" + who.Name;
                        q.Count = 1;
                        q.Title = "Deliver a letter to " + who.Name;
                        q.Desc = "\"Take this sealed letter to " + who.Name + ", the " + who.Role + " in " + dest.Name + ". Don't read it.\"";
                        // Example: tier 1 pays 15 + 10 = 25 coins.
                        q.Reward = Mathf.RoundToInt(15 * Mathf.Pow(tier, 1.2f) + 10);
                        break;
                    }
                    case "escort":
                    {
                        var others2 = FefRealm.Records.Where(x => x.Key != tavern && Discovered(x.Key)).ToList();
                        if (others2.Count == 0) others2 = FefRealm.Records.Where(x => x.Key != tavern).ToList();
                        if (others2.Count == 0) continue;
                        var dest2 = others2[rng.Next(others2.Count)];
                        bool female = rng.Next(2) == 0;
                        // The name comes from the hiring name list matching the rolled gender.
                        string who2 = (female ? FefHire.FemaleNames : FefHire.MaleNames)[rng.Next((female ? FefHire.FemaleNames : FefHire.MaleNames).Length)];
                        string[] why = { "my sister is sick there", "I've a debt to settle", "there's work for me there", "I'm carrying my family's savings", "I won't walk those roads alone again" };
                        // Target is "realmKey:Name:1" for a woman and "...:0" for a man.
                        // SpawnEscort reads the third part to set Female.
                        q.Target = dest2.Key + ":" + who2 + ":" + (female ? 1 : 0);
                        q.Count = 1;
                        q.Title = "Escort " + who2 + " to " + dest2.Name;
                        q.Desc = "\"" + who2 + " needs to get to " + dest2.Name + " in one piece - " + why[rng.Next(why.Length)] + ". Keep " + (female ? "her" : "him") + " alive, and come back here for your pay.\"";
                        // Example: tier 1 pays 30 + 10 = 40 coins.
                        q.Reward = Mathf.RoundToInt(30 * Mathf.Pow(tier, 1.3f) + 10);
                        break;
                    }
                }
                QuestList.Add(q);
            }
            Dirty();
        }

        /// <summary>
        /// Returns the localized display name, the raw name token when localization isn't ready, or
        /// the prefab name when the item is unknown.
        /// </summary>
        public static string ItemName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d == null ? prefab : (Localization.instance != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : d.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Returns the text shown to the accepting player. It claims the job for that name, and a
        /// clear job also gets a freshly built place with an objective.
        /// </summary>
        private static string ServerAccept(string id, string who)
        {
            var q = QuestList.FirstOrDefault(x => x.Id == id);
            if (q == null) return "That job is gone.";
            if (q.Status != "open") return "Someone already took that job.";
            // Progress restarts at zero, and AcceptedBy holds the encoded player name sent by
            // BoardPane.
            q.Status = "accepted"; q.AcceptedBy = who; q.Progress = 0;
            if (q.Type == "clear")
            {
                var rec = FefRealm.Records.FirstOrDefault(r => r.Key == q.Giver);
                int lvl = rec != null ? rec.Level : 3;
                int before = FefRealm.Records.Count;
                // The new place is found by the record count going up and taking the last record,
                // so nothing else may add records between these two lines.
                FefRealm.ServerBuild(new[] { "quest", q.Id, "kind=" + q.Target, "level=" + lvl }, null);
                var made = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
                // If no place could be built, the job goes back to open so someone can try again.
                if (made == null) { q.Status = "open"; return "The map is blank - the place couldn't be made (all realm slots in use?)."; }
                q.Realm = made.Key;
                q.Title = "Clear " + made.Name;
                // A "medium" objective owned by "q:" plus the quest id. When it is cleared, the
                // realm's "cleared" flag fills this job.
                AddObjective(made, "q:" + q.Id, "medium", false);
                SetFlag(made.Key, "unlocked", "1");
            }
            if (q.Type == "escort" || q.Type == "deliver")
                SetFlag((q.Target ?? "").Split(':')[0], "unlocked", "1");
            FefCampaign.Log("QUEST", who + " takes the job: " + q.Title);
            Dirty();
            return "You take the job: " + q.Title + (q.Type == "clear" || q.Type == "deliver" || q.Type == "escort"
                ? ". The keeper sends you there for free (Go there), and the way-home portal there brings you back (Shift+E)."
                : ".");
        }

        /// <summary>
        /// Gives a realm a single objective, replacing any it had. A custom "Id*count" spec is used
        /// as written; otherwise monsters are planned from the realm level, party size and
        /// difficulty, with an optional boss in front.
        /// </summary>
        internal static void AddObjective(RealmRecord rec, string owner, string difficulty, bool boss, string customSpec = null, bool lair = false)
        {
            // A level-20 lair's objective is the Tarrasque alone.
            if (FefEpicBosses.TakesLair(lair, rec.Level)) customSpec = "Tarrasque*1";
            if (!string.IsNullOrEmpty(customSpec))
            {
                // Normalizes the custom spec: ids are trimmed, a missing count becomes 1, and
                // counts below 1 are raised to 1. Example: " Goblin*3, Wolf" becomes
                // "Goblin*3,Wolf*1" with Need 4.
                var pairs = customSpec.Split(',').Select(t => t.Trim().Split('*')).Where(t => t[0].Length > 0)
                    .Select(t => t[0].Trim() + "*" + Mathf.Max(1, t.Length > 1 ? RQuest.I(t[1].Trim()) : 1)).ToList();
                // A spec with no usable id falls through to normal planning instead of leaving the
                // realm without an objective.
                if (pairs.Count > 0)
                {
                    Objectives.RemoveAll(o => o.Realm == rec.Key);
                    Objectives.Add(new RObjective { Realm = rec.Key, Spec = string.Join(",", pairs), Owner = owner,
                        Need = pairs.Sum(t => RQuest.I(t.Split('*')[1])) });
                    return;
                }
            }
            var r = FefRealm.Gen(rec);
            // The budget counts up to four party members, all at the realm level. Example: six
            // players in a level-5 realm plan for [5,5,5,5].
            int party = Mathf.Max(1, Player.GetAllPlayers().Count);
            var levels = Enumerable.Repeat(Mathf.Max(1, rec.Level), Mathf.Min(party, 4)).ToList();
            var biome = BiomeOf(r);
            // Plan gets 6 instead of 8 when a boss will be added to the front.
            var plan = FefDm.Plan(FefDm.Budget(levels, difficulty), biome, boss ? 6 : 8);
            if (boss)
            {
                // The boss is the strongest creature within a little headroom over the realm's level.
                var pick = FefBestiaryData.All.Where(d => ZNetScene.instance == null || ZNetScene.instance.GetPrefab(d.PrefabName) != null)
                    .Where(d => FefSrdItems.CrValue(d.Cr) <= rec.Level + 3).OrderByDescending(d => FefSrdItems.CrValue(d.Cr)).FirstOrDefault();
                // The boss goes first in the plan, so it is counted in Need like every other
                // creature.
                if (pick != null) plan.Insert(0, pick);
            }
            if (plan.Count == 0) return;
            // Same-id creatures are grouped into one "Id*count" pair.
            string spec = string.Join(",", plan.GroupBy(d => d.Id).Select(g => g.Key + "*" + g.Count()));
            Objectives.RemoveAll(o => o.Realm == rec.Key);
            Objectives.Add(new RObjective { Realm = rec.Key, Spec = spec, Owner = owner, Need = plan.Count });
        }

        /// <summary>
        /// Maps the realm biome's Like text onto the game biome enum with spaces removed and case
        /// ignored. DeepNorth and Ashlands are matched by hand, and anything unknown becomes
        /// Meadows.
        /// </summary>
        public static Heightmap.Biome BiomeOf(Realm r)
        {
            string like = (r.Biome.Like ?? "Meadows").Replace(" ", "");
            if (like.Equals("DeepNorth", StringComparison.OrdinalIgnoreCase)) return Heightmap.Biome.DeepNorth;
            if (like.Equals("Ashlands", StringComparison.OrdinalIgnoreCase)) return Heightmap.Biome.AshLands;
            return Enum.TryParse(like, true, out Heightmap.Biome b) ? b : Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Adds one kill to every accepted, unfinished hunt whose target id, the part before ':',
        /// matches case-insensitively. Several matching hunts all advance from the same kill.
        /// </summary>
        private static void ServerHuntKill(string creatureId)
        {
            bool any = false;
            foreach (var q in QuestList.Where(q => q.Type == "hunt" && q.Status == "accepted" && !q.Done))
                if ((q.Target ?? "").Split(':')[0].Equals(creatureId, StringComparison.OrdinalIgnoreCase))
                {
                    q.Progress++;
                    any = true;
                }
            if (any) Dirty();
        }

        /// <summary>
        /// Pays out a finished job. Unknown or no-longer-accepted jobs and unfinished ones get a
        /// message only; finished ones become "claimed" and the reward travels back in the message.
        /// </summary>
        private static void ServerTurnIn(long sender, string id, string who, bool fetched)
        {
            var q = QuestList.FirstOrDefault(x => x.Id == id);
            if (q == null || q.Status != "accepted")
            {
                To(sender, "msg|That job isn't open any more.|0||0");
                return;
            }
            // For fetch jobs the client removed the items before sending, and the "1" flag
            // completes them here.
            if (q.Type == "fetch" && fetched) q.Progress = q.Count;
            if (!q.Done)
            {
                To(sender, "msg|" + C("Not done yet: " + q.Title + " (" + q.Progress + "/" + q.Count + ").") + "|0||0");
                return;
            }
            // Status changes before the reward is built, so a second turn-in of the same id is
            // turned away.
            q.Status = "claimed";
            string item = ""; int qty = 0;
            // Non-ammo gear from the job's tier: clear jobs always add one piece, and other jobs
            // add one 40% of the time.
            var armour = FefShop.Pool(q.Tier).Where(x => !x.Ammo).ToList();
            if (armour.Count > 0 && (q.Type == "clear" || UnityEngine.Random.value < 0.4f))
            {
                item = armour[UnityEngine.Random.Range(0, armour.Count)].Prefab;
                qty = 1;
            }
            // The giver's "quest_done" flag feeds RememberLine and the first-time log.
            SetFlag(q.Giver, "quest_done", "1");
            FefCampaign.Log("QUEST", who + " finishes the job: " + q.Title + " (" + q.Reward + " coins" + (item.Length > 0 ? ", " + ItemName(item) : "") + ")");
            // Coins, item prefab and quantity ride in the message fields, and OnClient hands them
            // to the receiving player.
            To(sender, "msg|" + C("Job done: " + q.Title + ". " + q.Reward + " coins" + (item.Length > 0 ? " and " + ItemName(item) : "") + ".") + "|" + q.Reward + "|" + item + "|" + qty);
            Dirty();
        }

        /// <summary>The escorted traveller reached their destination: the job is done and the keeper will pay.</summary>
        private static void ServerEscorted(long sender, string id)
        {
            // Does nothing when the job isn't an accepted escort or is already finished, so a
            // repeated report only counts once.
            var q = QuestList.FirstOrDefault(x => x.Id == id && x.Type == "escort" && x.Status == "accepted");
            if (q == null || q.Done) return;
            q.Progress = q.Count;
            Dirty();
            var parts = (q.Target ?? "").Split(':');
            FefCampaign.Log("QUEST", (parts.Length > 1 ? parts[1] : "The traveller") + " arrives safely in " + RealmName(parts[0]) + ".");
            // Sub-quests learn which realm the traveller reached.
            FefSubQuests.OnEscorted(parts[0]);
            To(sender, "msg|" + C((parts.Length > 1 ? parts[1] : "The traveller") + " made it! Go back to " + RealmName(q.Giver) + " for your pay.") + "|0||0");
        }

        /// <summary>
        /// Marks an accepted escort as failed. EscortTick on the owning client then removes the
        /// traveller because the job is no longer accepted.
        /// </summary>
        private static void ServerEscortLost(string id)
        {
            var q = QuestList.FirstOrDefault(x => x.Id == id && x.Type == "escort" && x.Status == "accepted");
            if (q == null) return;
            q.Status = "failed";
            Dirty();
            FefCampaign.Log("QUEST", "The escort job failed: " + q.Title + ".");
        }

        /// <summary>Spawn the traveller an escort job asks you to walk with, at your side.</summary>
        private static void SpawnEscort(string id, string target)
        {
            // Needs a local player and a hiring system that is ready.
            var me = Player.m_localPlayer;
            if (me == null || !FefHire.Ready) return;
            // Only one traveller per escort job.
            if (FefHireling.All.Any(h => h != null && h.EscortQuest == id)) return;
            var parts = target.Split(':');
            var who = new HireSpec { Name = parts.Length > 1 ? parts[1] : "Traveller",
                Race = "Human", Class = "Fighter", Female = parts.Length > 2 && parts[2] == "1" };
            // The traveller appears two units behind the player and slightly raised. The same
            // point is passed twice to FefHire.Spawn.
            Vector3 here = me.transform.position - me.transform.forward * 2f + Vector3.up * 0.3f;
            var c = FefHire.Spawn(me, who, here, here);
            if (c == null) return;
            var nview = c.m_nview;
            // The quest id stored on the ZDO ties the traveller to its escort job.
            if (nview != null && nview.IsValid()) nview.GetZDO().Set(FefHire.ZEscort, id);
            // The traveller walks with bare hands: weapons and shields are taken off them.
            if (c is Humanoid withInv)
            {
                withInv.UnequipAllItems();
                // The item list is copied first because items are removed while iterating.
                foreach (var it in withInv.GetInventory().GetAllItems().ToList())
                    if (it.IsWeapon() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) withInv.GetInventory().RemoveItem(it);
            }
            me.Message(MessageHud.MessageType.Center, FefLoc.L(who.Name + " walks with you."));
        }

        /// <summary>An escorted traveller fell: the party finds out and the job fails.</summary>
        public static void EscortLost(FefHireling h)
        {
            // Warns the player, reports the failure to the server, and removes the traveller only
            // on the machine that owns it.
            string id = h.EscortQuest;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + " didn't make it. The escort job failed."));
            Send("escortlost|" + id);
            if (h.View != null && h.View.IsValid() && h.View.IsOwner()) ZNetScene.instance.Destroy(h.gameObject);
        }

        /// <summary>
        /// s_escortCheck limits the escort checks to once a second. s_escortSent holds job ids this
        /// client has already reported, so "escorted" goes out once per id.
        /// </summary>
        private static float s_escortCheck;
        private static readonly HashSet<string> s_escortSent = new HashSet<string>();

        /// <summary>Watch each escorted traveller: a job that is gone or done takes them away, and reaching the destination near you completes it.</summary>
        private static void EscortTick(Player me)
        {
            if (Time.time < s_escortCheck) return;
            s_escortCheck = Time.time + 1f;
            foreach (var h in FefHireling.All.ToList())
            {
                // Only travellers owned by this client and tied to an escort job are checked.
                if (h == null || !h.IsOwner || h.EscortQuest.Length == 0) continue;
                string id = h.EscortQuest;
                var q = QuestList.FirstOrDefault(x => x.Id == id);
                if (q == null || q.Status != "accepted")
                {
                    // The job is gone or no longer accepted; once the state is known, the traveller goes.
                    if (q != null || IsServer || Received > 0) ZNetScene.instance.Destroy(h.gameObject);
                    continue;
                }
                // A finished job no longer needs the traveller, who is removed.
                if (q.Done) { ZNetScene.instance.Destroy(h.gameObject); continue; }
                string dest = (q.Target ?? "").Split(':')[0];
                // A downed traveller cannot complete the job, so arrival is checked again on a
                // later tick.
                if (h.Downed) continue;
                // The traveller must stand inside the destination realm's instance.
                if (FefRealm.InstanceAt(h.transform.position)?.Key != dest) continue;
                // The player must be within 30 units, so the traveller can't finish the job on
                // their own.
                if (Vector3.Distance(h.transform.position, me.transform.position) > 30f) continue;
                if (!s_escortSent.Add(id)) continue;
                me.Message(MessageHud.MessageType.Center, FefLoc.L(h.Name + ": \"We made it! Thank you, friend.\""));
                Send("escorted|" + id);
            }
        }

        /// <summary>
        /// Completes an accepted letter job. The giver still has to be visited to collect the pay.
        /// </summary>
        private static void ServerDeliver(long sender, string id, string who)
        {
            var q = QuestList.FirstOrDefault(x => x.Id == id && x.Type == "deliver" && x.Status == "accepted");
            if (q == null) return;
            q.Progress = q.Count;
            Dirty();
            To(sender, "msg|" + C("Letter delivered. Go back to the board for your pay.") + "|0||0");
        }
        #endregion

        #region ---------- campaigns ----------

        /// <summary>Step back one chapter: mark the current one undone and tell the party.</summary>
        public static string ChapterBack()
        {
            // Sets Current back one chapter and reopens it. It also works after a win, because
            // Current equals the chapter count then.
            var c = Campaign;
            if (c == null) return "No campaign running.";
            if (c.Current <= 0) return "Already at chapter 1.";
            // Example: five chapters, campaign won (Current 5) → min(5,5) − 1 = 4, the last
            // chapter.
            c.Current = Mathf.Min(c.Current, c.Chapters.Count) - 1;
            var ch = c.Chapters[c.Current];
            ch.Done = false;
            // The realm is unlocked again so travel to it keeps working.
            SetFlag(ch.Realm, "unlocked", "1");
            FefCampaign.Log("CAMPAIGN", "Back to " + ch.Title + " - " + ch.Goal);
            Banner(ch.Title, ch.Goal);
            Dirty();
            return CampaignText();
        }

        /// <summary>
        /// Marks chapter i won. It either opens the next chapter, with its banner, intro and
        /// journal, or ends the campaign and hands it to cleanup.
        /// </summary>
        private static void CompleteChapter(int i)
        {
            var c = Campaign;
            if (c == null) return;
            c.Chapters[i].Done = true;
            FefCampaign.Log("CAMPAIGN", c.Name + " - " + c.Chapters[i].Title + " is won.");
            if (i + 1 < c.Chapters.Count)
            {
                c.Current = i + 1;
                var next = c.Chapters[i + 1];
                SetFlag(next.Realm, "unlocked", "1");
                FefCampaign.Log("CAMPAIGN", "Next: " + next.Title + " - " + next.Goal);
                Banner(next.Title, next.Goal);
                // Only chapters loaded from a file carry an Intro; rolled chapters skip the
                // announcement.
                if (!string.IsNullOrEmpty(next.Intro)) FefDm.Announce(next.Intro);
                FefSubQuests.JournalOpen(c, i + 1);
            }
            else
            {
                // Setting Current to the chapter count is how the rest of the code recognizes a
                // won campaign.
                c.Current = c.Chapters.Count;
                FefCampaign.Log("CAMPAIGN", c.Name + " is complete. " + c.Villain + " is defeated.");
                Banner(c.Name + " - victory!", c.Villain + " is defeated.");
                FefRealmCleanup.OnCampaignWon(c);
            }
            Dirty();
        }

        /// <summary>
        /// Title and subtitle are sanitized, because the banner line is pipe-separated too.
        /// </summary>
        private static void Banner(string title, string sub) => Send2All("banner|" + C(title) + "|" + C(sub));

        /// <summary>
        /// Banners use their own RPC name sent to everyone. With no RPC the runner shows the banner
        /// directly.
        /// </summary>
        private static void Send2All(string line)
        {
            if (ZRoutedRpc.instance == null) { FefRealmPlusRunner.OnBanner(line); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "FEF_RealmPlusBanner", line);
        }

        /// <summary>Place kinds the chapters of a campaign cycle through.</summary>
        public static readonly string[] Kinds = { "village", "camp", "ruin", "town", "ruin", "camp", "castle", "ruin", "village", "town", "camp", "village" };

        /// <summary>
        /// Plans a campaign without building anything. Chapter realms hold placeholders
        /// "ch&lt;i&gt;:kind" or "lair:castle", and Hub holds "hub:Name"; ServerBuildCampaign swaps
        /// them for real keys, and RollText shows them as a preview.
        /// </summary>
        public static RCampaign Plan(string seed, int level, int chapters)
        {
            // A campaign always has 3 to 12 chapters, whatever is asked for.
            chapters = Mathf.Clamp(chapters, 3, 12);
            var rng = new RealmRng(seed, "campaign");
            // The villain's lair is the campaign's castle, stronger than the chapters that lead to it; the chapters climb gently.
            int cap = PlayerLevel.MaxLevel;
            // The lair is generated at the level planned for the final chapter.
            int tip = FefSubQuests.ChapterLevel(level, chapters, chapters, cap);
            var lair = FefRealmGen.Generate(seed + " lair", DeepNorthOpts("castle", level), tip);
            var boss = lair.Npcs.Count > 0 ? lair.Npcs[0] : null;
            string fac = lair.Story.Factions.FirstOrDefault()?.N ?? "Shadow";
            // Example: faction "The Ash Circle" gives the campaign name "The Ash Circle of <lair>"
            // without a doubled "The".
            if (fac.StartsWith("The ")) fac = fac.Substring(4);
            string villain = (boss != null ? boss.Name + " the " + boss.Role : "the " + fac) + (MastersOfTheWorld(level) ? ", herald of Kall Fimbulbringer" : "");
            var hub = FefRealmGen.Generate(seed + " hub", new Dictionary<string, string> { { "kind", "tavern" } }, level);
            var c = new RCampaign { Seed = seed, Villain = villain };
            c.Name = "The " + fac + " of " + lair.Name;
            if (MastersOfTheWorld(level)) c.Name = "Masters of the World: " + c.Name;
            for (int i = 1; i <= chapters; i++)
            {
                bool last = i == chapters;
                // The final chapter is always the castle lair. Earlier chapters walk the Kinds
                // cycle, offset by rng.Int(0, 1).
                string kind = last ? "castle" : Kinds[(i - 1 + rng.Int(0, 1)) % Kinds.Length];
                int lvl = FefSubQuests.ChapterLevel(level, i, chapters, cap);
                // The last chapter reuses the lair generated above, so its name matches the
                // villain's home.
                var r = last ? lair : FefRealmGen.Generate(seed + " ch" + i, DeepNorthOpts(kind, level), lvl);
                // The first chapter opens with the realm's hook, middle chapters follow the trail
                // with its complication, and the last faces the villain.
                string goal = last
                    ? "Face " + villain + " in " + r.Name + "."
                    : (i == 1 ? r.Story.Hook + " Find out what's behind it."
                              : "Follow the trail to " + r.Name + ". " + r.Story.Complication);
                // Each chapter rolls its own side quests.
                c.Chapters.Add(new RChapter { Realm = (last ? "lair" : "ch" + i) + ":" + kind, Title = "Chapter " + i + ": " + r.Name, Goal = goal,
                    Subs = FefSubQuests.Roll(seed, i - 1, kind, r, last, FefSubQuests.PerChapter?.Value ?? 3) });
            }
            c.Hub = "hub:" + hub.Name;
            return c;
        }

        /// <summary>
        /// Requires both a starting level of at least 13 and a player level cap that reaches 13.
        /// </summary>
        public static bool MastersOfTheWorld(int level) => level >= 13 && PlayerLevel.MaxLevel >= 13;

        /// <summary>
        /// Builds the generation options: the place kind, plus the deep north biome for high-level
        /// campaigns.
        /// </summary>
        public static Dictionary<string, string> DeepNorthOpts(string kind, int startLevel)
        {
            var o = new Dictionary<string, string> { { "kind", kind } };
            if (MastersOfTheWorld(startLevel)) o["biome"] = "deepnorth";
            return o;
        }

        /// <summary>
        /// Plans the campaign, then builds the hub and one place per chapter with an objective
        /// each. It refuses while another campaign is still unfinished.
        /// </summary>
        public static string ServerBuildCampaign(string seed, int level, int chapters)
        {
            ServerLoad();
            if (Campaign != null && Campaign.Current < Campaign.Chapters.Count)
                return "A campaign is already running (" + Campaign.Name + "). fef campaign remove first.";
            var c = Plan(seed, level, chapters);
            // Build the places: hub first (unlocked), then each chapter gets its own generated place and a monster spot.
            int before = FefRealm.Records.Count;
            // The hub is built from the seed words plus "hub", so it uses the same seed as Plan's
            // hub.
            FefRealm.ServerBuild(seed.Split(' ').Concat(new[] { "hub", "kind=tavern", "level=" + level }).ToArray(), "tavern");
            var hub = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
            if (hub == null)
                return "Couldn't build the hub tavern (all realm slots in use?).";
            // The placeholder hub name from Plan is replaced by the real record key.
            c.Hub = hub.Key;
            SetFlag(hub.Key, "unlocked", "1");
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                var ch = c.Chapters[i];
                bool last = i == c.Chapters.Count - 1;
                // The place kind sits after ':' in Plan's placeholder, for example "ch2:ruin".
                string kind = ch.Realm.Split(':')[1];
                // These keys match the seed strings Plan used, so the built places match the
                // previewed names.
                string key = last ? seed + " lair" : seed + " ch" + (i + 1);
                before = FefRealm.Records.Count;
                FefRealm.ServerBuild(key.Split(' ').Concat(new[] { "kind=" + kind, "level=" + FefSubQuests.ChapterLevel(level, i + 1, c.Chapters.Count, PlayerLevel.MaxLevel) }).ToArray(), null);
                var rec = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
                // On a slot failure the campaign is not stored; places already built stay in the
                // realm list.
                if (rec == null)
                    return "Ran out of realm slots at chapter " + (i + 1) + ".";
                ch.Realm = rec.Key;
                // Difficulty is "medium" for the first chapter, "hard" for the middle ones and
                // "deadly" for the lair, and only the lair gets a boss.
                AddObjective(rec, "c:" + i, last ? "deadly" : i == 0 ? "medium" : "hard", last);
            }
            // Only the first chapter is unlocked. CompleteChapter unlocks each one after it in
            // turn.
            SetFlag(c.Chapters[0].Realm, "unlocked", "1");
            Campaign = c;
            FefCampaign.Log("CAMPAIGN", "A campaign begins: " + c.Name + ". " + c.Chapters[0].Goal);
            FefSubQuests.JournalOpen(c, 0);
            Dirty();
            return "Campaign built: " + c.Name + " - hub " + hub.Name + " (realm " + hub.Key + "), " + c.Chapters.Count
                + " chapters. fef campaign goto sends the party to the next one.";
        }

        /// <summary>
        /// Loads a hand-written campaign file and checks every chapter's creatures and the free
        /// slot count before building anything. Then it builds the hub and chapters the same way
        /// ServerBuildCampaign does.
        /// </summary>
        public static string ServerBuildCampaignFile(string file)
        {
            ServerLoad();
            if (Campaign != null && Campaign.Current < Campaign.Chapters.Count)
                return "A campaign is already running (" + Campaign.Name + "). fef campaign remove first.";
            var def = FefCampaignFile.Load(file, out var error);
            if (def == null) return "Can't load the campaign: " + error;
            // Check every chapter's creatures before anything is built.
            foreach (var chDef in def.Chapters)
            {
                // An empty list or "none" has nothing to check.
                if (chDef.Monsters.Length == 0 || chDef.Monsters.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var cr in chDef.Monsters.Split(','))
                {
                    string creature = cr.Split('*')[0].Trim();
                    if (creature.Length > 0 && FefDm.CreaturePrefab(creature) == null)
                        return "Chapter \"" + chDef.Title + "\": no creature called " + creature + " (use a bestiary id like Goblin or a Valheim prefab like Greydwarf).";
                }
            }
            // Slots are counted ahead: example, a five-chapter file needs six free places, the hub
            // and five chapters, under the limit of 48.
            if (FefRealm.Records.Count + def.Chapters.Count + 1 > 48)
                return "Not enough free realm slots for " + (def.Chapters.Count + 1) + " places (fef realm remove some).";
            FefCampaignFile.ResolveLocks(def.HubLocks, out var hubLocks);
            int before = FefRealm.Records.Count;
            // Kind locks are left out for the hub, because the last argument already builds it as
            // a tavern.
            FefRealm.ServerBuild(def.Hub.Split(' ').Concat(hubLocks.Where(w => !w.StartsWith("kind="))).Concat(new[] { "level=" + def.Level }).ToArray(), "tavern");
            var hub = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
            if (hub == null) return "Couldn't build the hub tavern.";
            var c = new RCampaign { Seed = "file:" + FefCampaignFile.FileName(file), Name = def.Name, Villain = def.Villain, Hub = hub.Key };
            SetFlag(hub.Key, "unlocked", "1");
            for (int i = 0; i < def.Chapters.Count; i++)
            {
                var chDef = def.Chapters[i];
                bool last = i == def.Chapters.Count - 1;
                FefCampaignFile.ResolveLocks(chDef.Locks, out var locks);
                // The kind comes from the chapter's Kind, then a "kind=" lock, then castle for the
                // last chapter, then the Kinds cycle.
                string kind = chDef.Kind.Length > 0 ? chDef.Kind
                    : locks.FirstOrDefault(w => w.StartsWith("kind="))?.Substring(5) ?? (last ? "castle" : Kinds[i % Kinds.Length]);
                // Unset levels climb one per chapter from the campaign level, with one more for
                // the last, capped at 20. Example: level 3 and four chapters give 3, 4, 5 and 7.
                int lvl = chDef.Level > 0 ? chDef.Level : Mathf.Min(20, def.Level + i + (last ? 1 : 0));
                // Without a chapter seed, the campaign name and chapter number seed the place.
                string seed = chDef.Seed.Length > 0 ? chDef.Seed : def.Name + " chapter " + (i + 1);
                before = FefRealm.Records.Count;
                FefRealm.ServerBuild(seed.Split(' ').Concat(locks.Where(w => !w.StartsWith("kind="))).Concat(new[] { "kind=" + kind, "level=" + lvl }).ToArray(), null);
                var rec = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
                if (rec == null) return "Ran out of realm slots at chapter " + (i + 1) + ".";
                string title = chDef.Title.Length > 0 ? chDef.Title : rec.Name;
                // Titles get a "Chapter N: " prefix unless they already start with "Chapter".
                if (!title.StartsWith("Chapter", StringComparison.OrdinalIgnoreCase)) title = "Chapter " + (i + 1) + ": " + title;
                var r = Gen(rec);
                string goal = chDef.Goal.Length > 0 ? chDef.Goal
                    : last ? "Face " + def.Villain + " in " + rec.Name + "." : "Go to " + rec.Name + ". " + r.Story.Hook;
                c.Chapters.Add(new RChapter { Realm = rec.Key, Title = title, Goal = goal, Intro = chDef.Intro.Trim(), Subs = FefCampaignFile.SubsOf(chDef, rec.Name) });
                // "none" leaves the chapter without an objective. An empty monster list is planned
                // automatically, with a boss on the last chapter or when Boss is set.
                if (!chDef.Monsters.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                    AddObjective(rec, "c:" + i, chDef.Difficulty.Length > 0 ? chDef.Difficulty : last ? "deadly" : i == 0 ? "medium" : "hard",
                        chDef.Boss || (last && chDef.Monsters.Length == 0), chDef.Monsters);
                // The first chapter's "if" text is never stored; later chapters keep it as a realm
                // flag.
                if (i > 0 && chDef.If.Trim().Length > 0) SetFlag(rec.Key, "if", chDef.If.Trim());
            }
            SetFlag(c.Chapters[0].Realm, "unlocked", "1");
            Campaign = c;
            FefCampaign.Log("CAMPAIGN", "A campaign begins: " + c.Name + ". " + c.Chapters[0].Goal);
            FefSubQuests.JournalOpen(c, 0);
            // The campaign intro wins over the first chapter's intro, so only one is announced.
            if (def.Intro.Trim().Length > 0) FefDm.Announce(def.Intro.Trim());
            else if (c.Chapters[0].Intro.Length > 0) FefDm.Announce(c.Chapters[0].Intro);
            Banner(c.Chapters[0].Title, c.Chapters[0].Goal);
            Dirty();
            return "Campaign loaded: " + c.Name + " - hub " + hub.Name + " (realm " + hub.Key + "), " + c.Chapters.Count
                + " chapters. fef campaign goto hub sends the party to the hub.";
        }

        private static Realm Gen(RealmRecord rec) => FefRealm.Gen(rec);

        /// <summary>
        /// Lists the campaign, its villain and hub, and every chapter with a done, current or open
        /// marker.
        /// </summary>
        public static string CampaignText()
        {
            var c = Campaign;
            if (c == null) return "No campaign running. fef campaign roll <seed> previews one, fef campaign build <seed> [level] [chapters] starts it.";
            var sb = new StringBuilder(c.Name + " - the enemy: " + c.Villain + "\nHub: " + RealmName(c.Hub) + "\n");
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                var ch = c.Chapters[i];
                // Only the current, unfinished chapter shows its goal.
                sb.Append(ch.Done ? "  [done] " : i == c.Current ? "  [now]  " : "  [ ]    ").Append(ch.Title)
                    .Append(i == c.Current && !ch.Done ? " - " + ch.Goal : "").Append('\n');
                // Side quests are shown for chapters already reached, never for later ones.
                if (i <= c.Current && ch.Subs != null && ch.Subs.Count > 0) sb.Append(FefSubQuests.ChapterText(ch)).Append('\n');
            }
            if (c.Current >= c.Chapters.Count) sb.Append("The campaign is won.");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Preview only: nothing is built, and the hub name comes from Plan's "hub:Name"
        /// placeholder.
        /// </summary>
        public static string RollText(string seed, int level, int chapters)
        {
            var c = Plan(seed, level, chapters);
            var sb = new StringBuilder(c.Name + " - the enemy: " + c.Villain + "\nHub tavern: " + c.Hub.Split(':')[1] + "\n");
            foreach (var ch in c.Chapters) sb.Append("  ").Append(ch.Title).Append(" - ").Append(ch.Goal).Append('\n');
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Registers the console commands. Those marked with a Server handler run on the server
        /// through FefAdmin.ServerLocal; the rest run on the caller's machine.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("realm memory", "What the party has done in a realm (visits, cleared, quests, brawls...).", false),
                    FefArg.Realm, "realm", false)
                .Local = a =>
                {
                    var me = Player.m_localPlayer;
                    // Uses the named realm, or else the realm the player stands in.
                    var rec = a.Length > 0 ? FefRealm.Resolve(string.Join(" ", a))?.Key
                                           : me != null ? FefRealm.InstanceAt(me.transform.position)?.Key : null;
                    FefAdmin.Out(rec == null ? "Stand in a realm or name one." : MemoryText(rec));
                };
            FefAdmin.With(FefAdmin.Add("realm travel", "Pay for passage to a realm the party has found (at an inn or tavern keeper, or from anywhere inside a realm).", false),
                    FefArg.Realm, "realm", true)
                .Local = a => FefAdmin.Out(FefRealmTravel.Go(FefRealm.Resolve(string.Join(" ", a))?.Key, false));
            FefAdmin.Add("quest jobs", "Your jobs from the tavern quest boards.", false).Local = a => FefAdmin.Out(QuestsText());
            FefAdmin.With(FefAdmin.Add("campaign roll", "Preview a campaign from a seed: fef campaign roll <seed> [level] [chapters].", true),
                    FefArg.Text, "seed", true, FefArg.Int, "level", false, FefArg.Int, "chapters", false)
                .Local = a => { Parse(a, out var seed, out var level, out var n); FefAdmin.Out(RollText(seed, level, n)); };
            var build = FefAdmin.With(FefAdmin.Add("campaign build", "Build a campaign: a hub tavern and a chain of places ending in a lair. fef campaign build <seed> [level] [chapters].", true),
                    FefArg.Text, "seed", true, FefArg.Int, "level", false, FefArg.Int, "chapters", false);
            // The local handler forwards the words to the server, where Server parses them and
            // builds the campaign.
            build.Local = a => FefAdmin.ServerLocal(build, a);
            build.Server = a => { Parse(a, out var seed, out var level, out var n); return ServerBuildCampaign(seed, level, n); };
            FefAdmin.Add("campaign status", "The running campaign: chapters done and what's next.", false).Local = a => FefAdmin.Out(CampaignText());
            FefAdmin.Add("campaign map", "Open the campaign map (chapters, and travel to the ones you've opened).", false)
                .Local = a => { FefCampaignWindow.Toggle(); FefAdmin.Out(FefCampaignWindow.Visible ? "Campaign map open." : "Campaign map closed."); };
            var adv = FefAdmin.Add("campaign advance", "DM: mark the current chapter won and open the next.", true);
            adv.Local = a => FefAdmin.ServerLocal(adv, a);
            adv.Server = a =>
            {
                ServerLoad();
                // Refuses when no campaign exists or it is already won.
                if (Campaign == null || Campaign.Current >= Campaign.Chapters.Count) return "No chapter to advance.";
                CompleteChapter(Campaign.Current);
                return CampaignText();
            };
            var back = FefAdmin.Add("campaign back", "DM: go back one chapter (re-opens the one before the current chapter).", true);
            back.Local = a => FefAdmin.ServerLocal(back, a);
            back.Server = a => { ServerLoad(); return ChapterBack(); };
            FefAdmin.With(FefAdmin.Add("campaign goto", "DM: send your party to the current chapter, the hub, or chapter <number>.", true),
                    FefArg.Text, "hub|number", false)
                .Local = a =>
                {
                    var c = Campaign;
                    if (c == null) { FefAdmin.Out("No campaign running."); return; }
                    string key;
                    // "hub" picks the hub, a number picks that chapter counting from 1, and
                    // anything else picks the current chapter, clamped to the last one once the
                    // campaign is won.
                    if (a.Length > 0 && a[0] == "hub") key = c.Hub;
                    else if (a.Length > 0 && int.TryParse(a[0], out var n))
                    {
                        if (n < 1 || n > c.Chapters.Count) { FefAdmin.Out("Chapters are 1 to " + c.Chapters.Count + "."); return; }
                        key = c.Chapters[n - 1].Realm;
                    }
                    else key = c.Chapters[Mathf.Clamp(c.Current, 0, c.Chapters.Count - 1)].Realm;
                    // The travel itself runs through the realm open command with the party option.
                    FefAdmin.Run(new[] { "realm", "open", key, "party" });
                };
            var load = FefAdmin.With(FefAdmin.Add("campaign load", "DM: start a hand-written campaign from BepInEx\\config\\FEFCampaign\\campaigns\\<name>.campaign.txt.", true),
                FefArg.Text, "file", true);
            load.Local = a => FefAdmin.ServerLocal(load, a);
            load.Server = a => ServerBuildCampaignFile(string.Join(" ", a));
            var exp = FefAdmin.With(FefAdmin.Add("campaign export", "DM: write a rolled campaign as a file you can edit, then fef campaign load it. fef campaign export <seed> [level] [chapters].", true),
                    FefArg.Text, "seed", true, FefArg.Int, "level", false, FefArg.Int, "chapters", false);
            exp.Local = a => FefAdmin.ServerLocal(exp, a);
            exp.Server = a => { Parse(a, out var seed, out var level, out var n); return FefCampaignFile.Export(seed, level, n); };
            var files = FefAdmin.Add("campaign files", "DM: the hand-written campaign files on the server.", true);
            files.Local = a => FefAdmin.ServerLocal(files, a);
            files.Server = a =>
            {
                var l = FefCampaignFile.List();
                return l.Count > 0 ? "Campaign files (" + FefCampaignFile.Folder + "):\n  " + string.Join("\n  ", l) + "\nStart one with fef campaign load <name>."
                                   : "No campaign files in " + FefCampaignFile.Folder;
            };
            var rm = FefAdmin.With(FefAdmin.Add("campaign remove", "DM: end the campaign. Its places stay, or add \"clean\" to take them down now (the hub stays: [3 Realm Forge] CleanupKeep).", true),
                FefArg.Text, "clean", false);
            rm.Local = a => FefAdmin.ServerLocal(rm, a);
            rm.Server = a =>
            {
                ServerLoad(); if (Campaign == null) return "No campaign.";
                string name = Campaign.Name;
                bool clean = a.Any(w => w.Equals("clean", StringComparison.OrdinalIgnoreCase));
                string note = "";
                // "clean" schedules cleanup with no delay and runs one step now, and its report is
                // appended to the reply.
                if (clean) { FefRealmCleanup.Schedule(Campaign, 0f); note = " " + FefRealmCleanup.Step(false); }
                Campaign = null;
                Dirty();
                return name + " is closed." + note;
            };
            FefRealmCleanup.Commands();
            FefSubQuests.Commands();
            FefCampaignChar.Commands();
            FefRelics.Commands();
        }

        /// <summary>
        /// Fills in the defaults: level 3 and the default chapter count. Any numeric word counts:
        /// the first is the level (clamped 1–20), the second the chapters (3–12), and all other
        /// words form the seed, with '_' turned into spaces. Example: "dark_wood 5 6" gives seed
        /// "dark wood", level 5 and 6 chapters.
        /// </summary>
        private static void Parse(string[] a, out string seed, out int level, out int chapters)
        {
            var words = a.ToList();
            level = 3; chapters = FefSubQuests.DefaultChapters;
            // Peel off trailing numbers if they're numbers (level, then chapters).
            var nums = words.Where(w => int.TryParse(w, out _)).ToList();
            if (nums.Count > 0) level = Mathf.Clamp(int.Parse(nums[0]), 1, 20);
            if (nums.Count > 1) chapters = Mathf.Clamp(int.Parse(nums[1]), 3, 12);
            seed = string.Join(" ", words.Where(w => !int.TryParse(w, out _))).Replace('_', ' ').Trim();
            // An all-number input still gets the seed "campaign".
            if (seed.Length == 0) seed = "campaign";
        }
        #endregion

        #region ---------- panes (Talk UI) ----------

        private enum Pane { None, Board, Travel, Shop, Brawl }
        /// <summary>
        /// Which pane is open under the current NPC. Only one pane shows at a time.
        /// </summary>
        private static Pane s_pane = Pane.None;
        /// <summary>
        /// Talking to a different NPC closes any open pane.
        /// </summary>
        private static FefRealmNpc s_paneFor;
        private static Vector2 s_scroll;

        /// <summary>
        /// Lists every accepted job from every player, each tagged with its taker's name, and says
        /// where to collect finished ones.
        /// </summary>
        public static string QuestsText()
        {
            var mine = QuestList.Where(q => q.Status == "accepted").ToList();
            if (mine.Count == 0) return "No jobs taken. Tavern keepers have a quest board.";
            return string.Join("\n", mine.Select(q => q.Title + " (" + q.Progress + "/" + q.Count + ")" + (q.Done ? " - done, collect at " + RealmName(q.Giver) : "") + "  [" + q.AcceptedBy + "]"));
        }

        /// <summary>Extra rows shown under a realm Forge NPC in the Talk UI.</summary>
        public static string NpcButtons(FefRealmNpc npc, Player p)
        {
            // Returns the reply line the Talk UI should show, or null. Outside a realm instance no
            // buttons are drawn.
            if (npc == null || p == null || npc.Realm == null) return null;
            if (s_paneFor != npc) { s_pane = Pane.None; s_paneFor = npc; }
            var inst = FefRealm.InstanceAt(npc.transform.position);
            string realm = inst != null ? inst.Key : null;
            if (realm == null) return null;
            string reply = null;
            // Tavern buttons appear for keepers and for roles naming an innkeeper or alewife.
            bool tavern = npc.Keeper || (npc.Npc.Role ?? "").Contains("innkeeper") || (npc.Npc.Role ?? "").Contains("alewife");
            bool shopper = FefShop.Trades(npc);
            bool regular = npc.Npc.Role == "regular" || (npc.Npc.Role ?? "").Contains("old regular");
            // The letter button appears only for the NPC whose realm and name match an open
            // delivery target.
            var deliver = QuestList.FirstOrDefault(q => q.Type == "deliver" && q.Status == "accepted" && !q.Done
                && q.Target == realm + ":" + npc.Npc.Name);

            GUILayout.BeginHorizontal();
            if (deliver != null && GUILayout.Button(FefLoc.L("I have a letter for you"), FefImgui.Button, GUILayout.Height(36f)))
            {
                Send("deliver|" + deliver.Id + "|" + p.GetPlayerName());
                reply = "\"For me? ...I see. Tell them I'll do as they ask.\" (The letter is delivered.)";
            }
            if (tavern && Quests.Value && GUILayout.Button(FefLoc.L(s_pane == Pane.Board ? "Close the board" : "Quest board"), FefImgui.Button, GUILayout.Height(36f)))
            {
                s_pane = s_pane == Pane.Board ? Pane.None : Pane.Board;
                // Opening or closing the board asks the server to refill it. The server's snapshot
                // then fills the list that BoardPane draws.
                Send("board|" + realm);
            }
            if (tavern && FastTravel.Value && GUILayout.Button(FefLoc.L(s_pane == Pane.Travel ? "Close" : "Travel"), FefImgui.Button, GUILayout.Height(36f)))
                s_pane = s_pane == Pane.Travel ? Pane.None : Pane.Travel;
            if (shopper && GUILayout.Button(FefLoc.L(s_pane == Pane.Shop ? "Close the shop" : "Trade"), FefImgui.Button, GUILayout.Height(36f)))
                s_pane = s_pane == Pane.Shop ? Pane.None : Pane.Shop;
            // A brawl needs a regular, the setting on, a tavern in the realm and no brawl already
            // running.
            if (regular && Brawls.Value && npc.Realm.Tavern != null && !FefBrawl.Active
                && GUILayout.Button(FefLoc.L("Start a brawl"), FefImgui.Button, GUILayout.Height(36f)))
                reply = FefBrawl.Start(npc, p, realm);
            GUILayout.EndHorizontal();
            // With no pane open, only the button reply is returned.
            if (s_pane == Pane.None) return reply;
            s_scroll = GUILayout.BeginScrollView(s_scroll, GUILayout.Height(190f));
            switch (s_pane)
            {
                // A pane's reply replaces the button reply only when the pane returns one.
                case Pane.Board: reply = BoardPane(realm, p) ?? reply; break;
                case Pane.Travel: reply = FefRealmTravel.Pane(realm, p) ?? reply; break;
                case Pane.Shop: reply = FefShop.Pane(npc, realm, p) ?? reply; break;
            }
            GUILayout.EndScrollView();
            return reply;
        }

        /// <summary>
        /// Shows the current campaign chapter, then accepted jobs with hand-over, collect and
        /// travel buttons, then open jobs to take. It returns the NPC's spoken reply to a click.
        /// </summary>
        private static string BoardPane(string realm, Player p)
        {
            string reply = null;
            var c = Campaign;
            if (c != null && c.Current < c.Chapters.Count)
            {
                var ch = c.Chapters[c.Current];
                GUILayout.Label(FefLoc.L("Main quest - " + c.Name + ": " + ch.Title + ". " + ch.Goal), FefImgui.Small);
            }
            var open = QuestList.Where(q => q.Giver == realm && q.Status == "open").ToList();
            var mineBoard = QuestList.Where(q => q.Giver == realm && q.Status == "accepted").ToList();
            // Shown until the server's refilled board arrives in a snapshot.
            if (open.Count == 0 && mineBoard.Count == 0) GUILayout.Label(FefLoc.L("The board is being updated..."), FefImgui.Small);
            foreach (var q in mineBoard)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(q.Title + " (" + q.Progress + "/" + q.Count + ")  -  " + q.Reward + " coins  [" + q.AcceptedBy + "]"), FefImgui.Body, GUILayout.Width(400f));
                if (q.Type == "fetch")
                {
                    // Inventory counts by the item's name token, so the prefab is turned into it
                    // first.
                    int have = p.GetInventory().CountItems(ItemSharedName(q.Target));
                    // Hand-over stays disabled until the player carries enough.
                    GUI.enabled = have >= q.Count;
                    if (GUILayout.Button(FefLoc.L("Hand over (" + have + ")"), FefImgui.Button))
                    {
                        // Items are removed locally before the turn-in goes out, and the server
                        // then marks the fetch complete from the "1" flag.
                        p.GetInventory().RemoveItem(ItemSharedName(q.Target), q.Count);
                        Send("turnin|" + q.Id + "|" + p.GetPlayerName() + "|1");
                        reply = "\"Just what I needed.\"";
                    }
                    GUI.enabled = true;
                }
                else
                {
                    // Collect stays disabled until the cached job shows as done.
                    GUI.enabled = q.Done;
                    if (GUILayout.Button(FefLoc.L("Collect pay"), FefImgui.Button))
                    {
                        Send("turnin|" + q.Id + "|" + p.GetPlayerName() + "|0");
                        reply = "\"Well done. Here's what I promised.\"";
                    }
                    GUI.enabled = true;
                    string dest = FefQuestTravel.Dest(q);
                    // Free travel is offered for unfinished jobs that point to another realm, when
                    // the helper says the job is this player's and quest travel is on.
                    if (dest != null && dest != realm && !q.Done && FefQuestTravel.MineQ(q, p) && FefQuestTravel.On
                        && GUILayout.Button(FefLoc.L("Go there (free)"), FefImgui.Button))
                        reply = FefRealmTravel.Go(dest, false);
                }
                GUILayout.EndHorizontal();
            }
            foreach (var q in open)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FefLoc.L(q.Title + "  -  " + q.Reward + " coins"), FefImgui.Body, GUILayout.Width(400f));
                if (GUILayout.Button(FefLoc.L("Take the job"), FefImgui.Button))
                {
                    // The name is encoded with RQuest.E, and On compares AcceptedBy with this same
                    // encoded text before spawning an escort.
                    Send("accept|" + q.Id + "|" + RQuest.E(p.GetPlayerName()));
                    reply = q.Desc;
                }
                GUILayout.EndHorizontal();
            }
            return reply;
        }

        /// <summary>
        /// Returns the raw name token Inventory uses for counting and removing, or the prefab name
        /// when the item is unknown.
        /// </summary>
        public static string ItemSharedName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var d = go != null ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.m_shared.m_name : prefab;
        }
        #endregion

        #region ---------- client loop, events ----------

        /// <summary>
        /// The realm the local player was last seen in; null outside realms.
        /// </summary>
        private static string s_lastRealm;

        public static void ClientTick()
        {
            var me = Player.m_localPlayer;
            // Losing the player resets it, so entering a realm again counts as a fresh arrival.
            if (me == null) { s_lastRealm = null; return; }
            ClientAsk();
            var inst = FefRealm.InstanceAt(me.transform.position);
            string key = inst != null ? inst.Key : null;
            // Arrival work runs only when the realm changes, not every frame.
            if (key != s_lastRealm)
            {
                s_lastRealm = key;
                // Local arrival effects run first; an error there is logged and doesn't stop the
                // arrival message to the server.
                if (inst != null) { try { FefRealmLife.OnArrive(inst, me); } catch (Exception e) { Jotunn.Logger.LogWarning("realm life: " + e.Message); } }
                // The server counts the visit and may spawn the realm's objective near this
                // player.
                if (key != null) Send("arrive|" + key + "|" + RQuest.E(me.GetPlayerName()));
            }
            EscortTick(me);
            FefCompanionTravel.Tick();
        }

        /// <summary>Count a killed creature toward realm objectives, hunts and the realm's kills.</summary>
        public static void OnKilled(Character c)
        {
            // Turns a non-player death into server messages: an objective kill when stamped, a
            // hunt kill when any hunt could count, and the realm's kill counter.
            if (c == null || c is Player) return;
            var nview = c.m_nview;
            var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            string obj = z != null ? z.GetString(ZObjective, "") : "";
            // Only monsters spawned by SpawnObjective carry the realm key, so other deaths never
            // count toward objectives.
            if (obj.Length > 0) Send("kill|" + obj);
            // The bestiary id is preferred, then the prefab name; with neither, no hunt message is
            // sent.
            string cid = FefBestiary.Of(c)?.Id ?? FefCreatures.PrefabOf(c) ?? "";
            var inst = FefRealm.InstanceAt(c.transform.position);
            // Open campaign hunts in this realm count, and so do the board's accepted hunts.
            bool subHunt = inst != null && Campaign != null
                && Campaign.Chapters.Any(ch => ch.Realm == inst.Key && ch.Subs != null
                    && ch.Subs.Any(s => !s.Done && (s.Type == "hunt" || s.Type == "lieutenant")));
            // "killed" goes out only when an unfinished campaign hunt sits in this realm or any
            // board hunt is accepted, which keeps idle kills off the network.
            if (cid.Length > 0 && (subHunt || QuestList.Any(q => q.Type == "hunt" && q.Status == "accepted" && !q.Done)))
                Send("killed|" + cid + (inst != null ? "|" + inst.Key : ""));
            // Every kill in a realm counts toward its kills flag.
            if (inst != null) Send("inc|" + inst.Key + "|kills");
        }
        #endregion
    }
}
