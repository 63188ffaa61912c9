/*
 * Holds data-driven monster definitions: each FefMonsterDef carries stats, look, spawn settings
 * and a list of MonAbility entries, where each entry is an ability kind plus two numbers and a
 * string. El, Ab and Spawn change the def and return it, so calls can be chained on one instance.
 * Has, Get and All search the Abilities list by kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>One monster ability with its parameters.</summary>
    public class MonAbility
    {
        public MonAb Kind;
        public float A, B;
        public string S;

        public MonAbility(MonAb k, float a = 0f, float b = 0f, string s = null)
        {
            Kind = k;
            A = a;
            B = b;
            S = s;
        }
    }

    /// <summary>
    /// A data-driven FEF monster: a tinted clone of a vanilla creature with its stats, special
    /// abilities and spawn settings. The builder methods return the def itself, so they can be
    /// chained.
    /// </summary>
    public class FefMonsterDef
    {
        public string Id;
        public string Name;
        public string Cr = "1";

        public string Kind = "";
        public string Lore = "";

        public string[] Bases;
        public Character.Faction Faction = Character.Faction.ForestMonsters;
        public float Health = 100f;
        public float DamageMult = 1f;
        public float SpeedMult = 1f;
        public float Scale = 1f;
        public Color Tint = Color.white;
        public float Alpha = 1f;
        public Color Emission = Color.black;
        public string Mods = "";
        public string Element = "";
        public int SaveDC = 12;
        public List<MonAbility> Abilities = new List<MonAbility>();
        // Spawn
        public float SpawnChance = 10f;
        public float SpawnInterval = 900f;
        public int MaxSpawned = 1;
        public Heightmap.Biome Biome;
        public int GroupMin = 1, GroupMax = 1;
        public int MaxLevel = 3;
        public bool NightOnly;
        public string RequiredKey = "";
        public string[] Drops = new string[0];
        public bool HuntPlayer;
        public bool Sea;

        /// <summary>
        /// With Id "Wolf" this gives "FEF_Wolf" and Token gives "fef_mon_wolf"; Token throws if Id
        /// is null.
        /// </summary>
        public string PrefabName {get { return "FEF_" + Id; }}
        public string Token {get { return "fef_mon_" + Id.ToLowerInvariant(); }}
        public bool Has(MonAb k)
        {
            return Abilities.Any(a => a.Kind == k);
        }

        /// <summary>
        /// Duplicates are allowed, so this returns the earliest-added ability of that kind, or null
        /// when there is none.
        /// </summary>
        public MonAbility Get(MonAb k)
        {
            foreach (var a in Abilities)
            {
                if (a.Kind == k) return a;
            }

            return null;
        }

        /// <summary>
        /// Evaluated lazily: abilities added after this call still appear when the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<MonAbility> All(MonAb k)
        {
            return Abilities.Where(a => a.Kind == k);
        }

        public FefMonsterDef El(string element)
        {
            Element = element;
            return this;
        }

        /// <summary>
        /// Appends without checking for an existing entry of the same kind, so repeated calls
        /// stack.
        /// </summary>
        public FefMonsterDef Ab(MonAb k, float a = 0f, float b = 0f, string s = null)
        {
            Abilities.Add(new MonAbility(k, a, b, s));
            return this;
        }

        /// <summary>
        /// Every spawn field is overwritten, so omitted parameters reset earlier values; for
        /// example, GroupMax falls back to 1 unless gmax is passed again.
        /// </summary>
        public FefMonsterDef Spawn(Heightmap.Biome b, float chance, float interval, int max, bool night = false, int gmin = 1, int gmax = 1, int maxLevel = 3, bool hunt = false)
        {
            Biome = b;
            SpawnChance = chance;
            SpawnInterval = interval;
            MaxSpawned = max;
            NightOnly = night;
            GroupMin = gmin;
            GroupMax = gmax;
            MaxLevel = maxLevel;
            HuntPlayer = hunt;
            return this;
        }
    }
}
