// Stand-in for the game, written for this plug-in: MineRock.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>A hit from a tool below m_minToolTier does nothing; the rest wears the health down, and at none left the object is gone.</summary>
    public void Damage(HitData hit)
    {
        if (m_health <= 0f || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        HitData.DamageTypes damage = hit.m_damage.Clone();
        damage.ApplyResistance(m_damageModifiers, out HitData.DamageModifier _);
        m_health -= damage.GetTotalDamage();
        if (m_health <= 0f)
        {
            DestroyNow();
        }
    }

    private void DestroyNow()
    {
        m_health = 0f;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
