// Stand-in for the game, written for this plug-in: SpawnSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each instance joins a shared list and checks its spawn lists only while the local player is in
/// its zone. Only creatures near the player count toward an entry's maximum. Persistent events,
/// required environments and event spawns are never checked. Levels rise one step at a time, at 10
/// percent per step unless the entry overrides it, wherever the spawn is.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>How far from the local player a group lands, and how far its kind counts toward m_maxSpawned.</summary>
    private const float c_spawnDistanceMin = 30f;
    private const float c_spawnDistanceMax = 50f;
    private const float c_nearbyRange = 80f;
    private readonly Dictionary<SpawnData, float> m_lastRoll = new Dictionary<SpawnData, float>();

    public void Awake()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    /// <summary>While the local player stands in this zone, rolls each entry once a spawn interval (the first roll when the
    /// player comes in): by its chance, at its time of day, with fewer than its max spawned near, a group of its size lands
    /// near the player where the ground is of its biome, altitude and ocean depth.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZoneSystem.instance == null || ZoneSystem.GetZone(player.transform.position) != ZoneSystem.GetZone(transform.position))
        {
            return;
        }
        foreach (SpawnSystemList list in m_spawnLists)
        {
            foreach (SpawnData critter in list.m_spawners)
            {
                float last;
                if (critter.m_prefab == null || !critter.m_enabled || critter.m_devDisabled || (m_lastRoll.TryGetValue(critter, out last) && Time.time - last < critter.m_spawnInterval))
                {
                    continue;
                }
                m_lastRoll[critter] = Time.time;
                if (UnityEngine.Random.Range(0f, 100f) >= critter.m_spawnChance || (EnvMan.IsDay() ? !critter.m_spawnAtDay : !critter.m_spawnAtNight)
                    || (critter.m_requiredGlobalKey.Length > 0 && !ZoneSystem.instance.GetGlobalKey(critter.m_requiredGlobalKey)))
                {
                    continue;
                }
                int near = 0;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (Utils.GetPrefabName(c.gameObject) == critter.m_prefab.name && Vector3.Distance(c.transform.position, player.transform.position) < c_nearbyRange)
                    {
                        near++;
                    }
                }
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(c_spawnDistanceMin, c_spawnDistanceMax);
                Vector3 point = player.transform.position + new Vector3(offset.x, 0f, offset.y);
                float altitude = ZoneSystem.instance.GetGroundHeight(point) - ZoneSystem.instance.m_waterLevel;
                if (near >= critter.m_maxSpawned || (WorldGenerator.instance.GetBiome(point) & critter.m_biome) == 0 || altitude < critter.m_minAltitude || altitude > critter.m_maxAltitude
                    || (critter.m_maxOceanDepth > 0f && (-altitude < critter.m_minOceanDepth || -altitude > critter.m_maxOceanDepth)))
                {
                    continue;
                }
                int group = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
                for (int i = 0; i < group; i++)
                {
                    Vector2 spread = UnityEngine.Random.insideUnitCircle * 3f;
                    Vector3 at = point + new Vector3(spread.x, 0f, spread.y);
                    at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
                    Spawn(critter, at, false);
                }
            }
        }
    }

    /// <summary>The chance in percent, per level, that a spawn comes one level higher.</summary>
    public static float GetLevelUpChance(Vector3 pos, SpawnData creature)
    {
        return creature != null && creature.m_overrideLevelupChance >= 0f ? creature.m_overrideLevelupChance : 10f;
    }

    /// <summary>Makes one creature of the entry at the point, at a rolled level.</summary>
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter == null || critter.m_prefab == null)
        {
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && critter.m_huntPlayer)
        {
            ai.SetHuntPlayer(true);
        }
        Character character = go.GetComponent<Character>();
        if (character != null && critter.m_maxLevel > 1)
        {
            int level = Mathf.Max(1, critter.m_minLevel);
            float chance = GetLevelUpChance(spawnPoint, critter);
            while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance)
            {
                level++;
            }
            if (level > 1)
            {
                character.SetLevel(level);
            }
        }
    }
}
