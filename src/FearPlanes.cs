using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // The Feywild and the Shadowfell, and the four elemental planes beside them — realms you reach
    // by spell, with a way back home. Plane Shift and Gate take you to the attuned plane
    // (fef plane attune <plane>); a plane realm already built is reused, otherwise one is built.
    // Each plane's one fact: Fire burns, Water tires you while swimming, Air slows your fall and
    // spares you the landing, Earth quakes (a DEX save or you are thrown down); the Feywild and the
    // Shadowfell know no such quirk.
    public static class FefPlanes
    {
        /// <summary>
        /// The order here is the order the attune command lists; an id not in this array is treated
        /// as no plane at all.
        /// </summary>
        public static readonly string[] Planes = new[] { "feywild", "shadowfell", "fire", "water", "air", "earth" };
        /// <summary>
        /// Loads the realm data first, as every reader of it does; falls back to the raw id when the
        /// biome table has no entry or no display name.
        /// </summary>
        public static string Name(string id) { FefRealmData.Ensure(); var b = FefRealmData.Biome(id); return b != null && b.Name != null ? b.Name : id; }

        // The plane the realm a player stands in is built on (or null).
        public static string PlaneOf(FefRealmBuild.Instance inst)
        {
            return inst != null && inst.Realm != null && inst.Realm.Biome != null && Planes.Contains(inst.Realm.Biome.Id) ? inst.Realm.Biome.Id : null;
        }

        public static string PlaneAt(Vector3 p) { return PlaneOf(FefRealm.InstanceAt(p)); }

        // ---- attunement: the tuning fork, kept on the sheet ----

        public const string AttuneKey = "fef_plane_attuned";
        public static string Attuned(Player p)
        {
            // A stored value that is no longer a known plane, or none at all, falls back to the
            // Feywild.
            string a = CD.Get(p, AttuneKey, "feywild");
            return Planes.Contains(a) ? a : "feywild";
        }
        public static string Attune(Player p, string what)
        {
            string w = FefRealm.Norm(what);
            // Matches the id, the full display name, or a part of the name of three or more
            // characters; the first plane in array order wins, so a short part shared by two names
            // picks the earlier one.
            string match = Planes.FirstOrDefault(x => x == w || FefRealm.Norm(Name(x)) == w || (FefRealm.Norm(Name(x)).Contains(w) && w.Length >= 3));
            if (match == null) return "No such plane. Choose one of: " + string.Join(", ", Planes.Select(x => x + " (" + Name(x) + ")").ToArray()) + ".";
            CD.Set(p, AttuneKey, match);
            return "Your tuning fork hums in the key of the " + Name(match) + ". Plane Shift and Gate will take you there.";
        }

        // ---- Plane Shift / Gate (called from the spell engine) ----

        public const string Rpc = "FEF_Plane";
        public static string LastTrait = "", LastShift = "";

        // From the world, onto the attuned plane; from a plane, home. Plane Shift takes the caster and
        // their party within 10 m; Gate takes everyone within 20 m. Returns a note for the spell log.
        public static string Cast(Player p, bool gate)
        {
            if (p == null) return "";
            // Gate reaches twice as far as Plane Shift and ignores party membership.
            float reach = gate ? 20f : 10f;
            string party = FefParty.PartyOf(p);
            var who = Player.GetAllPlayers().Where(o => o != null && !o.IsDead() && Vector3.Distance(o.transform.position, p.transform.position) <= reach
                && (o == p || gate || (party != null && FefParty.PartyOf(o) == party))).Select(o => o.GetPlayerName()).Distinct().ToList();
            // Commas and pipes are blanked out of names because the message is split on both;
            // Travel blanks the local name the same way so the two still compare equal.
            string names = string.Join(",", who.Select(n => n.Replace(",", " ").Replace("|", " ")).ToArray());
            string spell = gate ? "Gate" : "Plane Shift";

            // Standing in any realm at all, plane or not, sends the group home instead of onward.
            if (FefRealm.InstanceAt(p.transform.position) != null)
            {
                Send("home|" + names);
                return LastShift = spell + ": the world folds, and you step home" + (who.Count > 1 ? " with " + (who.Count - 1) + " other" + (who.Count > 2 ? "s" : "") : "") + ".";
            }
            string plane = Attuned(p);
            // The level is clamped to 1..20 before it is sent, so a realm is never built outside
            // that range.
            int level = Mathf.Clamp(PlayerLevel.Level(p), 1, 20);
            Send("go|" + plane + "|" + level + "|" + names);
            return LastShift = spell + ": " + (gate ? "a shimmering portal tears open onto" : "you strike your tuning fork and the world turns to") + " the " + Name(plane)
                + (who.Count > 1 ? ", taking " + (who.Count - 1) + " other" + (who.Count > 2 ? "s" : "") + " with you" : "") + ".";
        }

        // From the world, into the caster's own demiplane (built the first time); from inside a
        // place, home. Only the caster goes.
        public static string CastDemiplane(Player p)
        {
            if (p == null) return "";
            string name = p.GetPlayerName().Replace(",", " ").Replace("|", " ");
            if (FefRealm.InstanceAt(p.transform.position) != null)
            {
                ToAll("home|" + name);
                return LastShift = "Demiplane: a door of shadow opens, and you step back into the world.";
            }
            int level = Mathf.Clamp(PlayerLevel.Level(p), 1, 20);
            Send("demi|" + name.Replace(' ', '_') + "|" + level + "|" + name);
            return LastShift = "Demiplane: a door of shadow opens onto a small world that is yours alone.";
        }

        // ---- transport: each player's client does its own transfer, so everyone named lands ----

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering twice throws ArgumentException, which is swallowed so a repeated call is
            // harmless.
            try { ZRoutedRpc.instance.Register<string>(Rpc, (sender, line) => { try { On(line); } catch (Exception e) { Jotunn.Logger.LogWarning("planes: " + e); } }); }
            catch (ArgumentException) { }
        }
        static bool IsServer { get { return ZNet.instance == null || ZNet.instance.IsServer(); } }
        /// <summary>
        /// A host with no router, or the server itself, handles the request directly; a client
        /// routes it to the server, which alone may build realms.
        /// </summary>
        static void Send(string line) { if (ZRoutedRpc.instance == null || IsServer) On(line); else ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, line); }
        static void ToAll(string line) { if (ZRoutedRpc.instance == null) On(line); else ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, line); }

        static void On(string line)
        {
            // Fields: go|plane|level|names, to|key|names, home|names, fail|names|error.
            string[] f = (line ?? "").Split('|');
            if (f[0] == "go")
            {
                // Only the server builds, and the names field must be present; a level that fails
                // to parse becomes 10.
                if (!IsServer || f.Length < 4) return;
                int level;
                string err;
                string key = ServerRealmFor(f[1], int.TryParse(f[2], out level) ? level : 10, out err);
                // The answer goes to everybody, and each client acts only if its own name is in
                // the list, so every named player travels on their own client.
                if (key == null) ToAll("fail|" + f[3] + "|" + err); else ToAll("to|" + key + "|" + f[3]);
            }
            else if (f[0] == "demi")
            {
                // Fields: demi|owner|level|names. The server finds or builds the owner's demiplane.
                if (!IsServer || f.Length < 4) return;
                string key = FefDemiplane.ServerRealm(f[1], int.TryParse(f[2], out int dl) ? dl : 10, out string derr);
                if (key == null) ToAll("fail|" + f[3] + "|" + derr); else ToAll("to|" + key + "|" + f[3]);
            }
            else if (f[0] == "to")
            {
                Jotunn.Logger.LogInfo("planes: " + line);
                Travel(f.Length > 2 ? f[2] : "", name => ((MonoBehaviour)Player.m_localPlayer).StartCoroutine(GoWhenReady(Player.m_localPlayer, f[1])));
            }
            else if (f[0] == "home")
            {
                Travel(f.Length > 1 ? f[1] : "", name => ((MonoBehaviour)Player.m_localPlayer).StartCoroutine(HomeWhenReady(Player.m_localPlayer)));
            }
            else if (f[0] == "fail")
            {
                Travel(f.Length > 1 ? f[1] : "", name => Msg(Player.m_localPlayer, f.Length > 2 ? f[2] : "The spell fails."));
            }
        }
        static void Travel(string names, Action<string> act)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (names.Split(',').Any(n => n == me.GetPlayerName().Replace(",", " ").Replace("|", " "))) act(me.GetPlayerName());
        }
        static void Msg(Player p, string s)
        {
            if (p != null && !string.IsNullOrEmpty(s)) p.Message(MessageHud.MessageType.Center, FefLoc.L(s));
        }

        // The realm for this plane: one already built as a plane is reused, otherwise a new one is
        // built at the given level
        public static string ServerRealmFor(string plane, int level, out string err)
        {
            err = null;
            FefRealm.ServerLoad();
            // Reuse is keyed on the biome lock together with a seed starting with "plane ", so an
            // ordinary realm of the same biome is never taken for a plane.
            RealmRecord r = FefRealm.Records.FirstOrDefault(x => ((x.Locks ?? "").Split(',').Contains("biome=" + plane) && (x.Seed ?? "").StartsWith("plane ")));
            if (r != null) return r.Key;
            int before = FefRealm.Records.Count;
            string res = FefRealm.ServerBuild(new[] { "plane", plane, "biome=" + plane, "level=" + level.ToString() }, null);
            // A new realm counts only if the record count grew, and the last record is taken as
            // that realm.
            r = FefRealm.Records.Count > before ? FefRealm.Records.Last() : null;
            if (r == null) { err = "The planes are closed: " + res; return null; }
            return r.Key;
        }

        static IEnumerator Settle(Player p)
        {
            // Waits up to 300 × 0.1 s = 30 s for a teleport in progress and its cooldown to end
            // before moving again.
            for (int i = 0; i < 300 && p != null && (p.IsTeleporting() || p.m_teleportCooldown < 2.1f); i++) yield return new WaitForSeconds(0.1f);
        }
        static IEnumerator HomeWhenReady(Player p)
        {
            yield return Settle(p);
            if (p != null) Msg(p, FefRealm.ReturnHome(p));
        }

        // a shift needs the instance already built here (the realm data lands moments after travel),
        // so it tries a few times and says so if the way doesn't open
        static IEnumerator GoWhenReady(Player p, string key)
        {
            yield return Settle(p);
            string last = "";
            // Up to 40 tries half a second apart, about 20 s, while the realm data reaches this
            // client; the list is requested once after the first miss.
            for (int i = 0; i < 40 && p != null; i++)
            {
                last = FefRealm.GoTo(p, key);
                // Logs only the first try, every tenth, and the success, to keep the log short.
                if (i == 0 || i % 10 == 9 || last.StartsWith("sent")) Jotunn.Logger.LogInfo("planes: to realm " + key + " (try " + (i + 1) + "): " + last);
                if (last.StartsWith("sent")) { Arrivals++; yield break; }
                if (i == 0) FefRealm.RequestList();
                yield return new WaitForSeconds(0.5f);
            }
            Msg(p, "The way to the plane won't open (" + last + ")");
        }

        // ---- each plane's one fact, mechanics and all ----

        static float s_burn, s_tremor, s_check;
        static string s_was;
        public static bool TestHazards;                 // true only inside the fear self-test
        public static int Burns, Tremors, Arrivals;     // observability

        public static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            float now = Time.time;
            // The plane is looked up every half second; on entering a new plane its hazard message
            // is shown and the burn and tremor timers restart, so the first burn comes 4 s and the
            // first tremor 40 s after arrival.
            if (now >= s_check) { s_check = now + 0.5f; string was = PlaneAt(p.transform.position); if (was != s_was) { s_was = was; if (was != null) { var b = FefRealmData.Biome(was); if (b != null && !string.IsNullOrEmpty(b.Hazard)) { Msg(p, b.Hazard); LastTrait = b.Hazard; } s_burn = now + 4f; s_tremor = now + 40f; } } }
            switch (s_was)
            {
                case "fire":
                    // Every 4 s: 3 fire damage plus 0.4 per level, so a level-10 player takes 7.
                    // During the self-test it burns only if TestHazards is set.
                    if (now >= s_burn) { s_burn = now + 4f; if (FairySelfTest.Running && !TestHazards) break; var hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.Burning }; hit.m_damage.m_fire = 3f + PlayerLevel.Level(p) * 0.4f; p.Damage(hit); Burns++; }
                    break;
                case "air":
                    // falling is slowed to a drift
                    var body = p.m_body;
                    // Downward speed is capped at 4 m/s while airborne; upward and sideways motion
                    // are left alone.
                    if (body != null && !p.IsOnGround() && body.velocity.y < -4f) body.velocity = new Vector3(body.velocity.x, -4f, body.velocity.z);
                    break;
                case "water":
                    // Drains 4 stamina per second while swimming, scaled by frame time.
                    if (p.IsSwimming() && p.GetStamina() > 0f && !(FairySelfTest.Running && !TestHazards)) p.UseStamina(4f * Time.deltaTime);        // you tire treading water
                    break;
                case "earth":
                    // The next tremor comes 35 to 60 s later, chosen at random each time.
                    if (now >= s_tremor) { s_tremor = now + UnityEngine.Random.Range(35f, 60f); if (!FairySelfTest.Running || TestHazards) Tremor(p); }
                    break;
            }
        }

        // The rock heaves under your feet: a DEX save or you are thrown down (returns whether you held).
        public static bool Tremor(Player p)
        {
            Tremors++;
            string desc;
            // A DEX save against DC 12; on a failure the player is staggered backwards.
            bool held = FefSaves.PlayerSave(p, Abil.DEX, 12, false, "Tremor", out desc);
            if (!held) p.Stagger(-p.transform.forward);
            Msg(p, "The rock heaves! " + desc);
            LastTrait = desc;
            return held;
        }

        // ---- /fef plane [attune <plane>] ----

        public static void Commands()
        {
            FefAdmin.Add("plane", "The planes: where your tuning fork points (Plane Shift and Gate go there) and the plane you stand on.", false).Local = a =>
            {
                var me = Player.m_localPlayer;
                if (me == null) { FefAdmin.Out("fef: no character loaded."); return; }
                string here = PlaneAt(me.transform.position);
                FefAdmin.Out("Attuned to the " + Name(Attuned(me)) + "." + (here != null ? " You stand on the " + Name(here) + "." : "") + " Planes: " + string.Join(", ", Planes.Select(x => x + " (" + Name(x) + ")").ToArray()) + ". fef plane attune <plane> changes it.");
            };
            FefAdmin.With(FefAdmin.Add("plane attune", "Attune your tuning fork to a plane (Plane Shift and Gate take you there).", false), FefArg.Text, "plane", true).Local = a =>
            {
                var me = Player.m_localPlayer;
                FefAdmin.Out(me == null ? "fef: no character loaded." : Attune(me, string.Join(" ", a)));
            };
        }
    }

    // On the Plane of Air the peak fall height is reset at every ground-contact check, so no fall
    // builds up.
    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    public static class FefPlanes_Fall_Patch
    {
        static void Prefix(Character __instance)
        {
            // Only the local player on the Plane of Air has the fall height reset; others keep
            // normal falls.
            if (!(__instance is Player pl) || pl != Player.m_localPlayer || FefPlanes.PlaneAt(pl.transform.position) != "air") return;
            pl.m_maxAirAltitude = pl.transform.position.y;
        }
    }

    // Fall damage to players is blocked on the Plane of Air.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefPlanes_FallHit_Patch
    {
        public static int Blocked, Landed;       // observability: falls blocked, falls taken elsewhere
        static bool Prefix(Character __instance, HitData hit)
        {
            // Only fall hits on players are considered; every other hit passes through untouched.
            if (hit == null || hit.m_hitType != HitData.HitType.Fall || !(__instance is Player)) return true;
            // Landed counts only the local player's falls off the Plane of Air.
            if (FefPlanes.PlaneAt(__instance.transform.position) != "air") { if (__instance == Player.m_localPlayer) Landed++; return true; }
            Blocked++;
            Jotunn.Logger.LogInfo("planes: a fall of " + hit.GetTotalDamage().ToString("0") + " blocked on the Plane of Air");
            // Returning false skips the original Damage call, so the fall does no harm at all.
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefPlanes_Tick_Patch
    {
        static void Postfix(Player __instance)
        {
            // Hazards run only for the local player, so each client applies them to its own
            // character.
            if (__instance != Player.m_localPlayer) return;
            try { FefPlanes.Tick(__instance); } catch (Exception e) { Jotunn.Logger.LogWarning("planes: " + e.Message); }
        }
    }
}
