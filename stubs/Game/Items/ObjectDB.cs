// Stand-in for the game, written for this plug-in: ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The item prefabs, recipes and status effects of the game, found by name and by hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    /// <summary>The game's item prefabs and Forsaken powers are loaded first, as the game loads its content.</summary>
    public void Awake()
    {
        instance = this;
        foreach (GameObject item in GamePrefabs.Items)
        {
            if (!m_items.Contains(item))
            {
                m_items.Add(item);
            }
        }
        foreach (StatusEffect power in GamePrefabs.Powers)
        {
            if (!m_StatusEffects.Contains(power))
            {
                m_StatusEffects.Add(power);
            }
        }
        UpdateRegisters();
    }

    /// <summary>Indexes by name hash every item prefab in m_items that is not indexed yet.</summary>
    public void UpdateRegisters()
    {
        foreach (GameObject item in m_items)
        {
            if (item == null)
            {
                continue;
            }
            int hash = item.name.GetStableHashCode();
            if (!m_itemByHash.ContainsKey(hash))
            {
                m_itemByHash.Add(hash, item);
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    /// <summary>The item prefab of that name hash; items put into m_items after Awake are indexed on the first miss.</summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) && item != null ? item : null;
    }

    /// <summary>The item prefabs of that type whose names start with the given text.</summary>
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> found = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith, StringComparison.Ordinal))
            {
                found.Add(drop);
            }
        }
        return found;
    }

    /// <summary>The recipe that makes an item of that kind.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }
}
