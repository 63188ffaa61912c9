// Stand-in for the game, written for this plug-in: UITooltip.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A tooltip: its text is kept.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_text = text;
    }
}
