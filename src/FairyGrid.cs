using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Folk Hero: a planting grid. With a plant selected on the cultivator,
    /// the arrow keys grow or shrink the grid by a column or a row — the whole grid follows the ghost,
    /// snapped to the crops already in the ground. Green cells plant; a red
    /// ghost shows the crop won't fit there (cultivated, unwarded, room to
    /// grow, seeds to spare). Normal planting is untouched. The size is kept with the character.</summary>
    public static class FefPlantGrid
    {
        public const string SizeKey = "fef_bg_gridsize";                       // "4x3" = cols x rows
        /// <summary>How big a Folk Hero planting grid can get. Default 12.</summary>
        public static ConfigEntry<int> MaxSize;
        /// <summary>The stamina cost of each extra cell, as a fraction of the normal
        /// build stamina.</summary>
        public const float ExtraStaminaFactor = 0.2f;
        public static Vector3 LastOrigin;               // the patch just aimed at
        public static ConfigEntry<KeyboardShortcut> MoreCols, FewerCols, MoreRows, FewerRows;

        public static void Init(ConfigFile cfg)
        {
            MaxSize = cfg.Bind("2 Classes", "FolkHeroGridMax", 12,
                FairyRacePlugin.AdminOnly(
                "Folk Hero grid planting: the most columns or rows a planting grid can have."));
            MoreCols  = FefHotkeys.Bind(cfg, "PlantingGridMoreColumns",
                new KeyboardShortcut(KeyCode.RightArrow),
                "Folk Hero grid planting: one more column (while a plant is selected on the cultivator).",
                "FairyBackgrounds.GridMoreColumnsKey");
            FewerCols = FefHotkeys.Bind(cfg, "PlantingGridFewerColumns",
                new KeyboardShortcut(KeyCode.LeftArrow),
                "Folk Hero grid planting: one column fewer.",
                "FairyBackgrounds.GridFewerColumnsKey");
            MoreRows  = FefHotkeys.Bind(cfg, "PlantingGridMoreRows",
                new KeyboardShortcut(KeyCode.UpArrow),
                "Folk Hero grid planting: one more row.",
                "FairyBackgrounds.GridMoreRowsKey");
            FewerRows = FefHotkeys.Bind(cfg, "PlantingGridFewerRows",
                new KeyboardShortcut(KeyCode.DownArrow),
                "Folk Hero grid planting: one row fewer.",
                "FairyBackgrounds.GridFewerRowsKey");
        }

        public static void Size(Player p, out int cols, out int rows)
        {
            cols = rows = 1;
            // Anything that isn't two parts on 'x' leaves 1x1; a failed number parses to 0 and is
            // clamped to 1 below.
            var s = CD.Get(p, SizeKey, "1x1").Split('x');
            if (s.Length == 2) { int.TryParse(s[0], out cols); int.TryParse(s[1], out rows); }
            // The cap never falls below 1, and is 12 before Init has bound the setting.
            int cap = Mathf.Max(1, MaxSize != null ? MaxSize.Value : 12);
            cols = Mathf.Clamp(cols, 1, cap); rows = Mathf.Clamp(rows, 1, cap);
        }
        public static void SetSize(Player p, int cols, int rows)
        {
            int cap = Mathf.Max(1, MaxSize != null ? MaxSize.Value : 12);
            CD.Set(p, SizeKey, Mathf.Clamp(cols, 1, cap) + "x" + Mathf.Clamp(rows, 1, cap));
        }
        public static string SizeText(Player p) { int c, r; Size(p, out c, out r); return $"{c}x{r}"; }

        /// <summary>True while the cultivator has a plant selected for placing.</summary>
        public static bool Active(Player p, out GameObject ghost)
        {
            ghost = null;
            if (p == null || p != Player.m_localPlayer || !FairyBackgrounds.Is(p, "FolkHero")
                || !FefBackgroundFeatures.GridOn(p)) return false;
            ghost = p.m_placementGhost;
            return ghost != null && ghost.activeSelf && ghost.GetComponent<Plant>() != null;
        }

        /// <summary>Grid spacing: the tuning value, doubled for our berry bushes.</summary>
        public static float Step(Piece piece)
        {
            // Step is never under 0.25, whatever the tuning value holds.
            float s = Mathf.Max(0.25f, FefBackgroundFeatures.GridStep.Value);
            if (piece != null && FefFolkHeroPlants.IsOurs(piece) && piece.gameObject.name.Contains("berry"))
                s *= 2f;
            return s;
        }

        /// <summary>Grid axes: snapped to the nearest turn of 90 degrees, so the grid
        /// steps in the same directions with every plant in it — placed or held.</summary>
        public static void Axes(Player p, out Vector3 fwd, out Vector3 right)
        {
            Vector3 l = p.GetLookDir(); l.y = 0f;
            if (l.sqrMagnitude < 0.001f) l = p.transform.forward;
            // The larger horizontal component wins, so a look of (0.6, 0, 0.8) gives fwd (0, 0,
            // 1).
            fwd = Mathf.Abs(l.x) > Mathf.Abs(l.z)
                ? new Vector3(Mathf.Sign(l.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(l.z));
            // Cross(up, fwd) for fwd (0,0,1) gives (1,0,0), so columns run to the player's right.
            right = Vector3.Cross(Vector3.up, fwd);   // a right-handed ninety degrees from fwd
        }

        /// <summary>The point dropped to the ground height there, when the zone
        /// system knows it.</summary>
        public static Vector3 Ground(Vector3 v)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(v, out float g))
                v.y = g;
            return v;
        }

        /// <summary>Slides the aimed position onto the lattice of the nearest plant
        /// already in the ground that sits in step with another crop nearby.
        /// No such plant: the position stays exactly where it was.</summary>
        public static Vector3 Snap(Vector3 pos, float step)
        {
            // Cleared first so a caller never reads the anchor state of an earlier call.
            LastSnapAnchored = false;      // no plant near: the plain aimed position
            float reach = step * 2.5f;                      // how far the anchor can sit from the aim
            var crops = s_snapCrops;
            crops.Clear();
            s_near.Clear();
            // The search radius reaches two steps past the anchor reach, so OnLattice can find the
            // anchor's neighbours too.
            Piece.GetAllPiecesInRadius(pos, reach + step * 2f, s_near);
            foreach (var q in s_near)
                if (q != null && q.m_nview != null && q.m_nview.IsValid() && q.GetComponent<Plant>() != null)
                    crops.Add(q.transform.position);
            /* Grown crops are pickables, not pieces: find them by their colliders,
             * on cultivated ground only. */
            if (s_plantMask == 0)
                s_plantMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "item");
            {
                int n = Physics.OverlapSphereNonAlloc(pos, reach + step * 2f, s_snapHits, s_plantMask);
                for (int i = 0; i < n; i++)
                {
                    if (s_snapHits[i] == null) continue;
                    var b = s_snapHits[i].GetComponentInParent<Pickable>();
                    if (b == null || b.m_nview == null || !b.m_nview.IsValid()) continue;
                    var hm = Heightmap.FindHeightmap(b.transform.position);
                    // Only pickables on cultivated ground count, and positions already found as
                    // pieces are not added twice.
                    if (hm != null && hm.IsCultivated(b.transform.position) && !crops.Contains(b.transform.position))
                        crops.Add(b.transform.position);
                }
            }
            // Starts at the reach squared, so a crop farther than 2.5 steps can never become the
            // anchor.
            float best = reach * reach;
            Vector3 origin = Vector3.zero;
            bool found = false;
            foreach (var c in crops)
            {
                Vector3 off = c - pos; off.y = 0f;
                if (off.sqrMagnitude >= best) continue;              // not nearer than the best so far
                // A lone crop is no anchor; it must line up with another, so one stray plant
                // doesn't shift the grid.
                if (!OnLattice(c, crops, step)) continue;
                best = off.sqrMagnitude;
                origin = c;
                found = true;
            }
            if (!found) return pos;                                  // no plant nearby: aim as aimed
            LastSnapAnchored = true;                                 // the offset below is a real anchor
            /* Round each axis offset from the anchor to whole steps, so the grid
             * runs through the plants already there. */
            return Ground(new Vector3(
                origin.x + Mathf.Round((pos.x - origin.x) / step) * step,
                pos.y,
                origin.z + Mathf.Round((pos.z - origin.z) / step) * step));
        }

        /// <summary>True when the last Snap found a plant to line the grid up with.</summary>
        public static bool LastSnapAnchored;
        /// <summary>True when some other crop, one to about three steps away, sits a
        /// whole number of steps from a along both axes.</summary>
        public static bool OnLattice(Vector3 a, List<Vector3> crops, float step)
        {
            foreach (var c in crops)
            {
                Vector3 d = c - a; d.y = 0f;
                // Only neighbours about 0.9 to 3.1 steps away count (square roots of 0.8 and 9.5),
                // which leaves out the crop itself.
                if (d.sqrMagnitude < step * step * 0.8f || d.sqrMagnitude > (step * step * 9.5f)) continue;
                float i = d.x / step, k = d.z / step;
                // Within 0.08 of a whole step on both axes; with a step of 1 a neighbour at (2.05,
                // 0.97) passes.
                if (Mathf.Abs(i - Mathf.Round(i)) < 0.08f && Mathf.Abs(k - Mathf.Round(k)) < 0.08f)
                    return true;
            }
            return false;
        }

        /// <summary>The cells other than the pointed-at one, ground-snapped.</summary>
        public static List<Vector3> ExtraCells(Player p, Vector3 origin, float step)
        {
            Size(p, out int cols, out int rows);
            Axes(p, out var fwd, out var right);
            var cells = new List<Vector3>();
            FillCells(cells, origin, step, cols, rows, fwd, right);
            return cells;
        }

        static void FillCells(List<Vector3> r, Vector3 origin, float step,
            int cols, int rows, Vector3 fwd, Vector3 right)
        {
            r.Clear();
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // Cell (0,0) is the ghost itself, so a 1x1 grid gives no extra cells.
                    if (row == 0 && col == 0) continue;     // the pointed-at cell is the ghost
                    r.Add(Ground(origin + right * (col * step) + fwd * (row * step)));
                }
        }

        /// <summary>True when the cell can take the crop.</summary>
        public static bool CellOk(Piece piece, Vector3 pos, float step) => WhyNot(piece, pos, step) == null;

        /// <summary>Why that cell can't take the crop, or null if it can: ground not
        /// cultivated, a no-build location, a ward, or something in the way.</summary>
        public static string WhyNot(Piece piece, Vector3 pos, float step)
        {
            if (piece.m_cultivatedGroundOnly)
            {
                var hm = Heightmap.FindHeightmap(pos);
                if (hm == null || !hm.IsCultivated(pos)) return "not cultivated";
            }
            if (Location.IsInsideNoBuildLocation(pos)) return "no-build location";
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return "warded";
            var vintPlant = piece.GetComponent<Plant>();
            // Clear radius is 90% of the plant's grow radius, at least 0.3 and under one step, so
            // neighbouring grid cells never block each other.
            float radius = Mathf.Min(
                Mathf.Max(0.3f, vintPlant != null ? vintPlant.m_growRadius * 0.9f : 0.3f),
                step * 0.95f);
            s_near.Clear();
            Piece.GetAllPiecesInRadius(pos, radius, s_near);
            Piece tooClose = null;
            for (int j = 0; j < s_near.Count; j++)
                if (s_near[j] != null && s_near[j].GetComponent<Plant>() != null)
                { tooClose = s_near[j]; break; }
            if (tooClose != null) return "plant there: " + tooClose.name;

            /* A spot waiting to regrow counts as planted. */
            var claim = FefRegrowMarkers.At(pos, Mathf.Max(radius, 0.4f));
            if (claim != null) return "plant there: regrowing " + claim.name;
            if (s_plantMask == 0)
                s_plantMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "item");
            if (s_ghostLayer == -2) s_ghostLayer = LayerMask.NameToLayer("ghost");
            int ghostLayer = s_ghostLayer;              // our own Folk Hero ghosts
            int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 0.2f, radius, s_whyHits, s_plantMask);
            for (int i = 0; i < n; i++)
            {
                var c = s_whyHits[i];
                // The ghost layer is skipped so the held ghost and the preview copies never count
                // as obstacles.
                if (c == null || c.gameObject.layer == ghostLayer) continue;
                if (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null)
                    return "plant there: " + c.transform.root.name;
                // Dropped items and characters are ignored; anything else solid leaves no room.
                if (c.GetComponentInParent<ItemDrop>() != null || c.GetComponentInParent<Character>() != null) continue;
                return "no room: " + c.transform.root.name;
            }
            return null;
        }

        /// <summary>How many grid cells the seeds in the backpack cover.</summary>
        public static int Affordable(Player p, Piece piece, int alreadyOwed)
        {
            // Free building returns a large count so the seed limit never binds.
            if (p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return 9999;
            int afford = 9999;
            // CraftScope is raised around the count and always lowered again in finally, even if
            // counting throws.
            FairyBagOfHolding.CraftScope++;
            try
            {
                foreach (var req in piece.m_resources)
                {
                    if (req?.m_resItem == null || req.m_amount <= 0) continue;
                    int have = p.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
                    afford = Mathf.Min(afford, have / req.m_amount);
                }
            }
            finally { FairyBagOfHolding.CraftScope--; }
            // Never negative: seeds for fewer than alreadyOwed give 0.
            return Mathf.Max(0, afford - alreadyOwed);
        }

        static int s_plantMask;
        static readonly Collider[] s_snapHits = new Collider[64];       // crops found around the aim
        static readonly List<Vector3> s_snapCrops = new List<Vector3>();
        static readonly List<Piece> s_near = new List<Piece>();           // reused; no per-frame allocation
        static readonly Collider[] s_whyHits = new Collider[128];    // WhyNot's own read
        static int s_ghostLayer = -2;          // LayerMask.NameToLayer("ghost"), cached
        static readonly List<GameObject> s_previews = new List<GameObject>();          // one per extra cell
        static readonly List<Vector3> s_pvCells = new List<Vector3>();                 // the preview grid's cells
        static int s_pvCols = -1, s_pvRows = -1;          // the size the previews were built for
        static GameObject s_previewSource;
        static Vector3 s_pvOrigin, s_pvFwd;
        static Quaternion s_pvRot;
        static float s_pvStep, s_pvNextCheck;
        static bool s_pvValid;
        static Piece s_pvPiece;
        static readonly List<Vector3> s_snapCells = new List<Vector3>();   // the grid the green cells belong to
        static readonly List<bool> s_snapOk = new List<bool>();
        static Vector3 s_snapOrigin;
        static Quaternion s_snapRot;
        static Piece s_snapPiece;
        static bool s_snapValid;

        /// <summary>How many preview ghosts are shown.</summary>
        public static int PreviewCount => s_previews.Count;
        public static void ClearPreviews()
        {
            foreach (var g in s_previews) if (g != null) UnityEngine.Object.Destroy(g);
            s_previews.Clear(); s_snapValid = false; s_previewSource = null; s_pvCols = -1;
        }

        /// <summary>The cells the last preview check found plantable.</summary>
        public static List<Vector3> GreenCells()
        {
            var r = new List<Vector3>();
            for (int i = 0; i < s_snapCells.Count; i++) if (s_snapOk[i]) r.Add(s_snapCells[i]);
            return r;
        }
        /// <summary>Set by PlantRest: true when the grid it planted was the one just
        /// shown (same plant, origin, rotation and size), so those cells were checked.</summary>
        public static bool LastFromPreview;
        /// <summary>Shows a copy of the ghost at every other grid cell, tinted red where
        /// a plant wouldn't take. The cells are checked at most ten times a second.</summary>
        public static void UpdatePreviews(Player p, GameObject ghost, Piece piece, float step, bool originValid)
        {
            Size(p, out int cols, out int rows);
            Axes(p, out var fwd, out var right);
            var pos = ghost.transform.position;
            var rot = ghost.transform.rotation;
            // Any change in ghost object, size, step, origin validity or plant forces a rebuild; a
            // count mismatch also catches previews destroyed outside this method.
            bool rebuild = s_previewSource != ghost || cols != s_pvCols || rows != s_pvRows ||
                           step != s_pvStep || originValid != s_pvValid || piece != s_pvPiece ||
                           s_previews.Count != s_pvCells.Count;
            /* The cells are refilled only when the grid is rebuilt or has moved;
             * the tint and the seed count refresh ten times a second. */
            bool moved = pos != s_pvOrigin || rot != s_pvRot || fwd != s_pvFwd;
            float now = Time.time;
            bool tintDue = rebuild || now >= s_pvNextCheck;
            // Between tint checks an unmoved grid needs no work at all.
            if (!tintDue && !moved) return;
            if (rebuild || moved)
            {
                FillCells(s_pvCells, pos, step, cols, rows, fwd, right);
                s_pvOrigin = pos; s_pvRot = rot; s_pvFwd = fwd;
            }
            var cells = s_pvCells;
            // A new ghost means the old copies show a different model, so they are all thrown away
            // rather than reused.
            if (s_previewSource != ghost) ClearPreviews();
            else while (s_previews.Count > cells.Count) { UnityEngine.Object.Destroy(s_previews[s_previews.Count - 1]); s_previews.RemoveAt(s_previews.Count - 1); }
            while (s_previews.Count < cells.Count) s_previews.Add(MakePreview(ghost));
            s_previewSource = ghost; s_pvCols = cols; s_pvRows = rows; s_pvStep = step; s_pvValid = originValid; s_pvPiece = piece;
            // Moved but not due: only reposition the copies; the red/green state and the
            // green-cell list keep their last check.
            if (!tintDue)
            {
                for (int i = 0; i < cells.Count; i++) s_previews[i].transform.SetPositionAndRotation(cells[i], rot);
                return;
            }
            s_pvNextCheck = now + 0.1f;
            // Cells beyond what the seeds cover are shown red in order, e.g. seeds for 4 plants
            // leave 3 green extra cells after the pointed-at one.
            int afford = Affordable(p, piece, 1);
            int kept = 0;
            s_snapCells.Clear(); s_snapOk.Clear();
            for (int i = 0; i < cells.Count; i++)
            {
                var g = s_previews[i];
                g.transform.SetPositionAndRotation(cells[i], rot);
                // An invalid pointed-at cell turns the whole grid red, matching that planting then
                // does nothing.
                bool ok = originValid && CellOk(piece, cells[i], step) && kept < afford;
                if (ok) kept++;
                Tint(g, !ok);
                s_snapCells.Add(cells[i]); s_snapOk.Add(ok);
            }
            // Records what the green cells were checked against, so PlantRest can tell whether it
            // plants this same grid.
            s_snapOrigin = pos; s_snapRot = rot; s_snapPiece = piece; s_snapValid = true;
        }

        static readonly int s_color = Shader.PropertyToID("_Color"), s_emission = Shader.PropertyToID("_EmissionColor");
        static MaterialPropertyBlock s_mpb;
        static GameObject MakePreview(GameObject ghost)
        {
            // Cloning an inactive ghost keeps the copy's scripts from running Awake or OnEnable
            // before they are stripped.
            bool was = ghost.activeSelf;
            ghost.SetActive(false);
            GameObject g;
            try { g = UnityEngine.Object.Instantiate(ghost); }
            finally { ghost.SetActive(was); }
            g.name = ghost.name + "_gridpreview";
            /* Strip everything but transforms and rendering, in several passes so a
             * component another one depends on goes once that one is gone. */
            for (int pass = 0; pass < 3; pass++)
                foreach (var c in g.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform) && !(c is Renderer) && !(c is MeshFilter) && !(c is LODGroup))
                        try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            // On the ghost layer the copies are skipped by WhyNot's own overlap test, so a preview
            // never blocks its own cell.
            int layer = LayerMask.NameToLayer("ghost");         // pass character/solid queries
            foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            g.SetActive(true);
            return g;
        }
        static void Tint(GameObject g, bool red)
        {
            if (s_mpb == null) s_mpb = new MaterialPropertyBlock();
            foreach (var r in g.GetComponentsInChildren<Renderer>())
            {
                // A null block drops any red tint, so a cell turning green shows the model's
                // normal colours.
                if (!red) { r.SetPropertyBlock(null); continue; }     // back to the model's own look
                r.GetPropertyBlock(s_mpb);
                s_mpb.SetColor(s_color, Color.red);
                s_mpb.SetColor(s_emission, Color.red * 0.7f);
                r.SetPropertyBlock(s_mpb);
            }
        }

        /// <summary>Cuts a real cause down to a short reason for the player.</summary>
        public static string Short(string why) => why == null ? null
            : why.StartsWith("plant there") ? "already planted"
            : why.StartsWith("no room") ? "no room to grow"
            : (why == "warded" || why == "no-build location") ? "not allowed here"
            : why;

        public static int LastPlanted, LastSkipped;
        public static string LastSkipText = "";
        public static Quaternion LastRotation = Quaternion.identity;     // the ghost's rotation at the last snap
        public static readonly List<Vector3> LastPlantedCells = new List<Vector3>();
        public static int PlantRest(Player p, Piece piece, Vector3 origin, Quaternion rot)
        {
            float step = Step(piece);
            var cells = ExtraCells(p, origin, step);
            /* When the grid is the one just shown (same plant, origin, rotation and
             * size), plant its cells and skip those that were shown red. */
            List<bool> ghostOk = null;
            // The preview grid is reused only when plant name (ignoring "(Clone)"), origin within
            // 2 cm (0.0004 = 0.02 squared), rotation within half a degree and cell count all
            // match; otherwise every cell is checked afresh below.
            LastFromPreview = s_snapValid && s_snapPiece != null &&
                s_snapPiece.name.Replace("(Clone)", "") == piece.name.Replace("(Clone)", "") &&
                (s_snapOrigin - origin).sqrMagnitude < 0.0004f &&
                Quaternion.Angle(s_snapRot, rot) < 0.5f && s_snapCells.Count == cells.Count;
            // Copies, not the shared lists: the next UpdatePreviews clears s_snapCells and
            // s_snapOk, and ghostOk is indexed alongside cells.
            if (LastFromPreview) { cells = new List<Vector3>(s_snapCells); ghostOk = new List<bool>(s_snapOk); }
            // One set of seeds is owed to the pointed-at cell the game plants itself, so only the
            // remainder can go to extra cells.
            int afford = Affordable(p, piece, 1);
            var tool = p.GetRightItem();
            int planted = 0;
            var skips = new Dictionary<string, int>();
            void Skip(string why) { why = Short(why); skips[why] = skips.TryGetValue(why, out int n) ? n + 1 : 1; }
            LastPlantedCells.Clear();
            string what = Localization.instance.Localize(piece.m_resources.FirstOrDefault()?.m_resItem?.m_itemData.m_shared.m_name ?? "seeds");
            float each = p.m_buildPieces != null && tool != null ? p.GetBuildStamina() * ExtraStaminaFactor : 0f;
            bool gaveUp = false;
            for (int i = 0; i < cells.Count; i++)
            {
                var pos = cells[i];
                // Each cell is checked again even when it came from the preview, since earlier
                // cells in this loop may now stand in the way.
                var why = WhyNot(piece, pos, step);
                if (why != null) { Skip(why); continue; }
                if (planted >= afford) { Skip("no " + what); continue; }
                if (ghostOk != null && !ghostOk[i]) { Skip("was red"); continue; }
                // Once stamina runs short, every later cell is skipped too, even if a cheaper
                // check would pass, so the grid never plants with gaps after running out.
                if (gaveUp || (!p.NoCostCheat() && !p.HaveStamina(each))) { gaveUp = true; Skip("too tired"); continue; }
                if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f) { Skip("cultivator broken"); continue; }
                p.PlacePiece(piece, pos, rot, false, false);
                // PlacePiece gives no result here, so a live plant at the spot is the proof it
                // took; costs below are only paid for that.
                if (!PlantedAt(pos)) { Skip("didn't take"); continue; }   // nothing placed; no stamina, wear or seeds
                LastPlantedCells.Add(pos);
                planted++;
                // Seeds are spent once per planted cell, unless the world's free-build key for
                // this piece is set.
                if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                    p.ConsumeResources(piece.m_resources, 0, -1, 1);
                if (each > 0f) p.UseStamina(each);
                if (p.m_buildPieces != null && p.m_buildPieces.m_skill != Skills.SkillType.None)
                    p.RaiseSkill(p.m_buildPieces.m_skill, 1f);
                if (tool != null && tool.m_shared.m_useDurability && tool.m_shared.m_buildPieces != null)
                    tool.m_durability = Mathf.Max(0, tool.m_durability - p.GetPlaceDurability(tool) * Game.m_durabilityRate);
            }
            LastPlanted = planted;
            LastSkipped = skips.Values.Sum();
            // Reasons are listed most frequent first, e.g. 3 "already planted" and 1 "too tired"
            // read "already planted / too tired".
            LastSkipText = string.Join(" / ", skips.OrderByDescending(kv => kv.Value).Select(kv => kv.Key));
            return planted;
        }
        static bool PlantedAt(Vector3 pos)
        {
            /* True when a live plant now stands at that spot. */
            s_near.Clear();
            Piece.GetAllPiecesInRadius(pos, 0.15f, s_near);
            return s_near.Any(pc => pc != null && pc.GetComponent<Plant>() != null && pc.m_nview != null && pc.m_nview.IsValid());
        }

        public static void PollKeys(Player p)
        {
            if (!Active(p, out _) || FefHotbar.InputBlocked() || InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible()) return;
            Size(p, out int c, out int r);
            int cols = c, rows = r;
            if (Down(MoreCols)) cols++;
            if (Down(FewerCols)) cols--;
            if (Down(MoreRows)) rows++;
            if (Down(FewerRows)) rows--;
            // No change when no key was pressed or opposite keys cancelled, so no message shows.
            if (cols == c && rows == r) return;
            SetSize(p, cols, rows);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Planting grid " + SizeText(p).Replace("x", " x ")));
        }
        static bool Down(ConfigEntry<KeyboardShortcut> e)
        {
            if (e == null) return false;
            var v = e.Value;
            // Every modifier must be held as well as the main key pressed; no main key means the
            // binding never fires.
            return v.MainKey != KeyCode.None && FefKeys.Down(v.MainKey) && v.Modifiers.All(m => FefKeys.Held(m));
        }
    }

    /// <summary>While Folk Hero holds a plant, the ghost is snapped to the grid,
    /// checked against the same rules as every cell, and the previews follow it.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class FefFolkHero_Grid_Patch
    {
        static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                if (!FefPlantGrid.Active(__instance, out var ghost)) { FefPlantGrid.ClearPreviews(); return; }
                var piece = ghost.GetComponent<Piece>();
                float step = FefPlantGrid.Step(piece);
                // The ghost is moved onto the grid before the checks, so what is shown is where it
                // plants.
                var lined = FefPlantGrid.Snap(ghost.transform.position, step);
                ghost.transform.position = lined;
                FefPlantGrid.LastOrigin = lined;
                FefPlantGrid.LastRotation = ghost.transform.rotation;
                /* The snapped spot may differ from the one the game checked, so check
                 * it again; the reason picks the status shown. */
                if (__instance.m_placementStatus == Player.PlacementStatus.Valid && piece != null)
                {
                    var why = FefPlantGrid.WhyNot(piece, lined, step);
                    if (why != null)
                    {
                        __instance.m_placementStatus = why == "not cultivated" ? Player.PlacementStatus.NeedCultivated
                            : why == "warded" ? Player.PlacementStatus.PrivateZone
                            : why == "no-build location" ? Player.PlacementStatus.NoBuildZone
                            : Player.PlacementStatus.MoreSpace;
                        __instance.SetPlacementGhostValid(false);
                    }
                }
                FefPlantGrid.UpdatePreviews(__instance, ghost, piece, step, __instance.m_placementStatus == Player.PlacementStatus.Valid);
            }
            catch (Exception e) { FefBgLog.Once("grid", e); FefPlantGrid.ClearPreviews(); }
        }
    }
}
