/*
 * Loot distribution modes, plus a static Force flag that defaults to false.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public enum FefLootMode { FreeForAll, RoundRobin }

    public static class FefLootTest
    {
        public static bool Force;
    }
}
