// Stand-in for the game, written for this plug-in: SEMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The status effects on one character: added from ObjectDB's prototypes, ticked each frame, stopped when done.</summary>
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public HashSet<int> m_statusEffectsHashSet = new HashSet<int>();

    public SEMan(Character character, ZNetView nview)
    {
        // nview is dropped here; the game keeps it so that adding an effect on a character it does
        // not own goes through an RPC to the owner.
        m_character = character;
    }

    /// <summary>Adds the effect ObjectDB knows by that hash; one already on the character is kept (its time restarted with resetTime) and returned.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = -1)
    {
        if (nameHash == 0)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            return Refresh(existing, resetTime, itemLevel, skillLevel);
        }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prototype != null ? AddStatusEffect(prototype, resetTime, itemLevel, skillLevel, level) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            return Refresh(existing, resetTime, itemLevel, skillLevel);
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        m_statusEffectsHashSet.Add(se.NameHash());
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    private static StatusEffect Refresh(StatusEffect se, bool resetTime, int itemLevel, float skillLevel)
    {
        if (resetTime)
        {
            se.ResetTime();
        }
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        se = se != null ? GetStatusEffect(se.NameHash()) : null; // the listed copy of the same effect
        if (se == null || !m_statusEffects.Remove(se))
        {
            return false;
        }
        m_statusEffectsHashSet.Remove(se.NameHash());
        se.Stop();
        return true;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return m_statusEffectsHashSet.Contains(nameHash);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        if (!m_statusEffectsHashSet.Contains(nameHash))
        {
            return null;
        }
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    /// <summary>Ticks every effect by dt and stops and removes those whose time is up (zdo: the owner's ZDO).</summary>
    public void Update(ZDO zdo, float dt)
    {
        // zdo is ignored in this stub, while the game writes status effect data to the owner's ZDO
        // so other clients can see it.
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                RemoveStatusEffect(se, true);
            }
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Vector3 dir)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrRegen);
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(ref modifiers);
        }
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyFallDamage(baseDamage, ref damage);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyRaiseSkill(skill, ref value);
        }
    }
}
