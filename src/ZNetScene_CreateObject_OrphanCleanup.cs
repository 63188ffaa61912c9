/*
 * Deletes networked objects of leftover debug prefabs instead of spawning them. A CreateObject
 * prefix compares each ZDO's prefab hash with names built from the known wild shape species. On a
 * match it takes ownership, destroys the ZDO, returns null and skips the original method.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
public static class ZNetScene_CreateObject_OrphanCleanup
{
    private static HashSet<int> s_orphanHashes;
    private static int s_cleaned;

    private static HashSet<int> OrphanHashes
    {
        get
        {
            if (s_orphanHashes != null) return s_orphanHashes;
            s_orphanHashes = new HashSet<int>();
            foreach (string species in WildShapeDiagnostics.AllSpecies)
            {
                // A species 'wolf' gives 'FairyRace_WildShapeDebug_Wolf'; the hash set is built
                // once, on first use.
                string pascal = char.ToUpperInvariant(species[0]) + species.Substring(1);
                s_orphanHashes.Add(("FairyRace_WildShapeDebug_" + pascal).GetStableHashCode());
            }
            return s_orphanHashes;
        }
    }

    private static bool Prefix(ZDO zdo, ref GameObject __result)
    {
        if (zdo == null || !OrphanHashes.Contains(zdo.GetPrefab()))
            return true;
        try
        {
            // The ZDO is destroyed as owner, so ownership is claimed first if needed.
            if (!zdo.IsOwner())
                zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            s_cleaned++;
            // The log line appears on the first cleanup and then on every 100th.
            if (s_cleaned == 1 || s_cleaned % 100 == 0)
                Jotunn.Logger.LogInfo($"Cleaned up {s_cleaned} leftover wild shape object(s) from older versions.");
        }
        catch (System.Exception e)
        {
            Jotunn.Logger.LogWarning("Orphan cleanup failed: " + e.Message);
        }
        __result = null;
        return false;
    }
}
