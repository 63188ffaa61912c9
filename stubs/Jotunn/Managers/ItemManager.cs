// Stand-in for Jotunn, written for this plug-in: ItemManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' items, recipes, status effects and station conversions. Each time the game's ObjectDB
    /// wakes they land in it (items also in ZNetScene), then OnItemsRegistered is raised. What is
    /// added after that lands at once.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ?? (s_instance = new ItemManager());

        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
        internal readonly List<CustomItemConversion> ItemConversions = new List<CustomItemConversion>();
        private ObjectDB m_registeredDB;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogError("Can't add an item without a prefab and an ItemDrop");
                return false;
            }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning("Item " + customItem.ItemPrefab.name + " was already added");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            if (IsRegistered) Register(m_registeredDB, customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null || Recipes.Contains(customRecipe)) return false;
            Recipes.Add(customRecipe);
            if (IsRegistered) Register(m_registeredDB, customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null || StatusEffects.Any(s => s.StatusEffect == customStatusEffect.StatusEffect))
                return false;
            StatusEffects.Add(customStatusEffect);
            if (IsRegistered) Register(m_registeredDB, customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion?.Config == null) return false;
            ItemConversions.Add(itemConversion);
            if (IsRegistered) Register(itemConversion);
            return true;
        }

        /// <summary>A mod's item by prefab name; null for the game's own items.</summary>
        public CustomItem GetItem(string itemName)
        {
            return Items.FirstOrDefault(i => i.ItemPrefab.name == itemName);
        }

        private bool IsRegistered => m_registeredDB != null && m_registeredDB == ObjectDB.instance;

        /// <summary>Puts everything added into db (the game's ZNetScene must be awake), then raises OnItemsRegistered.</summary>
        internal void RegisterAll(ObjectDB db)
        {
            m_registeredDB = db;
            foreach (CustomItem item in Items.ToList()) Register(db, item);
            foreach (CustomRecipe recipe in Recipes.ToList()) Register(db, recipe);
            foreach (CustomStatusEffect effect in StatusEffects.ToList()) Register(db, effect);
            foreach (CustomItemConversion conversion in ItemConversions.ToList()) Register(conversion);
            OnItemsRegistered.SafeInvoke();
        }

        private static void Register(ObjectDB db, CustomItem item)
        {
            if (db.m_items.Contains(item.ItemPrefab)) return;
            db.m_items.Add(item.ItemPrefab);
            db.m_itemByHash[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
        }

        private static void Register(ObjectDB db, CustomRecipe customRecipe)
        {
            Recipe recipe = customRecipe.Recipe;
            if (db.m_recipes.Contains(recipe)) return;
            if (!string.IsNullOrEmpty(customRecipe.CraftingStation))
                recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(customRecipe.CraftingStation)?.GetComponent<CraftingStation>();
            if (customRecipe.Requirements.Length > 0) recipe.m_resources = Requirements(customRecipe.Requirements);
            db.m_recipes.Add(recipe);
        }

        private static void Register(ObjectDB db, CustomStatusEffect effect)
        {
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }

        private static void Register(CustomItemConversion conversion)
        {
            // Only cooking stations are handled here. Jotunn also registers conversions at
            // smelters, fermenters and incinerators.
            CookingConversionConfig config = conversion.Config;
            CookingStation station = PrefabManager.Instance.GetPrefab(config.Station)?.GetComponent<CookingStation>();
            ItemDrop from = PrefabManager.Instance.GetPrefab(config.FromItem)?.GetComponent<ItemDrop>();
            ItemDrop to = PrefabManager.Instance.GetPrefab(config.ToItem)?.GetComponent<ItemDrop>();
            if (station == null || from == null || to == null)
            {
                Logger.LogWarning($"Conversion {config.FromItem} -> {config.ToItem} at {config.Station}: a prefab is missing");
                return;
            }
            if (station.m_conversion.Any(c => c.m_from == from)) return;
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = config.CookTime });
        }

        /// <summary>The game's requirements for the given ingredients; an unknown item is logged and left out.</summary>
        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs)
            {
                ItemDrop item = PrefabManager.Instance.GetPrefab(config.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Logger.LogWarning("Requirement " + config.Item + " is not an item");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = config.Amount, m_amountPerLevel = config.AmountPerLevel, m_recover = config.Recover });
            }
            return list.ToArray();
        }
    }
}
