/*
 * Scales healing and gives Hermit players a daily hint toward a nearby location. The Heal prefix
 * multiplies the incoming amount for player targets only. A Player Awake postfix attaches the
 * discovery component to every player. Only the local player's component acts, at most every 10 s
 * and once per new in-game day. It scans placed locations for the nearest one whose prefab name
 * holds a keyword, then pins it and posts a message.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Deity healing: Baldr strengthens healing while the local player is casting a spell,
    // Frey strengthens healing the player receives.
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    public static class FefDeities_Heal_Patch
    {
        /// <summary>
        /// The two boosts multiply. With Baldr strength 1 and Frey strength 2, 10 hp becomes 10 ×
        /// 1.15 × 1.2 = 13.8.
        /// </summary>
        private static void Prefix(Character __instance, ref float hp)
        {
            Player healed = __instance as Player;
            // Non-player characters are healed by the unchanged amount.
            if ((object)healed == null) return;
            Player local = Player.m_localPlayer;
            // Baldr is read from the local player, not the healed one, so any player's heal is
            // boosted while the local player has a spell in progress.
            if (local != null && FairyDeities.Strength(local, "Baldr") > 0f && FairyCombat.CurrentSpell.HasValue)
                hp *= 1f + 0.15f * FairyDeities.Strength(local, "Baldr");
            if (FairyDeities.Strength(healed, "Frey") > 0f)
                hp *= 1f + 0.1f * FairyDeities.Strength(healed, "Frey");
        }
    }

    // Hermit's Discovery: once per in-game day, pins the nearest placed location of interest
    // between 60 m and 400 m away.
    public class FefHermitDiscovery : MonoBehaviour
    {
        private Player _player;
        private float _next;
        private int _day = -1;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            // Components on remote players return here, and the local one rechecks only after a 10
            // s wait.
            if (_player == null || _player != Player.m_localPlayer || Time.time < _next || EnvMan.instance == null) return;
            _next = Time.time + 10f;
            if (!FairyBackgrounds.Is(_player, "Hermit")) return;
            int day = EnvMan.instance.GetDay();
            // The day is recorded before the scan, so a day with no match, or a failed scan, is
            // not retried until the next day.
            if (day == _day) return;
            _day = day;
            try
            {
                Vector3 here = _player.transform.position;
                ZoneSystem.LocationInstance nearest = default(ZoneSystem.LocationInstance);
                // best is both the upper range limit and the running minimum. Each match shrinks
                // it, so later candidates must be closer.
                float best = 400f;
                bool found = false;
                foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
                {
                    if (!loc.m_placed || (object)loc.m_location == null) continue;
                    float dist = Vector3.Distance(loc.m_position, here);
                    // With candidates at 50, 120 and 300 m, the 50 m one is too near. In any
                    // order, best ends at 120.
                    if (dist < 60f || dist > best) continue;
                    string name = loc.m_location.m_prefabName ?? "";
                    // The keyword match is case-sensitive.
                    if (name.Contains("Crypt") || name.Contains("Cave") || name.Contains("Ruin") || name.Contains("Tower") || name.Contains("Dungeon") || name.Contains("Mine") || name.Contains("Fort") || name.Contains("Village"))
                    {
                        best = dist;
                        nearest = loc;
                        found = true;
                    }
                }
                if (found)
                {
                    FefVisuals.TempPin(nearest.m_position, "Discovery", 600f);
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Hermit's Discovery: something worth finding lies " + Mathf.RoundToInt(best).ToString() + " m away (map)."));
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Hermit discovery: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefFeats120_Patch
    {
        private static void Postfix(Player __instance)
        {
            // This guard keeps a second Awake on the same player from adding a duplicate
            // component.
            if (__instance.GetComponent<FefHermitDiscovery>() == null)
                __instance.gameObject.AddComponent<FefHermitDiscovery>();
        }
    }
}
