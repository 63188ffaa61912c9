// Stand-in for the game, written for this plug-in: SapCollector.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A sap extractor: its level is kept in its ZDO.</summary>
public class SapCollector : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level") : 0;
    }
}
