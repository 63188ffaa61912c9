/*
 * Keeps registries of live projectiles, spawn areas and legendary bosses, so other code can
 * iterate them without searching the scene. Harmony postfixes on Awake add each new projectile and
 * spawn area as it is created. Destroyed objects compare equal to null under Unity's rules and are
 * removed lazily.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.GUI;
using UnityEngine;

namespace FairyRace;

public static class FefLive
{
    public static readonly List<Projectile> Projectiles = new List<Projectile>();

    public static readonly List<SpawnArea> Nests = new List<SpawnArea>();

    public static readonly List<FefLegendaryBoss> Bosses = new List<FefLegendaryBoss>();

    public static void Add<T>(List<T> list, T o) where T : UnityEngine.Object
    {
        if (o == null)
        {
            return;
        }
        // Pruning runs only once the list reaches 256 entries, so the list can grow past that size
        // when all entries are still alive.
        if (list.Count >= 256)
        {
            list.RemoveAll(x => x == null);
        }
        list.Add(o);
    }

    /// <summary>
    /// Removes destroyed entries in place and returns the same list, not a copy.
    /// </summary>
    public static List<T> Live<T>(List<T> list) where T : UnityEngine.Object
    {
        list.RemoveAll(x => x == null);
        return list;
    }
}

[HarmonyPatch(typeof(Projectile), "Awake")]
public static class FefLive_Projectile_Patch
{
    private static void Postfix(Projectile __instance)
    {
        FefLive.Add(FefLive.Projectiles, __instance);
    }
}

[HarmonyPatch(typeof(SpawnArea), "Awake")]
public static class FefLive_SpawnArea_Patch
{
    private static void Postfix(SpawnArea __instance)
    {
        FefLive.Add(FefLive.Nests, __instance);
    }
}
