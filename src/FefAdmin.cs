/*
 * Runs the fef admin console. A typed line is split into words, matched against the command table,
 * its arguments checked and corrected, and the command is then either run here or, for another
 * player on a server, sent to the server. The server checks the sender against its admin list,
 * finds the named characters and sends each one's game an apply message; that game runs the
 * command on its own local player and routes the result back to whoever typed it. The same table
 * drives tab completion and help, and the config commands read and write the BepInEx config, with
 * admin-only settings broadcast from the server to every client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// The `fef` DM console for a FifthEd table: `fef info <player>`, `fef give
    /// <player> SwordIron 3 2`, `fef token`, `fef level set 9`, `fef feat grant
    /// <player> <feat>`, `fef abilities set <player> str 16`, `fef reset <player>`,
    /// `fef config list|get|set|reset`. Tab autofills the command words and each
    /// argument. Changing somebody else's character needs the host or a server
    /// admin; on a server the line goes to the server, which applies it on the
    /// player's game and sends the result back.
    /// </summary>
    public static partial class FefAdmin
    {
        /// <summary>
        /// Each manual raises one ability; Short is the word fef token accepts, and Prefab builds
        /// the item name from Id.
        /// </summary>
        public static readonly ManualDef[] Manuals =
        {
            new ManualDef { Id = "ManualGainfulExercise", Short = "str", Abil = Abil.STR,
                Name = "Manual of Gainful Exercise", Desc = "A heavy, sweat-stained book of drills and feats of strength." },
            new ManualDef { Id = "ManualQuickness", Short = "dex", Abil = Abil.DEX,
                Name = "Manual of Quickness of Action", Desc = "A slim book of footwork, balance and reflex drills." },
            new ManualDef { Id = "ManualBodilyHealth", Short = "con", Abil = Abil.CON,
                Name = "Manual of Bodily Health", Desc = "A book of diet, endurance and healing lore." },
            new ManualDef { Id = "TomeClearThought", Short = "int", Abil = Abil.INT,
                Name = "Tome of Clear Thought", Desc = "A dense book of memory and logic exercises." },
            new ManualDef { Id = "TomeUnderstanding", Short = "wis", Abil = Abil.WIS,
                Name = "Tome of Understanding", Desc = "A book of intuition, insight and quiet meditation." },
            new ManualDef { Id = "TomeLeadership", Short = "cha", Abil = Abil.CHA,
                Name = "Tome of Leadership and Influence", Desc = "A book on swaying hearts, leading warbands and holding a hall's attention." },
        };

        public const string TomeId = "TomeAdvancement";

        public const string CodexId = "CodexHiddenTalents";

        /// <summary>`fef token` book names (level, feat and the manuals' abilities) to their item prefabs.</summary>
        public static readonly Dictionary<string, string> BookKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The same prefab name as the level entry in BookKinds.
        /// </summary>
        public static string TomePrefab => "FEF_SRD_" + TomeId;

        static FefAdmin()
        {
            // BookKinds is filled in the static constructor, so it is complete before Build or any
            // token command reads it; with the case-insensitive comparer its keys are level, feat
            // and one short ability word per manual.
            BookKinds["level"] = "FEF_SRD_TomeAdvancement";
            BookKinds["feat"] = "FEF_SRD_CodexHiddenTalents";
            foreach (ManualDef manual in Manuals) BookKinds[manual.Short] = manual.Prefab;
        }

        private static ConfigFile s_cfg;

        public static void Init(ConfigFile cfg)
        {
            // The config is stored before Build because config lookups, listing and completion
            // read s_cfg; the root console command is registered last, once the table exists.
            s_cfg = cfg;
            Build();
            CommandManager.Instance.AddConsoleCommand(new FefRootCommand());
        }

        // ---- network -----------------------------------------------------

        public const string RpcReq = "FEF_AdminReq";
        /// <summary>
        /// RpcReq carries a command line from a client to the server; RpcApply carries the original
        /// sender and a line from the server to a target's game; RpcMsg carries reply text back;
        /// RpcCfg pushes one serialized admin-only setting to everyone.
        /// </summary>
        public const string RpcApply = "FEF_AdminApply";
        public const string RpcMsg = "FEF_AdminMsg";
        public const string RpcCfg = "FEF_AdminCfg";

        /// <summary>Registers the admin RPCs and those of the other console modules.</summary>
        public static void RegisterRpcs()
        {
            // Without a routed-RPC instance nothing can be registered yet. An ArgumentException
            // from Register is swallowed so one failed registration does not stop the others or
            // the module registrations below.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<string>(RpcReq, OnReq); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<long, string>(RpcApply, OnApply); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string>(RpcMsg, OnMsg); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string, string>(RpcCfg, OnCfg); } catch (ArgumentException) { }
            FefDm.RegisterRpcs();
            FefParty.RegisterRpcs();
            FefPartyBag.RegisterRpcs();
            FefPartyFar.Register();
            FefRevive.RegisterRpcs();
            FefClassExtras.RegisterRpcs();
            FefTeamwork.RegisterRpcs();
            FefCampaign.RegisterRpcs();
            FefRealm.RegisterRpcs();
            FefRealmWander.RegisterRpcs();
            FefFreeze.RegisterRpcs();
            FefCombat.RegisterRpcs();
            FefCombatPlus.RegisterRpcs();
            FefForcedMove.RegisterRpcs();
            FefWeather.RegisterRpcs();
            FefStory.RegisterRpcs();
            FefRep.RegisterRpcs();
            FefV136Story.RegisterRpcs();
            FefWorld2.RegisterRpcs();
            FefPlanes.RegisterRpcs();
            FefDuel.RegisterRpcs();
            FefRealmPlus.RegisterRpcs();
            FefGames.RegisterRpcs();
            FefServerCheck.RegisterRpcs();
            FefJoinFriend.RegisterRpcs();
        }

        /// <summary>One place for admin output: the console when there is one, and the
        /// capture buffer while a test runs. It also fires <see cref="OnOut"/>, so a mod
        /// can hook any output.</summary>
        public static event Action<string> OnOut;

        public static void Out(string text)
        {
            // Empty text is dropped. The capture buffer gets the raw text while the console gets
            // the localized form, and an exception from an OnOut subscriber is swallowed so it
            // cannot break output.
            if (string.IsNullOrEmpty(text)) return;
            Capture?.AppendLine(text);
            Console.instance?.Print(FefLoc.L(text));
            try { OnOut?.Invoke(text); } catch { }
        }

        /// <summary>Collects output while set (see <see cref="RunForTest"/>).</summary>
        public static StringBuilder Capture;
        /// <summary>Test switch: makes <see cref="IsAdmin"/> report false.</summary>
        public static bool ForceNotAdmin;

        /// <summary>Who may steer somebody else's character: the world host in single
        /// player, and on a server the host or anyone in the server's admin list
        /// (adminlist.txt / ZNet AdminList). Your own characters work for anyone.</summary>
        public static bool IsAdmin()
        {
            // With no ZNet (no network session) the local user counts as admin; otherwise the
            // server, the host or a listed admin passes, and a check that throws counts as no.
            if (ForceNotAdmin) return false;
            ZNet znet = ZNet.instance;
            if (znet == null) return true;
            try { return znet.IsServer() || znet.LocalPlayerIsAdminOrHost(); }
            catch { return false; }
        }

        private static bool IsAdminPeer(long uid)
        {
            // Server-side check of an RPC sender: the server's own UID passes, an unknown peer or
            // one without a socket fails, and otherwise the peer's host name is looked up in the
            // admin list. Any exception is logged and counts as not admin.
            ZNet znet = ZNet.instance;
            if (znet == null) return false;
            if (uid == ZNet.GetUID()) return true;
            ZNetPeer peer = znet.GetPeer(uid);
            if (peer == null || peer.m_socket == null) return false;
            try
            {
                // adminlist.txt may hold an id as Steam_<id> or bare (hosting panels write it bare).
                return AdminListHas(znet.m_adminList.GetList(), peer.m_socket.GetHostName());
            }
            catch (Exception e) { Logger.LogWarning("fef: admin check failed: " + e.Message); return false; }
        }

        private static string BareId(string id)
        {
            // Null becomes empty, spaces are trimmed and a leading Steam_ in any case is cut off
            // (six characters), so "Steam_76" and "76" compare equal.
            id = (id ?? "").Trim();
            return id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? id.Substring(6) : id;
        }

        /// <summary>True when an admin list names this id, written as Steam_&lt;id&gt; or bare; entries
        /// are trimmed, and only a whole, non-empty id matches.</summary>
        public static bool AdminListHas(IEnumerable<string> list, string id)
        {
            // An empty id never matches, even against an empty list entry, because want must have
            // at least one character.
            string want = BareId(id);
            return list != null && want.Length > 0 && list.Any(e => BareId(e) == want);
        }

        /// <summary>True when the RPC came from the server (or, on the server, from itself).</summary>
        private static bool FromServer(long from)
        {
            // On the server only its own UID counts as the server, and on a client only the server
            // peer's UID; with no ZNet nothing does, so apply and config RPCs are then ignored.
            ZNet znet = ZNet.instance;
            if (znet == null) return false;
            if (znet.IsServer()) return from == ZNet.GetUID();
            ZNetPeer server = znet.GetServerPeer();
            return server != null && server.m_uid == from;
        }

        // ---- the `fef` console -------------------------------------------

        public static void Run(string[] args)
        {
            // Null and empty tokens are removed before dispatch, and any exception is printed and
            // logged instead of reaching the game's input handling.
            try { RunInner(args.Where(a => a != null && a.Length > 0).ToArray()); }
            // Never let a console handler exception blow up the game's input.
            catch (Exception e) { Out("fef: " + e.Message); Logger.LogWarning("fef: " + e); }
        }

        /// <summary>Run one `fef ...` line and return what it printed. A leading "fef"
        /// is optional, so the test harness can drive the whole command surface.</summary>
        public static string RunForTest(string line)
        {
            // The previous buffer is saved and restored in finally, so a nested call or an
            // exception leaves the outer capture intact.
            StringBuilder old = Capture;
            Capture = new StringBuilder();
            try
            {
                string[] t = Tokens(line);
                if (t.Length > 0 && t[0].Equals("fef", StringComparison.OrdinalIgnoreCase))
                    t = t.Skip(1).ToArray();
                Run(t);
                return Capture.ToString();
            }
            finally { Capture = old; }
        }

        /// <summary>
        /// Null becomes an empty array; runs of spaces give no empty tokens.
        /// </summary>
        public static string[] Tokens(string line) => (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        public static FefCmd Match(string[] t, out string[] rest)
        {
            // Each command's words are compared with the leading tokens ignoring case, and the
            // match with the most words is kept, so a longer command beats a shorter one it starts
            // with. rest is what follows the matched words, or empty when nothing matches.
            rest = Array.Empty<string>();
            FefCmd best = null;
            foreach (FefCmd c in Cmds) {
                if (t.Length < c.Words.Length) continue;
                bool ok = true;
                for (int i = 0; i < c.Words.Length && ok; i++)
                    ok = c.Words[i].Equals(t[i], StringComparison.OrdinalIgnoreCase);
                if (ok && (best == null || c.Words.Length > best.Words.Length)) best = c;
            }
            if (best != null) rest = t.Skip(best.Words.Length).ToArray();
            return best;
        }

        private static void RunInner(string[] t)
        {
            // A bare fef prints the full help.
            if (t.Length == 0) { Out(HelpText(null)); return; }
            string[] rest;
            FefCmd cmd = Match(t, out rest);

            if (cmd == null) {
                // An unknown line lists the usage of every command whose first word starts with
                // the first token, for example fef lev shows the level commands; with no such
                // command the unknown word is named.
                List<string> near = Cmds.Where(c => c.Words[0].StartsWith(t[0], StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.Usage).Distinct().ToList();
                Out(near.Count > 0 ? "fef: did you mean\n  " + string.Join("\n  ", near) : "fef: unknown command \"" + t[0] + "\". Type fef help.");
                return;
            }
            // Only the minimum count is checked; extra trailing arguments are not rejected, and
            // Normalize leaves those beyond the declared kinds untouched.
            if (rest.Length < cmd.Required) { Out("Usage: " + cmd.Usage + "\n  " + cmd.Help); return; }

            // Normalizing before routing means a line forwarded to the server already carries
            // exact names.
            string err = Normalize(cmd, rest);                 // fix case, catch typos
            if (err != null) { Out("fef: " + err); return; }

            // The command runs here when it has no Player argument, the player was left out, or
            // UseLocal says so. Local takes priority over Apply; Apply then runs on the local
            // character, with the admin check only for admin commands. A command with neither
            // delegate does nothing.
            if (cmd.Target < 0 || cmd.Target >= rest.Length || (cmd.UseLocal != null && cmd.UseLocal(rest))) {
                if (cmd.Local != null) { cmd.Local(rest); return; }
                if (cmd.Apply != null) {
                    Player me = Player.m_localPlayer;
                    if (me == null) { Out("fef: no character loaded."); return; }
                    if (cmd.Admin && !IsAdmin()) { Out("fef: only the host or a server admin can do that."); return; }
                    Out(cmd.Apply(me, rest));
                }
                return;
            }

            string target = rest[cmd.Target];
            Player mine = Player.m_localPlayer;
            // The target counts as yourself when it is me or your own character's name in any
            // case; all counts as yourself only offline, where there are no other players.
            bool mineTarget = target.Equals("me", StringComparison.OrdinalIgnoreCase)
                || (mine != null && target.Equals(mine.GetPlayerName(), StringComparison.OrdinalIgnoreCase));
            bool offline = ZNet.instance == null || ZRoutedRpc.instance == null;

            if (mineTarget || (offline && target.Equals("all", StringComparison.OrdinalIgnoreCase))) {
                if (mine == null) { Out("fef: no character loaded."); return; }
                // Admin commands need admin even on your own character.
                if (cmd.Admin && !IsAdmin()) { Out("fef: only the host or a server admin can change characters."); return; }
                Out(SafeApply(cmd, mine, rest));
                return;
            }
            // Any other target is admin-only, and offline there is nobody else to find.
            if (!IsAdmin()) { Out("fef: only the host or a server admin can target other players."); return; }
            if (offline) { Out("fef: no player named " + target + "."); return; }

            // another player on a server: route it to the server, who applies it there.
            string line = string.Join(" ", cmd.Words.Concat(rest));
            // The whole normalized line, words plus arguments, goes to the server; the result
            // arrives later as an RpcMsg.
            Out("fef: sent to the server (" + target + ")...");
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, line);
        }

        private static string SafeApply(FefCmd cmd, Player p, string[] args)
        {
            // An exception from a command becomes a "failed:" reply plus a logged warning, so it
            // never escapes to the console or RPC caller.
            try { return cmd.Apply(p, args); }
            catch (Exception e) { Logger.LogWarning("fef " + string.Join(" ", cmd.Words) + ": " + e); return "failed: " + e.Message; }
        }

        // ---- server side of a remote command -----------------------------

        private static void OnReq(long sender, string line)
        {
            // Only the server acts on requests. An unmatched line is ignored before the admin
            // check, a non-admin sender gets a refusal, and the arguments are normalized again
            // against the server's own tables.
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return;
            string[] t = Tokens(line);
            string[] rest;
            FefCmd cmd = Match(t, out rest);
            if (cmd == null) return;
            if (!IsAdminPeer(sender)) { Reply(sender, "fef: you are not an admin on this server (adminlist.txt)."); return; }
            string err = Normalize(cmd, rest);
            if (err != null) { Reply(sender, "fef: " + err); return; }

            // Commands with a Server delegate (race and class enable/disable) run entirely on the
            // server; config commands without a player name go to ServerConfig; a command whose
            // target position is missing is dropped without a reply.
            if (cmd.Server != null) { Reply(sender, cmd.Server(rest)); return; }           // server settings
            if (cmd.Words[0] == "config" && (cmd.Target < 0 || rest.Length <= cmd.Target)) { Reply(sender, ServerConfig(cmd, rest)); return; }
            if (cmd.Target < 0 || cmd.Target >= rest.Length) return;     // bad target: stay quiet
            string who = rest[cmd.Target];
            // Targets are online characters whose name equals the argument ignoring case, or every
            // one for all; entries without a name or character are skipped. Each keeps its UserID
            // for routing and its exact name for the rewritten line.
            var targets = new List<KeyValuePair<long, string>>();
            foreach (ZNet.PlayerInfo pi in znet.GetPlayerList())
                if (!string.IsNullOrEmpty(pi.m_name) && !pi.m_characterID.IsNone()
                    && (who.Equals("all", StringComparison.OrdinalIgnoreCase) || pi.m_name.Equals(who, StringComparison.OrdinalIgnoreCase)))
                    targets.Add(new KeyValuePair<long, string>(pi.m_characterID.UserID, pi.m_name));
            // The host's own character may be missing from the player list - add it via the local player.
            Player host = Player.m_localPlayer;
            // On a non-dedicated host the host's own character is added when it matches and is not
            // already listed by UID.
            if (host != null && !znet.IsDedicated() && targets.All(x => x.Key != ZNet.GetUID())
                && (who.Equals("all", StringComparison.OrdinalIgnoreCase) || who.Equals(host.GetPlayerName(), StringComparison.OrdinalIgnoreCase)))
                targets.Add(new KeyValuePair<long, string>(ZNet.GetUID(), host.GetPlayerName()));
            // With no exact match, a partial name is accepted when it is the start of exactly one
            // online player's name; two players sharing it give no match.
            if (targets.Count == 0) {
                var exactMatches = znet.GetPlayerList().Where(pi => !string.IsNullOrEmpty(pi.m_name) && !pi.m_characterID.IsNone()
                    && pi.m_name.StartsWith(who, StringComparison.OrdinalIgnoreCase)).ToList();
                if (exactMatches.Count == 1) targets.Add(new KeyValuePair<long, string>(exactMatches[0].m_characterID.UserID, exactMatches[0].m_name));
            }
            if (targets.Count == 0) { Reply(sender, "fef: no player named " + who + " is online."); return; }
            foreach (var tgt in targets) {
                // Each target gets its own copy of the arguments with the target replaced by its
                // exact name, routed to that character's UserID with the original sender passed
                // along for the reply.
                string[] fixedArgs = (string[])rest.Clone();
                fixedArgs[cmd.Target] = tgt.Value;
                ZRoutedRpc.instance.InvokeRoutedRPC(tgt.Key, RpcApply, sender,
                    string.Join(" ", cmd.Words.Concat(fixedArgs)));
            }
            Logger.LogInfo("fef: admin " + sender + " ran \"" + line + "\" on " + string.Join(", ", targets.Select(x => x.Value)));
        }

        private static void OnApply(long from, long origin, string line)
        {
            // Apply messages that did not come from the server are ignored. The command runs on
            // this game's local player, and the reply is prefixed with that character's name.
            if (!FromServer(from)) return;
            Player me = Player.m_localPlayer;
            if (me == null) { Reply(origin, "fef: that player has no character loaded right now."); return; }
            string[] t = Tokens(line), rest;
            FefCmd cmd = Match(t, out rest);
            // The line is not normalized again here; the server already made it exact before
            // sending.
            if (cmd == null || cmd.Apply == null) return;
            string msg = SafeApply(cmd, me, rest);
            Reply(origin, me.GetPlayerName() + ": " + msg);
            // an admin changed somebody else's sheet - say so where they'll see it
            if (cmd.Admin && origin != ZNet.GetUID() && !string.IsNullOrEmpty(msg))
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Admin: " + msg));
            Logger.LogInfo("fef: applied \"" + line + "\" from an admin: " + msg);
        }

        /// <summary>
        /// Prints a routed reply into this console and, while set, the capture buffer.
        /// </summary>
        private static void OnMsg(long from, string text) { Out(text); }

        private static void OnCfg(long from, string key, string value)
        {
            // Only server-sent values for admin-only entries are applied, so the broadcast never
            // touches a player's own settings; a value the entry cannot take is logged and
            // skipped.
            if (!FromServer(from)) return;
            ConfigEntryBase e = Entry(key);
            if (e == null || !IsAdminOnly(e)) return;
            try { e.SetSerializedValue(value); }
            catch (Exception ex) { Logger.LogWarning("fef: config " + key + ": " + ex.Message); }
        }

        private static void Reply(long uid, string text)
        {
            // Offline the reply is printed here instead of routed; null is sent as empty text,
            // which Out then skips.
            if (ZRoutedRpc.instance == null) { Out(text); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcMsg, text ?? "");
        }

        // ---- tab completion ----------------------------------------------

        /// <summary>Candidates for an unfinished line, given what's already typed:
        /// command words first, then the next argument's options - names, race,
        /// class, subclass, background, steps, abilities, settings...</summary>
        public static List<string> Complete(string[] t)
        {
            // The last token is the word being typed; the ones before it must be a prefix of some
            // command's words followed by its arguments. Candidates are not narrowed by the
            // partial word here; empties and case-insensitive duplicates are removed at the end.
            var res = new List<string>();
            if (t == null || t.Length == 0) t = new[] { "" };
            int n = t.Length - 1;                       // the word being typed
            string[] done = t.Take(n).ToArray();        // everything before it

            foreach (FefCmd c in Cmds) {
                // is `done` a prefix of this command (its words, then its args)?
                bool ok = true;
                // Tokens past the command's own words only need to fit within its argument count;
                // their text is not checked.
                for (int i = 0; i < done.Length && ok; i++) {
                    if (i < c.Words.Length) ok = c.Words[i].Equals(done[i], StringComparison.OrdinalIgnoreCase);
                    else ok = (i - c.Words.Length) < c.Args.Length;
                }
                if (!ok) continue;

                // Example: done = [level] and n = 1 offers the second word of every level command.
                if (n < c.Words.Length) { res.Add(c.Words[n]); continue; }   // next command word
                int ai = n - c.Words.Length;                                  // which argument
                // Past the last declared argument nothing is offered.
                if (ai >= c.Args.Length) continue;
                res.AddRange(Options(c, ai, done.Skip(c.Words.Length).ToArray()));
            }
            return res.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The first token (the root command) is dropped and empty tokens are kept, so a trailing
        /// space yields an empty last word and completion moves on: "fef level " becomes [level,
        /// ""].
        /// </summary>
        public static List<string> CompleteLine(string line) =>
            Complete((line ?? "").Split(new[] { ' ' }).Skip(1).ToArray());

        private static IEnumerable<string> Options(FefCmd c, int ai, string[] argsSoFar)
        {
            switch (c.Args[ai]) {
                // For commands built by With, a Player argument makes Target at least 0, so all is
                // always offered there.
                case FefArg.Player:    return PlayerNames(c.Admin || c.Target >= 0);
                case FefArg.Item:      return ItemNames();
                case FefArg.Book:      return new[] { "level", "feat", "str", "dex", "con", "int", "wis", "cha" };
                // A span over 30 offers only the two ends; otherwise every value, for example
                // featslot set gives -4 to 20, 25 choices.
                case FefArg.Int:       return c.IntMax - c.IntMin > 30 ? new[] { c.IntMin.ToString(), c.IntMax.ToString() }
                                            : Enumerable.Range(c.IntMin, c.IntMax - c.IntMin + 1).Select(i => i.ToString(CultureInfo.InvariantCulture));
                case FefArg.Race:      return RaceIds();
                case FefArg.RaceOrAll: return new[] { "all" }.Concat(FefAllowed.RaceIds());
                case FefArg.SkillOrAbil: return FefDm.SkillOrAbil();
                case FefArg.Creature:  return FefDm.Creatures();
                case FefArg.Difficulty: return FefDm.Difficulties;
                case FefArg.TimeOfDay:  return FefDm.Times;
                case FefArg.ClassOrAll: return new[] { "all" }.Concat(FefAllowed.ClassIds());
                case FefArg.Class:     return ClassDefs.All.Select(d => d.Id);
                case FefArg.Subclass:  return SubclassDefs.All.Select(d => d.Id);
                case FefArg.Background: return FairyBackgrounds.All.Select(d => d.Id);
                case FefArg.Deity:     return FairyDeities.All.Select(d => d.Id);
                case FefArg.Alignment: return FefAlignment.Codes;
                case FefArg.Feat:      return Enum.GetNames(typeof(FairyFeat));
                case FefArg.Boss:      return Enum.GetNames(typeof(BossKey));
                case FefArg.Abil:      return Enum.GetNames(typeof(Abil));
                case FefArg.Reaction:  return FefReactions.All;
                case FefArg.OnOff:     return new[] { "on", "off" };
                case FefArg.ConfigKey: return ConfigKeys();
                // The value options come from the setting named by the argument just before this
                // one.
                case FefArg.ConfigValue: return ai > 0 && ai - 1 < argsSoFar.Length ? ValueOptions(Entry(argsSoFar[ai - 1])) : Enumerable.Empty<string>();
                case FefArg.Command:   return Cmds.Select(x => x.Words[0]);
                // The filter offers the config section names.
                case FefArg.Filter:    return s_cfg == null ? Enumerable.Empty<string>() : s_cfg.Keys.Select(k => k.Section).Distinct();
                case FefArg.Realm:     return FefRealm.RealmWords();
                case FefArg.Lock:      return FefRealm.LockWords();
                default:               return Enumerable.Empty<string>();
            }
        }

        public static List<string> PlayerNames(bool withAll = true)
        {
            // me always leads and all follows when asked for; then come roster names and every
            // loaded Player's name, deduplicated ignoring case. A failure while reading them is
            // swallowed and keeps what was gathered so far.
            var names = new List<string> { "me" };
            if (withAll) names.Add("all");
            try {
                if (ZNet.instance != null)
                    foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                        if (!string.IsNullOrEmpty(p.m_name)) names.Add(p.m_name);
                // On single/server the roster can be empty while the local character is live -
                // include them so autofill/targeting still works.
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && !string.IsNullOrEmpty(p.GetPlayerName())) names.Add(p.GetPlayerName());
            } catch { }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<string> ItemNames()
        {
            // The sorted list of item prefab names is cached and rebuilt only when ObjectDB's item
            // count differs from the cached count.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return new List<string>();
            if (s_items == null || s_itemsCount != db.m_items.Count) {
                s_itemsCount = db.m_items.Count;
                s_items = db.m_items.Where(g => g != null && g.GetComponent<ItemDrop>() != null).Select(g => g.name)
                    .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            return s_items;
        }
        private static List<string> s_items;
        private static int s_itemsCount = -1;

        /// <summary>
        /// Human and Fairy come before the RaceDefs ids; race set stores Human as no race.
        /// </summary>
        private static IEnumerable<string> RaceIds() => new[] { "Human", "Fairy" }.Concat(RaceDefs.All.Select(r => r.Id));

        // ---- validation / prefixing --------------------------------------

        /// <summary>Check and fix the typed args in place (exact case from the
        /// choices). Returns an error, or null.</summary>
        private static string Normalize(FefCmd c, string[] a)
        {
            // Walks the typed arguments alongside the declared kinds, replacing each with its
            // exact spelling in place, and returns the first problem found. Arguments beyond the
            // declared kinds and kinds without a case here pass unchanged.
            for (int i = 0; i < a.Length && i < c.Args.Length; i++) {
                string v = a[i];
                string err = null;
                switch (c.Args[i]) {
                    case FefArg.Int:
                        if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return c.ArgNames[i] + " must be a number: " + v;
                        // The range is enforced only when IntMax is above IntMin.
                        if (c.IntMax > c.IntMin && (n < c.IntMin || n > c.IntMax))
                            return c.ArgNames[i] + " must be " + c.IntMin + "-" + c.IntMax + ".";
                        break;
                    case FefArg.Item: {
                        string exact = ResolveItem(v);
                        if (exact == null) return "unknown item \"" + v + "\" (use the prefab name, e.g. SwordIron or FEF_SRD_PotionHealing; Tab cycles through them).";
                        a[i] = exact;
                        break; }
                    // A number in the book slot is left alone for the token handler to treat as a
                    // level-book count.
                    case FefArg.Book: if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _)) err = ResolveArg(a, i, v, "book (level, feat, str, dex, con, int, wis, cha)", BookKinds.Keys); break;
                    case FefArg.Race: err = ResolveArg(a, i, v, "race", RaceIds()); break;
                    case FefArg.RaceOrAll: err = ResolveArg(a, i, v, "race", new[] { "all" }.Concat(FefAllowed.RaceIds())); break;
                    case FefArg.SkillOrAbil: err = ResolveArg(a, i, v, "skill or ability", FefDm.SkillOrAbil()); break;
                    case FefArg.Creature: err = ResolveArg(a, i, v, "creature", FefDm.Creatures()); break;
                    case FefArg.Difficulty: err = ResolveArg(a, i, v, "difficulty (easy, medium, hard, deadly)", FefDm.Difficulties); break;
                    case FefArg.TimeOfDay: err = ResolveArg(a, i, v, "time of day", FefDm.Times); break;
                    case FefArg.Number: if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float _)) return c.ArgNames[i] + " must be a number: " + v; break;
                    // Class and feat text first passes through FairySrdMigration's mapping, then
                    // must equal a known id ignoring case; the error quotes what was typed, not
                    // the mapped text.
                    case FefArg.ClassOrAll: err = ResolveArg(a, i, FairySrdMigration.MapClass(v), "class", new[] { "all" }.Concat(FefAllowed.ClassIds())); break;
                    case FefArg.Class:     err = ResolveArg(a, i, FairySrdMigration.MapClass(v), "class", ClassDefs.All.Select(d => d.Id)); break;
                    case FefArg.Subclass:  err = ResolveArg(a, i, v, "subclass", SubclassDefs.All.Select(d => d.Id)); break;
                    case FefArg.Background: err = ResolveArg(a, i, v, "background", FairyBackgrounds.All.Select(d => d.Id)); break;
                    case FefArg.Deity: err = ResolveArg(a, i, v, "deity", FairyDeities.All.Select(d => d.Id)); break;
                    case FefArg.Alignment: err = ResolveArg(a, i, v, "alignment", FefAlignment.Codes); break;
                    case FefArg.Feat:      err = ResolveArg(a, i, FairySrdMigration.MapFeat(v), "feat", Enum.GetNames(typeof(FairyFeat))); break;
                    case FefArg.Boss:      err = ResolveArg(a, i, v, "boss", Enum.GetNames(typeof(BossKey))); break;
                    case FefArg.Abil:      err = ResolveArg(a, i, v, "ability", Enum.GetNames(typeof(Abil))); break;
                    case FefArg.Reaction:  err = ResolveArg(a, i, v, "reaction", FefReactions.All); break;
                    case FefArg.OnOff:     err = ResolveArg(a, i, v, "on/off", new[] { "on", "off" }); break;
                    // A config key is resolved through Entry's lookups and rewritten to the full
                    // Section.Key, so later Entry calls find it on the first pass.
                    case FefArg.ConfigKey:
                        ConfigEntryBase e = Entry(v);
                        if (e == null) return "unknown setting \"" + v + "\" (fef config list shows them all).";
                        a[i] = KeyOf(e);
                        break;
                }
                if (err != null) return err;
            }
            return null;
        }

        /// <summary>Exact `fef give` item name: the prefab itself, a case-insensitive
        /// match, or the name with the FEF_SRD_ prefix added.</summary>
        public static string ResolveItem(string v)
        {
            // Tries the exact prefab, then a case-insensitive name, then the name with FEF_SRD_ in
            // front, so PotionHealing finds FEF_SRD_PotionHealing.
            ObjectDB db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(v)) return null;
            GameObject p = db.GetItemPrefab(v);
            if (p != null) return p.name;
            string found = ItemNames().FirstOrDefault(n => n.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            return ItemNames().FirstOrDefault(n => n.Equals("FEF_SRD_" + v, StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveArg(string[] a, int i, string v, string what, IEnumerable<string> cands)
        {
            // Only a whole match ignoring case is accepted, never a partial one; on success a[i]
            // takes the candidate's own spelling.
            string exact = cands.FirstOrDefault(x => x.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (exact == null) return "unknown " + what + " \"" + a[i] + "\". Press Tab to see the choices.";
            a[i] = exact;
            return null;
        }

        // ---- config entries ----------------------------------------------

        /// <summary>"Section.Key" - the key name printed under [section] in the .cfg.</summary>
        public static string KeyOf(ConfigEntryBase e) => e.Definition.Section + "." + e.Definition.Key;

        /// <summary>Console form: Short(section).Key.</summary>
        public static string ConsoleKey(ConfigEntryBase e) => FefCfg.Short(e.Definition.Section) + "." + e.Definition.Key;

        /// <summary>Tab-complete: Short(section).Key (the console form).
        /// Entry() still accepts the full Section.Key too.</summary>
        public static IEnumerable<string> ConfigKeys()
        {
            // Without a config there are no keys to offer.
            if (s_cfg == null) return Enumerable.Empty<string>();
            return s_cfg.Keys.Select(k => FefCfg.Short(k.Section) + "." + k.Key)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
        }

        public static ConfigEntryBase Entry(string key)
        {
            // Lookup order: full Section.Key, then the short console form, then a renamed
            // setting's new name, then a bare key that exactly one section has. The recursion only
            // follows a name different from the one asked for.
            if (s_cfg == null || string.IsNullOrEmpty(key)) return null;
            foreach (ConfigDefinition d in s_cfg.Keys)
                if ((d.Section + "." + d.Key).Equals(key, StringComparison.OrdinalIgnoreCase)) return s_cfg[d];
            foreach (ConfigDefinition d in s_cfg.Keys)
                if ((FefCfg.Short(d.Section) + "." + d.Key).Equals(key, StringComparison.OrdinalIgnoreCase)) return s_cfg[d];
            // Accept the old name of a setting that was renamed
            string nu = FefCfg.NewName(key);
            if (nu != null && !nu.Equals(key, StringComparison.OrdinalIgnoreCase)) return Entry(nu);
            // and a bare key name, if it's unambiguous
            var byKey = s_cfg.Keys.Where(k => k.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            return byKey.Count == 1 ? s_cfg[byKey[0]] : null;
        }

        public static bool IsAdminOnly(ConfigEntryBase e) =>
            e?.Description?.Tags != null && e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.IsAdminOnly);

        /// <summary>Tab choices for a setting's value: true/false, enum names, the
        /// acceptable list, key names, or the current and default values.</summary>
        private static IEnumerable<string> ValueOptions(ConfigEntryBase e)
        {
            // For a type with none of the fixed choices, the current and default serialized values
            // are offered, merged when they are equal.
            if (e == null) return Enumerable.Empty<string>();
            Type type = e.SettingType;
            if (type == typeof(bool)) return new[] { "true", "false" };
            if (type.IsEnum) return Enum.GetNames(type);
            if (e.Description?.AcceptableValues is AcceptableValueList<string> list) return list.AcceptableValues;
            if (type == typeof(KeyboardShortcut)) return Enum.GetNames(typeof(KeyCode));
            var values = new List<string> { e.GetSerializedValue() };
            try { values.Add(TomlTypeConverter.ConvertToString(e.DefaultValue, type)); } catch { }
            return values.Distinct();
        }

        /// <summary>A setting's serialized value onto the live entry. Returns an error,
        /// or null on success. Handles bool, ints, KeyboardShortcut ("Ctrl + K") and
        /// the setting's acceptable values.</summary>
        public static string SetValue(ConfigEntryBase e, string raw)
        {
            try {
                // A shortcut typed as Ctrl+K is rewritten with single spaces around each plus
                // before conversion. Conversion and validation errors both come back as text, and
                // the entry keeps its old value.
                if (e.SettingType == typeof(KeyboardShortcut)) raw = string.Join(" + ", raw.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                object o = TomlTypeConverter.ConvertToValue(raw, e.SettingType);
                if (e.Description?.AcceptableValues != null && !e.Description.AcceptableValues.IsValid(o))
                    return "not an allowed value for " + KeyOf(e) + ": " + raw
                        + " (" + e.Description.AcceptableValues.ToDescriptionString().Replace("# ", "") + ")";
                // Assigning BoxedValue changes the live entry.
                e.BoxedValue = o;
                return null;
            }
            catch (Exception ex) { return "can't use \"" + raw + "\" for " + KeyOf(e) + " (" + e.SettingType.Name + "): " + ex.Message; }
        }

        private static string Describe(ConfigEntryBase e) =>
            ConsoleKey(e) + " = " + e.GetSerializedValue() + (IsAdminOnly(e) ? "   (server)" : "");

        // ---- `fef config ...` --------------------------------------------

        /// <summary>list / get / set / reset - handled on this machine.</summary>
        private static void ConfigLocal(FefCmd cmd, string[] a)
        {
            // s_cfg must have been set by Init; list filters on both the full and the console form
            // of each key.
            string op = cmd.Words[1];
            if (op == "list") {
                string filter = a.Length > 0 ? a[0] : "";
                var lines = s_cfg.Keys.Select(k => s_cfg[k])
                    .Where(e => filter.Length == 0 || KeyOf(e).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                                || ConsoleKey(e).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(KeyOf, StringComparer.OrdinalIgnoreCase).Select(Describe).ToList();
                Out(lines.Count == 0 ? "fef config: nothing matches \"" + filter + "\"."
                    : "Settings" + (filter.Length > 0 ? " matching \"" + filter + "\"" : "") + " (" + lines.Count + "):\n  "
                      + string.Join("\n  ", lines) + "\n(server) = admin-only, same for everyone on a server. fef config get <key> shows the description.");
                return;
            }
            // Entry is non-null here because Normalize already resolved the key argument to its
            // full name.
            ConfigEntryBase e = Entry(a[0]);
            if (op == "get") {
                Out(Describe(e) + "\n  "
                    + (e.Description?.Description ?? "").Replace("\n", "\n  ")
                    + "\n  Default: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)
                    + (e.Description?.AcceptableValues != null ? "\n  " + e.Description.AcceptableValues.ToDescriptionString().Replace("# ", "") : ""));
                return;
            }
            // reset writes the serialized default back through the same path as set.
            string raw = op == "reset" ? TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType) : a[1];
            Out(SetConfig(e, raw));
        }

        /// <summary>Set on this machine, or ask the server - for server-wide settings.</summary>
        public static string SetConfig(ConfigEntryBase e, string raw)
        {
            // Admin-only settings need admin and are set here when offline or on the server,
            // otherwise forwarded as a config set line that OnReq passes to ServerConfig. Other
            // settings are set only on this machine.
            if (e == null) return "fef: unknown setting.";
            if (IsAdminOnly(e)) {
                if (!IsAdmin()) return "fef: " + ConsoleKey(e) + " is a server setting - only the host or a server admin can change it.";
                if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer()) return ServerSet(e, raw);
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, "config set " + ConsoleKey(e) + " " + raw);
                return "fef: sent to the server...";
            }
            string err = SetValue(e, raw);
            return err == null ? "Set " + Describe(e) : "fef: " + err;
        }

        public static string DefaultRaw(ConfigEntryBase e) => TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);

        private static string ServerConfig(FefCmd cmd, string[] a)
        {
            // Only set and reset change anything on the server; list and get get "nothing to do".
            ConfigEntryBase e = Entry(a[0]);
            if (e == null) return "fef: unknown setting.";
            string op = cmd.Words[1];
            if (op != "set" && op != "reset") return "fef: nothing to do.";
            string raw = op == "reset" ? TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType) : a[1];
            return ServerSet(e, raw);
        }

        private static string ServerSet(ConfigEntryBase e, string raw)
        {
            // After a successful set, an admin-only value is broadcast to everyone, where OnCfg
            // applies it; the "for everyone" note appears only in a networked, non-single-player
            // game.
            string err = SetValue(e, raw);
            if (err != null) return "fef: " + err;
            if (IsAdminOnly(e) && ZRoutedRpc.instance != null && ZNet.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCfg, KeyOf(e), e.GetSerializedValue());
            return "Set " + Describe(e) + (IsAdminOnly(e) && ZNet.instance != null && !ZNet.IsSinglePlayer ? " - for everyone on the server." : "");
        }

        private static string ConfigOnTarget(FefCmd cmd, Player p, string[] a)
        {
            // Runs on the named player's game. Server settings are refused there; SetValue returns
            // null on success, so the reply then falls back to describing the setting.
            ConfigEntryBase e = Entry(a[0]);
            if (e == null) return "unknown setting.";
            if (IsAdminOnly(e)) return KeyOf(e) + " is a server setting; leave the player name off.";
            return SetValue(e, cmd.Words[1] == "reset" ? TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType) : a[1]) ?? "your setting " + Describe(e);
        }

        // ---- commands that need the server -------------------------------

        /// <summary>Runs a server command here when this is the server (or offline),
        /// otherwise sends it there. Only the host or a server admin.</summary>
        internal static void ServerLocal(FefCmd cmd, params string[] a)
        {
            // Needs admin; the Server delegate runs here when offline or on the server, otherwise
            // the line goes to OnReq on the server.
            if (!IsAdmin()) { Out("fef: only the host or a server admin (the DM) can change that."); return; }
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ZNet.instance.IsServer()) { Out(cmd.Server(a)); return; }
            Out("fef: sent to the server...");
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, string.Join(" ", cmd.Words.Concat(a)));
        }

        private static string ServerAllow(bool race, bool on, string id)
        {
            // FefAllowed.Set returns only the entries it actually changed, so only those are
            // broadcast, and an empty list gives the nothing-changed reply; the listing shows the
            // resulting state.
            List<ConfigEntry<bool>> changed = FefAllowed.Set(race, id, on);
            if (ZRoutedRpc.instance != null && ZNet.instance != null)
                foreach (ConfigEntry<bool> e in changed)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCfg, KeyOf(e), e.GetSerializedValue());
            string what = race ? "race" : "class";
            return (changed.Count == 0
                ? "Nothing changed - " + (id == "all" ? "every " + what : id) + " was already " + (on ? "on" : "off") + "."
                : (on ? "Turned on: " : "Turned off: ") + string.Join(", ", changed.Select(x => x.Definition.Key)) + ".")
                + "\n" + FefAllowed.Listing(race)
                + (!on && changed.Count > 0 ? "\nCharacters who already have it keep it (fef " + what + " reset <player> to make them pick again)." : "");
        }

        // ---- help --------------------------------------------------------

        /// <summary>The whole reference, generated from the command table.</summary>
        public static string HelpText(string topic)
        {
            // A null topic lists every command after a header; otherwise only commands whose first
            // word equals the topic.
            List<FefCmd> group = Cmds.Where(c => topic == null || c.Words[0].Equals(topic, StringComparison.OrdinalIgnoreCase)).ToList();
            if (group.Count == 0) return "fef: no command \"" + topic + "\". Type fef help.";
            var sb = new StringBuilder();
            if (topic == null) sb.AppendLine("Fifth Edition Fantasy console. Press Tab to autofill each word; <player> = a name, me, or all.\nChanging characters needs the host, single player, or a server admin. Type fef help <command> for one group.");
            foreach (FefCmd c in group) sb.AppendLine("  " + c.Usage + "  -  " + c.Help);
            return sb.ToString().TrimEnd();
        }

        public class ManualDef
        {
            public string Id;
            public string Name;
            public string Short;
            public string Desc;
            public Abil Abil;
            /// <summary>
            /// Item prefab name built from Id, the same form BookKinds stores for each manual.
            /// </summary>
            public string Prefab => "FEF_SRD_" + Id;
        }
    }

    /// <summary>The console's RPCs (and those of the modules FefAdmin registers) once a game starts.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    public static class FefAdmin_Rpc_Patch
    {
        /// <summary>
        /// Runs after each Game.Start so the handlers exist for the session; a failed repeat
        /// registration is caught inside RegisterRpcs.
        /// </summary>
        private static void Postfix() { FefAdmin.RegisterRpcs(); }
    }
}
