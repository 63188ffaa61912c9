// Stand-in for the game, written for this plug-in: WearNTear.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A building piece's health, kept in its ZDO; it is removed when the health runs out.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public float m_healthPercentage = 1f;
    public float m_lastRepair;
    public bool m_noSupportWear = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return 1f;
        }
        m_healthPercentage = Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
        return m_healthPercentage;
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealthPercentage() >= 1f)
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_lastRepair = Time.time;
        return true;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Remove();
        }
    }

    /// <summary>Takes the piece out of the world, as breaking it does.</summary>
    public void Remove(bool blockDrop = false)
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}
