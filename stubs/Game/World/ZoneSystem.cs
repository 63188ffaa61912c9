// Stand-in for the game, written for this plug-in: ZoneSystem.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>The world's zones: the ground is the world generator's (s_groundHeight without one; the host may set it),
/// every zone is generated and loaded, and those in the active area around the local player get their terrain (a
/// heightmap with a collider); global keys and placed locations are kept.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public static float s_groundHeight = 32f;

    public const float c_ZoneSize = 64f;
    private const int c_WorldZones = 166;
    private const int c_SectorWidth = c_WorldZones * 2 + 1;
    internal const int SectorCount = c_SectorWidth * c_SectorWidth + 1;

    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public int m_solidRayMask = ~0;
    public GameObject m_zonePrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<int, List<LocationInstance>> m_locationIDCache = new Dictionary<int, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();
    public bool LocationsGenerated = true;
    public Coroutine m_generateLocationsCoroutine;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly HashSet<Vector2s> m_terrainZones = new HashSet<Vector2s>();

    private void Awake()
    {
        instance = this;
        Physics.groundHeight = GetGroundHeight;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            Physics.groundHeight = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        Vector2s center = GetZone(Player.m_localPlayer.transform.position);
        for (int x = -m_activeArea; x <= m_activeArea; x++)
        {
            for (int y = -m_activeArea; y <= m_activeArea; y++)
            {
                var zone = new Vector2s(center.x + x, center.y + y);
                if (m_terrainZones.Add(zone))
                {
                    // The ground is a slab up to the zone centre's height.
                    Vector3 pos = GetZonePos(zone);
                    var terrain = new GameObject("Terrain");
                    terrain.layer = LayerMask.NameToLayer("terrain");
                    terrain.transform.position = new Vector3(pos.x, GetGroundHeight(pos), pos.z);
                    terrain.AddComponent<Heightmap>().m_width = (int)c_ZoneSize;
                    BoxCollider box = terrain.AddComponent<BoxCollider>();
                    box.size = new Vector3(c_ZoneSize, 100f, c_ZoneSize);
                    box.center = new Vector3(0f, -50f, 0f);
                    // the zone's spawn system holds the spawn lists (it spawns nothing by itself here)
                    terrain.AddComponent<SpawnSystem>();
                }
            }
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    /// <summary>The sector index of a zone; 0 for a zone outside the world.</summary>
    public static SectorIndex SectorToIndex(int x, int y)
    {
        int sx = x + c_WorldZones;
        int sy = y + c_WorldZones;
        if (sx < 0 || sy < 0 || sx >= c_SectorWidth || sy >= c_SectorWidth)
        {
            return new SectorIndex(0);
        }
        return new SectorIndex(1 + sy * c_SectorWidth + sx);
    }

    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : s_groundHeight;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public float GetSolidHeight(Vector3 p)
    {
        return GetGroundHeight(p);
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    public bool IsZoneLoaded(Vector2s zoneID)
    {
        return SectorToIndex(zoneID.x, zoneID.y).Sector > 0;
    }

    public bool IsZoneGenerated(Vector2s zoneID)
    {
        return IsZoneLoaded(zoneID);
    }

    public bool IsActiveAreaLoaded()
    {
        return true;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return GetGlobalKey(key.ToString());
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }

    public IEnumerable<LocationInstance> GetLocationList()
    {
        return m_locationInstances.Values;
    }

    public bool ZoneHasLocation(Vector2s zone)
    {
        return m_locationInstances.ContainsKey(zone);
    }

    public bool CanSpawnLocationMidGame(Vector3 point)
    {
        return !ZoneHasLocation(GetZone(point));
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        float best = float.MaxValue;
        bool found = false;
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            if (location.m_location == null || location.m_location.m_prefabName != name)
            {
                continue;
            }
            float distance = Vector3.Distance(location.m_position, point);
            if (distance < best)
            {
                best = distance;
                closest = location;
                found = true;
            }
        }
        return found;
    }

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2s zone = GetZone(pos);
        if (!m_locationInstances.ContainsKey(zone))
        {
            m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        }
    }

    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool ghost = false)
    {
        if (location == null || !location.m_prefab.IsValid)
        {
            return null;
        }
        GameObject go = Instantiate(location.m_prefab.Asset, pos, rot);
        spawnedGhostObjects?.Add(go);
        return go;
    }

    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public struct SectorIndex
    {
        public SectorIndex(int sector)
        {
            Sector = sector;
        }

        public int Sector { get; private set; }
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_minDistanceFromSimilar;
        public float m_exteriorRadius = 10f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
    }
}
