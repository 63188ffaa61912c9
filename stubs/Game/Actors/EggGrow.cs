// Stand-in for the game, written for this plug-in: EggGrow.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_updateInterval = 5f;

    private float m_age;
    private float m_timer;

    public void Update()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        m_timer += dt;
        if (m_timer >= m_updateInterval)
        {
            m_timer = 0f;
            GrowUpdate();
        }
    }

    /// <summary>Hatches into the grown prefab once the egg is old enough.</summary>
    public void GrowUpdate()
    {
        // This stub hatches on age alone, while the game's egg also has to be kept warm for it to
        // grow.
        if (m_grownPrefab == null || m_age < m_growTime)
        {
            return;
        }
        GameObject go = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character character = go.GetComponent<Character>();
        if (character != null && m_tamed)
        {
            character.SetTamed(true);
        }
        Character.RemoveFromWorld(gameObject);
    }
}
