/*
 * Keeps a per-world campaign journal and quest list on the server and mirrors them to clients over
 * routed RPCs. Clients call Log or Request, which send RPCs to the server. The server, or a game
 * with no network, appends stamped lines to a log file, reads them back for journal views and
 * recaps, and answers with RpcLines or RpcQuests. Quest changes are saved to a separate file,
 * written to the journal and broadcast to everyone, and each peer replaces its local Quests copy.
 * RegisterRpcs must run once the routed RPC instance exists, Commands wires the console commands
 * onto these paths, and pins and NPC lines travel the same relay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The shared company log. Every player's action crumb is reported to the
    /// server, which keeps one journal per world in BepInEx/config/FEFCampaign.
    /// Session boundaries fold the crumbs into a recap. Quests and NPC lines are
    /// relayed back to every client. /fef note writes a line in the journal.
    /// </summary>
    public static class FefCampaign
    {
        /// <summary>
        /// RPC names shared by every peer; the same strings are registered in RegisterRpcs and used
        /// when invoking, so changing one side alone leaves a call with no handler.
        /// </summary>
        public const string RpcEvent = "FEF_CampEvent";
        public const string RpcReq = "FEF_CampReq";
        public const string RpcLines = "FEF_CampLines";
        public const string RpcQuests = "FEF_Quests";
        public const string RpcPin = "FEF_Pin";
        public const string RpcNpc = "FEF_Npc";

        /// <summary>
        /// One quest as stored in the quest file and sent on the wire, as the line
        /// "id|done-or-open|text".
        /// </summary>
        public class Quest
        {
            public int Id;
            public bool Done;
            public string Text;
        }

        /// <summary>
        /// Client-side copy of the quest list, replaced whole by UnpackQuests whenever RpcQuests
        /// arrives; the tab and the quest list command read only this.
        /// </summary>
        public static List<Quest> Quests = new List<Quest>();
        /// <summary>
        /// Last journal lines received, oldest first; DrawTab prints them newest first.
        /// </summary>
        public static List<string> JournalCache = new List<string>();
        /// <summary>
        /// Last results kept for other code to read; PinsAdded counts every pin this client has
        /// placed.
        /// </summary>
        public static string LastRecap;
        public static string LastNpc;
        public static int PinsAdded;
        public static Minimap.PinData LastPin;

        /// <summary>
        /// Only the folder path is cached here.
        /// </summary>
        private static string s_dir;
        /// <summary>
        /// Server-side quest cache and the world key it was loaded for, so a world change reloads
        /// from that world's file.
        /// </summary>
        private static List<Quest> s_serverQuests;
        private static string s_serverQuestsKey;
        /// <summary>
        /// Set just before a request by a command or the recap button so the next RpcLines reply is
        /// printed; OnLines clears it after every reply.
        /// </summary>
        private static bool s_printNext;
        /// <summary>
        /// Time.time after which DrawTab requests the journal and quests again.
        /// </summary>
        private static float s_nextAutoRefresh;

        /// <summary>
        /// Builds the file stem from the world name, with file-name-invalid characters turned into
        /// underscores, plus the world UID; e.g. "My:World" with UID 42 gives "My_World_42" where
        /// ':' is invalid. With no ZNet it gives "world_0".
        /// </summary>
        private static string Key()
        {
            ZNet zn = ZNet.instance;
            string name = zn != null ? zn.GetWorldName() : "world";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name + "_" + (zn != null ? zn.GetWorldUID() : 0L);
        }

        private static string Dir()
        {
            // CreateDirectory runs on every call and does nothing if the folder exists, so a
            // deleted folder comes back.
            if (s_dir == null) s_dir = Path.Combine(Paths.ConfigPath, "FEFCampaign");
            Directory.CreateDirectory(s_dir);
            return s_dir;
        }

        /// <summary>
        /// Both paths are recomputed on each access, so they follow the current world.
        /// </summary>
        public static string LogPath => Path.Combine(Dir(), Key() + ".log");
        public static string QuestPath => Path.Combine(Dir(), Key() + ".quests");

        /// <summary>
        /// True with no network at all, so offline use takes the server paths directly.
        /// </summary>
        private static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();

        // ----- writing -----

        private static void ServerAppend(string packed)
        {
            // Only the server writes; a client that falls through to here writes nothing.
            if (!IsServer || string.IsNullOrEmpty(packed)) return;
            try
            {
                // The stamp is "[local date and time | day N] "; Render and BuildRecap find it by
                // the "] " separator and the "| day " marker, so both must stay in this format.
                int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                string stamp = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + " | day " + day + "] ";
                // Newlines are flattened so each crumb stays one file line, which ServerLines and
                // SessionCount count on.
                File.AppendAllText(LogPath, stamp + packed.Replace("\n", " ").Replace("\r", " ") + "\n");
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Campaign journal: " + ex.Message); }
        }

        /// <summary>
        /// Non-blank journal lines in file order, or an empty list if the file is missing or
        /// unreadable.
        /// </summary>
        public static List<string> ServerLines()
        {
            try
            {
                return File.Exists(LogPath)
                    ? File.ReadAllLines(LogPath).Where(l => l.Trim().Length > 0).ToList()
                    : new List<string>();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Loads the quest file once per world key and then returns the same cached list;
        /// ServerQuest edits that list in place and SaveQuests writes it back. Lines that are not
        /// id|state|text with a numeric id are skipped.
        /// </summary>
        private static List<Quest> ServerQuests()
        {
            string key = Key();
            if (s_serverQuests != null && s_serverQuestsKey == key) return s_serverQuests;
            s_serverQuests = new List<Quest>();
            s_serverQuestsKey = key;
            try
            {
                if (File.Exists(QuestPath))
                    foreach (string line in File.ReadAllLines(QuestPath))
                    {
                        // A limit of three keeps any further bars inside the text field.
                        string[] p = line.Split(new[] { '|' }, 3);
                        if (p.Length == 3 && int.TryParse(p[0], out int id))
                            s_serverQuests.Add(new Quest { Id = id, Done = p[1] == "done", Text = p[2] });
                    }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Campaign quests: " + ex.Message); }
            return s_serverQuests;
        }

        /// <summary>
        /// Rewrites the whole quest file from the cached list, in the same line format the loader
        /// and PackQuests use.
        /// </summary>
        private static void SaveQuests()
        {
            try
            {
                File.WriteAllLines(QuestPath, ServerQuests().Select(
                    q => q.Id + "|" + (q.Done ? "done" : "open") + "|" + q.Text));
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Campaign quests: " + ex.Message); }
        }

        /// <summary>
        /// The file's lines joined by newlines, so the whole list fits in one RPC string.
        /// </summary>
        private static string PackQuests()
        {
            return string.Join("\n", ServerQuests().Select(
                q => q.Id + "|" + (q.Done ? "done" : "open") + "|" + q.Text));
        }

        /// <summary>
        /// Builds a new list and swaps it in, so Quests is never half filled; null or empty input
        /// gives an empty list.
        /// </summary>
        private static void UnpackQuests(string s)
        {
            var fresh = new List<Quest>();
            foreach (string line in (s ?? "").Split('\n'))
            {
                string[] p = line.Split(new[] { '|' }, 3);
                if (p.Length == 3 && int.TryParse(p[0], out int id))
                    fresh.Add(new Quest { Id = id, Done = p[1] == "done", Text = p[2] });
            }
            Quests = fresh;
        }

        /// <summary>Record a campaign crumb: "TYPE|f1|f2|..." Clients ask the server.</summary>
        public static void Log(string type, params string[] fields)
        {
            // Bars in each field become slashes and newlines become spaces, so the crumb splits
            // back into the same fields; e.g. Log("NOTE", "X", "a|b") packs "NOTE|X|a/b". This
            // also keeps a logged field from ever containing "SESSION|start|".
            string packed = type + "|" + string.Join("|", fields.Select(
                f => (f ?? "").Replace("|", "/").Replace("\n", " ")));
            // Clients forward the crumb to the server over RpcEvent; the server or an offline game
            // writes it directly.
            if (ZRoutedRpc.instance != null && !IsServer)
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcEvent, packed);
            else ServerAppend(packed);
        }

        /// <summary>One crumb as a readable line.</summary>
        public static string Render(string raw)
        {
            // Strips the "[stamp] " prefix when present, then formats by the type in field 0; e.g.
            // "[T | day 3] DEATH|X|" gives "T | day 3  X died", the empty reason adding no
            // brackets. Unknown types fall back to the unstamped text.
            if (string.IsNullOrEmpty(raw)) return raw;
            string stamp = "", rest = raw;
            int close = raw.IndexOf("] ", StringComparison.Ordinal);
            if (raw.StartsWith("[") && close > 0)
            {
                stamp = raw.Substring(1, close - 1);
                rest = raw.Substring(close + 2);
            }
            string[] f = rest.Split('|');
            // Out-of-range field indices read as empty rather than throwing.
            string F(int i) => i < f.Length ? f[i] : "";
            string text;
            switch (f[0])
            {
                case "BOSS": text = F(2) + " helped defeat " + F(1); break;
                case "LEVEL": text = F(1) + " reached level " + F(2); break;
                case "TITLE": text = F(1) + " earned the title \"" + F(2) + "\""; break;
                case "BOUNTY": text = F(1) + " completed a bounty: " + F(2); break;
                case "DEATH": text = F(1) + " died" + (F(2).Length > 0 ? " (" + F(2) + ")" : ""); break;
                case "REVIVE": text = F(1) + " brought " + F(2) + " back with " + F(3); break;
                case "LOOT": text = F(1) + " dropped " + F(2); break;
                case "PARTY": text = F(1); break;
                case "DM": text = "DM: " + F(1); break;
                case "NPC": text = F(1) + ": " + (F(2).Contains("\"") ? F(2) : "\"" + F(2) + "\""); break;
                case "NOTE": text = F(1) + ": " + F(2); break;
                // A realm job or a caravan guard's pay is one sentence, not act|id|text.
                case "QUEST": text = f.Length < 4 ? F(1) : (F(1) == "add" ? "New quest #" : F(1) == "done" ? "Quest done #" : "Quest removed #") + F(2) + ": " + F(3); break;
                case "CAMPAIGN": text = F(1); break;
                case "REALM": text = F(1); break;
                case "BRAWL": text = F(1); break;
                // Session crumbs are written as SESSION|start|n or SESSION|end|n, so field 2 holds
                // the number.
                case "SESSION": text = "=== Session " + F(2) + (F(1) == "start" ? " started" : " ended") + " ==="; break;
                default: text = rest; break;
            }
            return (stamp.Length > 0 ? stamp + "  " : "") + text;
        }

        /// <summary>
        /// Counts start markers only, so the count equals the number of the latest session.
        /// </summary>
        private static int SessionCount(List<string> lines)
        {
            return lines.Count(l => l.Contains("SESSION|start|"));
        }

        /// <summary>Start or end a session (DM only, checked by the caller). Returns a status line.</summary>
        public static string ServerSession(bool start)
        {
            // n is the number of sessions already started: a start writes n+1 and an end closes
            // session n, whether or not that session already has an end line.
            int n = SessionCount(ServerLines());
            if (start)
            {
                ServerAppend("SESSION|start|" + (n + 1));
                string note = null;
                // A failure in FefPlayByPost.Deliver is logged and only drops its note; the start
                // marker is already written.
                try { note = FefPlayByPost.Deliver(); }
                catch (Exception ex) { Jotunn.Logger.LogWarning("pbp: " + ex.Message); }
                return "Session " + (n + 1) + " started. fef session end prints its recap." + (note != null ? "\n" + note : "");
            }
            if (n == 0) return "No session was started (fef session start).";
            ServerAppend("SESSION|end|" + n);
            return "Session " + n + " ended.\n" + ServerRecap(n);
        }

        /// <summary>
        /// Session 0 or below means the latest; with no sessions at all the whole journal is used
        /// and titled as a campaign recap.
        /// </summary>
        public static string ServerRecap(int session)
        {
            List<string> all = ServerLines();
            int have = SessionCount(all);
            if (session <= 0) session = have; // most recent
            // The lines belonging to that session: after its start, before its end.
            int start = 0, end = all.Count;
            // Counts start markers: the line after the session-th start opens the range, which
            // closes at that session's end marker or at the next start, whichever comes first,
            // else at the journal's end. E.g. lines [start1, A, end1, start2, B] with session 1
            // give start 1 and end 2, so only A.
            if (session > 0)
            {
                int seen = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].Contains("SESSION|start|"))
                    {
                        seen++;
                        if (seen == session) start = i + 1;
                        else if (seen == session + 1) { end = i; break; }
                    }
                    if (seen == session && all[i].Contains("SESSION|end|" + session))
                    { end = i; break; }
                }
            }
            // Max keeps the count from going negative; a number of 0 makes BuildRecap print the
            // campaign title.
            return BuildRecap(all.Skip(start).Take(Math.Max(0, end - start)).ToList(), session,
                session > 0 ? session : 0);
        }

        /// <summary>
        /// Turns any slice of raw journal lines into a bold-marked summary; sections with no
        /// entries are left out.
        /// </summary>
        public static string BuildRecap(List<string> part, int session, int number)
        {
            // Reads the game day from a stamp, e.g. "[T | day 14] ..." gives 14; lines without a
            // parsable day give -1 and are dropped from the range.
            int Day(string l)
            {
                int i = l.IndexOf("| day ", StringComparison.Ordinal),
                    j = i >= 0 ? l.IndexOf(']', i) : -1;
                return i >= 0 && j > i && int.TryParse(l.Substring(i + 6, j - i - 6), out int d) ? d : -1;
            }
            List<int> days = part.Select(Day).Where(d => d >= 0).ToList();
            var sb = new StringBuilder();
            // Splits each line, after its stamp, into fields and keeps those of one type.
            List<string[]> Of(string type) => part.Select(l =>
            {
                int x = l.IndexOf("] ", StringComparison.Ordinal);
                return (x > 0 ? l.Substring(x + 2) : l).Split('|');
            }).Where(f => f[0] == type).ToList();
            // Appends "**label:** a, b" only when at least one item is non-empty.
            void Line(string label, IEnumerable<string> items)
            {
                var x = items.Where(i => !string.IsNullOrEmpty(i)).ToList();
                if (x.Count > 0) sb.Append("**").Append(label).Append(":** ")
                    .Append(string.Join(", ", x)).Append('\n');
            }
            sb.Append("**").Append(number > 0 ? "Session " + number + " recap" : "Campaign recap").Append("**");
            // Day range from the stamps: days 3, 5 and 4 print "(day 3 to 5)", a single day prints
            // "(day 3)".
            if (days.Count > 0)
                sb.Append(" (day ").Append(days.Min()).Append(days.Max() != days.Min() ? " to " + days.Max() : "").Append(")");
            sb.Append('\n');
            // Bosses are grouped by name with their distinct helpers, level-ups keep each player's
            // last level in file order, and deaths show a count above one, e.g. three DEATH lines
            // for X give "X x3".
            Line("Bosses", Of("BOSS").GroupBy(f => F0(f, 1)).Select(g => g.Key + " (" + string.Join(", ", g.Select(f => F0(f, 2)).Distinct()) + ")"));
            Line("Level-ups", Of("LEVEL").GroupBy(f => F0(f, 1)).Select(g => g.Key + " -> " + g.Select(f => F0(f, 2)).Last()));
            Line("Deaths", Of("DEATH").GroupBy(f => F0(f, 1)).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "")));
            Line("Brought back", Of("REVIVE").Select(f => F0(f, 2) + " by " + F0(f, 1)));
            Line("Quests done", Of("QUEST").Where(f => F0(f, 1) == "done").Select(f => F0(f, 3)));
            Line("New quests", Of("QUEST").Where(f => F0(f, 1) == "add").Select(f => F0(f, 3)));
            Line("Loot", Of("LOOT").Select(f => F0(f, 2) + " (from " + F0(f, 1) + ")"));
            Line("Titles", Of("TITLE").Select(f => F0(f, 1) + ": " + F0(f, 2)));
            Line("Bounties", Of("BOUNTY").Select(f => F0(f, 1) + ": " + F0(f, 2)));
            Line("Party", Of("PARTY").Select(f => F0(f, 1)));
            var camp = Of("CAMPAIGN").Select(f => F0(f, 1)).Where(x => x.Length > 0).ToList();
            // Only the last ten campaign lines are kept, joined by slashes.
            if (camp.Count > 0) sb.Append("**Campaign:** ").Append(string.Join(" / ", camp.Skip(Math.Max(0, camp.Count - 10)))).Append('\n');
            var pvp = part.Select(l =>
            {
                int x = l.IndexOf("] ", StringComparison.Ordinal);
                return (x > 0 ? l.Substring(x + 2) : l).Split('|');
            }).Where(f => f[0] == "REALM" || f[0] == "BRAWL").Select(f => F0(f, 1)).Where(x => x.Length > 0).ToList();
            // Realm and brawl lines share one section, also cut to the last ten.
            if (pvp.Count > 0) sb.Append("**Realms:** ").Append(string.Join(" / ", pvp.Skip(Math.Max(0, pvp.Count - 10)))).Append('\n');
            var story = Of("DM").Select(f => F0(f, 1)).Concat(Of("NPC").Select(f => F0(f, 1) + ": \"" + F0(f, 2) + "\"")).ToList();
            // Story lists every DM line before any NPC line, not in time order, capped at eight
            // with an ellipsis.
            if (story.Count > 0) sb.Append("**Story:** ").Append(string.Join(" / ", story.Take(8))).Append(story.Count > 8 ? " ..." : "").Append('\n');
            var notes = Of("NOTE").Select(f => F0(f, 1) + ": " + F0(f, 2)).ToList();
            if (notes.Count > 0) sb.Append("**Notes:**\n").Append(string.Join("\n", notes.Select(x => "- " + x))).Append('\n');
            // A single newline means only the title was written, so a placeholder line is added.
            if (sb.ToString().Count(c => c == '\n') <= 1) sb.Append("Nothing was recorded yet.\n");
            return sb.ToString().TrimEnd();
        }
        /// <summary>
        /// Missing fields read as empty, as in Render.
        /// </summary>
        internal static string F0(string[] f, int i) => i < f.Length ? f[i] : "";

        // ----- quests -----

        public static string ServerQuest(string act, string arg)
        {
            // Works on the cached server list, then saves the file and broadcasts the whole list;
            // bad input returns an error line before any of that happens.
            List<Quest> qs = ServerQuests();
            string note;
            switch (act)
            {
                case "add":
                    if (string.IsNullOrWhiteSpace(arg)) return "fef: what's the quest?";
                    // The next id is one more than the highest so far, e.g. ids 1, 2 and 5 give 6.
                    // Bars and newlines in the text are replaced so the file line splits cleanly.
                    var q = new Quest { Id = qs.Count == 0 ? 1 : qs.Max(x => x.Id) + 1, Text = arg.Trim().Replace("|", "/").Replace("\n", " ") };
                    qs.Add(q);
                    ServerAppend("QUEST|add|" + q.Id + "|" + q.Text);
                    note = "Quest #" + q.Id + " added: " + q.Text;
                    break;
                case "done":
                case "remove":
                    // The id must parse and exist. Done keeps the quest in the list, marked, while
                    // remove drops it; either way its text is journaled.
                    if (!int.TryParse(arg, out int id) || qs.All(x => x.Id != id)) return "fef: no quest #" + arg + " (fef quest list).";
                    Quest t = qs.First(x => x.Id == id);
                    if (act == "done") t.Done = true; else qs.Remove(t);
                    ServerAppend("QUEST|" + act + "|" + t.Id + "|" + t.Text);
                    note = "Quest #" + t.Id + (act == "done" ? " done: " : " removed: ") + t.Text;
                    break;
                default: return "fef: unknown quest action.";
            }
            SaveQuests();
            // Remove passes a null note, so that broadcast updates the list without an on-screen
            // message.
            BroadcastQuests(act == "add" ? "New quest: " : act == "done" ? "Quest complete: " : null, arg);
            return note;
        }

        /// <summary>
        /// Sends the full packed list to everyone; for add the message names the last quest in the
        /// list, for done the quest whose id string equals arg.
        /// </summary>
        private static void BroadcastQuests(string note, string arg)
        {
            string packed = PackQuests();
            string msg = "";
            if (note != null)
            {
                Quest q = note == "New quest: "
                    ? ServerQuests().LastOrDefault()
                    : ServerQuests().FirstOrDefault(x => x.Id.ToString() == arg);
                if (q != null) msg = note + q.Text;
            }
            // Offline, the local handler is called directly with sender 0.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcQuests, packed, msg);
            else OnQuests(0, packed, msg);
        }

        // ----- the relay -----

        public static void RegisterRpcs()
        {
            // With no routed RPC instance nothing is registered. ArgumentException is caught per
            // name, so one failed registration does not stop the others.
            if (ZRoutedRpc.instance == null) return;
            // Crumbs from clients are written only when this peer is the server.
            try { ZRoutedRpc.instance.Register<string>(RpcEvent, (sender, packed) => { if (IsServer) ServerAppend(packed); }); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string, string>(RpcReq, OnReq); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string, string>(RpcLines, OnLines); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string, string>(RpcQuests, OnQuests); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<string>(RpcPin, OnPin); } catch (ArgumentException) { }
            // NPC lines are shown only when FromServer accepts the sender.
            try { ZRoutedRpc.instance.Register<string, string>(RpcNpc, (sender, n, t) => { if (FromServer(sender)) ShowNpc(n, t); }); } catch (ArgumentException) { }
        }

        /// <summary>Is this routed RPC from the server (a host player's server peer counts)?</summary>
        private static bool FromServer(long sender)
        {
            // Offline every sender counts; on the server only its own UID counts; on a client only
            // the server peer's UID.
            ZNet zn = ZNet.instance;
            if (zn == null) return true;
            if (zn.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer sp = zn.GetServerPeer();
            return sp != null && sp.m_uid == sender;
        }

        /// <summary>
        /// Clients ask the server; the server or an offline game answers itself by calling OnReq
        /// with its own UID, or 0 with no ZNet.
        /// </summary>
        public static void Request(string kind, string arg)
        {
            if (ZRoutedRpc.instance != null && !IsServer)
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, kind, arg ?? "");
            else OnReq(ZNet.instance != null ? ZNet.GetUID() : 0, kind, arg);
        }

        private static void OnReq(long sender, string kind, string arg)
        {
            // Only the server answers. A journal request returns the last n rendered lines, with n
            // clamped to 1 to 200 and 20 when unparsable, so "500" returns up to 200. A recap
            // takes the session number, 0 meaning the latest. Quests go straight back to the asker
            // on RpcQuests, and any other kind is ignored.
            if (!IsServer) return;
            string text;
            if (kind == "journal")
            {
                int n = int.TryParse(arg, out int v) ? Mathf.Clamp(v, 1, 200) : 20;
                List<string> all = ServerLines();
                text = string.Join("\n", all.Skip(Math.Max(0, all.Count - n)).Select(Render));
                if (text.Length == 0) text = "(the campaign journal is empty)";
            }
            else if (kind == "recap")
                text = ServerRecap(int.TryParse(arg, out int s) ? s : 0);
            else if (kind == "quests")
            {
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcQuests, PackQuests(), "");
                else OnQuests(0, PackQuests(), "");
                return;
            }
            else return;
            // Sender 0 marks an offline local request, so the reply is handled in place.
            if (ZRoutedRpc.instance != null && sender != 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcLines, kind, text);
            else OnLines(0, kind, text);
        }

        /// <summary>
        /// Stores the reply by kind and prints it only when a command set s_printNext; the flag is
        /// cleared after any reply, so background refreshes stay quiet.
        /// </summary>
        private static void OnLines(long sender, string kind, string text)
        {
            if (kind == "journal")
            {
                JournalCache = (text ?? "").Split('\n').ToList();
                if (s_printNext) FefAdmin.Out(text);
            }
            else if (kind == "recap")
            {
                LastRecap = text;
                if (s_printNext)
                {
                    FefAdmin.Out(text);
                    // Clipboard access can throw; a failure only skips the copy message.
                    try { GUIUtility.systemCopyBuffer = text; FefAdmin.Out("(recap copied to the clipboard - paste it into Discord)"); }
                    catch { }
                }
            }
            s_printNext = false;
        }

        /// <summary>
        /// Replaces the local quest list and, if the server sent a message, shows it centred on
        /// screen.
        /// </summary>
        private static void OnQuests(long sender, string packed, string msg)
        {
            UnpackQuests(packed);
            if (!string.IsNullOrEmpty(msg))
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
        }

        // ----- pins and NPCs -----

        /// <summary>Drop a map pin for a scope ("all" or a party name).</summary>
        public static void SendPin(string scope, Vector3 pos, string text, string from)
        {
            // Packs scope|x|y|z|from|text with round-trip invariant-culture floats so every client
            // parses the same position; bars in the text become slashes.
            string packed = string.Join("|", scope,
                pos.x.ToString("R", CultureInfo.InvariantCulture), pos.y.ToString("R", CultureInfo.InvariantCulture),
                pos.z.ToString("R", CultureInfo.InvariantCulture), from ?? "", (text ?? "").Replace("|", "/"));
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPin, packed);
            else OnPin(0, packed);
        }

        private static void OnPin(long sender, string packed)
        {
            // Splits into at most six fields so the text keeps any bars. A pin is dropped unless
            // its scope is "all" or this player's party, and an empty text falls back to the
            // sender's name.
            string[] f = (packed ?? "").Split(new[] { '|' }, 6);
            if (f.Length < 6 || Minimap.instance == null) return;
            if (f[0] != "all" && f[0] != FefParty.PartyOf(Player.m_localPlayer)) return;
            var pos = new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture),
                float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture));
            string text = f[5].Length > 0 ? f[5] : f[4];
            LastPin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, text, true, false);
            PinsAdded++;
            // The player who placed the pin gets no message about it; everyone else gets a
            // top-left note.
            if (f[4].Length > 0 && Player.m_localPlayer != null
                && !f[4].Equals(Player.m_localPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, FefLoc.L(f[4] + " marked the map: " + text));
        }

        /// <summary>
        /// Keeps the line in LastNpc, shows it through FefDmSpeech and echoes it to chat, where a
        /// failure is swallowed.
        /// </summary>
        public static void ShowNpc(string name, string text)
        {
            LastNpc = name + ": " + text;
            FefDmSpeech.Show(name, text, true);
            try { Chat.instance?.AddString(FefLoc.L("<color=#d0a8ff>" + name + "</color>: " + text)); } catch { }
        }

        /// <summary>
        /// Registers the console commands. DM commands get a Server handler plus a Local handler
        /// that hands off to FefAdmin.ServerLocal; the others have only a Local handler.
        /// </summary>
        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("note", "Write a line in the campaign journal (everyone can).", false),
                FefArg.Text, "text", true).Local = a =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                // Notes go through Log, so any player can write one and the server stamps it.
                Log("NOTE", p.GetPlayerName(), string.Join(" ", a));
                FefAdmin.Out("fef: noted in the campaign journal.");
            };
            // s_printNext is set before Request so the reply is printed; Range bounds the argument
            // before it is sent.
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("journal", "The latest campaign journal entries (default 20).", false),
                FefArg.Int, "lines", false), 1, 200).Local = a => { s_printNext = true; Request("journal", a.Length > 0 ? a[0] : "20"); };
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("recap", "A Discord-ready summary of the last session (or session n), copied to the clipboard.", false),
                FefArg.Int, "session", false), 1, 99).Local = a => { s_printNext = true; Request("recap", a.Length > 0 ? a[0] : "0"); };
            FefCmd ss = FefAdmin.Add("session start", "(DM) Start a play session in the campaign journal.", true);
            ss.Server = a => ServerSession(true); ss.Local = a => FefAdmin.ServerLocal(ss, a);
            FefCmd se = FefAdmin.Add("session end", "(DM) End the session and print its recap.", true);
            se.Server = a => ServerSession(false); se.Local = a => FefAdmin.ServerLocal(se, a);

            FefCmd qa = FefAdmin.With(FefAdmin.Add("quest add", "(DM) Add a quest everyone sees on the Adventurer's Log Campaign tab.", true),
                FefArg.Text, "text", true);
            qa.Server = a => ServerQuest("add", string.Join(" ", a));
            qa.Local = a => FefAdmin.ServerLocal(qa, a);
            FefCmd qd = FefAdmin.Range(FefAdmin.With(FefAdmin.Add("quest done", "(DM) Mark a quest done.", true),
                FefArg.Int, "id", true), 1, 999);
            qd.Server = a => ServerQuest("done", a[0]); qd.Local = a => FefAdmin.ServerLocal(qd, a);
            FefCmd qr = FefAdmin.Range(FefAdmin.With(FefAdmin.Add("quest remove", "(DM) Remove a quest.", true),
                FefArg.Int, "id", true), 1, 999);
            qr.Server = a => ServerQuest("remove", a[0]); qr.Local = a => FefAdmin.ServerLocal(qr, a);
            // Reads the client copy, which is only as fresh as the last RpcQuests.
            FefAdmin.Add("quest list", "The campaign's quests.", false).Local = a =>
                FefAdmin.Out(Quests.Count == 0 ? "No quests yet."
                    : string.Join("\n", Quests.Select(q => "#" + q.Id + (q.Done ? " (done) " : " ") + q.Text)));

            FefAdmin.With(FefAdmin.Add("pin", "(DM) A map pin at your position for every player.", true),
                FefArg.Text, "text", true).Local = a =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // This local admin check gates only the pin for everyone; party pins need no
                // admin.
                if (!FefAdmin.IsAdmin()) { FefAdmin.Out("fef: only the host or a server admin (the DM) can pin for everyone; try fef party pin."); return; }
                SendPin("all", p.transform.position, string.Join(" ", a), p.GetPlayerName());
                FefAdmin.Out("fef: pinned for everyone.");
            };
            FefAdmin.With(FefAdmin.Add("party pin", "A map pin at your position for your party.", false),
                FefArg.Text, "text", true).Local = a => FefAdmin.Out("fef: " + PartyPin(string.Join(" ", a)));

            FefCmd npc = FefAdmin.With(FefAdmin.Add("npc", "(DM) Speak as an NPC: fef npc <name> <text>.", true),
                FefArg.Text, "name", true, FefArg.Text, "text", true);
            npc.Server = a =>
            {
                // The first argument is the name and the rest is the line; bars in the line become
                // slashes in the journal so the NPC crumb keeps three fields.
                string text = string.Join(" ", a.Skip(1));
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcNpc, a[0], text);
                else ShowNpc(a[0], text);
                ServerAppend("NPC|" + a[0] + "|" + text.Replace("|", "/"));
                return a[0] + " says: " + text;
            };
            npc.Local = a => FefAdmin.ServerLocal(npc, a);
        }

        /// <summary>fef party pin: a map pin sent with the party name as its scope.</summary>
        public static string PartyPin(string text)
        {
            // The scope is the party name, so only players whose PartyOf matches it place the pin.
            Player p = Player.m_localPlayer;
            if (p == null) return "no character loaded.";
            string pa = FefParty.PartyOf(p);
            if (pa == null) return "you're not in a party.";
            SendPin(pa, p.transform.position, text, p.GetPlayerName());
            return "pinned for your party.";
        }

        /// <summary>The Campaign tab card: quests, the journal, refresh, copy the session recap.</summary>
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn)
        {
            // Requests the last 40 journal lines and the quests at most every 30 seconds while the
            // tab is drawn; the replies land in JournalCache and Quests for later frames.
            if (Time.time > s_nextAutoRefresh)
            {
                s_nextAutoRefresh = Time.time + 30f;
                Request("journal", "40");
                Request("quests", "");
            }
            FefHouseRules.DrawCard(h, small);
            GUILayout.Label(FefLoc.L("Quests"), h);
            if (Quests.Count == 0) GUILayout.Label(FefLoc.L("No quests yet. The DM adds them with fef quest add <text>."), small);
            // Open quests first, then done ones, each group ordered by id.
            foreach (Quest q in Quests.OrderBy(q => q.Done).ThenBy(q => q.Id))
                GUILayout.Label(FefLoc.L((q.Done ? "(done) " : "- ") + q.Text), q.Done ? small : txt);
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Campaign journal"), h);
            if (GUILayout.Button(FefLoc.L("Refresh"), btn, GUILayout.Width(110f))) { Request("journal", "40"); Request("quests", ""); }
            if (GUILayout.Button(FefLoc.L("Copy session recap"), btn, GUILayout.Width(200f))) { s_printNext = true; Request("recap", "0"); }
            GUILayout.EndHorizontal();
            GUILayout.Label(FefLoc.L("Kept by the server for this world. Add your own line with fef note <text>."), small);
            // Walks the cache backwards so the newest line is drawn first.
            for (int i = JournalCache.Count - 1; i >= 0; i--)
                GUILayout.Label(FefLoc.L(JournalCache[i]), small);
        }
    }
}
