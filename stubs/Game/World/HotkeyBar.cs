// Stand-in for the game, written for this plug-in: HotkeyBar.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The hotbar: one element per slot of the player's first inventory row.</summary>
public class HotkeyBar : MonoBehaviour
{
    public List<ElementData> m_elements = new List<ElementData>();

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            UpdateIcons(Player.m_localPlayer);
        }
    }

    public void UpdateIcons(Player player)
    {
        while (m_elements.Count < 8)
        {
            var go = new GameObject("element" + m_elements.Count);
            go.transform.SetParent(transform);
            m_elements.Add(new ElementData { m_go = go });
        }
    }

    public class ElementData
    {
        public GameObject m_go;
    }
}
