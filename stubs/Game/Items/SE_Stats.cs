// Stand-in for the game, written for this plug-in: SE_Stats.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A status effect that changes the character's numbers while it lasts.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    /// <summary>
    /// Nothing in this stub reads m_addArmor, m_maxMaxFallSpeed, m_jumpModifier, m_noiseModifier,
    /// m_stealthModifier or the run, jump, dodge and sneak stamina modifiers, while the game's
    /// SE_Stats applies them through further Modify overrides.
    /// </summary>
    public float m_addArmor;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_swimStaminaUseModifier;

    /// <summary>Heals the health up front at the start.</summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f && character != null)
        {
            character.Heal(m_healthUpFront, true);
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_swimStaminaUseModifier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    /// <summary>A modifier of -1 takes all fall damage away, -0.5 half of it.</summary>
    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage += baseDamage * m_fallDamageModifier;
        if (damage < 0f)
        {
            damage = 0f;
        }
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill != Skills.SkillType.None && (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill))
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill != Skills.SkillType.None && (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill))
        {
            value += value * m_raiseSkillModifier;
        }
    }
}
