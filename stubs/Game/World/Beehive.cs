// Stand-in for the game, written for this plug-in: Beehive.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A beehive: its honey level is kept in its ZDO.</summary>
public class Beehive : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetHoneyLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level") : 0;
    }
}
