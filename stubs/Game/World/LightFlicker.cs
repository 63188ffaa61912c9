// Stand-in for the game, written for this plug-in: LightFlicker.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this stub it only records the light's starting intensity and position; the game's component
/// also varies the light over time.
/// </summary>
public class LightFlicker : MonoBehaviour
{
    public Light m_light;
    public float m_baseIntensity = 1f;
    public Vector3 m_basePosition = Vector3.zero;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_basePosition = transform.localPosition;
        if (m_light != null)
        {
            m_baseIntensity = m_light.intensity;
        }
    }
}
