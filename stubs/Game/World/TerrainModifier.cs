// Stand-in for the game, written for this plug-in: TerrainModifier.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    /// <summary>While set, a placed modifier applies itself at once; no terrain here, so nothing to apply.</summary>
    public static void SetTriggerOnPlaced(bool trigger)
    {
    }

    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation,
    }
}
