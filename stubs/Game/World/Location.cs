// Stand-in for the game, written for this plug-in: Location.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A placed location; the static finders look through the live ones.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    /// <summary>
    /// In this stub checkDungeons is ignored, while the game's version takes it into account.
    /// </summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius)
            {
                return location;
            }
        }
        return null;
    }

    public static bool IsInsideLocation(Vector3 point, float distance)
    {
        foreach (Location location in s_allLocations)
        {
            if (Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius + distance)
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius)
            {
                return true;
            }
        }
        return false;
    }
}
