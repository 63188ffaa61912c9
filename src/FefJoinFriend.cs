/*
 * Lets the local player travel to another online player. Gather builds a Friend list and takes
 * each position from the first source that has one: a loaded character, an answer to the
 * FEF_JoinWhere RPC younger than 15 s, the character's ZDO, a fresh party card, or the public map
 * position. PlaceOf sorts that position into realm, hub, open world, unknown or offline, and
 * Refuse applies the rules. Join then teleports, or it sends a forced ask and parks the name in
 * s_pending when the position is missing or not exact. Tick must run repeatedly to finish that
 * parked join, and RegisterRpcs must run before asks can be answered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Join a friend who is already travelling. Everyone online is gathered from the player list, loaded characters,
    /// party cards and the answers they sent back when asked where they are.
    ///
    /// Into a place: the same trip as realm entry - your companions come along, and the saved return point is your world
    /// position if you left from the open world. Into the open world: a plain teleport beside your friend.
    /// </summary>
    public static class FefJoinFriend
    {
        /// <summary>
        /// Null until Init binds it, and Refuse treats a null entry as switched on.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> Overworld;

        /// <summary>A player you could join, with what is known about where they are.</summary>
        public class Friend
        {
            /// <summary>
            /// Matched case-insensitively everywhere in this class, including as the key into
            /// Answers and s_askedAt.
            /// </summary>
            public string Name;
            /// <summary>
            /// False only for party roster members missing from the player list, or for a test fake
            /// built that way.
            /// </summary>
            public bool Online = true;
            public bool Party;
            /// <summary>
            /// UserID from the character's ZDOID, or 0 when there is none. Ask does nothing for 0,
            /// so such a friend can never be asked.
            /// </summary>
            public long Peer;
            public bool Dead;
            /// <summary>
            /// When false, Pos is not meaningful and PlaceOf reports Where.Unknown.
            /// </summary>
            public bool HasPos;
            public Vector3 Pos;
            /// <summary>
            /// Set only from an answer. Otherwise PlaceOf works the key out from Pos with
            /// RealmKeyAt.
            /// </summary>
            public string RealmKey;
            /// <summary>
            /// True for loaded characters, ZDOs and answers under 4 s old. Join asks again before
            /// travelling while this is false.
            /// </summary>
            public bool Exact;
            /// <summary>
            /// One of "loaded", "asked", "zdo", "party card" or "map", or empty when no position
            /// was found.
            /// </summary>
            public string Source = "";
        }

        /// <summary>A friend's reply to "where are you", stamped with the time it came in.</summary>
        public class Answer
        {
            public Vector3 Pos;
            public string Realm;
            public bool Dead;
            /// <summary>
            /// Time.time at arrival. Gather uses an answer for up to 15 s, and Tick only counts it
            /// as fresh for 4 s.
            /// </summary>
            public float At;
        }

        public enum Where
        {
            Unknown = 0,
            Offline = 1,
            Realm = 2,
            Hub = 3,
            Overworld = 4,
        }

        public static readonly List<Friend> TestFakes = new List<Friend>();
        /// <summary>
        /// Keyed by the name the sender reported, not by peer. A newer answer overwrites the older
        /// one; stale entries are never removed, only ignored by the age checks.
        /// </summary>
        public static readonly Dictionary<string, Answer> Answers = new Dictionary<string, Answer>(StringComparer.OrdinalIgnoreCase);
        public static string LastTarget;
        public static Vector3 LastSpot;
        /// <summary>
        /// Joins, Asked and Answered are counters, raised by Go, Ask and OnHere respectively.
        /// </summary>
        public static int Joins;
        public static int Asked;
        public static int Answered;
        /// <summary>
        /// The latest message from Join or Tick, so a caller that did not get the return value can
        /// still show it.
        /// </summary>
        public static string LastResult = "";

        /// <summary>
        /// Name of the friend whose answer Join is waiting for. While it is set, Join starts no
        /// second ask, so only one wait runs at a time.
        /// </summary>
        private static string s_pending;
        /// <summary>
        /// Deadline for the wait: Join sets it to Time.time + 4 s, and Tick gives up after it.
        /// </summary>
        private static float s_pendingUntil;
        /// <summary>
        /// Per-name time of the last ask, used to send at most one non-forced ask every 3 s.
        /// </summary>
        private static readonly Dictionary<string, float> s_askedAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 World", "JoinFriend", true, FairyRacePlugin.AdminOnly(
                "Players can join a friend who has already travelled: a Join button by each player online (world map, campaign list, party window; fef join <name>). Into a place it is "
                + "the same trip as realm entry."));
            Overworld = cfg.Bind("3 World", "JoinFriendOverworld", true, FairyRacePlugin.AdminOnly(
                "Joining also works when the friend is out in the open world (a plain teleport beside them; vanilla's rule about ores and portals still applies). Off: only into Realm Forge places and the hub tavern."));
            // Makes sure the window exists once the settings are bound.
            FefJoinFriendWindow.Ensure();
        }

        public static void Commands()
        {
            // The arguments are joined back with spaces so multi-word names work. No name lists
            // who is where; a name tries to join that person.
            FefAdmin.Add("join", "Join a friend who has already travelled: fef join (who is where) or fef join <name> (go to them; into a place it is the same trip as realm entry).", false).With(FefArg.Text, "name", false)
                .Local = a => { string name = string.Join(" ", a).Trim(); if (name.Length == 0) FefAdmin.Out(ListText()); else FefAdmin.Out(JoinByName(name)); };
            FefAdmin.Add("join window", "Open the Join a friend window.", false)
                .Local = a => { Open(); FefAdmin.Out("Join a friend window open."); };
        }

        // ---------------- finding people -------------------------------------------------------------

        public static string Pack(string name, Vector3 p, string realm, bool dead)
        {
            // Builds six pipe-separated fields. Pipes in the name become '/' so OnHere still
            // splits six fields, and coordinates use invariant culture so a comma-decimal locale
            // can still parse them. Example: "Ann", (1.234, 5, -7.5), no realm, alive gives
            // "Ann|1.23|5|-7.5||0".
            return string.Join("|", new string[]
            {
                (name ?? "").Replace("|", "/"), p.x.ToString("0.##", Inv), p.y.ToString("0.##", Inv), p.z.ToString("0.##", Inv), realm ?? "", dead ? "1" : "0",
            });
        }

        public const string RpcWhere = "FEF_JoinWhere";
        public const string RpcHere = "FEF_JoinHere";

        public static void RegisterRpcs()
        {
            // With no routed RPC nothing is registered, so this has to be called again once the
            // instance exists.
            if (ZRoutedRpc.instance == null)
                return;
            // Each Register is wrapped on its own: an ArgumentException from one is ignored and
            // does not skip the other.
            try { ZRoutedRpc.instance.Register<string>(RpcWhere, OnWhere); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string>(RpcHere, OnHere); } catch (ArgumentException) { }
        }

        private static void OnWhere(long sender, string _)
        {
            // Replies only to the asker, with our name, position, the loaded realm instance at
            // that spot (null packs to an empty field) and the dead flag. The incoming string is
            // ignored.
            Player me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null)
                return;
            Vector3 p = me.transform.position;
            string realm = FefRealm.InstanceAt(p)?.Key;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcHere, Pack(me.GetPlayerName(), p, realm, me.IsDead()));
        }

        public static void OnHere(long sender, string packed)
        {
            string[] f = (packed ?? "").Split('|');
            // Replies with fewer than six fields or an empty name are dropped.
            if (f.Length < 6 || string.IsNullOrEmpty(f[0]))
                return;
            // If any coordinate fails to parse, the whole answer is dropped, so a partly parsed
            // position is never stored.
            if (!float.TryParse(f[1], NumberStyles.Float, Inv, out float x)
                || !float.TryParse(f[2], NumberStyles.Float, Inv, out float y)
                || !float.TryParse(f[3], NumberStyles.Float, Inv, out float z))
                return;
            Answers[f[0]] = new Answer
            {
                Pos = new Vector3(x, y, z), Realm = f[4].Length > 0 ? f[4] : null, Dead = f[5] == "1", At = Time.time,
            };
            Answered++;
        }

        private static void Ask(Friend f, bool force = false)
        {
            if (f == null || f.Peer == 0 || ZRoutedRpc.instance == null)
                return;
            // Unforced asks to the same name are throttled to one every 3 s. Join passes force so
            // a join is never held back by the window's asks.
            if (!force && s_askedAt.TryGetValue(f.Name, out float t) && Time.time - t < 3f)
                return;
            s_askedAt[f.Name] = Time.time;
            Asked++;
            // The "x" payload is only a placeholder; OnWhere does not read it.
            ZRoutedRpc.instance.InvokeRoutedRPC(f.Peer, RpcWhere, "x");
        }

        /// <summary>Ask everyone online where they have got to. Answers turn up over a few frames.</summary>
        public static void AskAll()
        {
            foreach (Friend f in Gather())
                if (f.Online)
                    Ask(f);
        }

        /// <summary>
        /// Opening the window also asks everyone, so the labels fill in over the next frames.
        /// </summary>
        public static void Open() { FefJoinFriendWindow.Show(); AskAll(); }
        public static void Close() { FefJoinFriendWindow.Hide(); }
        public static bool Visible { get { return FefJoinFriendWindow.Visible; } }

        /// <summary>Everyone online (vanilla's player list), your party's roster (FefParty.Roster), and the test
        /// fakes - each with what is known about where they are.</summary>
        public static List<Friend> Gather()
        {
            Player me = Player.m_localPlayer;
            // The name is empty when no character is loaded, so no real player is filtered out as
            // "me".
            string me_ = me != null ? me.GetPlayerName() : "";
            string myParty = me != null ? FefParty.PartyOf(me) : null;
            // Party cards are only looked at when we are in a party.
            List<FefPartyFar.Far> fresh = myParty != null ? FefPartyFar.Fresh(myParty).ToList() : new List<FefPartyFar.Far>();
            List<Friend> online = new List<Friend>();
            List<Player> loaded = new List<Player>();
            // Characters loaded near us, without ourselves. A failure just leaves the list empty.
            try { loaded.AddRange(Player.GetAllPlayers().Where(x => x != null && x != me)); } catch { }
            try
            {
                if (ZNet.instance != null)
                {
                    foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                    {
                        // Skips unnamed entries and our own name.
                        if (string.IsNullOrEmpty(pi.m_name) || pi.m_name.Equals(me_, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Also skips our own character by ID, in case the listed name differs.
                        if (me != null && !pi.m_characterID.IsNone() && pi.m_characterID == me.GetZDOID())
                            continue;
                        // The first entry for a name wins, so later duplicates are dropped.
                        if (online.Any(x => x.Name.Equals(pi.m_name, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        Friend f = new Friend { Name = pi.m_name, Peer = pi.m_characterID.IsNone() ? 0 : pi.m_characterID.UserID };
                        Player loadedPlayer = loaded.FirstOrDefault(x => x.GetPlayerName().Equals(pi.m_name, StringComparison.OrdinalIgnoreCase));
                        ZDO zdo = null;
                        // The ZDO is looked up only when the character isn't loaded, because a
                        // loaded character is read directly.
                        try { if (loadedPlayer == null && !pi.m_characterID.IsNone() && ZDOMan.instance != null) zdo = ZDOMan.instance.GetZDO(pi.m_characterID); } catch { }
                        Answers.TryGetValue(pi.m_name, out Answer answer);
                        var card = fresh.FirstOrDefault(c => c.Card != null && c.Card.Name.Equals(pi.m_name, StringComparison.OrdinalIgnoreCase));
                        // Sources in priority order. Example: not loaded, answer 10 s old, so
                        // HasPos is true, Exact is false and Source is "asked". At 20 s old the
                        // answer is skipped and the ZDO is used if one was found.
                        if (loadedPlayer != null)
                        {
                            f.Pos = loadedPlayer.transform.position; f.HasPos = true; f.Dead = loadedPlayer.IsDead();
                            f.Exact = true; f.Source = "loaded";
                        }
                        else if (answer != null && Time.time - answer.At < 15f)
                        {
                            f.Pos = answer.Pos; f.HasPos = true; f.Dead = answer.Dead; f.RealmKey = answer.Realm;
                            f.Exact = Time.time - answer.At < 4f; f.Source = "asked";
                        }
                        else if (zdo != null)
                        {
                            f.Pos = zdo.GetPosition(); f.HasPos = true; f.Dead = zdo.GetBool(ZDOVars.s_dead, false);
                            f.Exact = true; f.Source = "zdo";
                        }
                        else if (card != null)
                        {
                            // A party card gives a position but no dead state, and it is never
                            // exact.
                            f.Pos = card.Pos; f.HasPos = true; f.Source = "party card";
                        }
                        else if (pi.m_publicPosition)
                        {
                            // The map position only counts if that player shares it. With none of
                            // these sources, HasPos stays false.
                            f.Pos = pi.m_position; f.HasPos = true; f.Source = "map";
                        }
                        // A party member if the loaded character is in our party, has a fresh
                        // card, or is on the roster, and only when we have a party at all.
                        f.Party = myParty != null && ((loadedPlayer != null && FefParty.PartyOf(loadedPlayer) == myParty) || card != null || FefParty.Roster.ContainsKey(pi.m_name));
                        online.Add(f);
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("fef join: player list: " + e.Message); }
            // Roster members missing from the player list are still shown, as offline party
            // members.
            if (myParty != null)
                foreach (string n in FefParty.Roster.Keys)
                    if (!string.IsNullOrEmpty(n) && !n.Equals(me_, StringComparison.OrdinalIgnoreCase)
                        && !online.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                        online.Add(new Friend { Name = n, Online = false, Party = true });
            // Test fakes are added unless a real player already has that name.
            foreach (Friend fake in TestFakes)
                if (fake != null && !online.Any(x => x.Name.Equals(fake.Name, StringComparison.OrdinalIgnoreCase)))
                    online.Add(fake);
            // Party members come first, then online before offline, then by name. Example: an
            // offline party member sorts above an online stranger.
            return online.OrderByDescending(x => x.Party).ThenByDescending(x => x.Online).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static Friend Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            List<Friend> all = Gather();
            // An exact name match wins. Otherwise a prefix is used only if exactly one name starts
            // with it, so "Al" with Alice and Alan online gives null.
            Friend exact = all.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;
            List<Friend> partial = all.Where(f => f.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
            return partial.Count == 1 ? partial[0] : null;
        }

        // ---------------- deciding where a place is ---------------------------------------------------

        /// <summary>The realm instance AT a position: the loaded instance there, or a realm whose server anchor is
        /// nearby.</summary>
        public static string RealmKeyAt(Vector3 p)
        {
            // A loaded instance that contains the point takes precedence over the anchor check.
            FefRealmBuild.Instance here = FefRealm.InstanceAt(p);
            if (here != null)
                return here.Key;
            foreach (RealmRecord r in FefRealm.Records)
                if (FefRealmBuild.ServerAnchors.TryGetValue(r.Key, out Vector3 anchor))
                {
                    Vector3 d = p - anchor;
                    // Within 320 m horizontally and 400 m vertically of an anchor counts as in
                    // that realm. Example: anchor (0, 5000, 0), point (300, 4800, 0): 300 < 320
                    // and 200 < 400, so it matches. The first record in list order that matches
                    // wins.
                    if (new Vector2(d.x, d.z).magnitude < 320f && Mathf.Abs(d.y) < 400f)
                        return r.Key;
                }
            return null;
        }

        public static Where PlaceOf(Friend f, out string key, out string label)
        {
            key = null; label = "";
            if (f == null || !f.Online)
            {
                label = FefLoc.L("offline");
                return Where.Offline;
            }
            if (!f.HasPos)
            {
                label = FefLoc.L("somewhere - asking where...");
                return Where.Unknown;
            }
            // A realm key reported in an answer is preferred over working one out from the
            // position.
            key = !string.IsNullOrEmpty(f.RealmKey) ? f.RealmKey : RealmKeyAt(f.Pos);
            if (key != null)
            {
                string k = key;
                RealmRecord r = FefRealm.Records.FirstOrDefault(x => x.Key == k);
                string name = r != null ? r.Name : FefLoc.L("a place you don't know yet");
                // The campaign's hub realm is reported as Where.Hub instead of Where.Realm.
                if (FefRealmPlus.Campaign != null && FefRealmPlus.Campaign.Hub == key)
                {
                    label = FefLoc.L("at the hub tavern, " + name);
                    return Where.Hub;
                }
                label = FefLoc.L("in " + name);
                return Where.Realm;
            }
            string biome = "";
            try
            {
                if (WorldGenerator.instance != null)
                {
                    Heightmap.Biome b = WorldGenerator.instance.GetBiome(f.Pos);
                    // Uses the game's localized biome name when localization is loaded, else the
                    // raw enum name. Any failure leaves the biome out of the label.
                    biome = Localization.instance != null ? Localization.instance.Localize("$biome_" + b.ToString().ToLowerInvariant()) : b.ToString();
                }
            }
            catch { }
            Player me = Player.m_localPlayer;
            string dist = "";
            // Distance is shown only while we ourselves are not inside a loaded realm instance.
            if (me != null && FefRealm.InstanceAt(me.transform.position) == null)
            {
                float d = Vector3.Distance(me.transform.position, f.Pos);
                // Example: 1530 m gives "1.5 km". 999.6 m rounds to "1000 m", because the km
                // branch only starts at 1000.
                dist = d >= 1000f ? (d / 1000f).ToString("0.0", Inv) + " km" : Mathf.RoundToInt(d).ToString() + " m";
            }
            label = FefLoc.L(biome.Length > 0 ? (dist.Length > 0 ? "in the open world (" + biome + ", " + dist + " away)" : "in the open world (" + biome + ")") : "in the open world");
            return Where.Overworld;
        }

        // ---------------- the command and the button --------------------------------------------------

        public static string ListText()
        {
            List<Friend> all = Gather();
            if (all.Count == 0)
                return FefLoc.L("Nobody else is online.");
            List<string> lines = new List<string> { FefLoc.L("Who is where (fef join <name> goes to them):") };
            foreach (Friend f in all)
            {
                string label;
                // Labels are built from what is already known. The AskAll below refreshes the
                // answers for the next listing.
                PlaceOf(f, out string _, out label);
                lines.Add("  " + f.Name + (f.Party ? " " + FefLoc.L("(party)") : "") + " - " + label + (f.Dead ? " " + FefLoc.L("(dead)") : ""));
            }
            AskAll();
            return string.Join("\n", lines);
        }

        public static string JoinByName(string name)
        {
            Friend f = Find(name);
            if (f == null)
                return FefLoc.L("No one called " + name + " is online.");
            return Join(f);
        }

        /// <summary>null = welcome; otherwise the reason it is refused (shared with the buttons so they disable).</summary>
        public static string Refuse(Friend f, out Where where, out string key)
        {
            where = Where.Unknown;
            // The checks run in order and the first failing one is the reason given, so a dead
            // friend is reported before any position check.
            key = null;
            Player me = Player.m_localPlayer;
            if (me == null)
                return FefLoc.L("fef: no character loaded.");
            if (Enabled != null && !Enabled.Value)
                return FefLoc.L("Joining friends is off on this world.");
            if (f == null)
                return FefLoc.L("No one to join.");
            if (!f.Online)
                return FefLoc.L(f.Name + " isn't online.");
            if (f.Dead)
                return FefLoc.L(f.Name + " is dead - wait until they're back on their feet.");
            if (me.IsDead() || me.IsTeleporting())
                return FefLoc.L("Not right now.");
            if (FefCombat.Active && FefCombat.InFight(me.transform.position))
                return FefLoc.L("Not in the middle of a fight!");
            // Without a position, where stays Unknown. Join then asks and waits instead of
            // refusing.
            if (!f.HasPos)
                return null; // still asking - Join waits for the answer
            where = PlaceOf(f, out key, out string _);
            // Within 12 m of the friend counts as already being together.
            if (Vector3.Distance(me.transform.position, f.Pos) < 12f)
                return FefLoc.L("You're already with " + f.Name + ".");
            if (where == Where.Overworld)
            {
                if (Overworld != null && !Overworld.Value)
                    return FefLoc.L(f.Name + " is out in the open world - on this world you can only join friends in a Realm Forge place or the hub tavern.");
                bool noPortals = false, teleportAll = false;
                // A failed global-key lookup counts as the key being off.
                try { noPortals = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals); } catch { }
                try { teleportAll = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll); } catch { }
                if (noPortals)
                    return FefLoc.L(f.Name + " is out in the open world, and portals are off on this world.");
                // TeleportTo ignores the carried-items rule when the world lets everything through
                // portals.
                if (!me.IsTeleportable(teleportAll))
                    return FefLoc.L("You carry something a portal won't take (ores and such) - put it away first.");
            }
            return null;
        }

        public static string Join(Friend f)
        {
            string w = Refuse(f, out Where where, out string key);
            if (w != null)
                return LastResult = w;
            // Asking needs a peer ID and a routed RPC. Without them, Join carries on with whatever
            // position it has.
            bool canAsk = f.Peer != 0 && ZRoutedRpc.instance != null;
            // A missing or inexact position triggers a forced ask and parks the join for Tick.
            // This happens only when no other wait is running; otherwise the current data is used.
            if ((!f.HasPos || !f.Exact) && canAsk && s_pending == null)
            {
                Ask(f, force: true);
                s_pending = f.Name;
                s_pendingUntil = Time.time + 4f;
                return LastResult = FefLoc.L("Asking where " + f.Name + " is...");
            }
            // Covers a friend who can't be asked and has no position, and the case where another
            // wait blocked the ask.
            if (!f.HasPos || where == Where.Unknown || where == Where.Offline)
                return LastResult = FefLoc.L("Nobody knows where " + f.Name + " is right now.");
            Player me = Player.m_localPlayer;
            if (where == Where.Realm || where == Where.Hub)
            {
                RealmRecord rec = FefRealm.Records.FirstOrDefault(r => r.Key == key);
                FefRealmBuild.Instance inst = FefRealm.Find(key);
                // The realm record and its loaded instance are both needed. If either is missing,
                // the list is requested again and the player is told to retry.
                if (rec == null || inst == null)
                {
                    FefRealm.RequestList();
                    return LastResult = FefLoc.L("The way to " + f.Name + " isn't ready yet (the place is still loading) - try again in a moment.");
                }
                // The return point is saved only when leaving from the open world. Joining from
                // one place to another keeps the earlier open-world point, stored as "x,y,z" to
                // one decimal.
                if (FefRealm.InstanceAt(me.transform.position) == null)
                {
                    Vector3 here = me.transform.position;
                    CD.Set(me, "fef_realm_return", here.x.ToString("0.0", Inv) + "," + here.y.ToString("0.0", Inv) + "," + here.z.ToString("0.0", Inv));
                }
                // The instance's details are built and companions are queued before the teleport.
                FefRealmBuild.BuildDetails(inst);
                FefCompanionTravel.Queue(me);
                Vector3 spot = SpotNear(f.Pos, inst);
                Go(me, spot, f.Pos);
                me.Message(MessageHud.MessageType.Center, FefLoc.L(inst.Realm.Name), 0, null);
                return LastResult = FefLoc.L("You join " + f.Name + " in " + inst.Realm.Name + ".");
            }
            // Joining into the open world from inside a place clears the return point.
            if (FefRealm.InstanceAt(me.transform.position) != null)
                CD.Set(me, "fef_realm_return", null);
            FefCompanionTravel.Queue(me);
            Vector3 spot2 = SpotNear(f.Pos, null);
            Go(me, spot2, f.Pos);
            return LastResult = FefLoc.L("You join " + f.Name + ".");
        }

        private static void Go(Player me, Vector3 spot, Vector3 friend)
        {
            // Faces the new spot toward the friend, flat on the ground. If the two share the same
            // ground position, the current rotation is kept.
            Vector3 dir = friend - spot;
            dir.y = 0f;
            Quaternion rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized) : me.transform.rotation;
            LastSpot = spot;
            Joins++;
            me.TeleportTo(spot, rot, true);
        }

        /// <summary>A spot a couple of metres from your friend: flat enough ground, standing room, a clear line of sight at body
        /// height, and inside the place when joining into one.</summary>
        public static Vector3 SpotNear(Vector3 at, FefRealmBuild.Instance inst)
        {
            // Terrain counts as ground but is left out of the blockers, so hills never block the
            // standing-room or sight checks.
            int ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            int blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            // Tries 16 candidates: 8 directions 45° apart, starting at +x, first at 2 m and then
            // at 3.2 m. The first candidate that passes every check wins.
            foreach (float radius in new[] { 2f, 3.2f })
                for (int i = 0; i < 8; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, 90f + i * 45f, 0f) * Vector3.forward;
                    Vector3 p = at + dir * radius;
                    // When joining a place, the candidate must lie inside the instance, measured
                    // with a 1.15 margin.
                    if (inst != null && !inst.Contains(p, 1.15f))
                        continue;
                    if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, ground, QueryTriggerInteraction.Ignore))
                        continue;
                    // Ground steeper than a normal of 0.6, or more than 2.5 m above or below the
                    // friend, is skipped.
                    if (hit.normal.y < 0.6f || Mathf.Abs(hit.point.y - at.y) > 2.5f)
                        continue;
                    // The capsule from 0.6 m to 1.7 m with a 0.35 m radius checks for standing
                    // room above the hit.
                    if (Physics.CheckCapsule(hit.point + Vector3.up * 0.6f, hit.point + Vector3.up * 1.7f, 0.35f, blockers, QueryTriggerInteraction.Ignore))
                        continue;
                    if (Physics.Linecast(at + Vector3.up * 1.2f, hit.point + Vector3.up * 1.2f, blockers, QueryTriggerInteraction.Ignore))
                        continue;
                    // Lifted 0.3 m above the hit point so the player lands on the ground rather
                    // than in it.
                    return hit.point + Vector3.up * 0.3f;
                }
            // With no good spot, the player goes to the friend's own position: 0.5 m above it, or
            // above the place's ground there if that is higher.
            if (inst != null)
            {
                Vector3 vv = at - inst.Anchor;
                return new Vector3(at.x, Mathf.Max(at.y, inst.Anchor.y + inst.Ground(vv.x, vv.z)) + 0.5f, at.z);
            }
            return at + Vector3.up * 0.5f;
        }

        // ---------------- waiting for the answer ------------------------------------------------------

        /// <summary>Waits for the asked friend's answer (or for the wait to run out), then joins them.</summary>
        public static void Tick()
        {
            // Needs to be called repeatedly, for example each frame. It does nothing unless Join
            // parked a friend.
            if (s_pending == null)
                return;
            if (Player.m_localPlayer == null)
            {
                s_pending = null;
                return;
            }
            // An answer counts only if it arrived in the last 4 s. Until then, or until the
            // deadline passes, it keeps waiting.
            bool answered = Answers.TryGetValue(s_pending, out Answer a) && Time.time - a.At < 4f;
            if (!answered && Time.time < s_pendingUntil)
                return;
            string name = s_pending;
            // Cleared before re-gathering, so a new join can start even if this one fails.
            s_pending = null;
            Friend f = Find(name);
            if (f == null)
            {
                LastResult = FefLoc.L(name + " isn't online.");
                return;
            }
            if (!f.HasPos)
            {
                LastResult = FefLoc.L("No answer from " + name + " - try again.");
                return;
            }
            // Marking the result exact stops Join from asking again, so a timeout still travels on
            // the best older position.
            f.Exact = true;
            string r = Join(f);
            // The result is shown top-left because no command caller is waiting for it.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, r, 0, null);
        }
    }
}
