/*
 * Earth tool modes and paint surfaces, with Dig and Dirt as defaults.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public enum EarthMode { Dig, Raise, Level, Slope, Paint, Clear }

    public enum EarthPaint { Dirt, Paved, Cultivated, Grass }
}
