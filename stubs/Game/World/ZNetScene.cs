// Stand-in for the game, written for this plug-in: ZNetScene.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The prefabs by name and hash, and the live objects of the ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private readonly List<ZDO> m_tempZDOs = new List<ZDO>();
    private readonly HashSet<ZDO> m_noObject = new HashSet<ZDO>();

    /// <summary>The game's prefabs are loaded first, as the game loads its content.</summary>
    public void Awake()
    {
        instance = this;
        m_prefabs.AddRange(GamePrefabs.Prefabs.FindAll(p => !m_prefabs.Contains(p)));
        m_nonNetViewPrefabs.AddRange(GamePrefabs.NonNetViewPrefabs.FindAll(p => !m_nonNetViewPrefabs.Contains(p)));
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        CreateObjects();
        RemoveObjects();
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        // A prefab added to the lists after Awake is found by name and kept.
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash)
            ?? m_nonNetViewPrefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null)
        {
            m_namedPrefabs[hash] = prefab;
        }
        return prefab;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    /// <summary>An object destroyed by itself leaves its ZDO, which then gets no new object.</summary>
    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
        m_noObject.Add(zdo);
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        Vector3 reference = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        Vector2s zone = ZoneSystem.GetZone(reference);
        Vector2s other = ZoneSystem.GetZone(point);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(other.x - zone.x) > area || Math.Abs(other.y - zone.y) > area;
    }

    /// <summary>Makes the object of a ZDO from its prefab; the new ZNetView takes this ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try
        {
            go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
        return go;
    }

    /// <summary>Removes a networked object: its ZDO is destroyed with it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>ZDOs in the active area that have no object meet CreateObject, which makes one from a known prefab.</summary>
    private void CreateObjects()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_tempZDOs.Clear();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (!m_instances.ContainsKey(zdo) && !m_noObject.Contains(zdo) && !OutsideActiveArea(zdo.GetPosition()))
            {
                m_tempZDOs.Add(zdo);
            }
        }
        foreach (ZDO zdo in m_tempZDOs)
        {
            if (zdo.IsValid() && !m_instances.ContainsKey(zdo))
            {
                CreateObject(zdo);
            }
            if (!m_instances.ContainsKey(zdo))
            {
                m_noObject.Add(zdo);
            }
        }
    }

    /// <summary>Objects whose ZDO was destroyed are removed.</summary>
    public void RemoveObjects()
    {
        m_tempZDOs.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (!kv.Key.IsValid())
            {
                m_tempZDOs.Add(kv.Key);
            }
        }
        foreach (ZDO zdo in m_tempZDOs)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null)
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }
}
