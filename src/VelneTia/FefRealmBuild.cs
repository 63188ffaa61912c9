/*
 * Builds a realm instance's detail layer under a "details" child of its root: structures, walls,
 * decor, vegetation, props, sign posts, lamps, benches, grass, NPCs, lights and the gate, in that
 * order. The static list s_occ holds claimed circles, with x and z as the centre and the radius in
 * y. Claim adds to it and Room and RoomNear read it, together with doorway and footprint tests.
 * Placement order therefore decides who wins a contested spot. CurInst must be set before Room is
 * used. Most stages sit in their own try, so a failing stage logs a warning and the rest still
 * build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefRealmBuild
    {
        public static void BuildDetails(Instance inst)
        {
            // Returns at once when details exist, so a second call adds nothing.
            if (inst.Details != null) return;
            // The start time and the global Built counter let the end report the objects and
            // milliseconds of this build alone.
            float t0 = Time.realtimeSinceStartup; int atStart = FefRealmBuild.Built;
            inst.Details = new GameObject("details");
            inst.Details.transform.SetParent(inst.Root.transform, false);
            Realm r = inst.Realm;
            RKit kit = r.Kit;
            RLayout g = r.Layout;
            Transform t = inst.Details.transform;
            RealmRng rng = new RealmRng(r.Seed, "details");
            // Current and CurInst are static state read by the placement helpers, so they are set
            // before anything is placed.
            Current = r;

            RealmRng dd = new RealmRng(r.Seed, "decor");
            CurInst = inst;
            // Cleared so that claims left by an earlier instance do not block spots in this one.
            s_occ.Clear();
            // The centre is 3 m short of the entry on z, the same point NearGate measures from.
            Claim((float)g.Entry[0], (float)g.Entry[1] - 3, 3.5f);  // keep the gate clear
            // the fires take their spots before anything else is raised
            foreach (RDecor fire in g.Decor.Where(x => x.T == "fire"))
            {
                // A fire with no free spot within the 10 m rings of ClearSpot is left unclaimed.
                if (ClearSpot(inst, fire.X, fire.Z, 1.8f, out double fx, out double fz)) Claim((float)fx, (float)fz, 1.6f);
            }
            // Each structure gets its own try, so one bad module does not stop the others. Field
            // structures get only field decor and skip Structure.
            foreach (RStruct s in g.Structs)
            {
                try
                {
                    if (s.Field) { FefRealmDecor.Field(inst, s, dd, t); continue; }
                    Structure(inst, s, kit, rng, t);
                    if (s.Module == "dock") FefRealmDecor.Boat(inst, s, dd, t);
                    // Burnt gatehouses get no banners.
                    if (s.Module == "gatehouse" && !s.Burnt) FefRealmDecor.GateBanners(inst, s, t);
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: {s.Module}: {ex.Message}"); }
            }
            try
            {
                // A graveyard is added for the listed ambiences or for the listed site ids.
                if (new[] { "mourning", "haunted", "plague", "omen", "famine" }.Contains(r.Amb.Id)
                    || r.Site.Id == "crypt" || r.Site.Id == "barrow" || r.Site.Id == "battlefield"
                    || r.Site.Id == "burnedvillage" || r.Site.Id == "hauntedinn")
                    FefRealmDecor.Graveyard(inst, dd, t);
                if (r.Site.Kind == "village" || r.Site.Kind == "camp" || r.Site.Id == "tradepost" || r.Site.Id == "roadinn")
                {
                    Transform herd = new GameObject("herd").transform; herd.SetParent(t, false);
                    // The herd is anchored at 0.15 R across and 0.35 R back, as realm-local
                    // coordinates. With R = 40 that is (6, -14).
                    herd.position = inst.World(r.Layout.R * 0.15, -r.Layout.R * 0.35, 0f);
                    // Plains realms get Lox and Boar. Every other biome gets Boar, Hen and Deer.
                    FefRealmDecor.Animals(herd, r.Biome.Id == "plains" ? new[] { "Lox", "Boar" } : new[] { "Boar", "Hen", "Deer" },
                        4, 14, 10, dd, 0, inst);
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: decor: {ex.Message}"); }
            // Walls run after structures and before loose decor.
            foreach (RWall w in g.Walls)
            {
                try { WallRun(inst, w, kit, t); }
                catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: wall: {ex.Message}"); }
            }
            foreach (RDecor d in g.Decor)
            {
                try { Decor(inst, d, rng, t); }
                catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: decor: {ex.Message}"); }
            }
            // A boardwalk piece is laid between each consecutive pair of road points. This step is
            // not wrapped, so an exception here ends the build.
            if (g.Boardwalk) foreach (var path in g.Roads) for (int i = 0; i < path.Count - 1; i++) Boardwalk(inst, path[i], path[i + 1], kit, t);
            try { FefRealmSetPieces.Place(inst, t); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: set pieces: {ex.Message}"); }
            try { DressSteps(inst, t); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: step rocks: {ex.Message}"); }
            List<Vector3> exitTrees = new List<Vector3>();  // (x, z, prefab hash) of each tree let stand
            foreach (RVeg v in r.Veg)
            {
                if (v.Prefab == null) continue;
                // Vegetation is skipped within 4.5 m of the gate point for trees and 5.5 m for
                // everything else, or wherever a set piece blocks it.
                if (NearGate(inst, v.X, v.Z, v.T == "tree" ? 4.5 : 5.5) || FefRealmSetPieces.Blocks(v.X, v.Z)) continue;
                if (InStepRock((float)v.X, (float)v.Z, v.T == "tree" ? 1f : 0.4f)) continue;
                if (v.T == "tree")
                {
                    // stand-off from walls and buildings, scaled to this tree
                    bool clear = false;
                    RealmTpl pt0 = Tpl(v.Prefab);
                    // keepOff is never below 3 m. Oaks use twice their scaled footprint radius and
                    // other trees use it once. A radius of 2 gives 4 m for an oak and 3 m for any
                    // other tree.
                    float keepOff = Mathf.Max(3f, pt0 != null ? (v.Prefab.StartsWith("Oak") ? 2f : 1f) * Radius(pt0, (float)v.S) : 3f);
                    foreach (RWall w in g.Walls) if (FefRealmGen.SegDist(v.X, v.Z, w.A, w.B) < keepOff) { clear = true; break; }
                    if (!clear) foreach (RStruct s in g.Structs) if (!s.Ghost && !s.Field)
                    {
                        // Rotating by +Rot turns the world offset into the structure's frame, the
                        // inverse of the -Rot used when placing around it. The test then compares
                        // against half width and depth plus keepOff.
                        Vector3 loc = Quaternion.Euler(0, (float)s.Rot, 0) * new Vector3((float)(v.X - s.X), 0, (float)(v.Z - s.Z));
                        if (Mathf.Abs(loc.x) < (float)s.W / 2f + keepOff && Mathf.Abs(loc.z) < (float)s.D / 2f + keepOff) { clear = true; break; }
                    }
                    // A tree of the same prefab may stand 1.6 m from one already kept. A different
                    // prefab needs 3 m, since 9 is 3 squared.
                    if (!clear) foreach (Vector3 o in exitTrees) if ((new Vector2(o.x, o.y) - new Vector2((float)v.X, (float)v.Z)).sqrMagnitude < (o.z == v.Prefab.GetHashCode() ? 1.6f * 1.6f : 9f)) { clear = true; break; }
                    // The blocking radius is the full keepOff for oaks and 0.6 of it for other
                    // trees, and never below 2.5 m.
                    if (!clear) if (TreeBlocked(inst, t, (float)v.X, (float)v.Z, Mathf.Max(2.5f, (v.Prefab.StartsWith("Oak") ? 1f : 0.6f) * keepOff))) { clear = true; }
                    if (clear) continue;
                    // The tree is recorded before it is settled. If Settle returns null, the entry
                    // stays and still spaces out later trees and rocks.
                    exitTrees.Add(new Vector3((float)v.X, (float)v.Z, v.Prefab.GetHashCode()));
                }
                if (v.T == "rock")
                {
                    // no rock hard against a standing tree
                    bool juxt = false;
                    // Any rock closer than 3.4 m to a tree already kept is dropped.
                    foreach (Vector3 o in exitTrees) if ((new Vector2(o.x, o.y) - new Vector2((float)v.X, (float)v.Z)).sqrMagnitude < 3.4f * 3.4f) { juxt = true; break; }
                    if (juxt) continue;
                }
                RealmTpl pt = Tpl(v.Prefab);
                if (pt == null) continue;
                {
                    float gy = inst.Ground((float)v.X, (float)v.Z);
                    // On non-sea realms, anything whose ground lies more than 0.2 m under the
                    // water is skipped, unless the biome's tree is "dead".
                    if ((!inst.Sea) && gy < inst.WaterY - 0.2f && r.Biome.Tree != "dead") continue;
                    // Plants other than trees and rocks are skipped on water cells whose ground is
                    // within 0.05 m of the water level or below it.
                    if (v.T != "tree" && v.T != "rock" && gy < inst.WaterY + 0.05f && r.Layout.IsWater(v.X, v.Z)) continue;
                    if (v.T == "rock" && Steep(inst, (float)v.X, (float)v.Z, StepStructMargin)) continue;  // never a wedged boulder
                    if (v.T != "rock" && Steep(inst, (float)v.X, (float)v.Z, v.T == "tree" ? 0.6f : 0.4f)) continue;
                    Quaternion rot = Quaternion.Euler(0, (float)(rng.F() * 360), 0);
                    float s0 = (float)v.S, lift;
                    if (v.T == "rock")
                    {
                        // scaled down to at most 2.5 m high and 4 m wide
                        float wantH = Mathf.Max(0.3f, pt.B.size.y), wantW = Mathf.Max(0.3f, Mathf.Max(pt.B.size.x, pt.B.size.z));
                        // A rock with bounds 5 m high and 2 m wide at scale 1 gets min(1, 0.5, 2)
                        // = 0.5, so it stands 2.5 m high. Its lift is then 5 × 0.5 × 0.25 = 0.625.
                        s0 *= Mathf.Min(1f, Mathf.Min(2.5f / wantH, 4f / wantW));
                        lift = wantH * s0 * 0.25f;
                    }
                    else lift = Mathf.Min(0.15f, (v.T == "tree" ? 0.25f : 0.25f) * Mathf.Max(0.05f, pt.B.size.y * s0));
                    if (v.T == "tree")
                    {
                        GameObject tr = Settle(inst, pt, (float)v.X, (float)v.Z, rot, Vector3.one * s0, t, SettleKind.Tree);
                        // A clipping tree is destroyed, and its record, the last one added, is
                        // removed so it no longer spaces out later vegetation.
                        if (tr != null && TreeClips(tr, t, 0.5f)) { exitTrees.RemoveAt(exitTrees.Count - 1); UnityEngine.Object.DestroyImmediate(tr); continue; }
                        continue;
                    }
                    Settle(inst, pt, (float)v.X, (float)v.Z, rot, Vector3.one * s0, t, SettleKind.Small, lift);
                }
            }
            // Props, sign posts, lamps, benches and grass come after the vegetation, so their Room
            // checks see the claims made so far.
            try { Props(inst, rng, t); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: props: {ex.Message}"); }
            SignPosts(inst, t);
            try { RoadLamps(inst, t); } catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: lamps: {ex.Message}"); }
            try { DoorBenches(inst, t); } catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: benches: {ex.Message}"); }
            try { FefRealmGrass.Plant(inst, t); } catch (Exception ex) { Jotunn.Logger.LogWarning($"Realm Forge: grass: {ex.Message}"); }

            // NPCs and lights are not wrapped, so an exception in either ends the build.
            Npcs(inst, t); Lights(inst, t);
            if (r.AnchorMode == "deep") Ceiling(inst, t);
            Gate(inst, t);
            FefRealm.BuiltDetails++;
            // BuildMs and BuildObjects keep this build's timing and object count on the instance.
            inst.BuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
            inst.BuildObjects = FefRealmBuild.Built - atStart;
            Jotunn.Logger.LogInfo($"Realm Forge: built {r.Name} ({FefRealmBuild.Built - atStart} objects, {(Time.realtimeSinceStartup - t0) * 1000f:0} ms)");
        }

        // ------------------------------------------------------------------
        // SIGN POSTS
        // A pair of 2 m poles beside the front corner of every keyed
        // structure, each left out where it would stand in a doorway.
        // ------------------------------------------------------------------
        static void SignPosts(Instance inst, Transform parent)
        {
            var tpl = Tpl("wood_pole", "wood_pole_log");
            if (tpl == null) return;
            // The pole's height is floored at 0.5 m. The y scale of 2 / baseY stretches it to 2 m:
            // a 4 m pole scales by 0.5.
            float baseY = Mathf.Max(0.5f, tpl.B.size.y);
            foreach (RStruct s in inst.Realm.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
            {
                Quaternion qs = Quaternion.Euler(0, -(float)s.Rot, 0);
                // The corner point lies 0.2 m beyond the side and 0.6 m before the -z face, turned
                // by -Rot. For W = 6 and D = 8 it sits at (3.2, -4.6) from the centre.
                Vector3 corner = new Vector3((float)s.X, 0f, (float)s.Z) + qs * new Vector3((float)s.W / 2f + 0.2f, 0f, -(float)s.D / 2f - 0.6f);
                Vector3 along = qs * Vector3.right;
                // The two posts stand 0.6 m either side of the corner along the structure's x
                // axis, 1.2 m apart.
                foreach (float side in new[] { -0.6f, 0.6f })
                {
                    Vector3 stand = corner + along * side;
                    // Each post is tested on its own, so a structure can end up with one post, two
                    // or none.
                    if (!InDoorway(inst, stand.x, stand.z, DoorLaneIn, null, 0f))
                        Settle(inst, tpl, stand.x, stand.z, qs, new Vector3(0.7f, 2f / baseY, 0.7f), parent, SettleKind.Upright, 0.2f);
                }
            }
        }

        // open ground: dry, inside the realm's edge and off every standing footprint
        public static bool Clear(Instance inst, float x, float z, float margin, RStruct skip = null)
        {
            RLayout g = inst.Realm.Layout;
            if (g.IsWater(x, z)) return false;
            // Spots beyond 92% of the layout radius fail. With R = 50 the limit is 46 m from the
            // centre.
            if (x * x + z * z > g.R * 0.92 * (g.R * 0.92)) return false;
            foreach (RStruct s in g.Structs)
            {
                // Ghost and field structures never block. The skip structure is ignored, so a
                // piece can be tested against everything but its own building.
                if (s.Ghost || s == skip || s.Field) continue;
                // Using +Rot maps the world offset into the structure frame before comparing it
                // against half extents plus margin.
                Vector3 loc = Quaternion.Euler(0, (float)s.Rot, 0) * new Vector3(x - (float)s.X, 0, z - (float)s.Z);
                if (Mathf.Abs(loc.x) < (float)s.W / 2f + margin && Mathf.Abs(loc.z) < (float)s.D / 2f + margin) return false;
            }
            return true;
        }

        // the radius rides in y
        public static void Claim(float x, float z, float rad)
        {
            // Claims carry no owner, and s_occ is only emptied at the start of BuildDetails.
            s_occ.Add(new Vector3(x, rad, z));
        }

        public static bool NearGate(Instance inst, double x, double z, double rad)
        {
            double[] entry = inst.Realm.Layout.Entry;
            if (entry == null) return false;
            double dx = x - entry[0];
            // This uses the same gate point that BuildDetails claims first, 3 m short of the entry
            // on z.
            double dz = z - (entry[1] - 3);
            return dx * dx + dz * dz < rad * rad;
        }

        public static bool Room(float x, float z, float rad, float margin, RStruct skip = null)
        {
            // Without a current instance, every spot counts as free.
            if (CurInst == null) return true;
            foreach (Vector3 o in s_occ)
            {
                float dx = x - o.x;
                float dz = z - o.z;
                // The 0.25 m adds a gap between circles. A 0.4 m piece beside a 0.8 m claim needs
                // its centre at least 1.45 m away.
                float reach = rad + o.y + 0.25f;
                if (dx * dx + dz * dz < reach * reach) return false;
            }
            if (InDoorway(CurInst, x, z, rad, null, 0f)) return false;
            // rad is added to margin before Clear. Negative margins, such as -0.4 for wall props
            // or -0.9 for benches, let a piece sit inside the footprint allowance.
            return Clear(CurInst, x, z, margin + rad, skip);
        }

        // the wanted spot, else the first free one on widening rings out to maxR
        public static bool RoomNear(float x, float z, float rad, float margin, float maxR, out float ox, out float oz, RStruct skip = null)
        {
            // The outputs hold the wanted spot even when the search fails.
            ox = x;
            oz = z;
            if (Room(x, z, rad, margin, skip)) return true;
            // Rings step 0.75 m. Each ring has 12 probes 30° apart, turned by ring × 0.37 rad so
            // that probes on successive rings do not line up. A maxR of 3 gives 4 rings, at most
            // 48 probes, and the first free probe wins.
            for (float ring = 0.75f; ring <= maxR; ring += 0.75f)
            {
                for (int k = 0; k < 12; k++)
                {
                    float ang = k * Mathf.PI / 6f + ring * 0.37f;
                    float cx = x + Mathf.Cos(ang) * ring;
                    float cz = z + Mathf.Sin(ang) * ring;
                    if (Room(cx, cz, rad, margin, skip)) { ox = cx; oz = cz; return true; }
                }
            }
            return false;
        }

        public static float Radius(RealmTpl t, float scale = 1f)
        {
            // The result is half the larger horizontal bound times scale, at least 0.3. Bounds of
            // 2 by 4 at scale 1.5 give 3. A null template gives 0.5.
            if (t != null) return Mathf.Max(0.3f, Mathf.Max(t.B.size.x, t.B.size.z) * 0.5f * scale);
            return 0.5f;
        }

        public static bool ClearSpot(Instance inst, double x, double z, float margin, out double ox, out double oz)
        {
            // Ok checks water, the realm edge, footprints and doorways, but not the claims in
            // s_occ.
            bool Ok(double px, double pz) => Clear(inst, (float)px, (float)pz, margin, null) && !InDoorway(inst, (float)px, (float)pz, margin, null, 0f);
            ox = x;
            oz = z;
            if (Ok(x, z)) return true;
            // Whole-metre rings from 1 to 10, with 12 probes each, give at most 120 tries after
            // the wanted spot.
            for (float ring = 1f; ring <= 10f; ring++)
            {
                for (int k = 0; k < 12; k++)
                {
                    double ang = k * Math.PI / 6 + ring * 0.37;
                    double cx = x + Math.Cos(ang) * ring;
                    double cz = z + Math.Sin(ang) * ring;
                    if (Ok(cx, cz)) { ox = cx; oz = cz; return true; }
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // PROPS — one object per prop row, stood on the ground around a
        // building or hung on its wall, never half inside a wall.
        // ------------------------------------------------------------------
        static void Props(Instance inst, RealmRng rng, Transform parent)
        {
            Realm realm = inst.Realm;
            List<RStruct> baseStructs = realm.Layout.Structs.Where(
                x => !x.Ghost && !x.Field && x.Module != "dock" && x.Module != "bridge" && x.Module != "wagon").ToList();
            if (baseStructs.Count == 0) return;
            RealmRng prng = new RealmRng(realm.Seed, "props");
            int pi = 0;
            foreach (RProp pr in realm.Props)
            {
                // pi counts every prop row, skipped ones included, so a skip does not change which
                // structure later rows pick.
                pi++;
                if (SkipProps.Contains(pr.Prop ?? "")) continue;
                RealmTpl pt = Tpl(pr.Prefab);
                if (pt == null) continue;
                // With 5 structures, rows 1 to 5 pick indices 2, 4, 1, 3, 0, spreading props over
                // all the buildings.
                RStruct s = baseStructs[pi * 7 % baseStructs.Count];
                Quaternion qs = Quaternion.Euler(0, -(float)s.Rot, 0);
                float hw = (float)s.W / 2f, hd = (float)s.D / 2f;
                float rad = Radius(pt);
                string pfab = pr.Prefab ?? "";
                bool onWall = pfab == "sign" || pfab == "itemstand" || pfab == "piece_walltorch";
                bool standUp = pfab.StartsWith("piece_banner");
                // Both draws come before the module and burnt checks, so wall props skipped there
                // still use them up.
                float sideGo = prng.F() < 0.5 ? -1 : 1;
                float run = (float)prng.Range(-hd * 0.6, hd * 0.6);
                if (onWall && System.Text.RegularExpressions.Regex.IsMatch(s.Module ?? "", "^(market|well|stones|monolith|mound|bridge|dock|tent|tent_large|wagon|wreck|cave|ruin_room|stable|gatehouse)$")) continue;
                if (onWall && s.Burnt) continue;
                if (onWall)
                {
                    // The wall item hangs 0.12 m off one side wall, somewhere within 60% of the
                    // half depth along it.
                    Vector3 local = new Vector3(sideGo * (hw + 0.12f), 0, run);
                    Vector3 wp = new Vector3((float)s.X, 0, (float)s.Z) + qs * local;
                    // A margin of -0.4 with its own structure skipped lets the item sit against
                    // its wall.
                    if (!Room(wp.x, wp.z, DoorLaneIn, -0.4f, s)) continue;
                    // 1.6 m above the structure floor.
                    float wy = StructY(inst, s) + 1.6f;
                    PlaceBase(pt, inst.Anchor + new Vector3(wp.x, wy, wp.z), qs * Quaternion.Euler(0, sideGo > 0 ? 90 : -90, 0), Vector3.one, parent);
                    Claim(wp.x, wp.z, DoorLaneIn);
                }
                else
                {
                    // Banners stand 0.45 m off a side. Other props go beside a side wall about 60%
                    // of the time, otherwise behind the +z end. Both distances are 0.6 m plus the
                    // prop radius.
                    Vector3 local = standUp ? new Vector3(sideGo * (hw + 0.45f), 0, run)
                        : prng.F() < 0.6 ? new Vector3(sideGo * (hw + 0.6f + rad), 0, run)
                        : new Vector3((float)prng.Range(-hw * 0.7, hw * 0.7), 0, hd + 0.6f + rad);
                    Vector3 wp = new Vector3((float)s.X, 0, (float)s.Z) + qs * local;
                    float ox, oz;
                    // Banners may shift up to 1 m and other props up to 3 m. Their own structure
                    // is not skipped, so its footprint still counts.
                    if (!RoomNear(wp.x, wp.z, rad, 0.2f, standUp ? 1f : 3f, out ox, out oz, null)) continue;
                    if (Steep(inst, ox, oz, Mathf.Min(rad, 1.2f))) continue;
                    Quaternion qa = standUp ? qs * Quaternion.Euler(0, sideGo > 0 ? 90 : -90, 0) : Quaternion.Euler(0, (float)(rng.F() * 360), 0);
                    GameObject obj = standUp ? Settle(inst, pt, ox, oz, qa, Vector3.one, parent, SettleKind.Upright, 0.05f)
                        : Settle(inst, pt, ox, oz, qa, Vector3.one, parent, PropKind(pt), -1f,
                            (ax, az) => Room(ax, az, rad, 0.2f) && !Steep(inst, ax, az, Mathf.Min(rad, 1.2f)));
                    // SettledAt is a world position, so the anchor is taken off to claim in
                    // realm-local coordinates. Banners are not claimed.
                    if (obj != null) Claim(SettledAt.x - inst.Anchor.x, SettledAt.z - inst.Anchor.z, rad);
                }
            }
        }

        // ------------------------------------------------------------------
        // STREET LAMPS — a ground torch with a point light beside the roads
        // of a village, town or castle: every 18 m along each leg, sides
        // alternating, no two within 10 m, at most 24.
        // ------------------------------------------------------------------
        static void RoadLamps(Instance inst, Transform parent)
        {
            Realm realm = inst.Realm;
            RLayout g = realm.Layout;
            // Deep realms and boardwalk realms get no lamps.
            if (realm.AnchorMode == "deep" || g.Boardwalk) return;
            string kind = realm.Site.Kind;
            if (kind != "village" && kind != "town" && kind != "castle") return;
            RealmTpl tpl = kind == "village" ? Tpl("piece_groundtorch_wood", "piece_groundtorch") : Tpl("piece_groundtorch", "piece_groundtorch_wood");
            if (tpl == null) return;
            List<Vector2> placed = new List<Vector2>();
            int side = 1;
            foreach (var path in g.Roads)
            {
                for (int i = 0; i < path.Count - 1; i++)
                {
                    Vector2 a = new Vector2((float)path[i][0], (float)path[i][1]);
                    Vector2 seg = new Vector2((float)path[i + 1][0], (float)path[i + 1][1]) - a;
                    float len = seg.magnitude;
                    // Legs shorter than 4 m get no lamps.
                    if (len < 4f) continue;
                    seg /= len;
                    // This is the leg's left-hand normal, used to step the lamp off the road.
                    Vector2 center = new Vector2(-seg.y, seg.x);
                    // The first lamp stands 9 m in, then every 18 m, stopping 4 m before the end.
                    // A 40 m leg gets lamps at 9 and 27 m.
                    for (float f = 9f; f < len - 4f; f += 18f)
                    {
                        // Returning here stops the whole method, not just this leg.
                        if (placed.Count >= 24) return;
                        // The side flips for every candidate, even rejected ones, and carries
                        // across legs and roads.
                        Vector2 c = a + seg * f + center * (side * 3.6f);
                        side = -side;
                        // no two lamps within 10 m
                        if (placed.Any(o => (o - c).sqrMagnitude < 100f)) continue;
                        bool open = Room(c.x, c.y, 0.4f, 0.8f, null);
                        // A lamp within 3 m of any road segment is rejected, which drops
                        // candidates near bends and crossings.
                        if (open) foreach (var p2 in g.Roads) for (int i2 = 0; i2 < p2.Count - 1 && open; i2++) if (FefRealmGen.SegDist(c.x, c.y, p2[i2], p2[i2 + 1]) < 3.0) open = false;
                        if (!open) continue;
                        placed.Add(c);
                        Claim(c.x, c.y, 0.4f);
                        Settle(inst, tpl, c.x, c.y, Quaternion.identity, Vector3.one, parent, SettleKind.Upright, 0.05f);
                        GameObject lamp = new GameObject("streetlamp");
                        lamp.transform.SetParent(parent, false);
                        // The light hangs 1.9 m above the ground at the lamp.
                        lamp.transform.position = inst.World(c.x, c.y, 1.9f);
                        Light light = lamp.AddComponent<Light>();
                        light.type = LightType.Point;
                        light.color = new Color(1f, 0.7f, 0.4f);
                        light.range = 7f;
                        light.intensity = 0.9f;
                        light.shadows = LightShadows.None;
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // DOOR BENCHES — a log bench before the front of some houses, off
        // the door lane, level with the floor and clear of everything else.
        // A stream seeded by seed+benches decides which houses get one and
        // on which side, so the same realm keeps the same benches; at most 12.
        // ------------------------------------------------------------------
        static void DoorBenches(Instance inst, Transform parent)
        {
            Realm realm = inst.Realm;
            if (realm.AnchorMode == "deep" || realm.Site.Layout == "stilts") return;
            RealmTpl tpl = Tpl("piece_logbench01", "piece_bench01");
            if (tpl == null) return;
            RealmRng rng = new RealmRng(realm.Seed, "benches");
            int placed = 0;
            foreach (RStruct s in realm.Layout.Structs)
            {
                // Keyed structures are left out; they get sign posts instead.
                if (s.Ghost || s.Burnt || s.Tent || s.Field || s.Key > 0) continue;
                if (s.Module != "house" && s.Module != "house_large") continue;
                // A draw above 0.45 skips the house. The draw is made for every house that gets
                // this far.
                if (rng.F() > 0.45) continue;
                Quaternion qs = Quaternion.Euler(0, -(float)s.Rot, 0);
                float half = Mathf.Max(tpl.B.extents.x, tpl.B.extents.z);
                // one side of the door only, clear of the door lane
                float gap = DoorLaneHalf + half + 0.1f;
                float sideGo = rng.F() < 0.5 ? -1 : 1;
                // The offset is the larger of the door-lane gap and min(W/2 - 1.3, 2.2). A house 8
                // m wide offers 2.2 unless the gap is wider.
                float n = sideGo * Mathf.Max(gap, Mathf.Min((float)s.W / 2f - 1.3f, 2.2f));
                // The bench is dropped when it would reach more than 0.6 m past the side wall.
                if (Mathf.Abs(n) + half > (float)s.W / 2f + 0.6f) continue;
                // The bench stands 0.75 m in front of the -z face.
                Vector3 local = new Vector3(n, 0, -(float)s.D / 2f - 0.75f);
                Vector3 wp = new Vector3((float)s.X, 0, (float)s.Z) + qs * local;
                float fy = StructY(inst, s) + 0.02f;
                // The bench is skipped where the ground sits more than 0.6 m below the floor, so
                // it is never left floating.
                if (inst.Ground(wp.x, wp.z) < fy - 0.6f) continue;
                // rad 0.8 and margin -0.9 give Clear a margin of -0.1. With its own house skipped,
                // the bench can stand close to the front wall.
                if (!Room(wp.x, wp.z, 0.8f, -0.9f, s)) continue;
                System.Func<float, float, float> gw = GroundWorld(inst);
                Quaternion d = qs * Quaternion.Euler(0, 180, 0);
                // This Settle overload takes world coordinates and a ground function, hence the
                // anchor is added.
                GameObject bench = Settle(tpl, gw, inst.Anchor.x + wp.x, inst.Anchor.z + wp.z, d, Vector3.one, parent, SettleKind.Rigid);
                if (bench == null) continue;
                Claim(wp.x, wp.z, 0.8f);
                // At most 12 benches per realm.
                if (++placed >= 12) break;
            }
        }

        // highest ground under the centre and the four corners
        static float BaseY(Instance inst, RStruct s)
        {
            // Sampling five points keeps a footprint on a slope from sinking into its uphill side.
            float x = (float)s.X, z = (float)s.Z;
            float hw = (float)s.W / 2f, hd = (float)s.D / 2f;
            float y = inst.Ground(x, z);
            foreach (Vector2 c in new[] { new Vector2(-hw, -hd), new Vector2(hw, -hd), new Vector2(-hw, hd), new Vector2(hw, hd) })
                y = Mathf.Max(y, inst.Ground(x + c.x, z + c.y));
            return y;
        }

        public static bool OnStilts(Instance inst, RStruct s)
        {
            if (inst?.Realm?.Site == null || s == null || s.Tent) return false;
            string layout = inst.Realm.Site.Layout;
            // Every non-tent structure stands on stilts in a stilts layout. In a lake layout, only
            // non-dock structures on water cells do.
            return layout == "stilts" || (layout == "lake" && s.Module != "dock" && inst.Realm.Layout.IsWater(s.X, s.Z));
        }

        // floor height: docks and stilted buildings stand above the water
        public static float StructY(Instance inst, RStruct s)
        {
            // The floor sits 0.1 m below the highest ground sample.
            float y = BaseY(inst, s) - 0.1f;
            // Docks stay at least 0.5 m above the water and stilted buildings at least 1.4 m.
            if (s.Module == "dock" || OnStilts(inst, s))
                y = Mathf.Max(y, inst.WaterY + (OnStilts(inst, s) ? 1.4f : 0.5f));
            return y;
        }
    }
}
