/*
 * Runs an underwater check of the player as a sequence of timed steps. It finds deep water and
 * teleports there, then drives the dive down and up through FefSwimDive.TestInput. It asserts
 * depth, head-under state, breath running down and refilling, the camera clamp, the seabed floor
 * and drowning damage, first as a Human and then as a Triton. Steps yields each
 * FefSelfTest120.StepFn result plus plain frame waits, and Run forwards them unchanged. Values
 * carried between steps live in captured locals (sea, breath0, hp0), so the steps only make sense
 * in order. The last step puts back the race, breath setting, dive toggle and position saved at
 * the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// v208 self-test: Triton breath rule, depth keys, drowning, the breath refilling.
    public static class FefSelfTest208
    {
        /// <summary>
        /// Throws an Exception carrying the message when ok is false, so any failed check stops the
        /// rest of that step's action at that point.
        /// </summary>
        static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Exposes the Steps sequence as a non-generic IEnumerator, forwarding every yielded value
        /// unchanged.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var w in Steps(player, Step, Log)) yield return w;
        }

        /// <summary>
        /// Looked up on each call rather than cached, so it always reflects the component the
        /// player has at that moment.
        /// </summary>
        static FefRaceBodyState Body(Player p) => p.GetComponent<FefRaceBodyState>();

        /// A spot with deep water around it: the centre and four points 12 m out all lie `depth`
        /// under the water level, searched on rings 60 m apart out to 4 km.
        public static Vector3? DeepWater(Vector3 from, float depth)
        {
            // Falls back to 30 when there is no ZoneSystem, so the search still runs against the
            // world generator alone.
            float level = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            // Without a world generator no ground heights can be sampled, so the search gives up
            // with null.
            var w = WorldGenerator.instance; if (w == null) return null;
            // Rings run 60, 120 … 3960 m (66 rings of 24 points, at most 1584 candidates), nearest
            // ring first, so the closest qualifying spot found on a ring is returned.
            for (float r = 60f; r <= 4000f; r += 60f)
                for (int i = 0; i < 24; i++)
                {
                    // 24 evenly spaced angles, 15 degrees apart.
                    float a = i * Mathf.PI * 2f / 24f;
                    var c = new Vector3(from.x + Mathf.Cos(a) * r, 0f, from.z + Mathf.Sin(a) * r);
                    bool ok = true;
                    for (int k = 0; k < 5 && ok; k++)
                    {
                        // k = 0 tests the centre; k = 1..4 rotate +z by 90, 180, 270 and 360
                        // degrees about y, putting the four probes 12 m out along +x, -z, -x and
                        // +z.
                        var q = k == 0 ? c : c + Quaternion.Euler(0f, k * 90f, 0f) * Vector3.forward * 12f;
                        // A point fails when its ground is higher than level minus depth; with
                        // level 30 and depth 16 the ground must be at or below 14 everywhere.
                        if (w.GetHeight(q.x, q.z) > level - depth) ok = false;
                    }
                    // The first candidate whose five probes all pass wins; y is set half a metre
                    // above the water level so the teleport lands at the surface.
                    if (ok) { c.y = level + 0.5f; return c; }
                }
            return null;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Race, position, breath setting and dive toggle are captured before anything changes
            // so the cleanup step can restore them.
            string race0 = Race.Get(player);
            var home = player.transform.position;
            float spm0 = FefRaceBody.HoldBreathSecondsPerMinute.Value;
            bool dive0 = FefSwimDive.Enabled.Value;
            Vector3? sea = null;
            float breath0 = 0f;

            yield return Step.Invoke("v208 out to deep water", () =>
            {
                FefSwimDive.Enabled.Value = true;
                // The breath setting is 10 here and is dropped to 0.3 later; the smaller value is
                // what lets breath run out during the drowning step's wait.
                FefRaceBody.HoldBreathSecondsPerMinute.Value = 10f;
                Race.Set(player, "Human");
                // At least 16 m of depth leaves room for the 3 m dive and for the long dive down
                // toward the seabed.
                sea = DeepWater(home, 16f);
                E(sea != null, "no deep water within 4 km");
                Log("  sea at " + sea.Value.ToString("0"));
                player.TeleportTo(sea.Value, Quaternion.identity, true);
            }, 2f);
            // Waits up to 30 s for the teleport to finish and swimming to start; on timeout the
            // loop just ends and the next step's swimming check reports it.
            float until = Time.time + 30f;
            while (Time.time < until && (player.IsTeleporting() || !player.IsSwimming())) yield return null;

            yield return Step.Invoke("v208 swimming at the surface", () =>
            {
                E(player.IsSwimming(), "not swimming at " + player.transform.position.ToString("0.0") +
                    " (water " + player.GetLiquidLevel().ToString("0.0") + ")");
                // Right after arrival the player must be at the surface: dive depth exactly zero
                // and the head above water.
                E(FefSwimDive.Depth == 0f && !FefSwimDive.HeadUnder,
                  "already under: depth " + FefSwimDive.Depth);
                player.AddStamina(999f);
                // Input -1 pushes the dive downward; the loop below waits up to 8 s for the depth
                // to reach 3 m.
                FefSwimDive.TestInput = -1;
            }, 0.1f);
            until = Time.time + 8f;
            while (Time.time < until && FefSwimDive.Depth < 3f) yield return null;

            yield return Step.Invoke("v208 dived 3 m: head under, holding breath", () =>
            {
                // Input is released first, so the following steps test whether the depth holds
                // with no input.
                FefSwimDive.TestInput = 0;
                float level = player.GetLiquidLevel();
                float feet = level - player.m_swimDepth;
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", feet " +
                    (feet - player.transform.position.y).ToString("0.0") +
                    " m under the surface level, breath " + Body(player).BreathLeft.ToString("0.0"));
                E(FefSwimDive.Depth >= 3f, "dive depth " + FefSwimDive.Depth);
                E(FefSwimDive.HeadUnder, "the head isn't under");
                E(Body(player).HoldingBreath, "not holding breath");
                // Breath at this moment is the baseline the next step compares against.
                breath0 = Body(player).BreathLeft;
            }, 2f);

            yield return Step.Invoke("v208 the depth holds and the breath runs down", () =>
            {
                // eyes is the gap between the level minus m_swimDepth and the player's position;
                // staying above 2.3 after the wait shows the player did not float back up.
                float level = player.GetLiquidLevel(), eyes = level - player.m_swimDepth -
                    player.transform.position.y;
                Log("  " + eyes.ToString("0.0") + " m under, breath " + breath0.ToString("0.0") + " -> " +
                    Body(player).BreathLeft.ToString("0.0"));
                E(eyes > 2.3f, "floated back up: " + eyes.ToString("0.0") + " m");
                // With the setting at 10, breath must have dropped by more than one unit during
                // the previous step's wait.
                E(Body(player).BreathLeft < breath0 - 1f, "the breath didn't run down");
                // The camera clamp is off while the head is under (v208)
                E(GameCamera.instance == null || GameCamera.instance.m_minWaterDistance < -100f,
                  "the camera is still kept above the water");
                // Only logged, not asserted.
                Log("  camera under: " + FefSwimDive_Fog_Patch.CameraUnder);
                // Input 1 drives the player upward; the loop waits up to 10 s for the depth to be
                // zero and the head out.
                FefSwimDive.TestInput = 1;
            }, 0.1f);
            until = Time.time + 10f;
            while (Time.time < until && (FefSwimDive.Depth > 0f || FefSwimDive.HeadUnder)) yield return null;

            yield return Step.Invoke("v208 rose: head out, breath refilled", () =>
            {
                FefSwimDive.TestInput = 0;
                float full = FefRaceBody.BreathSeconds(player);
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", breath " +
                    Body(player).BreathLeft.ToString("0.0") + " of " + full.ToString("0.0"));
                E(FefSwimDive.Depth == 0f && !FefSwimDive.HeadUnder, "still under");
                // Refill is checked against BreathSeconds for the current race, within 0.01.
                E(Mathf.Abs(Body(player).BreathLeft - full) < 0.01f, "the breath didn't refill");
                // A positive minimum water distance means the camera clamp is in force again after
                // surfacing.
                E(GameCamera.instance == null || GameCamera.instance.m_minWaterDistance > 0f,
                  "the camera clamp wasn't put back");
            }, 1f);

            yield return Step.Invoke("v208 the seabed stops a long dive", () =>
            {
                // Input stays at -1 for the whole wait, so only the seabed limit should stop the
                // descent.
                FefSwimDive.TestInput = -1;
            }, 9f);
            yield return Step.Invoke("v208 above the ground", () =>
            {
                FefSwimDive.TestInput = 0;
                float ground = WorldGenerator.instance.GetHeight(player.transform.position.x,
                    player.transform.position.z);
                Log("  depth " + FefSwimDive.Depth.ToString("0.0") + ", max " +
                    FefSwimDive.MaxDepth(player).ToString("0.0") + ", feet " + player.transform.position.y.ToString("0.0") +
                    ", ground " + ground.ToString("0.0"));
                // Depth may exceed MaxDepth by up to 0.3 and the feet may sit up to 0.5 below the
                // generator height; past either margin the step fails.
                E(FefSwimDive.Depth <= FefSwimDive.MaxDepth(player) + 0.3f, "deeper than the seabed allows");
                E(player.transform.position.y > ground - 0.5f, "below the ground");
                E(player.IsSwimming(), "stopped swimming on the seabed");
            }, 0.1f);

            // Drowning: a Human still holds their breath, at 0.3 s/min until the test ends
            float hp0 = 0f;
            yield return Step.Invoke("v208 out of breath under water: drowning", () =>
            {
                // The player is still on the seabed with the head under, so the shortened breath
                // runs out within the 5 s wait.
                FefRaceBody.HoldBreathSecondsPerMinute.Value = 0.3f;
                player.AddStamina(999f);
                hp0 = player.GetHealth();
                Log("  breath now " + FefRaceBody.BreathSeconds(player).ToString("0.0") +
                    " s, health " + hp0.ToString("0"));
            }, 5f);
            yield return Step.Invoke("v208 drowning damage taken", () =>
            {
                Log("  health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0") +
                    ", stamina " + player.GetStamina().ToString("0"));
                // Health must fall by more than 1 from the value taken before the wait.
                E(player.GetHealth() < hp0 - 1f, "no drowning damage");
                // Full health first, so the Triton step starts from a known value.
                player.Heal(9999f, false);
            }, 0.1f);

            // A Triton breathes water: no countdown, no drowning
            yield return Step.Invoke("v208 a Triton breathes water", () =>
            {
                // The race changes while still submerged; hp0 is retaken so only damage from here
                // on counts.
                Race.Set(player, "Triton");
                hp0 = player.GetHealth();
            }, 5f);
            yield return Step.Invoke("v208 no countdown, no damage", () =>
            {
                Log("  head under " + FefSwimDive.HeadUnder + ", breath " +
                    Body(player).BreathLeft + ", health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0"));
                E(FefSwimDive.HeadUnder, "the Triton isn't under");
                // A Triton's breath reads as positive infinity, which is how "no countdown" shows
                // in BreathLeft.
                E(float.IsPositiveInfinity(Body(player).BreathLeft), "the Triton's breath runs out");
                E(player.GetHealth() >= hp0 - 0.5f, "the Triton took drowning damage");
            }, 0.1f);

            yield return Step.Invoke("v208 cleanup", () =>
            {
                // Null hands dive control back to normal input, and Depth is reset directly.
                FefSwimDive.TestInput = null;
                FefSwimDive.Depth = 0f;
                FefRaceBody.HoldBreathSecondsPerMinute.Value = spm0;
                FefSwimDive.Enabled.Value = dive0;
                Race.Set(player, race0);
                player.Heal(9999f, false);
                // Returns home at the height SafeY gives, not the saved y, before the final wait
                // for the teleport.
                var y = home; y.y = FefSelfTest145.SafeY(home);
                player.TeleportTo(y, Quaternion.identity, true);
            }, 2f);
            until = Time.time + 30f;
            while (Time.time < until && player.IsTeleporting()) yield return null;
        }
    }
}
