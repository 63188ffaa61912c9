/*
 * Revives reach the right client by player name. FindFallen picks the nearest recent tombstone to
 * the caster, and Send packs the name, kind, position, caster and an optional race into one
 * "|"-separated string and broadcasts it. OnRevive on every client drops the message unless the
 * name is its own. The matching client stores the cast in static pending fields and starts
 * FefReviveDriver, which calls TryApplyPending each second until the player is alive and not
 * teleporting. ApplyNow then restores skill levels from the snapshot that the LowerAllSkills
 * prefix took at death.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace;

// House-rule revive spells: the cast is sent as a routed RPC to the fallen
// player's own client, which brings them back once their body is up again.
public static class FefRevive {
    // 1. Revivify: brings back a player who really died, while the body lies.
    // 2. Raise Dead: the same, for a death that happened earlier.
    public static ConfigEntry<float> RevivifyWindow, RaiseDeadWindow;
    /// <summary>
    /// Send invokes and RegisterRpcs registers under this name, so both sides must use the same
    /// string.
    /// </summary>
    public const string Rpc = "FEF_Revive";

    /// <summary>
    /// Holds skill levels keyed by skill type as int, from the latest death only. RestoreSkills
    /// consumes it and clears it.
    /// </summary>
    static Dictionary<int, float> s_snapshot;
    static string s_pendingKind;
    static string s_pendingBy;
    static string s_pendingRace;
    static Vector3 s_pendingPos;
    public static Fallen PendingCast;

    public static void Init(ConfigFile cfg) {
        // Bounded to 10 through 3600 seconds. FindFallen measures the window from the tombstone's
        // time of death, not from the cast.
        RevivifyWindow = cfg.Bind("2 House Rules", "RevivifyWindowSeconds", 60f, FairyRacePlugin.AdminOnly(
            "Revivify brings back a player who really died (cast it at their tombstone) within this many seconds of the death.",
            new AcceptableValueRange<float>(10f, 3600f)));
        // A value of 0 disables the age check in FindFallen, which tests win > 0 first.
        RaiseDeadWindow = cfg.Bind("2 House Rules", "RaiseDeadWindowSeconds", 2400f, FairyRacePlugin.AdminOnly(
            "Raise Dead brings back a player who died within this many seconds (2400 = two in-game days). 0 = no limit.",
            new AcceptableValueRange<float>(0f, 864000f)));
    }

    // --- skills as cast: snapshot before death lowers them ---
    public static void Snapshot(Skills skills) {
        try {
            // m_skillData is private, so it is read by reflection. A null result returns early and
            // leaves any earlier snapshot in place.
            var data = AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(skills) as IDictionary;
            if (data == null) return;
            var snap = new Dictionary<int, float>();
            foreach (DictionaryEntry kv in data) if (kv.Value is Skills.Skill s) snap[(int)kv.Key] = s.m_level;
            // Each call replaces the whole snapshot, so only the levels before the most recent
            // loss are kept.
            s_snapshot = snap; s_snapshotAt = Time.time;
        } catch (Exception e) { Logger.LogWarning("Revive: skill snapshot failed: " + e.Message); }
    }

    public static int RestoreSkills(Player p) {
        if (s_snapshot == null || p == null) return 0;
        int n = 0;
        try {
            // null = the field name changed in an update
            var data = AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(p.GetSkills()) as IDictionary;
            if (data == null) return 0;
            // This only ever raises levels. A skill at 38 with 40 in the snapshot goes back to 40
            // and is counted, while one already at 41 is left alone.
            foreach (DictionaryEntry kv in data)
                if (kv.Value is Skills.Skill s && s_snapshot.TryGetValue((int)kv.Key, out float lv) && s.m_level < lv) { s.m_level = lv; n++; }
        } catch (Exception e) { Logger.LogWarning("Revive: skill restore failed: " + e.Message); }
        // The snapshot is cleared even if the restore threw, so it serves at most one revive.
        s_snapshot = null;
        return n;
    }

    // how long after a death each spell still works
    public static double Window(FairyAbility a) => a == FairyAbility.Revivify ? (RevivifyWindow?.Value ?? 60) : (RaiseDeadWindow?.Value ?? 2400);

    // the nearest tombstone (not the caster's own) of someone who died within
    // the spell's window: who's buried, how long ago, and where
    public class Fallen { public string Name; public Vector3 Pos; public double SecondsAgo; }

    /// <summary>
    /// The nearest tombstone wins, because bestD starts at 4.5 m and shrinks to each accepted
    /// distance. When nothing is found, why holds either the default text or the last too-old
    /// message.
    /// </summary>
    public static Fallen FindFallen(Player caster, FairyAbility a, out string why) {
        why = "No downed ally or fresh tombstone close enough.";
        if (caster == null || ZNet.instance == null) return null;
        Fallen best = null;
        float bestD = 4.5f;
        double win = Window(a);
        foreach (var t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)) {
            if (t == null) continue;
            float d = Vector3.Distance(t.transform.position, caster.transform.position);
            if (d > bestD) continue;
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            var zdo = nv.GetZDO();
            string name = zdo.GetString(ZDOVars.s_ownerName, "");
            // The name comparison ignores case, as OnRevive's does. Tombstones with no owner name
            // are skipped.
            if (string.IsNullOrEmpty(name) || name.Equals(caster.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) continue;
            long died = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
            // Both times are in 100-nanosecond ticks, so dividing by 1e7 gives seconds: a gap of
            // 600,000,000 ticks is 60 s. A missing time of death counts as 0 s, which always falls
            // inside the window.
            double secs = died > 0 ? (ZNet.instance.GetTime().Ticks - died) / 1e7 : 0;
            // A tombstone outside the window doesn't shrink the distance limit, so a fresh one
            // farther out can still be chosen.
            if (win > 0 && secs > win) { why = name + " died too long ago for " + (a == FairyAbility.Revivify ? "Revivify (" + win.ToString("0") + " s) - Raise Dead may still work." : "Raise Dead."); continue; }
            bestD = d;
            best = new Fallen { Name = name, Pos = t.transform.position, SecondsAgo = secs };
        }
        return best;
    }

    // deliver to the fallen player's own client (routed RPC)
    public static void Send(Fallen f, FairyAbility a, Player caster) {
        // Any ability other than Revivify is reported as Raise Dead.
        string kind = a == FairyAbility.Revivify ? "Revivify" : "Raise Dead";
        Send(f, kind, caster, null);
    }

    // race: also moves them into a new body
    public static void Send(Fallen f, string kind, Player caster, string race) {
        if (f == null || caster == null) return;
        // The "R" format with the invariant culture gives round-trip floats with a dot as decimal
        // mark, so OnRevive parses the same values on any locale.
        string data = string.Join("|", f.Name, kind,
            f.Pos.x.ToString("R", CultureInfo.InvariantCulture), f.Pos.y.ToString("R", CultureInfo.InvariantCulture), f.Pos.z.ToString("R", CultureInfo.InvariantCulture),
            caster.GetPlayerName());
        // Pipes are stripped from the race so it stays a single trailing field.
        if (!string.IsNullOrEmpty(race)) data += "|" + race.Replace("|", "");
        // Sent to everybody, because each receiver does its own name filtering. Without a
        // routed-RPC instance, the handler runs locally with sender 0.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, data);
        else OnRevive(0, data); // offline/single-player
        FefCampaign.Log("REVIVE", caster.GetPlayerName(), f.Name, kind);
    }

    public static void RegisterRpcs() {
        if (ZRoutedRpc.instance == null) return;
        try {
            ZRoutedRpc.instance.Register<string>(Rpc, OnRevive);
        } catch (ArgumentException) { } // already registered
    }

    static string MyName() {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
        // Without a player object this falls back to the profile name. Errors give null, which
        // OnRevive treats as no match.
        try { return Game.instance?.GetPlayerProfile()?.GetName(); } catch { return null; }
    }

    static void OnRevive(long sender, string packed) {
        var f = (packed ?? "").Split('|');
        if (f.Length < 6) return; // name|kind|x|y|z|by[|race]
        string me = MyName();
        if (me == null || !f[0].Equals(me, StringComparison.OrdinalIgnoreCase)) return;
        // s_lastApplied starts at -9999, so the first cast always passes. For 20 s after an
        // applied revive, any further cast is dropped, whoever sent it.
        if (Time.time - s_lastApplied < 20f) return; // duplicate delivery of the same cast
        // A later accepted cast overwrites an earlier pending one.
        s_pendingKind = f[1];
        s_pendingBy = f[5];
        s_pendingRace = f.Length > 6 && f[6].Length > 0 ? f[6] : null;
        // Parsing with the invariant culture mirrors the format Send wrote.
        s_pendingPos = new Vector3(float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture), float.Parse(f[4], CultureInfo.InvariantCulture));
        s_pendingAt = Time.time;
        FefReviveDriver.Ensure();
    }

    // the driver polls this each second until the body is up (re-tried while dead)
    public static bool TryApplyPending() {
        if (s_pendingKind == null) return false;
        // A cast still unapplied 600 s after it arrived is discarded.
        if (Time.time - s_pendingAt > 600f) { s_pendingKind = null; return false; }
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.IsTeleporting()) return false; // wait out respawn/loading
        ApplyNow(p, s_pendingKind, s_pendingPos, s_pendingBy, s_pendingRace);
        // Cleared after applying, so the driver's next poll does nothing.
        s_pendingKind = null;
        s_pendingRace = null;
        return true;
    }

    public static string LastResult;

    // race: also gives them a new body
    public static void ApplyNow(Player p, string kind, Vector3 pos, string by, string race = null) {
        // Stamped first, so duplicate deliveries of this cast within 20 s are rejected by
        // OnRevive.
        s_lastApplied = Time.time;
        int restored = RestoreSkills(p);
        // Only a player more than 6 m from the tombstone is moved, and they are placed half a
        // metre above its position.
        if (Vector3.Distance(p.transform.position, pos) > 6f) p.TeleportTo(pos + Vector3.up * 0.5f, p.transform.rotation, true);
        LastResult = by + " brought you back with " + kind + (restored > 0 ? "; your lost skill levels are restored." : ".");
        // The text returned by ApplyNewBody is appended to the summary.
        if (race != null) LastResult += " " + FefReincarnate.ApplyNewBody(p, race);
        p.Message(MessageHud.MessageType.Center, FefLoc.L(by + " brings you back with " + kind + "!"));
        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(LastResult));
        FefDiceLog.Add(LastResult);
        FefVisuals.Nova(pos + Vector3.up, Dmg5.Radiant, 3f);
    }

    /// <summary>
    /// The -9999 start keeps the 20 s duplicate check in OnRevive from blocking the first cast.
    /// </summary>
    static float s_snapshotAt = -9999f, s_pendingAt = -9999f, s_lastApplied = -9999f;
}

// polls for a pending cast once a second, across scene loads too
public class FefReviveDriver : MonoBehaviour {
    /// <summary>
    /// There is a single instance: Ensure creates it once, and DontDestroyOnLoad keeps it across
    /// scene loads.
    /// </summary>
    static FefReviveDriver s_i;
    float _next;
    public static void Ensure() {
        if (s_i != null) return;
        var go = new GameObject("FefReviveDriver");
        DontDestroyOnLoad(go);
        s_i = go.AddComponent<FefReviveDriver>();
    }
    /// <summary>
    /// _next throttles polling to once a second. Polling never stops once the driver exists.
    /// </summary>
    void Update() { if (Time.time < _next) return; _next = Time.time + 1f; FefRevive.TryApplyPending(); }
}

// snapshot the local player's skills before death lowers them, so a revive can
// restore the levels they had
[HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills))]
public static class FefRevive_Snapshot_Patch {
    /// <summary>
    /// Priority 800 runs this prefix ahead of lower-priority prefixes on LowerAllSkills, so the
    /// levels are captured unchanged.
    /// </summary>
    [HarmonyPriority(800)]
    static void Prefix(Skills __instance) {
        var p = __instance.GetComponent<Player>();
        // Only the local player's skills are stored, since the snapshot is one static slot shared
        // on this client.
        if (p == null || p != Player.m_localPlayer) return;
        FefRevive.Snapshot(__instance);
    }
}
