using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace FairyRace
{
    // Milestones for the Deep North: the Bloodgold key, Morkhalla's ancient chest
    // and Jotun invasion waves.
    //
    // The key is credited once, as soon as it sits in the local player's inventory.
    // The chest is watched inline in Container.Interact; each chest instance pays out once.
    //
    // An invasion is credited when the active event ends after the player spent at
    // least 30 seconds inside its range, keyed per (event position, 10-minute world-time
    // bucket), so one wave is one milestone.
    public static class FefDeepNorthMilestones
    {
        public const string KeyItem = "BloodGoldKey";
        public const string ChestPrefab = "Morkhalla_ChestAncient";
        public const string InvasionEvent = "army_jotuns";

        public static readonly BossKey[] Morkhalla = { BossKey.Morkhalla1,    BossKey.Morkhalla2,    BossKey.Morkhalla3 };
        public static readonly BossKey[] Invasions = { BossKey.Invasion1,     BossKey.Invasion2,     BossKey.Invasion3 };

        private const string SeenKey = "fef_ms_seen";

        /// <summary>Grant the first unheld tier of a series for a keyed event — or nothing when
        /// every tier is held or that event id was already seen. Seen ids are stored on the player,
        /// keeping the newest 40.</summary>
        public static BossKey? CreditSeries(Player p, BossKey[] series, string id)
        {
            // A null or empty id grants nothing, so a chest without a valid network view never
            // pays.
            if (p == null || string.IsNullOrEmpty(id)) return null;
            var seen = Seen(p);
            // A repeated id never pays a second tier, even if the first grant came from another
            // source.
            if (seen.Contains(id)) return null;
            foreach (var k in series)
            {
                if (BossCredit.Has(p, k)) continue;
                // The id is recorded only when a tier is granted, so a player holding every tier
                // leaves no trace.
                seen.Add(id);
                // Keep only the newest 40 ids; an id older than that can credit again.
                CD.Set(p, SeenKey, string.Join("|", seen.Skip(Math.Max(0, seen.Count - 40))));
                BossCredit.Grant(p, k);
                Announce(p, k);
                return k;
            }
            return null;
        }
        public static List<string> Seen(Player p) => (CD.Get(p, SeenKey, "") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>Credit the Bloodgold key milestone — one-shot on the flag, no id needed. Idempotent.</summary>
        public static bool CreditKey(Player p)
        {
            if (p == null || BossCredit.Has(p, BossKey.IntricateKey)) return false;
            BossCredit.Grant(p, BossKey.IntricateKey);
            Announce(p, BossKey.IntricateKey);
            return true;
        }

        private static void Announce(Player p, BossKey k)
        {
            var e = BossLevelTable.Get(k);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Milestone: " + e.Label + "!"));
            FairyJournal.Log(p, "Milestone: " + e.Label + " (now level " + PlayerLevel.Level(p) + ").");
        }

        private static float s_next;
        public static void Tick(Player p)
        {
            // Throttled to once a second; the 1f passed below matches this interval, so time
            // inside is counted in whole seconds.
            if (Time.time < s_next) return; s_next = Time.time + 1f;
            if (!BossCredit.Has(p, BossKey.IntricateKey) && p.GetInventory() != null &&
                p.GetInventory().GetAllItems().Any(i => i != null && i.m_dropPrefab != null && i.m_dropPrefab.name == KeyItem)) CreditKey(p);
            WatchInvasion(p, RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null, 1f);
        }

        // --- the invasion wave: time spent inside the event's range, credited when it ends ---
        private static string s_eventId;
        private static float s_insideFor;
        public static void WatchInvasion(Player p, RandomEvent ev, float dt)
        {
            if (ev != null && ev.m_name == InvasionEvent)
            {
                var id = InvasionEvent + "@" + Mathf.RoundToInt(ev.m_pos.x) + "," + Mathf.RoundToInt(ev.m_pos.z);
                // A new rounded position starts a fresh count, so a different wave never inherits
                // time.
                if (id != s_eventId) { s_eventId = id; s_insideFor = 0f; }
                // Time only accrues while alive and within the event range of its position.
                if (!p.IsDead() && Vector3.Distance(p.transform.position, ev.m_pos) <= ev.m_eventRange) s_insideFor += dt;
            }
            else if (s_eventId != null)
            {
                // The ledger id adds the 600-second world-time bucket at the end, so a later wave
                // at the same spot still counts; without a network it falls into bucket 0.
                if (s_insideFor >= 30f && !p.IsDead()) CreditSeries(p, Invasions, s_eventId + "@" + (int)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() / 600.0 : 0)));
                // Reset whether or not credit was paid, so an ended wave never pays twice from
                // state.
                s_eventId = null; s_insideFor = 0f;
            }
        }

        // The Morkhalla chest itself is the milestone event for the series —
        // one payout per distinct chest instance, credited to the player who opened it.
        public static void OnChestOpened(Player p, Container c)
        {
            if (p == null || c == null || Utils.GetPrefabName(c.gameObject) != ChestPrefab) return;
            var nv = c.GetComponent<ZNetView>();
            // The persistent object id ties the payout to one chest instance across sessions.
            var id = nv != null && nv.IsValid() ? "chest:" + nv.GetZDO().m_uid.ID : null;
            CreditSeries(p, Morkhalla, id);
        }
    }

    // The watchers only tick on the local player's own Update.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefDeepNorthMilestones_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player ticks, since the throttle and invasion state are static and
            // shared.
            if (__instance != Player.m_localPlayer) return;
            try { FefDeepNorthMilestones.Tick(__instance); }
            catch (Exception e) { Logger.LogWarning("Deep North milestones: " + e.Message); }
        }
    }

    // Morkhalla's chest: fires only on a successful open by the local player,
    // keyed per chest instance through CreditSeries' id ledger.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefDeepNorthMilestones_Chest_Patch
    {
        private static void Postfix(Container __instance, Humanoid character, bool hold, bool __result)
        {
            // Ignores hold interactions, failed opens and other characters.
            if (hold || !__result || character != Player.m_localPlayer) return;
            try { FefDeepNorthMilestones.OnChestOpened(character as Player, __instance); }
            catch (Exception e) { Logger.LogWarning("Deep North milestones: " + e.Message); }
        }
    }
}
