/*
 * Skill and ability score enumerations.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Splatform;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Eighteen skills in alphabetical order, with Acrobatics as the default.
    /// </summary>
    public enum Skill
    {
        Acrobatics,
        AnimalHandling,
        Arcana,
        Athletics,
        Deception,
        History,
        Insight,
        Intimidation,
        Investigation,
        Medicine,
        Nature,
        Perception,
        Performance,
        Persuasion,
        Religion,
        SleightOfHand,
        Stealth,
        Survival,
    }

    /// <summary>
    /// Six ability scores. STR is zero, so it is the default and the first index when a value is
    /// cast to an int.
    /// </summary>
    public enum Abil
    {
        STR,
        DEX,
        CON,
        INT,
        WIS,
        CHA,
    }
}
