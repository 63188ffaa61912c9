using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    /// The Groundwright: a hand-held surveying rod for planning earthworks.
    /// Point it, set markers, and the Earthworker's Task does the digging.
    public static class FefGroundwright
    {
        public const string RodPrefab = "FEF_GroundwrightRod";
        public const string PlanPrefab = "FEF_EarthPlan";

        /// How far (metres up or down) a plan may edit the ground.
        public const float MaxEdit = 8f;
        /// A plan counts as finished once the ground is this close.
        public const float DoneWithin = 0.1f;
        /// The widest (metres, along x or along z) one area may span.
        public const float MaxSpan = 40f;
        /// How many polygon areas a tamer can mark at once.
        public const int MaxPolygons = 3;
        /// How many dig or raise points a tamer can mark at once.
        public const int MaxPoints = 8;

        /// Plans snap to this grid when they don't snap to something else.
        public const float Grid = 0.5f;

        public static GameObject Plan;
        public static bool Registered;

        // -- editing the world -----------------------------------------------
        //
        // Terrain edits are TerrainOp objects: persistent, reproducible
        // recipes that the game (and every other player) applies over the
        // base heightmap. Vanilla places two per terraforming action (level
        // + paint); we do the same, with owned parameter sets. The paint ops
        // are "paint cleared" - they paint regardless of height, replacing
        // whatever was there - and paint instantly, the way a hoe does.

        /// Level plan (any mode except paint) - the TerrainOp prefab name.
        public const string OpLevel = "FEF_EW_Level";

        /// The settings that level op carries.
        private static TerrainOp.Settings s_level;

        public static readonly string[] OpPaint =
            { "FEF_EW_PaintDirt", "FEF_EW_PaintPaved", "FEF_EW_PaintCultivate", "FEF_EW_PaintReset" };

        private static readonly TerrainOp.Settings[] s_paint = new TerrainOp.Settings[4];

        // Report-card counters.
        public static int Ops;
        public static int Created;
        public static int Snapped;

        public static string ModeName(EarthMode m)
        {
            switch (m)
            {
                case EarthMode.Dig:   return "Dig down";
                case EarthMode.Raise: return "Raise ground";
                case EarthMode.Level: return "Level area";
                case EarthMode.Slope: return "Slope area";
                case EarthMode.Paint: return "Set terrain";
                default:              return "Clear debris";
            }
        }

        public static string PaintName(EarthPaint p)
        {
            switch (p)
            {
                case EarthPaint.Paved:      return "Paved";
                case EarthPaint.Cultivated: return "Cultivated";
                case EarthPaint.Grass:      return "Grass (reset)";
                default:                    return "Dirt";
            }
        }

        /// Does this mode work an enclosed area rather than scattered points?
        public static bool IsPolygon(EarthMode m)
        {
            // Every mode other than Dig and Raise is treated as an area.
            return m == EarthMode.Level || m == EarthMode.Slope || m == EarthMode.Paint
                || m == EarthMode.Clear;
        }

        /// Call once, early.
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // Unsubscribing first makes registration run once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Each part is guarded on its own, so a failed marker doesn't stop the rod or the text
            // from registering.
            try { RegisterPlan(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright: plan marker: " + e); }
            try { RegisterRod(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright: rod: " + e); }

            try
            {
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(),
                    new Dictionary<string, string>
                    {
                        { "fef_item_groundwrightrod",      "Groundwright's Rod" },
                        { "fef_item_groundwrightrod_desc",
                          "An ash staff with a crook, a bronze plumb bob and carved runes. "
                        + "Hold it to plan earthworks for your companions: right click for its "
                        + "tools (like the hoe), left click to place a point. Give a companion "
                        + "the Earthwork job to carry the plans out." },
                    });
            }
            catch { }
            // This is set even when a part above failed and only logged.
            Registered = true;
        }

        private static void RegisterPlan()
        {
            var go = PrefabManager.Instance.CreateEmptyPrefab(PlanPrefab, false);
            // On failure Plan stays null, and Place then answers "The rod isn't ready." instead of
            // placing.
            if (go == null) return;
            // No colliders: cursor hits pass straight through the markers,
            // which also lets drawing the ground resolve them.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // No vanilla build dust or models - the plan draws itself.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            var nv = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
            // Persistent, so plans survive reloads and are kept for companions to work on.
            nv.m_persistent = true;
            go.AddComponent<FefEarthPlan>();
            PrefabManager.Instance.AddPrefab(go);
            Plan = go;
        }

        private static void RegisterRod()
        {
            var rc = new ItemConfig();
            rc.Name = "$fef_item_groundwrightrod";
            rc.Description = "$fef_item_groundwrightrod_desc";
            rc.CraftingStation = CraftingStations.Workbench;
            rc.MinStationLevel = 1;
            rc.Amount = 1;
            rc.AddRequirement(new RequirementConfig("Wood", 4, 0, true));
            rc.AddRequirement(new RequirementConfig("Bronze", 1, 0, true));
            rc.AddRequirement(new RequirementConfig("LeatherScraps", 2, 0, true));

            var rod = new CustomItem(RodPrefab, "Hoe", rc);
            // Without the Hoe base there is no ItemDrop to configure, so the rod is not added at
            // all.
            if (rod.ItemDrop == null) { Jotunn.Logger.LogWarning("Groundwright: no Hoe to build the rod from"); return; }

            var shared = rod.ItemDrop.m_itemData.m_shared;
            PieceTable rodPieces = null;
            try { rodPieces = FefRodMenu.Build(shared.m_buildPieces); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright: rod menu: " + e); }
            // If the menu build threw, this assigns null and the rod carries no piece table.
            shared.m_buildPieces = rodPieces;          // hammer pieces hidden on the rod
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_maxStackSize = 1;
            shared.m_weight = 2f;

            // No tool wear, nothing worth trading.
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            shared.m_value = 0;

            // Carving failures must never cost the rod, so they are reported,
            // not allowed to stop the item being added.
            try { FefRodModel.Build(rod.ItemPrefab); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright: rod model: " + e.Message); }
            try { FefRodModel.RenderIcon(rod.ItemDrop); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright: rod icon: " + e.Message); }
            ItemManager.Instance.AddItem(rod);
        }

        /// Is this inventory item a Groundwright's Rod?
        public static bool IsRod(ItemDrop.ItemData it)
        {
            // The drop prefab name is checked first. The shared localisation key is a fallback for
            // items whose drop prefab is missing or named differently.
            if (it?.m_dropPrefab != null && it.m_dropPrefab.name == RodPrefab) return true;
            return it?.m_shared != null && it.m_shared.m_name == "$fef_item_groundwrightrod";
        }

        /// Is the player holding a rod in the right hand?
        public static bool Holding(Player p)
        {
            // A null player counts as not holding.
            if (p == null) return false;
            var rod = p.GetRightItem();
            return rod != null && IsRod(rod);
        }

        /// Adds the level and paint TerrainOp objects to the ObjectDB.
        /// Done every ObjectDB (not once), because the instances live in the
        /// runtime object database and rebuild with it.
        private static ObjectDB s_opsFor;

        public static void EnsureOps()
        {
            var db = ObjectDB.instance;
            // Ops are rebuilt only when ObjectDB.instance is a different object than last time, so
            // a fresh database gets its own copies and repeat calls on the same one add nothing.
            if (db == null || ReferenceEquals(s_opsFor, db)) return;

            // One level op (flatten, no paint) and one paint op per surface.
            s_level = new TerrainOp.Settings {
                m_level = true, m_levelRadius = 0.5f, m_levelOffset = 0f,
                m_square = false, m_paintCleared = false, m_smooth = false, m_raise = false
            };
            Add(OpLevel, s_level);
            var paints = new[] { TerrainModifier.PaintType.Dirt, TerrainModifier.PaintType.Paved,
                                 TerrainModifier.PaintType.Cultivate, TerrainModifier.PaintType.Reset };
            for (int i = 0; i < 4; i++)
            {
                // Paint ops skip the height check and paint cleared, so they repaint whatever
                // surface is there.
                s_paint[i] = new TerrainOp.Settings {
                    m_level = false, m_raise = false, m_smooth = false,
                    m_paintCleared = true, m_paintType = paints[i], m_paintRadius = 0.75f,
                    m_paintStrength = 1f, m_paintExp = 0.1f, m_paintHeightCheck = false
                };
                Add(OpPaint[i], s_paint[i]);
            }
            s_opsFor = db;
        }

        private static void Add(string name, TerrainOp.Settings st)
        {
            // Inactive and kept across scene loads, so these template objects never run themselves
            // and remain available for the database.
            var go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var op = go.AddComponent<TerrainOp>();
            op.m_settings = st;
            ObjectDB.instance.m_terrainOps.Add(op);
            // Lookups go by the stable hash of the prefab name. Indexer assignment replaces an
            // existing entry instead of throwing on a duplicate key.
            ObjectDB.instance.m_terrainOpsByHash[(name).GetStableHashCode()] = op;
        }

        /// Run the level op at this height.
        public static void SetHeight(Vector3 at, float y)
        {
            EnsureOps();
            Run(OpLevel, s_level, new Vector3(at.x, y, at.z));
            Ops++;
        }

        /// Run the paint op for one surface.
        public static void Paint(Vector3 at, EarthPaint p)
        {
            EnsureOps();
            // The enum is cast and clamped, so an out-of-range value uses the first or last paint
            // op and never indexes past the four-entry arrays.
            int i = Mathf.Clamp((int)p, 0, 3);
            Run(OpPaint[i], s_paint[i], at);
            Ops++;
        }

        private static void Run(string name, TerrainOp.Settings st, Vector3 at)
        {
            // Terrain edits need write access to every overlapped heightmap:
            // take ownership where another client holds it.
            var found = new List<Heightmap>();
            // The 1 m search radius covers the level radius (0.5) and paint radius (0.75), so
            // every heightmap the op can touch is claimed.
            Heightmap.FindHeightmap(at, 1f, found);
            foreach (var hm in found)
            {
                var tc = hm.GetAndCreateTerrainCompiler();
                var nv = tc != null ? tc.m_nview : null;
                // Only valid views held by another client are claimed. Views already owned, or not
                // yet valid, are left as they are.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            }

            // The settings are set on the still-inactive object, so they are
            // in place when activation triggers Awake.
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<TerrainOp>().m_settings = st;
            go.SetActive(true);
        }

        // -- the ground ------------------------------------------------------

        /// Where the ground stands unsculpted (the survey level), or the
        /// point's own height when there is no world yet (tests, menus).
        public static float BaseHeight(Vector3 p)
        {
            // With no world generator, the point's own y is used as the base.
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
        }

        /// The sculpted ground height at a point.
        public static bool Ground(Vector3 p, out float y)
        {
            return Heightmap.GetHeight(p, out y);
        }

        /// A point's target height, pulled into reach of its own base so it
        /// can always be edited to it.
        public static float Reachable(Vector3 p, float target)
        {
            float b = BaseHeight(p);
            // The 0.05 margin keeps the target strictly inside MaxEdit. For example, with base 10
            // a target of 25 becomes 17.95, and a target of -3 becomes 2.05.
            return Mathf.Clamp(target, b - MaxEdit + 0.05f, b + MaxEdit - 0.05f);
        }

        // -- polygon areas ----------------------------------------------------

        /// Is (x, z) inside the polygon? (Planes are flat, so XZ only.)
        public static bool InPolygon(List<Vector3> poly, float x, float z)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Vector3 pi = poly[i], pj = poly[j];
                // This is an even-odd ray cast along +x. Each edge straddling z toggles the
                // result. The epsilon keeps the divisor from being zero. With fewer than three
                // points, or none, this never reports inside.
                if ((pi.z > z) != (pj.z > z) &&
                    x < (pj.x - pi.x) * (z - pi.z) / (pj.z - pi.z + 1e-6f) + pi.x)
                    inside = !inside;
            }
            return inside;
        }

        /// Distance from a point to a segment, in XZ.
        public static float DistToSegmentXZ(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 ab = new Vector2(b.x - a.x, b.z - a.z), ap = new Vector2(p.x - a.x, p.z - a.z);
            // A zero-length segment uses t = 0, so the distance is measured to a.
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude);
            return (ap - ab * t).magnitude;
        }

        /// Height along an edge A->B at the point's XZ spot (A and B carry
        /// their own ground heights): a road up the slope.
        public static float AlongEdgeY(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
            float len2 = ab.sqrMagnitude;
            // A zero-length edge has no direction, so the point takes the mean of both ends.
            // Otherwise, with a.y = 2 and b.y = 6, a point projecting halfway gets 4. Points
            // beyond either end are clamped to that end's height.
            if (len2 < 1e-6f) return (a.y + b.y) * 0.5f;
            float t = Mathf.Clamp01(((p.x - a.x) * ab.x + (p.z - a.z) * ab.y) / len2);
            return Mathf.Lerp(a.y, b.y, t);
        }

        /// Distance from a point to the infinite line through two points.
        public static float DistToLineXZ(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 ab = new Vector2(b.x - a.x, b.z - a.z), ap = new Vector2(p.x - a.x, p.z - a.z);
            float len = ab.magnitude;
            if (len < 1e-4f) return ap.magnitude;
            // This is the 2D cross product divided by the length. For a = (0,0), b = (4,0) and p
            // at z = 3, the distance is 12 / 4 = 3.
            return Mathf.Abs(ab.x * ap.y - ab.y * ap.x) / len;
        }

        /// All of the owner's plans.
        public static IEnumerable<FefEarthPlan> Mine(long owner)
            => FefEarthPlan.All.Where(p => p != null && p.Valid && p.Owner == owner);

        /// <summary>
        /// This counts plans of one mode only, so each mode has its own MaxPoints or MaxPolygons
        /// allowance.
        /// </summary>
        public static int Count(long owner, EarthMode m)
            => Mine(owner).Count(p => p.Mode == m);

        /// A left click with the rod: continue polygons, place points. Returns
        /// null when nothing changed (the caller rings the rod's bell) and
        /// fills `why` with the briefing the click didn't meet - to close a
        /// polygon, walk its outline until the cursor snaps to its first
        /// corner flag and click that.
        ///
        /// `active` is the polygon the player was last working on — it keeps
        /// a polygon being drawn its next corner even where another polygon
        /// of the same kind's own corner lies nearby.
        public static FefEarthPlan Place(Player p, EarthMode mode, Vector3 at,
                                         out string why, FefEarthPlan active = null)
        {
            why = null;
            // why is always set when null is returned here and below.
            if (p == null || Plan == null) { why = "The rod isn't ready."; return null; }
            long owner = p.GetPlayerID();

            if (mode == EarthMode.Dig || mode == EarthMode.Raise)
            {
                // Dig and Raise are point modes. They stop at MaxPoints per mode, and every other
                // mode is an area.
                if (Count(owner, mode) >= MaxPoints)
                { why = "You already have " + MaxPoints + " " + ModeName(mode).ToLowerInvariant()
                          + " points - cancel one first."; return null; }
                var raised = Create(p, mode, at);
                raised.SetRadius(FefRodInput.Radius);     // a fresh point starts at your dial setting
                raised.SetAmount(FefRodInput.Amount);
                return raised;
            }

            // The active polygon wins over the first open one found, so a second unfinished area
            // of the same mode can't steal the click.
            var open = (active != null && active.Valid && active.Mode == mode
                        && active.Owner == owner && active.NeedsMore)
                     ? active
                     : Mine(owner).FirstOrDefault(x => x.Mode == mode && x.NeedsMore);
            if (open == null)
            {
                // A new area starts only when no open area of this mode exists, and the limit
                // counts finished and unfinished areas alike.
                if (Count(owner, mode) >= MaxPolygons)
                { why = "You already have " + MaxPolygons + " " + ModeName(mode).ToLowerInvariant()
                          + " areas - cancel one first."; return null; }
                var area = Create(p, mode, at);
                // Only paint areas record a surface, taken from the current dial.
                if (mode == EarthMode.Paint) area.SetPaint(FefRodInput.PaintType);
                return area;
            }

            // Still drawing the outline? A click at the first corner closes it.
            if (!open.Closed)
            {
                var pts = open.Points;
                // Closing needs at least three corners and a click within 0.6 m (XZ) of the first
                // one.
                if (pts.Count >= 3 && Utils.DistanceXZ(pts[0], at) < 0.6f)
                { open.Close(); return open; }
                var nextPoly = new List<Vector3>(pts) { at };
                // The span is checked with the new corner included, so the area never grows past
                // MaxSpan. Corners at x = 0 and x = 41 are refused.
                if (nextPoly.Max(v => v.x) - nextPoly.Min(v => v.x) > MaxSpan ||
                    nextPoly.Max(v => v.z) - nextPoly.Min(v => v.z) > MaxSpan)
                { why = "An area fits in " + MaxSpan + " x " + MaxSpan + " m."; return null; }
                open.AddPoint(at);
                return open;
            }

            // Closed - the next click picks the high edge, then the low one.
            int ei = open.NearestEdge(at);
            if (ei < 0) { why = "Click near one of the area's edges."; return null; }
            // A negative High means no high edge has been chosen yet, so this click sets it and
            // leaves the low edge unset (-1).
            if (open.High < 0) { open.SetEdges(ei, -1); return open; }   // high edge
            // High and low must be different edges.
            if (ei == open.High) { why = "That's the high edge - pick another one for the low edge."; return null; }
            open.SetEdges(open.High, ei);                                // done
            return open;
        }

        /// Create the plan prefab at a point and set up its state.
        public static FefEarthPlan Create(Player p, EarthMode mode, Vector3 at)
        {
            var go = UnityEngine.Object.Instantiate(Plan, at, Quaternion.identity);
            var fep = go.GetComponent<FefEarthPlan>();
            fep.Init(mode, p.GetPlayerID(), at);
            Created++;
            return fep;
        }

        /// Where a plan point should land: snapped to a nearby build piece's
        /// snap point or another plan's point when near, else to the grid.
        public static Vector3 Snap(Vector3 hit, bool free, long owner)
        {
            if (free) return hit;

            // Snap candidates must be closer than 0.5 m. Piece snap points are tried first, and
            // other plan points are only tried if no piece point was that close.
            float best = 0.5f;
            Vector3? target = null;

            s_pieces.Clear();
            // Only pieces within 2 m are searched, which is already wider than the 0.5 m snap
            // distance.
            Piece.GetAllPiecesInRadius(hit, 2f, s_pieces);
            foreach (var piece in s_pieces)
            {
                if (piece == null) continue;
                s_snaps.Clear();
                piece.GetSnapPoints(s_snaps);
                foreach (var t in s_snaps)
                {
                    if (t == null) continue;
                    float d = Vector3.Distance(t.position, hit);
                    if (d < best) { best = d; target = t.position; }
                }
            }
            // A snap to a build piece is counted, and it wins without checking plan points.
            if (target.HasValue) { Snapped++; return target.Value; }

            foreach (var plan in Mine(owner))
                foreach (var pt in plan.Points)
                {
                    float d = Vector3.Distance(pt, hit);
                    if (d < best) { best = d; target = pt; }
                }
            if (target.HasValue) { Snapped++; return target.Value; }

            // Grid snapping rounds x and z to the nearest 0.5 m. For example, x = 3.3 becomes 3.5
            // and z = -1.2 becomes -1.0.
            var g = new Vector3(Mathf.Round(hit.x / Grid) * Grid, hit.y, Mathf.Round(hit.z / Grid) * Grid);
            // The ground height is adopted only when it is within 1.5 m of the hit. Otherwise the
            // snapped point keeps the hit's own height.
            if (Ground(g, out float gy) && Mathf.Abs(gy - hit.y) < 1.5f) g.y = gy;
            return g;
        }

        /// <summary>
        /// These lists are shared and cleared on each Snap call, which avoids allocating per call.
        /// They hold results only during that call.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        private static readonly List<Transform> s_snaps = new List<Transform>();
    }
}
