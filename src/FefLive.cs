using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Registry of live projectiles, spawn areas and legendary bosses,
    /// filled by Awake postfixes so hot paths need no scene-wide search.</summary>
    public static class FefLive
    {
        public static readonly List<Projectile> Projectiles = new List<Projectile>();
        public static readonly List<SpawnArea> Nests = new List<SpawnArea>();
        public static readonly List<FefLegendaryBoss> Bosses = new List<FefLegendaryBoss>();

        /// <summary>
        /// Null is ignored. Destroyed objects compare equal to null, and they are pruned only once
        /// 256 entries have built up.
        /// </summary>
        public static void Add<T>(List<T> list, T o) where T : UnityEngine.Object
        {
            if (o == null) return;
            // Dead entries are pruned only once the list has grown large.
            if (list.Count >= 256) list.RemoveAll(x => x == null);
            list.Add(o);
        }

        /// <summary>Prune dead entries (destroyed scene objects) and hand back the live
        /// list.</summary>
        public static List<T> Live<T>(List<T> list) where T : UnityEngine.Object
        {
            list.RemoveAll(x => x == null);
            return list;
        }
    }

    /// <summary>
    /// A postfix, so each instance registers after its own Awake has run.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Awake")]
    public static class FefLive_Projectile_Patch
    {
        private static void Postfix(Projectile __instance) => FefLive.Add(FefLive.Projectiles, __instance);
    }

    [HarmonyPatch(typeof(SpawnArea), "Awake")]
    public static class FefLive_SpawnArea_Patch
    {
        private static void Postfix(SpawnArea __instance) => FefLive.Add(FefLive.Nests, __instance);
    }
}
