// Stand-in for Jotunn, written for this plug-in: CustomItem.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A mod's item: its prefab (given, or cloned from a game prefab by name), its ItemDrop and,
    /// when the config names ingredients, the recipe that crafts it.
    /// </summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public CustomRecipe Recipe { get; set; }
        public bool FixReference { get; set; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        /// <summary>Clones the game's prefab basePrefabName; ItemPrefab stays null when there is none.</summary>
        public CustomItem(string name, string basePrefabName)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            Apply(itemConfig);
        }

        private void Apply(ItemConfig config)
        {
            if (config == null || ItemDrop == null) return;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(config.Name)) shared.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) shared.m_description = config.Description;
            if (config.Icons != null && config.Icons.Length > 0) shared.m_icons = config.Icons;
            if (config.Requirements == null || config.Requirements.Length == 0) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + ItemPrefab.name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = config.Enabled;
            recipe.m_minStationLevel = config.MinStationLevel;
            Recipe = new CustomRecipe(recipe, true, true) { CraftingStation = config.CraftingStation, Requirements = config.Requirements };
        }
    }
}
