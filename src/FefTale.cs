/*
 * Keeps a campaign's story as string flags in per-place memory maps held by FefRealmPlus, with
 * campaign-wide bookkeeping in the "_tale" map, and builds each chapter's plan (a Spine) from the
 * campaign seed so that every machine gets the same one. Callers write through Set, Advance, Do,
 * SetItem, Resolve, Return and Thread, which build pipe-separated lines and hand them to Send.
 * OnRpc routes each line by its first field: display kinds go to OnClient on every machine, and
 * all other kinds are applied only where IsServer holds. The server handlers update memory, write
 * journal lines, add campaign quests and mark FefRealmPlus dirty, while ToAll pushes alignment
 * drifts, chat, scene cards and rewards back out to clients. ServerTick runs at most every two
 * seconds; it holds a chapter's threat until the trail is found or the patience runs out, and
 * greets returners and personal threads when the party first arrives in the current chapter's
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace
{
    /// <summary>
    /// The Tale: the story of a campaign. Every chapter has a SPINE seeded from the campaign
    /// seed - a lead (the quest giver), a witness and a holdout among that place's townsfolk, a
    /// building, a hook, a clue, and a PIECE of the campaign's relic. Advancing: stage 1 when a
    /// lead has told the party something, stage 2 when the clue turns up, stage 3 when the
    /// threat shows itself, stage 4 when the chapter is done. A relic piece destroyed weakens the
    /// final threat; one sold to the enemy strengthens it.
    ///
    /// The campaign also has a MEMORY: deeds with tags go into it, allies and grudges come back,
    /// named allies take up personal threads, and the ending follows the party's heart and name.
    /// The parts can be switched off in the config.
    /// </summary>
    public static class FefTale
    {
        /// <summary>
        /// Name of the memory map that holds campaign-wide state rather than a place's state:
        /// deeds, "m_" tallies, "item:" relic states, returners, threads, theme, seed, lore and the
        /// twist flag.
        /// </summary>
        public const string Mem = "_tale";                // campaign memory key
        /// <summary>
        /// Used both as the routed RPC name and as the name of the persistent GameObject created in
        /// Init.
        /// </summary>
        public const string Rpc = "FEF_Tale";
        /// <summary>A place's memory of a raid on it: the raid's kind, then "helped" or "lost".</summary>
        public const string Lost = "tl_vm";

        /// <summary>
        /// These may be null before Init runs. Dialogue, Consequences and Revisits count as on
        /// while null, but Gating treats a null Leads as off.
        /// </summary>
        public static ConfigEntry<bool> Dialogue, Leads, Consequences, Revisits;
        /// <summary>
        /// A null entry reads as 12 minutes in Patience.
        /// </summary>
        public static ConfigEntry<int> LeadPatience;

        /// <summary>
        /// TestGate lets the arrival gate run during a self-test. Without it, Gating is off while
        /// FairySelfTest is running.
        /// </summary>
        public static bool TestGate;
        /// <summary>
        /// Makes IsServer true, makes Send loop back locally, and silences Journal, ToAll and
        /// OnClient, so a test can run the server logic without a network.
        /// </summary>
        public static bool TestServer;
        /// <summary>
        /// The Time.time at which ServerTick may next run. Its starting value of 0 makes the first
        /// tick count a two-second step.
        /// </summary>
        private static float s_nextTick;
        /// <summary>
        /// The campaign seed that ServerTick last saw. A different seed means a new campaign, so
        /// the holds, arrivals and cached spines are dropped.
        /// </summary>
        private static string s_seed;

        /// <summary>Whether townsfolk use the branching dialogue (on unless configured off).</summary>
        public static bool On { get { return Dialogue == null || Dialogue.Value; } }

        /// <summary>
        /// Binds every config entry first, then creates the runner object. Call it once, because
        /// each call adds another runner GameObject.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Dialogue = cfg.Bind("3 Campaign and DM", "Dialogue", true,
                "Townsfolk in Realm Forge places talk in branching conversations: choices, skill checks, alignment, attitudes that remember you, favours and the campaign's leads (off: the old three-button talk window).");
            Leads = cfg.Bind("3 Campaign and DM", "DialogueLeads", true,
                FairyRacePlugin.AdminOnly("A campaign chapter's threat waits until the party has learned where it is from the townsfolk (or until LeadPatienceMinutes have passed in the place). Off: it shows itself as soon as you arrive, as before."));
            LeadPatience = cfg.Bind("3 Campaign and DM", "LeadPatienceMinutes", 12,
                FairyRacePlugin.AdminOnly("How long the party can spend in a chapter's place without finding the lead before the threat finds them.", new AcceptableValueRange<int>(1, 120)));
            Consequences = cfg.Bind("3 Campaign and DM", "Consequences", true,
                FairyRacePlugin.AdminOnly("Deeds have consequences: spared and freed people come back as allies or with a grudge, the villain answers the party's reputation after each chapter, the epilogue follows what you did."));
            Revisits = cfg.Bind("3 Campaign and DM", "Revisits", true,
                FairyRacePlugin.AdminOnly("Some chapters send the party back to places it has already been (the one who knows the way, a relic left behind, the hub's keeper wanting a report)."));

            // DontDestroyOnLoad keeps the FefTaleRunner alive across scene loads.
            var go = new GameObject(Rpc); UnityEngine.Object.DontDestroyOnLoad(go); go.AddComponent<FefTaleRunner>();
        }

        // ----- memory (on the campaign) -----

        public static string G(string realm, string key) { return FefRealmPlus.Get(realm, key); }
        /// <summary>
        /// The same lookup as G, read as a number through FefRep.I.
        /// </summary>
        public static int GI(string realm, string key) { return FefRep.I(G(realm, key)); }
        // campaign memory (on the hub) is where the tale's long-lived bookkeeping lives
        public static string T(string key) { return G(Mem, key); }
        /// <summary>
        /// A campaign-wide counter such as a tag tally, read from the "_tale" map.
        /// </summary>
        public static int TI(string key) { return FefRep.I(T(key)); }
        /// <summary>
        /// Replaces the separator characters '|', ';' and '=' and flattens line breaks, so a value
        /// cannot add fields to an RPC line. For example, "a|b=c\n" becomes "a/b:c". A null input
        /// gives "".
        /// </summary>
        public static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace(";", ",").Replace("=", ":").Replace("\n", " ").Replace("\r", " ").Trim(); }

        /// <summary>Set a memory flag. Server: applied unless identical, pushed to everyone. Client: applied at once and asked of the server.</summary>
        public static void Set(string realm, string key, string value)
        {
            // Writes with an empty realm or key are dropped without notice.
            if (string.IsNullOrEmpty(realm) || string.IsNullOrEmpty(key)) return;
            // Cleaning happens before either path, so the client's local copy and the server's
            // copy hold the same string.
            value = Clean(value);
            // The server writes straight into memory, with no RPC round trip.
            if (IsServer) { ServerSet(realm, key, value); return; }
            // The client applies its own copy at once, so its next G call already sees the value,
            // and then sends "flag|realm|key|value" for ServerSet to apply.
            FefRealmPlus.Mem(realm)[key] = value; Send("flag|" + realm + "|" + key + "|" + value);
        }
        /// <summary>
        /// Applies a flag on the server. An identical value returns before Dirty, so repeated sets
        /// do not trigger a save.
        /// </summary>
        private static void ServerSet(string realm, string key, string value)
        {
            var m = FefRealmPlus.Mem(realm); string cur;
            if (m.TryGetValue(key, out cur) && cur == value) return;
            m[key] = value; FefRealmPlus.Dirty();
        }
        /// <summary>
        /// Reads the current number, adds delta, clamps it, and writes it back through Set, so the
        /// client and server paths are the same as for Set. For example, stored 2, delta -5, min 0
        /// gives Clamp(-3, 0, max) = 0.
        /// </summary>
        public static void Add(string realm, string key, int delta, int min = int.MinValue, int max = int.MaxValue)
        {
            Set(realm, key, Mathf.Clamp(GI(realm, key) + delta, min, max).ToString(CultureInfo.InvariantCulture));
        }

        // ----- net -----

        public static bool IsServer { get { return TestServer || FefRealmPlus.IsServer; } }

        // A campaign journal line; silent under the self-test server.
        public static void Journal(string type, string text) { if (TestServer) return; FefCampaign.Log(type, text); }

        /// <summary>
        /// Registers the tale handler on ZRoutedRpc. Nothing happens if routed RPC does not exist
        /// yet.
        /// </summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // A bad line only logs a warning instead of breaking the RPC loop. An
            // ArgumentException from Register is swallowed, so a repeat registration ends quietly.
            try { ZRoutedRpc.instance.Register<string>(Rpc, (s, line) => { try { OnRpc(s, line); } catch (Exception e) { Jotunn.Logger.LogWarning("fef tale: " + e); } }); } catch (ArgumentException) { }
        }
        public static void Send(string line)
        {
            // On the server, under the self-test, or with no routed RPC, the line is handled right
            // here as if it came from this peer (sender 0 under the test).
            if (TestServer || ZRoutedRpc.instance == null || IsServer) { OnRpc(TestServer ? 0 : (ZNet.instance != null ? ZNet.GetUID() : 0), line); return; }
            // Otherwise the line is addressed to the server peer, where OnRpc applies it.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, line);
        }
        /// <summary>Server: tell everyone to run something (their own talk answers).</summary>
        public static void ToAll(string line)
        {
            // Under the self-test nothing goes out, because clients are not simulated.
            if (TestServer) return;
            // Without routed RPC, as when playing offline, the line goes straight to this
            // machine's OnClient.
            if (ZRoutedRpc.instance == null) { OnClient(line); return; }
            // Everybody includes the server itself, and OnRpc hands these display kinds on to
            // OnClient on each receiver.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, line);
        }
        /// <summary>
        /// The single entry point for every tale line, whether local or remote. The sender is not
        /// checked by any branch.
        /// </summary>
        private static void OnRpc(long sender, string line)
        {
            // A null line becomes "", so f[0] always exists.
            var f = (line ?? "").Split('|');
            // Returns "" for a field past the end, so short lines give empty arguments rather than
            // index errors.
            string A(int i) { return f.Length > i ? f[i] : ""; }
            // Display kinds run on every machine before the server check. All other kinds only
            // mean something on the server.
            if (f[0] == "align" || f[0] == "offer" || f[0] == "chat" || f[0] == "beat" || f[0] == "give" || f[0] == "card" || f[0] == "wait") { OnClient(line); return; }
            if (!IsServer) return;
            // The server memory is loaded before each change, so a write lands on top of the
            // stored state.
            if (!TestServer) FefRealmPlus.ServerLoad();
            // A new seed wipes the old campaign's memory before this line is applied.
            EnsureMemory();
            switch (f[0])
            {
                case "flag": ServerSet(A(1), A(2), A(3)); break;
                case "stage": ServerStage(A(1), FefRep.I(A(2)), A(3), A(4)); break;
                case "deed": ServerDeed(A(1), A(2), A(3), A(4)); break;
                // Disposition toward a person, kept under "tl_d:<name>" and clamped to -3..3. For
                // example, stored 2 plus 3 gives 3.
                case "disp": ServerSet(A(1), "tl_d:" + A(2), Mathf.Clamp(GI(A(1), "tl_d:" + A(2)) + FefRep.I(A(3)), -3, 3).ToString(CultureInfo.InvariantCulture)); break;
                case "item": ServerItem(A(1), FefRep.I(A(2)), A(3)); break;
                case "resolve": ServerResolve(A(1), A(2), A(3)); break;
                case "thread": ServerThread(A(1), A(2)); break;
                case "return": ServerReturn(A(1), A(2), FefRep.I(A(3))); break;
                case "threat": ServerThreat(A(1), FefRep.I(A(2))); break;
                // Lore can only rise. For example, a stored 2 stays 2 when 1 arrives.
                case "lore": ServerSet(Mem, "lore", Mathf.Max(TI("lore"), FefRep.I(A(1))).ToString(CultureInfo.InvariantCulture)); break;
                // The spoken text is everything after the second field, joined back with '|', so a
                // text that contains pipes arrives whole.
                case "said": FefDmTalk.ServerSaid(A(1), string.Join("|", f.Skip(2).ToArray())); break;
                // Everything after the kind is passed on as fields to FefDmWorld.
                case "w2": FefDmWorld.ServerLine(f.Skip(1).ToArray()); break;
            }
        }
        /// <summary>
        /// Runs the display side of tale lines on a client. Under the self-test there is nothing to
        /// show.
        /// </summary>
        private static void OnClient(string line)
        {
            if (TestServer) return;
            var f = (line ?? "").Split('|');
            var p = Player.m_localPlayer;
            switch (f[0])
            {
                case "align":
                    // Drifts alignment only on the named player, compared without case, or on
                    // everyone when the name is "*".
                    if (p != null && f.Length > 2 && (f[2] == "*" || p.GetPlayerName().Equals(f[2], StringComparison.OrdinalIgnoreCase))) FefRep.Drift(f[1]);
                    break;
                case "offer":
                    // Passes the rest of the line, pipes included, to the dialogue offer.
                    FefDmTalk.OnOffer(f.Length > 1 ? string.Join("|", f.Skip(1).ToArray()) : "");
                    break;
                case "wait":
                    FefDmTalk.OnWait(f.Length > 1 ? f[1] : "");
                    break;
                case "chat":
                    // Needs speaker, a second field and text. The text keeps any pipes it carries.
                    if (f.Length > 3) FefDmTalk.AddLine(f[1], f[2], string.Join("|", f.Skip(3).ToArray())); break;
                case "beat":
                    if (f.Length > 1) FefDmTalk.AddLine("beat", "", string.Join("|", f.Skip(1).ToArray())); break;
                // A scene card: target "" = everyone, else one name.
                case "card":
                    // Needs a title and a body. With no fourth field, or an empty one, every
                    // player sees the card. Otherwise only the player with that name sees it.
                    if (f.Length > 2 && (f.Length < 4 || f[3].Length == 0 || (p != null && p.GetPlayerName().Equals(f[3], StringComparison.OrdinalIgnoreCase)))) FefSceneCard.Show(f[1], f[2]);
                    break;
                case "give":
                    // a reward for one named character, or for everyone (who "*")
                    if (p == null || f.Length < 4) break;
                    // Stops unless the reward names this player or "*".
                    if (!p.GetPlayerName().Equals(f[1], StringComparison.OrdinalIgnoreCase) && f[1] != "*") break;
                    // Coins are given only for a positive amount, so BroadcastMsg's "0" gives
                    // nothing.
                    if (FefRep.I(f[2]) > 0) FefGames.GiveCoins(p, FefRep.I(f[2]));
                    // Only a third field of exactly "1" grants Inspiration.
                    if (f[3] == "1") FefDm.SetInspiration(p, true);
                    // The optional fifth field is passed through FefLoc.L and shown centre-screen.
                    if (f.Length > 4 && f[4].Length > 0) p.Message(MessageHud.MessageType.Center, FefLoc.L(f[4]), 0, null);
                    break;
            }
        }

        // ===== themes and spines =====

        public static TaleTheme ThemeOf(RCampaign c)
        {
            // A null campaign falls back to the first theme.
            if (c == null) return FefTaleThemes.All[0];
            var id = T("theme");
            // A stored theme is used only when the stored seed matches this campaign. The "tale
            // theme" command writes both, so the DM's choice holds until the seed changes.
            if (!string.IsNullOrEmpty(id) && T("seed") == Clean(c.Seed)) { var th = FefTaleThemes.Get(id); if (th != null) return th; }
            // Otherwise the seed's stable hash picks the theme, so every machine derives the same
            // one.
            return FefTaleThemes.All[Mathf.Abs(("tale|" + c.Seed).GetStableHashCode()) % FefTaleThemes.All.Count];
        }
        /// <summary>
        /// The running campaign's theme.
        /// </summary>
        public static TaleTheme Theme { get { return ThemeOf(FefRealmPlus.Campaign); } }

        /// <summary>The villain's first name - any unnamed villain is "the enemy".</summary>
        public static string VFirst(RCampaign c)
        {
            // Uses the first space-separated word, so "Morgra the Grey" becomes "Morgra". Null or
            // empty gives "the enemy".
            return !string.IsNullOrEmpty(c?.Villain) ? c.Villain.Split(' ')[0] : "the enemy";
        }

        /// <summary>The campaign's own place-writing: {villain} {vfirst} {place} {hub} {agents} {mac} {piece} {lead} {landmark} {faction} {building} {next} {epithet}. extraKey/extraVal carry one more per-use placeholder.</summary>
        public static string Fill(string text, RCampaign c = null, string realm = null, string extraKey = null, string extraVal = null)
        {
            // A null text comes back as "", and an empty one unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            c = c ?? FefRealmPlus.Campaign;
            var th = ThemeOf(c);
            // An explicit realm names itself. Without one, {place} is the current chapter's place,
            // or "this place" once the campaign is past its last chapter.
            var place = realm != null ? FefRealmPlus.RealmName(realm) : (c != null && c.Current < c.Chapters.Count ? FefRealmPlus.RealmName(c.Chapters[c.Current].Realm) : "this place");
            // Spine-based placeholders ({lead}, {building}, {piece}) come from the realm's
            // chapter, and only when a realm is given. Otherwise they use the fallbacks below.
            var sp = realm != null && c != null ? SpineOf(c, ChapterOf(c, realm)) : null;
            var rd = realm != null ? FefRep.RealmOfCached(realm) : null;
            // Clamped so a campaign past its last chapter still indexes a real chapter. For 4
            // chapters with Current 4, ci is 3 and {next} becomes "the lair".
            var ci = c != null ? Mathf.Clamp(c.Current, 0, Math.Max(0, c.Chapters.Count - 1)) : 0;
            var next = c != null && ci + 1 < c.Chapters.Count ? FefRealmPlus.RealmName(c.Chapters[ci + 1].Realm) : "the lair";
            // Each placeholder is a plain text replace, done in this order. {epithet} reads the
            // tallies on every call.
            var s = text.Replace("{villain}", string.IsNullOrEmpty(c?.Villain) ? "the enemy" : c.Villain)
                .Replace("{vfirst}", VFirst(c))
                .Replace("{place}", place)
                .Replace("{hub}", c != null ? FefRealmPlus.RealmName(c.Hub) : "the tavern")
                .Replace("{agents}", th.Agents).Replace("{mac}", th.Mac)
                .Replace("{piece}", sp?.Piece ?? th.Pieces[0])
                .Replace("{lead}", sp?.LeadName ?? "the elder")
                .Replace("{landmark}", rd != null ? rd.Landmark : "old stones")
                .Replace("{faction}", rd?.Story?.Factions != null && rd.Story.Factions.Count > 0 ? rd.Story.Factions[0].N : "the watch")
                .Replace("{building}", sp?.Building ?? "old hall")
                .Replace("{next}", next)
                .Replace("{epithet}", Epithet());
            // The extra key is replaced last, exactly as the caller spells it, braces included.
            if (extraKey != null) s = s.Replace(extraKey, extraVal ?? "");
            return s;
        }

        /// <summary>A pool line, seeded per place.</summary>
        public static string Pick(string[] arr, string salt)
        {
            if (arr == null || arr.Length == 0) return "";
            // The same salt always gives the same line. For example, with 3 lines, the absolute
            // value of the salt's stable hash modulo 3 picks the index.
            return arr[Mathf.Abs((salt ?? "").GetStableHashCode()) % arr.Length];
        }

        /// <summary>
        /// Returns -1 for a null campaign or realm, or a realm not in the campaign. It returns the
        /// first chapter that uses the realm.
        /// </summary>
        public static int ChapterOf(RCampaign c, string realm) { return c == null || realm == null ? -1 : c.Chapters.FindIndex(x => x.Realm == realm); }

        /// <summary>Roles that make a townsperson a fitting lead.</summary>
        private static readonly Regex Authority = new Regex("reeve|mayor|elder|captain|keeper|innkeep|priest|jarl|thane|chief|abbot|steward|warden|bailiff|boss|foreman|marshal|lord|lady|abbess|matron|head", RegexOptions.IgnoreCase);
        /// <summary>
        /// Key labels that name a person rather than a building. PlaceWord turns them into that
        /// person's house.
        /// </summary>
        private static readonly HashSet<string> PersonLabels = new HashSet<string> { "archdruid", "chief", "elder", "leader", "priest", "fortune teller", "trader", "armourer" };

        /// <summary>A place-key as a building name - person-keys get the building they keep.</summary>
        public static string PlaceWord(string label)
        {
            // Null becomes "old hall". Labels are lowercased, so "Elder" becomes "elder's house",
            // while "Smithy" becomes "smithy".
            var l = (label ?? "old hall").ToLowerInvariant();
            return PersonLabels.Contains(l) ? l + "'s house" : l;
        }

        /// <summary>Spines, cached per campaign seed, chapter, place and that place's world seed.</summary>
        private static readonly Dictionary<string, Spine> s_spines = new Dictionary<string, Spine>();

        /// <summary>
        /// Builds a chapter's story plan, or returns it from the cache. Returns null for a null
        /// campaign or an index out of range.
        /// </summary>
        public static Spine SpineOf(RCampaign c, int i)
        {
            if (c == null || i < 0 || i >= c.Chapters.Count) return null;
            var ch = c.Chapters[i];
            // The place's own world SEED keys it too: a new generation at the same position is a new story.
            var rec = FefRealm.Records.FirstOrDefault(x => x.Key == ch.Realm);
            // The key holds campaign seed, chapter, realm and world seed, so regenerating a place
            // at the same position gives a new spine. A theme change needs ForgetSpines, because
            // the theme is not in the key.
            var key = c.Seed + "/" + i + "/" + ch.Realm + "/" + rec?.Seed;
            if (s_spines.TryGetValue(key, out var cached)) return cached;
            // The last chapter is the lair, and it has no relic piece.
            var sp = new Spine { Chapter = i, Realm = ch.Realm, Lair = i == c.Chapters.Count - 1 };
            var th = ThemeOf(c);
            // All picks are drawn in turn from one RealmRng built from the campaign seed and
            // chapter. Every machine gets the same spine, and adding or reordering a draw changes
            // every spine that comes after it.
            var rng = new RealmRng(c.Seed, "spine|" + i);
            var realm = FefRep.RealmOfCached(ch.Realm);
            // A place with no townsfolk leaves the lead, witness and holdout at -1 and their names
            // null, and Fill then falls back to "the elder".
            if (realm != null && realm.Npcs != null && realm.Npcs.Count > 0)
            {
                // In the lair the lead is townsperson 0. Elsewhere it is a random one whose role
                // matches Authority, or anyone if none match. The "% count" keeps each index below
                // the count.
                var all = Enumerable.Range(0, realm.Npcs.Count).ToList();
                // the lead is an authority by ROLE (reeves, keepers, elders) - any named
                // citizen would do if the cast has none
                if (sp.Lair) sp.Lead = 0;
                else { var auth = all.Where(k => Authority.IsMatch(realm.Npcs[k].Role ?? "")).ToList(); sp.Lead = auth.Count > 0 ? auth[(int)(rng.F() * auth.Count) % auth.Count] : all[(int)(rng.F() * all.Count) % all.Count]; }
                // The witness and holdout are the first two of the rest after a shuffle, so they
                // always differ from the lead and from each other.
                var rest = rng.Shuffle(all.Where(k => k != sp.Lead).ToList());
                if (rest.Count > 0) sp.Witness = rest[0];
                // A cast of two has no holdout, and a cast of one has no witness either.
                if (rest.Count > 1) sp.Holdout = rest[1];
                sp.LeadName = realm.Npcs[sp.Lead].Name; sp.LeadRole = realm.Npcs[sp.Lead].Role;
                if (sp.Witness >= 0) { sp.WitnessName = realm.Npcs[sp.Witness].Name; sp.WitnessRole = realm.Npcs[sp.Witness].Role; }
                if (sp.Holdout >= 0) sp.HoldoutName = realm.Npcs[sp.Holdout].Name;
            }
            // Only keys with a label count.
            var keys = (realm?.Keys ?? new List<RKey>()).Where(k => k != null && !string.IsNullOrEmpty(k.Label)).ToList();
            // With two or more keys, key 0 is skipped. With 4 keys, 1 + (int)(F*3) % 3 picks index
            // 1, 2 or 3. One key gives that key, and none gives "old hall".
            sp.Building = PlaceWord(keys.Count > 1 ? keys[1 + (int)(rng.F() * (keys.Count - 1)) % (keys.Count - 1)].Label
                : keys.Count > 0 ? keys[0].Label : "old hall");
            // The hook and clue come from the theme's pools, in that draw order.
            sp.Hook = th.Hooks[(int)(rng.F() * th.Hooks.Length) % th.Hooks.Length];
            sp.Clue = th.Clues[(int)(rng.F() * th.Clues.Length) % th.Clues.Length];
            // An index into FefTaleDilemmas, not the dilemma itself.
            sp.Dilemma = (int)(rng.F() * FefTaleDilemmas.Count) % FefTaleDilemmas.Count;
            if (!sp.Lair)
            {
                // Pieces cycle through the theme's list. With 3 pieces, chapter 4 gets piece 1.
                sp.Piece = th.Pieces[i % th.Pieces.Length];
                // The relic lies in this chapter's place unless the errand below moves it.
                sp.RelicRealm = ch.Realm;
                // Chapter 0 never has a revisit and chapter 1 always does. Later chapters flip a
                // coin, and that coin is drawn before Revisits is checked, so the config does not
                // shift the draws before it.
                bool revisit = i >= 1 && (i == 1 || rng.Chance(0.5)) && (Revisits == null || Revisits.Value);
                if (revisit)
                {
                    // an earlier place (or the hub) sends a side errand into THIS one: that
                    // place's person knows the way in
                    var at = i >= 2 && rng.Chance(0.4) ? -1 : rng.Int(Math.Max(0, i - 2), i - 1);
                    var fromRealm = at < 0 ? c.Hub : c.Chapters[at].Realm;
                    // A source place with no townsfolk gives no errand, and the relic stays here.
                    var fr = FefRep.RealmOfCached(fromRealm);
                    if (fr != null && fr.Npcs != null && fr.Npcs.Count > 0)
                    {
                        // never the earlier chapter's own lead
                        var their = at >= 0 ? SpineOf(c, at) : null;
                        // SpineOf(c, at) only ever looks at an earlier chapter, so the recursion
                        // ends. It excludes that chapter's lead. The hub has no lead to exclude.
                        var errandCast = Enumerable.Range(0, fr.Npcs.Count).Where(k => their == null || k != their.Lead).ToList();
                        // If the only townsperson there is that lead, the whole cast is used
                        // again.
                        if (errandCast.Count == 0) errandCast = Enumerable.Range(0, fr.Npcs.Count).ToList();
                        var who = fr.Npcs[errandCast[(int)(rng.F() * errandCast.Count) % errandCast.Count]];
                        sp.ErrandRealm = fromRealm; sp.ErrandNpc = who.Name; sp.ErrandRole = who.Role;
                        // Half the time the relic lies back in the errand's place rather than in
                        // this chapter's place.
                        if (rng.Chance(0.5)) sp.RelicRealm = fromRealm;
                    }
                }
                var rb = FefRep.RealmOfCached(sp.RelicRealm);
                var rk = (rb?.Keys ?? new List<RKey>()).Where(k => k != null && !string.IsNullOrEmpty(k.Label)).ToList();
                // Unlike Building, any key can hold the relic, including key 0.
                sp.RelicBuilding = PlaceWord(rk != null && rk.Count > 0 ? rk[(int)(rng.F() * rk.Count) % rk.Count].Label : "old hall");
            }
            // The spine is cached under the full key, so later calls return the same object.
            s_spines[key] = sp; return sp;
        }

        /// <summary>
        /// Called when the seed or the theme changes, because both feed every spine.
        /// </summary>
        public static void ForgetSpines() { s_spines.Clear(); }

        /// <summary>
        /// Null once the campaign is past its last chapter.
        /// </summary>
        public static Spine Current { get { var c = FefRealmPlus.Campaign; return c != null && c.Current < c.Chapters.Count ? SpineOf(c, c.Current) : null; } }
        /// <summary>
        /// Null for a realm that is not a chapter of the running campaign.
        /// </summary>
        public static Spine SpineAt(string realm) { var c = FefRealmPlus.Campaign; var i = ChapterOf(c, realm); return i >= 0 ? SpineOf(c, i) : null; }

        // stages: 0 arrived, 1 hooked (a lead has spoken), 2 on the trail (the clue found / the errand done), 3 confronted, 4 resolved
        public static int Stage(string realm) { return GI(realm, "tl_st"); }
        /// <summary>
        /// Indexed by stage 0..4. Every reader clamps the stage into that range first.
        /// </summary>
        public static readonly string[] StageNames = { "arrived", "hooked", "on the trail", "confronted", "resolved" };

        /// <summary>Advance a place's stage (only forward). Server-side.</summary>
        public static void Advance(string realm, int n, string how, string who)
        {
            // Checked against the local copy, so a stage already reached sends nothing.
            if (Stage(realm) >= n) return;
            // apply the LOCAL copy at once - everyone else gets the RPC
            if (!IsServer) FefRealmPlus.Mem(realm)["tl_st"] = n.ToString(CultureInfo.InvariantCulture);
            // The how and who texts are cleaned here so they cannot add fields to the line.
            Send("stage|" + realm + "|" + n + "|" + Clean(how) + "|" + Clean(who));
        }
        private static void ServerStage(string realm, int n, string how, string who)
        {
            // Stage lines for realms outside the campaign are ignored.
            var c = FefRealmPlus.Campaign; var ci = ChapterOf(c, realm); if (ci < 0) return;
            // Stages only move forward, and 4 is the highest. A request at or below the current
            // stage does nothing.
            var cur = GI(realm, "tl_st"); if (n <= cur || n > 4) return;
            // stages do not skip: a clue that turns up early still means the hook was heard
            if (n >= 2 && cur < 1) { ServerStage(realm, 1, how, who); cur = GI(realm, "tl_st"); if (n <= cur) return; }
            var sp = SpineOf(c, ci);
            ServerSet(realm, "tl_st", n.ToString(CultureInfo.InvariantCulture));
            // The reason for each stage is kept as "tl_how<n>".
            if (!string.IsNullOrEmpty(how)) ServerSet(realm, "tl_how" + n, how);
            var place = FefRealmPlus.RealmName(realm);
            var th = ThemeOf(c);
            // Stage 4 has no case here. OnChapterDone writes it directly.
            switch (n)
            {
                case 1:
                    Journal("CAMPAIGN", (who.Length > 0 ? who + " hears" : "The party hears") + " what troubles " + place + ": " + Fill(sp.Hook, c, realm));
                    // The lead quest's text for stage 1: the lair asks the party to face the
                    // villain, and other chapters point to the errand's guide or to the witness.
                    LeadQuest(realm, (sp.Lair ? "face " + c.Villain + " - and decide how it ends" : "find out where " + th.Agents + " are hiding. " + (sp.ErrandRealm != null ? "Only " + sp.ErrandNpc + " (" + sp.ErrandRole + ") back in " + FefRealmPlus.RealmName(sp.ErrandRealm) + " knows the old ways in" + (sp.WitnessName != null ? " - or press " + sp.WitnessName + " here" : "") + "." : (sp.WitnessName != null ? "Ask around - " + sp.WitnessName + " the " + sp.WitnessRole + " saw something." : "Ask around."))));
                    // the relic is THERE to be found
                    if (!sp.Lair && GI(Mem, "item:" + sp.RelicId) == 0) ServerItem(sp.RelicId, 1, who);
                    break;
                case 2:
                    Journal("CAMPAIGN", (who.Length > 0 ? who + " finds" : "The party finds") + " the trail at " + place + " (" + how + "): " + Fill(sp.Clue, c, realm));
                    LeadQuest(realm, "confront " + th.Agents + " at the " + sp.Building + ".");
                    // Skipped under the self-test. A failure in the beat does not stop the stage
                    // from being applied.
                    if (!TestServer) { try { FefDmTalk.ServerBeat("The trail is found. " + Fill(sp.Clue, c, realm)); } catch { } }
                    break;
                case 3:
                    LeadQuest(realm, "defeat " + th.Agents + " - or end it another way.");
                    break;
            }
            // Kept only as a readable trace of the last stage change.
            LastBeat = place + " -> " + StageNames[Mathf.Clamp(n, 0, 4)] + (how.Length > 0 ? " (" + how + ")" : "");
            FefRealmPlus.Dirty();
        }

        // ===== the lead quest =====

        /// <summary>The chapter's lead as a campaign quest. Empty text finishes it.</summary>
        public static void LeadQuest(string realm, string text)
        {
            // Any open lead quest for this place is finished first, so a place has at most one
            // quest from this method open at a time.
            var i = GI(realm, "tl_q");
            if (i > 0) { try { FefCampaign.ServerQuest("done", i.ToString(CultureInfo.InvariantCulture)); } catch { } }
            // Empty text only closes the quest and clears the stored number.
            if (string.IsNullOrEmpty(text)) { ServerSet(realm, "tl_q", "0"); return; }
            var r = "";
            try { r = FefCampaign.ServerQuest("add", "Lead - " + FefRealmPlus.RealmName(realm) + ": " + text); } catch { }
            // The quest number is read back from FefCampaign's reply text. If the reply has no
            // "Quest #N added", 0 is stored and the next call has nothing to finish.
            var m = Regex.Match(r ?? "", "Quest #(\\d+) added");
            ServerSet(realm, "tl_q", m.Success ? m.Groups[1].Value : "0");
        }

        // ===== deeds and memory =====

        public static readonly string[] Tags = { "good", "evil", "lawful", "chaotic", "mercy", "cruel", "greed", "brave" };

        /// <summary>
        /// One parsed deed entry. Chapter is the chapter index when it was recorded.
        /// </summary>
        public class Deed { public int Chapter; public string Tags; public string Text; public string Who; public string Realm; }
        /// <summary>
        /// Lists deeds from the "deed&lt;n&gt;" keys in numeric order, so deed10 comes after deed9
        /// rather than after deed1.
        /// </summary>
        public static List<Deed> Deeds()
        {
            var list = new List<Deed>();
            Dictionary<string, string> m;
            if (!FefRealmPlus.Memory.TryGetValue(Mem, out m)) return list;
            foreach (var kv in m.Where(kv => kv.Key.StartsWith("deed")).OrderBy(kv => FefRep.I(kv.Key.Substring(4))))
            {
                // Entries with fewer than five '~' fields are skipped.
                var f = kv.Value.Split('~'); if (f.Length < 5) continue;
                list.Add(new Deed { Chapter = FefRep.I(f[0]), Tags = f[1], Text = f[2], Who = f[3], Realm = f[4] });
            }
            return list;
        }

        /// <summary>Record a deed. tags: good, evil, lawful, chaotic (alignment), mercy, cruel, greed, brave (heart), major (a story choice). text is what the bards (and the people who meet the party later) get to know.</summary>
        public static string LastDeed = "";
        /// <summary>
        /// LastDeed is set on the calling machine too, so the text is there before the server
        /// answers.
        /// </summary>
        public static void Do(string tags, string text, string who, string realm = null)
        {
            LastDeed = text;
            // The realm is sent as it is, and a null realm becomes an empty field.
            Send("deed|" + Clean(tags) + "|" + Clean(text) + "|" + Clean(who) + "|" + (realm ?? ""));
        }
        private static void ServerDeed(string tags, string text, string who, string realm)
        {
            var c = FefRealmPlus.Campaign;
            var m = FefRealmPlus.Mem(Mem);
            // Takes the lowest free number. With deed1 and deed2 stored, this deed becomes deed3.
            var n = 1; while (m.ContainsKey("deed" + n)) n++;
            // The chapter is clamped like in Fill, so a deed after the last chapter counts toward
            // the last one.
            var ci = c != null ? Mathf.Clamp(c.Current, 0, Math.Max(0, c.Chapters.Count - 1)) : 0;
            // '~' separates the stored fields, so it is removed from the tags and turned into '-'
            // in the texts.
            m["deed" + n] = ci + "~" + Clean(tags).Replace("~", "") + "~" + Clean(text).Replace("~", "-") + "~" + Clean(who).Replace("~", "-") + "~" + (realm ?? "");
            // Only the eight known tags count, after trimming and lowercasing: "Good, major" bumps
            // "m_good" only. A repeated tag counts once for each time it appears.
            foreach (var t in (tags ?? "").Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => Tags.Contains(x)))
            {
                // A missing tally starts at 0.
                var cur = m.TryGetValue("m_" + t, out var s) ? s : "0";
                m["m_" + t] = (FefRep.I(cur) + 1).ToString(CultureInfo.InvariantCulture);
                // The four alignment tags drift the named doer's alignment, or everyone's when no
                // doer is given.
                if (t == "good" || t == "evil" || t == "lawful" || t == "chaotic")
                    ToAll("align|" + t + "|" + (string.IsNullOrEmpty(who) ? "*" : who));
            }
            // The journal line shows the doer's name and the deed text, not the tags.
            Journal("CAMPAIGN", "Deed - " + (who.Length > 0 ? who + ": " : "") + text);
            // a MAJOR deed records a story choice
            if ((tags ?? "").Contains("major") && !TestServer)
                try { FefStory.ServerChoice(new[] { text }); } catch { }
            // Set again on the server, where the deed may have come from another machine.
            LastDeed = text;
            FefRealmPlus.Dirty();
        }

        /// <summary>
        /// How many deeds carried this tag.
        /// </summary>
        public static int Tally(string tag) { return TI("m_" + tag); }
        /// <summary>The party's heart: merciful - cruel. The epithet reads it.</summary>
        public static int Heart { get { return Tally("mercy") + Tally("good") - Tally("cruel") - Tally("evil"); } }
        /// <summary>
        /// Scores eight candidate names and takes the highest. OrderByDescending is stable, so a
        /// tie goes to the earlier one. For example, mercy 2 and good 3 give "the Merciful"
        /// 2+3/2=3, which ties "the Lightbringers" at 3 and wins.
        /// </summary>
        public static string Epithet()
        {
            int mercy = Tally("mercy"), cruel = Tally("cruel"), good = Tally("good"), evil = Tally("evil"), law = Tally("lawful"), chaos = Tally("chaotic"), greed = Tally("greed"), brave = Tally("brave");
            var best = new[] { new { N = mercy + good / 2, W = "the Merciful" }, new { N = cruel + evil / 2, W = "the Butchers" }, new { N = law, W = "the Oathkeepers" }, new { N = chaos, W = "the Wild Hunt" }, new { N = greed, W = "the Gold-Hungry" }, new { N = brave, W = "the Unbroken" }, new { N = good, W = "the Lightbringers" }, new { N = evil, W = "the Black Wolves" } }.OrderByDescending(x => x.N).First();
            // Below a score of 3 nothing is earned. Fewer than two deeds reads "the strangers",
            // otherwise "the wanderers".
            if (best.N < 3) return Deeds().Count < 2 ? "the strangers" : "the wanderers";
            return best.W;
        }
        /// <summary>
        /// Heart is mercy plus good minus cruelty minus evil. For example, mercy 2, good 2, cruel 1
        /// gives 3, which reads "merciful". Values from -2 to 2 read "unpredictable".
        /// </summary>
        public static string HeartWord { get { return Heart >= 3 ? "merciful" : Heart <= -3 ? "ruthless" : "unpredictable"; } }

        // ===== relic items =====

        /// <summary>0 unknown, 1 rumoured (in the world), 2 carried by the party, 3 given away, 4 destroyed, 5 sold to the enemy.</summary>
        public static int ItemState(string id) { return TI("item:" + id); }
        /// <summary>
        /// Only who is cleaned. The id is expected to be a spine's RelicId.
        /// </summary>
        public static void SetItem(string id, int state, string who) { Send("item|" + id + "|" + state + "|" + Clean(who)); }

        /// <summary>
        /// Applies a relic state change on the server, with its journal line, message and threat
        /// change.
        /// </summary>
        private static void ServerItem(string id, int state, string who)
        {
            // Relic states live in the "_tale" map as "item:<id>".
            var cur = TI("item:" + id);
            if (cur == state) return;
            // States 3 to 5 are final against going back, but moving between 3, 4 and 5 is still
            // applied.
            if (cur >= 3 && state < 3) return; // already dealt with - never back to rumoured or carried
            ServerSet(Mem, "item:" + id, state.ToString(CultureInfo.InvariantCulture));
            var c = FefRealmPlus.Campaign;
            // "r<chapter>" maps back to its spine. Any other id has no spine and names itself.
            var ci = id.StartsWith("r") ? FefRep.I(id.Substring(1)) : -1;
            var sp = SpineOf(c, ci);
            var piece = sp != null && sp.Piece != null ? sp.Piece : id;
            // Taking a piece up is announced to everyone, with a hint to the items command.
            if (state == 2)
            {
                Journal("CAMPAIGN", (who.Length > 0 ? who : "The party") + " takes up " + piece + ".");
                BroadcastMsg("*", Cap(piece) + " - a piece of " + ThemeOf(c).Mac + " - is in the party's keeping. (fef tale items)");
            }
            if (state == 4)
            {
                // Destroying a piece takes one agent off the final threat, if that threat has not
                // spawned yet.
                ServerThreatLair(-1);
                Journal("CAMPAIGN", piece + " is destroyed. " + VFirst(c) + " will be weaker for it.");
            }
            if (state == 5)
            {
                // Selling a piece to the enemy adds one agent to the final threat instead.
                ServerThreatLair(+1);
            }
            FefRealmPlus.Dirty();
        }

        /// <summary>The chapters that hold a piece of the relic (every chapter but the lair).</summary>
        public static List<Spine> Pieces(RCampaign c)
        {
            var list = new List<Spine>();
            if (c == null) return list;
            // Every chapter but the last, and only spines that have a piece.
            for (var i = 0; i < c.Chapters.Count - 1; i++) { var sp = SpineOf(c, i); if (sp != null && sp.Piece != null) list.Add(sp); }
            return list;
        }
        /// <summary>
        /// Pieces in state 2. Pieces given away, destroyed or sold do not count.
        /// </summary>
        public static int Carried(RCampaign c) { return Pieces(c).Count(s => ItemState(s.RelicId) == 2); }

        /// <summary>The pieces of the relic: their state, where the rumoured ones lie, and whether the
        /// party carries enough for a peaceful ending.</summary>
        public static string ItemsText()
        {
            var c = FefRealmPlus.Campaign;
            // Text shown when there is no campaign.
            if (c == null) return "No campaign - no relics.";
            var sb = new StringBuilder(ThemeOf(c).Mac + " - the pieces:\n");
            foreach (var sp in Pieces(c))
            {
                // An unknown piece is listed as ??? rather than by name.
                var st = ItemState(sp.RelicId);
                sb.Append("  ").Append(st == 0 ? "??? (not yet heard of)" : Cap(sp.Piece)).Append(" - ").Append(ItemStates[Mathf.Clamp(st, 0, ItemStates.Length - 1)]);
                // Only rumoured pieces show where they lie.
                if (st == 1) sb.Append(" (somewhere in ").Append(FefRealmPlus.RealmName(sp.RelicRealm)).Append(", near the ").Append(sp.RelicBuilding).Append(")");
                sb.Append('\n');
            }
            // Compared against PiecesForRedemption to choose between the two closing lines.
            var carried = Carried(c); var need = PiecesForRedemption(c);
            sb.Append(carried >= need ? "You carry enough of it to end this without the last fight - if " + VFirst(c) + " will listen." : "Carry " + need + " pieces to the end and there may be another way than the sword.");
            return sb.ToString();
        }

        /// <summary>Half the pieces, rounded up (at least one), open the peaceful ending.</summary>
        public static int PiecesForRedemption(RCampaign c)
        {
            // For example, 5 pieces need ceil(2.5) = 3, and 1 piece needs 1. A campaign with no
            // pieces still needs 1.
            return Mathf.Max(1, Mathf.CeilToInt(Pieces(c).Count / 2f));
        }

        // ===== the world remembers =====

        /// <summary>Server side: change the threat of a chapter's place by delta.</summary>
        private static void ServerThreat(string realm, int delta)
        {
            // Threat objectives are owned by "c:<chapter index>". A realm that is not a chapter is
            // ignored.
            var ci = ChapterOf(FefRealmPlus.Campaign, realm);
            if (ci < 0) return;
            AdjustObjective("c:" + ci, delta);
        }

        /// <summary>Change the campaign's FINAL threat by delta (a relic destroyed, or sold to the enemy).</summary>
        private static void ServerThreatLair(int delta)
        {
            // The final threat is the last chapter's objective.
            var c = FefRealmPlus.Campaign;
            if (c == null) return;
            AdjustObjective("c:" + (c.Chapters.Count - 1), delta);
        }

        /// <summary>Weaken or strengthen an unspawned threat objective's first group by delta (never
        /// below one, never above twelve) - one more agent standing, or one fewer.</summary>
        public static bool AdjustObjective(string owner, int delta)
        {
            // Only an objective that has not spawned yet can be changed. Zero delta or no such
            // objective returns false.
            var o = FefRealmPlus.Objectives.FirstOrDefault(x => x.Owner == owner && !x.Spawned);
            if (o == null || delta == 0) return false;
            // Spec is a comma list of "name*count" groups. A part without exactly one '*' is
            // dropped and is gone after the rewrite below.
            var parts = (o.Spec ?? "").Split(',').Select(t => t.Split('*')).Where(t => t.Length == 2).ToList();
            if (parts.Count == 0) return false;
            // Only the first group changes, clamped to 1..12. For example, "A*3,B*2" with +1
            // becomes "A*4,B*2", and Need rises by 1.
            var n = Mathf.Clamp(FefRep.I(parts[0][1]) + delta, 1, 12);
            // The applied change may be smaller than delta: from 3, a delta of -5 clamps to 1 and
            // applies -2. Already at 12, a delta of +1 applies nothing and returns false.
            var applied = n - FefRep.I(parts[0][1]); if (applied == 0) return false;
            parts[0][1] = n.ToString(CultureInfo.InvariantCulture);
            o.Spec = string.Join(",", parts.Select(t => t[0] + "*" + t[1]).ToArray());
            // Need moves by the applied amount, but never below 1.
            o.Need = Mathf.Max(1, o.Need + applied);
            FefRealmPlus.Dirty();
            return true;
        }

        /// <summary>Resolve a chapter another way than the last fight: the party reached the end
        /// convinced (how=spared), made a bargain (how=bribed), or turned the villain (how=recruited).</summary>
        public static void Resolve(string realm, string how, string who) { Send("resolve|" + realm + "|" + how + "|" + Clean(who)); }

        /// <summary>Server: may this chapter close another way? Only the party's CURRENT chapter
        /// that is not done, and not while its threat's fight is on (fewer than half killed).</summary>
        public static bool CanResolve(string realm, out string why)
        {
            // why is always set when the answer is false, and null when it is true.
            why = null;
            var c = FefRealmPlus.Campaign;
            var ci = ChapterOf(c, realm);
            // A missing campaign also lands here, because ChapterOf then gives -1.
            if (ci < 0 || c.Current != ci || c.Chapters[ci].Done)
            { why = "That isn't the chapter you're on."; return false; }
            // The chapter's threat objective, spawned or not.
            var o = FefRealmPlus.Objectives.FirstOrDefault(x => x.Owner == "c:" + ci);
            // Blocks only a spawned fight where fewer than half are down. With Need 6, two kills
            // block it and three do not. A held threat does not block.
            if (o != null && o.Spawned && o.Kills * 2 < o.Need && o.Kills < o.Need)
            { why = "Not while the fighting is on."; return false; }
            return true;
        }

        /// <summary>
        /// A refused resolve is dropped with no answer to the caller.
        /// </summary>
        private static void ServerResolve(string realm, string how, string who)
        {
            if (!CanResolve(realm, out var why)) return;
            var c = FefRealmPlus.Campaign;
            var ci = ChapterOf(c, realm);
            // The chapter closes: the threat vanishes with it.
            FefRealmPlus.Objectives.RemoveAll(x => x.Owner == "c:" + ci);
            // Ending reads this key from the lair to pick the closing text.
            ServerSet(realm, "tl_res", how);
            // the outcome goes to the finale
            try { FefFinale.ServerOutcome(new[] { how, string.IsNullOrEmpty(who) ? ThemeOf(c).Agents : who }); } catch (Exception e) { Jotunn.Logger.LogWarning("fef tale: resolve: " + e.Message); }
            FefRealmPlus.Dirty();
        }

        // ===== people coming back =====

        public class Returner { public string Key; public string Kind; public string Name; public int Due; public bool Done; }

        /// <summary>
        /// inChapters is the number of chapters until the person comes back.
        /// </summary>
        public static void Return(string kind, string name, int inChapters)
        {
            // The name is cleaned. The kind is sent as it is.
            Send("return|" + kind + "|" + Clean(name) + "|" + inChapters);
        }
        private static void ServerReturn(string kind, string name, int inChapters)
        {
            // With Consequences off, nothing is recorded.
            if (Consequences != null && !Consequences.Value) return;
            var c = FefRealmPlus.Campaign; if (c == null) return;
            var m = FefRealmPlus.Mem(Mem);
            // The lowest free "ret<n>" slot, the same way deeds are numbered.
            var n = 1; while (m.ContainsKey("ret" + n)) n++;
            // Due at least one chapter ahead and never past the last. With 5 chapters and Current
            // 1, inChapters 0 gives 2, and inChapters 9 gives 4.
            var due = Mathf.Min(c.Chapters.Count - 1, Mathf.Clamp(c.Current, 0, c.Chapters.Count) + Mathf.Max(1, inChapters));
            // Any kind but "ally" is stored as "grudge". The last field, "0", means not met yet.
            m["ret" + n] = (kind == "ally" ? "ally" : "grudge") + "~" + Clean(name).Replace("~","-") + "~" + due + "~0";
            FefRealmPlus.Dirty();
        }
        /// <summary>
        /// Lists returners in the map's order, not by due chapter.
        /// </summary>
        public static List<Returner> Returners()
        {
            var list = new List<Returner>();
            Dictionary<string, string> m;
            if (!FefRealmPlus.Memory.TryGetValue(Mem, out m)) return list;
            foreach (var kv in m.Where(kv => kv.Key.StartsWith("ret")))
            {
                // Entries with fewer than four fields are skipped. Only "1" in the last field
                // counts as done.
                var f = kv.Value.Split('~'); if (f.Length < 4) continue;
                list.Add(new Returner { Key = kv.Key, Kind = f[0], Name = f[1], Due = FefRep.I(f[2]), Done = f[3] == "1" });
            }
            return list;
        }

        // ----- a personal thread -----

        public class PThread { public string Key; public string Who; public string Text; public int Due; public bool Done; }

        /// <summary>A character takes up a personal thread - a campaign quest, due in the next chapter.</summary>
        public static void Thread(string who, string text) { Send("thread|" + Clean(who) + "|" + Clean(text)); }
        /// <summary>
        /// Records a personal thread on the server, adds its campaign quest and writes the journal
        /// line.
        /// </summary>
        private static void ServerThread(string who, string text)
        {
            // A thread with no text is ignored.
            if (string.IsNullOrEmpty(text)) return;
            var c = FefRealmPlus.Campaign;
            var m = FefRealmPlus.Mem(Mem);
            var n = 1; while (m.ContainsKey("thr" + n)) n++;
            // Due in the next chapter, but never past the last. Without a campaign it is due in
            // chapter 0.
            var ci = c == null ? 0 : Mathf.Min(c.Chapters.Count - 1, Mathf.Clamp(c.Current, 0, c.Chapters.Count) + 1);
            m["thr" + n] = Clean(who).Replace("~", "-") + "~" + Clean(text).Replace("~", "-") + "~" + ci + "~0";
            // A failure to add the quest does not stop the thread from being recorded.
            try { FefCampaign.ServerQuest("add", "Personal - " + who + ": " + text); } catch { }
            Journal("CAMPAIGN", who + " takes up a personal thread: " + text);
            FefRealmPlus.Dirty();
        }
        /// <summary>
        /// Lists threads in the map's order. OnArrive reads the Due and Done fields.
        /// </summary>
        public static List<PThread> Threads()
        {
            var list = new List<PThread>();
            Dictionary<string, string> m;
            if (!FefRealmPlus.Memory.TryGetValue(Mem, out m)) return list;
            foreach (var kv in m.Where(kv => kv.Key.StartsWith("thr")))
            {
                var f = kv.Value.Split('~'); if (f.Length < 4) continue;
                list.Add(new PThread { Key = kv.Key, Who = f[0], Text = f[1], Due = FefRep.I(f[2]), Done = f[3] == "1" });
            }
            return list;
        }

        // ----- misc plumbing -----

        /// <summary>A line to specific player(s) (or "*" for all), as a centre-screen message.</summary>
        public static void BroadcastMsg(string who, string text) { ToAll("give|" + (who ?? "*") + "|0|0|" + Clean(text)); }

        /// <summary>A reward: coins and/or Inspiration, for one character or everyone, with a centre-screen line.</summary>
        public static void Reward(string who, int coins, bool inspire, string text)
        {
            // With who null the reward goes to everyone. The text is cleaned, and coins and the
            // Inspiration flag go as numbers.
            ToAll("give|" + (who ?? "*") + "|" + coins + "|" + (inspire ? 1 : 0) + "|" + Clean(text));
        }

        /// <summary>
        /// Uppercases only the first character. Null or empty comes back unchanged.
        /// </summary>
        public static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // ===== the arrival gate: the threat has to BE FOUND =====

        private class Held { public string Realm; public long Peer; public float First; public float InPlace; }
        /// <summary>
        /// Holds are kept only in this process's memory, keyed by realm. They are not stored with
        /// the campaign and are cleared on a seed change.
        /// </summary>
        private static readonly Dictionary<string, Held> s_held = new Dictionary<string, Held>();
        /// <summary>
        /// Realms whose first arrival has been handled in this process.
        /// </summary>
        private static readonly HashSet<string> s_arrivedTale = new HashSet<string>();

        /// <summary>
        /// How many threats are held right now.
        /// </summary>
        public static int HeldCount { get { return s_held.Count; } }

        public static bool IsHeld(string realm) { return realm != null && s_held.ContainsKey(realm); }

        /// <summary>
        /// Requires DialogueLeads on. During a self-test, TestGate must also be set.
        /// </summary>
        public static bool Gating { get { return Leads != null && Leads.Value && (!FairySelfTest.Running || TestGate); } }

        /// <summary>A client reports arrival; the server decides whether the chapter's threat
        /// shows itself yet. Returns the objective while it is HELD: the party is in the chapter's
        /// place and hasn't found the trail yet. Released when a side quest opens the threat, or
        /// after the patience. Off (DialogueLeads false): spawns at once, as before.</summary>
        internal static RObjective HoldOnArrive(long sender, string realm)
        {
            // With the gate off nothing is held.
            if (!Gating) return null;
            var c = FefRealmPlus.Campaign; var i = ChapterOf(c, realm);
            if (i < 0) return null;
            // Only the chapter's own threat that has not spawned yet can be held.
            var o = FefRealmPlus.Objectives.FirstOrDefault(x => x.Realm == realm && !x.Spawned && x.Owner == "c:" + i);
            if (o == null) return null;
            // a side quest from this place has opened the threat: it shows at once
            if (FefSubQuests.ThreatOpen(realm)) return null;
            Held h;
            // The hold is created on the first report, with its time in the place starting at 0.
            if (!s_held.TryGetValue(realm, out h)) s_held[realm] = h = new Held { Realm = realm, First = Time.time };
            // Remembers the client that reported most recently.
            h.Peer = sender;
            // Once the patience is spent, the threat is no longer held.
            if (h.InPlace >= Patience()) return null;
            // Kept only as a readable trace of the last held realm.
            LastSpawnHeld = realm;
            return o;
        }
        public static string LastSpawnHeld = "";

        /// <summary>
        /// Minutes times 60, at least 60 seconds. For example, 12 minutes gives 720.
        /// </summary>
        public static float Patience() { return Mathf.Max(1, LeadPatience != null ? LeadPatience.Value : 12) * 60f; }

        /// <summary>Server tick, every two seconds: counts the party's time in held places and
        /// releases the held threats whose patience is spent or whose side quest opened them;
        /// then runs the arrivals in the current chapter's place.</summary>
        internal static void ServerTick()
        {
            // Only the server ticks, and only with a running ZNet.
            if (!IsServer || ZNet.instance == null) return;
            if (Time.time < s_nextTick) return;
            // The first run counts 2 seconds. Later runs add any lateness: a tick due at 100 that
            // runs at 103.5 counts 5.5.
            var dt = s_nextTick <= 0f ? 2f : 2f + (Time.time - s_nextTick); s_nextTick = Time.time + 2f;
            var camp = FefRealmPlus.Campaign;
            // With no campaign, all holds are dropped.
            if (camp == null) { s_held.Clear(); return; }
            // a changed seed is a new campaign: drop the holds, arrivals and cached spines
            if (camp.Seed != s_seed) { s_seed = camp.Seed; s_held.Clear(); s_arrivedTale.Clear(); ForgetSpines(); if (T("seed") != Clean(camp.Seed)) NewCampaignMemory(camp); }
            List<FefAutoDm.Member> all;
            // If the party cannot be read, this tick is skipped, but s_nextTick has already moved
            // on.
            try { all = FefAutoDm.Party(); } catch { return; }
            foreach (var h in s_held.Values.ToList())
            {
                // Time counts only while a living member is in the held place, at most 10 seconds
                // per tick.
                var here = all.Where(m => m.Realm == h.Realm && !m.Dead).ToList();
                if (here.Count > 0) h.InPlace += Mathf.Min(dt, 10f);
                var o = FefRealmPlus.Objectives.FirstOrDefault(x => x.Realm == h.Realm && x.Owner.StartsWith("c:"));
                // A threat that spawned or vanished some other way ends its hold.
                if (o == null || o.Spawned) { s_held.Remove(h.Realm); continue; }
                var side = FefSubQuests.ThreatOpen(h.Realm);
                // A release needs someone there to meet the threat. It counts as late only when
                // the patience ran out without a side quest opening the threat.
                if ((side || h.InPlace >= Patience()) && here.Count > 0)
                    Release(h, o, here[0], !side && h.InPlace >= Patience());
            }
            // the first arrival in each chapter's place; the return meetings are for the place they're at
            for (int i = 0; i < camp.Chapters.Count; i++)
            {
                // A realm is marked on the first visit by anyone, dead or alive, even when it is
                // not the current chapter yet. Only the current chapter's first visit runs
                // OnArrive.
                var realm = camp.Chapters[i].Realm;
                if (s_arrivedTale.Contains(realm)) continue;
                var here = all.Where(m => m.Realm == realm).ToList();
                if (here.Count == 0) continue;
                s_arrivedTale.Add(realm);
                if (i != camp.Current) continue;
                OnArrive(camp, i, here);
            }
        }

        /// <summary>Starts a fresh campaign memory when the campaign's seed has changed.</summary>
        public static void EnsureMemory()
        {
            // Also called before each server RPC, so the first line of a new campaign clears the
            // old one's memory.
            var c = FefRealmPlus.Campaign;
            if (c != null && T("seed") != Clean(c.Seed)) NewCampaignMemory(c);
        }
        /// <summary>
        /// Clears the campaign memory for a new seed but keeps a set of long-lived keys.
        /// </summary>
        private static void NewCampaignMemory(RCampaign c)
        {
            var m = FefRealmPlus.Mem(Mem);
            // keys that outlive a campaign stay
            foreach (var k in m.Keys.ToList())
                if (!k.StartsWith("pf:") && !k.StartsWith("note:") && !k.StartsWith("pref_") && !k.StartsWith("bs:") && !k.StartsWith("joke")) m.Remove(k);
            // The theme is removed with the rest, so ThemeOf falls back to the seed's hash until
            // the DM sets it again.
            m["seed"] = Clean(c.Seed);
            FefRealmPlus.Dirty();
        }

        /// <summary>
        /// Spawns a held threat: the hold is removed, the objective is marked spawned and saved,
        /// and then the spawn line is sent.
        /// </summary>
        private static void Release(Held h, RObjective o, FefAutoDm.Member at, bool late)
        {
            s_held.Remove(h.Realm);
            o.Spawned = true; FefRealmPlus.Dirty();
            var line = "spawn|" + h.Realm + "|" + o.Spec;
            var self = ZNet.instance != null ? ZNet.GetUID() : 0L;
            // The spawn line goes to the member's own peer. When that member is this machine, has
            // no peer id, or there is no routed RPC, it goes through FefRealmPlus.Send instead.
            if (ZRoutedRpc.instance == null || at.Peer == self || at.Peer == 0) FefRealmPlus.Send(line);
            else ZRoutedRpc.instance.InvokeRoutedRPC(at.Peer, "FEF_RealmPlus", line);
            var c = FefRealmPlus.Campaign;
            // Stage 3 goes through ServerStage, so a party that never heard the hook still gets
            // stage 1 first.
            ServerStage(h.Realm, 3, late ? "they found you first" : "the trail", at.Name);
            var text = late
                ? Fill("You asked too many questions in {place}, and someone told {agents}. They've found you first!", c, h.Realm)
                : Fill("The trail ends here. {agents} are waiting at the {building}.", c, h.Realm);
            // Kept only as a readable trace of the last release.
            LastRelease = h.Realm + (late ? " (late)" : " (trail)");
            // A failing announcement does not undo the spawn.
            try { FefDm.Announce(text); } catch { }
        }
        public static string LastRelease = "";

        // ===== arrivals =====

        private static void OnArrive(RCampaign c, int i, List<FefAutoDm.Member> here)
        {
            // With Consequences off, no one comes back and threads are not noticed.
            if (Consequences != null && !Consequences.Value) return;
            var m = FefRealmPlus.Mem(Mem);
            var realm = c.Chapters[i].Realm;
            // returners whose time has come meet the party here
            foreach (var r in Returners().Where(x => !x.Done && x.Due <= i).ToList())
            {
                // A random member present becomes the target of a grudge encounter.
                var who = here[UnityEngine.Random.Range(0, here.Count)];
                // Marked done at once, before the delayed scene plays, so a later arrival cannot
                // trigger it twice.
                m[r.Key] = r.Kind + "~" + r.Name + "~" + r.Due + "~1";
                if (r.Kind == "ally")
                {
                    // After FefStory.Later(12f) the ally gives the trail away: Inspiration for
                    // everyone, and stages 1 and 2 in one go.
                    FefStory.Later(12f, () =>
                    {
                        FefDm.Announce(Fill(r.Name + " - whom you showed mercy - steps out of the crowd in {place}. \"I owe you. I've watched {agents} for days: they gather at the {building}.\"", c, realm));
                        Reward("*", 0, true, r.Name + " returns the favour: Inspiration!");
                        ServerStage(realm, 1, "an old friend", r.Name); ServerStage(realm, 2, "an old friend (" + r.Name + ")", r.Name);
                    });
                    Journal("CAMPAIGN", r.Name + " returns as a friend at " + FefRealmPlus.RealmName(realm) + ".");
                }
                else
                {
                    // A grudge starts a medium encounter aimed at the chosen member.
                    FefStory.Later(15f, () =>
                    {
                        FefDm.Announce(Fill(r.Name + " remembers you. Blades come out of the shadows of {place}: \"You should have finished it when you had the chance.\"", c, realm));
                        try { FefAutoDm.Exec(new[] { "encounter", who.Name, "medium" }); } catch { }
                    });
                    Journal("CAMPAIGN", r.Name + " comes back with a grudge at " + FefRealmPlus.RealmName(realm) + ".");
                }
            }
            // personal threads due here: the witness (or the lead) knows something about them
            foreach (var t in Threads().Where(x => !x.Done && x.Due <= i).ToList())
            {
                // The thread is tied to this chapter's witness, or to its lead when there is no
                // witness.
                var sp = SpineOf(c, i);
                var npc = sp != null ? (sp.WitnessName ?? sp.LeadName) : null;
                // With neither, the thread is skipped and stays open.
                if (npc == null) continue;
                // The announcement only hints at the thread. The thread itself is not marked done
                // here.
                FefStory.Later(30f, () =>
                {
                    FefDm.Announce(t.Who + ": in " + FefRealmPlus.RealmName(realm) + ", " + npc + " keeps glancing at you. They know something about what you're looking for.");
                });
                // Stores the thread's key under "tl_thr:<npc>" in this place.
                ServerSet(realm, "tl_thr:" + npc, t.Key);
            }
            FefRealmPlus.Dirty();
        }

        // ===== the aftermath of a finished chapter =====

        /// <summary>Called by FinishChapter (server): the chapter is behind the party - the beat,
        /// the villain's answer, and (at the middle chapter) the twist.</summary>
        internal static void OnChapterDone(int i)
        {
            // Ignores an index that is not a chapter.
            var c = FefRealmPlus.Campaign; if (c == null || i < 0 || i >= c.Chapters.Count) return;
            var realm = c.Chapters[i].Realm;
            // Written directly instead of through ServerStage, so no stage journal line or quest
            // text comes with it.
            ServerSet(realm, "tl_st", "4");
            // finishing the chapter answers the lead's quest
            LeadQuest(realm, null);
            // A hold left over for this place is dropped.
            s_held.Remove(realm);
            // The lead quest and stage still close when Consequences is off. Only the aftermath
            // below is skipped.
            if (Consequences != null && !Consequences.Value) return;

            var th = ThemeOf(c);
            // Only deeds recorded while this chapter was current.
            var deeds = Deeds().Where(d => d.Chapter == i).ToList();
            var sb = new StringBuilder("Word spreads from " + FefRealmPlus.RealmName(realm) + ". ");
            // at most two of the chapter's notable deeds get talked about
            var noted = deeds.Where(d => d.Tags.Contains("major") || d.Tags.Contains("mercy") || d.Tags.Contains("cruel") || d.Tags.Contains("evil") || d.Tags.Contains("good")).Take(2).ToList();
            // The first two notable deeds, in recorded order, joined into one sentence. A deed
            // without a doer reads "you …".
            if (noted.Count > 0) sb.Append("They will remember that " + string.Join(", and that ", noted.Select(d => (d.Who.Length > 0 ? d.Who + " " : "you ") + LowerFirst(d.Text)).ToArray()) + ". ");
            var who = Epithet();
            // The name is mentioned only once one has been earned.
            if (who != "the strangers" && who != "the wanderers") sb.Append("In the taverns they've started calling you " + who + ". ");
            // the villain answers what the PARTY is like
            if (c.Current < c.Chapters.Count)
            {
                // Uses a threshold of ±2 here, not the ±3 of HeartWord. The salt is seed plus
                // chapter, so each chapter gets its own fixed line.
                var line = Heart >= 2 ? Pick(th.OnMerciful, c.Seed + i) : Heart <= -2 ? Pick(th.OnRuthless, c.Seed + i) : Pick(th.Taunts, c.Seed + i);
                // The villain's answer is placeholder-filled for this place.
                sb.Append(Fill(line, c, realm));
                // the villain's fear, on alternate chapters
                try { var fear = FefDmPersona.FearLine(); if (fear.Length > 0 && ((i % 2 == 1) || TestServer)) sb.Append(" ").Append(fear); } catch { }
                // the twist lands once, after the middle chapter
                var half = Mathf.Max(1, c.Chapters.Count / 2);
                // half is at least 1, from integer division: with 5 chapters it is 2, so the twist
                // follows chapter index 1. The "twist" flag makes it happen only once per
                // campaign.
                if (i + 1 == half && TI("twist") == 0) { ServerSet(Mem, "twist", "1"); var tw = Fill(Pick(th.Twists, c.Seed + "/twist"), c, realm); FefStory.Later(36f, () => { FefDm.Announce("The story turns. " + tw); Journal("CAMPAIGN", "Revelation: " + tw); }); }
                // Lore grows with progress and never falls. With 5 chapters, (i+1)*3/5 gives 0
                // after chapter 0, 1 after chapter 1 and 2 from chapter 3 on.
                ServerSet(Mem, "lore", Mathf.Max(TI("lore"), Mathf.Min(2, (i + 1) * 3 / Mathf.Max(1, c.Chapters.Count))).ToString(CultureInfo.InvariantCulture));
            }
            var beat = sb.ToString().Trim();
            // The beat is announced and journalled after FefStory.Later(24f).
            LastBeat = beat; FefStory.Later(24f, () => { FefDm.Announce(beat); Journal("CAMPAIGN", beat); });
            FefRealmPlus.Dirty();
        }

        /// <summary>
        /// Lowercases only the first character, so a deed reads well mid-sentence.
        /// </summary>
        private static string LowerFirst(string s) { return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1); }

        /// <summary>The campaign's ENDING, by the party's tally: spared/recruited the villain (and a big mercy), killed them, or anything between.</summary>
        public static string Ending(RCampaign c)
        {
            // Picks the campaign's ending text from how the lair was resolved, or else from the
            // party's heart.
            var th = ThemeOf(c);
            var lair = c.Chapters.Count > 0 ? c.Chapters[c.Chapters.Count - 1].Realm : null;
            // The way the lair was resolved, written by ServerResolve.
            var res = G(lair, "tl_res");
            // A resolved lair decides first. spared and recruited give the merciful end, and
            // bribed gives the ruthless one. Otherwise a heart of ±3 chooses, and anything in
            // between gives the balanced end.
            var text = res == "spared" || res == "recruited" ? th.EndMercy
                : res == "bribed" ? th.EndRuthless
                : Heart >= 3 ? th.EndMercy : Heart <= -3 ? th.EndRuthless : th.EndBalanced;
            // a bribed end gets the bards' verdict
            var bribe = res == "bribed" ? " And the bargain the heroes struck with " + VFirst(c) + " in the end is a thing the bards argue about to this day." : "";
            // The ending always closes with the party's epithet.
            var sb = Fill(text, c) + bribe + " They were remembered as " + Epithet() + ".";
            return sb;
        }

        // ===== status =====

        public static string StatusText()
        {
            // Text shown when there is no campaign.
            var c = FefRealmPlus.Campaign;
            if (c == null) return "No campaign is running.";
            var th = ThemeOf(c);
            var sb = new StringBuilder();
            sb.AppendLine(c.Name + " - " + th.Name + " (" + th.Mood + "): " + Fill(th.Tagline, c));
            sb.AppendLine("The party: " + Epithet() + " (" + HeartWord + "); deeds " + Deeds().Count + " - mercy " + Tally("mercy") + ", cruelty " + Tally("cruel") + ", good " + Tally("good") + ", evil " + Tally("evil") + ", law " + Tally("lawful") + ", chaos " + Tally("chaotic") + ", greed " + Tally("greed") + ", bravery " + Tally("brave") + ".");
            for (int i = 0; i < c.Chapters.Count; i++)
            {
                var sp = SpineOf(c, i); var ch = c.Chapters[i];
                // Marks the current chapter, won chapters and chapters still ahead.
                sb.Append(i == c.Current ? "  [now] " : ch.Done ? "  [won] " : "  [   ] ").Append(ch.Title);
                // Stages are shown only for chapters reached so far.
                if (i <= c.Current)
                {
                    sb.Append(" - " + StageNames[Mathf.Clamp(Stage(ch.Realm), 0, 4)]);
                }
                if (i == c.Current && sp != null)
                {
                    // Only the current chapter shows its lead, witness and errand, or the waiting
                    // villain in the lair.
                    sb.Append(sp.Lair ? "; " + c.Villain + " waits" : "; lead " + sp.LeadName + (sp.WitnessName != null ? ", witness " + sp.WitnessName : "") + (sp.ErrandRealm != null ? ", the way in: " + sp.ErrandNpc + " in " + FefRealmPlus.RealmName(sp.ErrandRealm) : ""));
                    if (IsHeld(ch.Realm)) sb.Append(" (the threat is waiting for the party to find it)");
                }
                sb.Append('\n');
            }
            // Returners that have not been met yet.
            var rs = Returners().Where(r => !r.Done).ToList();
            if (rs.Count > 0) sb.AppendLine("Still out there: " + string.Join(", ", rs.Select(r => r.Name + " (" + (r.Kind == "ally" ? "owes you" : "a grudge") + ")").ToArray()));
            var ts = Threads().Where(t => !t.Done).ToList();
            if (ts.Count > 0) sb.AppendLine("Personal threads: " + string.Join("; ", ts.Select(t => t.Who + " - " + t.Text).ToArray()));
            sb.Append(ItemsText());
            // The trailing newline is trimmed off the relic list.
            return sb.ToString().TrimEnd();
        }

        /// <summary>What an AI DM should weave in.</summary>
        public static string BriefForAi()
        {
            // An empty brief without a campaign.
            var c = FefRealmPlus.Campaign; if (c == null) return "";
            var th = ThemeOf(c); var sp = Current;
            var sb = new StringBuilder();
            // The villain's motive is picked by the campaign seed, so it stays the same for the
            // whole campaign.
            sb.AppendLine("Story: theme " + th.Name + " (" + th.Mood + "). Villain's truth (DM only): " + Fill(Pick(th.Motives, c.Seed), c) + " Their servants: " + th.Agents + ". The relic: " + th.Mac + ".");
            // Lore 0, 1 and 2 read the theme's Lore1, Lore2 and Lore3 pools.
            sb.AppendLine("Lore the townsfolk know now (level " + TI("lore") + "/2): " + Fill(Pick(TI("lore") >= 2 ? th.Lore3 : TI("lore") >= 1 ? th.Lore2 : th.Lore1, c.Seed), c));
            if (sp != null)
            {
                var realm = sp.Realm;
                sb.Append("This chapter: stage " + Stage(realm) + " (" + StageNames[Mathf.Clamp(Stage(realm), 0, 4)] + "). ");
                // The lair has no lead, witness or holdout worth naming.
                if (!sp.Lair)
                {
                    sb.Append("Lead (quest giver): " + sp.LeadName + " the " + sp.LeadRole + ". Witness: " + (sp.WitnessName ?? "none") + ". Holdout (hides something): " + (sp.HoldoutName ?? "none") + ". The threat hides at the " + sp.Building + ". ");
                }
                if (sp.ErrandRealm != null) sb.Append("Errand: " + sp.ErrandNpc + " in " + FefRealmPlus.RealmName(sp.ErrandRealm) + " knows the way in. ");
                // The relic's state is clamped to the six ItemStates names.
                if (sp.Piece != null) sb.Append("Relic piece: " + sp.Piece + " (" + ItemStates[Mathf.Clamp(ItemState(sp.RelicId), 0, 5)] + ", lies at the " + sp.RelicBuilding + " in " + FefRealmPlus.RealmName(sp.RelicRealm) + "). ");
                // Writes an empty line when nothing is held.
                sb.AppendLine(IsHeld(realm) ? "The threat is held back until the party finds the trail (reveal_lead releases it)." : "");
            }
            sb.AppendLine("The party is known as " + Epithet() + " (" + HeartWord + ", heart " + Heart + "). Relic pieces carried: " + Carried(c) + "/" + PiecesForRedemption(c) + " needed for a peaceful ending.");
            // The last five deeds at most.
            var ds = Deeds().Skip(Math.Max(0, Deeds().Count - 5)).ToList();
            if (ds.Count > 0) sb.AppendLine("Recent deeds: " + string.Join("; ", ds.Select(d => (d.Who.Length > 0 ? d.Who + ": " : "") + d.Text + " [" + d.Tags + "]").ToArray()));
            var rs = Returners().Where(r => !r.Done).ToList();
            if (rs.Count > 0) sb.AppendLine("Coming back later: " + string.Join(", ", rs.Select(r => r.Name + " (" + r.Kind + ")").ToArray()));
            var ts = Threads().Where(t => !t.Done).ToList();
            if (ts.Count > 0) sb.AppendLine("Personal threads: " + string.Join("; ", ts.Select(t => t.Who + " wants: " + t.Text).ToArray()));
            return sb.ToString().TrimEnd();
        }

        // ===== DM controls =====

        public static void Commands()
        {
            // These three only read state and print locally.
            FefAdmin.Add("tale", "The campaign's story: theme, the party's name and deeds, each chapter's stage, relics, people who'll come back, personal threads.", false).Local = a => FefAdmin.Out(StatusText());
            FefAdmin.Add("tale items", "The pieces of the campaign's relic: which you've heard of, where they lie, and which the party carries.", false).Local = a => FefAdmin.Out(ItemsText());
            FefAdmin.Add("tale deeds", "Every deed the party has done in this campaign, with its tags.", false).Local = a =>
            {
                var ds = Deeds();
                FefAdmin.Out(ds.Count == 0 ? "No deeds yet." : string.Join("\n", ds.Select(x => "Ch " + (x.Chapter + 1) + ": " + (x.Who.Length > 0 ? x.Who + " - " : "") + x.Text + " [" + x.Tags + "]").ToArray()));
            };

            // Runs on the server through FefAdmin.ServerLocal. With no argument it reports the
            // current theme and lists the others.
            var th = FefAdmin.With(FefAdmin.Add("tale theme", "DM: the campaign's theme (fef tale theme <id>): " + string.Join(", ", FefTaleThemes.All.Select(x => x.Id).ToArray()) + ".", true), FefArg.Text, "theme", false);
            th.Local = a => FefAdmin.ServerLocal(th, a);
            th.Server = a =>
            {
                var c = FefRealmPlus.Campaign; if (c == null) return "No campaign.";
                if (a.Length == 0) return "Theme: " + ThemeOf(c).Id + " - " + ThemeOf(c).Name + ". Others: " + string.Join(", ", FefTaleThemes.All.Select(x => x.Id).ToArray());
                var t = FefTaleThemes.Get(a[0].ToLowerInvariant());
                if (t == null) return "No theme called " + a[0] + ". Themes: " + string.Join(", ", FefTaleThemes.All.Select(x => x.Id).ToArray());
                // The seed and theme are written together so ThemeOf accepts the choice. The
                // spines are dropped because hooks, clues and pieces come from the theme.
                ServerSet(Mem, "seed", Clean(c.Seed)); ServerSet(Mem, "theme", t.Id); ForgetSpines();
                return c.Name + " is now " + t.Name + ": " + Fill(t.Tagline, c);
            };

            // Limited to 0..3. Stage 4 comes only from a finished chapter.
            var st = FefAdmin.Range(FefAdmin.With(FefAdmin.Add("tale stage", "DM: set the current chapter's story stage (0 arrived, 1 hooked, 2 on the trail, 3 confronted).", true), FefArg.Int, "stage", true), 0, 3);
            st.Local = a => FefAdmin.ServerLocal(st, a);
            st.Server = a =>
            {
                var sp = Current; if (sp == null) return "No chapter.";
                // The argument is clamped to 0..3 again on the server.
                var n = Mathf.Clamp(FefRep.I(a[0]), 0, 3);
                // A lower stage is written directly, with no side effects. The same or a higher
                // stage goes through ServerStage, where the same stage changes nothing.
                if (n < Stage(sp.Realm)) ServerSet(sp.Realm, "tl_st", n.ToString(CultureInfo.InvariantCulture));
                else ServerStage(sp.Realm, n, "the DM", "");
                return FefRealmPlus.RealmName(sp.Realm) + ": " + StageNames[n] + ".";
            };
        }

        /// <summary>
        /// The last stage change or chapter beat, kept as readable text.
        /// </summary>
        public static string LastBeat = "";
        /// <summary>
        /// Indexed by ItemState. Readers clamp the state into range.
        /// </summary>
        public static readonly string[] ItemStates = { "unknown", "rumoured", "carried", "given to those who needed it", "destroyed", "sold to the enemy" };

        /// <summary>One chapter's story plan.</summary>
        public class Spine
        {
            /// <summary>
            /// The chapter's own place. RelicRealm may point elsewhere.
            /// </summary>
            public string Realm;
            public bool Lair;
            /// <summary>
            /// An index into FefTaleDilemmas.
            /// </summary>
            public int Dilemma;
            public string LeadName, LeadRole, WitnessName, WitnessRole, HoldoutName;
            public string Building, Hook, Clue, Piece;
            public string ErrandRealm, ErrandNpc, ErrandRole;
            public string RelicRealm, RelicBuilding;
            /// <summary>
            /// ServerItem reads the chapter index back from the part after "r".
            /// </summary>
            public string RelicId { get { return "r" + Chapter; } }
            public int Chapter = -1;
            /// <summary>
            /// Indexes into the place's Npcs. -1 means no such person.
            /// </summary>
            public int Lead = -1;
            public int Witness = -1;
            public int Holdout = -1;
        }
    }
}
