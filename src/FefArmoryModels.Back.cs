using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        /// <summary>Shell radius scale for the hip lames: up to 8% flatter on the back half (sin of the angle below 0).</summary>
        static float StripBack(float u, float ang)
        {
            return 1f - 0.08f * Mathf.Max(0f, -Mathf.Sin(ang));
        }

        /// <summary>Shell radius scale for mail over the shoulder: the back half lies 5% closer, more toward the neck end.</summary>
        static float MailBack(float u, float ang)
        {
            return 1f - 0.05f * Mathf.Max(0f, -Mathf.Sin(ang)) * Mathf.Clamp01(u);
        }
    }
}
