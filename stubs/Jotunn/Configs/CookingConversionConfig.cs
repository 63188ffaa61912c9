// Stand-in for Jotunn, written for this plug-in: CookingConversionConfig.
namespace Jotunn.Configs
{
    /// <summary>One cooking station conversion: FromItem becomes ToItem after CookTime seconds.</summary>
    public class CookingConversionConfig
    {
        public string Station = "piece_cookingstation";
        public string FromItem;
        public string ToItem;
        public float CookTime = 10f;
    }
}
