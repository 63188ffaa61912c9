using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Rebuilt state of realms the player fell: the fall day is kept in the shared realm map
    /// (FefRealmPlus), and the realm counts as rebuilt Days days later. Restored realms count as rebuilt at once.</summary>
    public static class FefRebuild
    {
        public const int Days = 5;
        private static int Today => TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);

        /// <summary>Has this realm been standing for at least Days days since the player last fell it?
        /// Restored places count as rebuilt; a realm with no recorded fall does not.</summary>
        public static bool Rebuilt(string realm)
        {
            // A restored realm counts as rebuilt even with no fall day recorded.
            if (FefRealmPlus.Has(realm, "restored"))
                return true;
            var fell = FefRealmPlus.Get(realm, "fellday");
            // MarkFell overwrites fellday, so felling a realm again restarts the Days count. If
            // Today falls behind the recorded day, the difference is negative and the realm is not
            // rebuilt.
            return !string.IsNullOrEmpty(fell) && Today - FefRep.I(fell) >= Days;
        }

        /// <summary>The player just fell a realm: record the day.</summary>
        public static void MarkFell(string realm) { FefRealmPlus.Send("set|" + realm + "|fellday|" + Today.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        public static int TestDay = -1;
    }

    /// <summary>The year's seasons: winter, spring, summer, autumn in turn. Season length is the SeasonDays
    /// setting (default 30, the calendar's months); day 1 = winter; season and its count derive from the day
    /// count. Seasons lean weather, dress lived places, and nudge shop prices and crop growth; SeasonEffects
    /// false keeps only the calendar and its talk.</summary>
    public static class FefSeason
    {
        public static ConfigEntry<int> Days;  // SeasonDays: season = this many in-game days (default 30)
        public static ConfigEntry<bool> Effects;
        public static int Decorations;

        public static void Init(ConfigFile cfg)
        {
            Days = cfg.Bind("2 House Rules", "SeasonDays", 30, FairyRacePlugin.AdminOnly("Length of each season in in-game days (spring, summer, autumn, winter in turn). 30 matches the calendar's months (fef date)."));
            Effects = cfg.Bind("2 House Rules", "SeasonEffects", true, FairyRacePlugin.AdminOnly("Seasons lean the weather in Realm Forge places, dress lived places, nudge shop prices and stock, and speed or slow crop growth a little."));
        }

        /// <summary>
        /// An unbound setting or a value of 0 or less falls back to 30, so callers never divide by
        /// zero.
        /// </summary>
        public static int Length => Days == null || Days.Value <= 0 ? 30 : Days.Value;
        public static bool EffectsOn => Effects == null || Effects.Value;
        /// <summary>
        /// The season reads the calendar's day, while FefRebuild and FefCaravan read EnvMan's day
        /// directly. A TestDay of 0 or more overrides the day; -1 means off.
        /// </summary>
        private static int Today => TestDay >= 0 ? TestDay : FefCalendar.Day;
        /// <summary>Season of a given in-game day: winter, spring, summer, autumn in turn (offset by Length/3
        /// so day 1 is winter).</summary>
        public static int IndexOn(int day, int len)
        {
            len = Mathf.Max(1, len);
            // With len 30 the offset is 10, so day 1 maps to (0+10)/30 = 0 (winter) and day 21 to
            // (20+10)/30 = 1 (spring). The first winter therefore lasts only 20 days, and every
            // later season runs a full len. Days below 1 clamp to day 1, and len below 1 clamps to
            // 1.
            return ((Mathf.Max(0, day - 1) + len / 3) / len) % Names.Length;
        }
        /// <summary>1-based day within the current season (day 1 = its first day).</summary>
        public static int DayOfSeason(int day, int len)
        {
            len = Mathf.Max(1, len);
            // Uses the same offset as IndexOn, so the two always agree. With len 30, day 1 is day
            // 11 of winter and day 21 is day 1 of spring.
            return ((Mathf.Max(0, day - 1) + len / 3) % len) + 1;
        }
        public static int Index
        {
            get
            {
                if (TestMonth >= 0)
                {
                    int m = TestMonth;
                    // Months 11, 0 and 1 are winter; 2-4 spring; 5-7 summer; 8-10 autumn. This
                    // override only changes Index, not Count or DayOfSeason.
                    if (m == 11 || m <= 1) return 0; if (m <= 4) return 1; if (m <= 7) return 2; return 3;
                }
                return IndexOn(Today, Length);
            }
        }
        public static string Name => Names[Index];
        /// <summary>
        /// This is the season counter without the %4, so it never wraps. It seeds EnvLean's roll
        /// and Decorate's rng, so each new season rerolls, not just each new index. Unlike IndexOn,
        /// it ignores TestMonth.
        /// </summary>
        public static int Count => ((Mathf.Max(0, Today - 1) + Length / 3) / Length);

        /// <summary>Encounter multiplier: winter 1.25, summer 0.9, spring/autumn 1.0.</summary>
        public static float EncounterMul => Name == "winter" ? 1.25f : Name == "summer" ? 0.9f : 1f;

        /// <summary>Price multiplier of a trade kind in a season — meads/goods ("p"/"t") and materials ("m"):
        /// winter 1.15 on both, spring 0.95 on materials, summer 0.90 on meads/goods, autumn 0.90 on
        /// meads/goods and 0.95 on materials.</summary>
        public static float PriceMulOf(int idx, string kind)
        {
            bool pit = kind == "p" || kind == "t", mat = kind == "m";
            switch (idx)
            {
                case 0: return pit || mat ? 1.15f : 1f;   // winter
                case 1: return mat ? 0.95f : 1f;          // spring
                case 2: return pit ? 0.9f : 1f;           // summer
                // The default also catches idx 3 and any out-of-range index. Kinds other than "p",
                // "t" and "m" get 1 in every season.
                default: return pit ? 0.9f : mat ? 0.95f : 1f; // autumn
            }
        }

        /// <summary>Crop-growth time multiplier of a season: winter 1.25 (slower), spring 0.9 (faster), rest 1.</summary>
        public static float GrowMulOf(int idx)
        {
            return idx == 0 ? 1.25f : idx == 1 ? 0.9f : 1f;
        }

        /// <summary>Today's price multiplier of a trade kind (1 with effects off).</summary>
        public static float PriceMul(string kind)
        {
            if (!EffectsOn) return 1f;
            return PriceMulOf(Index, kind);
        }

        /// <summary>Today's crop-growth time multiplier (1 with effects off).</summary>
        public static float GrowMul
        {
            get { return !EffectsOn ? 1f : GrowMulOf(Index); }
        }

        /// <summary>The Env a realm's shipped weather leans to in a season, or null: a seeded roll per season
        /// count turns clear or wet skies to snow in winter (wild biomes), light rain in spring, clear skies
        /// in summer and mist in autumn. Deep-anchored realms are left alone.</summary>
        public static string EnvLean(Realm r, int idx, int count)
        {
            // The result is an Env name, while w is compared against the shipped weather's Id.
            if (r?.Weather == null || r.AnchorMode == "deep") return null;
            string w = r.Weather.Id ?? "", biome = r.Biome?.Id ?? "";
            // The stable hash of seed and season count gives the same roll on every client and
            // reload for the whole season. A new Count rolls again.
            int h = Mathf.Abs((r.Seed + "/season/" + count).GetStableHashCode()) % 100;
            bool wild = biome == "meadows" || biome == "blackforest" || biome == "mountain" ||
                        biome == "deepnorth" || biome == "plains" || biome == "coast" || biome == "feywild";
            switch (idx)
            {
                case 0: // winter: snow in the wild biomes
                    // The chance in winter is 50%, and it applies only to the wild biomes.
                    // Mountain and deepnorth get the heavier SnowStorm.
                    if (wild && (w == "clear" || w == "overcast" || w == "drizzle" || w == "rain") && h < 50)
                        return biome == "mountain" || biome == "deepnorth" ? "SnowStorm" : "Snow";
                    break;
                case 1: // spring: showers
                    if ((w == "clear" || w == "overcast") && h < 30)
                        return "LightRain";
                    break;
                case 2: // summer: the sun clears wet skies
                    if ((w == "drizzle" || w == "rain" || w == "overcast") && h < 40)
                        return "Clear";
                    break;
                case 3: // autumn: mist
                    if ((w == "clear" || w == "overcast") && h < 35)
                        return "Misty";
                    break;
            }
            return null;
        }

        /// <summary>The Env a realm shows under today's season (its shipped Env when none applies). Effects off
        /// or no realm -> shipped.</summary>
        public static string EnvOf(Realm r)
        {
            string env = r?.Weather?.Env;
            if (!EffectsOn || r == null) return env;
            return EnvLean(r, Index, Count) ?? env;
        }

        /// <summary>The merchant's seasonal ware, or none: winter a frost-resist mead or firewood, spring
        /// seeds, summer berries, autumn roots — the first of the season's pair the item database knows.
        /// Only for traders, cooks and farmers by role.</summary>
        public static FefShop.Ware SeasonalWare(FefRealmNpc npc)
        {
            if (!EffectsOn || npc?.Npc is not { } n || ObjectDB.instance == null) return null;
            // This is a substring match on the lowercased role, so any role containing one of
            // these words qualifies.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    (n.Role ?? "").ToLowerInvariant(),
                    "merchant|trader|shopkeeper|pedlar|farmer|miller|cook|herbalist|brewer|alewife|settler"))
                return null;
            // Each entry is "prefab:qty:price". The first prefab ObjectDB knows is sold; if
            // neither is known, there is no ware.
            string[][] lines = {
                new[] { "MeadFrostResist:2:28", "Wood:20:6" },          // winter: firewood
                new[] { "CarrotSeeds:5:10", "TurnipSeeds:5:14" },       // spring
                new[] { "Raspberry:10:6", "Blueberries:10:8" },         // summer: berries
                new[] { "Carrot:5:10", "Mushroom:5:8" },                // autumn: roots
            };
            foreach (var ent in lines[Index])
            {
                var p = ent.Split(':');
                if (ObjectDB.instance.GetItemPrefab(p[0]) == null) continue;
                return new FefShop.Ware { Prefab = p[0],
                    Qty = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    Price = int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture), Tier = 1, Kind = "t" };
            }
            return null;
        }

        /// <summary>Seasonal dressing in a village or town (a missing piece is skipped quietly): winter a yule
        /// tree, spring a maypole, each on a clear spot away from the gates; autumn jack-o-turnips beside
        /// buildings. Summer has none.</summary>
        public static void Decorate(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!EffectsOn || !FefLife2.On) return;
            Realm r = inst.Realm;
            if (r?.Layout == null || r.Site == null
                || (r.Site.Kind != "village" && r.Site.Kind != "town") || r.AnchorMode == "deep") return;
            int idx = Index;
            RealmTpl tpl = idx == 0 ? FefRealmBuild.Tpl(new[] { "piece_xmastree" })
                : idx == 1 ? FefRealmBuild.Tpl(new[] { "piece_maypole" })
                : idx == 3 ? FefRealmBuild.Tpl(new[] { "piece_jackoturnip" }) : null;
            if (tpl == null) return;
            if (idx == 3)
            {   // autumn: a jack-o-turnip at the front corner of up to four buildings
                // Take(4) comes before the water test, so a building skipped for water is not
                // replaced. Fewer than four may be placed.
                foreach (var sx in r.Layout.Structs.Where(x => x != null && !x.Tent && !x.Field && !x.Burnt && !x.Ghost && x.Key > 0).Take(4))
                {
                    Quaternion q = Quaternion.Euler(0f, -(float)sx.Rot, 0f);
                    // This is the corner at half width minus 0.6 along x and half depth plus 0.6
                    // out in front, turned by the structure's rotation.
                    Vector3 li = new Vector3((float)sx.X, 0f, (float)sx.Z)
                        + q * new Vector3((float)sx.W / 2f - 0.6f, 0f, -((float)sx.D / 2f + 0.6f));
                    if (r.Layout.IsWater(li.x, li.z) || inst.Ground(li.x, li.z) < inst.WaterY - 0.05f) continue;
                    FefRealmBuild.PlaceBase(tpl, inst.World(li.x, li.z, 0f), q * Quaternion.Euler(0f, 180f, 0f),
                        Vector3.one, parent);
                    Decorations++;
                }
                return;
            }
            // The seed is the realm seed plus the season count, so the tree's or pole's rotation
            // stays fixed through a season. Only the rotation draws from it.
            var rng = new RealmRng(r.Seed, "season" + Count);
            for (int t = 0; t < 24; t++)
            {
                // This is a spiral with 0.9 rad steps and a radius from 4 (t=0) to 38.5 (t=23).
                // Only the first clear spot away from gates is used; if none of the 24 is clear,
                // nothing is placed.
                float ang = t * 0.9f, rr = 4f + t * 1.5f;
                float cx = Mathf.Cos(ang) * rr, cz = Mathf.Sin(ang) * rr;
                if (!FefRealmBuild.Clear(inst, cx, cz, 2.5f) || FefRealmBuild.NearGate(inst, cx, cz, 6d)) continue;
                FefRealmBuild.PlaceBase(tpl, inst.World(cx, cz, 0f), Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f),
                    Vector3.one, parent);
                Decorations++;
                break;
            }
        }

        /// <summary>A seasonal remark, one time in six; otherwise null.</summary>
        public static string Line(System.Random rng)
        {
            // The rng is drawn again to pick the line, so callers sharing one rng see two draws on
            // the 1-in-6 hit.
            if (rng.Next(6) != 0) return null;
            switch (Name)
            {
                case "winter": return new[] { "Cold enough to freeze the words in your mouth.",
                    "Stock up on firewood - the roads close soon.",
                    "Nobody travels in Deepwinter who doesn't have to." }[rng.Next(3)];
                case "spring": return new[] { "The thaw's turned every road to mud.",
                    "Lambing season. Mind the fields." }[rng.Next(2)];
                case "summer": return new[] { "Long days, short tempers.", "The caravans are running again - and the bandits with them." }[rng.Next(2)];
                default: return new[] { "Harvest's in. Time to drink.", "Leaves are turning. Wolves will be bold soon." }[rng.Next(2)];
            }
        }

        public static string Text()
        {
            // left counts today as well. With len 30 on day 1, dos is 11 and left is 20, and
            // spring does begin on day 21.
            int day = Today, len = Length, dos = DayOfSeason(day, len), left = len - dos + 1;
            var sb = new System.Text.StringBuilder();
            sb.Append("It is ").Append(Name).Append(", day ").Append(dos).Append(" of ").Append(len)
              .Append(" (").Append(FefCalendar.DateOf(FefCalendar.Day)).Append("); ")
              .Append(Names[(Index + 1) % Names.Length]).Append(" comes in ").Append(left).Append(left == 1 ? " day." : " days.");
            if (FefWild.On)
                sb.Append(" Wild encounters come ").Append(EncounterMul > 1f ? "less often" : EncounterMul < 1f ? "more often" : "as usual").Append(" this season.");
            if (EffectsOn)
            {
                // Example: 1.15 gives "up 15%" and 0.9 gives "down 10%".
                string Pct(float m) => m > 1f ? "up " + Mathf.RoundToInt((m - 1f) * 100) + "%" : m < 1f ? "down " + Mathf.RoundToInt((1f - m) * 100) + "%" : "as usual";
                float pm = PriceMul("p"), mm = PriceMul("m"), gm = GrowMul;
                sb.Append("\nIn the shops: meads and goods ").Append(Pct(pm)).Append(", materials ").Append(Pct(mm))
                  .Append("; crops grow ").Append(gm < 1f ? "faster" : gm > 1f ? "slower" : "as usual").Append('.');
                Realm r = Player.m_localPlayer != null ? FefRealm.InstanceAt(Player.m_localPlayer.transform.position)?.Realm : null;
                string lean = r != null ? EnvLean(r, Index, Count) : null;
                if (lean != null) sb.Append(" The season has turned the weather here (").Append(lean).Append(").");
            }
            return sb.ToString();
        }

        public static readonly string[] Names = { "winter", "spring", "summer", "autumn" };

        public static int TestMonth = -1, TestDay = -1;
    }

    /// <summary>Today's caravan: lived places, markets and ports get a merchant's cart by a gate, with a
    /// lantern and a caravan-master vendor. The cart shows only on days the caravan is here (FefDayShow
    /// switches it), and prices run at a discount while it is.</summary>
    public static class FefCaravan
    {
        public static int Placed;
        public static int Today => TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);

        /// <summary>Places a caravan can stop at: lived places, markets and ports.</summary>
        public static bool Eligible(Realm r) =>
            r != null && (FefRepTest.Lived(r) || (r.Site?.Id ?? "").Contains("market") || (r.Site?.Id ?? "").Contains("port"));

        /// <summary>Whether today's cart is at this place: on a caravan route, when the route has a town for
        /// today; off route, one day in four by a seeded roll.</summary>
        public static bool Here(Realm r)
        {
            if (!Eligible(r)) return false;
            string route = FefCaravanRoutes.KeyOf(r);
            // A realm on a route follows the route's schedule only; the off-route 1-in-4 roll
            // never applies to it.
            if (route != null && FefCaravanRoutes.OnRoute(route))
                return FefCaravanRoutes.AtTown(route, Today) != null;
            // Seed plus day makes every client agree on whether the cart is here today.
            return Mathf.Abs((r.Seed + "/caravan/" + Today).GetStableHashCode()) % 4 == 0;
        }

        /// <summary>The caravan's price multiplier today: 0.9 while the cart is here, else 1.</summary>
        public static float PriceMul(Realm r) => Here(r) ? 0.9f : 1f;

        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            // Nearest wall distance from a spot (99 for a wallless place).
            float WallGap(Vector3 s)
            {
                float gap = 99f;
                foreach (var w in inst.Realm.Layout.Walls)
                    gap = Mathf.Min(gap, (float)FefRealmGen.SegDist(s.x, s.z, w.A, w.B));
                return gap;
            }

            if (!Eligible(inst.Realm)) return;
            var cart = FefRealmBuild.Tpl(new[] { "Cart" });
            var gates = FefWorld2.GateSpots(inst, 5);
            if (cart == null || gates.Count == 0) return;
            var goRoot = new GameObject("caravan"); goRoot.transform.SetParent(parent, false);
            // beside a gate, well off the wall
            Vector3 at = gates[gates.Count - 1]; float gap = WallGap(at);
            // Start with the last gate spot and keep the one with the largest wall gap. The walk
            // stops as soon as a spot is 3.2 or more from every wall.
            for (int gi = gates.Count - 2; gi >= 0 && gap < 3.2f; gi--)
            {
                float g = WallGap(gates[gi]);
                if (g > gap) { gap = g; at = gates[gi]; }
            }
            if (gap < 3.2f)
            {   // every gate hugged the palisade: hunt the closest clear spot that makes the grade
                Vector3 mid = at;
                // The search uses five rings (radius 2.5, 4, 5.5, 7, 8.5) with 12 points each at
                // 30°, all around the best gate. If no spot reaches 3.2, the one with the best gap
                // found so far is kept.
                for (float rr = 2.5f; rr <= 9f && gap < 3.2f; rr += 1.5f)
                    for (int s = 0; s < 12 && gap < 3.2f; s++)
                    {
                        float a = s * Mathf.PI * 2f / 12;
                        Vector3 p = new Vector3(mid.x + Mathf.Cos(a) * rr, mid.y, mid.z + Mathf.Sin(a) * rr);
                        if (!FefRealmBuild.Clear(inst, p.x, p.z, 1.8f)) continue;
                        float g = WallGap(p);
                        if (g > gap) { gap = g; at = p; }
                    }
            }
            // The facing comes from the seed, so the cart faces the same way on every rebuild.
            Quaternion q = Quaternion.Euler(0f, Mathf.Abs((inst.Realm.Seed ?? "").GetStableHashCode()) % 360, 0f);
            var go = FefRealmBuild.PlaceBase(cart, inst.World(at.x, at.z, 0f), q, Vector3.one, goRoot.transform);
            go.name = "caravan_cart";
            // a cart without a collider gets one box so the player doesn't walk through it
            if (go.GetComponent<Collider>() == null)
            {
                var bc = go.AddComponent<BoxCollider>();
                bc.size = new Vector3(2f, 1.6f, 3f);
                // The centre sits half the box's 1.6 height up, so the box rests on the ground.
                bc.center = new Vector3(0f, 0.8f, 0f);
            }
            go.AddComponent<FefCaravanCart>().Key = inst.Key;
            // the master's lantern, above the cart
            var holder = new GameObject("caravan_lantern"); holder.transform.SetParent(goRoot.transform, false);
            holder.transform.position = inst.World(at.x, at.z, 2.2f);
            var lamp = holder.AddComponent<Light>();
            lamp.type = LightType.Point; lamp.color = new Color(1f, 0.75f, 0.4f); lamp.range = 8f; lamp.intensity = 1.2f;
            lamp.shadows = LightShadows.None;
            // The vendor stands 1.9 to the side and 0.5 ahead in the cart's own frame. It is left
            // out if that spot is not clear.
            Vector3 vendAt = new Vector3(at.x, 0f, at.z) + q * new Vector3(1.9f, 0f, 0.5f);
            if (FefRealmBuild.Clear(inst, vendAt.x, vendAt.z, 0.4f))
            {
                var plan = FefCaravanRoutes.PlanFor(inst.Key);
                FefV170Trade.MakeVendor(inst, goRoot.transform, "caravan", plan != null ? plan.Master : "Ulfar the Carter",
                    "caravan master", inst.World(vendAt.x, vendAt.z, 0f), q * Quaternion.Euler(0f, -90f, 0f), 901);
            }
            // The controller is parented outside goRoot, so it stays active and keeps running
            // while goRoot is switched off on days the cart is away.
            var ctl = new GameObject("caravan_ctl"); ctl.transform.SetParent(parent, false);
            var show = ctl.AddComponent<FefDayShow>(); show.Target = goRoot; show.Realm = inst.Realm; show.Kind = "caravan";
            goRoot.SetActive(Here(inst.Realm));
            Placed++;
        }

        public static int TestDay = -1;
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefCaravan_Build_Patch
    {
        /// <summary>
        /// True only when Details does not exist yet, so the caravan is placed once when
        /// BuildDetails first creates it, not on later calls.
        /// </summary>
        static void Prefix(FefRealmBuild.Instance inst, out bool __state) => __state = inst != null && inst.Details == null;
        static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            // Errors are logged rather than thrown, so a failed caravan does not abort the rest of
            // the build.
            try { FefCaravan.Place(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: caravan: " + e.Message); }
        }
    }

    /// <summary>Lived-in animals: pens (or loose hens) around farm and village buildings, and crows or gulls
    /// on rooftops in towns and ports. Spots come from the site's own Layout buildings; cosmetic only.</summary>
    public static class FefTownAnimals
    {
        public static int Placed;

        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            Realm r = inst.Realm;
            if (r?.Layout == null) return;
            string kind = r.Site?.Kind ?? "", sid = r.Site?.Id ?? "";
            bool farmy = kind == "village" || sid.Contains("farm") || sid.Contains("village");
            bool port = sid.Contains("port") || sid.Contains("harbor") || sid.Contains("fishing");
            bool townish = kind == "town" || sid.Contains("market");
            if (!farmy && !port && !townish) return;
            var rng = new RealmRng(r.Seed, "animals");
            var bs = r.Layout.Structs.Where(x => x != null && !x.Tent && !x.Burnt && !x.Field).ToList();
            if (bs.Count == 0) return;
            // Pens and loose hens exclude each other. With pens off, the hen draws come first, so
            // rooftop bird spots differ from a pens-on build of the same seed.
            if (FefPenAnimals.On)
            {   // fenced pens of farmyard animals; the loose hens below only when pens are off
                Placed += FefPenAnimals.Fences(inst, parent);
            }
            if (farmy && !FefPenAnimals.On)
            {
                var hen = FefRealmBuild.Tpl(new[] { "Hen", "Chicken" });
                // There are four attempts. Skipped spots are not retried, so 0-4 hens are placed,
                // and each attempt consumes rng draws either way.
                for (int i = 0; hen != null && i < 4; i++)
                {
                    // The modulo keeps the index in range if F() can return 1.
                    var b = bs[(int)(rng.F() * bs.Count) % bs.Count];
                    // The spot is half the larger side plus 1 to 2.5 out from the centre, which is
                    // outside the building's footprint.
                    double a = rng.Range(0, Math.PI * 2), d = Math.Max(b.W, b.D) / 2d + rng.Range(1d, 2.5);
                    float cx = (float)(b.X + Math.Cos(a) * d), cz = (float)(b.Z + Math.Sin(a) * d);
                    if (!FefRealmBuild.Clear(inst, cx, cz, 0.4f)) continue;   // a tree or rock in the yard: skip it
                    FefRealmBuild.PlacePivot(hen, inst.World(cx, cz, 0f), Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent);
                    Placed++;
                }
            }
            var gull = port ? FefRealmBuild.Tpl(new[] { "Seagal", "Crow" }) : FefRealmBuild.Tpl(new[] { "Crow", "Seagal" });
            // Only towns, markets and ports get birds; a farm-only village gets none.
            for (int i = 0; gull != null && (townish || port) && i < 3; i++)
            {   // rooftop birds: gulls first in ports, crows first in towns
                var b = bs[(int)(rng.F() * bs.Count) % bs.Count];
                Vector3 rp = inst.World(b.X, b.Z, 5.5f);
                if (i == 0) Physics.SyncTransforms();   // pieces placed this frame need their colliders synced
                // The ray starts 20.5 above the ground and reaches 9.5 below it.
                if (!Physics.Raycast(rp + Vector3.up * 15f, Vector3.down, out var hit, 30f,
                        LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore)) continue;
                // A hit more than 4 below the start means one lower than 1.5 above the ground.
                // That is treated as no roof and skipped.
                if (!hit.collider.transform.IsChildOf(parent) || hit.point.y < rp.y - 4f) continue;   // not our building
                rp = hit.point;
                FefRealmBuild.PlacePivot(gull, rp, Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent);
                Placed++;
            }
        }
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefTownAnimals_Build_Patch
    {
        /// <summary>
        /// The same first-creation test as the caravan patch: animals are placed only on the call
        /// that creates Details.
        /// </summary>
        static void Prefix(FefRealmBuild.Instance inst, out bool __state) => __state = inst != null && inst.Details == null;
        static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            try { FefTownAnimals.Place(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: animals: " + e.Message); }
        }
    }
}
