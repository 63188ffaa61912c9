// Stand-in for the game, written for this plug-in: Inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A grid of width x height slots holding items; stackable items of the same kind share a slot
/// up to their max stack size. Items are matched by their kind's name (m_shared.m_name).
/// </summary>
public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return Mathf.Max(0, m_width * m_height - m_inventory.Count);
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The first item of that kind name (or, with isPrefabName, of that prefab).</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    /// <summary>Ammunition of that ammo type, optionally only from the named prefab.</summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool ammo = type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable || type == ItemDrop.ItemData.ItemType.Consumable;
            if (ammo && item.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
            {
                return item;
            }
        }
        return null;
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    /// <summary>Nothing marks an item as cheated in this stand-in, so no inventory holds one.</summary>
    public bool AnyCheatedItem()
    {
        return false;
    }

    /// <summary>Hand items (weapons, tools, shields, torches, food) fill the grid from the top row, the rest from the bottom.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Consumable;
    }

    /// <summary>The first free slot, scanning rows from the top or from the bottom; (-1, -1) when full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>A stack of that kind, quality and world level with room left.</summary>
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>How many more items of that kind the existing stacks can take.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Whether that many (all of the item when stack is -1) fit onto free stacks and empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * maxStack;
        if (maxStack > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (other != item && other.IsSameType(item) && other.m_stack < maxStack)
                {
                    room += maxStack - other.m_stack;
                }
            }
        }
        return room >= stack;
    }

    /// <summary>Adds the item when all of it fits: onto free stacks of its kind first, the rest into an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item) || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        Place(item);
        Changed();
        return true;
    }

    /// <summary>Puts the item into that slot, or onto the stack there when it is of the same kind and has room.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || m_inventory.Contains(item) || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (there.IsSameType(item) && there.m_stack + item.m_stack <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Puts that many of the item into slot (x, y) when it is empty; with merge also onto a stack of the same kind there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height || m_inventory.Contains(item))
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            item.m_stack = amount;
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (merge && there.IsSameType(item) && there.m_stack + amount <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Adds a loaded item: its kind and drop prefab come from the prefab ObjectDB knows by that name
    /// hash. With keepPosition it stays in its saved slot when that is inside the grid and free;
    /// otherwise it takes an empty slot.
    /// </summary>
    public bool AddItem(int prefabHash, ItemDrop.ItemData item, bool keepPosition)
    {
        if (!AddLoaded(prefabHash, item, keepPosition))
        {
            return false;
        }
        Changed();
        return true;
    }

    private bool AddLoaded(int prefabHash, ItemDrop.ItemData item, bool keepPosition)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || item == null || m_inventory.Contains(item))
        {
            return false;
        }
        item.m_shared = drop.m_itemData.m_shared;
        item.m_dropPrefab = prefab;
        Vector2i pos = item.m_gridPos;
        if (!keepPosition || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
        {
            item.m_gridPos = FindEmptySlot(TopFirst(item));
            if (item.m_gridPos.x < 0)
            {
                return false;
            }
        }
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Adds that many fresh items of the prefab, in stacks of at most its max stack size, when they all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(drop.m_itemData, amount))
        {
            return false;
        }
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = NewItem(prefab, drop, Mathf.Min(amount, maxStack));
            amount -= item.m_stack;
            Place(item);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, worldLevelBased);
    }

    /// <summary>
    /// Makes items of the prefab with that name and adds them; with a position inside the grid the
    /// first stack goes there. Returns the item (or the stack) holding the last of them, or null when
    /// the prefab is unknown or nothing fit.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool worldLevelBased = false, bool keepPosition = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        bool atPosition = position.x >= 0 && position.y >= 0;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = NewItem(prefab, drop, Mathf.Min(stack, maxStack));
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_durability = item.GetMaxDurability();
            if (worldLevelBased)
            {
                item.m_worldLevel = Game.m_worldLevel;
            }
            stack -= item.m_stack;
            if (atPosition)
            {
                atPosition = false;
                if (AddItem(item, position))
                {
                    last = GetItemAt(position.x, position.y);
                    continue;
                }
                if (keepPosition)
                {
                    return null;
                }
            }
            if (!CanAddItem(item, item.m_stack))
            {
                break;
            }
            last = Place(item);
        }
        Changed();
        return last;
    }

    private static ItemDrop.ItemData NewItem(GameObject prefab, ItemDrop drop, int stack)
    {
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    /// <summary>Fills free stacks of the item's kind, then puts the rest into an empty slot; returns what holds the last of it. Room was checked before.</summary>
    private ItemDrop.ItemData Place(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData holder = null;
        int maxStack = item.m_shared.m_maxStackSize;
        if (maxStack > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (item.m_stack <= 0)
                {
                    break;
                }
                if (other.IsSameType(item) && other.m_stack < maxStack)
                {
                    int move = Mathf.Min(maxStack - other.m_stack, item.m_stack);
                    other.m_stack += move;
                    item.m_stack -= move;
                    holder = other;
                }
            }
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot(TopFirst(item));
            m_inventory.Add(item);
            holder = item;
        }
        return holder;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Takes that many off the item's stack, and the item itself when none are left.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    /// <summary>Takes that many items of the kind named, from as many stacks as it needs.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (Matches(item, name, itemQuality, worldLevelBased))
            {
                int take = Mathf.Min(item.m_stack, amount);
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>How many items of the kind named the inventory holds; with matchWorldLevel only those of the current world level or above.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality, matchWorldLevel))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return CountItems(name, -1, matchWorldLevel) > 0;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    /// <summary>Moves the whole item over from the other inventory, when it fits here.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    /// <summary>
    /// Moves that many of the item into slot (x, y): into an empty slot, onto a stack of the same
    /// kind, or swapping places within one inventory. Outside the grid it goes wherever it fits.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0)
        {
            return false;
        }
        amount = Mathf.Min(amount, item.m_stack);
        bool whole = amount == item.m_stack;
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            if (whole)
            {
                return MoveItemToThis(fromInventory, item);
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_equipped = false;
            if (!AddItem(part))
            {
                return false;
            }
            fromInventory.RemoveItem(item, amount);
            return true;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item)
        {
            return true;
        }
        if (there == null)
        {
            ItemDrop.ItemData moving = item;
            if (whole)
            {
                fromInventory.m_inventory.Remove(item);
            }
            else
            {
                moving = item.Clone();
                moving.m_stack = amount;
                moving.m_equipped = false;
                item.m_stack -= amount;
            }
            moving.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moving);
        }
        else if (there.IsSameType(item))
        {
            int move = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (move <= 0)
            {
                return false;
            }
            there.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack <= 0)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        else if (fromInventory == this && whole)
        {
            there.m_gridPos = item.m_gridPos;
            item.m_gridPos = new Vector2i(x, y);
        }
        else
        {
            return false;
        }
        if (fromInventory != this)
        {
            fromInventory.Changed();
        }
        Changed();
        return true;
    }

    /// <summary>Moves every item of the other inventory that fits here.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (CanAddItem(item, item.m_stack))
            {
                fromInventory.m_inventory.Remove(item);
                Place(item);
            }
        }
        fromInventory.Changed();
        Changed();
    }

    /// <summary>Takes over the other inventory whole, size and slots as they were, leaving it empty (a tombstone taking a dead player's items).</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    /// <summary>Writes the layout version, the item count (ushort), then each item's record.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            item.Save(pkg);
        }
    }

    /// <summary>
    /// Replaces the contents with a saved inventory. Each item takes its kind and drop prefab from
    /// the prefab ObjectDB knows by the saved hash (unknown ones are left out) and keeps its slot
    /// when that is free, else takes an empty one.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int prefabHash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            AddLoaded(prefabHash, item, true);
        }
        Changed();
    }

    /// <summary>Called after every change: updates the weight unless keepWeight, and calls m_onChanged unless silent.</summary>
    public void Changed(bool keepWeight = false, bool silent = false)
    {
        if (!keepWeight)
        {
            float weight = 0f;
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                weight += item.GetWeight();
            }
            m_totalWeight = weight;
        }
        if (!silent && m_onChanged != null)
        {
            m_onChanged();
        }
    }
}
