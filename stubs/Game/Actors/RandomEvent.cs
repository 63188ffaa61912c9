// Stand-in for the game, written for this plug-in: RandomEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Describes an event; Clone is shallow, so copies share one spawn list.
/// </summary>
public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 60f;
    public float m_eventRange = 80f;
    public Heightmap.Biome m_biome;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos = Vector3.zero;
    public float m_time;

    public RandomEvent Clone()
    {
        return (RandomEvent)MemberwiseClone();
    }
}
