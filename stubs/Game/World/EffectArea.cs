// Stand-in for the game, written for this plug-in: EffectArea.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An area with effects (fire, heat, a player base, no monsters) around its position.</summary>
public class EffectArea : MonoBehaviour
{
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 10f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>
    /// Finds the first area whose type shares a flag with type and whose position lies within
    /// m_radius plus radius of p; the game instead tests which area colliders a sphere around p
    /// overlaps.
    /// </summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
            {
                return area;
            }
        }
        return null;
    }

    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p)
    {
        return IsPointInsideArea(p, Type.NoMonsters);
    }

    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p, float maxDistance = 10f)
    {
        return IsPointInsideArea(p, Type.NoMonsters, maxDistance);
    }

    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
    }
}
