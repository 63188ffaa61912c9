// Stand-in for the game, written for this plug-in: AnimalAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimalAI : BaseAI
{
    protected Character m_target;

    /// <summary>Keeps the creature that hurt it as its target until that one dies.</summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_target != null && m_target.IsDead())
        {
            m_target = null;
        }
        return true;
    }

    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null)
        {
            m_target = attacker;
        }
    }

    public override Character GetTargetCreature()
    {
        return m_target;
    }
}
