// Stand-in for the game, written for this plug-in: FejdStartup.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The start menu: a character and a world are picked, then the game starts.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    public int m_profileIndex;
    public World m_world;

    public void Awake()
    {
        instance = this;
        m_mainMenu = new GameObject("MainMenu", typeof(RectTransform));
        m_mainMenu.transform.SetParent(transform);
    }

    public void Start()
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void OnCharacterStart()
    {
        m_profileIndex = Mathf.Clamp(m_profileIndex, 0, Math.Max(0, m_profiles.Count - 1));
    }

    public void OnWorldStart()
    {
        if (m_world != null)
        {
            ZNet.World = m_world;
        }
    }

    public void OnStartGame()
    {
        OnWorldStart();
        m_mainMenu.SetActive(false);
    }
}
