// Stand-in for the game, written for this plug-in: RandEventSystem.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds at most one active event. It starts only through SetRandomEventByName, as a copy of the
/// named template, and clears once its time reaches its duration.
/// </summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_activeEvent;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void FixedUpdate()
    {
        UpdateRandomEvent(Time.fixedDeltaTime);
    }

    /// <summary>Runs the active event on and ends it when its time is up.</summary>
    public void UpdateRandomEvent(float dt)
    {
        if (m_activeEvent == null)
        {
            return;
        }
        m_activeEvent.m_time += dt;
        if (m_activeEvent.m_time >= m_activeEvent.m_duration)
        {
            m_activeEvent = null;
        }
    }

    public RandomEvent GetActiveEvent()
    {
        return m_activeEvent;
    }

    public bool HaveEvent(string name)
    {
        return m_events.Exists(e => e != null && e.m_name == name);
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent template = m_events.Find(e => e != null && e.m_name == name);
        if (template == null)
        {
            return;
        }
        m_activeEvent = template.Clone();
        m_activeEvent.m_pos = pos;
        m_activeEvent.m_time = 0f;
    }
}
