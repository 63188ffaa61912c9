/*
 * Records how one probed creature dies or disappears. The probe component keeps its GameObject and
 * ZDO in static fields, so only the most recently woken probe is tracked. Three Harmony prefixes
 * on the death and destroy calls hand the affected object to Caught, which logs a call stack only
 * when that object carries the probe. Why collects those stacks, newest first, and ends with the
 * last health line and the destroy stack.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using GUIFramework;
using Jotunn.Managers;
namespace FairyRace {
    // A probe on one creature: logs its health over time and the stacks
    // of whatever kills or destroys it.
    public class FefV330Probe : MonoBehaviour {
        /// <summary>
        /// Counts only frames on which a Character was present; logging stops once the count passes
        /// 400.
        /// </summary>
        int frames;
        /// <summary>
        /// Static, so a second probe overwrites the first probe's object and ZDO.
        /// </summary>
        void Awake() { Live = gameObject; var z = GetComponent<ZNetView>(); Zdo = z != null ? z.GetZDO() : null; }
        void Update() {
            var z = GetComponent<ZNetView>();
            // Refreshed each frame because the ZDO may be missing at Awake or change later.
            if (z != null && z.GetZDO() != null) Zdo = z.GetZDO();
            // The short-circuit skips frames++ when there is no Character, so those frames aren't
            // counted.
            var c = GetComponent<Character>(); if (c == null || frames++ > 400) return;
            float hp = c.GetHealth();
            // lastHp starts at -1, so the first counted frame always logs; after that a line is
            // written on any health change over 0.01 or every 30th frame.
            if (Mathf.Abs(hp - lastHp) > 0.01f || frames % 30 == 0) {
                lastHp = hp;
                Trace = "f" + frames + " hp " + hp.ToString("0") + "/" + c.GetMaxHealth().ToString("0") + " dead " + c.IsDead() + " y " + transform.position.y.ToString("0.0") + " fly " + c.IsFlying() + " zdo " + (Zdo == null ? "none" : Zdo.GetPosition().ToString("0") + " owner " + Zdo.IsOwner() + " inScene " + (ZNetScene.instance != null && ZNetScene.instance.m_instances.ContainsKey(Zdo)));
                UnityEngine.Debug.Log("[SELFTEST] v330 probe: " + Trace);
            }
        }
        public static string Why = "";
        public static string Trace = "";
        internal static ZDO Zdo;
        internal static GameObject Live;
        /// <summary>
        /// Below any real health value, which forces the first trace.
        /// </summary>
        float lastHp = -1f;
        /// <summary>
        /// Newlines in the stack become '|' so each report stays one log line; new stacks are put
        /// in front of Why.
        /// </summary>
        internal static void Caught(GameObject go, string what) {
            if (go == null || go.GetComponent<FefV330Probe>() == null) return;
            var st = what + " stack " + Environment.StackTrace.Replace('\n', '|');
            Why = st + " || " + Why;
            UnityEngine.Debug.Log("[SELFTEST] v330 probe: " + st);
        }
        void OnDestroy() {
            Why = Why + " | last " + Trace + " | " + name + " destroyed, stack " + Environment.StackTrace.Replace('\n', '|');
            UnityEngine.Debug.Log("[SELFTEST] v330 probe: " + name + " destroyed, stack " + Environment.StackTrace.Replace('\n', '|'));
        }
    }
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class FefV330_Death_Patch {
        /// <summary>
        /// The prefix runs before OnDeath, so the stack shows who started the death.
        /// </summary>
        static void Prefix(Character __instance) { if (__instance != null) FefV330Probe.Caught(__instance.gameObject, "OnDeath"); }
    }
    [HarmonyPatch(typeof(ZNetScene), "Destroy")]
    internal static class FefV330_ZDestroy_Patch {
        static void Prefix(GameObject go) { FefV330Probe.Caught(go, "ZNetScene.Destroy"); }
    }
    [HarmonyPatch(typeof(ZDOMan), "DestroyZDO")]
    internal static class FefV330_ZdoDestroy_Patch {
        /// <summary>
        /// The ZDO has no GameObject of its own, so a match on the stored ZDO is reported against
        /// the stored live object.
        /// </summary>
        static void Prefix(ZDO zdo) { if (zdo != null && zdo == FefV330Probe.Zdo) FefV330Probe.Caught(FefV330Probe.Live, "ZDOMan.DestroyZDO"); }
    }
}
