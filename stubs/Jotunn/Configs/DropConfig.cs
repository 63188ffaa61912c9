// Stand-in for Jotunn, written for this plug-in: DropConfig.
namespace Jotunn.Configs
{
    /// <summary>One drop of a custom creature; Chance is a percentage (0-100).</summary>
    public class DropConfig
    {
        public string Item;
        public int MinAmount = 1;
        public int MaxAmount = 1;
        public float Chance = 100f;
        public bool LevelMultiplier = true;
    }
}
