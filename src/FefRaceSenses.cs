/*
 * Every player is given this component by the Awake postfix, but it acts only for the local
 * player. Each frame it passes the frame time to darkvision and ticks the spell light. Every 20
 * seconds it searches a 20 m sphere for the nearest collider belonging to a rock whose name reads
 * as metal ore, then flashes that point gold and pins it for stonecunning characters.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The local player's racial senses, each frame: darkvision, the light cantrip's timer, and
    /// the stonecunner's feel for metal ore nearby (every 20 seconds).
    /// </summary>
    public class FefRaceSenses : MonoBehaviour
    {
        const float OreEvery = 20f, OreRange = 20f;
        private Player _player;
        /// <summary>
        /// Starts at zero, so the first scan runs on the first local frame.
        /// </summary>
        private float _nextOre;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            // Remote players carry the component too, and for them it does nothing.
            if (_player == null || !ReferenceEquals(_player, Player.m_localPlayer)) return;
            FefDarkvisionEnv.Tick(_player, Time.deltaTime);
            FefRaceTraits.TickSpellLight();
            if (Time.time >= _nextOre)
            {
                _nextOre = Time.time + OreEvery;
                // The next time is set before scanning, so a scan that throws is logged once per
                // period rather than every frame.
                try { SenseOre(); } catch (System.Exception e) { Jotunn.Logger.LogWarning("Stonecunning: " + e.Message); }
            }
        }

        /// <summary>Stonecunning: the nearest metal ore within reach shimmers gold and gets a pin.</summary>
        private void SenseOre()
        {
            // A missing config entry counts as enabled.
            if (FefRaceTraits.Stonecunning != null && !FefRaceTraits.Stonecunning.Value) return;
            if (!FefRaceTraits.IsStonecunner(Race.Get(_player))) return;
            Vector3 at = _player.transform.position;
            Vector3 best = Vector3.zero;
            float bestD = float.MaxValue;
            foreach (Collider c in Physics.OverlapSphere(at, OreRange))
            {
                if (c == null) continue;
                // Either rock component on the collider or any parent qualifies. The cast lets ??
                // join the two types.
                Component rock = (Component)c.GetComponentInParent<MineRock5>() ?? c.GetComponentInParent<MineRock>();
                if (rock == null || !IsMetal(rock.name)) continue;
                // Distance is measured to each collider, so a rock made of many colliders is
                // judged by its nearest piece.
                float d = Vector3.Distance(at, c.transform.position);
                if (d < bestD) { bestD = d; best = c.transform.position; }
            }
            // Still at MaxValue means no metal rock was in range, so nothing is shown.
            if (bestD == float.MaxValue) return;
            FairySpellFx.Flash(best, new Color(1f, 0.85f, 0.3f), 3f, 1f);
            FefVisuals.TempPin(best, "Ore", OreEvery);
        }

        private static bool IsMetal(string name)
        {
            // A null name becomes empty, and matching is by lower-case substring.
            string n = (name ?? "").ToLowerInvariant();
            return n.Contains("copper") || n.Contains("tin") || n.Contains("silver") || n.Contains("iron")
                || n.Contains("obsidian") || n.Contains("mudpile") || n.Contains("ore");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FefRaceSenses_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Each component is added only if absent, so a player never gets two.
            if (__instance.GetComponent<FefRaceSenses>() == null) __instance.gameObject.AddComponent<FefRaceSenses>();
            if (__instance.GetComponent<FairyRaceTraitsState>() == null) __instance.gameObject.AddComponent<FairyRaceTraitsState>();
        }
    }
}
