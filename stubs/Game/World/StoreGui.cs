// Stand-in for the game, written for this plug-in: StoreGui.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The trader's window: the open trader and the list of items on sale.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Trader m_trader;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_trader != null;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(true);
        }
    }

    public void Hide()
    {
        m_trader = null;
        if (m_rootPanel != null)
        {
            m_rootPanel.SetActive(false);
        }
    }
}
