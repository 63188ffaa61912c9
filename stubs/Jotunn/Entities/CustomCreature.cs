// Stand-in for Jotunn, written for this plug-in: CustomCreature.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A mod's creature: its prefab (given, or cloned from a game creature by name), with the name,
    /// faction, drops and spawns of its config.
    /// </summary>
    public class CustomCreature
    {
        public GameObject Prefab { get; set; }
        public bool FixReference { get; set; }

        internal CreatureConfig Config;

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            FixReference = fixReference;
            Config = creatureConfig ?? new CreatureConfig();
            Character character = Prefab != null ? Prefab.GetComponent<Character>() : null;
            if (character == null) return;
            if (!string.IsNullOrEmpty(Config.Name)) character.m_name = Config.Name;
            if (Config.Faction.HasValue) character.m_faction = Config.Faction.Value;
        }

        /// <summary>Clones the game's creature basePrefabName; Prefab stays null when there is none.</summary>
        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false, creatureConfig)
        {
        }
    }
}
