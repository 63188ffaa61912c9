// Stand-in for the game, written for this plug-in: ShipControlls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ship's rudder; its user is kept in the ship's ZDO.</summary>
public class ShipControlls : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    public long GetUser()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;
    }
}
