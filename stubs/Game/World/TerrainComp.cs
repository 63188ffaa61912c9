// Stand-in for the game, written for this plug-in: TerrainComp.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The terrain edits of a heightmap: each applied TerrainOp is counted and its paint is put into the
/// heightmap's paint mask.</summary>
public class TerrainComp : MonoBehaviour
{
    public ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_operations;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = GetComponent<Heightmap>();
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        m_operations++;
        TerrainOp.Settings settings = modifier.m_settings;
        if (m_hmap == null || settings == null || settings.m_paintRadius <= 0f)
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
                    m_hmap.SetPaintMask(center + new Vector3(x, 0f, z), paint);
                }
            }
        }
    }
}
