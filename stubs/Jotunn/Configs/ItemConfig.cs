// Stand-in for Jotunn, written for this plug-in: ItemConfig.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Name, description and icons of a custom item, and the recipe that crafts it.</summary>
    public class ItemConfig
    {
        public string Name;
        public string Description;
        public Sprite[] Icons;
        /// <summary>False leaves the recipe in ObjectDB but not craftable.</summary>
        public bool Enabled = true;
        public string CraftingStation = string.Empty;
        public int MinStationLevel = 1;
        public int Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            var list = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]) { requirementConfig };
            Requirements = list.ToArray();
        }
    }
}
