// Stand-in for the game, written for this plug-in: TerrainOp.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A terrain edit: when it wakes it is applied to the heightmaps it reaches, then it removes itself.</summary>
public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    private void Awake()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), heightmaps);
        foreach (Heightmap heightmap in heightmaps)
        {
            heightmap.GetAndCreateTerrainCompiler().ApplyOperation(this);
        }
        Destroy(gameObject);
    }

    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level)
            {
                radius = Mathf.Max(radius, m_levelRadius);
            }
            if (m_raise)
            {
                radius = Mathf.Max(radius, m_raiseRadius);
            }
            if (m_smooth)
            {
                radius = Mathf.Max(radius, m_smoothRadius);
            }
            return Mathf.Max(radius, m_paintRadius);
        }
    }
}
