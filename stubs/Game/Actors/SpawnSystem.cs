// Stand-in for the game, written for this plug-in: SpawnSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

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

    public void Awake()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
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
