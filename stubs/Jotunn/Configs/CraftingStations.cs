// Stand-in for Jotunn, written for this plug-in: CraftingStations.
namespace Jotunn.Configs
{
    /// <summary>Prefab names of the game's crafting stations, for ItemConfig.CraftingStation.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }
}
