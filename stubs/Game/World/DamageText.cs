// Stand-in for the game, written for this plug-in: DamageText.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Floating damage numbers; each shown text is kept in m_shown.</summary>
public class DamageText : MonoBehaviour
{
    public static DamageText instance;

    public List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_shown.Add(type + ": " + text);
    }

    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus,
    }
}
