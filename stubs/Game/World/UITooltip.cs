// Stand-in for the game, written for this plug-in: UITooltip.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A tooltip: its topic and text are kept.</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}
