// Stand-in for the game, written for this plug-in: EnemyHud.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>Health bars over creatures: ShowHud keeps one entry per creature shown.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.ContainsKey(c))
        {
            m_huds[c] = new HudData();
        }
    }

    public Character GetActiveBoss()
    {
        foreach (KeyValuePair<Character, HudData> hud in m_huds)
        {
            if (hud.Key != null && hud.Key.IsBoss())
            {
                return hud.Key;
            }
        }
        return null;
    }

    public class HudData
    {
        public TMP_Text m_name;
    }
}
