// Stand-in for Jotunn, written for this plug-in: CreatureManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' creatures: once the game's ZNetScene and ObjectDB are awake each creature's prefab is
    /// in ZNetScene, its drops are looked up and its spawns go into a spawn list that the game's
    /// spawn systems use. OnVanillaCreaturesAvailable is raised once, with the game's prefabs.
    /// </summary>
    public class CreatureManager
    {
        private static CreatureManager s_instance;
        public static CreatureManager Instance => s_instance ?? (s_instance = new CreatureManager());

        public static event Action OnVanillaCreaturesAvailable;

        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();
        private SpawnSystemList m_spawnList;
        private bool m_registered;

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature?.Prefab == null)
            {
                Logger.LogError("Can't add a creature without a prefab");
                return false;
            }
            if (Creatures.Any(c => c.Prefab.name == customCreature.Prefab.name))
            {
                Logger.LogWarning("Creature " + customCreature.Prefab.name + " was already added");
                return false;
            }
            Creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customCreature.Prefab, customCreature.FixReference));
            if (m_registered) Register(customCreature);
            return true;
        }

        /// <summary>The mods' spawn list; SpawnSystem's Awake adds it to every spawn system.</summary>
        internal SpawnSystemList SpawnList
        {
            get
            {
                if (m_spawnList == null)
                {
                    var holder = new GameObject("JotunnSpawnList");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    m_spawnList = holder.AddComponent<SpawnSystemList>();
                }
                return m_spawnList;
            }
        }

        internal void RegisterAll()
        {
            m_registered = true;
            foreach (CustomCreature creature in Creatures.ToList()) Register(creature);
        }

        private void Register(CustomCreature creature)
        {
            CreatureConfig config = creature.Config;
            if (config.DropConfigs.Length > 0)
            {
                CharacterDrop drop = creature.Prefab.GetComponent<CharacterDrop>();
                if (drop == null) drop = creature.Prefab.AddComponent<CharacterDrop>();
                drop.m_drops = config.DropConfigs.Select(Drop).Where(d => d != null).ToList();
            }
            foreach (SpawnConfig spawn in config.SpawnConfigs)
            {
                if (SpawnList.m_spawners.Any(s => s.m_name == spawn.Name && s.m_prefab == creature.Prefab)) continue;
                SpawnList.m_spawners.Add(Spawn(creature.Prefab, spawn));
            }
        }

        private static CharacterDrop.Drop Drop(DropConfig config)
        {
            GameObject item = PrefabManager.Instance.GetPrefab(config.Item);
            if (item == null)
            {
                Logger.LogWarning("Drop " + config.Item + " is not a prefab");
                return null;
            }
            return new CharacterDrop.Drop
            {
                m_prefab = item,
                m_amountMin = config.MinAmount,
                m_amountMax = config.MaxAmount,
                m_chance = config.Chance / 100f,
                m_levelMultiplier = config.LevelMultiplier,
            };
        }

        private static SpawnSystem.SpawnData Spawn(GameObject prefab, SpawnConfig config)
        {
            // Only these fields are copied. Jotunn's own spawn config also passes on tilt, forest
            // and spawn-radius settings, which this stub leaves at their defaults.
            return new SpawnSystem.SpawnData
            {
                m_name = config.Name,
                m_enabled = true,
                m_prefab = prefab,
                m_biome = config.Biome,
                m_spawnChance = config.SpawnChance,
                m_spawnInterval = config.SpawnInterval,
                m_maxSpawned = config.MaxSpawned,
                m_groupSizeMin = config.MinGroupSize,
                m_groupSizeMax = config.MaxGroupSize,
                m_spawnAtDay = config.SpawnAtDay,
                m_spawnAtNight = config.SpawnAtNight,
                m_minLevel = config.MinLevel,
                m_maxLevel = config.MaxLevel,
                m_huntPlayer = config.HuntPlayer,
                m_requiredGlobalKey = config.RequiredGlobalKey,
                m_minOceanDepth = config.MinOceanDepth,
                m_maxOceanDepth = config.MaxOceanDepth,
                m_minAltitude = config.MinAltitude,
                m_maxAltitude = config.MaxAltitude,
            };
        }

        internal static void InvokeOnVanillaCreaturesAvailable()
        {
            OnVanillaCreaturesAvailable.SafeInvoke();
        }
    }
}
