// Stand-in for the game, written for this plug-in: Ragdoll.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lives for its time to live, counted from Start, or until DestroyNow is called first. It then
/// plays the remove effect, drops the loot list taken from the dying character's drops, and removes
/// itself. Setup ignores its colour arguments.
/// </summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    public Transform m_lootSpawnJoint;
    public Renderer m_mainModel;

    private Rigidbody[] m_bodies = new Rigidbody[0];
    private List<KeyValuePair<GameObject, int>> m_drops;
    private float m_age;
    private bool m_removed;

    public void Awake()
    {
        m_bodies = GetComponentsInChildren<Rigidbody>();
    }

    public void Start()
    {
        m_age = 0f;
    }

    public void Update()
    {
        m_age += Time.deltaTime;
        if (m_ttl > 0f && m_age >= m_ttl)
        {
            DestroyNow();
        }
    }

    /// <summary>Takes over the dying character's drops and gives the bodies its velocity.</summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        foreach (Rigidbody body in m_bodies)
        {
            if (body != null)
            {
                body.velocity = velocity;
            }
        }
        if (characterDrop != null)
        {
            m_drops = characterDrop.GenerateDropList();
            characterDrop.SetDropsEnabled(false);
        }
    }

    public Vector3 GetAverageBodyPosition()
    {
        if (m_bodies.Length == 0)
        {
            return transform.position;
        }
        Vector3 sum = Vector3.zero;
        int n = 0;
        foreach (Rigidbody body in m_bodies)
        {
            if (body != null)
            {
                sum += body.position;
                n++;
            }
        }
        return n > 0 ? sum / n : transform.position;
    }

    /// <summary>Removes the body now, with its effect, and leaves the drops where it lay.</summary>
    public void DestroyNow()
    {
        if (m_removed)
        {
            return;
        }
        m_removed = true;
        Vector3 pos = m_lootSpawnJoint != null ? m_lootSpawnJoint.position : GetAverageBodyPosition();
        if (m_removeEffect != null)
        {
            m_removeEffect.Create(pos, Quaternion.identity, null);
        }
        if (m_drops != null)
        {
            CharacterDrop.DropItems(m_drops, pos + Vector3.up * 0.75f, 0.5f);
        }
        Character.RemoveFromWorld(gameObject);
    }
}
