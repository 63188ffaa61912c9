/*
 * Builds a realm's ground plan from its seed and site. The radius comes from the number of houses
 * and numbered buildings. Roads, water tests and cliffs follow the layout name, then walls and the
 * heart's mark are added. Numbered buildings, houses, fields, a well and dressing are placed in
 * that order, each checked by Fits against everything placed before it. Plan holds the working
 * state and the geometry of turned rectangles and door lanes, and spot lists are tried in order by
 * Place. Veg then scatters trees, rocks and plants over what stays open, drawing from its own
 * seeded stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The layout: roads first, then water, walls and cliffs, then the numbered buildings, then the
    /// houses, then fields, yards and dressing. A building never overlaps another, never stands on a road, in
    /// the water (unless it is built for it), on a wall or a cliff, and keeps its door lane clear.</summary>
    public static partial class FefRealmGen
    {
        /// <summary>Modules with no door (FefRealmBuild's NotHouse); a keyed tower has one.</summary>
        private static readonly HashSet<string> s_doorless = new HashSet<string> { "tent", "tent_large", "wagon", "wreck", "dock", "well", "market",
            "stones", "monolith", "mound", "cave", "bridge", "ruin_room", "tower", "tower_small", "stable", "keep", "gatehouse", "field" };
        /// <summary>What may stand on a road, in the water or across a wall.</summary>
        private static readonly HashSet<string> s_onRoad = new HashSet<string> { "bridge", "dock", "gatehouse" };

        /// <summary>
        /// Footprint width and depth in metres. Unknown modules get random whole-metre sizes, and
        /// ruin rooms and fields draw theirs too, so calling this consumes draws from the plan's
        /// stream.
        /// </summary>
        private static void Size(string module, RealmRng rng, out float w, out float d)
        {
            switch (module)
            {
                case "tavern": w = 12f; d = 12f; break;
                case "hall": w = 12f; d = 18f; break;
                case "longhouse": w = 8f; d = 16f; break;
                case "temple": w = 10f; d = 14f; break;
                case "chapel": w = 7f; d = 10f; break;
                case "smithy": w = 8f; d = 8f; break;
                case "mill": case "granary": w = 7f; d = 7f; break;
                case "barracks": w = 8f; d = 14f; break;
                case "stable": w = 6f; d = 8f; break;
                case "house_large": w = 10f; d = 8f; break;
                case "tower": w = 7f; d = 7f; break;
                case "tower_small": w = 5f; d = 5f; break;
                case "keep": w = 12f; d = 12f; break;
                case "gatehouse": w = 8f; d = 5f; break;
                case "well": w = 2.6f; d = 2.6f; break;
                case "market": w = 12f; d = 9f; break;
                case "stones": w = 14f; d = 14f; break;
                case "monolith": w = 2f; d = 2f; break;
                case "mound": w = 10f; d = 10f; break;
                case "cave": w = 8f; d = 6f; break;
                case "tent": w = 4f; d = 4f; break;
                case "tent_large": w = 7f; d = 7f; break;
                case "wagon": w = 3f; d = 5f; break;
                case "wreck": w = 5f; d = 12f; break;
                case "dock": w = 4f; d = 14f; break;
                case "bridge": w = 5f; d = 16f; break;
                case "ruin_room": w = (float)rng.Range(5, 7); d = (float)rng.Range(5, 7); break;
                case "field": w = (float)rng.Range(10, 14); d = (float)rng.Range(8, 10); break;
                default: w = (float)Math.Round(rng.Range(6, 8)); d = (float)Math.Round(rng.Range(5, 7)); break;
            }
        }

        /// <summary>The working state of one layout.</summary>
        private sealed class Plan
        {
            public Realm Realm;
            public RLayout L;
            public RealmRng Rng;
            /// <summary>
            /// The layout radius. Rim starts at 86 percent of it and may be pulled in by a wall
            /// ring.
            /// </summary>
            public float R;
            /// <summary>Buildings keep inside this radius.</summary>
            public float Rim;
            /// <summary>
            /// Stays at the origin unless a layout case moves it. Ring spots, road-spot order and
            /// the heart's mark are built round it.
            /// </summary>
            public Vector2 Heart;
            /// <summary>
            /// Lets a house's door lane stand in water.
            /// </summary>
            public bool Stilts;
            /// <summary>
            /// The door lanes of placed buildings; Fits keeps later footprints off them.
            /// </summary>
            public readonly List<RStruct> Lanes = new List<RStruct>();

            public Plan(Realm r, float radius)
            {
                Realm = r;
                // A stream named "layout", seeded from the realm seed.
                Rng = new RealmRng(r.Seed, "layout");
                R = radius;
                Rim = radius * 0.86f;
                // The entry starts 0.8 R south of the centre. Layout rewrites it once any wall
                // ring has moved it.
                L = new RLayout { R = radius, Entry = new double[] { 0, -0.8 * radius } };
            }

            /// <summary>
            /// Adds a polyline road and inserts evenly spaced points. For example, a 30 m leg gives
            /// n = 3 and two extra points 10 m apart.
            /// </summary>
            public void Road(params Vector2[] pts)
            {
                List<double[]> road = new List<double[]>();
                for (int i = 0; i < pts.Length; i++)
                {
                    if (i > 0)
                    {
                        // No leg longer than 14 m, so the schedules and lamps find a point near every spot.
                        int n = Mathf.CeilToInt((pts[i] - pts[i - 1]).magnitude / 14f);
                        for (int k = 1; k < n; k++)
                        {
                            Vector2 p = Vector2.Lerp(pts[i - 1], pts[i], k / (float)n);
                            road.Add(new double[] { p.x, p.y });
                        }
                    }
                    road.Add(new double[] { pts[i].x, pts[i].y });
                }
                L.Roads.Add(road);
            }

            public void Decor(string t, Vector2 at, double s = 0, double r = 0, bool fallen = false)
            {
                L.Decor.Add(new RDecor { T = t, X = at.x, Z = at.y, S = s, R = r, Fallen = fallen });
            }

            public void Pond(Vector2 c, float rad)
            {
                // The test keeps its own centre and radius, so each pond adds a separate water
                // function.
                L.WaterFn.Add((x, z) => (x - c.x) * (x - c.x) + (z - c.y) * (z - c.y) < rad * rad);
            }

            /// <summary>The wall ring: sides around the heart at radius rw, the south side opened for a gate of the
            /// given width. Returns the corners.</summary>
            public List<Vector2> Ring(Vector2 centre, int sides, float rw, float gate, double h, bool broken)
            {
                List<Vector2> v = new List<Vector2>();
                for (int k = 0; k < sides; k++)
                {
                    // Side 0 runs across the south, its middle straight below the heart.
                    float a = -Mathf.PI / 2f - Mathf.PI / sides + k * 2f * Mathf.PI / sides;
                    v.Add(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rw);
                }
                // The gate is cut from the middle of side 0. Corners run anticlockwise from the
                // south side's west end. For example, a gate of 7 stops the two half-walls 3.5 m
                // either side of that side's midpoint.
                Vector2 mid = (v[0] + v[1]) / 2f, dir = (v[1] - v[0]).normalized;
                Wall(v[0], mid - dir * gate / 2f, h, broken);
                Wall(mid + dir * gate / 2f, v[1], h, broken);
                // The remaining sides run round, the last one wrapping back to the first corner.
                for (int k = 1; k < sides; k++) Wall(v[k], v[(k + 1) % sides], h, broken);
                return v;
            }

            public void Wall(Vector2 a, Vector2 b, double h, bool broken)
            {
                L.Walls.Add(new RWall { A = new double[] { a.x, a.y }, B = new double[] { b.x, b.y }, H = h, Broken = broken });
            }

            public RStruct Make(string module, Vector2 at, Vector2 face)
            {
                // The size is drawn first, so ruin rooms and fields take their size from the
                // plan's stream.
                Size(module, Rng, out float w, out float d);
                RStruct s = new RStruct { Module = module, X = at.x, Z = at.y, W = w, D = d, Field = module == "field",
                    Tent = module == "tent" || module == "tent_large", Wagon = module == "wagon" };
                Face(s, face);
                return s;
            }

            /// <summary>Turns the building so its door looks along dir.</summary>
            public static void Face(RStruct s, Vector2 dir)
            {
                // A near-zero direction falls back to facing south.
                if (dir.sqrMagnitude < 1e-6f) dir = Vector2.down;
                // Whole degrees, with 0 for a door looking south (−z). For example, facing east
                // (1,0) gives atan2(1, 0) = 90, and facing north gives 180.
                s.Rot = Mathf.Round(Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg);
            }

            private static Vector2[] Corners(float cx, float cz, float hw, float hd, float rot)
            {
                // Corners of a rectangle with half-sizes hw and hd, turned by rot degrees about
                // its centre. Before turning they run (−,−), (+,−), (+,+), (−,+), which is
                // anticlockwise.
                float r = rot * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
                Vector2[] p = new Vector2[4];
                float[] xs = { -hw, hw, hw, -hw }, zs = { -hd, -hd, hd, hd };
                for (int i = 0; i < 4; i++) p[i] = new Vector2(cx + xs[i] * c - zs[i] * s, cz + xs[i] * s + zs[i] * c);
                return p;
            }

            private static Vector2[] Corners(RStruct s, float pad)
            {
                // pad grows both half-sizes, so a pad of 1.2 keeps 1.2 m clear on every side.
                return Corners(s.X, s.Z, s.W / 2f + pad, s.D / 2f + pad, s.Rot);
            }

            /// <summary>Separating axes: whether two turned rectangles overlap.</summary>
            private static bool Overlap(Vector2[] a, Vector2[] b)
            {
                // Only two edges per rectangle are needed as axes, because the other two are
                // parallel to them. A gap along any axis means no overlap, and rectangles that
                // merely touch count as overlapping.
                foreach (Vector2[] poly in new[] { a, b })
                    for (int i = 0; i < 2; i++)
                    {
                        Vector2 e = poly[i + 1] - poly[i], ax = new Vector2(-e.y, e.x);
                        float a0 = a.Min(v => Vector2.Dot(v, ax)), a1 = a.Max(v => Vector2.Dot(v, ax));
                        float b0 = b.Min(v => Vector2.Dot(v, ax)), b1 = b.Max(v => Vector2.Dot(v, ax));
                        if (a1 < b0 || b1 < a0) return false;
                    }
                return true;
            }

            /// <summary>
            /// A point is inside when it lies left of, or on, every edge, which relies on the
            /// anticlockwise order Corners gives.
            /// </summary>
            private static bool Inside(Vector2 p, Vector2[] c)
            {
                for (int i = 0; i < 4; i++)
                {
                    Vector2 e = c[(i + 1) % 4] - c[i];
                    if (e.x * (p.y - c[i].y) - e.y * (p.x - c[i].x) < 0) return false;
                }
                return true;
            }

            /// <summary>The door lane as a rectangle in front of the door: 2.4 m wide, 3.5 m out.</summary>
            private static RStruct Lane(RStruct s)
            {
                // The centre is taken 1.75 m out, half the lane's 3.5 m depth.
                double[] p = DoorPoint(s, 1.75);
                return new RStruct { X = (float)p[0], Z = (float)p[1], W = 2.4f, D = 3.5f, Rot = s.Rot };
            }

            private static bool HasDoor(RStruct s)
            {
                // Fields, ghosts and burnt buildings get no lane. Doorless modules get none
                // either, except a tower that carries a key number.
                return !s.Field && !s.Ghost && !s.Burnt && (!s_doorless.Contains(s.Module) || ((s.Module == "tower" || s.Module == "tower_small") && s.Key > 0));
            }

            /// <summary>Whether the building may stand where it is.</summary>
            public bool Fits(RStruct s, bool water = false)
            {
                Vector2[] c = Corners(s, 0f);
                Vector2 at = new Vector2(s.X, s.Z);
                bool onRoad = s_onRoad.Contains(s.Module);
                foreach (Vector2 p in c.Append(at))
                {
                    // The corners and centre must lie within Rim, and off water unless water is
                    // allowed or the module belongs on roads.
                    if (p.magnitude > Rim) return false;
                    if (!water && !onRoad && L.IsWater(p.x, p.y)) return false;
                }
                // The way in and the way home.
                Vector2 gate = new Vector2((float)L.Entry[0], (float)L.Entry[1]);
                // A 10 by 12 m box round the entry, centred 1.5 m further south than it, must stay
                // clear.
                if (Overlap(c, Corners(gate.x, gate.y - 1.5f, 5f, 6f, 0f))) return false;
                // The new building is padded by 1.2 m against the others, keeping that gap between
                // walls.
                Vector2[] pad = Corners(s, 1.2f);
                foreach (RStruct o in L.Structs)
                {
                    if (Overlap(pad, Corners(o, 0f))) return false;
                }
                // Its bare footprint may not cover any placed building's door lane.
                foreach (RStruct lane in Lanes)
                    if (Overlap(c, Corners(lane, 0f))) return false;
                // Its own lane, if it has a door, must not touch a building or be blocked by a
                // wall. It may lie in water only when water or stilts allow it.
                RStruct mine = HasDoor(s) ? Lane(s) : null;
                if (mine != null)
                {
                    Vector2[] mc = Corners(mine, 0f);
                    foreach (RStruct o in L.Structs)
                        if (Overlap(mc, Corners(o, 0f))) return false;
                    foreach (RWall w in L.Walls)
                        if (DoorLaneBlocked(s, w, 4, 1.6)) return false;
                    if (!water && !Stilts && L.IsWater(mine.X, mine.Z)) return false;
                }
                // Roads: no point of a road within 2.2 m of the walls of the building.
                if (!onRoad)
                {
                    Vector2[] wide = Corners(s, 2.2f);
                    foreach (List<double[]> road in L.Roads)
                        for (int i = 0; i < road.Count - 1; i++)
                        {
                            Vector2 a = new Vector2((float)road[i][0], (float)road[i][1]), b = new Vector2((float)road[i + 1][0], (float)road[i + 1][1]);
                            // Each road leg is sampled at most 1.2 m apart, so no road crosses the
                            // 2.2 m margin between samples. For example, a 6 m leg gives n = 5 and
                            // six samples.
                            int n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / 1.2f));
                            for (int k = 0; k <= n; k++)
                                if (Inside(Vector2.Lerp(a, b, k / (float)n), wide)) return false;
                        }
                    foreach (RWall w in L.Walls)
                        foreach (Vector2 p in Corners(s, 0.6f).Append(at))
                            if (SegDist(p.x, p.y, w.A, w.B) < 1.8) return false;
                    foreach (RWall w in L.Walls)
                        if (SegSegDist(new double[] { c[0].x, c[0].y }, new double[] { c[2].x, c[2].y }, w.A, w.B) < 0.5
                            || SegSegDist(new double[] { c[1].x, c[1].y }, new double[] { c[3].x, c[3].y }, w.A, w.B) < 0.5) return false;
                }
                // Squares stay open, and nothing stands on a cliff or step line.
                foreach (RDecor d in L.Decor)
                    if (d.T == "square" && Overlap(c, Corners((float)d.X, (float)d.Z, (float)d.S / 2f + 1f, (float)d.S / 2f + 1f, 0f))) return false;
                // Each cliff entry holds a z line. The building's z span, widened by 4.5 m each
                // way, must not reach it, whatever its x.
                float zMin = c.Min(p => p.y), zMax = c.Max(p => p.y);
                foreach (double[] cl in L.Cliffs)
                    if (zMax > cl[0] - 4.5 && zMin < cl[0] + 4.5) return false;
                return true;
            }

            public void Add(RStruct s)
            {
                L.Structs.Add(s);
                // The lane is stored alongside the building, so every later Fits sees both.
                if (HasDoor(s)) Lanes.Add(Lane(s));
            }

            /// <summary>Tries the spot and a few nudges and turns round it.</summary>
            public bool TryAt(RStruct s, Vector2 at, Vector2 face, bool water, int tries)
            {
                // The first try is the spot itself. Later tries add a random nudge of up to 3 m
                // per axis, widened by t/8, so try 2 reaches 3.75 m. Positions are rounded to 0.1
                // m, and a failed call leaves s at its last try.
                for (int t = 0; t < tries; t++)
                {
                    Vector2 p = t == 0 ? at : at + new Vector2((float)Rng.Range(-3, 3), (float)Rng.Range(-3, 3)) * (1f + t / 8f);
                    s.X = Mathf.Round(p.x * 10f) / 10f;
                    s.Z = Mathf.Round(p.y * 10f) / 10f;
                    Face(s, face);
                    if (Fits(s, water)) return true;
                }
                return false;
            }

            /// <summary>Spots along every road, both sides, facing the road, nearest the heart first.</summary>
            public List<KeyValuePair<Vector2, Vector2>> RoadSpots(float setback, float step)
            {
                // Every step metres along each leg, starting half a step in, a spot lies setback
                // metres out on each side, facing back toward the road.
                List<KeyValuePair<Vector2, Vector2>> spots = new List<KeyValuePair<Vector2, Vector2>>();
                foreach (List<double[]> road in L.Roads)
                    for (int i = 0; i < road.Count - 1; i++)
                    {
                        Vector2 a = new Vector2((float)road[i][0], (float)road[i][1]), b = new Vector2((float)road[i + 1][0], (float)road[i + 1][1]);
                        Vector2 along = b - a;
                        float len = along.magnitude;
                        if (len < 0.1f) continue;
                        along /= len;
                        Vector2 side = new Vector2(-along.y, along.x);
                        for (float f = step / 2f; f < len; f += step)
                            foreach (float sg in new[] { 1f, -1f })
                                spots.Add(new KeyValuePair<Vector2, Vector2>(a + along * f + side * sg * setback, -side * sg));
                    }
                // Sorted by distance from the heart plus up to 6 m of noise, so near spots come
                // first but neighbours can swap.
                return spots.OrderBy(p => (p.Key - Heart).magnitude + (float)Rng.Range(0, 6)).ToList();
            }

            /// <summary>Spots round the heart on rings, facing it.</summary>
            public List<KeyValuePair<Vector2, Vector2>> RingSpots(float from, float to)
            {
                List<KeyValuePair<Vector2, Vector2>> spots = new List<KeyValuePair<Vector2, Vector2>>();
                // Rings every 6 m from the from radius to the to radius, each with one spot per 9
                // m of circumference, never fewer than 6, at a random turn. For example, radius 14
                // gives 2π·14/9 ≈ 9.8, so 10 spots. Inner rings are tried first.
                for (float rad = from; rad <= to; rad += 6f)
                {
                    int n = Mathf.Max(6, Mathf.RoundToInt(rad * 2f * Mathf.PI / 9f));
                    float turn = (float)Rng.Range(0, Mathf.PI * 2f);
                    for (int k = 0; k < n; k++)
                    {
                        float a = turn + k * 2f * Mathf.PI / n;
                        Vector2 p = Heart + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                        spots.Add(new KeyValuePair<Vector2, Vector2>(p, Heart - p));
                    }
                }
                return spots;
            }

            /// <summary>Places the building at the first spot that takes it, shrinking it a little if none does.</summary>
            public bool Place(RStruct s, IEnumerable<KeyValuePair<Vector2, Vector2>> spots, bool water = false, int tries = 3, int sizes = 3)
            {
                // Taken into a list once, so a lazy or random sequence is the same on every pass.
                List<KeyValuePair<Vector2, Vector2>> list = spots.ToList();
                for (int shrink = 0; shrink < sizes; shrink++)
                {
                    foreach (KeyValuePair<Vector2, Vector2> sp in list)
                        if (TryAt(s, sp.Key, sp.Value, water, tries)) { Add(s); return true; }
                    // After a full pass with no fit, both sides shrink by 15 percent, down to no
                    // less than 2 m. A failed Place leaves s shrunk and not added.
                    s.W = Mathf.Max(2f, s.W * 0.85f);
                    s.D = Mathf.Max(2f, s.D * 0.85f);
                }
                return false;
            }

            /// <summary>Road spots set back so this building's front stands clear of the road.</summary>
            public IEnumerable<KeyValuePair<Vector2, Vector2>> Fronting(RStruct s, List<KeyValuePair<Vector2, Vector2>> spots)
            {
                // Moves each spot back from the road by half the building's depth, so the
                // building's front falls on the original spot.
                foreach (KeyValuePair<Vector2, Vector2> sp in spots)
                    yield return new KeyValuePair<Vector2, Vector2>(sp.Key - sp.Value.normalized * (s.D / 2f), sp.Value);
            }
        }

        /// <summary>The realm's plan, after its site's layout.</summary>
        private static RLayout Layout(Realm r)
        {
            RSite site = r.Site;
            RealmRng pr = new RealmRng(r.Seed, "population");
            // Without a usable Pop range, 4 to 8 houses are wanted.
            double[] pop = site.Pop != null && site.Pop.Length >= 2 ? site.Pop : new double[] { 4, 8 };
            int houses = pr.Int((int)pop[0], (int)pop[1]);
            string lay = site.Layout ?? "road";
            // Grows with the square root of the houses plus twice the numbered buildings, clamped
            // to 36–120 m. For example, 6 houses and 2 keys give 16 + 11·√10 ≈ 50.8, which rounds
            // to 51. Water layouts add 14 before the rounding.
            float radius = Mathf.Clamp(16f + 11f * Mathf.Sqrt(houses + 2 * r.Keys.Count), 36f, 120f);
            if (lay == "lake" || lay == "moat" || lay == "bridge" || lay == "harbour") radius += 14f;
            radius = Mathf.Round(radius);
            Plan p = new Plan(r, radius);
            RLayout L = p.L;
            RealmRng rng = p.Rng;
            float R = radius;
            // The number of wall sides; fewer than 3 means no wall ring.
            int sides = (int)Math.Round(site.Wall);
            float rw = 0f;
            bool broken = lay == "broken";
            bool castle = lay == "castle" || lay == "motte" || lay == "moat" || broken;
            // A working copy of the entry. It moves south of any wall ring and is written back to
            // L.Entry after the walls.
            Vector2 entry = new Vector2(0f, -0.8f * R);
            p.Stilts = lay == "stilts";

            // ---- roads, water and cliffs, by the layout ----
            float wig = (float)rng.Range(0, 6.28), amp = sides >= 3 ? 0f : 0.05f * R;
            // Inside a town wall the side roads stop short of it.
            float ext = sides >= 3 && !castle ? 0.62f * R : 0.8f * R;
            // Maps a z to a point on the wiggling north–south axis; at R 50 the sideways swing is
            // 2.5 m.
            Vector2 Main(float z) => new Vector2(Mathf.Sin(z * 0.035f + wig) * amp, z);
            switch (lay)
            {
                case "cross":
                    p.Road(Main(-0.8f * R), Main(-0.4f * R), Main(0f), Main(0.4f * R), Main(0.82f * R));
                    p.Road(new Vector2(-ext, 0f), new Vector2(ext, 0f));
                    break;
                case "grid":
                {
                    // Three north–south and three east–west roads, 0.38 R apart.
                    float g = 0.38f * R;
                    p.Road(new Vector2(0f, -0.8f * R), new Vector2(0f, ext));
                    p.Road(new Vector2(-g, -ext * 0.9f), new Vector2(-g, ext * 0.9f));
                    p.Road(new Vector2(g, -ext * 0.9f), new Vector2(g, ext * 0.9f));
                    foreach (float z in new[] { -g, 0f, g }) p.Road(new Vector2(-ext, z), new Vector2(ext, z));
                    break;
                }
                case "radial":
                {
                    int spokes = 5;
                    for (int k = 0; k < spokes; k++)
                    {
                        // Five spokes from the centre. The first points south to the way in and
                        // reaches 0.8 R, and the others reach ext.
                        float a = -Mathf.PI / 2f + k * 2f * Mathf.PI / spokes;
                        p.Road(Vector2.zero, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (k == 0 ? 0.8f * R : ext));
                    }
                    break;
                }
                case "harbour":
                {
                    // The sea lies north of a wavy shore.
                    float shore = 0.3f * R, ph = (float)rng.Range(0, 6.28);
                    // Water lies north of the shore line at 0.3 R, which waves 3 m either side
                    // along x. The road and the heart stay 9 and 16 m short of it.
                    L.WaterFn.Add((x, z) => z > shore + 3f * Math.Sin(x * 0.05 + ph));
                    p.Road(new Vector2(0f, -0.8f * R), new Vector2(0f, shore - 9f));
                    p.Road(new Vector2(-0.7f * R, shore - 9f), new Vector2(0.7f * R, shore - 9f));
                    p.Heart = new Vector2(0f, shore - 16f);
                    break;
                }
                case "bridge":
                {
                    float ph = (float)rng.Range(0, 6.28);
                    // A river band 10 m wide, winding 4 m either side of z = 0, crossed by the
                    // main road.
                    L.WaterFn.Add((x, z) => Math.Abs(z - 4.0 * Math.Sin(x * 0.04 + ph)) < 5.0);
                    p.Road(new Vector2(0f, -0.8f * R), new Vector2(0f, 0.82f * R));
                    p.Road(new Vector2(-ext, -0.28f * R), new Vector2(ext, -0.28f * R));
                    p.Road(new Vector2(-ext, 0.3f * R), new Vector2(ext, 0.3f * R));
                    p.Heart = new Vector2(0f, -0.28f * R);
                    break;
                }
                case "lake":
                {
                    Vector2 c = new Vector2(0f, 0.12f * R);
                    // The lake, of radius 0.32 R, lies 0.12 R north of the centre. A 17-point road
                    // loop runs 9 m outside its shore, and its first and last points coincide,
                    // closing the loop.
                    float lr = 0.32f * R, ring = lr + 9f;
                    p.Pond(c, lr);
                    List<Vector2> loop = new List<Vector2>();
                    for (int k = 0; k <= 16; k++)
                    {
                        float a = -Mathf.PI / 2f + k * 2f * Mathf.PI / 16f;
                        loop.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ring);
                    }
                    p.Road(entry, loop[0]);
                    p.Road(loop.ToArray());
                    // The heart is the loop's south point, where the road from the entry meets it.
                    p.Heart = loop[0];
                    break;
                }
                case "stilts":
                {
                    Vector2 dry = entry + new Vector2(0f, 4f);
                    List<Vector2> isles = new List<Vector2>();
                    for (int k = 0; k < 3; k++) isles.Add(new Vector2((float)rng.Range(-0.5, 0.5) * R, (float)rng.Range(-0.2, 0.6) * R));
                    // Everything is water except a 14 m disc just north of the entry and three
                    // islands of radius 7 m.
                    L.WaterFn.Add((x, z) => (x - dry.x) * (x - dry.x) + (z - dry.y) * (z - dry.y) > 14.0 * 14.0
                        && isles.All(i => (x - i.x) * (x - i.x) + (z - i.y) * (z - i.y) > 7.0 * 7.0));
                    L.Boardwalk = true;
                    p.Road(entry, new Vector2(0f, -0.2f * R), new Vector2(0f, 0.6f * R));
                    p.Road(new Vector2(-0.6f * R, 0.15f * R), new Vector2(0.6f * R, 0.15f * R));
                    p.Heart = new Vector2(0f, 0.15f * R);
                    break;
                }
                case "terrace":
                    // Two cliff lines across the realm, at z = −0.15 R and z = 0.32 R.
                    L.Cliffs.Add(new double[] { Math.Round(-0.15 * R), 0 });
                    L.Cliffs.Add(new double[] { Math.Round(0.32 * R), 0 });
                    p.Road(Main(-0.8f * R), Main(-0.4f * R), Main(0f), Main(0.5f * R), Main(0.8f * R));
                    // The cross road spans 0.7 ext/0.8 each way, which is 0.7 R when there is no
                    // town wall.
                    p.Road(new Vector2(-0.7f * ext / 0.8f, 0.08f * R), new Vector2(0.7f * ext / 0.8f, 0.08f * R));
                    p.Heart = Main(0.08f * R);
                    break;
                case "cliff":
                    L.Cliffs.Add(new double[] { Math.Round(0.2 * R), 1 });
                    p.Road(entry, new Vector2(0f, 0.2f * R - 7f));
                    p.Road(new Vector2(-0.6f * R, -0.15f * R), new Vector2(0.6f * R, -0.15f * R));
                    p.Heart = new Vector2(0f, -0.15f * R);
                    // A stair mark 2 m east of the road, on the cliff line.
                    p.Decor("stair", new Vector2(2f, 0.2f * R));
                    break;
                case "ruin":
                case "scatter":
                case "stones":
                case "cave":
                case "tower":
                    // A short crooked road in from the entry, ending a little south of the centre.
                    p.Road(entry, new Vector2(Main(-0.3f * R).x, -0.3f * R), new Vector2(0f, -0.12f * R));
                    break;
                case "ring":
                    p.Road(entry, new Vector2(0f, -0.5f * R));
                    break;
                default:
                    // road, burnt, tavern: one road from the way in to the far side; in a castle, up to the keep.
                    if (castle) p.Road(Main(-0.8f * R), Main(-0.4f * R), Main(0f), Main(0.2f * R));
                    else p.Road(Main(-0.8f * R), Main(-0.4f * R), Main(0f), Main(0.4f * R), Main(0.82f * R));
                    // Tavern layouts keep the heart at the origin; other non-castle layouts put it
                    // at the main road's centre.
                    if (lay != "tavern" && !castle) p.Heart = Main(0f);
                    break;
            }
            // Castle and cave layouts override whatever heart their road case set.
            if (castle) p.Heart = new Vector2(0f, 0.05f * R);
            if (lay == "cave") p.Heart = new Vector2(0f, 0.15f * R);

            // ---- walls ----
            if (sides >= 3)
            {
                // A castle's ring is tighter, at 0.6 R, and centred on the heart; a town's ring is
                // 0.74 R round the origin.
                rw = castle ? 0.6f * R : 0.74f * R;
                bool gatehouse = r.Keys.Any(k => k.Module == "gatehouse");
                Vector2 centre = castle ? p.Heart : Vector2.zero;
                // The gate is 8 m wide when a gatehouse is among the numbered buildings and 7 m
                // otherwise. Walls are 4 m high when broken, 4.5 m for castles and towns, and 3.5
                // m otherwise.
                List<Vector2> v = p.Ring(centre, sides, rw, gatehouse ? 8f : 7f, broken ? 4.0 : castle || r.Kind.Id == "town" ? 4.5 : 3.5, broken);
                // Rim is pulled to the ring's inner radius less 3 m. For example, 4 sides at rw 30
                // give 30·cos 45° − 3 ≈ 18.2.
                p.Rim = Mathf.Min(p.Rim, rw * Mathf.Cos(Mathf.PI / sides) - 3f);
                float south = centre.y - rw * Mathf.Cos(Mathf.PI / sides);
                // The entry moves to 7 m south of the south wall, but never further than 0.9 R.
                entry = new Vector2(0f, Mathf.Max(-0.9f * R, south - 7f));
                if (broken)
                {
                    // A ruin keeps only some of its walls.
                    for (int k = L.Walls.Count - 1; k >= 2; k--) if (rng.Chance(0.35)) L.Walls.RemoveAt(k);
                }
                if (lay == "motte")
                {
                    // The motte stands on the corner nearest the north, and the two sides that meet there open
                    // onto it.
                    int top = Enumerable.Range(0, sides).OrderByDescending(k => v[k].y).First();
                    // Both walls that touch that corner are dropped, matched within 0.01 m.
                    L.Walls.RemoveAll(w => (Math.Abs(w.A[0] - v[top].x) < 0.01 && Math.Abs(w.A[1] - v[top].y) < 0.01)
                        || (Math.Abs(w.B[0] - v[top].x) < 0.01 && Math.Abs(w.B[1] - v[top].y) < 0.01));
                    // The mound stands 2 m beyond the corner, outward from the ring's centre.
                    Vector2 m = v[top] + (v[top] - centre).normalized * 2f;
                    p.Decor("mound", m, 0, 10);
                    // The first numbered building goes on the mound, facing the heart.
                    RKey k1 = r.Keys.FirstOrDefault();
                    if (k1 != null)
                    {
                        RStruct t = p.Make(k1.Module, m, p.Heart - m);
                        t.Key = k1.No;
                        t.Label = k1.Title;
                        // On its mound it is outside the bailey's rim.
                        float rim = p.Rim;
                        // Rim is widened for this one placement and restored after. If no nudge
                        // fits, the building is set on the mound anyway.
                        p.Rim = R * 0.86f;
                        if (!p.TryAt(t, m, p.Heart - m, false, 12)) { t.X = m.x; t.Z = m.y; Plan.Face(t, p.Heart - m); }
                        p.Add(t);
                        p.Rim = rim;
                    }
                }
                if (lay == "moat")
                {
                    // A water annulus from 2 to 8 m outside the ring radius, measured from the
                    // heart.
                    float inner = rw + 2f, outer = rw + 8f;
                    Vector2 h = p.Heart;
                    L.WaterFn.Add((x, z) =>
                    {
                        double d = Math.Sqrt((x - h.x) * (x - h.x) + (z - h.y) * (z - h.y));
                        return d > inner && d < outer;
                    });
                    // The bridge stands 5 m south of the south wall's line, over the moat, facing
                    // south. It is added without a Fits check.
                    RStruct b = p.Make("bridge", new Vector2(0f, h.y - (rw * Mathf.Cos(Mathf.PI / sides) + 5f)), Vector2.down);
                    p.Add(b);
                }
            }
            L.Entry = new double[] { entry.x, entry.y };
            if (lay == "ring" && sides < 3) p.Heart = new Vector2(0f, 0.05f * R);

            // A pond in the wild, where the biome has water.
            if (lay != "stilts" && lay != "harbour" && lay != "lake" && lay != "bridge" && lay != "moat" && rng.F() < r.Biome.Water)
            {
                float a = (float)rng.Range(0, 6.28);
                Vector2 c = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.72f * R;
                float pr2 = (float)rng.Range(6, 10);
                // A pond of radius 6–10 m is placed at 0.72 R in a random direction, with the
                // biome's water value as its chance. It is skipped when it would lie within its
                // radius plus 12 m of the entry or its radius plus 4 m of a road.
                if ((c - entry).magnitude > pr2 + 12f && !L.Roads.Any(rd => Enumerable.Range(0, rd.Count - 1).Any(k => SegDist(c.x, c.y, rd[k], rd[k + 1]) < pr2 + 4)))
                    p.Pond(c, pr2);
            }

            // ---- the heart's mark ----
            switch (site.Sig)
            {
                case "square":
                    // The square's size is what Fits and Veg keep clear round it: 10 m in castles
                    // and 14 m elsewhere.
                    p.Decor("square", p.Heart, castle ? 10 : 14);
                    break;
                case "fire":
                    p.Decor("fire", lay == "ring" ? p.Heart : p.Heart + new Vector2(6f, 4f));
                    break;
                case "stone":
                    p.Decor("stone", p.Heart + new Vector2(0f, 5f), 2);
                    break;
                case "bigtree":
                    p.Decor("bigtree", p.Heart + new Vector2(-7f, 6f));
                    break;
                case "crater":
                    p.Decor("crater", p.Heart + new Vector2(4f, 8f), 0, 6);
                    break;
                case "wisp":
                    for (int k = 0; k < 6; k++) p.Decor("wisp", new Vector2((float)rng.Range(-0.6, 0.6) * R, (float)rng.Range(-0.5, 0.7) * R));
                    break;
                case "ribbon":
                    for (int k = 0; k < 4; k++) p.Decor("ribbon", p.Heart + new Vector2(Mathf.Cos(k * 1.57f), Mathf.Sin(k * 1.57f)) * 5.5f);
                    break;
                case "garden":
                    for (int k = 0; k < 3; k++) p.Decor("garden", p.Heart + new Vector2(-10f + k * 3f, -6f));
                    break;
            }

            // ---- the numbered buildings ----
            foreach (RKey k in r.Keys)
            {
                // Skips a building already placed, such as the one on a motte.
                if (L.Structs.Any(s => s.Key == k.No)) continue;
                RStruct s = p.Make(k.Module, p.Heart, Vector2.down);
                s.Key = k.No;
                s.Label = k.Title;
                // A round tower in the tower layout gets a fixed 9 m footprint.
                s.Round = k.Module == "tower" && lay == "tower";
                if (s.Round) s.W = s.D = 9f;
                if (!KeySpot(p, s, lay, rw))
                {
                    // Anywhere at all rather than lose it: every ring out to the rim.
                    p.Place(s, p.RingSpots(8f, p.Rim), true, 4);
                }
            }

            // ---- houses ----
            string home = lay == "ring" ? (site.Id == "caravan" ? "wagon" : "tent") : lay == "ruin" ? "ruin_room" : "house";
            // Scattered layouts put homes on rings round the heart. The others use spots 3 m off
            // the roads, one every 11 m.
            List<KeyValuePair<Vector2, Vector2>> spots = lay == "ring" || lay == "scatter" || lay == "stones" || lay == "ruin" || lay == "cave" || lay == "tower"
                ? p.RingSpots(lay == "ring" ? 0.3f * R : 14f, lay == "ring" ? 0.55f * R : 0.7f * R)
                : p.RoadSpots(3f, 11f);
            int placed = 0;
            // Up to three attempts per wanted home; for example, 6 houses allow 18 attempts,
            // stopping once 6 stand. Each attempt tries every spot once, with no nudges and no
            // shrinking.
            for (int i = 0; i < houses * 3 && placed < houses; i++)
            {
                string module = home;
                if (home == "house" && rng.Chance(0.25)) module = "house_large";
                if (home == "tent" && rng.Chance(0.2)) module = "tent_large";
                if (home == "ruin_room" && site.Id == "resettled" && rng.Chance(0.5)) module = "house";
                RStruct s = p.Make(module, Vector2.zero, Vector2.down);
                s.Ghost = module == "ruin_room";
                // Homes are burnt in burnt layouts, 60 percent of them in broken ones, and
                // ruin-layout houses unless the site is resettled.
                s.Burnt = lay == "burnt" || (broken && rng.Chance(0.6)) || (lay == "ruin" && module == "house" && site.Id != "resettled");
                // Stilt layouts build every home over water. Lake layouts build about a third
                // there, on spots just off the lake's shore.
                bool water = p.Stilts || (lay == "lake" && rng.Chance(0.35));
                // Houses are set back from the road by their half-depth, while other homes use the
                // spots as they are.
                IEnumerable<KeyValuePair<Vector2, Vector2>> mine = lay == "lake" && water ? LakeSpots(p, s) : home == "house" ? p.Fronting(s, spots) : spots;
                if (p.Place(s, mine, water, 1, 1)) placed++;
            }
            // Piers run after all houses, so every house standing in the lake gets one.
            if (lay == "lake") Piers(p);
            if (lay == "harbour") Shore(p, site.Id == "shipgrave" ? "wreck" : "dock", 2);

            // ---- fields, yards, wells and dressing ----
            if (r.Kind.Id == "village" && (site.Id == "farming" || site.Id == "steading" || site.Id == "brewers" || site.Id == "resettled" || site.Id == "pilgrim"))
            {
                // Villages of the listed sites get 2 to 4 fields on the outer rings, taken in ring
                // order with a single try each.
                int fields = rng.Int(2, 4);
                List<KeyValuePair<Vector2, Vector2>> outer = p.RingSpots(0.55f * R, p.Rim - 6f);
                for (int i = 0, n = 0; i < outer.Count && n < fields; i++)
                {
                    RStruct f = p.Make("field", outer[i].Key, outer[i].Value);
                    if (p.TryAt(f, outer[i].Key, outer[i].Value, false, 1)) { p.Add(f); n++; }
                }
            }
            // A well goes near the heart unless a numbered well exists or the layout is on stilts.
            if ((r.Kind.Id == "village" || r.Kind.Id == "town") && !r.Keys.Any(k => k.Module == "well") && lay != "stilts")
            {
                RStruct well = p.Make("well", p.Heart, Vector2.down);
                p.Place(well, p.RingSpots(9f, 20f));
            }
            if (r.Kind.Id == "village" || r.Kind.Id == "town" || r.Kind.Id == "tavern")
                foreach (RStruct h in L.Structs.Where(s => (s.Module == "house" || s.Module == "house_large") && !s.Burnt).ToList())
                {
                    // About 30 percent of unburnt houses try for a yard behind them, and none do
                    // in stilt layouts.
                    if (!rng.Chance(0.3) || p.Stilts) continue;
                    double[] back = DoorPoint(h, -h.D - 4.5);
                    Vector2 at = new Vector2((float)back[0], (float)back[1]);
                    // The probe is checked with Fits but never added, so it only decides whether
                    // the yard decor goes down.
                    RStruct probe = new RStruct { Module = "field", X = at.x, Z = at.y, W = 5f, D = 5f, Rot = h.Rot, Field = true };
                    if (p.Fits(probe)) p.Decor("yard", at, 5, h.Rot);
                }
            if (lay == "ruin" || broken || lay == "burnt")
                for (int i = 0; i < 14; i++)
                {
                    // Fourteen pieces of rubble or stone, scattered with no fit check and marked
                    // fallen.
                    Vector2 at = new Vector2((float)rng.Range(-0.7, 0.7) * R, (float)rng.Range(-0.6, 0.7) * R);
                    p.Decor(rng.Chance(0.7) ? "rubble" : "stone", at, rng.Range(1, 2.5), 0, true);
                }
            if (site.Id == "battlefield")
                for (int i = 0; i < 24; i++)
                    p.Decor(rng.Chance(0.5) ? "bones" : "weapon", new Vector2((float)rng.Range(-0.7, 0.7) * R, (float)rng.Range(-0.6, 0.7) * R));
            if (lay == "burnt")
                foreach (RStruct h in L.Structs.Where(s => s.Burnt && s.Key == 0).Take(3).ToList())
                    p.Decor("crater", new Vector2(h.X, h.Z), 0, Math.Max(h.W, h.D) * 0.6);
            if (lay == "stones" && !r.Keys.Any(k => k.Module == "stones"))
                for (int k = 0; k < 9; k++) p.Decor("stone", p.Heart + new Vector2(Mathf.Cos(k * 0.7f), Mathf.Sin(k * 0.7f)) * 8f, rng.Range(1.5, 2.5), 0, rng.Chance(0.2));
            if (r.Kind.Id == "camp" && site.Sig != "fire") p.Decor("fire", p.Heart + new Vector2(5f, 3f));
            return L;
        }

        /// <summary>A numbered building's own place: the heart and the road spots near it, or where its module
        /// belongs (a dock on the shore, a bridge on the river, a cave at the far edge, a gatehouse in the gate).</summary>
        private static bool KeySpot(Plan p, RStruct s, string lay, float rw)
        {
            RLayout L = p.L;
            float R = p.R;
            switch (s.Module)
            {
                case "dock":
                case "wreck":
                    return Shore(p, s, lay);
                case "bridge":
                {
                    // Across the water where the main road crosses it.
                    for (float z = -0.6f * R; z < 0.6f * R; z += 1f)
                        if (L.IsWater(0, z))
                        {
                            s.X = 0f; s.Z = z + 5f; s.Rot = 0f;
                            if (p.Fits(s, true)) { p.Add(s); return true; }
                        }
                    return false;
                }
                case "gatehouse":
                    if (rw > 0f)
                    {
                        // Set on the south wall's line, the heart's z less the ring's inner
                        // radius, counting at least 3 sides. It is added without a Fits check.
                        s.X = 0f; s.Z = p.Heart.y - rw * Mathf.Cos(Mathf.PI / Math.Max(3, (int)Math.Round(p.Realm.Site.Wall))); s.Rot = 0f;
                        p.Add(s);
                        return true;
                    }
                    break;
                case "cave":
                {
                    // In a cliff layout the cave sits west of the centre, its north edge 4.5 m
                    // short of the cliff line; otherwise it goes at 0.62 R north. Either way it
                    // gets 20 tries.
                    Vector2 at = lay == "cliff" ? new Vector2(-10f, (float)L.Cliffs[0][0] - 4.5f - s.D / 2f) : new Vector2(0f, 0.62f * R);
                    if (p.Place(s, new[] { new KeyValuePair<Vector2, Vector2>(at, Vector2.down) }, false, 20)) return true;
                    break;
                }
                case "keep":
                    if (lay == "cliff")
                    {
                        // On a cliff the keep stands north of the line, 2 m clear of the line's
                        // 4.5 m band.
                        Vector2 at = new Vector2(0f, (float)L.Cliffs[0][0] + 4.5f + s.D / 2f + 2f);
                        if (p.Place(s, new[] { new KeyValuePair<Vector2, Vector2>(at, Vector2.down) }, false, 20)) return true;
                    }
                    break;
            }
            Vector2 h = p.Heart;
            List<KeyValuePair<Vector2, Vector2>> spots = new List<KeyValuePair<Vector2, Vector2>>();
            // Open-ground landmarks first try a spot 12 m north of the heart; a well tries 9 m
            // south and a round tower 14 m north.
            if (s.Module == "stones" || s.Module == "market" || s.Module == "monolith" || s.Module == "well" || s.Module == "mound" || (s.Round && lay == "tower"))
                spots.Add(new KeyValuePair<Vector2, Vector2>(h + new Vector2(0f, s.Module == "well" ? -9f : s.Round ? 14f : 12f), Vector2.down));
            if (lay == "ring" || lay == "scatter" || lay == "stones" || lay == "ruin" || lay == "cave" || lay == "tower")
                spots.AddRange(p.RingSpots(9f + s.D / 2f, 0.6f * R));
            else
            {
                // Otherwise the 80 road spots nearest the heart, set back for this building, then
                // rings out to 0.7 R. Each spot gets 3 tries, and the building may shrink twice
                // before its last pass.
                spots.AddRange(p.Fronting(s, p.RoadSpots(3f, 6f).Take(80).ToList()));
                spots.AddRange(p.RingSpots(10f, 0.7f * R));
            }
            return p.Place(s, spots, false, 3);
        }

        /// <summary>A dock (or a wreck) on the shore, reaching out over the water.</summary>
        private static bool Shore(Plan p, RStruct s, string lay)
        {
            RLayout L = p.L;
            float R = p.R;
            // Twelve x positions alternating east and west and stepping outward: 0.08 R, −0.08 R,
            // 0.13 R, −0.13 R, and so on.
            List<float> xs = Enumerable.Range(0, 12).Select(k => (k % 2 == 0 ? 1 : -1) * (0.08f + 0.05f * (k / 2)) * R).ToList();
            foreach (float x in xs)
            {
                float z = -0.6f * R;
                while (z < R && !L.IsWater(x, z)) z += 1f;
                if (z >= R * 0.8f) continue;
                // Set 1 m (a wreck) or 2 m (a dock) past the shore, turned 180 degrees.
                s.X = x; s.Z = z + (s.Module == "wreck" ? 1f : 2f); s.Rot = 180f;
                if (p.Fits(s, true)) { p.Add(s); return true; }
            }
            return false;
        }

        /// <summary>More docks (or wrecks) along the shore.</summary>
        private static void Shore(Plan p, string module, int n)
        {
            // Each extra piece is a fresh module put through the same shore search; one that fits
            // nowhere is dropped.
            for (int i = 0; i < n; i++) Shore(p, p.Make(module, Vector2.zero, Vector2.up), "harbour");
        }

        /// <summary>Spots just off the lake's shore, looking back at it, for houses on stilts.</summary>
        private static IEnumerable<KeyValuePair<Vector2, Vector2>> LakeSpots(Plan p, RStruct s)
        {
            // Matches the lake made in Layout's lake case: centre 0.12 R north, radius 0.32 R.
            Vector2 c = new Vector2(0f, 0.12f * p.R);
            float lr = 0.32f * p.R;
            for (int k = 0; k < 24; k++)
            {
                float a = (float)p.Rng.Range(0, 6.28);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Twenty-four random directions, each spot inside the shore by half the depth plus
                // 3 m, facing out toward the shore.
                yield return new KeyValuePair<Vector2, Vector2>(c + dir * (lr - s.D / 2f - 3f), dir);
            }
        }

        /// <summary>A pier from the shore to the door of every house out on the lake.</summary>
        private static void Piers(Plan p)
        {
            // Docks are skipped; any other building whose centre is in water gets a pier.
            foreach (RStruct s in p.L.Structs.Where(x => x.Module != "dock" && p.L.IsWater(x.X, x.Z)).ToList())
            {
                double[] a = DoorPoint(s, 0.2);
                Vector2 dir = new Vector2((float)(a[0] - s.X), (float)(a[1] - s.Z)).normalized;
                Vector2 end = new Vector2((float)a[0], (float)a[1]);
                while (p.L.IsWater(end.x, end.y) && end.magnitude < p.R) end += dir;
                p.L.Decor.Add(new RDecor { T = "pier", X = s.X, Z = s.Z, Poly = new List<double[]> { a, new double[] { end.x + dir.x, end.y + dir.y } } });
            }
        }

        /// <summary>Trees, rocks and plants over the open ground.</summary>
        private static void Veg(Realm r)
        {
            RealmRng rng = new RealmRng(r.Seed, "veg");
            RLayout L = r.Layout;
            float R = L.R;
            // Tree density: 1.6 for blackforest and feywild, 1 for swamp and shadowfell, 0.3 for
            // plains, badlands and deepnorth, and 0.7 for the rest.
            float dense = r.Biome.Id == "blackforest" || r.Biome.Id == "feywild" ? 1.6f : r.Biome.Id == "swamp" || r.Biome.Id == "shadowfell" ? 1f
                : r.Biome.Id == "plains" || r.Biome.Id == "badlands" || r.Biome.Id == "deepnorth" ? 0.3f : 0.7f;
            bool dead = r.Biome.Tree == "dead";
            void Scatter(string t, string[] prefabs, int n, double s0, double s1)
            {
                if (prefabs == null || prefabs.Length == 0) return;
                for (int i = 0; i < n; i++)
                {
                    // The square root of the draw spreads points evenly by area over a disc of 0.9
                    // R, rather than crowding them at the centre.
                    double ang = rng.Range(0, Math.PI * 2), dist = Math.Sqrt(rng.F()) * R * 0.9;
                    double x = Math.Cos(ang) * dist, z = Math.Sin(ang) * dist;
                    // The prefab and size are drawn before the checks, so a rejected point still
                    // consumes its draws, and n is only an upper bound.
                    string prefab = rng.Pick(prefabs);
                    double size = rng.Range(s0, s1);
                    // Trees avoid water unless the biome's trees are dead.
                    if (t == "tree" && !dead && L.IsWater(x, z)) continue;
                    // Nothing is placed in a 14 by 18 m box round the entry.
                    if (Math.Abs(x - L.Entry[0]) < 7 && Math.Abs(z - L.Entry[1]) < 9) continue;
                    // Trees keep 4 m from a road's line, rocks and plants 2.8 m.
                    if (L.Roads.Any(rd => Enumerable.Range(0, rd.Count - 1).Any(k => SegDist(x, z, rd[k], rd[k + 1]) < (t == "tree" ? 4.0 : 2.8)))) continue;
                    // The point is turned into the building's own frame, the inverse of Corners'
                    // turn, and kept 1.5 m beyond its half-sizes.
                    if (L.Structs.Any(s => Math.Abs((x - s.X) * Math.Cos(s.Rot * Math.PI / 180) + (z - s.Z) * Math.Sin(s.Rot * Math.PI / 180)) < s.W / 2 + 1.5
                        && Math.Abs(-(x - s.X) * Math.Sin(s.Rot * Math.PI / 180) + (z - s.Z) * Math.Cos(s.Rot * Math.PI / 180)) < s.D / 2 + 1.5)) continue;
                    if (L.Decor.Any(d => d.T == "square" && Math.Abs(x - d.X) < d.S / 2 + 1 && Math.Abs(z - d.Z) < d.S / 2 + 1)) continue;
                    r.Veg.Add(new RVeg { T = t, Prefab = prefab, X = Math.Round(x, 2), Z = Math.Round(z, 2), S = Math.Round(size, 2) });
                }
            }
            // The tree count is R²/140 times the density, capped at 220. For example, R 51 at
            // density 0.7 gives 2601/140 × 0.7 ≈ 13. Rocks use R²/700 and plants R²/500.
            Scatter("tree", r.Biome.Trees, Math.Min(220, (int)(R * R / 140f * dense)), 0.8, 1.3);
            Scatter("rock", r.Biome.Rocks, (int)(R * R / 700f), 0.6, 1.2);
            Scatter("plant", r.Biome.Pick, (int)(R * R / 500f), 0.8, 1.2);
        }
    }
}
