// Stand-in for the game, written for this plug-in: EnvEntry.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An environment a biome can have, with its weight.</summary>
public class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
}
