// Stand-in for the game, written for this plug-in: TerrainComp.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The terrain edits of a zone, on its "_TerrainCompiler" object: each applied TerrainOp is counted and its
/// paint is kept per metre, until the object is destroyed.</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public ZNetView m_nview;
    private int m_operations;
    private readonly Dictionary<Vector2i, Color> m_paintMask = new Dictionary<Vector2i, Color>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The compiler of the zone a point is in, or null.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        return s_instances.Find(c => ZoneSystem.GetZone(c.transform.position) == ZoneSystem.GetZone(point));
    }

    public Color GetPaint(Vector3 point)
    {
        return m_paintMask.TryGetValue(new Vector2i(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.z)), out Color color) ? color : Color.black;
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        m_operations++;
        TerrainOp.Settings settings = modifier.m_settings;
        if (settings == null || settings.m_paintRadius <= 0f)
        {
            return;
        }
        Color paint;
        switch (settings.m_paintType)
        {
            case TerrainModifier.PaintType.Dirt: paint = Color.red; break;
            case TerrainModifier.PaintType.Cultivate: paint = Color.green; break;
            case TerrainModifier.PaintType.Paved: paint = Color.blue; break;
            default: paint = Color.black; break;
        }
        Vector3 center = modifier.transform.position;
        int r = Mathf.CeilToInt(settings.m_paintRadius);
        for (int x = -r; x <= r; x++)
        {
            for (int z = -r; z <= r; z++)
            {
                if (x * x + z * z <= settings.m_paintRadius * settings.m_paintRadius)
                {
                    m_paintMask[new Vector2i(Mathf.FloorToInt(center.x) + x, Mathf.FloorToInt(center.z) + z)] = paint;
                }
            }
        }
    }
}
