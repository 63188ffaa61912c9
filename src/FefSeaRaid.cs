/*
 * Night raids by sahuagin near a player's base. A postfix on the local player's Update calls Tick,
 * which checks once a minute and needs all of these: night, a player base, level 2 or more, no
 * realm instance and a shoreline nearby. It then passes a 2.5% roll before calling Raid. Raid
 * picks a shore spot with FindShore and spawns a level-scaled band facing the player. The admin
 * command calls Raid directly and bypasses every gate. The static timers are shared across calls.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Sahuagin raids: at night, a band climbs out of the shallows near a player's base and
    /// heads for it. Also available on demand from the admin palette.
    /// </summary>
    public static class FefSeaRaid
    {
        public static int Raids;
        public static string LastRaid = "";

        /// <summary>
        /// Tries up to 48 random points 25 to 60 metres from around and takes the first one whose
        /// ground lies near the water line. The spot is set 0.3 m above the water. On failure spot
        /// stays at around and the method returns false.
        /// </summary>
        public static bool FindShore(Vector3 around, out Vector3 spot)
        {
            spot = around;
            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            float water = zs.m_waterLevel;

            for (int tries = 0; tries < 48; tries++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(25f, 60f);
                var p = around + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                if (!zs.GetGroundHeight(p, out float h)) continue;
                // With a water level of 30, ground heights from 28 to 30.5 are accepted.
                if (h > water + 0.5f || h < water - 2f) continue;   // shallows or nothing
                spot = new Vector3(p.x, water + 0.3f, p.z);
                return true;
            }
            return false;
        }

        public static int Raid(Player p, bool forced)
        {
            var prefab = FefDm.CreaturePrefab("Sahuagin");
            if (prefab == null) { LastRaid = "No sahuagin (the bestiary is off?)."; return 0; }

            if (!FindShore(p.transform.position, out var spot)) { LastRaid = "No shallows near enough for a raid."; return 0; }

            var land = FairyRace.FefSea.NearestLand(p.transform.position);
            int level = Mathf.Max(1, PlayerLevel.Level(p));
            // Band size grows by one for every six player levels: level 5 gives 3, level 6 gives
            // 4, and level 18 or more is capped at 6.
            int count = Mathf.Clamp(3 + level / 6, 3, 6);
            var def = FefBestiary.ById("Sahuagin");

            int n = 0;
            for (int i = 0; i < count; i++)
            {
                var at = spot + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
                // Face the raid toward you.
                var toYou = p.transform.position - at; toYou.y = 0f;
                // When a spawn lands almost on the player, the facing vector is near zero, so
                // identity is used instead of LookRotation.
                var go = UnityEngine.Object.Instantiate(prefab, at, toYou.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toYou) : Quaternion.identity);
                var ch = go.GetComponent<Character>();
                if (ch == null) continue;
                // Creature level is 1 plus a tenth of the player level: level 9 gives 1, level 10
                // gives 2, and level 20 and up is capped at 3.
                ch.SetLevel(Mathf.Clamp(1 + level / 10, 1, 3));
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(FefDm.ZSpawn, true);
                var fm = go.GetComponent<FefMonster>();
                // Biome stats come from the land nearest the player, not from the ocean spot.
                if (fm != null && def != null && def.BiomeStats.Count > 0) fm.ApplyBiomeStats(def, land);
                var ai = go.GetComponent<BaseAI>();
                if (ai != null) ai.SetAlerted(true);
                n++;
            }

            Raids++;
            LastRaid = n + " sahuagin climb out of the shallows toward your camp (" + land + " coast)!";
            if (!FairySelfTest.Running) FefDm.Announce(LastRaid);
            FefCampaign.Log("SEA", new[] { LastRaid });
            return n;
        }

        private static float s_nextCheck = 0f;
        private static float s_quietUntil = 0f;

        public static void Tick(Player p)
        {
            if (Time.time < s_nextCheck) return;
            // The next check is scheduled before any gate, so a failed check still waits a full
            // minute.
            s_nextCheck = Time.time + 60f;                       // once a minute
            if (FairySelfTest.Running || Time.time < s_quietUntil || PlayerLevel.Level(p) < 2) return;
            if (EnvMan.instance == null || !EnvMan.IsNight()) return;
            if (!EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.PlayerBase, 0f)) return;   // only at a camp
            if (FefRealm.InstanceAt(p.transform.position) != null) return;
            // Each passing check has a 1-in-40 chance, which averages about forty minutes of
            // qualifying night at a base.
            if (UnityEngine.Random.value > 0.025f) return;
            if (!FindShore(p.transform.position, out _)) return;   // nothing to climb out of

            // The quiet window starts before Raid runs, so a raid that spawns nobody still starts
            // the twenty-minute wait.
            s_quietUntil = Time.time + 1200f;                    // twenty minutes between raids
            Raid(p, false);
        }

        public static void Commands()
        {
            FefAdmin.Add("sea raid", "DM: sahuagin raid the shore near you.", true).Local = a => { Raid(Player.m_localPlayer, true); FefAdmin.Out(LastRaid); };
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefSeaRaid_Tick_Patch
    {
        [HarmonyPostfix] private static void Postfix(Player __instance)
        {
            // Only the local player's own Update drives Tick, so each client schedules raids for
            // its own player alone.
            if (__instance != Player.m_localPlayer) return;
            try { FefSeaRaid.Tick(__instance); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("sea raid: " + ex.Message); }
        }
    }
}
