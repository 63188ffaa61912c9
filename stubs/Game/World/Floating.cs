// Stand-in for the game, written for this plug-in: Floating.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Makes a body float; its statics tell the liquid level at a point.</summary>
public class Floating : MonoBehaviour
{
    /// <summary>The surface of the water volume over the point, or the world's water level; -10000 when the
    /// type asked for is tar alone (the stand-in has no tar).</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar)
        {
            return -10000f;
        }
        WaterVolume volume = null;
        return GetWaterLevel(p, ref volume);
    }

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null && WaterVolume.Instances.Count > 0)
        {
            previousAndOut = WaterVolume.Instances[0];
        }
        if (previousAndOut != null)
        {
            return previousAndOut.GetWaterSurface(p);
        }
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}
