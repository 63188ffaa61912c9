// Stand-in for the game, written for this plug-in: Procreation.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every update interval, a tamed creature that is not hungry checks for another creature with the
/// same name, ignoring any "(Clone)" suffix, within partner range. If fewer than the maximum of its
/// kind are in check range, it rolls to become pregnant. After the pregnancy duration, a later
/// check spawns a tamed offspring behind it. Pregnancy is kept only in a local field.
/// </summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;

    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;
    private float m_pregnantSince = -1f;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_updateInterval)
        {
            m_timer = 0f;
            Procreate();
        }
    }

    /// <summary>A fed, tamed creature with a partner near may carry young, and later gives birth.</summary>
    public void Procreate()
    {
        if (m_character == null || !m_character.IsTamed() || (m_tameable != null && m_tameable.IsHungry()) || m_offspring == null)
        {
            return;
        }
        if (m_pregnantSince >= 0f)
        {
            if (Time.time - m_pregnantSince >= m_pregnancyDuration)
            {
                m_pregnantSince = -1f;
                GameObject young = UnityEngine.Object.Instantiate(m_offspring, transform.position - transform.forward * 2f, transform.rotation);
                Character child = young.GetComponent<Character>();
                if (child != null)
                {
                    child.SetTamed(true);
                }
            }
            return;
        }
        List<Character> near = new List<Character>();
        Character.GetCharactersInRange(transform.position, m_totalCheckRange, near);
        string kind = StripClone(gameObject.name);
        int same = 0;
        bool partner = false;
        foreach (Character c in near)
        {
            if (c == null || StripClone(c.gameObject.name) != kind)
            {
                continue;
            }
            same++;
            if (c != m_character && Vector3.Distance(c.transform.position, transform.position) <= m_partnerCheckRange)
            {
                partner = true;
            }
        }
        if (partner && same < m_maxCreatures && UnityEngine.Random.value <= m_pregnancyChance)
        {
            m_pregnantSince = Time.time;
        }
    }

    private static string StripClone(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}
