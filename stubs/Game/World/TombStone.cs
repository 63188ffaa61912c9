// Stand-in for the game, written for this plug-in: TombStone.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A grave: its owner's name and id are kept in its ZDO.</summary>
public class TombStone : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
            m_nview.GetZDO().Set("owner", ownerUID);
            m_nview.GetZDO().Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    }
}
