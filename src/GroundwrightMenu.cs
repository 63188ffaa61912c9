/*
 * Builds a one-page build menu for the Groundwright rod and turns "placing" one of its pieces into
 * running a ground tool. Build clones one hoe piece per RodTool value, strips its terrain
 * components, tags it with a FefRodPiece marker and puts the clones in a copied piece table;
 * Pieces maps each tool back to its Piece. Each frame, the UpdatePlacementGhost postfix moves the
 * ghost to the snapped aim point, draws the aim ring and records the spot in FefRodInput.GhostAt.
 * The TryPlacePiece prefix then reads GhostAt and calls FefRodInput.Use in place of placing a
 * piece. Build must have run before Select can succeed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The Groundwright's own build menu - eleven pieces on ONE page. Cloned off a vanilla hoe piece
    /// (its TerrainOp and TerrainModifier components are destroyed on the clones), each carrying a
    /// FefRodPiece marker that sends a TryPlacePiece to FefRod_Place_Patch. The tool-to-piece map
    /// lives in a static dictionary.
    /// </summary>
    public static class FefRodMenu
    {
        /// <summary>
        /// Set only when Build gets all the way to the end; Select refuses to work while it is
        /// null.
        /// </summary>
        public static PieceTable Table;
        public static bool Built;
        /// <summary>
        /// Filled by Build, one entry per tool; a second Build overwrites the entries with the new
        /// clones.
        /// </summary>
        public static readonly Dictionary<RodTool, Piece> Pieces = new Dictionary<RodTool, Piece>();

        /// <summary>The TerrainOp mode a tool maps to (Paint still has to pick its EarthPaint).</summary>
        public static EarthMode ModeOf(RodTool t)
        {
            // Any tool not listed here falls to Paint, and that includes Undo and Cancel as well
            // as the four Paint tools.
            switch (t)
            {
                case RodTool.Dig: return EarthMode.Dig;
                case RodTool.Raise: return EarthMode.Raise;
                case RodTool.Level: return EarthMode.Level;
                case RodTool.Slope: return EarthMode.Slope;
                case RodTool.Clear: return EarthMode.Clear;
                default: return EarthMode.Paint;
            }
        }

        public static bool IsPaint(RodTool t)
        {
            // True for exactly the four Paint* tools; PaintOf is only meaningful when this holds.
            return t == RodTool.PaintDirt || t == RodTool.PaintPaved || t == RodTool.PaintCultivated || t == RodTool.PaintGrass;
        }

        public static EarthPaint PaintOf(RodTool t)
        {
            // Any tool other than Paved, Cultivated or Grass yields Dirt, so PaintDirt and every
            // non-paint tool land on the default.
            switch (t)
            {
                case RodTool.PaintPaved: return EarthPaint.Paved;
                case RodTool.PaintCultivated: return EarthPaint.Cultivated;
                case RodTool.PaintGrass: return EarthPaint.Grass;
                default: return EarthPaint.Dirt;
            }
        }

        /// <summary>m_name token.</summary>
        private static string Token(RodTool t)
        {
            // For example, RodTool.PaintDirt becomes "$fef_gw_paintdirt"; the leading "$" marks it
            // as a localization token.
            return "$fef_gw_" + t.ToString().ToLowerInvariant();
        }

        public static string English(RodTool t)
        {
            // The default branch supplies the Cancel text, so any tool missing from this switch
            // would also read "Cancel plan".
            switch (t)
            {
                case RodTool.Dig: return "Dig down";
                case RodTool.Raise: return "Raise ground";
                case RodTool.Level: return "Level area";
                case RodTool.Slope: return "Slope area";
                case RodTool.PaintDirt: return "Set terrain: dirt";
                case RodTool.PaintPaved: return "Set terrain: paved";
                case RodTool.PaintCultivated: return "Set terrain: cultivated";
                case RodTool.PaintGrass: return "Set terrain: grass";
                case RodTool.Clear: return "Clear debris";
                case RodTool.Undo: return "Undo last point";
                default: return "Cancel plan";
            }
        }

        /// <summary>Build the piece table once, off a copy of the hoe's table and the cultivator's
        /// table for the cultivate/grass icons.</summary>
        public static PieceTable Build(PieceTable hoeTable)
        {
            // Returns null without touching Table or Built, so a later call can still try again.
            if (hoeTable == null) { Jotunn.Logger.LogWarning("Groundwright: no hoe piece table to copy"); return null; }

            // Only entries that carry a Piece component are kept; both the template and the icon
            // lookups rely on that filter.
            var hoePieces = hoeTable.m_pieces.Where(g => g != null && g.GetComponent<Piece>() != null).ToList();

            PieceTable cultTable = null;
            try
            {
                // A missing Cultivator prefab or any exception leaves cultTable null, which gives
                // an empty list, and the two cultivator icons then fall back to drawn art.
                cultTable = PrefabManager.Cache.GetPrefab<GameObject>("Cultivator")
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            }
            catch { }
            var cultPieces = cultTable != null
                ? cultTable.m_pieces.Where(g => g != null && g.GetComponent<Piece>() != null).ToList()
                : new List<GameObject>();

            // Does a case-insensitive substring match on the prefab name and returns the first hit
            // in table order; for example, {"mud_road","level"} matches whichever name comes first
            // that contains either part.
            GameObject Find(List<GameObject> q, string[] parts) =>
                q.FirstOrDefault(g => parts.Any(pt => g.name.IndexOf(pt, System.StringComparison.OrdinalIgnoreCase) >= 0));

            Sprite IconOf(GameObject g) => g != null ? g.GetComponent<Piece>().m_icon : null;
            // Returns the first inventory icon of an item prefab, or null when the prefab is
            // missing, has no icons, or the lookup throws.
            Sprite ItemIcon(string prefab)
            {
                try
                {
                    var item = PrefabManager.Cache.GetPrefab<GameObject>(prefab)?.GetComponent<ItemDrop>();
                    return item != null && item.m_itemData.m_shared.m_icons.Length > 0 ? item.m_itemData.m_shared.m_icons[0] : null;
                }
                catch { return null; }
            }

            // Template: a piece that carries a CircleProjector ghost ring, else the first one
            GameObject template = hoePieces.FirstOrDefault(g => g.GetComponentInChildren<CircleProjector>(true) != null)
                              ?? hoePieces.FirstOrDefault();
            // This is reached only when no hoe entry carries a Piece component.
            if (template == null)
            {
                Jotunn.Logger.LogWarning("Groundwright: the hoe has no pieces to copy");
                return null;
            }

            // Icons: the hoe's own menu icons where they fit, drawn ones for the rest
            var hoe = hoePieces;
            // Each entry tries a real game icon first and uses ?? to fall back to FefRodIcons art;
            // Slope, Undo and Cancel are always drawn.
            var icons = new Dictionary<RodTool, Sprite>
            {
                { RodTool.Dig, ItemIcon("PickaxeAntler") ?? FefRodIcons.Make(RodTool.Dig) },
                { RodTool.Raise, IconOf(Find(hoe, new[] { "raise" })) ?? FefRodIcons.Make(RodTool.Raise) },
                { RodTool.Level, IconOf(Find(hoe, new[] { "mud_road", "level" })) ?? FefRodIcons.Make(RodTool.Level) },
                { RodTool.Slope, FefRodIcons.Make(RodTool.Slope) },
                { RodTool.PaintDirt, IconOf(Find(hoe, new[] { "path" })) ?? FefRodIcons.Make(RodTool.PaintDirt) },
                { RodTool.PaintPaved, IconOf(Find(hoe, new[] { "paved" })) ?? FefRodIcons.Make(RodTool.PaintPaved) },
                { RodTool.PaintCultivated, IconOf(Find(cultPieces, new[] { "cultivate" })) ?? FefRodIcons.Make(RodTool.PaintCultivated) },
                { RodTool.PaintGrass, IconOf(Find(cultPieces, new[] { "replant", "grass" })) ?? FefRodIcons.Make(RodTool.PaintGrass) },
                { RodTool.Clear, ItemIcon("AxeStone") ?? FefRodIcons.Make(RodTool.Clear) },
                { RodTool.Undo, FefRodIcons.Make(RodTool.Undo) },
                { RodTool.Cancel, FefRodIcons.Make(RodTool.Cancel) },
            };

            var english = new Dictionary<string, string>();
            var pieces = new List<GameObject>();
            // One clone is made per enum value, and icons[t] below expects every value to have an
            // entry in the dictionary above.
            foreach (RodTool t in System.Enum.GetValues(typeof(RodTool)))
            {
                // The prefab name comes from the enum name, for example "FEF_GW_Dig"; a tool whose
                // clone fails is simply left out of the menu.
                var clone = PrefabManager.Instance.CreateClonedPrefab("FEF_GW_" + t, template);
                if (clone == null) continue;
                // The clones keep no hoe terrain op or modifier, so the terrain work is left to
                // FefRodInput.Use; DestroyImmediate removes them at once, before the Piece is
                // configured.
                foreach (var op in clone.GetComponentsInChildren<TerrainOp>(true)) Object.DestroyImmediate(op);
                foreach (var mod in clone.GetComponentsInChildren<TerrainModifier>(true)) Object.DestroyImmediate(mod);

                var piece = clone.GetComponent<Piece>();
                piece.m_name = Token(t);
                piece.m_description = "";
                piece.m_icon = icons[t];
                // An empty requirement list and no crafting station let every tool be selected for
                // free, anywhere.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_craftingStation = null;
                piece.m_canRotate = true;
                piece.m_randomInitBuildRotation = false;
                piece.m_repairPiece = false;
                piece.m_removePiece = false;
                piece.m_cultivatedGroundOnly = false;
                piece.m_enabled = true;
                // This marker is the link back from a selected piece or ghost to its tool;
                // Selected, the ghost patch and the place patch all look for it.
                clone.AddComponent<FefRodPiece>().Tool = t;

                Pieces[t] = piece;
                pieces.Add(clone);
                // Substring(1) drops the "$", so "$fef_gw_dig" is registered as the key
                // "fef_gw_dig".
                english[Token(t).Substring(1)] = English(t);
            }
            // If registration fails, the exception is swallowed and the menu shows the raw tokens.
            try { FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), english); }
            catch { }

            // One page, no categories
            var tableGo = PrefabManager.Instance.CreateClonedPrefab("FEF_GroundwrightPieceTable", hoeTable.gameObject);
            // The table is a clone of the hoe's table, so the hoe's own menu is not changed by the
            // settings below.
            var table = tableGo.GetComponent<PieceTable>();
            // Only the clones are listed, and with empty categories the menu has a single
            // unlabelled page.
            table.m_pieces = pieces;
            table.m_categories = new List<Piece.PieceCategory>();
            table.m_categoryLabels = new List<string>();
            table.m_canRemovePieces = false;
            table.m_canRemoveFeasts = false;
            table.m_skill = Skills.SkillType.None;      // tiling ground is not a skill
            Table = table;
            Built = true;
            return table;
        }

        /// <summary>Current selected rod tool, or null when the placement tool is not the rod.</summary>
        public static RodTool? Selected(Player p)
        {
            // Null unless a player is holding the rod in place mode; a selected piece without the
            // marker also yields null.
            if (p == null || !FefGroundwright.Holding(p) || !p.InPlaceMode()) return null;
            var sel = p.GetSelectedPiece();
            var marker = sel != null ? sel.GetComponent<FefRodPiece>() : null;
            return marker != null ? (RodTool?)marker.Tool : null;
        }

        /// <summary>Select a rod piece in the menu; only works in place mode.</summary>
        public static bool Select(Player p, RodTool t)
        {
            Piece piece;
            // Fails before Build has succeeded or for a tool whose clone was skipped.
            if (p == null || Table == null || !Pieces.TryGetValue(t, out piece)) return false;
            if (!p.InPlaceMode()) return false;
            return p.SetSelectedPiece(piece);
        }
    }

    /// <summary>Places the ghost at the aim point while a Groundwright tool is held in place mode and
    /// draws the working area as a ring on the ground. Client-side and cosmetic only.</summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class FefRod_Ghost_Patch
    {
        /// <summary>
        /// Runs after the game has positioned its ghost, then overrides it, but only for the local
        /// player and only when the ghost is one of the rod's pieces.
        /// </summary>
        static void Postfix(Player __instance)
        {
            var ghost = __instance.m_placementGhost;
            if (ghost == null || __instance != Player.m_localPlayer) return;
            var marker = ghost.GetComponent<FefRodPiece>();
            if (marker == null) return;

            if (!__instance.InPlaceMode() || !FefGroundwright.Holding(__instance))
            {
                // Clearing GhostAt makes the place patch refuse to act, so a stale point from an
                // earlier frame can't be used.
                FefRodInput.GhostAt = null;      // the tool input also requires place mode
                return;
            }

            var aim = FefRodInput.Aim(__instance);
            if (aim == null)
            {
                ghost.SetActive(false);
                // With no aim point the ghost is hidden and the status is set to NoRayHits, and
                // GhostAt is cleared to match.
                __instance.m_placementStatus = Player.PlacementStatus.NoRayHits;
                FefRodInput.GhostAt = null;
                return;
            }
            // Undo/Cancel take the raw aim point; the other tools snap
            var at = (marker.Tool == RodTool.Undo || marker.Tool == RodTool.Cancel)
                ? aim.Value : FefGroundwright.Snap(aim.Value, FefRodInput.FreePlace, __instance.GetPlayerID());

            // Only switches the ghost on if it is off, so an active ghost isn't toggled every
            // frame.
            if (!ghost.activeSelf) ghost.SetActive(true);
            ghost.transform.SetPositionAndRotation(at, Quaternion.identity);
            // The rod's own aim check replaces the game's placement rules, so the ghost is always
            // marked valid once an aim point exists.
            __instance.m_placementStatus = Player.PlacementStatus.Valid;
            try { __instance.SetPlacementGhostValid(true); } catch { }
            // The game's own placement marker is hidden; the aim ring drawn below takes its place.
            if (__instance.m_placementMarkerInstance != null)
                __instance.m_placementMarkerInstance.SetActive(false);

            // Dig/Raise ring at the tool's reach, a small ring for the rest
            var proj = ghost.GetComponentInChildren<CircleProjector>();
            // Dig and Raise show their real working radius, FefRodInput.Radius; every other tool
            // gets a fixed 0.35 m marker.
            float r = marker.Tool == RodTool.Undo || marker.Tool == RodTool.Cancel
                ? 0.35f
                : (marker.Tool == RodTool.Dig || marker.Tool == RodTool.Raise) ? FefRodInput.Radius : 0.35f;
            if (proj != null) proj.m_radius = r;

            // Show runs every frame but only retraces the circle when the point, radius or tool
            // has changed.
            FefRodAimRing.Show(ghost, at, r, marker.Tool);

            // The place patch reads this point when the player clicks, so it always holds the last
            // snapped position that was shown.
            FefRodInput.GhostAt = at;
        }
    }

    /// <summary>Placing the ghost IS the tool action: the rod's pieces never get placed, the selected
    /// tool runs at the ghost position instead.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class FefRod_Place_Patch
    {
        /// <summary>
        /// Returning false skips the game's TryPlacePiece, so no rod piece is ever built; any other
        /// piece returns true and is placed normally.
        /// </summary>
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var marker = piece != null ? piece.GetComponent<FefRodPiece>() : null;
            if (marker == null) return true;

            // Preset to false so every early exit reports that nothing was placed.
            __result = false;
            if (__instance != Player.m_localPlayer) return false;
            var at = FefRodInput.GhostAt;
            // GhostAt is null whenever the ghost patch found no aim point or the rod is not held
            // in place mode.
            if (at == null) { FefRodInput.Say("Point the rod at the ground within 30 m."); return false; }

            // The result reported to the game is whether the tool action succeeded, and only a
            // success plays the swing.
            __result = FefRodInput.Use(__instance, marker.Tool, at.Value);
            if (__result)
            {
                // Swing the tool like the hoe/hammer it is
                try
                {
                    // The swing uses the right-hand item's attack animation trigger; if there is
                    // no item or a call throws, the exception is swallowed and only the animation
                    // is lost.
                    var item = __instance.GetRightItem();
                    __instance.FaceLookDirection();
                    __instance.m_zanim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
                }
                catch { }
            }
            return false;
        }
    }

    /// <summary>The aim ring: a LineRenderer circle traced along the ground at the work site, plus a
    /// short post at its centre.</summary>
    public static class FefRodAimRing
    {
        public static void Show(GameObject ghost, Vector3 at, float r, RodTool tool)
        {
            // The ring object is kept as a child of the ghost, so it is built once per ghost and
            // reused on later frames.
            var parent = ghost.transform.Find("fef_aim_ring");
            LineRenderer ring, pillar;
            if (parent == null)
            {
                var go = new GameObject("fef_aim_ring");
                go.transform.SetParent(ghost.transform, false);
                ring = Make(go, "ring");
                pillar = Make(go, "post");
                // New renderers start empty, and resetting s_lastR makes sure the check below
                // can't skip tracing them.
                s_lastR = -1f;      // new renderers - force a re-trace
            }
            else
            {
                // The child names must match the names Make gives them, "ring" and "post".
                ring = parent.Find("ring").GetComponent<LineRenderer>();
                pillar = parent.Find("post").GetComponent<LineRenderer>();
            }
            // Exposed for debugging only; nothing in this class reads it.
            Ring = ring;

            // Re-trace only when the inputs change
            var cd = at - s_lastAt;
            // The cache is skipped unless the centre moved less than 0.02 m (0.02 squared is
            // 0.0004), the radius changed by less than 0.001 and the tool is the same.
            if (cd.sqrMagnitude < 0.0004f && Mathf.Abs(r - s_lastR) < 0.001f && tool == s_lastTool && ring.positionCount > 0) return;
            s_lastAt = at; s_lastR = r; s_lastTool = tool;
            Draws++;

            // Dig red, Raise green, Cancel deep red, the rest white
            var col = tool == RodTool.Dig ? new Color(1f, 0.35f, 0.2f, 0.95f)
                    : tool == RodTool.Raise ? new Color(0.35f, 1f, 0.4f, 0.95f)
                    : tool == RodTool.Cancel ? new Color(1f, 0.15f, 0.1f, 0.95f)
                    : new Color(1f, 1f, 1f, 0.9f);
            // Segment count is about ten per metre of radius, kept between 16 and 120: r = 0.35
            // gives 4, raised to 16; r = 5 gives 50; r = 20 gives 200, cut to 120.
            int n = Mathf.Clamp(Mathf.RoundToInt(r * 10f), 16, 120);
            // There are n + 1 points because the last point sits at 2π, on top of the first, which
            // closes the loop.
            var pts = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float ang = i * Mathf.PI * 2f / n;
                var world = at + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                // Each point follows the ground, but a ground height more than 3 m from the
                // centre's height, or no hit, falls back to at.y; every point is lifted 0.08 m so
                // the line sits above the surface.
                float gy = FefGroundwright.Ground(world, out var g) && Mathf.Abs(g - at.y) < 3f ? g : at.y;
                pts[i] = new Vector3(world.x, gy + 0.08f, world.z);
            }
            ring.startColor = ring.endColor = col;
            ring.positionCount = pts.Length;
            ring.SetPositions(pts);

            pillar.startColor = pillar.endColor = col;
            pillar.positionCount = 2;
            // The post is a vertical line from 0.02 m to 0.7 m above the centre.
            pillar.SetPositions(new[] { at + Vector3.up * 0.02f, at + Vector3.up * 0.7f });
        }

        private static LineRenderer Make(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // A single material is shared by every renderer and made on first use; Sprites/Default
            // is tried first, then Unlit/Color.
            if (s_mat == null) s_mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            lr.material = s_mat;
            // World space is needed because Show writes world coordinates, not offsets from the
            // ghost.
            lr.useWorldSpace = true;
            lr.startWidth = lr.endWidth = name == "ring" ? 0.07f : 0.05f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            return lr;
        }
        private static UnityEngine.Material s_mat;
        /// <summary>
        /// Set far below any real point so the first Show call can't match the cache.
        /// </summary>
        private static UnityEngine.Vector3 s_lastAt = new UnityEngine.Vector3(0, -99999, 0);
        public static int Draws;                // debug: trace calls
        public static LineRenderer Ring;        // debug: the ground ring
        /// <summary>
        /// A negative radius never matches a real one, which forces a trace.
        /// </summary>
        private static float s_lastR = -1f;
        private static RodTool s_lastTool;
    }

    /// <summary>64 px drawn tool art for the rod's pieces. Drawing touches no assets.</summary>
    public static class FefRodIcons
    {
        /// <summary>
        /// Icon side length in pixels; the texture, the pixel array and the sprite rectangle all
        /// use it.
        /// </summary>
        private const int S = 64;
        public static Sprite Make(RodTool t)
        {
            // The array starts as all-zero colours, which are fully transparent, so only the drawn
            // strokes and fills are visible.
            var px = new UnityEngine.Color[S * S];
            void Dot(float x, float y, float r, UnityEngine.Color n)
            {
                // Scans the square of pixels around a soft disc of radius r and blends each one
                // toward colour n.
                for (int yy = Mathf.FloorToInt(y - r); yy <= Mathf.CeilToInt(y + r); yy++)
                    for (int xx = Mathf.FloorToInt(x - r); xx <= Mathf.CeilToInt(x + r); xx++)
                    {
                        if (xx < 0 || yy < 0 || xx >= S || yy >= S) continue;
                        float d = Mathf.Sqrt((xx - x) * (xx - x) + (yy - y) * (yy - y));
                        // The coverage fades over one pixel at the edge: at d = r, a = 0.5, and at
                        // d = r + 0.5 it reaches 0.
                        float a = Mathf.Clamp01(r + 0.5f - d);
                        if (a <= 0) continue;
                        var b = px[yy * S + xx];
                        px[yy * S + xx] = UnityEngine.Color.Lerp(b, new UnityEngine.Color(n.r, n.g, n.b, 1), a * n.a);
                        // Alpha only ever rises, so drawing over a pixel never makes it more
                        // transparent.
                        px[yy * S + xx].a = Mathf.Max(b.a, a * n.a);
                    }
            }
            void Line(float x0, float y0, float x1, float y1, float w, UnityEngine.Color n)
            {
                // Dots are spaced half a pixel apart along the longer axis; for example,
                // Line(14,14,50,50) has 36 × 2 + 1 = 73 steps.
                int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0)) * 2f) + 1;
                for (int i = 0; i <= steps; i++)
                {
                    float u = (float)i / steps;
                    Dot(Mathf.Lerp(x0, x1, u), Mathf.Lerp(y0, y1, u), w, n);
                }
            }
            // point-in-polygon fill (icon space, y up)
            void Fill(UnityEngine.Vector2[] poly, UnityEngine.Color n)
            {
                // Even-odd ray test at each pixel centre, +0.5; every edge the ray crosses flips
                // inside, and inside pixels are overwritten, not blended.
                for (int yy = 0; yy < S; yy++)
                    for (int xx = 0; xx < S; xx++)
                    {
                        bool inside = false;
                        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                        {
                            var a = poly[i]; var b = poly[j];
                            if ((a.y > yy + 0.5f) != (b.y > yy + 0.5f)
                                && (xx + 0.5f) < (b.x - a.x) * (yy + 0.5f - a.y) / (b.y - a.y) + a.x) inside = !inside;
                        }
                        if (inside) px[yy * S + xx] = n;
                    }
            }

            var ink = new UnityEngine.Color(0.12f, 0.08f, 0.05f, 1f);
            var wood = new UnityEngine.Color(0.55f, 0.38f, 0.2f, 1f);
            var grass = new UnityEngine.Color(0.35f, 0.65f, 0.25f, 1f);
            var cream = new UnityEngine.Color(0.93f, 0.88f, 0.75f, 1f);
            var red = new UnityEngine.Color(0.85f, 0.15f, 0.12f, 1f);

            switch (t)
            {
                case RodTool.Slope:
                    // a graded ramp: tilted earth tile
                    Fill(new[] { new UnityEngine.Vector2(6, 10), new UnityEngine.Vector2(58, 10), new UnityEngine.Vector2(58, 50), new UnityEngine.Vector2(6, 18) }, wood);
                    Line(6, 18, 58, 50, 2.5f, grass); Line(6, 10, 58, 10, 1.5f, ink); Line(58, 10, 58, 50, 1.5f, ink);
                    Line(18, 34, 40, 48, 1.6f, cream); Line(40, 48, 33, 49, 1.6f, cream); Line(40, 48, 36, 42, 1.6f, cream);   // mini arrow along the slope
                    break;
                case RodTool.Undo:
                    // a circular back-arrow
                    for (int i = 0; i <= 40; i++) { float a = Mathf.Lerp(-0.9f, 3.4f, i / 40f); Dot(34 + Mathf.Cos(a) * 17, 30 + Mathf.Sin(a) * 17, 3.6f, ink); }
                    for (int i = 0; i <= 40; i++) { float a = Mathf.Lerp(-0.9f, 3.4f, i / 40f); Dot(34 + Mathf.Cos(a) * 17, 30 + Mathf.Sin(a) * 17, 2.4f, cream); }
                    // arrow head at the end of the arc
                    float ha = Mathf.Cos(3.4f) * 17 + 34, hb = Mathf.Sin(3.4f) * 17 + 30;
                    Fill(new[] { new UnityEngine.Vector2(ha - 9, hb + 4), new UnityEngine.Vector2(ha + 9, hb + 4), new UnityEngine.Vector2(ha, hb - 10) }, cream);
                    Line(ha - 9, hb + 4, ha + 9, hb + 4, 1f, ink); Line(ha + 9, hb + 4, ha, hb - 10, 1f, ink); Line(ha, hb - 10, ha - 9, hb + 4, 1f, ink);
                    break;
                case RodTool.Cancel:
                    // The wider dark strokes go first and the narrower red ones on top, which
                    // leaves a 2 px dark border.
                    Line(14, 14, 50, 50, 6.5f, ink); Line(14, 50, 50, 14, 6.5f, ink);
                    Line(14, 14, 50, 50, 4.5f, red); Line(14, 50, 50, 14, 4.5f, red);
                    break;
                default:
                    // a plain flat earth tile
                    Fill(new[] { new UnityEngine.Vector2(8, 12), new UnityEngine.Vector2(56, 12), new UnityEngine.Vector2(56, 30), new UnityEngine.Vector2(8, 30) }, wood);
                    Line(8, 30, 56, 30, 2.5f, grass);
                    Line(32, 34, 32, 56, 2.5f, cream);
                    break;
            }

            // No mipmaps are made; the texture name carries the tool name.
            var tex = new UnityEngine.Texture2D(S, S, UnityEngine.TextureFormat.RGBA32, false) { name = "fef_gw_" + t };
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px); tex.Apply();
            // Pivot is the centre, at 100 pixels per unit, so the sprite is 0.64 units across.
            return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
