// Stand-in for the game, written for this plug-in: Projectile.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each physics step moves the launched projectile by its velocity and gravity until its time to
/// live runs out. It hits the first living non-owner character near the new point; it never stops
/// at terrain. A hit deals the given hit data, or its own damage if none was given, spawns effects
/// and prefabs, and removes the projectile. Setup ignores hit noise, item and ammo.
/// </summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public GameObject m_visual;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_rayRadius = 0.3f;
    public Character m_owner;
    public bool m_didHit;

    private Vector3 m_vel;
    private HitData m_originalHitData;
    private Character m_pendingHit;

    public void Awake()
    {
    }

    /// <summary>Launches the projectile; the host's attacks and turrets call it.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (velocity.magnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(velocity.normalized);
        }
    }

    /// <summary>Flies on, and hits the first character it reaches.</summary>
    public void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Remove();
            return;
        }
        m_vel = m_vel + Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position + m_vel * dt;
        transform.position = pos;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead())
            {
                continue;
            }
            if (Vector3.Distance(c.GetCenterPoint(), pos) <= c.GetRadius() + m_rayRadius + c.GetHeight() * 0.5f)
            {
                m_pendingHit = c;
                OnHit(c.m_collider, pos, false, -m_vel.normalized);
                return;
            }
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        Character target = collider != null ? collider.GetComponentInParent<Character>() : m_pendingHit;
        m_pendingHit = null;
        if (target != null && !water)
        {
            HitData hit = m_originalHitData != null ? m_originalHitData : new HitData();
            if (m_originalHitData == null)
            {
                hit.m_damage = m_damage;
                if (m_owner != null)
                {
                    hit.SetAttacker(m_owner);
                }
            }
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_ranged = true;
            target.Damage(hit);
        }
        if (m_hitEffects != null)
        {
            m_hitEffects.Create(hitPoint, Quaternion.identity, null);
        }
        if (m_spawnOnHit != null)
        {
            UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        }
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            GameObject pick = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (pick != null)
            {
                UnityEngine.Object.Instantiate(pick, hitPoint, Quaternion.identity);
            }
        }
        Remove();
    }

    private void Remove()
    {
        Character.RemoveFromWorld(gameObject);
    }
}
