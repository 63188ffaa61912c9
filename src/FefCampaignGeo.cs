/*
 * Lays a running campaign's hub and chapters out on one seeded two-dimensional map, and derives
 * compass bearings and metre distances between them. Step and KeyOf convert between a place key
 * and a step index, with -1 for the hub. MapPos builds on them, and Bearing and Distance build on
 * MapPos. Those numbers feed a text report, horizon silhouettes built around an instance's anchor,
 * and Harmony prefixes that rewrite the bearing passed to FefWorld2's Column and Signpost.
 * Silhouettes are placed from a BuildDetails postfix only when that call created the instance's
 * details. The materials and the cone mesh are cached in static fields shared by every build.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static class FefCampaignGeo
    {
        /// <summary>
        /// Read by Remap; an unbound (null) entry counts as enabled.
        /// </summary>
        public static ConfigEntry<bool> Geography;
        /// <summary>
        /// Read by Place; an unbound (null) entry counts as enabled.
        /// </summary>
        public static ConfigEntry<bool> Landmarks;

        /// <summary>
        /// Map x runs from 0.09 to 0.91, so the first and last places sit about 0.82 × 2400 = 1968
        /// m apart east–west.
        /// </summary>
        public const float MapScale = 2400f;  // map unit to metres (the shared world map's)
        /// <summary>
        /// Built counts landmarks that Place finished; Remapped counts bearings Remap rewrote.
        /// Nothing here resets them.
        /// </summary>
        public static int Built, Remapped;

        /// <summary>
        /// Filled together on the first Mat call and shared by every landmark part.
        /// </summary>
        static Material s_stone, s_roof, s_dark;
        static Mesh s_cone;

        /// <summary>
        /// Binds both toggles. Until this runs, Place and Remap treat them as on.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Geography = cfg.Bind("3 Realm Forge", "CampaignGeography", true,
                FairyRacePlugin.AdminOnly("A campaign's places sit on one map fixed by its seed (the world map's): smoke on the horizon, signposts and landmarks point where a place really lies from where you stand."));
            Landmarks = cfg.Bind("3 Realm Forge", "HorizonLandmarks", true,
                FairyRacePlugin.AdminOnly("Silhouettes of the campaign's other places stand on the horizon (towers, castles, roofs, crags), in the direction they lie."));
        }

        // ---- the campaign geometry -------------------------------------

        public static int? Step(RCampaign c, string key)
        {
            // The hub test comes first, so a hub key that also names a chapter realm resolves to
            // -1. A key that is neither the hub nor a chapter realm gives null.
            if (c == null || string.IsNullOrEmpty(key)) return null;
            if (c.Hub == key) return -1;
            int i = c.Chapters.FindIndex(x => x.Realm == key);
            return i >= 0 ? (int?)i : null;
        }

        public static string KeyOf(RCampaign c, int step)
        {
            // Inverse of Step: any negative step gives the hub, and a step past the last chapter
            // gives null.
            return step >= 0 ? (step < c.Chapters.Count ? c.Chapters[step].Realm : null) : c.Hub;
        }

        // A place's place on the world map: proportion along the walk is kept,
        // so the map reads the way the walk does; the wave is the campaign's,
        // so two campaigns are not one.
        public static Vector2 MapPos(RCampaign c, int step)
        {
            // all counts the hub plus every chapter, and idx shifts the hub to 0. With 4 chapters,
            // all is 5, the hub is at along 0, step 1 at 0.5 and the lair (step 3) at 1.
            var all = c.Chapters.Count + 1;
            var idx = step + 1;
            float along = all <= 1 ? 0.5f : (float)idx / (all - 1);
            // The phase comes from the campaign seed, so y follows a sine around 0.5 with
            // amplitude 0.27, advancing 1.15 rad per place.
            float phase = FefWorldMap.Hash01(c.Seed, 7) * 6.28f;
            var key = KeyOf(c, step);
            var rec = key != null ? FefRealm.Records.FirstOrDefault(r => r.Key == key) : null;
            // A per-realm offset of at most ±0.03, taken from the record's seed. It is 0 when the
            // key has no record.
            float lane = rec != null ? (FefWorldMap.Hash01(rec.Seed, 3) - 0.5f) * 0.06f : 0f;
            return new Vector2(0.09f + along * 0.82f,
                0.5f + 0.27f * Mathf.Sin(phase + idx * 1.15f) + lane);
        }

        // Compass bearing (0 is north, east positive) from one place to
        // another, along the map.
        public static float Bearing(RCampaign c, int from, int to)
        {
            // Map y grows southward: d = (0, -1) gives atan2(0, 1) = 0°, north, and d = (1, 0)
            // gives 90°, east. Coincident places return 0.
            Vector2 d = MapPos(c, to) - MapPos(c, from);
            if (d.sqrMagnitude < 1e-8f) return 0f;
            // Adding 360 before the modulo keeps the result in [0, 360).
            return (Mathf.Atan2(d.x, -d.y) * 57.29578f + 360f) % 360f;
        }

        // Great-circle-free distance in metres, map-unit times the map's span.
        public static float Distance(RCampaign c, int from, int to)
        {
            // A map-unit gap of 0.25 gives 600 m.
            return (MapPos(c, to) - MapPos(c, from)).magnitude * MapScale;
        }

        public static string Compass(float b)
        {
            string[] pts = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Negative bearings are normalised first, then rounded to the nearest 45° sector. 350°
            // gives 7.78, which rounds to 8, and 8 % 8 gives north.
            return pts[Mathf.RoundToInt((b % 360f + 360f) % 360f / 45f) % 8];
        }

        // Every other place's bearing and distance from the place you stand in.
        public static string Text(Player p)
        {
            var c = FefRealmPlus.Campaign;
            if (c == null) return "No campaign is running.";
            var inst = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
            // The viewpoint falls back to the hub when there is no player, the player is in no
            // instance, or the instance is not a campaign place.
            int ci = inst != null ? Step(c, inst.Key) ?? -1 : -1;
            var sb = new StringBuilder("From " + FefRealmPlus.RealmName(KeyOf(c, ci)) + (inst != null && Step(c, inst.Key).HasValue ? "" : " (you aren't in a campaign place; from the hub)") + ":");
            // Runs from the hub (-1) through every chapter, skipping only the place the report is
            // taken from.
            for (int i = -1; i <= c.Chapters.Count - 1; i++)
            {
                if (i == ci) continue;
                float b = Bearing(c, ci, i);
                // The last chapter is labelled the lair. Degrees and kilometres use the invariant
                // culture, so the decimal separator is always a point.
                sb.Append("\n  " + FefRealmPlus.RealmName(KeyOf(c, i)) + (i < 0 ? " (hub)" : (i == c.Chapters.Count - 1 ? " (the lair)" : " (chapter " + (i + 1) + ")")) + ": " + Compass(b) + " (" + b.ToString("0", CultureInfo.InvariantCulture) + "°), about " + (Distance(c, ci, i) / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km");
            }
            return sb.ToString();
        }

        // What a place looks like on the horizon, from its site and kind.
        public static string ShapeFor(RCampaign c, int step)
        {
            if (step < 0) return "hall";  // the hub reads as a hall
            if (step == c.Chapters.Count - 1) return "castle";  // the lair is the climax
            var key = KeyOf(c, step);
            // The record's locked "site" and "kind" values are joined first. When both are
            // missing, the cached realm's site id, site kind and kind id are used instead.
            var loc = FefRealm.Records.FirstOrDefault(x => x.Key == key)?.LockDict();
            string site = loc != null ? ((loc.TryGetValue("site", out var s) ? s : "") + " " + (loc.TryGetValue("kind", out var k) ? k : "")).Trim() : "";
            if (site.Length == 0)
            {
                var r = FefRep.RealmOfCached(key);
                site = (r?.Site?.Id + " " + r?.Site?.Kind + " " + r?.Kind?.Id);
            }
            string s2 = site.ToLowerInvariant();
            // Substring tests run in this order and the first hit wins, so "castle tower" reads as
            // a castle and "stronghold" matches "hold".
            if (new[] { "castle", "keep", "fort", "citadel", "motte", "hold" }.Any(s2.Contains)) return "castle";
            if (new[] { "wizard", "tower", "spire", "lighthouse" }.Any(s2.Contains)) return "tower";
            if (new[] { "temple", "shrine", "monastery", "abbey", "chapel", "grove" }.Any(s2.Contains)) return "temple";
            if (new[] { "crypt", "barrow", "tomb", "mine", "cave", "ruin", "battlefield", "dungeon" }.Any(s2.Contains)) return "crag";
            if (new[] { "camp", "caravan", "stones", "circle" }.Any(s2.Contains)) return "camp";
            return "town";
        }

        // Silhouettes of the campaign's other places around an instance's
        // anchor, each in the direction it lies.
        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            if (Landmarks != null && !Landmarks.Value) return;
            var c = FefRealmPlus.Campaign;
            int? st = Step(c, inst != null ? inst.Key : null);
            // Stops when there is no campaign, the instance is null or not a campaign place, it
            // has no realm, or its anchor mode is "deep".
            if (!st.HasValue || inst.Realm == null || inst.Realm.AnchorMode == "deep") return;
            // Cleared only when placing goes ahead, so the list describes the last instance that
            // got landmarks.
            LastShapes.Clear();
            var root = new GameObject("horizon_landmarks").transform; root.SetParent(parent, false);
            float scale = inst.Realm.Layout.R;
            for (int i = -1; i <= c.Chapters.Count - 1; i++)
            {
                // Skips the instance's own place and any step without a key.
                if (i == st.Value || KeyOf(c, i) == null) continue;
                try
                {
                    float b = Bearing(c, st.Value, i);
                    // Example: with R = 100 the base is max(420, 380) = 420. A map distance of
                    // 1080 m adds 360 × 0.5 = 180, putting the landmark 600 m out. Beyond 2160 m
                    // the extra stays at 360.
                    float dist = Mathf.Max(scale + 320f, 380f) + 360f * Mathf.Clamp01(Distance(c, st.Value, i) / 2160f);
                    // Yawing +Z by the bearing sends 0° along +Z and 90° along +X, matching the
                    // bearing's north and east.
                    Vector3 dir = Quaternion.Euler(0f, b, 0f) * Vector3.forward;
                    // Sinks the base slightly below the anchor height: 1.5 at sea, 1.2 otherwise.
                    Vector3 pos = inst.Anchor + dir * dist + Vector3.up * (inst.Sea ? -1.5f : -1.2f);
                    string shape = ShapeFor(c, i);
                    // Seeded from the campaign and step, so a place's silhouette is rebuilt the
                    // same on every visit.
                    var rng = new RealmRng(c.Seed, "landmark/" + i);
                    var go = new GameObject("landmark_" + shape + "_" + (i + 1)); go.transform.SetParent(root, false);
                    go.transform.position = pos;
                    // Turns each silhouette to face back toward the anchor.
                    go.transform.rotation = Quaternion.LookRotation(-dir);
                    // The lair glows only while the final chapter is not done.
                    Build(go.transform, shape, rng, c.Chapters.Count - 1 == i && !c.Chapters.Last().Done);
                    // Entries read like "hub:hall@270" or "3:tower@45".
                    LastShapes.Add((i < 0 ? "hub" : (i + 1).ToString(CultureInfo.InvariantCulture)) + ":" + shape + "@" + b.ToString("0", CultureInfo.InvariantCulture));
                    Built++;
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: landmark: " + e.Message); }
            }
        }

        public static readonly List<string> LastShapes = new List<string>();

        public static void Build(Transform t, string shape, RealmRng rng, bool lairGlow)
        {
            // One seeded factor scales every dimension of the shape: 0.85 plus 0.35 times the
            // generator's draw.
            float s = 0.85f + (float)rng.F() * 0.35f;
            if (shape == "castle")
            {
                // a keep on a hilltop, with walls and four towers at the corners
                ConeAt(t, 0f, 0f, 70f * s, 18f * s, -2f, 2);
                // The w by d wall rectangle stands with its base at baseY, on top of the hill
                // cone.
                float w = 54f * s, d = 38f * s, wh = 18f * s, baseY = 14f * s;
                Box(t, 0f, -d / 2f, w, wh, 3f, baseY, 0);
                Box(t, 0f, d / 2f, w, wh, 3f, baseY, 0);
                Box(t, -w / 2f, 0f, 3f, wh, d, baseY, 0);
                Box(t, w / 2f, 0f, 3f, wh, d, baseY, 0);
                // Nine merlons run along the -d/2 wall only, spaced (w - 4) / 8 apart from 2
                // inside the corner.
                for (int i = 0; i < 9; i++) Box(t, -w / 2f + 2f + i * (w - 4f) / 8f, -d / 2f, 2.4f, 3f, 3.4f, baseY + wh, 0);
                foreach (var corner in new[] { new Vector2(-w / 2f, -d / 2f), new Vector2(w / 2f, -d / 2f), new Vector2(-w / 2f, d / 2f), new Vector2(w / 2f, d / 2f) })
                {
                    Cyl(t, corner.x, corner.y, 5.5f * s, wh + 10f * s, baseY);
                    ConeAt(t, corner.x, corner.y, 6.5f * s, 9f * s, baseY + wh + 10f * s, 1);
                }
                // The central keep rises 26·s above the walls, set 4 units toward +z.
                Box(t, 0f, 4f, 18f * s, wh + 26f * s, 16f * s, baseY, 0);
                ConeAt(t, 0f, 4f, 10f * s, 14f * s, baseY + wh + 26f * s, 1);
                if (lairGlow)
                {
                    // A red point light without shadows floats 20·s above the keep's roof.
                    var lg = new GameObject("landmark_glow"); lg.transform.SetParent(t, false);
                    lg.transform.localPosition = new Vector3(0f, baseY + wh + 46f * s, 4f);
                    var li = lg.AddComponent<Light>(); li.type = LightType.Point;
                    li.color = new Color(1.0f, 0.25f, 0.12f); li.range = 120f; li.intensity = 2.2f; li.shadows = LightShadows.None;
                }
            }
            else if (shape == "tower")
            {
                ConeAt(t, 0f, 0f, 40f * s, 10f * s, -2f, 2);
                // A shaft, a wider ring at its top, then a roof cone sitting 4 units above the
                // ring.
                Cyl(t, 0f, 0f, 6f * s, 70f * s, 4f);
                Cyl(t, 0f, 0f, 7.5f * s, 4f, 4f + 70f * s);
                ConeAt(t, 0f, 0f, 8f * s, 20f * s, 8f + 70f * s, 1);
            }
            else if (shape == "temple")
            {
                ConeAt(t, 0f, 0f, 50f * s, 12f * s, -2f, 2);
                // A nave with a gable roof, and a spire tower at -18·s along z.
                Box(t, 0f, 0f, 20f * s, 16f * s, 34f * s, 6f, 0);
                Gable(t, 0f, 0f, 20f * s, 35f * s, 6f + 16f * s);
                Box(t, 0f, -18f * s, 8f * s, 40f * s, 8f * s, 6f, 0);
                ConeAt(t, 0f, -18f * s, 6.5f * s, 24f * s, 6f + 40f * s, 1);
            }
            else if (shape == "crag")
            {
                // Three overlapping hill cones, a short stone pillar and a slab turned 20°.
                ConeAt(t, 0f, 0f, 90f * s, 70f * s, -2f, 2);
                ConeAt(t, -28f * s, 10f * s, 50f * s, 46f * s, -2f, 2);
                ConeAt(t, 30f * s, 14f * s, 44f * s, 38f * s, -2f, 2);
                Cyl(t, 8f * s, -6f * s, 4.5f * s, 16f * s, 30f * s);
                Box(t, -6f * s, -10f * s, 16f * s, 8f * s, 2.5f, 26f * s, 0, 20f);
            }
            else if (shape == "camp")
            {
                ConeAt(t, 0f, 0f, 60f * s, 16f * s, -2f, 2);
                // Seven stones on a ring of radius 12·s, each turned a further 51°.
                for (int i = 0; i < 7; i++)
                {
                    float a = i * Mathf.PI * 2f / 7f;
                    Box(t, Mathf.Cos(a) * 12f * s, Mathf.Sin(a) * 12f * s, 3f, 11f * s, 2f, 12f * s, 0, i * 51f);
                }
                ConeAt(t, 0f, 0f, 7f * s, 9f * s, 13f * s, 1);
            }
            else if (shape == "hall")
            {
                // the hub reads as a hall: one longhouse on its mound
                ConeAt(t, 0f, 0f, 55f * s, 12f * s, -2f, 2);
                Box(t, 0f, 0f, 30f * s, 9f * s, 14f * s, 8f, 0);
                // Yawed 90° so the roof's long axis (31·s) runs along the 30·s length of the hall
                // box.
                Gable(t, 0f, 0f, 16f * s, 31f * s, 8f + 9f * s, 90f);
                Box(t, 9f * s, 3f, 3f, 20f * s, 3f, 8f, 0);
            }
            else
            {
                // a town: its seeded buildings
                ConeAt(t, 0f, 0f, 70f * s, 12f * s, -2f, 2);
                // The house count is 6 plus a seeded draw, and each house gets a seeded position,
                // size and yaw within ±20°.
                int n = 6 + rng.Int(0, 2);
                for (int i = 0; i < n; i++)
                {
                    float x = (float)rng.Range(-30d, 30d) * s, z = (float)rng.Range(-18d, 18d) * s;
                    float w = (float)rng.Range(8d, 13d) * s, d = (float)rng.Range(10d, 16d) * s, h = (float)rng.Range(6d, 10d) * s;
                    float baseY = 9f * s;
                    float yaw = (float)rng.Range(-20d, 20d);
                    Box(t, x, z, w, h, d, baseY, 0, yaw);
                    Gable(t, x, z, w, d + 1f, baseY + h, yaw);
                }
                // A tall tower with a roof cone stands among the houses.
                Box(t, 4f * s, 6f * s, 7f * s, 32f * s, 7f * s, 9f * s, 0);
                ConeAt(t, 4f * s, 6f * s, 5.5f * s, 18f * s, 9f * s + 32f * s, 1);
            }
        }

        // ---- mesh toolbox -----------------------------------------------

        static Material Mat(int which)
        {
            if (s_stone == null)
            {
                // Materials are taken from the named building-piece templates first. A plain
                // coloured Standard or Diffuse material stands in for each one that is missing.
                s_stone = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_wall_4x2", "stone_wall_2x1", "stone_wall_1x1"));
                s_roof = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("darkwood_roof", "wood_roof", "wood_roof_45"));
                var sh = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                if (sh != null)
                {
                    s_dark = new Material(sh) { name = "fef_landmark_dark", color = new Color(0.16f, 0.15f, 0.15f) };
                    if (s_stone == null) s_stone = new Material(sh) { name = "fef_landmark_stone", color = new Color(0.42f, 0.41f, 0.4f) };
                    if (s_roof == null) s_roof = new Material(sh) { name = "fef_landmark_roof", color = new Color(0.3f, 0.2f, 0.15f) };
                }
            }
            // 2 falls back to stone when no dark material could be made, 1 is roof, and every
            // other value is stone.
            switch (which) { case 2: return s_dark ?? s_stone; case 1: return s_roof; default: return s_stone; }
        }

        static Mesh Cone()
        {
            // A 12-segment cone of radius 0.5 and height 1 with its base at y = 0. No vertex is
            // shared, so the normals come out flat-shaded.
            if (s_cone != null) return s_cone;
            var v = new List<Vector3>(); var tri = new List<int>();
            int seg = 12;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                var p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0f, Mathf.Sin(a0) * 0.5f);
                var p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0f, Mathf.Sin(a1) * 0.5f);
                // Each segment adds one side triangle to the apex and one base triangle to the
                // centre.
                int b = v.Count; v.Add(p0); v.Add(Vector3.up); v.Add(p1);
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
                b = v.Count; v.Add(p0); v.Add(p1); v.Add(Vector3.zero);
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
            }
            s_cone = new Mesh { name = "fef_cone" };
            s_cone.SetVertices(v); s_cone.SetTriangles(tri, 0); s_cone.RecalculateNormals(); s_cone.RecalculateBounds();
            return s_cone;
        }

        static GameObject Part(Transform parent, PrimitiveType? prim, Vector3 local, Vector3 size, int mat, float yaw = 0f)
        {
            GameObject g;
            if (prim.HasValue)
            {
                g = GameObject.CreatePrimitive(prim.Value);
                // Primitives come with a collider; removing it keeps the silhouettes from blocking
                // anything.
                var col = g.GetComponent<Collider>(); if (col != null) GameObject.Destroy(col);
            }
            else
            {
                g = new GameObject("cone");
                g.AddComponent<MeshFilter>().sharedMesh = Cone();
                g.AddComponent<MeshRenderer>();
            }
            g.transform.SetParent(parent, false);
            g.transform.localPosition = local;
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            g.transform.localScale = size;
            var r = g.GetComponent<MeshRenderer>();
            r.sharedMaterial = Mat(mat);
            // Shadows are off both ways on every part.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return g;
        }
        /// <summary>
        /// Unity's cylinder primitive is 2 tall and 1 wide, so scaling y by h/2 and x/z by 2r gives
        /// height h and radius r with the base at y0. It is always stone.
        /// </summary>
        static void Cyl(Transform t, float x, float z, float r, float h, float y0 = 0f) { Part(t, PrimitiveType.Cylinder, new Vector3(x, y0 + h / 2f, z), new Vector3(r * 2f, h / 2f, r * 2f), 0); }
        /// <summary>
        /// The unit cube is centred, so lifting it by h/2 puts its bottom at y0.
        /// </summary>
        static void Box(Transform t, float x, float z, float w, float h, float d, float y0 = 0f, int mat = 0, float yaw = 0f) { Part(t, PrimitiveType.Cube, new Vector3(x, y0 + h / 2f, z), new Vector3(w, h, d), mat, yaw); }
        /// <summary>
        /// The cone mesh's base is at y = 0, so y0 places the base directly.
        /// </summary>
        static void ConeAt(Transform t, float x, float z, float r, float h, float y0, int mat = 1) { Part(t, null, new Vector3(x, y0, z), new Vector3(r * 2f, h, r * 2f), mat); }
        static void Gable(Transform t, float x, float z, float w, float d, float y0, float yaw = 0f)
        {
            // A square of side 0.72w turned 45° about z becomes a diamond about 1.02w wide.
            // Centred at y0, its upper half forms a ridge roof over a w-wide box.
            var g = Part(t, PrimitiveType.Cube, new Vector3(x, y0, z), new Vector3(w * 0.72f, w * 0.72f, d), 1);
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 45f);
        }

        /// <summary>
        /// Rewrites a bearing that matches FefWorld2's bearing to one campaign place into this
        /// map's bearing to that same place. Returns true only when it changed the bearing.
        /// </summary>
        public static bool Remap(FefRealmBuild.Instance inst, ref float bearing, float dist = -1f)
        {
            if (Geography != null && !Geography.Value) return false;
            var c = FefRealmPlus.Campaign;
            int? st = Step(c, inst != null ? inst.Key : null);
            if (!st.HasValue || c.Chapters.Count == 0) return false;
            // A Column call whose dist equals max(R + 240, 380) within 0.01 is left unchanged.
            // Signpost calls pass -1 and skip this test.
            if (dist > 0f && Mathf.Abs(dist - Mathf.Max((float)inst.Realm.Layout.R + 240f, 380f)) < 0.01f) return false;

            int from = -2;  // the place the given bearing points at; -2 for none
            // Picks the first chapter whose FefWorld2 bearing matches within 0.01°. Failing that,
            // chapter 0's bearing reversed is taken to mean the hub.
            for (int i = 0; i < c.Chapters.Count && from == -2; i++)
                if (Mathf.Abs(Mathf.DeltaAngle(bearing, FefWorld2.Bearing(c, i))) < 0.01f) from = i;
            if (from == -2 && Mathf.Abs(Mathf.DeltaAngle(bearing, FefWorld2.Bearing(c, 0) + 180f)) < 0.01f) from = -1;
            // The bearing stays as given when it matches no place or points at the instance's own
            // place.
            if (from == -2 || from == st.Value) return false;
            bearing = Bearing(c, st.Value, from);
            Remapped++;
            return true;
        }
    }

    // ---- the designed paths ----------------------------------------------
    [HarmonyPatch]
    public static class FefCampaignGeo_Column_Patch
    {
        static System.Reflection.MethodBase s_m;
        /// <summary>
        /// If the target method is not found, Prepare returns false and Harmony skips this patch.
        /// </summary>
        static bool Prepare() { return (s_m = HarmonyLib.AccessTools.Method(typeof(FefWorld2), "Column")) != null; }
        static System.Reflection.MethodBase TargetMethod() { return s_m; }
        /// <summary>
        /// Exceptions are swallowed, so the original Column still runs, possibly with its bearing
        /// unchanged.
        /// </summary>
        static void Prefix(FefRealmBuild.Instance inst, ref float bearing, float dist) { try { FefCampaignGeo.Remap(inst, ref bearing, dist); } catch { } }
    }

    // Signposts point where the campaign's places really lie.
    [HarmonyPatch]
    public static class FefCampaignGeo_Signpost_Patch
    {
        static System.Reflection.MethodBase s_m;
        static bool Prepare() { return (s_m = HarmonyLib.AccessTools.Method(typeof(FefWorld2), "Signpost")) != null; }
        static System.Reflection.MethodBase TargetMethod() { return s_m; }
        /// <summary>
        /// Same as the Column prefix, but without dist, so the distance test in Remap never
        /// applies.
        /// </summary>
        static void Prefix(FefRealmBuild.Instance inst, ref float bearing) { try { FefCampaignGeo.Remap(inst, ref bearing); } catch { } }
    }

    // The landmarks are built once, when an instance's details are first built.
    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefCampaignGeo_Build_Patch
    {
        static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // Records whether details were absent before the call, so landmarks are added only by
            // the call that creates them.
            __state = inst != null && inst.Details == null;
        }
        static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            try { FefCampaignGeo.Place(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: landmarks: " + e.Message); }
        }
    }
}
