using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace {
    // Settlement animals: pen animals when pens are on, else hens around village houses; gulls or crows
    // perched on the roofs of market and shore settlements.
    public static class FefTownAnimals {
        public static int Placed;   // animals placed this session
        public static void Place(FefRealmBuild.Instance inst, Transform parent) {
            Realm r = inst.Realm; if (r?.Layout == null) return;
            string kind = r.Site?.Kind ?? "", sid = r.Site?.Id ?? "";
            // A site can match several kinds at once, for example a village with a port gets both
            // hens and gulls.
            bool town = kind == "village" || sid.Contains("farm") || sid.Contains("village");
            bool shore = sid.Contains("port") || sid.Contains("harbor") || sid.Contains("fishing");
            bool bazaar = kind == "town" || sid.Contains("market");
            if (!town && !shore && !bazaar) return;
            // A fixed stream name keeps animal placement the same on every rebuild of a realm.
            RealmRng rng = new RealmRng(r.Seed, "animals");
            var structs = r.Layout.Structs.Where(x => x != null && !x.Tent && !x.Burnt && !x.Field).ToList();
            if (structs.Count == 0) return;
            // When pens are on, the pen animals replace the hens below.
            if (FefPenAnimals.On) Placed += FefPenAnimals.Fences(inst, parent);
            // hens: up to four, a step or two off a house
            RealmTpl hen = town && !FefPenAnimals.On ? FefRealmBuild.Tpl(new string[] { "Hen", "Chicken" }) : null;
            // A blocked spot is skipped rather than retried, so fewer than four hens may appear.
            for (int i = 0; hen != null && i < 4; i++) {
                // The modulo keeps the index below the structure count.
                var st = structs[(int)(rng.F() * structs.Count) % structs.Count];
                // The distance is half the larger side plus 1 to 2.5, so hens stand just outside
                // the walls.
                double a = rng.Range(0, Math.PI * 2), d = Math.Max(st.W, st.D) / 2.0 + rng.Range(1.0, 2.5);
                float x = (float)(st.X + Math.Cos(a) * d), z = (float)(st.Z + Math.Sin(a) * d);
                if (!FefRealmBuild.Clear(inst, x, z, 0.4f, null)) continue;
                FefRealmBuild.PlacePivot(hen, inst.World(x, z, 0f), Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent);
                Placed++;
            }
            // birds on the roofs: gulls by the shore, crows elsewhere
            RealmTpl fowl = shore ? FefRealmBuild.Tpl(new string[] { "Seagal", "Crow" }) : FefRealmBuild.Tpl(new string[] { "Crow", "Seagal" });
            // Birds appear only in market, town or shore settlements, three at most, with no
            // clearance check.
            for (int i = 0; fowl != null && (bazaar || shore) && i < 3; i++) {
                var st = structs[(int)(rng.F() * structs.Count) % structs.Count];
                // The birds are placed 5.5 above the structure's centre, at roof height.
                Vector3 w = inst.World(st.X, st.Z, 5.5f);
                FefRealmBuild.PlacePivot(fowl, w, Quaternion.Euler(0f, (float)rng.Range(0, 360), 0f), Vector3.one, parent); Placed++;
            }
        }
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefTownAnimals_Build_Patch {
        static void Prefix(FefRealmBuild.Instance inst, out bool __state) { __state = inst != null && inst.Details == null; }   // only builds that create the details place animals
        static void Postfix(FefRealmBuild.Instance inst, bool __state) {
            if (!__state || inst == null || inst.Details == null) return;
            try { FefTownAnimals.Place(inst, inst.Details.transform); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: animals: " + e.Message); }
        }
    }
}
