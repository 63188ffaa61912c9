using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// A Realm Forge place may lie past the edge of the playable world. While
    /// someone is in one, the game's edge-of-world effects stand down. These
    /// are the player's edge kill, the ship's edge force, and the wind's
    /// edge band.
    public static class FefRealmEdge
    {
        public static bool InRealm(Vector3 p)
        {
            try { return FefRealm.InstanceAt(p) != null; }
            catch { return false; } // bounding tests going wrong must never kill anyone
        }
    }

    /// Player.EdgeOfWorldKill is skipped while the player is in a realm.
    [HarmonyPatch(typeof(Player), nameof(Player.EdgeOfWorldKill))]
    public static class FefRealmEdge_Player_Patch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips the edge kill.
            return !FefRealmEdge.InRealm(__instance.transform.position);
        }
    }

    // Ship.ApplyEdgeForce is skipped while the ship is in a realm.
    [HarmonyPatch(typeof(Ship), nameof(Ship.ApplyEdgeForce))]
    public static class FefRealmEdge_Ship_Patch
    {
        private static bool Prefix(Ship __instance)
        {
            return !FefRealmEdge.InRealm(__instance.transform.position);
        }
    }

    /// While the local player is in a realm, EnvMan.m_edgeOfWorldWidth is set
    /// to 0 for the UpdateWind call. It is put back right after.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateWind))]
    public static class FefRealmEdge_Wind_Patch
    {
        private static void Prefix(EnvMan __instance, out float __state)
        {
            // -1 means nothing was changed. The Postfix restores only values ≥ 0.
            __state = -1f;
            Player pl = Player.m_localPlayer;
            // Only the local player is checked. Without one, the wind keeps its edge band.
            if (pl == null || !FefRealmEdge.InRealm(pl.transform.position)) { return; }
            __state = __instance.m_edgeOfWorldWidth;
            __instance.m_edgeOfWorldWidth = 0f;
        }

        private static void Postfix(EnvMan __instance, float __state)
        {
            if (__state >= 0f) { __instance.m_edgeOfWorldWidth = __state; }
        }
    }
}
