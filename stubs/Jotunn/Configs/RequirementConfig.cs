// Stand-in for Jotunn, written for this plug-in: RequirementConfig.
namespace Jotunn.Configs
{
    /// <summary>One ingredient of a recipe or a piece, by item prefab name.</summary>
    public class RequirementConfig
    {
        public string Item = string.Empty;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
