// Stand-in for the game, written for this plug-in: StatusEffect.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An effect on a character for a time (m_ttl seconds; 0 lasts until removed). SEMan clones the
/// prototype, calls Setup, then UpdateStatusEffect every frame and Stop when IsDone.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();
    public float m_time;
    public Character m_character;
    private int m_nameHash;
    private GameObject[] m_startEffectInstances;

    /// <summary>A live copy of this prototype, under the same name.</summary>
    public StatusEffect Clone()
    {
        StatusEffect copy = UnityEngine.Object.Instantiate(this);
        copy.name = name;
        copy.m_nameHash = NameHash();
        copy.m_startEffectInstances = null;
        return copy;
    }

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startEffects != null && m_startEffects.HasEffects() && character != null)
        {
            m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    /// <summary>
    /// The game's StatusEffect also creates its stop effects when it stops. This stub has no stop
    /// effects, so it only destroys the start-effect instances it made in Setup.
    /// </summary>
    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
        {
            foreach (GameObject go in m_startEffectInstances)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            m_startEffectInstances = null;
        }
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetDuration()
    {
        return m_time;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    /// <summary>The text under the effect's icon: the seconds (or minutes) left.</summary>
    public virtual string GetIconText()
    {
        if (m_ttl <= 0f)
        {
            return "";
        }
        float left = Mathf.Max(0f, GetRemaningTime());
        return left >= 60f ? Mathf.CeilToInt(left / 60f) + "m" : Mathf.CeilToInt(left) + "s";
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void SetAttacker(Character attacker)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }
}
