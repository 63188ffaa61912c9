// Stand-in for the game, written for this plug-in: HitData.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public struct DamageModPair
    {
    }
    public enum DamageModifier
    {
        Ignore,
        Immune,
        Normal,
        Resistant,
        SlightlyResistant,
        SlightlyWeak,
        VeryResistant,
        VeryWeak,
        Weak,
    }
    public struct DamageModifiers
    {
    }
    public enum DamageType
    {
        Blunt,
        Fire,
        Frost,
        Lightning,
        Pierce,
        Poison,
        Slash,
        Spirit,
    }
    public struct DamageTypes
    {
    }
    public enum HitType
    {
        Burning,
        Drowning,
        EnemyHit,
        Fall,
        Freezing,
        Impact,
        PlayerHit,
        Poisoned,
        Self,
        Undefined,
    }
}
