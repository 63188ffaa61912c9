// Stand-in for the game, written for this plug-in: InventoryElement.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One cell of an inventory grid on screen.</summary>
public class InventoryElement : MonoBehaviour
{
    public UITooltip m_tooltip;
    public Image m_equiped;
}
