// Stand-in for the game, written for this plug-in: Heightmap.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A square of terrain around its position; its height is the world's; its edits and their paint are kept by
/// the terrain compiler of its zone.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap.IsPointInside(point, 0f))
            {
                return heightmap;
            }
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap.IsPointInside(point, radius))
            {
                heightmaps.Add(heightmap);
            }
        }
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(worldPos) : ZoneSystem.s_groundHeight;
        return true;
    }

    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
    }

    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Swamp: return new Color32(255, 0, 0, 0);
            case Biome.Mountain: return new Color32(0, 255, 0, 0);
            case Biome.BlackForest: return new Color32(0, 0, 255, 0);
            case Biome.Plains: return new Color32(0, 0, 0, 255);
            case Biome.AshLands: return new Color32(255, 0, 0, 255);
            case Biome.DeepNorth: return new Color32(0, 255, 0, 0);
            case Biome.Mistlands: return new Color32(0, 0, 255, 255);
            default: return new Color32(0, 0, 0, 0);
        }
    }

    private bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 center = transform.position;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }

    public Color GetPaintMask(Vector3 point)
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        return comp != null ? comp.GetPaint(point) : Color.black;
    }

    /// <summary>Cultivated ground is painted green in the mask.</summary>
    public bool IsCultivated(Vector3 point)
    {
        return GetPaintMask(point).g > 0.5f;
    }

    /// <summary>The zone's terrain compiler; made the first time (a "_TerrainCompiler" object with its ZNetView, beside the heightmap).</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp == null)
        {
            var go = new GameObject("_TerrainCompiler");
            go.SetActive(false);
            go.transform.position = transform.position;
            go.AddComponent<ZNetView>();
            comp = go.AddComponent<TerrainComp>();
            go.SetActive(true);
        }
        return comp;
    }

    /// <summary>Asks for the terrain to be rebuilt from its compiler; the stand-in has no mesh to rebuild.</summary>
    public void Poke(int frames, bool delayed)
    {
    }

    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}
