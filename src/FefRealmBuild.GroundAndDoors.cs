/*
 * Supplies ground and clearance queries for a realm instance and places templates onto that
 * ground. Door lanes are derived from the layout's structures on first use and stored on the
 * instance. A height grid is sampled the same way from the raw ground, with water cells next to
 * dry land raised toward a floor below the water level. Placement turns instance-local coordinates
 * into world space through the instance anchor, fits a nine-point footprint to the ground, may
 * tilt it within a limit set per kind, and writes the latest result into the shared Settled
 * fields. The step-spot checks run a fixed series of exclusion tests and name the first one that
 * hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    public static partial class FefRealmBuild
    {
        public static IEnumerable<RealmTpl> Templates => s_tpl.Values.Where(x => x != null);
        /// <summary>
        /// Gives the local height that a template's base sits at. It is zero for a missing template
        /// or a name in BasePivot; otherwise it is the bounds minimum y, shifted by any BaseDy
        /// entry for that name.
        /// </summary>
        public static float Bottom(RealmTpl t)
        {
            if (t == null) return 0f;
            if (BasePivot.Contains(t.Name)) return 0f;
            return BaseDy.TryGetValue(t.Name, out var dy) ? t.B.min.y + dy : t.B.min.y;
        }
        /// <summary>
        /// Builds one lane zone per eligible structure and stores the list in inst.Doorways, so
        /// later calls return that stored list. Ghost, field and burnt structures never get a zone.
        /// </summary>
        public static List<DoorZone> DoorZones(Instance inst)
        {
            if (inst == null) return new List<DoorZone>();
            if (inst.Doorways != null) return inst.Doorways;
            var dz = new List<DoorZone>(); var L = inst.Realm; var K = L.Kit; var layout = L.Site?.Layout;
            foreach (var s in L.Layout.Structs)
            {
                if (s.Ghost || s.Field || s.Burnt) continue;
                float W = Mathf.Max(2f, (float)s.W); bool round = s.Round && layout == "tower";
                float front, floor;
                // For house modules the zone depth is the structure depth snapped to whole wall
                // spans, with a minimum of two spans. For example, span 2 and s.D 7.4 give
                // round(3.7)*2 = 8, so the front edge sits at -4 in local z.
                if (!NotHouse.Contains(s.Module) && !round)
                {
                    var w = Tpl(K.Wall, "woodwall");
                    float span = w != null ? Mathf.Max(1f, Mathf.Max(w.G.size.x, w.G.size.z)) : 2f;
                    float D = Mathf.Max(span * 2f, Mathf.Round(Mathf.Max(2f, (float)s.D) / span) * span);
                    front = -D / 2f; floor = 0.12f;
                }
                else
                {
                    // Other modules only get a zone when they are round or are a tower with a
                    // positive key. A castle or town site, or a round non-tower, picks the stone
                    // wall template for the span.
                    if (!round && !((s.Module == "tower" || s.Module == "tower_small") && s.Key > 0)) continue;
                    bool heavy = L.Site?.Kind == "castle" || L.Site?.Kind == "town";
                    if (round && s.Module != "tower" && s.Module != "tower_small") heavy = true;
                    var w = Tpl(heavy ? "stone_wall_2x1" : K.Wall, K.Wall, "woodwall");
                    float span = w != null ? Mathf.Max(1f, Mathf.Max(w.G.size.x, w.G.size.z)) : 2f;
                    // Towers use their width as the depth, capped at 10 when round. Other round
                    // modules use the smaller of width and depth.
                    float cap = (s.Module == "tower" || s.Module == "tower_small") ? (round ? Mathf.Min(W, 10f) : W) : Mathf.Min(W, Mathf.Max(2f, (float)s.D));
                    float D = Mathf.Max(span * 2f, Mathf.Round(cap / span) * span);
                    front = -D / 2f; floor = 0.10f;
                }
                // Face rotates by minus Rot, so InDoorway's inverse of it turns world offsets into
                // structure-local axes.
                dz.Add(new DoorZone { S = s, Face = Quaternion.Euler(0f, -(float)s.Rot, 0f), Centre = new Vector3((float)s.X, StructY(inst, s), (float)s.Z), Front = front, Floor = floor });
            }
            inst.Doorways = dz;
            return dz;
        }
        public static bool InDoorway(Instance inst, float x, float z, float rad, RStruct except = null, float inExtra = 0f)
        {
            if (inst?.Realm?.Layout == null) return false;
            foreach (var z2 in DoorZones(inst))
            {
                if (except != null && ReferenceEquals(z2.S, except)) continue;
                Vector3 l = Quaternion.Inverse(z2.Face) * new Vector3(x - z2.Centre.x, 0f, z - z2.Centre.z);
                // The lane is DoorLaneHalf either side of local x = 0. It runs from DoorLaneOut
                // outside the front edge to DoorLaneIn plus inExtra inside it, and every bound is
                // grown by rad.
                if (Mathf.Abs(l.x) < DoorLaneHalf + rad && l.z > z2.Front - DoorLaneOut - rad && l.z < z2.Front + DoorLaneIn + inExtra + rad) return true;
            }
            return false;
        }
        public static bool CrossesDoorway(Instance inst, Vector3 a, Vector3 b, float rad, float inExtra = 0f)
        {
            // Samples the segment in XZ every 0.4 units or closer, always at least three samples
            // including both ends. A length of 2 gives 5 intervals and 6 samples; height is
            // ignored.
            float len = new Vector2(b.x - a.x, b.z - a.z).magnitude;
            int n = Mathf.Max(2, Mathf.CeilToInt(len / 0.4f));
            for (int i = 0; i <= n; i++) { var p = Vector3.Lerp(a, b, (float)i / n); if (InDoorway(inst, p.x, p.z, rad, null, inExtra)) return true; }
            return false;
        }
        /// <summary>
        /// Maps grid index 0..GroundCells linearly onto -G..G, so index GroundCells/2 falls on the
        /// centre.
        /// </summary>
        public static float GridCoord(float G, int i) => -G + 2f * G * i / GroundCells;
        /// <summary>
        /// Smoothstep on a clamped input: 0.5 gives 0.5 and 0.25 gives 0.15625.
        /// </summary>
        public static float Smooth01(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        public static float[] Heights(Instance inst)
        {
            // The grid holds (GroundCells+1) squared vertex heights in rows along z and is
            // returned as stored once built.
            if (inst.HeightGrid != null) return inst.HeightGrid;
            int n = GroundCells, G1 = n + 1; float G = inst.Radius;
            var h = new float[G1 * G1]; var water = new bool[G1 * G1];
            RLayout L = inst.Realm.Layout; bool hasWater = L.WaterFn.Count > 0;
            for (int z = 0; z <= n; z++)
                for (int x = 0; x <= n; x++)
                {
                    float wx = GridCoord(G, x), wz = GridCoord(G, z);
                    h[z * G1 + x] = inst.GroundRaw(wx, wz);
                    if (hasWater) water[z * G1 + x] = L.IsWater(wx, wz);
                }
            if (hasWater)
            {
                // floorY lies DoorLaneIn below the water level. Only water cells are changed, and
                // the water flags come from the unmodified sample pass.
                float floorY = inst.WaterY - DoorLaneIn; var h2 = (float[])h.Clone();
                for (int z = 0; z <= n; z++)
                    for (int x = 0; x <= n; x++)
                    {
                        int i = z * G1 + x; if (!water[i]) continue;
                        // d starts at 3, meaning no dry cell lies within two cells in Chebyshev
                        // distance. The row loop stops once a touching dry cell has been found.
                        // With h = -3 and floorY = -1, d = 1 gives -1, d = 2 gives max(-3, -2) =
                        // -2, and d = 3 leaves -3.
                        int d = 3;
                        for (int r = -2; r <= 2 && d > 1; r++)
                            for (int c = -2; c <= 2; c++)
                            {
                                int xx = x + c, zz = z + r;
                                if (xx < 0 || zz < 0 || xx > n || zz > n || water[zz * G1 + xx]) continue;
                                d = Mathf.Min(d, Mathf.Max(Mathf.Abs(c), Mathf.Abs(r)));
                            }
                        if (d == 1) h2[i] = Mathf.Max(h[i], floorY);
                        else if (d == 2) h2[i] = Mathf.Max(h[i], (h[i] + floorY) * 0.5f);
                    }
                h = h2;
            }
            inst.HeightGrid = h;
            return h;
        }
        public static float MeshHeight(Instance inst, float x, float z)
        {
            var h = Heights(inst);
            int n = GroundCells, G1 = n + 1;
            float G = inst.Radius;
            // u and v are fractional grid coordinates. Clamping the cell to n-1 and the fractions
            // to 0..1 makes points past the radius read edge heights.
            float u = (x + G) * n / (2f * G), v = (z + G) * n / (2f * G);
            int ix = Mathf.Clamp(Mathf.FloorToInt(u), 0, n - 1), iz = Mathf.Clamp(Mathf.FloorToInt(v), 0, n - 1);
            float fx = Mathf.Clamp01(u - ix), fz = Mathf.Clamp01(v - iz);
            float a = h[iz * G1 + ix], b = h[iz * G1 + ix + 1], cc = h[(iz + 1) * G1 + ix], d = h[(iz + 1) * G1 + ix + 1];
            // Interpolates on the triangle that holds the point, with the cell split along the
            // diagonal between (ix+1, iz) and (ix, iz+1). For example, fx = fz = 0.25 gives a +
            // 0.25(b-a) + 0.25(cc-a); past the diagonal the interpolation works from corner d.
            return fx + fz <= 1f ? a + fx * (b - a) + fz * (cc - a) : d + (1f - fx) * (cc - d) + (1f - fz) * (b - d);
        }
        public static float SlopeDeg(Instance inst, float x, float z)
        {
            // Takes central differences of inst.Ground with step DoorLaneIn; a gradient of
            // magnitude 1 gives 45 degrees.
            float g = DoorLaneIn;
            float dx = (inst.Ground(x + g, z) - inst.Ground(x - g, z)) / (2f * g);
            float dz = (inst.Ground(x, z + g) - inst.Ground(x, z - g)) / (2f * g);
            return Mathf.Atan(Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
        }
        public static bool Steep(Instance inst, float x, float z, float rad = 0.5f)
        {
            // Tests the centre, then four points at distance rad along +x, +z, -x and -z. When rad
            // is 0.05 or less, only the centre is tested.
            if (SlopeDeg(inst, x, z) > SteepDeg) return true;
            if (rad <= 0.05f) return false;
            for (int k = 0; k < 4; k++)
            {
                float a = k * Mathf.PI * 0.5f;
                if (SlopeDeg(inst, x + Mathf.Cos(a) * rad, z + Mathf.Sin(a) * rad) > SteepDeg) return true;
            }
            return false;
        }
        /// <summary>
        /// The limit is in degrees. Kinds other than Rigid and Small are not tilted by Pose.
        /// </summary>
        public static float SettleMaxTilt(SettleKind k)
        {
            switch (k) { case SettleKind.Rigid: return 6f; case SettleKind.Small: return 12f; default: return 0f; }
        }
        /// <summary>
        /// Default sink depths, used when Settle receives a negative sink.
        /// </summary>
        public static float SettleSink(SettleKind k)
        {
            switch (k) { case SettleKind.Tree: return 0.10f; case SettleKind.Upright: return 0.07f; case SettleKind.Small: return 0.03f; default: return 0f; }
        }
        /// <summary>
        /// Never returns Tree. Small needs both a name match and a scaled height under 1.5.
        /// </summary>
        public static SettleKind PropKind(RealmTpl t)
        {
            var nm = t.Name ?? "";
            if (UprightName.IsMatch(nm)) return SettleKind.Upright;
            if (SmallName.IsMatch(nm) && t.B.size.y * t.Go.transform.localScale.y < 1.5f) return SettleKind.Small;
            return SettleKind.Rigid;
        }
        public static GameObject Settle(Instance inst, RealmTpl t, float x, float z, Quaternion rot, Vector3 scale,
            Transform parent, SettleKind kind, float sink = -1f, Func<float, float, bool> spotOk = null,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            // x and z are offsets from the anchor. The wrapper hands spotOk candidate positions
            // converted back to local coordinates.
            var A = inst.Anchor;
            Func<float, float, bool> wOk = null;
            if (spotOk != null) wOk = (wx, wz) => spotOk(wx - A.x, wz - A.z);
            var g = Settle(t, GroundWorld(inst), A.x + x, A.z + z, rot, scale, parent, kind, sink, wOk, file, who);
            return g;
        }
        public static Func<float, float, float> GroundWorld(Instance inst)
        {
            var A = inst.Anchor;
            // Ground lookups take world coordinates and return results shifted by the anchor
            // height.
            return (wx, wz) => A.y + inst.Ground(wx - A.x, wz - A.z);
        }
        public static GameObject Settle(RealmTpl t, Func<float, float, float> ground, float wx, float wz, Quaternion rot, Vector3 scale,
            Transform parent, SettleKind kind, float sink = -1f, Func<float, float, bool> spotOk = null,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            if (t == null) return null;
            if (sink < 0f) sink = SettleSink(kind);
            // Trees stand upright at the lowest valid ground among the centre and four points at
            // rad, lowered by sink, so no side of the base floats. NaN ground is skipped, and if
            // every sample is NaN no object is made.
            if (kind == SettleKind.Tree)
            {
                float rad = SettleRigidDrop * Mathf.Max(DoorLaneIn, scale.x * t.Go.transform.localScale.x);
                float groundHere = ground(wx, wz);
                for (int k = 0; k < 4; k++)
                {
                    float a = k * Mathf.PI * 0.5f;
                    float gy = ground(wx + Mathf.Cos(a) * rad, wz + Mathf.Sin(a) * rad);
                    if (float.IsNaN(gy)) continue;
                    if (float.IsNaN(groundHere) || gy < groundHere) groundHere = gy;
                }
                if (float.IsNaN(groundHere)) return null;
                SettledAt = new Vector3(wx, groundHere - sink, wz); SettledTilt = 0f; SettledDrop = 0f;
                return InstAs(t, SettledAt, rot, scale, parent, "pivot", file, who, null);
            }
            if (!Pose(t, ground, wx, wz, rot, scale, kind, sink, out Vector3 baseCentre, out Quaternion q, out float drop, out float tilt)) return null;
            // A rigid prop that would bury a point deeper than SettleRigidDrop tries 24 nearby
            // spots: rings at 1, 2 and 3 units with eight directions each, each ring turned by
            // 0.37 rad per unit. Spots rejected by spotOk are skipped, and the lowest drop within
            // the limit wins. If none qualifies, the failed drop is recorded and null returned.
            if (kind == SettleKind.Rigid && drop > SettleRigidDrop)
            {
                bool found = false; float bestDrop = float.MaxValue; Vector3 bc = baseCentre; Quaternion bq = q; float bt = 0f;
                for (float dist = 1f; dist <= 3.01f; dist += 1f)
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI / 4f + dist * 0.37f;
                        float x = wx + Mathf.Cos(a) * dist, z = wz + Mathf.Sin(a) * dist;
                        if (spotOk != null && !spotOk(x, z)) continue;
                        if (!Pose(t, ground, x, z, rot, scale, kind, sink, out var c2, out var q2, out float d2, out float t2)) continue;
                        if (d2 > SettleRigidDrop || d2 >= bestDrop) continue;
                        bestDrop = d2; bc = c2; bq = q2; bt = t2; found = true;
                    }
                if (!found) { SettledDrop = drop; return null; }
                baseCentre = bc; q = bq; drop = bestDrop; tilt = bt;
            }
            SettledAt = baseCentre; SettledTilt = tilt; SettledDrop = drop; SettledNames.Add(t.Name);
            Vector3 s2 = Vector3.Scale(t.Go.transform.localScale, scale);
            // The scaled bounds centre in x and z, together with Bottom(t) in y, is rotated and
            // subtracted, so that point lands exactly on baseCentre.
            Vector3 c = new Vector3(t.B.center.x, Bottom(t), t.B.center.z);
            return InstAs(t, baseCentre - q * Vector3.Scale(c, s2), q, scale, parent, "settle", file, who, baseCentre);
        }
        public static GameObject PlaceCentre(RealmTpl t, Vector3 centre, Quaternion rot, Vector3 scale, Transform parent,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string who = "")
        {
            Vector3 s = Vector3.Scale(t.Go.transform.localScale, scale);
            // Puts the bounds centre at centre. The last argument is the point below it by half
            // the rotated box's height.
            return InstAs(t, centre - rot * Vector3.Scale(t.B.center, s), rot, scale, parent, "base", file, who, centre + Vector3.down * HalfAlong(t, rot, scale, Vector3.up));
        }
        public static float HalfAlong(RealmTpl t, Quaternion rot, Vector3 scale, Vector3 dir)
        {
            // Gives the half extent of the oriented box along dir by summing, over the box axes,
            // the absolute dot product with dir times that axis's extent. Unrotated with dir up
            // this is e.y; turned 90 degrees about z it is e.x.
            Vector3 e = Vector3.Scale(t.B.extents, Vector3.Scale(t.Go.transform.localScale, scale));
            return Mathf.Abs(Vector3.Dot(rot * Vector3.right, dir)) * e.x
                 + Mathf.Abs(Vector3.Dot(rot * Vector3.up, dir)) * e.y
                 + Mathf.Abs(Vector3.Dot(rot * Vector3.forward, dir)) * e.z;
        }
        public static bool Pose(RealmTpl t, Func<float, float, float> ground, float wx, float wz, Quaternion rot, Vector3 scale,
            SettleKind kind, float sink, out Vector3 baseCentre, out Quaternion q, out float drop, out float tilt)
        {
            Vector3 s = Vector3.Scale(t.Go.transform.localScale, scale);
            Bounds b = t.B;
            // The footprint is a 3x3 grid over the scaled bounds extents at height 0, covering
            // corners, edge midpoints and centre, measured from the bounds centre.
            var cn = new Vector3[9]; int k = 0;
            for (int xi = -1; xi <= 1; xi++)
                for (int zi = -1; zi <= 1; zi++)
                    cn[k++] = Vector3.Scale(new Vector3(xi * b.extents.x, 0f, zi * b.extents.z), s);
            q = rot; baseCentre = new Vector3(wx, 0f, wz); drop = 0f; tilt = 0f;
            float maxTilt = SettleMaxTilt(kind);
            if (maxTilt > 0f)
            {
                // Least-squares fit of gh = h0 + ax*x + az*z over footprint points that have
                // ground, solved as 2x2 normal equations from centred sums. It needs at least
                // three hits and a non-singular system.
                double Sxx = 0, Szz = 0, Sxz = 0, Sx = 0, Sz = 0, Sh = 0, Sxh = 0, Szh = 0;
                int m = 0;
                for (int n = 0; n < 9; n++)
                {
                    Vector3 p = rot * cn[n];
                    float gh = ground(wx + p.x, wz + p.z);
                    if (float.IsNaN(gh)) continue;
                    m++;
                    Sx += p.x; Sz += p.z; Sh += gh;
                    Sxx += p.x * p.x; Szz += p.z * p.z; Sxz += p.x * p.z;
                    Sxh += p.x * gh; Szh += p.z * gh;
                }
                if (m >= 3)
                {
                    double Cxx = Sxx - Sx * Sx / m, Czz = Szz - Sz * Sz / m, Cxz = Sxz - Sx * Sz / m;
                    double rx = Sxh - Sx * Sh / m, rz = Szh - Sz * Sh / m;
                    double det = Cxx * Czz - Cxz * Cxz;
                    if (Math.Abs(det) > 1e-6)
                    {
                        float ax = (float)((rx * Czz - rz * Cxz) / det), az = (float)((rz * Cxx - rx * Cxz) / det);
                        // The fitted plane's normal gives the lean, which RotateTowards clamps to
                        // maxTilt degrees. tilt records the angle actually applied, and the lean
                        // is applied on top of rot.
                        var normal = new Vector3(-ax, 1f, -az).normalized;
                        var lean = Quaternion.FromToRotation(Vector3.up, normal);
                        var extra = Quaternion.RotateTowards(Quaternion.identity, lean, maxTilt);
                        tilt = Quaternion.Angle(Quaternion.identity, extra);
                        q = extra * rot;
                    }
                }
            }
            // baseY ends as the highest base at which no footprint point rises above its ground,
            // so the point over the lowest ground touches exactly. It is then lowered by sink.
            float baseY = float.MaxValue, lift = float.MaxValue; int hits = 0;
            Vector3[] w = new Vector3[9]; float[] gnd = new float[9];
            for (int c2 = 0; c2 < 9; c2++)
            {
                w[c2] = q * cn[c2];
                gnd[c2] = ground(wx + w[c2].x, wz + w[c2].z);
                if (float.IsNaN(gnd[c2])) continue;
                hits++;
                baseY = Mathf.Min(baseY, gnd[c2] - w[c2].y);
            }
            if (hits == 0) return false;
            baseY -= sink;
            for (int c2 = 0; c2 < 9; c2++)
                if (!float.IsNaN(gnd[c2])) lift = Mathf.Min(lift, baseY + w[c2].y - gnd[c2]);
            // drop is how far the most buried point lies below ground beyond sink. Flat ground
            // gives 0. If one point's ground is 0.5 below the rest, then without tilt baseY = g -
            // 0.5 - sink, the other points sit 0.5 + sink under, and drop is 0.5.
            drop = -lift - sink;
            baseCentre = new Vector3(wx, baseY, wz);
            return true;
        }
        public static IReadOnlyList<StepRock> StepRocks => s_stepRocks;
        /// <summary>
        /// Tests an axis-aligned rectangle around each rock, grown by rad on every side.
        /// </summary>
        public static bool InStepRock(float x, float z, float rad) { foreach (var r in s_stepRocks) if (Mathf.Abs(x - r.X) < r.HalfLen + rad && Mathf.Abs(z - r.Z) < r.HalfDep + rad) return true; return false; }
        /// <summary>
        /// Two ground-grid cell widths, where a cell is 2*Radius/GroundCells wide; a radius of 40
        /// with 80 cells gives 2.
        /// </summary>
        public static float StepEase(Instance inst) => 2f * (2f * inst.Radius / GroundCells);
        /// <summary>
        /// Returns the first reason that blocks a point, in fixed order, and an empty string when
        /// no test hits. Rim means beyond 93% of the radius; water includes ground less than 0.2
        /// above the water level.
        /// </summary>
        public static string StepLayoutWhy(Instance inst, float x, float z)
        {
            var L = inst.Realm.Layout; float G0 = inst.Radius;
            if (x * x + z * z > (G0 * 0.93f) * (G0 * 0.93f)) return "rim";
            if (L.IsWater(x, z) || inst.Ground(x, z) < inst.WaterY + 0.2f) return "water";
            foreach (var s in L.Structs)
            {
                if (s.Ghost) continue;
                // Rotating by +Rot gives structure-local axes, the same as DoorZones' inverse of
                // Face. The footprint is grown by StepStructMargin.
                var lc = Quaternion.Euler(0f, (float)s.Rot, 0f) * new Vector3(x - (float)s.X, 0f, z - (float)s.Z);
                if (Mathf.Abs(lc.x) < (float)s.W / 2f + StepStructMargin && Mathf.Abs(lc.z) < (float)s.D / 2f + StepStructMargin) return "building";
            }
            foreach (var p in L.Decor)
                if (p.T == "square" && Math.Abs(x - p.X) < p.S / 2.0 + 1 && Math.Abs(z - p.Z) < p.S / 2.0 + 1) return "square";
            foreach (var w2 in L.Walls)
                if (FefRealmGen.SegDist(x, z, w2.A, w2.B) < 1.5) return "wall";
            // Roads only block when the layout has no boardwalk, within 3.3 of any road segment.
            if (!L.Boardwalk)
                foreach (var road in L.Roads)
                    for (int i = 0; i < road.Count - 1; i++)
                        if (FefRealmGen.SegDist(x, z, road[i], road[i + 1]) < 3.3f) return "road";
            if (InDoorway(inst, x, z, 0.4f)) return "doorway";
            if (NearGate(inst, x, z, 5)) return "portal";
            if (FefRealmSetPieces.Blocks(x, z)) return "setpiece";
            // Pens are computed once per instance and reused while the same instance is asked. If
            // computing them throws, an empty list is kept for that instance, so no pen blocks and
            // the computation is not retried.
            if (!ReferenceEquals(s_pensFor, inst)) { s_pensFor = inst; try { s_pens = FefPenAnimals.Pens(inst); } catch { s_pens = new List<FefPenAnimals.Pen>(); } }
            foreach (var pen in s_pens)
                if ((pen.Centre - new Vector2(x, z)).magnitude < pen.Radius + 2.2f) return "pen";
            return "";
        }
        /// <summary>
        /// Both points, 0.5 either side along z, must be free.
        /// </summary>
        public static bool StepSpotFree(Instance inst, float x, float z) => StepLayoutWhy(inst, x, z - 0.5f) == "" && StepLayoutWhy(inst, x, z + 0.5f) == "";
    }
}
