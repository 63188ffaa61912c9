using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Visual-only clones of prefabs: the clone has no scripts and therefore no network identity,
/// so it can be instantiated freely without going through ZNetScene.
/// </summary>
public static class NoNetSpawn
{
    private static readonly Dictionary<int, GameObject> s_cache = new Dictionary<int, GameObject>();
    private static GameObject s_holder;

    /// <summary>
    /// A renderable template of <paramref name="source"/>: a copy of the prefab with its scripts
    /// stripped, cached as a child of an inactive holder that survives scene loads.
    /// </summary>
    public static GameObject VisualTemplate(GameObject source)
    {
        if (source == null) return null;
        int key = source.GetInstanceID();
        // A cached template that Unity destroyed compares equal to null, so it is built again.
        if (s_cache.TryGetValue(key, out GameObject cached) && cached != null) return cached;

        if (s_holder == null)
        {
            s_holder = new GameObject("FEF_NoNetTemplates");
            // An inactive parent keeps the templates from rendering or running anything.
            s_holder.SetActive(false);
            Object.DontDestroyOnLoad(s_holder);
        }
        // A template made under the inactive holder never awakens its scripts before they are
        // stripped.
        GameObject tpl = Object.Instantiate(source, s_holder.transform, false);
        tpl.name = source.name;
        StripAllScripts(tpl);
        s_cache[key] = tpl;
        return tpl;
    }

    /// <summary>Instantiate an active, visual-only clone of <paramref name="source"/> (meshes and
    /// materials, no scripts). Returns null if there is no source.</summary>
    public static GameObject Spawn(GameObject source, Vector3 position, Quaternion rotation)
    {
        GameObject tpl = VisualTemplate(source);
        if (tpl == null) return null;
        GameObject go = Object.Instantiate(tpl, position, rotation);
        // The template already has no scripts, so the clone needs no stripping.
        go.name = source.name + "_Visual";
        go.SetActive(true);
        return go;
    }

    /// <summary>Destroy every MonoBehaviour in the tree so only meshes, shaders and materials
    /// survive, and make the root rigidbody kinematic without gravity. Some components cannot go
    /// while others still depend on them, so sweep up to six times until the tree is script-free.</summary>
    private static void StripAllScripts(GameObject root)
    {
        for (int pass = 0; pass < 6; pass++)
        {
            MonoBehaviour[] mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
            if (mbs.Length == 0) break;
            foreach (MonoBehaviour mb in mbs)
            {
                if (mb == null) continue;
                // The first pass leaves Character components; later passes remove them too.
                if (pass == 0 && mb is Character) continue;
                // A destroy that fails is ignored; the next pass tries it again.
                try { Object.DestroyImmediate(mb); } catch { }
            }
        }
        Rigidbody rb = root.GetComponent<Rigidbody>();
        // Without this the clone would fall or be pushed by physics, since nothing drives it.
        if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }
    }
}

/// <summary>
/// When ZNetScene.RemoveObjects throws a NullReferenceException, the entries of
/// ZNetScene.m_instances whose NetView is gone or has no ZDO are pruned and the exception is
/// swallowed. Other exceptions keep surfacing.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
public static class ZNetScene_RemoveObjects_Guard
{
    private static bool s_logged;

    private static System.Exception Finalizer(ZNetScene __instance, System.Exception __exception)
    {
        if (__exception == null) return null;
        // Only NullReferenceExceptions are handled; any other exception is returned and rethrown.
        if (!(__exception is System.NullReferenceException)) return __exception;   // real errors keep surfacing
        try
        {
            // Keys are gathered first because removing entries while iterating the dictionary
            // would throw.
            var dead = new List<ZDO>();
            foreach (var kv in __instance.m_instances)
                if (kv.Value == null || kv.Value.GetZDO() == null) dead.Add(kv.Key);
            foreach (ZDO z in dead) __instance.m_instances.Remove(z);
            // The warning is logged once per session to keep the log from flooding.
            if (!s_logged)
            {
                s_logged = true;
                Jotunn.Logger.LogWarning($"ZNetScene: removed {dead.Count} dead object instance(s) that were blocking object cleanup.");
            }
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("ZNetScene guard: cleanup failed: " + e.Message); }
        // Returning null swallows the NRE even when the cleanup itself failed.
        return null;   // swallow the NRE
    }
}
