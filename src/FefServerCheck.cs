using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Managers;

namespace FairyRace
{
    // ---- The server checks every character that joins.
    // CD (character data) is mirrored between peers, so the server can read a joining player's
    // race, class, multiclass, background, deity and alignment, and check it against what this
    // server knows. On its own it never changes anything: [3 World] CheckOnJoin turns the check
    // and its log on, and CheckEnforce (off by default) decides what the server does about
    // something that can't be right: only log it, reset the bad parts of that character (to
    // Human / no class / no multiclass / no background / no deity / no alignment), or kick the
    // player. A race or class this server has switched off is never acted on - that player keeps
    // playing, and only the log notes it. The same check runs as a manual check through the
    // 'server check' admin command.

    public static class FefServerCheck
    {
        /// <summary>
        /// Read live by ServerTick, so switching it off stops new checks on the next tick without a
        /// restart.
        /// </summary>
        public static ConfigEntry<bool> OnJoin;     // check every joining player against the rules
        public static ConfigEntry<string> Enforce;  // off | fix | kick - what to do about a bad one

        /// <summary>
        /// The fields travel as one comma-joined string, so a field name must never contain a
        /// comma.
        /// </summary>
        public const string RpcFix = "FEF_ServerCheckFix";   // server -> client: reset your bad character data

        /// <summary>
        /// Ids are only removed when the check kicks a player, so a kicked player is checked again
        /// on rejoin; otherwise a rejoin or a fixed character is not looked at again by this path.
        /// </summary>
        static readonly HashSet<long> s_checked = new HashSet<long>();       // player ids the auto-check has looked at
        /// <summary>
        /// Value is a Time.time deadline; the entry is removed once the recheck runs, so each fix
        /// is rechecked at most once.
        /// </summary>
        static readonly Dictionary<long, float> s_recheck = new Dictionary<long, float>(); // a fix is due a recheck by then (a different mod version holds the race)
        /// <summary>
        /// Starts at zero, so the first server tick always runs a pass.
        /// </summary>
        static float s_next;
        public static int Fixed;                 // how many characters the check has fixed (since the server started)
        public static int Kicked;                // how many it has kicked
        public static string LastAction = "";    // the last thing the check did

        public static void Init(ConfigFile cfg)
        {
            OnJoin = cfg.Bind("3 World", "CheckOnJoin", true,
                FairyRacePlugin.AdminOnly("The server checks each joining player's mirrored character data (race, class, background, deity) and logs anything that doesn't add up. On its own it never changes a character (see CheckEnforce)."));
            Enforce = cfg.Bind("3 World", "CheckEnforce", "off",
                FairyRacePlugin.AdminOnly(
                    "What the join check does about character data that can't be right (an unknown race, class, multiclass, background, deity or alignment - an edited save or a different mod version): off = only log it; fix = clear the bad fields on that character (race to Human, class to none); kick = kick the player (the host gets the fix instead). A race or class this server switched off is only ever logged.",
                    new AcceptableValueList<string>("off", "fix", "kick")));
        }

        /// <summary>
        /// Falls back to "off" when the config is unbound or null; any other unlisted text also
        /// reaches Act, which ignores it.
        /// </summary>
        public static string Mode { get { return Enforce?.Value?.Trim().ToLowerInvariant() ?? "off"; } }

        /// <summary>Register the join-time fix RPC.</summary>
        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // (Can throw if another server-check build already registered the same name.)
            try { ZRoutedRpc.instance.Register<string>(RpcFix, OnFix); }
            catch (ArgumentException) { }
        }

        // Read each field the way its own module does: the local value for your own
        // character, the CD mirror else.
        static string Mc(Player p) { return p == Player.m_localPlayer ? FairyMulticlass.Get(p) : CD.ReadMirror(p, "fef_multiclass"); }
        static string Bg(Player p) { return p == Player.m_localPlayer ? FairyBackgrounds.Get(p) : CD.ReadMirror(p, "fef_background"); }
        static string Deity(Player p) { return p == Player.m_localPlayer ? FairyDeities.Get(p) : CD.ReadMirror(p, "fef_deity"); }
        static string Align(Player p) { return p == Player.m_localPlayer ? FefAlignment.Get(p) : CD.ReadMirror(p, "fef_alignment"); }

        /// <summary>
        /// Lists every reason a character is flagged, including races or classes switched off here,
        /// which BadFields leaves out so they are only ever logged. An empty list means nothing to
        /// report.
        /// </summary>
        public static List<string> Problems(Player p)
        {
            List<string> problems = new List<string>();
            if (p == null) return problems;
            string race = Race.Get(p);
            string cls = PlayerClass.Get(p);
            string multi = Mc(p);
            string bg = Bg(p);
            string deity = Deity(p);
            string align = Align(p);
            // "Fairy" is accepted even without a RaceDefs entry; an empty race counts as Human and
            // is never flagged.
            if (!string.IsNullOrEmpty(race) && race != "Fairy" && RaceDefs.Get(race) == null) problems.Add("unknown race '" + race + "'");
            if (!string.IsNullOrEmpty(cls) && ClassDefs.Get(cls) == null) problems.Add("unknown class '" + cls + "'");
            if (!string.IsNullOrEmpty(multi) && ClassDefs.Get(multi) == null) problems.Add("unknown multiclass '" + multi + "'");
            // Checked separately from the unknown-multiclass line, so a multiclass that is both
            // unknown and equal to the class produces two entries.
            if (!string.IsNullOrEmpty(multi) && multi == cls) problems.Add("multiclass is the same as the class (" + cls + ")");
            if (!string.IsNullOrEmpty(bg) && FairyBackgrounds.All.All(b => b.Id != bg)) problems.Add("unknown background '" + bg + "'");
            if (!string.IsNullOrEmpty(deity) && FairyDeities.All.All(d => d.Id != deity)) problems.Add("unknown deity '" + deity + "'");
            if (!string.IsNullOrEmpty(align) && !FefAlignment.Codes.Contains(align)) problems.Add("unknown alignment '" + align + "'");
            // Reported as kept: this entry has no counterpart in BadFields, so Act never resets or
            // kicks for it.
            if (!FefAllowed.RaceAllowed(race)) problems.Add("race " + (race ?? "Human") + " is switched off here (kept)");
            if (!FefAllowed.ClassAllowed(cls)) problems.Add("class " + cls + " is switched off here (kept)");
            return problems;
        }
        /// <summary>Which of the reset-able fields are wrong on this character: "race", "class",
        /// "multiclass", "background", "deity", "alignment". (A multiclass equal to the class is
        /// part of the multiclass check.)</summary>
        public static List<string> BadFields(Player p)
        {
            List<string> fields = new List<string>();
            if (p == null) return fields;
            string race = Race.Get(p);
            string cls = PlayerClass.Get(p);
            string multi = Mc(p);
            string bg = Bg(p);
            string deity = Deity(p);
            string align = Align(p);
            // Same race test as Problems; keep the two in step.
            if (!string.IsNullOrEmpty(race) && race != "Fairy" && RaceDefs.Get(race) == null) fields.Add("race");
            if (!string.IsNullOrEmpty(cls) && ClassDefs.Get(cls) == null) fields.Add("class");
            if (!string.IsNullOrEmpty(multi) && (ClassDefs.Get(multi) == null || multi == cls)) fields.Add("multiclass");
            if (!string.IsNullOrEmpty(bg) && FairyBackgrounds.All.All(b => b.Id != bg)) fields.Add("background");
            if (!string.IsNullOrEmpty(deity) && FairyDeities.All.All(d => d.Id != deity)) fields.Add("deity");
            if (!string.IsNullOrEmpty(align) && !FefAlignment.Codes.Contains(align)) fields.Add("alignment");
            return fields;
        }

        /// <summary>Reset the named fields on this peer's own character (client side of the join
        /// fix).</summary>
        public static string ApplyFix(Player p, IEnumerable<string> fields)
        {
            if (p == null) return "";
            var changed = new List<string>();
            // Distinct prevents one field being reset and reported twice; unknown names reach the
            // default and are skipped without being reported.
            foreach (string f in fields.Distinct())
            {
                switch (f)
                {
                    case "race": Race.Set(p, null); break;
                    case "class": PlayerClass.Set(p, null); break;
                    case "multiclass": FairyMulticlass.Set(p, null); break;
                    case "background": FairyBackgrounds.Set(p, null); break;
                    case "deity": FairyDeities.Set(p, null); break;
                    // Cleared through CD directly, both locally and in the mirror, so the server
                    // sees the reset on its next read.
                    case "alignment":
                        // Clear the key alignment runs on (and its mirror).
                        CD.Set(p, "fef_alignment", null);
                        CD.Mirror(p, "fef_alignment", null);
                        break;
                    default: continue;
                }
                changed.Add(f);
            }
            // Nothing recognised was reset, so the player gets no message.
            if (changed.Count == 0) return "";
            string msg = "The server reset your " + string.Join(", ", changed) + " (not valid on this server).";
            // A journal failure must not stop the on-screen message.
            try { FairyJournal.Log(p, msg); } catch { }
            p.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
            return msg;
        }

        /// <summary>
        /// Runs on the client that owns the character; it only ever changes the local player.
        /// </summary>
        static void OnFix(long sender, string fields)
        {
            ZNet net = ZNet.instance;
            Player me = Player.m_localPlayer;
            if (net == null || me == null) return;
            // Only ever accept it from the server / host.
            ZNetPeer server = net.IsServer() ? null : net.GetServerPeer();
            bool fromHost = net.IsServer() ? sender == ZNet.GetUID() : (server != null && server.m_uid == sender);
            if (!fromHost) return;
            // A null payload becomes empty, and RemoveEmptyEntries drops stray commas, so
            // "race,,class" resets just two fields.
            ApplyFix(me, (fields ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Server-side: act on a bad character. Returns a one-line reason for the log,
        /// or "" when nothing was acted on (no bad fields or an unknown mode).</summary>
        public static string Act(Player p, string mode)
        {
            if (p == null || (mode != "fix" && mode != "kick")) return "";
            List<string> fields = BadFields(p);
            if (fields.Count == 0) return "";
            string who = p.GetPlayerName();
            ZNet net = ZNet.instance;
            // The ZDO owner is the peer uid that controls this character; 0 when the view is gone.
            long owner = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO().GetOwner() : 0;
            // With no ZNet every character is treated as the host's, so kick falls through to a
            // local fix.
            bool isHost = p == Player.m_localPlayer || net == null || owner == ZNet.GetUID();
            if (!isHost && owner == 0) return "Character check: no connection found for " + who + ".";
            string what;
            if (mode == "kick" && !isHost)
            {
                // GetPeer may return null for an owner of 0 or a peer that already left.
                s_checked.Remove(p.GetPlayerID());
                ZNetPeer peer = net.GetPeer(owner);
                if (peer == null) return "Character check: no connection found for " + who + " to kick.";
                net.InternalKick(peer);
                Kicked++;
                what = "Character check: kicked " + who + " (" + string.Join(", ", fields) + " not valid here).";
            }
            else
            {
                // A remote player is reset by RPC to its owner; the server does not write that
                // character's data itself.
                if (isHost) ApplyFix(p, fields);   // the host's own character (a kick can't reach it)
                else ZRoutedRpc.instance?.InvokeRoutedRPC(owner, RpcFix, string.Join(",", fields));
                // Counted when the fix is sent, not when the client confirms it; the recheck below
                // reports the outcome.
                Fixed++;
                // The client clears only its local cache, and a mod on that client holding the
                // race (a different mod version) may mirror it straight back. Note whether the
                // character still holds what we just cleared 20 s on, so an uncleared character
                // is visible in the log.
                if (!isHost) s_recheck[p.GetPlayerID()] = Time.time + 20f;
                what = "Character check: reset " + who + "'s " + string.Join(", ", fields)
                    + (mode == "kick" ? " (the host isn't kicked)" : "") + ".";
            }
            LastAction = what;
            Jotunn.Logger.LogWarning(what);
            try { FefCampaign.Log("SERVER", what); } catch { }
            return what;
        }

        /// <summary>One-line summary for a player.</summary>
        public static string Line(Player p)
        {
            List<string> problems = Problems(p);
            return p.GetPlayerName() + ": " + (Race.Get(p) ?? "Human") + " " + (PlayerClass.Get(p) ?? "(no class)")
                + (problems.Count == 0 ? " - ok" : " - " + string.Join("; ", problems));
        }

        public static string Text()
        {
            var all = Player.GetAllPlayers().Where(p => p != null).ToList();
            if (all.Count == 0) return "No players loaded on the server.";
            var sb = new StringBuilder("Character check (" + all.Count + " player" + (all.Count == 1 ? "" : "s") + "):");
            foreach (Player p in all) sb.Append("\n  " + Line(p));
            sb.Append("\nOn join: " + (OnJoin == null || OnJoin.Value ? "checked" : "not checked") + ", enforce " + Mode + ".");
            return sb.ToString();
        }

        // Server-side, every 5 seconds: check any player the auto-check hasn't looked at yet.
        public static void ServerTick()
        {
            if (OnJoin == null || !OnJoin.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Throttles the pass to every 5 seconds of game time.
            if (Time.time < s_next) return;
            s_next = Time.time + 5f;
            string mode = Mode;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                long id = p.GetPlayerID();
                string who = p.GetPlayerName();
                // Skipping here means s_checked is not filled yet, so the player is tried again
                // next pass.
                if (id == 0 || string.IsNullOrEmpty(who)) continue; // name not synced yet - checked on a later pass
                // A fix was just sent: once its recheck is due, log whether the character
                // took it or still holds bad data (a different mod version mirrored it back).
                if (s_recheck.TryGetValue(id, out float due))
                {
                    // While a recheck is pending, the player gets no other check.
                    if (Time.time < due) continue;
                    s_recheck.Remove(id);
                    List<string> bad = BadFields(p);
                    string note = "Character check: " + p.GetPlayerName() + (bad.Count == 0
                        ? " took the fix - ok now."
                        : " still has a bad " + string.Join(", ", bad) + " after the fix (a different mod version?).");
                    LastAction = note;
                    Jotunn.Logger.LogWarning(note);
                    try { FefCampaign.Log("SERVER", note); } catch { }
                    continue;
                }
                // Add returns false for an id already seen, so each player is checked once
                // (again after a kick).
                if (!s_checked.Add(id)) continue; // already looked at this player
                if (Problems(p).Count == 0) continue;
                string line = "Character check: " + Line(p);
                Jotunn.Logger.LogWarning(line);
                try { FefCampaign.Log("SERVER", line); } catch { }
                // An error acting on one player is logged and does not stop the pass for the rest.
                if (mode == "fix" || mode == "kick") { try { Act(p, mode); } catch (Exception e) { Jotunn.Logger.LogWarning("Character check: " + e.Message); } }
            }
        }

        // ---- commands ------------------------------------------------------------------------

        public static void Commands()
        {
            var c = FefAdmin.With(FefAdmin.Add("server check", "Admin: check every loaded player's character data (race, class, background, deity, alignment) for anything that doesn't add up. fix or kick acts on it now (see [3 World] CheckEnforce).", true), FefArg.Text, "fix|kick", false);
            c.Local = a => FefAdmin.ServerLocal(c, a);
            c.Server = a =>
            {
                // Anything other than fix or kick, including no argument, only prints the report.
                string sub = a.Length > 0 ? (a[0] ?? "").Trim().ToLowerInvariant() : "";
                if (sub != "fix" && sub != "kick") return Text();
                // Acts on every loaded player whatever CheckEnforce says; players with nothing to
                // act on return "" and are dropped.
                var violated = Player.GetAllPlayers()
                    .Where(x => x != null).Select(x => Act(x, sub)).Where(y => y.Length > 0).ToList();
                return violated.Count == 0 ? "Character check: nothing to " + sub + "." : string.Join("\n", violated);
            };
        }
    }
}
