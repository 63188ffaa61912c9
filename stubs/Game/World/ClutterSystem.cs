// Stand-in for the game, written for this plug-in: ClutterSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Grass and small plants; the stand-in places none.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public GameObject m_grassRoot;

    private void Awake()
    {
        instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform);
    }

    public void ClearAll()
    {
        if (m_grassRoot != null)
        {
            foreach (Transform child in m_grassRoot.transform)
            {
                Destroy(child.gameObject);
            }
        }
    }

    public class Clutter
    {
        public bool m_enabled = true;
        public bool m_instanced;
        public GameObject m_prefab;
        public int m_amount = 80;
        public Heightmap.Biome m_biome;
        public bool m_onUncleared = true;
        public bool m_snapToWater;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_fractalScale;
        public float m_fractalOffset;
        public float m_fractalTresholdMin = 0.5f;
        public float m_fractalTresholdMax = 1f;
    }
}
