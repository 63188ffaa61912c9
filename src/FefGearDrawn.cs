using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The gear calibration camera ("gcal" photo preset): a straight front view of the player's
    /// standing body, so drawn gear can be compared from shot to shot.
    /// </summary>
    public static class FefGearDrawn
    {
        public static void Cam(Transform t, out Vector3 eye, out Vector3 at, out float fov)
        {
            float s = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
            at = t.position + Vector3.up * 0.95f * s;
            fov = 30f;
            // At this distance a 1.9 m body (times its scale) fills the frame's height.
            eye = at + t.forward * (0.95f * s / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 1.1f);
        }
    }
}
