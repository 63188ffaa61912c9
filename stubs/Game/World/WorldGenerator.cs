// Stand-in for the game, written for this plug-in: WorldGenerator.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The flat world: one height (ZoneSystem.s_groundHeight) and one biome (m_biome) everywhere.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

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

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        return m_biome;
    }

    public float GetHeight(float wx, float wy)
    {
        return ZoneSystem.s_groundHeight;
    }

    /// <summary>How wooded a point is, from fractal noise over the ground.</summary>
    public static float GetForestFactor(Vector3 pos)
    {
        return Utils.Fbm(new Vector2(pos.x * 0.01f, pos.z * 0.01f), 3, 1.6f, 0.7f);
    }
}
