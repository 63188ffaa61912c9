// Stand-in for Jotunn, written for this plug-in: SpawnConfig.
namespace Jotunn.Configs
{
    /// <summary>Where and when the world spawns a custom creature.</summary>
    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public float SpawnChance = 100f;
        public float SpawnInterval = 90f;
        public int MaxSpawned = 1;
        public int MinGroupSize = 1;
        public int MaxGroupSize = 1;
        public bool SpawnAtDay = true;
        public bool SpawnAtNight = true;
        public int MinLevel = 1;
        public int MaxLevel = 1;
        public bool HuntPlayer;
        public string RequiredGlobalKey = string.Empty;
        public float MinOceanDepth;
        public float MaxOceanDepth;
        public float MinAltitude = -1000f;
        public float MaxAltitude = 1000f;
    }
}
