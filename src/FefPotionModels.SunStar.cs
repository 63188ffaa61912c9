/*
 * Builds a sixteen-vertex star outline in the plane perpendicular to n, turns it into a plate of
 * thickness h, and adds a flattened ellipsoid of the heart material offset h along the normal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // SUN PLATE: a bright star plate. Inner circle + 8 outer points
        // (alternating long/short). A small heartwood sphere at the center.
        private static void SunStar(GearMesh m, Vector3 c, Vector3 n, Vector3 up, float r, float h, GearMat mat, GearMat heart)
        {
            n = n.normalized;
            // Right and local form a perpendicular basis in the plate plane; up must not be
            // parallel to n, or both come out zero.
            Vector3 right = Vector3.Cross(up, n).normalized;
            Vector3 local = Vector3.Cross(n, right).normalized;
            List<Vector2> pts = new List<Vector2>();
            for (int i = 0; i < 16; i++)
            {
                // 6.2832 approximates two pi, so each of the 16 steps turns 22.5 degrees.
                float ang = i / 16f * 6.2832f;
                // Even vertices are tips and odd ones are valleys at 0.38r; for example, i=0 gives
                // r, i=2 gives 0.78r and i=1 gives 0.38r.
                float rr = (i % 2 == 0) ? ((i % 4 == 0) ? r : r * 0.78f) : r * 0.38f;
                pts.Add(new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr));
            }
            m.Plate(pts, c + n * (h * 0.5f), right, local, h, mat, true, 8f);
            m.Ellipsoid(c + n * h, right * r * 0.3f, n * r * 0.18f, local * r * 0.3f, heart, 12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f, false);
        }
    }
}
