// Stand-in for the game, written for this plug-in: Heightmap.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        AshLands,
        BlackForest,
        DeepNorth,
        Meadows,
        Mistlands,
        Mountain,
        None,
        Ocean,
        Plains,
        Swamp,
    }
    public enum BiomeArea
    {
    }
}
