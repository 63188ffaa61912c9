using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Shared wing-beat recipe: sin plus the 2nd harmonic, and a small phase
    /// look-ahead for the rising-speed signal that drives the wing fold.
    /// </summary>
    public static class FefWingBeat
    {
        /// <summary>Least scale of a wing bone during a flap, reached when the
        /// wing is fully rising.</summary>
        public const float MinFold = 0.6f;

        /// <summary>Phase look-ahead used for the rising-speed signal.</summary>
        public const float LookAheadRad = 0.4f;

        /// <summary>Local beat rotation at phase ph: sin + 0.25*sin(2ph) as a
        /// rotation about -Z composed with the rest rotation; when mirrored, Y and
        /// Z are negated.</summary>
        public static Quaternion Beat(Quaternion rotNoFlap, bool mirrored, float ph, float amp)
        {
            // For example, at ph = pi/4 the beat is 0.707 + 0.25 * 1 = 0.957, and at pi/2 it is 1
            // + 0 = 1.
            float beat = Mathf.Sin(ph) + 0.25f * Mathf.Sin(ph * 2f);
            Quaternion q = Quaternion.Euler(0f, 0f, -beat * amp) * rotNoFlap;
            // With this mirroring, the two wings move as mirror images.
            return mirrored ? new Quaternion(q.x, -q.y, -q.z, q.w) : q;
        }

        /// <summary>Rising-speed of a reference point under the beat, using the
        /// phase look-ahead. Returns 1 when fully rising, 0 when falling and 0.5
        /// when level, smoothed at both ends.</summary>
        public static float Rising(Quaternion frame, Quaternion rotNoFlap, bool mirrored,
            float ph, float amp, Vector3 center)
        {
            float y = (frame * Beat(rotNoFlap, mirrored, ph, amp) * center).y;
            float y2 = (frame * Beat(rotNoFlap, mirrored, ph + LookAheadRad, amp) * center).y;
            // The drop is normalised by 15% of the point's distance. The 0.01 floor avoids
            // dividing by zero when center is at the origin.
            float v = Mathf.Clamp((y2 - y) / Mathf.Max(0.01f, center.magnitude * 0.15f), -1f, 1f);
            return Mathf.SmoothStep(0f, 1f, 0.5f + 0.5f * v);
        }

        /// <summary>One tick of the wing fold: the rising-speed of the wing's
        /// reference point folds the wing while it rises. Target scale =
        /// lerp(1, MinFold, rising*fly), approached with exponential smoothing
        /// at 14/s.</summary>
        public static float Fold(Transform t, ref float now, ref Vector3 center, ref bool centerSet,
            Quaternion frame, Quaternion rotNoFlap, bool mirrored, float ph, float amp,
            float fly, float dt)
        {
            // The center is fixed on the first tick. A null transform or a missing mesh keeps the
            // default point.
            if (!centerSet)
            {
                centerSet = true;
                // captured once: the mesh bounds center, else a fixed default point
                center = new Vector3(0.3f, 0.4f, 0f);
                var mf = t != null ? t.GetComponent<MeshFilter>() : null;
                if (mf != null && mf.sharedMesh != null) center = mf.sharedMesh.bounds.center;
            }
            float rising = Rising(frame, rotNoFlap, mirrored, ph, amp, center);
            // With fly at 0 the target is 1, so there is no fold. Fully rising with fly at 1 gives
            // 0.6.
            float target = Mathf.Lerp(1f, MinFold, rising * Mathf.Clamp01(fly));
            // A value of 0 or below is treated as unset and snaps to the target. At dt = 1/60 the
            // scale moves about 21% of the way each tick.
            now = now <= 0f
                ? target
                : Mathf.Lerp(now, target, 1f - Mathf.Exp(-14f * dt));
            return now;
        }
    }
}
