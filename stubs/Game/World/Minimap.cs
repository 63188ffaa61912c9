// Stand-in for the game, written for this plug-in: Minimap.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The map: its pins, the explored area (cells of m_pixelSize metres) and the mode it shows.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public float m_pixelSize = 64f;
    public float m_exploreInterval = 2f;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public bool m_wasFocused;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;

    private TMP_Text m_biomeNameSmall;
    private float m_largeZoom = 0.1f;
    private float m_exploreTimer;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    public float LargeZoom
    {
        get { return m_largeZoom; }
        set { m_largeZoom = Mathf.Clamp(value, 0.01f, 1f); }
    }

    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform);
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform);
        m_largeRoot.SetActive(false);
        m_mapImageSmall = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        m_mapImageSmall.transform.SetParent(m_smallRoot.transform);
        m_mapImageLarge = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        m_mapImageLarge.transform.SetParent(m_largeRoot.transform);
        m_biomeNameSmall = new GameObject("biome", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_biomeNameSmall.transform.SetParent(m_smallRoot.transform);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateExplore(Time.deltaTime, player);
            m_biomeNameSmall.text = Localization.instance.Localize("$biome_" + Heightmap.FindBiome(player.transform.position).ToString().ToLower());
        }
    }

    private void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer > m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_mode == MapMode.Large;
    }

    /// <summary>
    /// Always false in this stub, unlike the game, where it can report true while text is being
    /// typed on the map.
    /// </summary>
    public static bool InTextInput()
    {
        return false;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private Vector2i Cell(Vector3 p)
    {
        return new Vector2i(Mathf.FloorToInt(p.x / m_pixelSize), Mathf.FloorToInt(p.z / m_pixelSize));
    }

    public void Explore(Vector3 p, float radius)
    {
        Vector2i center = Cell(p);
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        for (int x = -cells; x <= cells; x++)
        {
            for (int y = -cells; y <= cells; y++)
            {
                var cell = new Vector2i(center.x + x, center.y + y);
                Vector3 middle = new Vector3((cell.x + 0.5f) * m_pixelSize, 0f, (cell.y + 0.5f) * m_pixelSize);
                if (Utils.DistanceXZ(middle, p) <= radius)
                {
                    m_explored.Add(cell);
                }
            }
        }
    }

    public bool IsExplored(Vector3 worldPos)
    {
        return m_explored.Contains(Cell(worldPos));
    }

    /// <summary>
    /// In this stub save, isChecked, ownerID and author are ignored and only type, name and
    /// position are kept, while the game's pins store these too.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
        };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    /// <summary>Pins a location unless a pin of that type is already within a few metres; true when it was new.</summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 1f)
            {
                return false;
            }
        }
        AddPin(pos, type, name, true, false);
        if (showMap)
        {
            SetMapMode(MapMode.Large);
        }
        return true;
    }

    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }
}
