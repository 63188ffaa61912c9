using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A boosted jump (Boots of Striding and Springing, the Jump spell) goes higher, but a fall is
    /// counted only from where a plain jump would have topped out: the extra height is free. Each
    /// landing after a jump is recorded for the local player.
    /// </summary>
    public static class FefJumpLanding
    {
        public static int Landings;
        public static float LastTakeoffY, LastRealApex, LastCappedApex, LastLandY;
        /// <summary>How much stronger the last jump was than a plain one (1 = plain).</summary>
        public static float LastBoost = 1f;

        static bool s_air;
        static float s_cap, s_tookOffAt;

        /// <summary>A jump has just left the ground.</summary>
        internal static void TookOff(Character c)
        {
            float vy = c.m_body != null ? c.m_body.linearVelocity.y : 0f;
            if (vy <= 0.01f) return;
            float g = Mathf.Max(0.1f, Mathf.Abs(Physics.gravity.y));
            LastTakeoffY = c.transform.position.y;
            LastRealApex = LastTakeoffY;
            LastBoost = c.m_jumpForce > 0f ? vy / c.m_jumpForce : 1f;
            // A plain jump rises v^2 / 2g with the character's own jump force.
            s_cap = LastTakeoffY + c.m_jumpForce * c.m_jumpForce / (2f * g);
            LastCappedApex = LastTakeoffY;
            s_tookOffAt = Time.time;
            s_air = true;
        }

        /// <summary>Each ground-contact update in the air: the apex so far, and the fall counted from no higher than the cap.</summary>
        internal static void InAir(Character c)
        {
            if (!s_air) return;
            float y = c.transform.position.y;
            if (y > LastRealApex) LastRealApex = y;
            LastCappedApex = Mathf.Min(LastRealApex, Mathf.Max(s_cap, LastTakeoffY));
            if (c.m_maxAirAltitude > LastCappedApex) c.m_maxAirAltitude = LastCappedApex;
        }

        internal static void Landed(Character c)
        {
            // The first moments after take-off still read as ground contact.
            if (!s_air || Time.time - s_tookOffAt < 0.25f || !c.IsOnGround()) return;
            s_air = false;
            LastLandY = c.transform.position.y;
            Landings++;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    public static class FefJumpLanding_Jump_Patch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) FefJumpLanding.TookOff(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    public static class FefJumpLanding_Ground_Patch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) FefJumpLanding.InAir(__instance);
        }

        private static void Postfix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) FefJumpLanding.Landed(__instance);
        }
    }
}
