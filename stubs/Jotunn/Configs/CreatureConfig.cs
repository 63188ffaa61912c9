// Stand-in for Jotunn, written for this plug-in: CreatureConfig.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    /// <summary>Name, faction, drops and spawns of a custom creature.</summary>
    public class CreatureConfig
    {
        public string Name;
        public Character.Faction? Faction;
        public DropConfig[] DropConfigs = new DropConfig[0];
        public SpawnConfig[] SpawnConfigs = new SpawnConfig[0];

        public void AddDropConfig(DropConfig dropConfig)
        {
            DropConfigs = new List<DropConfig>(DropConfigs) { dropConfig }.ToArray();
        }

        public void AddSpawnConfig(SpawnConfig spawnConfig)
        {
            SpawnConfigs = new List<SpawnConfig>(SpawnConfigs) { spawnConfig }.ToArray();
        }
    }
}
