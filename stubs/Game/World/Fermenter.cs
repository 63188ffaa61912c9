// Stand-in for the game, written for this plug-in: Fermenter.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A fermenter: one item goes in (RPC_AddItem), ferments for m_fermentationDuration, and is tapped (RPC_Tap).</summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public bool m_hasRoof = true;
    public bool m_exposed;
    public string m_delayedTapItem = "";

    private const string ContentKey = "Content";
    private const string StartTimeKey = "StartTime";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_Tap", RPC_Tap);
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( " + GetStatus() + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (GetStatus() == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return AddItem(user, item);
    }

    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || GetItemConversion(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") == null)
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(name) == null)
        {
            return;
        }
        m_nview.GetZDO().Set(ContentKey, name);
        m_nview.GetZDO().Set(StartTimeKey, ZNet.instance.GetTime().Ticks);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready)
        {
            return;
        }
        m_delayedTapItem = GetContent();
        m_nview.GetZDO().Set(ContentKey, "");
        m_nview.GetZDO().Set(StartTimeKey, 0L);
        // The game's fermenter waits for a tap delay and plays effects before it spawns the
        // output. This stub calls DelayedTap at once.
        DelayedTap();
    }

    public void DelayedTap()
    {
        ItemConversion conversion = GetItemConversion(m_delayedTapItem);
        if (conversion != null && conversion.m_to != null)
        {
            Vector3 position = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
            for (int i = 0; i < conversion.m_producedItems; i++)
            {
                Instantiate(conversion.m_to.gameObject, position, Quaternion.identity);
            }
        }
    }

    public void DropAllItems()
    {
        string content = GetContent();
        ItemConversion conversion = GetItemConversion(content);
        if (conversion != null && conversion.m_from != null)
        {
            Instantiate(conversion.m_from.gameObject, transform.position + Vector3.up, Quaternion.identity);
        }
        m_nview.GetZDO().Set(ContentKey, "");
    }

    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(StartTimeKey);
        if (start == 0L)
        {
            return -1.0;
        }
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    /// <summary>
    /// This stub never returns Status.Exposed and never reads m_hasRoof or m_exposed. In the game,
    /// a fermenter without a roof reports Exposed and does not ferment.
    /// </summary>
    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid() || string.IsNullOrEmpty(GetContent()))
        {
            return Status.Empty;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private string GetContent()
    {
        return m_nview.GetZDO().GetString(ContentKey);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready,
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
