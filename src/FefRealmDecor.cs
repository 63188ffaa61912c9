/*
 * Furnishes the interiors and yards of generated realm buildings, and scatters realm-wide props
 * such as fields, graves, boats and gate banners. Interior chooses a furnishing method from the
 * module name. Those methods compute positions in the building's local frame and hand each piece
 * to Put, which shrinks it under the current ceiling and drops it if it would sit in water or a
 * doorway, then calls FefRealmBuild.PlaceBase. ItemsOn, FloorUnder and TrophyPut rely on surfaces
 * already placed, so tables and walls must exist before items or trophies go on them, and
 * Physics.SyncTransforms is called first so those new colliders are hit. Yard, Animals, Field and
 * Graveyard instead claim free room through FefRealmBuild and settle pieces on terrain, drawing
 * every random choice from the passed RealmRng in call order.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /*──── interior / yard decoration ───────────────────────────────────────────
     * Walls close the room but an empty interior reads as a crate. Each module
     * gets the furniture that says what it is: taverns tables, barrels and a
     * hearth, longhouses long tables and benches, keeps a throne and torches,
     * temples an altar between green torches, smithies a forge and a smelter,
     * stables animals. A prefab that does not resolve is skipped rather than
     * floated.
     *
     * Items ON a table sit at the table's own top and are spread over its own
     * footprint, so a small table does not hang its food off the edges. */
    public static class FefRealmDecor
    {
        /// <summary>
        /// Also used as a wall offset by Home, Barracks and the ship's-prow feature, so changing it
        /// moves those pieces as well.
        /// </summary>
        public const float AisleHalf = 0.9f; // doorways are 2.2m; keep a cart's width clear
        /// <summary>
        /// Read by every Put call. At its default of 99 the ceiling test, which needs a value below
        /// 98, is off. Any lower value set here stays in force for all later placements until it is
        /// set again.
        /// </summary>
        public static float Ceil = 99f;
        /// <summary>
        /// Shorthand for FefRealmBuild.Tpl with a list of alternative prefab names. Callers treat a
        /// null result as a piece that did not resolve and skip it.
        /// </summary>
        static RealmTpl T(params string[] n) => FefRealmBuild.Tpl(n);

        // Every placer funnels through here. Under a bounded ceiling a tall piece is scaled
        // down to fit; nothing is placed in water or in a doorway.
        static GameObject Put(Transform B, RealmTpl t, float x, float y, float z, float yaw, float scale = 1f,
                              [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            // A null template places nothing. This lets callers pass unresolved T(...) results
            // straight through.
            if (t == null) return null;
            // slope is the piece's placed height: the bounds height times the prefab's own Y scale
            // times the requested scale.
            float slope = t.B.size.y * t.Go.transform.localScale.y * scale;
            // Example: Ceil 3, y 0.12 and a 4 m piece give 4.12, which is above 2.85, so scale
            // becomes (2.85 − 0.12) / 4 ≈ 0.68 and the top lands at the margin. The factor has a
            // floor of 0.35, so a very tall piece can still pass the ceiling. Pieces under 5 cm
            // are never rescaled.
            if (Ceil < 98f && slope > 0.05f && y + slope > Ceil - 0.15f) scale *= Mathf.Max(0.35f, (Ceil - 0.15f - y) / slope);
            // The point is converted to world space because the water and doorway tests below work
            // in realm coordinates relative to the instance anchor.
            Vector3 w = B.TransformPoint(new Vector3(x, y, z));
            // Outside an active instance, both of the following tests are skipped and the piece is
            // placed without them.
            FefRealmBuild.Instance I = FefRealmBuild.CurInst;
            // Never where there is water: a prop below the surface is invisible.
            if (I != null && w.y - I.Anchor.y < I.WaterY - 0.1f && I.Realm.Layout.IsWater(w.x - I.Anchor.x, w.z - I.Anchor.z)) return null;
            // and never in a doorway - a crate on it reads as a barrier.
            if (I != null && FefRealmBuild.InDoorway(I, w.x - I.Anchor.x, w.z - I.Anchor.z, 0.3f, FefRealmBuild.WallOwner ?? FefRealmBuild.CurStruct)) return null;
            // The rotation is the building's rotation followed by the local yaw. who is filled in
            // by the compiler with the calling method's name, or forwarded from TrophyPut, and is
            // passed to PlaceBase together with this file's name.
            return FefRealmBuild.PlaceBase(t, w, B.rotation * Quaternion.Euler(0f, yaw, 0f), Vector3.one * scale, B, "FefRealmDecor.cs", who);
        }

        // a head on the wall only goes where there is something behind it to hang on
        static GameObject TrophyPut(Transform B, RealmTpl t, float x, float y, float z, float yaw, float scale = 1f,
                                    [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            if (t == null) return null;
            // Pushes pending transform changes into the physics scene, so the raycasts below can
            // hit walls placed earlier in this build.
            Physics.SyncTransforms();
            Vector3 at = B.TransformPoint(new Vector3(x, y, z));
            // The wall is taken to lie along the building's local forward axis. Home and Decorate
            // hang trophies there, a few tenths of a metre short of d/2.
            Vector3 wallN = B.TransformDirection(Vector3.forward);
            int mask = LayerMask.GetMask("Default", "static_solid", "piece");
            bool onWall = false;
            // Probes at the point and 0.3 m above and below it. One hit is enough, so a trophy
            // still hangs when the wall is found at only one of the three heights.
            foreach (float lift in new float[] { 0f, 0.3f, -0.3f })
            {
                // Each probe starts 0.1 m back from the point and runs 0.5 m forward, so a wall
                // face up to 0.4 m in front of the trophy counts.
                if (Physics.Raycast(at + Vector3.up * lift - wallN * 0.1f, wallN, 0.5f, mask, QueryTriggerInteraction.Ignore)) { onWall = true; break; }
            }
            // With no wall found, the trophy is left out. Otherwise Put still applies its own
            // ceiling, water and doorway checks.
            if (!onWall) return null;
            return Put(B, t, x, y, z, yaw, scale, who);
        }

        // the surface that is actually under a point, not just the terrain
        static float FloorUnder(Transform B, float x, float z, float fallback)
        {
            FefRealmBuild.Instance I = FefRealmBuild.CurInst;
            // Without an instance, the caller's fallback height is returned unchanged.
            if (I == null) return fallback;
            Vector3 w = B.TransformPoint(new Vector3(x, 0f, z));
            // ground is the terrain height in world space, read from the instance's ground
            // function at the anchor-relative point.
            float ground = I.Anchor.y + I.Ground(w.x - I.Anchor.x, w.z - I.Anchor.z);
            float top = ground;
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            // The ray starts 2 m above the higher of the terrain and the building's local zero at
            // that point. It runs to 5 cm below the terrain, so any floor, table or stage between
            // those heights is seen.
            Vector3 from = new Vector3(w.x, Mathf.Max(w.y, ground) + 2f, w.z);
            foreach (var h in Physics.RaycastAll(from, Vector3.down, from.y - ground + 0.05f, mask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (!h.collider.transform.IsChildOf(B)) continue; // another instance's floor is not ours
                // The highest hit wins, so an item above a table lands on the table top rather
                // than on the floor beneath. With no hits, top stays at the terrain.
                if (h.point.y > top) top = h.point.y;
            }
            // Example: terrain at world 10.0, a table top of this building hit at 10.9, and the
            // building origin at 10.0 give a result of 0.9 in B's local frame.
            return B.InverseTransformPoint(new Vector3(w.x, top, w.z)).y;
        }
        /// <summary>
        /// Uses the template's bounds height at its prefab scale. A null template gives 0.8, but
        /// ItemsOn returns before calling this with a null table.
        /// </summary>
        static float Top(RealmTpl t) => t == null ? 0.8f : t.B.size.y * t.Go.transform.localScale.y;

        // a scatter of props ON a table. The span follows the table's own footprint and a
        // larger prop is scaled down so the whole set still reads as the table's.
        static void ItemsOn(Transform B, RealmTpl table, float x, float z, float yaw, int n, string[][] pool, RealmRng rng, float y0)
        {
            if (table == null) return;
            // ty is the table top: the floor height y0 plus the table's full height.
            float ty = y0 + Top(table);
            // Items stay within 35% of the table's bounds either side of its centre, which is the
            // inner 70% of its footprint, but never less than ±0.3 m. A 2 m by 1 m table gives
            // ±0.7 by ±0.35.
            float hx = Mathf.Max(0.3f, table.B.size.x * 0.35f), hz = Mathf.Max(0.3f, table.B.size.z * 0.35f);
            // The spread is turned by the table's yaw, so it matches a table placed at that same
            // yaw.
            Quaternion r = Quaternion.Euler(0, yaw, 0);
            for (int i = 0; i < n; i++)
            {
                // Each pool entry is a list of alternative names. An entry whose names all fail to
                // resolve just means one fewer item.
                RealmTpl it = T(pool[(int)(rng.F() * pool.Length)]);
                if (it == null) continue;
                // The offset is drawn inside the half-spans and then rotated, so it is relative to
                // the table centre (x, z).
                Vector3 off = r * new Vector3((float)rng.Range(-hx, hx), 0f, (float)rng.Range(-hz, hz));
                // The item's largest bounds dimension is capped at 0.6 m. A 1.2 m item gets scale
                // 0.5; anything 0.6 m or smaller keeps scale 1.
                float scale = Mathf.Min(1f, 0.6f / Mathf.Max(0.05f, Mathf.Max(it.B.size.x, Mathf.Max(it.B.size.y, it.B.size.z))));
                // Synced on every pass, so the table's collider and those of items already set
                // down are visible to FloorUnder.
                Physics.SyncTransforms();
                // a surface found just below the table top is used instead
                float ly = ty;
                float gy = FloorUnder(B, x + off.x, z + off.z, ty);
                // Only a surface from 2 cm to 1 m below the computed top is used. For example, a
                // top computed at 0.92 with a surface found at 0.85 puts the item at 0.85. A hit
                // on the table's own top, or anything higher, keeps ty.
                if (gy < ty - 0.02f && gy > ty - 1f) ly = gy;
                // Each item also gets a random yaw. Put can still drop it if it lies over water or
                // a doorway.
                Put(B, it, x + off.x, ly, z + off.z, (float)rng.Range(0, 360), scale);
            }
        }

        /// <summary>
        /// w and d are the room's width along local x and depth along local z, centred on B. Stable
        /// needs a non-null r because it reads r.Biome; Tavern handles a null r.
        /// </summary>
        public static void Interior(Transform B, float w, float d, string module, Realm r, RealmRng rng, bool burnt)
        {
            if (burnt) { Scatter(B, w, d, rng); return; } // rubble, not furniture
            // All modules share a floor height of 0.12 above the building origin.
            float y = 0.12f;
            // A module name not listed here gets no furniture at all.
            switch (module)
            {
                case "tavern": Tavern(B, w, d, r, rng, y); break;
                case "longhouse": Longhouse(B, w, d, rng, y, false); break;
                // "hall" reuses the longhouse layout, with the dais, throne and throne banners
                // switched on and the beds left out.
                case "hall": Longhouse(B, w, d, rng, y, true); break;
                case "keep": Keep(B, w, d, rng, y); break;
                case "temple": case "chapel": Temple(B, w, d, rng, y); break;
                case "smithy": Smithy(B, w, d, rng, y); break;
                case "barracks": Barracks(B, w, d, rng, y); break;
                case "granary": Store(B, w, d, rng, y); break;
                case "stable": Stable(B, w, d, r, rng, y); break;
                case "mill": Mill(B, w, d, rng, y); break;
                case "house_large": Home(B, w, d, rng, y, true); break;
                case "house": Home(B, w, d, rng, y, false); break;
            }
        }

        // Table positions down each long wall.
        public static List<Vector2> TavernTables(float w, float d, out Vector2 round)
        {
            var at = new List<Vector2>();
            // Table columns stand 2.4 m in from the left and right side walls.
            float lx = -w / 2f + 2.4f, rx = w / 2f - 2.4f;
            // The left column stops 6.4 m short of the back wall, leaving space for the feast
            // tables that Tavern puts there.
            float lEnd = d / 2f - 3.2f - 3.2f; // keep clear of the feast table
            // Example with d = 20: tables go at z −6.8 and −1.3. The next, at 4.2, fails because
            // 5.4 is not below lEnd 3.6.
            for (float z = -d / 2f + 3.2f; z + 1.2f < lEnd; z += 5.5f) at.Add(new Vector2(lx, z));
            // The round table takes the first right-hand slot. It is returned separately because
            // Tavern furnishes it differently from the others.
            round = new Vector2(rx, -d / 2f + 5.6f);
            // Right-hand tables continue 5.5 m apart beyond the round one and stop 3.6 m short of
            // the back wall. With d = 20 there is one, at z 1.1.
            for (float z = round.y + 5.5f; z + 1.2f < d / 2f - 3.6f; z += 5.5f) at.Add(new Vector2(rx, z));
            return at;
        }
        static void Tavern(Transform B, float w, float d, Realm r, RealmRng rng, float y)
        {
            // Column tables prefer the oak table, while the feast tables prefer the plain one.
            var t = T("piece_table_oak", "piece_table");
            var bench = T("piece_bench01", "piece_logbench01");
            // Two feast tables on the left side at the back, 2.2 m apart and turned 90°.
            for (int k = 0; k < 2; k++) Put(B, T("piece_table", "piece_table_oak"), -w / 2f + 2.2f, y, d / 2f - 2.5f - k * 2.2f, 90);
            var barrel = T("barrell", "piece_chest_barrel");
            // Four barrels down the left wall, 1.6 m apart, starting 1.2 m from the back wall.
            for (int i = 0; i < 4; i++)
                Put(B, barrel, -w / 2f + 0.7f, y, d / 2f - 1.2f - i * 1.6f, (float)rng.Range(0, 360));
            // feast table along the end wall
            ItemsOn(B, T("piece_table", "piece_table_oak"), -w / 2f + 2.2f, d / 2f - 2.5f, 90, 3, TableFood, rng, y);
            // Both ItemsOn calls reuse the feast tables' positions, so their food sits on those
            // tables. ItemsOn only reads the template's size and does not place a table itself.
            ItemsOn(B, T("piece_table", "piece_table_oak"), -w / 2f + 2.2f, d / 2f - 4.7f, 90, 2, TableFood, rng, y);
            Vector2 round;
            // Each column table gets a bench 1.2 m to either side along x and four food items.
            foreach (var tp in TavernTables(w, d, out round))
            {
                Put(B, t, tp.x, y, tp.y, 90);
                Put(B, bench, tp.x - 1.2f, y, tp.y, 90);
                Put(B, bench, tp.x + 1.2f, y, tp.y, 90);
                ItemsOn(B, t, tp.x, tp.y, 90, 4, TableFood, rng, y);
            }
            // Adds three side-wall banners, the wall torches, and up to three trophies on the back
            // wall.
            Decorate(B, w, d, rng, y, 3, true);
            // two beds at the back of the room
            var bed = T("bed", "piece_bed02");
            // Two beds in the back right corner, 2.1 m apart, placed only when a bed template
            // resolves.
            if (bed != null) { Put(B, bed, w / 2f - 1.3f, y, d / 2f - 1.6f, 180); Put(B, bed, w / 2f - 3.4f, y, d / 2f - 1.6f, 180); }
            // Two random rugs, raised 1 cm above the floor: this one in the back half, the next
            // across the front half at 90°.
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0f, y + 0.01f, d * 0.25f - 2.4f, 0, 1.2f);
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0f, y + 0.01f, -d * 0.2f, 90, 1.1f);
            // The mead cauldron sits 7.6 m from the back wall, just past the last barrel at 6.0 m.
            Put(B, T("piece_MeadCauldron"), -w / 2f + 1f, y, d / 2f - 1.2f - 6.4f, 90);
            // the hearth in the corner by the front wall
            float fx = w / 2f - 1.6f, fz = -d / 2f + 1.6f;
            // The fire pit and cauldron share one spot, so the cauldron stands over the fire. The
            // pots and butcher table are offset around them.
            Put(B, T("fire_pit"), fx, y, fz, 0);
            Put(B, T("piece_cauldron"), fx, y, fz, 0);
            Put(B, T("cauldron_ext4_pots", "prop_cauldron_ext1_spice"), fx + 0.4f, y, fz + 1.3f, 270);
            Put(B, T("cauldron_ext3_butchertable", "prop_cauldron_ext3_butchertable"), fx - 1.5f, y, fz - 0.4f, 0);

            // round table in the far corner
            var roundT = T("piece_table_round", "piece_table");
            // The round table needs a resolved template and a room deeper than 10 m.
            if (roundT != null && d > 10f)
            {
                var rt = Put(B, roundT, round.x, y, round.y, 0);
                // with games on it becomes a card table with coins on it instead of food
                bool games = FefGames.On && rt != null;
                if (!games) ItemsOn(B, roundT, round.x, round.y, 0, 3, TableFood, rng, y);
                else ItemsOn(B, roundT, round.x, round.y, 0, 2,
                             new[] { new[] { "Coins" }, new[] { "Coins" }, new[] { "Tankard" } }, rng, y);
                var stool = T("piece_chair", "piece_chair01", "piece_logbench01");
                // The chair's prefab name is handed to SeatOf. With no chair template the name is
                // empty, Put places nothing, and no seats are collected.
                string seatPrefab = stool != null ? stool.Name : "";
                var seats = new List<Transform>();
                // six seats on a wider ring for a card table, four otherwise
                int nc = games ? 6 : 4;
                for (int i = 0; i < nc; i++)
                {
                    float a = i * 360f / nc;
                    // Seat i sits at angle i·360/nc on a ring of 1.45 m (card table) or 1.25 m
                    // (otherwise) and is turned a + 180°. Four seats land at 0°, 90°, 180° and
                    // 270°.
                    Vector3 o = Quaternion.Euler(0, a, 0) * new Vector3(0f, 0f, games ? 1.45f : 1.25f);
                    var st = Put(B, stool, round.x + o.x, y, round.y + o.z, a + 180, 1);
                    // Only seats that were actually placed are recorded, so a seat dropped by Put
                    // leaves a gap rather than a null entry.
                    if (games && st != null) seats.Add(FefGameTavern.SeatOf(st, seatPrefab));
                }
                if (games)
                {
                    // The display name uses the realm's name when the realm has a tavern record,
                    // otherwise the building's name, otherwise "Tavern".
                    string name = r != null && r.Tavern != null ? r.Name + " - card table"
                                : (B.name ?? "Tavern") + " - card table";
                    // The game key joins the realm seed ("?" without a realm) with the building
                    // name.
                    var game = FefGameTavern.Add(rt, "realm:" + (r?.Seed ?? "?") + ":" + B.name, name);
                    // Each collected seat is registered with a matching true in Chair, which keeps
                    // the two lists the same length.
                    if (game != null) for (int i = 0; i < seats.Count; i++) { game.Seats.Add(seats[i]); game.Chair.Add(true); }
                }
            }

            // the features this tavern rolled at founding - a dragon skull over the bar, a map of
            // the region, a ship's prow...
            if (r?.Tavern?.Features != null)
                foreach (string f in r.Tavern.Features) TavernFeature(B, w, d, f, r, rng, y);
        }

        // one feature sentence, acted on only when there is something to act WITH.
        // Every branch checks its piece resolved, so a missing prefab gives a plain tavern.
        static void TavernFeature(Transform B, float w, float d, string feature, Realm r, RealmRng rng, float y)
        {
            // Matching is a case-insensitive substring search. Each branch returns, so only the
            // first matching phrase in the order below acts on a sentence. A null feature becomes
            // empty and matches nothing.
            var f = (feature ?? "").ToLowerInvariant();

            // The skull hangs 2.3 m up at the centre of the back wall, at 1.6 scale. Put's ceiling
            // clamp can shrink it further.
            if (f.Contains("dragon skull")) { Put(B, T("TrophyDragonQueen", "TrophySerpent"), 0f, y + 2.3f, d / 2f - 0.45f, 180, 1.6f); return; }
            if (f.Contains("troll's head")) { Put(B, T("TrophyForestTroll", "TrophyFrostTroll"), w / 4f, y + 2.2f, d / 2f - 0.7f, 180, 1.1f); return; }

            if (f.Contains("wall of shields"))
            {
                // a run of them down one wall, each a different kind
                string[] kinds = { "ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldIronSquare",
                                   "ShieldWoodTower", "ShieldKnight", "ShieldSerpentscale", "ShieldBlackmetal" };
                // Six shields, each tried with its own kind first and then with ShieldWood.
                for (int i = 0; i < 6; i++)
                {
                    var t = T(kinds[i % kinds.Length], "ShieldWood");
                    if (t == null) continue;
                    // Spacing is (d − 5)/6 but at least 1.4 m. For d = 20 the spacing is 2.5 m, so
                    // z runs from −7.5 to 5.0.
                    float z = -d / 2f + 2.5f + i * Mathf.Max(1.4f, (d - 5f) / 6f);
                    // PlaceBase is called directly, so the shields skip Put's ceiling, water and
                    // doorway checks. They sit 0.25 m in from the right wall, and every other one
                    // hangs 0.5 m higher. The rotation yaws −90° and then tilts −80° about the
                    // shield's own x axis.
                    var sh = FefRealmBuild.PlaceBase(t, B.TransformPoint(new Vector3(w / 2f - 0.25f, y + 1.7f + (i % 2) * 0.5f, z)),
                                   B.rotation * Quaternion.Euler(0f, -90, 0) * Quaternion.Euler(-80, 0, 0), Vector3.one * 1.1f, B);
                    if (sh != null) sh.name = "shield";
                }
                return;
            }

            if (f.Contains("ship's prow"))
            {
                // the dragonhead stands on a low wooden stage against the far wall
                var stageMat = T("wood_floor", "wood_floor_1x1");
                if (stageMat != null)
                {
                    // The stage is its own child of B, placed at the back right, so Floor lays the
                    // boards in the stage's frame.
                    var stage = new GameObject("stage").transform;
                    stage.SetParent(B, false);
                    stage.localPosition = new Vector3(w / 2f - 2f, 0f, d / 2f - 2.6f);
                    FefRealmBuild.Floor(stage, 3.5f, 3f, stageMat, y + 0.35f, 1f);
                }
                // The prow stands 0.4 m above y, just over the stage raised 0.35 m, AisleHalf in
                // from the back wall.
                Put(B, T("shipwreck_karve_dragonhead", "shipwreck_karve_bow", "shipwreck_karve_stern"),
                    w / 2f - 2f, y + 0.4f, d / 2f - AisleHalf, 180, 0.8f);
                return;
            }
            // A hearth centred on the back wall and turned to face the room, at 1.2 scale.
            if (f.Contains("fireplace big enough")) { Put(B, T("hearth", "fire_pit"), 0f, y, d / 2f - 1.6f, 180, 1.2f); return; }
            if (f.Contains("rune-carved pillar"))
            {
                Put(B, T("stone_pillar", "HeathRockPillar", "piece_dvergr_pole"), -w / 2f + 1.2f, y, -d / 4f, 0);
                // A blue-white light 1.6 m up the pillar, with a range of 4 m.
                Glow(B, new Vector3(-w / 2f + 1.2f, y + 1.6f, -d / 4f), new Color(0.4f, 0.8f, 1f), 4f, 1.2f);
                return;
            }
            // No table is placed here. The spot at d/2 − 3.6 lies between the feast tables at d/2
            // − 2.5 and d/2 − 4.7, so the coins and amber drop onto whatever surface FloorUnder
            // finds within 1 m below the computed top.
            if (f.Contains("inlaid with old coins")) { ItemsOn(B, T("piece_table", "piece_table_oak"), -w / 2f + 2.2f, d / 2f - 3.6f, 90, 6,
                new[] { new[] { "Coins" }, new[] { "Coins" }, new[] { "Amber" } }, rng, y); return; }
            // A cartography table near the front left corner, with a runed table as fallback.
            if (f.Contains("map of the region")) { Put(B, T("piece_cartographytable", "piece_table_runed"), -w / 2f + 1.4f, y, -d / 2f + 2.5f, 90); return; }
            if (f.Contains("staircase"))
            {
                var st = T("wood_stair", "wood_stepladder", "piece_grausten_stonestair");
                Put(B, st, w / 2f - 1.2f, y, d / 2f - 5.2f, 0);
                return;
            }
            // A red light near the left wall, 2.2 m up, with a range of 7 m.
            if (f.Contains("window of coloured glass")) { Glow(B, new Vector3(-w / 2f + 0.6f, y + 2.2f, 0f), new Color(1f, 0.25f, 0.15f), 7f, 1.4f); return; }
            // The well's anchor object is always created. Only the well itself needs r.Kit.
            if (f.Contains("well right in the middle")) { var wt = new GameObject("well").transform; wt.SetParent(B, false); wt.localPosition = new Vector3(-w / 4f, 0f, -d / 2f + 2.2f);
                if (r?.Kit != null) FefRealmBuild.Well(wt, r.Kit);
                return; }
            if (f.Contains("tree growing through"))
            {
                var tr = T("Oak1", "Beech1", "Birch1");
                // Scale aims for roughly 9 m of height: a 15 m tree gets 0.6. The result is
                // clamped to 0.4–1.2, and the tree is sunk 0.3 m below the floor.
                if (tr != null) { float vis = 9f / Mathf.Max(2f, tr.B.size.y);
                    Put(B, tr, -w / 4f, y - 0.3f, -d / 6f, (float)rng.Range(0, 360), Mathf.Clamp(vis, 0.4f, 1.2f)); }
                return;
            }
            if (f.Contains("cat the size"))
            {
                var animal = T("Lox_Calf", "Boar_piggy", "Hare");
                // The same spot as the second feast table. FloorUnder finds that table's top, so
                // the animal sits on the table.
                float px = -w / 2f + 2.2f, pz = d / 2f - 4.7f;
                // PlacePivot is used at 0.35 scale, bypassing Put and its checks.
                var a = animal == null ? null : FefRealmBuild.PlacePivot(animal, B.TransformPoint(new Vector3(px, FloorUnder(B, px, pz, y), pz)),
                                 B.rotation * Quaternion.Euler(0, 90, 0), Vector3.one * 0.35f, B);
                if (a != null) a.name = "animal"; return;
            }
        }

        // a feature light, parented to the decorated building
        static void Glow(Transform t, Vector3 localPos, Color c, float range, float intensity)
        {
            // One point light per call with no shadows. It is parented without keeping world
            // position, so localPos is in the building's frame.
            var go = new GameObject("glow"); go.transform.SetParent(t, false);
            go.transform.localPosition = localPos;
            var L = go.AddComponent<Light>(); L.type = LightType.Point; L.color = c; L.range = range; L.intensity = intensity;
            L.shadows = LightShadows.None;
        }

        public static void Stall(Transform stall, RealmTpl table, RealmRng rng)
        {
            // Five market goods on the stall's table, with the table's centre at the stall origin
            // and a floor height of 0.
            if (table != null) ItemsOn(stall, table, 0f, 0f, 0f, 5, MarketGoods, rng, 0f);
            // Even odds of a barrel or a wooden chest, with the barrel as fallback.
            var crate = T(rng.F() < 0.5 ? "barrell" : "piece_chest_wood", "barrell");
            // The crate stands on whatever surface FloorUnder finds at (1.6, 0.4) in the stall's
            // frame.
            Put(stall, crate, 1.6f, FloorUnder(stall, 1.6f, 0.4f, 0f), 0.4f, (float)rng.Range(0, 360));
        }

        // a wood stack by one side wall, a barrel and a cart or a heap by the other,
        // each set off the wall by its own half-extent and the wall's thickness.
        public static void Yard(Transform B, float w, float d, RealmRng rng)
        {
            // The wood stack goes on the chosen side. The barrel and the cart or heap go on the
            // opposite side.
            float side = rng.F() < 0.5 ? -1f : 1f;
            // Wall thickness comes from the current realm's kit wall, falling back to "woodwall".
            var wallMat = FefRealmBuild.Tpl(FefRealmBuild.Current?.Kit?.Wall, "woodwall");
            // Uses the smaller horizontal extent of the wall template, clamped to 0.2–1.5 m, or
            // 0.35 m if nothing resolves.
            float thick = wallMat != null ? Mathf.Clamp(Mathf.Min(wallMat.B.size.x, wallMat.B.size.z), 0.2f, 1.5f) : 0.35f;
            // Off is the distance from the building centre: half the width plus the larger of gap
            // and (half the wall thickness + 0.25 m + the prop's half-extent along x at that yaw).
            // Example: a thickness of 0.35 and a half-extent of 0.6 give 1.025, which beats a 0.7
            // gap.
            float Off(RealmTpl t, float yaw, float gap)
                => w / 2f + Mathf.Max(gap, thick / 2f + 0.25f + (t != null ? FefRealmBuild.HalfAlong(t, Quaternion.Euler(0f, yaw, 0f), Vector3.one, Vector3.right) : 0f));
            var stack = T("wood_stack", "wood_core_stack", "piece_logbench01");
            // The stack goes at a random z within the middle half of the depth.
            YardPut(B, stack, side * Off(stack, 90f, 0.7f), (float)rng.Range(-d / 4f, d / 4f), 90f);
            // A barrel with 60% odds near the front corner, kept at least 0.6 m out from the side
            // wall and at least its radius plus 0.35 m.
            if (rng.F() < 0.6) { var barrel = T("barrell"); YardPut(B, barrel, -side * (w / 2f + Mathf.Max(0.6f, 0.35f + FefRealmBuild.Radius(barrel, 1f))), -d / 2f + 0.8f, (float)rng.Range(0, 360)); }
            // A cart with 25% odds. Otherwise a second draw gives a heap 35% of the time, about
            // 26% overall, and that extra draw shifts the random stream for later calls.
            if (rng.F() < 0.25)
            {
                var cart = T("Cart");
                YardPut(B, cart, -side * (w / 2f + Mathf.Max(2.2f, 0.35f + FefRealmBuild.Radius(cart, 1f))), d / 4f, (float)rng.Range(0, 360));
            }
            else if (rng.F() < 0.35) { var heap = T("stone_pile", "coal_pile", "wood_stack"); YardPut(B, heap, -side * Off(heap, 0f, 0.8f), d / 4f, 0f); }
        }

        // A yard prop is checked against free room, the realm's walls and its roads, and is
        // left out rather than nudged when any of them is too close.
        static void YardPut(Transform B, RealmTpl t, float x, float z, float yaw)
        {
            if (t == null) return;
            FefRealmBuild.Instance I = FefRealmBuild.CurInst;
            if (I != null)
            {
                // c is relative to the anchor, so it matches the realm layout's walls, its roads
                // and the claimed room.
                Vector3 c = B.TransformPoint(new Vector3(x, 0f, z)) - I.Anchor;
                // The footprint radius is 85% of the template's radius.
                float r = FefRealmBuild.Radius(t, 1f) * 0.85f;
                // Requires free room of radius r with a 0.8 m margin. The current structure is
                // passed along to the room test.
                if (!FefRealmBuild.Room(c.x, c.z, r, 0.8f, FefRealmBuild.CurStruct)) return;
                // Every realm wall segment must be at least r + 1.2 m away.
                foreach (RWall seg in I.Realm.Layout.Walls) if (FefRealmGen.SegDist(c.x, c.z, seg.A, seg.B) < r + 1.2) return;
                // Every road segment must be at least r + 2 m away.
                foreach (var road in I.Realm.Layout.Roads) for (int i = 0; i < road.Count - 1; i++)
                    if (FefRealmGen.SegDist(c.x, c.z, road[i], road[i + 1]) < r + 2.0) return;
                // The spot is claimed before the slope test, so a prop dropped for steepness still
                // keeps its room reserved.
                FefRealmBuild.Claim(c.x, c.z, r);
                Quaternion rot = B.rotation * Quaternion.Euler(0f, yaw, 0f);
                // a pile or cart on a slope would keep its base in the ground, so it is left out
                if (FefRealmBuild.Steep(I, c.x, c.z, Mathf.Min(r, 1.2f))) return;
                // Settle sets the prop on terrain with a kind from PropKind. Its last argument
                // rejects any point within r of a doorway.
                FefRealmBuild.Settle(I, t, c.x, c.z, rot, Vector3.one, B, FefRealmBuild.PropKind(t), -1f,
                                  (ax, az) => !FefRealmBuild.InDoorway(I, ax, az, r, null));
                return;
            }
            // Outside an instance, the prop goes through Put at local height 0 with none of these
            // checks.
            Put(B, t, x, 0f, z, yaw);
        }
        static void Longhouse(Transform B, float w, float d, RealmRng rng, float y, bool hall)
        {
            // a long table down each side with a bench, one pair per 4m of depth
            var t = T("piece_table_oak", "piece_table");
            var bench = T("piece_bench01", "piece_logbench01");
            // One table pair per 4 m after 8 m is reserved. d = 20 gives three rows at z −7, −3
            // and 1; any room up to 12 m deep still gets one row.
            int rows = Mathf.Max(1, Mathf.FloorToInt((d - 8f) / 4f));
            for (int i = 0; i < rows; i++)
            {
                float z = -d / 2f + 3f + i * 4f;
                foreach (float sx in new[] { -1f, 1f })
                {
                    // Tables stand 1.8 m in from each side wall, with the bench 0.8 m in, between
                    // the table and the wall.
                    Put(B, t, sx * (w / 2f - 1.8f), y, z, 0);
                    Put(B, bench, sx * (w / 2f - 0.8f), y, z, 0);
                    ItemsOn(B, t, sx * (w / 2f - 1.8f), z, 0, 3, TableFood, rng, y);
                }
            }
            if (hall)
            {
                var T2 = T("stone_floor_2x2");
                // A 4 by 2.4 dais at height 0.45 against the back wall. The throne is also set at
                // 0.45 rather than y, so it stands on the dais.
                if (T2 != null) { var ty = new GameObject("dais").transform; ty.SetParent(B, false); ty.localPosition = new Vector3(0, 0, d / 2f - 1.4f); FefRealmBuild.Floor(ty, 4f, 2.4f, T2, 0.45f); }
                Put(B, T("piece_throne01", "piece_throne02", "piece_blackwood_bench"), 0f, 0.45f, d / 2f - 1.3f, 180);
                // banners either side of the throne
                Put(B, T(Banners), -1.8f, y, d / 2f - 0.5f, 180);
                // T(Banners) passes the whole array as alternatives, so both throne banners are
                // the first banner that resolves. Decorate instead picks banners at random.
                Put(B, T(Banners), 1.8f, y, d / 2f - 0.5f, 180);
            }
            // A rug slightly in front of centre, turned 90° and scaled 1.3.
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0f, y + 0.01f, -d * 0.10f, 90, 1.3f);
            // A hall gets four side-wall banners and a longhouse two; both get trophies.
            Decorate(B, w, d, rng, y, hall ? 4 : 2, true);
            var bed = T("bed", "piece_bed02");
            // Beds only in a longhouse, one against each side wall at the back, each turned to
            // face the room.
            if (!hall && bed != null) { Put(B, bed, -w / 2f + 1.2f, y, d / 2f - 1.5f, 90); Put(B, bed, w / 2f - 1.2f, y, d / 2f - 1.5f, -90); }
            Put(B, T("piece_chest_wood", "piece_chest"), -w / 2f + 0.8f, y, -d / 2f + 1.2f, 90);
        }
        static void Keep(Transform B, float w, float d, RealmRng rng, float y)
        {
            // throne at the back, a high table with benches before it
            Put(B, T("piece_throne02", "piece_throne01"), 0f, y, d / 2f - 1.5f, 180);
            var tbl = T("piece_table_oak", "piece_table");
            // The high table stands 10% of the depth in front of centre, with four items and a
            // bench 1.4 m to either side.
            Put(B, tbl, 0f, y, -d * 0.10f, 0);
            ItemsOn(B, tbl, 0f, -d * 0.10f, 0, 4, TableFood, rng, y);
            Put(B, T("piece_bench01"), -1.4f, y, -d * 0.10f, 0);
            Put(B, T("piece_bench01"), 1.4f, y, -d * 0.10f, 0);
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0f, y + 0.01f, d * 0.20f, 0, 1.4f);
            // The ground torches flank the throne, 1.6 m to either side of it.
            Put(B, T("CastleKit_groundtorch", "piece_groundtorch"), -1.6f, y, d / 2f - 1.6f, 0);
            Put(B, T("CastleKit_groundtorch", "piece_groundtorch"), 1.6f, y, d / 2f - 1.6f, 0);
            // banners along the back wall
            for (int i = 0; i < 4; i++)
                Put(B, T(Banners), -w / 2f + 2f + i * (w - 4f) / 3f, y, d / 2f - 0.4f, 180);
            // The four back-wall banners above run from −w/2 + 2 to w/2 − 2 in three equal steps.
            // Decorate then adds side banners and torches but no trophies.
            Decorate(B, w, d, rng, y, 4, false);
            // A blackmetal chest in the back right corner, with a wooden chest as fallback.
            Put(B, T("piece_chest_blackmetal", "piece_chest_wood"), w / 2f - 1.2f, y, d / 2f - 1.2f, -90);
        }
        static void Temple(Transform B, float w, float d, RealmRng rng, float y)
        {
            // The altar prefers black marble, then the runed table, then the plain one, set 1.8 m
            // from the back wall.
            var altar = T("piece_blackmarble_table", "piece_table_runed", "piece_table");
            Put(B, altar, 0f, y, d / 2f - 1.8f, 0);
            // torches either side of the altar
            Put(B, T("piece_groundtorch_green", "piece_groundtorch_blue", "piece_groundtorch"), -1.6f, y, d / 2f - 1.6f, 0);
            // Each torch tries green, then blue, then plain.
            Put(B, T("piece_groundtorch_green", "piece_groundtorch_blue", "piece_groundtorch"), 1.6f, y, d / 2f - 1.6f, 0);
            Put(B, T(Banners), 0f, y, d / 2f - 0.4f, 180);
            // Pairs of pews at ±22% of the width every 2.2 m, ending 3.5 m short of the back wall.
            // For d = 12, rows fall at −4, −1.8 and 0.4.
            for (float z = -d / 2f + 2f; z < d / 2f - 3.5f; z += 2.2f)
            { Put(B, T("piece_bench_runed", "piece_bench01", "piece_logbench01"), -w * 0.22f, y, z, 0); Put(B, T("piece_bench_runed", "piece_bench01", "piece_logbench01"), w * 0.22f, y, z, 0); }
            Decorate(B, w, d, rng, y, 2, false);
        }
        static void Smithy(Transform B, float w, float d, RealmRng rng, float y)
        {
            // The forge goes in the back left quarter and its extension in the back right. The
            // smelter stands at the right centre and the workbench at the left front.
            Put(B, T("forge"), -w / 4f, y, d / 4f, 180);
            Put(B, T("forge_ext1", "forge_ext2"), w / 4f, y, d / 4f, 180);
            Put(B, T("smelter"), w / 4f, y, 0f, 180);
            Put(B, T("piece_workbench"), -w / 4f, y, -d / 6f, 90);
            var wt = T("piece_table", "piece_table_oak");
            Put(B, wt, w / 2f - 1.1f, y, -d / 2f + 1.6f, 90);
            // Three random weapons or metal bars on the work table in the front right corner.
            ItemsOn(B, wt, w / 2f - 1.1f, -d / 2f + 1.6f, 90, 3, new[] { new[] { "AxeBronze" }, new[] { "SwordBronze" },
                new[] { "SpearBronze" }, new[] { "MaceBronze" }, new[] { "Iron" }, new[] { "Bronze" } }, rng, y);
            Decorate(B, w, d, rng, y, 1, false);
        }
        static void Barracks(Transform B, float w, float d, RealmRng rng, float y)
        {
            var bed = T("bed", "piece_bed02");
            // Bed pairs every 2.4 m, from 1.8 m off the front wall to 1.5 m short of the back.
            // Left beds face 90° and right beds face −90°.
            for (float z = -d / 2f + 1.8f; z < d / 2f - 1.5f; z += 2.4f)
            { Put(B, bed, -w / 2f + 1.2f, y, z, 90); Put(B, bed, w / 2f - 1.2f, y, z, -90); }
            var tbl = T("piece_table", "piece_table_oak");
            Put(B, tbl, 0f, y, 0f, 0);
            ItemsOn(B, tbl, 0f, 0f, 0f, 3, new[] { new[] { "ShieldWood" }, new[] { "SwordBronze" }, new[] { "Tankard" }, new[] { "BoarJerky" } }, rng, y);
            // A chest centred at the back, AisleHalf from the wall.
            Put(B, T("piece_chest_wood"), 0f, y, d / 2f - AisleHalf, 180);
            Decorate(B, w, d, rng, y, 2, false);
        }
        static void Store(Transform B, float w, float d, RealmRng rng, float y)
        {
            var box = T("piece_chest_wood", "piece_chest");
            var bar = T("barrell", "piece_chest_barrel");
            for (int i = 0; i < 6; i++)
            {
                // Six random spots at least 1 m in from every wall. A spot within 1.5 m of the
                // centre line and less than 2.8 m from the front wall is pushed out sideways to x
                // = ±1.7.
                float x = (float)rng.Range(-w / 2f + 1f, w / 2f - 1f), z = (float)rng.Range(-d / 2f + 1f, d / 2f - 1f);
                // keep the doorway aisle clear of stock
                if (Mathf.Abs(x) < 1.5f && z < -d / 2f + 2.8f) x = x < 0 ? -1.7f : 1.7f;
                // A coin flip picks a chest or a barrel. If the chosen template is unresolved,
                // that spot is left empty.
                Put(B, rng.F() < 0.5 ? box : bar, x, y, z, (float)rng.Range(0, 360));
            }
        }
        static void Stable(Transform B, float w, float d, Realm r, RealmRng rng, float y)
        {
            // a low fence rail on three sides rather than wall pieces
            var rail = T("wood_fence");
            // Corners in order: front left, front right, back right, back left.
            var c = new[] { new Vector3(-w / 2f, 0, -d / 2f), new Vector3(w / 2f, 0, -d / 2f), new Vector3(w / 2f, 0, d / 2f), new Vector3(-w / 2f, 0, d / 2f) };
            // i from 1 to 3 draws the right, back and left sides. The front edge from c[0] to c[1]
            // stays open.
            for (int i = 1; i < 4; i++) FefRealmBuild.WallLine(B, rail, c[i], c[(i + 1) % 4], 1.2f, 1f);
            // Three to five animals, chosen from the realm biome's list, spread over the middle
            // 70% of the room on the surface below.
            Animals(B, AnimalsFor(r.Biome.Id), 3 + (int)(rng.F() * 3), w * 0.7f, d * 0.7f, rng, y);
        }
        static void Mill(Transform B, float w, float d, RealmRng rng, float y)
        {
            Put(B, T("piece_stonecutter", "piece_workbench"), 0f, y, d / 4f, 180);
            // After the stonecutter, the room gets Store's six random chests and barrels.
            Store(B, w, d, rng, y);
        }
        static void Home(Transform B, float w, float d, RealmRng rng, float y, bool big)
        {
            Put(B, T("bed", "piece_bed02"), w / 2f - 1.1f, y, d / 2f - 1.4f, -90);
            Put(B, T("piece_chest_wood"), -w / 2f + 0.8f, y, d / 2f - 0.8f, 90);
            var tb = T("piece_table", "piece_table_round");
            // The table stands AisleHalf from the left wall, an eighth of the depth behind centre,
            // with its chair 1 m further in.
            float tableX = -w / 2f + AisleHalf, tableZ = d / 8f;
            Put(B, tb, tableX, y, tableZ, 90);
            ItemsOn(B, tb, tableX, tableZ, 90, 2, TableFood, rng, y);
            // the seat turned square to the table
            Put(B, T("piece_chair", "piece_bench01"), tableX + 1f, y, tableZ, -90);
            Put(B, T(Rugs[(int)(rng.F() * Rugs.Length)]), 0.5f, y + 0.01f, 0.3f, 0, 0.9f);
            if (big)
            {
                Put(B, T("fire_pit"), w / 4f, y, -d / 4f, 0);
                Put(B, T("piece_cauldron"), w / 4f, y, -d / 4f, 0);
                // A large house adds a cooking corner in the front right quarter: fire, cauldron
                // and one cauldron extension.
                Put(B, T("cauldron_ext5_mortarandpestle", "cauldron_ext6_rollingpins"), w / 4f + 1.3f, y, -d / 4f, -90);
            }
            // Half the time a trophy goes on the back wall, always the first template in Trophies
            // that resolves, and only if TrophyPut finds a wall behind it.
            if (rng.F() < 0.5)
                TrophyPut(B, T(Trophies), 0, y + 2f, d / 2f - 0.3f, 180);
        }

        static void Decorate(Transform B, float w, float d, RealmRng rng, float y, int banners, bool trophies)
        {
            var torch = T("piece_walltorch");
            // Torches go on both side walls every 6 m, from 3 m past the front until 1 m short of
            // the back, 0.35 m off the wall, 1.6 m up and turned to face inward.
            if (torch != null)
                foreach (float sx in new[] { -1f, 1f })
                    for (float z = -d / 2f + 3f; z < d / 2f - 1f; z += 6f)
                        Put(B, torch, sx * (w / 2f - 0.35f), y + 1.6f, z, sx > 0 ? -90 : 90);
            for (int i = 0; i < banners; i++)
            {
                // Banner i stands 3 m further back than banner i − 1, starting 2 m from the front
                // wall, on the left for even i and the right for odd i.
                float sx = i % 2 == 0 ? -1 : 1;
                // banners alternate between the side walls; trophies go on the back wall
                Put(B, T(Banners[(int)(rng.F() * Banners.Length)]), sx * (w / 2f - 0.6f),
                    y, -d / 2f + 2f + i * 3f, sx > 0 ? -90 : 90);
            }
            if (trophies)
                for (int i = 0; i < 3; i++)
                {
                    // Three random trophies along the back wall, each at a random x within ±w/3.
                    // Each is kept only if TrophyPut finds the wall behind it.
                    var g = T(Trophies[(int)(rng.F() * Trophies.Length)]);
                    TrophyPut(B, g, (float)rng.Range(-w / 3f, w / 3f), y + 2.3f, d / 2f - 0.35f, 180);
                }
        }

        // burnt-out modules are rubble, not a furnished room
        static void Scatter(Transform B, float w, float d, RealmRng rng)
        {
            var rock = T("SwampTree1_log", "Rock_3", "stone_wall_1x1");
            // The sink depth is a quarter of the piece's height at the 0.25 scale used below,
            // capped at 0.2 m. A 2 m template at prefab scale 1 sinks 0.125 m.
            float ly = rock == null ? 0f : Mathf.Min(0.2f, 0.25f * rock.B.size.y * rock.Go.transform.localScale.y * 0.25f);
            // Synced once so the FloorUnder calls in the loop see this building's floor.
            if (rock != null) Physics.SyncTransforms();
            for (int i = 0; i < 4; i++)
            { float x = (float)rng.Range(-w / 3f, w / 3f), z = (float)rng.Range(-d / 3f, d / 3f);
              float yaw = (float)rng.Range(0, 360);
              // Four pieces at random spots within the middle two thirds of the room, each sunk
              // into the surface below by ly.
              Put(B, rock, x, FloorUnder(B, x, z, 0.12f) - ly, z, yaw, 0.25f); }
        }

        /// <summary>
        /// Any biome not listed falls back to boar, hen and deer.
        /// </summary>
        static string[] AnimalsFor(string biome)
        {
            switch (biome)
            {
                case "plains": case "badlands": return new[] { "Lox", "Boar", "Hen" };
                case "mountain": return new[] { "Wolf", "Hen", "Boar" };
                case "deepnorth": return new[] { "Moose_calf", "Wolf", "Hen" };
                case "swamp": case "shadowfell": return new[] { "Hen", "Boar" };
                case "ashlands": return new[] { "Asksvin", "Hen" };
                case "fire": return new[] { "Asksvin" };
                case "air": return new[] { "Hare", "Deer" };
                case "earth": case "water": return new[] { "Hare" };
                case "mistlands": return new[] { "Hare", "Hen" };
                default: return new[] { "Boar", "Hen", "Deer" };
            }
        }
        // whether a point lies in or next to one of the instance's animal pens
        static bool InPen(FefRealmBuild.Instance I, float x, float z)
        {
            // With pen animals switched off, no point counts as being in a pen.
            if (!FefPenAnimals.On) return false;
            foreach (var p in FefPenAnimals.Pens(I))
                if ((new Vector2(x, z) - p.Centre).magnitude < p.Radius + 2.2f) return true;
            return false;
        }

        /// <summary>
        /// Without onGround, animals are placed in B's frame on the surface FloorUnder finds. With
        /// it, they go on terrain in free, claimed room.
        /// </summary>
        public static void Animals(Transform B, string[] kinds, int n, float w, float d, RealmRng rng, float y,
                                   FefRealmBuild.Instance onGround = null)
        {
            for (int i = 0; i < n; i++)
            {
                // Tries the picked kind first, then Boar, then Hen.
                var k = T(kinds[(int)(rng.F() * kinds.Length)], "Boar", "Hen");
                if (k == null) continue;
                if (onGround != null)
                {
                    // up to six tries for a free, flat spot outside the pens; the first one found is used
                    for (int a = 0; a < 6; a++)
                    {
                        Vector3 wp = B.TransformPoint(new Vector3((float)rng.Range(-w / 2f, w / 2f), 0,
                                                                  (float)rng.Range(-d / 2f, d / 2f)));
                        float lx = wp.x - onGround.Anchor.x, lz = wp.z - onGround.Anchor.z;
                        // Needs free room of 0.7 m radius with a 0.5 m margin.
                        if (!FefRealmBuild.Room(lx, lz, 0.7f, 0.5f)) continue;
                        if (FefRealmBuild.Steep(onGround, lx, lz, 0.6f) || InPen(onGround, lx, lz)) continue;
                        // Only a spot that passes the room, slope and pen tests is claimed. If all
                        // six tries fail, this animal is skipped.
                        FefRealmBuild.Claim(lx, lz, 0.7f);
                        // The animal is set 6 cm below the instance's ground at that point.
                        Vector3 aw = onGround.World(lx, lz, 0f) + Vector3.down * 0.06f;
                        // This yaw is a world yaw and is not combined with B.rotation, unlike in
                        // the other branch.
                        var spawned = FefRealmBuild.PlacePivot(k, aw, Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one, B);
                        if (spawned != null) { spawned.name = "animal"; }
                        break;
                    }
                }
                else
                {
                    float x = (float)rng.Range(-w / 2f, w / 2f), z = (float)rng.Range(-d / 2f, d / 2f);
                    var atHand = FefRealmBuild.PlacePivot(k, B.TransformPoint(new Vector3(x, FloorUnder(B, x, z, y), z)),
                              B.rotation * Quaternion.Euler(0, (float)rng.Range(0, 360), 0), Vector3.one, B);
                    if (atHand != null) atHand.name = "animal";
                }
            }
        }

        // a planted patch inside the walls
        public static void Field(FefRealmBuild.Instance inst, RStruct s, RealmRng rng, Transform parent)
        {
            // Plains grow barley or flax, mountain and deepnorth grow onion or turnip, and every
            // other biome grows carrot, turnip or barley.
            string[] crop = inst.Realm.Biome.Id == "plains"
                ? new[] { "Pickable_Barley", "Pickable_Flax" }
                : (inst.Realm.Biome.Id == "mountain" || inst.Realm.Biome.Id == "deepnorth"
                    ? new[] { "Pickable_Onion", "Pickable_Turnip" }
                    : new[] { "Pickable_Carrot", "Pickable_Turnip", "Pickable_Barley" });
            var pk = T(crop[(int)(rng.F() * crop.Length)], "Pickable_Carrot", "Pickable_Turnip");
            if (pk == null) return;
            var p = new GameObject("field"); p.transform.SetParent(parent, false);
            // The field is centred on the structure and turned by −Rot, the same convention Boat
            // and GateBanners use.
            p.transform.SetPositionAndRotation(inst.World(s.X, s.Z, 0f), Quaternion.Euler(0, -(float)s.Rot, 0));
            int n = 0;
            Func<float, float, float> ground = FefRealmBuild.GroundWorld(inst);
            // Plants go on a grid 1.5 m across by 2 m deep, half a step in from the edges, up to
            // 160 plants. A 12 by 10 field gives 8 columns by 5 rows, 40 plants.
            for (float x = -(float)s.W / 2f + 0.75f; x < s.W / 2d && n < 160; x += 1.5f)
                for (float z = -(float)s.D / 2f + 1f; z < s.D / 2d && n < 160; z += 2f)
                {
                    Vector3 wp = p.transform.TransformPoint(new Vector3(x, 0, z));
                    // Points beyond 92% of the instance radius are skipped.
                    if (new Vector2(wp.x - inst.Anchor.x, wp.z - inst.Anchor.z).magnitude > inst.Radius * 0.92f) continue;
                    // each plant finds its own ground, so a field on a slope neither floats nor sinks
                    FefRealmBuild.Settle(pk, ground, wp.x, wp.z, Quaternion.Euler(0, (float)rng.Range(0, 360), 0),
                        Vector3.one * (float)rng.Range(0.85, 1.1), p.transform, SettleKind.Small, 0.05f);
                    n++;
                }
            // The first resolvable banner, placed 0.5 m in from the field's +x end, only if that
            // end is within 90% of the radius.
            var sp = T(Banners); // a banner at one end
            if (sp != null) { Vector3 wp = p.transform.TransformPoint(new Vector3((float)s.W / 2f - 0.5f, 0, 0));
                float lx = wp.x - inst.Anchor.x, lz = wp.z - inst.Anchor.z;
                if (new Vector2(lx, lz).magnitude < inst.Radius * 0.9f) FefRealmBuild.Settle(inst, sp, lx, lz, p.transform.rotation, Vector3.one, p.transform, SettleKind.Upright, 0.05f); }
        }

        // headstones on dry, free ground near the edge of the realm
        public static void Graveyard(FefRealmBuild.Instance inst, RealmRng rng, Transform parent)
        {
            var g = T("MountainGraveStone01", "Rock_3"); if (g == null) return;
            // The graveyard centres at 78% of the layout radius, at a random angle around the
            // realm.
            double rad = inst.Realm.Layout.R, base_ = rng.Range(0, Math.PI * 2);
            for (int i = 0; i < 14; i++)
            {
                // Fourteen stones in rows of five: columns from −3.6 to 3.6 m in 1.8 m steps and
                // rows 2.2 m apart, with four stones in the last row. The offsets follow realm
                // axes and are not turned with the angle.
                double lx = Math.Cos(base_) * rad * 0.78 + (i % 5) * 1.8 - 3.6, lz = Math.Sin(base_) * rad * 0.78 + (i / 5) * 2.2;
                // Stones are skipped on water or where 0.6 m of free room with a 0.4 m margin is
                // not available.
                if (inst.Realm.Layout.IsWater(lx, lz) || !FefRealmBuild.Room((float)lx, (float)lz, 0.6f, 0.4f)) continue;
                FefRealmBuild.Claim((float)lx, (float)lz, 0.6f);
                // Scale keeps stones near 1.4 m tall: a 2.8 m stone gets 0.5, and anything up to
                // 1.4 m keeps 1.
                float gs = Mathf.Min(1f, 1.4f / Mathf.Max(0.3f, g.B.size.y));
                // leaning headstones
                FefRealmBuild.Settle(inst, g, (float)lx, (float)lz,
                    Quaternion.Euler((float)rng.Range(-8, 8), (float)rng.Range(-20, 20), 0), Vector3.one * gs, parent, SettleKind.Upright, 0.1f);
            }
        }

        // a boat moored beside the jetty, sitting just below the water line
        public static void Boat(FefRealmBuild.Instance inst, RStruct s, RealmRng rng, Transform parent)
        {
            // The hull is a karve 60% of the time and a raft otherwise, each falling back to the
            // other.
            var hull = T(rng.F() < 0.6 ? "Karve" : "Raft", "Karve", "Raft"); if (hull == null) return;
            Quaternion rot = Quaternion.Euler(0, -(float)s.Rot, 0);
            // 3.5 m to the side and 2 m in from the structure's front end, in the structure's
            // turned frame.
            Vector3 local = new Vector3((float)s.X, 0, (float)s.Z) + rot * new Vector3(3.5f, 0, -(float)s.D / 2f + 2f);
            Vector3 pos = inst.Anchor + new Vector3(local.x, inst.WaterY - 0.35f, local.z);
            // PlaceBase is called directly, because Put's water test would drop a hull set below
            // the water line.
            FefRealmBuild.PlaceBase(hull, pos, rot, Vector3.one, parent);
        }

        // a gate flies the realm's own colours, picked from its first faction's name
        // (or the realm's own), so the choice is the same on every build.
        public static void GateBanners(FefRealmBuild.Instance inst, RStruct s, Transform parent)
        {
            // The key is the first faction's name, or the realm's name when the story has no
            // factions.
            string key = inst.Realm.Story.Factions.Count > 0 ? inst.Realm.Story.Factions[0].N : inst.Realm.Name;
            // Example: a hash of −37 gives 37 % 11 = 4, which selects piece_banner05.
            int h = Math.Abs(key.GetHashCode()) % Banners.Length;
            var t = T(Banners[h]); if (t == null) return;
            Quaternion rot = Quaternion.Euler(0, -(float)s.Rot, 0);
            foreach (float sx in new[] { -1f, 1f })
            {
                // One banner on each side, 0.5 m outside the structure's width and 0.5 m in front
                // of its front edge, each turned 180°.
                Vector3 local = new Vector3((float)s.X, 0, (float)s.Z) + rot * new Vector3(sx * ((float)s.W / 2f + 0.5f), 0, -(float)s.D / 2f - 0.5f);
                FefRealmBuild.Settle(inst, t, local.x, local.z, rot * Quaternion.Euler(0, 180, 0), Vector3.one, parent, SettleKind.Upright, 0.05f);
            }
        }

        /// <summary>
        /// An entry with two names lists a fallback. Tankard appears in two entries, so it is drawn
        /// more often.
        /// </summary>
        static readonly string[][] TableFood = new[]
        {
            new[] { "Tankard", "TankardAnniversary" }, new[] { "Bread" }, new[] { "CookedMeat" }, new[] { "FishCooked" },
            new[] { "Sausages" }, new[] { "TurnipStew" }, new[] { "CarrotSoup" }, new[] { "QueensJam" }, new[] { "Honey" },
            new[] { "CookedDeerMeat", "CookedMeat" }, new[] { "BoarJerky" }, new[] { "Raspberry" }, new[] { "Blueberries" },
            new[] { "Cloudberry" }, new[] { "Tankard" }
        };
        /// <summary>
        /// Goods for market stalls, read only by Stall through ItemsOn.
        /// </summary>
        static readonly string[][] MarketGoods = new[]
        {
            new[] { "Carrot" }, new[] { "Turnip" }, new[] { "Onion" }, new[] { "Barley" }, new[] { "Flax" }, new[] { "Bread" },
            new[] { "Honey" }, new[] { "DeerHide" }, new[] { "LeatherScraps" }, new[] { "Copper" }, new[] { "Tin" }, new[] { "Iron" },
            new[] { "Amber" }, new[] { "Ruby" }, new[] { "Coins" }, new[] { "FishRaw", "Fish1" }, new[] { "RawMeat" },
            new[] { "Mushroom" }, new[] { "Thistle" }, new[] { "Feathers" }, new[] { "AxeBronze" }, new[] { "SpearBronze" },
            new[] { "ShieldWood" }, new[] { "KnifeCopper" }, new[] { "Wood" }, new[] { "Resin" }
        };
        /// <summary>
        /// Home takes the first template that resolves, while Decorate picks one at random.
        /// </summary>
        static readonly string[] Trophies = { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyWolf", "TrophyForestTroll", "TrophyGreydwarf",
                                              "TrophyLox", "TrophyDraugr", "TrophyMoose", "TrophyBjorn", "TrophySerpent", "TrophyFrostTroll" };
        /// <summary>
        /// Each furnishing method picks one rug from this list at random.
        /// </summary>
        static readonly string[] Rugs = { "rug_deer", "rug_wolf", "rug_fur", "rug_hare", "rug_straw", "rug_moose", "rug_Bjorn",
                                          "rug_bogwitch_fur", "rug_bogwitch_wolf", "rug_seal" };
        /// <summary>
        /// There are eleven banners, the count GateBanners uses for its modulo.
        /// </summary>
        static readonly string[] Banners = { "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04", "piece_banner05",
                                             "piece_banner06", "piece_banner07", "piece_banner08", "piece_banner09", "piece_banner10", "piece_banner11" };
    }
}
