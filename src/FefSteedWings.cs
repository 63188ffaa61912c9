/*
 * Flaps the two wing parts of a flying steed and patches the Character's motion, death and damage
 * for flying steeds. Each LateUpdate eases an open amount toward 1 while flying and 0 otherwise,
 * adds a sine flap that speeds up and deepens with upward velocity, and swings each wing about its
 * pivot with opposite signs. The motion patch clears a flying non-player character's move
 * direction before UpdateMotion and runs the steed's own motion after it. The death and damage
 * patches record text about the steed's last hit, and the damage patch drops fall hits.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Displays and flaps a steed's wings. Self-contained: finds its own wing
    /// parts, reads flight from the character, and rotates each about its own
    /// body-mesh shoulder so they sit against the body at any spread and stay
    /// symmetric. Runs late so the wings are posed after the character's own
    /// motion.
    /// </summary>
    [DefaultExecutionOrder(3000)]
    public class FefSteedWings : MonoBehaviour
    {
        /// <summary>
        /// Character and wing parts are looked up lazily; the wing search repeats each frame,
        /// including inactive children, until both are found.
        /// </summary>
        private Character m_c;
        private FefCreaturePart m_l;
        private FefCreaturePart m_r;
        private float m_open;
        private float m_phase;

        public static float LastSpread;

        private void LateUpdate()
        {
            if (m_c == null)
            {
                m_c = GetComponent<Character>();
            }
            if (m_l == null || m_r == null)
            {
                foreach (
                    FefCreaturePart p in GetComponentsInChildren<FefCreaturePart>(
                        true
                    )
                )
                {
                    if (p.name == "fef_cpart_wingL")
                    {
                        m_l = p;
                    }
                    else if (p.name == "fef_cpart_wingR")
                    {
                        m_r = p;
                    }
                }
            }
            if (m_l == null || m_r == null || m_c == null)
            {
                return;
            }
            bool flying = FefFlyingSteed.Flying(m_c);
            // At 1.6 per second a full open or close takes 0.625 seconds.
            m_open = Mathf.MoveTowards(
                m_open, flying ? 1f : 0f, Time.deltaTime * 1.6f
            );
            Rigidbody rb = m_c.GetComponent<Rigidbody>();
            // Upward speed of 4 or more gives full lift; falling gives none.
            float lift =
                rb != null ? Mathf.Clamp01(rb.velocity.y / 4f) : 0f;
            m_phase += Time.deltaTime
                * Mathf.Lerp(1.3f, 2.2f, lift)
                * Mathf.PI * 2f;
            float flap =
                Mathf.Sin(m_phase) * Mathf.Lerp(18f, 34f, lift);
            // Fully open and with no lift the angle swings between 57 and 93 degrees at 1.3 flaps
            // per second; at full lift it swings between 41 and 109 at 2.2 per second.
            float deg = m_open * (75f + flap);
            LastSpread = deg;
            Swing(m_l, "fef_cpart_wingL", -1f, deg);
            Swing(m_r, "fef_cpart_wingR", 1f, deg);
        }

        /// <summary>
        /// Place runs every frame before the rotation is added; below 0.01 degrees, or without a
        /// pivot entry for the name, the part stays as Place left it.
        /// </summary>
        private static void Swing(
            FefCreaturePart p, string name, float side, float deg
        )
        {
            p.Place();
            if (deg < 0.01f
                || !FefCreaturePartModels.WingPivots.TryGetValue(
                    name, out KeyValuePair<Vector3, Vector3> pv
                ))
            {
                return;
            }
            Transform t = p.transform;
            // The pivot's point and axis are stored in the part's local space and turned into
            // world space here.
            Vector3 pos = t.TransformPoint(pv.Key);
            Vector3 axis = t.TransformDirection(pv.Value).normalized;
            // The side sign mirrors the rotation, so the left wing turns by +deg and the right by
            // -deg.
            t.RotateAround(pos, axis, -side * deg);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    public static class FefFlyingSteed_Motion_Patch
    {
        /// <summary>
        /// Clearing the move direction before UpdateMotion keeps the base motion from steering a
        /// flying non-player character.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (__instance != null
                && !__instance.IsPlayer()
                && FefFlyingSteed.Flying(__instance))
            {
                __instance.m_moveDir = Vector3.zero;
            }
        }

        /// <summary>
        /// Runs for every non-player flyer, flying or not.
        /// </summary>
        private static void Postfix(Character __instance, float dt)
        {
            if (__instance == null
                || __instance.IsPlayer()
                || !FefFlyingSteed.IsFlyer(__instance))
            {
                return;
            }
            try
            {
                FefFlyingSteed.Motion(__instance, dt);
            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of rethrown, so a failure does not escape
                // UpdateMotion.
                Jotunn.Logger.LogWarning(
                    "flying steed: " + ex.Message
                );
            }
        }
    }

    /// <summary>
    /// Logs how a flying steed died: where, and the last hit it took.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class FefFlyingSteed_Death_Patch
    {
        public static string Last = "";

        private static void Prefix(Character __instance)
        {
            if (!FefFlyingSteed.IsFlyer(__instance))
            {
                return;
            }
            HitData hit = __instance.m_lastHit;
            Last =
                ((UnityEngine.Object)__instance).name
                    + " died at "
                    + __instance.transform.position.ToString("0.0")
                    + (hit != null
                        ? ", last hit "
                            + hit.m_hitType
                            + " "
                            + hit.GetTotalDamage().ToString("0")
                            + " from "
                            + (hit.GetAttacker()?.m_name ?? "nothing")
                        : "");
            Jotunn.Logger.LogInfo(Last);
        }
    }

    /// <summary>
    /// Fall hits on a flying steed are ignored; any other hit is recorded.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class FefFlyingSteed_Fall_Patch
    {
        public static string LastHurt = "";

        /// <summary>
        /// Returning false skips Damage entirely for fall hits on a flyer; a null hit or a
        /// non-flyer passes through untouched.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !FefFlyingSteed.IsFlyer(__instance))
            {
                return true;
            }
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                return false;
            }
            LastHurt =
                hit.m_hitType
                    + " "
                    + hit.GetTotalDamage().ToString("0")
                    + " from "
                    + (hit.GetAttacker()?.m_name ?? "nothing")
                    + " at "
                    + __instance.transform.position.ToString("0.0");
            return true;
        }
    }
}
