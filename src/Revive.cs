/*
 * Holds the static state for bringing a dead player back: two admin-bound config windows, a skill
 * snapshot taken by a prefix on Skills.LowerAllSkills, and one pending request filled by OnRevive.
 * Send packs a request and broadcasts it, or hands it straight to OnRevive when there is no routed
 * RPC. OnRevive stores the request and starts FefReviveDriver, whose once-a-second Update calls
 * TryApplyPending until the local player can take it. ApplyNow then uses up the snapshot through
 * RestoreSkills, moves the player, and sets s_lastApplied, which makes OnRevive drop repeat
 * requests for 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Death is real now. Resurrection reaches anyone; Revivify, Raise Dead and True Resurrection reach what's left
    // of a body - a fallen ally's tombstone, cast in person within range.
    //
    // The caster's client finds the tombstone, packs (name, kind, position, caster, optional new race) into one
    // string and sends it as a routed RPC. The named peer checks it is ITS OWN character, then sets a pending
    // request. A driver waits until the player is alive and not teleporting, then teleports to the recorded
    // position, restores skill levels from a snapshot taken just before LowerAllSkills ran, and announces the result.
    public static class FefRevive
    {
        public const string Rpc = "FEF_Revive";

        public static ConfigEntry<float> RevivifyWindow;     // seconds a death can be answered by Revivify
        public static ConfigEntry<float> RaiseDeadWindow;    // and by Raise Dead; 0 = no limit (House toggle)

        /// <summary>
        /// Null when no snapshot is held; RestoreSkills clears it after one use, so each death's
        /// levels can be returned only once.
        /// </summary>
        static Dictionary<int, float> s_snapshot;            // skill id -> level, taken at LowerAllSkills
        static float s_snapshotAt = -9999f;

        /// <summary>
        /// Until this runs, Window falls back to 60 and 2400 seconds.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            RevivifyWindow = cfg.Bind("2 House Rules", "RevivifyWindowSeconds", 60f,
                FairyRacePlugin.AdminOnly("Revivify brings back a player who really died (cast it at their tombstone) within this many seconds of the death.",
                    new AcceptableValueRange<float>(10f, 3600f)));
            RaiseDeadWindow = cfg.Bind("2 House Rules", "RaiseDeadWindowSeconds", 2400f,
                FairyRacePlugin.AdminOnly("Raise Dead brings back a player who died within this many seconds (2400 = two in-game days). 0 = no limit.",
                    new AcceptableValueRange<float>(0f, 864000f)));
        }

        // ----------------- skill XP return -----------------

        // Called from a prefix on Skills.LowerAllSkills: whatever comes next is the death, so the levels about to
        // be crumbled are remembered first. Only the player's own process keeps one.
        public static void Snapshot(Skills skills)
        {
            try
            {
                // m_skillData is read by reflection; if the field or its value is missing, any
                // earlier snapshot is left as it was.
                System.Collections.IDictionary data = HarmonyLib.AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(skills) as System.Collections.IDictionary;
                if (data == null) return;
                var map = new Dictionary<int, float>();
                foreach (System.Collections.DictionaryEntry de in data)
                {
                    object skill = de.Value;
                    // Only the float level is copied, so the map is not changed when the coming
                    // lowering alters the Skill objects.
                    if (skill is Skills.Skill sk) map[(int)de.Key] = sk.m_level;
                }
                s_snapshot = map;
                s_snapshotAt = Time.time;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Revive: skill snapshot failed: " + e.Message); }
        }

        // Levels come back up to, never below, what is now standing - Resurrection is no free farming pass.
        public static int RestoreSkills(Player p)
        {
            if (s_snapshot == null || p == null) return 0;
            int n = 0;
            try
            {
                System.Collections.IDictionary data = HarmonyLib.AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(p.GetSkills()) as System.Collections.IDictionary;
                if (data == null) return 0;
                foreach (System.Collections.DictionaryEntry de in data)
                {
                    object skill = de.Value;
                    // Only levels below the snapshot are raised. Example: a snapshot of 40 and a
                    // current 38 become 40 and count; a current 41 is left alone and not counted.
                    if (skill is Skills.Skill sk && s_snapshot.TryGetValue((int)de.Key, out float lvl) && sk.m_level < lvl) { sk.m_level = lvl; n++; }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Revive: skill restore failed: " + e.Message); }
            // Cleared even when the read failed, so a later revive without a new death restores
            // nothing.
            s_snapshot = null;
            return n;
        }

        // ----------------- finding the fallen -----------------

        public class Fallen { public string Name; public Vector3 Pos; public double SecondsAgo; }

        /// <summary>
        /// 0 means no limit. With the defaults: Revivify 60 s, Raise Dead 2400 s, Resurrection
        /// 24000 s, and True Resurrection unlimited.
        /// </summary>
        public static double Window(FairyAbility a)
        {
            switch (a)
            {
                case FairyAbility.TrueResurrection: return 0;                       // no limit
                case FairyAbility.Revivify: return RevivifyWindow?.Value ?? 60f;
                case FairyAbility.Resurrection: return (RaiseDeadWindow?.Value ?? 2400f) * 10;  // huge, not unlimited
                default: return RaiseDeadWindow?.Value ?? 2400f;
            }
        }

        // Nearest tombstone within reach that belongs to somebody else and is young enough for the spell.
        public static Fallen FindFallen(Player caster, FairyAbility a, out string why)
        {
            why = "No downed ally or fresh tombstone close enough.";
            if (caster == null || ZNet.instance == null) return null;
            Fallen best = null;
            // True Resurrection reaches 30 units; the other spells reach 4.5.
            float reach = a == FairyAbility.TrueResurrection ? 30f : 4.5f;
            double window = Window(a);
            foreach (TombStone ts in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (ts == null) continue;
                float d = Vector3.Distance(ts.transform.position, caster.transform.position);
                if (d > reach) continue;
                ZNetView view = ts.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                string owner = zdo.GetString(ZDOVars.s_ownerName, "");
                // Tombstones without an owner name, or bearing the caster's own name, are skipped;
                // names are matched ignoring case.
                if (string.IsNullOrEmpty(owner) || owner.Equals(caster.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) continue;  // not your own grave
                long deathTime = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
                // ZNet time counts ticks of 100 ns, so dividing by 10,000,000 gives seconds; a
                // missing death time counts as 0 seconds ago and always passes the window.
                double secondsAgo = deathTime > 0 ? (ZNet.instance.GetTime().Ticks - deathTime) / 10000000.0 : 0;
                if (window > 0 && secondsAgo > window)
                {
                    // why keeps the last rejection, so a too-old grave in reach replaces the
                    // default message even when nothing is found.
                    why = owner + " died too long ago for " + (a == FairyAbility.Revivify ? ("Revivify (" + window.ToString("0") + " s) - Raise Dead may still work.") : "Raise Dead.");
                    continue;
                }
                // Shrinking reach to this distance means every later tombstone must be at least as
                // close, so the last one accepted is the nearest.
                reach = d;
                best = new Fallen { Name = owner, Pos = ts.transform.position, SecondsAgo = secondsAgo };
            }
            return best;
        }

        // ----------------- the RPC -----------------

        public static void Send(Fallen f, FairyAbility a, Player caster)
        {
            // Any ability other than the three named ones is sent as Raise Dead.
            Send(f, a == FairyAbility.TrueResurrection ? "True Resurrection"
                  : a == FairyAbility.Resurrection ? "Resurrection"
                  : a == FairyAbility.Revivify ? "Revivify" : "Raise Dead", caster, null);
        }

        public static void Send(Fallen f, string kind, Player caster, string race)
        {
            if (f == null || caster == null) return;
            // The fields are name, kind, x, y, z and caster, then an optional race. "R" with the
            // invariant culture round-trips the floats exactly in any locale, matching the
            // invariant parse in OnRevive.
            string priced = string.Join("|", new[] { f.Name, kind,
                f.Pos.x.ToString("R", CultureInfo.InvariantCulture), f.Pos.y.ToString("R", CultureInfo.InvariantCulture),
                f.Pos.z.ToString("R", CultureInfo.InvariantCulture), caster.GetPlayerName() });
            // Pipes are removed from the race so it cannot add fields.
            if (!string.IsNullOrEmpty(race)) priced += "|" + race.Replace("|", "");
            // Target 0 sends the request to every peer; each peer's OnRevive keeps it only if the
            // name matches its own player.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, priced);
            else OnRevive(0, priced);   // single player / host paths without a routed RPC still resolve
            FefCampaign.Log("REVIVE", caster.GetPlayerName(), f.Name, kind);
        }

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering the same name twice throws ArgumentException, which is swallowed here,
            // so this can be called more than once.
            try { ZRoutedRpc.instance.Register<string>(Rpc, OnRevive); } catch (ArgumentException) { }
        }

        static string MyName()
        {
            if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
            // With no local player, such as while dead, the profile name is used instead; a null
            // result makes OnRevive ignore the request.
            try { return Game.instance?.GetPlayerProfile()?.GetName(); } catch { return null; }
        }

        // Runs on whichever client the routed RPC lands on. Each peer keeps only RPCs naming ITS player.
        static void OnRevive(long sender, string packed)
        {
            string[] parts = (packed ?? "").Split('|');
            // A request with fewer than six fields is dropped; a seventh, non-empty field carries
            // the new race.
            if (parts.Length < 6) return;
            string me = MyName();
            if (me == null || !parts[0].Equals(me, StringComparison.OrdinalIgnoreCase)) return;
            if (Time.time - s_lastApplied < 20f) return;   // ignore repeats right after a bring-back
            s_pendingKind = parts[1];
            s_pendingBy = parts[5];
            s_pendingRace = parts.Length > 6 && parts[6].Length > 0 ? parts[6] : null;
            s_pendingPos = new Vector3(float.Parse(parts[2], CultureInfo.InvariantCulture),
                                       float.Parse(parts[3], CultureInfo.InvariantCulture),
                                       float.Parse(parts[4], CultureInfo.InvariantCulture));
            s_pendingAt = Time.time;
            // A newer request overwrites any pending one; the driver is created only if none
            // exists yet.
            FefReviveDriver.Ensure();
        }

        // ----------------- applying it, when the player is ready -----------------

        static string s_pendingKind, s_pendingBy, s_pendingRace;
        static Vector3 s_pendingPos;
        /// <summary>
        /// Both start far in the past, so the 20-second repeat guard cannot block the first
        /// request.
        /// </summary>
        static float s_pendingAt = -9999f, s_lastApplied = -9999f;
        public static string LastResult;
        public static Fallen PendingCast;

        /// <summary>
        /// Setting s_lastApplied to -1000 lets the next request through the 20-second guard at
        /// once, and any pending request is dropped.
        /// </summary>
        public static void ResetGuard() { s_lastApplied = -1000f; s_pendingKind = null; }

        public static bool TryApplyPending()
        {
            // Returns true only when a request was applied; the driver keeps calling it, so false
            // just means waiting for the next poll.
            if (s_pendingKind == null) return false;
            if (Time.time - s_pendingAt > 600f) { s_pendingKind = null; return false; }   // request too old
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting()) return false;              // must be standing somewhere real
            ApplyNow(p, s_pendingKind, s_pendingPos, s_pendingBy, s_pendingRace);
            s_pendingKind = null; s_pendingRace = null; return true;
        }

        public static void ApplyNow(Player p, string kind, Vector3 pos, string by, string race = null)
        {
            // Stamped first, so requests arriving within the next 20 seconds are ignored.
            s_lastApplied = Time.time;
            int got = RestoreSkills(p);
            // The player is moved only when more than 6 units away, and is placed 0.5 units above
            // the recorded tombstone position.
            if (Vector3.Distance(p.transform.position, pos) > 6f)
                p.TeleportTo(pos + Vector3.up * 0.5f, p.transform.rotation, true);
            LastResult = by + " brought you back with " + kind + (got > 0 ? "; your lost skill levels are restored." : ".");
            if (race != null) LastResult += " " + FefReincarnate.ApplyNewBody(p, race);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(by + " brings you back with " + kind + "!"));
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(LastResult));
            FefDiceLog.Add(LastResult);
            FefVisuals.Nova(pos + Vector3.up, Dmg5.Radiant, 3f);
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
    public static class FefRevive_Snapshot_Patch
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of other prefixes on LowerAllSkills, so the levels
        /// are read before anything else can act on them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Skills __instance)
        {
            Player p = __instance.GetComponent<Player>();
            // Only the local player's own skills are snapshotted; other characters on this process
            // are ignored.
            if (p != null && p == Player.m_localPlayer) FefRevive.Snapshot(__instance);
        }
    }

    // Waits for the player to be whole again (not dead, not mid-teleport) and then completes the bring-back.
    public class FefReviveDriver : MonoBehaviour
    {
        static FefReviveDriver s_i;
        float _next;

        /// <summary>
        /// Creates at most one driver, and DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (s_i != null) return;
            var go = new GameObject("FefReviveDriver");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_i = go.AddComponent<FefReviveDriver>();
        }

        void Update()
        {
            // _next throttles polling to at most once per second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            FefRevive.TryApplyPending();
        }
    }
}
