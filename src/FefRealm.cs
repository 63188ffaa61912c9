/*
 * Keeps the list of generated realms, which the server reads from and writes to a per-world file
 * in the config folder and mirrors to clients over two routed RPCs. Clients, and a host, rebuild a
 * local instance for each listed realm from its seed, locks and level. The console commands
 * registered in Commands lead into preview, build, remove, teleport, encounter and screenshot
 * paths. On the server each realm also gets real furniture (signs, one chest, fires) whose ZDOs
 * carry the realm key, and CheckFurniture and RelocateOverLand repair or move it. Records,
 * Instances, the mode cache and the pending-teleport fields are shared static state, and
 * ServerLoad has to run before any server-side use of Records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>Generated realms: the hand-made locations, but invented.</summary>
    public static class FefRealm
    {
        /// <summary>
        /// RpcList carries the packed list to peers and RpcReq asks the server for it; RegisterRpcs
        /// registers a handler for each.
        /// </summary>
        public const string RpcList = "FEF_RealmList";
        public const string RpcReq = "FEF_RealmReq";
        /// <summary>
        /// ZKey is the ZDO string field that tags every furnished object with its realm's key;
        /// ReturnKey names the saved "x,y,z" position a player goes back to.
        /// </summary>
        public const string ZKey = "fef_realm";
        public const string ReturnKey = "fef_realm_return";

        /// <summary>
        /// Furnish writes the tag by the name ZKey, while the scans below read it through this
        /// hash.
        /// </summary>
        public static readonly int ZKeyHash = StringExtensionMethods.GetStableHashCode(ZKey);

        /// <summary>Every built realm, in slot order. The server owns this list (it lives in BepInEx/config);
        /// clients mirror it when told.</summary>
        public static readonly List<RealmRecord> Records = new List<RealmRecord>();
        /// <summary>
        /// Local built shells, keyed by realm key. ApplyList adds one per listed realm and drops
        /// any whose realm vanished, changed seed or moved.
        /// </summary>
        public static readonly Dictionary<string, FefRealmBuild.Instance> Instances = new Dictionary<string, FefRealmBuild.Instance>();
        /// <summary>
        /// Cache for ModeOf, keyed by seed, level and locks, so packing the list doesn't regenerate
        /// every realm each time.
        /// </summary>
        private static readonly Dictionary<string, string> s_modes = new Dictionary<string, string>();

        // testing info
        public static int BuiltDetails;
        /// <summary>
        /// ApplyList increments ListsReceived once per call; LastOut holds the last text that Say
        /// printed.
        /// </summary>
        public static int ListsReceived;
        public static string LastOut;
        /// <summary>
        /// Set by the first ServerLoad; after that Records in memory is what ServerSave writes
        /// back.
        /// </summary>
        internal static bool s_serverLoaded;
        // relocation runs once per server run
        internal static bool s_relocated;
        /// <summary>
        /// Limits the ground-shader property dump in ShotGroundDump to the first photograph of the
        /// run.
        /// </summary>
        private static bool s_shaderDumped;

        /// <summary>Moves realms off land and checks their furniture, once per server run.</summary>
        private static void RelocateOnce()
        {
            // Without a WorldGenerator, OpenSea can't sample heights, so nothing is done and the
            // flag stays clear for a later call.
            if (s_relocated || WorldGenerator.instance == null)
            {
                return;
            }
            // The flag is set before the work so a second request during or after it doesn't run
            // relocation again.
            s_relocated = true;
            RelocateOverLand();
            // null means every record is checked, not just one.
            CheckFurniture(null);
        }
        /// <summary>This machine owns the data.</summary>
        private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();
        /// <summary>
        /// Builds the file stem from the world name, with characters invalid in file names turned
        /// into underscores, plus the world UID. For example, world "A/B" with UID 42 gives
        /// "A_B_42"; with no ZNet it is "world_0".
        /// </summary>
        private static string Key()
        {
            ZNet net = ZNet.instance;
            string name = net != null ? net.GetWorldName() : "world";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name + "_" + (net != null ? net.GetWorldUID() : 0L);
        }
        public static string ListPath
        {
            get
            {
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "FEFCampaign");
                // The folder is created on every read, so ServerSave's write never fails because
                // the folder is missing.
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, Key() + ".realms");
            }
        }

        /// <summary>A generated realm: identical on every machine that knows its seed and locks.</summary>
        public static Realm Gen(RealmRecord rec)
        {
            // Generation depends only on seed, locks and level, so clients regenerate a realm from
            // its record instead of receiving it.
            return FefRealmGen.Generate(rec.Seed, rec.LockDict(), rec.Level);
        }

        public static FefRealmBuild.Instance Find(string key)
        {
            // A null key returns null instead of throwing from the dictionary lookup.
            return key != null && Instances.TryGetValue(key, out FefRealmBuild.Instance inst) ? inst : null;
        }

        /// <summary>Lower-case letters and digits only, for loose matching.</summary>
        public static string Norm(string s)
        {
            // For example, "Wolf's Song!" gives "wolfssong"; null gives the empty string.
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>A built realm by id, seed, or words from its name.</summary>
        public static RealmRecord Resolve(string what)
        {
            // Matching goes from strict to loose: the raw key or a normalised seed or name equal
            // to the input; then a unique prefix of name or seed; then a unique substring of the
            // name. With "Ashford" and "Ashgrove" built, "ash" matches both at each loose step and
            // yields null, while "ashf" finds Ashford.
            if (string.IsNullOrWhiteSpace(what))
            {
                return null;
            }
            string n = Norm(what);
            // The key is compared raw, not normalised, so "3" matches realm 3 exactly.
            RealmRecord exact = Records.FirstOrDefault(r => r.Key == what || Norm(r.Seed) == n || Norm(r.Name) == n);
            if (exact != null)
            {
                return exact;
            }
            List<RealmRecord> starts = Records.Where(r => Norm(r.Name).StartsWith(n) || Norm(r.Seed).StartsWith(n)).ToList();
            // More than one prefix match is ambiguous, so the search falls through to the
            // substring test instead of picking one.
            if (starts.Count == 1)
            {
                return starts[0];
            }
            List<RealmRecord> part = Records.Where(r => Norm(r.Name).Contains(n)).ToList();
            return part.Count == 1 ? part[0] : null;
        }

        /// <summary>Keys and seed draws (spaces as underscores, so they tab-complete), for tab.</summary>
        public static IEnumerable<string> RealmWords()
        {
            // SplitArgs turns underscores back into spaces, so a completed seed word rebuilds the
            // original seed.
            return Records.Select(r => r.Key).Concat(Records.Select(r => r.Seed.Replace(' ', '_')));
        }

        public static IEnumerable<string> LockWords()
        {
            // Without the realm data tables there are no lock keys to offer.
            if (!FefRealmData.Ensure())
            {
                return Array.Empty<string>();
            }
            // Every lock key paired with each of its options as "key=value", plus three sample
            // level words.
            return FefRealmGen.LockKeys.SelectMany(k => FefRealmGen.LockOptions(k).Select(v => k + "=" + v))
                .Concat(new[] { "level=1", "level=5", "level=10" });
        }

        /// <summary>Words that aren't locks become the seed; k=v pairs are locks; level=N sets the level.</summary>
        public static string SplitArgs(string[] a, out Dictionary<string, string> locks, out int level, string forceKind = null)
        {
            // Parses console words. For example, ["wolf_song", "biome=swamp", "level=5"] gives
            // seed "wolf song", the biome lock and level 5. Lock errors are thrown as exceptions
            // whose message the caller shows.
            locks = new Dictionary<string, string>();
            level = 0;
            List<string> words = new List<string>();
            List<string> keys = new List<string>();
            foreach (string word in a)
            {
                // "level=" is matched case-insensitively; the number after its six characters is
                // parsed with the invariant culture.
                if (word.StartsWith("level=", StringComparison.OrdinalIgnoreCase))
                {
                    // A failed parse leaves level at 0, so the default below applies.
                    int.TryParse(word.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
                }
                else if (word.Contains("="))
                {
                    keys.Add(word);
                }
                else
                {
                    words.Add(word);
                }
            }
            // ParseLocks fills the lock dictionary from the k=v words and returns a message for
            // the first bad one, or null.
            string bad = FefRealmGen.ParseLocks(keys, locks);
            if (bad != null)
            {
                throw new Exception(bad);
            }
            if (forceKind != null)
            {
                // forceKind comes from the tavern commands: the kind is locked whatever the words
                // said.
                locks["kind"] = forceKind;
                if (locks.TryGetValue("site", out string s))
                {
                    // A site that is unknown, or whose kind differs from the forced one, is
                    // dropped so it can't contradict the forced kind.
                    if (FefRealmData.Site(s)?.Kind != forceKind)
                    {
                        locks.Remove("site");
                    }
                }
            }
            if (locks.TryGetValue("site", out string site))
            {
                RSite found = FefRealmData.Site(site);
                if (found != null)
                {
                    // A known site decides the kind, overriding any kind lock given alongside it.
                    locks["kind"] = found.Kind;
                }
            }
            if (level <= 0)
            {
                // With no character loaded, as on a dedicated server, the level falls back to 3.
                level = Player.m_localPlayer != null ? PlayerLevel.Level(Player.m_localPlayer) : 3;
            }
            // Underscores become spaces here, matching the tab-completion form that RealmWords
            // gives.
            string seed = string.Join(" ", words).Trim().Replace('_', ' ');
            if (seed.Length == 0)
            {
                throw new Exception("give a seed: any word or phrase, e.g. fef realm roll wolfsong");
            }
            return seed;
        }

        /// <summary>
        /// Joins the locks as "biome=swamp,time=dusk" in the dictionary's order. The result is
        /// stored in RealmRecord.Locks and is part of the ModeOf cache key.
        /// </summary>
        private static string LockString(Dictionary<string, string> locks)
        {
            return string.Join(",", locks.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>The dry-run text: what players would read, plus the DM's sheet.</summary>
        public static string Preview(Realm r, bool dm)
        {
            // The first line sums up the realm: name, site, kind, biome, time, weather, ambience
            // and seed.
            StringBuilder b = new StringBuilder();
            b.AppendLine(
                "<b>" + r.Name + "</b> - " + r.Site.Name + " (" + r.Kind.Name.ToLowerInvariant() + ") in the " + r.Biome.Name
                + ", " + r.Time.Name.ToLowerInvariant() + ", " + r.Weather.Name.ToLowerInvariant() + ", " + r.Amb.Name.ToLowerInvariant() + ".  seed \"" + r.Seed + "\"");
            if (r.Unusual)
            {
                b.AppendLine("(Unusual pairing: kept because both were locked.)");
            }
            foreach (string d in r.ReadAloud)
            {
                b.AppendLine("  " + d);
            }
            b.AppendLine("Hook: " + r.Story.Hook);
            b.AppendLine("People: " + string.Join("; ", r.Npcs.Select(n => n.Name + " (" + n.Race + " " + n.Role + ", " + n.At + ")")));
            b.AppendLine("Places: " + string.Join(", ", r.Keys.Select(k => k.No + " " + k.Title)));
            if (r.Tavern != null)
            {
                b.AppendLine(TavernMenu(r));
            }
            // Only an admin's preview adds the hidden parts: complication, secret, factions, NPC
            // secrets, encounters, hazard, treasure and tavern truths.
            if (dm)
            {
                b.AppendLine("Complication: " + r.Story.Complication);
                b.AppendLine("Secret: " + r.Story.Secret);
                b.AppendLine("Factions: " + string.Join("; ", r.Story.Factions.Select(f => f.N + " - " + f.D)));
                b.AppendLine("NPC secrets: " + string.Join("; ", r.Npcs.Select(n => n.Name + " " + n.Secret + ", " + n.Want)));
                // Rows are numbered from 1, as the encounter command expects. A social row shows
                // only its text; the others show count, creature and CR, and are flagged when too
                // strong.
                b.AppendLine("Encounters (medium, level " + r.Level + ", " + r.Budget + " XP): " + string.Join("; ",
                    r.Encounters.Select((e, i) => (i + 1) + ") " + (e.Social ? e.Creature
                        : e.Count + " x " + e.Creature + " CR " + Cr(e.Cr) + (e.Deadly ? " (too strong)" : "")))));
                b.AppendLine("Hazard: " + r.Biome.Hazard + " " + r.Weather.Mech);
                b.AppendLine("Treasure: " + string.Join(", ", r.Story.Treasure));
                if (r.Tavern != null)
                {
                    b.AppendLine("Rumours (DM: truth): " + string.Join("; ", r.Tavern.Rumors.Select(x => x.T + " [" + x.Truth + "]")));
                    b.AppendLine("Tonight: " + r.Tavern.Event + "  Trouble: " + r.Tavern.Trouble);
                }
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return b.ToString().TrimEnd();
        }

        public static string TavernMenu(Realm r)
        {
            RTavern t = r.Tavern;
            if (t == null)
            {
                // The tavern menu command shows this sentence for a realm without a tavern.
                return r.Name + " is not a tavern.";
            }
            StringBuilder b = new StringBuilder();
            b.AppendLine("" + t.Quality.Name + " house: room " + t.Quality.Room + ", meal " + t.Quality.Meal + ", ale " + t.Quality.Ale + ". " + t.Quality.Note);
            b.AppendLine("Keeper: " + t.Keeper + ".");
            b.AppendLine("Drinks: " + string.Join("; ", t.Drinks.Select(d => d.N + " (" + d.P + ") " + d.E)));
            b.AppendLine("Food: " + string.Join("; ", t.Food.Select(d => d.N + " (" + d.P + ")")));
            b.AppendLine("Game: " + t.Game.N + " - " + t.Game.R);
            b.AppendLine("Regulars: " + string.Join("; ", t.Patrons));
            // Append, not AppendLine, so the menu ends without a newline when Preview embeds it.
            b.Append("Notable: " + string.Join("; ", t.Features) + ". The bard keeps playing \"" + t.Song + "\".");
            return b.ToString();
        }

        private static string Cr(double c)
        {
            // The common fractional CRs print as fractions; for example, 0.25 gives "1/4" and 2
            // gives "2". The equality tests are exact because these values are exact in binary.
            return c == 0.125 ? "1/8" : c == 0.25 ? "1/4" : c == 0.5 ? "1/2" : c.ToString(CultureInfo.InvariantCulture);
        }

        public static void Commands()
        {
            // The argument spec is read in triples of kind, label and flag: a seed first, then
            // five lock slots.
            object[] locks = { FefArg.Text, "seed", true, FefArg.Lock, "lock", false, FefArg.Lock, "lock", false,
                FefArg.Lock, "lock", false, FefArg.Lock, "lock", false, FefArg.Lock, "lock", false };
            // The same roll and build commands are registered twice; the "tavern" pair forces the
            // tavern kind.
            foreach (string thing in new[] { "realm", "tavern" })
            {
                string force = thing == "tavern" ? "tavern" : null;
                string word = thing == "tavern" ? "tavern" : "place";
                // Roll only generates and prints. Nothing is saved, and the DM part shows only for
                // admins.
                FefAdmin.With(FefAdmin.Add(thing + " roll", "Preview a generated " + word + " from a seed (any word or phrase). Add locks like biome=swamp time=dusk level=5.", false), locks).Local = a => Safe(() =>
                {
                    string seed = SplitArgs(a, out Dictionary<string, string> l, out int lv, force);
                    Say(Preview(FefRealmGen.Generate(seed, l, lv), FefAdmin.IsAdmin()));
                });
                FefCmd build = FefAdmin.With(FefAdmin.Add(thing + " build", "Build a generated " + word + " off the map so you can send players there (DM).", true), locks);
                // The server side does the real build. Any exception, including a bad lock or
                // missing seed from SplitArgs, becomes a "fef:" reply instead of escaping.
                build.Server = a =>
                {
                    try
                    {
                        return ServerBuild(a, force);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Realm Forge: build: " + e);
                        return "fef: " + e.Message;
                    }
                };
                // The local side resolves the level from the local player and re-sends the seed
                // (underscored), the locks and an explicit level=N. This way the server's own
                // SplitArgs, which has no player there, uses that level instead of 3.
                build.Local = a => Safe(() =>
                {
                    string seed = SplitArgs(a, out Dictionary<string, string> l, out int lv, force);
                    List<string> args = new List<string> { seed.Replace(' ', '_') };
                    args.AddRange(l.Select(kv => kv.Key + "=" + kv.Value));
                    args.Add("level=" + lv);
                    FefAdmin.ServerLocal(build, args.ToArray());
                });
            }
            FefAdmin.Add("realm list", "Every built realm and tavern.", false).Local = a => Say(ListText());
            FefAdmin.Add("realm worldmap", "Open the Realm Forge world map: every Realm Forge place, campaign or not.", false).Local = a => FefWorldMap.Open(FefWorldMap.Mode.View);
            FefAdmin.Add("realm here", "Which realm you are standing in.", false).Local = a =>
            {
                FefRealmBuild.Instance inst = Player.m_localPlayer != null ? InstanceAt(Player.m_localPlayer.transform.position) : null;
                Say(inst == null ? "You are not in a realm." : "You are in " + inst.Realm.Name + " (realm " + inst.Key + ", seed \"" + inst.Realm.Seed + "\").");
            };
            FefAdmin.With(FefAdmin.Add("realm open", "Send players into a realm: you (default), a player, all, or party.", true),
                FefArg.Realm, "realm", true, FefArg.Text, "who", false).Local = a => Safe(() => Open(a));
            // Apply receives the target player and all arguments; the first argument names the
            // player, so Skip(1) leaves the realm words.
            FefAdmin.With(FefAdmin.Add("realm goto", "(used by realm open) Teleport a player into a realm.", true),
                FefArg.Player, "player", true, FefArg.Realm, "realm", true).Apply = (p, a) => GoTo(p, string.Join(" ", a.Skip(1)));
            FefAdmin.With(FefAdmin.Add("realm close", "Send players back where they came from.", true),
                FefArg.Player, "player", true).Apply = (p, a) => ReturnHome(p);
            FefAdmin.Add("realm leave", "Go back where you came from (the stone portal inside a realm does the same).", false).Local =
                a => { Player me = Player.m_localPlayer; Say(me == null ? "fef: no character loaded." : ReturnHome(me)); };
            FefAdmin.With(FefAdmin.Add("realm info", "The DM sheet for a realm: secrets, NPC secrets, encounters, tavern menu.", false),
                FefArg.Realm, "realm", false).Local = a => Safe(() =>
            {
                Realm r = RealmFor(a.Length > 0 ? string.Join(" ", a) : null, out string err);
                Say(r == null ? err : Preview(r, FefAdmin.IsAdmin()));
            });
            // The row argument is limited to 1 to 5; Encounter clamps it again to the table's
            // length.
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("realm encounter", "Spawn one row (1-5) of the realm's encounter table in front of you.", true),
                FefArg.Int, "row", true, FefArg.Realm, "realm", false), 1, 5).Local = a => Safe(() =>
            {
                Say(Encounter(int.Parse(a[0], CultureInfo.InvariantCulture), a.Length > 1 ? string.Join(" ", a.Skip(1)) : null));
            });
            FefAdmin.With(FefAdmin.Add("realm shot", "(testing) Save pictures of a realm to BepInEx\\fef-realm-shots.", false),
                FefArg.Realm, "realm", false).Local = a => Safe(() =>
            {
                Say(Shot(a.Length > 0 ? string.Join(" ", a) : null));
            });
            FefAdmin.With(FefAdmin.Add("realm prefabs", "(testing) List prefab names containing any of the words (comma-separated) in the log.", false),
                FefArg.Text, "words", true).Local = a => Safe(() =>
            {
                // The words are comma-separated, lower-cased and trimmed; a prefab matches if its
                // lower-cased name contains any of them.
                List<string> words = string.Join(" ", a).ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
                List<string> found = ZNetScene.instance.m_prefabs.Where(g => g != null && words.Any(w => g.name.ToLowerInvariant().Contains(w))).Select(g => g.name).OrderBy(x => x).ToList();
                Say(found.Count + " prefabs: " + string.Join(", ", found));
            });
            FefCmd rm = FefAdmin.With(FefAdmin.Add("realm remove", "Delete a built realm (and its chests, signs and fires).", true), FefArg.Realm, "realm", true);
            rm.Server = a => ServerRemove(string.Join(" ", a));
            // Removing runs on the server, which owns the list and the furniture.
            rm.Local = a => FefAdmin.ServerLocal(rm, a);
            // puts a realm's furniture back after it sank or was moved
            FefCmd rf = FefAdmin.With(FefAdmin.Add("realm refurnish", "Put a realm's chest, signs and fires back on its floors (all realms if none is named).", true), FefArg.Realm, "realm", false);
            rf.Server = a =>
            {
                // ServerLoad makes sure Records holds the saved list before Resolve searches it.
                ServerLoad();
                RealmRecord one = a.Length > 0 ? Resolve(string.Join(" ", a)) : null;
                // A name that matches nothing is reported. With no name, every realm is
                // refurnished with force on.
                return a.Length > 0 && one == null ? "No built realm matches \"" + string.Join(" ", a) + "\"." : CheckFurniture(one, true);
            };
            rf.Local = a => FefAdmin.ServerLocal(rf, a);
            FefAdmin.With(FefAdmin.Add("tavern menu", "The tavern's prices, drinks, food and games.", false), FefArg.Realm, "tavern", false).Local = a => Safe(() =>
            {
                Realm r = RealmFor(a.Length > 0 ? string.Join(" ", a) : null, out string err);
                Say(r == null ? err : r.Name + "\n" + TavernMenu(r));
            });
            FefAdmin.Add("tavern rumor", "The keeper of the tavern you're in tells you a rumour.", false).Local = a => Safe(() =>
            {
                Realm r = RealmFor(null, out string err);
                if (r == null || r.Tavern == null)
                {
                    Say(r == null ? err : r.Name + " is not a tavern.");
                    return;
                }
                // Random.Range with ints excludes the upper bound, so any rumour index can come
                // up.
                RRumor rum = r.Tavern.Rumors[UnityEngine.Random.Range(0, r.Tavern.Rumors.Count)];
                // The realm's first NPC speaks the rumour when it has any NPCs.
                string line = r.Npcs.Count > 0 ? r.Npcs[0].Name + " leans in: \"" + rum.T + "\"" : "\"" + rum.T + "\"";
                Say(line);
                // The line is also echoed to chat, tagged with the realm name; any failure there
                // is ignored so the console reply still stands.
                try { (Chat.instance as Terminal)?.AddString(FefLoc.L("<color=#ffc864>[" + r.Name + "]</color> " + line)); } catch { }
            });
        }

        public static void Say(string text)
        {
            // Empty text is neither recorded nor printed.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            LastOut = text;
            FefAdmin.Out(text);
            // Every line of a multi-line message gets the "[realm]" prefix in the log.
            Logger.LogInfo("[realm] " + text.Replace("\n", "\n[realm] "));
        }

        // the inside view: a hall (or another building) from one corner, looking back across it towards the other end
        private static Vector3[] InsideView(FefRealmBuild.Instance inst, RStruct k1)
        {
            // The building chosen is the first tavern, hall or longhouse other than k1. Failing
            // that, it is the first numbered structure other than k1 that isn't a dock or bridge,
            // and then k1 itself.
            List<RStruct> all = inst.Realm.Layout.Structs;
            RStruct s = all.FirstOrDefault(x => x != k1 && (x.Module == "tavern" || x.Module == "hall" || x.Module == "longhouse"))
                ?? all.FirstOrDefault(x => x != k1 && x.Key > 0 && x.Module != "dock" && x.Module != "bridge")
                ?? k1;
            // s is null only when k1 is null and nothing else qualified; the view then looks down
            // at the anchor from 3 m above it.
            if (s == null)
            {
                return new[] { inst.Anchor + Vector3.up * 3f, inst.Anchor };
            }
            // The structure's Rot is negated into a yaw, as in the other placement code here, so
            // local offsets turn with the building.
            Quaternion rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
            Vector3 bc = inst.Anchor + new Vector3((float)s.X, FefRealmBuild.StructY(inst, s), (float)s.Z);
            float hw = (float)s.W, hd = (float)s.D;
            // The eye stands 1 m in from two walls at 2.3 m height and looks towards the far half
            // at 0.8 m. For W=12 and D=8, the local eye is (5, 0, 3) and the look point is (-3, 0,
            // -4).
            Vector3 eye = bc + rot * new Vector3(hw / 2f - 1f, 0f, hd / 2f - 1f) + Vector3.up * 2.3f;
            Vector3 look = bc + rot * new Vector3(-hw / 4f, 0f, -hd / 2f) + Vector3.up * 0.8f;
            return new[] { eye, look };
        }

        /// <summary>Pictures of a realm to BepInEx\fef-realm-shots, plus the ground and mask textures.
        /// fef realm shot [realm]. Returns what happened.</summary>
        public static string Shot(string what)
        {
            FefRealmBuild.Instance inst;
            // A named realm must resolve and also have a built instance on this machine; with no
            // name, the realm the player stands in is used.
            if (!string.IsNullOrEmpty(what))
            {
                RealmRecord r = Resolve(what);
                inst = r != null ? Find(r.Key) : null;
            }
            else
            {
                inst = Player.m_localPlayer != null ? InstanceAt(Player.m_localPlayer.transform.position) : null;
            }
            if (inst == null)
            {
                return "no realm to photograph.";
            }
            // The details are built and shown so the photographs include them, not just the shell.
            FefRealmBuild.BuildDetails(inst);
            inst.Details.SetActive(true);
            string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-realm-shots");
            System.IO.Directory.CreateDirectory(dir);
            Vector3[][] views = ShotViews(inst);
            List<string> names = new List<string>();
            for (int i = 0; i < views.Length; i++)
            {
                string path = System.IO.Path.Combine(dir, FefRealmAudit.PhotoBase(inst) + "-" + i + ".jpg");
                // Each view is a from/at pair saved as "<PhotoBase>-<index>.jpg" at 1280x720; only
                // views that saved are counted.
                if (ShotJpg(views[i][0], views[i][1], path, null, 1280, 720))
                {
                    names.Add(System.IO.Path.GetFileName(path));
                }
            }
            ShotGroundDump(inst, dir);
            return names.Count > 0 ? "Saved " + names.Count + " views of " + inst.Realm.Name + " to " + dir + "." : "no view of " + inst.Realm.Name + " could be saved.";
        }

        /// <summary>The seven views of a realm: four of the whole, two of the main building and one inside.</summary>
        public static Vector3[][] ShotViews(FefRealmBuild.Instance inst)
        {
            // The camera distances scale with the realm's radius divided by 1.25.
            float r = inst.Radius / 1.25f;
            Vector3 c = inst.Anchor;
            // The views centre on structure 1, or on the first structure if there is no structure
            // 1. With no structures at all, the centre is the anchor and a depth of 8 is assumed.
            RStruct k1 = inst.Realm.Layout.Structs.FirstOrDefault(s => s.Key == 1)
                ?? inst.Realm.Layout.Structs.FirstOrDefault();
            Quaternion rot1 = Quaternion.Euler(0f, -(float)(k1 != null ? k1.Rot : 0), 0f);
            Vector3 c1 = k1 != null ? c + new Vector3((float)k1.X, FefRealmBuild.StructY(inst, k1), (float)k1.Z) : c;
            // This point stands 9 m beyond the building's -z face, 2.2 m up; for a depth of 8,
            // that is local z = -13.
            Vector3 ahead = c1 + rot1 * new Vector3(0f, 0f, -(float)(k1 != null ? k1.D : 8) / 2f - 9f) + Vector3.up * 2.2f;
            // Views in order: high front, oblique, from the entry, near top-down, before structure
            // 1, inside structure 1 from the front wall towards the back, and InsideView.
            return new[]
            {
                new[] { c + new Vector3(0f, r * 1.1f, -r * 1.35f), c },
                new[] { c + new Vector3(r * 0.7f, r * 0.6f, -r * 0.7f), c + Vector3.up * 2f },
                new[] { inst.Entry + Vector3.up * 1.7f, c + Vector3.up * 3f },
                new[] { c + new Vector3(0f, r * 2.3f, -0.01f), c },
                new[] { ahead, c1 + Vector3.up * 2f },
                new[] { c1 + rot1 * new Vector3(0.4f, 0f, -(float)(k1 != null ? k1.D : 8) / 2f + 1.1f) + Vector3.up * 1.9f,
                    c1 + rot1 * new Vector3(-0.3f, 0f, (float)(k1 != null ? k1.D : 8) / 2f) + Vector3.up * 1f },
                InsideView(inst, k1),
            };
        }

        // renders one picture from a point towards another and saves it as a JPEG; an optional red dot marks a point
        public static bool ShotJpg(Vector3 from, Vector3 at, string path, Vector3? marker = null, int W = 960, int H = 540)
        {
            GameObject mark = null;
            // The render target has a 24-bit depth buffer so the scene renders with depth testing.
            RenderTexture rt = new RenderTexture(W, H, 24);
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            GameObject camGo = new GameObject("fef_shotcam");
            Camera cam = camGo.AddComponent<Camera>();
            try
            {
                // start from the game's own main camera, so the shots show what a player sees
                Camera main = Camera.main;
                if (main != null)
                {
                    // CopyFrom takes the main camera's settings. The lines below then override
                    // target, clip planes and field of view.
                    cam.CopyFrom(main);
                }
                cam.targetTexture = rt;
                // Disabled, the camera draws only when Render is called below, not every frame.
                cam.enabled = false;
                cam.farClipPlane = 3000f;
                cam.nearClipPlane = 0.05f;
                cam.fieldOfView = 60f;
                if (marker != null)
                {
                    // one red dot, removed again before this returns
                    mark = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The collider is removed at once, so the marker never blocks anything even
                    // for the frame before it is destroyed.
                    UnityEngine.Object.DestroyImmediate(mark.GetComponent<Collider>());
                    mark.name = "fef_audit_marker";
                    mark.transform.position = marker.Value;
                    mark.transform.localScale = Vector3.one * 0.18f;
                    // Either shader renders the colour flatly; if neither exists, the sphere keeps
                    // its default material.
                    Shader un = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                    if (un != null)
                    {
                        mark.GetComponent<MeshRenderer>().sharedMaterial = new Material(un) { color = new Color(1f, 0.05f, 0.05f, 1f) };
                    }
                }
                cam.transform.position = from;
                cam.transform.LookAt(at);
                cam.Render();
                // ReadPixels reads from whatever RenderTexture is active, so this one is made
                // active and the previous one restored afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0f, 0f, W, H), 0, 0);
                tex.Apply(false);
                RenderTexture.active = prev;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // JPEG quality 85; the folder is created first in case the path points somewhere
                // new.
                System.IO.File.WriteAllBytes(path, tex.EncodeToJPG(85));
                return true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Realm Forge: shot " + path + ": " + e.Message);
                return false;
            }
            finally
            {
                // Whether or not the shot succeeded, the marker, camera, render texture and
                // readback texture are all released.
                if (mark != null)
                {
                    UnityEngine.Object.Destroy(mark);
                }

                UnityEngine.Object.Destroy(camGo);
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(tex);
            }
        }

        private static void ShotGroundDump(FefRealmBuild.Instance inst, string dir)
        {
            try
            {
                Texture2D g = inst.GroundTex;
                if (g != null)
                {
                    // Raw texture bytes have no header, so the width and height go into the file
                    // name.
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "realm" + inst.Key + "-ground-" + g.width + "x" + g.height + ".rgb"), g.GetRawTextureData());
                }
                Texture2D m = inst.MaskTex;
                if (m != null)
                {
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "realm" + inst.Key + "-mask-" + m.width + "x" + m.height + ".rgba"), m.GetRawTextureData());
                }
                // what the ground renders with
                Material mat = inst.Root.transform.Find("shell/ground")?.GetComponent<MeshRenderer>()?.sharedMaterial;
                Say("ground material: " + (mat != null ? mat.shader.name + " tex=" + (mat.mainTexture != null ? mat.mainTexture.name + " " + mat.mainTexture.width : "none") : "none"));
                // once: every property on the ground shader and what it is set to
                if (mat != null && !s_shaderDumped)
                {
                    s_shaderDumped = true;
                    Shader sh = mat.shader;
                    List<string> o = new List<string>();
                    // Each shader property is printed with its current value, formatted by type;
                    // property types not handled here print "?".
                    for (int p = 0; p < sh.GetPropertyCount(); p++)
                    {
                        string name = sh.GetPropertyName(p);
                        var pt = sh.GetPropertyType(p);
                        string val = pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range
                            ? mat.GetFloat(name).ToString("0.###")
                            : pt == UnityEngine.Rendering.ShaderPropertyType.Vector || pt == UnityEngine.Rendering.ShaderPropertyType.Color
                                ? mat.GetVector(name).ToString()
                                : pt == UnityEngine.Rendering.ShaderPropertyType.Texture ? (mat.GetTexture(name) != null ? mat.GetTexture(name).name : "null") : "?";
                        o.Add(name + "=" + val);
                    }
                    Say("terrain shader " + sh.name + " keywords [" + string.Join(",", mat.shaderKeywords) + "] queue " + mat.renderQueue + ": " + string.Join("; ", o));
                }
            }
            catch (Exception e)
            {
                // Errors here are reported but don't undo the photographs already saved.
                Say("ground dump: " + e.Message);
            }
        }

        /// <summary>
        /// Wraps a command body so any exception becomes a "fef:" line for the user, with the full
        /// exception in the log.
        /// </summary>
        private static void Safe(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Say("fef: " + e.Message);
                Logger.LogWarning("Realm Forge: " + e);
            }
        }


        public static string ListText()
        {
            if (Records.Count == 0)
            {
                return "No realms built yet. fef realm build <seed> makes one (fef realm roll <seed> previews it).";
            }
            Player me = Player.m_localPlayer;
            // The realm the player stands in gets a "<- you are here" marker in the list.
            FefRealmBuild.Instance here = me != null ? InstanceAt(me.transform.position) : null;
            return "Realms:\n" + string.Join("\n", Records.Select(r => "  " + r.Key + ". " + r.Name + "  (seed \"" + r.Seed + "\""
                + (r.Locks.Length > 0 ? ", " + r.Locks : "") + ", level " + r.Level + ")" + (here != null && here.Key == r.Key ? "  <- you are here" : "")));
        }

        /// <summary>The realm a subcommand means: a built realm by id, seed, or words from its name, else
        /// where you stand.</summary>
        public static Realm RealmFor(string what, out string err)
        {
            // A named realm must be built; its live instance is preferred, otherwise it is
            // regenerated from its record. With no name, the realm under the player is used, and
            // err explains a miss.
            err = null;
            if (!string.IsNullOrEmpty(what))
            {
                RealmRecord rec = Resolve(what);
                if (rec != null)
                {
                    return Find(rec.Key)?.Realm ?? Gen(rec);
                }
                err = "No built realm matches \"" + what + "\". fef realm list shows them.";
                return null;
            }
            Player me = Player.m_localPlayer;
            FefRealmBuild.Instance inst = me != null ? InstanceAt(me.transform.position) : null;
            if (inst == null)
            {
                err = "You are not in a realm; name one (fef realm list).";
            }
            return inst?.Realm;
        }

        // ---- server: the list ----
        /// <summary>Reads the server's realm list from the config folder, once.</summary>
        internal static void ServerLoad()
        {
            // Only the first call reads the file; later calls return without touching Records.
            if (s_serverLoaded)
            {
                return;
            }
            s_serverLoaded = true;
            // Whatever Records held before, such as a mirrored copy, is replaced by the file's
            // content.
            Records.Clear();
            try
            {
                if (System.IO.File.Exists(ListPath))
                {
                    foreach (string line in System.IO.File.ReadAllLines(ListPath))
                    {
                        // Unpack returns null for a line it can't read, and such lines are
                        // skipped.
                        RealmRecord r = RealmRecord.Unpack(line);
                        if (r != null)
                        {
                            Records.Add(r);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A read error is logged. Records then keeps whatever lines were added before it.
                Logger.LogWarning("Realm Forge: list: " + e.Message);
            }
        }
        /// <summary>A slot no other built realm uses: first the extra slots past the ordinary 48 that are open sea, then
        /// an ordinary slot outside the odd regions, then any open-sea slot, then any free slot. -1 if none is free.</summary>
        private static int PickSlot(Realm r, RealmRecord self)
        {
            // A slot counts as free when no other record holds it; self is excluded, so a
            // relocating record's own slot counts as free.
            Func<int, bool> free = s => !Records.Any(x => x.Slot == s && x != self);
            // Slots 48 and up are the extra spots; with 3 extra spots, slots 48, 49 and 50 are
            // tried first. Only "edge" realms need open sea.
            int extra = FefRealmBuild.SafeSpots().Count;
            for (int s = 48; s < 48 + extra; s++)
            {
                if (free(s) && (r.AnchorMode != "edge" || OpenSea(s, r)))
                {
                    return s;
                }
            }
            for (int s = 0; s < 48; s++)
            {
                if (free(s) && !OddAt(s, r) && (r.AnchorMode != "edge" || OpenSea(s, r)))
                {
                    return s;
                }
            }
            // last resorts: any free open-sea slot, then any free slot
            for (int s = 0; s < 48; s++)
            {
                if (free(s) && (r.AnchorMode != "edge" || OpenSea(s, r)))
                {
                    return s;
                }
            }
            // The last loop ignores both the sea and the odd-region tests.
            for (int s = 0; s < 48; s++)
            {
                if (free(s))
                {
                    return s;
                }
            }
            return -1;
        }
        /// <summary>A slot whose anchor lies in one of the odd regions (FefRealmBuild.OddRegion).</summary>
        internal static bool OddAt(int slot, Realm r)
        {
            // The anchor is computed in the realm's own mode, and the odd-region test uses a
            // margin of the layout radius times 1.25 plus 300.
            Vector3 pos = FefRealmBuild.AnchorFor(slot, r.AnchorMode);
            return FefRealmBuild.OddRegion(pos.x, pos.z, (float)r.Layout.R * 1.25f + 300f);
        }

        /// <summary>The open-sea test: the centre and rings at a third, two-thirds and all of the realm's radius
        /// all lie below the sea test height.</summary>
        internal static bool OpenSea(int slot, Realm r)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null)
            {
                // Without a world generator no heights can be sampled, so every slot passes.
                return true;
            }
            Vector3 at = FefRealmBuild.AnchorFor(slot, "edge");
            // The tested radius is the layout radius times 1.25 plus 40. For R=100 that is 165,
            // giving rings at 57.75, 115.5 and 165, each sampled at 24 points 15° apart.
            float r2 = (float)r.Layout.R * 1.25f + 40f;
            // Any sample above height 27, centre or ring, counts as land.
            if (wg.GetHeight(at.x, at.z) > 27f)
            {
                return false;
            }
            foreach (float frac in new[] { r2 * 0.35f, r2 * 0.7f, r2 })
            {
                for (int i = 0; i < 24; i++)
                {
                    float ang = i * Mathf.PI * 2f / 24f;
                    if (wg.GetHeight(at.x + Mathf.Cos(ang) * frac, at.z + Mathf.Sin(ang) * frac) > 27f)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Moves records whose slot now lies on land or in an odd region to a better slot, refurnishes them,
        /// then saves and broadcasts the list.</summary>
        private static void RelocateOverLand()
        {
            bool any = false;
            // Records is iterated through a copy; each record's failure is logged and the rest
            // still run.
            foreach (RealmRecord rec in Records.ToList())
            {
                try
                {
                    Realm r = Gen(rec);
                    // Only edge realms need open sea, but any realm can be in an odd region.
                    bool land = r.AnchorMode == "edge" && !OpenSea(rec.Slot, r);
                    bool odd = OddAt(rec.Slot, r);
                    if (!land && !odd)
                    {
                        continue;
                    }
                    int slot = PickSlot(r, rec);
                    // The move is dropped if no slot is free, the pick is the same slot, or the
                    // new slot fails the same tests; the realm then stays where it is.
                    if (slot < 0 || slot == rec.Slot || (r.AnchorMode == "edge" && !OpenSea(slot, r)) || OddAt(slot, r))
                    {
                        continue;
                    }
                    Logger.LogInfo("Realm Forge: " + r.Name + (land ? " sat on land" : " sat in the Deep North / Ashlands look") + " at slot " + rec.Slot + "; moved to slot " + slot + ".");
                    // The ZDO table is reached by reflection on its private field. If that fails,
                    // no chest contents are kept.
                    System.Collections.IDictionary objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                    List<byte[]> held = objects != null && ZNetScene.instance != null ? ChestContents(objects, rec.Key) : new List<byte[]>();
                    // The old furniture is destroyed before the slot changes; it is found by key,
                    // not position, and Furnish then places new pieces at the new anchor.
                    DestroyFurniture(rec.Key);
                    rec.Slot = slot;
                    rec.Furnished = false;
                    try
                    {
                        Furnish(rec, r);
                        rec.Furnished = true; // only once it's really on the floors (persisted by ServerSave below)
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Realm Forge: furnishing " + r.Name + ": " + e.Message);
                    }
                    if (held.Count > 0)
                    {
                        // Restored after Furnish, so the new chests exist to receive the saved
                        // inventories.
                        RestoreChestContents(objects, rec.Key, held);
                    }
                    any = true;
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Realm Forge: relocate " + rec.Key + ": " + e.Message);
                }
            }
            // The list is saved and sent to clients only when at least one realm moved, so clients
            // rebuild the moved shells.
            if (any)
            {
                ServerSave();
                ServerBroadcast();
            }
        }

        /// <summary>Checks every built realm's (or one realm's) chest, signs and fires against the plan. Pieces that only
        /// moved are put back and duplicates removed; otherwise the realm is refurnished, keeping what its chests held.
        /// force refurnishes regardless. Returns the report.</summary>
        public static string CheckFurniture(RealmRecord only, bool force = false)
        {
            StringBuilder report = new StringBuilder();
            System.Collections.IDictionary objects = null;
            try
            {
                // Reflection failures are swallowed here and reported below as an unloaded world.
                objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            }
            catch
            {
            }
            if (objects == null || ZNetScene.instance == null)
            {
                return "fef: the world isn't loaded.";
            }
            bool changed = false;
            foreach (RealmRecord rec in Records.ToList())
            {
                if (only != null && rec != only)
                {
                    continue;
                }
                try
                {
                    // The instance is rebuilt from the record at its slot, so the plan matches
                    // exactly what Furnish would place now.
                    Realm realm = Gen(rec);
                    FefRealmBuild.Instance inst = FefRealmBuild.MakeInstance(rec.Key, realm, rec.Slot);
                    List<FurniturePiece> plan = FurniturePlan(inst);
                    int total = 0;
                    int wrong = 0;
                    float worst = 0f;
                    string worstAt = "";
                    List<KeyValuePair<ZDO, Vector3>> moves = new List<KeyValuePair<ZDO, Vector3>>();
                    HashSet<FurniturePiece> taken = new HashSet<FurniturePiece>();
                    bool unplaceable = false;
                    List<ZDO> misplaced = new List<ZDO>();
                    List<ZDO> extras = new List<ZDO>();
                    string noSpot = "";
                    foreach (object o in objects.Values)
                    {
                        ZDO zdo = o as ZDO;
                        if (zdo == null || zdo.GetString(ZKeyHash, "") != rec.Key)
                        {
                            continue;
                        }
                        total++;
                        Vector3 rel = zdo.GetPosition() - inst.Anchor;
                        // off is the height above the ground at the piece's spot. A piece more
                        // than 5 m above or 3 m below the ground, or beyond 1.3 times the radius,
                        // is out of place.
                        float off = rel.y - inst.Ground(rel.x, rel.z);
                        bool bad = off > 5f || off < -3f || new Vector2(rel.x, rel.z).magnitude > inst.Radius * 1.3f;
                        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                        string name = prefab != null ? prefab.name : null;
                        List<FurniturePiece> same = name == null ? null : plan.Where(f => f.Is(name)).ToList();
                        Vector3 zp = zdo.GetPosition();
                        if (same != null && same.Count > 0)
                        {
                            // For a prefab the plan knows, the ground test is replaced by this
                            // one: a plan spot not yet claimed within 0.75 m horizontally and 0.05
                            // m vertically. Each spot can be claimed once, so a second identical
                            // piece on it is out of place.
                            FurniturePiece home = same.FirstOrDefault(f => !taken.Contains(f)
                                && new Vector2(f.Pos.x - zp.x, f.Pos.z - zp.z).magnitude < 0.75f && Mathf.Abs(f.Pos.y - zp.y) < 0.05f);
                            bad = home == null;
                            if (home != null)
                            {
                                taken.Add(home);
                            }
                            if (bad)
                            {
                                // For the report, off becomes the distance to the nearest
                                // same-kind spot, keeping the sign of the ground offset.
                                off = same.Min(f => Vector3.Distance(f.Pos, zp)) * Mathf.Sign(off == 0f ? 1f : off);
                            }
                        }
                        if (bad)
                        {
                            wrong++;
                            // A tagged piece whose prefab isn't in the plan can't be moved
                            // anywhere, so the realm has to be refurnished.
                            if (name == null || !plan.Any(f => f.Is(name)))
                            {
                                unplaceable = true;
                            }
                            else
                            {
                                misplaced.Add(zdo);
                            }
                            if (Mathf.Abs(off) > Mathf.Abs(worst))
                            {
                                worst = off;
                                worstAt = (name ?? "?") + " at " + rel.ToString("F0");
                            }
                        }
                    }
                    // the nearest first, each to the closest free spot of its own kind
                    foreach (ZDO zdo in misplaced.OrderBy(z =>
                    {
                        string nm = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name;
                        return plan.Where(f => f.Is(nm)).Select(f => Vector3.Distance(f.Pos, z.GetPosition())).DefaultIfEmpty(999f).Min();
                    }))
                    {
                        string nm = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name;
                        FurniturePiece spot = plan.Where(f => f.Is(nm) && !taken.Contains(f)).OrderBy(f => Vector3.Distance(f.Pos, zdo.GetPosition())).FirstOrDefault();
                        if (spot != null)
                        {
                            taken.Add(spot);
                            moves.Add(new KeyValuePair<ZDO, Vector3>(zdo, spot.Pos));
                        }
                        else if (ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Container>() == null)
                        {
                            extras.Add(zdo);
                        }
                        else
                        {
                            // A chest with no spot left is not deleted, since that would lose its
                            // items; the realm is refurnished instead.
                            unplaceable = true;
                            Vector3 rel = zdo.GetPosition() - inst.Anchor;
                            if (noSpot.Length < 200)
                            {
                                noSpot = noSpot + (noSpot.Length > 0 ? ", " : "") + nm + " at " + rel.ToString("F1");
                            }
                        }
                    }
                    if (noSpot.Length > 0)
                    {
                        Logger.LogInfo("Realm Forge: " + realm.Name + ": no plan spot left for " + noSpot);
                    }
                    // The light repair runs only when nothing is unplaceable and every wrong piece
                    // is either moved or removed. For example, with 2 sign spots and 3 signs, 2 of
                    // them on their spots, the third becomes a duplicate and is removed.
                    if (!force && wrong > 0 && !unplaceable && moves.Count + extras.Count == wrong)
                    {
                        foreach (ZDO zdo in extras)
                        {
                            // This session takes ownership of the ZDO before destroying it, as in
                            // the other writes here.
                            if (!zdo.IsOwner())
                            {
                                zdo.SetOwner(ZDOMan.GetSessionID());
                            }
                            ZNetView view = ZNetScene.instance.FindInstance(zdo);
                            if (view != null)
                            {
                                ZNetScene.instance.Destroy(view.gameObject);
                            }
                            else
                            {
                                ZDOMan.instance.DestroyZDO(zdo);
                            }
                        }
                        foreach (KeyValuePair<ZDO, Vector3> move in moves)
                        {
                            ZDO zdo = move.Key;
                            if (!zdo.IsOwner())
                            {
                                zdo.SetOwner(ZDOMan.GetSessionID());
                            }
                            // Both the ZDO and any live object are moved, so the piece doesn't
                            // stay where it was until it reloads.
                            zdo.SetPosition(move.Value);
                            ZNetView view = ZNetScene.instance.FindInstance(zdo);
                            if (view != null)
                            {
                                view.transform.position = move.Value;
                            }
                        }
                        string line = realm.Name + ": " + moves.Count + " of " + total + " pieces moved back where they belong (worst " + worst.ToString("0.0") + " m, " + worstAt + ")"
                            + (extras.Count > 0 ? ", " + extras.Count + " duplicates removed" : "") + ".";
                        Logger.LogInfo("Realm Forge: " + line);
                        report.AppendLine(line);
                        changed = true;
                        continue;
                    }
                    // Otherwise the realm is refurnished only when forced, when pieces are wrong,
                    // or when the record says it was furnished but no tagged piece exists.
                    if (!(force || wrong > 0 || (total == 0 && rec.Furnished)))
                    {
                        continue;
                    }
                    string redo = realm.Name + ": " + (wrong > 0 ? wrong + " of " + total + " pieces out of place (worst " + worst.ToString("0.0") + " m, " + worstAt + ")"
                        : total == 0 ? "no furniture found" : "redone on request") + " - placed again." + (noSpot.Length > 0 ? " (no plan spot left for " + noSpot + ")" : "");
                    Logger.LogInfo("Realm Forge: " + redo);
                    report.AppendLine(redo);
                    // Chest inventories are saved before everything tagged is destroyed and placed
                    // again, then put back.
                    List<byte[]> held = ChestContents(objects, rec.Key);
                    DestroyFurniture(rec.Key);
                    rec.Furnished = false;
                    try
                    {
                        Furnish(rec, realm);
                        rec.Furnished = true;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Realm Forge: furnishing " + realm.Name + ": " + e.Message);
                    }
                    if (held.Count > 0)
                    {
                        RestoreChestContents(objects, rec.Key, held);
                    }
                    changed = true;
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Realm Forge: furniture check " + rec.Key + ": " + e.Message);
                }
            }
            if (changed)
            {
                // The file is written only when some realm changed, so Furnished flags set above
                // persist.
                ServerSave();
            }
            return report.Length > 0 ? report.ToString().TrimEnd() : "Every realm's furniture is on its floors.";
        }

        private static void ServerSave()
        {
            try
            {
                // One packed line per record, in list order.
                System.IO.File.WriteAllLines(ListPath, Records.Select(r => r.Pack()));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Realm Forge: list: " + e.Message);
            }
        }

        /// <summary>The list as sent to clients, with each realm's anchor.</summary>
        private static string PackList()
        {
            foreach (RealmRecord rec in Records)
            {
                try
                {
                    // Each record's anchor is recomputed in its mode. On failure HasAnchor is
                    // cleared, and clients then store no server anchor for that realm.
                    rec.Anchor = FefRealmBuild.AnchorFor(rec.Slot, ModeOf(rec));
                    rec.HasAnchor = true;
                }
                catch
                {
                    rec.HasAnchor = false;
                }
            }
            return string.Join("\n", Records.Select(r => r.Pack()));
        }

        public static string ModeOf(RealmRecord r)
        {
            // The key combines seed, level and locks, for example "wolf song|5|biome=swamp".
            // Generation runs only on the first lookup.
            string key = r.Seed + "|" + r.Level + "|" + r.Locks;
            if (!s_modes.TryGetValue(key, out string mode))
            {
                s_modes[key] = mode = Gen(r).AnchorMode;
            }
            return mode;
        }

        private static void ServerBroadcast()
        {
            string packed = PackList();
            // Without routed RPCs, as offline, the list is applied directly here.
            if (ZRoutedRpc.instance == null)
            {
                ApplyList(packed);
                return;
            }
            // Target 0 addresses every peer. The list handler then applies it on peers that accept
            // the sender as the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcList, packed);
        }

        public static string ServerBuild(string[] a, string force)
        {
            ServerLoad();
            string seed = SplitArgs(a, out Dictionary<string, string> locks, out int level, force);
            Realm realm = FefRealmGen.Generate(seed, locks, level);
            // The slot is picked before a key is chosen, so a full set of slots creates no record.
            int slot = PickSlot(realm, null);
            if (slot < 0)
            {
                return "All realm slots are in use. fef realm remove one first.";
            }
            // The key is the smallest unused positive integer; with keys 1, 2 and 4 taken, the new
            // one is 3.
            int key = 1;
            while (Records.Any(x => x.Key == key.ToString(CultureInfo.InvariantCulture)))
            {
                key++;
            }
            RealmRecord rec = new RealmRecord
            {
                Key = key.ToString(CultureInfo.InvariantCulture),
                Slot = slot,
                Level = level,
                Seed = seed,
                Locks = LockString(locks),
                Name = realm.Name
            };
            Records.Add(rec);
            FefRealmPlus.Forget(rec.Key);
            try
            {
                // A failed furnishing is logged; the record is still saved, with Furnished left
                // false.
                Furnish(rec, realm);
                rec.Furnished = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Realm Forge: furnishing " + realm.Name + ": " + e);
            }
            ServerSave();
            ServerBroadcast();
            FefCampaign.Log("DM", new[] { "A new " + (realm.Kind.Id == "tavern" ? "tavern" : "place") + " appeared: " + realm.Name + " (" + realm.Site.Name + ", " + realm.Biome.Name + ")" });
            return "Built realm " + rec.Key + ": " + realm.Summary + ".\nSend players in with fef realm open " + rec.Key + " [player|all|party].";
        }

        public static string ServerRemove(string what)
        {
            ServerLoad();
            RealmRecord rec = Resolve(what);
            if (rec == null)
            {
                return "No built realm matches \"" + what + "\".";
            }
            // The record is removed before its furniture is destroyed and the list is saved and
            // broadcast, so clients drop the shell.
            Records.Remove(rec);
            FefRealmPlus.Forget(rec.Key);
            int removed = DestroyFurniture(rec.Key);
            ServerSave();
            ServerBroadcast();
            return "Removed realm " + rec.Key + " (" + rec.Name + ")" + (removed > 0 ? " and " + removed + " objects in it" : "") + ".";
        }

        /// <summary>The saved inventories of a realm's chests.</summary>
        private static List<byte[]> ChestContents(System.Collections.IDictionary dict, string key)
        {
            // Inventory blobs from every tagged container, in the ZDO table's order; containers
            // with no saved items add nothing.
            List<byte[]> held = new List<byte[]>();
            foreach (object o in dict.Values)
            {
                ZDO zdo = o as ZDO;
                if (zdo == null || zdo.GetString(ZKeyHash, "") != key)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                byte[] items = prefab != null && prefab.GetComponent<Container>() != null ? zdo.GetByteArray(ZDOVars.s_items, null) : null;
                if (items != null)
                {
                    held.Add(items);
                }
            }
            return held;
        }

        /// <summary>Puts saved inventories back into a realm's chests, one each, in order.</summary>
        private static void RestoreChestContents(System.Collections.IDictionary dict, string key, List<byte[]> held)
        {
            // Blobs go to tagged containers one each, in table order. Extra blobs are dropped once
            // the chests run out, and extra chests stay as Furnish filled them.
            int next = 0;
            foreach (object o in dict.Values)
            {
                if (next >= held.Count)
                {
                    return;
                }
                ZDO zdo = o as ZDO;
                if (zdo == null || zdo.GetString(ZKeyHash, "") != key)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Container>() == null)
                {
                    continue;
                }
                if (!zdo.IsOwner())
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                // The blob is written to the ZDO first. A live chest then reloads it through its
                // private Load method, and reflection failures there are ignored.
                zdo.Set(ZDOVars.s_items, held[next++]);
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                Container box = view != null ? view.GetComponent<Container>() : null;
                if (box != null)
                {
                    try
                    {
                        AccessTools.Method(typeof(Container), "Load")?.Invoke(box, null);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>Destroys every object tagged with the realm's key. Returns how many.</summary>
        private static int DestroyFurniture(string key)
        {
            // Every ZDO carrying the key is destroyed, whether or not its object is loaded; the
            // count is returned.
            int count = 0;
            try
            {
                System.Collections.IDictionary objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (objects == null)
                {
                    return 0;
                }
                // The matches are collected first so the ZDO table isn't changed while it is being
                // enumerated.
                List<ZDO> found = new List<ZDO>();
                foreach (object o in objects.Values)
                {
                    ZDO zdo = o as ZDO;
                    if (zdo != null && zdo.GetString(ZKeyHash, "") == key)
                    {
                        found.Add(zdo);
                    }
                }
                foreach (ZDO zdo in found)
                {
                    if (!zdo.IsOwner())
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                    }
                    // A live object is destroyed through the scene so the object and its ZDO go
                    // together; otherwise only the ZDO is destroyed.
                    ZNetView view = ZNetScene.instance?.FindInstance(zdo);
                    if (view != null)
                    {
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                    else
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    count++;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Realm Forge: remove: " + e.Message);
            }
            return count;
        }

        /// <summary>Whether a building has a floor to stand furniture on.</summary>
        public static bool HasFloor(Realm r, RStruct s)
        {
            // Ghost and field structures never hold furniture.
            if (s.Ghost || s.Field)
            {
                return false;
            }
            switch (s.Module)
            {
                case "tower": case "tower_small": case "keep": case "dock": return true;
                case "wagon": case "wreck": case "mound": case "tent": case "well": case "cave": case "tent_large": case "market": case "stones": case "bridge": case "stable": case "monolith": case "ruin_room": case "gatehouse":
                    return false;
            }
            if (s.Round && r.Site.Layout == "tower")
            {
                return true; // the wizard tower's stone rings
            }
            // Any other module has a floor unless it is burnt.
            return !s.Burnt;
        }
        /// <summary>The height to put a furniture piece at: on the floor of a building that has one, else on the ground
        /// or the water, whichever is higher.</summary>
        public static float StandY(FefRealmBuild.Instance inst, RStruct s, float x, float z, float floorTop)
        {
            // The returned height is relative to the anchor: the floor's height plus floorTop when
            // the building has a floor, else 2 cm above the ground or the water level, whichever
            // is higher.
            return HasFloor(inst.Realm, s) ? FefRealmBuild.StructY(inst, s) + floorTop : Mathf.Max(inst.Ground(x, z), inst.WaterY) + 0.02f;
        }


        public class FurniturePiece
        {
            public string Kind;
            public string Prefab;
            public string Fallback;
            public string Label;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool Is(string name)
            {
                // A piece spawned as its fallback, such as a fire pit instead of a hearth, still
                // matches its plan entry.
                return name == Prefab || (Fallback != null && name == Fallback);
            }
        }

        /// <summary>
        /// Builds the furniture plan from the instance alone. Furnish and CheckFurniture therefore
        /// compute the same pieces and positions for the same record and slot.
        /// </summary>
        public static List<FurniturePiece> FurniturePlan(FefRealmBuild.Instance inst)
        {
            Realm r = inst.Realm;
            List<FurniturePiece> pieces = new List<FurniturePiece>();
            // a sign at every numbered structure
            foreach (RStruct s in r.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
            {
                Quaternion rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
                // A sign stands beside the structure's corner at local (W/2 + 0.2, -D/2 - 0.6);
                // for W=10 and D=6 that is (5.2, -3.6), placed 1.4 m up.
                Vector3 rel = new Vector3((float)s.W / 2f + 0.2f, 0f, -(float)s.D / 2f - 0.6f);
                Vector3 surf = new Vector3((float)s.X, 0f, (float)s.Z) + rot * rel;
                Vector3 pos = inst.World(surf.x, surf.z, 1.4f);
                // A sign that would block a doorway is skipped.
                if (FefRealmBuild.InDoorway(inst, surf.x, surf.z, 0.3f))
                {
                    continue;
                }
                if (inst.Ground(surf.x, surf.z) < inst.WaterY - 0.05f && r.Layout.IsWater(surf.x, surf.z))
                {
                    continue; // skip signs in channel water
                }
                // The sign is turned 180° so it faces away from the building.
                pieces.Add(new FurniturePiece
                {
                    Kind = "sign",
                    Prefab = "sign",
                    Label = s.Label,
                    Pos = pos,
                    Rot = rot * Quaternion.Euler(0f, 180f, 0f)
                });
            }
            // the chest: in structure 1, else the first numbered structure, where its spot is on a floor or out of the water
            bool ChestFits(RStruct q)
            {
                // The chest spot is a quarter of the way in from the centre, at local (-W/4, D/4).
                // It fits on a floor, on ground not below water level plus 5 cm, or on any tile
                // the layout doesn't mark as water.
                Quaternion qrot = Quaternion.Euler(0f, -(float)q.Rot, 0f);
                Vector3 at = new Vector3((float)q.X, 0f, (float)q.Z) + qrot * new Vector3(-(float)q.W / 4f, 0f, (float)q.D / 4f);
                return HasFloor(r, q) || !(inst.Ground(at.x, at.z) < inst.WaterY + 0.05f) || !r.Layout.IsWater(at.x, at.z);
            }
            // At most one chest: in structure 1 if it fits, else in the first numbered structure
            // that does.
            RStruct keep = r.Layout.Structs.FirstOrDefault(q => q.Key == 1 && ChestFits(q));
            if (keep == null)
            {
                keep = r.Layout.Structs.FirstOrDefault(q => q.Key > 0 && ChestFits(q));
            }
            if (keep != null)
            {
                Quaternion krot = Quaternion.Euler(0f, -(float)keep.Rot, 0f);
                Vector3 rel = new Vector3((float)keep.X, 0f, (float)keep.Z) + krot * new Vector3(-(float)keep.W / 4f, 0f, (float)keep.D / 4f);
                pieces.Add(new FurniturePiece
                {
                    Kind = "chest",
                    Prefab = "piece_chest_wood",
                    Pos = inst.Anchor + new Vector3(rel.x, StandY(inst, keep, rel.x, rel.z, 0.15f), rel.z),
                    Rot = krot
                });
            }
            // a fire at every fire decor spot
            foreach (RDecor d in r.Layout.Decor.Where(x => x.T == "fire"))
            {
                double fx, fz;
                // ClearSpot finds a usable spot near the decor position, within the 1.8 given.
                if (!FefRealmBuild.ClearSpot(inst, d.X, d.Z, 1.8f, out fx, out fz))
                {
                    continue; // no clear spot: the fire is skipped
                }
                pieces.Add(new FurniturePiece
                {
                    Kind = "fire",
                    Prefab = "fire_pit",
                    Pos = inst.World(fx, fz, 0f),
                    Rot = Quaternion.identity
                });
            }
            // a hearth in every tavern, longhouse and hall, falling back to a fire pit
            foreach (RStruct s in r.Layout.Structs.Where(x => x.Module == "tavern" || x.Module == "longhouse" || x.Module == "hall"))
            {
                Quaternion rot = Quaternion.Euler(0f, -(float)s.Rot, 0f);
                // A hearth sits on the centre line, a quarter of the depth towards +z, 13 cm above
                // the floor or ground.
                Vector3 rel = new Vector3((float)s.X, 0f, (float)s.Z) + rot * new Vector3(0f, 0f, (float)s.D * 0.25f);
                pieces.Add(new FurniturePiece
                {
                    Kind = "hearth",
                    Prefab = "hearth",
                    Fallback = "fire_pit",
                    Pos = inst.Anchor + new Vector3(rel.x, StandY(inst, s, rel.x, rel.z, 0.13f), rel.z),
                    Rot = rot
                });
            }
            return pieces;
        }

        private static void Furnish(RealmRecord rec, Realm r)
        {
            // Spawns a prefab, tags its ZDO with the realm key so later scans find it, and turns
            // off wear from missing support so the piece isn't broken for lacking what the game
            // counts as support. An unknown prefab returns null.
            GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
            {
                GameObject proto = ZNetScene.instance.GetPrefab(prefab);
                if (proto == null)
                {
                    return null;
                }
                GameObject go = UnityEngine.Object.Instantiate(proto, pos, rot);
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.GetZDO().Set(ZKey, rec.Key);
                }
                WearNTear wnt = go.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    wnt.m_noSupportWear = false;
                }
                return go;
            }
            // Without a scene no prefabs can be spawned, so nothing is placed.
            if (ZNetScene.instance == null)
            {
                return;
            }
            FefRealmBuild.Instance inst = FefRealmBuild.MakeInstance(rec.Key, r, rec.Slot);
            int signs = 0;
            foreach (FurniturePiece p in FurniturePlan(inst))
            {
                // The fallback prefab is tried only if the main one couldn't be spawned.
                GameObject go = Spawn(p.Prefab, p.Pos, p.Rot) ?? (p.Fallback != null ? Spawn(p.Fallback, p.Pos, p.Rot) : null);
                switch (p.Kind)
                {
                    case "sign":
                        if (go != null && go.GetComponent<Sign>() is Sign sign)
                        {
                            sign.SetText(p.Label);
                        }
                        // Signs are counted for the log even when the sign prefab didn't spawn.
                        signs++;

                        break;
                    case "chest":
                        Inventory box = go != null ? go.GetComponent<Container>()?.GetInventory() : null;
                        if (box == null)
                        {
                            break;
                        }

                        // Treasure entries are matched to items by their display names; entries
                        // with no match are left out.
                        foreach (string t in r.Story.Treasure)
                        {
                            GameObject td = TreasurePrefab(t);
                            if (td != null)
                            {
                                box.AddItem(td, 1);
                            }
                        }

                        GameObject coins = ZNetScene.instance.GetPrefab("Coins");
                        if (coins != null)
                        {
                            // Coins scale with level: 10 plus 15 per level, so level 5 gets 85.
                            box.AddItem(coins, 10 + r.Level * 15);
                        }

                        break;
                    case "fire":
                    case "hearth":
                        MakeFire(go);
                        break;
                }
            }
            Logger.LogInfo("Realm Forge: furnished " + r.Name + " (" + signs + " signs)");
        }

        private static void MakeFire(GameObject go)
        {
            Fireplace fire = go != null ? go.GetComponent<Fireplace>() : null;
            if (fire == null)
            {
                return;
            }
            // Infinite fuel is set on the component and the ZDO starts at full fuel, so the fire
            // burns without tending.
            fire.m_infiniteFuel = true;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }
        }


        private static GameObject TreasurePrefab(string name)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            // Returns the first item whose localised name, normalised, equals the normalised
            // input.
            string n = Norm(name);
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                string item = Norm(Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name);
                if (item == n)
                {
                    return go;
                }
            }
            return null;
        }

        // ---- RPCs ----
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // Registering a name twice throws ArgumentException, which is swallowed, so
                // calling this again is harmless.
                ZRoutedRpc.instance.Register<string>(RpcList, (sender, packed) =>
                {
                    // Lists are applied only from the server, so another peer can't replace a
                    // client's list.
                    if (FromServer(sender))
                    {
                        ApplyList(packed);
                    }
                });
            }
            catch (ArgumentException)
            {
            }
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcReq, (sender, _) =>
                {
                    // Only the server answers requests. It loads its list, runs the one-time
                    // relocation, then replies to the sender alone.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        return;
                    }
                    ServerLoad();
                    RelocateOnce();
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, PackList());
                });
            }
            catch (ArgumentException)
            {
            }
        }

        private static bool FromServer(long sender)
        {
            // a host has no server peer: its own calls count as the server's
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return true;
            }
            if (net.IsServer())
            {
                // On a host only its own UID counts, because its own broadcasts come back to it.
                return sender == ZNet.GetUID();
            }
            ZNetPeer peer = net.GetServerPeer();
            return peer != null && peer.m_uid == sender;
        }

        public static void RequestList()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            // A host or server skips the round trip and applies its own packed list directly.
            if (ZNet.instance.IsServer())
            {
                ServerLoad();
                RelocateOnce();
                ApplyList(PackList());
            }
            else
            {
                // The payload is a placeholder; the handler ignores it.
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcReq, "x");
            }
        }

        public static void ApplyList(string packed)
        {
            ListsReceived++;
            // Lines that don't unpack are skipped, so an empty or null text gives an empty list.
            List<RealmRecord> recs = (packed ?? "").Split('\n').Select(RealmRecord.Unpack).Where(x => x != null).ToList();
            if (!IsServer)
            {
                // Only clients replace Records and the server anchors; the server keeps its own
                // list as it is.
                Records.Clear();
                Records.AddRange(recs);
                // the anchors ride the list
                FefRealmBuild.ServerAnchors.Clear();
                foreach (RealmRecord r in recs)
                {
                    if (r.HasAnchor)
                    {
                        FefRealmBuild.ServerAnchors[r.Key] = r.Anchor;
                    }
                }
                // an anchor may have moved: cached anchors are out of date
                FefRealmBuild.AnchorVersion++;
            }
            // A dedicated server builds no shells or water.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            // drop any instance that is gone from the list, changed seed, or whose anchor moved; it is rebuilt below
            foreach (string key in Instances.Keys.ToList())
            {
                RealmRecord r = recs.FirstOrDefault(x => x.Key == key);
                // An instance is dropped when its record is gone, its seed differs, or its anchor
                // is more than 1 m from where the record's slot now puts it.
                if (r == null || Instances[key].Realm.Seed != r.Seed || Vector3.Distance(Instances[key].Anchor, FefRealmBuild.AnchorOf(key, r.Slot, Instances[key].Realm.AnchorMode)) > 1f)
                {
                    if (Instances[key].Root != null)
                    {
                        UnityEngine.Object.Destroy(Instances[key].Root);
                    }
                    Instances.Remove(key);
                }
            }
            foreach (RealmRecord r in recs)
            {
                if (Instances.ContainsKey(r.Key))
                {
                    continue;
                }
                try
                {
                    Realm realm = Gen(r);
                    FefRealmBuild.Instance inst = FefRealmBuild.BuildShell(r.Key, realm, r.Slot);
                    // Failed builds are logged and left out, so the next list tries them again.
                    Instances[r.Key] = inst;
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Realm Forge: could not build realm " + r.Key + " (" + r.Seed + "): " + e);
                }
            }
            FefRealmRunner.Ensure();
            // Water is invalidated and refreshed after the shells change; a refresh error is
            // logged and doesn't undo the shells.
            FefRealmWater.Invalidate();
            try
            {
                FefRealmWater.RefreshAll();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Realm Forge: calm water: " + e.Message);
            }
        }

        /// <summary>The instance the point is in.</summary>
        public static FefRealmBuild.Instance InstanceAt(Vector3 p)
        {
            if (Instances.Count == 0)
            {
                return null;
            }
            foreach (FefRealmBuild.Instance inst in Instances.Values)
            {
                // The first instance containing the point, with the 1.15 factor Contains is given,
                // wins.
                if (inst.Contains(p, 1.15f))
                {
                    return inst;
                }
            }
            return null;
        }

        // ---- send / return ----
        private static void Open(string[] a)
        {
            // "realm open [realm] [player|all|party]", default to yourself
            string party;
            string who = "me";
            List<string> rest = a.ToList();
            // A trailing "me", "all", "party" or player name is taken as the target, unless the
            // full words name a realm. For example, "2 all" sends everyone to realm 2, but a realm
            // named "Tavern Party" still resolves from "tavern party".
            if (rest.Count > 1)
            {
                string last = rest[rest.Count - 1];
                if (last.Equals("me", StringComparison.OrdinalIgnoreCase)
                    || last.Equals("all", StringComparison.OrdinalIgnoreCase)
                    || last.Equals("party", StringComparison.OrdinalIgnoreCase)
                    || FefAdmin.PlayerNames(false).Any(n => n.Equals(last, StringComparison.OrdinalIgnoreCase)))
                {
                    // only if the rest isn't itself a realm name
                    if (Resolve(string.Join(" ", rest)) == null)
                    {
                        who = last;
                        rest.RemoveAt(rest.Count - 1);
                    }
                }
            }
            string what = string.Join(" ", rest);
            RealmRecord rec = Resolve(what);
            if (rec == null)
            {
                Say("No built realm matches \"" + what + "\". fef realm list shows them.");
                return;
            }
            Player me = Player.m_localPlayer;
            if (who.Equals("party", StringComparison.OrdinalIgnoreCase))
            {
                if (me == null)
                {
                    Say("fef: no character loaded.");
                    return;
                }
                party = FefParty.PartyOf(me);
                // The party is the local player plus every loaded player in the same party, or
                // just the local player without a party.
                List<string> members = Player.GetAllPlayers().Where(p => p != null && (p == me || (party != null && FefParty.PartyOf(p) == party))).Select(p => p.GetPlayerName()).Distinct().ToList();
                if (party == null)
                {
                    Say("You're not in a party; sending only you.");
                }
                foreach (string m in members)
                {
                    // Each member gets its own goto, with the local player passed as "me".
                    FefAdmin.Run(new[] { "realm", "goto", m == me.GetPlayerName() ? "me" : m, rec.Key });
                }
                return;
            }
            FefAdmin.Run(new[] { "realm", "goto", who, rec.Key });
        }


        public static string GoTo(Player p, string what)
        {
            RealmRecord rec = Resolve(what);
            if (rec == null)
            {
                // An unknown realm triggers a list request, so a retry can succeed once the list
                // arrives.
                RequestList();
                return "doesn't know realm \"" + what + "\" yet (list requested; try again).";
            }
            FefRealmBuild.Instance inst = Find(rec.Key);
            if (inst == null)
            {
                return "has no ground for realm " + rec.Key + " yet; try again in a moment.";
            }
            // The return point is saved only when the player starts outside every realm, so
            // hopping between realms keeps the original outside position.
            if (InstanceAt(p.transform.position) == null)
            {
                Vector3 a = p.transform.position;
                CD.Set(p, ReturnKey, a.x.ToString("0.0", CultureInfo.InvariantCulture) + ","
                    + a.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + a.z.ToString("0.0", CultureInfo.InvariantCulture));
            }
            FefRealmBuild.BuildDetails(inst);
            if (p == Player.m_localPlayer)
            {
                // Companions are queued to travel only for the local player.
                FefCompanionTravel.Queue(p);
            }
            // The player lands half a metre above the realm's entry, facing a yaw of zero.
            Teleport(p, inst.Entry + Vector3.up * 0.5f, Quaternion.Euler(0f, 0f, 0f), true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(inst.Realm.Name));
            return "sent to " + inst.Realm.Name + ".";
        }

        public static string ReturnHome(Player p)
        {
            if (InstanceAt(p.transform.position) == null)
            {
                return "you're not in a realm.";
            }
            Vector3 home;
            string[] parts = (CD.Get(p, ReturnKey, null) ?? "").Split(',');
            // The saved point is read with the invariant culture, as GoTo wrote it. Without a
            // valid one, the player goes to the custom spawn, then the home point, then the world
            // origin.
            if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                home = new Vector3(x, y, z);
            }
            else
            {
                PlayerProfile profile = Game.instance?.GetPlayerProfile();
                home = profile != null && profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : (profile != null ? profile.GetHomePoint() : Vector3.zero);
            }
            // The saved point is cleared before the trip, so the next GoTo from outside records a
            // new one.
            CD.Set(p, ReturnKey, null);
            if (p == Player.m_localPlayer)
            {
                FefCompanionTravel.Queue(p);
            }
            Teleport(p, home + Vector3.up * 0.5f, p.transform.rotation, true);
            return "going back.";
        }
        /// <summary>Try to go now; if the game refuses, RetryTeleport tries again. PendingTo holds a destination until it
        /// lands, a fresh teleport, or 15 s.</summary>
        public static Vector3? PendingTo;
        public static Quaternion PendingRot;
        public static bool PendingDistant;
        public static float PendingUntil;
        public static int TeleportRetries;

        /// <summary>
        /// A refused teleport is kept for RetryTeleport only when the player is the local one and
        /// owns its network view; a successful one clears anything pending.
        /// </summary>
        public static void Teleport(Player p, Vector3 to, Quaternion rot, bool distant)
        {
            if (p == null)
            {
                return;
            }
            if (p.TeleportTo(to, rot, distant))
            {
                if (p == Player.m_localPlayer)
                {
                    PendingTo = null;
                }
                return;
            }
            if (p != Player.m_localPlayer || p.m_nview == null || !p.m_nview.IsOwner())
            {
                return;
            }
            PendingTo = to;
            PendingRot = rot;
            PendingDistant = distant;
            // A pending trip is given 15 seconds.
            PendingUntil = Time.time + 15f;
        }

        internal static void RetryTeleport(Player p)
        {
            if (PendingTo == null || p == null)
            {
                return;
            }
            // Once the window has passed, the trip is logged and dropped.
            if (Time.time > PendingUntil)
            {
                Logger.LogWarning("Realm Forge: a trip to " + PendingTo.Value.ToString("F0") + " never got going");
                PendingTo = null;
                return;
            }
            if (p.TeleportTo(PendingTo.Value, PendingRot, PendingDistant))
            {
                PendingTo = null;
                // TeleportRetries counts trips that succeeded on a retry.
                TeleportRetries++;
            }
        }

        // ---- encounters ----
        private static string Encounter(int row, string what)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return "fef: no character loaded.";
            }
            Realm r;
            FefRealmBuild.Instance inst = null;
            if (what != null)
            {
                RealmRecord rec = Resolve(what);
                if (rec == null)
                {
                    return "No built realm matches \"" + what + "\".";
                }
                inst = Find(rec.Key);
                // A named realm uses its live instance if there is one, else a regenerated copy;
                // with no instance there's no ground to snap spawns to.
                r = inst?.Realm ?? Gen(rec);
            }
            else
            {
                inst = InstanceAt(me.transform.position);
                r = inst?.Realm;
            }
            if (r == null)
            {
                return "Stand in a realm or name one.";
            }
            // The row is clamped to the table; with 5 rows, row 7 gives row 5 and row 0 gives row
            // 1.
            REnc e = r.Encounters[Mathf.Clamp(row, 1, r.Encounters.Count) - 1];
            if (e.Social)
            {
                return "Row " + row + " is a social encounter: " + r.Amb.Npc;
            }
            // The creature is looked up by id first, then by name.
            GameObject creature = FefDm.CreaturePrefab(e.Id) ?? FefDm.CreaturePrefab(e.Creature);
            if (creature == null)
            {
                return "can't spawn " + e.Creature + " (not registered).";
            }
            // place near, in a short arc, around the player
            for (int i = 0; i < e.Count; i++)
            {
                // The creatures spread over a half circle starting 90° to the player's left. For 3
                // creatures the angles are -90°, -30° and 30°; each stands 10 to 14 m away.
                float ang = i / (float)Mathf.Max(1, e.Count) * Mathf.PI - Mathf.PI / 2f;
                Vector3 dir = Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f) * me.transform.forward;
                Vector3 pos = me.transform.position + dir * UnityEngine.Random.Range(10f, 14f);
                if (FefRealmGen.SeaCreature(e.Id))
                {
                    // A sea creature needs a water spot between 20 and 45 m away. If none is
                    // found, spawning stops there and earlier creatures stay.
                    if (!FefRealmWander.WaterSpot(inst, me.transform.position, 20f, 45f, out pos))
                    {
                        return "can't spawn " + e.Creature + ": it needs deep water nearby.";
                    }
                }
                else if (inst != null)
                {
                    Vector3 rel = pos - inst.Anchor;
                    // Inside an instance each creature is snapped to 0.5 m above the realm's
                    // ground; elsewhere it keeps the player's height.
                    pos.y = inst.Anchor.y + inst.Ground(rel.x, rel.z) + 0.5f;
                }
                // LookRotation(-dir) turns each creature to face the player.
                FefDm.SpawnOne(creature, pos, Quaternion.LookRotation(-dir), 1);
            }
            return "Spawned " + e.Count + " x " + e.Creature + " (CR " + Cr(e.Cr) + ") from " + r.Name + "'s table.";
        }

        public static Realm CurrentRealm()
        {
            // Null when no character is loaded or the player stands outside every realm.
            return Player.m_localPlayer == null ? null : InstanceAt(Player.m_localPlayer.transform.position)?.Realm;
        }
    }
}
