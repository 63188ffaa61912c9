/*
 * Manages three custom zone locations in the running world. Location and Instances look them up in
 * ZoneSystem's tables, and Status reports their counts. Retrofit draws random points, checks each
 * one with WhyNot against a single Scan of saved objects, and hands accepted points to Place,
 * which spawns them now or registers them to appear when their zone generates. For builds cached,
 * tinted materials copied from named building-piece prefabs, falling back to simpler shaders. A
 * Game.Start patch runs OnceAfterLoad on the server, which waits for location generation, runs
 * Retrofit once and sets DoneKey so later loads skip it. Commands registers the status and
 * retrofit admin commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The three tests' landmarks: a wayshrine, a druid grove and a wizard's ruin. They are
    /// registered as zone locations; this places the missing ones in an existing world,
    /// builds their materials from the game's own pieces, and offers the admin commands.
    /// </summary>
    public static class FefShrines
    {
        /// <summary>
        /// Status and Retrofit walk these names in this order. Each name must match a registered
        /// location prefab's name.
        /// </summary>
        public static readonly string[] Names = { "FEF_Wayshrine", "FEF_DruidGrove", "FEF_WizardRuin" };
        /// <summary>Finished in this world (server global key).</summary>
        public const string DoneKey = "fef_poi_retrofit_v1";

        /// <summary>
        /// Built materials, keyed by look plus RGB hex. For example, "wood" with pure red becomes
        /// "woodFF0000". Alpha is not part of the key.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

        /// <summary>Prefab name and shader name of the material the last shrine material
        /// was built from, for the command's report.</summary>
        public static string LastMaterialSource = "";

        /// <summary>
        /// Tries the live ZNetScene first, then Jotunn's prefab cache. Exceptions are swallowed,
        /// and the result is null when neither source has the prefab.
        /// </summary>
        private static GameObject Prefab(string n)
        {
            GameObject g = null;
            try { g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null; } catch { }
            if (g == null)
                try { g = PrefabManager.Cache.GetPrefab<GameObject>(n); } catch { }
            return g;
        }

        /// <summary>The sharedMaterial of the largest mesh in the first usable piece prefab.
        /// Renderers whose shader is missing or unsupported, and snow, particle and
        /// transparent materials, are skipped.</summary>
        private static Material PieceMaterial(params string[] prefabs)
        {
            foreach (var p in prefabs)
            {
                var root = Prefab(p);
                if (root == null)
                    continue;
                Material best = null;
                // Starting at -1 lets even a zero-size mesh become the first candidate.
                float bestSize = -1f;
                foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr.sharedMaterial;
                    var mf = mr.GetComponent<MeshFilter>();
                    if (m == null || m.shader == null || !m.shader.isSupported || mf == null || mf.sharedMesh == null)
                        continue;
                    var sn = m.shader.name.ToLowerInvariant();
                    if (sn.Contains("snow") || sn.Contains("particle") || sn.Contains("transparent")
                        || mr.name.ToLowerInvariant().Contains("snow"))
                        continue;
                    // Squared bounds diagonal ranks meshes in the same order as the diagonal
                    // itself, without a square root. A 2×4×2 box scores 24.
                    float d = mf.sharedMesh.bounds.size.sqrMagnitude;
                    if (d > bestSize) { bestSize = d; best = m; }
                }
                if (best != null)
                {
                    // Set only when a material was found; a failed search leaves the previous
                    // report.
                    LastMaterialSource = p + ":" + best.shader.name;
                    return best;
                }
            }
            return null;
        }

        /// <summary>True where a material will not draw.</summary>
        public static bool IsBroken(Material m) =>
            m == null || m.shader == null || !m.shader.isSupported
            || m.shader.name == "Hidden/InternalErrorShader"
            || m.name.StartsWith("Default-Material", StringComparison.Ordinal);

        /// <summary>The shrine material for a look ("wood", "stone" or "glow") tinted with a colour:
        /// a copy of a piece's material where possible, else a Standard material, else a simple
        /// fallback shader.</summary>
        public static Material For(string look, Color c)
        {
            var key = look + ColorUtility.ToHtmlStringRGB(c);
            // A destroyed Unity material compares equal to null, so a stale cache entry is rebuilt
            // instead of returned.
            if (s_mats.TryGetValue(key, out var ready) && ready != null)
                return ready;

            Material m = null;
            // "glow" skips the piece copy and goes straight to a Standard material with emission.
            if (look != "glow")
            {
                var src = look == "wood"
                    ? PieceMaterial("wood_pole2", "wood_pole", "woodwall", "stone_wall_1x1")
                    : PieceMaterial("stone_wall_1x1", "stone_wall_2x1", "stone_pillar", "stone_floor_2x2");
                if (src != null)
                {
                    m = new Material(src);
                    // Pulls the colour toward white. For c = (0.5, 0.2, 0.1), c*1.6 = (0.8, 0.32,
                    // 0.16), and a 0.55 lerp from white gives (0.89, 0.626, 0.538). Alpha is reset
                    // because c*1.6 scales it too.
                    var tint = Color.Lerp(Color.white, c * 1.6f, 0.55f);
                    tint.a = 1f;
                    // new Material(src) made a copy, so tinting leaves the piece's own shared
                    // material untouched.
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", tint);
                }
            }
            if (m == null)
            {
                // Used for glow, and for wood or stone when no listed prefab yielded a material.
                var sh = FefRealmBuild.StandardShader();
                if (sh != null)
                {
                    m = new Material(sh) { color = c };
                    if (m.HasProperty("_Glossiness"))
                        m.SetFloat("_Glossiness", look == "glow" ? 0.6f : 0.1f);
                    if (look == "glow" && m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", c * 1.5f);
                    }
                    LastMaterialSource = "Standard";
                }
            }
            // Also catches a copied or Standard material that IsBroken rejects, such as an
            // unsupported shader.
            if (m == null || IsBroken(m))
            {
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    m = new Material(sh) { color = c };
                    LastMaterialSource = sh.name;
                }
            }
            if (m != null)
            {
                // The name carries only the look, so different tints share a name; the cache key
                // keeps them apart.
                m.name = "fef_shrine_" + look;
                s_mats[key] = m;
            }
            return m;
        }

        /// <summary>
        /// Returns the first enabled entry whose prefab reference is valid and named as given.
        /// Returns null without a ZoneSystem or on no match.
        /// </summary>
        public static ZoneSystem.ZoneLocation Location(string name)
        {
            var zs = ZoneSystem.instance;
            return zs == null ? null : zs.m_locations.FirstOrDefault(l => l != null && l.m_enable && l.m_prefab.IsValid && l.m_prefab.Name == name);
        }

        /// <summary>
        /// Counts every instance of the name, whether placed or still waiting for its zone to
        /// generate.
        /// </summary>
        public static List<ZoneSystem.LocationInstance> Instances(string name)
        {
            if (ZoneSystem.instance == null)
                return new List<ZoneSystem.LocationInstance>();
            return ZoneSystem.instance.m_locationInstances.Values
                .Where(v => v.m_location != null && v.m_location.m_prefab.Name == name).ToList();
        }

        public static string Status()
        {
            if (ZoneSystem.instance == null)
                return "No world loaded.";
            var s = new System.Text.StringBuilder();
            foreach (var name in Names)
            {
                var loc = Location(name);
                var list = Instances(name);
                // Produces a line such as "FEF_Wayshrine: 3/10 (2 placed, 1 waiting for their
                // zone)". The second number is "?" when the location is not registered.
                s.AppendLine(name + ": " + list.Count + "/" + (loc != null ? loc.m_quantity.ToString() : "?")
                    + " (" + list.Count(i => i.m_placed) + " placed, " + list.Count(i => !i.m_placed)
                    + " waiting for their zone)" + (loc == null ? " - not registered!" : ""));
            }
            s.Append("Retrofit " + (ZoneSystem.instance.GetGlobalKey(DoneKey) ? "done" : "not run yet") + " in this world.");
            return s.ToString();
        }

        // ------------------------------------------------------------------
        // Where they may go.

        private class Blockers
        {
            // Objects with a creator: player-built pieces.
            public readonly Dictionary<Vector2s, List<Vector3>> Pieces = new Dictionary<Vector2s, List<Vector3>>();
            /// <summary>
            /// Wards are kept as a plain list because WhyNot checks them all by distance, not by
            /// zone bucket.
            /// </summary>
            public readonly List<Vector3> Wards = new List<Vector3>();
            // Zones whose terrain has been edited.
            public readonly HashSet<Vector2s> TerrainEdited = new HashSet<Vector2s>();
            // Everything else in the world.
            public readonly Dictionary<Vector2s, List<Vector3>> Objects = new Dictionary<Vector2s, List<Vector3>>();
        }

        /// <summary>
        /// Sorts every saved object into player pieces, wards, terrain edits and other objects.
        /// </summary>
        private static Blockers Scan()
        {
            var b = new Blockers();
            // Stable hashes match the prefab hash stored in each saved object.
            int guardStone = "guard_stone".GetStableHashCode();
            int terrain = "_TerrainCompiler".GetStableHashCode();
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo == null)
                    continue;
                var p = zdo.GetPosition();
                var zp = ZoneSystem.GetZone(p);
                var pf = zdo.GetPrefab();
                // Terrain-edit objects only mark their zone and count neither as pieces nor as
                // objects.
                if (pf == terrain) { b.TerrainEdited.Add(zp); continue; }
                // A ward is recorded here and also falls through into Pieces or Objects like any
                // other object.
                if (pf == guardStone) b.Wards.Add(p);
                // A non-zero creator marks a player-built object.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0)
                    Add(b.Pieces, zp, p);
                else
                    Add(b.Objects, zp, p);
            }
            return b;
        }

        private static void Add(Dictionary<Vector2s, List<Vector3>> d, Vector2s z, Vector3 p)
        {
            if (!d.TryGetValue(z, out var l))
                d[z] = l = new List<Vector3>();
            l.Add(p);
        }

        /// <summary>
        /// Checks the zone holding p and ri rings around it, with ri = ceil(r/64) using 64 m as the
        /// zone width. For r = 20, ri = 1, so 3×3 zones are searched. Distance is measured on the
        /// ground plane only.
        /// </summary>
        private static bool Near(Dictionary<Vector2s, List<Vector3>> d, Vector3 p, float r)
        {
            var z = ZoneSystem.GetZone(p);
            int ri = Mathf.CeilToInt(r / 64f);
            for (int x = -ri; x <= ri; x++)
                for (int y = -ri; y <= ri; y++)
                    if (d.TryGetValue(new Vector2s(z.x + x, z.y + y), out var l))
                        foreach (var q in l)
                            if ((Flat(q - p)).sqrMagnitude < r * r)
                                return true;
            return false;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>The ground height in a loaded zone, else the generator's height.</summary>
        private static float Height(Vector3 p, bool loaded)
        {
            float h;
            // Loaded zones give the real ground, edits included. Elsewhere the generator's height
            // is used, which does not see edits.
            if (loaded && ZoneSystem.instance.GetGroundHeight(p, out h))
                return h;
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        /// <summary>Null where the location can go at p; else why not. Sets p.y to the
        /// ground height.</summary>
        public static string WhyNot(ZoneSystem.ZoneLocation loc, ref Vector3 p, object scan)
        {
            var b = (Blockers)scan;
            var zs = ZoneSystem.instance;
            var zone = ZoneSystem.GetZone(p);
            // Checks run cheapest first. Occupied zones and zones ZoneSystem will not spawn into
            // mid-game are refused before any height sampling.
            if (zs.ZoneHasLocation(zone) || !zs.CanSpawnLocationMidGame(p))
                return "zone has a location";
            // The biome bits at p must overlap the location's allowed biome mask.
            if ((WorldGenerator.instance.GetBiome(p) & loc.m_biome) == 0)
                return "biome";

            bool loaded = zs.IsZoneLoaded(p), gen = zs.IsZoneGenerated(zone);
            // A generated but unloaded zone with terrain edits: its real ground is unknown here.
            if (gen && !loaded && b.TerrainEdited.Contains(zone))
                return "terrain edited";
            // p.y is written even when a later check refuses; Retrofit discards refused points.
            p.y = Height(p, loaded);
            float alt = p.y - zs.m_waterLevel;
            // Altitude is measured above water level and must be at least 1 m even if
            // m_minAltitude is lower. For example, a minimum of -5 becomes 1.
            if (alt < Mathf.Max(1f, loc.m_minAltitude) || alt > loc.m_maxAltitude)
                return "altitude";
            // Eight points 4 m out, plus the middle.
            float lo = p.y, hi = p.y;
            // Samples are taken at 45° steps. If the highest and lowest of the nine heights differ
            // by more than 2 m, the spot is refused.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                float h = Height(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4f, loaded);
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            if (hi - lo > 2f)
                return "not flat";

            if (Near(b.Pieces, p, ClearOfPieces))
                return "player piece";
            foreach (var w in b.Wards)
            {
                var d = Flat(w - p);
                if (d.sqrMagnitude < ClearOfWards * ClearOfWards)
                    return "ward";
            }
            // The crowding check runs only in generated zones. The radius is 80% of the exterior
            // radius, at least 3 m: exterior 10 gives 8, exterior 2 gives 3.
            if (gen && Near(b.Objects, p, Mathf.Max(3f, loc.m_exteriorRadius * 0.8f)))
                return "crowded";
            // Retrofit may have halved this distance temporarily.
            if (loc.m_minDistanceFromSimilar > 0f)
            {
                foreach (var v in Instances(loc.m_prefab.Name))
                {
                    var d = Flat(v.m_position - p);
                    if (d.sqrMagnitude < loc.m_minDistanceFromSimilar * loc.m_minDistanceFromSimilar)
                        return "too close to another";
                }
            }
            return null;
        }

        public const float ClearOfPieces = 20f;
        /// <summary>
        /// ClearOfWards also sets the edge clamp in Retrofit.
        /// </summary>
        public const float ClearOfWards = 32f;
        /// <summary>The last place the retrofit put something, read by the teleport commands.</summary>
        public static Vector3 LastPlaced;

        /// <summary>
        /// Returns whether the zone now has a location instance. spawned is true when the zone was
        /// already generated, so objects were built now; otherwise it is registered to appear once
        /// the zone generates.
        /// </summary>
        public static bool Place(ZoneSystem.ZoneLocation loc, Vector3 p, out bool spawned)
        {
            var zs = ZoneSystem.instance;
            var zone = ZoneSystem.GetZone(p);
            spawned = zs.IsZoneGenerated(zone);
            // One location per zone.
            if (zs.m_locationInstances.ContainsKey(zone))
                return false;
            if (spawned)
            {
                // The yaw is one of 16 steps of 22.5°. It is drawn from the global random before
                // that state is saved.
                var q = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
                // The seed depends on the world seed and zone. For seed 1000 and zone (2, -1):
                // 1000 + 8542 - 9187 = 355.
                int seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
                // Spawning changes the shared random state; restore it afterwards.
                var saved = UnityEngine.Random.state;
                try
                {
                    zs.SpawnLocation(loc, seed, p, q, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false);
                }
                finally { UnityEngine.Random.state = saved; }
            }
            // Registered with placed = spawned, so ungenerated zones get the location when they
            // first generate.
            zs.RegisterLocation(loc, p, spawned);
            return zs.m_locationInstances.ContainsKey(zone);
        }

        /// <summary>Put missing wayshrines / groves / ruins in the world (or onto part of it).</summary>
        public static string Retrofit(int add = -1, Vector3? near = null, float radius = 0f, bool generatedOnly = false)
        {
            // add = -1 fills each location up to its quantity; add ≥ 0 adds that many of each.
            // near and radius restrict the search to a disc, and generatedOnly skips unexplored
            // zones.
            var zs = ZoneSystem.instance;
            if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return "Shrines: only the server can place them.";
            // Scanned once per run. Shrines placed during the run are still kept apart by the
            // zone-has-location and same-kind distance checks, which read live tables.
            var blockers = Scan();
            var report = new System.Text.StringBuilder("Shrines retrofit:");
            var used = new Dictionary<string, int>();
            foreach (var name in Names)
            {
                var loc = Location(name);
                if (loc == null)
                { report.Append(" " + name + " not registered;"); continue; }
                int have = Instances(name).Count;
                // For example, quantity 10 with 3 existing gives want = 7.
                int want = add >= 0 ? add : Mathf.Max(0, loc.m_quantity - have);
                int placed = 0, waiting = 0, tries = 0;
                // Tries are capped at 400 per wanted location, but never below 4000. want 7 gives
                // 4000; want 20 gives 8000.
                int cap = Mathf.Max(4000, want * 400);
                // After half the tries, accept half the usual spacing between like locations.
                float spacing = 1f;
                while (placed + waiting < want && tries++ < cap)
                {
                    if (tries == cap / 2)
                        spacing = 0.5f;
                    Vector3 p;
                    if (near != null)
                    {
                        var c = UnityEngine.Random.insideUnitCircle * radius;
                        p = near.Value + new Vector3(c.x, 0f, c.y);
                    }
                    else
                    {
                        // Without near, points are drawn within 10000 m of the world origin.
                        var c = UnityEngine.Random.insideUnitCircle * 10000f;
                        p = new Vector3(c.x, 0f, c.y);
                    }
                    var zc = ZoneSystem.GetZone(p);
                    if (generatedOnly && !zs.IsZoneGenerated(zc))
                    { Count(used, "not generated"); continue; }
                    // Keep the spot away from the zone's edges, by the location's own size.
                    var zo = ZoneSystem.GetZonePos(zc);
                    // The point is clamped to within clamp of the position from GetZonePos. With
                    // an exterior radius of 10, clamp is 32 - 10 = 22.
                    float clamp = ClearOfWards - Mathf.Max(loc.m_exteriorRadius, 4f);
                    p.x = Mathf.Clamp(p.x, zo.x - clamp, zo.x + clamp);
                    p.z = Mathf.Clamp(p.z, zo.z - clamp, zo.z + clamp);
                    // loc is ZoneSystem's shared entry, so the scaled spacing is restored in
                    // finally even if WhyNot throws.
                    float save = loc.m_minDistanceFromSimilar;
                    loc.m_minDistanceFromSimilar = save * spacing;
                    string refused;
                    try { refused = WhyNot(loc, ref p, blockers); }
                    finally { loc.m_minDistanceFromSimilar = save; }
                    // Each refusal reason is tallied for the report's "skipped spots" list.
                    if (refused != null) { Count(used, refused); continue; }
                    if (!Place(loc, p, out bool spawned))
                    { Count(used, "register failed"); continue; }
                    // placed counts spawned-now locations; waiting counts ones registered for
                    // unexplored zones.
                    if (spawned) placed++; else waiting++;
                    LastPlaced = p;
                }
                report.Append(" " + name + " +" + (placed + waiting) + " (" + placed + " now, "
                    + waiting + " when explored), " + Instances(name).Count + "/" + loc.m_quantity + ";");
            }
            if (used.Count > 0)
                report.Append(" skipped spots: " + string.Join(", ",
                    used.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray()));
            return report.ToString();
        }

        /// <summary>
        /// Remove a location from ZoneSystem's instance table and from every cache that
        /// holds its LocationInstance.
        /// </summary>
        public static bool Unregister(Vector2s zone)
        {
            // Returns false when there is no ZoneSystem or the zone has no instance.
            var zs = ZoneSystem.instance;
            if (zs == null || !zs.m_locationInstances.TryGetValue(zone, out var li))
                return false;
            zs.m_locationInstances.Remove(zone);
            // Cache entries are matched by exact position, the only field compared here.
            foreach (var c in zs.m_locationIDCache.Values)
                c.RemoveAll(x => x.m_position == li.m_position);
            foreach (var c in zs.m_locationGroupCache.Values)
                c.RemoveAll(x => x.m_position == li.m_position);
            foreach (var c in zs.m_locationMaxGroupCache.Values)
                c.RemoveAll(x => x.m_position == li.m_position);
            return true;
        }

        /// <summary>Any player-made piece within r of p, for the teleport commands' refusal.</summary>
        public static bool PlayerPieceNear(Vector3 p, float r) => Near(Scan().Pieces, p, r);

        private static void Count(Dictionary<string, int> d, string k)
        {
            // Starts a new reason at 1 and increments an existing one.
            d[k] = d.TryGetValue(k, out var n) ? n + 1 : 1;
        }

        // ------------------------------------------------------------------
        // Automatic: once per world, on the server, after locations generate.

        public static System.Collections.IEnumerator OnceAfterLoad()
        {
            float t0 = UnityEngine.Time.time;
            // Polls every 2 s for up to 600 s. It stops early if the world unloads, and proceeds
            // to retrofit anyway after the timeout.
            while (UnityEngine.Time.time - t0 < 600f)
            {
                var zs = ZoneSystem.instance;
                if (zs == null || ZNet.instance == null) yield break;
                if (zs.LocationsGenerated && zs.m_generateLocationsCoroutine == null && ZNetScene.instance != null)
                    break;
                yield return new UnityEngine.WaitForSeconds(2f);
            }
            // An extra 5 s settle time before any placing.
            yield return new UnityEngine.WaitForSeconds(5f);
            var z = ZoneSystem.instance;
            // Server and DoneKey are checked again after the wait, since either may have changed.
            if (z == null || ZNet.instance == null || !ZNet.instance.IsServer() || z.GetGlobalKey(DoneKey))
                yield break;
            string report;
            // On an exception DoneKey stays unset, so the next load tries again.
            try { report = Retrofit(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Shrines retrofit failed: " + e); yield break; }
            // Set after any completed run, even one that placed nothing.
            z.SetGlobalKey(DoneKey);
            Jotunn.Logger.LogInfo(report);
        }

        // ------------------------------------------------------------------
        // Commands.

        public static void Commands()
        {
            // Status is answered locally without a server round trip.
            FefAdmin.Add("shrines status", "How many wayshrines, druid groves and wizard's ruins this world has.", false).Local = a => Say(Status());
            var c = FefAdmin.With(FefAdmin.Add("shrines retrofit", "Place missing wayshrines, groves and ruins in this world (or [count] more of each).", true),
                FefArg.Int, "count", false);
            c.Server = a =>
            {
                try
                {
                    // The count is clamped to 0–200; a missing or unparsable count means fill-up
                    // mode (-1).
                    return Retrofit(a.Length > 0 && int.TryParse(a[0], out int n) ? Mathf.Clamp(n, 0, 200) : -1);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Shrines retrofit: " + e); return "fef: " + e.Message; }
            };
            c.Local = a => FefAdmin.ServerLocal(c, a);
        }

        public static void Say(string text)
        {
            // Empty text is dropped. Each line is prefixed in the log so multi-line reports stay
            // tagged.
            if (string.IsNullOrEmpty(text))
                return;
            FefAdmin.Out(text);
            Jotunn.Logger.LogInfo("[shrines] " + text.Replace("\n", "\n[shrines] "));
        }
    }

    /// <summary>Once per world, after a hosted load has settled (FefShrines.OnceAfterLoad).</summary>
    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    public static class FefShrines_GameStart_Patch
    {
        private static void Postfix()
        {
            // Nothing starts when the plugin instance is missing.
            if (FairyRacePlugin.Instance != null)
                FairyRacePlugin.Instance.StartCoroutine(Wait());
        }
        private static System.Collections.IEnumerator Wait()
        {
            float t0 = UnityEngine.Time.time;
            // Waits frame by frame for up to 120 s for networking and zones to exist.
            while (ZNet.instance == null || ZoneSystem.instance == null)
            {
                if (UnityEngine.Time.time - t0 > 120f) yield break;
                yield return null;
            }
            // Clients stop here; only the host runs the retrofit.
            if (!ZNet.instance.IsServer()) yield break;
            yield return FefShrines.OnceAfterLoad();
        }
    }
}
