// Stand-in for Jotunn, written for this plug-in: CustomItemConversion.
using Jotunn.Configs;

namespace Jotunn.Entities
{
    /// <summary>A conversion a station performs; lands in the station once the game's prefabs are there.</summary>
    public class CustomItemConversion
    {
        public CookingConversionConfig Config { get; }

        public CustomItemConversion(CookingConversionConfig config)
        {
            Config = config;
        }
    }
}
