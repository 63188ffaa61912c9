#region Header
// Realms: generated places built off the map, persisted per world.
//  - A realm is (site module + biome + weather + time + ambience + seed +
//    level): the same generator serves preview, shot and build.
//  - The server keeps the list in a file per world and broadcasts it;
//    clients rebuild the visuals from that list.
//  - Furniture ships with the land: a signpost by every building, a
//    treasure chest with the loot, fires where hearths belong, tagged with
//    the same ZKey so removal finds every part, and checked again on every
//    server start.
#endregion
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Keeps the per-world list of generated realms and turns it into console commands, a saved
    /// file, network messages and in-world objects. On the server, ServerLoad reads the list file
    /// once per process, and RelocateOnce moves realms that sit on land or in an odd region and
    /// then re-checks furniture. ServerBuild and ServerRemove edit the shared Records list, save it
    /// with ServerSave and push it out with ServerBroadcast. Clients receive the packed list
    /// through the RpcList handler, and ApplyList replaces their Records and rebuilds only the
    /// shells in Instances whose seed or anchor changed. Every spawned furniture object carries the
    /// realm key under ZKey, and ChestContents, DestroyFurniture and CheckFurniture use that tag to
    /// find it again.
    /// </summary>
    public static class FefRealm
    {
        /// <summary>
        /// Both RPC names must be the same on server and clients: RpcList carries the packed list
        /// from the server to clients, and RpcReq is a client asking for it.
        /// </summary>
        public const string RpcList = "FEF_RealmList";
        public const string RpcReq = "FEF_RealmReq";

        /// <summary>
        /// ZKeyHash is the stable hash of the same text as ZKey. Spawn writes the tag through the
        /// string name and every scan reads it through the hash, so the two must stay the same
        /// text.
        /// </summary>
        public static readonly int ZKeyHash = "fef_realm".GetStableHashCode();
        public const string ZKey = "fef_realm";
        /// <summary>
        /// The name under which GoTo stores the position a player came from, and which ReturnHome
        /// reads and then clears.
        /// </summary>
        public const string ReturnKey = "fef_realm_return";

        /// <summary>
        /// On the server this is the list that gets saved, and its order is the file order; on a
        /// client it is replaced wholesale by each list the server sends.
        /// </summary>
        public static readonly List<RealmRecord> Records = new List<RealmRecord>();
        /// <summary>
        /// Built realm shells, keyed by realm key. ApplyList fills this map only on machines that
        /// draw, and returns before touching it on a dedicated server.
        /// </summary>
        public static readonly Dictionary<string, FefRealmBuild.Instance> Instances =
            new Dictionary<string, FefRealmBuild.Instance>();

        public static int BuiltDetails;
        /// <summary>
        /// ListsReceived goes up on every ApplyList call, and LastOut holds the last non-empty text
        /// passed to Say.
        /// </summary>
        public static int ListsReceived;
        public static string LastOut;

        /// <summary>
        /// s_serverLoaded makes ServerLoad read the file only once, s_relocated does the same for
        /// RelocateOnce, and s_shaderDumped limits the full terrain shader dump in Shot to one per
        /// session.
        /// </summary>
        internal static bool s_serverLoaded;
        internal static bool s_relocated;
        private static bool s_shaderDumped;

        // Anchor modes, cached by seed, level and locks.
        private static readonly Dictionary<string, string> s_modes =
            new Dictionary<string, string>();

        // Once per server start: move realms that now sit on land or in an
        // odd region, then check every realm's furniture.
        private static void RelocateOnce()
        {
            // The early return happens before the flag is set, so a call made while there is no
            // world generator is tried again on the next request.
            if (s_relocated || WorldGenerator.instance == null) return;
            s_relocated = true;
            RelocateOverLand();
            // And furniture that never reached the world gets its chance too.
            // Idempotent, so it is safe every start.
            CheckFurniture(null);
        }

        private static bool IsServer
        {
            // Also true when there is no network object at all, so a game without ZNet behaves as
            // the server.
            get => ZNet.instance == null || ZNet.instance.IsServer();
        }

        private static string Key()
        {
            // The file key is the world name with characters that are illegal in file names
            // replaced by underscores, followed by the world UID. For example, a world named a:b
            // with UID 42 gives a_b_42 wherever the colon is illegal.
            var name = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name + "_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0).ToString();
        }

        public static string ListPath
        {
            get
            {
                // Reading the property creates the FEFCampaign folder under the BepInEx config
                // path, so callers can write to the returned path at once.
                var d = Path.Combine(BepInEx.Paths.ConfigPath, "FEFCampaign");
                Directory.CreateDirectory(d);
                return Path.Combine(d, Key() + ".realms");
            }
        }

        // ---------------- tabletop ----------------

        public static Realm Gen(RealmRecord rec) =>
            FefRealmGen.Generate(rec.Seed, rec.LockDict(), rec.Level);

        public static FefRealmBuild.Instance Find(string key)
        {
            FefRealmBuild.Instance i;
            // Returns null both for a null key and for a key that has no built shell on this
            // machine.
            return key != null && Instances.TryGetValue(key, out i) ? i : null;
        }

        /// <summary>
        /// Lower-cases the text and keeps only letters and digits, so "Wolf Song!" and "wolfsong"
        /// compare equal; null becomes the empty string.
        /// </summary>
        public static string Norm(string s) =>
            new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// Resolve a key, a seed, a name, or a name prefix.
        public static RealmRecord Resolve(string what)
        {
            // Matching runs in three tiers. First comes an exact key compared as raw text, or a
            // seed or name that is equal after Norm. Next comes a single record whose name or seed
            // starts with the text. Last comes a single record whose name contains it. A tier with
            // two or more hits falls through to the next, and ambiguity in the last tier returns
            // null.
            if (string.IsNullOrWhiteSpace(what)) return null;
            var n = Norm(what);
            var exact = Records.FirstOrDefault(r =>
                r.Key == what || Norm(r.Seed) == n || Norm(r.Name) == n);
            if (exact != null) return exact;
            // If the text normalises to nothing, for example only punctuation, every record passes
            // the prefix test, so this tier resolves only when exactly one realm exists.
            var prefix = Records.Where(r => Norm(r.Name).StartsWith(n) || Norm(r.Seed).StartsWith(n)).ToList();
            if (prefix.Count == 1) return prefix[0];
            var contains = Records.Where(r => Norm(r.Name).Contains(n)).ToList();
            return contains.Count == 1 ? contains[0] : null;
        }

        /// Words that name a built realm: key, or seed with the spaces
        /// turned to underscores (seeds can be whole sentences).
        public static IEnumerable<string> RealmWords() =>
            Records.Select(r => r.Key).Concat(Records.Select(r => r.Seed.Replace(' ', '_')));

        public static IEnumerable<string> LockWords()
        {
            // Without the generator data there are no lock words. Otherwise the list holds every
            // key=value option for each lock key, plus three sample level words.
            if (!FefRealmData.Ensure()) return new string[0];
            var words = FefRealmGen.LockKeys.SelectMany(k => FefRealmGen.LockOptions(k).Select(v => k + "=" + v)).ToList();
            words.AddRange(new[] { "level=1", "level=5", "level=10" });
            return words;
        }

        /// Seed words first, then locks, then level=N anywhere.
        public static string SplitArgs(string[] a, out Dictionary<string, string> locks, out int level,
            string forceKind = null)
        {
            locks = new Dictionary<string, string>();
            level = 0;
            var seedWords = new List<string>();
            var lockWords = new List<string>();
            foreach (var w in a)
            {
                // Any word starting with level= in any case sets the level, and a later one
                // overwrites an earlier one. An unparsable number leaves level at 0, because
                // TryParse writes 0 on failure, and the default below then applies.
                if (w.StartsWith("level=", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(w.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
                else if (w.Contains("=")) lockWords.Add(w);
                else seedWords.Add(w);
            }
            // ParseLocks reports a problem as a message rather than throwing. This line turns that
            // message into an exception, which the command wrappers show to the user.
            var err = FefRealmGen.ParseLocks(lockWords, locks);
            if (err != null) throw new Exception(err);
            // A forced kind overrides any kind lock. It also drops a site lock whose site is of
            // another kind or is unknown, because an unknown site gives a null kind, which never
            // equals forceKind.
            if (forceKind != null)
            {
                locks["kind"] = forceKind;
                string sid;
                if (locks.TryGetValue("site", out sid) && FefRealmData.Site(sid)?.Kind != forceKind)
                    locks.Remove("site");   // a site lock of another kind: drop it
            }
            // a site lock fixes the kind (a dock seed is a dock, not a bar)
            string site;
            // This runs after the forced kind, so any site lock that survived already agrees with
            // it. An unknown site id keeps its lock but leaves the kind alone.
            if (locks.TryGetValue("site", out site))
            {
                var s = FefRealmData.Site(site);
                if (s != null) locks["kind"] = s.Kind;
            }
            // no level=N: match the roller's level
            if (level <= 0)
                level = Player.m_localPlayer != null ? PlayerLevel.Level(Player.m_localPlayer) : 3;
            // Underscores become spaces after the words are joined, which undoes how build.Local
            // and RealmWords pass a multi-word seed as one word; for example wolf_song becomes
            // "wolf song".
            var seed = string.Join(" ", seedWords).Trim().Replace('_', ' ');
            if (seed.Length == 0) throw new Exception("give a seed: any word or phrase, e.g. fef realm roll wolfsong");
            return seed;
        }

        private static string LockString(Dictionary<string, string> locks)
        {
            // Joins the locks as key=value pairs separated by commas, in the dictionary's
            // enumeration order. The result is what the record's Locks holds and what ModeOf puts
            // into its cache key.
            return string.Join(",", locks.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// Builds the player-facing lines first, then appends the DM-only lines when dm is true.
        /// The tavern menu is shown to everyone whenever the realm has a tavern.
        /// </summary>
        public static string Preview(Realm r, bool dm)
        {
            var b = new StringBuilder();
            b.AppendLine("<b>" + r.Name + "</b> - " + r.Site.Name + " (" + r.Kind.Name.ToLowerInvariant()
                + ") in the " + r.Biome.Name + ", " + r.Time.Name.ToLowerInvariant() + ", "
                + r.Weather.Name.ToLowerInvariant() + ", " + r.Amb.Name.ToLowerInvariant()
                + ".  seed \"" + r.Seed + "\"");
            if (r.Unusual) b.AppendLine("(Unusual pairing: kept because both were locked.)");
            foreach (var l in r.ReadAloud) b.AppendLine("  " + l);
            b.AppendLine("Hook: " + r.Story.Hook);
            b.AppendLine("People: " + string.Join("; ", r.Npcs.Select(n =>
                n.Name + " (" + n.Race + " " + n.Role + ", " + n.At + ")")));
            b.AppendLine("Places: " + string.Join(", ", r.Keys.Select(k => k.No + " " + k.Title)));
            if (r.Tavern != null) b.AppendLine(TavernMenu(r));
            if (dm)
            {
                b.AppendLine("Complication: " + r.Story.Complication);
                b.AppendLine("Secret: " + r.Story.Secret);
                b.AppendLine("Factions: " + string.Join("; ", r.Story.Factions.Select(f => f.N + " - " + f.D)));
                b.AppendLine("NPC secrets: " + string.Join("; ", r.Npcs.Select(n =>
                    n.Name + " " + n.Secret + ", " + n.Want)));
                // A social row shows only its creature text. A combat row shows count, creature
                // and CR, and adds "too strong" when it is flagged Deadly. Rows are numbered from
                // 1 to match the realm encounter command.
                b.AppendLine("Encounters (medium, level " + r.Level + ", " + r.Budget + " XP): " + string.Join("; ",
                    r.Encounters.Select((e, i) => (i + 1) + ") " + (e.Social ? e.Creature
                        : e.Count + " x " + e.Creature + " CR " + Cr(e.Cr) + (e.Deadly ? " (too strong)" : "")))));
                b.AppendLine("Hazard: " + r.Biome.Hazard + " " + r.Weather.Mech);
                b.AppendLine("Treasure: " + string.Join(", ", r.Story.Treasure));
                if (r.Tavern != null)
                    b.AppendLine("Rumours (DM: truth): " + string.Join("; ", r.Tavern.Rumors.Select(x => x.T + " [" + x.Truth + "]")));
                if (r.Tavern != null) b.AppendLine("Tonight: " + r.Tavern.Event + "  Trouble: " + r.Tavern.Trouble);
            }
            // TrimEnd removes the trailing newline that the last AppendLine leaves.
            return b.ToString().TrimEnd();
        }

        /// What the keeper pours, and what the board keeps drinking.
        public static string TavernMenu(Realm r)
        {
            var t = r.Tavern;
            // A realm without a tavern gets a one-line message instead of an empty menu, so
            // callers can print the result either way.
            if (t == null) return r.Name + " is not a tavern.";
            var b = new StringBuilder();
            b.AppendLine(t.Quality.Name + " house: room " + t.Quality.Room + ", meal " + t.Quality.Meal
                + ", ale " + t.Quality.Ale + ". " + t.Quality.Note);
            b.AppendLine("Keeper: " + t.Keeper + ".");
            b.AppendLine("Drinks: " + string.Join("; ", t.Drinks.Select(d => d.N + " (" + d.P + ") " + d.E)));
            b.AppendLine("Food: " + string.Join("; ", t.Food.Select(d => d.N + " (" + d.P + ")")));
            b.AppendLine("Game: " + t.Game.N + " - " + t.Game.R);
            b.AppendLine("Regulars: " + string.Join("; ", t.Patrons));
            b.Append("Notable: " + string.Join("; ", t.Features) + ". The bard keeps playing \"" + t.Song + "\".");
            return b.ToString();
        }

        /// <summary>
        /// The fractional challenge ratings 1/8, 1/4 and 1/2 print as fractions, and any other
        /// value prints in invariant culture; for example 0.25 gives 1/4 and 3 gives 3. These three
        /// fractions are exact in binary, so the equality tests hold.
        /// </summary>
        private static string Cr(double c) => c == 0.125 ? "1/8" : c == 0.25 ? "1/4" : c == 0.5 ? "1/2" : c.ToString(CultureInfo.InvariantCulture);

        // ---------------- commands ----------------

        public static void Commands()
        {
            // The argument spec is laid out as repeating groups of kind, label and required flag:
            // one required seed text, then five optional lock slots.
            var locksArgs = new object[] { FefArg.Text, "seed", true, FefArg.Lock, "lock", false,
                FefArg.Lock, "lock", false, FefArg.Lock, "lock", false,
                FefArg.Lock, "lock", false, FefArg.Lock, "lock", false };

            // realm and tavern share the machinery; the forced kind differs
            foreach (var verb in new[] { "realm", "tavern" })
            {
                // Only the tavern verbs force a kind; the realm verbs leave the kind to the locks
                // and the seed.
                var force = verb == "tavern" ? "tavern" : null;
                var what = verb == "tavern" ? "tavern" : "place";

                // preview: local
                FefAdmin.With(FefAdmin.Add(verb + " roll", "Preview a generated " + what + " from a seed "
                    + "(any word or phrase). Add locks like biome=swamp time=dusk level=5.", false), locksArgs).Local = a =>
                Safe(() =>
                {
                    Dictionary<string, string> locks; int level;
                    var seed = SplitArgs(a, out locks, out level, force);
                    // A preview generates locally and never touches Records or the server. The DM
                    // lines are shown only to admins.
                    var r = FefRealmGen.Generate(seed, locks, level);
                    Say(Preview(r, FefAdmin.IsAdmin()));
                });

                // authoring: a server command (a client sends it to its server).
                var build = FefAdmin.With(FefAdmin.Add(verb + " build", "Build a generated " + what
                    + " off the map so you can send players there (DM).", true), locksArgs);
                // Never let an exception escape into the game's handler.
                build.Server = sargs =>
                {
                    // Exceptions from ServerBuild, including the bad-lock and missing-seed
                    // messages from SplitArgs, come back as a "fef:" text for the caller instead
                    // of escaping.
                    try { return ServerBuild(sargs, force); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: build: " + e); return "fef: " + e.Message; }
                };
                // The client parses the arguments once so that errors show before anything is
                // sent, then re-encodes the result. The locks already include any kind set by a
                // site or by the forced kind, and the level is always sent so that the server does
                // not fall back to its own default.
                build.Local = a => Safe(() =>
                {
                    Dictionary<string, string> locks; int level;
                    var seed = SplitArgs(a, out locks, out level, force);
                    // hand the seed over by the exact key=value forms SplitArgs reads
                    var sargs = new List<string> { seed.Replace(' ', '_') };
                    sargs.AddRange(locks.Select(kv => kv.Key + "=" + kv.Value));
                    sargs.Add("level=" + level);
                    // The server parses the re-encoded words again with SplitArgs, so the seed
                    // word, key=value locks and level=N must stay in forms that SplitArgs reads.
                    FefAdmin.ServerLocal(build, sargs.ToArray());
                });
            }

            FefAdmin.Add("realm list", "Every built realm and tavern.", false).Local = a => Say(ListText());

            FefAdmin.Add("realm here", "Which realm you are standing in.", false).Local = a =>
            {
                // InstanceAt only knows the shells built on this machine, so the answer comes from
                // the local copy of the list.
                var inst = Player.m_localPlayer != null ? InstanceAt(Player.m_localPlayer.transform.position) : null;
                Say(inst == null ? "You are not in a realm.": "You are in " + inst.Realm.Name + " (realm " + inst.Key + ", seed \"" + inst.Realm.Seed + "\").");
            };

            FefAdmin.With(FefAdmin.Add("realm open", "Send players into a realm: you (default), a player, all, or party.", true),
                new object[] { FefArg.Realm, "realm", true, FefArg.Text, "who", false }).Local = a =>
            Safe(() => Open(a));

            FefAdmin.With(FefAdmin.Add("realm goto", "(used by realm open) Teleport a player into a realm.", true),
                new object[] { FefArg.Player, "player", true, FefArg.Realm, "realm", true }).Apply =
            (p, a) => GoTo(p, string.Join(" ", a.Skip(1)));

            FefAdmin.With(FefAdmin.Add("realm close", "Send players back where they came from.", true),
                new object[] { FefArg.Player, "player", true }).Apply = (p, a) => ReturnHome(p);

            FefAdmin.Add("realm leave", "Go back where you came from (the stone portal inside a realm does the same).", false).Local =
            a => { var p = Player.m_localPlayer; Say(p == null ? "fef: no character loaded." : ReturnHome(p)); };

            FefAdmin.With(FefAdmin.Add("realm info", "The DM sheet for a realm: secrets, NPC secrets, encounters, tavern menu.", false),
                new object[] { FefArg.Realm, "realm", false }).Local = a =>
            Safe(() => { string err; var r = RealmFor(a.Length > 0 ? string.Join(" ", a) : null, out err); Say(r == null ? err : Preview(r, FefAdmin.IsAdmin())); });

            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("realm encounter", "Spawn one row (1-5) of the realm's encounter table in front of you.", true),
                new object[] { FefArg.Int, "row", true, FefArg.Realm, "realm", false }), 1, 5).Local = a =>
            Safe(() => Say(Encounter(int.Parse(a[0], CultureInfo.InvariantCulture), a.Length > 1 ? string.Join(" ", a.Skip(1)) : null)));

            FefAdmin.With(FefAdmin.Add("realm shot", "(testing) Save pictures of a realm to BepInEx\\fef-realm-shots.", false),
                new object[] { FefArg.Realm, "realm", false }).Local = a => Safe(() => Say(Shot(a.Length > 0 ? string.Join(" ", a) : null)));

            FefAdmin.With(FefAdmin.Add("realm prefabs", "(testing) List prefab names containing any of the words (comma-separated) in the log.", false),
                new object[] { FefArg.Text, "words", true }).Local = a =>
            Safe(() =>
            {
                // Splits only on commas, so a fragment with spaces stays whole; matching is a
                // case-insensitive substring test on each prefab name.
                var words = string.Join(" ", a).ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                var names = ZNetScene.instance.m_prefabs.Where(g => g != null && words.Any(w => g.name.ToLowerInvariant().Contains(w)))
                    .Select(g => g.name).OrderBy(x => x).ToList();
                Say(names.Count + " prefabs: " + string.Join(", ", names));
            });

            FefCmd rm = FefAdmin.With(FefAdmin.Add("realm remove", "Delete a built realm (and its chests, signs and fires).", true),
                new object[] { FefArg.Realm, "realm", true });
            // Removal runs on the server, and the local handler only forwards the arguments there.
            rm.Server = a => ServerRemove(string.Join(" ", a));
            rm.Local = a => FefAdmin.ServerLocal(rm, a);

            FefCmd rf = FefAdmin.With(FefAdmin.Add("realm refurnish", "Put a realm's chest, signs and fires back on its floors (all realms if none is named).", true),
                new object[] { FefArg.Realm, "realm", false });
            rf.Server = a =>
            {
                // Loads the list first in case no client has requested it yet. With force set,
                // every realm, or the named one, is destroyed and furnished again rather than
                // moved back piece by piece.
                ServerLoad();
                var only = a.Length > 0 ? Resolve(string.Join(" ", a)) : null;
                // An empty argument means all realms, while a name that matches nothing is
                // reported rather than falling back to all.
                if (a.Length > 0 && only == null) return "No built realm matches \"" + string.Join(" ", a) + "\".";
                return CheckFurniture(only, force: true);
            };
            rf.Local = a => FefAdmin.ServerLocal(rf, a);

            FefAdmin.With(FefAdmin.Add("tavern menu", "The tavern's prices, drinks, food and games.", false),
                new object[] { FefArg.Realm, "tavern", false }).Local = a => Safe(() =>
            { string err; var r = RealmFor(a.Length > 0 ? string.Join(" ", a) : null, out err); Say(r == null ? err : r.Name + "\n" + TavernMenu(r)); });

            FefAdmin.Add("tavern rumor", "The keeper of the tavern you're in tells you a rumour.", false).Local = a =>
            Safe(() =>
            {
                string err; var inst = RealmFor(null, out err);
                if (inst == null || inst.Tavern == null) { Say(inst == null ? err : inst.Name + " is not a tavern."); return; }
                // Integer Random.Range excludes its upper bound, so every index from 0 to Count-1
                // can come up.
                var x = inst.Tavern.Rumors[UnityEngine.Random.Range(0, inst.Tavern.Rumors.Count)];
                // When the realm has NPCs, the first one speaks the rumour; otherwise the rumour
                // is printed bare.
                var line = inst.Npcs.Count > 0 ? inst.Npcs[0].Name + " leans in: \"" + x.T + "\"" : "\"" + x.T + "\"";
                Say(line);
                // The chat echo is best effort, and any failure is swallowed because Say has
                // already shown the line.
                try { Chat.instance?.AddString(FefLoc.L("<color=#ffc864>[" + inst.Name + "]</color> " + line)); } catch { }
            });
        }

        // ---------------- output ----------------

        public static void Say(string text)
        {
            // Null or empty text is dropped entirely, so LastOut keeps the previous output. The
            // log copy prefixes every line, not just the first.
            if (string.IsNullOrEmpty(text)) return;
            LastOut = text;
            FefAdmin.Out(text);
            Jotunn.Logger.LogInfo("[realm] " + text.Replace("\n", "\n[realm] "));
        }

        // ---------------- shots ----------------

        private static Vector3[] InsideView(FefRealmBuild.Instance inst, RStruct k1)
        {
            // Picks a second building for the interior shot: first a tavern, hall or longhouse
            // other than k1, then any other keyed building that is not a dock or bridge, then k1
            // itself. With no structures at all, the camera looks straight down at the anchor from
            // 3 m up.
            var structs = inst.Realm.Layout.Structs;
            var s = structs.FirstOrDefault(x => x != k1 && (x.Module == "tavern" || x.Module == "hall" || x.Module == "longhouse"))
                ?? structs.FirstOrDefault(x => x != k1 && x.Key > 0 && x.Module != "dock" && x.Module != "bridge")
                ?? k1;
            if (s == null) return new[] { inst.Anchor + Vector3.up * 3f, inst.Anchor };
            // The rotation is the negated structure angle about Y, the same convention
            // FurniturePlan uses, so local offsets turn into world positions the same way in both.
            var rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
            var local = inst.Anchor + new Vector3((float)s.X, FefRealmBuild.StructY(inst, s), (float)s.Z);
            var w = (float)s.W;
            var d = (float)s.D;
            // from a front corner inside the building, looking toward the
            // back across the room
            var door = local + rot * new Vector3(w / 2f - 1f, 0f, d / 2f - 1f) + Vector3.up * 2.3f;
            // The target sits a quarter width to the other side, at the back wall, 0.8 m up. For
            // an 8 by 10 building the camera is at local (3, 2.3, 4) and looks toward (-2, 0.8,
            // -5).
            var back = local + rot * new Vector3(-w / 4f, 0f, -d / 2f) + Vector3.up * 0.8f;
            return new[] { door, back };
        }

        /// Renders seven views of a realm (wide shots, the gate, straight
        /// down, and inside two buildings) to raw RGB files, then dumps its
        /// ground and mask textures and the ground material.
        public static string Shot(string what)
        {
            FefRealmBuild.Instance inst = null;
            if (!string.IsNullOrEmpty(what))
            {
                var rec = Resolve(what);
                inst = rec != null ? Find(rec.Key) : null;
            }
            else
                inst = Player.m_localPlayer != null ? InstanceAt(Player.m_localPlayer.transform.position) : null;
            if (inst == null) return "no realm to photograph.";
            // Building and activating the detail layer before rendering makes the images include
            // it, even when no one has entered the realm yet.
            FefRealmBuild.BuildDetails(inst);
            inst.Details.SetActive(true);

            var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-realm-shots");
            Directory.CreateDirectory(dir);
            const int W = 1280, H = 720;
            // r scales the outside camera positions. For a realm radius of 100, r is 80, so the
            // first shot sits 88 m up and 108 m toward -z from the anchor.
            var r = inst.Radius / 1.25f;
            var c = inst.Anchor;
            var rt = new RenderTexture(W, H, 24);
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            var go = new GameObject("fef_shotcam");
            var cam = go.AddComponent<Camera>();
            var main = Camera.main;
            if (main != null) cam.CopyFrom(main);  // the game's camera settings
            cam.targetTexture = rt;
            cam.enabled = false;                   // rendered on demand below
            cam.farClipPlane = 3000f;
            cam.fieldOfView = 60f;
            // inside one building, looking down its length
            var k1 = inst.Realm.Layout.Structs.FirstOrDefault(s => s.Key == 1)
                     ?? inst.Realm.Layout.Structs.FirstOrDefault();
            // Without any structure, the interior shots fall back to the anchor with no rotation
            // and an assumed depth of 8 m.
            var iRot = Quaternion.Euler(0f, -(float)(k1 != null ? k1.Rot : 0), 0f);
            var iLocal = k1 != null ? c + new Vector3((float)k1.X, FefRealmBuild.StructY(inst, k1), (float)k1.Z) : c;
            // The camera stands 9 m beyond the -z end of k1 and 2.2 m up, looking at its centre.
            // With a depth of 10 it sits 14 m out from the centre.
            var whole = iLocal + iRot * new Vector3(0f, 0f, -(float)(k1 != null ? k1.D : 8) / 2f - 9f) + Vector3.up * 2.2f;
            var shots = new[] {
                new[] { c + new Vector3(0, r * 1.1f, -r * 1.35f), c },                 // whole realm, from outside
                new[] { c + new Vector3(r * 0.7f, r * 0.6f, -r * 0.7f), c + Vector3.up * 2f }, // closer, at the settlement
                new[] { inst.Entry + Vector3.up * 1.7f, c + Vector3.up * 3f },         // the gate, from outside
                new[] { c + new Vector3(0, r * 2.3f, -0.01f), c },                     // straight down
                new[] { whole, iLocal + Vector3.up * 2f },                             // inside a house, looking down it
                new[] { iLocal + iRot * new Vector3(0.4f, 0f, -(float)(k1 != null ? k1.D : 8) / 2f + 1.1f) + Vector3.up * 1.9f, // through the door: level with it...
                        iLocal + iRot * new Vector3(-0.3f, 0f, (float)(k1 != null ? k1.D : 8) / 2f) + Vector3.up * 1f }, // ...at the far end
                InsideView(inst, k1),                                                   // inside another building
            };
            var files = new System.Collections.Generic.List<string>();
            // Exceptions from the render loop go on to the command's Safe wrapper after the
            // cleanup below runs; only the ground dump further down catches and reports its own
            // errors.
            try
            {
                for (int i = 0; i < shots.Length; i++)
                {
                    // Each shot renders into rt, copies it into tex through the active render
                    // texture, and then restores the previous active target, so the game's own
                    // rendering target is left as it was.
                    cam.transform.position = shots[i][0];
                    cam.transform.LookAt(shots[i][1]);
                    cam.Render();
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                    tex.Apply(false);
                    RenderTexture.active = prev;
                    var f = Path.Combine(dir, "realm" + inst.Key + "-" + i + "-" + W + "x" + H + ".rgb");
                    // Each file holds the raw RGB24 bytes with no header, and the size is in the
                    // file name; a 1280x720 view is 2,764,800 bytes.
                    File.WriteAllBytes(f, tex.GetRawTextureData());
                    files.Add(Path.GetFileName(f));
                }
            }
            finally
            {
                // Cleanup runs even when a render or a write throws, so the camera object, the
                // render texture and the texture do not outlive the call.
                UnityEngine.Object.Destroy(go);
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(tex);
            }
            // the ground paint itself, so paint problems are visible as themselves
            try
            {
                var g = inst.GroundTex;
                // The ground texture and mask are written with their own sizes in the file names,
                // and the mask gets an .rgba suffix because four bytes per pixel are written for
                // it.
                if (g != null) File.WriteAllBytes(Path.Combine(dir, "realm" + inst.Key + "-ground-" + g.width + "x" + g.height + ".rgb"), g.GetRawTextureData());
                var m = inst.MaskTex;
                if (m != null) File.WriteAllBytes(Path.Combine(dir, "realm" + inst.Key + "-mask-" + m.width + "x" + m.height + ".rgba"), m.GetRawTextureData());
                var terr = inst.Root.transform.Find("shell/ground")?.GetComponent<MeshRenderer>()?.sharedMaterial;
                Say("ground material: " + (terr != null ? terr.shader.name + " tex=" + (terr.mainTexture != null ? terr.mainTexture.name + " " + terr.mainTexture.width : "none") : "none"));
                // The full property list goes out only once per session; later shots report only
                // the one-line material summary above.
                if (terr != null && !s_shaderDumped) /* dump once */
                {
                    s_shaderDumped = true;
                    var sh = terr.shader;
                    var props = new List<string>();
                    for (int i = 0; i < sh.GetPropertyCount(); i++)
                    {
                        var name = sh.GetPropertyName(i);
                        var t = sh.GetPropertyType(i);
                        // Float and range properties print their float, colours and vectors print
                        // their vector, textures print their name or null, and any other type
                        // prints a question mark.
                        string val =
                            t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range ? terr.GetFloat(name).ToString("0.###") :
                            t == UnityEngine.Rendering.ShaderPropertyType.Color || t == UnityEngine.Rendering.ShaderPropertyType.Vector ? terr.GetVector(name).ToString() :
                            t == UnityEngine.Rendering.ShaderPropertyType.Texture ? (terr.GetTexture(name) != null ? terr.GetTexture(name).name : "null") : "?";
                        props.Add(name + "=" + val);
                    }
                    Say("terrain shader " + sh.name + " keywords [" + string.Join(",", terr.shaderKeywords) + "] queue " + terr.renderQueue + ": " + string.Join("; ", (System.Collections.Generic.IEnumerable<string>)props));
                }
            }
            catch (Exception e) { Say("ground dump: " + e.Message); }
            return "Saved " + files.Count + " views of " + inst.Realm.Name + " to " + dir + ".";
        }

        // ---------------- the maker's room ----------------

        private static void Safe(Action a)
        {
            // The user sees only the message, while the log keeps the full exception for
            // diagnosis.
            try { a(); }
            catch (Exception e) { Say("fef: " + e.Message); Jotunn.Logger.LogWarning("Realm Forge: " + e); }
        }

        public static string ListText()
        {
            if (Records.Count == 0) return "No realms built yet. fef realm build <seed> makes one (fef realm roll <seed> previews it).";
            var p = Player.m_localPlayer;
            var here = p != null ? InstanceAt(p.transform.position) : null;
            // Each line shows the key, name, seed, the locks when there are any, and the level.
            // The line for the realm whose shell contains the local player is marked.
            return "Realms:\n" + string.Join("\n", Records.Select(r =>
                "  " + r.Key + ". " + r.Name + "  (seed \"" + r.Seed + "\""
                + (r.Locks.Length > 0 ? ", " + r.Locks : "") + ", level " + r.Level + ")"
                + (here != null && here.Key == r.Key ? "  <- you are here" : "")));
        }

        public static Realm RealmFor(string what, out string err)
        {
            // err stays null whenever a realm is returned; a null result always comes with a
            // message in err.
            err = null;
            if (!string.IsNullOrEmpty(what))
            {
                var rec = Resolve(what);
                // A built shell's realm is preferred. Otherwise the realm is generated again from
                // the record, which also works on a machine that never built this realm.
                if (rec != null) return (Find(rec.Key)?.Realm) ?? Gen(rec);
                err = "No built realm matches \"" + what + "\". fef realm list shows them.";
                return null;
            }
            var p = Player.m_localPlayer;
            var inst = p != null ? InstanceAt(p.transform.position) : null;
            if (inst == null) err = "You are not in a realm; name one (fef realm list).";
            return inst?.Realm;
        }

        // ---------------- the server's mind ----------------

        internal static void ServerLoad()
        {
            // The flag is set before reading, so a failed read is not retried. Records is cleared
            // first, lines that Unpack rejects are skipped, and an exception leaves whatever
            // records were added before it.
            if (s_serverLoaded) return;
            s_serverLoaded = true;
            Records.Clear();
            try
            {
                if (File.Exists(ListPath))
                    foreach (var l in File.ReadAllLines(ListPath))
                    {
                        var r = RealmRecord.Unpack(l);
                        if (r != null) Records.Add(r);
                    }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: list: " + e.Message); }
        }

        /// The first free slot: the safe spots past the cove band first,
        /// then cove slots outside odd regions, then any cove slot on open
        /// sea, then any free slot at all. Edge realms need open sea.
        private static int PickSlot(Realm r, RealmRecord self)
        {
            // A slot counts as taken when any other record holds it. Passing the moved record as
            // self lets its own current slot count as free.
            Func<int, bool> free = s => !Records.Any(x => x.Slot == s && x != self);
            int spots = FefRealmBuild.SafeSpots().Count;
            // Slots from 48 upward index the safe spots, one per entry of SafeSpots, and are tried
            // before the 48 cove slots.
            for (int s = 48; s < 48 + spots; s++)
                if (free(s) && (r.AnchorMode != "edge" || OpenSea(s, r))) return s;
            for (int s = 0; s < 48; s++)
                if (free(s) && !OddAt(s, r) && (r.AnchorMode != "edge" || OpenSea(s, r))) return s;
            for (int s = 0; s < 48; s++)
                if (free(s) && (r.AnchorMode != "edge" || OpenSea(s, r))) return s;
            // This last pass drops every test, so it can return a slot on land or in an odd
            // region; -1 means all 48 cove slots and every safe spot are taken.
            for (int s = 0; s < 48; s++) if (free(s)) return s;
            return -1;
        }

        /// A slot whose surroundings fall in an odd region (the Deep North
        /// or Ashlands look).
        internal static bool OddAt(int slot, Realm r)
        {
            // The test radius is the layout radius times 1.25 plus 300; for a layout radius of 80
            // that is 400 m.
            var a = FefRealmBuild.AnchorFor(slot, r.AnchorMode);
            return FefRealmBuild.OddRegion(a.x, a.z, r.Layout.R * 1.25f + 300f);
        }

        // ---------------- the sea, not the bank ----------------

        /// Sea at the centre and on three rings of 24 samples out to past
        /// the realm's disc: nothing higher than 27 m.
        internal static bool OpenSea(int slot, Realm r)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Without a world generator every slot counts as open sea, so PickSlot takes the first
            // free safe spot.
            if (wg == null) return true; // nothing to test against
            Vector3 a = FefRealmBuild.AnchorFor(slot, "edge");
            // For a layout radius of 80, outer is 140, and the three rings fall at 49, 98 and 140
            // m.
            float outer = r.Layout.R * 1.25f + 40f; // disc margin
            // Only x and z feed the height lookup, so the ring samples' y values do not matter.
            bool Land(Vector3 p) => wg.GetHeight(p.x, p.z) > 27f;
            if (Land(a)) return false;
            // That is 73 samples in all: the centre plus 24 per ring at 15-degree steps. Any
            // single sample on land rejects the slot.
            foreach (float rad in new[] { outer * 0.35f, outer * 0.7f, outer })
                for (int i = 0; i < 24; i++)
                {
                    float th = i * Mathf.PI * 2f / 24f;
                    if (Land(new Vector3(a.x + Mathf.Cos(th) * rad, a.y, a.z + Mathf.Sin(th) * rad))) return false;
                }
            return true;
        }

        /// Reads what the world became under realms the players already
        /// have, and moves the ones now sitting on land or in an odd region.
        /// A move destroys the furniture at the old slot and furnishes the
        /// new one; the list is saved and broadcast, so every client rebuilds.
        private static void RelocateOverLand()
        {
            bool moved = false;
            // The loop runs over a copy because records change inside it, and each realm has its
            // own try so that one failure does not stop the rest.
            foreach (var rec in Records.ToList())
            {
                try
                {
                    var r = Gen(rec);
                    // Only edge-anchored realms are tested for land, but every realm is tested for
                    // an odd region.
                    bool onLand = r.AnchorMode == "edge" && !OpenSea(rec.Slot, r);
                    bool odd = OddAt(rec.Slot, r);
                    if (!onLand && !odd) continue;
                    int fresh = PickSlot(r, rec);
                    // The new slot is checked again because PickSlot's last pass ignores land and
                    // odd regions. A slot that is no better leaves the realm where it is.
                    if (fresh < 0 || fresh == rec.Slot || (r.AnchorMode == "edge" && !OpenSea(fresh, r)) || OddAt(fresh, r))
                        continue; // nowhere better: leave it where it is
                    Jotunn.Logger.LogInfo("Realm Forge: " + r.Name
                        + (onLand ? " sat on land" : " sat in the Deep North / Ashlands look")
                        + " at slot " + rec.Slot + "; moved to slot " + fresh + ".");
                    // The ZDO table is read by reflection. When that fails or there is no scene,
                    // no contents are held, and the new chest keeps the fresh loot that Furnish
                    // puts in.
                    var dict = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as IDictionary;
                    var held = dict != null && ZNetScene.instance != null ? ChestContents(dict, rec.Key) : new List<byte[]>();
                    // The order matters: contents are taken before the old pieces are destroyed,
                    // and they are put back only after Furnish has spawned new chests that carry
                    // the same key.
                    DestroyFurniture(rec.Key);
                    rec.Slot = fresh;
                    // Furnished is cleared first, so a failed Furnish leaves it false.
                    // CheckFurniture then does not refurnish a realm that has no pieces unless the
                    // refurnish command forces it.
                    rec.Furnished = false;
                    try { Furnish(rec, r); rec.Furnished = true; }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: furnishing " + r.Name + ": " + e.Message); }
                    if (held.Count > 0) RestoreChestContents(dict, rec.Key, held);
                    moved = true;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: relocate " + rec.Key + ": " + e.Message); }
            }
            // The list is saved and broadcast only when something moved. ApplyList compares
            // anchors, so clients rebuild only the shells of moved realms.
            if (moved) { ServerSave(); ServerBroadcast(); }
        }

        // -- keeping the furniture where the plan puts it --
        //
        //  - A furnished realm that has lost its furniture gets it back.
        //  - Pieces that drifted are moved back to planned spots of their
        //    own prefab when every one of them finds a spot; otherwise the
        //    realm is furnished again, keeping the chest contents.
        public static string CheckFurniture(RealmRecord only, bool force = false)
        {
            var msg = new System.Text.StringBuilder();
            IDictionary dict = null;
            try { dict = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as IDictionary; } catch { }
            // This needs the live ZDO table and scene; without them it reports that the world is
            // not loaded and changes nothing.
            if (dict == null || ZNetScene.instance == null) return "fef: the world isn't loaded.";
            bool dirty = false;
            foreach (var rec in Records.ToList())
            {
                if (only != null && rec != only) continue;
                try
                {
                    var r = Gen(rec);
                    // The instance is made from the record's slot exactly as Furnish makes it, so
                    // the planned positions and the spawned ones are in the same world
                    // coordinates.
                    var inst = FefRealmBuild.MakeInstance(rec.Key, r, rec.Slot);
                    var plan = FurniturePlan(inst);
                    int count = 0, bad = 0; float worst = 0f; string worstWhere = "";
                    var moves = new List<KeyValuePair<ZDO, Vector3>>();
                    var taken = new HashSet<FurniturePiece>();
                    bool unplaceable = false;
                    // Every ZDO is scanned for this realm's tag, and the full scan is repeated for
                    // each realm checked.
                    foreach (var o in dict.Values)
                    {
                        var zdo = o as ZDO;
                        if (zdo == null) continue;
                        if (zdo.GetString(ZKeyHash, "") != rec.Key) continue;
                        count++;
                        var off0 = zdo.GetPosition() - inst.Anchor;
                        float rel0 = off0.y - inst.Ground(off0.x, off0.z);
                        // A piece is out of place when it stands more than 5 m above or 3 m below
                        // the realm ground at its spot, or lies farther out horizontally than 1.3
                        // times the radius; with radius 100 that means beyond 130 m from the
                        // anchor.
                        bool off = rel0 > 5f || rel0 < -3f || new Vector2(off0.x, off0.z).magnitude > inst.Radius * 1.3f;
                        // a piece away from every planned spot of its own
                        // prefab is out of place too
                        if (!off)
                        {
                            // A piece that passes that test is still out of place when it is 0.75
                            // m or more from every planned spot for its prefab. rel0 then becomes
                            // the distance to the nearest such spot, keeping the sign of its
                            // height, so the worst value reads as metres. A piece whose prefab has
                            // no planned spot is left alone.
                            var pg = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); var nm = pg != null ? pg.name : null;
                            var kind = nm != null ? plan.Where(f => f.Is(nm)).ToList() : null;
                            if (kind != null && kind.Count > 0
                                && !kind.Any(f => Vector3.Distance(f.Pos, zdo.GetPosition()) < 0.75f))
                            { off = true; rel0 = kind.Min(f => Vector3.Distance(f.Pos, zdo.GetPosition()))
                                * Mathf.Sign(rel0 == 0f ? 1f : rel0); }
                        }
                        if (!off) continue;
                        bad++;
                        // match the stray piece to the nearest free planned
                        // spot of the same prefab
                        {
                            var pg2 = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); var nm2 = pg2 != null ? pg2.name : null;
                            // Pieces are matched greedily in scan order, each taking the nearest
                            // free spot whose prefab or fallback matches its own. A piece with no
                            // spot left marks the realm unplaceable, which sends it down the
                            // refurnish path.
                            var fit = nm2 == null ? null : plan.Where(f => f.Is(nm2) && !taken.Contains(f))
                                .OrderBy(f => Vector3.Distance(f.Pos, zdo.GetPosition())).FirstOrDefault();
                            if (fit != null) { taken.Add(fit); moves.Add(new KeyValuePair<ZDO, Vector3>(zdo, fit.Pos)); }
                            else unplaceable = true;
                        }
                        // The worst piece is the one with the largest absolute offset, and its
                        // prefab name and local position feed the report.
                        if (Mathf.Abs(rel0) > Mathf.Abs(worst)) { worst = rel0; var pg = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); worstWhere = (pg != null ? pg.name : "?") + " at " + off0.ToString("F0"); }
                    }
                    // Only a full assignment is moved back.
                    if (!force && bad > 0 && !unplaceable && moves.Count == bad)
                    {
                        // The server takes ownership before it sets a ZDO's position. A loaded
                        // object is moved too, so the scene matches the ZDO at once.
                        foreach (var mv in moves)
                        {
                            var zdo = mv.Key;
                            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                            zdo.SetPosition(mv.Value);
                            var nv = ZNetScene.instance.FindInstance(zdo);
                            if (nv != null) nv.transform.position = mv.Value;
                        }
                        var say = r.Name + ": " + bad + " of " + count + " pieces moved back where they belong (worst " + worst.ToString("0.0") + " m, " + worstWhere + ").";
                        // continue skips the refurnish step below for this realm, because all of
                        // its pieces were moved back instead.
                        Jotunn.Logger.LogInfo("Realm Forge: " + say); msg.AppendLine(say); dirty = true;
                        continue;
                    }
                    // Otherwise a realm is left alone unless the call is forced, some piece was
                    // out of place and the move-back did not cover every one, or the realm is
                    // marked furnished but no tagged piece exists.
                    if (!force && bad <= 0 && !(count == 0 && rec.Furnished)) continue;
                    var whats = r.Name + ": " + (bad > 0
                        ? bad + " of " + count + " pieces out of place (worst " + worst.ToString("0.0") + " m, " + worstWhere + ")"
                        : count == 0 ? "no furniture found" : "redone on request") + " - placed again.";
                    Jotunn.Logger.LogInfo("Realm Forge: " + whats); msg.AppendLine(whats);
                    // This follows the same hold, destroy, furnish and restore order as a
                    // relocation, so the chest keeps its loot.
                    var held = ChestContents(dict, rec.Key);
                    DestroyFurniture(rec.Key);
                    rec.Furnished = false;
                    try { Furnish(rec, r); rec.Furnished = true; }
                    catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: furnishing " + r.Name + ": " + e.Message); }
                    if (held.Count > 0) RestoreChestContents(dict, rec.Key, held);
                    dirty = true;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: furniture check " + rec.Key + ": " + e.Message); }
            }
            if (dirty) ServerSave();
            return msg.Length > 0 ? msg.ToString().TrimEnd() : "Every realm's furniture is on its floors.";
        }

        private static void ServerSave()
        {
            // Writes one packed line per record and overwrites the file. A write error is logged,
            // and the in-memory Records stays as it is.
            try { File.WriteAllLines(ListPath, Records.Select(r => r.Pack())); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: list: " + e.Message); }
        }

        private static string PackList()
        {
            // Each record's anchor is worked out just before packing, so the list sent out carries
            // the server's anchor. A record whose anchor cannot be worked out is sent without one
            // and is left out of the clients' ServerAnchors map.
            foreach (var rec in Records)
            {
                try
                {
                    // Persist the anchor the server arrived at, so clients
                    // place the realm where the server did.
                    rec.Anchor = FefRealmBuild.AnchorFor(rec.Slot, ModeOf(rec));
                    rec.HasAnchor = true;
                }
                catch { rec.HasAnchor = false; }
            }
            return string.Join("\n", Records.Select(r => r.Pack()));
        }

        /// A realm's anchor mode, cached by seed, level and locks.
        public static string ModeOf(RealmRecord r)
        {
            // The key joins seed, level and locks, the same inputs Gen uses, so a cached mode
            // stays valid; seed wolfsong, level 5 and locks biome=swamp give
            // "wolfsong|5|biome=swamp".
            var k = r.Seed + "|" + r.Level + "|" + r.Locks;
            string m;
            if (!s_modes.TryGetValue(k, out m)) s_modes[k] = m = Gen(r).AnchorMode;
            return m;
        }

        private static void ServerBroadcast()
        {
            var packed = PackList();
            var rpc = ZRoutedRpc.instance;
            // Without routed RPC the list is applied directly, so a local game still builds its
            // shells.
            if (rpc == null) { ApplyList(packed); return; } // no network: apply it here
            // Target 0 sends the list to every peer, and the receiving handler applies it only
            // when FromServer accepts the sender.
            rpc.InvokeRoutedRPC(0L, RpcList, packed);
        }

        public static string ServerBuild(string[] a, string force)
        {
            ServerLoad();
            Dictionary<string, string> locks; int level;
            var seed = SplitArgs(a, out locks, out level, force);
            var realm = FefRealmGen.Generate(seed, locks, level);
            // The slot is chosen before a key is made, so a full map refuses the build without
            // adding a record.
            int slot = PickSlot(realm, null);
            if (slot < 0) return "All realm slots are in use. fef realm remove one first.";
            // The key is the lowest unused positive integer as text, so removing realm 2 of three
            // makes the next build realm 2 again.
            int key = 1;
            while (Records.Any(x => x.Key == key.ToString(CultureInfo.InvariantCulture))) key++;
            var rec = new RealmRecord {
                Key = key.ToString(CultureInfo.InvariantCulture), Slot = slot, Level = level,
                Seed = seed, Locks = LockString(locks), Name = realm.Name };
            Records.Add(rec);
            // A key is reused when a realm is removed: forget whatever the
            // old realm under this key left behind.
            FefRealmPlus.Forget(rec.Key);
            // A furnishing failure is logged and leaves Furnished false, but the realm is still
            // saved and broadcast.
            try { Furnish(rec, realm); rec.Furnished = true; } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: furnishing " + realm.Name + ": " + e); }
            ServerSave();
            ServerBroadcast();
            FefCampaign.Log("DM", new[] { "A new " + (realm.Kind.Id == "tavern" ? "tavern" : "place") + " appeared: " + realm.Name + " (" + realm.Site.Name + ", " + realm.Biome.Name + ")" });
            return "Built realm " + rec.Key + ": " + realm.Summary + ".\nSend players in with fef realm open " + rec.Key + " [player|all|party].";
        }

        public static string ServerRemove(string what)
        {
            ServerLoad();
            var rec = Resolve(what);
            if (rec == null) return "No built realm matches \"" + what + "\".";
            // The record leaves the list before its objects are destroyed. n counts every tagged
            // ZDO, chest and loot included.
            Records.Remove(rec);
            // forgetting the realm on its way out stops a reused key
            // inheriting it later
            FefRealmPlus.Forget(rec.Key);
            int n = DestroyFurniture(rec.Key);
            ServerSave();
            ServerBroadcast();
            return "Removed realm " + rec.Key + " (" + rec.Name + ")" + (n > 0 ? " and " + n + " objects in it" : "") + ".";
        }

        /// The chest's loot lives in its ZDO. Hold the bytes, put them back
        /// on the chest we rebuild in its place.
        private static List<byte[]> ChestContents(IDictionary dict, string key)
        {
            // Collects the item bytes of every tagged ZDO whose prefab has a Container, in table
            // enumeration order; a chest whose bytes come back null adds nothing.
            var held = new List<byte[]>();
            foreach (var o in dict.Values)
            {
                var zdo = o as ZDO;
                if (zdo == null || zdo.GetString(ZKeyHash, "") != key) continue;
                var pfab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var items = pfab != null && pfab.GetComponent<Container>() != null
                    ? zdo.GetByteArray(ZDOVars.s_items) : null;
                if (items != null) held.Add(items);
            }
            return held;
        }

        private static void RestoreChestContents(IDictionary dict, string key, List<byte[]> held)
        {
            var chests = new List<ZDO>();
            foreach (var o in dict.Values)
            {
                var zdo = o as ZDO;
                if (zdo == null || zdo.GetString(ZKeyHash, "") != key) continue;
                var pfab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (pfab != null && pfab.GetComponent<Container>() != null) chests.Add(zdo);
            }
            // the held bytes go to the new chests in the order they are listed
            int i = 0;
            // Bytes are handed out by position rather than matched to particular chests.
            // FurniturePlan plans at most one chest per realm, and held entries beyond the number
            // of chests are dropped.
            foreach (var zdo in chests)
            {
                if (i >= held.Count) break;
                // The ZDO has to be owned here before its items can be written, so the server
                // takes ownership first.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_items, held[i++]);
                var nv = ZNetScene.instance.FindInstance(zdo);
                var cont = nv != null ? nv.GetComponent<Container>() : null;
                // A loaded chest has Load invoked on it by reflection, so its live inventory picks
                // up the restored bytes. Any error there is ignored because the ZDO already holds
                // them.
                if (cont != null) { try { HarmonyLib.AccessTools.Method(typeof(Container), "Load")?.Invoke(cont, null); } catch { /* next join shows it */ } }
            }
        }

        private static int DestroyFurniture(string key)
        {
            // The tagged ZDOs are gathered first and destroyed afterwards, so the table is not
            // changed while it is being enumerated. A loaded object is destroyed through the
            // scene; an unloaded one has its ZDO destroyed directly.
            int n = 0;
            try
            {
                var dict = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as IDictionary;
                if (dict == null) return 0;
                var olds = new List<ZDO>();
                foreach (var o in dict.Values)
                {
                    var zdo = o as ZDO;
                    if (zdo != null && zdo.GetString(ZKeyHash, "") == key) olds.Add(zdo);
                }
                foreach (var zdo in olds)
                {
                    var nv = ZNetScene.instance?.FindInstance(zdo);
                    if (nv != null) ZNetScene.instance.Destroy(nv.gameObject);
                    else ZDOMan.instance.DestroyZDO(zdo);
                    n++;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: remove: " + e.Message); }
            // Returns how many were destroyed; a failure partway logs and returns the count
            // reached so far.
            return n;
        }

        /// Towers, keeps and docks always have a floor; wagons, tents, wells,
        /// caves and other ground objects never do, nor do ghosts and fields.
        public static bool HasFloor(Realm r, RStruct s)
        {
            // The checks run in order, so a burnt keep still has a floor because its module case
            // returns before the burnt test is reached.
            if (s.Ghost || s.Field) return false;
            switch (s.Module)
            {
                case "tower": case "tower_small": case "keep": case "dock":
                    return true;
                case "wagon": case "wreck": case "mound": case "tent": case "well": case "cave":
                case "tent_large": case "market": case "stones": case "bridge": case "stable":
                case "monolith": case "ruin_room": case "gatehouse":
                    return false;
            }
            if (s.Round && r.Site.Layout == "tower") return true;
            return !s.Burnt;
        }

        /// Where a piece stands: on the structure's floor where it has one,
        /// otherwise on the ground or the water, whichever is higher.
        public static float StandY(FefRealmBuild.Instance inst, RStruct s, float x, float z, float floorTop)
        {
            // With a floor, the piece sits floorTop above the structure's base height. Without
            // one, it sits 2 cm above whichever is higher, the ground or the water surface.
            if (HasFloor(inst.Realm, s)) return FefRealmBuild.StructY(inst, s) + floorTop;
            return Mathf.Max(inst.Ground(x, z), inst.WaterY) + 0.02f;
        }

        /// One piece of a realm's furniture, in world coordinates. Furnishing
        /// builds the pieces from FurniturePlan and `refurnish` checks
        /// against it, so the two cannot drift apart.
        public class FurniturePiece
        {
            /// <summary>
            /// Kind decides what Furnish does after spawning. Fallback is spawned when Prefab is
            /// missing and also counts as a match in Is, and Label is the sign text.
            /// </summary>
            public string Kind, Prefab, Fallback, Label;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool Is(string name) => name == Prefab || (Fallback != null && name == Fallback);
        }

        public static List<FurniturePiece> FurniturePlan(FefRealmBuild.Instance inst)
        {
            var r = inst.Realm;
            var list = new List<FurniturePiece>();
            // A signpost by the door of every keyed building.
            {
                    // Each keyed, non-ghost structure gets a sign 0.2 m past its +x side and 0.6 m
                    // out from its -z face in its own frame, turned 180 degrees from the
                    // structure. An 8 by 10 building at rotation 0 puts the sign at (4.2, -5.6)
                    // from its centre.
                    foreach (var s in r.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
                {
                    var rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
                    var l = new Vector3((float)s.W / 2f + 0.2f, 0f, -(float)s.D / 2f - 0.6f);
                    var pos = new Vector3((float)s.X, 0f, (float)s.Z) + rot * l;
                    list.Add(new FurniturePiece { Kind = "sign", Prefab = "sign", Label = s.Label,
                        Pos = inst.World(pos.x, pos.z, 1.4f), Rot = rot * Quaternion.Euler(0f, 180f, 0f) });
                }
            }
            // The treasure chest at the primary building.
            var k1 = r.Layout.Structs.FirstOrDefault(x => x.Key == 1) ?? r.Layout.Structs.FirstOrDefault();
            // The chest goes to the structure with key 1, or to the first structure when none has
            // that key. It stands a quarter width toward -x and a quarter depth toward +z from the
            // centre, 0.15 m above the floor or the ground.
            if (k1 != null)
            {
                var rot = Quaternion.Euler(0f, -(float)k1.Rot, 0f);
                var local = new Vector3((float)k1.X, 0f, (float)k1.Z) + rot * new Vector3(-(float)k1.W / 4f, 0f, (float)k1.D / 4f);
                list.Add(new FurniturePiece { Kind = "chest", Prefab = "piece_chest_wood", Pos =
                    inst.Anchor + new Vector3(local.x, StandY(inst, k1, local.x, local.z, 0.15f), local.z), Rot = rot });
            }
            // Fires where hearths belong: the layout's fire decor, then one
            // in every tavern, longhouse and hall.
            foreach (var d in r.Layout.Decor.Where(x => x.T == "fire"))
            {
                double fx, fz;
                // ClearSpot, with 1.8 as its clearance, decides the final spot for a fire decor,
                // and the fire is skipped when it reports none.
                if (!FefRealmBuild.ClearSpot(inst, d.X, d.Z, 1.8f, out fx, out fz)) continue;
                list.Add(new FurniturePiece { Kind = "fire", Prefab = "fire_pit",
                    Pos = inst.World(fx, fz, 0f), Rot = Quaternion.identity });
            }
            foreach (var s in r.Layout.Structs.Where(x => x.Module == "tavern" || x.Module == "longhouse" || x.Module == "hall"))
            {
                var rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
                // The hearth sits a quarter of the depth toward +z from the centre, so a hall 10 m
                // deep has it 2.5 m in.
                var l = new Vector3((float)s.X, 0f, (float)s.Z) + rot * new Vector3(0f, 0f, (float)s.D * 0.25f);
                // prefer vanilla's hearth; fire_pit where it is missing
                list.Add(new FurniturePiece { Kind = "hearth", Prefab = "hearth", Fallback = "fire_pit",
                    Pos = inst.Anchor + new Vector3(l.x, StandY(inst, s, l.x, l.z, 0.13f), l.z), Rot = rot });
            }
            return list;
        }

        private static void Furnish(RealmRecord rec, Realm r)
        {
            // Spawns a prefab, tags its ZDO with the realm key so later scans find it, and turns
            // off m_noSupportWear. An unknown prefab returns null, which lets the caller try the
            // fallback.
            GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
            {
                var pfab = ZNetScene.instance.GetPrefab(prefab);
                if (pfab == null) return null;
                var go = UnityEngine.Object.Instantiate(pfab, pos, rot);
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZKey, rec.Key);
                var wnt = go.GetComponent<WearNTear>();
                if (wnt != null) wnt.m_noSupportWear = false;
                return go;
            }
            // Without a scene nothing is spawned, and the method returns normally, so its callers
            // still mark the record furnished.
            if (ZNetScene.instance == null) return;
            var inst = FefRealmBuild.MakeInstance(rec.Key, r, rec.Slot);
            int n = 0;
            foreach (var f in FurniturePlan(inst))
            {
                var go = Spawn(f.Prefab, f.Pos, f.Rot) ?? (f.Fallback != null ? Spawn(f.Fallback, f.Pos, f.Rot) : null);
                switch (f.Kind)
                {
                    case "sign":
                        {
                            var sign = go != null ? go.GetComponent<Sign>() : null;
                            if (sign != null) sign.SetText(f.Label);
                            // n counts the sign entries in the plan, whether or not the sign
                            // spawned or took its text.
                            n++;
                            break;
                        }
                    case "chest":
                        {
                            var inv = go != null ? go.GetComponent<Container>()?.GetInventory() : null;
                            if (inv == null) break;
                            // Treasure names that match no item are skipped. Coins are 10 plus 15
                            // per level, so 85 at level 5.
                            foreach (var item in r.Story.Treasure)
                            {
                                var prefab = TreasurePrefab(item);
                                if (prefab != null) inv.AddItem(prefab, 1);
                            }
                            var coins = ZNetScene.instance.GetPrefab("Coins");
                            if (coins != null) inv.AddItem(coins, 10 + r.Level * 15);
                            break;
                        }
                    case "fire":
                    case "hearth":
                        {
                            MakeFire(go);
                            break;
                        }
                }
            }
            Jotunn.Logger.LogInfo("Realm Forge: furnished " + r.Name + " (" + n + " signs)");
        }

        private static void MakeFire(GameObject go)
        {
            var fp = go != null ? go.GetComponent<Fireplace>() : null;
            if (fp == null) return;
            // Infinite fuel on the component and full fuel written to the ZDO keep the fire
            // burning. A piece without a Fireplace is left as spawned.
            fp.m_infiniteFuel = true;
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_fuel, fp.m_maxFuel);
        }

        /// A loot name to the game's item prefab whose localized name
        /// matches it exactly; nothing otherwise.
        private static GameObject TreasurePrefab(string name)
        {
            if (ObjectDB.instance == null) return null;
            // Compares the localized display names after Norm, so case, spaces and punctuation are
            // ignored; "Silver Necklace" matches "silver necklace!". The scan returns the first
            // match it meets.
            var want = Norm(name);
            foreach (var go in ObjectDB.instance.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                var disp = Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.m_itemData.m_shared.m_name;
                if (Norm(disp) == want) return go;
            }
            return null;
        }

        public static void RegisterRpcs()
        {
            // A second registration of the same name throws ArgumentException, which is caught, so
            // a repeated call leaves the first handler in place.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcList, (sender, packed) =>
                {
                    // Lists from any sender other than the server are ignored.
                    if (FromServer(sender)) ApplyList(packed);
                });
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcReq, (sender, _) =>
                {
                    // Only a server answers a request: it loads the list, relocates once, then
                    // replies to the asking peer alone with anchors included.
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    ServerLoad(); RelocateOnce();
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, PackList());
                });
            }
            catch (ArgumentException) { }
        }

        private static bool FromServer(long sender)
        {
            var net = ZNet.instance;
            if (net == null) return true;
            // With no network every sender is accepted. A server accepts only its own UID, and a
            // client accepts only the server peer's UID.
            if (net.IsServer()) return sender == ZNet.GetUID();
            var sp = net.GetServerPeer();
            return sp != null && sp.m_uid == sender;
        }

        /// Asks the server for the realm list; a server applies its own.
        public static void RequestList()
        {
            if (ZNet.instance == null) return;
            // A server skips the network and applies its own freshly packed list, which also
            // builds its shells when it is not dedicated.
            if (ZNet.instance.IsServer()) { ServerLoad(); RelocateOnce(); ApplyList(PackList()); return; }
            // The payload is not read by the handler; only the request itself matters.
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcReq, "x");
        }

        public static void ApplyList(string packed)
        {
            ListsReceived++;
            // Null becomes an empty list, and lines that Unpack rejects are dropped.
            var recs = (packed ?? "").Split('\n').Select(RealmRecord.Unpack).Where(x => x != null).ToList();
            // A client takes the server's list and its anchors; a server
            // keeps its own.
            if (!IsServer)
            {
                // A client clears and refills ServerAnchors from the anchors the server sent, then
                // bumps AnchorVersion so users of the anchors can tell the map changed.
                Records.Clear();
                Records.AddRange(recs);
                FefRealmBuild.ServerAnchors.Clear();
                foreach (var r in recs) if (r.HasAnchor) FefRealmBuild.ServerAnchors[r.Key] = r.Anchor;
                FefRealmBuild.AnchorVersion++;
            }
            // A dedicated server stops here, since it builds no shells and has no water to
            // refresh.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // nothing to draw
            // Rebuild where the anchor moved or the realm changed identity.
            foreach (var key in Instances.Keys.ToList())
            {
                var rec = recs.FirstOrDefault(x => x.Key == key);
                // A shell is destroyed when its key is gone, its seed changed, or its anchor is
                // more than 1 m from where AnchorOf now places it. The next loop then builds
                // whatever is missing.
                if (rec == null || Instances[key].Realm.Seed != rec.Seed
                    || Vector3.Distance(Instances[key].Anchor, FefRealmBuild.AnchorOf(key, rec.Slot, Instances[key].Realm.AnchorMode)) > 1f)
                {
                    if (Instances[key].Root != null) UnityEngine.Object.Destroy(Instances[key].Root);
                    Instances.Remove(key);
                }
            }
            foreach (var rec in recs)
            {
                // Existing shells are kept, so a realm whose seed and anchor did not change is
                // never rebuilt.
                if (Instances.ContainsKey(rec.Key)) continue;
                try
                {
                    var r = Gen(rec);
                    var inst = FefRealmBuild.BuildShell(rec.Key, r, rec.Slot);
                    Instances[rec.Key] = inst;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: could not build realm " + rec.Key + " (" + rec.Seed + "): " + e); }
            }
            FefRealmRunner.Ensure();
            // The water state is invalidated after the shells change and then refreshed; a refresh
            // error is only logged.
            FefRealmWater.Invalidate();
            try { FefRealmWater.RefreshAll(); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: calm water: " + e.Message); }
        }

        public static FefRealmBuild.Instance InstanceAt(Vector3 p)
        {
            if (Instances.Count == 0) return null;
            // Returns the first shell whose Contains accepts the point with a factor of 1.15,
            // checking in dictionary order.
            foreach (var inst in Instances.Values) if (inst.Contains(p, 1.15f)) return inst;
            return null;
        }

        private static void Open(string[] a)
        {
            var sub = new List<string>(a);
            var who = "me";
            // The last word is taken as the target only when it is me, all, party or a known
            // player name, and the whole text does not itself resolve to a realm. With arguments
            // "3 party", the full text resolves to nothing, so party is the target and 3 is the
            // realm.
            if (sub.Count > 1)
            {
                var last = sub[sub.Count - 1];
                if ((last.Equals("me", StringComparison.OrdinalIgnoreCase) || last.Equals("all", StringComparison.OrdinalIgnoreCase)
                    || last.Equals("party", StringComparison.OrdinalIgnoreCase) || FefAdmin.PlayerNames(false).Any(n => n.Equals(last, StringComparison.OrdinalIgnoreCase)))
                    && Resolve(string.Join(" ", sub)) == null)
                {
                    who = last; sub.RemoveAt(sub.Count - 1);
                }
            }
            var w = string.Join(" ", sub);
            var rec = Resolve(w);
            if (rec == null) { Say("No built realm matches \"" + w + "\". fef realm list shows them."); return; }
            var me = Player.m_localPlayer;
            if (who.Equals("party", StringComparison.OrdinalIgnoreCase))
            {
                // your own party, and only you without one
                if (me == null) { Say("fef: no character loaded."); return; }
                var myparty = FefParty.PartyOf(me);
                // Sends the local player plus every loaded player whose party equals theirs. Names
                // are de-duplicated, and without a party only the local player goes.
                var party = Player.GetAllPlayers().Where(p => p != null && (p == me || (myparty != null && FefParty.PartyOf(p) == myparty)))
                    .Select(p => p.GetPlayerName()).Distinct().ToList();
                if (myparty == null) Say("You're not in a party; sending only you.");
                // Each send runs again as a realm goto command; the local player's own name is
                // replaced by "me".
                foreach (var name in party) FefAdmin.Run(new[] { "realm", "goto", name == me.GetPlayerName() ? "me" : name, rec.Key });
                return;
            }
            FefAdmin.Run(new[] { "realm", "goto", who, rec.Key });
        }

        public static string GoTo(Player p, string what)
        {
            var rec = Resolve(what);
            // An unknown realm triggers a list request and a retry message rather than a plain
            // failure.
            if (rec == null) { RequestList(); return "doesn't know realm \"" + what + "\" yet (list requested; try again)."; }
            var inst = Find(rec.Key);
            if (inst == null) return "has no ground for realm " + rec.Key + " yet; try again in a moment.";
            // The origin is recorded only when the player starts outside every realm, so moving
            // from one realm to another keeps the first way home.
            if (InstanceAt(p.transform.position) == null)
            {
                var pos = p.transform.position;
                CD.Set(p, ReturnKey, pos.x.ToString("0.0", CultureInfo.InvariantCulture) + ","
                    + pos.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + pos.z.ToString("0.0", CultureInfo.InvariantCulture));
            }
            // The details BEFORE the move, so the player arrives to finished
            // ground.
            FefRealmBuild.BuildDetails(inst);
            // companions are queued before the move so they travel along
            if (p == Player.m_localPlayer) FefCompanionTravel.Queue(p);
            // The player lands 0.5 m above the realm's entry, facing world +z.
            p.TeleportTo(inst.Entry + Vector3.up * 0.5f, Quaternion.Euler(0f, 0f, 0f), true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(inst.Realm.Name));
            return "sent to " + inst.Realm.Name + ".";
        }

        public static string ReturnHome(Player p)
        {
            if (InstanceAt(p.transform.position) == null) return "you're not in a realm.";
            Vector3 dest;
            var raw = CD.Get(p, ReturnKey);
            var parts = (raw ?? "").Split(',');
            float rx, ry, rz;
            // The stored text must be exactly three invariant-culture numbers. Otherwise the
            // destination falls back to the custom spawn point, then the home point, then the
            // world origin.
            if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out rx)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ry)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rz))
                dest = new Vector3(rx, ry, rz);
            else
            {
                var prof = Game.instance?.GetPlayerProfile();
                dest = prof != null && prof.HaveCustomSpawnPoint() ? prof.GetCustomSpawnPoint() : prof != null ? prof.GetHomePoint() : Vector3.zero;
            }
            // The stored origin is cleared before teleporting, so a later leave without a new
            // entry uses the spawn fallback.
            CD.Set(p, ReturnKey, null);
            if (p == Player.m_localPlayer) FefCompanionTravel.Queue(p);
            p.TeleportTo(dest + Vector3.up * 0.5f, p.transform.rotation, true);
            return "going back.";
        }

        private static string Encounter(int row, string what)
        {
            var p = Player.m_localPlayer;
            if (p == null) return "fef: no character loaded.";
            FefRealmBuild.Instance inst = null;
            Realm r = null;
            if (what != null)
            {
                var rec = Resolve(what);
                if (rec == null) return "No built realm matches \"" + what + "\".";
                inst = Find(rec.Key);
                // A named realm without a local shell is generated from its record, and spawned
                // creatures then keep the player's height because there is no ground to sample.
                r = (inst != null ? inst.Realm : null) ?? Gen(rec);
            }
            else { inst = InstanceAt(p.transform.position); r = inst != null ? inst.Realm : null; }
            if (r == null) return "Stand in a realm or name one.";
            // The row is clamped to the table, so asking for 7 on a five-row table picks row 5.
            var e = r.Encounters[Mathf.Clamp(row, 1, r.Encounters.Count) - 1];
            if (e.Social) return "Row " + row + " is a social encounter: " + r.Amb.Npc;
            // The creature prefab is looked up by id first, then by creature name.
            var pfab = FefDm.CreaturePrefab(e.Id) ?? FefDm.CreaturePrefab(e.Creature);
            if (pfab == null) return "can't spawn " + e.Creature + " (not registered).";
            for (int i = 0; i < e.Count; i++)
            {
                // Spread them over a half circle in front, 10-14 m out, on
                // the realm's ground.
                float ang = i / (float)Mathf.Max(1, e.Count) * Mathf.PI - Mathf.PI / 2f;
                // Angles start at -90 degrees and step by 180/Count, so three creatures go out at
                // -90, -30 and +30 degrees from the player's facing. Each one is turned back
                // toward the player.
                var dir = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f) * p.transform.forward;
                var pos = p.transform.position + dir * UnityEngine.Random.Range(10f, 14f);
                if (inst != null)
                {
                    var off = pos - inst.Anchor;
                    // Inside a known realm the height is the realm's ground plus 0.5 m.
                    pos.y = inst.Anchor.y + inst.Ground(off.x, off.z) + 0.5f;
                }
                FefDm.SpawnOne(pfab, pos, Quaternion.LookRotation(-dir), 1);
            }
            return "Spawned " + e.Count + " x " + e.Creature + " (CR " + Cr(e.Cr) + ") from " + r.Name + "'s table.";
        }

        public static Realm CurrentRealm()
        {
            // Uses the same containment test as InstanceAt, so the result is null outside every
            // realm built on this machine.
            if (Player.m_localPlayer == null) return null;
            var inst = InstanceAt(Player.m_localPlayer.transform.position);
            return inst != null ? inst.Realm : null;
        }
    }
}
