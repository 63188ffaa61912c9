/*
 * Produces 2D outline points: n+1 samples along one edge from t0 to t1, then the same samples in
 * reverse on the mirrored edge.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels
{
    private static List<Vector2> FeatherOutline(float x0, float len, float t0, float t1, float wid, float asym, int n)
    {
        var pts = new List<Vector2>();
        for (int i = 0; i <= n; i++)
        {
            float t = Mathf.Lerp(t0, t1, (float)i / n);
            pts.Add(new Vector2(x0 + len * t, FW(t, wid)));
        }
        for (int i = n; i >= 0; i--)
        {
            float t = Mathf.Lerp(t0, t1, (float)i / n);
            // The offset is negated and scaled by asym, so this lower edge can be narrower or
            // wider than the upper one.
            pts.Add(new Vector2(x0 + len * t, -FW(t, wid) * asym));
        }
        return pts;
    }
}
