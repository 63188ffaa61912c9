/*
 * Builds the visible and solid shell of one realm instance: a root object at the anchor, with a
 * "shell" child that holds a disc-shaped ground mesh and its collider, an optional skirt, an
 * optional water disc and a ring of box colliders just inside the rim. When FefRealmTerrain.On is
 * set, its mask and material are used. Otherwise GroundMaterial wraps the texture that PaintGround
 * draws from biome colours, Perlin noise and layout features. BuildShellObjects writes Root,
 * Shell, GroundTex, MaskTex and Skirt onto the instance. StandardShader caches its result in
 * s_standard, and GroundShaderName only reports something useful after GroundMaterial has stored a
 * name in s_groundShader.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    // ============================================================== 世界构建
    /// <summary>热区世界构建：地表网格、水面、裙边与边界墙，全部挂在一个 realm 根对象下。</summary>
    public static partial class FefRealmBuild
    {
        static void BuildShellObjects(Instance inst)
        {
            // Heights is read below as heights[z*(n+1)+x], so it must supply (GroundCells+1)²
            // samples in the same row-major order as the vertex loop.
            Realm r = inst.Realm; RLayout L = r.Layout; var ground = inst.GroundFn;
            var heights = Heights(inst);

            // Every child is parented with worldPositionStays false, so all mesh and collider
            // coordinates below are relative to this anchor-positioned root.
            inst.Root = new GameObject("FEF_Realm_" + inst.Key);
            inst.Root.transform.position = inst.Anchor;
            inst.Shell = new GameObject("shell"); inst.Shell.transform.SetParent(inst.Root.transform, false);

            // ---------- 地表网格 + 碰撞 ----------
            int n = GroundCells; float G = inst.Radius;
            // One vertex per grid corner; for example n = 4 gives a 5×5 grid of 25 vertices.
            var verts = new Vector3[(n + 1) * (n + 1)];
            var uvs = new Vector2[verts.Length];
            for (int z = 0; z <= n; z++) for (int x = 0; x <= n; x++)
            {
                float wx = GridCoord(G, x), wz = GridCoord(G, z);
                float h = heights[z * (n + 1) + x];
                verts[z * (n + 1) + x] = new Vector3(wx, h, wz);
                // UVs run 0..1 across the whole square, matching PaintGround, which also covers
                // -G..G on both axes.
                uvs[z * (n + 1) + x] = new Vector2(x / (float)n, z / (float)n);
            }
            var tris = new List<int>();
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                // Centre of cell (x, z); for example G = 50, n = 10, x = 0 gives cx = -50 +
                // 100·0.5/10 = -45.
                float cx = -G + 2f * G * (x + 0.5f) / n, cz = -G + 2f * G * (z + 0.5f) / n;
                // Cells whose centre lies outside radius G get no triangles, so the ground is a
                // stepped disc. Their corner vertices stay in the array, unused.
                if (new Vector2(cx, cz).magnitude > G) continue;
                // i0 is the cell's corner, i1 the next vertex along x, i2 the one a row further in
                // z, and i3 the diagonal corner.
                int i0 = z * (n + 1) + x, i1 = i0 + 1, i2 = i0 + n + 1, i3 = i2 + 1;
                // This winding gives cross(i2-i0, i1-i0) = +y, so RecalculateNormals produces
                // upward-facing normals.
                tris.Add(i0); tris.Add(i2); tris.Add(i1);
                tris.Add(i1); tris.Add(i2); tris.Add(i3);
            }
            // 32-bit indices let the grid go past 65535 vertices.
            var gm = new Mesh { name = "realm_ground" }; gm.indexFormat = IndexFormat.UInt32;
            gm.vertices = verts; gm.uv = uvs; gm.triangles = tris.ToArray();
            // One biome colour fills every vertex colour; the same value is also handed to the
            // terrain skirt.
            Color32 a = FefRealmTerrain.BiomeColor(r.Biome.Id);
            var cols = new Color32[verts.Length];
            for (int i = 0; i < cols.Length; i++) cols[i] = a;
            gm.colors32 = cols;
            // Tangents are computed after normals because they depend on the normals and UVs.
            gm.RecalculateNormals(); gm.RecalculateTangents(); gm.RecalculateBounds();

            var go = new GameObject("ground"); go.transform.SetParent(inst.Shell.transform, false);
            go.layer = LayerMask.NameToLayer("static_solid");
            go.AddComponent<MeshFilter>().sharedMesh = gm;
            MeshRenderer groundMr = go.AddComponent<MeshRenderer>();
            inst.GroundTex = PaintGround(inst);
            // GroundTex is painted in every case, but the mask and terrain material exist only
            // when FefRealmTerrain.On is set. A null terrainMat falls back to GroundMaterial with
            // the painted texture.
            inst.MaskTex = FefRealmTerrain.On ? FefRealmTerrain.PaintMask(inst) : null;
            Material terrainMat = FefRealmTerrain.On ? FefRealmTerrain.Material(inst.MaskTex, inst.Anchor.y, r.Biome?.Id) : null;
            groundMr.sharedMaterial = terrainMat ?? GroundMaterial(inst.GroundTex);
            // The collider shares the culled mesh, so collision matches the visible disc.
            go.AddComponent<MeshCollider>().sharedMesh = gm;
            // 边缘裙：让地表向外延伸，与周围衔接
            if (!inst.Sea)
                inst.Skirt = terrainMat != null ? FefRealmTerrain.Skirt(inst, G, a) : Skirt(inst, G, groundMr.sharedMaterial);

            // ---------- 水面：64 段扇形圆盘，中心 0，边界点落在 0.95G ----------
            if (!inst.Sea && L.WaterFn.Count > 0)
            {
                // Vertex 0 is the centre. It is followed by seg+1 rim points, where the first and
                // last coincide (angle 0 and 2π), so the fan closes without wrapping an index.
                var wv = new List<Vector3> { Vector3.zero };
                var wi = new List<int>();
                int seg = SafeSlotCount;
                for (int i = 0; i <= seg; i++)
                {
                    float ang = i * Mathf.PI * 2f / seg;
                    wv.Add(new Vector3(Mathf.Cos(ang) * G * 0.95f, 0, Mathf.Sin(ang) * G * 0.95f));
                }
                // For each triangle (0, i+1, i), the cross product has y = sin(Δangle) > 0, so the
                // normals face up.
                for (int i = 1; i <= seg; i++) { wi.Add(0); wi.Add(i + 1); wi.Add(i); }
                var wm = new Mesh { name = "realm_water" };
                wm.SetVertices(wv); wm.SetTriangles(wi, 0); wm.RecalculateNormals(); wm.RecalculateBounds();
                var wgo = new GameObject("water"); wgo.transform.SetParent(inst.Shell.transform, false);
                // The disc lies flat at y = 0 in its own space and is lifted to WaterY.
                wgo.transform.localPosition = new Vector3(0, inst.WaterY, 0);
                wgo.AddComponent<MeshFilter>().sharedMesh = wm;
                // UVs map x, z from -G..G onto 0..1; the rim at 0.95G lands between 0.025 and
                // 0.975.
                var uv = wv.Select(v => new Vector2(v.x / (2 * G) + 0.5f, v.z / (2 * G) + 0.5f)).ToList();
                wm.SetUVs(0, uv);
                MeshRenderer waterMr = wgo.AddComponent<MeshRenderer>();
                // The terrain water material is tried first, and the local WaterMaterial is used
                // when it gives null.
                waterMr.sharedMaterial = FefRealmTerrain.On ? FefRealmTerrain.WaterMaterial(r.Biome) : null;
                if (waterMr.sharedMaterial == null) waterMr.sharedMaterial = WaterMaterial(r.Biome);
                // 只有 Valheim 水材质需要水面计时组件
                if (waterMr.sharedMaterial != null && waterMr.sharedMaterial.name == "realm_water_valheim") wgo.AddComponent<FefRealmWaterTime>();
                // The water neither casts nor receives shadows.
                waterMr.shadowCastingMode = ShadowCastingMode.Off; waterMr.receiveShadows = false;
            }

            // 边界碰撞墙：48 段，沿 0.95G 圈摆放
            var edge = new GameObject("edge"); edge.transform.SetParent(inst.Shell.transform, false);
            // The edge parent and every segment share the static_solid layer.
            edge.layer = LayerMask.NameToLayer("static_solid");
            for (int i = 0; i < RingSlots; i++)
            {
                // Each wall segment spans one equal slice of the circle between angles a0 and a1.
                float a0 = i * Mathf.PI * 2 / RingSlots, a1 = (i + 1) * Mathf.PI * 2 / RingSlots;
                float R = G * 0.95f;
                var p0 = new Vector3(Mathf.Cos(a0) * R, 0, Mathf.Sin(a0) * R);
                var p1 = new Vector3(Mathf.Cos(a1) * R, 0, Mathf.Sin(a1) * R);
                var mid = (p0 + p1) / 2f;
                var seg = new GameObject("e" + i) { layer = edge.layer };
                seg.transform.SetParent(edge.transform, false);
                // A sea wall is centred 2 above the root. A land wall is centred 4 above the
                // ground height at the chord midpoint, so a 12-high box reaches from ground-2 to
                // ground+10.
                seg.transform.localPosition = mid + Vector3.up * (inst.Sea ? 2f : ground(mid.x, mid.z) + 4f);
                // LookRotation points the box's local z along the chord, so size.z is the chord
                // length. The extra 0.5 makes neighbouring boxes overlap at the joints.
                seg.transform.localRotation = Quaternion.LookRotation(p1 - p0);
                // Sea walls are 40 high, reaching from -18 to 22 around their centre.
                seg.AddComponent<BoxCollider>().size = new Vector3(0.5f, inst.Sea ? 40f : 12f, (p1 - p0).magnitude + 0.5f);
            }

        }

        // ====================================================== 图形零件

        // 裙边：五圈同心环，逐圈向外下沉，共用地表材质的副本
        static GameObject Skirt(Instance inst, float G, Material groundMat)
        {
            const int N = 72;   // skirt ring segment count
            // Ring radii: with G = 50 they are 48.5, 80, 200, 900 and 3200. The last two are fixed
            // distances, not multiples of G.
            float[] radii = { G * .97f, G * 1.6f, G * 4f, 900, 3200 };
            // The drop is the y value of each ring in turn, so the innermost ring sits lowest at
            // -4.2 and the outer rings sit at -1.
            float[] drop = { -4.2f, -2.5f, -1.5f, -1, -1 };
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Each ring holds N+1 vertices, with the last repeating the first, so quads between
            // rings never need to wrap an index.
            for (int i = 0; i < radii.Length; i++)
                for (int j = 0; j <= N; j++)
                {
                    float a = j * Mathf.PI * 2f / N, R = radii[i];
                    float c = Mathf.Cos(a), ss = Mathf.Sin(a);
                    verts.Add(new Vector3(c * R, drop[i], ss * R));
                    // UVs follow world x, z divided by 40, so the texture repeats every 40 units
                    // and relies on Repeat wrapping.
                    uvs.Add(new Vector2(c * R / 40f, ss * R / 40f));
                }
            for (int i = 0; i < radii.Length - 1; i++)
                for (int j = 0; j < N; j++)
                {
                    int lower = i * (N + 1) + j, lowerNext = lower + 1;
                    int upper = lower + N + 1, upperNext = upper + 1;
                    // Two triangles link ring i to ring i+1. This winding also gives upward
                    // normals, the same as the ground.
                    tris.AddRange(new[] { lower, lowerNext, upper, lowerNext, upperNext, upper });
                }
            var m = new Mesh { name = "realm_skirt" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var go = new GameObject("skirt"); go.transform.SetParent(inst.Shell.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            // The ground material is copied, so assigning the skirt texture does not change the
            // ground's material.
            var mat = new Material(groundMat) { name = "realm_skirt" };
            mat.mainTexture = SkirtTexture(inst.Realm);
            if (mat.HasProperty("_MainTex")) mat.mainTexture.wrapMode = TextureWrapMode.Repeat;
            var mr = (Renderer)go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return go;
        }

        // 裙边贴图：两层 Perlin 噪声混合群系地表两色
        static Texture2D SkirtTexture(Realm r)
        {
            // The texture size reuses the constant that sets the water fan's segment count.
            const int sz = SafeSlotCount;
            var t = new Texture2D(sz, sz, TextureFormat.RGB24, mipChain: true) { wrapMode = TextureWrapMode.Repeat, name = "realm_skirt" };
            // Ground needs at least two entries; Hex returns gray for a null or unparsable string.
            Color a = Hex(r.Biome.Ground[0]), b = Hex(r.Biome.Ground[1]);
            var px = new Color[sz * sz];
            for (int z = 0; z < sz; z++)
                for (int x = 0; x < sz; x++)
                {
                    // Two noise octaves weighted 0.6 and 0.4 give v of about 0..1. The lerp factor
                    // v·0.9+0.1 keeps every pixel at least 10% toward b.
                    float v = Mathf.PerlinNoise(x * .15f, z * .15f) * .6f + Mathf.PerlinNoise(x * .5f + 7, z * .5f + 3) * .4f;
                    px[z * sz + x] = Color.Lerp(a, b, v * .9f + .1f) * .82f;
                }
            // Apply(true) uploads the pixels and rebuilds the mipmap chain.
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        // 地表贴图：群系底色噪声，叠加水面、田地、广场、道路、焦土与弹坑
        public static Texture2D PaintGround(Instance inst)
        {
            Realm r = inst.Realm; RLayout L = r.Layout;
            int R = 384;                                     // 贴图分辨率
            float G = inst.Radius;
            var tex = new Texture2D(R, R, TextureFormat.RGB24, mipChain: true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, anisoLevel = 4, name = "realm_ground" };
            Color a = Hex(r.Biome.Ground[0]), b = Hex(r.Biome.Ground[1]);
            bool stone = r.Biome.Id == "mistlands" || r.Biome.Id == "shadowfell" || r.Biome.Id == "underdark" || r.Biome.Id == "ashlands" || r.Biome.Id == "fire" || r.Biome.Id == "earth";
            Color road = stone ? new Color(0.45f, 0.43f, 0.41f) : new Color(0.62f, 0.53f, 0.38f);
            Color water = r.Biome.Lava ? new Color(0.75f, 0.32f, 0.12f) : new Color(0.24f, 0.35f, 0.33f);
            Color wood = new Color(0.47f, 0.36f, 0.22f);
            var rn = new RealmRng(r.Seed, "paint");
            // The offsets come from the realm seed with a "paint" stream, so the same seed always
            // paints the same noise.
            float ox = (float)rn.Range(0, 500), oz = (float)rn.Range(0, 500);
            var px = new Color[R * R];
            // 先筛出要绘制的几何体，逐像素循环里不再重复筛选
            var roadSegs = new List<double[][]>();
            // Each road polyline becomes its consecutive point pairs, so a road with k points
            // yields k-1 segments.
            foreach (var rd in L.Roads) for (int i = 0; i < rd.Count - 1; i++) roadSegs.Add(new[] { rd[i], rd[i + 1] });
            var fields = L.Structs.Where(s => s.Field).ToList();
            var squares = L.Decor.Where(d => d.T == "square").ToList();
            var burnt = L.Structs.Where(s => s.Burnt).ToList();
            var scorched = L.Decor.Where(d => d.T == "crater").ToList();
            for (int y = 0; y < R; y++) for (int x = 0; x < R; x++)
            {
                // Pixel centre in world units, using the same formula as the mesh cell centres.
                // Row y maps to z, matching the mesh's v coordinate.
                float wx = -G + 2 * G * (x + .5f) / R, wz = -G + 2 * G * (y + .5f) / R;
                float v = Mathf.PerlinNoise(ox + wx * .06f, oz + wz * .06f) * .7f + Mathf.PerlinNoise(ox + wx * .4f, oz + wz * .4f) * .3f;
                Color c = Color.Lerp(a, b, v) * .82f;
                // Water replaces the noise colour outright, blending at most 25% toward b.
                if (L.IsWater(wx, wz)) c = Color.Lerp(water, b, .25f * v);
                foreach (var s in fields)
                    if (System.Math.Abs(wx - s.X) < s.W / 2 && System.Math.Abs(wz - s.Z) < s.D / 2) { c = (System.Math.Floor((wx - s.X) / 1.5) % 2 == 0) ? wood : Color.Lerp(wood, a, .55f); break; }
                foreach (var d in squares)
                    if (System.Math.Abs(wx - d.X) < d.S / 2 && System.Math.Abs(wz - d.Z) < d.S / 2) c = Color.Lerp(new Color(.55f, .53f, .49f), c, .15f * v);
                if (!L.Boardwalk)
                    foreach (var rs in roadSegs)
                    {
                        double dd = FefRealmGen.SegDist(wx, wz, rs[0], rs[1]);
                        // At distance dd the colour keeps (dd/2.4)·0.5 + 0.1v of what lay under
                        // it. For example, dd = 1.2 and v = 0.5 give 0.3, so the pixel is 70%
                        // road. Only the nearest listed segment within range applies.
                        if (dd < 2.4) { c = Color.Lerp(road, c, (float)(dd / 2.4) * .5f + .1f * v); break; }
                    }
                foreach (var ex in burnt)
                    if (System.Math.Abs(wx - ex.X) < ex.W * .8 && System.Math.Abs(wz - ex.Z) < ex.D * .8) c = Color.Lerp(c, new Color(.12f, .11f, .1f), .6f);
                foreach (var d in scorched)
                    if (new Vector2(wx - (float)d.X, wz - (float)d.Z).magnitude < d.R) c = Color.Lerp(c, new Color(.2f, .17f, .14f), .6f);
                px[y * R + x] = c;
            }
            tex.SetPixels(px); tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// Returns whatever GroundMaterial last stored; before the first call it holds the field's
        /// initial value.
        /// </summary>
        public static string GroundShaderName { get { return s_groundShader; } }

        // Standard 着色器：Shader.Find 取不到时，从 vanilla 生物 prefab 的材质上借用
        public static Shader StandardShader()
        {
            // A cached hit returns at once. If Find and the prefab search both fail, the cache
            // stays null and the next call searches again.
            if (s_standard != null) return s_standard; s_standard = Shader.Find("Standard");
            if (s_standard == null && ZNetScene.instance != null)
                foreach (string pn in new[] { "Boar", "Deer", "Neck", "Greyling" })
                {
                    // When Shader.Find fails, the shader is taken from the skinned renderer of one
                    // of these creature prefabs, but only if that shader is named "Standard".
                    var smr = ZNetScene.instance.GetPrefab(pn)?.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (smr?.sharedMaterial?.shader != null && smr.sharedMaterial.shader.name == "Standard") { s_standard = smr.sharedMaterial.shader; break; }
                }
            return s_standard;
        }

        // 取 prefab 上网格最大的面材；跳过雪/粒子/半透明材质
        public static Material MainMaterial(RealmTpl t)
        {
            // Returns null for a null template, or when no renderer passes the filters.
            if (t == null) return null;
            Material best = null; float bestSz = -1;
            foreach (var mr in t.Go.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = mr.sharedMaterial;
                var mf = mr.GetComponent<MeshFilter>();
                if (m == null || mf == null || mf.sharedMesh == null || m.shader == null) continue;
                string sn = m.shader.name.ToLowerInvariant();
                if (sn.Contains("snow") || sn.Contains("particle") || sn.Contains("transparent") || mr.name.ToLowerInvariant().Contains("snow")) continue;
                // The squared diagonal of the local mesh bounds is used only for comparison;
                // transform scale is not considered.
                float sz = mf.sharedMesh.bounds.size.sqrMagnitude;
                if (sz > bestSz) { bestSz = sz; best = m; }
            }
            return best;
        }

        // 地表材质：优先 Standard 着色器，否则复制建筑件面材
        public static Material GroundMaterial(Texture2D tex)
        {
            Material m; Shader sh = StandardShader();
            // s_groundShader records which shader was chosen, for GroundShaderName.
            if (sh != null) { m = new Material(sh); s_groundShader = "Standard"; }
            else
            {
                Material proto = MainMaterial(Tpl(new[] { "stone_floor_2x2", "wood_floor" }));
                // With no usable prototype, the built-in Diffuse shader is used.
                m = proto != null ? new Material(proto) : new Material(Shader.Find("Diffuse"));
                s_groundShader = m.shader != null ? m.shader.name : "?";
            }
            // These slots may carry maps copied from the prototype material, and each one present
            // is cleared.
            foreach (string p in new[] { "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);        // 石砖法线会把场景光打成条纹
            m.mainTexture = tex;
            // A white tint, low gloss and zero metallic let the painted texture show unaltered.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .05f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.name = "realm_ground";
            return m;
        }

        public static Material WaterMaterial(RBiome b)
        {
            // The colours differ by biome: lava is a near-opaque orange, swamp is a murky green
            // and any other water is blue-green. Each has partial alpha.
            Color c = b.Lava ? new Color(1f, .38f, .1f, .92f) : b.Id == "swamp" ? new Color(.2f, .24f, .16f, .82f) : new Color(.16f, .3f, .36f, .75f);
            // Queue 3000 is Unity's transparent queue. This material's name is never
            // "realm_water_valheim", so it gets no water-time component.
            return new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")) { color = c, renderQueue = 3000 };
        }

        /// <summary>
        /// Any null or unparsable string gives gray instead of throwing.
        /// </summary>
        public static Color Hex(string h) { Color c; return h != null && ColorUtility.TryParseHtmlString(h, out c) ? c : Color.gray; }
    }
}
