// Stand-in for the game, written for this plug-in: Menu.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The pause menu, with its Settings button.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;

    private void Awake()
    {
        instance = this;
        m_root = new GameObject("menu", typeof(RectTransform)).transform;
        m_root.SetParent(transform);
        m_root.gameObject.AddComponent<Canvas>();
        var settings = new GameObject("Settings", typeof(RectTransform));
        settings.transform.SetParent(m_root);
        settings.AddComponent<Button>().onClick.AddListener(OnSettings);
        settings.AddComponent<TextMeshProUGUI>().text = "Settings";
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
