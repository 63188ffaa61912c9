/*
 * Dresses a building with props so its module reads at a glance: Interior dispatches on the module
 * name to one layout routine, and the public helpers dress market stalls, yards, pens, fields,
 * graveyards, quays and gates. Each interior placement goes through Put, which converts a point
 * local to the building transform B (origin at the centre, x across the width w, z along the depth
 * d, with +d/2 the end the code treats as the back wall) into world space. Put also shrinks the
 * prop under the shared static Ceil, which callers set before dressing. Every random choice draws
 * from the passed RealmRng in call order, so adding, removing or reordering a draw shifts every
 * later pick from that generator. YardPut also reads PelmezoRealmBuild.CurInst and CurStruct, and
 * Graveyard and YardPut claim space through PelmezoRealmBuild.Claim so later placements avoid it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Interiors, props and animals. The job of this file is that the building reads as
    // what it is: a tavern with its tables and kegs, a keep with a throne, a temple with
    // pews, and a house with its bed and table. Same catalogue every time, seasoned by the
    // tavern's features.
    public static class PelmezoRealmDecor
    {
        /// <summary>
        /// Hands the candidate names to PelmezoRealmBuild.Tpl. Code in this file treats a null
        /// template as nothing to place: Put, ItemsOn and the others return or skip on null.
        /// </summary>
        static RealmTpl T(params string[] n) { return PelmezoRealmBuild.Tpl(n); }

        /// <summary>
        /// Each inner array is one pick. ItemsOn chooses an inner array at random and passes all of
        /// its names to T. Tankard appears in two of the 15 entries, so about 2 in 15 items drawn
        /// from this pool are tankards.
        /// </summary>
        static readonly string[][] TableFood = {
            new[]{ "Tankard", "TankardAnniversary" }, new[]{ "Bread" },
            new[]{ "CookedMeat" }, new[]{ "FishCooked" }, new[]{ "Sausages" },
            new[]{ "TurnipStew" }, new[]{ "CarrotSoup" }, new[]{ "QueensJam" }, new[]{ "Honey" },
            new[]{ "CookedDeerMeat", "CookedMeat" }, new[]{ "BoarJerky" }, new[]{ "Raspberry" },
            new[]{ "Blueberries" }, new[]{ "Cloudberry" }, new[]{ "Tankard" },
        };

        /// <summary>
        /// Same shape as TableFood, with 26 entries. Stall draws five at a time from it.
        /// </summary>
        static readonly string[][] MarketGoods = {
            new[]{ "Carrot" }, new[]{ "Turnip" }, new[]{ "Onion" }, new[]{ "Barley" }, new[]{ "Flax" },
            new[]{ "Bread" }, new[]{ "Honey" }, new[]{ "DeerHide" }, new[]{ "LeatherScraps" },
            new[]{ "Copper" }, new[]{ "Tin" }, new[]{ "Iron" }, new[]{ "Amber" }, new[]{ "Ruby" },
            new[]{ "Coins" }, new[]{ "FishRaw", "Fish1" }, new[]{ "RawMeat" }, new[]{ "Mushroom" },
            new[]{ "Thistle" }, new[]{ "Feathers" }, new[]{ "AxeBronze" }, new[]{ "SpearBronze" },
            new[]{ "ShieldWood" }, new[]{ "KnifeCopper" }, new[]{ "Wood" }, new[]{ "Resin" },
        };

        /// <summary>
        /// Flat name lists are used in two ways: indexed with rng.F() * Length to pick one name, or
        /// passed whole to T, as in T(Trophies) and T(Banners).
        /// </summary>
        static readonly string[] Trophies = {
            "TrophyBoar","TrophyDeer","TrophyNeck","TrophyWolf",
            "TrophyForestTroll","TrophyGreydwarf","TrophyLox",
            "TrophyDraugr","TrophyMoose","TrophyBjorn","TrophySerpent","TrophyFrostTroll",
        };
        /// <summary>
        /// The index expression rng.F() * Rugs.Length stays inside the array only while rng.F()
        /// returns values below 1.
        /// </summary>
        static readonly string[] Rugs = {
            "rug_deer","rug_wolf","rug_fur",
            "rug_hare","rug_straw","rug_moose","rug_Bjorn","rug_bogwitch_fur","rug_bogwitch_wolf",
            "rug_seal",
        };
        /// <summary>
        /// Eleven names. GateBanners picks one by a hash modulo this length, so adding or removing
        /// a name changes which banner every existing realm gets.
        /// </summary>
        static readonly string[] Banners = {
            "piece_banner01","piece_banner02","piece_banner03","piece_banner04","piece_banner05",
            "piece_banner06","piece_banner07","piece_banner08","piece_banner09","piece_banner10",
            "piece_banner11",
        };

        /// <summary>
        /// Used as a clearance from walls in metres, and in Home also as a rug scale and in the cat
        /// feature as a lift.
        /// </summary>
        public const float AisleHalf = 0.9f;
        // Interior ceiling in world height, so nothing placed rises through the roof.
        // 99 = unlimited.
        public static float Ceil = 99f;
        /// <summary>
        /// Height of the template's bounds times its prefab's y scale, or 0.8 when there is no
        /// template. For example, bounds 0.5 tall with a scale of 1.6 give 0.8. ItemsOn adds this
        /// to the floor offset to find the tabletop.
        /// </summary>
        static float Top(RealmTpl t) { return t != null ? t.B.size.y * t.Go.transform.localScale.y : 0.8f; }

        // Put, but under the roof: shrink rather than punch through the ceiling. Routed
        // through PelmezoRealmBuild.PlaceBase like the rest of the building.
        static GameObject Put(Transform B, RealmTpl t, float x, float y, float z, float yaw, float scale = 1f)
        {
            if (t == null) return null;
            // Height the prop would reach at the requested scale.
            float h = t.B.size.y * t.Go.transform.localScale.y * scale;
            // The check is skipped when Ceil is 98 or more, and for props under 5 cm. For example,
            // with Ceil 3, y 2 and h 1.5, the top 3.5 passes 2.85, so the scale becomes max(0.35,
            // 0.85 / 1.5) ≈ 0.567.
            if (Ceil < 98f && h > 0.05f && y + h > Ceil - 0.15f)
                scale *= Mathf.Max(0.35f, (Ceil - 0.15f - y) / h);  // never below 35%, still fits
            // The yaw is composed after B.rotation, so it turns the prop about B's own up axis.
            // The scale is uniform and B becomes the parent.
            return PelmezoRealmBuild.PlaceBase(t, B.TransformPoint(new Vector3(x, y, z)),
                B.rotation * Quaternion.Euler(0, yaw, 0), Vector3.one * scale, B);
        }

        /// <summary>
        /// Scatters n items drawn from pool across the top of a table standing at (x, z). The yaw
        /// must match the one the table itself was placed with, or the items spread along the wrong
        /// axes.
        /// </summary>
        static void ItemsOn(Transform B, RealmTpl table, float x, float z, float yaw, int n,
                            string[][] pool, RealmRng rng, float y0)
        {
            if (table == null) return;
            float top = y0 + Top(table);
            // The spread is ±35% of the table's bounds on each axis, at least ±0.3 m. For example,
            // a table 2 by 1 gives ±0.7 and ±0.35.
            float sx = Mathf.Max(0.3f, table.B.size.x * 0.35f), sz = Mathf.Max(0.3f, table.B.size.z * 0.35f);
            // Rotating the offset by the table's yaw keeps the scatter lined up with a turned
            // table.
            var rot = Quaternion.Euler(0, yaw, 0);
            for (int i = 0; i < n; i++)
            {
                // The pick draw is taken even when the template is missing. Each item placed takes
                // five draws in all: pick, two offsets, a yaw inside Put's argument and nothing
                // more.
                var t = T(pool[(int)(rng.F() * pool.Length)]);
                if (t == null) continue;
                Vector3 o = rot * new Vector3((float)rng.Range(-sx, sx), 0, (float)rng.Range(-sz, sz));
                // Scales the item so its largest side is about 0.6 m, and never enlarges it. A 1.2
                // m item gets 0.5, while a 0.3 m item stays at 1. The 0.05 floor avoids dividing
                // by zero.
                float s = Mathf.Min(1, 0.6f / Mathf.Max(0.05f, Mathf.Max(t.B.size.x, t.B.size.y, t.B.size.z)));
                Put(B, t, x + o.x, top, z + o.z, (float)rng.Range(0, 360), s);
            }
        }

        /// <summary>
        /// Picks the layout from the module name. An unmatched module places nothing.
        /// </summary>
        public static void Interior(Transform B, float w, float d, string module, Realm r,
                                    RealmRng rng, bool burnt)
        {
            // A burnt building gets only debris, whatever its module.
            if (burnt) { Scatter(B, w, d, rng); return; }
            float y = 0.12f;    // a touch above the floor level
            switch (module)
            {
                case "tavern":    Tavern(B, w, d, r, rng, y); break;
                case "longhouse": Longhouse(B, w, d, rng, y, false); break;
                case "hall":      Longhouse(B, w, d, rng, y, true); break;
                case "keep":      Keep(B, w, d, rng, y); break;
                case "temple":
                case "chapel":    Temple(B, w, d, rng, y); break;
                case "smithy":    Smithy(B, w, d, rng, y); break;
                case "barracks":  Barracks(B, w, d, rng, y); break;
                case "granary":   Store(B, w, d, rng, y); break;
                case "stable":    Stable(B, w, d, r, rng, y); break;
                case "mill":      Mill(B, w, d, rng, y); break;
                case "house_large": Home(B, w, d, rng, y, true); break;
                case "house":     Home(B, w, d, rng, y, false); break;
            }
        }

        // Where a tavern's tables stand in a hall of this size, as offsets from the centre:
        // one row down one side at 5.5 m spacing, stopping clear of the back, and the spot
        // for the round table on the other side with a further row behind it. Pure, so the
        // arithmetic can be checked without standing a house up.
        public static List<Vector2> TavernTables(float w, float d, out Vector2 round)
        {
            // Pure layout helper, with no placement or random draws. The round table's spot is
            // returned through round and is not in the list.
            var o = new List<Vector2>();
            // The left row sits 2.4 m in from the left wall. The round table and the second row
            // sit 2.4 m in from the right wall.
            float wall = -w / 2f + 2.4f, rWall = w / 2f - 2.4f;  // clear of the benches and the stairs
            float zHi = d / 2f - 6.4f;          // first row stops clear of the back
            // A table is kept only if its far edge (z + 1.2) stays short of zHi. For example, w 12
            // and d 24 give the rows z = -8.8, -3.3 and 2.2 at x = -3.6, since 7.7 + 1.2 passes
            // 5.6.
            for (float z = -d / 2f + 3.2f; z + 1.2f < zHi; z += 5.5f)
                o.Add(new Vector2(wall, z));
            // The round table sits 5.6 m in from the front on the right. With d 24 it is at (3.6,
            // -6.4).
            round = new Vector2(rWall, -d / 2f + 5.6f);
            // The second row starts one step behind the round table and stops 3.6 m short of the
            // back. With d 24 it gives z = -0.9 and 4.6, making five tables in all. With d 8
            // neither loop adds anything.
            for (float z = round.y + 5.5f; z + 1.2f < d / 2f - 3.6f; z += 5.5f)
                o.Add(new Vector2(rWall, z));
            return o;
        }

        static void Tavern(Transform B, float w, float d, Realm r, RealmRng rng, float y)
        {
            // Templates looked up once here are reused for every table, bench and keg in the hall.
            var br = T("piece_table_oak", "piece_table");
            var bench = T("piece_bench01", "piece_logbench01");
            var keg = T("barrell", "piece_chest_barrel");
            var chair = T("piece_chair", "piece_chair01", "piece_logbench01");
            // Two trestles down the side wall with food on them, and kegs against the wall.
            float wall = -w / 2f + 2.2f;
            // Two trestles at z = d/2 - 2.5 and d/2 - 4.7, turned 90°.
            for (int i = 0; i < 2; i++) Put(B, T("piece_table", "piece_table_oak"),
                wall, y, d / 2f - 2.5f - i * 2.2f, 90);
            // Four kegs stepping 1.6 m forward from the back along the left wall, each with one
            // yaw draw.
            for (int i = 0; i < 4; i++) Put(B, keg, -w / 2f + 0.7f, y, d / 2f - 1.2f - i * 1.6f,
                (float)rng.Range(0, 360));
            // These positions repeat the two trestles' positions so the food lands on them, three
            // items and then two. The template is looked up again with the same names only to read
            // its tabletop height.
            ItemsOn(B, T("piece_table", "piece_table_oak"), wall, d / 2f - 2.5f, 90, 3, TableFood, rng, y);
            ItemsOn(B, T("piece_table", "piece_table_oak"), wall, d / 2f - 4.7f, 90, 2, TableFood, rng, y);
            // -- the hall's tables, each with a bench either side and food on it.
            Vector2 roundAt;
            // roundAt is filled by TavernTables and used later for the round table.
            foreach (var row in TavernTables(w, d, out roundAt))
            {
                Put(B, br, row.x, y, row.y, 90);
                // Benches stand 1.2 m either side of each table in x, at the same yaw.
                Put(B, bench, row.x - 1.2f, y, row.y, 90);
                Put(B, bench, row.x + 1.2f, y, row.y, 90);
                // Four food items per hall table.
                ItemsOn(B, br, row.x, row.y, 90, 4, TableFood, rng, y);
            }
            // Three banners plus trophies along the walls.
            Decorate(B, w, d, rng, y, 3, true);
            var bed = T("bed", "piece_bed02");
            // Two beds side by side in the back right corner, 2.1 m apart.
            if (bed != null) { Put(B, bed, w / 2f - 1.3f, y, d / 2f - 1.6f, 180); Put(B, bed, w / 2f - 3.4f, y, d / 2f - 1.6f, 180); }
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0, y + .01f, d * 0.25f - 2.4f, 0, 1.2f);
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0, y + .01f, -d * 0.2f, 90, 1.1f);
            // Left wall, 7.6 m in from the back.
            Put(B, T("piece_MeadCauldron"), -w / 2f + 1f, y, d / 2f - 1.2f - 6.4f, 90);
            // -- a cooking corner: fire pit with the cauldron on it, pots beside it and a
            //    butcher's table.
            float rCook = w / 2f - 1.6f, wCook = -d / 2f + 1.6f;
            Put(B, T("fire_pit"), rCook, y, wCook);
            // Placed at the same point as the fire pit so the cauldron stands on it.
            Put(B, T("piece_cauldron"), rCook, y, wCook);
            Put(B, T("cauldron_ext4_pots", "prop_cauldron_ext1_spice"), rCook + 0.4f, y, wCook + 1.3f, 270);
            Put(B, T("cauldron_ext3_butchertable", "prop_cauldron_ext3_butchertable"), rCook - 1.5f, y, wCook - 0.4f);
            // -- the round table at its own spot. With games on it becomes a card table with
            //    six seats registered to it; otherwise it is a feasting table with four chairs.
            var corner = T("piece_table_round", "piece_table");
            // The round table is skipped in halls 10 m deep or less.
            if (corner != null && d > 10)
            {
                var cornerGo = Put(B, corner, roundAt.x, y, roundAt.y);
                // Games also need the table object itself, since it is registered below.
                bool games = PelmezoGames.On && cornerGo != null;
                ItemsOn(B, corner, roundAt.x, roundAt.y, 0, games ? 2 : 3,
                        games ? new[] { new[] { "Coins" }, new[] { "Coins" }, new[] { "Tankard" } } : TableFood, rng, y);
                var ch = T("piece_chair", "piece_chair01", "piece_logbench01");
                // The key is empty when no chair template was found.
                string chKey = ch != null ? ch.Name : "";
                var seats = new List<Transform>();
                int chairs = games ? 6 : 4;
                for (int i = 0; i < chairs; i++)
                {
                    // Chairs sit evenly around the table: six at 0°, 60° … 300° on a 1.45 m ring,
                    // or four at 0°, 90°, 180° and 270° on a 1.25 m ring. The kg + 180 yaw turns
                    // each chair opposite its own bearing from the table.
                    float kg = i * (360f / chairs);
                    var seat = Quaternion.Euler(0f, kg, 0f) * new Vector3(0, 0, games ? 1.45f : 1.25f);
                    // Falls back to the chair looked up at the start, which used the same names.
                    var chairGo = Put(B, ch ?? chair, roundAt.x + seat.x, y, roundAt.y + seat.z, kg + 180);
                    // Only chairs that were actually placed become seats, so fewer than six can be
                    // registered.
                    if (games && chairGo != null)
                        seats.Add(PelmezoGameTavern.SeatOf(chairGo, chKey));
                }
                if (games)
                {
                    // Register the table and its seats under a key for this realm and building.
                    string feastTitle = r != null && r.Tavern != null
                        ? r.Name + " - card table"
                        : (B.name ?? "Tavern") + " - card table";
                    // The key is realm seed plus building name, with "?" when there is no realm.
                    // Two buildings named alike in one realm build the same key.
                    var feastTable = PelmezoGameTavern.Add(cornerGo,
                        "realm:" + (r?.Seed ?? "?") + ":" + B.name, feastTitle);
                    if (feastTable != null)
                        foreach (var sh in seats) { feastTable.Seats.Add(sh); feastTable.Chair.Add(true); }
                }
            }
            // Features from the tavern's description, as the words say.
            if (r?.Tavern?.Features != null)
                foreach (var f in r.Tavern.Features) TavernFeature(B, w, d, f, r, rng, y);
        }

        // Each feature phrase maps to named props; a phrase with no match places nothing.
        static void TavernFeature(Transform B, float w, float d, string feature, Realm r,
                                  RealmRng rng, float y)
        {
            // Lower-casing makes the match case-insensitive. A null feature becomes "" and matches
            // nothing. Checks run top to bottom and each returns, so a phrase containing two keys
            // gets only the first match.
            string f = (feature ?? "").ToLowerInvariant();
            // The dragon skull is mounted above the back wall, facing out over the room.
            if (f.Contains("dragon skull"))
            {
                // 2.3 m up and 0.45 m off the back wall, turned to face the room, at 1.6 scale.
                // Put may still shrink it under Ceil.
                Put(B, T("TrophyDragonQueen", "TrophySerpent"), 0, y + 2.3f, d / 2f - 0.45f, 180, 1.6f);
                return;
            }
            if (f.Contains("troll's head"))
            {
                // A quarter of the width right of centre, on the back wall.
                Put(B, T("TrophyForestTroll", "TrophyFrostTroll"), w / 4f, y + 2.2f, d / 2f - 0.45f, 180, 1.5f);
                return;
            }
            if (f.Contains("wall of shields"))
            {
                // Eight names, but the loop below uses only the first six, since i % 8 equals i
                // for i below 6.
                var shields = new[] { "ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldIronSquare", "ShieldWoodTower", "ShieldKnight", "ShieldSerpentscale", "ShieldBlackmetal" };
                for (int i = 0; i < 6; i++)
                {
                    var sh = T(shields[i % shields.Length], "ShieldWood");
                    if (sh == null) continue;
                    // Spacing is (d - 5) / 6, at least 1.4 m. With d 20 the step is 2.5, giving z
                    // from -7.5 to 5. With d 10 the step is 1.4, giving z from -2.5 to 4.5.
                    float z = -d / 2f + 2.5f + i * Mathf.Max(1.4f, (d - 5f) / 6f);
                    // Heights alternate between 1.7 m and 2.2 m above the floor offset, on the
                    // right wall.
                    var at = B.TransformPoint(new Vector3(w / 2f - 0.25f, y + 1.7f + (i % 2) * 0.5f, z));
                    // Turned to face into the room, then tilted up so the shield stands
                    // against the side wall rather than lying flat.
                    var go = PelmezoRealmBuild.PlaceBase(sh, at, B.rotation * Quaternion.Euler(0, -90, 0) * Quaternion.Euler(-80f, 0, 0), Vector3.one * 1.1f, B);
                    if (go != null) go.name = "shield";
                }
                return;
            }
            if (f.Contains("ship's prow"))
            {
                // A raised stage at the end of the hall with a prow on it.
                var floor = T("wood_floor", "wood_floor_1x1");
                if (floor != null)
                {
                    // A child anchor near the back right corner. Floor lays a 3.5 by 3 platform on
                    // it at 0.35 m above the floor offset.
                    var stage = new GameObject("stage").transform;
                    stage.SetParent(B, false);
                    stage.localPosition = new Vector3(w / 2f - 2f, 0f, d / 2f - 2.6f);
                    PelmezoRealmBuild.Floor(stage, 3.5f, 3f, floor, y + 0.35f);
                }
                // Sits at y + 0.4, just on top of that platform, 0.9 m off the back wall, at 0.8
                // scale.
                Put(B, T("shipwreck_karve_dragonhead", "shipwreck_karve_bow", "shipwreck_karve_stern"),
                    w / 2f - 2f, y + 0.4f, d / 2f - AisleHalf, 180, 0.8f);   // prow pointing out of the hall
                return;
            }
            if (f.Contains("fireplace big enough"))
            {
                // The hearth against the back wall, falling back to a fire pit.
                Put(B, T("hearth", "fire_pit"), 0, y, d / 2f - 1.6f, 180, 1.2f);
                return;
            }
            if (f.Contains("rune-carved pillar"))
            {
                // On the left wall, a quarter of the depth towards the front.
                Put(B, T("stone_pillar", "HeathRockPillar", "piece_dvergr_pole"), -w / 2f + 1.2f, y, -d / 4f);
                // A blue light 1.6 m up at the pillar, with range 4 and no shadows.
                Glow(B, new Vector3(-w / 2f + 1.2f, y + 1.6f, -d / 4f), new Color(0.4f, 0.8f, 1f), 4f, 1.2f);
                return;
            }
            if (f.Contains("inlaid with old coins"))
            {
                // No table is placed here. The point lies between the two left-wall trestles (d/2
                // - 2.5 and d/2 - 4.7), and the six items take the height of a table template
                // there. Two in three are coins.
                ItemsOn(B, T("piece_table", "piece_table_oak"), -w / 2f + 2.2f, d / 2f - 3.6f, 90, 6,
                    new[]{ new[]{"Coins"}, new[]{"Coins"}, new[]{"Amber"} }, rng, y);
                return;
            }
            if (f.Contains("map of the region"))
            {
                // Near the front on the left, turned 90°.
                Put(B, T("piece_cartographytable", "piece_table_runed"), -w / 2f + 1.4f, y, -d / 2f + 2.5f, 90);
                return;
            }
            if (f.Contains("staircase"))
            {
                // Two stair pieces, each 1 m higher and 1 m further back than the last.
                var st = T("wood_stair", "wood_stepladder", "piece_grausten_stonestair");
                for (int i = 0; i < 2; i++)
                    Put(B, st, w / 2f - 1.2f, y + i * 1.0f, d / 2f - 5.2f + i * 1.0f);
                return;
            }
            if (f.Contains("window of coloured glass"))
            {
                // A red light high on the left wall, with range 7.
                Glow(B, new Vector3(-w / 2f + .6f, y + 2.2f, 0), new Color(1, .25f, .15f), 7, 1.4f);
                return;
            }
            if (f.Contains("well right in the middle"))
            {
                // The "well" anchor is created even when the realm has no kit, in which case it
                // stays empty.
                var wellT = new GameObject("well").transform; wellT.SetParent(B, false);
                wellT.localPosition = new Vector3(-w / 4f, 0, -d / 2f + 2.2f);   // the corner by the door
                if (r?.Kit != null) PelmezoRealmBuild.Well(wellT, r.Kit);
                return;
            }
            if (f.Contains("tree growing through"))
            {
                var tree = T("Oak1", "Beech1", "Birch1");
                if (tree != null)
                {
                    // Size it toward about 9 m tall, within limits.
                    float s = 9f / Math.Max(2f, tree.B.size.y);
                    Put(B, tree, -w / 4f, y - .3f, -d / 6f, (float)rng.Range(0, 360), Mathf.Clamp(s, .4f, 1.2f));
                }
                return;
            }
            if (f.Contains("cat the size"))
            {
                // A small animal, shrunk down, stands in for the cat.
                var pet = T("Lox_Calf", "Boar_piggy", "Hare");
                // The point is the second trestle's spot (-w/2 + 2.2, d/2 - 4.7), and the 0.9 m
                // lift puts the animal on that table, at 0.35 scale.
                var go = Put(B, pet, -w / 2f + 2.2f, y + AisleHalf, d / 2f - 4.7f, 90, 0.35f);
                if (go != null) go.name = "animal";
                return;
            }
        }

        static void Glow(Transform B, Vector3 local, Color c, float range, float intensity)
        {
            // A plain child of B at the given local point, carrying only a point light.
            var go = new GameObject("glow"); go.transform.SetParent(B, false); go.transform.localPosition = local;
            var li = go.AddComponent<Light>();
            li.type = LightType.Point; li.color = c; li.range = range; li.intensity = intensity;
            li.shadows = LightShadows.None;       // cheap; these are all off-axis
        }

        /// A market stall: goods laid out on its table, and a barrel or chest beside it.
        public static void Stall(Transform stall, RealmTpl table, RealmRng rng)
        {
            // Five goods centred on the stall's own origin, at floor height, unrotated.
            if (table != null) ItemsOn(stall, table, 0, 0, 0, 5, MarketGoods, rng, 0f);
            // One draw picks a barrel or a chest half the time each, with barrell as the second
            // name. A second draw gives the yaw.
            Put(stall, T(rng.F() < 0.5 ? "barrell" : "piece_chest_wood", "barrell"), 1.6f, 0, 0.4f,
                (float)rng.Range(0, 360));
        }

        // ---- External yard -------------------------------------------------
        // Stock at one gable end, a barrel by the front, and then either a cart or a pile
        // out to the other side. Overlap-checked so nothing lands in a neighbour's wall.
        public static void Yard(Transform B, float w, float d, RealmRng rng)
        {
            // -1 or +1 selects which gable end gets the stack. The other props go to the opposite
            // side.
            float gx = (rng.F() < 0.5 ? -1 : 1);                       // which gable end
            // Just outside that end, 0.7 m past the wall, at a random z within the middle half of
            // the depth.
            YardPut(B, T("wood_stack", "wood_core_stack", "piece_logbench01"), gx * (w / 2f + 0.7f), (float)rng.Range(-d / 4f, d / 4f), 90);
            // A barrel six times in ten, near the front corner of the opposite end.
            if (rng.F() < 0.6) YardPut(B, T("barrell"), -gx * (w / 2f + 0.6f), -d / 2f + 0.8f, (float)rng.Range(0, 360));
            // A cart one time in four. Only when that misses is a second draw taken, so a pile
            // appears with chance 0.75 × 0.35 ≈ 0.26.
            if (rng.F() < 0.25) YardPut(B, T("Cart"), -gx * (w / 2f + 2.2f), d / 4f, (float)rng.Range(0, 360));
            else if (rng.F() < 0.35)
                YardPut(B, T("stone_pile", "coal_pile", "wood_stack"), -gx * (w / 2f + 0.8f), d / 4f, 0);
        }

        // One yard prop, clear of every sibling already claimed.
        //
        // Through PelmezoRealmBuild.Room so it's clear of what the current structure has
        // claimed, then claimed itself and placed with Put.
        static void YardPut(Transform B, RealmTpl t, float x, float z, float yaw)
        {
            if (t == null) return;
            // With no current instance the overlap check and claim are skipped, and the prop is
            // placed directly.
            var inst = PelmezoRealmBuild.CurInst;
            if (inst != null)
            {
                // Room and Claim work in anchor-relative world x/z, not in B's local frame.
                var a = B.TransformPoint(new Vector3(x, 0, z)) - inst.Anchor;
                float rad = PelmezoRealmBuild.Radius(t, 1f) * 0.85f;
                // A prop that does not fit is dropped, not moved.
                if (!PelmezoRealmBuild.Room(a.x, a.z, rad, -rad + 0.10f, PelmezoRealmBuild.CurStruct)) return;
                // Claiming makes later yard props and structures see this one.
                PelmezoRealmBuild.Claim(a.x, a.z, rad);
            }
            Put(B, t, x, 0, z, yaw, 1f);
        }

        // ---- Sleeping -------------------------------------------------------

        static void Longhouse(Transform B, float w, float d, RealmRng rng, float y, bool hall)
        {
            var br = T("piece_table_oak", "piece_table");
            var bench = T("piece_bench01", "piece_logbench01");
            // One bay per 4 m of depth beyond 8 m, at least one. d 20 gives 3 bays at z = -7, -3
            // and 1; d 10 gives 1.
            int bays = Mathf.Max(1, Mathf.FloorToInt((d - 8f) / 4f));
            for (int i = 0; i < bays; i++)
            {
                float z = -d / 2f + 3f + i * 4f;
                // Each bay is mirrored: a table 1.8 m and a bench 0.8 m in from each side wall,
                // with three food items on the table.
                foreach (float sx in new[] { -1f, 1f })
                {
                    Put(B, br, sx * (w / 2f - 1.8f), y, z);
                    Put(B, bench, sx * (w / 2f - 0.8f), y, z);
                    ItemsOn(B, br, sx * (w / 2f - 1.8f), z, 0, 3, TableFood, rng, y);
                }
            }
            if (hall)
            {
                // The dais is a 4 by 2.4 stone floor at 0.45 m near the back. The throne uses the
                // same 0.45 height so it stands on it.
                var pl = T("stone_floor_2x2");
                if (pl != null)
                {
                    var dais = new GameObject("dais").transform; dais.SetParent(B, false);
                    dais.localPosition = new Vector3(0, 0, d / 2f - 1.4f);
                    PelmezoRealmBuild.Floor(dais, 4f, 2.4f, pl, 0.45f);
                }
                Put(B, T("piece_throne01", "piece_throne02", "piece_blackwood_bench"), 0, 0.45f, d / 2f - 1.3f, 180);
                // The whole banner list is passed to T for both banners.
                Put(B, T(Banners), -1.8f, y, d / 2f - 0.5f, 180);
                Put(B, T(Banners), 1.8f, y, d / 2f - 0.5f, 180);
            }
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0, y + .01f, -d * 0.1f, 90, 1.3f);
            // The hall gets four banners, the longhouse two, and both get trophies.
            Decorate(B, w, d, rng, y, hall ? 4 : 2, /*trophies*/true);
            // beds for the longhouse; the hall has none
            var bed = T("bed", "piece_bed02");
            if (!hall && bed != null)
            {
                Put(B, bed, -w / 2f + 1.2f, y, d / 2f - 1.5f, 90);
                Put(B, bed, w / 2f - 1.2f, y, d / 2f - 1.5f, -90);
            }
            // A chest in the front left corner.
            Put(B, T("piece_chest_wood", "piece_chest"), -w / 2f + 0.8f, y, -d / 2f + 1.2f, 90);
        }

        static void Keep(Transform B, float w, float d, RealmRng rng, float y)
        {
            // The throne stands on the floor at the back, with no dais.
            Put(B, T("piece_throne02", "piece_throne01"), 0, y, d / 2f - 1.5f, 180);
            var br = T("piece_table_oak", "piece_table");
            // The table and its two benches, 1.4 m to each side, sit a tenth of the depth forward
            // of centre, with four food items on the table.
            Put(B, br, 0, y, -d * 0.1f, 0);
            ItemsOn(B, br, 0, -d * 0.1f, 0, 4, TableFood, rng, y);
            Put(B, T("piece_bench01"), -1.4f, y, -d * 0.1f, 0);
            Put(B, T("piece_bench01"), 1.4f, y, -d * 0.1f, 0);
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0, y + .01f, d * 0.2f, 0, 1.4f);
            Put(B, T("CastleKit_groundtorch", "piece_groundtorch"), -1.6f, y, d / 2f - 1.6f);
            Put(B, T("CastleKit_groundtorch", "piece_groundtorch"), 1.6f, y, d / 2f - 1.6f);
            // Four banners spread evenly from -w/2 + 2 to w/2 - 2 on the back wall. w 10 gives x =
            // -3, -1, 1 and 3.
            for (int i = 0; i < 4; i++)
                Put(B, T(Banners), -w / 2f + 2f + i * (w - 4f) / 3f, y, d / 2f - 0.4f, 180);
            Decorate(B, w, d, rng, y, 4, false);
            Put(B, T("piece_chest_blackmetal", "piece_chest_wood"), w / 2f - 1.2f, y, d / 2f - 1.2f, -90);
        }

        static void Temple(Transform B, float w, float d, RealmRng rng, float y)
        {
            // The altar-like table sits at the back, flanked by two torches.
            Put(B, T("piece_blackmarble_table", "piece_table_runed", "piece_table"), 0, y, d / 2f - 1.8f);
            Put(B, T("piece_groundtorch_green", "piece_groundtorch_blue", "piece_groundtorch"), -1.6f, y, d / 2f - 1.6f);
            Put(B, T("piece_groundtorch_green", "piece_groundtorch_blue", "piece_groundtorch"), 1.6f, y, d / 2f - 1.6f);
            Put(B, T(Banners), 0, y, d / 2f - 0.4f, 180);
            // pews
            var pew = T("piece_bench_runed", "piece_bench01", "piece_logbench01");
            // Pairs of pews every 2.2 m, 22% of the width out from centre, stopping 3.5 m short of
            // the back. d 12 gives rows at -4, -1.8 and 0.4.
            for (float z = -d / 2f + 2f; z < d / 2f - 3.5f; z += 2.2f)
            { Put(B, pew, -w * 0.22f, y, z); Put(B, pew, w * 0.22f, y, z); }
            Decorate(B, w, d, rng, y, 2, false);
        }

        static void Smithy(Transform B, float w, float d, RealmRng rng, float y)
        {
            // The forge and its extension sit a quarter in from each side in the back half, with
            // the smelter on the right at mid-depth.
            Put(B, T("forge"), -w / 4f, y, d / 4f, 180);
            Put(B, T("forge_ext1", "forge_ext2"), w / 4f, y, d / 4f, 180);
            Put(B, T("smelter"), w / 4f, y, 0, 180);
            Put(B, T("piece_workbench"), -w / 4f, y, -d / 6f, 90);
            // A table with weapons and metal laid out on it.
            var bh = T("piece_table", "piece_table_oak");
            Put(B, bh, w / 2f - 1.1f, y, -d / 2f + 1.6f, 90);
            // Three draws from six weapon and metal names onto the front right table.
            ItemsOn(B, bh, w / 2f - 1.1f, -d / 2f + 1.6f, 90, 3, new[]
            {
                new[]{"AxeBronze"}, new[]{"SwordBronze"}, new[]{"SpearBronze"},
                new[]{"MaceBronze"}, new[]{"Iron"}, new[]{"Bronze"},
            }, rng, y);
            Decorate(B, w, d, rng, y, 1, false);
        }

        static void Barracks(Transform B, float w, float d, RealmRng rng, float y)
        {
            var bed = T("bed", "piece_bed02");
            // Beds face each other along both side walls every 2.4 m, stopping 1.5 m short of the
            // back. d 10 gives z = -3.2, -0.8 and 1.6, so three pairs.
            for (float z = -d / 2f + 1.8f; z < d / 2f - 1.5f; z += 2.4f)
            { Put(B, bed, -w / 2f + 1.2f, y, z, 90); Put(B, bed, w / 2f - 1.2f, y, z, -90); }
            var br = T("piece_table", "piece_table_oak");
            Put(B, br, 0, y, 0);
            ItemsOn(B, br, 0, 0, 0, 3, new[]
            {
                new[]{"ShieldWood"}, new[]{"SwordBronze"}, new[]{"Tankard"}, new[]{"BoarJerky"},
            }, rng, y);
            // A chest at the back centre, 0.9 m off the wall.
            Put(B, T("piece_chest_wood"), 0, y, d / 2f - AisleHalf, 180);
            Decorate(B, w, d, rng, y, 2, false);
        }

        static void Store(Transform B, float w, float d, RealmRng rng, float y)
        {
            var chest = T("piece_chest_wood", "piece_chest");
            var keg = T("barrell", "piece_chest_barrel");
            for (int i = 0; i < 6; i++)
            {
                // Random spots with a 1 m margin from every wall.
                float x = (float)rng.Range(-w / 2 + 1, w / 2 - 1);
                float z = (float)rng.Range(-d / 2 + 1, d / 2 - 1);
                // Keeps a lane clear at the front centre. A spot within 1.5 m of the centre line
                // and 2.8 m of the front is pushed to x = ±1.7, so x 0.4 becomes 1.7.
                if (Mathf.Abs(x) < 1.5f && z < -d / 2f + 2.8f) x = x < 0 ? -1.7f : 1.7f;
                // Four draws per piece: x, z, chest or barrel, and yaw.
                Put(B, rng.F() < 0.5 ? chest : keg, x, y, z, (float)rng.Range(0, 360));
            }
        }

        static void Stable(Transform B, float w, float d, Realm r, RealmRng rng, float y)
        {
            // Fence runs only along segments 1→2, 2→3 and 3→0 (right, back and left), leaving the
            // front edge from 0 to 1 open.
            var fence = T("wood_fence");
            var pts = new[]
            {
                new Vector3(-w / 2f, 0, -d / 2f), new Vector3(w / 2f, 0, -d / 2f),
                new Vector3(w / 2f, 0, d / 2f),   new Vector3(-w / 2f, 0, d / 2f),
            };
            for (int i = 1; i < 4; i++) PelmezoRealmBuild.WallLine(B, fence, pts[i], pts[(i + 1) % 4], 1.2f);
            // Three to five animals, since rng.F() * 3 truncates to 0–2, inside 70% of the
            // footprint. r and r.Biome must be set for a stable.
            Animals(B, AnimalsFor(r.Biome.Id), 3 + (int)(rng.F() * 3), w * 0.7f, d * 0.7f, rng, y);
        }

        static void Mill(Transform B, float w, float d, RealmRng rng, float y)
        {
            // A stonecutter, then the store's chests and barrels.
            Put(B, T("piece_stonecutter", "piece_workbench"), 0, y, d / 4f, 180);
            // Store then adds its six chests and barrels anywhere in the room.
            Store(B, w, d, rng, y);
        }

        static void Home(Transform B, float w, float d, RealmRng rng, float y, bool big)
        {
            // A bed in the back right corner and a chest in the back left.
            Put(B, T("bed", "piece_bed02"), w / 2f - 1.1f, y, d / 2f - 1.4f, -90);
            Put(B, T("piece_chest_wood"), -w / 2f + 0.8f, y, d / 2f - 0.8f, 90);
            var br = T("piece_table", "piece_table_round");
            // The table stands 0.9 m in from the left wall, an eighth of the depth behind centre.
            float tableX = -w / 2f + AisleHalf, tableZ = d / 8f;
            Put(B, br, tableX, y, tableZ, 90);
            ItemsOn(B, br, tableX, tableZ, 90, 2, TableFood, rng, y);
            // A stool at the near side of the table, facing across it: nobody takes the seat
            // in the middle of the aisle.
            Put(B, T("piece_chair", "piece_bench01"), tableX + 1f, y, tableZ, -90);
            // The rug's scale is AisleHalf, 0.9.
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0.5f, y + .01f, 0.3f, 0, AisleHalf);
            if (big)
            {
                // Only large houses get the cooking corner: the cauldron stacked on the fire pit,
                // with a tool 1.3 m to the side.
                Put(B, T("fire_pit"), w / 4f, y, -d / 4f);
                Put(B, T("piece_cauldron"), w / 4f, y, -d / 4f);
                Put(B, T("cauldron_ext5_mortarandpestle", "cauldron_ext6_rollingpins"), w / 4f + 1.3f, y, -d / 4f, -90);
            }
            // Half the time one trophy goes 2 m up on the back wall.
            if (rng.F() < 0.5) Put(B, T(Trophies), 0, y + 2f, d / 2f - 0.3f, 180);
        }

        // Torches and banners along the walls, more of them for the grander modules.
        static void Decorate(Transform B, float w, float d, RealmRng rng, float y, int banners, bool trophies)
        {
            // Torches are skipped entirely when there is no template, but banners and trophies are
            // still placed.
            var torch = T("piece_walltorch");
            if (torch != null)
                foreach (float sx in new[] { -1, 1f })
                    for (float z = -d / 2f + 3; z < d / 2f - 1; z += 6f)
                        Put(B, torch, sx * (w / 2f - 0.35f), y + 1.6f, z, sx > 0 ? -90 : 90);
            for (int i = 0; i < banners; i++)
            {
                // Banners alternate left and right, 3 m apart from 2 m in. Four banners land at
                // -d/2 + 2, 5, 8 and 11.
                float sx = (i % 2 == 0 ? -1 : 1);
                Put(B, T(Banners[(int)(rng.F() * Banners.Length)]),
                    sx * (w / 2f - 0.6f), y, -d / 2f + 2f + i * 3f, sx > 0 ? -90 : 90);
            }
            if (trophies)
                for (int i = 0; i < 3; i++)
                    Put(B, T(Trophies[(int)(rng.F() * Trophies.Length)]),
                        (float)rng.Range(-w / 3, w / 3), y + 2.3f, d / 2f - .35f, 180);
        }

        // After the fire: a few small pieces of debris scattered across the floor.
        static void Scatter(Transform B, float w, float d, RealmRng rng)
        {
            // The same template is used for all four pieces.
            var mine = T("SwampTree1_log", "Rock_3", "stone_wall_1x1");
            for (int i = 0; i < 4; i++)
                Put(B, mine, (float)rng.Range(-w / 3, w / 3), -0.2f, (float)rng.Range(-d / 3, d / 3),
                    (float)rng.Range(0, 360), 0.25f);
        }

        // What's kept in the pens belongs to the biome.
        static string[] AnimalsFor(string biome)
        {
            // A null or unlisted biome falls to the default list.
            switch (biome)
            {
                case "plains": case "badlands": return new[] { "Lox", "Boar", "Hen" };
                case "mountain":      return new[] { "Wolf", "Hen", "Boar" };
                case "deepnorth":     return new[] { "Moose_calf", "Wolf", "Hen" };
                case "swamp": case "shadowfell": return new[] { "Hen", "Boar" };
                case "ashlands":      return new[] { "Asksvin", "Hen" };
                case "fire":          return new[] { "Asksvin" };
                case "air":           return new[] { "Hare", "Deer" };
                case "earth": case "water": return new[] { "Hare" };
                case "mistlands":     return new[] { "Hare", "Hen" };
                default:              return new[] { "Boar", "Hen", "Deer" };
            }
        }

        // ---- small stuff ---------------------------------------------------

        public static void Animals(Transform B, string[] kinds, int n, float w, float d, RealmRng rng, float y)
        {
            for (int i = 0; i < n; i++)
            {
                // Boar and Hen are passed as further names after the chosen kind.
                var t = T(kinds[(int)(rng.F() * kinds.Length)], "Boar", "Hen");
                // A missing template takes only the pick draw, not the four a placed animal takes.
                if (t == null) continue;
                // Random spot in a w by d rectangle around B's origin with a random yaw, placed
                // through PlacePivot rather than PlaceBase.
                var go = PelmezoRealmBuild.PlacePivot(t, B.TransformPoint(new Vector3(
                            (float)rng.Range(-w / 2, w / 2), y, (float)rng.Range(-d / 2, d / 2))),
                        B.rotation * Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one, B);
                if (go != null) go.name = "animal";
            }
        }

        /// Crops planted in rows across the field, and a banner at its end so it reads as
        /// someone's and not empty meadow.
        public static void Field(PelmezoRealmBuild.Instance inst, RStruct s, RealmRng rng, Transform parent)
        {
            // Plains grow barley and flax, mountain and deepnorth onions and turnips, and
            // everywhere else carrots, turnips and barley.
            string[] crops = inst.Realm.Biome.Id == "plains" ? new[] { "Pickable_Barley", "Pickable_Flax" }
                           : inst.Realm.Biome.Id == "mountain" || inst.Realm.Biome.Id == "deepnorth"
                             ? new[] { "Pickable_Onion", "Pickable_Turnip" }
                             : new[] { "Pickable_Carrot", "Pickable_Turnip", "Pickable_Barley" };
            // One crop kind is drawn for the whole field.
            var t = T(crops[(int)(rng.F() * crops.Length)], "Pickable_Carrot", "Pickable_Turnip");
            if (t == null) return;
            var fld = new GameObject("field");
            fld.transform.SetParent(parent, false);
            // Rotates by -s.Rot about the vertical, matching the sign used for structures in Boat
            // and GateBanners.
            fld.transform.SetPositionAndRotation(inst.World(s.X, s.Z, 0f),
                                                 Quaternion.Euler(0, -(float)s.Rot, 0));
            int n = 0;
            // A grid of 1.5 m columns and 2 m rows, capped at 160 plants. A 12 by 10 field gives 8
            // columns and 5 rows, 40 plants.
            for (float x = -(float)s.W / 2f + .75f; x < s.W / 2d && n < 160; x += 1.5f)
                for (float z = -(float)s.D / 2f + 1; z < s.D / 2d && n < 160; z += 2f, n++)
                {
                    var wp = fld.transform.TransformPoint(new Vector3(x, 0, z));
                    // Ground height comes from the instance's terrain at the plant's
                    // anchor-relative x/z, so each plant follows the slope.
                    float gy = inst.Anchor.y + inst.Ground(wp.x - inst.Anchor.x, wp.z - inst.Anchor.z);
                    // Set just below the ground height at that spot.
                    PelmezoRealmBuild.PlaceBase(t, new Vector3(wp.x, gy - .05f, wp.z),
                        Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one * (float)rng.Range(.85, 1.1), fld.transform);
                }
            var banner = T(Banners);
            if (banner != null)
                PelmezoRealmBuild.PlaceBase(banner, fld.transform.TransformPoint(new Vector3((float)s.W / 2f - .5f, 0, 0)),
                                        fld.transform.rotation, Vector3.one, fld.transform);
        }

        /// A cluster of grave markers at a random bearing out towards the edge, skipping
        /// water, each tilted a little.
        //
        // Through PelmezoRealmBuild.Room so a marker never stands where the road runs or on top
        // of a neighbour's.
        public static void Graveyard(PelmezoRealmBuild.Instance inst, RealmRng rng, Transform parent)
        {
            var t = T("MountainGraveStone01", "Rock_3");
            if (t == null) return;
            // Centred 78% of the layout radius out along one random bearing.
            double r = inst.Realm.Layout.R;
            double a0 = rng.Range(0, Math.PI * 2);
            // Fourteen slots in rows of five: k % 5 gives x offsets -3.6 to 3.6, and k / 5 gives z
            // offsets 0, 2.2 and 4.4, making rows of 5, 5 and 4. The offsets are in layout axes,
            // not turned with the bearing.
            for (int k = 0; k < 14; k++)
            {
                double x = Math.Cos(a0) * r * 0.78 + (k % 5) * 1.8 - 3.6;
                double z = Math.Sin(a0) * r * 0.78 + (k / 5) * 2.2;
                if (inst.Realm.Layout.IsWater(x, z)) continue;
                // Slots on water or without room are skipped, not moved. A placed marker claims
                // 0.6 m so later placements avoid it.
                if (!PelmezoRealmBuild.Room((float)x, (float)z, 0.6f, 0.4f, null)) continue;
                PelmezoRealmBuild.Claim((float)x, (float)z, 0.6f);
                // Scales the marker to about 1.4 m tall and never enlarges it. Bounds of 2.8 give
                // 0.5.
                float sc = Mathf.Min(1f, 1.4f / Mathf.Max(0.3f, t.B.size.y));
                PelmezoRealmBuild.PlaceBase(t, inst.World(x, z, -0.1f),
                    Quaternion.Euler((float)rng.Range(-8, 8), (float)rng.Range(-20, 20), 0), Vector3.one * sc, parent);
            }
        }

        public static void Boat(PelmezoRealmBuild.Instance inst, RStruct s, RealmRng rng, Transform parent)
        {
            // A karve or a raft at the quay, on the water.
            var t = T(rng.F() < 0.6 ? "Karve" : "Raft", "Karve", "Raft");
            if (t == null) return;
            var rot = Quaternion.Euler(0, -(float)s.Rot, 0);
            // 3.5 m along the structure's x and 2 m in from its -z edge, turned with the
            // structure.
            var pos = new Vector3((float)s.X, 0, (float)s.Z) + rot * new Vector3(3.5f, 0,
                -((float)s.D) / 2f + 2f);
            // WaterY is added to the anchor, so it is taken as a height relative to the anchor.
            var p = inst.Anchor + new Vector3(pos.x, inst.WaterY - 0.35f, pos.z);
            PelmezoRealmBuild.PlaceBase(t, p, rot, Vector3.one, parent);
        }

        // Two banners either side of the gate, faction's.
        public static void GateBanners(PelmezoRealmBuild.Instance inst, RStruct s, Transform parent)
        {
            // Named after the first faction, or the realm when there is none, so every gate of a
            // realm shows the same banner for the same name.
            int idx = Math.Abs((inst.Realm.Story.Factions.Count > 0
                ? inst.Realm.Story.Factions[0].N : inst.Realm.Name).GetHashCode()) % Banners.Length;
            var t = T(Banners[idx]);
            if (t == null) return;
            var rot = Quaternion.Euler(0, -(float)s.Rot, 0);
            foreach (float ex in new[] { -1f, 1f })
            {
                var pos = new Vector3((float)s.X, 0, (float)s.Z)
                        + rot * new Vector3(ex * ((float)s.W / 2f + 0.5f), 0, -((float)s.D) / 2f - .5f);
                PelmezoRealmBuild.PlaceBase(t, inst.World(pos.x, pos.z, 0), rot * Quaternion.Euler(0, 180, 0), Vector3.one, parent);
            }
        }
    }
}
