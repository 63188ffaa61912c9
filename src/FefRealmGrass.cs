/*
 * Plants instanced grass and bushes around a realm. It maps the realm's biome id to a game biome
 * and takes up to six matching clutter entries. It builds a blocked-cell grid from the realm
 * layout: water, non-field structures, roads and walls. It then scatters random points over 10 m
 * cells inside a disc slightly wider than the layout radius. Points are filtered by the disc, by
 * fractal noise and by the grid. Each surviving point goes into an InstanceRenderer cloned once
 * per prefab per cell. Random values come from a RealmRng built from the realm seed and the tag
 * "grass".
 */
using System;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Живая трава/кусты (Instanced Rendering) для реалмов-клонов.
    /// Берём ванильные заросли биома реалма с их ванильными параметрами
    /// и раскладываем их сами по ячейкам вокруг центра реалма.
    public static class FefRealmGrass
    {
        /// <summary>
        /// Unknown ids map to None, which makes Plant return without planting anything.
        /// </summary>
        static Heightmap.Biome BiomeOf(string id) => id switch
        {
            "meadows" or "feywild" or "coast" or "isles" or "water" or "air" => Heightmap.Biome.Meadows,
            "blackforest" => Heightmap.Biome.BlackForest,
            "swamp" or "shadowfell" => Heightmap.Biome.Swamp,
            "mountain" => Heightmap.Biome.Mountain,
            "deepnorth" => Heightmap.Biome.DeepNorth,
            "badlands" or "plains" => Heightmap.Biome.Plains,
            "mistlands" => Heightmap.Biome.Mistlands,
            "ashlands" or "fire" => Heightmap.Biome.AshLands,
            _ => Heightmap.Biome.None
        };
        /// <summary>
        /// Running totals that only grow across every Plant call. Cells counts the renderers
        /// created and Instances counts the instances added.
        /// </summary>
        public static int Instances, Cells;

        /// Сажает траву реалма под parent.
        public static void Plant(FefRealmBuild.Instance inst, Transform parent)
        {
            var cs = ClutterSystem.instance;
            var biome = BiomeOf(inst.Realm.Biome.Id);
            // Nothing is planted and no "grass" object is created when there is no clutter system
            // or the biome id is unmapped.
            if (cs == null || biome == Heightmap.Biome.None) return;
            // Кандидаты: включённые инстансированные заросли этого биома, не больше шести.
            // Префаб должен нести InstanceRenderer.
            var cands = cs.m_clutter.Where(c => c != null && c.m_enabled && c.m_instanced
                && c.m_prefab != null && (c.m_biome & biome) != Heightmap.Biome.None && c.m_onUncleared
                && !c.m_snapToWater && c.m_minOceanDepth == c.m_maxOceanDepth
                && c.m_prefab.GetComponent<InstanceRenderer>() != null).Take(6).ToList();
            // Returning here, before the "grass" object is created, leaves the parent untouched
            // when no clutter qualifies.
            if (cands.Count == 0) return;

            var L = inst.Realm.Layout;
            // The planting radius is 12% beyond the layout radius; for example, L.R = 50 gives R =
            // 56.
            float R = (float)L.R * 1.12f;
            var rng = new RealmRng(inst.Realm.Seed, "grass");
            var go = new GameObject("grass");
            go.transform.SetParent(parent, false);
            // The grid is built once per Plant call and shared by every candidate prefab.
            var grid = FreeGrid(L, R);
            // Один InstanceRenderer на (клон префаба × ячейка 10 м).
            const float cell = 10f;
            foreach (var c in cands)
            {
                // This is the number of attempts per cell, not a guaranteed count. m_amount 20
                // gives 16 attempts, and an amount of 0 still gives 1.
                int N = Mathf.Max(1, Mathf.RoundToInt(c.m_amount * 0.8f));
                // Фрактальный отбор: сравниваем Fbm с порогами.
                var off = new Vector3(c.m_fractalOffset, 0, 0);
                // The loops cover the square [-R, R) in 10 m steps. With R = 56, cx runs -56, -46,
                // …, 54, which is 12 columns.
                for (float cx = -R; cx < R; cx += cell)
                    for (float cz = -R; cz < R; cz += cell)
                    {
                        var cc = new Vector2(cx + cell / 2, cz + cell / 2);
                        // The 7 m margin is about half a cell diagonal (7.07 m), so edge cells
                        // that partly overlap the disc are kept.
                        if (cc.magnitude > R + 7f) continue;
                        InstanceRenderer ir = null;
                        for (int i = 0; i < N; i++)
                        {
                            // All four random draws happen before any rejection, so every attempt
                            // consumes the same amount of the random sequence.
                            float x = cx + (float)rng.F() * cell, z = cz + (float)rng.F() * cell;
                            float yaw = (float)rng.F() * 360f;
                            float s = Mathf.Lerp(c.m_scaleMin, c.m_scaleMax, (float)rng.F());
                            // The cell test is coarse; this per-point test keeps instances
                            // strictly inside radius R.
                            if (new Vector2(x, z).magnitude > R) continue;
                            if (c.m_fractalScale > 0)
                            {
                                // The noise input is the point scaled by 0.01 × m_fractalScale and
                                // shifted along x by the fractal offset. A point is kept only if
                                // the noise value lies within the clutter's min/max thresholds.
                                float f = Utils.Fbm(new Vector3(x, 0, z) * 0.01f * c.m_fractalScale + off, 3, 1.6f, 0.7f);
                                if (f < c.m_fractalTresholdMin || f > c.m_fractalTresholdMax) continue;
                            }
                            if (!grid.Ok(x, z)) continue;
                            // The renderer is created lazily on the first accepted point, so cells
                            // with no survivors create no object. The clone is placed at the cell
                            // centre, at ground height.
                            if (ir == null)
                            {
                                var go2 = UnityEngine.Object.Instantiate(c.m_prefab,
                                    inst.Anchor + new Vector3(cx + cell / 2, inst.Ground(cx + cell / 2, cz + cell / 2), cz + cell / 2),
                                    Quaternion.identity, go.transform);
                                ir = go2.GetComponent<InstanceRenderer>();
                                ir.Clear();
                                // Ограничиваем дальность LOD.
                                if (ir.m_lodMaxDistance > 45) ir.m_lodMaxDistance = 45;
                                Cells++;
                            }
                            // Anchor plus the local offset, with height taken from inst.Ground,
                            // gives the instance's world position.
                            var pos = inst.Anchor + new Vector3(x, inst.Ground(x, z), z);
                            ir.AddInstance(pos, Quaternion.Euler(0, yaw, 0), s);
                            Instances++;
                        }
                    }
            }
        }

        /// <summary>
        /// The grid has 1 m cells. A coordinate maps to index (int)(x + R); for example, x = -R +
        /// 3.7 gives index 3. Indices outside 0..N-1 count as blocked.
        /// </summary>
        class Grid { public float R; public int N; public bool[] Blocked; public bool Ok(float x, float z) { int i = (int)(x + R), k = (int)(z + R); return i >= 0 && k >= 0 && i < N && k < N && !Blocked[k * N + i]; } }
        static Grid FreeGrid(RLayout L, float R)
        {
            // N = ceil(2R) + 1 cells per side; R = 56 gives 113.
            int N = Mathf.CeilToInt(R * 2) + 1;
            var g = new Grid { R = R, N = N, Blocked = new bool[N * N] };
            // Помечает занятыми клетки в прямоугольнике, для которых inside истинно.
            void Mark(float minX, float maxX, float minZ, float maxZ, Func<float, float, bool> inside)
            {
                // The rectangle is clamped to the grid and padded by one cell on the max side.
                // Only cell centres are tested.
                int x0 = Mathf.Max(0, (int)(minX + R)), x1 = Mathf.Min(N - 1, (int)(maxX + R) + 1);
                int z0 = Mathf.Max(0, (int)(minZ + R)), z1 = Mathf.Min(N - 1, (int)(maxZ + R) + 1);
                for (int k = z0; k <= z1; k++) for (int i = x0; i <= x1; i++)
                {
                    float x = i - R + 0.5f, z = k - R + 0.5f;
                    // Skipping cells that are already blocked avoids running the predicate on them
                    // again.
                    if (g.Blocked[k * N + i]) continue;
                    if (inside(x, z)) g.Blocked[k * N + i] = true;
                }
            }
            // Вода.
            for (int k = 0; k < N; k++) for (int i = 0; i < N; i++)
                if (L.IsWater(i - R + 0.5f, k - R + 0.5f)) g.Blocked[k * N + i] = true;
            // Постройки — в локальных осях (rot — это градусы).
            foreach (var o in L.Structs)
            {
                if (o.Field) continue; // поле должно быть зелёным
                // rad is half the footprint diagonal plus 1 m, a square that encloses the
                // structure at any rotation. For example, W = 6 and D = 8 give a diagonal of 10
                // and rad = 6.
                double rad2 = o.W * o.W + o.D * o.D;
                float rad = (float)Math.Sqrt(rad2) / 2 + 1;
                float sx = (float)o.X, sz = (float)o.Z;
                var rot = Quaternion.Euler(0, (float)o.Rot, 0);
                // The half extents are padded by 0.5 m, so cells bordering a building stay bare.
                float hw = (float)o.W / 2f + 0.5f, hd = (float)o.D / 2f + 0.5f;
                Mark(sx - rad, sx + rad, sz - rad, sz + rad, (x, z) =>
                {
                    // Rotating the offset by Rot degrees expresses the cell centre in the
                    // structure's own axes for the box test.
                    var l = rot * new Vector3(x - sx, 0, z - sz);
                    return Mathf.Abs(l.x) < hw && Mathf.Abs(l.z) < hd;
                });
            }
            // Дороги и стены.
            foreach (var poly in L.Roads)
                for (int i = 0; i < poly.Count - 1; i++)
                {
                    var a = poly[i]; var b = poly[i + 1];
                    // Each road segment's bounding box is padded by 3 m. Cells within 2.6 m of the
                    // segment are blocked, which gives a strip about 5.2 m wide. A polyline with
                    // fewer than two points blocks nothing.
                    Mark((float)Math.Min(a[0], b[0]) - 3, (float)Math.Max(a[0], b[0]) + 3, (float)Math.Min(a[1], b[1]) - 3, (float)Math.Max(a[1], b[1]) + 3,
                        (x, z) => Seg(x, z, a, b) < 2.6f);
                }
            // Walls use a 1.5 m box padding and a 0.9 m distance limit.
            foreach (var w in L.Walls)
                Mark((float)Math.Min(w.A[0], w.B[0]) - 1.5f, (float)Math.Max(w.A[0], w.B[0]) + 1.5f, (float)Math.Min(w.A[1], w.B[1]) - 1.5f, (float)Math.Max(w.A[1], w.B[1]) + 1.5f,
                    (x, z) => Seg(x, z, w.A, w.B) < 0.9f);
            return g;
        }
        /// <summary>
        /// Applies the same water, structure, road and wall rules to a single point directly
        /// against the layout, without the grid's 1 m rounding.
        /// </summary>
        static bool Free(RLayout L, float x, float z)
        {
            if (L.IsWater(x, z)) return false;
            foreach (var o in L.Structs)
            {
                if (o.Field) continue;
                float dx = x - (float)o.X, dz = z - (float)o.Z;
                var l = Quaternion.Euler(0, (float)o.Rot, 0) * new Vector3(dx, 0, dz);
                if (Mathf.Abs(l.x) < (float)o.W / 2f + 0.5f && Mathf.Abs(l.z) < (float)o.D / 2f + 0.5f) return false;
            }
            foreach (var poly in L.Roads)
                for (int i = 0; i < poly.Count - 1; i++)
                    if (Seg(x, z, poly[i], poly[i + 1]) < 2.6f) return false;
            foreach (var w in L.Walls)
                if (Seg(x, z, w.A, w.B) < 0.9f) return false;
            return true;
        }
        /// <summary>
        /// Returns the distance from a point to a segment. The projection parameter is clamped to
        /// [0, 1]. For a = (0,0), b = (10,0) and p = (15,3), t clamps to 1 and the result is √34 ≈
        /// 5.83.
        /// </summary>
        static float Seg(float px, float pz, double[] a, double[] b)
        {
            float x0 = (float)a[0], z0 = (float)a[1], x1 = (float)b[0], z1 = (float)b[1];
            float dx = x1 - x0, dz = z1 - z0, d = dx * dx + dz * dz;
            // A near-zero length is replaced by 1, which avoids division by zero and puts the
            // projection at about a.
            if (d < 1e-4f) d = 1;
            float t = Mathf.Clamp01(((px - x0) * dx + (pz - z0) * dz) / d);
            float ex = x0 + t * dx - px, ez = z0 + t * dz - pz;
            return Mathf.Sqrt(ex * ex + ez * ez);
        }
    }
}
