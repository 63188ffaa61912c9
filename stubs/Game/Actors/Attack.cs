// Stand-in for the game, written for this plug-in: Attack.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public enum AttackType
    {
        Area,
        Horizontal,
        None,
        Projectile,
        TriggerProjectile,
        Vertical,
    }
}
