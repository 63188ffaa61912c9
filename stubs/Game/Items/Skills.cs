// Stand-in for the game, written for this plug-in: Skills.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public class Skill
    {
    }
    public class SkillDef
    {
    }
    public enum SkillType
    {
        All,
        Axes,
        Blocking,
        BloodMagic,
        Bows,
        Clubs,
        Crossbows,
        ElementalMagic,
        Knives,
        None,
        Pickaxes,
        Polearms,
        Spears,
        Swords,
        Unarmed,
    }
}
