// Stand-in for the game, written for this plug-in: Catapult.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A catapult: each shot launches its projectile prefab.</summary>
public class Catapult : MonoBehaviour
{
    public GameObject m_projectile;

    private Projectile m_lastProjectile;

    public void ShootProjectile()
    {
        GameObject go = m_projectile != null ? Instantiate(m_projectile, transform.position + Vector3.up, transform.rotation) : null;
        m_lastProjectile = go != null ? go.GetComponent<Projectile>() : null;
    }
}
