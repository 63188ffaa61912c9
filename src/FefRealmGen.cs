using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>Realm Forge's generator: from a seed, the locks and a level, the whole realm - its site, biome,
    /// hour, weather and mood, its people and story, its tavern, its encounter table and its layout. Every part
    /// draws from its own seeded stream, so the same seed and locks give the same realm on every machine.</summary>
    public static partial class FefRealmGen
    {
        /// <summary>The lock names, in the order the help lists them.</summary>
        public static readonly string[] LockKeys = { "kind", "site", "biome", "time", "weather", "ambiance" };

        /// <summary>The XP of a medium fight for one character, by level 1 to 20.</summary>
        private static readonly int[] s_medium = { 50, 100, 150, 250, 500, 600, 750, 900, 1100, 1200, 1600, 2000, 2200, 2500, 2800, 3200, 3900, 4200, 4900, 5700 };

        /// <summary>The ids a lock may take.</summary>
        public static IEnumerable<string> LockOptions(string key)
        {
            if (!FefRealmData.Ensure()) return Array.Empty<string>();
            switch (key)
            {
                case "kind": return FefRealmData.Kinds.Select(x => x.Id);
                case "site": return FefRealmData.Sites.Select(x => x.Id);
                case "biome": return FefRealmData.Biomes.Select(x => x.Id);
                case "time": return FefRealmData.Times.Select(x => x.Id);
                case "weather": return FefRealmData.Weather.Select(x => x.Id);
                case "ambiance": return FefRealmData.Ambiance.Select(x => x.Id);
                default: return Array.Empty<string>();
            }
        }

        /// <summary>Reads "key=value" words into locks (ids, under the names of LockKeys). Returns what is wrong, or
        /// null.</summary>
        public static string ParseLocks(IEnumerable<string> words, Dictionary<string, string> locks)
        {
            string err = FefCampaignFile.ResolveLocks(string.Join(", ", words), out List<string> found);
            if (err != null) return err;
            foreach (string w in found)
            {
                string[] kv = w.Split(new[] { '=' }, 2);
                locks[kv[0]] = kv[1];
            }
            return null;
        }

        /// <summary>XP for a challenge rating: the DM's table (FefDm.CrXp).</summary>
        public static int Xp(double cr) => FefDm.CrXp(cr.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>A creature that lives in deep water.</summary>
        public static bool SeaCreature(string id)
        {
            return !string.IsNullOrEmpty(id) && FefBestiary.ById(id)?.Sea == true;
        }

        /// <summary>The distance from (x, z) to the segment from a to b ([x, z] each).</summary>
        public static double SegDist(double x, double z, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dz = b[1] - a[1];
            double len2 = dx * dx + dz * dz;
            double t = len2 > 1e-12 ? Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (z - a[1]) * dz) / len2)) : 0;
            double px = a[0] + t * dx - x, pz = a[1] + t * dz - z;
            return Math.Sqrt(px * px + pz * pz);
        }

        /// <summary>The point t metres out from the middle of a building's door (its local -z face), [x, z].</summary>
        public static double[] DoorPoint(RStruct s, double t)
        {
            double r = s.Rot * Math.PI / 180.0, out_ = s.D / 2.0 + t;
            return new[] { s.X + out_ * Math.Sin(r), s.Z - out_ * Math.Cos(r) };
        }

        /// <summary>Whether the wall comes within half metres of the lane running length metres out of the door.</summary>
        public static bool DoorLaneBlocked(RStruct s, RWall w, double length, double half)
        {
            return SegSegDist(DoorPoint(s, 0), DoorPoint(s, length), w.A, w.B) < half;
        }

        private static double SegSegDist(double[] a, double[] b, double[] c, double[] d)
        {
            if (Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0) return 0;
            return Math.Min(Math.Min(SegDist(a[0], a[1], c, d), SegDist(b[0], b[1], c, d)), Math.Min(SegDist(c[0], c[1], a, b), SegDist(d[0], d[1], a, b)));
        }

        private static double Cross(double[] o, double[] p, double[] q)
        {
            return (p[0] - o[0]) * (q[1] - o[1]) - (p[1] - o[1]) * (q[0] - o[0]);
        }

        public static Realm Generate(string seed, Dictionary<string, string> locks, int level)
        {
            if (!FefRealmData.Ensure()) throw new Exception("the realm data didn't load: " + FefRealmData.LoadError);
            seed = seed ?? "";
            locks = locks ?? new Dictionary<string, string>();
            string Lock(string k) => locks.TryGetValue(k, out string v) && !string.IsNullOrEmpty(v) ? v : null;
            Realm r = new Realm { Seed = seed, Level = Math.Max(1, Math.Min(20, level)) };

            // What the place is, each from its own stream so a lock on one leaves the others as they were.
            RSite site = FefRealmData.Site(Lock("site"));
            RBiome lockedBiome = FefRealmData.Biome(Lock("biome"));
            r.Kind = FefRealmData.Kind(site != null ? site.Kind : Lock("kind")) ?? new RealmRng(seed, "kind").Pick(FefRealmData.Kinds);
            if (site == null)
            {
                List<RSite> pool = FefRealmData.Sites.Where(s => s.Kind == r.Kind.Id && !s.LockOnly).ToList();
                List<RSite> fit = lockedBiome == null ? pool : pool.Where(s => s.Biomes == null || s.Biomes.Contains(lockedBiome.Id)).ToList();
                site = new RealmRng(seed, "site").Pick(fit.Count > 0 ? fit : pool) ?? FefRealmData.Sites[0];
            }
            r.Site = site;
            r.Biome = lockedBiome;
            if (r.Biome == null)
            {
                List<RBiome> pool = FefRealmData.Biomes.Where(b => !b.Plane && (site.Biomes == null || site.Biomes.Contains(b.Id))).ToList();
                if (pool.Count == 0) pool = FefRealmData.Biomes.Where(b => !b.Plane).ToList();
                r.Biome = new RealmRng(seed, "biome").Pick(pool);
            }
            r.Unusual = lockedBiome != null && Lock("site") != null && site.Biomes != null && !site.Biomes.Contains(r.Biome.Id);
            r.Time = FefRealmData.Time(Lock("time")) ?? new RealmRng(seed, "time").Pick(FefRealmData.Times);
            r.Weather = FefRealmData.WeatherOf(Lock("weather"));
            if (r.Weather == null)
            {
                List<RWeather> pool = FefRealmData.Weather.Where(w => (w.Biomes.Length == 0 || w.Biomes.Contains(r.Biome.Id)) && !w.Not.Contains(r.Biome.Id)).ToList();
                r.Weather = new RealmRng(seed, "weather").Pick(pool.Count > 0 ? pool : FefRealmData.Weather);
            }
            r.Amb = FefRealmData.Amb(Lock("ambiance")) ?? new RealmRng(seed, "ambiance").Pick(FefRealmData.Ambiance);
            r.AnchorMode = !string.IsNullOrEmpty(r.Biome.Anchor) ? r.Biome.Anchor : r.Biome.Sea || site.Sea ? "edge" : "float";
            r.Kit = (r.Biome.Kit != null && FefRealmData.Kits.TryGetValue(r.Biome.Kit, out RKit kit) ? kit : null) ?? FefRealmData.Kits.Values.First();
            string[] cultures = FefRealmData.BiomeCulture.TryGetValue(r.Biome.Id, out string[] cs) ? cs : null;
            r.Culture = new RealmRng(seed, "culture").Pick(cultures);
            if (r.Culture == null || !FefRealmData.Cultures.ContainsKey(r.Culture)) r.Culture = "common";
            RCulture culture = FefRealmData.Cultures[r.Culture];

            RealmRng nr = new RealmRng(seed, "name");
            r.Name = r.Kind.Id == "tavern" ? "The " + nr.Pick(FefRealmData.TavernA) + " " + nr.Pick(FefRealmData.TavernB)
                : Cap(nr.Pick(culture.A) + nr.Pick(culture.B).ToLowerInvariant());
            r.Landmark = new RealmRng(seed, "landmark").Pick(FefRealmData.Landmarks);
            r.Keys = Keys(site);
            if (r.Kind.Id == "tavern" || r.Keys.Any(k => k.Module == "tavern")) r.Tavern = Tavern(seed);
            r.Layout = Layout(r);
            r.Npcs = People(r, culture);
            r.Story = Story(r);
            Encounters(r);
            Veg(r);
            RealmRng pr = new RealmRng(seed, "props");
            string[] props = r.Amb.Props ?? new string[0];
            for (int i = 0; i < props.Length * 2; i++)
            {
                string p = props[i % props.Length];
                r.Props.Add(new RProp { Prop = p, Prefab = FefRealmData.PropPrefabs.TryGetValue(p, out string pf) ? pf : p });
            }
            r.Props = pr.Shuffle(r.Props);
            RealmRng rr = new RealmRng(seed, "read");
            r.ReadAloud = new[]
            {
                rr.Pick(r.Biome.Arrive) ?? "",
                r.Time.Light,
                r.Weather.Feel,
                "You see " + rr.Pick(r.Biome.Sights) + ", and " + rr.Pick(r.Biome.Sights) + ".",
                "You hear " + rr.Pick(r.Biome.Sounds) + "; the air smells of " + rr.Pick(r.Biome.Smells) + ".",
                r.Amb.Tone,
            };
            r.Summary = r.Name + ", " + site.Name.ToLowerInvariant() + " in the " + r.Biome.Name + " (level " + r.Level + ")";
            return r;
        }

        private static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>The site's numbered places. A key is "label" or "label=module"; a person's key is their house.</summary>
        private static List<RKey> Keys(RSite site)
        {
            List<RKey> keys = new List<RKey>();
            foreach (string k in site.Key ?? new string[0])
            {
                string[] p = k.Split('=');
                string label = p[0].Trim(), module = p.Length > 1 ? p[1].Trim() : label;
                bool person = site.Roles != null && site.Roles.Contains(label);
                string home = module == "house_large" ? "house" : module.Replace("_large", "");
                string title = person ? Cap(label) + "'s " + home : Cap(label);
                keys.Add(new RKey
                {
                    No = keys.Count + 1, Label = label, Title = title, Module = module,
                    Desc = FefRealmData.BuildDesc.TryGetValue(label, out string d) || FefRealmData.BuildDesc.TryGetValue(module, out d) ? d : null
                });
            }
            return keys;
        }

        /// <summary>One person for each of the site's roles; each keeps to the key named after their role, else to
        /// the keys in turn.</summary>
        private static List<RNpc> People(Realm r, RCulture culture)
        {
            RealmRng rng = new RealmRng(r.Seed, "people");
            List<RNpc> npcs = new List<RNpc>();
            string[] roles = r.Site.Roles ?? new[] { "villager" };
            for (int i = 0; i < roles.Length; i++)
            {
                bool female = rng.Chance(0.5);
                string name = rng.Pick(female ? culture.F : culture.M);
                if (rng.Chance(0.5)) name += " " + rng.Pick(culture.S);
                RKey home = r.Keys.FirstOrDefault(k => k.Label == roles[i]) ?? (r.Keys.Count > 0 ? r.Keys[i % r.Keys.Count] : null);
                npcs.Add(new RNpc
                {
                    Name = name, Race = rng.Pick(FefRealmData.Races), Role = roles[i], Trait = rng.Pick(FefRealmData.Traits),
                    Want = rng.Pick(FefRealmData.Wants), Secret = rng.Pick(FefRealmData.Secrets), At = home != null ? home.Title : ""
                });
            }
            return npcs;
        }

        private static RStory Story(Realm r)
        {
            RealmRng rng = new RealmRng(r.Seed, "story");
            RStory s = new RStory();
            s.Factions = rng.Shuffle(FefRealmData.Factions).Take(2).ToList();
            List<RHook> hooks = FefRealmData.Hooks.Where(h => h.Tags != null && r.Amb.Tags != null && h.Tags.Intersect(r.Amb.Tags).Any()).ToList();
            RHook hook = rng.Pick(hooks.Count > 0 ? hooks : FefRealmData.Hooks);
            RKey key = rng.Pick(r.Keys);
            s.Hook = (hook?.T ?? "").Replace("{npc}", r.Npcs.Count > 0 ? r.Npcs[0].Role : "elder")
                .Replace("{key}", key != null ? key.Title.ToLowerInvariant() : "old hall").Replace("{landmark}", r.Landmark)
                .Replace("{faction}", s.Factions.Count > 0 ? s.Factions[0].N : "someone").Replace("{relic}", rng.Pick(FefRealmData.Relics))
                .Replace("{reward}", rng.Pick(FefRealmData.Rewards));
            s.Complication = rng.Pick(FefRealmData.Complications);
            s.Secret = rng.Pick(FefRealmData.PlaceSecrets);
            s.Treasure = rng.Shuffle(FefRealmData.Treasure.Where(t => t != "Coins")).Take(r.Level >= 5 ? 3 : 2).ToList();
            return s;
        }

        private static RTavern Tavern(string seed)
        {
            RTavernGen g = FefRealmData.TavernGen;
            if (g == null) return null;
            RealmRng rng = new RealmRng(seed, "tavern");
            return new RTavern
            {
                Quality = rng.Pick(g.Quality), Keeper = rng.Pick(g.Keepers),
                Drinks = rng.Shuffle(g.Drinks).Take(4).ToList(), Food = rng.Shuffle(g.Food).Take(3).ToList(), Game = rng.Pick(g.Games),
                Patrons = rng.Shuffle(g.Patrons).Take(rng.Int(3, 5)).ToList(), Features = rng.Shuffle(g.Features).Take(2).ToList(),
                Song = rng.Pick(g.Songs), Rumors = rng.Shuffle(g.Rumors).Take(3).ToList(), Event = rng.Pick(g.Events), Trouble = rng.Pick(g.Trouble)
            };
        }

        /// <summary>Five rows for a medium fight of four at the realm's level: many weak, a few strong, one alone,
        /// and the third a social scene. A swimmer comes only to a sea realm, and alone.</summary>
        private static void Encounters(Realm r)
        {
            RealmRng rng = new RealmRng(r.Seed, "encounters");
            r.Budget = 4 * s_medium[r.Level - 1];
            List<RCreature> all = r.Biome.Creatures.Where(c => r.AnchorMode == "edge" || !SeaCreature(c.Id)).OrderBy(c => c.Cr).ToList();
            if (all.Count == 0) all = r.Biome.Creatures.OrderBy(c => c.Cr).ToList();
            int[] want = { 6, 3, 0, 2, 1 };
            foreach (int n in want)
            {
                if (n == 0 || all.Count == 0)
                {
                    r.Encounters.Add(new REnc { Social = true, Creature = r.Amb.Npc, Cr = -1 });
                    continue;
                }
                // Two of the creatures whose XP lies nearest a share of the budget, one of them by the draw; a
                // creature already on the table only when there is no other.
                double target = Math.Log(r.Budget / (double)n);
                List<RCreature> near = all.OrderBy(c => Math.Abs(Math.Log(Xp(c.Cr)) - target)).Take(3).ToList();
                List<RCreature> fresh = near.Where(c => !r.Encounters.Any(e => e.Id == c.Id)).Take(2).ToList();
                RCreature c2 = rng.Pick(fresh.Count > 0 ? fresh : near);
                int xp = Xp(c2.Cr);
                int count = SeaCreature(c2.Id) ? 1 : Math.Max(1, Math.Min(8, (int)Math.Round(r.Budget / (double)xp)));
                r.Encounters.Add(new REnc { Creature = c2.Name, Id = c2.Id, Cr = c2.Cr, Count = count, Deadly = xp > r.Budget * 1.5 });
            }
        }
    }
}
