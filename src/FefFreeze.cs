/*
 * Keeps one shared pause state: a creature freeze, a timestop, a stopped clock, a scope, one free
 * player, and per-creature frozen and let-go id sets. Admin commands change that state on the
 * server, which packs it into one string and sends it to every client. Each client's Unpack
 * replaces its own copy with what it receives. IsHeld, PlayerHeld and InScope read the state. A
 * runner component pauses animators and tints held creatures, and Harmony hooks skip their AI,
 * block new attacks, pin their bodies and stop status-effect time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Freeze / timestop, mirrored to every client.
    /// Two kinds of pause:
    ///  · freeze — creatures and/or named single creatures hold still. Players and time run on.
    ///  · timestop — everything in scope holds still: creatures, and players too. Arrows and
    ///    spells already in the air hang; effects stop ticking.
    ///    Optionally the world clock stops too.
    /// A scope is where it applies: the realm the DM is standing in, the whole world, or a
    /// radius around the DM.
    /// </summary>
    public static class FefFreeze
    {
        /// <summary>
        /// Name of the routed RPC that carries the packed state, used both for broadcasts and for
        /// the reply to a state request.
        /// </summary>
        public const string RpcState = "FEF_FreezeState";

        /// <summary>Default radius for "around me".</summary>
        public const float DefaultRadius = 60f;

        public static bool Creatures;        // freeze every creature in scope
        public static bool TimeStop;         // freeze everything in scope, players included
        public static bool Clock;            // also stop the world clock
        public static string Scope = "";     // "", "world", "realm:<key>" or "area:x,z,r"
        public static string By = "";        // the player a timestop leaves free
        /// <summary>
        /// Goes up by one on each Unpack, so a changed value means a new state has been applied.
        /// </summary>
        public static int Revision;
        public static readonly HashSet<ZDOID> Frozen = new HashSet<ZDOID>();   // frozen even with creatures off
        public static readonly HashSet<ZDOID> Except = new HashSet<ZDOID>();   // let go though everything else is held
        public static bool LocalExcept;      // the local player opted out of their own timestop

        /// <summary>Other freezes OR'd in (the combat hold, …). They pick up the SAME FefAI skip.</summary>
        public static Func<Character, bool> TurnHold;
        /// <summary>Is anything held at all? Gates every hot-path patch.</summary>
        public static bool AnyActive => Creatures || TimeStop || Frozen.Count > 0
                                            || (TurnHold != null && FefCombat.Active);

        /// <summary>Is this position inside the current scope?</summary>
        public static bool InScope(Vector3 p)
        {
            // An empty scope and "world" both mean there is no limit, so every position counts.
            if (string.IsNullOrEmpty(Scope) || Scope == "world") return true;
            if (Scope.StartsWith("realm:"))
            {
                // Substring(6) strips "realm:". An unknown realm key leaves nothing in scope.
                var r = FefRealm.Find(Scope.Substring(6));
                return r != null && r.Contains(p, 1.15f);
            }
            if (Scope.StartsWith("area:"))
            {
                // The "area:x,z,r" form tests horizontal distance only, against the squared
                // radius. For example, "area:10,20,60" and point (40, y, 60) give dx=30 and dz=40,
                // so 2500 <= 3600 and the point is in scope.
                var parts = Scope.Substring(5).Split(',');
                if (parts.Length == 3 && TryF(parts[0], out var x) && TryF(parts[1], out var z) && TryF(parts[2], out var rad))
                    return new Vector2(p.x - x, p.z - z).sqrMagnitude <= rad * rad;
            }
            // A malformed area string or an unknown prefix puts nothing in scope.
            return false;
        }

        /// <summary>
        /// Checks run in order: dead or null, then player, then turn hold, then single freeze, then
        /// the broad freeze with its exceptions and scope. The first check that decides ends the
        /// test.
        /// </summary>
        public static bool IsHeld(Character c)
        {
            if (c == null || c.IsDead()) return false;
            var pl = c as Player;
            // Players go to PlayerHeld, so the creature freeze and the Frozen set never hold a
            // player.
            if (pl != null) return PlayerHeld(pl);
            if (TurnHold != null && TurnHold(c)) return true;       // a turn-owned creature — held, no creature freeze needed
            var zdo = c.GetZDOID();
            // Frozen is checked before the broad flags, so a targeted creature stays held even
            // with Creatures and TimeStop off. It is also held even if it is somehow in Except.
            if (Frozen.Contains(zdo)) return true;      // DM-targeted creatures stay put even in a normal freeze
            // With neither broad flag on, only TurnHold or Frozen can hold a creature.
            if (!(Creatures || TimeStop)) return false;
            // Except only matters here, while a broad freeze is on.
            if (Except.Contains(zdo)) return false;
            return InScope(c.transform.position);
        }

        /// <summary>Is this player held right now? Players are held by a turn hold or a timestop.</summary>
        public static bool PlayerHeld(Player p)
        {
            if (p == null || p.IsDead()) return false;
            // A turn hold applies with or without a timestop.
            if (TurnHold != null && TurnHold(p)) return true;      // held by the turn order
            if (!TimeStop) return false;
            // LocalExcept is a client-side flag, so it frees only the player on this machine.
            if (p == Player.m_localPlayer && LocalExcept) return false;
            // The free player is matched by display name, ignoring case. The server has already
            // turned underscores back into spaces.
            if (!string.IsNullOrEmpty(By) && p.GetPlayerName().Equals(By, StringComparison.OrdinalIgnoreCase)) return false;
            return InScope(p.transform.position);
        }

        /// <summary>Is the local player held?</summary>
        public static bool LocalHeld => PlayerHeld(Player.m_localPlayer);

        /// <summary>Does this point stop time? (Projectile hang-in-the-air.)</summary>
        public static bool FreezesWorldAt(Vector3 p)
            => (TimeStop && InScope(p)) || FefCombat.HoldsProjectilesAt(p);

        // -- sync ----------------------------------------------------------------

        /// <summary>c=creatures;t=timestop;k=clock;s=scope;b=free player;f=frozen ids;e=exceptions;g=held ids's budgets</summary>
        public static string Pack()
        {
            // The "v1" header has no '=', so Unpack skips it.
            var sb = new StringBuilder("v1");
            sb.Append("|c=").Append(Creatures ? 1 : 0);
            sb.Append("|t=").Append(TimeStop ? 1 : 0);
            sb.Append("|k=").Append(Clock ? 1 : 0);
            sb.Append("|s=").Append(Scope ?? "");
            // '|' separates the fields, so it is removed from the name. Scope is written as it is.
            sb.Append("|b=").Append((By ?? "").Replace("|", ""));
            // Ids are written with ZDOID.ToString and read back by TryId, which expects a
            // "user:id" form.
            sb.Append("|f=").Append(string.Join(";", Frozen.Select(z => z.ToString())));
            sb.Append("|e=").Append(string.Join(";", Except.Select(z => z.ToString())));
            // held ids with their budgets
            sb.Append("|g=").Append(string.Join(";", FefTurnBudget.HandCreatures.Select(kv => kv.Key + "@" + kv.Value)));
            return sb.ToString();
        }

        public static void Unpack(string s)
        {
            // Remembered so that LocalExcept can be kept only while one timestop carries on.
            bool wasHolding = TimeStop;
            // Everything is reset first, so a field missing from the string means off or empty.
            // Each packet replaces the state rather than merging with it.
            Clock = TimeStop = Creatures = false;
            Scope = "";
            By = "";
            Frozen.Clear();
            Except.Clear();
            FefTurnBudget.HandCreatures.Clear();
            // A null string parses as empty, which leaves every freeze off.
            foreach (var part in (s ?? "").Split('|'))
            {
                int eq = part.IndexOf('=');
                // Parts without '=' are skipped, as are unknown keys in the switch below.
                if (eq < 0) continue;
                switch (part.Substring(0, eq))
                {
                    case "c": Creatures = part.Substring(eq + 1) == "1"; break;
                    case "t": TimeStop = part.Substring(eq + 1) == "1"; break;
                    case "k": Clock = part.Substring(eq + 1) == "1"; break;
                    case "s": Scope = part.Substring(eq + 1); break;
                    case "b": By = part.Substring(eq + 1); break;
                    // Ids that fail TryId are dropped without error.
                    case "f": foreach (var z in Ids(part.Substring(eq + 1))) Frozen.Add(z); break;
                    case "e": foreach (var z in Ids(part.Substring(eq + 1))) Except.Add(z); break;
                    case "g":                                       // Id@Budget list
                        foreach (var g in part.Substring(eq + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int at = g.IndexOf('@');
                            // "at > 0" needs a non-empty id before '@'. A bad id or budget number
                            // skips only that entry.
                            if (at > 0 && TryId(g.Substring(0, at), out var gz) && int.TryParse(g.Substring(at + 1), out int gb))
                                FefTurnBudget.HandCreatures[gz] = gb;
                        }
                        break;
                }
            }
            // LocalExcept is cleared when the timestop ends and when a new one starts. It survives
            // only updates inside a timestop that stays on.
            if (!TimeStop || !wasHolding) LocalExcept = false;
            Revision++;
            // Both runners are created if missing, so the first state received takes effect.
            FefFreezeRunner.Ensure();
            FefCombatRunner.Ensure();
        }

        /// <summary>
        /// Splits on ';', dropping empty pieces and pieces that fail to parse.
        /// </summary>
        static IEnumerable<ZDOID> Ids(string v)
        {
            foreach (var t in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (TryId(t, out var z)) yield return z;
        }

        /// <summary>
        /// Parses "user:id", so "123:45" gives user 123 and id 45. On failure z stays ZDOID.None.
        /// </summary>
        public static bool TryId(string t, out ZDOID z)
        {
            z = ZDOID.None;
            int sep = (t ?? "").IndexOf(':');
            // A missing colon (-1) or a leading colon (0) fails. A null string becomes "" here, so
            // the Substring calls below never see null.
            if (sep <= 0) return false;
            if (!long.TryParse(t.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)) return false;
            // The id is unsigned, so a negative id fails.
            if (!uint.TryParse(t.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)) return false;
            z = new ZDOID(user, id);
            return true;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, which matters because the area scope
        /// already uses ',' between its numbers.
        /// </summary>
        static bool TryF(string s, out float f)
            => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        /// <summary>
        /// Writes at most one decimal, so 12.34 becomes "12.3" and 60 becomes "60". An area centre
        /// can shift by up to 0.05 m.
        /// </summary>
        static string S(float f) => f.ToString("0.#", CultureInfo.InvariantCulture);

        // -- rpc -----------------------------------------------------------------

        public static void RegisterRpcs()
        {
            // Does nothing until the routed RPC system exists. The caller has to run this again
            // later.
            if (ZRoutedRpc.instance == null) return;
            // An ArgumentException from Register is swallowed, so calling this more than once does
            // not abort.
            try
            {
                ZRoutedRpc.instance.Register<string>(RpcState, (long sender, string st) =>
                {
                    // State from anyone but the server is ignored.
                    if (FromServer(sender)) Unpack(st);
                });
            }
            catch (ArgumentException) { }
            try
            {
                ZRoutedRpc.instance.Register<string>("FEF_FreezeStateReq", (long sender, string _) =>
                {
                    // Only the server answers, and it sends its current state to the asking peer
                    // alone.
                    if (IsServer) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcState, Pack());
                });
            }
            catch (ArgumentException) { }
        }
        /// <summary>
        /// Clients ask the server for the current state. The server already holds it, so it never
        /// asks.
        /// </summary>
        public static void RequestState()
        {
            if (ZRoutedRpc.instance == null || IsServer) return;
            // The "x" payload is ignored by the handler.
            ZRoutedRpc.instance.InvokeRoutedRPC("FEF_FreezeStateReq", "x");
        }
        /// <summary>
        /// With no ZNet, this counts as the server, so offline play applies and answers locally.
        /// </summary>
        static bool IsServer => ZNet.instance == null || ZNet.instance.IsServer();
        /// <summary>
        /// With no ZNet, any sender is accepted. A host accepts only its own UID. A client accepts
        /// only the server peer's UID.
        /// </summary>
        static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null) return true;
            if (zn.IsServer()) return sender == ZNet.GetUID();
            var sp = zn.GetServerPeer();
            return sp != null && sp.m_uid == sender;
        }

        public static void Broadcast()
        {
            string st = Pack();
            FefFreezeRunner.Ensure();
            // Without the RPC system the state is applied here directly, since no message would
            // come back.
            if (ZRoutedRpc.instance == null) { Unpack(st); return; }
            // Target 0L addresses everyone. If the message reaches the sender's own handler,
            // FromServer accepts it, and the same state is unpacked again.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcState, st);
        }

        // -- admin end -----------------------------------------------------------

        /// <summary>Clears every freeze.</summary>
        public static void ResetAll() { Clock = TimeStop = Creatures = false; Scope = ""; By = ""; Frozen.Clear(); Except.Clear(); LocalExcept = false; FefTurnBudget.HandCreatures.Clear(); }

        /// <summary>freeze creatures [scope] · unfreeze creatures · freeze target [creature] · timestop [scope] [clock]</summary>
        public static void Commands()
        {
            var freezeC = FefAdmin.With(
                FefAdmin.Add("freeze creatures", "Freeze every creature (not players): in the realm you stand in, \"world\", or a radius in metres (default 60).", true),
                FefArg.Text, "realm|world|metres", false);
            // The scope is resolved on the DM's client, where the DM's position and realm are
            // known. The server then gets a ready scope string.
            freezeC.Local = a => FefAdmin.ServerLocal(freezeC, ResolveScope(a.Length > 0 ? a[0] : ""));
            // With no argument the server freezes the whole world.
            freezeC.Server = a => ServerSet(true, a.Length > 0 ? a[0] : "world");

            var unC = FefAdmin.Add("unfreeze creatures", "Let every frozen creature move again (also single ones and exceptions).", true);
            unC.Local = a => FefAdmin.ServerLocal(unC, a);
            // Clears the broad creature freeze and all single freezes.
            unC.Server = _ => { Creatures = false; Frozen.Clear();
                // Exceptions are kept while a timestop is on, because they still free those
                // creatures from it.
                if (!TimeStop) Except.Clear(); Broadcast();
                return "Creatures can move again." + (TimeStop ? " (timestop is still on)" : ""); };

            var fT = FefAdmin.With(
                FefAdmin.Add("freeze target", "Freeze the creature under your crosshair (up to 80 m).", true),
                FefArg.Text, "id", false);
            // Local picks the creature and sends "id name". Server applies it.
            fT.Local = a => TargetCmd(fT, a, freeze: true);
            fT.Server = a => ServerOne(a, true);

            var uT = FefAdmin.With(
                FefAdmin.Add("unfreeze target", "Unfreeze the creature under your crosshair. While creatures/timestop is on, only that one can move.", true),
                FefArg.Text, "id", false);
            uT.Local = a => TargetCmd(uT, a, freeze: false);
            uT.Server = a => ServerOne(a, false);

            // The nearest commands reuse the target commands, so the chosen id goes through the
            // same ServerOne path.
            FefAdmin.With(FefAdmin.Add("freeze nearest", "Freeze the nearest creature of a kind (bestiary id or prefab).", true), FefArg.Creature, "creature", true).Local
                = a => NearestCmd(fT, a, true);
            FefAdmin.With(FefAdmin.Add("unfreeze nearest", "Unfreeze the nearest creature of a kind.", true), FefArg.Creature, "creature", true).Local
                = a => NearestCmd(uT, a, false);

            var ts = FefAdmin.With(
                FefAdmin.Add("timestop", "Stop time: creatures and players in scope freeze, arrows and spells hang in the air, effects stop ticking. Add \"clock\" to stop the world clock too.", true),
                FefArg.OnOff, "on|off", true,
                FefArg.Text, "realm|world|metres [clock]", false);
            ts.Local = a =>
            {
                // "off" is passed on with no scope.
                if (a[0] == "off") { FefAdmin.ServerLocal(ts, "off"); return; }
                var rest = a.Skip(1).ToArray();
                bool clock = rest.Any(w => w.Equals("clock", StringComparison.OrdinalIgnoreCase));
                // The first word that is not "clock" is the scope. "timestop on 30 clock" gives a
                // 30 m area with the clock stopped.
                string scope = ResolveScope(rest.FirstOrDefault(w => !w.Equals("clock", StringComparison.OrdinalIgnoreCase)) ?? "");
                // Spaces become underscores so the name stays one token when the server splits on
                // spaces.
                string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName().Replace(" ", "_") : "";
                FefAdmin.ServerLocal(ts, "on", scope + " " + (clock ? "clock" : "noclock") + " " + who);
            };
            ts.Server = a =>
            {
                if (a[0] == "off")
                {
                    // Remembered only to choose the reply text.
                    bool was = TimeStop;
                    TimeStop = false; Clock = false; By = "";
                    // Exceptions are kept while the creature freeze is still on, since they free
                    // creatures from it.
                    if (!Creatures) Except.Clear();
                    Broadcast();
                    return was ? "Time moves again." : "Time wasn't stopped.";
                }
                // The arguments are joined and re-split so each space-separated word is one token.
                // Skip(1) drops "on". Token 0 is the scope, token 1 is "clock" or "noclock", and
                // token 2 is the free player.
                var rest = string.Join(" ", a).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                TimeStop = true;
                // For example, "on area:5,7,30 noclock A_B" gives that area, Clock off, and By "A
                // B".
                Scope = rest.Length > 0 && rest[0].Length > 0 ? rest[0] : "world";
                Clock = rest.Length > 1 && rest[1] == "clock";
                By = rest.Length > 2 ? rest[2].Replace("_", " ") : "";
                // A new timestop starts with no let-go creatures, including any left from a
                // creature freeze.
                Except.Clear();
                Broadcast();
                FefCampaign.Log("DM", "Time stopped" + (Clock ? " (world clock too)" : "") + ".");
                return "Time stopped (" + Describe(Scope) + ")" + (Clock ? ", world clock stopped too" : "")
                     + ". You can still move. fef unfreeze <player> / fef unfreeze target lets one act.";
            };

            // Reads only this client's copy of the state, so no server round trip is needed.
            FefAdmin.Add("freeze status", "What the DM has frozen right now.", false).Local = _ => FefAdmin.Out(Status());
        }

        static void TargetCmd(FefCmd cmd, string[] a, bool freeze)
        {
            // An argument containing ':' is taken as an id already and forwarded unchanged.
            if (a.Length > 0 && a[0].Contains(":")) { FefAdmin.ServerLocal(cmd, a); return; }
            var c = CrosshairCreature(80f);
            if (c == null) { FefAdmin.Out("fef: no creature under your crosshair (aim at one, up to 80 m)."); return; }
            // Name has already turned spaces into underscores, so the server reads the name as one
            // token after the id.
            FefAdmin.ServerLocal(cmd, c.GetZDOID() + " " + Name(c));
        }
        static void NearestCmd(FefCmd cmd, string[] a, bool freeze)
        {
            var mine = Player.m_localPlayer;
            if (mine == null) { FefAdmin.Out("fef: no character loaded."); return; }
            // A bestiary id is mapped to its prefab. Otherwise the argument itself is used as the
            // prefab name.
            var mon = FefBestiary.ById(a[0]);
            string prefab = mon != null ? mon.PrefabName : a[0];
            // Starting bestD at 200 caps the search at 200 m. Only a strictly closer creature
            // replaces the current pick.
            Character found = null; float bestD = 200f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead()) continue;
                // A creature matches if its prefab equals either the mapped prefab or the raw
                // argument, ignoring case.
                if (!Utils.GetPrefabName(c.gameObject).Equals(prefab, StringComparison.OrdinalIgnoreCase)
                    && !Utils.GetPrefabName(c.gameObject).Equals(a[0], StringComparison.OrdinalIgnoreCase)) continue;
                float d = Vector3.Distance(c.transform.position, mine.transform.position);
                if (d < bestD) { bestD = d; found = c; }
            }
            if (found == null) { FefAdmin.Out("fef: no " + a[0] + " within 200 m."); return; }
            FefAdmin.ServerLocal(cmd, found.GetZDOID() + " " + Name(found));
        }

        /// <summary>
        /// Uses the localized name where Localization exists. Spaces become underscores for the
        /// space-separated command text.
        /// </summary>
        public static string Name(Character c) => c == null ? "?"
            : (Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name).Replace(" ", "_");

        static string ServerOne(string[] a, bool freeze)
        {
            var rest = string.Join(" ", a).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The first token must parse as an id. The optional second token is the display name.
            if (rest.Length == 0 || !TryId(rest[0], out var id)) return "fef: no creature given.";
            string name = rest.Length > 1 ? rest[1].Replace("_", " ") : "creature";
            // Freezing also removes the id from Except, so the two sets never hold the same id
            // through this path.
            if (freeze) { Frozen.Add(id); Except.Remove(id); }
            else
            {
                Frozen.Remove(id);
                // Letting go only needs an exception while a broad freeze is on. Otherwise leaving
                // Frozen is enough.
                if (Creatures || TimeStop) Except.Add(id);
            }
            Broadcast();
            return freeze ? name + " is frozen." : name + ((Creatures || TimeStop) ? " can move (everything else stays frozen)." : " can move again.");
        }

        static string ServerSet(bool creatures, string scope)
        {
            // Scope is shared with the timestop, so this also moves the scope of an active
            // timestop.
            Creatures = creatures;
            Scope = string.IsNullOrEmpty(scope) ? "world" : scope;
            // A new creature freeze starts with no let-go creatures.
            Except.Clear();
            Broadcast();
            return "Creatures frozen (" + Describe(Scope) + "). fef unfreeze target lets one move; "
                 + "fef unfreeze creatures ends it.";
        }

        /// <summary>realm / world / metres / "" → the scope it means where the DM stands.</summary>
        public static string ResolveScope(string w)
        {
            var mine = Player.m_localPlayer;
            // Input is trimmed and lower-cased, so "World" and " 30M " are read as "world" and
            // "30m".
            w = (w ?? "").Trim().ToLowerInvariant();
            if (w == "world") return "world";
            var here = mine != null ? FefRealm.InstanceAt(mine.transform.position) : null;
            // An empty word or "realm" gives the realm the DM stands in. Outside any realm it
            // falls through to the default 60 m radius.
            if (w == "" || w == "realm") { if (here != null) return "realm:" + here.Key; }
            float r = DefaultRadius;
            // A metre count, with or without a trailing "m", is clamped to 2–2000. "5000" gives
            // 2000, and "abc" keeps 60.
            if (w != "" && w != "realm" && TryF(w.TrimEnd('m'), out float m)) r = Mathf.Clamp(m, 2f, 2000f);
            // With no local player there is no centre, so the scope falls back to the whole world.
            if (mine == null) return "world";
            var p = mine.transform.position;
            // For example, a DM at (100.26, y, -40) with "30" gives "area:100.3,-40,30".
            return "area:" + S(p.x) + "," + S(p.z) + "," + S(r);
        }

        public static string Describe(string scope)
        {
            if (string.IsNullOrEmpty(scope) || scope == "world") return "whole world";
            if (scope.StartsWith("realm:"))
            {
                var r = FefRealm.Find(scope.Substring(6));
                return r != null ? r.Realm.Name : "realm";
            }
            if (scope.StartsWith("area:"))
            {
                var parts = scope.Substring(5).Split(',');
                // The radius text is shown as stored, without being parsed.
                return (parts.Length == 3 ? parts[2] : "?") + " m around the DM";
            }
            // An unknown scope string is shown as it is.
            return scope;
        }

        public static string Status()
        {
            var sb = new StringBuilder();
            sb.Append("Creatures frozen: ").Append(Creatures ? "yes (" + Describe(Scope) + ")" : "no").Append('\n');
            sb.Append("Timestop: ").Append(TimeStop
                ? "yes (" + Describe(Scope) + ")" + (Clock ? ", world clock stopped" : "")
                    + (By != "" ? ", " + By + " not held" : "")
                : "no").Append('\n');
            sb.Append("Single creatures frozen: ").Append(Frozen.Count)
              .Append(", let go: ").Append(Except.Count).Append('\n');
            // A timestop hold is reported before a DM pause.
            sb.Append("You: ").Append(LocalHeld ? "held" : (FefDm.Frozen ? "paused by the DM" : "free"));
            // Runs IsHeld over every non-player character the client lists. It uses the live
            // state, not the runner's cached set.
            int held = Character.GetAllCharacters()
                                .Count(c => c != null && !(c is Player) && IsHeld(c));
            sb.Append("\nCreatures held near you: ").Append(held);
            return sb.ToString();
        }

        /// <summary>The creature straight ahead of the local player's crosshair, or null.</summary>
        public static Character CrosshairCreature(float range, bool players = false)
        {
            // Needs both the camera and a local player. Without either it returns null.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            var mine = Player.m_localPlayer;
            if (cam == null || mine == null) return null;
            Character best = null; float bestScore = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == mine || c.IsDead()) continue;
                if (!players && c is Player) continue;
                Vector3 to = c.GetCenterPoint() - cam.position;
                float dist = to.magnitude;
                // Characters closer than 0.5 m are skipped, since the angle to them is unreliable.
                if (dist > range || dist < 0.5f) continue;
                float ang = Vector3.Angle(cam.forward, to);
                // The cone is the half-angle the creature's radius covers, using at least 0.6 m
                // and at least 3°. A 1 m radius at 20 m gives atan2(1.2, 20) ≈ 3.4°. At 80 m it
                // would be about 0.9°, so the cone is raised to 3°.
                float cone = Mathf.Max(3f, Mathf.Rad2Deg * Mathf.Atan2(Mathf.Max(0.6f, c.GetRadius() * 1.2f), dist));
                if (ang > cone) continue;
                // Angle carries most of the weight and distance only a quarter. For example, 1° in
                // a 3.4° cone at 20 of 80 m scores 0.29 + 0.0625 ≈ 0.35.
                float score = ang / cone + (dist / range) * 0.25f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

    }

    /// <summary>
    /// Holds every creature in scope still, every client, every frame. Creature animators are
    /// paused right after the game updates them, so a frozen thing holds its pose instead of
    /// playing on in the air.
    /// </summary>
    public class FefFreezeRunner : MonoBehaviour
    {
        /// <summary>
        /// One instance serves the whole game. Ensure creates it on first use.
        /// </summary>
        static FefFreezeRunner s_inst;
        public static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_FreezeRunner");
            // Kept across scene loads so the held set and saved speeds are not lost.
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefFreezeRunner>();
        }

        /// <summary>
        /// Each paused animator's speed before the hold, so it can be restored on release.
        /// </summary>
        readonly Dictionary<Animator, float> m_anim = new Dictionary<Animator, float>();
        /// <summary>
        /// Reads the set from the last 0.1 s refresh, not the live state.
        /// </summary>
        public static bool IsHeldCached(Character c) => s_inst != null && s_inst.m_held.Contains(c);
        public static bool Running => s_inst != null && s_inst.isActiveAndEnabled;
        readonly HashSet<Character> m_held = new HashSet<Character>();
        /// <summary>
        /// Reused each refresh to avoid a new set each time.
        /// </summary>
        readonly HashSet<Character> m_now = new HashSet<Character>();
        readonly List<Animator> m_deadAnim = new List<Animator>();
        float m_tick;
        static readonly Color Tint = new Color(0.55f, 0.75f, 1f);

        void Update()
        {
            // Re-resolve infrequently: GetAllCharacters + scope maths every frame is a
            // per-frame world scan. Ten times a second is imperceptible for a freeze.
            m_tick -= Time.deltaTime;
            // The countdown limits the full scan to ten times a second. In between, LateUpdate
            // keeps the last set paused.
            if (m_tick > 0f) return;
            m_tick = 0.1f;
            // With nothing active and nothing left to release or tidy, the scan is skipped.
            if (!FefFreeze.AnyActive && m_held.Count == 0 && m_anim.Count == 0) return;
            var now = m_now; now.Clear();
            // When nothing is active, now stays empty, so everything still held is released below.
            if (FefFreeze.AnyActive)
                foreach (var c in Character.GetAllCharacters())
                    if (c != null && !(c is Player) && FefFreeze.IsHeld(c)) now.Add(c);

            foreach (var c in now)
                if (!m_held.Contains(c))                                       // newly held → park it
                {
                    var an = c.m_animator != null ? c.m_animator : c.GetComponentInChildren<Animator>();
                    // A speed is saved only the first time, so a second pass never records the 0
                    // this runner set.
                    if (an != null && !m_anim.ContainsKey(an)) { m_anim[an] = an.speed; an.speed = 0f; }
                    FefCond.Tint(c, Tint);
                }
            foreach (var c in m_held)
                if (!now.Contains(c) && c != null)                             // released
                {
                    var an = c.m_animator != null ? c.m_animator : c.GetComponentInChildren<Animator>();
                    // A saved speed of 0.05 or less is restored as 1, so a creature caught at zero
                    // speed does not stay frozen.
                    if (an != null && m_anim.TryGetValue(an, out float s)) { an.speed = s <= 0.05f ? 1f : s; m_anim.Remove(an); }
                    FefCond.Tint(c, null);
                }
            // The new set replaces the old one only after the comparisons above.
            m_held.Clear();
            foreach (var c in now) m_held.Add(c);
            m_deadAnim.Clear();
            // Unity's null test also matches destroyed animators. They are collected first because
            // a dictionary cannot be changed while it is enumerated.
            foreach (var an in m_anim.Keys) if (an == null) m_deadAnim.Add(an);
            foreach (var an in m_deadAnim) m_anim.Remove(an);
            m_deadAnim.Clear();
        }

        /// <summary>
        /// LateUpdate runs after this frame's Update calls, so the speed is forced back to 0 each
        /// frame even if something set it in between.
        /// </summary>
        void LateUpdate()
        {
            if (m_held.Count == 0) return;
            foreach (var c in m_held)
            {
                if (c == null) continue;
                var an = c.m_animator != null ? c.m_animator : c.GetComponentInChildren<Animator>();
                if (an == null) continue;
                // An animator first seen here gets its speed recorded, with 1 used when it is
                // already near zero.
                if (!m_anim.ContainsKey(an)) m_anim[an] = an.speed > 0.05f ? an.speed : 1f;
                an.speed = 0f;      // hold the pose
            }
        }
    }

    // ----------------------------------------------------------------------
    // Hooks. Every hook checks a cheap static flag first, so the normal game (nobody
    // paused) pays one static bool read per call and nothing else.

    /// <summary>A held creature's AI makes no decisions: it stays, it doesn't swing.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefFreeze_MonsterAI_Patch
    {
        /// <summary>
        /// Runs before other prefixes. Returning true lets UpdateAI run as normal.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!FefFreeze.AnyActive || !FefFreeze.IsHeld(__instance.m_character)) return true;
            // Clears movement so the creature does not keep walking on its last input.
            __instance.StopMoving();
            // Returning false skips UpdateAI. The caller receives true as its result.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Same hold as the MonsterAI hook, for AnimalAI.
    /// </summary>
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    public static class FefFreeze_AnimalAI_Patch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(AnimalAI __instance, ref bool __result)
        {
            if (!FefFreeze.AnyActive || !FefFreeze.IsHeld(__instance.m_character)) return true;
            __instance.StopMoving();
            __result = true;
            return false;
        }
    }

    /// <summary>No new attack may start; one already mid-swing is the animation freeze's job.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class FefFreeze_StartAttack_Patch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!FefFreeze.AnyActive || !FefFreeze.IsHeld(__instance)) return true;
            // Skips StartAttack and reports that no attack started.
            __result = false;
            return false;
        }
    }

    /// <summary>Pins the body every physics step, so a creature shoved in the air hangs there.</summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    public static class FefFreeze_Body_Patch
    {
        /// <summary>
        /// Position each held creature is pinned to. An entry is dropped as soon as that creature
        /// is no longer held on the owning client.
        /// </summary>
        static readonly Dictionary<Character, Vector3> s_pin = new Dictionary<Character, Vector3>();
        static void Postfix(Character __instance)
        {
            if (__instance is Player) return;   // players are never body-pinned
            // Only the owner pins a held creature; anything else drops its pin.
            if (!(FefFreeze.AnyActive && __instance.m_nview != null && __instance.m_nview.IsValid()
                  && __instance.m_nview.IsOwner() && FefFreeze.IsHeld(__instance)))
            {
                // Only the owning client moves the body. Any other client, or a creature no longer
                // held, drops its pin so a later hold records a fresh position.
                if (s_pin.Count > 0) s_pin.Remove(__instance); return;
            }
            var body = __instance.m_body;
            if (body == null) return;

            // In a fight (no timestop), a creature that was just pushed — or is still airborne
            // after a push — is let fly, and its pin follows it. Single-frozen ones never release.
            if (FefCombat.Active && !FefFreeze.TimeStop
                && !FefFreeze.Frozen.Contains(__instance.GetZDOID()))
            {
                // Pushed within 0.6 s, or within 3 s while still off the ground, the creature
                // moves freely. Its pin follows it, so it is held where it lands.
                if (FefCombatPlus.RecentlyPushed(__instance, 0.6f)
                    || (FefCombatPlus.RecentlyPushed(__instance, 3f) && !__instance.IsOnGround()))
                {
                    s_pin[__instance] = __instance.transform.position; return;
                }
            }

            // The pin records the position where the creature was when it was first held.
            if (!s_pin.TryGetValue(__instance, out Vector3 pin))
            {
                // The first held physics step records the pin.
                pin = __instance.transform.position;
                s_pin[__instance] = pin;
            }

            // Kill motion so a held creature doesn't drift. Skipped on a kinematic body.
            if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }

            // Reset only a genuine shove (> 0.05 m off the pin) back to the held position.
            if ((body.position - pin).sqrMagnitude > 0.0025f)
            {
                body.position = pin;
                __instance.transform.position = pin;
            }

            // Above 256 entries, destroyed characters are swept out. The keys are copied with
            // ToList before removal.
            if (s_pin.Count > 256)                              // death/despawn cleanup
                foreach (var dead in s_pin.Keys.Where(k => k == null).ToList()) s_pin.Remove(dead);
        }
    }

    /// <summary>Stop the status effects while time is held.</summary>
    [HarmonyPatch(typeof(SEMan), "Update")]
    public static class FefFreeze_SEMan_Patch
    {
        /// <summary>
        /// Setting dt to 0 means the status effects do not advance this update.
        /// </summary>
        static void Prefix(SEMan __instance, ref float dt)
        {
            // SeBypass, or neither a timestop nor a fight, leaves dt unchanged.
            if (FefCombat.SeBypass || (!FefFreeze.TimeStop && !FefCombat.Active)) return;
            var c = __instance.m_character;
            if (c == null) return;
            // Inside a fight effects don't tick here; outside it they run on.
            if (FefCombat.Active && !FefCombat.FreeRoam && FefCombat.InFight(c.transform.position)) { dt = 0f; return; }
            // Under a timestop only held characters stop, so the free player and a local opt-out
            // keep ticking.
            if (FefFreeze.TimeStop && FefFreeze.IsHeld(c)) dt = 0f;
        }
    }
}
