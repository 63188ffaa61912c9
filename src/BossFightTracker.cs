using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Tracks the players who hit a mod boss, and credits those contributors when the boss dies.
/// </summary>
public static class BossFightTracker
{
    // Contributors per boss character. Removed once the boss is credited.
    private static readonly Dictionary<Character, HashSet<Player>> Contributors = new();

    // Bosses whose death has already been credited, so each boss is credited once.
    private static readonly HashSet<Character> CreditedDeaths = new();

    /// <summary>Record that <paramref name="attacker"/> hit <paramref name="boss"/>.</summary>
    public static void RecordHit(Character boss, Player attacker)
    {
        // A set is created on the first hit, so later hits by the same player are not counted
        // twice.
        if (!Contributors.TryGetValue(boss, out var set))
        {
            set = new HashSet<Player>();
            Contributors[boss] = set;
        }
        set.Add(attacker);
    }

    /// <summary>
    /// If the boss's health is gone, credit its contributors. CreditedDeaths ensures each boss
    /// is credited exactly once.
    /// </summary>
    public static void CheckDeath(Character boss, BossKey key)
    {
        if (boss.GetHealth() > 0f) return;
        // HashSet.Add returns false for a boss that is already in the set, which stops a second
        // credit on a repeated death check.
        if (!CreditedDeaths.Add(boss)) return;   // already credited

        if (Contributors.TryGetValue(boss, out var set))
        {
            foreach (Player p in set)
                if (p != null) BossCredit.Grant(p, key);
            // The entry is dropped after crediting; CreditedDeaths keeps the boss, so no second
            // credit follows.
            Contributors.Remove(boss);
        }
        // With no recorded hits, set is null and the count logs as 0.
        Jotunn.Logger.LogInfo($"FairyLeveling: {key} died - credited {set?.Count ?? 0} contributor(s).");
    }
}
