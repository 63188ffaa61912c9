/*
 * Three Harmony postfixes feed a static stopwatch. The menu's Start records the seconds since
 * launch, once. The menu's world start arms a timer, and the local player's spawn turns that timer
 * into the world-load figure and disarms it. Summary formats both figures in invariant culture and
 * prints "not stamped" for any figure still at zero.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Load times for the perf bench: from launch to the main menu, and from the menu's world start
    /// to the first frame with the local player in the world. 0 until stamped.
    /// </summary>
    public static class FefPerfLoadStamps
    {
        public static double LaunchToMenuMs;
        public static double WorldLoadMs;
        /// <summary>
        /// Negative means no world start is pending. InWorld only measures while this is set, so a
        /// later respawn in the same world leaves the figure alone.
        /// </summary>
        static float s_worldStart = -1f;

        public static string Summary()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            return "launch to main menu " + (LaunchToMenuMs > 0 ? LaunchToMenuMs.ToString("0", ci) + " ms" : "not stamped")
                + ", world start to first frame in the world " + (WorldLoadMs > 0 ? WorldLoadMs.ToString("0", ci) + " ms" : "not stamped");
        }

        internal static void MenuShown()
        {
            // Only the first showing of the menu counts, so returning to the menu after a session
            // keeps the launch figure.
            if (LaunchToMenuMs <= 0) LaunchToMenuMs = Time.realtimeSinceStartup * 1000.0;
        }

        internal static void WorldStart() => s_worldStart = Time.realtimeSinceStartup;

        internal static void InWorld(Player p)
        {
            // Spawns of other players are ignored, and so is a spawn with no world start pending.
            if (s_worldStart < 0f || p != Player.m_localPlayer) return;
            WorldLoadMs = (Time.realtimeSinceStartup - s_worldStart) * 1000.0;
            s_worldStart = -1f;
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    public static class FefPerfLoadStamps_Menu_Patch
    {
        static void Postfix() => FefPerfLoadStamps.MenuShown();
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnWorldStart))]
    public static class FefPerfLoadStamps_WorldStart_Patch
    {
        static void Postfix() => FefPerfLoadStamps.WorldStart();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class FefPerfLoadStamps_Spawn_Patch
    {
        static void Postfix(Player __instance) => FefPerfLoadStamps.InWorld(__instance);
    }
}
