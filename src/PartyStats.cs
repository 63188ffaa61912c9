/*
 * Class name constants and weapon property bit flags.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static class PlayerClasses
    {
        /// <summary>
        /// These exact strings are compared as class ids, so changing a value changes which class
        /// matches.
        /// </summary>
        public const string Barbarian = "Barbarian";
        public const string Bard = "Bard";
        public const string Cleric = "Cleric";
        public const string Druid = "Druid";
        public const string Fighter = "Fighter";
        public const string Monk = "Monk";
        public const string Paladin = "Paladin";
        public const string Ranger = "Ranger";
        public const string Rogue = "Rogue";
        public const string Sorcerer = "Sorcerer";
        public const string Warlock = "Warlock";
        public const string Wizard = "Wizard";
        public const string Runesmith = "Runesmith";
    }

    /// <summary>
    /// Each member is a single bit, so properties combine with bitwise OR. For example, Finesse |
    /// Light is 1 + 128 = 129, and HasFlag(Light) is true for it.
    /// </summary>
    [Flags]
    public enum WProp
    {
        None = 0,
        Finesse = 1 << 0,
        Heavy = 1 << 1,
        Thrown = 1 << 2,
        Ranged = 1 << 3,
        Arcane = 1 << 4,
        Unarmed = 1 << 5,
        TwoHanded = 1 << 6,
        Light = 1 << 7,
        Reach = 1 << 8,
    }
}
