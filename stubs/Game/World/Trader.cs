// Stand-in for the game, written for this plug-in: Trader.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A trader: the items on sale (those whose global key is set) are shown through StoreGui.</summary>
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (StoreGui.instance != null)
        {
            StoreGui.instance.Show(this);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public List<TradeItem> GetAvailableItems()
    {
        var items = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>
    /// This stub's trade item carries only a price and a global key; the game's trade item also
    /// names the item prefab and the stack size that is sold.
    /// </summary>
    public class TradeItem
    {
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }
}
