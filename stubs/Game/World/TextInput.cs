// Stand-in for the game, written for this plug-in: TextInput.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The text box for naming a sign or a chest: RequestText opens it for a receiver.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;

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
    }

    public void Hide()
    {
        m_queuedSign = null;
    }
}
