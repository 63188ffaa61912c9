using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // A realm place is a made-up world with its own water: the wind does not know and the ship still blew off the edge.
    // Kill the edge out there - no force, no wind, no respawn (the player patch below is the 15 m fall).
    public static class FefRealmEdge
    {
        public static bool InRealm(Vector3 p)
        {
            // Any failure reads as outside, so the vanilla edge behaviour stays.
            try { return FefRealm.InstanceAt(p) != null; }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
    public static class FefRealmEdge_Player_Patch
    {
        private static bool Prefix(Player __instance) { return !FefRealmEdge.InRealm(__instance.transform.position); }
    }

    [HarmonyPatch(typeof(Ship), "ApplyEdgeForce")]
    public static class FefRealmEdge_Ship_Patch
    {
        private static bool Prefix(Ship __instance) { return !FefRealmEdge.InRealm(__instance.transform.position); }
    }

    /// <summary>The storm pushes toward the redlands edge while the player stands in a realm place. Put the width down while
    /// they do (this is the local client's EnvMan), back afterwards.</summary>
    [HarmonyPatch(typeof(EnvMan), "UpdateWind")]
    public static class FefRealmEdge_Wind_Patch
    {
        private static void Prefix(EnvMan __instance, out float __state)
        {
            // -1 marks that nothing was changed, so Postfix leaves the width alone.
            __state = -1f;
            Player p = Player.m_localPlayer;
            if (p == null || !FefRealmEdge.InRealm(p.transform.position)) return;
            __state = __instance.m_edgeOfWorldWidth;
            __instance.m_edgeOfWorldWidth = 0f;
        }

        private static void Postfix(EnvMan __instance, float __state)
        {
            // Restored after every call, so the zero never outlives one wind update.
            if (__state >= 0f) __instance.m_edgeOfWorldWidth = __state;
        }
    }
}
