/*
 * Describes one monster as plain data that is filled in through chainable setters. Each builder
 * method writes some fields and returns the same instance, so a whole definition can be written as
 * one expression. Abilities are kind-plus-parameter records that are looked up by kind. Spawning
 * uses one primary rule set by Spawn, plus any extra MoreSpawn rules added by Also. BiomeStats
 * holds per-biome health overrides, which HealthIn reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// What A, B and S mean depends on Kind; the record itself does not check them.
    /// </summary>
    public class MonAbility
    {
        public MonAb Kind;
        public float A;        // radius / chance / count / aura ticks
        public float B;        // burst scale / bonus damage
        public string S;       // element override / effect prefab
        public MonAbility(MonAb k, float a = 0, float b = 0, string s = null) { Kind = k; A = a; B = b; S = s; }
    }

    // One of the fairy race's own monsters.
    public class FefMonsterDef
    {
        public string Cr = "1";
        public string Kind = "";         // what it is, for the bestiary line

        // The bestiary line under its name.
        public string Lore = "";
        public Character.Faction Faction = Character.Faction.ForestMonsters;
        public float Health = 100;
        public float DamageMult = 1;
        public float SpeedMult = 1;
        public float Scale = 1;
        public Color Tint = Color.white;
        public float Alpha = 1;
        public Color Emission = Color.black;
        public string Mods = "";
        public string Element = "";      // bonus damage type on every hit
        public int SaveDC = 12;
        public List<MonAbility> Abilities = new List<MonAbility>();
        public bool KeepCorpse;
        /// <summary>
        /// Get returns the first match in the order abilities were added, or null if there is none.
        /// All yields every match.
        /// </summary>
        public bool Has(MonAb k) => Abilities.Any(a => a.Kind == k);
        public MonAbility Get(MonAb k) { foreach (var a in Abilities) if (a.Kind == k) return a; return null; }
        public System.Collections.Generic.IEnumerable<MonAbility> All(MonAb k) => Abilities.Where(a => a.Kind == k);

        public FefMonsterDef El(string element) { Element = element; return this; }
        /// <summary>
        /// Appends without checking for duplicates, so the same kind can appear twice. Get then
        /// sees only the first entry, while All yields both.
        /// </summary>
        public FefMonsterDef Ab(MonAb k, float a = 0, float b = 0, string s = null) { Abilities.Add(new MonAbility(k, a, b, s)); return this; }

        // How often it walks into the world, how many may be out there,
        // and whether it hunts the player.
        public float SpawnChance = 10;
        public float SpawnInterval = 900;
        public int MaxSpawned = 1;
        public int GroupMin = 1;
        public int GroupMax = 1;
        public int MaxLevel = 3;
        public string RequiredKey = "";      // the world must carry this global key
        public string[] Drops = new string[0];
        public float AnimSpeed = 1;

        // Where it spawns. The defaults are the whole map.
        public float MinAltitude = -1000;
        public float MaxAltitude = 1000;
        public int SrdWalk = -1;
        public int SrdAttacks = 1;
        public bool NightOnly;              // a monster that only walks the dark.
        public bool HuntPlayer;
        public bool Sea;
        public bool DayOnly;
        public string Voice = "";
        public string DropIdles = "";

        public int LootTier;
        public int SrdFly = 0;
        public Color Recolor = new Color(0, 0, 0, 0);

        public readonly List<MoreSpawn> MoreSpawns = new List<MoreSpawn>();
        public readonly List<BiomeStat> BiomeStats = new List<BiomeStat>();
        public FefMonsterDef Alt(float min, float max) { MinAltitude = min; MaxAltitude = max; return this; }

        public FefMonsterDef Speed(int walk, int fly = 0, int attacks = 1)
        {
            SrdWalk = walk; SrdFly = fly; SrdAttacks = attacks; return this;
        }
        /// <summary>
        /// Clears NightOnly so the two flags are not both set. Spawn writes NightOnly again, so
        /// whichever of the two is called later decides that flag.
        /// </summary>
        public FefMonsterDef Day() { DayOnly = true; NightOnly = false; return this; }

        /// <summary>
        /// The first BiomeStat whose biome mask shares any bit with b wins, in the order InBiome
        /// added them. Only its Health is read here. With no match, the default Health is returned.
        /// </summary>
        public float HealthIn(Heightmap.Biome b)
        {
            var bs = BiomeStats.FirstOrDefault(x => (x.Biome & b) != 0);
            return bs == null ? Health : bs.Health;
        }
        public FefMonsterDef InBiome(Heightmap.Biome b, float health, float damageMult)
        {
            BiomeStats.Add(new BiomeStat { Biome = b, Health = health, DamageMult = damageMult }); return this;
        }
        /// <summary>
        /// Adds an extra spawn rule and leaves the primary spawn fields untouched. Its altitude
        /// limits belong to this rule alone.
        /// </summary>
        public FefMonsterDef Also(Heightmap.Biome b, float chance, float interval, int max, bool night = false, bool day = false,
            int gmin = 1, int gmax = 1, int maxLevel = 3, float minAlt = -1000f, float maxAlt = 1000f)
        {
            MoreSpawns.Add(new MoreSpawn
            {
                Biome = b,
                Chance = chance,
                Interval = interval,
                Max = max,
                NightOnly = night,
                DayOnly = day,
                GroupMin = gmin,
                GroupMax = gmax,
                MaxLevel = maxLevel,
                MinAltitude = minAlt,
                MaxAltitude = maxAlt
            });
            return this;
        }

        /// <summary>
        /// Overwrites the primary spawn fields. It does not touch altitude (set with Alt) or
        /// DayOnly (set with Day).
        /// </summary>
        public FefMonsterDef Spawn(Heightmap.Biome b, float chance, float interval, int max, bool night = false,
            int gmin = 1, int gmax = 1, int maxLevel = 3, bool hunt = false)
        {
            Biome = b; SpawnChance = chance; SpawnInterval = interval; MaxSpawned = max; NightOnly = night;
            GroupMin = gmin; GroupMax = gmax; MaxLevel = maxLevel; HuntPlayer = hunt; return this;
        }
        public FefMonsterDef Tier(int t) { LootTier = t; return this; }

        /// <summary>
        /// Both names are built from Id, so Id must be set before they are read. For example, Id
        /// "Wisp" gives "FEF_Wisp" and "fef_mon_wisp".
        /// </summary>
        public string PrefabName => "FEF_" + Id;
        public string Token => "fef_mon_" + Id.ToLowerInvariant();
        public string Id, Name;
        public string[] Bases;
        public string RaceBody;
        public float RunSpeed;
        public float WalkSpeed;
        public Heightmap.Biome Biome;

        public class MoreSpawn
        {
            public Heightmap.Biome Biome;
            public float Chance;
            public float Interval;
            public int Max;
            public bool NightOnly;
            public bool DayOnly;
            public int GroupMin = 1;
            public int GroupMax = 1;
            public int MaxLevel = 3;
            public float MinAltitude = -1000f;
            public float MaxAltitude = 1000f;
        }

        /// <summary>
        /// DamageMult defaults to 1, so an entry made without it leaves damage unscaled.
        /// </summary>
        public class BiomeStat
        {
            public Heightmap.Biome Biome;
            public float Health;
            public float DamageMult = 1f;
        }
    }
}
