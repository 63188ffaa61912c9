// Stand-in for Jotunn, written for this plug-in: PieceConfig.
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Name, icon, build table, category, station and costs of a custom piece.</summary>
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        /// <summary>The tool whose build table gets the piece: "Hammer", "Cultivator", "Hoe" or a table prefab name.</summary>
        public string PieceTable = string.Empty;
        public string Category = string.Empty;
        public string CraftingStation = string.Empty;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}
