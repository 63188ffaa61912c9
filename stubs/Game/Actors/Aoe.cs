// Stand-in for the game, written for this plug-in: Aoe.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public Character m_owner;

    private bool m_hitDone;
    private float m_age;

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>Hits everyone in the radius once, then waits out its time to live.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_age += fixedDeltaTime;
        if (!m_hitDone)
        {
            m_hitDone = true;
            List<Character> inRange = new List<Character>();
            // Hits characters once, found by distance alone; the game's Aoe gathers colliders by
            // physics overlap, can hit other objects and can repeat at its hit interval.
            Character.GetCharactersInRange(transform.position, m_radius, inRange);
            foreach (Character c in inRange)
            {
                if (c == null || c == m_owner || c.IsDead())
                {
                    continue;
                }
                HitData hit = new HitData();
                hit.m_damage = m_damage;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - transform.position).normalized;
                if (m_owner != null)
                {
                    hit.SetAttacker(m_owner);
                }
                c.Damage(hit);
            }
        }
        if (m_ttl > 0f && m_age >= m_ttl)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
