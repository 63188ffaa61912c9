// Stand-in for the game, written for this plug-in: WorldGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A plain world: around its centre, land at ZoneSystem.s_groundHeight in rings of one biome each (the
/// mountains a ridge), then a shore sloping into the sea, below the water level.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float c_BandWidth = 600f;
    private static readonly Heightmap.Biome[] s_bands =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    private readonly World m_world;

    public WorldGenerator(World world)
    {
        m_world = world;
        instance = this;
    }

    public int GetSeed()
    {
        return m_world.m_seed;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    /// <summary>Ocean below the water level, else the band of the distance from the centre.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        if (GetHeight(wx, wy) < water)
        {
            return Heightmap.Biome.Ocean;
        }
        return s_bands[Mathf.Min((int)(new Vector2(wx, wy).magnitude / c_BandWidth), s_bands.Length - 1)];
    }

    /// <summary>The ground: a 40 m ridge across the mountain band; past the last band it falls 2 m in 100 m, to 80 m down.</summary>
    public float GetHeight(float wx, float wy)
    {
        float d = new Vector2(wx, wy).magnitude;
        float height = ZoneSystem.s_groundHeight;
        float mountain = d / c_BandWidth - 3f;
        if (mountain > 0f && mountain < 1f)
        {
            height += 40f * Mathf.Sin(mountain * Mathf.PI);
        }
        return height - Mathf.Clamp((d - s_bands.Length * c_BandWidth) * 0.02f, 0f, 80f);
    }

    /// <summary>How wooded a point is, from fractal noise over the ground.</summary>
    public static float GetForestFactor(Vector3 pos)
    {
        return Utils.Fbm(new Vector2(pos.x * 0.01f, pos.z * 0.01f), 3, 1.6f, 0.7f);
    }
}
