// Stand-in for the game, written for this plug-in: Turret.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ballista: ammo in its ZDO ("ammo", "ammoType") is added by RPC_AddAmmo and used by each shot.</summary>
public class Turret : MonoBehaviour
{
    public int m_maxAmmo = 40;
    public float m_attackCooldown = 1f;
    public float m_viewDistance = 10f;
    public float m_horizontalAngle = 25f;
    public bool m_targetPlayers = true;
    public bool m_targetEnemies = true;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZNetView m_nview;
    private GameObject m_lastProjectile;
    private float m_attackTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
        }
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            UpdateAttack(Time.deltaTime);
        }
    }

    public int GetAmmo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("ammo") : 0;
    }

    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetAmmo() >= m_maxAmmo)
        {
            return;
        }
        m_nview.GetZDO().Set("ammo", GetAmmo() + 1);
        m_nview.GetZDO().Set("ammoType", name);
    }

    /// <summary>Shoots at the nearest enemy in view once the cooldown is over and there is ammo.</summary>
    public void UpdateAttack(float dt)
    {
        m_attackTimer += dt;
        if (m_attackTimer < m_attackCooldown || GetAmmo() <= 0)
        {
            return;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            bool wanted = character.IsPlayer() ? m_targetPlayers : m_targetEnemies;
            if (wanted && !character.IsDead() && Vector3.Distance(character.transform.position, transform.position) <= m_viewDistance)
            {
                m_attackTimer = 0f;
                ShootProjectile();
                return;
            }
        }
    }

    /// <summary>
    /// The stub spawns the ammo item's own object at the turret, where the game fires the
    /// projectile named by the ammo's attack.
    /// </summary>
    public void ShootProjectile()
    {
        string ammoName = m_nview.GetZDO().GetString("ammoType");
        AmmoType ammo = m_allowedAmmo.Find(a => a.m_ammo != null && a.m_ammo.name == ammoName);
        m_nview.GetZDO().Set("ammo", GetAmmo() - 1);
        m_lastProjectile = ammo != null && ammo.m_ammo != null ? Instantiate(ammo.m_ammo.gameObject, transform.position, transform.rotation) : null;
    }

    public class AmmoType
    {
        public ItemDrop m_ammo;
    }
}
