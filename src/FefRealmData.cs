/*
 * Plain classes with fields only and no behaviour, each holding the values of one content entry.
 * Their field types (strings, string arrays, doubles, bools and nested lists) match what
 * RealmJson's accessors hand back. Entries nest: RCreature lists sit inside RBiome, and RQuality,
 * RDrink, RGame and RRumor lists sit inside RTavernGen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The realm content — locations, creatures, biomes, weather, culture, the tabletop sentences that read as
    // atmosphere — is read from JSON into these shapes.
    public class RCreature { public string Name; public string Id; public double Cr; }
    #region  world maps
    public class RBiome
    {
        public string Id; public string Name; public string Like; public string Anchor; public string Tree; public string Hazard; public string Env; public string Music; public string Kit;
        /// <summary>
        /// SetPieces starts as an empty array, so it can be read without a null check when nothing
        /// fills it; every other array here stays null until it is assigned.
        /// </summary>
        public string[] Ground; public string[] Arrive; public string[] Sights; public string[] Sounds; public string[] Smells; public string[] Trees; public string[] Rocks; public string[] Pick; public string[] SetPieces = new string[0];
        /// <summary>
        /// Both creature lists start empty rather than null, so callers can iterate or add to them
        /// on a fresh RBiome.
        /// </summary>
        public List<RCreature> Creatures = new List<RCreature>(); public List<RCreature> Night = new List<RCreature>();
        public double Water; public bool Lava; public bool Sea; public bool Stilts; public bool Plane;
    }

    public class RTime { public string Id; public string Name; public string Light; public string Mood; public string Tint; public double Frac; public bool Night; }
    public class RWeather { public string Id; public string Name; public string Env; public string Feel; public string Mech; public string[] Biomes; public string[] Not; }
    public class RAmb { public string Id; public string Name; public string Tone; public string First; public string Npc; public string Light; public string Music; public string[] Props; public string[] Tags; }

    /// <summary>A place in the world: where it can be, where it lies, what's in it, and how it may arrive for the party.</summary>
    public class RSite
    {
        public string Id; public string Kind; public string Name; public string Layout; public string Sig;
        /// <summary>
        /// Pop is the only array of numbers among these shapes; the rest are string arrays.
        /// </summary>
        public string[] Biomes; public string[] Key; public string[] Roles; public bool Sea; public bool LockOnly; public double[] Pop; public double Wall;
    }

    #endregion  world maps
    #region  content
    public class RKind { public string Id; public string Name; }

    public class RCulture
    {
        public string[] A, B;
        public string[] M, F, S;
    }

    public class RHook { public string T; public string[] Tags; }
    public class RFaction { public string N; public string D; }
    public class RDrink { public string N; public string P; public string E; }
    public class RGame { public string N; public string R; }
    public class RRumor { public string T; public string Truth; }
    public class RQuality
    {
        public string Id, Name, Room, Meal, Ale, Note;
    }
    public class RTavernGen
    {
        public string[] Forms, Keepers, Patrons;
        public string[] Events, Trouble, Features, Songs;
        /// <summary>
        /// Unlike RBiome's creature lists, these lists have no initializer and are null until
        /// assigned.
        /// </summary>
        public List<RQuality> Quality;
        public List<RDrink> Drinks, Food;
        public List<RGame> Games;
        public List<RRumor> Rumors;
    }
    #endregion  content
    #region  kits
    public class RKit
    {
        public string Name;
        /// <summary>
        /// Every kit part is held as a single string.
        /// </summary>
        public string Wall, Floor, Roof, Ridge, Door, Pole, Beam, Stair, Fence, Palisade, Gate;
    }
    #endregion  kits
}
