// Stand-in for the game, written for this plug-in: RuneStone.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A stone with a text: reading it shows the text.</summary>
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_label = "";
    public string m_text = "";

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        character.Message(MessageHud.MessageType.Center, m_label.Length > 0 ? m_label + ": " + m_text : m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
