// Stand-in for the game, written for this plug-in: InventoryGrid.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
            go.SetActive(true);
            InventoryElement element = go.GetComponent<InventoryElement>() ?? go.AddComponent<InventoryElement>();
            m_elements.Add(element);
            int index = m_elements.Count - 1;
            go.name = "slot " + (index + 1); // Numbered in reading order: the first row is the hotbar's 1 to 8.
            (go.GetComponent<Button>() ?? go.AddComponent<Button>()).onClick.AddListener(() => OnLeftClick(index));
        }
        // Each slot shows its item's name and stack as text, in place of the icon.
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(i % m_width, i / m_width);
            TMP_Text text = m_elements[i].transform.Find("amount")?.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " " + item.m_stack : "");
            }
        }
    }

    /// <summary>A click on a slot selects it in the inventory window; with Shift held it moves the item.</summary>
    private void OnLeftClick(int index)
    {
        Vector2i pos = new Vector2i(index % m_width, index / m_width);
        InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Input.GetKey(KeyCode.LeftShift) ? Modifier.Move : Modifier.Select);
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
