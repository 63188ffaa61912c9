// Stand-in for the game, written for this plug-in: Plant.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Seconds this plant takes to grow: between m_growTime and m_growTimeMax, fixed per spot.</summary>
    public float GetGrowTime()
    {
        Vector3 p = transform.position;
        System.Random random = new System.Random((int)(p.x * 1000f) ^ ((int)(p.z * 1000f) << 1));
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)random.NextDouble());
    }

    /// <summary>Replaces the plant with one of its grown prefabs; returns the new object, or null when there is none.</summary>
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0)
        {
            return null;
        }
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        grown.transform.localScale = new Vector3(scale, scale, scale);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
        return grown;
    }
}
