// Stand-in for the game, written for this plug-in: MessageHud.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Messages shown to the player; each is kept in m_messages until the host drains them.</summary>
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public TMP_Text m_messageText;
    public Image m_messageIcon;
    public List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showTotal = false, bool force = false)
    {
        string line = Localization.instance.Localize(text);
        if (amount > 1)
        {
            line += " x" + amount;
        }
        m_messages.Add((type == MessageType.Center ? "[center] " : "[top-left] ") + line);
    }

    /// <summary>The messages shown since the last call; the host prints them.</summary>
    public List<string> DrainMessages()
    {
        var lines = new List<string>(m_messages);
        m_messages.Clear();
        return lines;
    }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}
