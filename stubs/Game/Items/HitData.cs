// Stand-in for the game, written for this plug-in: HitData.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one hit's damage per type, its flags and its attacker; DamageModifiers gives each type's
/// modifier and factor, and DamageTypes sums, scales and resists the amounts.
/// </summary>
public class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public short m_itemLevel;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The character whose network id is in m_attacker, or null.</summary>
    public Character GetAttacker()
    {
        if (m_attackerCharacter != null && m_attackerCharacter.GetZDOID() == m_attacker)
        {
            return m_attackerCharacter;
        }
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }
        return null;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalPhysicalDamage()
    {
        return m_damage.GetTotalPhysicalDamage();
    }

    public float GetTotalElementalDamage()
    {
        return m_damage.GetTotalElementalDamage();
    }

    /// <summary>Scales every damage type by the multiplier.</summary>
    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Self,
        Impact,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        /// <summary>Lays the pairs over these modifiers: each named type takes the pair's modifier, but an immunity or an ignored type stays.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                foreach (DamageType type in Enum.GetValues(typeof(DamageType)))
                {
                    if ((pair.m_type & type) != 0)
                    {
                        Set(type, Combine(GetModifier(type), pair.m_modifier));
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the game, which keeps a resistance or immunity against an incoming weakness and
        /// keeps VeryResistant over Resistant and VeryWeak over Weak, this stub takes any incoming
        /// modifier unless the current one is Ignore or Immune; e.g. Resistant then Weak ends Weak
        /// here.
        /// </summary>
        private static DamageModifier Combine(DamageModifier current, DamageModifier incoming)
        {
            if (current == DamageModifier.Ignore || incoming == DamageModifier.Ignore)
            {
                return current == DamageModifier.Ignore ? current : incoming;
            }
            if (current == DamageModifier.Immune)
            {
                return current;
            }
            return incoming;
        }

        private void Set(DamageType type, DamageModifier modifier)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = modifier; break;
                case DamageType.Slash: m_slash = modifier; break;
                case DamageType.Pierce: m_pierce = modifier; break;
                case DamageType.Chop: m_chop = modifier; break;
                case DamageType.Pickaxe: m_pickaxe = modifier; break;
                case DamageType.Fire: m_fire = modifier; break;
                case DamageType.Frost: m_frost = modifier; break;
                case DamageType.Lightning: m_lightning = modifier; break;
                case DamageType.Poison: m_poison = modifier; break;
                case DamageType.Spirit: m_spirit = modifier; break;
            }
        }

        /// <summary>The damage factor the modifier stands for.</summary>
        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalElementalDamage()
        {
            return m_fire + m_frost + m_lightning;
        }

        /// <summary>Every damage type together.</summary>
        public float GetTotalDamage()
        {
            return m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_chop + m_pickaxe + m_poison + m_spirit;
        }

        /// <summary>
        /// The game picks the significant modifier by which group (normal, resistant, weak, immune)
        /// took the most damage; this stub keeps the modifier furthest from a factor of 1, Immune
        /// first, so 1 blunt against VeryWeak outranks 100 slash against Resistant.
        /// </summary>
        public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Normal;
            m_blunt = Resist(m_blunt, modifiers.m_blunt, ref significantModifier);
            m_slash = Resist(m_slash, modifiers.m_slash, ref significantModifier);
            m_pierce = Resist(m_pierce, modifiers.m_pierce, ref significantModifier);
            m_chop = Resist(m_chop, modifiers.m_chop, ref significantModifier);
            m_pickaxe = Resist(m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
            m_fire = Resist(m_fire, modifiers.m_fire, ref significantModifier);
            m_frost = Resist(m_frost, modifiers.m_frost, ref significantModifier);
            m_lightning = Resist(m_lightning, modifiers.m_lightning, ref significantModifier);
            m_poison = Resist(m_poison, modifiers.m_poison, ref significantModifier);
            m_spirit = Resist(m_spirit, modifiers.m_spirit, ref significantModifier);
        }

        private static float Resist(float damage, DamageModifier modifier, ref DamageModifier significant)
        {
            if (damage <= 0f)
            {
                return damage;
            }
            if (modifier != DamageModifier.Ignore && Strength(modifier) > Strength(significant))
            {
                significant = modifier;
            }
            return damage * DamageModifiers.Factor(modifier);
        }

        private static float Strength(DamageModifier modifier)
        {
            return modifier == DamageModifier.Immune ? 10f : Mathf.Abs(DamageModifiers.Factor(modifier) - 1f);
        }
    }
}
