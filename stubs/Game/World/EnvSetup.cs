// Stand-in for the game, written for this plug-in: EnvSetup.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A weather environment.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public GameObject[] m_psystems;
    public float m_windMin;
    public float m_windMax = 1f;
}
