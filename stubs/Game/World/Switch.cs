// Stand-in for the game, written for this plug-in: Switch.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A part of a station that takes an item (fuel, ore): using it calls the station's handler, with no item chosen.</summary>
public class Switch : MonoBehaviour, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && m_onUse != null && m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }
}
