// Stand-in for Jotunn, written for this plug-in: LocationConfig.
namespace Jotunn.Configs
{
    /// <summary>Where and how often the world generator places a custom location.</summary>
    public class LocationConfig
    {
        public Heightmap.Biome Biome;
        public int Quantity;
        public bool Priotized;
        public float ExteriorRadius = 10f;
        public bool ClearArea;
        public bool RandomRotation = true;
        public float MinAltitude = -1000f;
        public float MaxAltitude = 1000f;
        public float MinDistanceFromSimilar;
    }
}
