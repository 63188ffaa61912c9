/*
 * Spawns tamed creatures as timed summons and cleans them up afterwards. Summon writes the
 * summoner's player id and an expiry time into the creature's ZDO, and MySteeds, IsSteed and Tick
 * later read those values. A Player.Update postfix runs Tick for the local player only, removing
 * that player's expired summons. A CharacterDrop.OnDeath prefix suppresses loot for any creature
 * carrying an owner id.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Summoned mount: a tamed Lox flagged with its summoner's player id. It expires once
    /// its lifetime runs out and drops nothing when it dies.
    /// </summary>
    public static class FairySteed
    {
        /// <summary>
        /// One hour in seconds, the default summon's lifetime.
        /// </summary>
        public const float Lifetime = 3600f;
        private const string Prefab = "Lox";
        /// <summary>
        /// An owner id of 0 means the creature is not a summon.
        /// </summary>
        public static readonly int OwnerKey = "fef_steed_owner".GetStableHashCode();
        public static readonly int UntilKey = "fef_steed_until".GetStableHashCode();

        /// <summary>
        /// Throttles Tick, and all calls share it because the class is static.
        /// </summary>
        private static float s_nextTick;

        /// <summary>
        /// Prefers ZNet's time and falls back to Time.time when no ZNet exists.
        /// </summary>
        private static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;
        }

        public static bool IsSteed(Character c)
        {
            ZDO z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z != null && z.GetLong(OwnerKey, 0L) != 0L;
        }

        /// <summary>
        /// The result is a list snapshot, so callers can remove creatures while looping over it.
        /// </summary>
        public static IEnumerable<Character> MySteeds(Player p)
        {
            return Character.GetAllCharacters().Where(c => c != null && c.m_nview != null
                && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetLong(OwnerKey, 0L) == p.GetPlayerID()).ToList();
        }

        /// <summary>
        /// Returns true if at least one summon was removed.
        /// </summary>
        public static bool DismissMine(Player p)
        {
            bool any = false;
            foreach (Character c in MySteeds(p))
            {
                Remove(c);
                any = true;
            }
            return any;
        }

        private static void Remove(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            FairySpellFx.Flash(c.GetCenterPoint(), new Color(0.7f, 0.85f, 1f), 6f, 0.8f);
            // Takes ownership before Destroy when another client holds the view.
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            c.m_nview.Destroy();
        }

        public static bool Summon(Player p) { return Summon(p, Prefab, "Spectral Steed", Lifetime); }

        /// <summary>
        /// Shared summonable spawn: a tamed creature flagged to its summoner, saddled when it
        /// can wear a saddle, lasting `lifetime` seconds.
        /// </summary>
        public static bool Summon(Player p, string prefabName, string name, float lifetime)
        {
            // A missing prefab shows a centre-screen message and reports failure.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The steed can't find its way here."));
                return false;
            }
            // The spawn point is 4 m ahead and is raised onto the ground when the terrain there is
            // higher.
            Vector3 pos = p.transform.position + p.transform.forward * 4f;
            float groundY;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out groundY))
                pos.y = Mathf.Max(groundY, pos.y);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(p.transform.forward));
            Character c = go.GetComponent<Character>();
            Tameable t = go.GetComponent<Tameable>();
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            ZDO z = c.m_nview.GetZDO();
            z.Set(OwnerKey, p.GetPlayerID());
            // The expiry is stored as whole seconds in a long, clamped to 9e15. For example, now
            // 1000 with lifetime 3600 stores 4600.
            z.Set(UntilKey, (long)System.Math.Min(Now() + lifetime, 9e15));
            if (t != null)
            {
                t.Tame(); // flips ZDO's tame flag, so the AI treats it as theirs
                t.SetText(name);
                // Saddle it when the creature can wear one.
                if (t.m_saddle != null)
                {
                    // The saddle flag goes into the ZDO, and an RPC to everybody shows the saddle
                    // right away.
                    z.Set(ZDOVars.s_haveSaddleHash, true);
                    c.m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
                }
            }
            FairySpellFx.Flash(c.GetCenterPoint(), new Color(0.7f, 0.85f, 1f), 6f, 0.8f);
            FairyJournal.Log(p, "Summoned a spectral steed");
            return true;
        }

        /// <summary>
        /// Runs at most every 20 s and removes this player's summons whose expiry is earlier than
        /// now. A missing UntilKey reads as 0, so such a summon is removed.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null || Time.time < s_nextTick) return;
            s_nextTick = Time.time + 20f;
            double now = Now();
            foreach (Character c in MySteeds(p))
                if (c.m_nview.GetZDO().GetLong(UntilKey, 0L) < now) Remove(c);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FairySteed_Tick_Patch
    {
        /// <summary>
        /// Only the local player's summons are expired from this client.
        /// </summary>
        private static void Postfix(Player __instance)
        { if (__instance == Player.m_localPlayer) FairySteed.Tick(__instance); }
    }

    /// <summary>Summoned mounts drop nothing.</summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    public static class FairySteed_NoDrops_Patch
    {
        /// <summary>
        /// Returning false skips OnDeath for any creature with an owner id, so no loot drops.
        /// </summary>
        private static bool Prefix(CharacterDrop __instance)
        { return !FairySteed.IsSteed(__instance.GetComponent<Character>()); }
    }
}
