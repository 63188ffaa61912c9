/*
 * Drives the player through a scripted dive check as a chain of named steps. It finds open deep
 * water, teleports there, pushes the dive up or down through FefSwimDive.TestInput, and asserts
 * depth, head-under state, breath, camera clamp and health after each step. Steps yields one
 * Step.Invoke result per check, and between checks it yields bare nulls that wait frame by frame
 * for teleporting, swimming or depth to settle; Run forwards those values unchanged. Later steps
 * rely on the depth, breath rate and race left by earlier ones, and the final step restores
 * everything captured at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Repair test 17 — swimming can go under.
    ///
    /// Swimming goes under when the water is deep enough. Checked:
    /// the head goes under and the breath is held, the depth holds while
    /// the breath runs down, the camera is no longer kept above the water,
    /// rising puts the head out, refills the breath and restores the
    /// camera clamp, the seabed stops a long dive, running out of breath
    /// under water drowns, and a Triton breathes water.
    ///
    ///   Wear:  showfx v208
    /// </summary>
    public static class FefSelfTest208
    {
        /// <summary>
        /// A failed check throws with its message from inside the step action.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Forwards every value of Steps, so the sequence advances only as fast as the caller pumps
        /// this enumerator.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        static FefRaceBodyState Body(Player p) { return p.GetComponent<FefRaceBodyState>(); }

        /// <summary>A wet spot with more than <paramref name="depth"/> of water and room to stand in.</summary>
        public static Vector3? DeepWater(Vector3 from, float depth)
        {
            // The water level falls back to 30 without a ZoneSystem, but a missing WorldGenerator
            // gives no result at all.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            // Searches outward in rings 60 apart up to 4000, with 24 bearings 15 degrees apart per
            // ring. The first match is returned, so the nearest qualifying ring wins, and within
            // it the lowest bearing counting from +x.
            for (float d = 60f; d <= 4000f; d += 60f)
            for (int k = 0; k < 24; k++)
            {
                float a = k * Mathf.PI * 2f / 24f;
                var p = new Vector3(from.x + Mathf.Cos(a) * d, 0f, from.z + Mathf.Sin(a) * d);
                bool dry = true;
                // A spot counts only if its centre and four points 12 away in the four compass
                // directions all have ground no higher than water minus depth. The loop stops at
                // the first point that is too high. With water 30 and depth 16, every point must
                // be at or below 14.
                for (int i = 0; i < 5 && dry; i++)
                {
                    Vector3 q = i == 0 ? p : p + Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * 12f;
                    if (wg.GetHeight(q.x, q.z) > water - depth) dry = false;
                }
                // Half a unit above the water line, so the teleport lands at the surface.
                if (dry) { p.y = water + 0.5f; return p; }
            }
            return null;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Race, position, breath rate and dive switch are captured here so cleanup can put
            // them back.
            string race0 = Race.Get(player);
            var home = player.transform.position;
            float spm0 = FefRaceBody.HoldBreathSecondsPerMinute.Value;
            bool dive0 = FefSwimDive.Enabled.Value;
            // Shared across the step lambdas: breath0 is read at 3 m and compared one step later.
            Vector3? sea = null; float breath0 = 0f;

            yield return Step.Invoke("v208 out to deep water", () =>
            {
                FefSwimDive.Enabled.Value = true;
                // Pins the breath rate and a breathing race, so the countdown and refill checks
                // run with known settings.
                FefRaceBody.HoldBreathSecondsPerMinute.Value = 10f;
                Race.Set(player, "Human");
                // Needs water deeper than 16 so that a 3 m dive has room before the seabed.
                sea = DeepWater(home, 16f);
                E(sea.HasValue, "no deep water within 4 km");
                Log("  sea at " + sea.Value.ToString("0"));
                player.TeleportTo(sea.Value, Quaternion.identity, true);
            }, 2f);
            // Waits up to 30 s for the teleport to finish and swimming to start. On timeout it
            // moves on, and the next step's swimming check fails.
            float until = Time.time + 30f;
            while (Time.time < until && (player.IsTeleporting() || !player.IsSwimming())) yield return null;

            yield return Step.Invoke("v208 swimming at the surface", () =>
            {
                E(player.IsSwimming(), "not swimming at " + player.transform.position.ToString("0.0")
                    + " (water " + player.GetLiquidLevel().ToString("0.0") + ")");
                // Depth must start at exactly zero, so a dive left over from earlier fails here.
                E(FefSwimDive.Depth == 0f && !FefSwimDive.HeadUnder, "already under: depth " + FefSwimDive.Depth);
                // Stamina is topped up before the input goes to -1, which the wait below treats as
                // diving until depth reaches 3.
                player.AddStamina(999f);
                FefSwimDive.TestInput = -1;
            }, 0.1f);
            // Gives the dive 8 s to reach 3 m; the next step's assertion catches a shallower
            // result.
            until = Time.time + 8f;
            while (Time.time < until && FefSwimDive.Depth < 3f) yield return null;

            yield return Step.Invoke("v208 dived 3 m: head under, holding breath", () =>
            {
                // Zeroing the input holds the current depth for the hold check that follows.
                FefSwimDive.TestInput = 0;
                // feet is the water level less the swim depth. Its height above the body position
                // is what the log reports as metres under.
                float feet = player.GetLiquidLevel() - player.m_swimDepth;
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", feet "
                    + (feet - player.transform.position.y).ToString("0.0") + " m under the surface level"
                    + ", breath " + Body(player).BreathLeft.ToString("0.0"));
                E(FefSwimDive.Depth >= 3f, "dive depth " + FefSwimDive.Depth);
                E(FefSwimDive.HeadUnder, "the head isn't under");
                E(Body(player).HoldingBreath, "not holding breath");
                // The baseline that the next step expects to have dropped by more than 1.
                breath0 = Body(player).BreathLeft;
            }, 2f);

            yield return Step.Invoke("v208 the depth holds and the breath runs down", () =>
            {
                // Same measure as the log above; 2.3 leaves slack under the 3 m reached earlier.
                float under = player.GetLiquidLevel() - player.m_swimDepth - player.transform.position.y;
                Log("  " + under.ToString("0.0") + " m under, breath " + breath0.ToString("0.0")
                    + " -> " + Body(player).BreathLeft.ToString("0.0"));
                E(under > 2.3f, "floated back up: " + under.ToString("0.0") + " m");
                E(Body(player).BreathLeft < breath0 - 1f, "the breath didn't run down");
                // A strongly negative m_minWaterDistance lets the camera go below the water;
                // without a camera the check passes.
                E(GameCamera.instance == null || GameCamera.instance.m_minWaterDistance < -100f,
                    "the camera is still kept above the water");
                Log("  camera under: " + FefSwimDive_Fog_Patch.CameraUnder);
                // Surface again for the rest of the checks.
                FefSwimDive.TestInput = 1;
            }, 0.1f);
            // Rising is done once depth is back to zero and the head is out, or after 10 s.
            until = Time.time + 10f;
            while (Time.time < until && (FefSwimDive.Depth > 0f || FefSwimDive.HeadUnder)) yield return null;

            yield return Step.Invoke("v208 rose: head out, breath refilled", () =>
            {
                FefSwimDive.TestInput = 0;
                // The full breath for the current race and rate; after surfacing, the remaining
                // breath must equal it within 0.01.
                float max = FefRaceBody.BreathSeconds(player);
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", breath "
                    + Body(player).BreathLeft.ToString("0.0") + " of " + max.ToString("0.0"));
                E(FefSwimDive.Depth == 0f && !FefSwimDive.HeadUnder, "still under");
                E(Mathf.Abs(Body(player).BreathLeft - max) < 0.01f, "the breath didn't refill");
                // A positive minimum water distance means the above-water clamp is back.
                E(GameCamera.instance == null || GameCamera.instance.m_minWaterDistance > 0f,
                    "the camera clamp wasn't put back");
            }, 1f);

            yield return Step.Invoke("v208 the seabed stops a long dive", () =>
            {
                // The dive input stays on for the whole step wait, and the next step checks where
                // the descent stopped.
                FefSwimDive.TestInput = -1;
            }, 9f);

            yield return Step.Invoke("v208 above the ground", () =>
            {
                FefSwimDive.TestInput = 0;
                // Generator ground height under the player, used to check the body did not pass
                // through the seabed.
                float ground = WorldGenerator.instance.GetHeight(player.transform.position.x, player.transform.position.z);
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", max " + FefSwimDive.MaxDepth(player).ToString("0.0")
                    + ", feet " + player.transform.position.y.ToString("0.0") + ", ground " + ground.ToString("0.0"));
                // 0.3 and 0.5 are slack on the depth limit and the ground height.
                E(FefSwimDive.Depth <= FefSwimDive.MaxDepth(player) + 0.3f, "deeper than the seabed allows");
                E(player.transform.position.y > ground - 0.5f, "below the ground");
                E(player.IsSwimming(), "stopped swimming on the seabed");
            }, 0.1f);

            // Carries health from the step that starts drowning to the step that checks it, and is
            // reused as the Triton baseline.
            float hp0 = 0f;
            yield return Step.Invoke("v208 out of breath under water: drowning", () =>
            {
                // The input is still zero from the previous step, so the player stays under while
                // a rate far below the earlier 10 shortens the breath enough to run out during the
                // wait.
                FefRaceBody.HoldBreathSecondsPerMinute.Value = 0.3f;
                player.AddStamina(999f);
                hp0 = player.GetHealth();
                Log("  breath now " + FefRaceBody.BreathSeconds(player).ToString("0.0")
                    + " s, health " + hp0.ToString("0"));
            }, 5f);

            yield return Step.Invoke("v208 drowning damage taken", () =>
            {
                Log("  health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0")
                    + ", stamina " + player.GetStamina().ToString("0"));
                E(player.GetHealth() < hp0 - 1f, "no drowning damage");
                // Full health again, so the Triton step starts from a known value.
                player.Heal(9999f, false);
            }, 0.1f);

            yield return Step.Invoke("v208 a Triton breathes water", () =>
            {
                // The race changes while the player is still under water, and health is taken as
                // the no-damage baseline.
                Race.Set(player, "Triton");
                hp0 = player.GetHealth();
            }, 5f);

            yield return Step.Invoke("v208 no countdown, no damage", () =>
            {
                Log("  head under " + FefSwimDive.HeadUnder + ", breath "
                    + Body(player).BreathLeft + ", health " + hp0.ToString("0")
                    + " -> " + player.GetHealth().ToString("0"));
                E(FefSwimDive.HeadUnder, "the Triton isn't under");
                // Positive infinity is the expected breath for a race that does not count down.
                E(float.IsPositiveInfinity(Body(player).BreathLeft), "the Triton's breath runs out");
                E(player.GetHealth() >= hp0 - 0.5f, "the Triton took drowning damage");
            }, 0.1f);

            yield return Step.Invoke("v208 cleanup", () =>
            {
                // Null rather than zero drops the test override; Depth is reset directly instead
                // of waiting for a rise.
                FefSwimDive.TestInput = null;
                FefSwimDive.Depth = 0f;
                FefRaceBody.HoldBreathSecondsPerMinute.Value = spm0;
                FefSwimDive.Enabled.Value = dive0;
                Race.Set(player, race0);
                player.Heal(9999f, false);
                // The home height is replaced by SafeY before teleporting back.
                var back = home; back.y = FefSelfTest145.SafeY(back);
                player.TeleportTo(back, Quaternion.identity, true);
            }, 2f);
            // Waits up to 30 s for the return teleport to finish.
            until = Time.time + 30f;
            while (Time.time < until && player.IsTeleporting()) yield return null;
        }
    }
}
