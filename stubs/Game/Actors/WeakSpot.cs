// Stand-in for the game, written for this plug-in: WeakSpot.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
    }
}
