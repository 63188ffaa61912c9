using System;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        /// <summary>Shares of the cuirass run (0 bottom .. 1 top) where the waist ends and the top trim begins.</summary>
        const float WaistU = 0.3f, TrimU = 0.9f;

        /// <summary>
        /// One torso layer on <paramref name="bone"/>: a closed shell along the spine from a to c,
        /// standing pad off the body (falling back to a 0.17 by 0.12 oval), pad scaled along the
        /// run by padAlong and padTaper, the whole section scaled by wide, with radial added at
        /// (u, angle).
        /// </summary>
        private static void Loft(GearDesign d, GearBody b, string bone, Vector3 a, Vector3 c, GearMat mat, float pad,
            Func<float, float> padAlong = null, float wide = 1f, Func<float, float> padTaper = null, Func<float, float, float> radial = null)
        {
            float k = b.K;
            var g = new GearMesh();
            Func<float, float> along = padAlong == null && padTaper == null ? null
                : (Func<float, float>)(u => (padAlong != null ? padAlong(u) : 1f) * (padTaper != null ? padTaper(u) : 1f));
            Shell(g, b, a, c, Vector3.right, pad, 0.17f * k * wide, 0.12f * k * wide, mat, 5, 28, 0f, 2f * Mathf.PI, along,
                maxR: 0.22f * k, radial: radial, shB: wide == 1f ? null : (Func<float, float, float>)((u, ang) => wide));
            Put(d, b, bone, "chest", g);
        }
    }
}
