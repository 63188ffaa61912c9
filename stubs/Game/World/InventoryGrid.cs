// Stand-in for the game, written for this plug-in: InventoryGrid.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The grid of an inventory on screen: one element per slot, made from m_elementPrefab.</summary>
public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    private Inventory m_inventory;
    private int m_width;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null)
        {
            return;
        }
        m_width = m_inventory.GetWidth();
        int count = m_width * m_inventory.GetHeight();
        Transform parent = m_gridRoot != null ? m_gridRoot : transform;
        while (m_elements.Count < count)
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, parent) : new GameObject("element", typeof(RectTransform));
            go.transform.SetParent(parent);
            InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
            m_elements.Add(element);
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop,
    }
}
