using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace {
    // Rebuild: a settlement that fell is marked with the day it fell ("fellday"); once Days have
    // passed since then, or once it is flagged "restored", it counts as rebuilt.
    public static class FefRebuild {
        // Finished flag ("restored"), else the day it fell ("fellday") plus Days.
        public static bool Rebuilt(string realm) {
            // The "restored" flag wins over the fall day, so a restored place counts as rebuilt
            // even if no fall day was ever stored.
            if (FefRealmPlus.Has(realm, "restored")) return true;
            string f = FefRealmPlus.Get(realm, "fellday");
            // With no fall day stored, the place is not rebuilt. For example, fellday 10 with Days
            // 5 counts as rebuilt from day 15 on.
            return !string.IsNullOrEmpty(f) && Today - FefRep.I(f) >= Days;
        }
        /// <summary>
        /// Stores today's day number in invariant culture so that Rebuilt can parse it back the
        /// same way on any machine.
        /// </summary>
        public static void MarkFell(string realm) { FefRealmPlus.Send("set|" + realm + "|fellday|" + Today.ToString(CultureInfo.InvariantCulture)); }
        // In-game days from the fall until the place counts as rebuilt.
        public const int Days = 5;
        /// <summary>
        /// A value of 0 or more replaces the world day for tests; -1 means use the live day.
        /// </summary>
        public static int TestDay = -1;
        /// <summary>
        /// Before the environment manager exists, the day reads as 0.
        /// </summary>
        static int Today { get { return TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0); } }
    }

    // Four seasons: the season leans the weather, shop prices and stock, crop growth, settlement
    // decorations, the chance of wild encounters and the settlers' chat lines.
    public static class FefSeason {
        // Season length in in-game days (default 30).
        public static BepInEx.Configuration.ConfigEntry<int> Days;
        public static BepInEx.Configuration.ConfigEntry<bool> Effects;   // seasons affect prices, stock and the weather
        /// <summary>
        /// A missing entry or a value of zero or less falls back to 30, so the season maths never
        /// divides by zero.
        /// </summary>
        public static int Length { get { return Days != null && Days.Value > 0 ? Days.Value : 30; } }
        public static bool EffectsOn { get { return Effects == null || Effects.Value; } }   // default on

        /// <summary>
        /// A test month of 0 or more maps straight to a season and bypasses the day count.
        /// </summary>
        public static int TestMonth = -1;
        public static int TestDay = -1;
        public static readonly string[] Names = new string[] { "winter", "spring", "summer", "autumn" };

        public static void Init(BepInEx.Configuration.ConfigFile cfg) {
            Days = cfg.Bind("2 House Rules", "SeasonDays", 30, FairyRacePlugin.AdminOnly("Length of each season in in-game days (spring, summer, autumn, winter in turn). 30 matches the calendar's months (fef date)."));
            Effects = cfg.Bind("2 House Rules", "SeasonEffects", true, FairyRacePlugin.AdminOnly("Seasons lean the weather in Realm Forge places, dress lived places, nudge shop prices and stock, and speed or slow crop growth a little."));   // master switch
        }
        // Season index for a day and season length, offset by a third of a season. 0 = winter.
        public static int IndexOn(int day, int len) {
            // The offset is a third of a season. With len 30, days 1-20 are winter (0), days 21-50
            // spring (1), then summer, then autumn, then winter again. Day 0 and below are treated
            // as day 1.
            len = Mathf.Max(1, len); return (Mathf.Max(0, day - 1) + len / 3) / len % 4;
        }
        /// <summary>
        /// With len 30, day 1 is day 11 of winter and day 20 is day 30. This matches IndexOn's
        /// offset.
        /// </summary>
        public static int DayOfSeason(int day, int len) { len = Mathf.Max(1, len); return (Mathf.Max(0, day - 1) + len / 3) % len + 1; }
        static int Today { get { return TestDay >= 0 ? TestDay : FefCalendar.Day; } }
        public static int Index {
            get {
                // Months 11, 0 and 1 are winter, 2-4 spring, 5-7 summer and 8-10 autumn.
                if (TestMonth >= 0) { int m = TestMonth; if (m == 11 || m <= 1) return 0; if (m <= 4) return 1; if (m <= 7) return 2; return 3; }
                return IndexOn(Today, Length);
            }
        }
        public static string Name { get { return Names[Index]; } }
        /// <summary>
        /// Counts whole seasons since day 1 with the same offset as IndexOn. It seeds per-season
        /// rolls so they change each season.
        /// </summary>
        public static int Count { get { int len = Length; return (Mathf.Max(0, Today - 1) + len / 3) / len; } }
        // Wild encounter multiplier: winter 1.25, summer 0.9, otherwise 1.
        public static float EncounterMul { get { return Name == "winter" ? 1.25f : (Name == "summer" ? 0.9f : 1f); } }
        // Shop price and crop growth multipliers (winter dearer, spring/summer/autumn cheaper in parts, crops faster in spring).
        public static float PriceMulOf(int idx, string kind) {
            // Kinds "p" and "t" share the mead rule and "m" is materials; any other kind is never
            // changed.
            bool meadLike = kind == "p" || kind == "t"; bool mat = kind == "m";
            // For example, winter raises mead and material prices by 15%, and summer lowers meads
            // by 10%.
            switch (idx) { case 0: return meadLike || mat ? 1.15f : 1f; case 1: return mat ? 0.95f : 1f; case 2: return meadLike ? 0.9f : 1f; default: return meadLike ? 0.9f : (mat ? 0.95f : 1f); }   // winter, spring, summer, autumn
        }
        /// <summary>
        /// This multiplies growth time, so spring's 0.9 grows crops faster and winter's 1.25
        /// slower.
        /// </summary>
        public static float GrowMulOf(int idx) { return idx == 1 ? 0.9f : (idx == 0 ? 1.25f : 1f); }
        public static float PriceMul(string kind) { return EffectsOn ? PriceMulOf(Index, kind) : 1f; }   // kind "p"/"t"/"m"
        public static float GrowMul { get { return EffectsOn ? GrowMulOf(Index) : 1f; } }

        // The season's lean on the weather, by index (pure): winter snow in settled biomes, spring light rain,
        // summer clear skies, autumn mist.
        public static string EnvLean(Realm r, int idx, int count) {
            // Deep-anchored realms and realms without weather get no lean.
            if (r == null || r.Weather == null || r.AnchorMode == "deep") return null;
            string id = r.Weather.Id ?? "", biome = r.Biome != null ? (r.Biome.Id ?? "") : "";
            // The stable hash of the seed and season count gives every client the same roll for
            // the same realm, and the roll holds all season.
            int roll = Mathf.Abs(StringExtensionMethods.GetStableHashCode(r.Seed + "/season/" + count)) % 100;
            bool settled = biome == "meadows" || biome == "blackforest" || biome == "mountain" || biome == "deepnorth" || biome == "plains" || biome == "coast" || biome == "feywild";
            switch (idx) {
                // Winter turns fair or wet weather in settled biomes to snow half the time, and
                // mountain and deep north get a snowstorm instead.
                case 0: return settled && (id == "clear" || id == "overcast" || id == "drizzle" || id == "rain") && roll < 50 ? (biome == "mountain" || biome == "deepnorth" ? "SnowStorm" : "Snow") : null;
                case 1: return (id == "clear" || id == "overcast") && roll < 30 ? "LightRain" : null;
                case 2: return (id == "drizzle" || id == "rain" || id == "overcast") && roll < 40 ? "Clear" : null;
                case 3: return (id == "clear" || id == "overcast") && roll < 35 ? "Misty" : null;
                default: return null;
            }
        }
        // The seasonally-leaned env the realm should use.
        public static string EnvOf(Realm r) {
            string own = r != null ? (r.Weather != null ? r.Weather.Env : null) : null;
            if (!EffectsOn || r == null) return own;
            // A null lean keeps the realm's own env.
            return EnvLean(r, Index, Count) ?? own;
        }
        // A seasonal ware for a villager's shelf: the first of the season's wares whose prefab exists, else null.
        public static FefShop.Ware SeasonalWare(FefRealmNpc npc) {
            if (!EffectsOn || npc == null || npc.Npc == null || ObjectDB.instance == null) return null;
            // Only shop-like or farming roles get a seasonal ware, matched anywhere in the
            // lower-cased role.
            if (!Regex.IsMatch((npc.Npc.Role ?? "").ToLowerInvariant(), "merchant|trader|shopkeeper|pedlar|farmer|miller|cook|herbalist|brewer|alewife|settler")) return null;
            // Each entry is prefab:quantity:price, one row per season index, with winter first.
            string[][] sw = new string[][] { new string[] { "MeadFrostResist:2:28", "Wood:20:6" }, new string[] { "CarrotSeeds:5:10", "TurnipSeeds:5:14" }, new string[] { "Raspberry:10:6", "Blueberries:10:8" }, new string[] { "Carrot:5:10", "Mushroom:5:8" } };
            string[] c = sw[Index];
            for (int i = 0; i < c.Length; i++) {
                string[] p = c[i].Split(':');
                // A prefab missing from the object database is skipped, so the next entry of the
                // season is tried.
                if (ObjectDB.instance.GetItemPrefab(p[0]) == null) continue;
                return new FefShop.Ware { Prefab = p[0], Qty = int.Parse(p[1], CultureInfo.InvariantCulture), Price = int.Parse(p[2], CultureInfo.InvariantCulture), Tier = 1, Kind = "t" };
            }
            return null;
        }
        // Seasonal decoration in a village or town: jackoturnips at house doorsteps in autumn,
        // a maypole in spring, a tree in winter on a clear spot away from the gates.
        public static void Decorate(FefRealmBuild.Instance inst, Transform parent) {
            // Decorations are placed only when both seasons and settlement life are on.
            if (!EffectsOn || !FefLife2.On) return;   // no town/village furnishing when life is off
            Realm r = inst.Realm;
            if (r == null || r.Layout == null || r.Site == null || (r.Site.Kind != "village" && r.Site.Kind != "town") || r.AnchorMode == "deep") return;
            // Summer has no decoration, so nothing is placed.
            string[] plant = Index == 3 ? new string[] { "piece_jackoturnip" } : (Index == 1 ? new string[] { "piece_maypole" } : (Index == 0 ? new string[] { "piece_xmastree" } : null));
            RealmTpl m = plant != null ? FefRealmBuild.Tpl(plant) : null;
            if (m == null) return;
            if (Index == 3) {
                // Autumn: a jackoturnip by the door of up to four roofed houses, just past the corner.
                foreach (RStruct h in r.Layout.Structs.Where(x => x != null && !x.Tent && !x.Field && !x.Burnt && !x.Ghost && x.Key > 0).Take(4)) {
                    Quaternion lq = Quaternion.Euler(0f, -(float)h.Rot, 0f);
                    // The offset is in the house's own frame, 0.6 past the half width and half
                    // depth, so the turnip sits just outside the front corner.
                    Vector3 lp = new Vector3(h.X, 0f, h.Z) + lq * new Vector3(h.W / 2f - 0.6f, 0f, -(h.D / 2f + 0.6f));
                    // The extra 180 degrees turns the turnip to face away from the house.
                    FefRealmBuild.PlaceBase(m, inst.World(lp.x, lp.z, 0f), lq * Quaternion.Euler(0f, 180f, 0f), Vector3.one, parent);
                    Decorations++;
                }
                return;
            }
            // Winter/spring: one sign on the first clear spot of a spiral out from the square.
            RealmRng rng = new RealmRng(r.Seed, "season" + Count);
            // The spiral tries 24 points, 0.9 rad apart and 4 to 38.5 units out. The first spot
            // that is clear and at least 6 from a gate wins; if none qualifies, nothing is placed.
            for (int i = 0; i < 24; i++) { double a = i * 0.9, d = 4.0 + i * 1.5; float x = (float)(Math.Cos(a) * d), z = (float)(Math.Sin(a) * d); if (!FefRealmBuild.Clear(inst, x, z, 2.5f, null) || FefRealmBuild.NearGate(inst, x, z, 6)) continue; FefRealmBuild.PlaceBase(m, inst.World(x, z, 0f), Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent); Decorations++; break; }
        }
        // The season's word for a settler's chat - one time in six, else null. Pure, for the tests.
        public static string Line(System.Random rng) {
            // Returns a line only when the roll is 0 out of 6, so about one chat in six.
            if (rng.Next(6) != 0) return null;
            switch (Name) {
                case "winter": return new string[] { "Cold enough to freeze the words in your mouth.", "Stock up on firewood - the roads close soon.", "Nobody travels in Deepwinter who doesn't have to." }[rng.Next(3)];
                case "spring": return new string[] { "The thaw's turned every road to mud.", "Lambing season. Mind the fields." }[rng.Next(2)];
                case "summer": return new string[] { "Long days, short tempers.", "The caravans are running again - and the bandits with them." }[rng.Next(2)];
                default: return new string[] { "Harvest's in. Time to drink.", "Leaves are turning. Wolves will be bold soon." }[rng.Next(2)];
            }
        }
        // The season described: day of season, next season, encounters, shop and crop effects, local weather lean.
        public static string Text() {
            // For example, a multiplier of 1.15 reads "up 15%" and 0.9 reads "down 10%".
            string pct = PriceMul("p") > 1f ? ("up " + Mathf.RoundToInt((PriceMul("p") - 1f) * 100f) + "%") : (PriceMul("p") < 1f ? ("down " + Mathf.RoundToInt((1f - PriceMul("p")) * 100f) + "%") : "as usual");
            string mat = PriceMul("m") > 1f ? ("up " + Mathf.RoundToInt((PriceMul("m") - 1f) * 100f) + "%") : (PriceMul("m") < 1f ? ("down " + Mathf.RoundToInt((1f - PriceMul("m")) * 100f) + "%") : "as usual");
            string growS = GrowMul < 1f ? "faster" : (GrowMul > 1f ? "slower" : "as usual");
            // On the last day of a season daysLeft is 1, so the text reads "1 day".
            int d = Today, L = Length, doy = DayOfSeason(d, L), daysLeft = L - doy + 1;
            string envLine = "";
            if (EffectsOn) {
                // The weather lean is shown only when the player stands inside a realm instance.
                Realm cur = Player.m_localPlayer != null ? FefRealm.InstanceAt(Player.m_localPlayer.transform.position)?.Realm : null;
                string e = cur != null ? EnvLean(cur, Index, Count) : null;
                if (e != null) envLine = " The season has turned the weather here (" + e + ").";
            }
            return "It is " + Name + ", day " + doy + " of " + L + " (" + FefCalendar.DateOf(FefCalendar.Day) + "); " + Names[(Index + 1) % 4] + " comes in " + daysLeft + (daysLeft == 1 ? " day." : " days.")
                 + (FefWild.On ? " Wild encounters come " + (EncounterMul > 1f ? "less often" : (EncounterMul < 1f ? "more often" : "as usual")) + " this season." : "")
                 + (EffectsOn ? "\nIn the shops: meads and goods " + pct + ", materials " + mat + "; crops grow " + growS + "." : "")
                 + envLine;
        }
        public static int Decorations;   // seasonal decorations placed
    }

    // Caravans: lived, market and port realms get a trader's cart on some days - by the caravan route
    // when the realm is on one, else by a hash of the realm seed and the day. Prices are lower while it is here.
    public static class FefCaravan {
        public static int Today { get { return TestDay >= 0 ? TestDay : (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0); } }

        /// <summary>
        /// Eligible means a lived realm, or a site id containing "market" or "port".
        /// </summary>
        public static bool Eligible(Realm r) { return r != null && (FefRepTest.Lived(r) || (r.Site != null ? r.Site.Id : "").Contains("market") || (r.Site != null ? r.Site.Id : "").Contains("port")); }   // lived, market or port
        public static bool Here(Realm r) {
            if (!Eligible(r)) return false;
            string k = FefCaravanRoutes.KeyOf(r);
            // A realm on a route follows the route schedule only, and the hash below is never used
            // for it.
            if (k != null && FefCaravanRoutes.OnRoute(k)) return FefCaravanRoutes.AtTown(k, Today) != null;
            // Off a route, about one day in four gets a caravan, fixed per realm seed and day.
            return Mathf.Abs(StringExtensionMethods.GetStableHashCode(r.Seed + "/caravan/" + Today)) % 4 == 0;
        }
        public static float PriceMul(Realm r) { return Here(r) ? 0.9f : 1f; }

        // Cart and lantern at the last gate spot, turned by the realm seed; the caravan master stands beside it
        // when there is room. The whole caravan is shown only on days it is here.
        public static void Place(FefRealmBuild.Instance inst, Transform parent) {
            if (!Eligible(inst.Realm)) return;
            RealmTpl tpl = FefRealmBuild.Tpl(new string[] { "Cart" });
            List<Vector3> st = FefWorld2.GateSpots(inst, 5);
            if (tpl == null || st.Count == 0) return;
            GameObject root = new GameObject("caravan"); root.transform.SetParent(parent, false);
            // The cart uses the last of up to five gate spots.
            Vector3 sp = st[st.Count - 1];
            // The cart's turn comes from the seed alone, so it faces the same way on every build
            // of the realm.
            Quaternion rot = Quaternion.Euler(0f, Mathf.Abs(StringExtensionMethods.GetStableHashCode(inst.Realm.Seed ?? "")) % 360, 0f);
            GameObject cart = FefRealmBuild.PlaceBase(tpl, inst.World(sp.x, sp.z, 0f), rot, Vector3.one, root.transform);
            // A box collider is added only if the cart has none, so it can still be hit and used.
            cart.name = "caravan_cart"; if (cart.GetComponent<Collider>() == null) { var bc = cart.AddComponent<BoxCollider>(); bc.size = new Vector3(2f, 1.6f, 3f); bc.center = new Vector3(0f, 0.8f, 0f); }
            cart.AddComponent<FefCaravanCart>().Key = inst.Key;
            GameObject e = new GameObject("caravan_lantern"); e.transform.SetParent(root.transform, false); e.transform.position = inst.World(sp.x, sp.z, 2.2f);
            Light l = e.AddComponent<Light>(); l.type = LightType.Point; l.color = new Color(1f, 0.75f, 0.4f); l.range = 8f; l.intensity = 1.2f; l.shadows = LightShadows.None;
            Vector3 tw = new Vector3(sp.x, 0f, sp.z) + rot * new Vector3(1.9f, 0f, 0.5f);
            // The master is placed only when a 0.4 radius beside the cart is clear; the cart and
            // lantern stand regardless.
            if (FefRealmBuild.Clear(inst, tw.x, tw.z, 0.4f, null)) {
                FefCaravanRoutes.Plan plan = FefCaravanRoutes.PlanFor(inst.Key);
                FefV170Trade.MakeVendor(inst, root.transform, "caravan", plan != null ? plan.Master : "Ulfar the Carter", "caravan master", inst.World(tw.x, tw.z, 0f), rot * Quaternion.Euler(0f, -90f, 0f), 901);
            }
            GameObject ctl = new GameObject("caravan_ctl"); ctl.transform.SetParent(parent, false);
            // The control object sits outside the caravan root so it stays active while the root
            // is hidden, and it sets the caravan's visibility from the day.
            FefDayShow ds = ctl.AddComponent<FefDayShow>(); ds.Target = root; ds.Realm = inst.Realm; ds.Kind = "caravan"; root.SetActive(Here(inst.Realm));
            Placed++;
        }
        public static int Placed;
        public static int TestDay = -1;
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefCaravan_Build_Patch {
        /// <summary>
        /// Records whether the details object was missing before the build, so only a build that
        /// creates it places the caravan.
        /// </summary>
        static void Prefix(FefRealmBuild.Instance inst, out bool __state) { __state = inst != null && inst.Details == null; }   // only builds that create the details place the caravan
        static void Postfix(FefRealmBuild.Instance inst, bool __state) {
            if (!__state || inst == null || inst.Details == null) return;
            // A failure is logged as a warning and does not stop the rest of the build.
            try { FefCaravan.Place(inst, inst.Details.transform); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: caravan: " + e.Message); }
        }
    }
}
