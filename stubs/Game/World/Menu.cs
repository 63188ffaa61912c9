// Stand-in for the game, written for this plug-in: Menu.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The pause menu.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("menu", typeof(RectTransform)).transform;
        m_root.SetParent(transform);
        m_root.gameObject.SetActive(false);
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (IsVisible())
            {
                Hide();
            }
            else
            {
                Show();
            }
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_root.gameObject.activeSelf;
    }

    public void Show()
    {
        m_root.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_root.gameObject.SetActive(false);
    }

    public void OnSettings()
    {
        var go = new GameObject("Settings");
        go.AddComponent<Valheim.SettingsGui.Settings>();
    }
}
