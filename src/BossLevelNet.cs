/*
 * Shares boss kills over a routed RPC so that players who hit the boss recently or stand near it
 * gain boss credit. The owner's OnDeath prefix identifies the boss and broadcasts its key and
 * death position. Each receiving client checks its own hit record and distance, then grants the
 * credit and shows any level-up. If no local player exists yet, the client queues the key and
 * grants it when its player spawns. Register needs ZRoutedRpc.instance to exist, and the
 * Game.Start postfix provides that.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// The boss's owner announces its death to everyone; each player who hit it
/// recently or stands nearby grants the credit to itself, everyone else ignores it.
public static class BossDefeatNet
{
    /// <summary>
    /// Registration and every invocation use this exact name, so the two must match.
    /// </summary>
    private const string RpcName = "PELMEZO_BossDefeated";
    public const float CreditRadius = 60f;
    /// <summary>
    /// A hit counts toward credit for 900 seconds of Time.time.
    /// </summary>
    private const float HitMemorySeconds = 900f;

    /// <summary>
    /// Holds the last time this client's player hit each boss, keyed by BossKey; each new hit
    /// overwrites the older time.
    /// </summary>
    private static readonly Dictionary<BossKey, float> s_localHits = new Dictionary<BossKey, float>();
    /// <summary>
    /// Holds bosses credited while no local player existed; FlushPending drains it.
    /// </summary>
    private static readonly HashSet<BossKey> s_pending = new HashSet<BossKey>();

    public static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        // Registering the same name twice throws ArgumentException, so Register can be called
        // again on a later Game.Start without failing.
        try { ZRoutedRpc.instance.Register<int, Vector3>(RpcName, OnBossDefeated); }
        catch (System.ArgumentException) { /* already */ }
    }

    /// Remembers when this client's player last hit the boss.
    public static void RecordLocalHit(BossKey key)
    {
        s_localHits[key] = Time.time;
    }

    /// Owner side: announce the death to everyone.
    public static void Broadcast(BossKey key, Vector3 position)
    {
        if (ZRoutedRpc.instance == null)
        {
            // No routing: credit directly.
            OnBossDefeated(0L, (int)key, position);
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, (int)key, position);
    }

    private static void OnBossDefeated(long sender, int keyInt, Vector3 position)
    {
        var key = (BossKey)keyInt;
        // For a hit at Time.time 100, a death at 950 gives 850 < 900, so iHit is true; a death at
        // 1000 gives 900, so iHit is false.
        bool iHit = s_localHits.TryGetValue(key, out float t) && Time.time - t < HitMemorySeconds;
        var local = Player.m_localPlayer;
        // With no local player, near stays false, so only a recent hit can queue credit.
        bool near = local != null && Vector3.Distance(local.transform.position, position) <= CreditRadius;

        Jotunn.Logger.LogInfo($"FairyLeveling: {key} defeated (hit={iHit}, near={near}).");
        if (!iHit && !near) return;

        // With no player to grant to, the key is kept until Player.OnSpawned calls FlushPending.
        if (local == null)
        {
            s_pending.Add(key);
            return;
        }
        GrantWithMessage(local, key);
    }

    public static void FlushPending(Player p)
    {
        // Only the local player receives queued credit; spawns of other players are ignored.
        if (p == null || p != Player.m_localPlayer || s_pending.Count == 0) return;
        foreach (var key in s_pending) GrantWithMessage(p, key);
        // The set is cleared after the loop because changing a HashSet during foreach would throw.
        s_pending.Clear();
    }

    private static void GrantWithMessage(Player p, BossKey key)
    {
        // The level is compared before and after Grant, so a grant that adds no level shows no
        // message.
        int before = PlayerLevel.Level(p);
        BossCredit.Grant(p, key);
        int after = PlayerLevel.Level(p);
        if (after > before)
        {
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"Level up! You are now level {after}"));
            FefLevelUp.Notify(p, before, after);
        }
    }
}

/// Dedicated servers return before Game.Start's client block calls Register.
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
public static class Game_Start_BossNet_Patch
{
    private static void Postfix() => BossDefeatNet.Register();
}

/// The claimed boss's owner — and only that client — tells everyone else.
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
public static class Character_OnDeath_BossNet_Patch
{
    /// <summary>
    /// Only the ZNetView owner broadcasts, so one client announces the death instead of every
    /// client that sees it.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer()) return;
        var nv = __instance.m_nview;
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

        // Identify returns null for non-boss characters, and those deaths are ignored.
        BossKey? key = BossLevelTable.Identify(__instance);
        if (!key.HasValue)
            return;
        BossDefeatNet.Broadcast(key.Value, __instance.transform.position);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class Player_OnSpawned_BossNet_Patch
{
    /// <summary>
    /// Spawning is the first point where queued boss credit can reach a local player.
    /// </summary>
    private static void Postfix(Player __instance) => BossDefeatNet.FlushPending(__instance);
}
