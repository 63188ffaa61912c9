// Stand-in for the game, written for this plug-in: WaterVolume.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A body of water: its surface is at the world's water level plus m_surfaceOffset (no waves).</summary>
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();
    public static float s_waterTime;

    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;
    public bool m_useGlobalWind = true;
    public float[] m_normalizedDepth = new float[4];
    public float m_oneDepth = -1f;

    private void Awake()
    {
        Instances.Add(this);
        DetectWaterDepth();
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    private void Update()
    {
        s_waterTime += Time.deltaTime;
        UpdateMaterials();
    }

    /// <summary>The depth at the four corners, normalized to 0..1 (m_forceDepth when it is set).</summary>
    public void DetectWaterDepth()
    {
        float depth = m_forceDepth >= 0f ? m_forceDepth : Mathf.Clamp01(((ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) - ZoneSystem.s_groundHeight) / 10f);
        for (int i = 0; i < m_normalizedDepth.Length; i++)
        {
            m_normalizedDepth[i] = depth;
        }
        m_oneDepth = depth;
    }

    public void SetupMaterial()
    {
        if (m_waterSurface != null && m_waterSurface.sharedMaterial != null)
        {
            m_waterSurface.sharedMaterial.SetFloat("_depth", m_oneDepth);
        }
    }

    public void UpdateMaterials()
    {
        if (m_waterSurface != null && m_waterSurface.sharedMaterial != null)
        {
            m_waterSurface.sharedMaterial.SetFloat("_WaterTime", s_waterTime);
        }
    }

    /// <summary>The normalized depth at a point: the four corner depths blended over the volume's 64 m square.</summary>
    public float Depth(Vector3 point)
    {
        if (m_oneDepth >= 0f)
        {
            return m_oneDepth;
        }
        Vector3 local = point - transform.position;
        float u = Mathf.Clamp01(local.x / 64f + 0.5f);
        float v = Mathf.Clamp01(local.z / 64f + 0.5f);
        float bottom = Mathf.Lerp(m_normalizedDepth[0], m_normalizedDepth[1], u);
        float top = Mathf.Lerp(m_normalizedDepth[3], m_normalizedDepth[2], u);
        return Mathf.Lerp(bottom, top, v);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return level + m_surfaceOffset;
    }
}
