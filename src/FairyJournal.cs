using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace {
public static class FefDeepNorthMilestones {
    public const string KeyItem = "BloodGoldKey";               // the intricate key
    public const string ChestPrefab = "Morkhalla_ChestAncient"; // chest of each camp
    public const string InvasionEvent = "army_jotuns";          // raid event

    public static readonly BossKey[] Morkhalla  = { BossKey.Morkhalla1,  BossKey.Morkhalla2,  BossKey.Morkhalla3 };
    public static readonly BossKey[] Invasions  = { BossKey.Invasion1,   BossKey.Invasion2,   BossKey.Invasion3 };

    /// <summary>Credits the next unclaimed rank of a series - without this the three finds would be the same trophy thrice.</summary>
    public static BossKey? CreditSeries(Player p, BossKey[] series, string id) {
        if (p == null || string.IsNullOrEmpty(id)) return null;
        var seen = Seen(p);
        // A repeated id returns before the series is checked, so the same chest or raid never
        // takes a second rank.
        if (seen.Contains(id)) return null;              // one find, one rank
        foreach (var k in series) {
            // Ranks are taken in array order, so the first unclaimed entry is always the one
            // granted.
            if (BossCredit.Has(p, k)) continue;
            seen.Add(id);
            // The id is added before trimming, so only the newest 40 ids survive; with 41 stored,
            // the oldest is dropped and that find could be credited again.
            CD.Set(p, SeenKey, string.Join("|", seen.Skip(Math.Max(0, seen.Count - 40))));
            BossCredit.Grant(p, k);
            Announce(p, k);
            return k;                                    // the first unclaimed rank
        }
        return null;                                     // whole series claimed already
    }

    /// <summary>Remembered find-ids (the caller's keys).</summary>
    public static List<string> Seen(Player p) =>
        (CD.Get(p, SeenKey, "") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

    public static bool CreditKey(Player p) {
        if (p == null || BossCredit.Has(p, BossKey.IntricateKey)) return false;
        BossCredit.Grant(p, BossKey.IntricateKey);
        Announce(p, BossKey.IntricateKey);
        return true;
    }

    static void Announce(Player p, BossKey k) {
        var e = BossLevelTable.Get(k);
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Milestone: " + e.Label + "!"));
        FairyJournal.Log(p, "Milestone: " + e.Label + " (now level " + PlayerLevel.Level(p) + ").");
    }

    /// <summary>Once per second - the key is checked against the live inventory, the invasion against the active random event.</summary>
    public static void Tick(Player p) {
        // The timer is static and shared by every caller. Only the local player reaches this
        // through the Update patch.
        if (Time.time < s_next) return;
        s_next = Time.time + 1f;
        if (!BossCredit.Has(p, BossKey.IntricateKey) && p.GetInventory() != null &&
            p.GetInventory().GetAllItems().Any(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == KeyItem))
            CreditKey(p);
        // dt is 1 because the throttle above lets this run at most once per second.
        WatchInvasion(p, RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null, 1f);
    }

    static float s_next;
    static string s_eventId;
    static float s_insideFor;
    private const string SeenKey = "fef_ms_seen"; // pipe-joined find ids

    /// <summary>Holding out matters: only time spent alive within the raid's range counts.</summary>
    public static void WatchInvasion(Player p, RandomEvent ev, float dt) {
        bool inside = ev != null && ev.m_name == InvasionEvent;
        if (inside) {
            // Rounding the centre to whole metres keeps the id stable while the raid lasts. A raid
            // at a different spot resets the held time.
            string id = "army_jotuns@" + Mathf.RoundToInt(ev.m_pos.x) + "," + Mathf.RoundToInt(ev.m_pos.z);
            if (id != s_eventId) { s_eventId = id; s_insideFor = 0f; }
            if (!p.IsDead()) {
                float d = Vector3.Distance(p.transform.position, ev.m_pos);
                if (d <= ev.m_eventRange) s_insideFor += dt;   // a raid the dying player never saw is not a find
            }
        } else if (s_eventId != null) {
            // One invasion is one run of the event, credited when it ends with at least 30 s held.
            if (s_insideFor >= 30f && !p.IsDead())
                CreditSeries(p, Invasions, s_eventId + "@" + (int)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() / 600.0 : 0));
            s_eventId = null; s_insideFor = 0f;
        }
    }

    /// <summary>Opening the camp's chest names that camp.</summary>
    public static void OnChestOpened(Player p, Container c) {
        if (p == null || c == null || Utils.GetPrefabName(c.gameObject) != ChestPrefab) return;
        var nv = c.GetComponent<ZNetView>();
        // Without a valid network view the id is null, and CreditSeries ignores it.
        string id = nv != null && nv.IsValid() ? "chest:" + nv.GetZDO().m_uid.ID : null;
        CreditSeries(p, Morkhalla, id);
    }
}

/// <summary>The intricate key's find rule: it reads the player's own inventory every second, and the find names itself on screen.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class FefDeepNorthMilestones_Tick_Patch {
    private static void Postfix(Player __instance) {
        // Only the local player's own milestones are tracked here.
        if (__instance != Player.m_localPlayer) return;
        try { FefDeepNorthMilestones.Tick(__instance); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Deep North milestones: " + e.Message); }
    }
}

/// <summary>The camp's chest opens - that is the find.</summary>
[HarmonyPatch(typeof(Container), "Interact")]
public static class FefDeepNorthMilestones_Chest_Patch {
    private static void Postfix(Container __instance, Humanoid character, bool hold, bool __result) {
        // Hold-interactions and failed opens are ignored.
        if (hold || !__result || character != Player.m_localPlayer) return;
        try { FefDeepNorthMilestones.OnChestOpened(character as Player, __instance); }
        catch (Exception e) { Jotunn.Logger.LogWarning("Deep North milestones: " + e.Message); }
    }
}
} // namespace
