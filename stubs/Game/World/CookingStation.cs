// Stand-in for the game, written for this plug-in: CookingStation.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A cooking station: raw items go into slots ("slot0".."slotN" in its ZDO), cook for m_cookTime
/// and are taken off done.</summary>
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[4];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public Switch m_addFuelSwitch;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
    }

    /// <summary>
    /// Once an item is done, its slot here only keeps the cooked item's name. Unlike the game,
    /// which burns food left too long into an overcooked item, this stub never changes a done item
    /// again.
    /// </summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || (m_requireFire && !IsFireLit()))
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            ItemConversion conversion = GetItemConversion(item);
            if (conversion == null)
            {
                continue;
            }
            float cooked = zdo.GetFloat("slot" + i) + Time.deltaTime;
            zdo.Set("slot" + i, cooked);
            if (cooked > conversion.m_cookTime && conversion.m_to != null)
            {
                zdo.Set("slot" + i, conversion.m_to.gameObject.name);
                zdo.Set("slot" + i, 0f);
            }
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && OnInteract(user);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return OnUseItem(user, item);
    }

    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
            return true;
        }
        return false;
    }

    /// <summary>
    /// This stub accepts raw items whether or not a fire is lit. The game's station turns items
    /// away when m_requireFire is set and the fire is out. Here the fire only gates cooking
    /// progress in Update.
    /// </summary>
    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null || GetFreeSlot() < 0)
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || m_fuelItem == null || GetFuel() > m_maxFuel - 1)
        {
            return false;
        }
        ItemDrop.ItemData fuel = item ?? user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null || fuel.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0)
        {
            m_nview.GetZDO().Set("slot" + slot, itemName);
            m_nview.GetZDO().Set("slot" + slot, 0f);
        }
    }

    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            string item = m_nview.GetZDO().GetString("slot" + i);
            if (IsItemDone(item))
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                if (prefab != null)
                {
                    Instantiate(prefab, userPoint + Vector3.up, Quaternion.identity);
                }
                m_nview.GetZDO().Set("slot" + i, "");
                amount--;
            }
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
        }
    }

    private bool IsItemDone(string itemName)
    {
        return !string.IsNullOrEmpty(itemName) && m_conversion.Exists(c => c.m_to != null && c.m_to.gameObject.name == itemName);
    }

    public int GetFreeSlot()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return -1;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i) == "")
            {
                return i;
            }
        }
        return -1;
    }

    public bool HaveDoneItem()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (IsItemDone(m_nview.GetZDO().GetString("slot" + i)))
            {
                return true;
            }
        }
        return false;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    }

    /// <summary>Lit when a burning fireplace is within 2 m, or when its own fuel burns.</summary>
    public bool IsFireLit()
    {
        if (m_useFuel)
        {
            return GetFuel() > 0f;
        }
        return Fireplace.IsBurningNear(transform.position, 2f);
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}
