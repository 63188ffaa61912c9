/*
 * Loads a JSON document embedded in the assembly into static tables, then answers lookups by id.
 * The tables cover biomes, times, weather, ambiance, site kinds, sites, cultures, name pools,
 * hooks, factions, tavern data and building kits. Ensure is the lazy entry point: on its first
 * call it reads the resource text with ReadEmbedded, hands it to Load, and records any exception's
 * message in LoadError. Load parses the root object with RealmJson and reassigns each static field
 * in section order. Until Ensure or Load has run, every table is null and the lookups return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static class FefRealmData
    {
        // ---- model -------------------------------------------------------

        public static List<RBiome> Biomes;
        public static List<RTime> Times;
        public static List<RWeather> Weather;
        public static List<RAmb> Ambiance;
        public static List<RKind> Kinds;
        public static List<RSite> Sites;
        /// <summary>
        /// Keyed by the property names of the CULTURES object, so a repeated name keeps the last
        /// value written.
        /// </summary>
        public static Dictionary<string, RCulture> Cultures;
        /// <summary>
        /// Filled from the BIOME_CULTURE object; each key maps to that property's string array.
        /// </summary>
        public static Dictionary<string, string[]> BiomeCulture;

        public static string[] Races, Traits, Wants, Secrets, Complications,
            PlaceSecrets, Landmarks, Omens, Relics, Rewards, Treasure;
        public static string[] TavernA, TavernB;
        public static List<RHook> Hooks;
        public static List<RFaction> Factions;
        public static Dictionary<string, string> BuildDesc;
        public static Dictionary<string, string> PropPrefabs;
        public static Dictionary<string, RKit> Kits;
        public static RTavernGen TavernGen;

        /// <summary>
        /// Null after a successful load; after Ensure catches a failure it holds the exception
        /// message.
        /// </summary>
        public static string LoadError;
        /// <summary>
        /// True only once Biomes has been assigned and no error is recorded.
        /// </summary>
        public static bool Loaded => Biomes != null && LoadError == null;

        // idempotent, lazy
        public static bool Ensure()
        {
            // A non-null Biomes marks that an attempt has already run. The catch below sets Biomes
            // even on failure, so a failed load is never retried and later calls keep returning
            // false.
            if (Biomes != null) return LoadError == null;
            // If Load throws partway, fields assigned before the failure keep their new values and
            // the rest keep their old ones.
            try { Load(ReadEmbedded()); }
            catch (Exception e) { LoadError = e.Message; Biomes = Biomes ?? new List<RBiome>(); Jotunn.Logger.LogWarning("Realm Forge: data failed to load: " + e); }
            return LoadError == null;
        }

        public static string ReadEmbedded()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            // The name is matched by case-insensitive suffix because manifest resource names carry
            // a namespace and folder prefix; the first match wins.
            string name = a.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("realmgen-data.json", StringComparison.OrdinalIgnoreCase));
            // Through Ensure, this message becomes LoadError.
            if (name == null) throw new System.Exception("realmgen-data.json is not embedded in the DLL");
            using (Stream s = a.GetManifestResourceStream(name))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Parses the whole document and fills the tables in section order, so callers see the
        /// later tables only after the earlier sections have parsed.
        /// </summary>
        public static void Load(string json)
        {
            // The `as` cast turns any top-level value other than a JSON object into null, which
            // the next line rejects.
            Dictionary<string, object> root = RealmJson.Parse(json) as Dictionary<string, object>;
            if (root == null) throw new System.Exception("realmgen-data.json: not an object");
            // Cleared before any table is filled, so a direct Load that succeeds also makes Loaded
            // true again after an earlier failure.
            LoadError = null;

            // ---- BIOMES ----
            Biomes = RealmJson.L(root, "BIOMES").Select(o =>
            {
                RBiome b = new RBiome
                {
                    Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name"), Like = RealmJson.S(o, "like"),
                    Anchor = RealmJson.S(o, "anchor"), Tree = RealmJson.S(o, "tree"), Hazard = RealmJson.S(o, "hazard"),
                    Env = RealmJson.S(o, "env"), Music = RealmJson.S(o, "music"), Kit = RealmJson.S(o, "kit"),
                    Ground = RealmJson.SA(o, "ground"), Arrive = RealmJson.SA(o, "arrive"), Sights = RealmJson.SA(o, "sights"), Sounds = RealmJson.SA(o, "sounds"), Smells = RealmJson.SA(o, "smells"),
                    Trees = RealmJson.SA(o, "trees"), Rocks = RealmJson.SA(o, "rocks"), Pick = RealmJson.SA(o, "pick"),
                    Water = RealmJson.D(o, "water", 0), Lava = RealmJson.B(o, "lava"), Sea = RealmJson.B(o, "sea"),
                    Stilts = RealmJson.B(o, "stilts"), Plane = RealmJson.B(o, "plane")
                };
                // Each creature is a JSON array of name, CR and an optional id; the id defaults to
                // the name. For example, ["Wolf", 2] gives Id "Wolf". The cast requires RealmJson
                // to return the number as a double.
                foreach (List<object> t in RealmJson.L(o, "creatures"))
                    b.Creatures.Add(new RCreature { Name = (string)t[0], Cr = (double)t[1], Id = t.Count > 2 ? (string)t[2] : (string)t[0] });
                // Night creatures use the same array shape; a missing "night" key yields no
                // entries instead of an error.
                foreach (List<object> t in RealmJson.L(o, "night") ?? new List<object>())
                    b.Night.Add(new RCreature { Name = (string)t[0], Cr = (double)t[1], Id = t.Count > 2 ? (string)t[2] : (string)t[0] });
                // Set pieces are optional and default to an empty array.
                b.SetPieces = RealmJson.SA(o, "setpieces") ?? new string[0];
                return b;
            }).ToList();

            // ---- TIMES / WEATHER / AMBIANCE / KINDS / SITES ----
            Times = RealmJson.L(root, "TIMES").Select(o => new RTime
            { Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name"), Frac = RealmJson.D(o, "frac", 0), Night = RealmJson.B(o, "night"), Light = RealmJson.S(o, "light"), Mood = RealmJson.S(o, "mood"), Tint = RealmJson.S(o, "tint") }).ToList();
            // Missing "biomes" and "not" lists become empty arrays, so callers can test membership
            // without null checks.
            Weather = RealmJson.L(root, "WEATHER").Select(o => new RWeather
            { Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name"), Env = RealmJson.S(o, "env"), Feel = RealmJson.S(o, "feel"), Mech = RealmJson.S(o, "mech"), Biomes = RealmJson.SA(o, "biomes") ?? new string[0], Not = RealmJson.SA(o, "not") ?? new string[0] }).ToList();
            Ambiance = RealmJson.L(root, "AMBIANCE").Select(o => new RAmb
            { Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name"), Tone = RealmJson.S(o, "tone"), First = RealmJson.S(o, "first"), Npc = RealmJson.S(o, "npc"), Light = RealmJson.S(o, "light"), Music = RealmJson.S(o, "music"), Props = RealmJson.SA(o, "props"), Tags = RealmJson.SA(o, "tags") }).ToList();
            Kinds = RealmJson.L(root, "KINDS").Select(o => new RKind { Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name") }).ToList();
            // Each element of "pop" must be a number the parser returns as a double, or the cast
            // throws and the load fails.
            Sites = RealmJson.L(root, "SITES").Select(o => new RSite
            {
                Id = RealmJson.S(o, "id"), Kind = RealmJson.S(o, "kind"), Name = RealmJson.S(o, "name"), Layout = RealmJson.S(o, "layout"), Sig = RealmJson.S(o, "sig"),
                Biomes = RealmJson.SA(o, "biomes"), Key = RealmJson.SA(o, "key"), Roles = RealmJson.SA(o, "roles"),
                Sea = RealmJson.B(o, "sea"), LockOnly = RealmJson.B(o, "lockonly"),
                Pop = RealmJson.L(o, "pop").Select(x => (double)x).ToArray(), Wall = RealmJson.D(o, "wall", 0)
            }).ToList();

            // ---- CULTURES / BIOME_CULTURE / NAME POOLS / HOOKS / FACTIONS ----
            Cultures = new Dictionary<string, RCulture>();
            // Each culture value is an object whose "a", "b", "m", "f" and "s" entries are read as
            // string arrays.
            foreach (KeyValuePair<string, object> kv in RealmJson.O(root, "CULTURES"))
                Cultures[kv.Key] = new RCulture { A = RealmJson.SA(kv.Value, "a"), B = RealmJson.SA(kv.Value, "b"), M = RealmJson.SA(kv.Value, "m"), F = RealmJson.SA(kv.Value, "f"), S = RealmJson.SA(kv.Value, "s") };
            // Each BIOME_CULTURE value must be a JSON array of strings; any other shape throws an
            // invalid cast.
            BiomeCulture = RealmJson.O(root, "BIOME_CULTURE").ToDictionary(kv => kv.Key, kv => ((List<object>)kv.Value).Select(x => (string)x).ToArray());
            // The name pools are taken directly from top-level string arrays, with no defaults
            // applied here.
            Races = RealmJson.SA(root, "RACES"); Traits = RealmJson.SA(root, "TRAITS"); Wants = RealmJson.SA(root, "WANTS");
            Secrets = RealmJson.SA(root, "SECRETS"); Complications = RealmJson.SA(root, "COMPLICATIONS"); PlaceSecrets = RealmJson.SA(root, "PLACE_SECRETS");
            Landmarks = RealmJson.SA(root, "LANDMARKS"); Omens = RealmJson.SA(root, "OMENS"); Relics = RealmJson.SA(root, "RELICS");
            Rewards = RealmJson.SA(root, "REWARDS"); Treasure = RealmJson.SA(root, "TREASURE");
            // Hooks keep their text in T and carry tags for filtering.
            Hooks = RealmJson.L(root, "HOOKS").Select(o => new RHook { T = RealmJson.S(o, "t"), Tags = RealmJson.SA(o, "tags") }).ToList();
            Factions = RealmJson.L(root, "FACTIONS").Select(o => new RFaction { N = RealmJson.S(o, "n"), D = RealmJson.S(o, "d") }).ToList();

            // ---- TAVERN ----
            Dictionary<string, object> tv = RealmJson.O(root, "TAVERN");
            // Reads the "a" and "b" string arrays from the TAVERN object.
            TavernA = RealmJson.SA(tv, "a"); TavernB = RealmJson.SA(tv, "b");
            // BUILD_DESC and PROP_PREFABS values must be strings; the cast throws on any other
            // JSON type.
            BuildDesc = RealmJson.O(root, "BUILD_DESC").ToDictionary(kv => kv.Key, kv => (string)kv.Value);
            PropPrefabs = RealmJson.O(root, "PROP_PREFABS").ToDictionary(kv => kv.Key, kv => (string)kv.Value);
            Dictionary<string, object> tg = RealmJson.O(root, "TAVERN_GEN");
            // TAVERN_GEN is optional. When it is absent, TavernGen is not reset, so it stays null
            // on a first load or keeps a previous load's value.
            if (tg != null) TavernGen = new RTavernGen
            {
                Forms = RealmJson.SA(tg, "forms"), Keepers = RealmJson.SA(tg, "keepers"),
                Patrons = RealmJson.SA(tg, "patrons"), Events = RealmJson.SA(tg, "events"),
                Trouble = RealmJson.SA(tg, "trouble"), Features = RealmJson.SA(tg, "features"), Songs = RealmJson.SA(tg, "songs"),
                Quality = RealmJson.L(tg, "quality").Select(o => new RQuality { Id = RealmJson.S(o, "id"), Name = RealmJson.S(o, "name"), Room = RealmJson.S(o, "room"), Meal = RealmJson.S(o, "meal"), Ale = RealmJson.S(o, "ale"), Note = RealmJson.S(o, "note") }).ToList(),
                Drinks = RealmJson.L(tg, "drinks").Select(o => new RDrink { N = RealmJson.S(o, "n"), P = RealmJson.S(o, "p"), E = RealmJson.S(o, "e") }).ToList(),
                Food = RealmJson.L(tg, "food").Select(o => new RDrink { N = RealmJson.S(o, "n"), P = RealmJson.S(o, "p") }).ToList(),
                Games = RealmJson.L(tg, "games").Select(o => new RGame { N = RealmJson.S(o, "n"), R = RealmJson.S(o, "r") }).ToList(),
                Rumors = RealmJson.L(tg, "rumors").Select(o => new RRumor { T = RealmJson.S(o, "t"), Truth = RealmJson.S(o, "truth") }).ToList(),
            };

            // ---- KITS ----
            Kits = new Dictionary<string, RKit>();
            // Kits is rebuilt as a fresh dictionary on each Load, keyed by the KITS property
            // names.
            foreach (KeyValuePair<string, object> kv in RealmJson.O(root, "KITS"))
            {
                object k = kv.Value;
                // Each kit maps building-piece roles such as wall, roof and gate to string values.
                Kits[kv.Key] = new RKit { Name = RealmJson.S(k, "name"), Wall = RealmJson.S(k, "wall"), Floor = RealmJson.S(k, "floor"),
                    Roof = RealmJson.S(k, "roof"), Ridge = RealmJson.S(k, "ridge"), Door = RealmJson.S(k, "door"), Pole = RealmJson.S(k, "pole"),
                    Beam = RealmJson.S(k, "beam"), Stair = RealmJson.S(k, "stair"), Fence = RealmJson.S(k, "fence"),
                    Palisade = RealmJson.S(k, "palisade"), Gate = RealmJson.S(k, "gate") };
            }
        }

        // ---------------- lookups (O(n) scans over small tables) -----------

        public static RBiome Biome(string id) { var v = Biomes; return v?.FirstOrDefault(b => b.Id == id); }
        /// <summary>
        /// Each lookup copies its list to a local and then scans it with a null-conditional call.
        /// The result is the first entry whose Id equals the argument under ordinal, case-sensitive
        /// comparison, or null when the table is unloaded or nothing matches.
        /// </summary>
        public static RSite Site(string id) { var v = Sites; return v?.FirstOrDefault(s => s.Id == id); }
        public static RTime Time(string id) { var v = Times; return v?.FirstOrDefault(t => t.Id == id); }
        /// <summary>
        /// The name carries an "Of" suffix because the plain name Weather is already taken by the
        /// static list field.
        /// </summary>
        public static RWeather WeatherOf(string id) { var v = Weather; return v?.FirstOrDefault(w => w.Id == id); }
        public static RAmb Amb(string id) { var v = Ambiance; return v?.FirstOrDefault(a => a.Id == id); }
        public static RKind Kind(string id) { var v = Kinds; return v?.FirstOrDefault(k => k.Id == id); }
    }
}
