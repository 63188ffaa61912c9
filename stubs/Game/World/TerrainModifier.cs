// Stand-in for the game, written for this plug-in: TerrainModifier.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    private static bool s_triggerOnPlaced;

    /// <summary>While set, a placed modifier applies itself at once.</summary>
    public static void SetTriggerOnPlaced(bool trigger)
    {
        s_triggerOnPlaced = trigger;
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
