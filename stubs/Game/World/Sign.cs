// Stand-in for the game, written for this plug-in: Sign.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A sign: its text is kept in its ZDO.</summary>
public class Sign : MonoBehaviour, TextReceiver
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("text") : "";
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("text", text);
        }
    }
}
