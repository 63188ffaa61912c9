// Stand-in for the game, written for this plug-in: ZDOMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Holds every ZDO by id and by zone sector.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector;

    private readonly long m_sessionID;
    private uint m_nextUid = 1U;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
        instance = this;
    }

    public static long GetSessionID()
    {
        return instance != null ? instance.m_sessionID : 0L;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        RemoveFromSector(zdo);
        zdo.Invalidate();
    }

    /// <summary>Adds the ZDOs made from the prefab; true when the search is done (it is done in one call).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // In the game this search is spread over several calls, returning false until every sector
        // has been covered; here any index above zero is taken as already done.
        if (index > 0)
        {
            return true;
        }
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index = 1;
        return true;
    }

    internal void UpdateSector(ZDO zdo)
    {
        Vector2s sector = ZoneSystem.GetZone(zdo.GetPosition());
        if (sector != zdo.m_sector)
        {
            RemoveFromSector(zdo);
            zdo.m_sector = sector;
            AddToSector(zdo);
        }
    }

    private void AddToSector(ZDO zdo)
    {
        int index = ZoneSystem.SectorToIndex(zdo.m_sector.x, zdo.m_sector.y).Sector;
        if (index > 0)
        {
            if (m_objectsBySector[index] == null)
            {
                m_objectsBySector[index] = new List<ZDO>();
            }
            m_objectsBySector[index].Add(zdo);
        }
    }

    private void RemoveFromSector(ZDO zdo)
    {
        int index = ZoneSystem.SectorToIndex(zdo.m_sector.x, zdo.m_sector.y).Sector;
        if (index > 0 && m_objectsBySector[index] != null)
        {
            m_objectsBySector[index].Remove(zdo);
        }
    }
}
