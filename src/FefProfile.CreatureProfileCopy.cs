/*
 * Stores a creature's stat block and derives its proficiency bonus, saving-throw bonuses and
 * printed challenge rating from the stored rating and modifiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // A creature's tabletop-style profile: saving throws, resistances,
    // immunities and alignment.
    public class FefProfile
    {
        public string Name;
        public CreatureType Type = CreatureType.Beast;
        public float Cr = 0.25f;
        public int[] Mods = new int[6];          // Abil order
        public readonly HashSet<Abil> SaveProfs = new HashSet<Abil>();
        /// <summary>
        /// Starts at 2 below rating 5 and rises by one every four ratings up to 7; rating 10 gives
        /// 4.
        /// </summary>
        public int Prof => Cr < 5 ? 2 : Cr < 9 ? 3 : Cr < 13 ? 4 : Cr < 17 ? 5 : Cr < 21 ? 6 : 7;
        /// <summary>
        /// Mods is indexed by the enum's value; modifier 3 with proficiency at rating 0.25 gives 5.
        /// </summary>
        public int SaveBonus(Abil a) => Mods[(int)a] + (SaveProfs.Contains(a) ? Prof : 0);
        public readonly HashSet<Dmg5> Resist = new HashSet<Dmg5>();
        public readonly HashSet<Dmg5> Immune = new HashSet<Dmg5>();
        public readonly HashSet<Dmg5> Vuln = new HashSet<Dmg5>();
        public readonly HashSet<Cond> CondImmune = new HashSet<Cond>();
        public string Alignment = "U";
        public bool Legendary;
        public bool MagicResistance;
        /// <summary>
        /// Ratings of 1 or more round to whole numbers, and lower ones fall into fractions, so
        /// 0.125 prints "1/8".
        /// </summary>
        public string CrText => Cr >= 1 ? Mathf.RoundToInt(Cr).ToString() : Cr >= .49f ? "1/2" : Cr >= .24f ? "1/4" : Cr >= .12f ? "1/8" : "0";
        public string TypeText => Type.ToString().ToLowerInvariant();
        public bool FromBestiary;
    }
}
