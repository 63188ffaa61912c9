// Stand-in for the game, written for this plug-in: TextInput.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The text box for naming a sign or a chest: RequestText opens it for a receiver, Submit hands the
/// text to the receiver.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public string m_topic = "";

    private TextReceiver m_queuedSign;
    private int m_charLimit;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_queuedSign != null;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    public void Submit(string text)
    {
        TextReceiver sign = m_queuedSign;
        Hide();
        if (sign != null)
        {
            sign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        }
    }

    public void Hide()
    {
        m_queuedSign = null;
    }
}
