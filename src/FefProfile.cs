using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// One creature's 5e stat block: ability modifiers, save proficiencies,
    /// CR, creature type, alignment, and the resist/immune/vuln/condition-immune
    /// sets.
    /// </summary>
    public class FefProfile
    {
        public string Name;
        public CreatureType Type = CreatureType.Beast;
        /// <summary>
        /// A new profile defaults to a CR 1/4 beast.
        /// </summary>
        public float Cr = 0.25f;
        public string Alignment = "U";
        public bool Legendary;
        public bool MagicResistance;
        public bool FromBestiary;
        // 5e ability modifiers, indexed by Abil.
        public int[] Mods = new int[6];
        public readonly HashSet<Abil> SaveProfs = new HashSet<Abil>();
        public readonly HashSet<Dmg5> Resist = new HashSet<Dmg5>();
        public readonly HashSet<Dmg5> Immune = new HashSet<Dmg5>();
        public readonly HashSet<Dmg5> Vuln = new HashSet<Dmg5>();
        public readonly HashSet<Cond> CondImmune = new HashSet<Cond>();

        /// <summary>5e proficiency bonus from CR (+2 below CR 5 … +7 at CR 21+).</summary>
        public int Prof
        {
            // For example, CR 8 gives 3 and CR 1/4 gives 2.
            get
            {
                if (Cr < 5f)  return 2;
                if (Cr < 9f)  return 3;
                if (Cr < 13f) return 4;
                if (Cr < 17f) return 5;
                if (Cr < 21f) return 6;
                return 7;
            }
        }
        /// <summary>5e save modifier for an ability (modifier + proficiency if proficient).</summary>
        public int SaveBonus(Abil a) { return Mods[(int)a] + (SaveProfs.Contains(a) ? Prof : 0); }
        /// <summary>CR as 5e writes it (1/8, 1/4, 1/2, or the integer).</summary>
        public string CrText
        {
            get
            {
                // The thresholds sit just below 1/2, 1/4 and 1/8 to absorb float error. A value
                // between fractions takes the lower one, so 0.75 shows "1/2". RoundToInt rounds
                // halves to even: 1.5 shows "2", 2.5 shows "2".
                if (Cr >= 1f)    return Mathf.RoundToInt(Cr).ToString();
                if (Cr >= .49f)  return "1/2";
                if (Cr >= .24f)  return "1/4";
                if (Cr >= .12f)  return "1/8";
                return "0";
            }
        }
        /// <summary>Creature type, lower case, as 5e writes it (fey, fiend, beast…).</summary>
        public string TypeText { get { return Type.ToString().ToLowerInvariant(); } }
    }
}
