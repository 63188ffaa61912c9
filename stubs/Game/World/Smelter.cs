// Stand-in for the game, written for this plug-in: Smelter.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A smelter or kiln: ore and fuel go in through RPCs; ore becomes the converted item over time while
/// there is fuel. Its state is kept in its ZDO.</summary>
public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    /// <summary>
    /// In this stub, progress toward the next product is counted here from frame time, so it is not
    /// kept in the ZDO and starts again at zero when the object is loaded again. The game's Smelter
    /// keeps its timers in the ZDO and catches up on time that passed while it was unloaded.
    /// </summary>
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        }
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse += OnAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse += OnAddFuel;
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || GetQueueSize() == 0 || (m_maxFuel > 0 && GetFuel() < m_fuelPerProduct))
        {
            return;
        }
        m_timer += Time.deltaTime;
        if (m_timer < m_secPerProduct)
        {
            return;
        }
        m_timer = 0f;
        ZDO zdo = m_nview.GetZDO();
        string ore = zdo.GetString("item0");
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++)
        {
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        }
        zdo.Set("item" + (queued - 1), "");
        zdo.Set("queued", queued - 1);
        if (m_maxFuel > 0)
        {
            zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        }
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion != null && conversion.m_to != null)
        {
            zdo.Set("SpawnOre", conversion.m_to.gameObject.name);
            zdo.Set("SpawnAmount", zdo.GetInt("SpawnAmount") + 1);
            if (!m_spawnStack)
            {
                RPC_EmptyProcessed(0L);
            }
        }
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && GetItemConversion(i.m_dropPrefab.name) != null);
        if (item == null || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null || GetQueueSize() >= m_maxOre)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || GetFuel() > m_maxFuel - 1)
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

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre)
        {
            return;
        }
        int queued = GetQueueSize();
        m_nview.GetZDO().Set("item" + queued, name);
        m_nview.GetZDO().Set("queued", queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
        }
    }

    private void RPC_EmptyProcessed(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt("SpawnAmount");
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetString("SpawnOre")) : null;
        Vector3 position = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; prefab != null && i < amount; i++)
        {
            Instantiate(prefab, position, Quaternion.identity);
        }
        zdo.Set("SpawnAmount", 0);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    }

    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued") : 0;
    }

    public int GetProcessedQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("SpawnAmount") : 0;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}
