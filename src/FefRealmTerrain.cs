/*
 * Builds a realm's ground, distant ring skirt and water by copying the game's own zone-prefab
 * heightmap and water materials instead of authoring new ones. Base caches the heightmap material
 * on first success, and Material and Skirt each copy it, pin its LOD hide distance through Prep,
 * zero `_depth` and set the water level through SetWaterLevel. PaintMask bakes one 512×512 RGBA
 * mask from the realm layout, and that finished texture is what Material expects. Skirt registers
 * its renderer with SkirtCull, whose camera hook toggles it by horizontal distance.
 * FefRealmWaterTime pushes the game's water clock into a water material every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    // === The Realm Forge wears Valheim's own ground. ===
    //
    // The ground material is the zone prefab's Heightmap material (ZoneSystem.m_zonePrefab),
    // copied per realm with:
    //
    //   1. `_ClearedMaskTex` — an RGBA mask over our world space (x→U, z→V):
    //        R = open ground   G = farm field   B = dirt path / paved square
    //        A = ashlands patch gate (255 everywhere else)
    //   2. `_depth` — zeroed for all four slots
    //   3. `_LodHideDistance` — pinned to LodHide
    //   4. `_WaterLevel` — the realm's water height below its anchor
    public static class FefRealmTerrain
    {
        /// <summary>
        /// Null until Init binds it; On treats that null as enabled.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Caches of the prefab's shared materials, never cleared, so every realm copies the first
        /// one found; a failed lookup leaves null and the next call retries.
        /// </summary>
        static Material s_terrain, s_water;
        static bool s_logged;
        /// <summary>
        /// Message of the most recent failure in Base or WaterMaterial; a later success does not
        /// clear it.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// True after Material returns a copy, false after it returns null.
        /// </summary>
        public static bool Used;
        public static float LodHide = 100000f;
        // How far the water level sits under the anchor.
        public static float WaterBelow = 6f;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("3 Realm Forge", "ValheimTerrain", true,
                FairyRacePlugin.AdminOnly("Realm Forge ground uses Valheim's own terrain look (biome grass, dirt paths, paved squares, " +
                    "fields) and its water. Off: the older painted ground."));
        }

        public static bool On => Enabled == null || Enabled.Value;  // default ON, before Init too

        // Valheim's biome color for one of our biome ids; anything unknown reads as meadows.
        public static Color32 BiomeColor(string biomeId)
        {
            // A null id becomes empty and falls to meadows; matching ignores case, so "Fire" maps
            // to AshLands.
            switch ((biomeId ?? "").ToLowerInvariant())
            {
                case "blackforest":                    return Heightmap.GetBiomeColor(Heightmap.Biome.BlackForest);
                case "swamp":   case "shadowfell":     return Heightmap.GetBiomeColor(Heightmap.Biome.Swamp);
                case "mountain": case "air":           return Heightmap.GetBiomeColor(Heightmap.Biome.Mountain);
                case "deepnorth":                      return Heightmap.GetBiomeColor(Heightmap.Biome.DeepNorth);
                case "badlands": case "plains":        return Heightmap.GetBiomeColor(Heightmap.Biome.Plains);
                case "earth": case "mistlands": case "underdark":
                                                       return Heightmap.GetBiomeColor(Heightmap.Biome.Mistlands);
                case "ashlands": case "fire":          return Heightmap.GetBiomeColor(Heightmap.Biome.AshLands);
                default:                               return Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
            }
        }

        /// <summary>
        /// Returns the prefab's shared material itself, so callers must copy it before changing
        /// properties, as Material and Skirt do. It returns null with LastError set when ZoneSystem
        /// is not up yet or the prefab has no Heightmap.
        /// </summary>
        static Material Base()
        {
            if (s_terrain != null) return s_terrain;
            try
            {
                var prefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_zonePrefab : null;
                // includeInactive is true so a disabled Heightmap child is still found.
                var hm = prefab != null ? prefab.GetComponentInChildren<Heightmap>(true) : null;
                s_terrain = hm != null ? hm.m_material : null;
                if (s_terrain == null) LastError = "no heightmap material in the zone prefab";
            }
            catch (Exception e) { LastError = e.Message; }
            return s_terrain;
        }

        // One realm's material. `mask` must already be the final texture (paint once in
        // Build); the LOD pin and the water height are set here.
        public static Material Material(Texture2D mask, float anchorY = float.NaN, string biomeId = null)
        {
            Material b = Base();
            // A missing mask is treated like a missing base: no material and Used goes false.
            if (b == null || mask == null) { Used = false; return null; }
            // Copying keeps the zone prefab's shared material unchanged for the real world
            // terrain.
            Material m = new Material(b); m.name = "realm_terrain";
            Prep(m);
            m.SetTexture("_ClearedMaskTex", mask);
            m.SetFloatArray("_depth", new float[] { 0f, 0f, 0f, 0f });
            SetWaterLevel(m, anchorY, biomeId);
            Used = true;
            return m;
        }

        /// <summary>
        /// Logs the shader name, keywords and the prefab's own `_LodHideDistance` once per session,
        /// then pins the value; the try keeps a logging failure from skipping the pin.
        /// </summary>
        static void Prep(Material m)
        {
            if (!s_logged)
            {
                s_logged = true;
                try { ZLog.Log("[realm] terrain shader " + m.shader.name + " keywords [" + string.Join(",", m.shaderKeywords) +
                    "] _LodHideDistance=" + (m.HasProperty("_LodHideDistance") ? m.GetFloat("_LodHideDistance").ToString() : "-")); } catch { }
            }
            m.SetFloat("_LodHideDistance", LodHide);   // always the pin
        }

        // Water level under the anchor; ashlands sinks it much deeper.
        static void SetWaterLevel(Material m, float anchorY, string biomeId)
        {
            // NaN (Material's default) or an anchor under 200 leaves `_WaterLevel` as copied from
            // the base material; an anchor at 150 is untouched.
            if (float.IsNaN(anchorY) || anchorY < 200f) return;   // pinned realms had no water
            // Exact lowercase compare, unlike BiomeColor. With anchor 300, meadows water sits at
            // 294 and ashlands at 255.
            float below = biomeId == "ashlands" ? 45f : WaterBelow;
            m.SetFloat("_WaterLevel", anchorY - below);
        }

        // A tiny mask with no features, fully opaque.
        static Texture2D s_nothing;
        /// <summary>
        /// Cached 4×4 mask with R, G and B at zero (no open ground, field or path) and the ashlands
        /// gate at 255; the skirt uses it for every biome but ashlands.
        /// </summary>
        static Texture2D Nothing()
        {
            if (s_nothing != null) return s_nothing;
            s_nothing = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            s_nothing.wrapMode = TextureWrapMode.Clamp;
            s_nothing.name = "realm_nomask";
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(0, 0, 0, 255);
            s_nothing.SetPixels32(px);
            s_nothing.Apply(false);
            return s_nothing;
        }

        // A tiny mask with no features, fully transparent (used for the ashlands skirt).
        static Texture2D s_noLava;
        /// <summary>
        /// Same as Nothing but with alpha 0, so the ashlands gate is closed across the whole
        /// ashlands skirt.
        /// </summary>
        static Texture2D NoLava()
        {
            if (s_noLava != null) return s_noLava;
            s_noLava = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            s_noLava.wrapMode = TextureWrapMode.Clamp;
            s_noLava.name = "realm_nolava";
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(0, 0, 0, 0);
            s_noLava.SetPixels32(px);
            s_noLava.Apply(false);
            return s_noLava;
        }

        // === The mask ===
        // Painted from the layout: road lines, squares, fields, yards, structure
        // footprints, burnt structures and craters, faded out at the realm's rim.
        public static Texture2D PaintMask(FairyRace.FefRealmBuild.Instance inst)
        {
            var r = inst.Realm; var lay = r.Layout;
            // The texture covers a 2R square, so with R = 128 each texel spans 0.5 world units.
            const int size = 512;
            float R = inst.Radius;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            t.name = "realm_paintmask";

            string kind = r.Site?.Kind ?? "village";
            bool paved = kind == "town" || kind == "castle";
            string biome = r.Biome?.Id ?? "meadows";
            // Carve raises how much noise turns into open ground: camp 0.55, ruin 0.45, tavern
            // 0.3, village 0.25, anything else 0.15; a camp in badlands reaches 0.9.
            float carve = kind == "camp" ? 0.55f : (kind == "ruin" ? 0.45f : (kind == "village" ? 0.25f : (kind == "tavern" ? 0.3f : 0.15f)));
            if (biome == "badlands" || biome == "ashlands" || biome == "fire") carve += 0.35f;
            if (biome == "underdark" || biome == "shadowfell" || biome == "earth") carve += 0.25f;   // the deep biomes: more rock showing
            // Only "ashlands" writes a varying gate; "fire" gets the extra carve but keeps alpha
            // 255.
            bool ashland = biome == "ashlands";

            // Seeding from the realm seed keeps the noise offsets, and so the mask, the same on
            // every build of that realm.
            var rngP = new RealmRng(r.Seed, "mask");
            float nx = (float)rngP.Range(0, 500), ny = (float)rngP.Range(0, 500);

            // Each road polyline becomes consecutive point pairs; a one-point road adds no
            // segment.
            var roadSegs = new List<double[][]>();
            foreach (var path in lay.Roads)
                for (int i = 0; i < path.Count - 1; i++) roadSegs.Add(new[] { path[i], path[i + 1] });
            var fields = lay.Structs.Where(s => s.Field).ToList();
            var squares = lay.Decor.Where(d => d.T == "square").ToList();
            var burntStructs = lay.Structs.Where(s => s.Burnt).ToList();
            var craters = lay.Decor.Where(d => d.T == "crater").ToList();
            var yards = lay.Decor.Where(d => d.T == "yard").ToList();
            var solids = lay.Structs.Where(s => !s.Field && !s.Ghost && s.Module != "dock" && s.Module != "bridge").ToList();

            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Maps texel centres onto world x,z; with R = 100 and x = 256, wx = -100 + 200
                    // × 256.5 / 512 ≈ 0.195.
                    float wx = -R + 2 * R * (x + 0.5f) / size, wz = -R + 2 * R * (y + 0.5f) / size;

                    // open ground from low-frequency noise, scaled by the site's and biome's carve
                    float detail = Mathf.PerlinNoise(nx * 0.7f + wx * 0.22f, ny * 1.3f + wz * 0.22f);
                    // Noise above 1 - carve ramps steeply and is capped at 0.85; with carve 0.25
                    // and noise 0.9, a = 0.15 × 2.2 × 0.85 ≈ 0.28.
                    float a = Mathf.Clamp01((Mathf.PerlinNoise(nx + wx * 0.045f, ny + wz * 0.045f) - (1f - carve)) * 2.2f) * 0.85f;
                    float path = 0f, field = 0f;

                    bool softG = false;
                    // Water texels start fully open, but the steps below run in order and can
                    // still change them: fields zero them, paved roads fade them, yards scale
                    // them, and craters finally force 1.
                    if (lay.IsWater(wx, wz)) a = 1f;

                    // Field boxes are axis-aligned and ignore rotation; the first hit wins and
                    // removes open ground.
                    foreach (var f in fields)
                        if (Math.Abs(wx - f.X) < f.W / 2 && Math.Abs(wz - f.Z) < f.D / 2)
                        { field = 1f; a = 0f; break; }

                    // the visible squares themselves
                    foreach (var sq in squares)
                        if (Math.Abs(wx - sq.X) < sq.S / 2 && Math.Abs(wz - sq.Z) < sq.S / 2)
                        { path = 1f; a = 0f; }
                    // roads: paved sites get path, others get open ground along the line
                    if (!lay.Boardwalk) foreach (var seg in roadSegs)
                    {
                        double d = FefRealmGen.SegDist(wx, wz, seg[0], seg[1]);
                        float w = paved ? 2.3f : 1.9f;
                        // softG marks texels within four units beyond the road width, which later
                        // closes the ashlands gate around roads.
                        if (d < w + 4.0) softG = true;
                        if (d < w + 0.8)
                        {
                            // v is 0 at w + 0.8 and reaches 1 at w - 0.4, then detail scales it to
                            // 85–100%. For a paved road (w = 2.3) at d = 2.5, v = 0.5 times about
                            // 0.9.
                            float v = Mathf.Clamp01((float)(w + 0.8 - d) / 1.2f) * (0.85f + 0.15f * detail);
                            // Paved roads fade open ground under the path but keep a floor of (1 -
                            // v) × 0.5, so at v = 0.5 at least 0.25 remains.
                            if (paved) { path = Mathf.Max(path, v); a = Mathf.Max(a * (1f - v), (1f - v) * 0.5f); }
                            else a = Mathf.Max(a, v);
                        }
                    }
                    // ground under and in front of each structure's footprint
                    foreach (var s in solids)
                    {
                        double qx = wx - s.X, qz = wz - s.Z;
                        // Rotating the offset by -Rot degrees puts it in the structure's own
                        // frame, so footprints follow the building's turn.
                        double qr = -s.Rot * Math.PI / 180.0;
                        double lx = qx * Math.Cos(qr) + qz * Math.Sin(qr), lz = -qx * Math.Sin(qr) + qz * Math.Cos(qr);
                        double hw = s.W / 2.0 + 0.6, hd = s.D / 2.0 + 0.6;
                        if (Math.Abs(lx) < hw + 4.0 && Math.Abs(lz) < hd + 4.0) softG = true;
                        // Footprint plus 0.6 margin gets at least 0.35 open ground; continue skips
                        // the front-strip test for these texels.
                        if (Math.Abs(lx) < hw && Math.Abs(lz) < hd) { a = Mathf.Max(a, 0.35f); continue; }
                        // the strip leading out of the front of the footprint
                        if (lz < -s.D / 2.0 && lz > -s.D / 2.0 - 3.5 && Math.Abs(lx) < 1.6) { a = Mathf.Max(a, (float)(0.75 * (1.0 - (-s.D / 2.0 - lz) / 3.5))); continue; }
                    }
                    // fire scar: bare ground
                    foreach (var s in burntStructs)
                        if (Math.Abs(wx - s.X) < s.W * 0.8 && Math.Abs(wz - s.Z) < s.D * 0.8)
                        { a = Mathf.Max(a, 0.9f); }
                    // yards: patchy field, less open ground
                    foreach (var yd in yards)
                        if (Math.Abs(wx - yd.X) < yd.S / 2 && Math.Abs(wz - yd.Z) < yd.S / 2)
                        { float v = detail > 0.55f ? 1f : 0f; field = Mathf.Max(field, v * 0.8f); a *= 0.4f; }
                    // impact craters: bare ground too
                    foreach (var d in craters)
                        if (new Vector2(wx - (float)d.X, wz - (float)d.Z).magnitude < d.R)
                        { a = 1f; }

                    float dCenter = new Vector2(wx, wz).magnitude / R;
                    // RGB fade from full inside 0.92R to nothing at R; at 0.96R they are halved.
                    // Alpha is not faded.
                    float radial = Mathf.Clamp01((1f - dCenter) / 0.08f);

                    byte gate = 255;
                    if (ashland)
                    {
                        float sp = Mathf.PerlinNoise(nx * 1.1f + wx * 0.03f, ny * 0.9f + wz * 0.03f);
                        // The gate is 0 near roads and structures; elsewhere noise past 0.64 ramps
                        // to full at 0.84, times a fade from 1 at 0.75R to 0 at 0.85R, so the
                        // outer rim is always closed.
                        gate = (byte)((softG ? 0f : Mathf.Clamp01((sp - 0.64f) * 5f) * Mathf.Clamp01((0.85f - dCenter) / 0.1f)) * 255f);
                    }
                    // Row-major with y as the row, matching the x→U, z→V layout.
                    px[y * size + x] = new Color32((byte)(Mathf.Clamp01(a * radial) * 255), (byte)(Mathf.Clamp01(field * radial) * 255), (byte)(Mathf.Clamp01(path * radial) * 255), gate);
                }
            t.SetPixels32(px); t.Apply(false);
            return t;
        }

        /// <summary>
        /// G sets the skirt's inner radii; biome becomes every vertex colour. Returns null if no
        /// heightmap material is available.
        /// </summary>
        public static GameObject Skirt(FairyRace.FefRealmBuild.Instance inst, float G, Color32 biome)
        {
            var src = Base();
            if (src == null) return null;

            // === The skirt: rings from just inside the realm's ground radius out to the
            // far distance, biome-coloured, with per-biome hill relief.
            string biome2 = inst.Realm.Biome?.Id ?? "meadows";
            // Relief scales the hill noise: high for mountains, low for flat biomes, 1 for the
            // rest.
            float relief = biome2 == "mountain" || biome2 == "deepnorth" ? 2.2f :
                           biome2 == "plains" || biome2 == "swamp" || biome2 == "badlands" ? 0.45f :
                           biome2 == "ashlands" || biome2 == "mistlands" || biome2 == "fire" || biome2 == "earth" ? 1.4f : 1.0f;
            var rngS = new RealmRng(inst.Realm.Seed, "skirt");
            float ox = (float)rngS.Range(0, 300), oy = (float)rngS.Range(0, 300);
            float[] rings = new[] { G * 0.955f, G * 1.04f, G * 1.15f, G * 1.32f, G * 1.6f, G * 2f, G * 2.6f, G * 3.4f,
                                    520f, 760f, 1100f, 1600f, 2300f, 3300f };
            // strictly ascending radii
            rings = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(rings, x => x));
            // Each ring gets N + 1 vertices with the last repeating the first angle, so the seam
            // closes and the index math below can use N + 1 as the ring stride.
            int N = 128;
            var verts = new List<Vector3>();
            var cols = new List<Color32>();
            var uvs = new List<Vector2>();
            var idx = new List<int>();

            for (int r = 0; r < rings.Length; r++)
            {
                for (int i = 0; i <= N; i++)
                {
                    float ang = i * Mathf.PI * 2f / N;
                    float rad = rings[r];
                    float x = Mathf.Cos(ang) * rad, z = Mathf.Sin(ang) * rad;
                    float h;
                    if (r == 0)
                    {
                        // Ring 0 sits at 0.955G, inside the realm edge, so it hides under the
                        // realm ground rather than leaving a gap.
                        h = inst.Ground(x, z) - 0.06f;   // the inner ring rides just under the realm's own ground
                    }
                    else
                    {
                        // tm grows from 0 at G to 1 at 3.5G, and hilly from 0 at radius 500 to 1
                        // at 2900, so near rings stay gentle.
                        float tm = Mathf.Clamp01((rad - G) / (G * 2.5f));
                        float hilly = Mathf.Clamp01((rad - 500f) / 2400f);   // big hills only on the far rings
                        float hills = (Mathf.PerlinNoise(ox + x * 0.012f, oy + z * 0.012f) - 0.35f) * 18f * tm
                                    + (Mathf.PerlinNoise(ox + x * 0.0035f, oy + z * 0.0035f) - 0.3f) * 120f * hilly;
                        // Ring 1 keeps 70% of the realm ground height sampled slightly inward and
                        // sinks 0.08; other rings start at 0. Hills are floored at -3 after
                        // relief.
                        h = (r == 1 ? Mathf.Lerp(inst.Ground(x * 0.96f, z * 0.96f), 0f, 0.3f) : 0f) + Mathf.Max(-3f, hills * relief) - (r == 1 ? 0.08f : 0f);   // terrain match per biome
                    }
                    verts.Add(new Vector3(x, h, z));
                    cols.Add(biome);
                    // Every vertex samples the mask's centre; the skirt masks are uniform, so the
                    // whole skirt reads the same.
                    uvs.Add(new Vector2(0.5f, 0.5f));
                }
            }
            for (int r = 0; r < rings.Length - 1; r++)
                for (int i = 0; i < N; i++)
                {
                    // a and b are neighbours on ring r, and c and d are the matching pair on the
                    // next ring, giving two triangles per quad.
                    int a = r * (N + 1) + i, b = a + 1, c = a + (N + 1), d = c + 1;
                    idx.Add(a); idx.Add(b); idx.Add(c);
                    idx.Add(b); idx.Add(d); idx.Add(c);
                }

            var mesh = new Mesh { name = "realm_skirt" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(idx, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var go = new GameObject("skirt");
            // worldPositionStays false keeps the ring coordinates local to the shell.
            go.transform.SetParent(inst.Shell.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var m = new Material(src) { name = "realm_skirt" };
            Prep(m);
            m.SetTexture("_ClearedMaskTex", biome2 == "ashlands" ? NoLava() : Nothing());
            m.SetFloatArray("_depth", new float[] { 0f, 0f, 0f, 0f });
            // Same water rules as the ground, so ground and skirt agree on the water height.
            SetWaterLevel(m, inst.Anchor.y, inst.Realm.Biome?.Id);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;
            // Skirts stay off whenever the camera is beyond SkirtCull.Reach of the anchor.
            SkirtCull.Add(mr, inst.Anchor);  // distance-culled by the camera
            return go;
        }

        // === Water ===
        // Valheim's own water surface material from the zone prefab's WaterVolume, copied
        // per realm with a shallower `_depth` for swamp and the global wind turned off.
        // Lava biomes get no water.
        public static Material WaterMaterial(RBiome b)
        {
            // Lava biomes get no water material; a null biome still gets water.
            if (b != null && b.Lava) return null;
            try
            {
                if (s_water == null)
                {
                    var prefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_zonePrefab : null;
                    var wv = prefab != null ? prefab.GetComponentInChildren<WaterVolume>(true) : null;
                    s_water = wv != null && wv.m_waterSurface != null ? wv.m_waterSurface.sharedMaterial : null;
                }
                if (s_water == null) return null;
                var m = new Material(s_water) { name = "realm_water_valheim" };
                // Swamp uses depth 0.25 and everything else 0.5 in all four slots.
                float below = b != null && b.Id == "swamp" ? 0.25f : 0.5f;
                m.SetFloatArray("_depth", new[] { below, below, below, below });
                m.SetFloat("_UseGlobalWind", 0f);   // wind off
                return m;
            }
            catch (Exception e) { LastError = e.Message; return null; }
        }
    }

    // Enables each realm skirt's renderer only while the rendering camera is within
    // Reach of its anchor (horizontal distance).
    public static class SkirtCull
    {
        /// <summary>
        /// Pairs of skirt renderer and realm anchor, checked on each camera's pre-cull.
        /// </summary>
        static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, Vector3>> s_list
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Renderer, Vector3>>();
        static bool s_hooked;
        public static float Reach = 700f;

        public static void Add(Renderer r, Vector3 anchor)
        {
            s_list.Add(new System.Collections.Generic.KeyValuePair<Renderer, Vector3>(r, anchor));
            // The pre-cull hook is added once, on the first registration, and is never removed.
            if (!s_hooked) { s_hooked = true; UnityEngine.Camera.onPreCull += PreCull; }
        }

        /// <summary>
        /// Runs for every camera before culling; the loop walks backwards so RemoveAt does not skip
        /// entries, and Unity's null check drops destroyed renderers.
        /// </summary>
        static void PreCull(UnityEngine.Camera cam)
        {
            if (cam == null) return;
            var p = cam.transform.position;
            for (int i = s_list.Count - 1; i >= 0; i--)
            {
                var r = s_list[i].Key;
                if (r == null) { s_list.RemoveAt(i); continue; }
                var a = s_list[i].Value;
                float dx = p.x - a.x, dz = p.z - a.z;
                // Compares squared horizontal distance, ignoring height: with Reach 700 the limit
                // is 490000.
                r.enabled = dx * dx + dz * dz < Reach * Reach;
            }
        }
    }

    // Drives `_WaterTime` on a realm's water from Valheim's own clock
    // (WaterVolume.s_waterTime), falling back to Time.time.
    public class FefRealmWaterTime : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Property ID resolved once for all instances.
        /// </summary>
        static readonly int s_waterTimeId = UnityEngine.Shader.PropertyToID("_WaterTime");
        private UnityEngine.MeshRenderer m_r;
        void Awake() { m_r = GetComponent<UnityEngine.MeshRenderer>(); }
        void Update()
        {
            // Does nothing if the object has no MeshRenderer or material.
            if (m_r == null || m_r.sharedMaterial == null) return;
            float t;
            try { t = WaterVolume.s_waterTime; }
            catch { t = UnityEngine.Time.time; }
            // Writes to sharedMaterial, so every renderer using that material sees the same time.
            m_r.sharedMaterial.SetFloat(s_waterTimeId, t);
        }
    }
}
