// Stand-in for the game, written for this plug-in: LevelEffects.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scales the model per level and shows the setup's object; unlike the game, it never recolours
/// m_mainRender.
/// </summary>
public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public float m_scale = 1f;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    private Character m_character;

    public void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character != null)
        {
            SetupLevelVisualization(m_character.GetLevel());
        }
    }

    /// <summary>Scales the model and shows the extra object of the level's setup.</summary>
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups == null || m_levelSetups.Count < level - 1)
        {
            return;
        }
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject != null)
        {
            setup.m_enableObject.SetActive(true);
        }
    }
}
