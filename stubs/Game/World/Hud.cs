// Stand-in for the game, written for this plug-in: Hud.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The player's bars and food icons; Awake builds the objects it holds.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public RectTransform m_healthBarRoot;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public RectTransform m_foodBarRoot;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public List<string> m_loadingTips = new List<string>();
    public bool m_userHidden;
    public GameObject m_pieceSelectionWindow;

    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform);
        m_buildHud = new GameObject("BuildHud", typeof(RectTransform));
        m_buildHud.transform.SetParent(m_rootObject.transform);
        m_buildHud.SetActive(false);
        m_healthBarRoot = NewRect("HealthBar");
        m_staminaBar2Root = NewRect("StaminaBar");
        m_eitrBarRoot = NewRect("EitrBar");
        m_adrenalineBarRoot = NewRect("AdrenalineBar");
        m_foodBarRoot = NewRect("FoodBar");
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            RectTransform icon = NewRect("food" + i, m_foodBarRoot);
            m_foodIcons[i] = icon.gameObject.AddComponent<Image>();
            m_foodTime[i] = NewRect("time", icon).gameObject.AddComponent<TextMeshProUGUI>();
        }
    }

    private RectTransform NewRect(string name, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent != null ? parent : m_rootObject.transform);
        return go.GetComponent<RectTransform>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    }

    /// <summary>The build menu: the build key opens it in place mode, with a button for each piece of the tool's table;
    /// clicking one selects it and closes the menu.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool open = IsPieceSelectionVisible();
        if (player == null || !player.InPlaceMode())
        {
            if (open)
            {
                m_pieceSelectionWindow.SetActive(false);
            }
            return;
        }
        if (!ZInput.GetButtonDown("BuildMenu"))
        {
            return;
        }
        if (m_pieceSelectionWindow == null)
        {
            m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
            m_pieceSelectionWindow.transform.SetParent(transform);
            m_pieceSelectionWindow.AddComponent<Canvas>();
        }
        foreach (Transform old in m_pieceSelectionWindow.transform)
        {
            Destroy(old.gameObject);
        }
        foreach (GameObject prefab in player.m_buildPieces.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            RectTransform cell = NewRect(prefab.name, m_pieceSelectionWindow.transform);
            cell.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                player.SetSelectedPiece(piece);
                m_pieceSelectionWindow.SetActive(false);
            });
            NewRect("name", cell).gameObject.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(piece.m_name);
        }
        m_pieceSelectionWindow.SetActive(!open);
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }

    /// <summary>
    /// Does nothing in this stub, while the game's version flashes the stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash()
    {
    }
}
